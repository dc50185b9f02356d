/*
 * Resolves a part, firmware or CPLD number to an entry in a fixed table of device descriptions,
 * for hardware that cannot report a module ID itself. The table is a static list, built on the
 * first lookup and shared by all three lookups. Each lookup trims its input at the first hyphen.
 * It then returns the first entry, in table order, whose field equals or contains that text,
 * ignoring case. Null, empty or unmatched input gives null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Renmeza.Torridon.Devices
{
    public static class LegacyIdentity
    {
        /// <summary>
        /// Null until the first lookup calls SetupDevices; after that the same list is reused for
        /// the life of the process.
        /// </summary>
        private static List<LegacyDeviceIdentity> mDevices = null;

        /// <summary>
        /// Matching is by containment, so a partial number returns the first entry that includes
        /// it: "QTL10" gives the 3.5" SAS module, since its "QTL1011" is listed first.
        /// </summary>
        public static LegacyDeviceIdentity IdentifyFromDevicePartNumber(string DeviceNumber)
        {
            if (mDevices == null) { SetupDevices(); }

            // Checked after SetupDevices, so even a null argument builds the table.
            if (DeviceNumber == null || DeviceNumber == "") { return null; }

            //if this has an issue number on (e.g. TER10804-A23) strip it off and return the result without this
            int strip = DeviceNumber.IndexOf('-');
            // Everything from the first hyphen on is dropped, so "QTL1461-B" is looked up as
            // "QTL1461" and finds the 4 Port Array Controller. An input that starts with a hyphen
            // trims to an empty string, which every stored number contains, so it returns the
            // first entry.
            if (strip != -1) { DeviceNumber = DeviceNumber.Substring(0, strip); }

            foreach (LegacyDeviceIdentity l in mDevices)
            {
                // Both sides are lowered, so the match ignores case: "qtl1309" finds the USB 3.0
                // Cable Pull Module.
                if (l.PartNumber.ToLower() == DeviceNumber.ToLower() || l.PartNumber.ToLower().Contains(DeviceNumber.ToLower()))
                {
                    return l;
                }
            }
            return null;
        }

        /// <summary>
        /// Same trimming and matching as the part-number lookup, applied to FirmwareNumber. Every
        /// entry has a different seven-character firmware number, so a full number resolves to
        /// exactly one device.
        /// </summary>
        public static LegacyDeviceIdentity IdentifyFromDeviceFwNumber(string FwNumber)
        {
            if (mDevices == null) { SetupDevices(); }

            if (FwNumber == null || FwNumber == "") { return null; }

            //if this has an issue number on (e.g. TER10804-A23) strip it off and return the result without this
            int strip = FwNumber.IndexOf('-');
            if (strip != -1) { FwNumber = FwNumber.Substring(0, strip); }

            foreach (LegacyDeviceIdentity l in mDevices)
            {
                if (l.FirmwareNumber.ToLower() == FwNumber.ToLower() || l.FirmwareNumber.ToLower().Contains(FwNumber.ToLower()))
                {
                    return l;
                }
            }
            return null;
        }

        /// <summary>
        /// Several entries share a CPLD number, so this returns only the first of them. "QTL1017"
        /// yields the 3.5" SAS Drive Control Module, although two other drive modules carry the
        /// same value. "QTL1395" yields the 8 Port SATA MUX rather than the PoE variant.
        /// </summary>
        internal static LegacyDeviceIdentity IdentifyFromDeviceCpldNumber(string PartNumber)
        {
            if (mDevices == null) { SetupDevices(); }

            if (PartNumber == null || PartNumber == "") { return null; }

            //if this has an issue number on (e.g. TER10804-A23) strip it off and return the result without this
            int strip = PartNumber.IndexOf('-');
            if (strip != -1) { PartNumber = PartNumber.Substring(0, strip); }

            foreach (LegacyDeviceIdentity l in mDevices)
            {
                if (l.CpldNumber.ToLower() == PartNumber.ToLower() || l.CpldNumber.ToLower().Contains(PartNumber.ToLower()))
                {
                    return l;
                }
            }
            return null;
        }



        /// <summary>
        /// Fills the table in a fixed order, and that order decides which entry wins when several
        /// match. Each entry sets a display name, firmware, part and CPLD numbers and a family
        /// string; the two Lite drive modules set no CPLD number.
        /// </summary>
        private static void SetupDevices()
        {
            mDevices = new List<LegacyDeviceIdentity>();

            //Legacy device identification - mostly for device where no module ID is possible

            //HDD modules
            LegacyDeviceIdentity l = new LegacyDeviceIdentity();
            l.DeviceName = "3.5\" SAS Drive Control Module";
            l.FirmwareNumber = "QTL1016";
            l.PartNumber = "QTL1011";
            l.CpldNumber = "QTL1017";
            l.Family = "Torridon System";
            mDevices.Add(l);
            
            l = new LegacyDeviceIdentity();
            l.DeviceName = "3.5\" SATA Drive Control Module";
            l.FirmwareNumber = "QTL1152";
            l.PartNumber = "QTL1151";
            // Same CPLD number as the SAS entry above, so a CPLD lookup for it returns that
            // earlier entry instead.
            l.CpldNumber = "QTL1017";
            l.Family = "Torridon System";
            mDevices.Add(l);

            l = new LegacyDeviceIdentity();
            l.DeviceName = "2.5\" SAS Drive Control Module";
            l.FirmwareNumber = "QTL1065";
            l.PartNumber = "QTL1059";
            l.CpldNumber = "QTL1017";
            l.Family = "Torridon System";
            mDevices.Add(l);

            l = new LegacyDeviceIdentity();
            l.DeviceName = "SBB 2.0 Canister Control Module";
            l.FirmwareNumber = "QTL1078";
            l.PartNumber = "QTL1069";
            l.CpldNumber = "QTL1077";
            l.Family = "Torridon System";
            mDevices.Add(l);

            //Cable modules
            l = new LegacyDeviceIdentity();
            l.DeviceName = "USB 3.0 Cable Pull Module";
            l.FirmwareNumber = "QTL1315";
            l.PartNumber = "QTL1309";
            l.CpldNumber = "QTL1314";
            l.Family = "Torridon System";
            mDevices.Add(l);

            l = new LegacyDeviceIdentity();
            l.DeviceName = "Mini SAS Cable Pull Module";
            l.FirmwareNumber = "QTL1259";
            l.PartNumber = "QTL1253";
            l.CpldNumber = "QTL1258";
            l.Family = "Torridon System";
            mDevices.Add(l);

            l = new LegacyDeviceIdentity();
            l.DeviceName = "Ethernet Cable Pull Module";
            l.FirmwareNumber = "QTL1277";
            l.PartNumber = "QTL1271";
            l.CpldNumber = "QTL1276";
            l.Family = "Torridon System";
            mDevices.Add(l);

            l = new LegacyDeviceIdentity();
            l.DeviceName = "2.5\" SAS/SATA HS Drive Control Module";
            l.FirmwareNumber = "QTL1183";
            l.PartNumber = "QTL1177";
            l.CpldNumber = "QTL1182";
            l.Family = "Torridon System";
            mDevices.Add(l);

            l = new LegacyDeviceIdentity();
            l.DeviceName = "2.5\" Lite Drive Control Module";
            l.FirmwareNumber = "QTL1220";
            l.PartNumber = "QTL1215";
            l.Family = "Torridon System";
            mDevices.Add(l);

            l = new LegacyDeviceIdentity();
            l.DeviceName = "2.5\" HS Lite Drive Control Module";
            l.FirmwareNumber = "QTL1306";
            l.PartNumber = "QTL1301";
            l.Family = "Torridon System";
            mDevices.Add(l);

            //array
            l = new LegacyDeviceIdentity();
            // Entries are grouped as drive modules, cable modules, then array controllers and
            // multiplexers, though a few drive and cable modules appear after the array group.
            l.DeviceName = "28 Port Array Controller";
            l.FirmwareNumber = "QTL1092";
            l.PartNumber = "QTL1079";
            l.CpldNumber = "QTL1093";
            l.Family = "Torridon System";
            mDevices.Add(l);

            l = new LegacyDeviceIdentity();
            l.DeviceName = "8 Port SATA MUX";
            l.FirmwareNumber = "QTL1394";
            l.PartNumber = "QTL1390";
            l.CpldNumber = "QTL1395";
            l.Family = "Torridon System";
            mDevices.Add(l);

            l = new LegacyDeviceIdentity();
            l.DeviceName = "8 Port SATA PoE MUX";
            l.FirmwareNumber = "QTL1540";
            l.PartNumber = "QTL1475";
            // Shares its CPLD number with the 8 Port SATA MUX listed just before it, and any text
            // this number contains is also in that earlier one, so a CPLD lookup never returns
            // this entry.
            l.CpldNumber = "QTL1395";
            l.Family = "Torridon System";
            mDevices.Add(l);

            l = new LegacyDeviceIdentity();
            l.DeviceName = "8 Port USB MUX";
            l.FirmwareNumber = "QTL1447";
            l.PartNumber = "QTL1443";
            l.CpldNumber = "QTL1448";
            l.Family = "Torridon System";
            mDevices.Add(l);

            l = new LegacyDeviceIdentity();
            l.DeviceName = "8 Port PCIe MUX";
            l.FirmwareNumber = "QTL1453";
            l.PartNumber = "QTL1449";
            l.CpldNumber = "QTL1454";
            l.Family = "Torridon System";
            mDevices.Add(l);

            l = new LegacyDeviceIdentity();
            l.DeviceName = "2.5\" SATA Keyed HS Drive Control Module";
            l.FirmwareNumber = "QTL1492";
            l.PartNumber = "QTL1490";
            l.CpldNumber = "QTL1095";
            l.Family = "Torridon System";
            mDevices.Add(l);

            l = new LegacyDeviceIdentity();
            l.DeviceName = "4 Port Array Controller";
            l.FirmwareNumber = "QTL1466";
            l.PartNumber = "QTL1461";
            l.CpldNumber = "QTL1467";
            l.Family = "Torridon System";
            mDevices.Add(l);

            l = new LegacyDeviceIdentity();
            l.DeviceName = "Mini SAS HD Cable Break Module";
            l.FirmwareNumber = "QTL1528";
            l.PartNumber = "QTL1521";
            l.CpldNumber = "QTL1529";
            l.Family = "Torridon System";
            mDevices.Add(l);

            l = new LegacyDeviceIdentity();
            l.DeviceName = "Display Port MUX Module";
            l.FirmwareNumber = "QTL1534";
            l.PartNumber = "QTL1530";
            l.CpldNumber = "QTL1535";
            l.Family = "Torridon System";
            mDevices.Add(l);

            l = new LegacyDeviceIdentity();
            l.DeviceName = "Programmable Power Module";
            l.FirmwareNumber = "QTL1459";
            l.PartNumber = "QTL1455";
            l.CpldNumber = "QTL1460";
            l.Family = "Torridon System";
            mDevices.Add(l);

            l = new LegacyDeviceIdentity();
            l.DeviceName = "Mini SAS HD Switch";
            l.FirmwareNumber = "QTL1568";
            l.PartNumber = "QTL1564";
            l.CpldNumber = "QTL1569";
            l.Family = "Torridon System";
            mDevices.Add(l);
        }
    }
}
