/*
 * Finds FTDI-based USB TTL boxes, ties each one to a station box number, and converts between
 * per-box virtual I/O lines and the raw pin bytes of each box's sub-devices. ScanDevices, or
 * AddNewDevices for units plugged in later, enumerates the hardware and groups sub-devices into
 * DeviceMap entries held by the device grid form. ScanDevices also allocates the scratch byte
 * buffers and the VirtualLinesForAllBoxes state. CacheAndMapHardwareInputs then reads each
 * assigned box's pin bytes and maps them through a per-type input table into virtual input lines,
 * while WriteVirtualLinesToHardware packs changed virtual output lines back into bytes through an
 * output table. A hardware index h means sub-device h / 8, bit h % 8, except on NI boards, which
 * use sub-device 0 and bit h.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using static MiteVex.TTL_Devices;
using FTD2XX_NET;
using System.Threading;
using System.Data.SqlClient;
using System.Xml.Serialization;
using System.Xml.Linq;
using MiteVex.Library;

//Singleton. One per session/PC
namespace MiteVex
{
    /// <summary>
    /// Derives from FTDI_SPI, whose Devices lookup, FtStatus, InitializeFTDI, FindNewDevices,
    /// AddGroupedDevice and WriteByte this class calls directly.
    /// </summary>
    public class TTL_Devices : FTDI_SPI
    {
        //Reverse BCD not required for XS Box
        //These maps are based on physical wiring of SuperPort devices
        private static readonly int MAX_TTL_INPUT_COUNT = 16;
        /// <summary>
        /// Index is the zero-based virtual line and the value is the hardware index. For example,
        /// index 1 reads hardware 2 (sub-device 0, bit 2), while index 8 reads hardware 1, so even
        /// pins come first and odd pins follow.
        /// </summary>
        private static readonly int[] virtualSuperPortInputToHardwareInputs = { 0, 2, 4, 6, 8, 10, 12, 14, 1, 3, 5, 7, 9, 11, 13, 15 };
        /// <summary>
        /// Empty, so WriteVirtualLinesToHardware writes nothing for a SuperPortInput box.
        /// </summary>
        private static readonly int[] virtualSuperPortInputToHardwareOutputs = { };//SuperPort does not support serial interface, or loopback
        private static readonly int[] virtualSmartCtrlMiniMapToHardwareInputs = { 3, 5, 6, 7 };
        /// <summary>
        /// The four outputs go to bits 4, 2, 1 and 0 of sub-device 0, so virtual output 1 drives
        /// mask 0x10.
        /// </summary>
        private static readonly int[] virtualSmartCtrlMiniMapToHardwareOutputs = { 4, 2, 1, 0 };
        /// <summary>
        /// All SmartCtrl inputs sit on sub-device 1: hardware 8 to 15 is bits 0 to 7.
        /// </summary>
        private static readonly int[] virtualSmartCtrlMapToHardwareInputs = { 8, 9, 10, 11, 12, 13, 14, 15 };
        /// <summary>
        /// The first eight outputs run backwards over sub-device 2 (virtual 1 is hardware 23, bit
        /// 7, mask 0x80), and the next eight run forwards over sub-device 0, bits 0 to 7.
        /// </summary>
        private static readonly int[] virtualSmartCtrlMapToHardwareOutputs = { 23, 22, 21, 20, 19, 18, 17, 16, 0, 1, 2, 3, 4, 5, 6, 7 };
        /// <summary>
        /// Identity map for types with no table of their own in GetInputMap or GetOutputMap; its 16
        /// entries also keep NI boards within bit 15, the last mask entry.
        /// </summary>
        private static readonly int[] virtualSameAsHardware = { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15 };
        /// <summary>
        /// Four inputs on sub-device 0, bits 0 to 3, which CacheAndMapHardwareInputs reads active
        /// high.
        /// </summary>
        private static readonly int[] virtualJingaHiMapToHardwareInputs = { 0, 1, 2, 3 };
        /// <summary>
        /// Returned as the output map for JingaHi and UM232H, so no byte is written for them.
        /// </summary>
        private static readonly int[] none = { };//Needed to generate FTDI Warning

        /// <summary>
        /// Holds the detected-device dictionary and the box assignments; every
        /// box-number-to-DeviceMap lookup here goes through it, and both Show methods reuse this
        /// one instance.
        /// </summary>
        public FormUsbDeviceGrid DeviceDictionaryForm = new FormUsbDeviceGrid();
        /// <summary>
        /// mask[i] equals 1 &lt;&lt; i for i from 0 to 15; the input and output mappers index it by
        /// bit number.
        /// </summary>
        private readonly int[] mask = new int[] { 0x1, 0x2, 0x4, 0x8, 0x10, 0x20, 0x40, 0x80, 0x100, 0x200, 0x400, 0x800, 0x1000, 0x2000, 0x4000, 0x8000 };
        /// <summary>
        /// ScanDevices and AddNewDevices take it with a zero-timeout TryEnter, so an overlapping
        /// call returns false at once. CacheAndMapHardwareInputs takes it with a blocking lock, so
        /// a poll waits for a running scan.
        /// </summary>
        private readonly object scanDevicesLockObject = new object();
        /// <summary>
        /// Returns the description strings a user may choose for a device with the given sub-device
        /// count: three for 1, three for 4, and an empty list for any other count, such as 0 or 2.
        /// </summary>
        public static List<string> GetPossibleDeviceTypeStrings(int numSubDevices)
        {
            List<string> deviceTypeNames = new List<string>();
            switch (numSubDevices)
            {
                case 1:
                    deviceTypeNames.Add(DeviceType.SmartCtrlMini.ToDescription());    //Must match up to following 'case 1'
                    deviceTypeNames.Add(DeviceType.JingaHi.ToDescription());
                    deviceTypeNames.Add(DeviceType.UM232H.ToDescription());
                    break;
                case 4:
                    deviceTypeNames.Add(DeviceType.SuperPortInput.ToDescription());   //Must match up to 'case 4'
                    deviceTypeNames.Add(DeviceType.SuperPortOutput.ToDescription());
                    deviceTypeNames.Add(DeviceType.SmartCtrl.ToDescription());
                    break;
                default:
                    break;
            }
            return deviceTypeNames;
        }

        /// <summary>
        /// The Description texts are what GetPossibleDeviceTypeStrings offers. Unknown is the first
        /// member, so a default value of this enum is Unknown.
        /// </summary>
        public enum DeviceType
        {
            //case 0 implies "unknown and translation doesn't apply"
            [Description("Unknown")]
            Unknown,
            [Description("Input16")]
            SuperPortInput,
            [Description("Output16")]
            SuperPortOutput,
            [Description("Mixed I/O (4 inputs, 4 outputs)")]
            SmartCtrlMini,
            [Description("SmartCtrl")]
            SmartCtrl,
            [Description("Jinga-Hi interface")]
            JingaHi,
            [Description("UM232H-inputs only")]
            UM232H,
            [Description("NI_TTL")]
            NI_Board,
            [Description("Ignored")]
            Ignored
        };

        /// <summary>
        /// Keeps, for each box, an array of virtual line states, a snapshot of the previous states,
        /// and two independent change flags: one consumed by the hardware writer and one by the
        /// display. Box indices are zero-based; line numbers passed in are one-based.
        /// </summary>
        public class VirtualLinesForAllBoxes
        {
            public VirtualLinesForAllBoxes(int numBoxes, int numLinesPerBox)
            {
                // A count below 1 is raised to 1, so box 0 always exists.
                if (numBoxes < 1)
                {
                    numBoxes = 1;
                }

                anyUncommittedChange = new bool[numBoxes];
                anyUndisplayedChange = new bool[numBoxes];
                this.numLinesPerBoxArray = new int[numBoxes];
                for (int i = 0; i < numBoxes; i++)
                {
                    // Both flags start true, so the first check of each box reports a change and
                    // forces an initial write and redraw.
                    anyUncommittedChange[i] = true;
                    anyUndisplayedChange[i] = true;
                    this.DIO_States.Add(new bool[numLinesPerBox]);
                    this.prevDIO_States.Add(new bool[numLinesPerBox]);
                    numLinesPerBoxArray[i] = numLinesPerBox;
                }
            }
            private readonly List<bool[]> DIO_States = new List<bool[]>();
            private readonly List<bool[]> prevDIO_States = new List<bool[]>();
            private readonly int[] numLinesPerBoxArray;
            private readonly bool[] anyUncommittedChange;
            private readonly bool[] anyUndisplayedChange;
            /// <summary>
            /// DIO_States is created at declaration and filled once in the constructor, so this is
            /// the box count fixed at construction.
            /// </summary>
            public int Count { get { if (DIO_States == null) { return 0; } else { return DIO_States.Count; } } }
            /// <summary>
            /// Read-and-clear: returns true once after SetState has changed any line in this box,
            /// then false until the next change. WriteVirtualLinesToHardware depends on this, so a
            /// call from anywhere else would consume a pending hardware write.
            /// </summary>
            public bool AnyUncommittedChanges(int boxIndex)
            {
                if ((boxIndex < 0) || (boxIndex >= (DIO_States.Count)))
                {
                    return false; //Invalid request
                }
                if (anyUncommittedChange[boxIndex])
                {
                    anyUncommittedChange[boxIndex] = false;
                    return true;
                }
                return false;
            }
            /// <summary>
            /// Same read-and-clear pattern on a separate flag, so the display refresh and the
            /// hardware write each see every change once.
            /// </summary>
            public bool AnyUndisplayedChanges(int boxIndex)
            {
                if ((boxIndex < 0) || (boxIndex >= DIO_States.Count))
                {
                    return false; //Invalid request
                }
                if (anyUndisplayedChange[boxIndex])
                {
                    anyUndisplayedChange[boxIndex] = false;
                    return true;
                }
                return false;
            }
            /// <summary>
            /// Returns false for an out-of-range box or line. Flags are raised only when the value
            /// actually differs, so writing the same state again, as the input mapper does on every
            /// poll, triggers no write or redraw.
            /// </summary>
            public bool SetState(int boxIndex, int oneBasedLineInBox, bool newState)
            {
                if ((boxIndex < 0) || (boxIndex >= DIO_States.Count) || (oneBasedLineInBox < 1) || (oneBasedLineInBox > numLinesPerBoxArray[boxIndex]))
                {
                    return false; //Invalid request
                }
                if (newState != DIO_States[boxIndex][oneBasedLineInBox - 1])
                {
                    anyUncommittedChange[boxIndex] = true;
                    anyUndisplayedChange[boxIndex] = true;
                }
                DIO_States[boxIndex][oneBasedLineInBox - 1] = newState;
                return true;
            }
            /// <summary>
            /// Clears indices 0 to 63 directly without raising the change flags, so neither the
            /// writer nor the display sees this as a change.
            /// </summary>
            public void ClearAll(int boxIndex)
            {
                for (int line = 0; line < 64; line++)
                {
                    DIO_States[boxIndex][line] = false;
                }
            }
            /// <summary>
            /// An out-of-range request reads as false, which looks the same as an inactive line.
            /// </summary>
            public bool GetState(int boxNum, int oneBasedLineInBox)
            {
                if ((boxNum < 0) || (boxNum >= DIO_States.Count) || (oneBasedLineInBox < 1) || (oneBasedLineInBox > numLinesPerBoxArray[boxNum]))
                {
                    return false; //Invalid request
                }
                return DIO_States[boxNum][oneBasedLineInBox - 1];
            }
            /// <summary>
            /// -1 signals an invalid box index.
            /// </summary>
            public int GetNumLines(int boxNum)
            {
                if ((boxNum < 0) || (boxNum >= DIO_States.Count))
                {
                    return -1; //Invalid request
                }
                return numLinesPerBoxArray[boxNum];
            }
            /// <summary>
            /// Compares against the snapshot taken by CopyCurrentToPrevious, so the result stays
            /// true on every call until the next snapshot. CacheAndMapHardwareInputs takes that
            /// snapshot at its start, which makes this a rising edge between two consecutive polls.
            /// </summary>
            public bool GetToggleOn(int boxNum, int oneBasedStateNumber)
            {
                //Returns true on the first call following:  (Currently Active, Previously not Active)
                if ((boxNum < 0) || (boxNum >= DIO_States.Count) ||
                        (oneBasedStateNumber < 1) || (oneBasedStateNumber > numLinesPerBoxArray[boxNum]))
                {
                    return false; //Invalid request
                }
                return DIO_States[boxNum][oneBasedStateNumber - 1] && !prevDIO_States[boxNum][oneBasedStateNumber - 1];
            }
            /// <summary>
            /// Falling-edge counterpart: the current state is false and the snapshot is true, with
            /// the same snapshot timing as GetToggleOn.
            /// </summary>
            public bool GetToggleOff(int boxNum, int oneBasedStateNumber)
            {
                //Returns true on the first call following:  (Currently not Active, Previously Active)
                if ((boxNum < 0) || (boxNum >= DIO_States.Count) ||
                        (oneBasedStateNumber < 1) || (oneBasedStateNumber > numLinesPerBoxArray[boxNum]))
                {
                    return false; //Invalid request
                }
                return !DIO_States[boxNum][oneBasedStateNumber - 1] && prevDIO_States[boxNum][oneBasedStateNumber - 1];
            }
            /// <summary>
            /// Copies only the first numLinesPerBox lines of each box and leaves the change flags
            /// untouched.
            /// </summary>
            public void CopyCurrentToPrevious()
            {
                for (int box = 0; box < DIO_States.Count; box++)
                {
                    for (int line = 0; line < (numLinesPerBoxArray[box]); line++)
                    {
                        prevDIO_States[box][line] = DIO_States[box][line];
                    }
                }
            }

            /// <summary>
            /// Returns the live array, not a copy, so writes through it bypass SetState and its
            /// change flags; an invalid index gives null.
            /// </summary>
            public bool[] GetBoolArray(int boxIndex)
            {
                if ((boxIndex < 0) || (boxIndex >= DIO_States.Count))
                {
                    return null;
                }
                return DIO_States[boxIndex];
            }
        }

        /// <summary>
        /// ScanDevices replaces both objects with 64 lines for each of Preferences.NumBoxes boxes,
        /// discarding earlier states; the fields start as null.
        /// </summary>
        public VirtualLinesForAllBoxes VirtualInputsForAllBoxes;
        public VirtualLinesForAllBoxes VirtualOutputsForAllBoxes;

        /// <summary>
        /// XmlSerializer builds instances through the parameterless constructor when reading saved
        /// assignments back.
        /// </summary>
        [Serializable,
            XmlType(TypeName = "BoxNumber_DeviceType")]//For better readability if manually edited
        public class DeviceMap : GroupedDeviceInfo
        {
            //new Values - NOT from the FTDI serial number
            public BoxID DevBoxID { get; set; }
            /// <summary>
            /// Selects which tables GetInputMap and GetOutputMap return and whether inputs are read
            /// active low.
            /// </summary>
            public DeviceType deviceType = DeviceType.Unknown;
            public DeviceMap()
            {
                // BoxID(-1) is the placeholder used whenever no box is given, here and in the
                // other constructor.
                DevBoxID = new BoxID(-1);
                deviceType = DeviceType.Unknown;
            }
            public DeviceMap(BoxID boxNum, GroupedDeviceInfo newDevValues, DeviceType type)
            {
                if (boxNum != null)
                {
                    DevBoxID = boxNum;
                }
                else
                {
                    DevBoxID = new BoxID(-1);
                }
                // Fills the inherited GroupedDeviceInfo fields from the detected group through
                // CopyFrom.
                CopyFrom(ref newDevValues);
                deviceType = type;
            }
        }

        /// <summary>
        /// One pin byte per sub-device in eight slots, reset to zeros by each scan. Each poll
        /// overwrites the slots of every sub-device it reads.
        /// </summary>
        private List<int> hardwareInputsTmp;
        /// <summary>
        /// Eight output bytes, reset by each scan but otherwise kept between writes and shared by
        /// all boxes, so a bit outside a box's output map keeps whatever an earlier write left
        /// there.
        /// </summary>
        private List<int> hardwareOutputsTmp;

        /// <summary>
        /// Returns false without scanning if another scan or AddNewDevices holds the lock.
        /// Otherwise it enumerates the FTDI hardware, wraps each group in an unassigned DeviceMap
        /// of type Unknown, lets the form merge them with the saved XML assignments, and then
        /// resets the scratch buffers and every virtual line. The result is true only for an All_OK
        /// status.
        /// </summary>
        public bool ScanDevices(bool triggerUpdateEvents, bool scanNI = false)
        {
            string str = "";
            Dictionary<string, GroupedDeviceInfo> groupedDevices;
            if (Monitor.TryEnter(scanDevicesLockObject, 0))
            {
                bool allOk;
                try
                {
                    // str is handed to InitializeFTDI by ref; this method does not read it
                    // afterwards.
                    FTDI_SPI.ScanStatus scanStatus = InitializeFTDI(ref str, out groupedDevices, false);
                    Dictionary<string, DeviceMap> detected = new Dictionary<string, DeviceMap>();
                    foreach (KeyValuePair<string, GroupedDeviceInfo> grp in groupedDevices)
                    {
                        // A null box ID produces BoxID(-1), so every detected group reaches the
                        // merge unassigned.
                        detected.Add(grp.Key, new DeviceMap(null, grp.Value, DeviceType.Unknown));
                    }
                    DeviceDictionaryForm.MergeDevicesWithXmlAndPopulateGrid(this, detected);

                    hardwareInputsTmp = new List<int>();
                    hardwareInputsTmp.AddRange(new int[8]); // all ports for SuperPort and UM232


                    hardwareOutputsTmp = new List<int>();
                    hardwareOutputsTmp.AddRange(new int[8]); // Only for SmartCtrl Mixed I/O
                    // 64 lines per box, although the mappers use at most 16 inputs and 16 outputs.
                    // The new objects start with every change flag set, so the next write sends
                    // each mapped output of every assigned box.
                    VirtualInputsForAllBoxes = new VirtualLinesForAllBoxes(Preferences.NumBoxes, 64);
                    VirtualOutputsForAllBoxes = new VirtualLinesForAllBoxes(Preferences.NumBoxes, 64);
                    if (triggerUpdateEvents)
                    {
                        // Raised only after the buffers and virtual lines have been rebuilt.
                        EventAggregatorPhys.OnTTL_DevicesChanged();
                    }
                    //hardware failure
                    if (FTDI_SPI.ScanStatus.HardwareFailure == scanStatus)
                    {
                        FTDIErrorDisplay(-1);
                    }
                    allOk = FTDI_SPI.ScanStatus.All_OK == scanStatus;
                }
                finally
                {
                    // finally releases the lock even if the scan or the merge throws.
                    Monitor.Exit(scanDevicesLockObject);
                }
                return allOk;
            }
            return false;
        }

        /// <summary>
        /// Handles devices that appear after a scan. If the caller's list is empty, it is passed to
        /// FindNewDevices to fill. Returns true whenever the lock was acquired, even if nothing was
        /// found or assignment failed, and false if a scan or another addition is in progress.
        /// </summary>
        public bool AddNewDevices(ref List<FTDI.FT_DEVICE_INFO_NODE> newDeviceList)
        {
            if (Monitor.TryEnter(scanDevicesLockObject, 0))
            {
                List<FTDI.FT_DEVICE_INFO_NODE> alreadyAddedList = new List<FTDI.FT_DEVICE_INFO_NODE>();

                if (newDeviceList.Count == 0)
                {
                    FindNewDevices(newDeviceList, alreadyAddedList);
                }
                int newCount = newDeviceList.Count;
                if (newCount > 0)
                {
                    // AddGroupedDevice collects the individual sub-device nodes into per-device
                    // groups before they become DeviceMap entries.
                    Dictionary<string, GroupedDeviceInfo> groupedDevices = new Dictionary<string, GroupedDeviceInfo>();
                    foreach (FTDI.FT_DEVICE_INFO_NODE devInfo in newDeviceList)
                    {
                        AddGroupedDevice(groupedDevices, devInfo);
                    }
                    foreach (KeyValuePair<string, GroupedDeviceInfo> grp in groupedDevices)
                    {
                        DeviceDictionaryForm.DetectedDeviceDictionary.Add(grp.Key, new DeviceMap(null, grp.Value, DeviceType.Unknown));
                    }
                    // Merges every entry in the dictionary, not only those just added.
                    foreach (KeyValuePair<string, DeviceMap> KVP in DeviceDictionaryForm.DetectedDeviceDictionary)
                    {
                        DeviceDictionaryForm.MergeOneNewEntry(KVP.Key, KVP.Value);
                    }
                }
                // Released before CheckTTL_Assignments, so the check and any error message run
                // outside the lock.
                Monitor.Exit(scanDevicesLockObject);
                // Runs even when no new device was found.
                if (!DeviceDictionaryForm.CheckTTL_Assignments(true))
                {
                    Program.ModelessError("Found new USB TTL device, but could not assign to station. Please check USB configuration.");
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Only refreshes the grid; no device state is read or written here.
        /// </summary>
        public void UpdateCheckboxArray()
        {
            DeviceDictionaryForm.UpdateGUI_grid();
        }

        //opens the dialog that readers can use to assign Serial numbers to box numbers
        //also sets the device ignore flag
        public void ShowDeviceInfoForm()
        {
            // Repopulated first, so the grid shows the current dictionary in either case.
            DeviceDictionaryForm.PopulateGrid();
            // A form that is already open, even minimized, is restored and raised instead of being
            // shown again.
            if (DeviceDictionaryForm.Visible)
            {
                DeviceDictionaryForm.WindowState = System.Windows.Forms.FormWindowState.Normal;
                DeviceDictionaryForm.BringToFront();
            }
            else
            {
                DeviceDictionaryForm.Show();
            }
        }

        /// <summary>
        /// Modal variant of ShowDeviceInfoForm; returns the dialog result once the form closes.
        /// </summary>
        public DialogResult ShowDialogDeviceInfoForm()
        {
            DeviceDictionaryForm.PopulateGrid();
            return (DeviceDictionaryForm.ShowDialog());
        }
        /// <summary>
        /// Devices with three or fewer sub-devices are classed by model-name prefix, so a UM232H
        /// model becomes SmartCtrlMini, not UM232H. Larger devices are classed by the pin byte of
        /// their fourth sub-device. A null map, an unlisted prefix or byte, an unknown serial or a
        /// null handle gives Unknown.
        /// </summary>
        public DeviceType AutoDetectDeviceType(DeviceMap dm)
        {
            byte pinstates = 0;
            if (dm == null)
            {
                return DeviceType.Unknown;
            }
            if (dm.NumSubDevices <= 3)  //NOT Mixed I/O
            {
                if (dm.TTL_device_model.StartsWith("TTL232RG-VSW5V"))
                {
                    return DeviceType.JingaHi;
                }
                else if (dm.TTL_device_model.StartsWith("UM232H"))
                {
                    return DeviceType.SmartCtrlMini;
                }
                else if (dm.TTL_device_model.StartsWith("NI_"))
                {
                    return DeviceType.NI_Board;
                }
                return DeviceType.Unknown;
            }

            string serial = dm.SubdeviceSerialList[3];//index zero based but superport/SmartCtrl device has 4 devices
            if (!Devices.ContainsKey(serial))
            {
                return DeviceType.Unknown;
            }
            if (null == Devices[serial].Hardware)
            {
                return DeviceType.Unknown;
            }
            Devices[serial].Hardware.GetPinStates(ref pinstates);
            // Pin byte 1, 2 or 3 selects the type, and 255 is also treated as SuperPortInput.
            switch (pinstates)
            {
                case 1:
                    return DeviceType.SuperPortInput;
                case 2:
                    return DeviceType.SuperPortOutput;
                case 3:
                    return DeviceType.SmartCtrl;
                case 255://debug hardware
                    return DeviceType.SuperPortInput;
                default:
                    break;
            }
            return DeviceType.Unknown;
        }

        /// <summary>
        /// SuperPortOutput gets the SuperPort input table as well, so its inputs map like an input
        /// box; Unknown, UM232H, NI_Board and Ignored get the identity map.
        /// </summary>
        public static int[] GetInputMap(DeviceType dt)
        {
            switch (dt)
            {
                case DeviceType.SuperPortInput:
                    return virtualSuperPortInputToHardwareInputs;
                case DeviceType.SuperPortOutput:
                    return virtualSuperPortInputToHardwareInputs;
                case DeviceType.SmartCtrlMini:
                    return virtualSmartCtrlMiniMapToHardwareInputs;
                case DeviceType.SmartCtrl:
                    return virtualSmartCtrlMapToHardwareInputs;
                case DeviceType.JingaHi:
                    return virtualJingaHiMapToHardwareInputs;
                default:
                    break;
            }
            return virtualSameAsHardware;
        }

        /// <summary>
        /// SuperPortInput, JingaHi and UM232H get empty tables, so nothing is written to them;
        /// SuperPortOutput reuses the even-then-odd SuperPort order.
        /// </summary>
        public static int[] GetOutputMap(DeviceType dt)
        {
            switch (dt)
            {
                case DeviceType.SuperPortInput:
                    return virtualSuperPortInputToHardwareOutputs;
                case DeviceType.SuperPortOutput:
                    return virtualSuperPortInputToHardwareInputs;
                case DeviceType.SmartCtrlMini:
                    return virtualSmartCtrlMiniMapToHardwareOutputs;
                case DeviceType.SmartCtrl:
                    return virtualSmartCtrlMapToHardwareOutputs;
                case DeviceType.JingaHi:
                    return none;
                case DeviceType.UM232H:
                    return none;
                default:
                    break;
            }
            return virtualSameAsHardware;
        }

        // when successful, shortly after a detection scan, this function 
        //      populates the one dimensional virtualIO_States based on the hardware states of the detected devices.
        // The hardware devices may be SuperPort, SmartCtrl Mixed I/O or SmartCtrl MiniI/O ...,
        // UM232H since all devices use a common schematic, the domain can be rendered equal-length and standardized
        public bool CacheAndMapHardwareInputs()
        {
            // Becomes true only when a pin read fails. Boxes with no DeviceMap, Ignored boxes and
            // boxes with a null handle are skipped without changing the result, and their virtual
            // inputs keep their previous values.
            bool readFailed = false;//pessimistic
            // Blocking lock, so a poll cannot map against buffers that a running scan is still
            // rebuilding.
            lock (scanDevicesLockObject)
            {
                // Null until ScanDevices has allocated it; a status is recorded before returning
                // false.
                if (hardwareInputsTmp == null)
                {
                    FtStatus = FTDI.FT_STATUS.FT_OTHER_ERROR;//there was a scan, but no devices were found
                    return false;
                }
                byte hwCurrentstate = 0;
                // Snapshot taken before any SetState, so GetToggleOn and GetToggleOff compare this
                // poll with the previous one.
                VirtualInputsForAllBoxes.CopyCurrentToPrevious();//before changing everything...
                for (int virtB = 0; virtB < Preferences.NumBoxes; virtB++)
                {
                    // Box numbers run consecutively from Preferences.FirstBoxID; virtB is the
                    // zero-based index used in VirtualInputsForAllBoxes.
                    DeviceMap TTL_dev = DeviceDictionaryForm.GetDeviceMapFromBoxID(Preferences.FirstBoxID.AddOffset(virtB));

                    if (TTL_dev != null)
                    {
                        bool fInvert = true; //start with inverted channels(Superport, Smartctrl)
                        int[] inputMap = GetInputMap(TTL_dev.deviceType);
                        if (TTL_dev.deviceType != DeviceType.Ignored)
                        {
                            bool ErrorDetected = false;
                            bool ErrorSerialMissing = false;
                            // First pass: reads one pin byte per sub-device into
                            // hardwareInputsTmp[sbd]. A null serial leaves that slot at 0.
                            for (int sbd = 0; sbd < TTL_dev.NumSubDevices; sbd++)
                            {
                                string subSerialNumber = TTL_dev.SubdeviceSerialList[sbd];
                                if (subSerialNumber == null)
                                {
                                    hardwareInputsTmp[sbd] = 0;
                                    continue;
                                }
                                // A null handle stops reading this box and skips the mapping below
                                // without raising a new warning.
                                if (null == (Devices[subSerialNumber].Hardware))
                                {
                                    ErrorSerialMissing = true;
                                    break;
                                }
                                else
                                {
                                    FtStatus = Devices[subSerialNumber].Hardware.GetPinStates(ref hwCurrentstate);
                                    if (FtStatus == FTDI.FT_STATUS.FT_OK)
                                    {
                                        hardwareInputsTmp[sbd] = hwCurrentstate;
                                    }
                                    else//some failure
                                    {
                                        readFailed = true;//error condition, but want to continue other devices
                                        ErrorDetected = true;
                                        // The device's entry is removed from the detected
                                        // dictionary, and the cleanup below nulls all of its
                                        // handles.
                                        DeviceDictionaryForm.DetectedDeviceDictionary.Remove(TTL_dev.SerialMain);
                                        break;//skip other serial numbers from this device
                                    }
                                }
                            }
                            if (!ErrorSerialMissing)//don't make a new warning
                            {
                                if (ErrorDetected)
                                {
                                    //clean up nicely
                                    for (int sbd = 0; sbd < TTL_dev.NumSubDevices; sbd++)
                                    {
                                        string subSerialNumber = TTL_dev.SubdeviceSerialList[sbd];
                                        // Each sub-device handle of the failed device is closed
                                        // and set to null; AutoDetectDeviceType and this method
                                        // treat a null handle as unavailable.
                                        TTL_IO_DEVICE device = Devices[subSerialNumber];
                                        if (device.Hardware != null)
                                        {
                                            // Close errors are swallowed, so the loop still nulls
                                            // the remaining handles.
                                            try
                                            {
                                                device.Hardware.Close();
                                            }
                                            catch
                                            {
                                            }
                                            device.Hardware = null;
                                        }
                                    }
                                }
                                else
                                {
                                    switch (TTL_dev.deviceType)
                                    {
                                        case DeviceType.SuperPortInput:
                                        case DeviceType.SuperPortOutput:
                                        case DeviceType.SmartCtrlMini:
                                        case DeviceType.SmartCtrl:
                                            fInvert = true; // inverted logic
                                            break;
                                        case DeviceType.JingaHi:
                                            fInvert = false; // active High logic
                                            break;
                                        case DeviceType.NI_Board:
                                            fInvert = false; // active High logic
                                            break;
                                        default:
                                            fInvert = false; // active High logic
                                            break;
                                    }

                                    // Guards the loop below, which reads at most
                                    // MAX_TTL_INPUT_COUNT entries, so no map entry is silently
                                    // skipped.
                                    if (inputMap.Length > MAX_TTL_INPUT_COUNT)
                                    {
                                        throw (new Exception("Please update MAX_TTL_INPUT_COUNT"));
                                    }
                                    for (int virtI = 0; virtI < MAX_TTL_INPUT_COUNT; virtI++)
                                    {
                                        if (virtI >= inputMap.Length)
                                        {
                                            //make the indexes safe if the map gets longer for other reasons
                                            VirtualInputsForAllBoxes.SetState(virtB, virtI + 1, false);
                                            continue;
                                        }
                                        int hwI = inputMap[virtI];//hw index
                                        int sbd, bitI;//subDevice iteration
                                        // NI boards put every line on sub-device 0 with the bit
                                        // equal to the hardware index, which reaches bit 15
                                        // through the 16-entry identity map.
                                        if (TTL_dev.deviceType != DeviceType.NI_Board)
                                        {
                                            sbd = hwI / 8;
                                            bitI = (hwI % 8);
                                        }
                                        else
                                        {
                                            sbd = 0;
                                            bitI = hwI;
                                        }

                                        // A line whose bit lies on a sub-device this device lacks
                                        // is not written, so it keeps its previous state.
                                        if (sbd < TTL_dev.NumSubDevices)
                                        {
                                            if (fInvert)//"active low" logic invert this section
                                            {
                                                VirtualInputsForAllBoxes.SetState(virtB, virtI + 1, (hardwareInputsTmp[sbd] & mask[bitI]) == 0);
                                            }
                                            else
                                            {
                                                VirtualInputsForAllBoxes.SetState(virtB, virtI + 1, (hardwareInputsTmp[sbd] & mask[bitI]) > 0);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                return (!readFailed);
            }
        }

        // The function maps the virtual "one-dimensional" output bitstream for a "box" to
        // the appropriate hardware dimensionality (when from the FTDI) results relate to SuperPort, SmartCtrl Mixed I/O or SmartCtrl MiniI/O or UM232H
        public void WriteVirtualLinesToHardware()
        {
            // Only boxes whose virtual outputs changed since the last call are written, and
            // outputs are sent as stored, without the inversion applied to inputs. The change flag
            // is consumed even when the box has no DeviceMap, so such a change is not retried.
            for (int vBoxIndex = 0; vBoxIndex < Preferences.NumBoxes; vBoxIndex++)
            {
                int[] outputMap = null;
                if (VirtualOutputsForAllBoxes.AnyUncommittedChanges(vBoxIndex))
                {
                    DeviceMap TTL_dev = DeviceDictionaryForm.GetDeviceMapFromBoxID(Preferences.FirstBoxID.AddOffset(vBoxIndex));
                    if (TTL_dev != null)
                    {
                        bool[] needBumpThisSubDevice = new bool[TTL_dev.NumSubDevices];
                        outputMap = GetOutputMap(TTL_dev.deviceType);
                        if (outputMap != null)
                        {//0 = not applicable, such as SuperPortInput
                            if (outputMap.Length > 0)
                            {
                                // For example, SmartCtrl virtual output 1 is hardware 23, so
                                // sub-device 2, bit 7. The AND with (byte)(0xFFFF - 0x80), which
                                // is 0x7F, clears that bit, and the OR sets 0x80 if the line is
                                // on.
                                for (int vOutBit = 0; vOutBit < outputMap.Length; vOutBit++)
                                {
                                    int state = outputMap[vOutBit];
                                    int subB, mBit;
                                    if (TTL_dev.IsNI)//NI Devices, lump off and back
                                    {
                                        subB = 0;
                                        mBit = state;
                                    }
                                    else
                                    {
                                        subB = state / 8;
                                        mBit = state % 8;
                                    }
                                    // This uses break, not continue, so the first entry beyond the
                                    // sub-device count ends the loop, and any later entries are
                                    // not applied.
                                    if (subB >= TTL_dev.NumSubDevices)
                                    {
                                        break;//NI Devices can have unspecified dprts
                                    }
                                    // Records which sub-devices need a byte written, so untouched
                                    // sub-devices get no USB write.
                                    needBumpThisSubDevice[subB] = true;
                                    if (subB < TTL_dev.NumSubDevices)
                                    {
                                        hardwareOutputsTmp[subB] &= (byte)(0xFFFF - mask[mBit]);
                                        hardwareOutputsTmp[subB] |= (byte)(VirtualOutputsForAllBoxes.GetState(vBoxIndex, vOutBit + 1) ? mask[mBit] : 0);
                                    }
                                }

                                // One WriteByte per touched sub-device, sending the whole merged
                                // byte, including bits carried over from earlier writes.
                                for (int subB = 0; subB < TTL_dev.NumSubDevices; subB++)
                                {
                                    if (needBumpThisSubDevice[subB])
                                    {
                                        WriteByte(TTL_dev.SubdeviceSerialList[subB], (byte)hardwareOutputsTmp[subB]);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Per sub-device record; Hardware holds the open FTDI handle and is set to null after a failed
    /// read, which AutoDetectDeviceType and CacheAndMapHardwareInputs treat as unavailable.
    /// </summary>
    public class TTL_IO_DEVICE
    {
        public FTDI Hardware;
        public string ComPort;

        public FTDI.FT_DEVICE_INFO_NODE devInfo;
    }
}
