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

        /// <summary>Runs a window scenario on its own UI thread and rethrows its failure.</summary>
        public static void Run(Action Scenario)
        {
            Exception sFailure = null;
            Thread sThread = new Thread(() => { try { Scenario(); } catch (Exception e) { sFailure = e; } });
            sThread.SetApartmentState(ApartmentState.STA);
            sThread.Start();
            sThread.Join();
            if (sFailure != null) throw new Exception("UI scenario failed", sFailure);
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
        public static void WhenShown<T>(Action<T> Act) where T : Form
        {
            System.Windows.Forms.Timer sTimer = new System.Windows.Forms.Timer();
            sTimer.Interval = 50;
            sTimer.Tick += (s, e) =>
            {
                T sForm = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible);
                if (sForm == null) return;
                sTimer.Stop();
                Act(sForm);
            };
            sTimer.Start();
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
