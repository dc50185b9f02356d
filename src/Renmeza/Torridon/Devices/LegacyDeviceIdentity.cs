namespace Renmeza.Torridon.Devices
{
    /// <summary>
    /// One entry of the legacy lookup table in LegacyIdentity
    /// </summary>
    public class LegacyDeviceIdentity
    {
        /// <summary>
        /// The device name fixture
        /// </summary>
        public string DeviceName;

        /// <summary>
        /// The firmware number
        /// </summary>
        public string FirmwareNumber;

        /// <summary>
        /// The device part number
        /// </summary>
        public string PartNumber;

        /// <summary>
        /// The logic-chip (CPLD) number. Empty, not null, for entries that set none, so the
        /// logic-chip lookup can compare every entry.
        /// </summary>
        public string CpldNumber = "";

        /// <summary>
        /// The device is general family (usually the big module type)
        /// </summary>
        public string Family;
    }
}
