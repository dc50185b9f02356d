/*
 * Pipe type values and raw descriptor records for the WinUSB layer. Struct fields keep declaration
 * order, so USB_INTERFACE_DESCRIPTOR's nine bytes line up with the standard USB interface
 * descriptor.
 */
namespace Renmeza.Torridon.WinUsb {
    /// <summary>
    /// Values run from 0 in the declared order.
    /// </summary>
    enum USBD_PIPE_TYPE {
        UsbdPipeTypeControl,
        UsbdPipeTypeIsochronous,
        UsbdPipeTypeBulk,
        UsbdPipeTypeInterrupt
    }

    struct USB_INTERFACE_DESCRIPTOR {
        internal byte Length;
        internal byte DescriptorType;
        internal byte InterfaceNumber;
        internal byte AlternateSetting;
        internal byte NumEndpoints;
        internal byte InterfaceClass;
        internal byte InterfaceSubClass;
        internal byte InterfaceProtocol;
        internal byte Interface;
    }
    struct WINUSB_PIPE_INFORMATION {
        internal USBD_PIPE_TYPE PipeType;
        internal byte PipeId;
        internal ushort MaximumPacketSize;
        internal byte Interval;
    }
}
