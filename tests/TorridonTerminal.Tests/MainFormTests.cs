/*
 * Drives MainForm through its dialogs, keys, menu items, buttons and window messages, then checks
 * the terminal text, private fields and the lines the module process reports as received. Tests
 * that need particular links create their own StandIn in a using block, so its process and folder
 * end with the test; the others go through Ui.OnSerialModule. Each Ui.WhenShown handler is set up
 * before the click or Show that opens its dialog. One test instead starts a separate process and
 * only waits for it to end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Renmeza.Torridon.Devices;
using Xunit;

namespace TorridonTerminal.Tests
{
    public class MainFormTests
    {
        /// <summary>
        /// The module's greeting as it appears in the terminal, ending at the &gt; prompt. Several
        /// tests assert that the text ends with it, so a change to the module script's banner or to
        /// how the form lays out lines breaks them.
        /// </summary>
        const string Banner = "Torridon 2.5\" HS Lite Drive Control Module\nFirmware Version 1.20\n>";

        [Fact]
        public void StartShowsConnectionDialogAndCancelLeavesNoDevice()
        {
            Ui.Run(() =>
            {
                MainForm sMain = new MainForm();
                bool sDialogShown = false;
                // The handler records that the selector appeared and cancels it, so Show returns
                // with no device chosen.
                Ui.WhenShown<ModuleSelector>(d => { sDialogShown = true; ((Button)d.CancelButton).PerformClick(); });
                sMain.Show();
                Assert.True(sDialogShown);
                Assert.True(sMain.Visible);
                Assert.True(Ui.Field<int>(sMain, "mLineHeight") > 0);
                Assert.Equal("NO DEVICE CONNECTED", Ui.Terminal(sMain));
                // With no device, the text must stay exactly the same after version\r, so nothing
                // is echoed or sent.
                Ui.Type(sMain, "version\r");
                Assert.Equal("NO DEVICE CONNECTED", Ui.Terminal(sMain));
                Ui.Release(sMain);
            });
        }

        [Fact]
        public void ConnectsOverEachLink()
        {
            // One module process serves all three links at once, and {dir} makes the tty and usb
            // paths private to this test.
            using (StandIn sModule = new StandIn("--serial", "{dir}/tty", "--telnet", "127.0.0.1", "--usb", "{dir}/usb"))
            {
                // Each pair is the link number passed to Ui.Start and its target: 0 is serial with
                // the tty path, 1 is USB with an empty target, and 2 is telnet at the loopback
                // address.
                foreach (var sLink in new[] { Tuple.Create(0, sModule.Tty), Tuple.Create(1, ""), Tuple.Create(2, "127.0.0.1") })
                    Ui.Run(() =>
                    {
                        MainForm sMain = Ui.Start(sLink.Item1, sLink.Item2);
                        string sText = Ui.Terminal(sMain);
                        Assert.StartsWith("\nConnection Open\n", sText);
                        Assert.EndsWith(Banner, sText);
                        Ui.Type(sMain, "volt 5\r");
                        // The command is shown after the prompt, then the reply OK, then a fresh
                        // prompt.
                        Assert.EndsWith(">volt 5\nOK\n>", Ui.Terminal(sMain));
                        Ui.Release(sMain);
                    });
            }
        }

        [Fact]
        public void TerminalSendsCommandsAndShowsReplies()
        {
            Ui.OnSerialModule((sModule, sMain) =>
            {
                Ui.Type(sMain, "volt 5\r");
                Ui.Type(sMain, "volt?\r");
                // The reply 5 shows the module kept the value from volt 5.
                Assert.EndsWith(">volt?\n5\n>", Ui.Terminal(sMain));
                // A comment is echoed and logged, not sent
                Ui.Type(sMain, "# note\r");
                // The comment appears twice, once after the prompt and once as an output line,
                // followed by a new prompt.
                Assert.EndsWith(">volt?\n5\n># note\n# note\n>", Ui.Terminal(sMain));
                Assert.False(sModule.Received("# note"));
                // mScriptLog keeps all three lines in typing order, and the comment is included
                // even though it was never sent.
                Assert.Equal(new[] { "volt 5", "volt?", "# note" }, Ui.Field<List<CommsLogLine>>(sMain, "mScriptLog").Select(l => l.Text));
                // Empty Enter clears the screen: the banner's ESC[2J scrolls it by blank lines
                Ui.Type(sMain, "\r");
                Assert.True(sModule.Received("*CLR"));
                // Contains is used rather than EndsWith because the banner follows the blank
                // lines.
                Assert.Contains("# note\n>\n" + new string('\n', 10), Ui.Terminal(sMain));
                Assert.EndsWith(Banner, Ui.Terminal(sMain));
            });
        }

        [Fact]
        public void EditingKeysAndHistory()
        {
            Ui.OnSerialModule((sModule, sMain) =>
            {
                // The \b removes the x, so the module receives volt 7.
                Ui.Type(sMain, "volx\bt 7\r");
                Assert.EndsWith(">volt 7\nOK\n>", Ui.Terminal(sMain));
                // Tab recalls the last command in place of what is typed
                Ui.Type(sMain, "abc\t");
                // abc is gone and volt 7 sits on the input line with no newline yet.
                Assert.EndsWith(">volt 7", Ui.Terminal(sMain));
                // Seven backspaces erase the seven characters of the recalled volt 7 before each
                // of s0 1 to s11 1 is entered.
                for (int i = 0; i < 12; i++) Ui.Type(sMain, "\b\b\b\b\b\b\bs" + i + " 1\r");
                List<string> sHistory = Ui.Field<List<string>>(sMain, "mCmdHistory");
                // History holds 13 commands (volt 7 plus twelve), capped at 10, so the three
                // oldest (volt 7, s0 1, s1 1) are dropped and s2 1 comes first.
                Assert.Equal(10, sHistory.Count);
                Assert.Equal("s2 1", sHistory[0]);
            });
        }

        static void Keys(MainForm Main, Keys Key)
        {
            // Passes MainForm_KeyDown the form and a KeyEventArgs with Control added to Key, as
            // for Ctrl+C or Ctrl+V.
            Ui.Call(Main, "MainForm_KeyDown", Main, new KeyEventArgs(System.Windows.Forms.Keys.Control | Key));
        }

        [Fact]
        public void CopyAndPasteThroughTheClipboard()
        {
            Ui.OnSerialModule((sModule, sMain) =>
            {
                RichTextBox sTerminal = Ui.Field<RichTextBox>(sMain, "rtbTerminal");
                // Selects the eight letters of Firmware in the banner line.
                sTerminal.Select(sTerminal.Text.IndexOf("Firmware"), 8);
                Keys(sMain, System.Windows.Forms.Keys.C);
                Assert.Equal("Firmware", Clipboard.GetText());
                // Only the first line is pasted
                Clipboard.SetText("volt 3\r\nvolt 4");
                Keys(sMain, System.Windows.Forms.Keys.V);
                // Pasting alone sends nothing; the command goes out only when Enter follows.
                Ui.Type(sMain, "\r");
                Assert.True(sModule.Received("volt 3"));
                Assert.False(sModule.Received("volt 4"));
                // At most 64 characters
                Clipboard.SetText(new string('x', 70));
                Keys(sMain, System.Windows.Forms.Keys.V);
                // Seventy characters are cut to 64, the same length that TerminalLinkTests finds
                // to be the longest command the library accepts.
                Assert.Equal(new string('x', 64), Ui.Field<string>(sMain, "mCurrentCommand"));
            });
        }

        [Fact]
        public void SilentModuleGivesNoResponse()
        {
            Ui.OnSerialModule((sModule, sMain) =>
            {
                // Control returns only after the module prints mute done, so the mute is in force
                // before the command.
                sModule.Control("mute");
                Ui.Type(sMain, "volt?\r");
                // With no reply the terminal shows a blank line and the message, and no new prompt
                // follows.
                Assert.EndsWith(">volt?\n\nNo response from module!\n", Ui.Terminal(sMain));
            });
        }

        [Fact]
        public void DisconnectAndTheButtonShowTheDialogAgain()
        {
            Ui.OnSerialModule((sModule, sMain) =>
            {
                // The device is kept so its port can still be checked after the form lets go of
                // it.
                AttachedDevice sDevice = Ui.Field<AttachedDevice>(sMain, "mMyDevice");
                bool sShown = false;
                Ui.WhenShown<ModuleSelector>(d => { sShown = true; ((Button)d.CancelButton).PerformClick(); });
                Ui.Menu(sMain, "cmdDisconnect").PerformClick();
                Assert.True(sShown);
                // Disconnect closes the port even though the dialog was then cancelled.
                Assert.False(sDevice.TerminalComms.IsPortOpen);
                Assert.EndsWith("NO DEVICE CONNECTED", Ui.Terminal(sMain));
                Assert.True(Ui.Field<bool>(sMain, "mTerminalLocked"));
                // The "Looking for missing device" button brings the dialog back; connecting unlocks
                Ui.WhenShown<ModuleSelector>(d => Ui.Connect(d, 0, sModule.Tty));
                Ui.Call(sMain, "bShowConnect_Click", sMain, EventArgs.Empty);
                Assert.False(Ui.Field<bool>(sMain, "mTerminalLocked"));
                Assert.EndsWith(Banner, Ui.Terminal(sMain));
            });
        }

        /// <summary>What Windows does when a USB device comes or goes.</summary>
        static void DeviceChange(MainForm Main)
        {
            // Sends WndProc a message for the form's own handle with this id and zero parameters.
            Ui.Call(Main, "WndProc", Message.Create(Main.Handle, 0x219, IntPtr.Zero, IntPtr.Zero));
        }

        [Fact]
        public void UnpluggedUsbModuleIsSoughtUntilItReturns()
        {
            // Only the USB link is offered, so reconnecting can only happen through USB.
            using (StandIn sModule = new StandIn("--usb", "{dir}/usb"))
                Ui.Run(() =>
                {
                    MainForm sMain = Ui.Start(1, "");
                    Ui.Type(sMain, "volt 5\r");
                    // A device change while the module answers changes nothing
                    DeviceChange(sMain);
                    Assert.EndsWith(">volt 5\nOK\n>", Ui.Terminal(sMain));
                    sModule.Control("unplug");
                    // The module returns 1.5 s later from another thread. The assertion right
                    // after DeviceChange already expects the reconnect text, so the call is
                    // expected to return only once the module is back.
                    new Thread(() => { Thread.Sleep(1500); sModule.Control("plug"); }).Start();
                    DeviceChange(sMain);
                    Assert.EndsWith(">volt 5\nOK\n>\nDevice has been disconnected!\n\nDevice reconnected\n>", Ui.Terminal(sMain));
                    Ui.Type(sMain, "volt?\r");
                    Assert.EndsWith(">volt?\n5\n>", Ui.Terminal(sMain));
                    // Gone for good: the button ends the search and shows the dialog
                    sModule.Control("unplug");
                    Button sButton = Ui.Field<Button>(sMain, "bShowConnect");
                    Ui.WhenShown<ModuleSelector>(d => ((Button)d.CancelButton).PerformClick());
                    System.Windows.Forms.Timer sTimer = new System.Windows.Forms.Timer { Interval = 500 };
                    // A WinForms timer ticks on the UI thread every 500 ms. It clicks bShowConnect
                    // once the button appears during the search, then stops so it clicks only
                    // once.
                    sTimer.Tick += (s, e) => { if (sButton.Visible) { sTimer.Stop(); sButton.PerformClick(); } };
                    sTimer.Start();
                    DeviceChange(sMain);
                    // The cancelled dialog leaves no device, so no reconnect line follows the
                    // disconnect message.
                    Assert.EndsWith("Device has been disconnected!\nNO DEVICE CONNECTED", Ui.Terminal(sMain));
                    Assert.False(sButton.Visible);
                    Ui.Release(sMain);
                });
        }

        [Fact]
        public void UsbModuleChosenAfterDisconnectIsSoughtToo()
        {
            using (StandIn sModule = new StandIn("--serial", "{dir}/tty", "--usb", "{dir}/usb"))
                Ui.Run(() =>
                {
                    MainForm sMain = Ui.Start(0, sModule.Tty);
                    // The selector opened by Disconnect is answered with USB link 1, so the device
                    // being searched for was chosen through the dialog rather than at start.
                    Ui.WhenShown<ModuleSelector>(d => Ui.Connect(d, 1, ""));
                    Ui.Menu(sMain, "cmdDisconnect").PerformClick();
                    sModule.Control("unplug");
                    new Thread(() => { Thread.Sleep(1500); sModule.Control("plug"); }).Start();
                    DeviceChange(sMain);
                    Assert.EndsWith("\nDevice has been disconnected!\n\nDevice reconnected\n>", Ui.Terminal(sMain));
                    Ui.Release(sMain);
                });
        }

        [Fact]
        public void ExitAndClosingTheWindowEndTheProgram()
        {
            foreach (string sHow in new[] { "exit", "close" })
            {
                // Runs this test assembly under mono with exit or close as its argument. The test
                // passes only if that process ends within 30 s.
                Process sChild = Process.Start(new ProcessStartInfo("mono", "\"" + Assembly.GetExecutingAssembly().Location + "\" " + sHow) { UseShellExecute = false });
                bool sEnded = sChild.WaitForExit(30000);
                // A process that did not end is killed so it does not outlive the test, and sHow
                // then names the way that failed.
                if (!sEnded) sChild.Kill();
                Assert.True(sEnded, sHow);
            }
        }

        [Fact]
        public void AboutShowsTheVersion()
        {
            Ui.Run(() =>
            {
                MainForm sMain = new MainForm();
                Ui.WhenShown<ModuleSelector>(d => ((Button)d.CancelButton).PerformClick());
                sMain.Show();
                string sMessage = null;
                // Matches any form except MainForm. It reads that form's private string fields and
                // takes the first one starting with Torridon Terminal v, then closes the form so
                // the menu click returns.
                Ui.WhenShown<Form>(b =>
                {
                    sMessage = b.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
                        .Select(f => f.GetValue(b) as string).FirstOrDefault(t => t != null && t.StartsWith("Torridon Terminal v"));
                    b.Close();
                }, f => !(f is MainForm));
                Ui.Menu(sMain, "cmdAbout").PerformClick();
                // StartsWith allows any text after the version.
                Assert.StartsWith("Torridon Terminal v" + Application.ProductVersion, sMessage);
                Ui.Release(sMain);
            });
        }
    }
}
