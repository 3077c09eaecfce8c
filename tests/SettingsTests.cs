/*
 * Drives the data source settings of AcaDbCommands through its dialog and its command line
 * prompts, then reads what was stored back through the private GetStoredSettings method. Stored()
 * returns the saved data source name with an integer flag, which starts as (null, 1) on the test
 * drawing. The tests cover applying sources in the dialog, accepting defaults at the prompts, and
 * a read-only drawing whose stored values must survive both commands.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using FENROTOR.AcaDbXMgd;
using Xunit;
using CadApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace AcaDbXMgd.Tests
{
    public class SettingsTests : HostTest
    {
        /// <summary>
        /// xUnit builds a new test class instance for every test, so each test starts with its own
        /// commands object.
        /// </summary>
        private readonly AcaDbCommands commands = new AcaDbCommands();

        private (string, int) Stored()
        {
            var arguments = new object[] { 0 };
            // GetStoredSettings returns its integer through a by-reference parameter, so the value
            // is read back from arguments[0] after Invoke.
            var name = (string)typeof(AcaDbCommands).GetMethod("GetStoredSettings", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(commands, arguments);
            return (name, (int)arguments[0]);
        }

        [Fact]
        public void DialogAppliesTheDataSourceAndStoresTheSettings()
        {
            File.Copy(DataLink, Root + "Data Links/Other.udl");
            // The handlers act on the dialog forms in turn: two Apply attempts with different
            // sources, then OK with the AEC-only box cleared, which matches the 0 stored below.
            var messages = WithDialogs(commands.AcDbSourceUI,
                form =>
                {
                    Control<TextBox>(form, "dataSourceTextBox").Text = "Missing";
                    Click(form, "applyButton");
                },
                form =>
                {
                    Control<TextBox>(form, "dataSourceTextBox").Text = "Other";
                    Click(form, "applyButton");
                },
                form =>
                {
                    Control<CheckBox>(form, "syncAecOnlyCheckBox").Checked = false;
                    Click(form, "okButton");
                });
            Assert.Contains("\"Missing\" not found in", messages[0]);
            Assert.Contains("No connection could be made", messages[2]);
            Assert.Contains("\"Other\" found in", messages[3]);
            // The indices checked above pick out the Missing lookup, the failed connection and the
            // found Other link among the five messages.
            Assert.Equal(5, messages.Count);
            // Applying a source rewrites the data source part of every mapping row's DataLink.
            Assert.All(Rows("SELECT DataLink FROM AcaDbMapping"), r => Assert.StartsWith("Other!DoorValues!", (string)r[0]));
            Assert.Equal(("Other", 0), Stored());
            Assert.EndsWith("Data source: Other", Output.ToString());
        }

        [Fact]
        public void CommandLineStoresTheAnswersAndOffersThemAsDefaults()
        {
            Assert.Equal((null, 1), Stored());
            Console.SetIn(new StringReader("other\n0\n"));
            commands.AcDbSourceCommandLine();
            Assert.Equal(("other", 0), Stored());
            // Empty answers accept the offered defaults, so the stored pair stays the same.
            Console.SetIn(new StringReader("\n\n"));
            commands.AcDbSourceCommandLine();
            Assert.Equal(("other", 0), Stored());
            // With no input left, the command also keeps the stored values.
            Console.SetIn(new StringReader(""));
            commands.AcDbSourceCommandLine();
            Assert.Equal(("other", 0), Stored());
            Assert.Contains("<other>", Output.ToString());
            Doc.Save();
            // After several stores, saving leaves exactly one xrecord line, so each store replaces
            // the record instead of adding another.
            Assert.Single(File.ReadAllLines(DrawingPath), l => l.StartsWith("xrecord"));
        }

        [Fact]
        public void ReadOnlyDrawingKeepsItsSettings()
        {
            // Marks the drawing read-only and appends a stored record holding "kept" and flag 1,
            // which both commands must then leave untouched.
            File.WriteAllText(DrawingPath, File.ReadAllText(DrawingPath).Replace("readonly\t0", "readonly\t1") + "xrecord\tAcaDbXMgd\t1\tkept\t90\t1\n");
            Doc = CadApplication.DocumentManager.Open(DrawingPath);
            Console.SetIn(new StringReader("other\n0\n"));
            commands.AcDbSourceCommandLine();
            commands.AcDbSourceUI();
            Assert.Equal(("kept", 1), Stored());
            // Each of the two commands reports the read-only state once.
            Assert.Equal(2, Output.ToString().Split('\n').Count(l => l.Contains("read-only")));
        }
    }
}
