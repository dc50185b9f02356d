/*
 * Adapts a shared WinUsbDevice to the terminal command interface. Opening locks the device into
 * USB terminal mode, and closing only unlocks it. Each command is passed to the device with the
 * caller's read timeout swapped in for the call and the old timeout restored afterwards. Each
 * public call clears mLastErrors first and adds messages on failure, so GetLastError reports only
 * the most recent call.
 */
using System;
using System.Collections.Generic;
using Renmeza.Torridon;
using Renmeza.Torridon.WinUsb;

namespace Renmeza.Torridon.Terminal {
    public class UsbComms : ITerminalComms {
        WinUsbDevice mUsbDevice;

        List<string> mLastErrors;

        /// <summary>
        /// The device is held but not owned. Close never releases its handle, so other users of the
        /// same device keep working.
        /// </summary>
        public UsbComms(WinUsbDevice UsbDevice) {
            mUsbDevice = UsbDevice;
            mLastErrors = new List<string>();
        }

        /// <summary>
        /// interface method implementation
        /// </summary>
        /// <returns></returns>
        public bool OpenPort() {
            // Stays false on every failure path, because each success branch returns true
            // directly.
            bool done = false;

            try {
                mLastErrors.Clear();

                // A null Handle means the device is not open yet. A device that is already open is
                // only locked again, so a repeated OpenPort call does not reopen it.
                if (mUsbDevice.Handle == null) {
                    //not open, so open it.
                    if (mUsbDevice.Open()) {
                        //Lock device to USB terminal mode
                        if (mUsbDevice.TorridonBin_LockUsbMode()) {
                            return true;
                        } else {
                            mLastErrors.Add("ERROR: Unable to lock device to USB mode");
                        }
                    } else {
                        mLastErrors.Add("ERROR: Failed to open device handles");
                    }
                } else {
                    //Lock device to USB terminal mode
                    if (mUsbDevice.TorridonBin_LockUsbMode()) {
                        return true;
                    } else {
                        mLastErrors.Add("ERROR: Unable to lock device to USB mode");
                    }
                }
            } catch {
                done = false;
                mLastErrors.Add("ERROR: Crashed while opening the USB connection");
            }

            return done;
        }

        /// <summary>
        /// interface method implementation
        /// </summary>
        public void Close() {
            // The unlock is skipped when there is no handle, since an unopened device has nothing
            // to unlock.
            if (mUsbDevice.Handle != null) {
                //As device is shared with other Comms mechanisms, just unlock
                mUsbDevice.TorridonBin_UnlockUsbMode();
            }
        }

        /// <summary>
        /// interface method implementation
        /// </summary>
        public bool IsPortOpen {
            get {
                // Reports only whether a device handle exists, not whether the USB mode lock is
                // held.
                if (mUsbDevice.Handle != null) {
                    return true;
                } else {
                    return false;
                }
            }
         
        }


        public bool RunCommand(string Command, uint Timeout, out List<string> Responses) {
            bool error = false;

            // The value -1 marks that the original timeout was never read. If reading it throws,
            // the finally block leaves the device timeout untouched.
            int InitialTimeout = -1;
            Responses = new List<string>();

            try {
                mLastErrors.Clear();

                //Configure Timeouts
                InitialTimeout = (Int32)mUsbDevice.ReadTimeout;
                // Writes the timeout only when it differs. For example, a current timeout of 1000
                // and a Timeout of 1000 skip the write.
                if (Timeout != InitialTimeout) {
                    mUsbDevice.ReadTimeout = Timeout;
                }

                if (!mUsbDevice.SendTerminalCommand(Command, out Responses)) {
                    //Command failed
                    throw new Exception("Command failed to return valid data");
                }
            } catch (Exception ex) {
                mLastErrors.Add(ex.Message);
                error = true;
            } finally {
                // Restoring the timeout can itself fail. That failure is recorded and turns an
                // otherwise successful command into a false result.
                try {
                    if (InitialTimeout != -1) {
                        mUsbDevice.ReadTimeout = (UInt32)InitialTimeout;
                    }
                } catch (Exception ex) {
                    mLastErrors.Add(ex.Message);
                    error = true;
                }                
            }

            if (!error) {
                return true;
            }

            return false;
        }


        /// <summary>
        /// Binary form of RunCommand with the same timeout save and restore. Response stays null if
        /// the call fails before the device assigns it.
        /// </summary>
        public bool RunCommand_Binary(string Command, int Timeout, out byte[] Response) {
            bool error = false;

            int InitialTimeout = -1;
            Response = null;

            try {
                mLastErrors.Clear();

                //Configure Timeouts
                InitialTimeout = (Int32)mUsbDevice.ReadTimeout;
                if (Timeout != InitialTimeout) {
                    mUsbDevice.ReadTimeout = (UInt32)Timeout;
                }

                if (!mUsbDevice.SendTerminalCommand_Binary(Command, out Response)) {
                    //Command failed
                    throw new Exception("Command failed to return valid data");
                }
            } catch (Exception ex) {
                mLastErrors.Add(ex.Message);
                error = true;
            } finally {
                try {
                    if (InitialTimeout != -1) {
                        mUsbDevice.ReadTimeout = (UInt32)InitialTimeout;
                    }
                } catch (Exception ex) {
                    mLastErrors.Add(ex.Message);
                    error = true;
                }                
            }

            if (!error) {
                return true;
            }

            return false;
        }


        /// <summary>
        /// Executes hello? to check the communications
        /// </summary>
        public bool CheckComms() {
            List<string> data;
            // Makes a single attempt. Success needs at least one response line longer than five
            // characters, so a bare two-letter reply fails.
            if (RunCommand("hello?", 1000, out data)) {
                if (data != null && data.Count >= 1 && data[0].Length > 5) {
                    return true;
                } else {
                    return false;
                }
            } else {
                return false;
            }
        }

        /// <summary>
        /// interface method implementation
        /// </summary>
        /// <returns></returns>
        public List<string> GetLastError() {
            // Returns the live list, which the next call clears.
            return mLastErrors;
        }

        public WinUsbDevice UsbDevice {
            get { return mUsbDevice; }
        }
    }
}
