// Stands in for LibUsbDotNet's UsbTransferQueue: a ring of transfer handles read one after
// another from the stand-in JAGA Penny receiver's data endpoint.

namespace LibUsbDotNet.Main
{
    public class UsbTransferQueue
    {
        private readonly UsbEndpointReader reader;
        private readonly Handle[] handles;
        private readonly int timeout;
        private int nextHandle;
        private long nextFrame = -1;
        private bool freed;

        public UsbTransferQueue(UsbEndpointReader endpointReader, int maxOutstandingIO, int bufferSize, int timeout, int isoPacketSize)
        {
            reader = endpointReader;
            this.timeout = timeout;
            var context = new UsbTransfer(isoPacketSize);
            handles = new Handle[maxOutstandingIO];
            for (int i = 0; i < maxOutstandingIO; i++)
                handles[i] = new Handle(new byte[bufferSize], context);
        }

        /// <summary>
        /// Waits for the next transfer and hands back its handle; Transferred is 0 on an error.
        /// </summary>
        public ErrorCode Transfer(out Handle handle)
        {
            handle = handles[nextHandle];
            nextHandle = (nextHandle + 1) % handles.Length;
            handle.Transferred = 0;
            if (freed || !reader.Device.IsOpen || !(reader.Device is PennyReceiver receiver))
                return ErrorCode.DeviceNotOpened;
            int transferred = receiver.Read(handle.Data, ref nextFrame, handles.Length, timeout);
            if (transferred < 0)
                return ErrorCode.IoTimedOut;
            handle.Transferred = transferred;
            return ErrorCode.None;
        }

        public void Free()
        {
            freed = true;
        }

        public class Handle
        {
            internal Handle(byte[] data, UsbTransfer context)
            {
                Data = data;
                Context = context;
            }

            public byte[] Data { get; }
            public int Transferred { get; internal set; }
            public UsbTransfer Context { get; }
        }
    }
}
