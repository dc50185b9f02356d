/*
 * Wraps one connection to a hardware device and picks the transport from ConnectionType. Direct
 * and boot types use a raw WinUsbDevice. Terminal types use an ITerminalComms text terminal over
 * serial, Telnet or WinUSB. A module behind a controller has no link of its own and uses its
 * parent's. A caller sets ConnectionType and DeviceTarget, calls OpenConnection, runs commands or
 * CheckComms, and ends with CloseConnection. A controller creates and caches modules per port
 * address through OpenSubDevice, tags their commands with that address and filters reply lines
 * back to them. Closing the last open module also closes the controller.
 */
using System;
using System.Collections.Generic;

using Renmeza.Torridon.WinUsb;
using Renmeza.Torridon.Terminal;

namespace Renmeza.Torridon.Devices
{
    /// <summary>
    /// Unenumerated device ready to open
    /// </summary>
    public class EnumeratedDeviceTarget
    {
        public enum CommsType { None, Serial, Usb, Telnet, Parent }

        /// <summary>
        /// Handed to WinUsbDevice for the USB connection types, to UsartComms for Serial targets
        /// and to TelnetComms for Telnet targets; modules created by OpenSubDevice leave it null.
        /// </summary>
        public String DevicePath;
        public CommsType DeviceComms;
        /// <summary>
        /// Port number of a module on its controller; OpenSubDevice and CloseSubDevice match on it
        /// and the controller appends it to each command, so it only matters for Parent targets.
        /// </summary>
        public int Address;
        public EnumeratedDeviceTarget()
        {
            DevicePath = null;
            DeviceComms = CommsType.None;
            Address = 0;
        }
    }

    /// <summary>
    /// A device attached with communication open. This could be a module in a backplane
    /// </summary>
    public class AttachedDevice
    {

        private DeviceIdentity mIdentity;
        private ITerminalComms mTerminalComms;
        /// <summary>
        /// Raw USB handle for DirectWinUsb and the boot types; OpenConnection sets it to null for
        /// TerminalWinUsb, where the device lives inside the UsbComms wrapper held in
        /// mTerminalComms.
        /// </summary>
        private WinUsbDevice mUsbComms;
        /// <summary>
        /// Set only after a successful open and cleared by CloseConnection; OpenConnection returns
        /// early while it is true, and for modules it also stops the close callback from recursing.
        /// </summary>
        private bool mConnectionOpen;
        private Device_ConnectionType mConnectionType;
        private EnumeratedDeviceTarget mTargetInfo;
        /// <summary>
        /// Modules created by OpenSubDevice, kept across close and reopen so each port maps to one
        /// object; null until the first module is opened.
        /// </summary>
        private List<AttachedDevice> mSubDevices;
        private bool mIsController;
        /// <summary>
        /// Assigned only through SetParent; for Parent connections every open, command and close
        /// goes through it.
        /// </summary>
        private AttachedDevice mParentDevice;

        public AttachedDevice()
        {
            mIdentity = null;
            mTerminalComms = null;
            mUsbComms = null;
            mConnectionOpen = false;
            mConnectionType = Device_ConnectionType.None;
            mTargetInfo = null;
            mSubDevices = null;
            mIsController = false;
            mParentDevice = null;
        }

        /// <summary>
        /// Releases whatever the current ConnectionType holds and returns true in every case, even
        /// when nothing was open. For DirectWinUsb the device is first told to leave its binary USB
        /// mode before the handle closes; boot types just close.
        /// </summary>
        public bool CloseConnection()
        {
            if (mConnectionType == Device_ConnectionType.DirectWinUsb)
            {
                if (mUsbComms != null)
                {
                    mUsbComms.TorridonBin_UnlockUsbMode();
                    mUsbComms.Close();
                    mConnectionOpen = false;
                }
            }
            else if (((mConnectionType == Device_ConnectionType.UsbBoot4550) || (mConnectionType == Device_ConnectionType.UsbBoot87J50)) && mUsbComms != null)
            {
                mUsbComms.Close();
                mConnectionOpen = false;
            }
            else if ((mConnectionType == Device_ConnectionType.Terminal || mConnectionType == Device_ConnectionType.TerminalWinUsb) && mTerminalComms != null)
            {
                mTerminalComms.Close();
                // For TerminalWinUsb the UsbComms property returns the WinUsbDevice inside the
                // terminal wrapper, so the underlying USB handle is closed after the wrapper.
                if (mConnectionType == Device_ConnectionType.TerminalWinUsb) { UsbComms.Close(); }
                mConnectionOpen = false;
            }
            else if (mConnectionType == Device_ConnectionType.Parent)
            {
                if (mConnectionOpen)
                {
                    // The flag is cleared before calling the parent, because CloseSubDevice calls
                    // this method again on the same object; with the flag already false that
                    // second call does nothing, which ends the loop.
                    mConnectionOpen = false;
                    mParentDevice.CloseSubDevice(mTargetInfo.Address);
                }
            }
            return true;
        }
        /// <summary>
        /// Opens the transport chosen by ConnectionType, or the parent's for modules, and returns
        /// false when that step fails; if a connection is already open it returns true without
        /// touching it. Terminal transports must also answer CheckComms, or they are closed again
        /// and the call fails.
        /// </summary>
        public bool OpenConnection()
        {
            bool opened = true;
            if (!mConnectionOpen)
            {
                //Execute driver open
                if (((mConnectionType == Device_ConnectionType.DirectWinUsb) || (mConnectionType == Device_ConnectionType.UsbBoot4550) || (mConnectionType == Device_ConnectionType.UsbBoot87J50)) && DeviceTarget != null)
                {
                    // Direct and both boot types share one raw open; the handle is kept only if
                    // Open succeeds, so mUsbComms is unchanged on failure.
                    WinUsbDevice d = new WinUsbDevice(DeviceTarget.DevicePath);
                    if (d.Open())
                    {
                        mUsbComms = d;
                        mConnectionOpen = true;
                    }
                    else
                    {
                        opened = false;
                    }
                }
                else if (mConnectionType == Device_ConnectionType.TerminalWinUsb && DeviceTarget != null)
                {
                    WinUsbDevice d = new WinUsbDevice(DeviceTarget.DevicePath);
                    //Wrap into the driver as a terminal

                    UsbComms comms = new UsbComms(d);
                    // The WinUsbDevice is wrapped in UsbComms so the device is driven as a text
                    // terminal; on success mUsbComms is set to null and the UsbComms property
                    // reads the device back out of the wrapper.
                    if (comms.OpenPort())
                    {
                        if (comms.CheckComms())
                        {
                            mConnectionOpen = true;
                            mTerminalComms = comms;
                            mUsbComms = null;
                        }
                        else
                        {
                            comms.Close();
                            d.Close();
                            opened = false;
                        }
                    }
                    else
                    {
                        opened = false;
                    }
                }
                else if (mConnectionType == Device_ConnectionType.Terminal && DeviceTarget != null)
                {
                    // Only Serial and Telnet targets are handled for a Terminal connection; any
                    // other DeviceComms value fails the open.
                    if (DeviceTarget.DeviceComms == EnumeratedDeviceTarget.CommsType.Serial)
                    {
                        UsartComms comms = new UsartComms(DeviceTarget.DevicePath, false);
                        if (comms.OpenPort())
                        {
                            if (comms.CheckComms())
                            {
                                mTerminalComms = comms;
                                mConnectionOpen = true;
                            }
                            else
                            {
                                comms.Close();
                                opened = false;
                            }
                        }
                        else
                        {
                            opened = false;
                        }
                    }
                    else if (DeviceTarget.DeviceComms == EnumeratedDeviceTarget.CommsType.Telnet)
                    {
                        // 23 is the standard Telnet port.
                        TelnetComms comms = new TelnetComms(DeviceTarget.DevicePath, 23);

                        if (comms.OpenPort())
                        {
                            if (comms.CheckComms())
                            {
                                mTerminalComms = comms;
                                mConnectionOpen = true;
                            }
                            else
                            {
                                comms.Close();
                                opened = false;
                            }
                        }
                        else
                        {
                            opened = false;
                        }

                    }
                    else
                    {
                        opened = false;
                    }
                }
                else if (DeviceTarget.DeviceComms == EnumeratedDeviceTarget.CommsType.Parent)
                {
                    //This will return the parent device. In turn, this will need to Call OpenSubDevice to get a valid connection to a module
                    if (mParentDevice != null && mParentDevice.OpenConnection())
                    {
                        // A module has no link of its own: being open just means its parent's
                        // connection is open, and its commands later go through the parent with
                        // this device's Address. This branch tests DeviceTarget.DeviceComms rather
                        // than ConnectionType.
                        mConnectionOpen = true;
                    }
                    else if (mParentDevice != null)
                    {
                        // A failed first open of the parent is tried once more here before the
                        // module reports failure.
                        if (mParentDevice.OpenConnection())
                        {
                            mConnectionOpen = true;
                        }
                        else
                        {
                            opened = false;
                        }
                    }
                    else
                    {
                        opened = false;
                    }
                }
            }
            else
            {
                opened = true;
            }

            return opened;
        }

        /// <summary>
        /// Display text: the identity's part number, "Unknown!" when an identity exists without a
        /// part number, or "Unknown" when no identity has been set.
        /// </summary>
        public override string ToString()
        {
            if (IdentityInfo != null)
            {
                if (IdentityInfo.PartNumber != null)
                {
                    return IdentityInfo.PartNumber;
                }
                else
                {
                    return "Unknown!";
                }
            }
            else
            {
                return "Unknown";
            }
        }




        /// <summary>
        /// Sends a text command over this device's terminal, or through the parent for a module,
        /// and returns true only when the command ran. Every failure is caught and reported as
        /// false, including a null command or one over 64 characters.
        /// </summary>
        public bool ExecuteTerminalCommand(String Command, uint Timeout, out List<string> Response)
        {
            bool result = false;
            Response = null;

            try
            {

                if (Command == null || Command.Length > 64) { throw new Exception("Command parameter is null or too long"); }

                //Is this a directly connected terminal?
                if (mConnectionType == Device_ConnectionType.Terminal || mConnectionType == Device_ConnectionType.TerminalWinUsb)
                {
                    //Is the port open
                    if (mTerminalComms != null && mTerminalComms.IsPortOpen)
                    {
                        if (mTerminalComms.RunCommand(Command, Timeout, out Response))
                        {
                            result = true;
                        }
                        else
                        {
                            throw new Exception("Command failed to execute");
                        }
                    }
                    else
                    {
                        throw new Exception("Connection to device is not open");
                    }
                }
                else if (mConnectionType == Device_ConnectionType.Parent)
                {
                    //Get the parent to address this device with the specified command
                    if (mParentDevice != null && mParentDevice.ConnectionOpen)
                    {
                        // The controller tags the command with this module's Address and returns
                        // only reply lines prefixed with it; if the parent is not open the method
                        // returns false without sending.
                        if (mParentDevice.ExecuteTerminalCommand(Command, mTargetInfo.Address, Timeout, out Response))
                        {
                            result = true;
                        }
                        else
                        {
                            throw new Exception("Command failed to execute");
                        }
                    }
                }
                else
                {
                    throw new Exception("Module connection type does not support Terminal commands");
                }
            }
            catch
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Binary replies are only available over TerminalWinUsb, where the terminal is known to be
        /// a UsbComms; every other connection type returns false without sending.
        /// </summary>
        public bool ExecuteTerminalCommand_Binary(String Command, int Timeout, out byte[] Response)
        {
            Response = null;
            if (this.ConnectionType == Device_ConnectionType.TerminalWinUsb)
            {
                return ((UsbComms)mTerminalComms).RunCommand_Binary(Command, Timeout, out Response);
            }
            else
            {
                return false;
            }
        }


        //Execute a sub terminals communication through this
        internal bool ExecuteTerminalCommand(String Command, int Address, uint Timeout, out List<string> Response)
        {
            // Runs on the controller on behalf of a module. The address is appended in angle
            // brackets, so "STATUS" for port 5 goes out as "STATUS <5>". A reply line "5:OK" has
            // its prefix parsed as a number and compared with the port, and "OK" is kept.
            bool result = true;
            List<string> response = new List<string>();
            Response = new List<string>();
            try
            {
                bool _commRet = mTerminalComms.RunCommand(Command + " <" + Address.ToString() + ">", Timeout, out response);
                if (!_commRet) { throw new Exception("Command failed to execute"); }
                if (response != null && response.Count > 0)
                {
                    for (int i = 0; i < response.Count; i++)
                    {
                        // Lines without a colon are skipped. A line whose prefix is not this
                        // port's number, such as "6:OK" for port 5, aborts the whole call, which
                        // then returns false with Response null.
                        int _resIndex = response[i].IndexOf(':');
                        if (_resIndex != -1)
                        {
                            //A valid response
                            string _resAddress = response[i].Substring(0, _resIndex);
                            //Get the number preceding this character
                            decimal _Address = 0;
                            // The prefix is compared as a number, not as text, so "05:OK" also
                            // matches port 5.
                            if (Decimal.TryParse(_resAddress, out _Address) && _Address == Address)
                            {
                                Response.Add(response[i].Substring(_resIndex + 1));
                            }
                            else
                            {
                                throw new Exception("Invalid response line");
                            }
                        }
                    }

                }
            }
            catch
            {
                Response = null;
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Probes a link that is already open. Terminals answer their own CheckComms; DirectWinUsb
        /// must answer the binary identify request, whose identity string is discarded. Boot and
        /// Parent connections, closed connections and any exception all give false.
        /// </summary>
        public bool CheckComms()
        {
            //Execute *IDN? or actual driver load and check
            try
            {
                if (ConnectionOpen)
                {
                    if ((ConnectionType == Device_ConnectionType.Terminal) || (ConnectionType == Device_ConnectionType.TerminalWinUsb))
                    {
                        return mTerminalComms.CheckComms();
                    }
                    else if (ConnectionType == Device_ConnectionType.DirectWinUsb)
                    {
                        String Ident;
                        return mUsbComms.TorridonBin_Identify(out Ident);
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }
        }

        #region Array Functions
        /// <summary>
        /// Only a controller hands out modules. The port is looked up in mSubDevices first, so
        /// repeated calls return the same object; otherwise a new Parent-type module is created for
        /// that port. Either way the module is opened, which opens this controller's connection,
        /// and null is returned on failure.
        /// </summary>
        internal AttachedDevice OpenSubDevice(int Port)
        {
            AttachedDevice _ret = null;

            try
            {
                if (mIsController)
                {
                    //Find the sub device or create a new one to return using the "parent method"
                    if (mSubDevices != null)
                    {
                        for (int i = 0; i < mSubDevices.Count; i++)
                        {
                            if (mSubDevices[i].mTargetInfo.Address == Port)
                            {
                                _ret = mSubDevices[i];
                                break;
                            }
                        }
                    }

                    if (_ret == null)
                    {
                        //Not found - create a new one
                        EnumeratedDeviceTarget dt = new EnumeratedDeviceTarget();
                        dt.Address = Port;
                        dt.DeviceComms = EnumeratedDeviceTarget.CommsType.Parent;
                        dt.DevicePath = null;

                        _ret = new AttachedDevice();
                        _ret.mTargetInfo = dt;
                        // ConnectionType must be Parent before SetParent runs, because SetParent
                        // refuses any other type and the module would be left without a parent.
                        _ret.ConnectionType = Device_ConnectionType.Parent;
                        _ret.SetParent(this);
                        if (mSubDevices==null) { mSubDevices = new List<AttachedDevice>(); }
                        // The new module is cached before it is opened, so a failed open still
                        // leaves it listed and a later call for the same port reuses it.
                        mSubDevices.Add(_ret);
                        if (_ret.OpenConnection())
                        {
                            return _ret;
                        }
                        else
                        {
                            return null;
                        }
                    }
                    else
                    {
                        if (_ret.OpenConnection())
                        {
                            //Locate the existing connection
                            return _ret;
                        }
                        else
                        {
                            return null;
                        }
                    }
                }
                else
                {
                    throw new Exception("This devices is not a Controller of Sub Modules");
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Called from a module's CloseConnection. It finds the Parent-type module on that port,
        /// closes it, then scans the rest; when none is still open the controller's own connection
        /// is closed too. Returns false when this is not a controller, has no modules or has none
        /// on that port.
        /// </summary>
        internal bool CloseSubDevice(int Port)
        {
            AttachedDevice _ret = null;
            Boolean _anyopen = false;
            try
            {
                if (mIsController)
                {
                    //Find the sub device
                    if (mSubDevices != null)
                    {
                        for (int i = 0; i < mSubDevices.Count; i++)
                        {
                            if (mSubDevices[i].ConnectionType == Device_ConnectionType.Parent && mSubDevices[i].DeviceTarget.Address == Port)
                            {
                                _ret = mSubDevices[i];
                                break;
                            }
                        }

                        if (_ret != null)
                        {
                            // This re-enters the module's CloseConnection, which does nothing more
                            // because the module cleared its open flag before calling here.
                            _ret.CloseConnection();
                            //as we close this again, need to check if parent subdevice can now be dropped
                            foreach (AttachedDevice d in mSubDevices)
                            {
                                if ((d.ConnectionType == Device_ConnectionType.Parent) && d.ConnectionOpen) { _anyopen = true; break; }
                            }
                            if (!_anyopen) { CloseConnection(); }
                            return (true);
                        }
                        else
                        {
                            return false;
                        }


                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Links a module to its controller only when this object is not itself a controller,
        /// already has the Parent connection type and the target is a controller; otherwise nothing
        /// changes and false is returned.
        /// </summary>
        internal bool SetParent(AttachedDevice ArrayController)
        {
            //Ensure that this device is a subDevice and not an array controller
            if (!this.IsController)
            {
                if (this.ConnectionType == Device_ConnectionType.Parent && ArrayController.IsController)
                {
                    //Set the correct settings
                    this.mParentDevice = ArrayController;
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        #endregion

        /// <summary>
        /// Internal so that a controller can read its modules' state in CloseSubDevice and a module
        /// can check its parent's state before sending.
        /// </summary>
        internal Boolean ConnectionOpen
        {
            get { return mConnectionOpen; }
            set { mConnectionOpen = value; }
        }

        public DeviceIdentity IdentityInfo
        {
            get { return mIdentity; }
            set { mIdentity = value; }
        }

        public EnumeratedDeviceTarget DeviceTarget
        {
            get { return mTargetInfo; }
            set { mTargetInfo = value; }
        }

        public Device_ConnectionType ConnectionType
        {
            get { return mConnectionType; }
            set { mConnectionType = value; }
        }

        /// <summary>
        /// For TerminalWinUsb the handle is read from the UsbComms wrapper rather than from
        /// mUsbComms. The setter writes mUsbComms, which the getter returns only for other
        /// connection types.
        /// </summary>
        public WinUsbDevice UsbComms
        {
            get
            {
                if (this.ConnectionType == Device_ConnectionType.TerminalWinUsb)
                {
                    return ((UsbComms)mTerminalComms).UsbDevice;
                }
                else
                {
                    return mUsbComms;
                }
            }
            set { mUsbComms = value; }
        }
        public ITerminalComms TerminalComms
        {
            get { return mTerminalComms; }
            set { mTerminalComms = value; }
        }
        public List<AttachedDevice> SubDevices
        {
            get { return mSubDevices; }
            internal set { mSubDevices = value; }
        }
        public Boolean IsController
        {
            get { return mIsController; }
            internal set { mIsController = value; }
        }

        public AttachedDevice ParentDevice
        {
            // Only SetParent assigns this.
            get { return mParentDevice; }
        }

        
    }
}
