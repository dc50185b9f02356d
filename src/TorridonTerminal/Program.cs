/*
 * Starts the terminal by enabling visual styles, then runs MainForm's message loop until that
 * window closes.
 */
using System;
using System.Windows.Forms;

namespace TorridonTerminal
{
    static class Program
    {
        /// <summary>
        /// Application exceution entry point
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            // Must run before any window is created, so it stays ahead of constructing MainForm.
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
