// Stand-in for FTDI's FTD2XX_NET wrapper (class FTDI over the D2XX USB driver), which no registry
// here serves: the members MiteVex's FTDI_SPI and TTL_Devices call. Behind it stands ONE TTL box on
// a four-port chip: ports A..D, serials TTLBOX01A..TTLBOX01D. A port in bit-bang mode drives its
// output pins (the mask's bits) with the last byte written; its other pins read what is wired to
// them: port D carries the box's type wiring (0x03: a mixed I/O box, outputs on A and C, inputs on
// B); port B is wired back to port A through inverting drivers, so a line driven high on A pulls
// the same line on B low, as a closed contact does on these active-low inputs (whatever is written
// to port A reaches the box's inputs); any other undriven pin reads high (pull-ups).
namespace FTD2XX_NET
{
    public class FTDI
    {
        public enum FT_STATUS
        {
            FT_OK,
            FT_INVALID_HANDLE,
            FT_DEVICE_NOT_FOUND,
            FT_DEVICE_NOT_OPENED,
            FT_OTHER_ERROR
        }

        public enum FT_DEVICE
        {
            FT_DEVICE_UNKNOWN,
            FT_DEVICE_4232H
        }

        public class FT_BIT_MODES
        {
            public const byte FT_BIT_MODE_RESET = 0x00;
            public const byte FT_BIT_MODE_ASYNC_BITBANG = 0x01;
        }

        public class FT_DEVICE_INFO_NODE
        {
            public FT_DEVICE Type;
            public string SerialNumber;
            public string Description;
        }

        private class Port
        {
            public string Serial;
            public bool InUse;
            /// <summary>Pins driven by Latch; 0 while the port is not in bit-bang mode.</summary>
            public byte Mask;
            public byte Latch;
        }

        private static readonly Port[] box = {
            new Port { Serial = "TTLBOX01A" }, new Port { Serial = "TTLBOX01B" },
            new Port { Serial = "TTLBOX01C" }, new Port { Serial = "TTLBOX01D" } };
        private static readonly object boxLock = new object();
        private int portIndex = -1;

        public FT_STATUS GetNumberOfDevices(ref uint devcount)
        {
            devcount = (uint)box.Length;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] devicelist)
        {
            for (int i = 0; i < box.Length && i < devicelist.Length; i++)
            {
                devicelist[i] = new FT_DEVICE_INFO_NODE { Type = FT_DEVICE.FT_DEVICE_4232H, SerialNumber = box[i].Serial,
                    Description = "TTL box " + (char)('A' + i) };
            }
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS OpenBySerialNumber(string serialnumber)
        {
            lock (boxLock)
            {
                int i = System.Array.FindIndex(box, p => p.Serial == serialnumber);
                if (i < 0)
                    return FT_STATUS.FT_DEVICE_NOT_FOUND;
                if (box[i].InUse)
                    return FT_STATUS.FT_DEVICE_NOT_OPENED;
                box[i].InUse = true;
                portIndex = i;
                return FT_STATUS.FT_OK;
            }
        }

        public FT_STATUS Close()
        {
            lock (boxLock)
            {
                if (portIndex < 0)
                    return FT_STATUS.FT_INVALID_HANDLE;
                box[portIndex].InUse = false;
                portIndex = -1;
                return FT_STATUS.FT_OK;
            }
        }

        /// <summary>The stand-in box has no virtual COM port driver, so the name is empty.</summary>
        public FT_STATUS GetCOMPort(out string ComPortName)
        {
            ComPortName = "";
            return portIndex < 0 ? FT_STATUS.FT_INVALID_HANDLE : FT_STATUS.FT_OK;
        }

        public FT_STATUS SetBitMode(byte Mask, byte BitMode)
        {
            if (portIndex < 0)
                return FT_STATUS.FT_INVALID_HANDLE;
            box[portIndex].Mask = BitMode == FT_BIT_MODES.FT_BIT_MODE_RESET ? (byte)0 : Mask;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Write(byte[] dataBuffer, int numBytesToWrite, ref uint numBytesWritten)
        {
            if (portIndex < 0)
                return FT_STATUS.FT_INVALID_HANDLE;
            for (int i = 0; i < numBytesToWrite; i++)
            {
                box[portIndex].Latch = dataBuffer[i];
            }
            numBytesWritten = (uint)numBytesToWrite;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetPinStates(ref byte BitMode)
        {
            if (portIndex < 0)
                return FT_STATUS.FT_INVALID_HANDLE;
            Port p = box[portIndex];
            int undriven = portIndex == 1 ? ~(box[0].Latch & box[0].Mask) : portIndex == 3 ? 0x03 : 0xFF;
            BitMode = (byte)((p.Latch & p.Mask) | (undriven & ~p.Mask));
            return FT_STATUS.FT_OK;
        }
    }
}
