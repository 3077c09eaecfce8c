/*
 * Exercises DataLinkSyncer in both directions against the DoorValues table, using the property
 * sets of the open test drawing. Each test registers the drawing first where it needs to, seeds or
 * changes table rows and mapping entries through Execute, runs one synchronisation and then checks
 * the drawing values, the table rows and the printed diagnostics. The cases cover duplicate and
 * missing rows, values that cannot be set, block references only (sync flag 0), unregistered
 * drawings, truncated reals, unreachable columns and fraction formatting.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FENROTOR.AcaDbXMgd;
using Licensing;
using Xunit;

namespace AcaDbXMgd.Tests
{
    public class SynchronizeTests : HostTest
    {
        /// <summary>
        /// The sync flag defaults to 1; the block reference test passes 0.
        /// </summary>
        private bool Synchronize(SyncDirection direction, int syncFlag = 1)
        {
            using (var syncer = Syncer("AcaDb", syncFlag))
                return syncer.Synchronize(direction);
        }

        private void Register()
        {
            using (var syncer = Syncer())
                Assert.True(syncer.RegisterDocument());
        }

        /// <summary>A value row as ODBC writes it: the drawing name with doubled backslashes.</summary>
        private void InsertRow(string handle, string label, double width, int count, string fire) =>
            Execute("INSERT INTO DoorValues (Handle, DwgName, Label, Width, Count, Fire) VALUES (?, ?, ?, ?, ?, ?)",
                handle, Doc.Name.Replace("\\", "\\\\"), label, width, count, fire);

        /// <summary>
        /// ToDictionary throws on a repeated handle, so every test that reads rows this way also
        /// checks that no handle appears twice.
        /// </summary>
        private Dictionary<string, object[]> ValueRows() =>
            Rows("SELECT Handle, DwgName, Label, Width, Count, Fire, Area, Material, Scale FROM DoorValues").ToDictionary(r => (string)r[0]);

        [Fact]
        public void DatabaseValuesGoIntoTheDrawing()
        {
            Register();
            InsertRow("2B", "D-201", 1.5, 3, "maybe");
            // Two identical rows for 2B produce the "Rows found for one object: 2" report checked
            // below.
            InsertRow("2B", "D-201", 1.5, 3, "maybe");
            Assert.True(Synchronize(SyncDirection.DBtoDWG));
            var door = SetValues("2B", "DoorData");
            Assert.Equal("D-201", door["Label"]);
            Assert.Equal("1.5", door["Width"]);
            Assert.Equal("3", door["Count"]);
            // "maybe" cannot be set as Fire, so the drawing keeps its earlier True and the failure
            // is printed.
            Assert.Equal("True", door["Fire"]);
            // 2C has no table row, so it keeps its label and the missing value is reported for
            // handle 2C.
            Assert.Equal("D-102", SetValues("2C", "DoorData")["Label"]);
            string output = Output.ToString();
            Assert.Contains("Property Label: no value in column Label for handle 2C", output);
            Assert.Contains("Property Fire: value not set:", output);
            Assert.Contains("Rows found for one object: 2", output);
        }

        [Fact]
        public void APropertyWithoutValueKeepsTheOthersValues()
        {
            // Removes the Count entry from the drawing text, so one property of 2B has no value
            // when the database values are applied.
            File.WriteAllText(DrawingPath, File.ReadAllText(DrawingPath).Replace("Count\t1\tFire\tTrue", "Fire\tTrue"));
            Doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.Open(DrawingPath);
            Register();
            InsertRow("2B", "D-201", 1.5, 3, "True");
            Assert.True(Synchronize(SyncDirection.DBtoDWG));
            Assert.Equal("D-201", SetValues("2B", "DoorData")["Label"]);
            Assert.Contains("Property Count: value not set:", Output.ToString());
        }

        [Fact]
        public void SyncFlagZeroTakesTheBlockReferences()
        {
            Register();
            InsertRow("2D", "D-301", 0.7, 5, "True");
            InsertRow("2B", "D-201", 1.5, 3, "True");
            // With flag 0 only block references are synchronised: 2D takes its row, while 2B keeps
            // D-101 despite its row.
            Assert.True(Synchronize(SyncDirection.DBtoDWG, 0));
            Assert.Equal("D-301", SetValues("2D", "DoorData")["Label"]);
            Assert.Equal("D-101", SetValues("2B", "DoorData")["Label"]);
            Assert.Contains("Block references in the drawing: 1", Output.ToString());
        }

        [Fact]
        public void UnregisteredDrawingIsNotSynchronised()
        {
            InsertRow("2B", "D-201", 1.5, 3, "True");
            // Without registration both directions return false, leaving the drawing label and the
            // single seeded row untouched.
            Assert.False(Synchronize(SyncDirection.DBtoDWG));
            Assert.False(Synchronize(SyncDirection.DWGtoDB));
            Assert.Equal("D-101", SetValues("2B", "DoorData")["Label"]);
            Assert.Single(ValueRows());
            Assert.Contains("not registered", Output.ToString());
        }

        [Fact]
        public void DrawingValuesGoIntoTheDatabaseOnceEach()
        {
            Register();
            // Other drawings' rows whose texts join to the same string are no duplicates.
            Execute("INSERT INTO DoorValues (Handle, DwgName) VALUES ('F1', 'd'), ('F', '1d')");
            Assert.True(Synchronize(SyncDirection.DWGtoDB));
            var rows = ValueRows();
            // The two foreign rows plus one row each for 2B and 2C.
            Assert.Equal(4, rows.Count);
            Assert.Equal(new object[] { "2B", Doc.Name.Replace("\\", "\\\\"), "D-101", 0.9, 1, "True", 1.89, "Oak", 1.25 }, rows["2B"]);
            Assert.Equal(new object[] { "D-102", 1.2, 2, "False", 2.52, "Oak", 2.0 }, rows["2C"].Skip(2));
            // The syncer remembers the data link file it used; slashes are normalised before
            // comparing.
            Assert.Equal(DataLink.Replace('/', '\\'), DataLinkSyncer.ActiveDataFile.Replace('/', '\\'));

            File.WriteAllText(DrawingPath, File.ReadAllText(DrawingPath).Replace("D-101", "D-111"));
            Doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.Open(DrawingPath);
            // Changes the label in the drawing and duplicates the 2B row, so the second export
            // must update the existing rows without adding any; the table stays at four rows.
            Execute("INSERT INTO DoorValues (Handle, DwgName, Label, Width, Count, Fire, Area, Material, Scale) SELECT Handle, DwgName, Label, Width, Count, Fire, Area, Material, Scale FROM DoorValues WHERE Handle = '2B'");
            Assert.True(Synchronize(SyncDirection.DWGtoDB));
            rows = ValueRows();
            Assert.Equal(4, rows.Count);
            Assert.Equal("D-111", rows["2B"][2]);
        }

        [Fact]
        public void DecimalCodeZeroCutsRealsAndAFailedWriteIsShownOnce()
        {
            Register();
            // DecimalCode 0 cuts rather than rounds: widths 0.9 and 1.2 are stored as 0.0 and 1.0.
            Execute("UPDATE AcaDbMapping SET DecimalCode = 0 WHERE PropertyName IN ('Width', 'Area')");
            // Pointing Count at a column that does not exist leaves Count null in every row, and
            // the failure is shown in a single message even though two objects are written.
            Execute("UPDATE AcaDbMapping SET DataLink = 'AcaDb!DoorValues!Missing' WHERE PropertyName = 'Count'");
            var messages = WithDialogs(() => Assert.True(Synchronize(SyncDirection.DWGtoDB)));
            var rows = ValueRows();
            Assert.Equal(0.0, rows["2B"][3]);
            Assert.Equal(1.0, rows["2C"][3]);
            Assert.All(rows.Values, r => Assert.IsType<System.DBNull>(r[4]));
            Assert.Contains("Missing", Assert.Single(messages));
        }

        [Fact]
        public void AFailedColumnTypeQueryLeavesNoConnectionForTheNextProperty()
        {
            // The Info link reaches the same server but a different database, so the column type
            // lookup for Label fails there.
            File.WriteAllText(Root + "Data Links/Info.udl", File.ReadAllText(DataLink).Replace("DATABASE=acadb_test;", "DATABASE=information_schema;"));
            Execute("UPDATE AcaDbMapping SET DataLink = 'Info!DoorValues!Label' WHERE PropertyName = 'Label'");
            Register();
            Assert.True(Synchronize(SyncDirection.DWGtoDB));
            var rows = ValueRows();
            // Label stays null while Width, the next property, is still written as 0.9.
            Assert.Equal(new object[] { System.DBNull.Value, 0.9 }, rows["2B"].Skip(2).Take(2));
            Assert.Contains("Property set DoorData, property Label: the value could not be written.", Output.ToString());
        }

        [Fact]
        public void FormatFractionSnapsToQuarters()
        {
            // 0.1 gives "0", 0.125 reaches "1/4", 0.6 gives "1/2", and 0.9 stays at "3/4" instead
            // of rising to a whole number.
            Assert.Equal("0", DataLinkSyncer.FormatFraction(0.1));
            Assert.Equal("1/4", DataLinkSyncer.FormatFraction(0.125));
            Assert.Equal("1/2", DataLinkSyncer.FormatFraction(0.6));
            Assert.Equal("3/4", DataLinkSyncer.FormatFraction(0.9));
        }
    }
}
