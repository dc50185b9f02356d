using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace TorridonTerminal.Tests
{
    public class ScriptExecuterTests
    {
        [System.Runtime.InteropServices.DllImport("USER32.DLL")]
        static extern bool LockWindowUpdate(IntPtr hWnd);

        /// <summary>Handles window messages until Done holds, for at most 20 s.</summary>
        static void PumpUntil(Func<bool> Done)
        {
            Stopwatch sClock = Stopwatch.StartNew();
            while (!Done() && sClock.ElapsedMilliseconds < 20000)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            Assert.True(Done());
        }

        static Color LineColor(RichTextBox Box, int Line)
        {
            Box.Select(Box.GetFirstCharIndexFromLine(Line), 1);
            return Box.SelectionColor;
        }

        /// <summary>Opens Tools > Script Executor after typing Commands in the terminal.</summary>
        static ScriptExecuter Open(MainForm Main, string Commands)
        {
            Ui.Type(Main, Commands);
            Ui.Menu(Main, "cmdScriptRun").PerformClick();
            return Ui.Field<ScriptExecuter>(Main, "mExecuteDialog");
        }

        /// <summary>Answers the file dialog that Act opens with Path.</summary>
        static void PickFile(string Path, Action Act)
        {
            Ui.WhenShown<Form>(d =>
            {
                d.Controls.OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = Path;
                d.Controls.OfType<Button>().First(b => b.Text == "Save" || b.Text == "Open").PerformClick();
            }, f => f.Text.StartsWith("Select"));
            Act();
        }

        [Fact]
        public void ScriptExecutorReplaysTheTerminalsCommands()
        {
            Ui.OnSerialModule((sModule, sMain) =>
            {
                ScriptExecuter sScript = Open(sMain, "volt 5\r# check it\rvolt?\r");
                RichTextBox sLines = Ui.Field<RichTextBox>(sScript, "rtbScript"), sLog = Ui.Field<RichTextBox>(sScript, "rtbLog");
                Assert.Equal(new[] { "volt 5", "# check it", "volt?" }, sLines.Lines.Take(3));
                // Step runs the current line and logs it with its reply
                Ui.Field<Button>(sScript, "bStep").PerformClick();
                Assert.Equal(new[] { "volt 5", "OK" }, sLog.Lines.Take(2));
                Assert.Equal(Color.Green, LineColor(sLog, 1));
                // Double-click picks the line to run from; Run goes to the end and gives the windows back
                PickLine(sScript, 1);
                Ui.Field<Button>(sScript, "bClearLog").PerformClick();
                Assert.Equal("", sLog.Text);
                Button sRun = Ui.Field<Button>(sScript, "bRun");
                sRun.PerformClick();
                Assert.False(sMain.Enabled);
                PumpUntil(() => sRun.Enabled);
                Assert.True(sMain.Enabled);
                Assert.Equal(new[] { "# check it", "volt?", "5" }, sLog.Lines.Take(3));
                // Save, clear, load: the same script
                string sFile = Path.Combine(sModule.Dir, "script.txt");
                string[] sSaved = sLines.Lines;
                PickFile(sFile, () => Ui.Menu(sScript, "cmdSave").PerformClick());
                Ui.Field<Button>(sScript, "bClearScript").PerformClick();
                Assert.Equal("", sLines.Text);
                PickFile(sFile, () => Ui.Menu(sScript, "cmdLoad").PerformClick());
                Assert.Equal(sSaved, sLines.Lines);
                Assert.Equal(Color.DarkGreen, LineColor(sLines, 1));
                // The format timer colours an edited script's comment and error lines
                sLines.AppendText("FAIL here\r\n# note\r\n");
                PumpUntil(() => LineColor(sLines, sSaved.Length - 1) == Color.Red);
                Assert.Equal(Color.DarkGreen, LineColor(sLines, sSaved.Length));
                sScript.Dispose();
            });
        }

        /// <summary>Makes Line the one to run from, as a double-click on it does.</summary>
        static void PickLine(ScriptExecuter Script, int Line)
        {
            RichTextBox sLines = Ui.Field<RichTextBox>(Script, "rtbScript");
            sLines.SelectionStart = sLines.GetFirstCharIndexFromLine(Line);
            Ui.Call(Script, "rtbScript_MouseDoubleClick", sLines, new MouseEventArgs(MouseButtons.Left, 2, 0, 0, 0));
        }

        [Fact]
        public void StopAbortsARun()
        {
            Ui.OnSerialModule((sModule, sMain) =>
            {
                ScriptExecuter sScript = Open(sMain, "");
                Ui.Field<RichTextBox>(sScript, "rtbScript").Text = string.Concat(Enumerable.Range(1, 8).Select(i => "run" + i + " 1\r\n"));
                PickLine(sScript, 0);
                Button sRun = Ui.Field<Button>(sScript, "bRun");
                sRun.PerformClick();
                PumpUntil(() => sModule.Received("run2 1"));
                Ui.Field<Button>(sScript, "bStop").PerformClick();
                Assert.True(sRun.Enabled);
                Assert.True(sMain.Enabled);
                Stopwatch sClock = Stopwatch.StartNew();
                PumpUntil(() => sClock.ElapsedMilliseconds > 1500);
                Assert.False(sModule.Received("run5 1"));
                // Closing the window during a run ends the run and gives the main window back
                sRun.PerformClick();
                PumpUntil(() => sModule.Received("run6 1"));
                sScript.Close();
                PumpUntil(() => sMain.Enabled && !Ui.Field<Thread>(sScript, "mRunThread").IsAlive);
            });
        }

        /// <summary>Clicks Step and gives the title of the refusal it shows.</summary>
        static string StepRefusal(Button Step)
        {
            string sRefusal = null;
            Ui.WhenShown<Form>(b => { sRefusal = b.Text; b.Close(); }, f => f.Text == "End of Script!");
            Step.PerformClick();
            return sRefusal;
        }

        [Fact]
        public void ScriptRecordingAndStepRules()
        {
            Ui.OnSerialModule((sModule, sMain) =>
            {
                ScriptExecuter sScript = Open(sMain, "");
                RichTextBox sLines = Ui.Field<RichTextBox>(sScript, "rtbScript"), sLog = Ui.Field<RichTextBox>(sScript, "rtbLog");
                // Only commands and line comments are recorded; typed ones go straight in while it is open
                foreach (CommsLogLine_Type sType in Enum.GetValues(typeof(CommsLogLine_Type)))
                    sScript.AppendLogLine(new CommsLogLine(sType, sType.ToString()));
                Ui.Type(sMain, "volt?\r");
                Assert.Equal(new[] { "LineComment", "Command", "volt?", "" }, sLines.Lines);
                // Stepping before a line is picked, or past the last line, is refused
                Button sStep = Ui.Field<Button>(sScript, "bStep");
                Assert.Equal("End of Script!", StepRefusal(sStep));
                // A step the module does not answer
                PickLine(sScript, 2);
                sModule.Control("mute");
                sStep.PerformClick();
                Assert.Equal("Fail: No response from module", sLog.Lines.Last(l => l != ""));
                sModule.Control("unmute");
                sStep.PerformClick();
                Assert.Equal("End of Script!", StepRefusal(sStep));
                // Moving past the last line leaves no window's drawing locked
                Assert.True(LockWindowUpdate(sMain.Handle));
                LockWindowUpdate(IntPtr.Zero);
                sScript.Dispose();
            });
        }
    }
}
