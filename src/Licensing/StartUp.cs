/*
 * Runs as an AutoCAD extension: on load it prepares the app domain for shared assemblies, creates
 * one license object for the process and prints a banner on the command line. The commands in
 * AcaDbCommands first check the AutoCAD version and, for the sync commands, the license. They then
 * give the active drawing to a DataLinkSyncer, which copies data into the drawing, copies it out,
 * or registers the drawing. Each drawing keeps its data source name and a 0/1 sync flag in an
 * Xrecord under the block table's extension dictionary. The two settings commands write that
 * record, and GetStoredSettings reads it back, using defaults when it is missing. Activate must
 * run before any command that calls CheckLicense, because CheckLicense uses CurrentLicense without
 * a null check.
 */
using LoadSharedAssemblies;

/// <summary>
/// AutoCAD calls Initialize when it loads this assembly and Terminate when it shuts down, through
/// the IExtensionApplication interface.
/// </summary>
public class StartUp : Autodesk.AutoCAD.Runtime.IExtensionApplication
{
    void Autodesk.AutoCAD.Runtime.IExtensionApplication.Initialize()
    {
        // Patch receives the current app domain and this assembly and runs before Activate, so
        // whatever it sets up on the domain is in place before any license type is used.
        LoadSharedDlls.Patch(System.AppDomain.CurrentDomain, System.Reflection.Assembly.GetExecutingAssembly());
        Licensing.LicenseManager.Activate();
    }
    void Autodesk.AutoCAD.Runtime.IExtensionApplication.Terminate()
    {
        // Shutdown has an empty body, so Terminate does no work.
        Licensing.LicenseManager.Shutdown();
    }
}
namespace Licensing
{
    /// <summary>
    /// Keeps the one license for the process in a static field; instances hold no state, and
    /// Dispose does nothing.
    /// </summary>
    internal class LicenseManager : System.IDisposable
    {
        /// <summary>
        /// Stays null until NewLicense returns in Activate. CheckLicense dereferences it directly,
        /// so a licensed command run before activation throws a NullReferenceException.
        /// </summary>
        internal static FENROTOR_World.License CurrentLicense;
        public static void Activate()
        {
            // Makes Activate idempotent: a second call returns without rebuilding the license or
            // printing the banner again.
            if (CurrentLicense != null)
                return;
            FENROTOR_World.LicenseOptions options = new FENROTOR_World.LicenseOptions();
            options.iCode = ca.Strings.A();
            options.ProductName = GetAssemblyInfo().ProductName;
            // GetAssemblyInfo builds a new AssemblyInfo on each call, so name and version are read
            // from two separate objects over the same executing assembly.
            options.ProductVersion = GetAssemblyInfo().Version;
            options.AcadAppCOM = Autodesk.AutoCAD.ApplicationServices.Application.AcadApplication;
            options.SpecialKey = ca.Strings.a();
            options.TrialLimit = 30;
            options.TrialMode = FENROTOR_World.License.TrialMode.CHECKLICENSE;
            string assemblyPath = System.Reflection.Assembly.GetExecutingAssembly().Location;
            // AppPath is the folder that holds the plugin DLL, not the DLL's full path.
            options.AppPath = System.IO.Path.GetDirectoryName(assemblyPath);
            // If NewLicense throws, CurrentLicense stays null, the exception leaves Initialize,
            // and a later call to Activate tries again.
            CurrentLicense = FENROTOR_World.License.NewLicense(options, ca.Strings.B());
            // Receives the same string argument that was passed to NewLicense.
            JTBW_AutoCAD.Commons1.Activate(ca.Strings.B());
            PrintBanner();
        }
        private static void PrintBanner()
        {
            // The editor can be null, for example when no document is open at load time; the
            // banner is then skipped without any message.
            Autodesk.AutoCAD.EditorInput.Editor editor = JTBW_AutoCAD.Commons1.ThisEditor();
            if (editor != null)
            {
                Microsoft.VisualBasic.ApplicationServices.AssemblyInfo info = GetAssemblyInfo();
                editor.WriteMessage(ca.Strings.b());
                // Prints one line: product name, version and company, joined by separator strings,
                // with the same string at the start and at the end.
                editor.WriteMessage(
                    ca.Strings.C()
                    + info.ProductName
                    + ca.Strings.c()
                    + info.Version.ToString()
                    + ca.Strings.D()
                    + info.CompanyName
                    + ca.Strings.C());
                editor.WriteMessage(ca.Strings.b());
            }
        }
        /// <summary>
        /// Reads the attributes of the executing assembly, which is this plugin and not the calling
        /// host.
        /// </summary>
        private static Microsoft.VisualBasic.ApplicationServices.AssemblyInfo GetAssemblyInfo()
        {
            return new Microsoft.VisualBasic.ApplicationServices.AssemblyInfo(System.Reflection.Assembly.GetExecutingAssembly());
        }
        public static void Shutdown()
        {
        }
        public void Dispose()
        {
        }
        /// <summary>
        /// CheckLicense compares the result of CheckLicenseOrTrial with this value, so it defines
        /// which license state counts as valid.
        /// </summary>
        internal static string ExpectedLicenseState = ca.Strings.d();
    }
}
namespace FENROTOR.AcaDbXMgd
{
    using Autodesk.AutoCAD.ApplicationServices;
    using Autodesk.AutoCAD.EditorInput;
    using System;
    using System.Data.Odbc;
    using System.IO;
    using System.Windows.Forms;
    using Autodesk.AutoCAD.Runtime;
    using Autodesk.AutoCAD.DatabaseServices;

    /// <summary>
    /// AutoCAD creates instances of this class to run its non-static command methods, so
    /// errorCaption and xrecordKey are instance fields that hold the same values in every instance.
    /// </summary>
    public class AcaDbCommands : IDisposable
    {
        /// <summary>
        /// Reads the whole file and looks for a marker. Everything from the marker to the end of
        /// the file, after two substring replacements, becomes the ODBC connection string. It
        /// returns an open connection that the caller must dispose, or null when the marker is
        /// absent. A missing file or a failed Open throws.
        /// </summary>
        public static OdbcConnection GetOdbcConnection(string sourceName)
        {

            string contents = File.ReadAllText(sourceName);
            int markerIndex = contents.IndexOf(ca.Strings.E());
            string connectionString = ca.Strings.e();
            if (markerIndex >= 0)
            {
                // The substring starts at the marker, so the marker text itself stays at the head
                // of the connection string.
                connectionString = contents.Substring(markerIndex); 
                // Both substrings are replaced by the same value that connectionString starts with.
                connectionString = connectionString.Replace(ca.Strings.F(), ca.Strings.e());
                connectionString = connectionString.Replace(ca.Strings.f(), ca.Strings.e());
                OdbcConnection odbcConnection = new OdbcConnection
                {
                    ConnectionString = connectionString
                };
                odbcConnection.Open();
                return odbcConnection;
            }
            return null;
        }
        /// <summary>
        /// The ref counter and both flags passed to CheckLicenseOrTrial are fixed; the counter's
        /// value afterwards is ignored. The method returns true only on an exact match with
        /// ExpectedLicenseState.
        /// </summary>
        internal static bool CheckLicense()
        {
            int num = 0;
            bool flag = Licensing.LicenseManager.CurrentLicense.CheckLicenseOrTrial(false, ref num, false) == Licensing.LicenseManager.ExpectedLicenseState;
            bool result;
            if (flag)
            {
                result = true;
                return result;
            }
            result = false;
            return result;
        }
        /// <summary>
        /// errorCaption is the caption of every exception message box. xrecordKey is the dictionary
        /// key used by both the write path and the read path for the settings Xrecord.
        /// </summary>
        private string errorCaption = ca.Strings.G();
        private string xrecordKey = ca.Strings.g();
        public void Dispose()
        {
        }
        public static bool ValidCadVersion(double maxversion)
        {
            // Stays false when the system variable is null or its leading text does not parse. The
            // value must have at least four characters, or Substring throws.
            bool result = false;
            object systemVariable = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable(ca.Strings.H());
            if (systemVariable != null)
            {
                double num;
                // The version variable is read as text and only its first four characters are
                // parsed, with a point as the decimal separator whatever the locale. For example
                // "24.1..." gives 24.1, which passes a limit of 25.0, while "25.1..." gives 25.1
                // and is refused.
                if (double.TryParse(systemVariable.ToString().Substring(0, 4), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out num) && num <= maxversion)
                {
                    result = true;
                }
            }
            return result;
        }
        [CommandMethod("ACADBIN")]
        public void AcaDbIn()
        {
            // Every command here passes the same limit, 25.0, so all of them refuse the same
            // AutoCAD versions.
            if (!ValidCadVersion(25.0))
            {
                MessageBox.Show(ca.Strings.h(), ca.Strings.I(), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }
            try
            {
                Document mdiActiveDocument = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                Editor editor = mdiActiveDocument.Editor;
                // An unlicensed or read-only drawing ends the command with no message.
                if (CheckLicense() && !mdiActiveDocument.IsReadOnly)
                {
                    // A name that splits on a backslash into more than one part includes a folder,
                    // so the drawing has been saved. An unsaved "Drawing1.dwg" gives one part and
                    // falls through to message J.
                    if (mdiActiveDocument.Name.Split(new char[]
                    {
                        '\\'
                    }).Length > 1)
                    {
                        mdiActiveDocument.Editor.WriteMessage(ca.Strings.i());
                        using (Licensing.DataLinkSyncer syncer = new Licensing.DataLinkSyncer())
                        {
                            // The initial 1 is always overwritten by the out parameter of
                            // GetStoredSettings.
                            int syncAecOnly = 1;
                            string dataSourceName = this.GetStoredSettings(out syncAecOnly);
                            // The syncer is given the document, the source name and the flag, in
                            // that order, before Synchronize runs.
                            syncer.SetDocument(mdiActiveDocument);
                            syncer.SetDataSourceName(dataSourceName);
                            syncer.SetSyncAecOnly(syncAecOnly);
                            syncer.Synchronize(SyncDirection.DBtoDWG);
                            // Returning inside the using block disposes the syncer on the way out.
                            return;
                        }
                    }
                    mdiActiveDocument.Editor.WriteMessage(ca.Strings.J());
                }
            }
            catch (System.Exception ex)
            {
                // Any exception, including a null license from CheckLicense, is shown with its
                // full text and stack trace.
                MessageBox.Show(ex.ToString(), this.errorCaption, MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }
        /// <summary>
        /// Does the same as ACADBIN, but synchronizes in the DWGtoDB direction.
        /// </summary>
        [CommandMethod("ACADBOUT")]
        public void AcaDbOut()
        {
            if (!ValidCadVersion(25.0))
            {
                MessageBox.Show(ca.Strings.h(), ca.Strings.I(), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }
            try
            {
                Document mdiActiveDocument = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                Editor editor = mdiActiveDocument.Editor;
                if (CheckLicense() && !mdiActiveDocument.IsReadOnly)
                {
                    if (mdiActiveDocument.Name.Split(new char[]
                    {
                        '\\'
                    }).Length > 1)
                    {
                        mdiActiveDocument.Editor.WriteMessage(ca.Strings.i());
                        using (Licensing.DataLinkSyncer syncer = new Licensing.DataLinkSyncer())
                        {
                            int syncAecOnly = 1;
                            string dataSourceName = this.GetStoredSettings(out syncAecOnly);
                            syncer.SetDocument(mdiActiveDocument);
                            syncer.SetDataSourceName(dataSourceName);
                            syncer.SetSyncAecOnly(syncAecOnly);
                            // A second, separate syncer is created and disposed at once;
                            // Synchronize runs on the configured syncer from the using statement.
                            new Licensing.DataLinkSyncer().Dispose();
                            syncer.Synchronize(SyncDirection.DWGtoDB);
                            return;
                        }
                    }
                    mdiActiveDocument.Editor.WriteMessage(ca.Strings.J());
                }
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(ex.ToString(), this.errorCaption, MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }
        /// <summary>
        /// Has no try/catch, so exceptions reach AutoCAD directly. A failed license check ends the
        /// command silently, and a read-only drawing gets message j.
        /// </summary>
        [CommandMethod("ACADBMAKE")]
        public void AcaDbMake()
        {
            if (!ValidCadVersion(25.0))
            {
                MessageBox.Show(ca.Strings.h(), ca.Strings.I(), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }
            Document mdiActiveDocument = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (CheckLicense())
            {
                if (!mdiActiveDocument.IsReadOnly)
                {
                    if (mdiActiveDocument.Name.Split(new char[]
                    {
                        '\\'
                    }).Length > 1)
                    {
                        using (Licensing.DataLinkSyncer syncer = new Licensing.DataLinkSyncer())
                        {
                            int syncAecOnly = 1;
                            string dataSourceName = this.GetStoredSettings(out syncAecOnly);
                            syncer.SetDocument(mdiActiveDocument);
                            syncer.SetDataSourceName(dataSourceName);
                            // Registers the drawing using only the document and the source name;
                            // the sync flag read above is not passed to the syncer.
                            syncer.RegisterDocument();
                            return;
                        }
                    }
                    mdiActiveDocument.Editor.WriteMessage(ca.Strings.J());
                    return;
                }
                else
                {
                    mdiActiveDocument.Editor.WriteMessage(ca.Strings.j());
                }
            }
        }
        /// <summary>
        /// Opens the block table for write and creates its extension dictionary if it has none. It
        /// shows a dialog filled with the stored settings and saves the result as a new Xrecord,
        /// all in one transaction.
        /// </summary>
        [CommandMethod("AcaDbSettings")]
        public void AcDbSourceUI()
        {
            if (!ValidCadVersion(25.0))
            {
                MessageBox.Show(ca.Strings.h(), ca.Strings.I(), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }
            try
            {
                Document mdiActiveDocument = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                Editor editor = mdiActiveDocument.Editor;
                if (!mdiActiveDocument.IsReadOnly)
                {
                    string text = null;
                    int num = 1;
                    using (Transaction transaction = mdiActiveDocument.TransactionManager.StartTransaction())
                    {
                        BlockTable blockTable = (BlockTable)transaction.GetObject
                            (
                                mdiActiveDocument.Database.BlockTableId,
                                OpenMode.ForWrite
                            );
                        if (blockTable.ExtensionDictionary.IsNull)
                        {
                            blockTable.CreateExtensionDictionary();
                        }
                        acDbSettings acDbSettings = new acDbSettings();
                        // GetStoredSettings starts its own transaction, nested in this one, and
                        // ends it without writing anything.
                        acDbSettings.SourceName = this.GetStoredSettings(out num);
                        acDbSettings.SyncAecOnly = num;
                        // The result of ShowDialog is not checked, so whatever SourceName and
                        // SyncAecOnly hold after the dialog closes is saved.
                        acDbSettings.ShowDialog();
                        text = acDbSettings.SourceName;
                        num = acDbSettings.SyncAecOnly;
                        acDbSettings.Dispose();
                        DBDictionary dBDictionary = (DBDictionary)blockTable.ExtensionDictionary.GetObject
                            (
                                OpenMode.ForRead
                            );
                        Xrecord xrecord = new Xrecord();
                        // Group code 1 holds the name as text and group code 90 holds the flag as
                        // a 32-bit integer. GetStoredSettings reads them by position 0 and 1, so
                        // this order must not change.
                        ResultBuffer resultBuffer = new ResultBuffer(new TypedValue[]
                        {
                            new TypedValue(1, text),
                            new TypedValue(90, num)
                        });
                        xrecord.Data = resultBuffer;
                        // The dictionary was opened for read, and SetAt needs it open for write.
                        dBDictionary.UpgradeOpen();
                        // SetAt replaces any existing entry under the same key, so a drawing keeps
                        // only one settings record.
                        dBDictionary.SetAt(this.xrecordKey, xrecord);
                        // Registers the new Xrecord with the transaction so that Commit writes it
                        // to the database.
                        transaction.AddNewlyCreatedDBObject(xrecord, true);
                        transaction.Commit();
                        xrecord.Dispose();
                        resultBuffer.Dispose();
                        // Reads the settings again after the commit, so the message reports the
                        // value actually stored.
                        text = this.GetStoredSettings(out num);
                        editor.WriteMessage(ca.Strings.K() + text);
                        transaction.Dispose();
                        return;
                    }
                }
                mdiActiveDocument.Editor.WriteMessage(ca.Strings.j());
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(ex.ToString(), this.errorCaption, MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }
        /// <summary>
        /// Does the same as the dialog command, but prompts on the command line, so it also works
        /// in scripts.
        /// </summary>
        [CommandMethod("-AcaDbSettings")]
        public void AcDbSourceCommandLine()
        {
            if (!ValidCadVersion(25.0))
            {
                MessageBox.Show(ca.Strings.h(), ca.Strings.I(), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }
            try
            {
                Document mdiActiveDocument = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                Editor editor = mdiActiveDocument.Editor;
                if (!mdiActiveDocument.IsReadOnly)
                {
                    string text = null;
                    int num = 1;
                    using (Transaction transaction = mdiActiveDocument.TransactionManager.StartTransaction())
                    {
                        BlockTable blockTable = (BlockTable)transaction.GetObject
                            (
                                mdiActiveDocument.Database.BlockTableId,
                                OpenMode.ForWrite
                            );
                        if (blockTable.ExtensionDictionary.IsNull)
                        {
                            blockTable.CreateExtensionDictionary();
                        }
                        PromptStringOptions promptStringOptions = new PromptStringOptions(ca.Strings.k());
                        // With AllowSpaces off, a space ends the input, so a source name that
                        // contains spaces cannot be typed here.
                        promptStringOptions.AllowSpaces = false;
                        promptStringOptions.DefaultValue = this.GetStoredSettings(out num);
                        promptStringOptions.UseDefaultValue = true;
                        // On a cancelled or non-OK prompt, text keeps the stored name.
                        text = promptStringOptions.DefaultValue;
                        PromptResult stringx = editor.GetString(promptStringOptions);
                        if (stringx.Status == PromptStatus.OK)
                        {
                            text = stringx.StringResult;
                        }
                        // Accepts only 0 or 1: AllowNegative is off and UpperLimit is 1. Pressing
                        // Enter keeps the stored flag because UseDefaultValue is on.
                        PromptIntegerOptions promptIntegerOptions = new PromptIntegerOptions(ca.Strings.L());
                        promptIntegerOptions.AllowNegative = false;
                        promptIntegerOptions.AllowArbitraryInput = false;
                        promptIntegerOptions.DefaultValue = num;
                        promptIntegerOptions.UpperLimit = 1;
                        promptIntegerOptions.UseDefaultValue = true;
                        PromptIntegerResult integer = editor.GetInteger(promptIntegerOptions);
                        if (integer.Status == PromptStatus.OK)
                        {
                            num = integer.Value;
                        }
                        DBDictionary dBDictionary = (DBDictionary)blockTable.ExtensionDictionary.GetObject
                            (
                                OpenMode.ForRead
                            );
                        Xrecord xrecord = new Xrecord();
                        ResultBuffer resultBuffer = new ResultBuffer(new TypedValue[]
                        {
                            new TypedValue(1, text),
                            new TypedValue(90, num)
                        });
                        xrecord.Data = resultBuffer;
                        dBDictionary.UpgradeOpen();
                        dBDictionary.SetAt(this.xrecordKey, xrecord);
                        transaction.AddNewlyCreatedDBObject(xrecord, true);
                        transaction.Commit();
                        xrecord.Dispose();
                        resultBuffer.Dispose();
                        // Unlike the dialog command, this prints the entered text without reading
                        // the record back.
                        editor.WriteMessage(ca.Strings.K() + text);
                        transaction.Dispose();
                        return;
                    }
                }
                mdiActiveDocument.Editor.WriteMessage(ca.Strings.j());
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(ex.ToString(), this.errorCaption, MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }
        /// <summary>
        /// Checks only the AutoCAD version: no license check and no read-only check come before the
        /// modal dialog.
        /// </summary>
        [CommandMethod("ACADBDECIMAL")]
        public void AcaDbDecimal()
        {
            if (!ValidCadVersion(25.0))
            {
                MessageBox.Show(ca.Strings.h(), ca.Strings.I(), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return;
            }
            new DecimalChoice().ShowDialog();
        }
        /// <summary>
        /// Starts from the static acDbSettings.DataSourceName and a flag of 1, then replaces both
        /// with the values in the drawing's Xrecord, if there is one.
        /// </summary>
        private string GetStoredSettings(out int syncAecOnly)
        {
            string text = acDbSettings.DataSourceName;
            syncAecOnly = 1;
            Document mdiActiveDocument = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            using (Transaction transaction = mdiActiveDocument.TransactionManager.StartTransaction())
            {
                BlockTable blockTable = (BlockTable)transaction.GetObject
                    (
                        mdiActiveDocument.Database.BlockTableId,
                        OpenMode.ForRead
                    );
                if (!blockTable.ExtensionDictionary.IsNull)
                {
                    // Any failure is caught and the defaults are kept, such as a missing key from
                    // GetAt, fewer than two values, or a wrong type. Since text is set before the
                    // int cast, a record whose second value is not an int returns the stored name
                    // with the default flag 1.
                    try
                    {
                        DBDictionary dBDictionary = (DBDictionary)blockTable.ExtensionDictionary.GetObject(OpenMode.ForRead);
                        ObjectId objectId = dBDictionary.GetAt(this.xrecordKey);
                        Xrecord xrecord = (Xrecord)transaction.GetObject(objectId, OpenMode.ForRead);
                        ResultBuffer data = xrecord.Data;
                        var array = data.AsArray();
                        text = array[0].Value.ToString();
                        syncAecOnly = (int)array[1].Value;
                        data.Dispose();
                    }
                    catch
                    {
                    }

                    finally
                    {
                        // Only reads happen here, so the nested transaction is aborted rather than
                        // committed.
                        transaction.Abort();
                    }

                }
                // When the block table has no extension dictionary, this Dispose ends the
                // uncommitted transaction, and the defaults are returned.
                transaction.Dispose();
            }
            return text;
        }
    }
}
