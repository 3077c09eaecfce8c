using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;
using FENROTOR.AcaDbXMgd;
using Licensing;
using Xunit;
using CadApplication = Autodesk.AutoCAD.ApplicationServices.Core.Application;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AcaDbXMgd.Tests
{
    /// <summary>
    /// Each test gets its own roamable root whose Data Links folder holds AcaDb.udl (the shipped
    /// data link, pointed at the database acadb_test, whose tables are made anew from the shipped
    /// schema), a saved copy of the sample drawing as the active document, and its console output.
    /// </summary>
    public abstract class HostTest : IDisposable
    {
        protected static readonly string BuildFolder = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(HostTest).Assembly.Location), ".."));
        protected static readonly string SampleDrawing = Path.Combine(BuildFolder, "..", "stubs", "AcadHost", "Sample.dwg");
        protected readonly string Root;
        protected readonly string DataLink;
        protected readonly string DrawingPath;
        protected readonly StringWriter Output = new StringWriter();
        protected Document Doc;
        private readonly TextWriter console = Console.Out;

        protected HostTest()
        {
            Root = Path.Combine(Path.GetTempPath(), "acadb-" + Guid.NewGuid().ToString("N")) + "/";
            Directory.CreateDirectory(Root + "Data Links");
            Environment.SetEnvironmentVariable("ACAD_ROAMABLE_ROOT", Root);
            Environment.SetEnvironmentVariable("ACADVER", null);
            DataLink = Root + "Data Links/AcaDb.udl";
            File.WriteAllText(DataLink, File.ReadAllText(Path.Combine(BuildFolder, "AcaDb.udl")).Replace("DATABASE=acadb;", "DATABASE=acadb_test;"));
            string schema = "DROP TABLE IF EXISTS AcaDbDrawings, AcaDbMapping, DoorValues;" + File.ReadAllText(Path.Combine(BuildFolder, "AcaDb.sql"));
            foreach (string statement in schema.Split(';').Where(s => s.Trim().Length > 0))
                Execute(statement);
            DrawingPath = Root + "test.dwg";
            File.Copy(SampleDrawing, DrawingPath);
            Doc = CadApplication.DocumentManager.Open(DrawingPath);
            Console.SetOut(Output);
        }

        public void Dispose()
        {
            Console.SetOut(console);
            Directory.Delete(Root, true);
        }

        protected void Execute(string sql, params object[] values)
        {
            using (OdbcConnection connection = AcaDbCommands.GetOdbcConnection(DataLink))
            {
                var command = new OdbcCommand(sql, connection);
                foreach (object value in values)
                    command.Parameters.AddWithValue("p", value);
                command.ExecuteNonQuery();
            }
        }

        protected List<object[]> Rows(string sql)
        {
            var rows = new List<object[]>();
            using (OdbcConnection connection = AcaDbCommands.GetOdbcConnection(DataLink))
            using (OdbcDataReader reader = new OdbcCommand(sql, connection).ExecuteReader())
                while (reader.Read())
                {
                    var row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    rows.Add(row);
                }
            return rows;
        }

        internal DataLinkSyncer Syncer(string dataSource = "AcaDb", int syncFlag = 1)
        {
            var syncer = new DataLinkSyncer();
            syncer.SetDocument(Doc);
            syncer.SetDataSourceName(dataSource);
            syncer.SetSyncAecOnly(syncFlag);
            return syncer;
        }

        /// <summary>Saves the drawing and gives the values of an object's property set as the file
        /// holds them (property name, value).</summary>
        protected Dictionary<string, string> SetValues(string handle, string set)
        {
            Doc.Save();
            string[] fields = File.ReadAllLines(DrawingPath).Select(l => l.Split('\t'))
                .Single(f => f[0] == "pset" && f[1] == handle && f[2] == set);
            var values = new Dictionary<string, string>();
            for (int i = 3; i + 1 < fields.Length; i += 2)
                values[fields[i]] = fields[i + 1];
            return values;
        }

        /// <summary>Runs the action while a timer answers what it opens: a message box is closed
        /// and its texts are returned; any other form is handed to the next step, which drives it, and
        /// closed after five seconds when no step is left.</summary>
        protected static List<string> WithDialogs(Action action, params Action<Form>[] steps)
        {
            var messages = new List<string>();
            int next = 0, idle = 0;
            var timer = new Timer { Interval = 100 };
            timer.Tick += (sender, e) =>
            {
                Form form = Application.OpenForms.Cast<Form>().LastOrDefault();
                if (form == null)
                    return;
                if (form.GetType().Name.Contains("MessageBox"))
                {
                    messages.Add(string.Join(" ", form.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance)
                        .Where(f => f.FieldType == typeof(string)).Select(f => f.GetValue(form))));
                    form.Close();
                }
                else if (next < steps.Length)
                {
                    // Posted, so that the dialogs it opens are answered by later ticks.
                    Action<Form> step = steps[next++];
                    form.BeginInvoke((Action)(() => step(form)));
                }
                else if (++idle > 50)
                    form.Close();
            };
            timer.Start();
            try
            {
                action();
            }
            finally
            {
                timer.Dispose();
            }
            return messages;
        }

        /// <summary>Clicks a button of a form, found by its field name.</summary>
        protected static void Click(Form form, string button) => Control<Button>(form, button).PerformClick();

        protected static T Control<T>(Form form, string field) =>
            (T)form.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
    }
}
