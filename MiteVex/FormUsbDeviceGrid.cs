/*
 * Lists the USB TTL devices that are present in an editable grid (station, channel count, device
 * type, serial) and saves the user's choices. MergeDevicesWithXmlAndPopulateGrid is the entry
 * point: it stores the scanner and the detected devices, loads the remembered map from XML, merges
 * each detected device into it, then redraws the grid. mergedDeviceMapDictionary, keyed by serial,
 * is the shared state. Most queries filter it by membership in DetectedDeviceDictionary, so
 * remembered devices that are absent are skipped. Saving copies grid edits back into the merged
 * map, sets hardware bit modes, writes the XML and raises a change event.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using System.Threading;
using MiteVex.Library;

namespace MiteVex
{
    public class FormUsbDeviceGrid : Form
    {  
        /// <summary>
        /// Scanner passed to MergeDevicesWithXmlAndPopulateGrid. Only AutoDetectDeviceTypes checks
        /// it for null; the merge, bit-mode, GUI-update and report paths dereference it, so that
        /// call must come first.
        /// </summary>
        private TTL_Devices USB;

        /// <summary>
        /// Indexes must match the order in which InitializeComponent adds the columns: BoxNumber,
        /// NumChannels, DeviceType, SerialNumber.
        /// </summary>
        const int COL_BOXNUM = 0;
        const int COL_NUMCHAN = 1;
        const int COL_DEVICE_TYPE = 2;
        const int COL_SERIAL = 3;

        /// <summary>
        /// Devices detected by the last scan, keyed by serial. Being a key here is what counts as
        /// present or installed throughout the form.
        /// </summary>
        public Dictionary<string, TTL_Devices.DeviceMap> DetectedDeviceDictionary;
        /// <summary>
        /// Remembered devices from the XML file plus every detected device, keyed by serial. Grid
        /// rows are built from it and it is written back on save.
        /// </summary>
        private Dictionary<string, TTL_Devices.DeviceMap> mergedDeviceMapDictionary = new Dictionary<string, TTL_Devices.DeviceMap>(); 
        /// <summary>
        /// Station number to device map, rebuilt by RecreateAssignedBoxesDictionary and read by
        /// FindFirstFreeBoxID.
        /// </summary>
        private Dictionary<int, TTL_Devices.DeviceMap> assignedDeviceDictionary = new Dictionary<int, TTL_Devices.DeviceMap>(); 

        private IContainer components;
        private DataGridView dataGridViewDeviceList;
        private Button buttonOK;
        private Button buttonCancel;
        private CheckBox checkBoxShowUninstalledDevices;
        private CheckBox checkBoxAutoDetect;
        private Button buttonRescanDevices;
        private CheckBox checkBoxShowComPort;
        private DataGridViewTextBoxColumn BoxNumber;
        private DataGridViewTextBoxColumn NumChannels;
        private DataGridViewComboBoxColumn DeviceType;
        private DataGridViewTextBoxColumn SerialNumber;

        /// <summary>
        /// Hooks the DataError handler before any rows exist. The station column is typed as int so
        /// sorting is numeric (9 before 10) rather than textual. The remembered-devices checkbox is
        /// hidden, so the grid shows only present devices that are not Ignored.
        /// </summary>
        public FormUsbDeviceGrid()
        {            
            InitializeComponent();

            dataGridViewDeviceList.DataError += dataGridViewDeviceList_DataError;
            dataGridViewDeviceList.Columns[COL_BOXNUM].ValueType = typeof(int);

            EventAggregatorPhys.USBDevicesChanged += EventAggregatorPhys_USBDevicesChanged;

            checkBoxShowUninstalledDevices.Enabled = false;
            checkBoxShowUninstalledDevices.Visible = false;
        }

        /// <summary>
        /// The event may be raised off the UI thread; PopulateGrid marshals itself through Invoke.
        /// </summary>
        void EventAggregatorPhys_USBDevicesChanged()
        {
            PopulateGrid();
        }

        /// <summary>
        /// Rebuilds the rows from the merged map. When auto-detect is on, detected types overwrite
        /// the stored types before the rows are built, so the grid shows them. Rows are then sorted
        /// by station.
        /// </summary>
        public void PopulateGrid()
        {
            if (InvokeRequired)
            {
                Invoke(new Action(() => { PopulateGrid();  } ));
                return;
            }

            dataGridViewDeviceList.Rows.Clear();

            if (checkBoxAutoDetect.Checked)
            {
                AutoDetectDeviceTypes();
            }

            SendDevicesToGrid(checkBoxShowUninstalledDevices.Checked, true);

            dataGridViewDeviceList.Sort(dataGridViewDeviceList.Columns[COL_BOXNUM], ListSortDirection.Ascending);
          
            TopMost = true;
            dataGridViewDeviceList.ClearSelection();
        }

        /// <summary>
        /// When a combo cell's value is not among its Items, the cell is reset to Unknown's
        /// description. SendDevicesToGrid always adds that item first, so the reset value is valid.
        /// </summary>
        void dataGridViewDeviceList_DataError(object sender, DataGridViewDataErrorEventArgs eventArgs)
        {
            // Here just to eliminate Illegal value errors...
            if (eventArgs.ColumnIndex == COL_DEVICE_TYPE)
            {
                DataGridViewComboBoxCell cell = (DataGridViewComboBoxCell)dataGridViewDeviceList.Rows[eventArgs.RowIndex].Cells[eventArgs.ColumnIndex];
                cell.Value = TTL_Devices.DeviceType.Unknown.ToDescription();
            }
        }

        public void MergeDevicesWithXmlAndPopulateGrid(TTL_Devices usb, Dictionary<string, TTL_Devices.DeviceMap> detectedDevices)
        {         
            if (InvokeRequired)
            {
                Invoke(new Action(() => { MergeDevicesWithXmlAndPopulateGrid(usb, detectedDevices); }));
                return;
            }

            USB = usb;
            DetectedDeviceDictionary = detectedDevices; // replaces any previous map

            dataGridViewDeviceList.Rows.Clear();

            try
            {
                // Any failure reading the file, such as a missing or malformed file, starts from
                // an empty map, so every detected device takes the auto-detect path in
                // MergeOneNewEntry.
                Xml.ReadXmlDictionary(out mergedDeviceMapDictionary, Preferences.XmlFTDI_MapFile);
            }
            catch { mergedDeviceMapDictionary = new Dictionary<string, TTL_Devices.DeviceMap>(); };

            // DetectedDeviceDictionary must be assigned before this loop, because UpdateBitModes
            // inside MergeOneNewEntry only touches serials found there.
            foreach (KeyValuePair<string, TTL_Devices.DeviceMap> detectedDevice in detectedDevices)
            {
                MergeOneNewEntry(detectedDevice.Key, detectedDevice.Value);
            }

            PopulateGrid();
        }

        /**
         * Merge a single previously-known device with the current one
         * Assumes that we are NOT in the middle of an auto-detect
         */
        public void MergeOneNewEntry(string serial, TTL_Devices.DeviceMap map)
        {
            // A known serial keeps its remembered station and type but takes fresh hardware info
            // from the new map through the GroupedDeviceInfo cast.
            if (mergedDeviceMapDictionary.ContainsKey(serial))
            {
                TTL_Devices.DeviceMap oldMap = mergedDeviceMapDictionary[serial];
                TTL_Devices.DeviceMap newMap = new TTL_Devices.DeviceMap(
                    oldMap.DevBoxID,
                    (GroupedDeviceInfo)map,
                    oldMap.deviceType
                );

                // apply the bit mode of the remembered device type
                UpdateBitModes(serial, newMap);

                mergedDeviceMapDictionary[serial] = newMap;
            }
            else
            {
                // auto detect one-off device
                TTL_Devices.DeviceType autoDetect = USB.AutoDetectDeviceType(map);
                // A serial never seen before gets no station and an auto-detected type.
                // CheckTTL_Assignments may later give it a station if it is JingaHi.
                TTL_Devices.DeviceMap newMap = new TTL_Devices.DeviceMap((BoxID)null, (GroupedDeviceInfo)map, autoDetect);

                mergedDeviceMapDictionary.Add(serial, newMap);

                UpdateBitModes(serial, newMap);
            }
        }

        /// <summary>
        /// Returns true for the first present device whose station matches the converted index.
        /// Unlike CountInstalledUSBDevices, Ignored devices count here.
        /// </summary>
        public bool DoesBoxHaveInstalledDevice(int boxIndex)
        {
            BoxID targetStation = Preferences.GetBoxIDFromIndex(boxIndex);
            foreach (var merged in mergedDeviceMapDictionary)
            {
                if (DetectedDeviceDictionary.ContainsKey(merged.Key) && merged.Value.DevBoxID == targetStation)
                {
                    return true;
                }
            }
            return false;            
        }

        /// <summary>
        /// Returns the first present device with that station in dictionary enumeration order, or
        /// null if none matches.
        /// </summary>
        public TTL_Devices.DeviceMap GetDeviceMapFromBoxID(BoxID boxNumber)
        {
            foreach (var merged in mergedDeviceMapDictionary)
            {
                if (DetectedDeviceDictionary.ContainsKey(merged.Key))
                {
                    var map = merged.Value;
                    if (map.DevBoxID == boxNumber)
                    {
                        return map;
                    }
                }
            }
            return null;
        }
   
        /// <summary>
        /// Counts devices that are both present and not Ignored; remembered devices that are absent
        /// are left out.
        /// </summary>
        public int CountInstalledUSBDevices()
        {
            int count = 0;
            foreach (var device in mergedDeviceMapDictionary)
            {
                if (DetectedDeviceDictionary.ContainsKey(device.Key)
                    && device.Value.deviceType != TTL_Devices.DeviceType.Ignored)
                {
                    count++;
                }
            }
            return count;

        }

        private void SendDevicesToGrid(bool includeUninstalled, bool includeNonBehavior)
        {
            dataGridViewDeviceList.Rows.Clear();

            foreach (var device in mergedDeviceMapDictionary)
            {
                // With includeUninstalled every merged entry is shown, Ignored ones included.
                // Otherwise only present, non-Ignored devices get a row.
                if (includeUninstalled
                    || ( DetectedDeviceDictionary.ContainsKey(device.Key) 
                      && device.Value.deviceType != TTL_Devices.DeviceType.Ignored )
                   )
                {
                    // device.Key is the serial number we know
                    int rowIndex = dataGridViewDeviceList.Rows.Add(
                        device.Value.DevBoxID,
                        device.Value.NumSubDevices * 8,
                        null, device.Key
                    );
                    // Each sub-device contributes 8 channels, so a device with 2 sub-devices shows
                    // 16. The combo lists Unknown and Ignored, then the types valid for that
                    // sub-device count. The value set below must be one of these, or DataError
                    // resets it to Unknown.
                    DataGridViewComboBoxCell cmbCell = (DataGridViewComboBoxCell)dataGridViewDeviceList.Rows[rowIndex].Cells[COL_DEVICE_TYPE];
                    cmbCell.Items.Add(TTL_Devices.DeviceType.Unknown.ToDescription());
                    cmbCell.Items.Add(TTL_Devices.DeviceType.Ignored.ToDescription());

                    cmbCell.Items.AddRange(TTL_Devices.GetPossibleDeviceTypeStrings(device.Value.NumSubDevices).ToArray());

                    if (checkBoxAutoDetect.Checked)
                    {
                        // Auto-detect, can't set cmb.
                        cmbCell.ReadOnly = true;
                    }

                    cmbCell.Value = device.Value.deviceType.ToDescription(); // device type ( enum value to string description )
                }
            }
        }

        private void AutoDetectDeviceTypes()
        {
            // Only present, non-Ignored devices are re-detected. An Unknown result keeps the
            // existing type. Changes are made in place on the merged map and are persisted only on
            // OK or when CheckTTL_Assignments assigns a station.
            if (USB == null) { return; } // edge case - invalid when demo mode on, 8-channel+ USB device plugged in. 

           
            foreach (var device in mergedDeviceMapDictionary)
            {
                // don't auto-detect devices not in our grid
                if (DetectedDeviceDictionary.ContainsKey(device.Key) && device.Value.deviceType != TTL_Devices.DeviceType.Ignored)
                {
                    TTL_Devices.DeviceType detectedType = USB.AutoDetectDeviceType(device.Value);
                    if (detectedType != TTL_Devices.DeviceType.Unknown) { device.Value.deviceType = detectedType; }
                }
            }
        }

        // Get changes the user made in the grid, update our current device map.
        private void UpdateGlobalDeviceDictionaryFromGrid()
        {
            // Rows whose serial is not in the merged map are skipped. Hardware info is copied from
            // the old map; only station and type come from the grid.
            int numRows = dataGridViewDeviceList.Rows.Count;

            for (int rowCount = 0; rowCount < numRows; rowCount++)
            {
                DataGridViewCellCollection cellCollection = dataGridViewDeviceList.Rows[rowCount].Cells;

                // Get the key for device map information, the serial number
                string serial = (String)cellCollection[COL_SERIAL].Value;

                if (mergedDeviceMapDictionary.ContainsKey(serial))
                {
                    // The station cell goes through ToString and int.Parse, so a null cell gives a
                    // null station. The type cell's description text is converted back to the
                    // enum.
                    TTL_Devices.DeviceMap oldMap = mergedDeviceMapDictionary[serial];

                    // Fetch information that has already been corrected
                    BoxID newStation = cellCollection[COL_BOXNUM].Value == null ? null : new BoxID(int.Parse(cellCollection[COL_BOXNUM].Value.ToString()));
                    String stringDeviceType = (String)cellCollection[COL_DEVICE_TYPE].Value;
                    TTL_Devices.DeviceType newDeviceType = stringDeviceType.GetValueFromDescription<TTL_Devices.DeviceType>();

                    // Create a device map to replace the old one. Copy some items from oldMap
                    TTL_Devices.DeviceMap newMap = new TTL_Devices.DeviceMap(
                        newStation, (GroupedDeviceInfo)oldMap, newDeviceType
                    );

                    mergedDeviceMapDictionary[serial] = newMap;
                }
            }
        }

        public void UpdateGUI_grid()
        {
            // For each row whose first sub-device has hardware, the index is station minus
            // FirstBoxID: station 5 with FirstBoxID 1 gives index 4. The main form gets the input
            // and output map lengths for that type. This assumes the station is set.
            int numRows = dataGridViewDeviceList.Rows.Count;
           
            List<int> mergedDeviceMapIndices = new List<int>();

            // A line for every device in the table
            for (int rowCount = 0; rowCount < numRows; rowCount++) {
          
                string serial = (String)dataGridViewDeviceList.Rows[rowCount].Cells[COL_SERIAL].Value;

                if (mergedDeviceMapDictionary.ContainsKey(serial))
                {
                    TTL_Devices.DeviceMap map = mergedDeviceMapDictionary[serial];
                    string firstSerial = map.SubdeviceSerialList[0];
                    if (firstSerial != null && USB.Devices[firstSerial].Hardware != null)
                    {
                        int index = map.DevBoxID.Value - Preferences.FirstBoxID.Value;
                        TTL_Devices.DeviceType deviceType = map.deviceType;
                        mergedDeviceMapIndices.Add(index);
                        EventAggregatorPhys.mainFormRef.UpdateGridNumberOfInputsAndOutputs(
                            index,
                            TTL_Devices.GetInputMap(deviceType).Length,
                            TTL_Devices.GetOutputMap(deviceType).Length
                        );
                    }
                }
            }

            // Every box index from 0 to NumBoxes-1 that was not reported above is set to 0 inputs
            // and 0 outputs, so stations without a device are cleared.
            for (int i = 0; i < Preferences.NumBoxes; i++) {
                if (!mergedDeviceMapIndices.Contains(i)) {
                    EventAggregatorPhys.mainFormRef.UpdateGridNumberOfInputsAndOutputs(i, 0, 0);
                }
            }
        }

        /// <summary>
        /// Includes present devices that have a station, Ignored ones too; devices with a null
        /// station are skipped. If two devices share a station, the first one enumerated is kept
        /// and a warning is shown for each later one.
        /// </summary>
        private void RecreateAssignedBoxesDictionary()
        {
            assignedDeviceDictionary.Clear();

            foreach (var merged in mergedDeviceMapDictionary)
            {
                if (DetectedDeviceDictionary.ContainsKey(merged.Key))
                {
                    if (merged.Value.DevBoxID == null)
                    {
                        continue;
                    }
                    if (assignedDeviceDictionary.ContainsKey(merged.Value.DevBoxID.Value))
                    {
                        Program.ModelessWarnings("Warning: two USB devices are assigned to same station. Please check USB configuration.");                      
                        continue;
                    }
                    assignedDeviceDictionary.Add(merged.Value.DevBoxID.Value, merged.Value);
                }
            }
        }

        /// <summary>
        /// Scans FirstBoxID through LastBoxID inclusive and returns the first station not in
        /// assignedDeviceDictionary, or -1 if all are taken. The dictionary must be current, so
        /// RecreateAssignedBoxesDictionary runs first.
        /// </summary>
        public int FindFirstFreeBoxID()
        {
            for (int i = Preferences.FirstBoxID.Value; i <= Preferences.LastBoxID.Value; i++)
            {
                if (!assignedDeviceDictionary.ContainsKey(i))
                    return i;
            }
            return -1;
        }


        /// <summary>
        /// Returns false when any present, non-Ignored device has a null or negative station and
        /// cannot be given one. A JingaHi device without a station gets the first free station.
        /// Because assignedDeviceDictionary is updated at once, a second one gets the next free
        /// station: with stations 1 and 2 taken in a range of 1 to 4, two such devices get 3 and 4.
        /// silent suppresses the message boxes.
        /// </summary>
        public bool CheckTTL_Assignments(bool silent)
        {
            RecreateAssignedBoxesDictionary();

            bool foundOne = false; // found an unstationed jinga-hi, assigned it

            bool checksOut = true;

            foreach (var merged in mergedDeviceMapDictionary)
            {
                if (DetectedDeviceDictionary.ContainsKey(merged.Key))
                {
                    var map = merged.Value;

                    if (map.deviceType == TTL_Devices.DeviceType.Ignored)
                    {
                        continue;
                    }

                    if (map.DevBoxID == null || map.DevBoxID.Value < 0)
                    {
                        if (map.deviceType == TTL_Devices.DeviceType.JingaHi)
                        {
                            int freeBoxIndex = FindFirstFreeBoxID();
                            if (freeBoxIndex < 0)
                            {
                                if (!silent)
                                {
                                    MessageBox.Show("Found possible Jinga Hi TTL interface, but there is no available station to assign it to.");
                                }
                                checksOut = false;
                                continue;
                            }

                            map.DevBoxID = new BoxID(freeBoxIndex);
                            assignedDeviceDictionary[freeBoxIndex] = map;

                            if (!silent)
                            {
                                MessageBox.Show("Congratulations: Found Jinga Hi TTL interface, and assigned it to station " + freeBoxIndex.ToString());
                            }

                            foundOne = true;
                        }
                        else
                        {
                            checksOut = false;
                            continue;
                        }
                    }
                }
            }

            // An automatic assignment is shown in the grid, then applied and saved the same way as
            // the OK button.
            if (foundOne)
            {
                PopulateGrid();
                callThisAfterUpdatingGlobalDeviceDictionary();
            }

            return checksOut;
        }

        /// <summary>
        /// Lists present devices only. Each listed device must have a station and a USB entry for
        /// its first sub-device serial. Rebuilding the assignments first also shows any
        /// duplicate-station warnings.
        /// </summary>
        public string GetDeviceMapString()
        {
            RecreateAssignedBoxesDictionary();

            string outString = "\n\nList of TTL devices:\n";

            foreach (var merged in mergedDeviceMapDictionary)
            {
                if (DetectedDeviceDictionary.ContainsKey(merged.Key))
                {
                    var map = merged.Value;

                    outString += ("Device Name: " + map.TTL_device_model
                        + "\tDevice Type: " + map.deviceType.ToString()
                        + "\tStation: " + map.DevBoxID.Value.ToString()
                        + "\tCOM port: " + USB.Devices[map.SubdeviceSerialList[0]].ComPort
                        + "\n");
                }
            }

            return outString + "\n";
        }

        /// <summary>
        /// Order: hardware bit modes are applied, then the map is written to the XML file that
        /// MergeDevicesWithXmlAndPopulateGrid reads, then subscribers are notified.
        /// </summary>
        private void callThisAfterUpdatingGlobalDeviceDictionary()
        {
            UpdateBitModes();
            Xml.WriteDictionaryToXml<TTL_Devices.DeviceMap>(mergedDeviceMapDictionary, Preferences.XmlFTDI_MapFile);
            EventAggregatorPhys.OnTTL_DevicesChanged();  
        }

        /// <summary>
        /// Grid edits reach the merged map only here. Hiding instead of closing keeps the instance
        /// and its state for reuse.
        /// </summary>
        private void buttonOK_Click(object sender, EventArgs e)
        {
            // write changes to settings        
            UpdateGlobalDeviceDictionaryFromGrid();
            callThisAfterUpdatingGlobalDeviceDictionary();

            DialogResult = DialogResult.OK;

            //note: do not call Properties.Settings.Default.Save(); here, as that affects other parameters unrelated to this settings form...
            this.Hide();
        }

        /// <summary>
        /// Acts only on present devices. Each listed type sends a fixed mask, or for SmartCtrl a
        /// four-byte array, for its sub-devices. Any other type, including Unknown and Ignored,
        /// leaves the hardware unchanged.
        /// </summary>
        void UpdateBitModes(string serial, TTL_Devices.DeviceMap map)
        {
            if (DetectedDeviceDictionary.ContainsKey(serial)) {
                switch (map.deviceType)
                {
                    default:
                        return;
                    case TTL_Devices.DeviceType.SmartCtrlMini:
                        USB.SetBitMode(map.SubdeviceSerialList, 0b0001_0111);
                        break;
                    case TTL_Devices.DeviceType.SmartCtrl:
                        USB.SetBitMode(map.SubdeviceSerialList, new byte[] { 0xFF, 0x00, 0xFF, 0x00 });
                        break;
                    case TTL_Devices.DeviceType.SuperPortInput:
                        USB.SetBitMode(map.SubdeviceSerialList, 0b0000_0000);
                        break;
                    case TTL_Devices.DeviceType.SuperPortOutput:
                        USB.SetBitMode(map.SubdeviceSerialList, 0b1111_1111);
                        break;
                    case TTL_Devices.DeviceType.JingaHi:
                        USB.SetBitMode(map.SubdeviceSerialList, 0b0000_0000);
                        break;
                    case TTL_Devices.DeviceType.UM232H:
                        USB.SetBitMode(map.SubdeviceSerialList, 0b0000_0000);
                        break;
                }
            }
        }

        /// <summary>
        /// Walks every merged entry; absent devices are filtered out by the overload.
        /// </summary>
        private void UpdateBitModes()
        {
            foreach (KeyValuePair<string, TTL_Devices.DeviceMap> kv in mergedDeviceMapDictionary)
            {
                UpdateBitModes(kv.Key, kv.Value);
            }
        }

        // Handler for form closing event
        private void ShowDevices_FormClosing(object sender, FormClosingEventArgs e)
        {
            // During application shutdown the close goes ahead; at any other time the form
            // survives for the next time it is shown.
            if (Program.ShuttingDown) { return; }

            // Instead of closing, just hide the form
            e.Cancel = true; // Prevent the form from closing
            this.Hide(); // Hide the form                         
        }

        /// <summary>
        /// Grid edits are not copied back, but changes made directly to the merged map by
        /// auto-detect or CheckTTL_Assignments remain.
        /// </summary>
        private void buttonCancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            this.Hide();

        }

        private void checkBoxShowUninstalledDevices_CheckedChanged(object sender, EventArgs e)
        {
            PopulateGrid();
        }

        private void checkBoxAutoDetect_CheckedChanged(object sender, EventArgs e)
        {
            PopulateGrid();            
        }

        /// <summary>
        /// Waits briefly, then rescans silently without forcing, and rebuilds the grid from the
        /// current merged map.
        /// </summary>
        private void buttonRescanDevices_Click(object sender, EventArgs e)
        {
            Thread.Sleep(100);

            USB.ScanDevices( // scan ftdi_spi, com ports
                true, // silent
                false // force
            );

            PopulateGrid();
        }

        private void dataGridViewDeviceList_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
        }

        private void checkBoxShowComPort_CheckedChanged(object sender, EventArgs e)
        {
            PopulateGrid();
        }

        private void dataGridViewDeviceList_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            // The type combo is read-only while auto-detect is on; this message tells the user
            // why.
            if (e.ColumnIndex == COL_DEVICE_TYPE && checkBoxAutoDetect.Checked)
            {
                MessageBox.Show("Please turn off \"Autodetect Device Type\" if you want to change the device type");
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout. The order in which columns are added defines the COL_ constants.
        /// Auto-detect starts checked, so the first PopulateGrid auto-detects types. Channels and
        /// serial are read-only, and the station column uses N0 formatting.
        /// </summary>
        private void InitializeComponent()
        {
            DataGridViewCellStyle boxNumberCellStyle = new DataGridViewCellStyle();
            this.dataGridViewDeviceList = new DataGridView();
            this.buttonOK = new Button();
            this.buttonCancel = new Button();
            this.checkBoxShowUninstalledDevices = new CheckBox();
            this.checkBoxAutoDetect = new CheckBox();
            this.buttonRescanDevices = new Button();
            this.checkBoxShowComPort = new CheckBox();
            this.BoxNumber = new DataGridViewTextBoxColumn();
            this.NumChannels = new DataGridViewTextBoxColumn();
            this.DeviceType = new DataGridViewComboBoxColumn();
            this.SerialNumber = new DataGridViewTextBoxColumn();
            ((ISupportInitialize)(this.dataGridViewDeviceList)).BeginInit();
            this.SuspendLayout();
            // 
            // dataGridViewDeviceList
            // 
            this.dataGridViewDeviceList.AllowUserToAddRows = false;
            this.dataGridViewDeviceList.AllowUserToDeleteRows = false;
            this.dataGridViewDeviceList.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            this.dataGridViewDeviceList.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dataGridViewDeviceList.Columns.AddRange(new DataGridViewColumn[] {
                this.BoxNumber,
                this.NumChannels,
                this.DeviceType,
                this.SerialNumber});
            this.dataGridViewDeviceList.Dock = DockStyle.Top;
            this.dataGridViewDeviceList.Location = new Point(0, 0);
            this.dataGridViewDeviceList.Name = "dataGridViewDeviceList";
            this.dataGridViewDeviceList.RowHeadersVisible = false;
            this.dataGridViewDeviceList.Size = new Size(431, 236);
            this.dataGridViewDeviceList.TabIndex = 0;
            this.dataGridViewDeviceList.CellContentClick += new DataGridViewCellEventHandler(this.dataGridViewDeviceList_CellContentClick);
            this.dataGridViewDeviceList.CellValueChanged += new DataGridViewCellEventHandler(this.dataGridViewDeviceList_CellValueChanged);
            // 
            // buttonOK
            // 
            this.buttonOK.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.buttonOK.Location = new Point(265, 282);
            this.buttonOK.Name = "buttonOK";
            this.buttonOK.Size = new Size(84, 23);
            this.buttonOK.TabIndex = 1;
            this.buttonOK.Text = "Save changes";
            this.buttonOK.UseVisualStyleBackColor = true;
            this.buttonOK.Click += new EventHandler(this.buttonOK_Click);
            // 
            // buttonCancel
            // 
            this.buttonCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.buttonCancel.Location = new Point(355, 282);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new Size(64, 23);
            this.buttonCancel.TabIndex = 2;
            this.buttonCancel.Text = "Cancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            this.buttonCancel.Click += new EventHandler(this.buttonCancel_Click);
            // 
            // checkBoxShowUninstalledDevices
            // 
            this.checkBoxShowUninstalledDevices.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.checkBoxShowUninstalledDevices.AutoSize = true;
            this.checkBoxShowUninstalledDevices.Location = new Point(13, 265);
            this.checkBoxShowUninstalledDevices.Name = "checkBoxShowUninstalledDevices";
            this.checkBoxShowUninstalledDevices.Size = new Size(258, 17);
            this.checkBoxShowUninstalledDevices.TabIndex = 3;
            this.checkBoxShowUninstalledDevices.Text = "Show Remembered Devices (even if not present)";
            this.checkBoxShowUninstalledDevices.UseVisualStyleBackColor = true;
            this.checkBoxShowUninstalledDevices.CheckedChanged += new EventHandler(this.checkBoxShowUninstalledDevices_CheckedChanged);
            // 
            // checkBoxAutoDetect
            // 
            this.checkBoxAutoDetect.AutoSize = true;
            this.checkBoxAutoDetect.Checked = true;
            this.checkBoxAutoDetect.CheckState = CheckState.Checked;
            this.checkBoxAutoDetect.Location = new Point(13, 242);
            this.checkBoxAutoDetect.Name = "checkBoxAutoDetect";
            this.checkBoxAutoDetect.Size = new Size(152, 17);
            this.checkBoxAutoDetect.TabIndex = 4;
            this.checkBoxAutoDetect.Text = "Auto Detect Device Types";
            this.checkBoxAutoDetect.UseVisualStyleBackColor = true;
            this.checkBoxAutoDetect.CheckedChanged += new EventHandler(this.checkBoxAutoDetect_CheckedChanged);
            // 
            // buttonRescanDevices
            // 
            this.buttonRescanDevices.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.buttonRescanDevices.AutoSize = true;
            this.buttonRescanDevices.Location = new Point(313, 253);
            this.buttonRescanDevices.Name = "buttonRescanDevices";
            this.buttonRescanDevices.Size = new Size(106, 23);
            this.buttonRescanDevices.TabIndex = 5;
            this.buttonRescanDevices.Text = "Rescan Devices";
            this.buttonRescanDevices.UseVisualStyleBackColor = true;
            this.buttonRescanDevices.Click += new EventHandler(this.buttonRescanDevices_Click);
            // 
            // checkBoxShowComPort
            // 
            this.checkBoxShowComPort.AutoSize = true;
            this.checkBoxShowComPort.Location = new Point(13, 288);
            this.checkBoxShowComPort.Name = "checkBoxShowComPort";
            this.checkBoxShowComPort.Size = new Size(99, 17);
            this.checkBoxShowComPort.TabIndex = 6;
            this.checkBoxShowComPort.Text = "Show Com Port";
            this.checkBoxShowComPort.UseVisualStyleBackColor = true;
            this.checkBoxShowComPort.Visible = false;
            this.checkBoxShowComPort.CheckedChanged += new EventHandler(this.checkBoxShowComPort_CheckedChanged);
            // 
            // BoxNumber
            // 
            boxNumberCellStyle.Format = "N0";
            boxNumberCellStyle.NullValue = null;
            this.BoxNumber.DefaultCellStyle = boxNumberCellStyle;
            this.BoxNumber.FillWeight = 52.13379F;
            this.BoxNumber.HeaderText = "Station#";
            this.BoxNumber.Name = "BoxNumber";
            // 
            // NumChannels
            // 
            this.NumChannels.FillWeight = 58.24998F;
            this.NumChannels.HeaderText = "Channels";
            this.NumChannels.Name = "NumChannels";
            this.NumChannels.ReadOnly = true;
            // 
            // DeviceType
            // 
            this.DeviceType.FillWeight = 143.4625F;
            this.DeviceType.HeaderText = "DeviceType";
            this.DeviceType.Name = "DeviceType";
            // 
            // SerialNumber
            // 
            this.SerialNumber.FillWeight = 85.1385F;
            this.SerialNumber.HeaderText = "Serial #";
            this.SerialNumber.Name = "SerialNumber";
            this.SerialNumber.ReadOnly = true;
            // 
            // FormUsbDeviceGrid
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(431, 311);
            this.Controls.Add(this.checkBoxShowComPort);
            this.Controls.Add(this.buttonRescanDevices);
            this.Controls.Add(this.checkBoxAutoDetect);
            this.Controls.Add(this.checkBoxShowUninstalledDevices);
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.buttonOK);
            this.Controls.Add(this.dataGridViewDeviceList);
            this.Name = "FormUsbDeviceGrid";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "ShowDevices";
            this.FormClosing += new FormClosingEventHandler(this.ShowDevices_FormClosing);
            ((ISupportInitialize)(this.dataGridViewDeviceList)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }  
}
