using System.Linq;
using Licensing;
using Xunit;

namespace AcaDbXMgd.Tests
{
    public class RegisterTests : HostTest
    {
        private bool Register(string dataSource)
        {
            using (var syncer = new DataLinkSyncer())
            {
                syncer.SetDocument(Doc);
                syncer.SetDataSourceName(dataSource);
                return syncer.RegisterDocument();
            }
        }

        [Fact]
        public void RegistersTheDrawingOnce()
        {
            Assert.True(Register("AcaDb"));
            Assert.False(Register("AcaDb"));
            var rows = Rows("SELECT DwgName FROM AcaDbDrawings");
            Assert.Equal(Doc.Name, Assert.Single(rows)[0]);
            Assert.Contains("already registered", Output.ToString());
        }
    }
}
