using System.Collections.Generic;
using System.Linq;
using System.Text;
using Renmeza.Torridon.Devices;
using Xunit;

namespace TorridonTerminal.Tests
{
    /// <summary>The library over USB: the real WinUsbDevice on the Windows USB stack stand-in.</summary>
    public class UsbTests
    {
        /// <summary>
        /// Locked and Failed are the scan's own counts. LockBoot is passed to
        /// LockLegacyBootDevices: the tests show a boot4550 module counted as failed with false but
        /// identified with true.
        /// </summary>
        static LocateDevices ScanUsb(bool LockBoot, out int Locked, out int Failed)
        {
            LocateDevices sScanner = new LocateDevices();
            sScanner.ScanForUsb = true;
            sScanner.LockLegacyBootDevices = LockBoot;
            sScanner.ScanForDevices(out Locked, out Failed);
            return sScanner;
        }

        /// <summary>The identity of the one module a stand-in with these options offers over USB.</summary>
        static AttachedDevice Identify(params string[] Options)
        {
            using (new StandIn(new[] { "--usb", "{dir}/usb" }.Concat(Options).ToArray()))
            {
                int sLocked, sFailed;
                List<AttachedDevice> sFound = ScanUsb(true, out sLocked, out sFailed).AttachedDevices;
                // Failed must be exactly 1 when nothing was found and 0 otherwise, so a null
                // return from Identify always means one refused module.
                Assert.Equal(sFound.Count == 0 ? 1 : 0, sFailed);
                // Gives null when the list is empty and throws if the list holds more than one
                // device.
                return sFound.SingleOrDefault();
            }
        }

        /// <summary>
        /// Pads to 16 characters: "1306" gains twelve spaces. Longer text is left unchanged,
        /// because PadRight never shortens.
        /// </summary>
        static string Field(string Text)
        {
            return Text.PadRight(16);
        }

        [Fact]
        public void AttachedDeviceRunsCommandsOverUsb()
        {
            using (StandIn sModule = new StandIn("--usb", "{dir}/usb"))
            {
                int sLocked, sFailed;
                // Boot locking is off here; a terminal-mode module is found without it.
                LocateDevices sScanner = ScanUsb(false, out sLocked, out sFailed);
                AttachedDevice sDevice = sScanner.AttachedDevices.Single();
                Assert.Equal(Device_ConnectionType.TerminalWinUsb, sDevice.ConnectionType);
                Assert.Equal("QTL1301-B02,QTL1306,QTL1310", sDevice.IdentityInfo.ToString());
                Assert.Equal("1301-02-0042", sDevice.IdentityInfo.SerialNumber);
                // The connection is made before any comms check or command.
                Assert.True(sScanner.ConnectToDevice(sDevice));
                Assert.True(sDevice.CheckComms());
                List<string> sReply;
                Assert.True(sDevice.ExecuteTerminalCommand("volt 5", 500, out sReply));
                Assert.Equal(new[] { "OK" }, sReply);
                byte[] sBytes;
                Assert.True(sDevice.ExecuteTerminalCommand_Binary("volt?", 500, out sBytes));
                Assert.Equal("5", Encoding.ASCII.GetString(sBytes));
                // A reply longer than one packet
                Assert.True(sDevice.ExecuteTerminalCommand("*IDN?", 500, out sReply));
                // The five lines must all be gathered even though the reply spans more than one
                // packet.
                Assert.Equal(5, sReply.Count);
                // The terminal link only unlocks the device it shares
                sDevice.TerminalComms.Close();
                // After only the terminal side is closed, the USB handle is still open.
                Assert.NotNull(sDevice.UsbComms.Handle);
                sDevice.CloseConnection();
                // After CloseConnection, both the comms check and later commands report failure
                // instead of throwing.
                Assert.False(sDevice.CheckComms());
                Assert.False(sDevice.ExecuteTerminalCommand("volt?", 500, out sReply));
            }
        }

        [Fact]
        public void BinaryAndBootModulesIdentified()
        {
            AttachedDevice sDevice = Identify("--usb-mode", "binary");
            Assert.Equal(Device_ConnectionType.DirectWinUsb, sDevice.ConnectionType);
            Assert.Equal("QTL1301-B02,QTL1306,QTL1310", sDevice.IdentityInfo.ToString());
            Assert.Equal("2.5\" HS Lite Drive Control Module", sDevice.IdentityInfo.Name);
            Assert.Equal(1.02M, sDevice.IdentityInfo.BootloaderVer);

            // 4550: version bytes 1 and 12 give 1 + 1.2
            sDevice = Identify("--usb-mode", "boot4550", "--boot-version", "1.12");
            Assert.Equal(Device_ConnectionType.UsbBoot4550, sDevice.ConnectionType);
            Assert.Equal("QTL1301,QTL1306", sDevice.IdentityInfo.ToString());
            Assert.Equal(2.2M, sDevice.IdentityInfo.BootloaderVer);

            sDevice = Identify("--usb-mode", "boot87j50", "--serial-number", "1301-02-00000042");
            Assert.Equal(Device_ConnectionType.UsbBoot87J50, sDevice.ConnectionType);
            // The part number comes from the serial number, the name from the firmware number
            Assert.Equal("QTL1301-02,QTL1306,QTL1310", sDevice.IdentityInfo.ToString());
            Assert.Equal(1.20M, sDevice.IdentityInfo.FirmwareVer);
            Assert.Equal(1.02M, sDevice.IdentityInfo.BootloaderVer);
            Assert.Equal("2.5\" HS Lite Drive Control Module", sDevice.IdentityInfo.Name);
            Assert.Equal("1301-02-00000042", sDevice.IdentityInfo.SerialNumber);
        }

        [Fact]
        public void UnusableModulesRefusedOrCountedLocked()
        {
            int sLocked, sFailed;
            // A module reporting another vendor id is counted as failed, not listed.
            using (new StandIn("--usb", "{dir}/usb", "--vid", "04d8"))
            {
                Assert.Empty(ScanUsb(false, out sLocked, out sFailed).AttachedDevices);
                Assert.Equal(1, sFailed);
            }
            // Without LockBoot, a boot4550 module is counted as failed. Identify, which passes
            // true, finds the same mode.
            using (new StandIn("--usb", "{dir}/usb", "--usb-mode", "boot4550"))
            {
                Assert.Empty(ScanUsb(false, out sLocked, out sFailed).AttachedDevices);
                Assert.Equal(1, sFailed);
            }
            // A locked module adds to Locked and leaves Failed at zero.
            using (new StandIn("--usb", "{dir}/usb", "--usb-locked"))
            {
                Assert.Empty(ScanUsb(false, out sLocked, out sFailed).AttachedDevices);
                Assert.Equal(1, sLocked);
                Assert.Equal(0, sFailed);
            }
        }

        [Fact]
        public void FixedFieldIdentityRules()
        {
            // A single unpadded field is not accepted, so no device is reported.
            Assert.Null(Identify("--usb-mode", "binary", "--usb-identity", "QTL1301"));
            // Fields without QTL get it; a firmware without version is 0
            DeviceIdentity sId = Identify("--usb-mode", "binary", "--usb-identity", Field("1301-B02") + Field("1306") + Field("1310,1.02")).IdentityInfo;
            Assert.Equal("QTL1301-B02,QTL1306,QTL1310", sId.ToString());
            Assert.Equal(0M, sId.FirmwareVer);
            // NOT_PRESENT part: no prefix on the firmware, no bootloader field
            sId = Identify("--usb-mode", "binary", "--usb-identity", Field("NOT_PRESENT") + Field("1306,1.20")).IdentityInfo;
            // The missing bootloader field is reported as NOT_PRESENT.
            Assert.Equal("NOT_PRESENT,1306,NOT_PRESENT", sId.ToString());
            Assert.Equal("Other Torridon Device", sId.Name);
            Assert.Equal(1.20M, sId.FirmwareVer);
        }

        [Fact]
        public void LegacyIdentityRules()
        {
            // Each FPGA entry is numbered in order of appearance. BOOT gives a part number but no
            // version, so BootloaderVer stays 0.
            DeviceIdentity sId = Identify("--usb-mode", "binary", "--usb-identity", "QTL1309,PROC=QTL1315,1.20&FPGA=1.05&FPGA=2.00&BOOT=QTL1310").IdentityInfo;
            Assert.Equal("QTL1309,QTL1315,FPGA1=1.05,FPGA2=2.00", sId.ToString());
            Assert.Equal("USB 3.0 Cable Pull Module", sId.Name);
            Assert.Equal(1.20M, sId.FirmwareVer);
            Assert.Equal(0M, sId.BootloaderVer);
            // Two items before PROC: the part is the second; bare versions
            sId = Identify("--usb-mode", "binary", "--usb-identity", "X1,QTL1271,PROC=1.3&BOOT=1.1").IdentityInfo;
            Assert.Equal("QTL1271", sId.ToString());
            Assert.Equal("Ethernet Cable Pull Module", sId.Name);
            Assert.Equal(1.3M, sId.FirmwareVer);
            Assert.Equal(1.1M, sId.BootloaderVer);
            // Three items before PROC are refused, whereas one or two are accepted.
            Assert.Null(Identify("--usb-mode", "binary", "--usb-identity", "A,B,QTL1309,PROC=QTL1315,1.20"));
        }

        [Fact]
        public void BootIdentityRules()
        {
            // 87J50: a bootloader without QTL gets it; a firmware without version is not valid
            DeviceIdentity sId = Identify("--usb-mode", "boot87j50", "--usb-identity", Field("1310,1.02") + Field("QTL1306") + "1301-02-00000042").IdentityInfo;
            // The firmware field without a version shows as NOT_VALID, and no Name is derived.
            Assert.Equal("QTL1301-02,NOT_VALID,QTL1310", sId.ToString());
            Assert.Null(sId.Name);
            // 87J50: fields shortened by the trimmed padding
            Assert.Equal("1301-02-0042", Identify("--usb-mode", "boot87j50").IdentityInfo.SerialNumber);
            // With only two fields, the firmware number is still read but there is no serial
            // number.
            sId = Identify("--usb-mode", "boot87j50", "--usb-identity", Field("1310,1.02") + "QTL1306,1.20").IdentityInfo;
            Assert.Equal("QTL1306", sId.FirmwareNumber);
            Assert.Null(sId.SerialNumber);
            // 4550: blank EEPROM text leaves no firmware
            sId = Identify("--usb-mode", "boot4550", "--usb-identity", "").IdentityInfo;
            Assert.Null(sId.FirmwareNumber);
            Assert.Null(sId.PartNumber);
        }
    }
}
