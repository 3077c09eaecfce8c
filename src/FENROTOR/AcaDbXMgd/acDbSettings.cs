/*
 * A settings dialog that holds a data source name and a sync flag. The caller sets these through
 * SourceName and SyncAecOnly, Load copies them into the controls, and OK copies them back. Apply
 * resolves a folder and checks for a data link file named after the entered text. It then connects
 * over OLE DB or ODBC and rewrites the first '!'-separated segment of each stored link to the
 * entered name. Browse copies support files into the default folder, lets the user pick a file
 * whose base name becomes the source name, and copies that file into the resolved folder.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using System.Data.OleDb;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace FENROTOR.AcaDbXMgd;

public class acDbSettings : Form
{
	private string sourceName;

	/// <summary>
	/// Static, so the name chosen through Browse is visible beyond this dialog instance; nothing
	/// else here assigns it.
	/// </summary>
	public static string DataSourceName;

	/// <summary>
	/// Read on load as 0 for unchecked and any other value for checked; OK writes back only 1 or 0.
	/// </summary>
	private int syncAecOnly;

	private IContainer components;

	private TextBox dataSourceTextBox;

	private Label dataSourceLabel;

	private GroupBox settingsGroupBox;

	private Button applyButton;

	private CheckBox syncAecOnlyCheckBox;

	private Button okButton;

	private ErrorProvider errorProvider;

	private Button browseButton;

	/// <summary>
	/// Title used for most message boxes in this dialog.
	/// </summary>
	private string caption = Strings.G();

	public string SourceName
	{
		get
		{
			return sourceName;
		}
		set
		{
			sourceName = value;
		}
	}

	public int SyncAecOnly
	{
		get
		{
			return syncAecOnly;
		}
		set
		{
			syncAecOnly = value;
		}
	}

	public acDbSettings()
	{
		InitializeComponent();
	}

	private void OkButton_Click(object sender, EventArgs e)
	{
		// The control values are copied after Close is requested; the caller reads them afterwards
		// through SourceName and SyncAecOnly.
		Close();
		sourceName = dataSourceTextBox.Text;
		if (syncAecOnlyCheckBox.Checked)
		{
			syncAecOnly = 1;
		}
		else
		{
			syncAecOnly = 0;
		}
	}

	private void AcDbSettings_Load(object sender, EventArgs e)
	{
		dataSourceTextBox.Text = sourceName;
		if (syncAecOnly == 0)
		{
			syncAecOnlyCheckBox.Checked = false;
		}
		else
		{
			syncAecOnlyCheckBox.Checked = true;
		}
		// KeyPreview lets the form's KeyDown handler see Escape even while a child control has
		// focus.
		base.KeyPreview = true;
	}

	private void ApplyButton_Click(object sender, EventArgs e)
	{
		DbConnection dbConnection = null;
		try
		{
			// The default folder is the roamable root plus a fixed suffix, replaced below by the
			// profile's folder only when that directory exists.
			string text = HostApplicationServices.Current.RoamableRootFolder;
			text += Strings.l();
			IConfigurationSection section = null;
			IConfigurationSection section2 = null;
			try
			{
				section = Autodesk.AutoCAD.ApplicationServices.Core.Application.UserConfigurationManager.OpenCurrentProfile();
				section2 = section.OpenSubsection(Strings.M());
				// The default passed to ReadProperty is returned when the property is absent, so
				// the folder stays unchanged in that case.
				string profileFolder = section2.ReadProperty(Strings.m(), text).ToString();
				if (Directory.Exists(profileFolder))
				{
					text = profileFolder;
				}
				section2.Close();
			}
			catch (Exception ex)
			{
				// A profile read failure is reported, but Apply continues with the default folder.
				errorProvider.SetError(dataSourceTextBox, Strings.N() + ex.Message + Strings.n());
				MessageBox.Show(Strings.O(), caption, MessageBoxButtons.OK, MessageBoxIcon.Hand);
			}
			finally
			{
				section?.Close();
				section2?.Close();
			}
			string dataLinkFile = text + Strings.o() + dataSourceTextBox.Text + Strings.P();
			// File existence only chooses the message and whether sourceName is updated; the
			// connection attempt below runs in both cases.
			if (File.Exists(dataLinkFile))
			{
				sourceName = dataSourceTextBox.Text;
				errorProvider.SetError(dataSourceTextBox, Strings.e());
				MessageBox.Show(Strings.p() + dataSourceTextBox.Text + Strings.Q() + text, caption, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
			}
			else
			{
				errorProvider.SetError(dataSourceTextBox, Strings.p() + dataSourceTextBox.Text + Strings.q() + text);
				MessageBox.Show(Strings.p() + dataSourceTextBox.Text + Strings.q() + text, caption, MessageBoxButtons.OK, MessageBoxIcon.Hand);
			}
			DataTable dataTable = new DataTable();
			try
			{
				dbConnection = new OleDbConnection(Strings.R() + dataLinkFile);
				dbConnection.Open();
			}
			catch (Exception ex)
			{
				MessageBox.Show(Strings.r() + ex.Message, Strings.S(), MessageBoxButtons.OK, MessageBoxIcon.Hand);
				// A failed OLE DB open is reported and then falls through to the ODBC attempt in
				// the else branch.
				dbConnection = null;
			}
			if (dbConnection != null)
			{
				OleDbConnection oleDbConnection = dbConnection as OleDbConnection;
				OleDbCommand oleDbCommand = null;
				if (oleDbConnection.Provider.Contains(Strings.s()))
				{
					oleDbCommand = new OleDbCommand(Strings.T(), oleDbConnection);
				}
				else if (oleDbConnection.Provider == Strings.t() || oleDbConnection.Provider == Strings.U())
				{
					oleDbCommand = new OleDbCommand(Strings.u(), oleDbConnection);
				}
				OleDbDataAdapter oleDbDataAdapter = new OleDbDataAdapter(oleDbCommand);
				oleDbDataAdapter.Fill(dataTable);
				for (int i = 0; i < dataTable.Rows.Count; i++)
				{
					// Rows whose first column is empty or null are skipped.
					if (string.IsNullOrEmpty(dataTable.Rows[i][0].ToString()))
					{
						continue;
					}
					// For example, segments ["old","a","b"] with entered text "new" become
					// ["new","a","b"]. They are rejoined with Strings.V() between segments and
					// nothing after the last one.
					string[] array = dataTable.Rows[i][0].ToString().Split('!');
					// Rows whose first segment already equals the entered name are left as they
					// are, and no statement runs for them.
					if (array[0] != dataSourceTextBox.Text)
					{
						array[0] = dataSourceTextBox.Text;
						string dataLink = Strings.e();
						for (int j = 0; j < array.Length; j++)
						{
							if (j != array.Length - 1)
							{
								dataLink = dataLink + array[j] + Strings.V();
							}
							else
							{
								dataLink += array[j];
							}
						}
						// The rewritten link is also stored back into the in-memory table row.
						dataTable.Rows[i][Strings.v()] = dataLink;
						if (oleDbConnection.Provider.Contains(Strings.s()))
						{
							// The new link and the row's columns 1 and 2 each pass through the
							// same Replace before being concatenated into the statement text.
							oleDbCommand.CommandText = Strings.W() + dataLink.Replace(Strings.X(), Strings.x()) + Strings.w() + dataTable.Rows[i][1].ToString().Replace(Strings.X(), Strings.x()) + Strings.Y() + dataTable.Rows[i][2].ToString().Replace(Strings.X(), Strings.x()) + Strings.X();
						}
						else if (oleDbConnection.Provider == Strings.t() || oleDbConnection.Provider == Strings.U())
						{
							oleDbCommand.CommandText = Strings.y() + dataLink.Replace(Strings.X(), Strings.x()) + Strings.w() + dataTable.Rows[i][1].ToString().Replace(Strings.X(), Strings.x()) + Strings.Y() + dataTable.Rows[i][2].ToString().Replace(Strings.X(), Strings.x()) + Strings.X();
						}
						try
						{
							oleDbCommand.ExecuteNonQuery();
						}
						catch (Exception)
						{
							string message = Strings.Z() + dataSourceTextBox.Text + Strings.z() + text;
							errorProvider.SetError(dataSourceTextBox, message);
							MessageBox.Show(message, caption, MessageBoxButtons.OK, MessageBoxIcon.Hand);
							// On OLE DB, the first failed update is reported and stops the
							// remaining rows.
							break;
						}
					}
				}
				oleDbConnection.Close();
			}
			else
			{
				OdbcConnection odbcConnection = null;
				try
				{
					// ODBC fallback; an exception here leaves dbConnection null, so the
					// no-connection message is shown.
					dbConnection = AcaDbCommands.GetOdbcConnection(dataLinkFile);
					odbcConnection = dbConnection as OdbcConnection;
				}
				catch
				{
					dbConnection = null;
				}
				if (dbConnection == null)
				{
					MessageBox.Show(Strings.aA(), caption, MessageBoxButtons.OK, MessageBoxIcon.Hand);
				}
				else
				{
					OdbcCommand odbcCommand = null;
					odbcCommand = new OdbcCommand(Strings.aa(), odbcConnection);
					OdbcDataAdapter odbcDataAdapter = new OdbcDataAdapter(odbcCommand);
					odbcDataAdapter.Fill(dataTable);
					for (int k = 0; k < dataTable.Rows.Count; k++)
					{
						if (string.IsNullOrEmpty(dataTable.Rows[k][0].ToString()))
						{
							continue;
						}
						string[] array2 = dataTable.Rows[k][0].ToString().Split('!');
						if (array2[0] != dataSourceTextBox.Text)
						{
							array2[0] = dataSourceTextBox.Text;
							string dataLink = Strings.e();
							for (int l = 0; l < array2.Length; l++)
							{
								if (l != array2.Length - 1)
								{
									dataLink = dataLink + array2[l] + Strings.V();
								}
								else
								{
									dataLink += array2[l];
								}
							}
							dataTable.Rows[k][Strings.v()] = dataLink;
							try
							{
								odbcCommand.CommandText = Strings.aB() + dataLink.Replace(Strings.X(), Strings.x()) + Strings.ab() + dataTable.Rows[k][1].ToString().Replace(Strings.X(), Strings.x()) + Strings.aC() + dataTable.Rows[k][2].ToString().Replace(Strings.X(), Strings.x()) + Strings.X();
								odbcCommand.ExecuteNonQuery();
							}
							catch
							{
								// On ODBC, a failed update shows a message and the loop continues
								// with the next row.
								MessageBox.Show(Strings.ac());
							}
						}
					}
					odbcConnection.Close();
				}
			}
		}
		catch (Exception ex2)
		{
			// Any unexpected error closes the connection if one exists and reports the message,
			// stack trace and inner exception in three separate boxes.
			dbConnection?.Close();
			MessageBox.Show(Strings.r() + ex2.Message, Strings.S(), MessageBoxButtons.OK, MessageBoxIcon.Hand);
			MessageBox.Show(Strings.r() + ex2.StackTrace, Strings.S(), MessageBoxButtons.OK, MessageBoxIcon.Hand);
			MessageBox.Show(Strings.r() + ex2.InnerException, Strings.S(), MessageBoxButtons.OK, MessageBoxIcon.Hand);
		}
	}

	private void AcDbSettings_KeyDown(object sender, KeyEventArgs e)
	{
		if (e.KeyCode == Keys.Escape)
		{
			// Escape closes without copying the control values back into the fields.
			Close();
		}
	}

	private void BrowseButton_Click(object sender, EventArgs e)
	{
		string text = HostApplicationServices.Current.RoamableRootFolder;
		text += Strings.l();
		string pluginFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
		// Support files are looked up in the parent of the folder holding this assembly.
		string supportFile = Path.Combine(Path.GetDirectoryName(pluginFolder), Strings.aD());
		try
		{
			string destFileName = Path.Combine(text, Path.GetFileName(supportFile));
			// With overwrite false, an existing copy is kept; the empty catch also lets a missing
			// source or existing target pass silently. The target here is the default folder,
			// because the profile folder is resolved only afterwards.
			File.Copy(supportFile, destFileName, overwrite: false);
		}
		catch
		{
		}
		supportFile = Path.Combine(Path.GetDirectoryName(pluginFolder), Strings.ad());
		try
		{
			string destFileName2 = Path.Combine(text, Path.GetFileName(supportFile));
			File.Copy(supportFile, destFileName2, overwrite: false);
		}
		catch
		{
		}
		IConfigurationSection section = null;
		IConfigurationSection section2 = null;
		try
		{
			// Same folder resolution as in Apply, used as the dialog's starting directory and the
			// copy target.
			section = Autodesk.AutoCAD.ApplicationServices.Core.Application.UserConfigurationManager.OpenCurrentProfile();
			section2 = section.OpenSubsection(Strings.M());
			string text4 = section2.ReadProperty(Strings.m(), text).ToString();
			if (Directory.Exists(text4))
			{
				text = text4;
			}
			section2.Close();
		}
		catch (Exception ex)
		{
			errorProvider.SetError(dataSourceTextBox, Strings.N() + ex.Message + Strings.n());
			MessageBox.Show(Strings.O(), caption, MessageBoxButtons.OK, MessageBoxIcon.Hand);
		}
		finally
		{
			section?.Close();
			section2?.Close();
		}
		OpenFileDialog openFileDialog = new OpenFileDialog();
		openFileDialog.InitialDirectory = text;
		if (DialogResult.OK == openFileDialog.ShowDialog())
		{
			// The picked file's name without extension becomes the source name, the text box value
			// and the static DataSourceName together.
			sourceName = Path.GetFileNameWithoutExtension(openFileDialog.FileName);
			dataSourceTextBox.Text = sourceName;
			DataSourceName = sourceName;
			try
			{
				string destFileName3 = Path.Combine(text, Path.GetFileName(openFileDialog.FileName));
				// Copies the picked file into the resolved folder unless a file of that name is
				// already there; copy errors are ignored.
				File.Copy(openFileDialog.FileName, destFileName3, overwrite: false);
			}
			catch
			{
			}
		}
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing && components != null)
		{
			components.Dispose();
		}
		base.Dispose(disposing);
	}

	private void InitializeComponent()
	{
		components = new System.ComponentModel.Container();
		dataSourceTextBox = new System.Windows.Forms.TextBox();
		dataSourceLabel = new System.Windows.Forms.Label();
		settingsGroupBox = new System.Windows.Forms.GroupBox();
		browseButton = new System.Windows.Forms.Button();
		applyButton = new System.Windows.Forms.Button();
		syncAecOnlyCheckBox = new System.Windows.Forms.CheckBox();
		okButton = new System.Windows.Forms.Button();
		errorProvider = new System.Windows.Forms.ErrorProvider(components);
		settingsGroupBox.SuspendLayout();
		((System.ComponentModel.ISupportInitialize)errorProvider).BeginInit();
		SuspendLayout();
		dataSourceTextBox.Location = new System.Drawing.Point(161, 20);
		dataSourceTextBox.Name = Strings.aE();
		dataSourceTextBox.Size = new System.Drawing.Size(157, 20);
		dataSourceTextBox.TabIndex = 0;
		dataSourceLabel.AutoSize = true;
		dataSourceLabel.Location = new System.Drawing.Point(6, 20);
		dataSourceLabel.Name = Strings.ae();
		dataSourceLabel.Size = new System.Drawing.Size(149, 13);
		dataSourceLabel.TabIndex = 1;
		dataSourceLabel.Text = Strings.aF();
		settingsGroupBox.Controls.Add(browseButton);
		settingsGroupBox.Controls.Add(applyButton);
		settingsGroupBox.Controls.Add(syncAecOnlyCheckBox);
		settingsGroupBox.Controls.Add(dataSourceLabel);
		settingsGroupBox.Controls.Add(dataSourceTextBox);
		settingsGroupBox.Location = new System.Drawing.Point(12, 3);
		settingsGroupBox.Name = Strings.af();
		settingsGroupBox.Size = new System.Drawing.Size(410, 91);
		settingsGroupBox.TabIndex = 2;
		settingsGroupBox.TabStop = false;
		settingsGroupBox.Text = Strings.aG();
		browseButton.Location = new System.Drawing.Point(335, 20);
		browseButton.Name = Strings.ag();
		browseButton.Size = new System.Drawing.Size(69, 23);
		browseButton.TabIndex = 4;
		browseButton.Text = Strings.aH();
		browseButton.UseVisualStyleBackColor = true;
		browseButton.Click += new System.EventHandler(BrowseButton_Click);
		applyButton.Location = new System.Drawing.Point(335, 56);
		applyButton.Name = Strings.ah();
		applyButton.Size = new System.Drawing.Size(69, 23);
		applyButton.TabIndex = 2;
		applyButton.Text = Strings.aI();
		applyButton.UseVisualStyleBackColor = true;
		applyButton.Click += new System.EventHandler(ApplyButton_Click);
		syncAecOnlyCheckBox.AutoSize = true;
		syncAecOnlyCheckBox.Checked = true;
		syncAecOnlyCheckBox.CheckState = System.Windows.Forms.CheckState.Checked;
		syncAecOnlyCheckBox.Location = new System.Drawing.Point(9, 56);
		syncAecOnlyCheckBox.Name = Strings.ai();
		syncAecOnlyCheckBox.Size = new System.Drawing.Size(139, 17);
		syncAecOnlyCheckBox.TabIndex = 3;
		syncAecOnlyCheckBox.Text = Strings.aJ();
		syncAecOnlyCheckBox.UseVisualStyleBackColor = true;
		okButton.Location = new System.Drawing.Point(347, 100);
		okButton.Name = Strings.aj();
		okButton.Size = new System.Drawing.Size(75, 23);
		okButton.TabIndex = 3;
		okButton.Text = Strings.aK();
		okButton.UseVisualStyleBackColor = true;
		okButton.Click += new System.EventHandler(OkButton_Click);
		errorProvider.BlinkStyle = System.Windows.Forms.ErrorBlinkStyle.AlwaysBlink;
		errorProvider.ContainerControl = this;
		base.AutoScaleDimensions = new System.Drawing.SizeF(6f, 13f);
		base.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
		base.ClientSize = new System.Drawing.Size(424, 131);
		base.Controls.Add(okButton);
		base.Controls.Add(settingsGroupBox);
		base.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
		base.MaximizeBox = false;
		base.MinimizeBox = false;
		base.Name = Strings.ak();
		base.ShowIcon = false;
		base.ShowInTaskbar = false;
		base.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
		Text = Strings.aL();
		Load += new System.EventHandler(AcDbSettings_Load);
		KeyDown += new System.Windows.Forms.KeyEventHandler(AcDbSettings_KeyDown);
		settingsGroupBox.ResumeLayout(performLayout: false);
		settingsGroupBox.PerformLayout();
		((System.ComponentModel.ISupportInitialize)errorProvider).EndInit();
		ResumeLayout(performLayout: false);
	}
}
