using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Renmeza.Torridon.WinUsb;
using Renmeza.Torridon.Terminal;

namespace Renmeza.Torridon.Devices
{
    #region Device Enumeration

    /// <summary>
    /// Enumerates attached devices visible to the application.
    /// From the returned device list the user can then create
    /// and manage connections to interact
    /// </summary>
    public class LocateDevices
    {
        /// <summary>
        /// Create a device location object
        /// </summary>
        public LocateDevices()
        {
            mKeepConnectionOpen = false;
            mSerialIdentities = new List<string>();
            mTelnetIdentities = new List<string>();
            mFoundDevices = new List<AttachedDevice>();
            mScanForUsb = false;
            mLockedTargets = mFailedTargets = 0;
        }
		
		
		/// <summary>
		/// This is ScanForDevices with the locked and failed counts from that scan returned as
		/// well.
		/// </summary>
		public int ScanForDevices(out int LockedDevices, out int FailedDevices)
		{
            int retVal = ScanForDevices();

            LockedDevices = mLockedTargets;
            FailedDevices = mFailedTargets;
            return retVal;
		}

        /// <summary>
        /// Scan for sub-devices of an array controller
        /// </summary>
        /// <param name="Array">The attached arrau controller</param>
        /// <returns>A count of the sub-devices</returns>
        public int ScanForSubDevices(AttachedDevice Array)
        {
            List<EnumeratedDeviceTarget> subTargets = null;
            List<AttachedDevice> subDevs = null;
            int devCount = 0;

            //Locate the targets
            devCount = LocateArraySubTargets(Array, out subTargets, true);

            //If we got some targets, create the sub-devices containers
            if (devCount > 0)
            {
                subDevs = new List<AttachedDevice>();
                // If the array cannot be opened, no sub-devices are reported and the count is
                // zero.
                if (!Array.OpenConnection())
                {
                    Array.SubDevices = null;
                    devCount = 0;
                }
                else
                {
                    //Scan all the targets
                    foreach (EnumeratedDeviceTarget target in subTargets)
                    {
                        AttachedDevice subDev = Array.OpenSubDevice(target.Address);
                        if (subDev == null)
                        {
                            continue;
                        }
                        // Each sub-device gets up to three identify attempts, 200 ms apart. Only
                        // devices that fail all three are counted in the failed total and removed
                        // from the count.
                        if (IdentifyTerminalDevice(subDev))
                        {
                            // A sub-device can identify successfully and still have a null
                            // identity after a "fail" reply. Such a device is left out of the
                            // list, but it still counts toward devCount.
                            if (subDev.IdentityInfo != null)
                            {
                                subDevs.Add(subDev);
                            }
                        }
                        else
                        {
                            //Retry after a pause, the device may respond late
                            System.Threading.Thread.Sleep(200);
                            if (IdentifyTerminalDevice(subDev))
                            {
                                if (subDev.IdentityInfo != null)
                                {
                                    subDevs.Add(subDev);
                                }
                            }
                            else
                            {
                                System.Threading.Thread.Sleep(200);
                                if (IdentifyTerminalDevice(subDev))
                                {
                                    if (subDev.IdentityInfo != null)
                                    {
                                        subDevs.Add(subDev);
                                    }
                                }
                                else
                                {
                                    mFailedTargets++;
                                    devCount--;
                                }
                            }
                        }
                    }
                }
            }

            //Store the found locations
            Array.SubDevices = subDevs;

            if (!mKeepConnectionOpen)
            {
                Array.CloseConnection();
            }

            return devCount;
        }

        #region Find All Target Types

        /// <summary>
        /// Scan for Torridon devices connectable to this PC.
        /// The list of devices located can then be queried and converted into
        /// devices that can then be used
        /// </summary>
        /// <returns>The number of devices found</returns>
        public int ScanForDevices()
        {
            //Clear results of past operations
            mFoundDevices = new List<AttachedDevice>();
            // mLockedTargets is not reset here. It is updated only when a USB scan runs, so a
            // value from an earlier scan is kept when ScanForUsb is false.
            mFailedTargets = 0;

            //Do we need to look for USB devices
            mDevTargets = new List<EnumeratedDeviceTarget>();
            // USB is scanned only when ScanForUsb is set, and serial and telnet only for the names
            // added to SerialIdentities and TelnetIdentities.
            if (mScanForUsb)
            {
                LocateUsbTargets(out mDevTargets);
            }

            //Go through and get all the devices
            foreach (EnumeratedDeviceTarget dt in mDevTargets)
            {
                AttachedDevice dev = new AttachedDevice();
                dev.DeviceTarget = dt;
                dev.ConnectionType = Device_ConnectionType.DirectWinUsb;

                //Identify it as a connectable device
                if (IdentifyUSBDevice(dev))
                {
                    mFoundDevices.Add(dev);
                }
                else
                {
                    mFailedTargets++;
                }
            }

            //Do we need to look for serial devices
            mDevTargets = new List<EnumeratedDeviceTarget>();
            foreach (string Ident in mSerialIdentities)
            {
                List<EnumeratedDeviceTarget> Temp;
                LocateSerialTargets(Ident, out Temp);
                if ((Temp != null) && (Temp.Count > 0))
                {
                    mDevTargets.AddRange(Temp);
                }
            }

            //Go through and get all the devices
            foreach (EnumeratedDeviceTarget dt in mDevTargets)
            {
                AttachedDevice dev = new AttachedDevice();
                dev.DeviceTarget = dt;
                dev.ConnectionType = Device_ConnectionType.Terminal;
                // Serial targets are already confirmed by their "version" reply, so they are added
                // even if identification then fails, and they are never counted as failed.
                mFoundDevices.Add(dev);

                //Identify it as a connectable device
                IdentifyTerminalDevice(dev);
            }

            //Do we need to look for telnet devices
            mDevTargets = new List<EnumeratedDeviceTarget>();
            foreach (string Ident in mTelnetIdentities)
            {
                List<EnumeratedDeviceTarget> Temp;
                LocateTelnetTargets(Ident, out Temp);
                if ((Temp != null) && (Temp.Count > 0))
                {
                    mDevTargets.AddRange(Temp);
                }
            }

            //Go through and get all the devices
            foreach (EnumeratedDeviceTarget dt in mDevTargets)
            {
                AttachedDevice dev = new AttachedDevice();
                dev.DeviceTarget = dt;
                dev.ConnectionType = Device_ConnectionType.Terminal;

                // Telnet devices get one retry, with no pause, before being counted as failed.
                if (IdentifyTerminalDevice(dev))
                {
                    mFoundDevices.Add(dev);
                }
                else if (IdentifyTerminalDevice(dev))
                {
                    mFoundDevices.Add(dev);
                }
                else
                {
                    mFailedTargets++;
                }
            }
            // The count covers all three transports together.
            return mFoundDevices.Count;
        }

        /// <summary>
        /// Gets the attached devices
        /// </summary>
        public List<AttachedDevice> AttachedDevices
        {
            get { return mFoundDevices; }
        }

        /// <summary>
        /// Checks connection status. Opens the device if it is not already connected
        /// </summary>
        /// <returns></returns>
        public bool ConnectToDevice(AttachedDevice Device)
        {
            bool success = true;

            // An already open connection is reused as it is, and counts as success.
            if (!Device.ConnectionOpen)
            {
                success = Device.OpenConnection();
            }
            else
            {
                success = true;
            }
            return success;
        }

        #endregion

        #region Identification Routines

        /// <summary>
        /// Attempts to identify a WinUsb attached device
        /// It will check the type, and where possible assign its ID information structure
        /// </summary>
        /// <param name="NewDevice">The 'unknown' attached device</param>
        /// <returns></returns>
        private bool IdentifyUSBDevice(AttachedDevice NewDevice)
        {
            bool inUsbMode = false;

            try
            {
                //Get out device USB connection
                if (!ConnectToDevice(NewDevice))
                {
                    NewDevice.IdentityInfo = null;
                    return false;
                }

                //Check for the Renmeza vendor ID
                if (NewDevice.UsbComms.VendorId != 0x16D0)
                {
                    throw new Exception("Vendor ID does not match");
                }

                //What mode is it running (USB or boot)
                if (NewDevice.UsbComms.ProductId == 0x0449)
                {
                    NewDevice.ConnectionType = Device_ConnectionType.DirectWinUsb;
                }
                else if (NewDevice.UsbComms.ProductId == 0x03F6)
                {
                    NewDevice.ConnectionType = Device_ConnectionType.UsbBoot4550;
                }
                else if (NewDevice.UsbComms.ProductId == 0x0442)
                {
                    NewDevice.ConnectionType = Device_ConnectionType.UsbBoot87J50;
                }
                else
                {
                    // unrecognised
                    //Until stable PIDs assume WinUsb...
                    NewDevice.ConnectionType = Device_ConnectionType.DirectWinUsb;
                }

                //Identify the device
                string idStr;

                //This is a legacy USB device still in USB runtime mode
                if (NewDevice.ConnectionType == Device_ConnectionType.DirectWinUsb)
                {
                    //Lock USB mode - if it won't lock we don't consider it valid
                    if (NewDevice.UsbComms.TorridonBin_LockUsbMode())
                    {
                        inUsbMode = true;
                        //Check if it has a terminal connection
                        if (NewDevice.UsbComms.TorridonBin_HasTerminal())
                        {
                            //Create the terminal connectionn under the same WinUsb
                            NewDevice.TerminalComms = new Torridon.Terminal.UsbComms(NewDevice.UsbComms);
                            NewDevice.ConnectionType = Device_ConnectionType.TerminalWinUsb;
                            IdentifyTerminalDevice(NewDevice);
                        }
                        //Device does not have a terminal, must be a binary device
                        else
                        {
                            //Read identity then close port ready for next use
                            if (NewDevice.UsbComms.TorridonBin_Identify(out idStr))
                            {
                                NewDevice.IdentityInfo = new DeviceIdentity();
                                //Check if this is legacy proc-type identity
                                if (idStr.ToLower().Contains("proc"))
                                {
                                    if (ParseLegacyUsbIdn(idStr, NewDevice) == false)//It's not, and is not a working device
                                    {
                                        NewDevice.IdentityInfo = null;
                                    }
                                }
                                else
                                {
                                    if (ParseStandardUsbIdn(idStr, NewDevice) == false)
                                    {
                                        NewDevice.IdentityInfo = null;
                                    }
                                }
                            }
                        }
                    }
                    //Could not lock device in USB mode, so we will just close
                    else
                    {
                        NewDevice.IdentityInfo = null;
                    }
                }
                // Legacy device in boot mode
                else if (NewDevice.ConnectionType == Device_ConnectionType.UsbBoot4550)
                {
                    // Legacy boot devices are identified only when LockLegacyBootDevices is set.
                    // Otherwise they are counted as failed, because their identity stays null.
                    if (mLockInBoot)
                    {
                        //Lock device in boot mode
                        NewDevice.UsbComms.TorridonBin_4550LockInBoot();
                        decimal bootVer;
                        //Identity the device
                        TorridonBin4550BootIdentify(NewDevice.UsbComms, out idStr, out bootVer);

                        NewDevice.IdentityInfo = new DeviceIdentity();
                        NewDevice.IdentityInfo.BootloaderVer = bootVer;

                        // A blank firmware number is stored as null rather than as an empty
                        // string.
                        if (idStr.Trim() != "")
                        {
                            NewDevice.IdentityInfo.FirmwareNumber = idStr.Trim();
                        }
                        else
                        {
                            NewDevice.IdentityInfo.FirmwareNumber = null;
                        }

                        //Attempt to read useful device information about this firmware
                        LegacyDeviceIdentity dev_id = LegacyIdentity.IdentifyFromDeviceFwNumber(idStr.Trim());
                        if (dev_id != null)
                        {
                            NewDevice.IdentityInfo.PartNumber = dev_id.PartNumber;
                            NewDevice.IdentityInfo.Family = dev_id.Family;
                            NewDevice.IdentityInfo.Name = dev_id.DeviceName;
                        }
                    }
                    else
                    {
                        NewDevice.IdentityInfo = null;
                    }
                }
                // newer device in boot mode
                else if (NewDevice.ConnectionType == Device_ConnectionType.UsbBoot87J50)
                {
                    //Identify the device
                    TorridonBin87J50BootIdentify(NewDevice.UsbComms, out idStr);
                    //Parse the response
                    NewDevice.IdentityInfo = new DeviceIdentity();
                    if (ParseStandardUsbBootIdn(idStr, NewDevice) == false)
                    {
                        NewDevice.IdentityInfo = null;
                    }
                }
                else
                {
                    //Device is unrecognzied
                    NewDevice.IdentityInfo = null;
                    return false;
                }
            }
            catch
            {
                NewDevice.IdentityInfo = null;
            }
            finally
            {
                //Unlock device and close connection if asked to
                if (!mKeepConnectionOpen)
                {
                    if (inUsbMode)
                    {
                        NewDevice.UsbComms.TorridonBin_UnlockUsbMode();
                    }
                    NewDevice.UsbComms.Close();
                    NewDevice.ConnectionOpen = false;
                }
                else
                {
                    NewDevice.ConnectionOpen = true;
                }
            }
            // The return value depends only on whether an identity was filled in, not on which
            // branch ran.
            if (NewDevice.IdentityInfo == null)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Devices in boot mode (version 87J50 and later) have custom binary comms (FIF) Identify here
        /// </summary>
        /// <param name="Device">FIF Device</param>
        /// <param name="IdentityStr">Default response</param>
        /// <returns></returns>
        private bool TorridonBin87J50BootIdentify(WinUsbDevice Device, out string IdentityStr)
        {
            byte[] sndData = new byte[Device.MaxOutPacketSize];
            byte[] rcvData = null;
            bool success = false;

            //Set the return values
            IdentityStr = null;

            //Build the command block
            sndData[0] = 0x01;
            sndData[1] = 0x00;
            sndData[2] = 0x00;
            sndData[3] = 0x00;
            sndData[4] = 0x00;

            //Send the command and check returns
            try
            {
                success = Device.SendCommand(sndData, out rcvData);
                if (success)
                {
                    // The first three bytes of the reply are skipped, and only the rest is read as
                    // the identity text; a reply shorter than three bytes throws and ends in the
                    // catch below, returning false.
                    byte[] rcvData2 = new byte[rcvData.Length - 3];
                    Array.Copy(rcvData, 3, rcvData2, 0, rcvData.Length - 3);
                    for (int i = 0; i < rcvData2.Length; i++)
                    {
                        // 0xFF bytes become NULs so that padding from the device is removed by the
                        // trim below instead of showing up in the string.
                        if (rcvData2[i] == 0xFF)
                        {
                            rcvData2[i] = 0;
                        }
                    }
                    IdentityStr = Encoding.ASCII.GetString(rcvData2);
                    IdentityStr = IdentityStr.Trim(new char[] { ' ', '\0' });
                    // The identity string is never null once SendCommand succeeds; it is either
                    // the trimmed reply or the placeholder.
                    if (IdentityStr.Length == 0)
                    {
                        // An empty identity is replaced by a fixed 48-character placeholder, so
                        // ParseStandardUsbBootIdn can always take its three 16-character fields.
                        IdentityStr = "NOT_PRESENT     NOT_PRESENT                     ";//ensures required length (48) to pass next check
                    }
                    success = true;
                }
            }
            catch
            {
                success = false;
                IdentityStr = null;
            }

            //Return the result
            return success;
        }

        /// <summary>
        /// Legacy devices in boot mode (version 4550 and earlier ) use custom binary version Identify here
        /// </summary>
        /// <param name="Device">FIF Device</param>
        /// <param name="IdentityStr">Default response</param>
        /// <param name="BootVersion">Boot ver</param>
        /// <returns></returns>
        private bool TorridonBin4550BootIdentify(WinUsbDevice Device, out string IdentityStr, out decimal BootVersion)
        {
            byte[] sndData = new byte[Device.MaxOutPacketSize];
            byte[] rcvData = null;
            bool success = false;
            byte[] rcvData2 = new byte[Device.MaxInPacketSize];
            bool foundFF = false;
            int j = 0;

            //Set the return values
            IdentityStr = null;
            BootVersion = 0;

            //Build the Identity command block
            sndData[0] = 0x04;
            sndData[1] = 0x0F;//'?' character, for legacy devices
            sndData[2] = 0x01;
            sndData[3] = 0x00;
            sndData[4] = 0x00;

            //Send the Identity command and check returns
            try
            {
                // success from the identity command is overwritten by the version command, so the
                // return value reflects only the second exchange.
                success = Device.SendCommand(sndData, out rcvData);
                //shift alignment, for legacy devices, remove mismatched '?' character (index 5, i.e. overall index 6, otherwise).
                for (int i = 5; i < rcvData.Length; i++)
                {
                    rcvData2[j++] = rcvData[i];
                }
                if (success)
                {
                    // Any 0xFF byte marks the whole identity as unprogrammed, and the string is
                    // then replaced by 48 spaces. Unlike the 87J50 path, this path does not strip
                    // single 0xFF bytes.
                    foreach (byte b in rcvData2)
                    {
                        if (b == 0xFF)
                        {
                            foundFF = true;
                            break;
                        }
                    }
                    IdentityStr = Encoding.ASCII.GetString(rcvData2);
                    IdentityStr = IdentityStr.Trim(new char[] { ' ', '\0' });
                    if ((IdentityStr.Length == 0) || foundFF)
                    {
                        // Forty-eight spaces keep the length the later fixed-field reads expect,
                        // and they trim to an empty firmware number in the caller.
                        IdentityStr = "                                                ";//ensures required length (48) to pass next check
                    }
                    success = true;
                }

                //Build the version command block
                sndData[0] = 0x00;
                sndData[1] = 0x04;
                sndData[2] = 0x00;
                sndData[3] = 0x00;
                sndData[4] = 0x00;

                //Send the version command and check returns
                success = Device.SendCommand(sndData, out rcvData);
                if (success)
                {
                    // The version is built from two bytes: index 3 is the whole part and index 2
                    // is tenths, so bytes [2]=5 and [3]=1 give 1.5. A tenths byte above 9 carries
                    // into the whole part, so 12 gives +1.2.
                    BootVersion += rcvData[3];
                    BootVersion += (decimal)rcvData[2] / 10.0M;
                }
            }
            catch
            {
                // An exception at any point leaves BootVersion with whatever was added before the
                // fault, and IdentityStr is set to null.
                success = false;
                IdentityStr = null;
            }

            return success;
        }

        /// <summary>
        /// Attempt to connect to a connnected terminal device
        /// </summary>
        /// <param name="Device">The device to attempt to connect to</param>
        private bool IdentifyTerminalDevice(AttachedDevice Device)
        {
            List<string> rsp;
            bool success = true;
            bool returnVal = false;

            try
            {
                if (!ConnectToDevice(Device))
                {
                    Device.IdentityInfo = null;
                    return false;
                }

                // Device connection open, attempt to ID
                returnVal = Device.ExecuteTerminalCommand("*IDN?", 300, out rsp);
                if (returnVal)
                {
                    //Process the return information
                    if (rsp[0].ToLower().Contains("fail"))
                    {
                        Device.IdentityInfo = null;
                    }
                    else
                    {
                        Device.IdentityInfo = new DeviceIdentity();
                        foreach (string line in rsp)
                        {
                            string loc = line.Trim();
                            int sepPos = loc.IndexOf(':');

                            //Extract the key fields we want from the response
                            if (loc.IndexOf("Family") == 0)
                            {
                                loc = loc.Remove(0, sepPos + 1);
                                loc = loc.Trim();
                                Device.IdentityInfo.Family = loc;
                            }
                            else if (loc.IndexOf("Name") == 0)
                            {
                                loc = loc.Remove(0, sepPos + 1);
                                loc = loc.Trim();
                                Device.IdentityInfo.Name = loc;
                                //See if we need to interrogate as a top-level device
                                if (Device.IdentityInfo.Name.ToLower().Contains("array controller"))
                                {
                                    Device.IsController = true;
                                }
                            }
                            else if (loc.IndexOf("Part#") == 0)
                            {
                                loc = loc.Remove(0, sepPos + 1);
                                loc = loc.Trim();
                                Device.IdentityInfo.PartNumber = loc;
                            }
                            else
                            {
                                string ver;
                                if (loc.IndexOf("Processor") == 0)
                                {
                                    loc = loc.Remove(0, sepPos + 1);
                                    loc = loc.Trim();
                                    // Processor and Bootloader values are "number,version". A
                                    // value without a comma makes Substring throw, which discards
                                    // the whole identity through the outer catch.
                                    sepPos = loc.IndexOf(',');
                                    ver = loc.Substring(sepPos + 1); ;
                                    loc = loc.Substring(0, sepPos);
                                    Device.IdentityInfo.FirmwareNumber = loc;
                                    Device.IdentityInfo.FirmwareVer = Convert.ToDecimal(ver);
                                }
                                else if (loc.IndexOf("Bootloader") == 0)
                                {
                                    loc = loc.Remove(0, sepPos + 1);
                                    loc = loc.Trim();
                                    sepPos = loc.IndexOf(',');
                                    // A bootloader of exactly "NOT PRESENT", with a space, gives a
                                    // null bootloader number, and the version is left unchanged.
                                    if (loc == "NOT PRESENT")
                                    {
                                        //Device does not have a bootloader
                                        Device.IdentityInfo.BootloaderNumber = null;
                                    }
                                    else
                                    {
                                        ver = loc.Substring(sepPos + 1);
                                        loc = loc.Substring(0, sepPos);
                                        Device.IdentityInfo.BootloaderNumber = loc;
                                        Device.IdentityInfo.BootloaderVer = Convert.ToDecimal(ver);
                                    }
                                }
                                else if (loc.IndexOf("FPGA") == 0)
                                {
                                    loc = loc.Remove(0, sepPos + 1);
                                    loc = loc.Trim();
                                    sepPos = loc.IndexOf(',');

                                    FpgaIdentity FPGA;
                                    //Check for FPGAs with no ID reply string, such as AN2200-03
                                    //If no sep char found, coerce the entire string as a decimal version, and set ID to null
                                    if (sepPos != -1)
                                    {
                                        ver = loc.Substring(sepPos + 1);
                                        loc = loc.Substring(0, sepPos);
                                        FPGA = new FpgaIdentity();
                                        FPGA.FpgaNumber = loc;
                                        try
                                        {
                                            FPGA.FpgaVersion = Convert.ToDecimal(ver);
                                        }
                                        catch
                                        {
                                            FPGA.FpgaVersion = 0;
                                        }
                                        Device.IdentityInfo.FpgaNumbers.Add(FPGA);
                                    }
                                    else
                                    {
                                        FPGA = new FpgaIdentity();
                                        FPGA.FpgaNumber = null;
                                        try
                                        {
                                            FPGA.FpgaVersion = Convert.ToDecimal(loc);
                                        }
                                        catch
                                        {
                                            FPGA.FpgaVersion = 0;
                                        }
                                        Device.IdentityInfo.FpgaNumbers.Add(FPGA);
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    Device.IdentityInfo = null;
                    success = false;
                }

                //Attempt to get a serial number
                if (Device.IdentityInfo != null)
                {
                    if (Device.ExecuteTerminalCommand("*SERIAL?", 300, out rsp))
                    {
                        if (rsp != null && rsp.Count > 0 && !rsp[0].ToLower().Contains("fail"))
                        {
                            Device.IdentityInfo.SerialNumber = rsp[0];
                        }
                    }
                }
            }
            catch
            {
                Device.IdentityInfo = null;
                success = false;
            }
            finally
            {
                // When the connection is not kept open, it is closed after every attempt, whether
                // or not it succeeded.
                if (!mKeepConnectionOpen)
                {
                    Device.CloseConnection();
                }
            }

            // The return value is false only when *IDN? could not be sent or an exception was
            // thrown. A "fail" reply still returns true, but with a null identity.
            return success;
        }

        /// <summary>
        /// Parse an old exchange format WinUsb Identity string
        /// </summary>
        /// <param name="IdentityStr"></param>
        /// <param name="Device"></param>
        /// <returns></returns>
        private bool ParseLegacyUsbIdn(string IdentityStr, AttachedDevice Device)
        {
            string[] firstSplit = null;
            string[] secondSplit = null;
            string[] thirdSplit = null;
            int codePos = 0;
            int procPos = 2;

            try
            {
                if (IdentityStr == null)
                {
                    throw new ArgumentNullException();
                }
                IdentityStr = IdentityStr.Trim('\n', '\r');
                firstSplit = new string[3];
                // The legacy string is "[prefix,]part,PROC=...&FPGA=...&BOOT=...". Everything
                // after the comma before PROC goes in firstSplit[procPos], and the part number is
                // taken from what precedes it.
                int thirdPos = IdentityStr.IndexOf(",PROC");
                if (thirdPos == -1)
                {
                    return false;
                }

                firstSplit[procPos] = IdentityStr.Substring(thirdPos + 1);
                secondSplit = IdentityStr.Substring(0, thirdPos).Split(',');
                // One or two comma-separated items are allowed before PROC, and the part number is
                // the last of them. More than two is rejected.
                if (secondSplit.Length == 2)
                {
                    firstSplit[codePos] = secondSplit[1];
                }
                else if (secondSplit.Length == 1)
                {
                    firstSplit[codePos] = secondSplit[0];
                }
                else
                {
                    return false;
                }

                //Legacy identity API call
                LegacyDeviceIdentity dev_id = LegacyIdentity.IdentifyFromDevicePartNumber(firstSplit[codePos].Trim());
                if (dev_id != null)
                {
                    Device.IdentityInfo.Name = dev_id.DeviceName;
                    Device.IdentityInfo.Family = dev_id.Family;
                }
                else
                {
                    Device.IdentityInfo.Name = "Other Torridon Device";
                }
                Device.IdentityInfo.PartNumber = firstSplit[codePos].Trim();

                Device.IdentityInfo.FpgaNumbers.Clear();
                // After this point, firstSplit is reused to hold each "key=value" pair, and
                // codePos is reused as a comma index.
                thirdSplit = firstSplit[procPos].Split('&');
                foreach (string res in thirdSplit)
                {
                    firstSplit = res.Split('=');

                    if (firstSplit[0].Contains("PROC"))
                    {
                        // A value starting with 'Q' is "number,version". Without a comma, nothing
                        // is stored. Any other value is a bare version number.
                        if (firstSplit[1][0] == 'Q')
                        {
                            codePos = firstSplit[1].IndexOf(',');
                            if (codePos != -1)
                            {
                                Device.IdentityInfo.FirmwareNumber = firstSplit[1].Substring(0, codePos);
                                Device.IdentityInfo.FirmwareVer = Convert.ToDecimal(firstSplit[1].Substring(codePos + 1));
                            }
                        }
                        else
                        {
                            Device.IdentityInfo.FirmwareVer = Convert.ToDecimal(firstSplit[1]);
                        }
                    }
                    else if (firstSplit[0].Contains("FPGA"))
                    {
                        FpgaIdentity fpga = new FpgaIdentity();
                        // Legacy FPGA entries have no number of their own, so they are named by
                        // position: FPGA1, FPGA2, and so on.
                        fpga.FpgaNumber = "FPGA" + Convert.ToString(Device.IdentityInfo.FpgaNumbers.Count + 1);
                        fpga.FpgaVersion = Convert.ToDecimal(firstSplit[1]);
                        Device.IdentityInfo.FpgaNumbers.Add(fpga);
                    }
                    else if (firstSplit[0].Contains("BOOT"))
                    {
                        if (firstSplit[1][0] == 'Q')
                        {
                            codePos = firstSplit[1].IndexOf(',');
                            if (codePos != -1)
                            {
                                Device.IdentityInfo.BootloaderNumber = firstSplit[1].Substring(0, codePos);
                                Device.IdentityInfo.BootloaderVer = Convert.ToDecimal(firstSplit[1].Substring(codePos + 1));
                            }
                        }
                        else
                        {
                            // A bootloader version that cannot be parsed is stored as 0 and does
                            // not fail the parse, unlike the PROC and FPGA versions.
                            if (!Decimal.TryParse(firstSplit[1], out Device.IdentityInfo.BootloaderVer))
                            {
                                Device.IdentityInfo.BootloaderVer = 0;
                            }
                        }
                    }
                }
            }
            catch
            {
                // Any malformed pair, such as a missing '=' or an empty value, throws and rejects
                // the whole identity.
                return false;
            }
            return true;
        }

        /// <summary>
        /// Parses a new format USB FIF device Identity string
        /// </summary>
        /// <param name="IdentityStr"></param>
        /// <param name="Device"></param>
        /// <returns></returns>
        private bool ParseStandardUsbIdn(string IdentityStr, AttachedDevice Device)
        {
            string devPart = null;
            string firmware = null;
            string bootloader = null;
            string firmwareVer = "0";
            string bootloaderVer = "0";

            try
            {
                //Read the sections of the ID, if possible
                if (IdentityStr.Length < 16)
                {
                    return false; //try other Identify methods, if any
                }
                // The identity is read as fixed 16-character fields. Here the part number takes
                // characters 0 to 15.
                devPart = IdentityStr.Substring(0, 16).Trim(new char[] { '\0', ' ' });
                // Each later field is read only when the string is long enough. With 16 to 31
                // characters, firmware stays null.
                if (IdentityStr.Length >= 32)
                {
                    firmware = IdentityStr.Substring(16, 16).Trim(new char[] { '\0', ' ' });
                }
                if (IdentityStr.Length >= 48)
                {
                    bootloader = IdentityStr.Substring(32, 16).Trim(new char[] { '\0', ' ' });
                }
                //normalize
                if (devPart != null && devPart.Length > 0 && devPart[0] != 'Q' && devPart != "NOT_PRESENT")
                {
                    devPart = "QTL" + devPart;
                }

                // The NOT_PRESENT test here is on devPart, not firmware, so a device part of
                // NOT_PRESENT also stops the firmware prefix.
                if (firmware != null && firmware.Length > 0 && firmware[0] != 'Q' && devPart != "NOT_PRESENT")
                {
                    firmware = "QTL" + firmware;
                }
                if (bootloader != null && bootloader.Length > 0)
                {
                    if (bootloader[0] != 'Q')
                    {
                        bootloader = "QTL" + bootloader;
                    }
                }
                else
                {
                    bootloader = null;
                }

                int strOffset;
                string strPart;
                //Now we read the version numbers from the firmware and bootloader.
                strOffset = firmware.IndexOf(',');
                if (strOffset != -1)
                {
                    strPart = firmware.Substring(strOffset + 1);
                    firmware = firmware.Substring(0, strOffset);
                    firmwareVer = strPart;
                }

                //The NOT_PRESENT case is not supported but handle it anyway
                if ((bootloader != null) && (bootloader.Length > 0))
                {
                    strOffset = bootloader.IndexOf(',');
                    if (strOffset != -1)
                    {
                        strPart = bootloader.Substring(strOffset + 1);
                        bootloader = bootloader.Substring(0, strOffset);
                        bootloaderVer = strPart;
                    }
                }
                else
                {
                    bootloader = "NOT_PRESENT";
                    bootloaderVer = "0";
                }
                // Name and family come from the legacy lookup by part number. Unknown parts get
                // generic names, so the identity is never left without them.
                LegacyDeviceIdentity dev_id = LegacyIdentity.IdentifyFromDevicePartNumber(devPart);
                if (dev_id != null)
                {
                    Device.IdentityInfo.Name = dev_id.DeviceName;
                    Device.IdentityInfo.Family = dev_id.Family;
                }
                else
                {
                    Device.IdentityInfo.Name = "Other Torridon Device";
                    Device.IdentityInfo.Family = "Torridon System";
                }
                Device.IdentityInfo.PartNumber = devPart;
                Device.IdentityInfo.FirmwareNumber = firmware;
                // Convert.ToDecimal uses the current culture, so a version such as "1.20" can fail
                // to parse under a culture that uses a comma separator. Any parse failure returns
                // false through the catch.
                Device.IdentityInfo.FirmwareVer = Convert.ToDecimal(firmwareVer);
                Device.IdentityInfo.BootloaderNumber = bootloader;
                Device.IdentityInfo.BootloaderVer = Convert.ToDecimal(bootloaderVer);
                // This format carries no FPGA data, so any FPGA entries from an earlier parse are
                // dropped.
                Device.IdentityInfo.FpgaNumbers.Clear();
            }
            catch
            {
                return false; //try further Identify methods, if any
            }
            return true;
        }

        /// <summary>
        /// Parses a new format USB FIF device Identity string
        /// </summary>
        /// <param name="IdentityStr"></param>
        /// <param name="Device"></param>
        /// <returns></returns>
        private bool ParseStandardUsbBootIdn(string IdentityStr, AttachedDevice Device)
        {
            bool success = false;
            string versionString = "";

            try
            {

                // Part zero, returned as NOT_PRESENT
                int partLength = 16;

                if (IdentityStr.Length < 16)
                {
                    partLength = IdentityStr.Length;
                }

                if (partLength > 0)
                {
                    versionString = IdentityStr.Substring(0, partLength);
                    // A field that starts with NUL or is all blank is taken as absent and recorded
                    // as NOT_PRESENT.
                    if ((versionString[0] != 0x00) && (versionString.Trim().Length > 0))
                    {
                        int sepPos = versionString.IndexOf(',');
                        //If we have the 'ver' in part0 (no ABC or .) we fix here
                        if (sepPos != -1)
                        {
                            if (versionString[0] != 'Q')
                            {
                                Device.IdentityInfo.BootloaderNumber = "QTL" + versionString.Substring(0, sepPos);
                            }
                            else
                            {
                                Device.IdentityInfo.BootloaderNumber = versionString.Substring(0, sepPos);
                            }
                            // The version is taken from after the comma up to one character before
                            // the field's end, so the last character of the 16 is never part of
                            // it.
                            Device.IdentityInfo.BootloaderVer = Convert.ToDecimal(IdentityStr.Substring(sepPos + 1, versionString.Length - sepPos - 2).Trim());
                        }
                        //Old FWs (pre 08 => 1.20) where General.VersionString is
                        //without part id and '.', we need to add one
                        else
                        {
                            if (versionString[0] != 'Q')
                            {
                                Device.IdentityInfo.BootloaderNumber = "QTL" + versionString.Substring(0, partLength).Trim();
                            }
                            else
                            {
                                Device.IdentityInfo.BootloaderNumber = versionString.Substring(0, partLength).Trim();
                            }
                        }
                    }
                    else
                    {
                        Device.IdentityInfo.BootloaderNumber = "NOT_PRESENT";
                        Device.IdentityInfo.BootloaderVer = 0;
                    }
                    IdentityStr = IdentityStr.Remove(0, partLength);
                }

                // Firmware, returned as NOT_VALID
                partLength = 16;
                if (IdentityStr.Length < 16)
                {
                    partLength = IdentityStr.Length;
                }

                if (partLength > 0)
                {
                    versionString = IdentityStr.Substring(0, partLength);
                    if ((versionString[0] != 0x00) && (versionString.Trim().Length > 0))
                    {
                        int sepPos = versionString.IndexOf(',');
                        if (sepPos != -1)
                        {
                            Device.IdentityInfo.FirmwareNumber = versionString.Substring(0, sepPos);
                            Device.IdentityInfo.FirmwareVer = Convert.ToDecimal(versionString.Substring(sepPos + 1, versionString.Length - sepPos - 2).Trim());

                        }
                        else
                        {
                            Device.IdentityInfo.FirmwareNumber = "NOT_VALID";
                            Device.IdentityInfo.FirmwareVer = 0;
                        }

                    }
                    else
                    {
                        Device.IdentityInfo.FirmwareNumber = "NOT_PRESENT";
                        Device.IdentityInfo.FirmwareVer = 0;
                    }
                    IdentityStr = IdentityStr.Remove(0, partLength);
                }

                LegacyDeviceIdentity dev_id = null;

                //Attempt to read useful device information about this firmware
                if (Device.IdentityInfo.PartNumber != null && Device.IdentityInfo.PartNumber != "NOT_PRESENT")
                {
                    dev_id = LegacyIdentity.IdentifyFromDevicePartNumber(Device.IdentityInfo.PartNumber);
                }
                else if (Device.IdentityInfo.FirmwareNumber != null && Device.IdentityInfo.FirmwareNumber != "NOT_PRESENT")
                {
                    dev_id = LegacyIdentity.IdentifyFromDeviceFwNumber(Device.IdentityInfo.FirmwareNumber);
                }

                if (dev_id != null)
                {
                    Device.IdentityInfo.Family = dev_id.Family;
                    Device.IdentityInfo.Name = dev_id.DeviceName;
                    Device.IdentityInfo.PartNumber = dev_id.PartNumber;
                }

                // Serial number
                //N.B. if port can read, even if IdentityStr is blank, for more graceful fail.
                string serial = (IdentityStr.Substring(0, Math.Min(IdentityStr.Length, 16))).Trim();

                if ((serial.Length > 0) && (serial[0] != 0x00))
                {
                    // The serial number is "part-suffix". Everything before the last '-' becomes
                    // the part number with "QTL" in front, so "123-04-0042" gives "QTL123-04". A
                    // serial with no '-' throws and fails the parse.
                    int sepPos = serial.LastIndexOf('-');

                    // This runs after the legacy lookup, so the part number from the serial always
                    // overrides the one from the lookup.
                    Device.IdentityInfo.PartNumber = "QTL" + serial.Substring(0, sepPos);

                    Device.IdentityInfo.SerialNumber = serial = serial.Trim(new char[] { '\0' });
                }
                success = true;
            }
            catch
            {
                success = false;
            }
            if (success == false)
            {
                // On any failure, the identity is cleared here, so callers see null rather than a
                // partly filled identity.
                Device.IdentityInfo = null;
            }
            return success;
        }

        #endregion

        #region Low level location routines

        /// <summary>
        /// Get the WinUsb devices attached to the host
        /// </summary>
        private void LocateUsbTargets(out List<EnumeratedDeviceTarget> UsbTargets)
        {
            List<string> deviceList;
            int locked;
            UsbTargets = new List<EnumeratedDeviceTarget>();

            // FindAttachedDevices also reports how many devices were locked. That count is kept
            // for ScanForDevices(out, out).
            deviceList = Renmeza.Torridon.WinUsb.WinUsbInterface.FindAttachedDevices(out locked);
            foreach (string winUsbDev in deviceList)
            {
                EnumeratedDeviceTarget target = new EnumeratedDeviceTarget();
                target.DeviceComms = EnumeratedDeviceTarget.CommsType.Usb;
                target.DevicePath = winUsbDev;
                // Direct targets use address 0. Only sub-targets of an array carry a non-zero
                // address.
                target.Address = 0;
                UsbTargets.Add(target);
            }

            mLockedTargets = locked;
        }

        /// <summary>
        /// Check for attached USART Terminal devices. The identity string names
        /// the port to check.
        /// </summary>
        /// <param name="ComPort">The com port, or device starting name, to target</param>
        /// <param name="SerialTargets">The list of targets found</param>
        private void LocateSerialTargets(string ComPort, out List<EnumeratedDeviceTarget> SerialTargets)
        {
            Torridon.Terminal.UsartComms locSerDev = null;
            List<string> response;
            SerialTargets = new List<EnumeratedDeviceTarget>();
            try
            {
                // A serial port counts as a target only if it answers "version" with a first line
                // containing "Firmware Version". Any error simply leaves the list empty.
                locSerDev = new Renmeza.Torridon.Terminal.UsartComms(ComPort, false);
                locSerDev.OpenPort();
                if (locSerDev.CheckComms())
                {
                    if (locSerDev.RunCommand("version", 300, out response))
                    {
                        //Check for the correct answer
                        if (response[0].Contains("Firmware Version"))
                        {
                            EnumeratedDeviceTarget target = new EnumeratedDeviceTarget();
                            target.DeviceComms = EnumeratedDeviceTarget.CommsType.Serial;
                            target.DevicePath = ComPort;
                            target.Address = 0;
                            SerialTargets.Add(target);
                        }
                    }
                }
            }
            catch
            {
                //Failed to get a valid response
            }
            finally
            {
                if (locSerDev != null) locSerDev.Close();
            }
        }

        /// <summary>
        /// Check for attached Telnet Terminal devices.
        /// </summary>
        /// <param name="TelnetName">The network name or address to target</param>
        /// <param name="TelnetTargets">The list of targets found</param>
        private void LocateTelnetTargets(string TelnetName, out List<EnumeratedDeviceTarget> TelnetTargets)
        {
            Torridon.Terminal.TelnetComms locTelnetDev = null;
            List<string> response;
            TelnetTargets = new List<EnumeratedDeviceTarget>();

            //Create the ip target
            try
            {
                // Telnet targets are reached on port 23. The target path is the resolved IP
                // address, not the name that was given.
                locTelnetDev = new Renmeza.Torridon.Terminal.TelnetComms(TelnetName, 23);
                if (locTelnetDev == null)
                {
                    return;
                }

                if (!locTelnetDev.OpenPort())
                {
                    return;
                }

                if (locTelnetDev.CheckComms())
                {
                    if (locTelnetDev.RunCommand("version", 300, out response))
                    {
                        //Check for the correct answer
                        if (response[0].Contains("Firmware Version"))
                        {
                            EnumeratedDeviceTarget target = new EnumeratedDeviceTarget();
                            target.DevicePath = locTelnetDev.TargetIp.ToString();
                            target.DeviceComms = EnumeratedDeviceTarget.CommsType.Telnet;
                            target.Address = 0;
                            TelnetTargets.Add(target);
                        }
                        else
                        {
                            return;
                        }
                    }
                    else
                    {
                        return;
                    }
                }
                else
                {
                    return;
                }
            }
            catch
            {
                //Failed to get a valid response
            }
            finally
            {
                if (locTelnetDev != null)
                    locTelnetDev.Close();
            }
        }

        /// <summary>
        /// Locate the sub-targets for an array controller
        /// </summary>
        /// <param name="Device">The existing device</param>
        /// <param name="Targets">A list of added sub-targets if any</param>
        /// <param name="KeepConnected">Should the existing device not have its connection closed after the scan</param>
        /// <returns>A count of attached sub-targets, i.e. attached sub-devices</returns>
        private int LocateArraySubTargets(AttachedDevice Device, out List<EnumeratedDeviceTarget> Targets, bool KeepConnected)
        {
            Targets = new List<EnumeratedDeviceTarget>();
            try
            {
                //Check the device was connected
                List<string> response;
                if (ConnectToDevice(Device))
                {
                    // The module list gets a 2000 ms timeout, longer than the 300 ms used for
                    // single-line queries.
                    if (Device.ExecuteTerminalCommand("conf:list:modules?", 2000, out response))
                    {
                        // A reply starting with "FAIL", in upper case only, is taken as no
                        // modules.
                        if (response != null && response.Count > 0 && response[0].IndexOf("FAIL") != 0)
                        {
                            foreach (string line in response)
                            {
                                //Trim the annotation off the returns
                                int pos = line.IndexOf(':');
                                if (pos != -1)
                                {
                                    // Each module line starts with "address:". Lines without a
                                    // colon, or whose prefix is not a number, are skipped, and a
                                    // decimal such as "3.0" becomes address 3.
                                    string scanStr = line.Substring(0, pos);
                                    decimal decScan;
                                    //And any invalid returns
                                    if (Decimal.TryParse(scanStr, out decScan))
                                    {
                                        EnumeratedDeviceTarget scanTarget = new EnumeratedDeviceTarget();
                                        scanTarget.DeviceComms = EnumeratedDeviceTarget.CommsType.Parent;
                                        scanTarget.DevicePath = null;
                                        scanTarget.Address = (int)decScan;
                                        Targets.Add(scanTarget);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }
            finally
            {
                //Tidy up the comms channel we used
                if (Device != null && !KeepConnected)
                {
                    Device.CloseConnection();
                }
            }
            // The count is of targets listed, and any exception before that point leaves the list
            // as far as it got.
            return Targets.Count;
        }
        #endregion

        #region Public properties

        /// <summary>
        /// Should the device connection remain open after a target device has been
        /// located and identified
        /// </summary>
        public bool KeepConnectionOpen
        {
            get { return mKeepConnectionOpen; }
            set { mKeepConnectionOpen = value; }
        }
		
		public bool ScanForUsb
		{
			get {return mScanForUsb;}
			set {mScanForUsb = value;}
		}
        /// <summary>
        /// Should the legacy device be locked in boot mode after scanning
        /// - avoids devices trying to navigate into runtime
        /// </summary>
        public bool LockLegacyBootDevices
        {
            get { return mLockInBoot; }
            set { mLockInBoot = value; }
        }
		
		
		/// <summary>
		/// Callers add port names to this list before scanning. Each name is probed as one serial
		/// target.
		/// </summary>
		public List<string> SerialIdentities {
			get { return mSerialIdentities; }
		}
		/// <summary>
		/// Callers add network names or addresses to this list before scanning. Each one is probed
		/// over telnet.
		/// </summary>
		public List<string> TelnetIdentities
		{
			get { return mTelnetIdentities; }
		}

        #endregion

        #region Private member variables

        private List<string> mSerialIdentities;
        private List<string> mTelnetIdentities;
        private bool mKeepConnectionOpen;
        private List<AttachedDevice> mFoundDevices;
        private bool mScanForUsb;
        private bool mLockInBoot;
        private List<EnumeratedDeviceTarget> mDevTargets;

        //Counts of the read devices
        int mLockedTargets;
        int mFailedTargets;

        #endregion
    }
    #endregion
	
	/// <summary>
	/// Device component version Identify
	/// </summary>
	public class FpgaIdentity {

		/// <summary>
		/// The numing of the component
		/// </summary>
		public string FpgaNumber;

		/// <summary>
		/// The version of the component
		/// </summary>
		public decimal FpgaVersion;
	}
	
	/// <summary>
	/// Container for USB device identify information
	/// </summary>
	public class DeviceIdentity
	{
		/// <summary>
		/// The device serial number
		/// </summary>
		public string SerialNumber;

		/// <summary>
		/// The device part number
		/// </summary>
		public string PartNumber;

		/// <summary>
		/// The firmware number
		/// </summary>
		public string FirmwareNumber;

		/// <summary>
		/// The bootloader order number
		/// </summary>
		public string BootloaderNumber;

		/// <summary>
		/// A list of device FPGA revisions
		/// </summary>
		public List<FpgaIdentity> FpgaNumbers;

		/// <summary>
		/// The device is general family (usually the big module type)
		/// </summary>
		public string Family;

		/// <summary>
		/// The device name fixture
		/// </summary>
		public string Name;

		/// <summary>
		/// The version of the firmware
		/// </summary>
		public decimal FirmwareVer;

		/// <summary>
		/// The version of the bootloader
		/// </summary>
		public decimal BootloaderVer;

		/// <summary>
		/// Create a new device identity structure
		/// </summary>
		public DeviceIdentity()
		{
			FpgaNumbers = new List<FpgaIdentity>();
		}

		/// <summary>
		/// Convert to a general string description
		/// </summary>
		/// <returns></returns>
        public override string ToString()
        {
            string serialized = null;
            // The result is "part,firmware,bootloader" followed by "number=version," for each
            // FPGA, with no separator after the bootloader and any trailing comma removed. For
            // example, "P,F,BX=1.2,Y=3" comes from FPGAs X and Y.
            serialized = PartNumber + "," + FirmwareNumber + "," + BootloaderNumber;

            if (FpgaNumbers != null)
            {
                foreach (FpgaIdentity fpga in FpgaNumbers)
                {
                    serialized += fpga.FpgaNumber + "=" + fpga.FpgaVersion + ",";
                }
            }
            return serialized.Trim(new char[] { ',' });
        }
	}
	
}
