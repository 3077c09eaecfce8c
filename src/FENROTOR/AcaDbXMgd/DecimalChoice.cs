/*
 * A small dialog where the user picks one of two format entries in a combo box. On OK, it connects
 * to the active data file, trying OLE DB first and falling back to ODBC. It then reads a list of
 * ids with one query and runs one update statement per id, carrying a code of 0 or 1 for the
 * chosen entry. Finally it closes the connection, shows a message and closes itself.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Data.OleDb;
using System.Drawing;
using System.Windows.Forms;
using Licensing;

namespace FENROTOR.AcaDbXMgd;

public class DecimalChoice : Form
{
	private System.ComponentModel.IContainer components;

	private Button okButton;

	private Label promptLabel;

	private Label formatLabel;

	private ComboBox formatComboBox;

	public DecimalChoice()
	{
		InitializeComponent();
	}

	private void OkButton_Click(object sender, EventArgs e)
	{
		// Starts at 0, so typed text that matches neither combo entry is written as code 0.
		int decimalCode = 0;
		// With empty combo text the click does nothing and the dialog stays open.
		if (!string.IsNullOrEmpty(formatComboBox.Text))
		{
			List<int> ids = new List<int>();
			OleDbConnection oleDbConnection = null;
			OdbcConnection odbcConnection = null;
			try
			{
				oleDbConnection = new OleDbConnection();
				// OLE DB is tried first, and the ODBC connection is opened and used only when OLE
				// DB could not open.
				oleDbConnection.ConnectionString = Strings.R() + DataLinkSyncer.ActiveDataFile;
				oleDbConnection.Open();
			}
			catch
			{
				// Any failure while building or opening the OLE DB connection falls through to the
				// ODBC attempt.
				oleDbConnection = null;
			}
			if (oleDbConnection == null)
			{
				try
				{
					odbcConnection = AcaDbCommands.GetOdbcConnection(DataLinkSyncer.ActiveDataFile);
				}
				catch
				{
					odbcConnection = null;
				}
			}
			if (oleDbConnection != null)
			{
				OleDbCommand oleDbCommand = null;
				// The provider name picks the query text here, and the same two provider tests
				// pick the update text in the loop below.
				if (oleDbConnection.Provider.Contains(Strings.s()))
				{
					oleDbCommand = new OleDbCommand(Strings.al(), oleDbConnection);
				}
				else if (oleDbConnection.Provider == Strings.t() || oleDbConnection.Provider == Strings.U())
				{
					oleDbCommand = new OleDbCommand(Strings.aM(), oleDbConnection);
				}
				OleDbDataReader oleDbDataReader = oleDbCommand.ExecuteReader();
				while (oleDbDataReader.Read())
				{
					ids.Add(int.Parse(oleDbDataReader[Strings.am()].ToString()));
				}
				oleDbDataReader.Close();
				if (!string.IsNullOrEmpty(formatComboBox.Text) && formatComboBox.Text == Strings.aN())
				{
					decimalCode = 0;
				}
				else if (!string.IsNullOrEmpty(formatComboBox.Text) && formatComboBox.Text == Strings.an())
				{
					decimalCode = 1;
				}
				// The statement text depends only on the provider and decimalCode, so with three
				// ids the same statement runs three times.
				for (int i = 0; i < ids.Count; i++)
				{
					string text = null;
					text = ((!oleDbConnection.Provider.Contains(Strings.s())) ? ((oleDbConnection.Provider != Strings.t() && oleDbConnection.Provider != Strings.U()) ? null : (Strings.aP() + decimalCode + Strings.ao())) : (Strings.aO() + decimalCode + Strings.ao()));
					new OleDbCommand(text, oleDbConnection).ExecuteNonQuery();
				}
				oleDbConnection.Close();
				// The closing message depends on SelectedItem rather than Text; a typed value
				// leaves SelectedItem null, Convert.ToString gives an empty string, and the else
				// message is shown.
				if (Convert.ToString(formatComboBox.SelectedItem) == Strings.ap())
				{
					MessageBox.Show(Strings.aQ());
					Close();
				}
				else
				{
					MessageBox.Show(Strings.aq());
					Close();
				}
				// Returning here keeps the ODBC branch below from running as well.
				return;
			}
			if (odbcConnection != null)
			{
				// The ODBC path uses the same read and update texts as the first OLE DB provider
				// family.
				OdbcCommand odbcCommand = new OdbcCommand(Strings.al(), odbcConnection);
				OdbcDataReader odbcDataReader = odbcCommand.ExecuteReader();
				while (odbcDataReader.Read())
				{
					ids.Add(int.Parse(odbcDataReader[Strings.am()].ToString()));
				}
				odbcDataReader.Close();
				if (!string.IsNullOrEmpty(formatComboBox.Text) && formatComboBox.Text == Strings.aN())
				{
					decimalCode = 0;
				}
				else if (!string.IsNullOrEmpty(formatComboBox.Text) && formatComboBox.Text == Strings.an())
				{
					decimalCode = 1;
				}
				for (int j = 0; j < ids.Count; j++)
				{
					new OdbcCommand(Strings.aO() + decimalCode + Strings.ao(), odbcConnection).ExecuteNonQuery();
				}
				odbcConnection.Close();
				if (Convert.ToString(formatComboBox.SelectedItem) == Strings.ap())
				{
					MessageBox.Show(Strings.aQ());
					Close();
				}
				else
				{
					MessageBox.Show(Strings.aq());
					Close();
				}
			}
			else
			{
				// When neither connection could be made, only a message is shown and the dialog
				// stays open.
				MessageBox.Show(Strings.aA());
			}
		}
	}

	private void DecimalChoice_Load(object sender, EventArgs e)
	{
		// Preselecting the first entry means pressing OK without a change writes code 0.
		formatComboBox.Text = Strings.aN();
	}

	private void FormatComboBox_SelectedIndexChanged(object sender, EventArgs e)
	{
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
		okButton = new System.Windows.Forms.Button();
		promptLabel = new System.Windows.Forms.Label();
		formatLabel = new System.Windows.Forms.Label();
		formatComboBox = new System.Windows.Forms.ComboBox();
		SuspendLayout();
		okButton.Location = new System.Drawing.Point(78, 83);
		okButton.Name = Strings.aR();
		okButton.Size = new System.Drawing.Size(75, 23);
		okButton.TabIndex = 0;
		okButton.Text = Strings.ar();
		okButton.UseVisualStyleBackColor = true;
		okButton.Click += new System.EventHandler(OkButton_Click);
		promptLabel.AutoSize = true;
		promptLabel.Location = new System.Drawing.Point(83, 15);
		promptLabel.Name = Strings.ae();
		promptLabel.Size = new System.Drawing.Size(84, 13);
		promptLabel.TabIndex = 1;
		promptLabel.Text = Strings.aS();
		formatLabel.AutoSize = true;
		formatLabel.Location = new System.Drawing.Point(30, 43);
		formatLabel.Name = Strings.@as();
		formatLabel.Size = new System.Drawing.Size(37, 13);
		formatLabel.TabIndex = 2;
		formatLabel.Text = Strings.aT();
		formatComboBox.FormattingEnabled = true;
		formatComboBox.Items.AddRange(new object[2] { Strings.aN(), Strings.an() });
		formatComboBox.Location = new System.Drawing.Point(78, 43);
		formatComboBox.Name = Strings.at();
		formatComboBox.Size = new System.Drawing.Size(170, 21);
		formatComboBox.TabIndex = 3;
		formatComboBox.SelectedIndexChanged += new System.EventHandler(FormatComboBox_SelectedIndexChanged);
		base.AutoScaleDimensions = new System.Drawing.SizeF(6f, 13f);
		base.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
		base.ClientSize = new System.Drawing.Size(252, 118);
		base.Controls.Add(formatComboBox);
		base.Controls.Add(formatLabel);
		base.Controls.Add(promptLabel);
		base.Controls.Add(okButton);
		base.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
		base.Name = Strings.aU();
		base.ShowIcon = false;
		base.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
		Text = Strings.aU();
		Load += new System.EventHandler(DecimalChoice_Load);
		ResumeLayout(performLayout: false);
		PerformLayout();
	}
}
