using System;
using System.Collections.Generic;
using FTD2XX_NET;

namespace MiteVex
{
    /// <summary>
    /// Finds the FTDI USB chips of the TTL boxes, opens each port (sub-device) by its serial,
    /// groups the ports of one chip into a GroupedDeviceInfo, and sets bit modes on and writes to
    /// the ports. A four-port chip names its ports by its own serial plus A, B, C, D.
    /// </summary>
    public class FTDI_SPI
    {
        public enum ScanStatus
        {
            All_OK,
            NoDevicesFound,
            HardwareFailure
        }

        /// <summary>
        /// Every port found, keyed by port serial; Hardware is null while the port is not open.
        /// </summary>
        public Dictionary<string, TTL_IO_DEVICE> Devices = new Dictionary<string, TTL_IO_DEVICE>();
        private readonly object devicesLock = new object();

        protected FTDI.FT_STATUS FtStatus { get; set; }

        /// <summary>
        /// Closes the ports of an earlier scan, then opens every port listed by the driver and
        /// groups them by chip (keyed by SerialMain). Failures are caught here: they are added to
        /// report and returned as HardwareFailure. verbose adds a line per port to report.
        /// </summary>
        public ScanStatus InitializeFTDI(ref string report, out Dictionary<string, GroupedDeviceInfo> grouped, bool verbose)
        {
            grouped = new Dictionary<string, GroupedDeviceInfo>();
            try
            {
                lock (devicesLock)
                {
                    foreach (TTL_IO_DEVICE device in Devices.Values)
                    {
                        device.Hardware?.Close();
                    }
                    Devices = new Dictionary<string, TTL_IO_DEVICE>();
                }
                FTDI.FT_DEVICE_INFO_NODE[] list = ListDevices();
                if (list == null)
                {
                    report += "Could not list the FTDI devices: " + FtStatus + "\n";
                    return ScanStatus.HardwareFailure;
                }
                report += list.Length + " FTDI port(s) found\n";
                ScanStatus status = list.Length > 0 ? ScanStatus.All_OK : ScanStatus.NoDevicesFound;
                foreach (FTDI.FT_DEVICE_INFO_NODE node in list)
                {
                    bool opened = AddGroupedDevice(grouped, node);
                    if (!opened)
                    {
                        status = ScanStatus.HardwareFailure;
                    }
                    if (verbose || !opened)
                    {
                        report += node.SerialNumber + " (" + node.Description + "): " + (opened ? "open" : FtStatus.ToString()) + "\n";
                    }
                }
                return status;
            }
            catch (Exception ex)
            {
                report += "FTDI scan failed: " + ex.Message + "\n";
                return ScanStatus.HardwareFailure;
            }
        }

        /// <summary>
        /// The driver's list of ports, or null when it cannot be read.
        /// </summary>
        private FTDI.FT_DEVICE_INFO_NODE[] ListDevices()
        {
            FTDI ftdi = new FTDI();
            uint count = 0;
            FtStatus = ftdi.GetNumberOfDevices(ref count);
            if (FtStatus != FTDI.FT_STATUS.FT_OK)
            {
                return null;
            }
            FTDI.FT_DEVICE_INFO_NODE[] list = new FTDI.FT_DEVICE_INFO_NODE[count];
            if (count > 0)
            {
                FtStatus = ftdi.GetDeviceList(list);
            }
            return FtStatus == FTDI.FT_STATUS.FT_OK ? list : null;
        }

        /// <summary>
        /// Shows the user that the USB TTL hardware failed; code is an FT_STATUS value, or -1 when
        /// there is none to name.
        /// </summary>
        public void FTDIErrorDisplay(int code)
        {
            Program.ModelessError("Error accessing the USB TTL device(s)" + (code >= 0 ? " (" + (FTDI.FT_STATUS)code + ")" : "")
                + ". Please check that they are plugged in and that the FTDI driver is installed.");
        }

        /// <summary>
        /// Lists the driver's ports and puts into newList (cleared first) those that are not open
        /// in Devices: never seen, or closed after a read failure; alreadyAdded (may be null)
        /// receives the others. Returns the number of new ports, 0 when the list cannot be read.
        /// </summary>
        public int FindNewDevices(List<FTDI.FT_DEVICE_INFO_NODE> newList, List<FTDI.FT_DEVICE_INFO_NODE> alreadyAdded)
        {
            newList.Clear();
            alreadyAdded?.Clear();
            try
            {
                FTDI.FT_DEVICE_INFO_NODE[] list = ListDevices();
                if (list == null)
                {
                    return 0;
                }
                lock (devicesLock)
                {
                    foreach (FTDI.FT_DEVICE_INFO_NODE node in list)
                    {
                        TTL_IO_DEVICE device;
                        if (Devices.TryGetValue(node.SerialNumber, out device) && device.Hardware != null)
                        {
                            alreadyAdded?.Add(node);
                        }
                        else
                        {
                            newList.Add(node);
                        }
                    }
                }
            }
            catch (Exception)
            {
                newList.Clear();
            }
            return newList.Count;
        }

        /// <summary>
        /// Opens the port of node, enters it in Devices and in its chip's entry of grouped (made at
        /// the chip's first port). Returns false when the port could not be opened.
        /// </summary>
        public bool AddGroupedDevice(Dictionary<string, GroupedDeviceInfo> grouped, FTDI.FT_DEVICE_INFO_NODE node)
        {
            int numPorts = node.Type == FTDI.FT_DEVICE.FT_DEVICE_4232H ? 4 : 1;
            string serialMain = node.SerialNumber;
            string model = node.Description;
            int port = 0;
            if (numPorts > 1)
            {
                // e.g. port serial "TTLBOX01C" is port 2 of chip "TTLBOX01", described "TTL box C"
                serialMain = node.SerialNumber.Substring(0, node.SerialNumber.Length - 1);
                port = node.SerialNumber[node.SerialNumber.Length - 1] - 'A';
                string suffix = " " + (char)('A' + port);
                if (model.EndsWith(suffix))
                {
                    model = model.Substring(0, model.Length - suffix.Length);
                }
            }

            TTL_IO_DEVICE device = new TTL_IO_DEVICE { Hardware = new FTDI(), devInfo = node };
            FtStatus = device.Hardware.OpenBySerialNumber(node.SerialNumber);
            if (FtStatus == FTDI.FT_STATUS.FT_OK)
            {
                device.Hardware.GetCOMPort(out device.ComPort);
            }
            else
            {
                device.Hardware = null;
            }
            lock (devicesLock)
            {
                Devices[node.SerialNumber] = device;
            }

            GroupedDeviceInfo info;
            if (!grouped.TryGetValue(serialMain, out info))
            {
                info = new GroupedDeviceInfo { SerialMain = serialMain, TTL_device_model = model, NumSubDevices = numPorts, SubdeviceSerialList = new string[numPorts] };
                grouped.Add(serialMain, info);
            }
            info.SubdeviceSerialList[port] = node.SerialNumber;
            return device.Hardware != null;
        }

        /// <summary>
        /// Sets the port's output pins to value; a null serial or a port that is not open is
        /// skipped.
        /// </summary>
        public void WriteByte(string serial, byte value)
        {
            TTL_IO_DEVICE device;
            if (serial != null && Devices.TryGetValue(serial, out device) && device.Hardware != null)
            {
                uint written = 0;
                FtStatus = device.Hardware.Write(new byte[] { value }, 1, ref written);
            }
        }

        /// <summary>
        /// Puts every port in serials in bit-bang mode with the same output mask (1 = output).
        /// </summary>
        public void SetBitMode(string[] serials, byte mask)
        {
            byte[] masks = new byte[serials.Length];
            for (int i = 0; i < masks.Length; i++)
            {
                masks[i] = mask;
            }
            SetBitMode(serials, masks);
        }

        /// <summary>
        /// Puts port serials[i] in bit-bang mode with output mask masks[i]; null serials and ports
        /// that are not open are skipped.
        /// </summary>
        public void SetBitMode(string[] serials, byte[] masks)
        {
            for (int i = 0; i < serials.Length && i < masks.Length; i++)
            {
                TTL_IO_DEVICE device;
                if (serials[i] != null && Devices.TryGetValue(serials[i], out device) && device.Hardware != null)
                {
                    FtStatus = device.Hardware.SetBitMode(masks[i], FTDI.FT_BIT_MODES.FT_BIT_MODE_ASYNC_BITBANG);
                }
            }
        }
    }
}
