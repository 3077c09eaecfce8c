/*
 * Tests the decimal-format command end to end: the drawing is registered and synced into the test
 * database, then for each combo entry a dialog step picks it and clicks OK. The one message box
 * text and each mapping row's DecimalCode are checked against that entry.
 */
using System.Windows.Forms;
using FENROTOR.AcaDbXMgd;
using Xunit;

namespace AcaDbXMgd.Tests
{
    public class DecimalChoiceTests : HostTest
    {
        [Fact]
        public void ChosenEntryCodeGoesToEveryMappingRow()
        {
            using (var syncer = Syncer())
                Assert.True(syncer.RegisterDocument());
            using (var syncer = Syncer())
                Assert.True(syncer.Synchronize(SyncDirection.DWGtoDB));
            foreach (int entry in new[] { 0, 1 })
            {
                var messages = WithDialogs(new AcaDbCommands().AcaDbDecimal, form =>
                {
                    Control<ComboBox>(form, "formatComboBox").SelectedIndex = entry;
                    Click(form, "okButton");
                });
                // Assert.Single fails when the command showed no message box or more than one.
                Assert.Contains(entry == 0 ? "quarters" : "full decimals", Assert.Single(messages));
                Assert.All(Rows("SELECT DecimalCode FROM AcaDbMapping"), r => Assert.Equal(entry, r[0]));
            }
        }
    }
}
