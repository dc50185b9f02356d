using System;
using System.IO.Ports;
using System.Windows.Forms;
using Renmeza.Torridon.Devices;

namespace TorridonTerminal
{
    /// <summary>
    /// Connection dialog: the user picks a link, scans it and connects one of the modules found.
    /// OK hands the connected module over in ConnectedDevice.
    /// </summary>
    public class ModuleSelector : Form
    {
        #region ============== Variables and Window Initializer======================
        #region Window Auto-Generated Variables
        private System.Windows.Forms.Label labLink;
        private System.Windows.Forms.ComboBox cbLink;
        private System.Windows.Forms.Label labTarget;
        private System.Windows.Forms.ComboBox cbTarget;
        private System.Windows.Forms.Button bScan;
        private System.Windows.Forms.ListBox lbModules;
        private System.Windows.Forms.Label labStatus;
        private System.Windows.Forms.Button bConnect;
        private System.Windows.Forms.Button bCancel;
        #endregion
        #region Class Variables
        /// <summary>
        /// Scanner of the last scan, which also connects the module picked from its results
        /// </summary>
        private LocateDevices mScanner = null;
        /// <summary>
        /// Module connected when the dialog closed with OK
        /// </summary>
        private AttachedDevice mConnectedDevice = null;
        #endregion
        /// <summary>
        /// Initialize the components for the connection dialog
        /// </summary>
        private void InitializeComponent()
        {
            this.labLink = new System.Windows.Forms.Label();
            this.cbLink = new System.Windows.Forms.ComboBox();
            this.labTarget = new System.Windows.Forms.Label();
            this.cbTarget = new System.Windows.Forms.ComboBox();
            this.bScan = new System.Windows.Forms.Button();
            this.lbModules = new System.Windows.Forms.ListBox();
            this.labStatus = new System.Windows.Forms.Label();
            this.bConnect = new System.Windows.Forms.Button();
            this.bCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // labLink
            // 
            this.labLink.Location = new System.Drawing.Point(12, 15);
            this.labLink.Name = "labLink";
            this.labLink.Size = new System.Drawing.Size(90, 13);
            this.labLink.Text = "Connection:";
            // 
            // cbLink
            // 
            this.cbLink.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cbLink.Items.AddRange(new object[] {
            "Serial",
            "USB",
            "Telnet"});
            this.cbLink.Location = new System.Drawing.Point(108, 12);
            this.cbLink.Name = "cbLink";
            this.cbLink.Size = new System.Drawing.Size(190, 21);
            this.cbLink.TabIndex = 0;
            this.cbLink.SelectedIndexChanged += new System.EventHandler(this.cbLink_SelectedIndexChanged);
            // 
            // labTarget
            // 
            this.labTarget.Location = new System.Drawing.Point(12, 42);
            this.labTarget.Name = "labTarget";
            this.labTarget.Size = new System.Drawing.Size(90, 13);
            this.labTarget.Text = "Port / Host:";
            // 
            // cbTarget
            // 
            this.cbTarget.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDown;
            this.cbTarget.Location = new System.Drawing.Point(108, 39);
            this.cbTarget.Name = "cbTarget";
            this.cbTarget.Size = new System.Drawing.Size(190, 21);
            this.cbTarget.TabIndex = 1;
            // 
            // bScan
            // 
            this.bScan.Location = new System.Drawing.Point(304, 38);
            this.bScan.Name = "bScan";
            this.bScan.Size = new System.Drawing.Size(75, 23);
            this.bScan.TabIndex = 2;
            this.bScan.Text = "&Scan";
            this.bScan.UseVisualStyleBackColor = true;
            this.bScan.Click += new System.EventHandler(this.bScan_Click);
            // 
            // lbModules
            // 
            this.lbModules.Location = new System.Drawing.Point(12, 70);
            this.lbModules.Name = "lbModules";
            this.lbModules.Size = new System.Drawing.Size(367, 108);
            this.lbModules.TabIndex = 3;
            // 
            // labStatus
            // 
            this.labStatus.Location = new System.Drawing.Point(12, 185);
            this.labStatus.Name = "labStatus";
            this.labStatus.Size = new System.Drawing.Size(367, 13);
            this.labStatus.Text = "";
            // 
            // bConnect
            // 
            this.bConnect.Location = new System.Drawing.Point(223, 206);
            this.bConnect.Name = "bConnect";
            this.bConnect.Size = new System.Drawing.Size(75, 23);
            this.bConnect.TabIndex = 4;
            this.bConnect.Text = "&Connect";
            this.bConnect.UseVisualStyleBackColor = true;
            this.bConnect.Click += new System.EventHandler(this.bConnect_Click);
            // 
            // bCancel
            // 
            this.bCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.bCancel.Location = new System.Drawing.Point(304, 206);
            this.bCancel.Name = "bCancel";
            this.bCancel.Size = new System.Drawing.Size(75, 23);
            this.bCancel.TabIndex = 5;
            this.bCancel.Text = "Cancel";
            this.bCancel.UseVisualStyleBackColor = true;
            // 
            // ModuleSelector
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.bCancel;
            this.ClientSize = new System.Drawing.Size(391, 241);
            this.Controls.Add(this.labLink);
            this.Controls.Add(this.cbLink);
            this.Controls.Add(this.labTarget);
            this.Controls.Add(this.cbTarget);
            this.Controls.Add(this.bScan);
            this.Controls.Add(this.lbModules);
            this.Controls.Add(this.labStatus);
            this.Controls.Add(this.bConnect);
            this.Controls.Add(this.bCancel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ModuleSelector";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Connect to Torridon Module";
            this.ResumeLayout(false);

        }
        /// <summary>
        /// Initialize Components, starting on a serial link
        /// </summary>
        public ModuleSelector()
        {
            InitializeComponent();
            // cbLink lists Serial, USB, Telnet in that order, so the CommsSelection values must
            // keep indices 0, 1 and 2. Setting the index here also raises
            // cbLink_SelectedIndexChanged, which fills the port list before the dialog is shown.
            cbLink.SelectedIndex = (int)CommsSelection.Serial;
        }
        #endregion

        #region Dialog Events
        /// <summary>
        /// Offers the ports or hosts that suit the chosen link
        /// </summary>
        /// <param name="sender">Object sending cbLink_SelectedIndexChanged request</param>
        /// <param name="e">Event Arguments for cbLink_SelectedIndexChanged request</param>
        private void cbLink_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Clearing both the list and the typed text keeps a port from one link from being
            // scanned as a host on another.
            cbTarget.Items.Clear();
            cbTarget.Text = "";
            // USB modules are found without a port or host
            cbTarget.Enabled = ((CommsSelection)cbLink.SelectedIndex != CommsSelection.USB);
            if ((CommsSelection)cbLink.SelectedIndex == CommsSelection.Serial)
            {
                // With no serial ports the list stays empty and nothing is selected; the user can
                // still type a port, since cbTarget is a DropDown.
                cbTarget.Items.AddRange(SerialPort.GetPortNames());
                if (cbTarget.Items.Count > 0)
                    cbTarget.SelectedIndex = 0;
            }
        }
        /// <summary>
        /// Scans the chosen link and lists the modules the terminal can talk to
        /// </summary>
        /// <param name="sender">Object sending bScan_Click request</param>
        /// <param name="e">Event Arguments for bScan_Click request</param>
        private void bScan_Click(object sender, EventArgs e)
        {
            // The target is ignored for USB, where it is empty and disabled.
            string sTarget = cbTarget.Text.Trim();
            // Each scan gets a new scanner, so Connect always uses the scanner that produced the
            // listed modules.
            mScanner = new LocateDevices();
            switch ((CommsSelection)cbLink.SelectedIndex)
            {
                case CommsSelection.Serial:
                    mScanner.SerialIdentities.Add(sTarget);
                    break;
                case CommsSelection.USB:
                    mScanner.ScanForUsb = true;
                    break;
                case CommsSelection.Telnet:
                    mScanner.TelnetIdentities.Add(sTarget);
                    break;
            }
            lbModules.Items.Clear();
            labStatus.Text = "Scanning...";
            Cursor = Cursors.WaitCursor;
            // Paints the cleared list, status and cursor now, because ScanForDevices blocks the UI
            // thread until it returns.
            Refresh();
            mScanner.ScanForDevices();
            Cursor = Cursors.Default;
            // The terminal needs an identity and a terminal link, so binary and boot-mode modules
            // are not offered.
            foreach (AttachedDevice sDevice in mScanner.AttachedDevices)
                if ((sDevice.IdentityInfo != null) &&
                    ((sDevice.ConnectionType == Device_ConnectionType.Terminal) || (sDevice.ConnectionType == Device_ConnectionType.TerminalWinUsb)))
                    lbModules.Items.Add(sDevice);
            if (lbModules.Items.Count > 0)
            {
                // Preselecting the first module lets Connect work without a click.
                lbModules.SelectedIndex = 0;
                labStatus.Text = lbModules.Items.Count.ToString() + " module(s) found";
            }
            else
                labStatus.Text = "No module found";
        }
        /// <summary>
        /// Connects the selected module and closes the dialog with OK
        /// </summary>
        /// <param name="sender">Object sending bConnect_Click request</param>
        /// <param name="e">Event Arguments for bConnect_Click request</param>
        private void bConnect_Click(object sender, EventArgs e)
        {
            // The list only ever holds modules from bScan_Click, so a selected module means
            // mScanner is set.
            AttachedDevice sDevice = lbModules.SelectedItem as AttachedDevice;
            if (sDevice == null)
            {
                labStatus.Text = "Scan, then select a module";
                return;
            }
            Cursor = Cursors.WaitCursor;
            // A connect that reports success but leaves no terminal link counts as a failure,
            // because the terminal talks only through TerminalComms.
            bool sConnected = mScanner.ConnectToDevice(sDevice) && (sDevice.TerminalComms != null);
            Cursor = Cursors.Default;
            if (sConnected)
            {
                mConnectedDevice = sDevice;
                // Setting DialogResult closes the modal dialog. On failure it stays open so
                // another module can be tried.
                DialogResult = DialogResult.OK;
            }
            else
                labStatus.Text = "Failed to connect to " + sDevice.ToString();
        }
        #endregion

        /// <summary>
        /// Module connected when the dialog closed with OK
        /// </summary>
        public AttachedDevice ConnectedDevice
        {
            get { return mConnectedDevice; }
        }
    }
}
