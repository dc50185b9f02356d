/*
 * Tests the device library directly against the module script, with no form involved. Each fact
 * starts a module process whose options shape the identity reply or its behaviour, then checks
 * scanning, parsed identities, command replies and port state. LocateDevices scans and connects,
 * AttachedDevice runs commands, and UsartComms and TelnetComms are also opened on their own. Scan
 * and ScanController wrap a scan and assert what it found.
 */
using System.Collections.Generic;
using System.Linq;
using Renmeza.Torridon.Devices;
using Renmeza.Torridon.Terminal;
using Xunit;

namespace TorridonTerminal.Tests
{
    /// <summary>The library over serial and telnet, against the module stand-in.</summary>
    public class TerminalLinkTests
    {
        /// <summary>
        /// A null identity leaves that link out of the scan. The locked count is discarded, and
        /// only the failed count is passed back.
        /// </summary>
        static LocateDevices Scan(string Serial, string Telnet, out int Failed)
        {
            LocateDevices sScanner = new LocateDevices();
            if (Serial != null) sScanner.SerialIdentities.Add(Serial);
            if (Telnet != null) sScanner.TelnetIdentities.Add(Telnet);
            int sLocked;
            int sFound = sScanner.ScanForDevices(out sLocked, out Failed);
            // The count that ScanForDevices returns must match the list it filled.
            Assert.Equal(sScanner.AttachedDevices.Count, sFound);
            return sScanner;
        }

        [Fact]
        public void ScanFindsSerialAndTelnetModulesWithTheirIdentity()
        {
            using (StandIn sModule = new StandIn("--serial", "{dir}/tty", "--telnet", "127.0.0.1", "--fpga", "QTL1314,1.05"))
            {
                int sFailed;
                LocateDevices sScanner = Scan(sModule.Tty, "127.0.0.1", out sFailed);
                Assert.Equal(0, sFailed);
                // Devices are listed serial first, then telnet, following the order of the
                // identities.
                Assert.Equal(new[] { sModule.Tty, "127.0.0.1" }, sScanner.AttachedDevices.Select(d => d.DeviceTarget.DevicePath));
                foreach (AttachedDevice sDevice in sScanner.AttachedDevices)
                {
                    DeviceIdentity sId = sDevice.IdentityInfo;
                    Assert.Equal(Device_ConnectionType.Terminal, sDevice.ConnectionType);
                    Assert.Equal("Torridon System", sId.Family);
                    Assert.Equal("2.5\" HS Lite Drive Control Module", sId.Name);
                    // Pins ToString's exact output, so any change in how it joins the part numbers
                    // shows here.
                    Assert.Equal("QTL1301-B02,QTL1306,QTL1310QTL1314=1.05", sId.ToString());
                    // Decimal equality ignores trailing zeros, so 1.20M and 1.2M both pass.
                    Assert.Equal(1.20M, sId.FirmwareVer);
                    Assert.Equal(1.02M, sId.BootloaderVer);
                    Assert.Equal("1301-02-0042", sId.SerialNumber);
                }
            }
        }

        [Fact]
        public void IdentityRepliesParsedByTheirBranches()
        {
            int sFailed;
            // FPGA without a number, no bootloader
            using (StandIn sModule = new StandIn("--serial", "{dir}/tty", "--fpga", "2.01", "--bootloader", "NOT PRESENT"))
            {
                DeviceIdentity sId = Scan(sModule.Tty, null, out sFailed).AttachedDevices.Single().IdentityInfo;
                Assert.Null(sId.BootloaderNumber);
                // An FPGA reply with only 2.01 gives a null number and version 2.01.
                Assert.Null(sId.FpgaNumbers.Single().FpgaNumber);
                Assert.Equal(2.01M, sId.FpgaNumbers.Single().FpgaVersion);
            }
            // A processor value without a comma throws: a telnet module is then counted as failed
            using (StandIn sModule = new StandIn("--telnet", "127.0.0.1", "--processor", "QTL1306"))
            {
                Assert.Empty(Scan(null, "127.0.0.1", out sFailed).AttachedDevices);
                Assert.Equal(1, sFailed);
            }
            // A "fail" reply is an answer: the module is listed without an identity
            using (StandIn sModule = new StandIn("--telnet", "127.0.0.1", "--idn-fail"))
            {
                Assert.Null(Scan(null, "127.0.0.1", out sFailed).AttachedDevices.Single().IdentityInfo);
                Assert.Equal(0, sFailed);
            }
        }

        [Fact]
        public void AttachedDeviceRunsCommandsOverSerialAndTelnet()
        {
            using (StandIn sModule = new StandIn("--serial", "{dir}/tty", "--telnet", "127.0.0.1"))
            {
                int sFailed;
                LocateDevices sScanner = Scan(sModule.Tty, "127.0.0.1", out sFailed);
                foreach (AttachedDevice sDevice in sScanner.AttachedDevices)
                {
                    List<string> sReply;
                    // A scanned device is not yet connected, so CheckComms fails until
                    // ConnectToDevice succeeds.
                    Assert.False(sDevice.CheckComms());
                    Assert.True(sScanner.ConnectToDevice(sDevice));
                    Assert.True(sDevice.CheckComms());
                    Assert.True(sDevice.ExecuteTerminalCommand("volt 5", 500, out sReply));
                    // Each reply comes back as its lines without the echo or the prompt.
                    Assert.Equal(new[] { "OK" }, sReply);
                    Assert.True(sDevice.ExecuteTerminalCommand("volt?", 500, out sReply));
                    Assert.Equal(new[] { "5" }, sReply);
                    sDevice.CloseConnection();
                    Assert.False(sDevice.TerminalComms.IsPortOpen);
                    // After CloseConnection both the command and CheckComms fail instead of
                    // reopening the port.
                    Assert.False(sDevice.ExecuteTerminalCommand("volt?", 500, out sReply));
                    Assert.False(sDevice.TerminalComms.CheckComms());
                }
            }
        }

        [Fact]
        public void CommandsRefusedOrUnansweredFail()
        {
            using (StandIn sModule = new StandIn("--serial", "{dir}/tty"))
            {
                int sFailed;
                LocateDevices sScanner = Scan(sModule.Tty, null, out sFailed);
                AttachedDevice sDevice = sScanner.AttachedDevices.Single();
                Assert.True(sScanner.ConnectToDevice(sDevice));
                List<string> sReply;
                // Sixty-two letters plus " 1" make 64 characters, which is accepted. The
                // 65-character command is refused before sending, with a null reply, and the
                // module never receives it.
                string sLongest = new string('a', 62) + " 1";
                Assert.True(sDevice.ExecuteTerminalCommand(sLongest, 500, out sReply));
                Assert.False(sDevice.ExecuteTerminalCommand(sLongest + "0", 500, out sReply));
                Assert.Null(sReply);
                Assert.False(sModule.Received(sLongest + "0"));
                sModule.Control("mute");
                // A muted module gives no reply within 300, so the call fails.
                Assert.False(sDevice.ExecuteTerminalCommand("volt?", 300, out sReply));
                sDevice.CloseConnection();
            }
        }

        [Fact]
        public void UserModeRetriedWhenTheModuleDoesNotEcho()
        {
            using (StandIn sSerial = new StandIn("--serial", "{dir}/tty", "--machine-mode"))
            {
                UsartComms sComms = new UsartComms(sSerial.Tty, false);
                Assert.True(sComms.OpenPort());
                Assert.True(sComms.CheckComms());
                // In machine mode the module does not echo, and CheckComms only passes after conf
                // term user has been sent.
                Assert.True(sSerial.Received("conf term user"));
                sComms.Close();
            }
            using (StandIn sTelnet = new StandIn("--telnet", "127.0.0.1", "--machine-mode"))
            {
                TelnetComms sComms = new TelnetComms("127.0.0.1", 23);
                Assert.True(sComms.OpenPort());
                Assert.True(sComms.CheckComms());
                Assert.True(sTelnet.Received("conf term user"));
                sComms.Close();
            }
        }

        [Fact]
        public void SerialIgnoreNullsStripsPadding()
        {
            using (StandIn sModule = new StandIn("--serial", "{dir}/tty", "--nulls"))
            {
                UsartComms sPlain = new UsartComms(sModule.Tty, false);
                Assert.True(sPlain.OpenPort());
                // Without the third argument the null padding makes CheckComms fail, while with
                // true the version reply comes back as the bare line.
                Assert.False(sPlain.CheckComms());
                sPlain.Close();
                UsartComms sComms = new UsartComms(sModule.Tty, false, true);
                Assert.True(sComms.OpenPort());
                List<string> sReply;
                Assert.True(sComms.RunCommand("version", 500, out sReply));
                Assert.Equal(new[] { "Firmware Version 1.20" }, sReply);
                sComms.Close();
            }
        }

        static AttachedDevice ScanController(StandIn Module, LocateDevices Scanner)
        {
            // Adds only the tty identity, so exactly one device is expected, and it must be
            // flagged as a controller.
            Scanner.SerialIdentities.Add(Module.Tty);
            Scanner.ScanForDevices();
            AttachedDevice sController = Scanner.AttachedDevices.Single();
            Assert.True(sController.IsController);
            return sController;
        }

        [Fact]
        public void ArrayControllerReachesItsModulesByAddress()
        {
            // A controller name with modules at addresses 1 and 3 and none at 2.
            using (StandIn sModule = new StandIn("--serial", "{dir}/tty", "--name", "4 Port Array Controller", "--part", "QTL1461",
                "--module", "1=QTL1301", "--module", "3=QTL1443"))
            {
                LocateDevices sScanner = new LocateDevices();
                AttachedDevice sController = ScanController(sModule, sScanner);
                Assert.Equal(2, sScanner.ScanForSubDevices(sController));
                Assert.Equal(new[] { "QTL1301", "QTL1443" }, sController.SubDevices.Select(d => d.IdentityInfo.PartNumber));
                // A sub-device serial is its part number, a dash and its address, so address 3
                // gives QTL1443-3.
                Assert.Equal("QTL1443-3", sController.SubDevices[1].IdentityInfo.SerialNumber);
                AttachedDevice sFirst = sController.SubDevices[0], sSecond = sController.SubDevices[1];
                List<string> sReply;
                Assert.True(sScanner.ConnectToDevice(sFirst));
                Assert.True(sScanner.ConnectToDevice(sSecond));
                Assert.True(sFirst.ExecuteTerminalCommand("volt 5", 500, out sReply));
                // Commands to a sub-device go out with its address in angle brackets after them.
                Assert.True(sModule.Received("volt 5 <1>"));
                Assert.True(sFirst.ExecuteTerminalCommand("volt?", 500, out sReply));
                Assert.Equal(new[] { "5" }, sReply);
                Assert.True(sSecond.ExecuteTerminalCommand("volt?", 500, out sReply));
                // Address 3 keeps its own state, so volt set on address 1 is not there, and the
                // FAIL text still counts as an answer.
                Assert.Equal(new[] { "FAIL: volt is not set" }, sReply);
                // The controller closes with its last open module
                sFirst.CloseConnection();
                Assert.True(sController.TerminalComms.IsPortOpen);
                sSecond.CloseConnection();
                // The controller's port stays open while any of its modules is open.
                Assert.False(sController.TerminalComms.IsPortOpen);
            }
        }

        [Fact]
        public void ArrayStaysOpenAfterSubScanWhenKeepingConnections()
        {
            using (StandIn sModule = new StandIn("--serial", "{dir}/tty", "--name", "28 Port Array Controller", "--module", "2=QTL1301", "--module", "4=QTL1443"))
            {
                LocateDevices sScanner = new LocateDevices();
                // The connection opened for the scan stays open, and connecting a sub-device
                // afterwards must still work.
                sScanner.KeepConnectionOpen = true;
                AttachedDevice sController = ScanController(sModule, sScanner);
                Assert.Equal(2, sScanner.ScanForSubDevices(sController));
                List<string> sReply;
                Assert.True(sScanner.ConnectToDevice(sController.SubDevices[1]));
                Assert.True(sController.SubDevices[1].ExecuteTerminalCommand("gain 22", 500, out sReply));
                Assert.Equal(new[] { "OK" }, sReply);
            }
        }

        [Fact]
        public void ReplyFromAnotherAddressFailsTheCall()
        {
            using (StandIn sModule = new StandIn("--serial", "{dir}/tty", "--name", "28 Port Array Controller", "--module", "1=QTL1301"))
            {
                LocateDevices sScanner = new LocateDevices();
                AttachedDevice sController = ScanController(sModule, sScanner);
                // The controller answers for a missing module from address 0
                AttachedDevice sMissing = sController.OpenSubDevice(7);
                List<string> sReply;
                Assert.False(sMissing.ExecuteTerminalCommand("volt?", 500, out sReply));
                // A reply from the wrong address fails the call, and the reply is null rather than
                // the controller's text.
                Assert.Null(sReply);
                Assert.True(sModule.Received("volt? <7>"));
                // So does a controller that does not answer
                sModule.Control("mute");
                Assert.False(sController.OpenSubDevice(1).ExecuteTerminalCommand("volt?", 300, out sReply));
                sMissing.CloseConnection();
            }
        }
    }
}
