/*
 * A script window that lets the user type or load a list of device commands on the left, run them
 * against the attached device and see each command and its responses in the log on the right.
 * mScriptExecuteLine marks the next line to run, shown in bold orange, and every formatting pass
 * saves and restores the user's caret, selection and scroll because colouring works by moving the
 * selection. Step runs one line on the UI thread and then raises a sync event for the parent form.
 * Run starts a background thread that hands each step and each move back to the UI thread, keeps
 * the parent disabled, and ends by re-enabling it and asking for a full sync. A two-second timer
 * recolours the script after edits, and mScriptAutoEdit keeps it from doing so while another
 * formatting pass is under way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using System.Threading;
using Renmeza.Torridon;
using Renmeza.Torridon.Devices;

namespace TorridonTerminal
    {
    public partial class ScriptExecuter : Form
        {
        /// <summary>
        /// Win32 entry points for reading and setting the script box's vertical scroll bar and for
        /// freezing window repaints while lines are recoloured.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("USER32.DLL", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public static extern IntPtr SendMessage(System.Runtime.InteropServices.HandleRef hWnd,
                                                int msg, IntPtr wParam, IntPtr lParam);

        [System.Runtime.InteropServices.DllImport("USER32.DLL", CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private static extern int GetScrollPos(int hWnd, int nBar);

        [System.Runtime.InteropServices.DllImport("USER32.DLL")]
        private static extern int SetScrollPos(IntPtr hWnd, int nBar, int nPos, bool bRedraw);

        [System.Runtime.InteropServices.DllImport("USER32.DLL")]
        private static extern bool PostMessageA(IntPtr hWnd, int nBar, int wParam, int lParam);

        /// <summary>
        /// Freezes painting of the given window; passing IntPtr.Zero releases it, so each
        /// formatting method must call it with Zero on every exit path.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("USER32.DLL")]
        private static extern bool LockWindowUpdate(IntPtr hWnd);

        private const int SB_HORZ = 0x0;
        private const int SB_VERT = 0x1;
        private const int WM_HSCROLL = 0x114;
        /// <summary>
        /// WM_VSCROLL is posted with SB_THUMBPOSITION in the low word of wParam by the
        /// VScriptScrollPos setter.
        /// </summary>
        private const int WM_VSCROLL = 0x115;
        private const int SB_THUMBPOSITION = 4;

        /// <summary>
        /// Raised through SyncAllParent after a run ends, after a stepped "write" command, after a
        /// command SyncRequiredParent does not recognise, and when parsing a command throws.
        /// </summary>
        public delegate void FullSync_Handler();
        public event FullSync_Handler FullSync_Required;

        /// <summary>
        /// Receives the source number parsed from a stepped source command, or -1 when no number
        /// follows it.
        /// </summary>
        public delegate void SourceSync_Handler(int Source);
        public event SourceSync_Handler SourceSync_Required;

        /// <summary>
        /// Receives the signal name from a stepped signal command, in lower case.
        /// </summary>
        public delegate void SignalSync_Handler(string Signal);
        public event SignalSync_Handler SignalSync_Required;

        public delegate void RunStateSync_Handler();
        public event RunStateSync_Handler RunStateSync_Required;

        /// <summary>
        /// Used with Invoke and BeginInvoke to move calls from the run thread onto the UI thread.
        /// </summary>
        private delegate void Void_FuncInvoker_Int(int Value);
        private delegate void Void_FuncInvoker_Void();
        private delegate Boolean Bool_FuncInvoker_Void();

        /// <summary>
        /// The standard font is taken from the script box when the form is built, and the bold and
        /// italic fonts are made from it. Bold marks the execute line, and italic marks device
        /// responses in the log.
        /// </summary>
        Font mStandardFont;
        Font mBoldFont;
        Font mItalicFont;
        Color mCommentColor;
        Color mStandardColor;
        Color mErrorColor;
        Color mOkColor;
        Color mWarningColor;
        /// <summary>
        /// The cursor colour and the warning colour are the same orange, so a stepped warning in
        /// the log and the execute line look alike.
        /// </summary>
        Color mCursorColor;

        /// <summary>
        /// Set by every TextChanged, cleared at the end of FormatAllScript, and polled by the timer
        /// to decide whether a full recolour is needed.
        /// </summary>
        private Boolean mScriptTextChanged;
        /// <summary>
        /// Zero-based index of the next line to run; -1 until a line is chosen. After the last line
        /// runs it can equal Lines.Length, which Step and Run check before they do anything.
        /// </summary>
        private int mScriptExecuteLine;
        /// <summary>
        /// Guard flag set while a move, a load or a timer pass is recolouring, so the timer does
        /// not start a second pass on top of it.
        /// </summary>
        private Boolean mScriptAutoEdit;
        private AttachedDevice mDevice;
        /// <summary>
        /// Disabled for the length of a run, and used as the Invoke target in EndRunMode.
        /// </summary>
        private Form mParentForm;
        
        /// <summary>
        /// The background run thread; null before any Run and after Stop.
        /// </summary>
        Thread mRunThread;

        public ScriptExecuter(AttachedDevice Device, Form ParentForm)
            {
            InitializeComponent();

            mParentForm = ParentForm;

            //Setup editor for reentrant use
            mStandardFont = rtbScript.SelectionFont;
            mBoldFont = new Font(mStandardFont, FontStyle.Bold);
            mItalicFont = new Font(mStandardFont, FontStyle.Italic);
            mCommentColor = Color.DarkGreen;
            mStandardColor = Color.Black;
            mErrorColor = Color.Red;
            mCursorColor = Color.Orange;
            mWarningColor = Color.Orange;
            mOkColor = Color.Green;

            mScriptTextChanged = false;
            // -1 means no execute line, until Load, a double-click, Enter or Clear picks one.
            mScriptExecuteLine = -1;
            mScriptAutoEdit = false;

            mDevice = Device;
            }

        /// <summary>
        /// Recolours every line first and then highlights the execute line. The order matters
        /// because the full pass resets the execute line to plain colours.
        /// </summary>
        private bool FormatScript()
            {
            FormatAllScript();

            FormatScriptCursorLine(mScriptExecuteLine);

            rtbScript.Refresh();

            return true;
            }

        private Boolean FormatAllScript()
            {
            // Locks the whole form, because every line's selection is changed and each change
            // would otherwise repaint.
            LockWindowUpdate(this.Handle);

            int position = rtbScript.SelectionStart;
            int selection = rtbScript.SelectionLength;
            int scroll = VScriptScrollPos;

            for (int i = 0; i <= rtbScript.Lines.Length - 1; i++)
                {
                FormatScriptLine(i);
                }

            //Put cursor back where it was before the format
            rtbScript.SelectionStart = position;
            rtbScript.SelectionLength = 0; //Don't show the selection, measn extra processing needed to fix it
            rtbScript.SelectionLength = selection;

            // Scrolls to the restored caret and then puts the saved scroll position back, so the
            // view ends where the user left it and not wherever the caret lands.
            rtbScript.ScrollToCaret();
            VScriptScrollPos = scroll;

            // Clears the undo history so Undo does not walk back through the colour changes; this
            // also drops any typing done before the pass.
            rtbScript.ClearUndo();

            LockWindowUpdate(System.IntPtr.Zero);
            // Marks the text as formatted so the next timer tick does not recolour it again.
            mScriptTextChanged = false;

            return true;
            }

        /// <summary>
        /// Highlights one line as the execute line in bold orange, keeping the user's caret,
        /// selection and scroll, and shows the line number in labLine.
        /// </summary>
        private Boolean FormatScriptCursorLine(int Line)
            {
            LockWindowUpdate(this.Handle);
            int position = rtbScript.SelectionStart;
            int selection = rtbScript.SelectionLength;
            int scroll = VScriptScrollPos;

            int startpos = GetLineStartPos(rtbScript, Line);
            // GetLineStartPos gives -1 when Line is at or past the line count, for example after
            // the last line has run; the window is unlocked before the early return so it is not
            // left frozen.
            if (startpos == -1) { LockWindowUpdate(System.IntPtr.Zero); return false; }

            string fulltext = rtbScript.Lines[Line];
            string text = fulltext.Trim(new char[] { ' ', '\t' });

            //De-select
            rtbScript.SelectionStart = startpos;
            rtbScript.SelectionLength = rtbScript.Lines[Line].Length;
            rtbScript.SelectionColor = System.Drawing.Color.Black;
            rtbScript.SelectionFont = mStandardFont;

            //Cursor
            rtbScript.SelectionStart = startpos;
            rtbScript.SelectionLength = rtbScript.Lines[Line].Length;
            rtbScript.SelectionColor = mCursorColor;
            rtbScript.SelectionFont = mBoldFont;

            //Put cursor back where it was before the format
            rtbScript.SelectionStart = position;
            rtbScript.SelectionLength = 0;
            rtbScript.SelectionLength = selection;

            //Set scroll pot
            rtbScript.ScrollToCaret();
            VScriptScrollPos = scroll;

            rtbScript.ClearUndo();
            LockWindowUpdate(System.IntPtr.Zero);
            // Shows mScriptExecuteLine and not the Line argument, as a one-based number: index 4
            // is shown as "Script Line: 5".
            labLine.Text = "Script Line: " + (mScriptExecuteLine + 1).ToString();
            return true;
            }

       /// <summary>
       /// Recolours a single line with the same save and restore of caret, selection and scroll as
       /// the full pass. MoveExecuteLineTo uses it to remove the highlight from the old execute
       /// line.
       /// </summary>
       private Boolean FormatOneScriptLine(int Line)
            {
            //Stop screen updating
            LockWindowUpdate(this.Handle);

            //Save off screen state
            int position = rtbScript.SelectionStart;
            int selection = rtbScript.SelectionLength;
            int scroll = VScriptScrollPos;

            //Format the one line
            FormatScriptLine(Line);

            //Restore screen state
            rtbScript.SelectionStart = position;
            rtbScript.SelectionLength = 0;
            rtbScript.SelectionLength = selection;

            rtbScript.ScrollToCaret();
            VScriptScrollPos = scroll;

            rtbScript.ClearUndo();

            //Allow screen updates again
            LockWindowUpdate(System.IntPtr.Zero);

            return true;
            }

        /// <summary>
        /// Colours one line by its trimmed text and leaves the selection on that line. It does no
        /// locking and no restoring, so callers must wrap it, and Line must be a valid index.
        /// </summary>
        private Boolean FormatScriptLine(int Line)
            {
            //Where is this line?
            int startpos = GetLineStartPos(rtbScript, Line);

            //What is the text on this line
            string fulltext = rtbScript.Lines[Line];
            string text = fulltext.Trim(new char[]{' ', '\t'});

            //De-select
            rtbScript.SelectionStart = startpos;
            rtbScript.SelectionLength = rtbScript.Lines[Line].Length;
            rtbScript.SelectionColor = mStandardColor;
            rtbScript.SelectionFont = mStandardFont;

            // IndexOf(...) == 0 tests for a prefix after spaces and tabs are trimmed, so "  #
            // note" counts as a comment.
            if (text.IndexOf('#') == 0)
                {
                //Command is a script comment
                rtbScript.SelectionStart = startpos;
                rtbScript.SelectionLength = rtbScript.Lines[Line].Length;
                rtbScript.SelectionColor = mCommentColor;
                }
            else if (text.IndexOf("Invalid") == 0)
                {
                //Command out is an error
                rtbScript.SelectionStart = startpos;
                // Lines that start with "Invalid" or "FAIL" are both shown in red. The match is
                // case-sensitive, so "fail" stays black.
                rtbScript.SelectionLength = rtbScript.Lines[Line].Length;
                rtbScript.SelectionColor = mErrorColor;
                }
            else if (text.IndexOf("FAIL") == 0)
                {
                //Command out is a fail
                rtbScript.SelectionStart = startpos;
                rtbScript.SelectionLength = rtbScript.Lines[Line].Length;
                rtbScript.SelectionColor = mErrorColor;
                }
            else
                {
                //De-select
                rtbScript.SelectionStart = startpos;
                rtbScript.SelectionLength = rtbScript.Lines[Line].Length;
                rtbScript.SelectionColor = System.Drawing.Color.Black;
                rtbScript.SelectionFont = mStandardFont;
                }
            return true;
            }

        /// <summary>
        /// Runs the line at mScriptExecuteLine on the device and writes the command and its
        /// responses to the log. A comment line is only copied to the log, and a blank line sends
        /// nothing. It then scrolls the script so the execute line stays in view.
        /// </summary>
        private Boolean ExecuteStep()
            {
            // When called from the run thread, the call is queued on the UI thread and true is
            // returned at once, so the run thread never learns whether the step worked.
            if (this.InvokeRequired)
                {
                Bool_FuncInvoker_Void del = new Bool_FuncInvoker_Void(ExecuteStep);
                this.BeginInvoke(del);
                return true;
                }
            try
                {
                //Get the command to execute
                string cmd = rtbScript.Lines[mScriptExecuteLine].Trim();

                if(cmd.Length > 0)
                    {
                    if(cmd[0] == '#')
                        {
                        //Comment
                        rtbLog.SelectionColor = mCommentColor;
                        rtbLog.AppendText(cmd + "\r\n");
                        }
                    else
                        {
                        // The command is sent with 500 as its second argument; any lines the
                        // device sends back come out through rsp.
                        List<string> rsp;

                        //Execute this line
                        if (mDevice.ExecuteTerminalCommand(cmd, 500, out rsp))
                            {
                            //Record the command to the output log
                            rtbLog.SelectionColor = mStandardColor;
                            rtbLog.AppendText(cmd + "\r\n");

                            //Add responses
                            foreach (string line in rsp)
                                {
                                // The colour is chosen from the start of each response line: FAIL
                                // gives red, WARNING gives orange, and anything else gives green.
                                if (line.IndexOf("FAIL") == 0)
                                    {
                                    //Failure! Make sure we make that obvious
                                    rtbLog.SelectionColor = mErrorColor;
                                    }
                                else if (line.IndexOf("WARNING") == 0)
                                    {
                                    //Warning! Make sure we make that obvious
                                    rtbLog.SelectionColor = mWarningColor;
                                    }
                                else
                                    {
                                    rtbLog.SelectionColor = mOkColor;
                                    }
                                // Setting the selection colour and font before AppendText gives
                                // the appended text that style, because the selection sits at the
                                // end of the log, where AppendText leaves it.
                                rtbLog.SelectionFont = mItalicFont;
                                rtbLog.AppendText(line + "\r\n");
                                }
                            rtbLog.Refresh();
                            rtbLog.ScrollToCaret();
                            }
                        else
                            {
                            rtbLog.AppendText("Fail: No response from module\r\n");
                            }
                        }
                    }
                //Automatic scrolling doesn;t go fast enough so handle it manually in ths task
                int numLines = rtbScript.Height / GetScriptLineHeight();

                if (numLines > 0 && mScriptExecuteLine >= numLines)
                    {
                    //The execute point is off screen, scroll to make it near the bottom
                    int firstchar = rtbScript.GetFirstCharIndexFromLine(mScriptExecuteLine - numLines + 2);
                    rtbScript.SelectionStart = firstchar;
                    rtbScript.ScrollToCaret();
                    // Pumps messages so the scroll is painted before the next step.
                    Application.DoEvents();
                    }
                }
            catch
                {
                return false;
                }
            return(true);
            }

        /// <summary>
        /// Measures the line height as the vertical gap between the last character of the first
        /// line and the first character of the second line.
        /// </summary>
        int GetScriptLineHeight()
            {
            //Check a characher from the second line in the text
            int indexFirstLine = rtbScript.Text.IndexOf('\n');

            // indexFirstLine > 0 needs a non-empty first line, and the length check needs at least
            // one character after the newline; otherwise -1 is returned.
            if (indexFirstLine > 0 && (rtbScript.Text.Length > indexFirstLine + 1))
                {
                //Get X/Y for 2 chracters on the line
                System.Drawing.Point pos1 = rtbScript.GetPositionFromCharIndex(indexFirstLine - 1);
                int heightline1 = pos1.Y;

                System.Drawing.Point pos2 = rtbScript.GetPositionFromCharIndex(indexFirstLine + 1);
                int heightline2 = pos2.Y;


                if (heightline2 - heightline1 > 0)
                    {
                    return heightline2 - heightline1;
                    }
                else
                    {
                    return -1;
                    }
                }
            return -1;
            }

        /// <summary>
        /// Moves the execute-line highlight from the current line to NewLine and stores NewLine,
        /// marshalling onto the UI thread when needed.
        /// </summary>
        private void MoveExecuteLineTo(int NewLine)
            {
            try
                {
                if (this.InvokeRequired)
                    {
                    Void_FuncInvoker_Int del = new Void_FuncInvoker_Int(MoveExecuteLineTo);
                    // Invoke waits, so when the run thread goes on to its loop test it sees the
                    // updated line.
                    this.Invoke(del, NewLine);
                    return;
                    }

                mScriptAutoEdit = true;

                //Unformat cursor position
                if (mScriptExecuteLine >= 0 && mScriptExecuteLine < rtbScript.Lines.Length)
                    {
                    // The old line is recoloured only when it is a valid index, so moving from -1
                    // or from past the end skips this step.
                    FormatOneScriptLine(mScriptExecuteLine);
                    }

                mScriptExecuteLine = NewLine;

                // When NewLine is past the end this draws no highlight but still updates labLine.
                FormatScriptCursorLine(mScriptExecuteLine);
                rtbScript.Refresh();
                mScriptAutoEdit = false;
                }
            catch
                {
                // The new line is stored even when formatting throws, so a run still moves
                // forward.
                mScriptExecuteLine = NewLine;
                mScriptAutoEdit = false;
                }
            }

        private int GetLineStartPos(RichTextBox TextBox, int Line)
            {
            int lineindex = 0;
            int length = 0;

            try
                {
                foreach (string text in TextBox.Lines)
                    {
                    if (lineindex < Line) length += text.Length + 1;
                    else return length;
                    lineindex++;
                    }
                }
            catch { }
            return -1;
            }

        /// <summary>
        /// Adds an entry to the end of the script only when it is a line comment or a command; all
        /// other entry types are ignored and any exception is swallowed.
        /// </summary>
        public void AppendLogLine(CommsLogLine NewLine)
            {
            try
                {
                switch (NewLine.Type)
                    {
                    case CommsLogLine_Type.LineComment:
                    case CommsLogLine_Type.Command:
                        rtbScript.AppendText(NewLine.Text + "\r\n");
                        break;
                    }
                }
            catch { }
            }

        private void EndRunMode()
            {
            if (this.InvokeRequired)
                {
                // Invoke waits, so the run thread's finally block does not finish before the
                // buttons and parent are restored. It goes through the parent, whose handle is
                // still there when this window was closed during the run.
                Void_FuncInvoker_Void del = new Void_FuncInvoker_Void(EndRunMode);
                mParentForm.Invoke(del);
                return;
                }
           
            
            try
                {
                // Undoes what StartRunMode set.
                bRun.Enabled = true;
                bStep.Enabled = true;
                bStop.Enabled = false;

                rtbScript.ReadOnly = false;

                //Enable the parent
                mParentForm.Enabled = true;

                // A run does not sync per line, so the parent is asked for one full sync at the
                // end.
                SyncAllParent();

                //Refresh this
                this.Visible = false;
                // Hides and re-shows the form and pumps messages to force a full repaint after the
                // run.
                Application.DoEvents();
                this.Visible = true;
                this.ResumeLayout();
                this.Invalidate();
                this.Refresh();
                Application.DoEvents();
                }
            catch
                {
                }
            }

        /// <summary>
        /// Each sync helper raises its event only when something has subscribed to it.
        /// </summary>
        private void SyncAllParent()
            {
            if(FullSync_Required != null)
                {
                FullSync_Required();
                }
            }

        private void SyncParentSource(int Source)
            {
            if(SourceSync_Required != null)
                {
                SourceSync_Required(Source);
                }
            }

        private void SyncParentSignal(string Signal)
            {
            if (SignalSync_Required != null)
                {
                SignalSync_Required(Signal.ToLower());
                }
            }

        private void SyncParentRunState()
            {
            if (RunStateSync_Required != null)
                {
                RunStateSync_Required();
                }
            }

        /// <summary>
        /// Decides from the text of a stepped command which parent event to raise: none for
        /// comments and reads, a full sync for writes and unknown commands, or a source, run-state
        /// or signal sync.
        /// </summary>
        private void SyncRequiredParent(string Command)
            {
            char[] delim = { ':', ' ' };

            try
                {
                // Lower-cases the command once so all the prefix tests below ignore case.
                Command = Command.ToLower().Trim();
                if(Command.IndexOf('#') == 0)
                    {
                    //Comment
                    return;
                    }

                if(Command.IndexOf("read") == 0)
                    {
                    //No need to sync - reads only
                    return;
                    }

                if(Command.IndexOf("write") == 0)
                    {
                    //Always need full sync
                    SyncAllParent();
                    return;
                    }

                // Commands ending in '?' need no sync. An empty command also returns here, because
                // LastIndexOf gives -1 and Length - 1 is -1.
                if(Command.LastIndexOf('?') == Command.Length-1)
                    {
                    //No sync required - should be a read
                    return;
                    }

                // Splits on ':' and space: "sour:3" gives ["sour", "3"].
                string[] subcomponents = Command.Split(delim);

                if(subcomponents != null && subcomponents.Length > 0)
                    {
                    if(subcomponents[0] == "sour" || subcomponents[0] == "source")
                        {
                        //Source
                        int source;
                        // "source 2" gives SyncParentSource(2); a bare "sour" or "sour:x" gives
                        // -1.
                        if(subcomponents.Length > 1 && int.TryParse(subcomponents[1], out source))
                            {
                            SyncParentSource(source);
                            }
                        else
                            {
                            SyncParentSource(-1);
                            }
                        }
                    else if(subcomponents[0] == "power" || subcomponents[0] == "run")
                        {
                        //Power/Run State
                        SyncParentRunState();
                        }
                    else if(subcomponents[0] == "sig" || subcomponents[0] == "signal")
                        {
                        //Signal - Always returns a full signal set, hence we can know what the state of the signal is - send only the signalname though
                        if(subcomponents.Length > 1)
                            {
                            // "sig:abc on" splits into ["sig", "abc", "on"], and only "abc" is
                            // sent.
                            SyncParentSignal(subcomponents[1]);
                            }
                        }
                    else
                        {
                        //We don;t know what this was - do a full sync, just incase.
                        SyncAllParent();
                        return;
                        }
                    }
                }
            catch
                {
                // Any exception while parsing falls back to a full sync.
                SyncAllParent();
                }
            }

        /// <summary>
        /// Puts the form into run mode: only Stop is enabled, the script is read-only and the
        /// parent form is disabled until EndRunMode runs.
        /// </summary>
        private void StartRunMode()
            {
            bRun.Enabled = false;
            bStep.Enabled = false;
            bStop.Enabled = true;

            rtbScript.ReadOnly = true;

            //Disable parent form
            mParentForm.Enabled = false;
            this.Refresh();
            Application.DoEvents();
            }

        /// <summary>
        /// Moves the highlight to FirstLine on the UI thread and then starts the background loop,
        /// which runs up to and including LastLine.
        /// </summary>
        private void RunScript(int FirstLine, int LastLine)
            {
            try
                {
                if (mScriptExecuteLine != FirstLine) MoveExecuteLineTo(FirstLine);

                mRunThread = new System.Threading.Thread(ScriptExecuteTask);
                // LastLine is boxed and passed as the thread's start argument; ScriptExecuteTask
                // unboxes it.
                mRunThread.Priority = ThreadPriority.BelowNormal;
                mRunThread.Name = "ScriptExecuteLine";
                mRunThread.Start(LastLine);
                mRunThread.IsBackground = true;
                }
            catch
                {
                }
            }

        /// <summary>
        /// The body of the run thread: it steps and moves down one line at a time, waiting 500 ms
        /// between lines, until the execute line passes lastline.
        /// </summary>
        private void ScriptExecuteTask(object Line)
            {
            int lastline = (int)Line;
            try
                {
                // mScriptExecuteLine is only changed by MoveExecuteLineTo on the UI thread; this
                // loop reads the result after each Invoke returns.
                while (mScriptExecuteLine <= lastline)
                    {
                    //Execute current line
                    ExecuteStep();

                    //Move down the line
                    MoveExecuteLineTo(mScriptExecuteLine + 1);

                    //Wait half a second
                    Thread.Sleep(500);
                    }
                }
            catch(System.Threading.ThreadAbortException)
                {
                }
            catch
                {
                }
            finally
                {
                // Runs on normal completion, on any exception and on abort, so the buttons and the
                // parent are always restored.
                EndRunMode();
                }
            }

        /// <summary>
        /// Picks the first non-blank line as the execute line and colours the script; an empty box
        /// leaves the line at -1.
        /// </summary>
        private void ScriptExecuter_Load(object sender, EventArgs e)
            {
            //Select the first non-blank line
            int firstline = 0;

            if (rtbScript.Lines.Length > 0)
                {
                while (firstline < rtbScript.Lines.Length && rtbScript.Lines[firstline].Trim().Length == 0) firstline++;
                // If every line is blank, the execute line falls back to 0.
                if (firstline == rtbScript.Lines.Length) firstline = 0;
                mScriptExecuteLine = firstline;

                FormatAllScript();
                FormatScriptCursorLine(mScriptExecuteLine);
                }
            }

        /// <summary>
        /// Writes the script lines to the chosen file joined by CRLF; any failure while writing
        /// shows one error box.
        /// </summary>
        private void cmdSave_Click(object sender, EventArgs e)
            {
            //Show the save file dialog
            var dlg = new System.Windows.Forms.SaveFileDialog();
            dlg.AddExtension = true;
            dlg.OverwritePrompt = true;
            dlg.CheckFileExists = false;
            dlg.CheckPathExists = true;
            dlg.DefaultExt = ".txt";
            dlg.DereferenceLinks = true;
            dlg.Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*";
            dlg.Title = "Select Save Location";

            //If the user chose a file..
            if (dlg.ShowDialog() == DialogResult.OK)
                {
                try
                    {
                    //Open the file name for writing
                    System.IO.StreamWriter sw = new System.IO.StreamWriter(dlg.FileName);

                    //Write out the data; Lines ends with the empty line after the last newline
                    sw.Write(String.Join("\r\n", rtbScript.Lines));

                    sw.Close();
                    }
                catch
                    {
                    MessageBox.Show("Failed to save the file, check file permissions", "Save Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                    }
                }
            }

        /// <summary>
        /// Replaces the script with the lines of the chosen file, recolours it and puts the execute
        /// line at the top.
        /// </summary>
        private void cmdLoad_Click(object sender, EventArgs e)
            {
            System.IO.StreamReader sr = null;

            System.Windows.Forms.OpenFileDialog dlg = new System.Windows.Forms.OpenFileDialog();
            dlg.AddExtension = true;
            dlg.CheckFileExists = true;
            dlg.CheckPathExists = true;
            dlg.DefaultExt = ".txt";
            dlg.DereferenceLinks = true;
            dlg.Title = "Select Import File";
            dlg.ValidateNames = true;
            dlg.Filter = "Text Files (*.txt)|*.txt|All files (*.*)|*.*";

            if (dlg.ShowDialog() == DialogResult.OK)
                {
                try
                    {
                    // Holds off the timer while the box is cleared, filled and recoloured.
                    mScriptAutoEdit = true;
                    rtbScript.Clear();

                    sr = new System.IO.StreamReader(dlg.FileName);
                    while (!sr.EndOfStream)
                        {
                        string line = sr.ReadLine();
                        // ReadLine strips the line ending, so one is added back for each line.
                        rtbScript.AppendText(line + "\r\n"); //lose \r \n
                        }
                    sr.Close();

                    FormatAllScript();

                    rtbScript.SelectionStart = 0;
                    rtbScript.SelectionLength = 0;

                    mScriptExecuteLine = 0;
                    FormatScriptCursorLine(mScriptExecuteLine);
                    // This replaces the "Script Line:" text just set by FormatScriptCursorLine
                    // with a "Line:" prefix.
                    labLine.Text = "Line: " + (mScriptExecuteLine + 1).ToString();
                    rtbScript.Refresh();
                    mScriptAutoEdit = false;
                    }
                catch
                    {
                    MessageBox.Show("Failed to load the file, check file is not locked", "Load Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                    }
                }
            }

        private void rtbScript_TextChanged(object sender, EventArgs e)
            {
            mScriptTextChanged = true;
            }

        private void cmdExit_Click(object sender, EventArgs e)
            {
            this.Close();
            }

        /// <summary>
        /// Reads and sets the script box's vertical scroll position through Win32; the getter is
        /// private.
        /// </summary>
        internal int VScriptScrollPos
            {
            private get
                {
                return GetScrollPos((int)rtbScript.Handle, SB_VERT);
                }
            set
                {
                // Sets the scroll bar thumb and then posts WM_VSCROLL so the text scrolls to
                // match. For position 12, wParam is 4 + 0x10000 * 12 = 0xC0004.
                SetScrollPos(rtbScript.Handle, SB_VERT, value, true);
                //Ideally just "posts" the jump to a position, hence can be done in a background thread
                PostMessageA(rtbScript.Handle, WM_VSCROLL, SB_THUMBPOSITION + 0x10000 * value, 0);
                }
            }

        /// <summary>
        /// Every two seconds, recolours the whole script if the text changed and no other
        /// formatting pass is running, and then highlights the execute line again.
        /// </summary>
        private void timerFormat_Tick(object sender, EventArgs e)
            {
            if(mScriptTextChanged)
                {
                if (!mScriptAutoEdit)
                    {
                    mScriptAutoEdit = true;

                    FormatAllScript();

                    if (mScriptExecuteLine != -1) FormatScriptCursorLine(mScriptExecuteLine);

                    mScriptAutoEdit = false;
                    }
                }
            }

        private void rtbScript_SelectionChanged(object sender, EventArgs e)
            {

            }

        /// <summary>
        /// Runs one line on the UI thread, unless the device is a demo device: execute, move down
        /// one line, then sync the parent.
        /// </summary>
        private void bStep_Click(object sender, EventArgs e)
            {
            if (mDevice.ConnectionType != Device_ConnectionType.Demo)
                {
                // Stops while no line is picked or once the execute line has moved past the last line.
                if (mScriptExecuteLine >= 0 && mScriptExecuteLine < rtbScript.Lines.Length)
                    {
                    //Get the command text
                    string command = rtbScript.Lines[mScriptExecuteLine].Trim();

                    // The text is read before the line moves, because the sync below needs the
                    // command that was just run.
                    ExecuteStep();

                    MoveExecuteLineTo(mScriptExecuteLine + 1);

                    SyncRequiredParent(command);
                    }
                else
                    {
                    System.Windows.Forms.MessageBox.Show("Double click on a script line to select a line to run from", "End of Script!", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                    }
                }
            else
                {
                System.Windows.Forms.MessageBox.Show("You cannot step/run a script in demo mode!", "Demo Device", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                }
            }

        private void bClearLog_Click(object sender, EventArgs e)
            {
            rtbLog.Clear();
            }

        /// <summary>
        /// Makes the double-clicked line the execute line. When no line was set, it is stored first
        /// so MoveExecuteLineTo recolours that line before highlighting it.
        /// </summary>
        private void rtbScript_MouseDoubleClick(object sender, MouseEventArgs e)
            {
            if (mScriptExecuteLine == -1)
                {
                //We have not started running the script
                mScriptExecuteLine = rtbScript.GetLineFromCharIndex(rtbScript.SelectionStart);
                }

            MoveExecuteLineTo(rtbScript.GetLineFromCharIndex(rtbScript.SelectionStart));
            }

        private void rtbScript_KeyPress(object sender, KeyPressEventArgs e)
            {
            if (e.KeyChar == '\r')
                {
                //User pressed enter - re-format
                if (mScriptExecuteLine == -1 && rtbScript.Lines.Length > 0)
                    {
                    //We have not started running the script
                    mScriptExecuteLine = 0;
                    }

                FormatScript();
                }
            }

        /// <summary>
        /// Sets the execute line to 0 and not -1, so a later Enter does not count as a first
        /// selection.
        /// </summary>
        private void bClearScript_Click(object sender, EventArgs e)
            {
            rtbScript.Clear();
            mScriptExecuteLine = 0;
            }

        private void bRun_Click(object sender, EventArgs e)
            {
            if(mDevice.ConnectionType != Device_ConnectionType.Demo)
                {
                if(rtbScript.Lines.Length == 0)
                    {
                    MessageBox.Show("Enter/Load/Record a script first", "No Script to run", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                    }
                else if(mScriptExecuteLine >= rtbScript.Lines.Length)
                    {
                    MessageBox.Show("Move the execute point to a location within the script", "At end of script", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                    }

                StartRunMode();

                // Lines.Length - 1 is the index of the last line, which the loop includes.
                RunScript(mScriptExecuteLine, rtbScript.Lines.Length - 1);

                this.Refresh();
                }
            else
                {
                MessageBox.Show("You cannot step/run a script in demo mode!", "Demo Device", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }

        private void bStop_Click(object sender, EventArgs e)
            {
            //Stop thread if it is running
            if (mRunThread != null)
                {
                // Abort raises ThreadAbortException in the run thread, which ScriptExecuteTask
                // catches; its finally block then calls EndRunMode as well as the call below.
                mRunThread.Abort();
                mRunThread = null;
                }

            EndRunMode();
            }
        }
    }
