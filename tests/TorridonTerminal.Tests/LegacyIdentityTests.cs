using System.Collections.Generic;
using Renmeza.Torridon.Devices;
using Xunit;

namespace TorridonTerminal.Tests
{
    public class LegacyIdentityTests
    {
        [Fact]
        public void LookupsStripIssueSuffixAndIgnoreCase()
        {
            // The issue suffix after the dash is dropped and case is ignored, so "qtl1301-B02"
            // finds QTL1301.
            Assert.Equal("2.5\" HS Lite Drive Control Module", LegacyIdentity.IdentifyFromDevicePartNumber("qtl1301-B02").DeviceName);
            // Firmware and logic-chip numbers resolve to the module's part number: QTL1306 gives
            // QTL1301.
            Assert.Equal("QTL1301", LegacyIdentity.IdentifyFromDeviceFwNumber("Qtl1306-A23").PartNumber);
            Assert.Equal("QTL1443", LegacyIdentity.IdentifyFromDeviceCpldNumber("qtl1448-C1").PartNumber);
        }

        [Fact]
        public void FirstMatchInTableOrderWins()
        {
            // QTL1017 is the logic chip of three drive modules; "QTL10" is in many part numbers
            Assert.Equal("QTL1011", LegacyIdentity.IdentifyFromDeviceCpldNumber("QTL1017").PartNumber);
            // Matching uses contained text, so a short number hits many entries, and the earliest
            // in the table is returned.
            Assert.Equal("QTL1011", LegacyIdentity.IdentifyFromDevicePartNumber("QTL10").PartNumber);
        }

        [Fact]
        public void EmptyOrUnknownNumbersGiveNull()
        {
            // Each lookup gives null for empty input rather than a match.
            Assert.Null(LegacyIdentity.IdentifyFromDevicePartNumber(""));
            Assert.Null(LegacyIdentity.IdentifyFromDeviceFwNumber(""));
            Assert.Null(LegacyIdentity.IdentifyFromDeviceCpldNumber(""));
            // Passes the two entries that have no logic-chip number
            Assert.Null(LegacyIdentity.IdentifyFromDeviceCpldNumber("QTL9999"));
            Assert.Null(LegacyIdentity.IdentifyFromDevicePartNumber("QTL9999"));
        }

        [Fact]
        public void DeviceIdentityToStringListsPartFirmwareBootloaderAndFpgas()
        {
            DeviceIdentity sId = new DeviceIdentity();
            sId.PartNumber = "P";
            sId.FirmwareNumber = "F";
            sId.BootloaderNumber = "B";
            Assert.Equal("P,F,B", sId.ToString());
            sId.FpgaNumbers.Add(new FpgaIdentity { FpgaNumber = "X", FpgaVersion = 1.2M });
            sId.FpgaNumbers.Add(new FpgaIdentity { FpgaNumber = "Y", FpgaVersion = 3 });
            // FPGA entries follow the bootloader number with no comma between them, but are
            // comma-separated among themselves. Versions print as plain decimals: 1.2M gives "1.2"
            // and 3 gives "3".
            Assert.Equal("P,F,BX=1.2,Y=3", sId.ToString());
        }
    }
}
