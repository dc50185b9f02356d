namespace Renmeza.Torridon.Devices
{
    /// <summary>
    /// How the device is reached.
    /// </summary>
    public enum Device_ConnectionType
    {
        None,                   //Device not known
        DirectWinUsb,           //Direct usb connection      
        TerminalWinUsb,         //Winusb via terminal device (QTL1432)
        Terminal,               //Serial, telnet, or IDC terminal
        UsbBoot4550,            //PIC4550 USB boot connection
        UsbBoot87J50,           //PIC87J50 USB boot connection
        /// <summary>
        /// The device is reached through another device.
        /// </summary>
        Parent,                 //Device is through another device
        Demo                    //Demonstration device, no module behind it
    }
}
