using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorridonTerminal.Tests
{
    /// <summary>
    /// Drives the program's windows under Xvfb through their own controls and handlers.
    /// </summary>
    static class Ui
    {
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
        /// <summary>First failure raised inside a window's handler, which WinForms would show in a dialog.</summary>
        static Exception mFailure;

        static Ui()
        {
            Application.ThreadException += (s, e) => { if (mFailure == null) mFailure = e.Exception; };
        }

        /// <summary>Runs a window scenario on its own UI thread and rethrows its failure.</summary>
        public static void Run(Action Scenario)
        {
            mFailure = null;
            Thread sThread = new Thread(() => { try { Scenario(); } catch (Exception e) { if (mFailure == null) mFailure = e; } });
            sThread.SetApartmentState(ApartmentState.STA);
            sThread.Start();
            sThread.Join();
            if (mFailure != null) throw new Exception("UI scenario failed", mFailure);
        }

        public static T Field<T>(object Owner, string Name)
        {
            return (T)Owner.GetType().GetField(Name, Any).GetValue(Owner);
        }

        public static object Call(object Owner, string Name, params object[] Args)
        {
            return Owner.GetType().GetMethod(Name, Any).Invoke(Owner, Args);
        }

        /// <summary>Once a window of type T is showing (a modal one too), hands it to Act.</summary>
        public static void WhenShown<T>(Action<T> Act, Func<T, bool> Which = null) where T : Form
        {
            System.Windows.Forms.Timer sTimer = new System.Windows.Forms.Timer();
            sTimer.Interval = 50;
            sTimer.Tick += (s, e) =>
            {
                T sForm = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible && (Which == null || Which(f)));
                if (sForm == null) return;
                sTimer.Stop();
                try { Act(sForm); }
                catch (Exception ex) { if (mFailure == null) mFailure = ex; sForm.Close(); }
            };
            sTimer.Start();
        }

        /// <summary>Opens the main window and connects through its dialog; Link is the dialog's position: 0 Serial, 1 USB, 2 Telnet.</summary>
        public static MainForm Start(int Link, string Target)
        {
            MainForm sMain = new MainForm();
            WhenShown<ModuleSelector>(d => Connect(d, Link, Target));
            sMain.Show();
            return sMain;
        }

        /// <summary>Runs Scenario on a main window connected over serial to a module stand-in of its own.</summary>
        public static void OnSerialModule(Action<StandIn, MainForm> Scenario)
        {
            using (StandIn sModule = new StandIn("--serial", "{dir}/tty"))
                Run(() =>
                {
                    MainForm sMain = Start(0, sModule.Tty);
                    Scenario(sModule, sMain);
                    Release(sMain);
                });
        }

        public static void Connect(ModuleSelector Dialog, int Link, string Target)
        {
            Field<ComboBox>(Dialog, "cbLink").SelectedIndex = Link;
            Field<ComboBox>(Dialog, "cbTarget").Text = Target;
            Field<Button>(Dialog, "bScan").PerformClick();
            Assert.Single(Field<ListBox>(Dialog, "lbModules").Items);
            Field<Button>(Dialog, "bConnect").PerformClick();
            Assert.Equal(DialogResult.OK, Dialog.DialogResult);
        }

        /// <summary>Keys typed into the main window: the form sees each first (KeyPreview), then the terminal.</summary>
        public static void Type(MainForm Main, string Keys)
        {
            foreach (char c in Keys)
            {
                KeyPressEventArgs sArgs = new KeyPressEventArgs(c);
                Call(Main, "MainForm_KeyPress", Main, sArgs);
                if (!sArgs.Handled) Call(Main, "rtbTerminal_KeyPress", Main, sArgs);
            }
        }

        public static ToolStripMenuItem Menu(Form Owner, string Name)
        {
            return Field<ToolStripMenuItem>(Owner, Name);
        }

        public static string Terminal(MainForm Main)
        {
            return Field<RichTextBox>(Main, "rtbTerminal").Text;
        }

        /// <summary>Disposes the main window; closing it would end the test process.</summary>
        public static void Release(MainForm Main)
        {
            Main.FormClosing -= (FormClosingEventHandler)Delegate.CreateDelegate(typeof(FormClosingEventHandler), Main, "MainForm_FormClosing");
            Main.Dispose();
        }
    }
}
