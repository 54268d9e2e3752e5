// Stands in for LibUsbDotNet, the USB library through which the JAGA Penny's USB receiver is read
// (no registry here serves it): the device, interface and endpoint members the program calls. The
// one device it ever finds is the stand-in Penny receiver (PennyReceiver.cs).
using LibUsbDotNet.Main;

namespace LibUsbDotNet
{
    /// <summary>
    /// A USB device opened through the library.
    /// </summary>
    public class UsbDevice
    {
        internal UsbDevice()
        {
            IsOpen = true;
        }

        public bool IsOpen { get; private set; }

        /// <summary>
        /// Opens the device the finder matches; null when none is attached or it is already open.
        /// </summary>
        public static UsbDevice OpenUsbDevice(UsbDeviceFinder finder)
        {
            return PennyReceiver.Open(finder.Vid, finder.Pid);
        }

        public UsbEndpointReader OpenEndpointReader(ReadEndpointID endpointID)
        {
            return IsOpen ? new UsbEndpointReader(this) : null;
        }

        public virtual bool Close()
        {
            IsOpen = false;
            return true;
        }

        /// <summary>
        /// Frees the library context; the stand-in keeps none.
        /// </summary>
        public static void Exit()
        {
        }
    }

    /// <summary>
    /// The whole-device view of an open device, through which its interfaces are claimed.
    /// </summary>
    public interface IUsbDevice
    {
        bool ClaimInterface(int interfaceID);
        bool ReleaseInterface(int interfaceID);
    }

    public class UsbEndpointReader
    {
        internal UsbEndpointReader(UsbDevice device)
        {
            Device = device;
            EndpointInfo = new UsbEndpointInfo();
        }

        internal UsbDevice Device { get; }

        public UsbEndpointInfo EndpointInfo { get; }
    }

    public class UsbEndpointInfo
    {
        public UsbEndpointDescriptor Descriptor { get; } = new UsbEndpointDescriptor();
    }

    public class UsbEndpointDescriptor
    {
        public short MaxPacketSize { get; } = PennyReceiver.MAX_PACKET_SIZE;
    }

    /// <summary>
    /// The transfer settings a queue's handles share.
    /// </summary>
    public class UsbTransfer
    {
        internal UsbTransfer(int isoPacketSize)
        {
            IsoPacketSize = isoPacketSize;
        }

        public int IsoPacketSize { get; }
    }
}

namespace LibUsbDotNet.Main
{
    public enum ErrorCode
    {
        None = 0,
        IoTimedOut = -7,
        DeviceNotOpened = -5,
    }

    public enum ReadEndpointID : byte
    {
        Ep01 = 0x81,
    }

    /// <summary>
    /// Picks a device by vendor and product ID.
    /// </summary>
    public class UsbDeviceFinder
    {
        public UsbDeviceFinder(int vid, int pid)
        {
            Vid = vid;
            Pid = pid;
        }

        public int Vid { get; }
        public int Pid { get; }
    }
}
