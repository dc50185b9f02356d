using System.Windows.Forms;
using Xunit;

namespace TorridonTerminal.Tests
{
    public class MainFormTests
    {
        [Fact]
        public void StartShowsConnectionDialogAndCancelLeavesNoDevice()
        {
            Ui.Run(() =>
            {
                MainForm sMain = new MainForm();
                bool sDialogShown = false;
                Ui.WhenShown<ModuleSelector>(d => { sDialogShown = true; ((Button)d.CancelButton).PerformClick(); });
                sMain.Show();
                Assert.True(sDialogShown);
                Assert.True(sMain.Visible);
                Assert.True(Ui.Field<int>(sMain, "mLineHeight") > 0);
                Assert.Equal("NO DEVICE CONNECTED", Ui.Terminal(sMain));
                Ui.Type(sMain, "version\r");
                Assert.Equal("NO DEVICE CONNECTED", Ui.Terminal(sMain));
                Ui.Release(sMain);
            });
        }
    }
}
