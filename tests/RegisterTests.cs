/*
 * Checks that registering the open drawing adds one AcaDbDrawings row the first time and refuses
 * the second attempt, and that a data link that is missing or has no ODBC connection registers
 * nothing.
 */
using System.IO;
using Xunit;

namespace AcaDbXMgd.Tests
{
    public class RegisterTests : HostTest
    {
        private bool Register(string dataSource)
        {
            using (var syncer = Syncer(dataSource))
                return syncer.RegisterDocument();
        }

        [Fact]
        public void RegistersTheDrawingOnce()
        {
            Assert.True(Register("AcaDb"));
            // The second attempt returns false and reports the drawing as already registered,
            // while the table below still holds a single row.
            Assert.False(Register("AcaDb"));
            Assert.Equal(Doc.Name, Assert.Single(Rows("SELECT DwgName FROM AcaDbDrawings"))[0]);
            Assert.Contains("already registered", Output.ToString());
        }

        [Fact]
        public void MissingOrBrokenDataLinkRegistersNothing()
        {
            Assert.False(Register("Missing"));
            Assert.Contains("\"Missing\" does not exist", Output.ToString());
            File.WriteAllText(Root + "Data Links/Broken.udl", "[oledb]\r\nProvider=MSDASQL.1\r\n");
            bool result = true;
            // The broken link's failure is expected among the texts WithDialogs returns, not in
            // the command line Output.
            var messages = WithDialogs(() => result = Register("Broken"));
            Assert.False(result);
            Assert.Contains("No ODBC connection", Assert.Single(messages));
            Assert.Empty(Rows("SELECT DwgName FROM AcaDbDrawings"));
        }
    }
}
