using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Renmeza.Torridon.Devices;

namespace TorridonTerminal
{
    /// <summary>
    /// The form is the only owner of the device connection and closes it on disconnect, reconnect
    /// and close; every handler runs on the UI thread.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// WndProc message to indicate USB port changed
        /// </summary>
        private const int WM_DEVICECHANGE = 0x219;
        /// <summary>
        /// WndProc Message to Indicate scroll window to buttom
        /// </summary>
        private const int SB_BOTTOM = 7;
        /// <summary>
        /// WndProc Message to indicate window scroll change
        /// </summary>
        private const int WM_VSCROLL = 0x115;
        #region ============== Variables and Window Initializer======================
        /// <summary>
        /// DLL import to call SendMessage from WINUSER.H
        /// </summary>
        /// <param name="hWnd">Top level handle to window to recieve message</param>
        /// <param name="Msg">Message see WndProc</param>
        /// <param name="wParam">Word Parameter</param>
        /// <param name="lParam">Long Paramter</param>
        /// <returns>Response Integer</returns>
        [DllImport("USER32.DLL", CharSet = CharSet.Auto)]
        protected static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);
        #region Winow Auto-Generated Variables
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.RichTextBox rtbTerminal;
        private System.Windows.Forms.MenuStrip menuStrip1;
        private System.Windows.Forms.ToolStripMenuItem fileToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem cmdDisconnect;
        private System.Windows.Forms.ToolStripSeparator toolStripMenuItem1;
        private System.Windows.Forms.ToolStripMenuItem cmdExitApp;
        private System.Windows.Forms.ToolStripMenuItem helpToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem cmdAbout;
        private System.Windows.Forms.Button bShowConnect;
        private ToolStripMenuItem toolsToolStripMenuItem;
        private ToolStripMenuItem cmdScriptRun;
        #endregion
        #region Class Variables
        /// <summary>
        /// Current Device Object for Terminal to talk to
        /// </summary>
        private AttachedDevice mMyDevice;
        /// <summary>
        /// Color to put standard text in (Black)
        /// </summary>
        private Color mStandardColor;
        /// <summary>
        /// Color to put system (local) text in (Red)
        /// </summary>
        private Color mSystemColor;
        /// <summary>
        /// Font to use for standard text in terminal (Bitstream Vera Sans Mono, 12, Black)
        /// </summary>
        private Font mStandardFont;
        /// <summary>
        /// Font to use for System text in terminal (Bitstream Vera Sans Mono, 12, Italic, Red)
        /// </summary>
        private Font mItalicFont;
        /// <summary>
        /// Number of ms to wait for a terminal response to a command
        /// </summary>
        private uint mTimeout = 2000;
        /// <summary>
        /// Current line height of the Rich Textbox Terminal
        /// </summary>
        private int mLineHeight = -1;
        /// <summary>
        /// List of recently used commands
        /// </summary>
        private List<string> mCmdHistory = new List<string>();
        /// <summary>
        /// Text of current command being entered
        /// </summary>
        private String mCurrentCommand = "";
        /// <summary>
        /// Blocks Terminal from Recieving Inputs
        /// </summary>
        private bool mTerminalLocked = false;
        /// <summary>
        /// Serial Number of Current Device
        /// </summary>
        private string mCurrSerial = null;
        /// <summary>
        /// Part Number of Current Device
        /// </summary>
        private string mCurrPart = null;
        /// <summary>
        /// Whether current device is on USB (true) or not (false)
        /// </summary>
        private bool mDevOnUsb = false;
        /// <summary>
        /// List of Sent and Recieved Data
        /// </summary>
        private List<CommsLogLine> mScriptLog = new List<CommsLogLine>();
        /// <summary>
        /// Script Executer Object (Pops up when Script Executer clicked)
        /// </summary>
        private ScriptExecuter mExecuteDialog = null;
        /// <summary>
        /// Font types to be used by ChangeFont() Method
        /// </summary>
        private enum FontType {
            /// <summary>
            /// Standard Font (12 point, Vera Sans Mono, in Black)
            /// </summary>
            Standard,
            /// <summary>
            /// System Font (12 Point, Vera Sans Mono, in Red)
            /// </summary>
            System
        };
        #endregion
        /// <summary>
        /// Dispose if Needed
        /// </summary>
        /// <param name="disposing">if true ask components to dispose themselves, if false used existing disposing</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// Initialize the components for Main Window
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.rtbTerminal = new System.Windows.Forms.RichTextBox();
            this.menuStrip1 = new System.Windows.Forms.MenuStrip();
            this.fileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.cmdDisconnect = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItem1 = new System.Windows.Forms.ToolStripSeparator();
            this.cmdExitApp = new System.Windows.Forms.ToolStripMenuItem();
            this.helpToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.cmdAbout = new System.Windows.Forms.ToolStripMenuItem();
            this.toolsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.cmdScriptRun = new System.Windows.Forms.ToolStripMenuItem();
            this.bShowConnect = new System.Windows.Forms.Button();
            this.menuStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // rtbTerminal
            // 
            this.rtbTerminal.AcceptsTab = true;
            this.rtbTerminal.BackColor = System.Drawing.SystemColors.ControlLightLight;
            this.rtbTerminal.Dock = System.Windows.Forms.DockStyle.Fill;
            this.rtbTerminal.Font = new System.Drawing.Font("Bitstream Vera Sans Mono", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.rtbTerminal.Location = new System.Drawing.Point(0, 24);
            this.rtbTerminal.Name = "rtbTerminal";
            this.rtbTerminal.ReadOnly = true;
            this.rtbTerminal.Size = new System.Drawing.Size(594, 341);
            this.rtbTerminal.TabIndex = 1;
            this.rtbTerminal.Text = "";
            this.rtbTerminal.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.rtbTerminal_KeyPress);
            // 
            // menuStrip1
            // 
            this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.fileToolStripMenuItem,
            this.helpToolStripMenuItem,
            this.toolsToolStripMenuItem});
            this.menuStrip1.Location = new System.Drawing.Point(0, 0);
            this.menuStrip1.Name = "menuStrip1";
            this.menuStrip1.Size = new System.Drawing.Size(594, 24);
            this.menuStrip1.TabIndex = 2;
            this.menuStrip1.Text = "menuStrip1";
            // 
            // fileToolStripMenuItem
            // 
            this.fileToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.cmdDisconnect,
            this.toolStripMenuItem1,
            this.cmdExitApp});
            this.fileToolStripMenuItem.Name = "fileToolStripMenuItem";
            this.fileToolStripMenuItem.Size = new System.Drawing.Size(37, 20);
            this.fileToolStripMenuItem.Text = "&File";
            // 
            // cmdDisconnect
            // 
            this.cmdDisconnect.Name = "cmdDisconnect";
            this.cmdDisconnect.Size = new System.Drawing.Size(133, 22);
            this.cmdDisconnect.Text = "&Disconnect";
            this.cmdDisconnect.Click += new System.EventHandler(this.cmdDisconnect_Click);
            // 
            // toolStripMenuItem1
            // 
            this.toolStripMenuItem1.Name = "toolStripMenuItem1";
            this.toolStripMenuItem1.Size = new System.Drawing.Size(130, 6);
            // 
            // cmdExitApp
            // 
            this.cmdExitApp.Name = "cmdExitApp";
            this.cmdExitApp.Size = new System.Drawing.Size(133, 22);
            this.cmdExitApp.Text = "E&xit";
            this.cmdExitApp.Click += new System.EventHandler(this.cmdExitApp_Click);
            // 
            // helpToolStripMenuItem
            // 
            this.helpToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.cmdAbout});
            this.helpToolStripMenuItem.Name = "helpToolStripMenuItem";
            this.helpToolStripMenuItem.Size = new System.Drawing.Size(44, 20);
            this.helpToolStripMenuItem.Text = "&Help";
            // 
            // cmdAbout
            // 
            this.cmdAbout.Name = "cmdAbout";
            this.cmdAbout.Size = new System.Drawing.Size(107, 22);
            this.cmdAbout.Text = "&About";
            this.cmdAbout.Click += new System.EventHandler(this.cmdAbout_Click);
            // 
            // toolsToolStripMenuItem
            // 
            this.toolsToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.cmdScriptRun});
            this.toolsToolStripMenuItem.Name = "toolsToolStripMenuItem";
            this.toolsToolStripMenuItem.Size = new System.Drawing.Size(48, 20);
            this.toolsToolStripMenuItem.Text = "Tools";
            // 
            // cmdScriptRun
            // 
            this.cmdScriptRun.Name = "cmdScriptRun";
            this.cmdScriptRun.Size = new System.Drawing.Size(152, 22);
            this.cmdScriptRun.Text = "Script Executor";
            this.cmdScriptRun.Click += new System.EventHandler(this.cmdScriptRun_Click);
            // 
            // bShowConnect
            // 
            this.bShowConnect.Location = new System.Drawing.Point(215, 147);
            this.bShowConnect.Name = "bShowConnect";
            this.bShowConnect.Size = new System.Drawing.Size(163, 79);
            this.bShowConnect.TabIndex = 3;
            this.bShowConnect.Text = "Looking for missing device  Click to Cancel...";
            this.bShowConnect.UseVisualStyleBackColor = true;
            this.bShowConnect.Visible = false;
            this.bShowConnect.Click += new System.EventHandler(this.bShowConnect_Click);
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(594, 365);
            this.Controls.Add(this.bShowConnect);
            this.Controls.Add(this.rtbTerminal);
            this.Controls.Add(this.menuStrip1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.KeyPreview = true;
            this.MainMenuStrip = this.menuStrip1;
            this.Name = "MainForm";
            this.Text = "Torridon Terminal";
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.MainForm_KeyPress);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.Resize += new System.EventHandler(this.MainForm_Resize);
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.MainForm_KeyDown);
            this.menuStrip1.ResumeLayout(false);
            this.menuStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        /// <summary>
        /// Initialize Components and Variables
        /// </summary>
        public MainForm()
        {
            InitializeComponent();
            mStandardColor = Color.Black;
            mSystemColor = Color.Red;
            mStandardFont = rtbTerminal.SelectionFont;
            mItalicFont = new Font(mStandardFont, FontStyle.Italic);
        }
        #endregion

        #region Communication Helper Methods
        /// <summary>
        /// Changes Font for text in the Rich textbox terminal
        /// </summary>
        /// <param name="Type">Font to change to: BasicFont or SystemFont</param>
        private void ChangeFont(FontType Type)
        {
            switch (Type)
            {
                case FontType.System:
                    rtbTerminal.SelectionFont = mItalicFont;
                    rtbTerminal.SelectionColor = mSystemColor;
                    break;
                case FontType.Standard:
                    rtbTerminal.SelectionFont = mStandardFont;
                    rtbTerminal.SelectionColor = mStandardColor;
                    break;
                default:
                    rtbTerminal.SelectionFont = mStandardFont;
                    rtbTerminal.SelectionColor = mStandardColor;
                    break;
            }
        }
        /// <summary>
        /// Writes a returned line to the rich text box terminal
        /// </summary>
        /// <param name="Line">Text to write to the local rich text box</param>
        private void DisplayReturnedLine(string Line)
        {
            // The clear-screen sequence is only honoured at the very start of a line; the rest of
            // the line is written on after the screen is scrolled clear.
            if (Line.IndexOf("\x1b[2J") == 0) //if string starts with "esc"[2J
            {
                ScrollClearScreen();
                // The escape sequence is four characters long, so the remainder starts at index 4;
                // a line of repeated clear sequences recurses once per sequence.
                DisplayReturnedLine(Line.Substring(4));
            }
            else
                rtbTerminal.AppendText(Line + "\n");
        }
        /// <summary>
        /// Clears Screen by Scrolling all text off the terminal window
        /// </summary>
        private void ScrollClearScreen()
        {
            // A height of -1 means it could not be measured, so the last good height is kept
            // instead.
            int sNewLineHeight = GetTerminalLineHeight();
            if (sNewLineHeight != -1)
                mLineHeight = sNewLineHeight;
            // Rounded to the nearest line, for example a 341 pixel box with 19 pixel lines gives
            // 17.9 plus 0.5, so 18 blank lines are appended.
            int NumLines = ((int)(((double)rtbTerminal.Height / (double)mLineHeight) + 0.5));
            if(NumLines > 0)
                for (int i = 0; i < NumLines; i++)
                        rtbTerminal.AppendText("\n");
        }
        /// <summary>
        /// Gets Current Line Height of Text in the Terminal in Pixels
        /// </summary>
        /// <returns>Line Height in Pixels</returns>
        private int GetTerminalLineHeight()
        {
            int sNewLineIndex = rtbTerminal.Text.IndexOf('\n');
            // Needs a character before the first newline and one after it, otherwise the two
            // positions cannot be compared and -1 is returned.
            if ((sNewLineIndex > 0) && (rtbTerminal.Text.Length > (sNewLineIndex + 1)))
            {
                Point sFirstCharPoint = rtbTerminal.GetPositionFromCharIndex(sNewLineIndex - 1);
                int sFirstCharY = sFirstCharPoint.Y;
                Point sSecondCharPoint = rtbTerminal.GetPositionFromCharIndex(sNewLineIndex + 1);
                int sSecondCharY = sSecondCharPoint.Y;
                if ((sSecondCharY - sFirstCharY) > 0)
                    return (sSecondCharY - sFirstCharY);
                else
                    return -1;
            }
            else
                return -1;
        }
        /// <summary>
        /// Scrolls Current Cursor position to the end of the Terminal
        /// </summary>
        private void CursorToEnd()
        {
            rtbTerminal.SelectionStart = rtbTerminal.Text.Length;
            rtbTerminal.SelectionLength = 0;
            rtbTerminal.ScrollToCaret();
            // ScrollToCaret alone may leave the last line partly hidden, so the box is also told
            // to scroll to its bottom.
            SendMessage(rtbTerminal.Handle, WM_VSCROLL, (IntPtr)SB_BOTTOM, (IntPtr)0);
        }
        #endregion

        #region Main Form Events
        /// <summary>
        /// Loads Screen into Torridon Terminal
        /// </summary>
        /// <param name="sender">Object sending MainForm_Load request</param>
        /// <param name="e">Event Arguments for MainForm_Load request</param>
        private void MainForm_Load(object sender, EventArgs e)
        {
            // Two short lines are written only to measure the line height in the current font,
            // then cleared before anything is shown.
            rtbTerminal.AppendText("Hello\nWorld\n\n");
            mLineHeight = GetTerminalLineHeight();
            rtbTerminal.Clear();
            ModuleSelector sSelector = new ModuleSelector();
            if (sSelector.ShowDialog() == DialogResult.OK)
            {
                mMyDevice = sSelector.ConnectedDevice;
                mCurrSerial = mMyDevice.IdentityInfo.SerialNumber;
                mCurrPart = mMyDevice.IdentityInfo.PartNumber;
                if (mMyDevice.ConnectionType == Device_ConnectionType.TerminalWinUsb)
                    mDevOnUsb = true;
                ChangeFont(FontType.System);
                rtbTerminal.AppendText("\nConnection Open\n");
                ChangeFont(FontType.Standard);
                List<string> sOutputLines = null;
                // A clear command is sent at start so the module prints its opening output and
                // prompt; no output means no reply.
                mMyDevice.TerminalComms.RunCommand("*clr", mTimeout, out sOutputLines);
                if (sOutputLines != null)
                {
                    foreach (string sLine in sOutputLines)
                        DisplayReturnedLine(sLine);
                    rtbTerminal.AppendText(">");
                    rtbTerminal.ScrollToCaret();
                }
                else
                {
                    ChangeFont(FontType.System);
                    rtbTerminal.AppendText("\nNo response from module!\n");
                    ChangeFont(FontType.Standard);
                }
            }
            else
            {
                ChangeFont(FontType.System);
                rtbTerminal.AppendText("NO DEVICE CONNECTED");
                ChangeFont(FontType.Standard);
            }
            CursorToEnd();
        }
        /// <summary>
        /// Fires on Key Down Event for MainForm
        /// </summary>
        /// <param name="sender">Object Sending MainForm_KeyDown request</param>
        /// <param name="e">Event Arguments for MainForm_KeyDown request</param>
        private void MainForm_KeyDown(object sender, KeyEventArgs e)
        {
            // Return is swallowed here so the rich text box never adds its own newline; the
            // command is sent from the key press handler instead.
            if (e.KeyCode == Keys.Return)
                e.Handled = true;
            else if (e.Control && (e.KeyCode == Keys.C))
            {
                try
                {
                    // Clipboard calls can throw if another program holds the clipboard, so
                    // failures are ignored and the key is still consumed.
                    Clipboard.SetText(rtbTerminal.SelectedText);
                }
                catch { };
                e.Handled = true;
            }
            else if (e.Control && (e.KeyCode == Keys.V))
            {
                try
                {
                    string sClipboardText = Clipboard.GetText(TextDataFormat.Text);
                    if (!mTerminalLocked && (mMyDevice != null) && (sClipboardText != null) && (sClipboardText.Length > 0))
                    {
                        // Only the first line of the clipboard is pasted, so a multi-line paste
                        // never sends more than one command.
                        string[] sTextLines = sClipboardText.Split('\r', '\n');
                        if ((sTextLines != null) && (sTextLines.Length > 0) && (sTextLines[0].Length > 0))
                        {
                            sClipboardText = sTextLines[0];
                            // Pasting stops once the command reaches 64 characters, even if more
                            // text is left.
                            while ((mCurrentCommand.Length < 64) && (sClipboardText.Length > 0))
                            {
                                rtbTerminal.AppendText(sClipboardText[0].ToString());
                                mCurrentCommand += sClipboardText[0].ToString();
                                sClipboardText = sClipboardText.Remove(0, 1);
                            }
                        }
                    }
                }
                catch { };
                e.Handled = true;
            }
        }
        /// <summary>
        /// Catches Return Key to Send Commands Through Terminal (Everything else handled by ril text box)
        /// </summary>
        /// <param name="sender">Object sending MainForm_KeyPress request</param>
        /// <param name="e">Event Arguments for MainForm_KeyPress request</param>
        private void MainForm_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (!mTerminalLocked && (mMyDevice != null) && (e.KeyChar == '\r'))
            {
                // Pressing Return on an empty line sends a clear command, which is not added to
                // the history.
                if (mCurrentCommand == "")
                    mCurrentCommand = "*CLR";
                else if ((mCmdHistory.Count == 0) || (mCmdHistory[mCmdHistory.Count - 1] != mCurrentCommand))
                    mCmdHistory.Add(mCurrentCommand);
                // History holds at most ten commands, oldest dropped first.
                if (mCmdHistory.Count > 10)
                    mCmdHistory.RemoveAt(0);
                rtbTerminal.AppendText("\n");
                // Lines starting with a hash are comments: they are echoed and logged but never
                // sent to the module.
                if (mCurrentCommand[0] != '#')
                {
                    List<string> sReturnLines;
                    bool sSuccess = mMyDevice.ExecuteTerminalCommand(mCurrentCommand, mTimeout, out sReturnLines);
                    if (sSuccess == true)
                    {
                        foreach (string sLine in sReturnLines)
                            DisplayReturnedLine(sLine);
                        rtbTerminal.AppendText(">");
                    }
                    else
                    {
                        ChangeFont(FontType.System);
                        rtbTerminal.AppendText("\nNo response from module!\n");
                        ChangeFont(FontType.Standard);
                    }
                    // The command is logged whether or not the module replied.
                    mDevice_ScriptLineSent(mCurrentCommand, CommsLogLine_Type.Command);
                }
                else
                {
                    DisplayReturnedLine(mCurrentCommand);
                    rtbTerminal.AppendText(">");
                    mDevice_ScriptLineSent(mCurrentCommand, CommsLogLine_Type.LineComment);
                }
                mCurrentCommand = "";
                CursorToEnd();
                e.Handled = true;
            }
        }
        /// <summary>
        /// Fires on a new log event added to comms terminal
        /// </summary>
        /// <param name="Text">Text of the line in log</param>
        /// <param name="Type">Type of Comms Line</param>
        private void mDevice_ScriptLineSent(string Text, CommsLogLine_Type Type)
        {
            // Lines go straight to the script window while it is open, otherwise they are buffered
            // until it is opened.
            if ((mExecuteDialog != null) && !mExecuteDialog.IsDisposed)
                mExecuteDialog.AppendLogLine(new CommsLogLine(Type, Text));
            else
                mScriptLog.Add(new CommsLogLine(Type, Text));
        }
        /// <summary>
        /// Keypress event handler for Rich Text Box Terminal
        /// </summary>
        /// <param name="sender">Object Sending rtbTerminal_KeyPress request</param>
        /// <param name="e">Event Arguments for rtbTerminal_KeyPress request</param>
        private void rtbTerminal_KeyPress(object sender, KeyPressEventArgs e)
        {
            if ((mMyDevice == null) || mTerminalLocked)
                e.Handled = true;
            else if (e.KeyChar == 8)
            {
                if (mCurrentCommand.Length > 0)
                {
                    mCurrentCommand = mCurrentCommand.Substring(0, mCurrentCommand.Length - 1);
                    // The text box is read only, so it is unlocked just long enough to delete the
                    // last character.
                    rtbTerminal.SelectionStart = rtbTerminal.Text.Length - 1;
                    rtbTerminal.SelectionLength = 1;
                    rtbTerminal.ReadOnly = false;
                    rtbTerminal.SelectedText = string.Empty;
                    rtbTerminal.ReadOnly = true;
                    CursorToEnd();
                }
                e.Handled = true;
            }
            else if (e.KeyChar == '\t')
            {
                if (mCmdHistory.Count > 0)
                {
                    // Tab replaces the command being typed with the most recent history entry.
                    rtbTerminal.SelectionStart = rtbTerminal.Text.Length - mCurrentCommand.Length;
                    rtbTerminal.SelectionLength = mCurrentCommand.Length;
                    rtbTerminal.ReadOnly = false;
                    rtbTerminal.SelectedText = string.Empty;
                    rtbTerminal.ReadOnly = true;
                    mCurrentCommand = mCmdHistory[mCmdHistory.Count - 1];
                    rtbTerminal.AppendText(mCurrentCommand);
                    CursorToEnd();
                }
                e.Handled = true;
            }
            else if ((e.KeyChar < ' ') || (e.KeyChar > '\x7F'))
            {
                CursorToEnd();
                e.Handled = true;
            }
            else
            {
                rtbTerminal.AppendText(e.KeyChar.ToString());
                mCurrentCommand = mCurrentCommand + e.KeyChar;
                e.Handled = true;
            }
        }
        /// <summary>
        /// Catches Window Message for Device Change (USB Connect, USB Disconnect, Hotplug, etc.)
        /// </summary>
        /// <param name="aMessage">Windows Message Object (Windows.Forms.Message)</param>
        protected override void WndProc(ref Message aMessage)
        {
            // The base handler runs first so normal window messages are not delayed by the device
            // check.
            base.WndProc(ref aMessage);
            if (aMessage.Msg == WM_DEVICECHANGE)
            {
                try
                {
                    if ((mMyDevice != null) && (mMyDevice.ConnectionType == Device_ConnectionType.TerminalWinUsb))
                    {
                        // Only USB connections are checked, since a device change message can mean
                        // that unit was unplugged.
                        if (mMyDevice.CheckComms() == false)
                        {
                            mMyDevice.CloseConnection();
                            mMyDevice = null;
                            // This call does not return until the device comes back or the user
                            // cancels, because LookForModule loops on the UI thread.
                            Device_Disconnected(true);
                        }
                    }
                }
                catch { }
            }
        }
        /// <summary>
        /// Inform user that device has disconnected and wait for it to reconnect
        /// </summary>
        /// <param name="ShowWarning">Not used</param>
        private void Device_Disconnected(bool ShowWarning)
        {
            ChangeFont(FontType.System);
            rtbTerminal.AppendText("\nDevice has been disconnected!\n");
            ChangeFont(FontType.Standard);
            if (mMyDevice != null)
                mMyDevice.CloseConnection();
            LockTerminal();
            bShowConnect.Visible = true;
            LookForModule();
        }
        /// <summary>
        /// Scans available USB devices and reconnects if equal to previous attached device
        /// On a good connection, makes bShowConnect invisible breaking out of LookForModule Loop
        /// </summary>
        private void LookForModule()
        {
            // The loop runs while the cancel button is showing; clicking it or a successful
            // reconnect hides it and ends the loop.
            while (bShowConnect.Visible)
            {
                // Without a known serial number or a USB connection there is nothing to match, so
                // this is the last pass.
                if ((mCurrSerial == null) || (!mDevOnUsb))
                    bShowConnect.Visible = false;
                LocateDevices sScanner = new LocateDevices();
                sScanner.ScanForUsb = true;
                if (sScanner.ScanForDevices() > 0)
                {
                    foreach (AttachedDevice sCheckDevice in sScanner.AttachedDevices)
                    {
                        // A unit is only reconnected when both part and serial number match the
                        // one that was lost.
                        if ((sCheckDevice.IdentityInfo.PartNumber == mCurrPart) &&
                            (sCheckDevice.IdentityInfo.SerialNumber == mCurrSerial))
                            if (sScanner.ConnectToDevice(sCheckDevice))
                            {
                                mMyDevice = sCheckDevice;
                                bShowConnect.Visible = false;
                                UnlockTerminal();
                                ChangeFont(FontType.System);
                                rtbTerminal.AppendText("\nDevice reconnected\n");
                                ChangeFont(FontType.Standard);
                                rtbTerminal.AppendText(">");
                                break;
                            }
                    }
                }
                // Short sleeps with message pumping between them keep the window responsive, about
                // a third of a second per scan.
                Thread.Sleep(110);
                Application.DoEvents();
                Thread.Sleep(110);
                Application.DoEvents();
                Thread.Sleep(110);
                Application.DoEvents();
            }
        }
        /// <summary>
        /// Locks terminal with greyed out Background.  Doesn't prevent scrolling, but prevents keypresses
        /// </summary>
        private void LockTerminal()
        {
            rtbTerminal.BackColor = Color.LightGray;
            mTerminalLocked = true;
        }
        /// <summary>
        /// Unlocks Terminal making the Backgroud White again
        /// </summary>
        private void UnlockTerminal()
        {
            rtbTerminal.BackColor = Color.White;
            mTerminalLocked = false;
        }
        /// <summary>
        /// Allows user to select connection type (COM port, or USB) for new module
        /// </summary>
        private void ShowConnectionScreen()
        {
            if (mMyDevice != null)
                mMyDevice.CloseConnection();
            ModuleSelector sSelector = new ModuleSelector();

            if (sSelector.ShowDialog() == DialogResult.OK)
            {
                mMyDevice = sSelector.ConnectedDevice;
                mCurrSerial = mMyDevice.IdentityInfo.SerialNumber;
                mCurrPart = mMyDevice.IdentityInfo.PartNumber;
                mDevOnUsb = (mMyDevice.ConnectionType == Device_ConnectionType.TerminalWinUsb);
                ChangeFont(FontType.System);
                rtbTerminal.AppendText("\nConnection Open\n");
                ChangeFont(FontType.Standard);
                List<string> sOutputLines = null;
                mMyDevice.TerminalComms.RunCommand("*clr", mTimeout, out sOutputLines);
                if (sOutputLines != null)
                {
                    foreach (string sLine in sOutputLines)
                        DisplayReturnedLine(sLine);
                    rtbTerminal.AppendText(">");
                    rtbTerminal.ScrollToCaret();
                    UnlockTerminal();
                }
                else
                {
                    ChangeFont(FontType.System);
                    rtbTerminal.AppendText("\nNo response from module!\n");
                    ChangeFont(FontType.Standard);
                    LockTerminal();
                }
            }
            else
            {
                ChangeFont(FontType.System);
                rtbTerminal.AppendText("NO DEVICE CONNECTED");
                ChangeFont(FontType.Standard);
                LockTerminal();
            }
            CursorToEnd();
        }
        /// <summary>
        /// Fires when Form is resized and moves the cursor to the end of the terminal
        /// </summary>
        /// <param name="sender">Object sending MainForm_Resize request</param>
        /// <param name="e">Event Arguments for MainForm_Resize request</param>
        private void MainForm_Resize(object sender, EventArgs e)
        {
            CursorToEnd();
        }
        #endregion
        /// <summary>
        /// Kill Process when form is closed to allow better script termination
        /// </summary>
        /// <param name="sender">Object sending MainForm_FormClosing request</param>
        /// <param name="e">Event Arguments for MainForm_FormClosing request</param>
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (mMyDevice != null)
            {
                mMyDevice.CloseConnection();
                mMyDevice = null;
            }
            // The process is killed rather than closed normally so that any running script thread
            // ends with it.
            System.Diagnostics.Process.GetCurrentProcess().Kill();
        }

        #region Menu Strip Events
        /// <summary>
        /// Closes Applications When Exit Event is Fired
        /// </summary>
        /// <param name="sender">Object sending cmdExitApp_Click requtest</param>
        /// <param name="e">Event Arguments for cmdExitApp_Click request</param>
        private void cmdExitApp_Click(object sender, EventArgs e)
        {
            Application.Exit();
        }
        /// <summary>
        /// Disconnects from Attached Device, but does not close application
        /// </summary>
        /// <param name="sender">Object sending cmdDisconnect_Click request</param>
        /// <param name="e">Event Arguments for cmdDisconnect_Click request</param>
        private void cmdDisconnect_Click(object sender, EventArgs e)
        {
            if (mMyDevice != null)
            {
                mMyDevice.CloseConnection();
                mMyDevice = null;
            }
            ShowConnectionScreen();
        }
        /// <summary>
        /// Displays a messagebox with Assembly Version and Product Name
        /// </summary>
        /// <param name="sender">Object sending cmdAbout_Click request</param>
        /// <param name="e">Event Arguments for cmdAbout_Click request</param>
        private void cmdAbout_Click(object sender, EventArgs e)
        {
            MessageBox.Show("Torridon Terminal v" + Application.ProductVersion + "\n\n (c) Renmeza Technology Ltd 2011",
                "Torridon Terminal", MessageBoxButtons.OK, MessageBoxIcon.None);
        }
        /// <summary>
        /// Shows Connect Screen again (From the small button above the terminal)
        /// </summary>
        /// <param name="sender">Object sending bShowConnect_Click request</param>
        /// <param name="e">Event Arguments for bShowConnect_Click request</param>
        private void bShowConnect_Click(object sender, EventArgs e)
        {
            bShowConnect.Visible = false;
            ShowConnectionScreen();
        }
        /// <summary>
        /// Creates the ScriptExecuter window and fills it with current Comms log from current terminal session
        /// </summary>
        /// <param name="sender">Object sending cmdScriptRun_Click(Click) request</param>
        /// <param name="e">Event Arguments for cmdScriptRun_Click(Click) request</param>
        private void cmdScriptRun_Click(object sender, EventArgs e)
        {
            // The buffered log is moved into the new script window and cleared, so each line is
            // shown only once.
            mExecuteDialog = new ScriptExecuter(mMyDevice, this);
            foreach (CommsLogLine Line in mScriptLog)
                mExecuteDialog.AppendLogLine(Line);
            mScriptLog.Clear();
            mExecuteDialog.Show();
        }
        #endregion
    }
}
