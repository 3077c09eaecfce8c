/*
 * Runs the plug-in inside a separate host process and directly, to check the load banner, the
 * licence gate on typed commands, the refusal above CAD version 25.0, and culture-independent
 * version checks. Host starts the host executable with the plug-in, plus an optional drawing,
 * writes the whole command input, and returns everything printed after a zero exit code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.Runtime;
using FENROTOR.AcaDbXMgd;
using Xunit;

namespace AcaDbXMgd.Tests
{
    public class StartTests : HostTest
    {
        /// <summary>Runs the host's command line on the plug-in with the given input.</summary>
        private string Host(string input, string drawing = null)
        {
            // A null drawing is dropped before quoting; because DrawingPath is absolute,
            // Path.Combine returns it unchanged instead of putting it under BuildFolder.
            string arguments = string.Join(" ", new[] { "AcadHost/AcadHost.exe", "AcaDbXMgd/AcaDbXMgd.dll", drawing }
                .Where(a => a != null).Select(a => "\"" + Path.Combine(BuildFolder, a) + "\""));
            var start = new ProcessStartInfo("mono", arguments) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            using (Process host = Process.Start(start))
            {
                host.StandardInput.Write(input);
                // Closing standard input ends the host's input, so it stops after the given
                // commands.
                host.StandardInput.Close();
                // Reading the output to the end before WaitForExit keeps the host from blocking on
                // a full output pipe.
                string output = host.StandardOutput.ReadToEnd();
                host.WaitForExit();
                Assert.Equal(0, host.ExitCode);
                return output;
            }
        }

        [Fact]
        public void LoadingPrintsTheBanner()
        {
            Assert.Contains(" AcaDbXMgd version 1.0.0.0, FENROTOR ", Host("NOSUCH\n"));
        }

        [Fact]
        public void LicenceCheckedCommandsTypedAtTheHostEndAtTheLicenceCheck()
        {
            // Stores a data source in the drawing, so any command that got past the licence check
            // would reach the database.
            File.AppendAllText(DrawingPath, "xrecord\tAcaDbXMgd\t1\tAcaDb\t90\t1\n");
            string before = string.Join("\n", File.ReadAllLines(DrawingPath).Where(l => !l.StartsWith("#")));
            string output = Host("ACADBMAKE\nACADBIN\nACADBOUT\n", DrawingPath);
            Assert.DoesNotContain("Synchronising", output);
            Assert.DoesNotContain("Data Links folder", output);
            Assert.Empty(Rows("SELECT DwgName FROM AcaDbDrawings"));
            Assert.Empty(Rows("SELECT Handle FROM DoorValues"));
            // Lines starting with # are ignored and the lines are compared in sorted order, so
            // only changes in content count.
            Assert.Equal(before.Split('\n').OrderBy(l => l), File.ReadAllLines(DrawingPath).Where(l => !l.StartsWith("#")).OrderBy(l => l));
        }

        [Fact]
        public void EveryCommandAboveVersion25IsRefusedWithTheMessageBox()
        {
            // A version string above 25.0 makes every command stop at the version check.
            Environment.SetEnvironmentVariable("ACADVER", "25.1s");
            var commands = typeof(AcaDbCommands).GetMethods().Where(m => m.GetCustomAttributes(typeof(CommandMethodAttribute), false).Any()).ToList();
            // The count guards the loop: adding or removing a command method changes it.
            Assert.Equal(6, commands.Count);
            foreach (MethodInfo command in commands)
            {
                var messages = WithDialogs(() => command.Invoke(new AcaDbCommands(), null));
                Assert.Contains("up to version 25.0", Assert.Single(messages));
            }
            // Refused commands print nothing to the command line.
            Assert.Equal("", Output.ToString());
        }

        [Fact]
        public void VersionIsReadAlikeInACommaLocale()
        {
            var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
            // de-DE uses a comma as the decimal separator, so this checks that 25.0 is still
            // accepted there.
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try
            {
                Assert.True(AcaDbCommands.ValidCadVersion(25.0));
            }
            finally
            {
                // The thread's culture is put back even when the assertion fails, so later tests
                // are not affected.
                System.Threading.Thread.CurrentThread.CurrentCulture = culture;
            }
        }
    }
}
