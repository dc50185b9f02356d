using System;
using System.Windows.Forms;

namespace TorridonTerminal.Tests
{
    /// <summary>
    /// Runs the main window in a process of its own, for the test of how the program ends:
    /// "exit" clicks File > Exit, "close" closes the window.
    /// </summary>
    static class ChildProgram
    {
        [STAThread]
        static int Main(string[] Args)
        {
            MainForm sMain = new MainForm();
            Ui.WhenShown<ModuleSelector>(d => ((Button)d.CancelButton).PerformClick());
            sMain.Shown += (s, e) =>
            {
                if (Args[0] == "exit") Ui.Menu(sMain, "cmdExitApp").PerformClick();
                else sMain.Close();
            };
            Application.Run(sMain);
            return 0;
        }
    }
}
