namespace MiteVex
{
    /// <summary>
    /// One USB TTL chip and its ports (sub-devices), as found by FTDI_SPI; saved in the device map
    /// XML file as part of TTL_Devices.DeviceMap, so its members stay public.
    /// </summary>
    public class GroupedDeviceInfo
    {
        /// <summary>
        /// The chip's serial; a multi-port chip's port serials are this plus A, B, C, D.
        /// </summary>
        public string SerialMain;
        /// <summary>
        /// The chip's description without a port letter, e.g. "UM232H".
        /// </summary>
        public string TTL_device_model;
        public int NumSubDevices;
        /// <summary>
        /// One port serial per port, by port number; null for a port that was not found.
        /// </summary>
        public string[] SubdeviceSerialList;
        public bool IsNI;

        public void CopyFrom(ref GroupedDeviceInfo other)
        {
            SerialMain = other.SerialMain;
            TTL_device_model = other.TTL_device_model;
            NumSubDevices = other.NumSubDevices;
            SubdeviceSerialList = other.SubdeviceSerialList;
            IsNI = other.IsNI;
        }
    }
}
