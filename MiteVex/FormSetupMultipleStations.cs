/*
 * Lets the user map acquisition devices to numbered recording stations in a grid, choose how many
 * stations there are, and pick a default experiment type, then commits the result to a shared
 * station map. The device list arrives through PopulateAvailableList and is kept as
 * availableDeviceListRef, whose positions match the list box rows. PopulateGridFromExistingMap
 * sizes localDaqMap to the spinner value, and UpdateGridFromMap gives the grid one row per
 * station, each drawn by SetRow. The assign, deassign and auto buttons edit localDaqMap only. Each
 * time the form is shown, SetStartingState reloads from Preferences and globalDaqMap; OK copies
 * the local map back and stores the experiment type.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using MiteVex.DataStructures;

// ReSharper disable once CheckNamespace
namespace MiteVex
{
    /// <summary>
    /// Edits made in this dialog go to localDaqMap; globalDaqMap is written only when OK is
    /// pressed, so Cancel leaves the saved station map untouched.
    /// </summary>
    internal class FormSetupMultipleStations : Form
    {
        /// <summary>
        /// Set by PopulateAvailableList. An int index gives the entry for a list box row, and a
        /// descriptor index gives the device a station uses, which SetRow and the removal code
        /// depend on.
        /// </summary>
        private DaqDict availableDeviceListRef;
        /// <summary>
        /// Created on the first grid fill with one slot per station. A null slot means the station
        /// has no device, which is what the Deassign button's enabled state tests.
        /// </summary>
        private DaqMap localDaqMap;
        private readonly DaqMap globalDaqMap;

        /// <summary>
        /// Public so the caller can read it after the dialog closes. The spinner handler and the
        /// assign, deassign and auto-assign actions set it, and SetStartingState clears it.
        /// </summary>
        public bool anyChanges = false;
        /// <summary>
        /// Win32 edit control message for tab stops. wParam carries the number of entries and
        /// lParam points at the first entry.
        /// </summary>
        private const uint EM_SETTABSTOPS = 0xCB;

        /// <summary>
        /// Sends EM_SETTABSTOPS with a count of 1, which sets one uniform tab stop in dialog units.
        /// Only a single-element array is sent. Reading box.Handle creates the window handle if it
        /// does not exist yet.
        /// </summary>
        private static void SetTabs(TextBox box, uint[] tabStops)
        {
            if ((tabStops == null) || (tabStops.Length == 0))
                return;

            if (tabStops.Length == 1)
            {
                NativeMethods.SendMessage(box.Handle, EM_SETTABSTOPS, (IntPtr) 1, ref tabStops[0]);
            }

            // Repaints so the new tab stop shows in text that is already present.
            box.Invalidate();
        }

        /// <summary>
        /// Guards numericUpDownNumEphysBoxes_ValueChanged. Because the field is readonly, it can be
        /// set only while the constructor runs.
        /// </summary>
        readonly bool programmaticChange;

        /// <summary>
        /// Holds the one P/Invoke declaration. lParam is passed by ref, so the native call receives
        /// a pointer to the caller's array element.
        /// </summary>
        static class NativeMethods
        {
            [DllImport("user32.dll", EntryPoint = "SendMessage")]
            public static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, ref uint lParam);
        }

        /// <summary>
        /// These indexes follow the column order in InitializeComponent; column 0 is the station
        /// number.
        /// </summary>
        const int COL_SHORT_NAME = 1;
        const int COL_NUM_CHANNELS = 2;
        const int COL_MAX_SAMPLE_RATE = 3;
        const int COL_PREAMP_GAIN = 4;
        const int COL_DESCRIPTION = 5;

        /// <summary>
        /// The keys are combo box indexes, so this order must match the items in
        /// comboBoxFileformat.
        /// </summary>
        readonly Dictionary<int, ClassLibraryShared.DataStructuresBase.FileFormats> fileFormatMenu =
                            new Dictionary<int, ClassLibraryShared.DataStructuresBase.FileFormats>()
        {
            {0, ClassLibraryShared.DataStructuresBase.FileFormats.PLX},
            {1, ClassLibraryShared.DataStructuresBase.FileFormats.CSV}
        };

        /// <summary>
        /// Builds the controls, fixes the grid's resize and reorder behaviour, and sets the info
        /// box tab stop. It then loads the device list, which fills the grid from the global map
        /// and creates localDaqMap.
        /// </summary>
        public FormSetupMultipleStations(DaqMap _globalMap, DaqDict devList)
        {
            // Must come first, because every control used below is created here.
            InitializeComponent();
            globalDaqMap = _globalMap;
            dataGridViewChamberMap.ColumnHeadersHeightSizeMode =
                           DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            dataGridViewChamberMap.AllowUserToAddRows = false;
            dataGridViewChamberMap.AllowUserToOrderColumns = false;
            textBoxDeviceInfo.WordWrap = false;
            // 160 dialog units is 40 average character widths, since one horizontal dialog unit is
            // a quarter of the average character width.
            SetTabs(textBoxDeviceInfo, new uint[] { 160 });
            // Selecting index 0 raises comboBoxFileformat_SelectedIndexChanged. Index 0 maps to
            // PLX, so no message box appears.
            comboBoxFileformat.SelectedIndex = 0;
            // Stops the ValueChanged handler from applying the free-version limit and rebuilding
            // the grid before the device list exists.
            programmaticChange = true;
            // The spinner keeps the NumericUpDown default range of 0 to 100, so a stored count
            // outside that range makes this assignment throw.
            numericUpDownNumEphysBoxes.Value = Preferences.NumBoxes;
            programmaticChange = false;
            // This must follow the spinner assignment, because the grid rebuild it triggers sizes
            // the local map and the rows from the spinner value.
            PopulateAvailableList(devList);
            splitContainer2.Visible = true;
        }

        /// <summary>
        /// Resets every control from saved state. The VisibleChanged handler calls it on each show,
        /// and it expects localDaqMap to exist already from the constructor's grid fill.
        /// </summary>
        public void SetStartingState()
        {
            // The assert fires only in debug builds. Release builds recover by creating a fresh
            // map.
            Debug.Assert(localDaqMap != null);

            if (localDaqMap == null)
            {
                Debug.WriteLine("Bad call to set starting state: localDaqMap == null");
                this.localDaqMap = new DaqMap(Preferences.NumBoxes);
            }

            // The local map only grows here. PopulateGridFromExistingMap later resizes it to the
            // spinner value either way.
            if (Preferences.NumBoxes > localDaqMap.DaqBoxDescriptorArray.Length)
            {
                localDaqMap.Resize(Preferences.NumBoxes);
            }
            // Unchecking turns bank splitting for 32-input NI-DAQ boards back on for the next
            // assign or auto-assign.
            checkBoxUseAllChannelsPerBox.Checked = false;
            // The flag is true only inside the constructor, so this assignment runs the
            // ValueChanged handler if the value differs. That handler marks a change and rebuilds
            // the grid from the local map before the reload from the global map below.
            numericUpDownNumEphysBoxes.Value = Preferences.NumBoxes;
            SetTabs(textBoxDeviceInfo, new uint[] { 160 });
            // Runs after the spinner update, so the local map and the rows already match the saved
            // station count when the saved map is reloaded into them.
            PopulateGridFromExistingMap(false);
            // Any experiment type not named in these cases leaves the radio buttons as they were.
            switch(Preferences.GetExperimentType())
            {
                case Preferences.ExperimentType.Spike:
                    radioButtonSpikeRecordings.Checked = true;
                    break;
                case Preferences.ExperimentType.EEG_LFP:
                case Preferences.ExperimentType.EEG_sleep:
                    radioButtonEEG_LFP.Checked = true;
                    break;
                case Preferences.ExperimentType.None:
                    radioButtonNone.Checked = true;
                    break;
            }
            // This reset comes last because the spinner assignment above can set anyChanges
            // through its handler.
            anyChanges = false;
        }

        /**************************************/
        /******* editing form controls ********/
        /**************************************/

        private void buttonOK_Click(object sender, EventArgs e)
        {
            // The spinner value, not the stored preference, decides how many stations are saved.
            int NumBoxes = (int)numericUpDownNumEphysBoxes.Value;
            // The local map holds one slot per station. Returning here, before anything is saved,
            // keeps the dialog open and leaves the saved settings for a later Cancel.
            if (localDaqMap.CountDevicesInUse() == 0 && !radioButtonNone.Checked)
            {
                MessageBox.Show("You did not select any electrophysiological devices. Please select a device," +
                                " or change experiment type to \"None\".");
                return;
            }
            // The preference and the map copy both take the spinner value, so the saved count and
            // the copied stations come from the same number.
            Preferences.NumBoxes = NumBoxes;
            CopyLocalMapToGlobalMap(NumBoxes);
            globalDaqMap.saveFileFormat = fileFormatMenu[comboBoxFileformat.SelectedIndex];
            if (comboBoxFileformat.SelectedIndex < 0)
                comboBoxFileformat.SelectedIndex = 0;
            // Runs after the map copy. It may reset and save the channel configuration through the
            // DAQ manager.
            SetExperimentType();
            // Reports OK to the code that opened the dialog before it closes.
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Copies the descriptors for stations 0 to NumBoxes - 1 one at a time through SetDevice.
        /// The local map must have at least NumBoxes slots; PopulateGridFromExistingMap resizes it
        /// to the spinner value each time the grid is filled.
        /// </summary>
        private void CopyLocalMapToGlobalMap(int NumBoxes)
        {
            // The global map is cleared first so no station beyond NumBoxes keeps an old device.
            globalDaqMap.Clear(NumBoxes);

            for (int BoxIndex = 0; BoxIndex < NumBoxes; BoxIndex++)
            {
                DaqMap.DaqBoxDescriptor currDaqDesc = localDaqMap.GetDeviceFromBoxIndex(BoxIndex);
                globalDaqMap.SetDevice(BoxIndex, currDaqDesc);
            }
        }

        // ReSharper disable once AnnotateCanBeNullParameter
        public void PopulateAvailableList(DaqDict deviceList)
        {
            // Clearing first keeps list rows one-to-one with the dictionary entries added below.
            listBoxDevices.Items.Clear();
            availableDeviceListRef = deviceList;
            foreach (ADBoardCollection.DeviceInfo devInfo in availableDeviceListRef)
            {
                string displayStr;
                // Null entries still get a list line, so list box indexes stay aligned with
                // availableDeviceListRef.
                if (devInfo == null)
                {
                    displayStr = "Unknown device - hardware not installed";
                }
                else
                {
                    displayStr = devInfo.DeviceShortName;
                    // A sub type adds a suffix. For example, short name "Board" with sub type "X"
                    // is listed as "Board, (X)".
                    if (devInfo.DevSubTypeName.Length > 0)
                    {
                        displayStr += ", (" + devInfo.DevSubTypeName + ")";
                    }
                }
                listBoxDevices.Items.Add(displayStr);
            }
            // The grid is then refilled from the saved map. On the first call this also creates
            // localDaqMap.
            PopulateGridFromExistingMap(false);
        }

        /// <summary>
        /// Sizes localDaqMap to the spinner value, reloads it from globalDaqMap when useLocal is
        /// false, then redraws every row and the button states. The constructor's list fill,
        /// SetStartingState and the spinner handler call it.
        /// </summary>
        public void PopulateGridFromExistingMap(bool useLocal)
        {
            if (localDaqMap == null)
            {
                // The first call creates the map at the spinner size, so the resize test below
                // then has nothing to do.
                localDaqMap = new DaqMap((int)numericUpDownNumEphysBoxes.Value);
            }

            int NumBoxes = (int)numericUpDownNumEphysBoxes.Value;
            if (NumBoxes != localDaqMap.DaqBoxDescriptorArray.Length)
            {
                // Runs before the loop, so localDaqMap has a slot for every BoxIndex that
                // SetDevice writes below.
                localDaqMap.Resize(NumBoxes);
            }

            // With useLocal true, the edits in progress survive a change in station count. With
            // false, they are replaced by the saved map.
            DaqMap currMap = useLocal ? localDaqMap : globalDaqMap;
            DaqMap.DaqBoxDescriptor[] currMapArr = currMap.DaqBoxDescriptorArray;
            // With useLocal true this loop writes nothing. The local map stays as edited, and only
            // the rows are redrawn.
            for (int BoxIndex = 0; BoxIndex < NumBoxes; BoxIndex++)
            {
                DaqMap.DaqBoxDescriptor currDaqDesc;
                // The source map may be shorter than the station count; the extra stations are
                // shown empty.
                if (BoxIndex < currMapArr.Length)
                    currDaqDesc = currMapArr[BoxIndex];
                else
                    currDaqDesc = null;

                // Loading from the global map stores unassigned descriptors as null. Null is what
                // the Deassign button and its enabled state test for.
                if (!useLocal)
                {
                    if (currDaqDesc != null && !currDaqDesc.IsUnassigned())
                        localDaqMap.SetDevice(BoxIndex, currDaqDesc);
                    else
                        localDaqMap.SetDevice(BoxIndex, null);
                }
            }
            // For a reload, the rows are drawn from the saved map itself. Its unassigned
            // descriptors show as dashes through the IsUnassigned test in SetRow.
            UpdateGridFromMap(currMap);
            SetButtonEnabledStates();
        }
        
        /// <summary>
        /// Fills one grid row in one of three ways. Dashes are shown when the map has no
        /// descriptor, or an unassigned one, at boxIndex. "Hardware missing" is shown when the
        /// device is absent from the device list. Otherwise the full device details appear, with
        /// the gain read from a running board that has the same instance index.
        /// </summary>
        public void SetRow(int boxIndex, DaqMap map)
        {
            // The row must already exist; UpdateGridFromMap adds the missing rows before calling
            // here.
            DataGridViewRow row = dataGridViewChamberMap.Rows[boxIndex];
            DaqMap.DaqBoxDescriptor paramsForCurrentBox = null;
            ADBoardCollection.DeviceInfo deviceInfo = null;
            if (map != null)
            {
                if (boxIndex >= map.DaqBoxDescriptorArray.Length)
                    paramsForCurrentBox = null;
                else
                {
                    paramsForCurrentBox = map.DaqBoxDescriptorArray[boxIndex];
                    // A null result means the mapped device is not in the current hardware list,
                    // which shows as "Hardware missing" below.
                    deviceInfo = availableDeviceListRef[paramsForCurrentBox];
                }
            }

            if (map == null || paramsForCurrentBox == null || paramsForCurrentBox.IsUnassigned())
            {
                row.Cells[COL_SHORT_NAME].Value = "---";
                row.Cells[COL_NUM_CHANNELS].Value = "---";
                row.Cells[COL_MAX_SAMPLE_RATE].Value = "---";
                row.Cells[COL_PREAMP_GAIN].Value = "---";
                row.Cells[COL_DESCRIPTION].Value = "---";
            }
            else if (deviceInfo == null)
            {
                row.Cells[COL_SHORT_NAME].Value = "Hardware missing";
                row.Cells[COL_NUM_CHANNELS].Value = paramsForCurrentBox.NumChannels;
                row.Cells[COL_MAX_SAMPLE_RATE].Value = "---";
                row.Cells[COL_PREAMP_GAIN].Value = "---";
                row.Cells[COL_DESCRIPTION].Value = "Missing device '" + paramsForCurrentBox.UniqueID +
                                "'. Is it unplugged?";
            }
            else
            {
                ADBoard b = null;
                // Without a board list no board is matched, and the gain column shows dashes.
                if (EventAggregatorPhys.boardList != null)
                {
                    // A negative instance index means the descriptor is not bound to a running
                    // board, so no gain is shown.
                    if (paramsForCurrentBox.GetDeviceInstanceIndex() >= 0)
                    {
                        PhysicalUnitInfo testInfo =
                                      EventAggregatorPhys.daqManager.ChannelConfig.PhysicalChannelInfoArray[paramsForCurrentBox.GetDeviceInstanceIndex()][0];
                        // Takes the first board whose deviceInstance equals the descriptor's
                        // instance index, skipping null entries.
                        foreach (ADBoard board in EventAggregatorPhys.boardList)
                        {
                            if ((board != null) &&
                                (board.deviceInstance == paramsForCurrentBox.GetDeviceInstanceIndex()))
                            {
                                b = board;
                                break;
                            }
                        }
                    }
                }
                
                string names = deviceInfo.DeviceShortName;
                if (paramsForCurrentBox.BankMode)
                {
                    // Drops the last character of the short name and appends the bank, closing
                    // with ')'. For example, "Board (A)" in bank 1 becomes "Board (A, bank 1)".
                    names = names.Substring(0, names.Length - 1) + ", bank " + paramsForCurrentBox.Bank + ")";
                }
                row.Cells[COL_SHORT_NAME].Value = names;
                row.Cells[COL_NUM_CHANNELS].Value = paramsForCurrentBox.NumChannels;
                row.Cells[COL_MAX_SAMPLE_RATE].Value = deviceInfo.GuessSampleRate;
                row.Cells[COL_PREAMP_GAIN].Value = (b == null) ? "---" : b.GetPreampGain(boxIndex).ToString();
                // Gain cells are editable only for NI-DAQ boards.
                row.Cells[COL_PREAMP_GAIN].ReadOnly = !deviceInfo.IsNiDAQ();
                string stationDescriptionStr = deviceInfo.DeviceDescription;
                // A null sub type is allowed here, and an empty one adds nothing to the
                // description.
                if (deviceInfo.DevSubTypeName != null)
                {
                    if (deviceInfo.DevSubTypeName.Length > 0)
                        stationDescriptionStr += ", " + deviceInfo.DevSubTypeName;
                }
                row.Cells[COL_DESCRIPTION].Value = stationDescriptionStr;
            }
        }

        /// <summary>
        /// Rebuilds localDaqMap from scratch. It walks the enabled devices in list order and gives
        /// each station the next device, or the next bank of a 32-input NI-DAQ board. It then
        /// redraws the grid and marks the dialog as changed.
        /// </summary>
        public void AutoAssignMap()
        {
            if (localDaqMap == null)
                localDaqMap = new DaqMap((int)numericUpDownNumEphysBoxes.Value);
            else
                localDaqMap.Clear((int)numericUpDownNumEphysBoxes.Value);
            
            // Scanning starts at list index 1, so entry 0 of the device list is never
            // auto-assigned.
            int currentAvailableDAQ_ID = 1;
            int currBank = 0;
            int i;
            // Compares an int with the spinner's decimal value, so the loop runs once per station.
            // The counter is advanced at the bottom of the body.
            for (i = 0; i < numericUpDownNumEphysBoxes.Value; )
            {
                // Disabled devices are passed over. When the list runs out, the remaining stations
                // are left unassigned.
                while (currentAvailableDAQ_ID < availableDeviceListRef.Count &&
                       !availableDeviceListRef[currentAvailableDAQ_ID].Enabled)
                {
                    currentAvailableDAQ_ID++;
                }

                ADBoardCollection.DeviceInfo deviceInfo;
                bool bankMode;
                int channels;
                if (currentAvailableDAQ_ID < availableDeviceListRef.Count)
                {
                    deviceInfo = availableDeviceListRef[currentAvailableDAQ_ID];
                    // Only an NI-DAQ board with exactly 32 inputs, with "use all channels"
                    // unchecked, is split into banks. Each bank gets its own station.
                    bankMode = deviceInfo != null && deviceInfo.NumMaxAvailableAnalogInputChannels == 32 &&
                               deviceInfo.IsNiDAQ() && !checkBoxUseAllChannelsPerBox.Checked;
                    if (bankMode)
                        channels = deviceInfo.MaxChannelsPerBank;
                    else
                        channels = deviceInfo.NumMaxAvailableAnalogInputChannels;
                }
                else
                {
                    deviceInfo = null;
                    bankMode = false;
                    // Resets the bank so no later station continues a bank sequence.
                    currBank = 0;
                    channels = 0;
                }

                // SetDevice with null leaves the station empty. The longer overload records bank,
                // channel count, bank mode and the device identifier for one station.
                if (deviceInfo == null)
                    localDaqMap.SetDevice(i, null);
                else
                    localDaqMap.SetDevice(i, currBank, channels, bankMode, deviceInfo.DeviceIdentifier);

                // In bank mode the same device is kept until every bank is used. For example, with
                // BanksPerDevice of 2, stations 0 and 1 get banks 0 and 1 of one board, and
                // station 2 moves on to the next device.
                if (bankMode)
                {
                    currBank++;
                    if (currBank >= deviceInfo.BanksPerDevice)
                    {
                        currBank = 0;
                        currentAvailableDAQ_ID++;
                    }
                }
                else
                    currentAvailableDAQ_ID++;
                i++;
            }
            // Drawn from the local map, so the auto-assigned stations show before OK is pressed.
            UpdateGridFromMap(localDaqMap);
            SetButtonEnabledStates();

            anyChanges = true;
        }

        /// <summary>
        /// Makes the grid hold one row per station, then refreshes each row's station number and
        /// contents from map.
        /// </summary>
        private void UpdateGridFromMap(DaqMap map)
        {
            int rowsNeeded = (int)numericUpDownNumEphysBoxes.Value;
            // Rows are rebuilt only when the count changes. Otherwise the existing rows are
            // reused, so the current selection survives the refresh.
            if (rowsNeeded != dataGridViewChamberMap.Rows.Count)
            {
                // Clearing and re-adding means any change in count drops every row and rebuilds
                // them, so the selection is lost.
                dataGridViewChamberMap.Rows.Clear();
            }
            for (int boxIndex = 0; boxIndex < rowsNeeded; boxIndex++)
            {
                if (boxIndex >= dataGridViewChamberMap.Rows.Count)
                    dataGridViewChamberMap.Rows.Add();
                // Station numbers shown are FirstBoxID plus the row offset, so they may not start
                // at 0.
                dataGridViewChamberMap.Rows[boxIndex].Cells[0].Value = Preferences.FirstBoxID.AddOffset(boxIndex).Value;
                SetRow(boxIndex, map);
            }
        }

        // ReSharper disable once UnusedParameter.Local
        private void listBoxSelectDaq_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Indexes the device dictionary by list box row. This relies on PopulateAvailableList
            // having added exactly one row per entry.
            ADBoardCollection.DeviceInfo deviceInfo = availableDeviceListRef[listBoxDevices.SelectedIndex];
            if (deviceInfo != null)
            {
                SetDeviceInfoText(deviceInfo.GetInfo());
                SetButtonEnabledStates();

                // Fetched on every selection, so the warning can appear each time an NI-DAQ entry
                // is picked while the instructions are not empty.
                string updateGUI_Str = Program.GetNiDaqInstructions();
                // An empty instruction string means the driver needs no action.
                if (deviceInfo.IsNiDAQ() && updateGUI_Str != "")
                {
                    DialogResult response = MessageBox.Show(updateGUI_Str,
                            "Warning: NI-DAQmx driver needs to be installed or updated.", MessageBoxButtons.YesNo);

                    if (response == DialogResult.Yes)
                    {
                        // Yes opens the address held in Program.NIDAQmx_website; No just dismisses
                        // the message.
                        Process.Start(Program.NIDAQmx_website);
                    }
                }
            }
        }

        /// <summary>
        /// A full-row selection is used first, then the first selected cell. The result is -1 when
        /// nothing is selected.
        /// </summary>
        int GetSelectedGridRow()
        {
            if (dataGridViewChamberMap.SelectedRows.Count > 0)
            {
                return dataGridViewChamberMap.SelectedRows[0].Index;
            }

            if (dataGridViewChamberMap.SelectedCells.Count > 0)
            {
                return dataGridViewChamberMap.SelectedCells[0].RowIndex;
            }

            return -1;
        }

        /// <summary>
        /// Keeps panel visibility and the captions and enabled states of the assign, deassign and
        /// use-all-channels controls in step with the grid row and list selection. When no grid row
        /// is selected, only the two buttons are disabled, and their captions keep their last text.
        /// </summary>
        private void SetButtonEnabledStates()
        {
            // Collapsing Panel2 hides the device information text while advanced information is
            // off.
            splitContainer2.Panel2Collapsed = !checkBoxShowAdvancedInformation.Checked;
            labelDeviceInfo.Visible = checkBoxShowAdvancedInformation.Checked;

            int rowIndex = GetSelectedGridRow();
            if (rowIndex < 0)
            {
                buttonSetDeviceToBox.Enabled = false;
                buttonRemoveDevice.Enabled = false;
            }
            else
            {
                ADBoardCollection.DeviceInfo deviceInfo = null;
                int devListIndex = listBoxDevices.SelectedIndex;
                if (devListIndex >= 0 && devListIndex < availableDeviceListRef.Count)
                {
                    deviceInfo = availableDeviceListRef[devListIndex];
                }

                int currentVisibleStationID = Preferences.FirstBoxID.AddOffset(rowIndex).Value; ;
                buttonSetDeviceToBox.Text = "Assign selected device to box " + currentVisibleStationID;
                
                // In this branch rowIndex is already known to be non-negative, so assigning
                // depends on having an enabled device selected.
                buttonSetDeviceToBox.Enabled = (deviceInfo != null) &&
                                (deviceInfo.Enabled) && (rowIndex >= 0);

                buttonRemoveDevice.Text = "Deassign box " + currentVisibleStationID;
                // The row index is used directly on the local map; grid rows and map length both
                // equal the spinner value.
                DaqMap.DaqBoxDescriptor selectedDevice = localDaqMap.DaqBoxDescriptorArray[rowIndex];
                buttonRemoveDevice.Enabled = (selectedDevice != null);

                checkBoxUseAllChannelsPerBox.Enabled = (deviceInfo != null) && deviceInfo.Enabled && deviceInfo.IsNiDAQ();
                // Grey text shows that the selected device cannot be assigned.
                textBoxDeviceInfo.ForeColor = (deviceInfo != null && deviceInfo.Enabled) ? Color.Black : Color.Gray;
            }
        }

        // ReSharper disable once UnusedParameter.Local
        private void comboBoxFileformat_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Setting the index to 0 raises this handler again with PLX selected before the check
            // below runs.
            if (comboBoxFileformat.SelectedIndex < 0)
            {
                comboBoxFileformat.SelectedIndex = 0;
            }

            // Only PLX passes without a message. Choosing CSV (index 1) shows the notice, but the
            // selection stays.
            if (fileFormatMenu[comboBoxFileformat.SelectedIndex] != ClassLibraryShared.DataStructuresBase.FileFormats.PLX)
            {
                MessageBox.Show("Selected file format is not implemented yet. However, you can export to .CSV using the SpikeSorter program.");
            }
        }
        
        /// <summary>
        /// Maps the radio buttons to an experiment type, stores it in preferences when it differs
        /// from the previous one, and tries to apply default channel settings at once. It returns
        /// the type in effect. When no button is checked, the previous type is returned and the
        /// preference is left as it was.
        /// </summary>
        private Preferences.ExperimentType SetExperimentType()
        {
            Preferences.ExperimentType prevExperimentType = Preferences.GetExperimentType();
            // The flag is set only when the new channel defaults cannot be applied now, so that
            // the reset can be done later.
            Preferences.NeedResetChannelConfig = false; // unless changed below
            Preferences.ExperimentType RequestedExperimentType;
            if (radioButtonSpikeRecordings.Checked)
            {
                RequestedExperimentType = Preferences.ExperimentType.Spike;
            }
            else if (radioButtonEEG_LFP.Checked)
            {
                // The one EEG/LFP button also stands for EEG sleep, which it keeps.
                RequestedExperimentType = prevExperimentType == Preferences.ExperimentType.EEG_sleep ? prevExperimentType : Preferences.ExperimentType.EEG_LFP;
            }
            else if (radioButtonNone.Checked)
            {
                RequestedExperimentType = Preferences.ExperimentType.None;
            }
            else
                return prevExperimentType;
            // ReSharper disable once InvertIf
            if (RequestedExperimentType != prevExperimentType)
            {
                // Stored as the integer value of the enum.
                Preferences.Set(Preferences.PreferenceInteger.DefaultExperimentType, (int)RequestedExperimentType);
                // The configuration is saved only if the defaults were applied. Otherwise the
                // reset is deferred through NeedResetChannelConfig.
                if (EventAggregatorPhys.daqManager != null &&
                    EventAggregatorPhys.daqManager.ChannelConfig.SetAllChannelsDefaultConfiguration(-1))
                {
                    EventAggregatorPhys.BoardObjectRef.SaveEphysConfigurationToPersistentConfigFileAndSuppressErrorMessages();
                }
                else
                    Preferences.NeedResetChannelConfig = true;
            }
            return RequestedExperimentType;
        }

        // ReSharper disable once UnusedParameter.Local
        private void buttonSetDeviceToBox_Click(object sender, EventArgs e)
        {
            // Writes new descriptors straight into the local map at the selected row. A device
            // already in the map is refused unless it allows multiple instances. Afterwards the
            // selection moves down and the grid is redrawn.
            int stationIndex = GetSelectedGridRow();
            if (stationIndex < 0)
            {
                MessageBox.Show("Please select a station (row in grid)");
                return;
            }

            int deviceIndex = listBoxDevices.SelectedIndex;
            if (deviceIndex < 0 || deviceIndex >= availableDeviceListRef.Count)
            {
                MessageBox.Show("Please select a DAQ device");
                return;
            }

            // Set before the duplicate check, so a refused assignment still counts as a change.
            anyChanges = true;
            ADBoardCollection.DeviceInfo deviceInList = availableDeviceListRef[deviceIndex];
            DaqMap.DaqBoxDescriptor deviceInMap;
            // A device already present in the map may be assigned again only if it allows multiple
            // instances.
            for (int i = 0; i < localDaqMap.DaqBoxDescriptorArray.Length; i++)
            {
                deviceInMap = localDaqMap.DaqBoxDescriptorArray[i];
                if (deviceInMap != null && (deviceInMap.UniqueID == deviceInList.DeviceIdentifier))
                {
                    if ((deviceInList.DeviceIdentifier == deviceInMap.UniqueID) &&
                            (!deviceInList.AllowMultipleInstances))
                    {
                        string name = deviceInList.DeviceShortName;
                        if (deviceInList.DevSubTypeName != null)
                        {
                            if (deviceInList.DevSubTypeName.Length > 0)
                                name += "/" + deviceInList.DevSubTypeName;
                        }
                        MessageBox.Show("Device \"" + name + "\" (" +
                            deviceInList.DeviceIdentifier + ") is already assigned to station " +
                            Preferences.FirstBoxID.AddOffset(i) + ". Please choose another device");
                        return;
                    }
                }
            }

            // For example, a 32-input NI-DAQ board with 16 channels per bank and "use all
            // channels" unchecked gets 16 channels on each station it fills.
            int bank = 0;
            // Here bank mode applies to any NI-DAQ board whose inputs exceed one bank.
            // AutoAssignMap tests for exactly 32 inputs instead.
            bool bankMode = (deviceInList.NumMaxAvailableAnalogInputChannels > deviceInList.MaxChannelsPerBank) &&
                        deviceInList.IsNiDAQ() && !checkBoxUseAllChannelsPerBox.Checked;
            int channelCount;
            if (bankMode)
                channelCount = deviceInList.MaxChannelsPerBank;
            else
                channelCount = deviceInList.NumMaxAvailableAnalogInputChannels;
            // Without bank mode, one station is filled. In bank mode, consecutive stations get one
            // bank each, stopping at the last grid row or after BanksPerDevice banks. For example,
            // selected row 2 with 2 banks fills rows 2 and 3.
            do
            {
                // Each station gets a fresh descriptor, which replaces whatever the slot held,
                // including any gain set on it.
                localDaqMap.DaqBoxDescriptorArray[stationIndex] =
                    new DaqMap.DaqBoxDescriptor(bank, channelCount, bankMode, deviceInList.DeviceIdentifier);
                if (!bankMode)
                    break;
                bank++;
                stationIndex++;
            }
            while (stationIndex < dataGridViewChamberMap.Rows.Count && bank < deviceInList.BanksPerDevice);

            // Moves the selection further down so repeated clicks fill stations in turn. Past the
            // last row, the selection stays where it was.
            if ((++stationIndex) < dataGridViewChamberMap.Rows.Count)
            {
                dataGridViewChamberMap.ClearSelection();
                dataGridViewChamberMap.Rows[stationIndex].Cells[0].Selected = true;
            }

            // The row count has not changed, so the redraw reuses the rows and keeps the selection
            // moved above.
            UpdateGridFromMap(localDaqMap);
            buttonRemoveDevice.Enabled = true;
        }

        // ReSharper disable once UnusedParameter.Local
        private void numericUpDownNumEphysBoxes_ValueChanged(object sender, EventArgs e)
        {
            // This is set before the flag test, so even the constructor's assignment counts as a
            // change until SetStartingState clears it.
            anyChanges = true;
            if (programmaticChange)
                return;
            // In the free version the value is always forced to 1. A value above 1 shows the
            // message first; a value of 0 is raised to 1 silently.
            if (Program.AWSLicenseForm.IsFreeVersion)
            {
                if (numericUpDownNumEphysBoxes.Value > 1)
                {
                    MessageBox.Show("Free version is limited to one operant station!");
                }
                // Setting Value to 1 re-enters this handler when the value actually changes. The
                // nested call finds 1 and rebuilds the grid as well.
                numericUpDownNumEphysBoxes.Value = 1;
            }
            PopulateGridFromExistingMap(true);
        }

        /// <summary>
        /// Empties the selected station, and in bank mode the rows after it, using GetEmptyStation
        /// descriptors. The grid is then redrawn from the local map.
        /// </summary>
        private void buttonRemoveDevice_Click(object sender, EventArgs e)
        {
            int stationIndex = GetSelectedGridRow();
            if (stationIndex < 0)
            {
                MessageBox.Show("No station has been selected.");
                return;
            }
            DaqMap.DaqBoxDescriptor deviceInMap = localDaqMap.DaqBoxDescriptorArray[stationIndex];
            if (deviceInMap == null)
            {
                MessageBox.Show("No device is associated with selected box (" +
                                Preferences.FirstBoxID.AddOffset(stationIndex) + ")");
                return;
            }

            anyChanges = true;
            // A null result here, for a device no longer in the list, limits the removal to the
            // selected row because the loop condition then fails.
            ADBoardCollection.DeviceInfo deviceInList = availableDeviceListRef[deviceInMap];
            int currBank = 0;
            bool bankMode = deviceInMap.BankMode;
            // ReSharper disable once ConditionIsAlwaysTrueOrFalse
            bool adjustingStationIffBankModeIsOn = (deviceInList != null) &&
                        ((deviceInList.NumMaxAvailableAnalogInputChannels == 32) && deviceInList.IsNiDAQ())
                        && !checkBoxUseAllChannelsPerBox.Checked;
            // Removal mirrors assignment. In bank mode it empties consecutive rows from the
            // selected one, up to BanksPerDevice rows, counting from the selected row whatever
            // bank that row held.
            do
            {
                localDaqMap.DaqBoxDescriptorArray[stationIndex] = DaqMap.DaqBoxDescriptor.GetEmptyStation();
                if (!bankMode)
                    break;
                currBank++;
                stationIndex++;
            }
            while (stationIndex < dataGridViewChamberMap.Rows.Count && deviceInList != null &&
                   currBank < deviceInList.BanksPerDevice);

            UpdateGridFromMap(localDaqMap);
        }

        // ReSharper disable once UnusedParameter.Local
        private void textBoxPreampGain_TextChanged(object sender, EventArgs e)
        {
            int stationIndex = GetSelectedGridRow();
            if (stationIndex < 0)
            {
                MessageBox.Show("Please select a station (row in grid)");
                return;
            }

            DaqMap.DaqBoxDescriptor deviceInMap = localDaqMap.DaqBoxDescriptorArray[stationIndex];
            ADBoardCollection.DeviceInfo deviceInList;
            deviceInList = availableDeviceListRef[deviceInMap];
            TextBox currTextBox = null;
            double number;
            bool result = double.TryParse(currTextBox.Text, out number);
            if (!result)
            {
                MessageBox.Show("Preamp Gain must be a number.");
                currTextBox.Text = deviceInList.DefaultPreampGain.ToString();
                return;
            }
            
            if (number <= 0)
            {
                MessageBox.Show("Preamp Gain can't be zero or negative.");
                currTextBox.Text = deviceInList.DefaultPreampGain.ToString();
                return;
            }
            currTextBox.Text = number.ToString();
        }

        // ReSharper disable once UnusedParameter.Local
        private void buttonApply_Click(object sender, EventArgs e)
        {
        }

        // ReSharper disable once UnusedParameter.Local
        private void buttonAuto_Click(object sender, EventArgs e)
        {
            // Replaces every station in the local map, including ones assigned by hand.
            AutoAssignMap();
        }
        
        // ReSharper disable once UnusedParameter.Local
        private void buttonCancel_Click(object sender, EventArgs e)
        {
            // SetExperimentType is not called, so the experiment type preference also stays as it
            // was.
            DialogResult = DialogResult.Cancel;
            Close();
        }

        // ReSharper disable once UnusedParameter.Local
        private void checkBoxShowAdvancedInformation_CheckedChanged(object sender, EventArgs e)
        {
            // Showing or hiding advanced information reruns the full state update, which collapses
            // or opens the info panel.
            SetButtonEnabledStates();
        }

        // ReSharper disable once UnusedParameter.Local
        private void dataGridViewChamberMap_SelectionChanged(object sender, EventArgs e)
        {
            // Each grid selection change recomputes the button captions with the newly selected
            // station number.
            SetButtonEnabledStates();
        }

        // ReSharper disable once UnusedParameter.Local
        private void FormBasicSetup_VisibleChanged(object sender, EventArgs e)
        {
            // The dialog reinitialises from saved preferences and the global map every time it is
            // shown. Edits from a cancelled session are dropped.
            if (Visible)
            {
                // SetStartingState runs every time the form becomes visible, not just the first
                // time.
                SetStartingState();
            }
            else
            {
                // Mono keeps each message box shown over this reused dialog as an owned form; at
                // exit their finalizers would lay the dialog out after its fonts are gone.
                foreach (Form owned in OwnedForms)
                    RemoveOwnedForm(owned);
            }
        }

        /// <summary>
        /// Setting SelectedIndex raises SelectedIndexChanged, so this also updates the info text
        /// and may show the driver warning.
        /// </summary>
        public void SetSelection(int i)
        {
            listBoxDevices.SelectedIndex = i;
        }

        // ReSharper disable once ParameterTypeCanBeEnumerable.Global
        public void SetDeviceInfoText(string t)
        {
            textBoxDeviceInfo.Text = t;
        }

        /// <summary>
        /// Disposes the designer container when there is one, then lets the base class dispose the
        /// form and its controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Runs before a cell edit is committed. While gains are set automatically it rejects every
        /// gain edit, and it always rejects channel count edits. A reason is shown only when the
        /// typed text differs from the stored value. Other columns pass through unchanged.
        /// </summary>
        private void dataGridViewChamberMap_CellValidating(object sender, DataGridViewCellValidatingEventArgs e)
        {
            int rowIndex = e.RowIndex;
            // While gains are set automatically, every edit is cancelled. A message appears only
            // if the text was actually changed.
            if ((e.ColumnIndex == COL_PREAMP_GAIN) && (Preferences.Get(Preferences.PreferenceBoolean.AutomaticallySetGains)))
            {
                // The stored value is a string because SetRow writes the gain as text or dashes.
                string beforeCelled = (string)dataGridViewChamberMap.Rows[rowIndex].Cells[COL_PREAMP_GAIN].Value;
                string afterCelled = (string)e.FormattedValue;
                // CancelEdit puts back the cell's previous value in place of the typed text.
                dataGridViewChamberMap.CancelEdit();
                if (beforeCelled != afterCelled)
                {
                    MessageBox.Show("Preamplifier gains are automatically configured. To override default, please turn off the '" +
                    Preferences.AutoConfigurePreampGainString + "' setting in options/NI-DAQ menu");
                }
            }
            else if (e.ColumnIndex == COL_NUM_CHANNELS)
            {
                DaqMap.DaqBoxDescriptor currDescriptor = localDaqMap.DaqBoxDescriptorArray[rowIndex];
                ADBoardCollection.DeviceInfo devInfo = availableDeviceListRef[currDescriptor];
                // The cell holds a channel count, or placeholder text for an unassigned station.
                object val = dataGridViewChamberMap.Rows[rowIndex].Cells[COL_NUM_CHANNELS].Value;
                string cellContents = (string)e.FormattedValue;
                dataGridViewChamberMap.CancelEdit();
                if (devInfo == null)
                    return;
                if (val.ToString() == cellContents)
                {
                    return;
                }
                // Simulated boards get a pointer to the preferences dialog instead of a plain
                // refusal.
                if (devInfo.IsSimulated())
                {
                    MessageBox.Show("To change simulated board channel count, please go to Advanced Ephys Preferences.");
                }
                else
                {
                    dataGridViewChamberMap.CancelEdit();
                    MessageBox.Show("User cannot change number of channels in board type " + devInfo.DeviceShortName);
                }
            }
        }

        /// <summary>
        /// Runs only after CellValidating has let an edit through, which for the gain column
        /// happens only while gains are not set automatically.
        /// </summary>
        private void dataGridViewChamberMap_CellValidated(object sender, DataGridViewCellEventArgs e)
        {
            int rowIndex = e.RowIndex;
            if (e.ColumnIndex == COL_PREAMP_GAIN)
            {
                // The gain is parsed from the committed cell text, and unparsable text is ignored.
                // The value goes to the matching board's bank and to the descriptor, so it reaches
                // the global map on OK.
                if (Preferences.Get(Preferences.PreferenceBoolean.AutomaticallySetGains))
                {
                    return;
                }
                DaqMap.DaqBoxDescriptor currDescriptor = localDaqMap.DaqBoxDescriptorArray[rowIndex];
                // An unassigned station has no descriptor to take a gain.
                if (currDescriptor == null)
                    return;
                ADBoard b = null;
                // Without a running DAQ manager there is no board list, and the gain goes to the
                // descriptor alone.
                foreach (ADBoard board in EventAggregatorPhys.boardList ?? new ADBoard[0])
                {
                    if ((board != null) &&
                        (board.deviceInstance == currDescriptor.GetDeviceInstanceIndex()))
                    {
                        b = board;
                        break;
                    }
                }

                double tempNumber;
                // Reads the committed cell text; text that does not parse leaves both the board
                // and the descriptor unchanged.
                bool result = double.TryParse((string)dataGridViewChamberMap.Rows[rowIndex].Cells[COL_PREAMP_GAIN].Value,
                                            out tempNumber);
                if (result)
                {
                    if (b != null)
                    {
                        b.SetPreampGainBank(currDescriptor.Bank, tempNumber);
                    }
                    currDescriptor.PreampGain = tempNumber;
                }
            }
        }

        private IContainer components;
        private Button buttonOK;
        private Label labelChooseDaq;
        private DisableListBox listBoxDevices;
        private TextBox textBoxDeviceInfo;
        private Button buttonCancel;
        private SplitContainer splitContainer1;
        private Panel panelBasicOptions;
        private GroupBox groupBox1;
        private RadioButton radioButtonEEG_LFP;
        private RadioButton radioButtonSpikeRecordings;
        private Label label1;
        private ComboBox comboBoxFileformat;
        private Label label2;
        private CheckBox checkBoxUseAllChannelsPerBox;
        private SplitContainer splitContainer2;
        private DataGridView dataGridViewChamberMap;
        private Button buttonSetDeviceToBox;
        private Label label3;
        private NumericUpDown numericUpDownNumEphysBoxes;
        private Button buttonRemoveDevice;
        private Label labelDeviceInfo;
        private CheckBox checkBoxShowAdvancedInformation;
        private Panel panel1;
        private RadioButton radioButtonNone;
        /// <summary>
        /// Column fields in display order. Chamber is column 0 and the others match the COL_
        /// constants 1 to 5.
        /// </summary>
        private DataGridViewTextBoxColumn Chamber;
        private DataGridViewTextBoxColumn DeviceType;
        private DataGridViewTextBoxColumn Channels;
        private DataGridViewTextBoxColumn MaxSampleRate;
        private DataGridViewTextBoxColumn PreampGain;
        private DataGridViewTextBoxColumn Description;

        /// <summary>
        /// Creates and lays out every control and attaches each event handler, with layout
        /// suspended until all children are added. Grid columns are added in the order the COL_
        /// constants assume. The file format label and combo box start hidden, and the spinner
        /// keeps its default value range.
        /// </summary>
        private void InitializeComponent()
        {
            buttonOK = new Button();
            labelChooseDaq = new Label();
            textBoxDeviceInfo = new TextBox();
            buttonCancel = new Button();
            splitContainer1 = new SplitContainer();
            splitContainer2 = new SplitContainer();
            panel1 = new Panel();
            listBoxDevices = new DisableListBox();
            labelDeviceInfo = new Label();
            dataGridViewChamberMap = new DataGridView();
            Chamber = new DataGridViewTextBoxColumn();
            DeviceType = new DataGridViewTextBoxColumn();
            Channels = new DataGridViewTextBoxColumn();
            MaxSampleRate = new DataGridViewTextBoxColumn();
            PreampGain = new DataGridViewTextBoxColumn();
            Description = new DataGridViewTextBoxColumn();
            panelBasicOptions = new Panel();
            groupBox1 = new GroupBox();
            radioButtonNone = new RadioButton();
            checkBoxShowAdvancedInformation = new CheckBox();
            buttonRemoveDevice = new Button();
            label3 = new Label();
            numericUpDownNumEphysBoxes = new NumericUpDown();
            buttonSetDeviceToBox = new Button();
            checkBoxUseAllChannelsPerBox = new CheckBox();
            label2 = new Label();
            label1 = new Label();
            comboBoxFileformat = new ComboBox();
            radioButtonEEG_LFP = new RadioButton();
            radioButtonSpikeRecordings = new RadioButton();
            ((ISupportInitialize)splitContainer1).BeginInit();
            splitContainer1.Panel1.SuspendLayout();
            splitContainer1.Panel2.SuspendLayout();
            splitContainer1.SuspendLayout();
            ((ISupportInitialize)splitContainer2).BeginInit();
            splitContainer2.Panel1.SuspendLayout();
            splitContainer2.Panel2.SuspendLayout();
            splitContainer2.SuspendLayout();
            panel1.SuspendLayout();
            ((ISupportInitialize)dataGridViewChamberMap).BeginInit();
            panelBasicOptions.SuspendLayout();
            groupBox1.SuspendLayout();
            ((ISupportInitialize)numericUpDownNumEphysBoxes).BeginInit();
            SuspendLayout();
            // 
            // buttonOK
            // 
            buttonOK.Anchor = AnchorStyles.Bottom;
            buttonOK.Location = new Point(454, 811);
            buttonOK.Margin = new Padding(4, 5, 4, 5);
            buttonOK.Name = "buttonOK";
            buttonOK.Size = new Size(112, 35);
            buttonOK.TabIndex = 2;
            buttonOK.Text = "OK";
            buttonOK.UseVisualStyleBackColor = true;
            buttonOK.Click += buttonOK_Click;
            // 
            // labelChooseDaq
            // 
            labelChooseDaq.AutoSize = true;
            labelChooseDaq.Location = new Point(4, 5);
            labelChooseDaq.Margin = new Padding(4, 0, 4, 0);
            labelChooseDaq.Name = "labelChooseDaq";
            labelChooseDaq.Size = new Size(131, 20);
            labelChooseDaq.TabIndex = 3;
            labelChooseDaq.Text = "Choose device(s)";
            // 
            // textBoxDeviceInfo
            // 
            textBoxDeviceInfo.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            textBoxDeviceInfo.Location = new Point(0, 29);
            textBoxDeviceInfo.Margin = new Padding(4, 5, 4, 5);
            textBoxDeviceInfo.Multiline = true;
            textBoxDeviceInfo.Name = "textBoxDeviceInfo";
            textBoxDeviceInfo.ScrollBars = ScrollBars.Both;
            textBoxDeviceInfo.Size = new Size(787, 153);
            textBoxDeviceInfo.TabIndex = 5;
            // 
            // buttonCancel
            // 
            buttonCancel.Anchor = AnchorStyles.Bottom;
            buttonCancel.Location = new Point(576, 811);
            buttonCancel.Margin = new Padding(4, 5, 4, 5);
            buttonCancel.Name = "buttonCancel";
            buttonCancel.Size = new Size(112, 35);
            buttonCancel.TabIndex = 7;
            buttonCancel.Text = "Cancel";
            buttonCancel.UseVisualStyleBackColor = true;
            buttonCancel.Click += buttonCancel_Click;
            // 
            // splitContainer1
            // 
            splitContainer1.Dock = DockStyle.Fill;
            splitContainer1.FixedPanel = FixedPanel.Panel1;
            splitContainer1.Location = new Point(0, 0);
            splitContainer1.Margin = new Padding(4, 5, 4, 5);
            splitContainer1.Name = "splitContainer1";
            splitContainer1.Orientation = Orientation.Horizontal;
            // 
            // splitContainer1.Panel1
            // 
            splitContainer1.Panel1.Controls.Add(splitContainer2);
            // 
            // splitContainer1.Panel2
            // 
            splitContainer1.Panel2.Controls.Add(dataGridViewChamberMap);
            splitContainer1.Size = new Size(1169, 601);
            splitContainer1.SplitterDistance = 184;
            splitContainer1.SplitterWidth = 6;
            splitContainer1.TabIndex = 8;
            // 
            // splitContainer2
            // 
            splitContainer2.Dock = DockStyle.Fill;
            splitContainer2.Location = new Point(0, 0);
            splitContainer2.Margin = new Padding(4, 5, 4, 5);
            splitContainer2.Name = "splitContainer2";
            // 
            // splitContainer2.Panel1
            // 
            splitContainer2.Panel1.Controls.Add(panel1);
            splitContainer2.Panel1.Controls.Add(labelChooseDaq);
            // 
            // splitContainer2.Panel2
            // 
            splitContainer2.Panel2.Controls.Add(labelDeviceInfo);
            splitContainer2.Panel2.Controls.Add(textBoxDeviceInfo);
            splitContainer2.Size = new Size(1169, 184);
            splitContainer2.SplitterDistance = 366;
            splitContainer2.SplitterWidth = 6;
            splitContainer2.TabIndex = 0;
            // 
            // panel1
            // 
            panel1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            panel1.Controls.Add(listBoxDevices);
            panel1.Location = new Point(0, 29);
            panel1.Margin = new Padding(4, 5, 4, 5);
            panel1.Name = "panel1";
            panel1.Size = new Size(363, 153);
            panel1.TabIndex = 4;
            // 
            // listBoxDevices
            // 
            listBoxDevices.DisabledColumn = "";
            listBoxDevices.Dock = DockStyle.Fill;
            listBoxDevices.FormattingEnabled = true;
            listBoxDevices.ItemHeight = 20;
            listBoxDevices.Location = new Point(0, 0);
            listBoxDevices.Margin = new Padding(4, 5, 4, 5);
            listBoxDevices.Name = "listBoxDevices";
            listBoxDevices.Prefix = "$$";
            listBoxDevices.Size = new Size(363, 153);
            listBoxDevices.TabIndex = 4;
            listBoxDevices.SelectedIndexChanged += listBoxSelectDaq_SelectedIndexChanged;
            // 
            // labelDeviceInfo
            // 
            labelDeviceInfo.AutoSize = true;
            labelDeviceInfo.Location = new Point(4, 5);
            labelDeviceInfo.Margin = new Padding(4, 0, 4, 0);
            labelDeviceInfo.Name = "labelDeviceInfo";
            labelDeviceInfo.Size = new Size(142, 20);
            labelDeviceInfo.TabIndex = 9;
            labelDeviceInfo.Text = "Device Information";
            // 
            // dataGridViewChamberMap
            // 
            dataGridViewChamberMap.AllowUserToAddRows = false;
            dataGridViewChamberMap.AllowUserToDeleteRows = false;
            dataGridViewChamberMap.AllowUserToResizeRows = false;
            dataGridViewChamberMap.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            dataGridViewChamberMap.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            dataGridViewChamberMap.Columns.AddRange(new DataGridViewColumn[] { Chamber, DeviceType, Channels, MaxSampleRate, PreampGain, Description });
            dataGridViewChamberMap.Dock = DockStyle.Fill;
            dataGridViewChamberMap.Location = new Point(0, 0);
            dataGridViewChamberMap.Margin = new Padding(4, 5, 4, 5);
            dataGridViewChamberMap.Name = "dataGridViewChamberMap";
            dataGridViewChamberMap.RowHeadersWidth = 51;
            dataGridViewChamberMap.Size = new Size(1169, 411);
            dataGridViewChamberMap.TabIndex = 0;
            dataGridViewChamberMap.CellValidated += dataGridViewChamberMap_CellValidated;
            dataGridViewChamberMap.CellValidating += dataGridViewChamberMap_CellValidating;
            dataGridViewChamberMap.SelectionChanged += dataGridViewChamberMap_SelectionChanged;
            // 
            // Chamber
            // 
            Chamber.FillWeight = 50F;
            Chamber.HeaderText = "Chamber";
            Chamber.MinimumWidth = 6;
            Chamber.Name = "Chamber";
            Chamber.ReadOnly = true;
            Chamber.SortMode = DataGridViewColumnSortMode.NotSortable;
            // 
            // DeviceType
            // 
            DeviceType.FillWeight = 170.4534F;
            DeviceType.HeaderText = "Device Type";
            DeviceType.MinimumWidth = 6;
            DeviceType.Name = "DeviceType";
            DeviceType.ReadOnly = true;
            DeviceType.SortMode = DataGridViewColumnSortMode.NotSortable;
            // 
            // Channels
            // 
            Channels.FillWeight = 50F;
            Channels.HeaderText = "Channels";
            Channels.MinimumWidth = 6;
            Channels.Name = "Channels";
            Channels.SortMode = DataGridViewColumnSortMode.NotSortable;
            // 
            // MaxSampleRate
            // 
            MaxSampleRate.FillWeight = 80F;
            MaxSampleRate.HeaderText = "Sample Rate";
            MaxSampleRate.MinimumWidth = 6;
            MaxSampleRate.Name = "MaxSampleRate";
            MaxSampleRate.ReadOnly = true;
            MaxSampleRate.SortMode = DataGridViewColumnSortMode.NotSortable;
            // 
            // PreampGain
            // 
            PreampGain.FillWeight = 80F;
            PreampGain.HeaderText = "Preamplifier gain";
            PreampGain.MinimumWidth = 6;
            PreampGain.Name = "PreampGain";
            PreampGain.SortMode = DataGridViewColumnSortMode.NotSortable;
            // 
            // Description
            // 
            Description.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            Description.FillWeight = 160F;
            Description.HeaderText = "Description";
            Description.MinimumWidth = 6;
            Description.Name = "Description";
            Description.ReadOnly = true;
            Description.SortMode = DataGridViewColumnSortMode.NotSortable;
            // 
            // panelBasicOptions
            // 
            panelBasicOptions.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            panelBasicOptions.Controls.Add(splitContainer1);
            panelBasicOptions.Location = new Point(0, 200);
            panelBasicOptions.Margin = new Padding(4, 5, 4, 5);
            panelBasicOptions.Name = "panelBasicOptions";
            panelBasicOptions.Size = new Size(1169, 601);
            panelBasicOptions.TabIndex = 10;
            // 
            // groupBox1
            // 
            groupBox1.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            groupBox1.AutoSize = true;
            groupBox1.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            groupBox1.Controls.Add(radioButtonNone);
            groupBox1.Controls.Add(checkBoxShowAdvancedInformation);
            groupBox1.Controls.Add(buttonRemoveDevice);
            groupBox1.Controls.Add(label3);
            groupBox1.Controls.Add(numericUpDownNumEphysBoxes);
            groupBox1.Controls.Add(buttonSetDeviceToBox);
            groupBox1.Controls.Add(checkBoxUseAllChannelsPerBox);
            groupBox1.Controls.Add(label2);
            groupBox1.Controls.Add(label1);
            groupBox1.Controls.Add(comboBoxFileformat);
            groupBox1.Controls.Add(radioButtonEEG_LFP);
            groupBox1.Controls.Add(radioButtonSpikeRecordings);
            groupBox1.Location = new Point(9, 6);
            groupBox1.Margin = new Padding(4, 5, 4, 5);
            groupBox1.Name = "groupBox1";
            groupBox1.Padding = new Padding(4, 5, 4, 5);
            groupBox1.Size = new Size(1140, 187);
            groupBox1.TabIndex = 12;
            groupBox1.TabStop = false;
            groupBox1.Text = "Experiment defaults";
            // 
            // radioButtonNone
            // 
            radioButtonNone.AutoSize = true;
            radioButtonNone.Location = new Point(64, 134);
            radioButtonNone.Margin = new Padding(4, 5, 4, 5);
            radioButtonNone.Name = "radioButtonNone";
            radioButtonNone.Size = new Size(178, 24);
            radioButtonNone.TabIndex = 12;
            radioButtonNone.TabStop = true;
            radioButtonNone.Text = "None (behavior only)";
            radioButtonNone.UseVisualStyleBackColor = true;
            // 
            // checkBoxShowAdvancedInformation
            // 
            checkBoxShowAdvancedInformation.AutoSize = true;
            checkBoxShowAdvancedInformation.Checked = true;
            checkBoxShowAdvancedInformation.CheckState = CheckState.Checked;
            checkBoxShowAdvancedInformation.Location = new Point(273, 88);
            checkBoxShowAdvancedInformation.Margin = new Padding(4, 5, 4, 5);
            checkBoxShowAdvancedInformation.Name = "checkBoxShowAdvancedInformation";
            checkBoxShowAdvancedInformation.Size = new Size(319, 24);
            checkBoxShowAdvancedInformation.TabIndex = 11;
            checkBoxShowAdvancedInformation.Text = "Show advanced DAQ device information";
            checkBoxShowAdvancedInformation.UseVisualStyleBackColor = true;
            checkBoxShowAdvancedInformation.CheckedChanged += checkBoxShowAdvancedInformation_CheckedChanged;
            // 
            // buttonRemoveDevice
            // 
            buttonRemoveDevice.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            buttonRemoveDevice.Location = new Point(773, 68);
            buttonRemoveDevice.Margin = new Padding(4, 5, 4, 5);
            buttonRemoveDevice.Name = "buttonRemoveDevice";
            buttonRemoveDevice.Size = new Size(352, 35);
            buttonRemoveDevice.TabIndex = 10;
            buttonRemoveDevice.Text = "Deassign selected station";
            buttonRemoveDevice.UseVisualStyleBackColor = true;
            buttonRemoveDevice.Click += buttonRemoveDevice_Click;
            // 
            // label3
            // 
            label3.AutoSize = true;
            label3.Location = new Point(360, 25);
            label3.Margin = new Padding(4, 0, 4, 0);
            label3.Name = "label3";
            label3.Size = new Size(236, 20);
            label3.TabIndex = 9;
            label3.Text = "Number of stations for recording";
            // 
            // numericUpDownNumEphysBoxes
            // 
            numericUpDownNumEphysBoxes.Location = new Point(273, 15);
            numericUpDownNumEphysBoxes.Margin = new Padding(4, 5, 4, 5);
            numericUpDownNumEphysBoxes.Name = "numericUpDownNumEphysBoxes";
            numericUpDownNumEphysBoxes.Size = new Size(73, 26);
            numericUpDownNumEphysBoxes.TabIndex = 8;
            numericUpDownNumEphysBoxes.ValueChanged += numericUpDownNumEphysBoxes_ValueChanged;
            // 
            // buttonSetDeviceToBox
            // 
            buttonSetDeviceToBox.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            buttonSetDeviceToBox.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            buttonSetDeviceToBox.Location = new Point(773, 22);
            buttonSetDeviceToBox.Margin = new Padding(4, 5, 4, 5);
            buttonSetDeviceToBox.Name = "buttonSetDeviceToBox";
            buttonSetDeviceToBox.Size = new Size(352, 35);
            buttonSetDeviceToBox.TabIndex = 7;
            buttonSetDeviceToBox.Text = "Assign device to selected station";
            buttonSetDeviceToBox.UseVisualStyleBackColor = true;
            buttonSetDeviceToBox.Click += buttonSetDeviceToBox_Click;
            // 
            // checkBoxUseAllChannelsPerBox
            // 
            checkBoxUseAllChannelsPerBox.AutoSize = true;
            checkBoxUseAllChannelsPerBox.Location = new Point(273, 54);
            checkBoxUseAllChannelsPerBox.Margin = new Padding(4, 5, 4, 5);
            checkBoxUseAllChannelsPerBox.Name = "checkBoxUseAllChannelsPerBox";
            checkBoxUseAllChannelsPerBox.Size = new Size(395, 24);
            checkBoxUseAllChannelsPerBox.TabIndex = 5;
            checkBoxUseAllChannelsPerBox.Text = "(NI-DAQ only) Use all 32 channels for single station";
            checkBoxUseAllChannelsPerBox.UseVisualStyleBackColor = true;
            // 
            // label2
            // 
            label2.AutoSize = true;
            label2.Location = new Point(60, 34);
            label2.Margin = new Padding(4, 0, 4, 0);
            label2.Name = "label2";
            label2.Size = new Size(165, 20);
            label2.TabIndex = 4;
            label2.Text = "Default recording type";
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new Point(269, 132);
            label1.Margin = new Padding(4, 0, 4, 0);
            label1.Name = "label1";
            label1.Size = new Size(132, 20);
            label1.TabIndex = 3;
            label1.Text = "Output file format";
            label1.Visible = false;
            // 
            // comboBoxFileformat
            // 
            comboBoxFileformat.FormattingEnabled = true;
            comboBoxFileformat.Items.AddRange(new object[] { "Plexon (*.PLX) file", "Comma separated value (*.CSV) file (text)" });
            comboBoxFileformat.Location = new Point(417, 128);
            comboBoxFileformat.Margin = new Padding(4, 5, 4, 5);
            comboBoxFileformat.Name = "comboBoxFileformat";
            comboBoxFileformat.Size = new Size(228, 28);
            comboBoxFileformat.TabIndex = 2;
            comboBoxFileformat.Visible = false;
            comboBoxFileformat.SelectedIndexChanged += comboBoxFileformat_SelectedIndexChanged;
            // 
            // radioButtonEEG_LFP
            // 
            radioButtonEEG_LFP.AutoSize = true;
            radioButtonEEG_LFP.Location = new Point(64, 99);
            radioButtonEEG_LFP.Margin = new Padding(4, 5, 4, 5);
            radioButtonEEG_LFP.Name = "radioButtonEEG_LFP";
            radioButtonEEG_LFP.Size = new Size(102, 24);
            radioButtonEEG_LFP.TabIndex = 1;
            radioButtonEEG_LFP.TabStop = true;
            radioButtonEEG_LFP.Text = "EEG/LFP";
            radioButtonEEG_LFP.UseVisualStyleBackColor = true;
            // 
            // radioButtonSpikeRecordings
            // 
            radioButtonSpikeRecordings.AutoSize = true;
            radioButtonSpikeRecordings.Checked = true;
            radioButtonSpikeRecordings.Location = new Point(64, 62);
            radioButtonSpikeRecordings.Margin = new Padding(4, 5, 4, 5);
            radioButtonSpikeRecordings.Name = "radioButtonSpikeRecordings";
            radioButtonSpikeRecordings.Size = new Size(129, 24);
            radioButtonSpikeRecordings.TabIndex = 0;
            radioButtonSpikeRecordings.TabStop = true;
            radioButtonSpikeRecordings.Text = "Neural spikes";
            radioButtonSpikeRecordings.UseVisualStyleBackColor = true;
            // 
            // FormSetupMultipleStations
            // 
            AutoScaleDimensions = new SizeF(9F, 20F);
            AutoScaleMode = AutoScaleMode.Font;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            ClientSize = new Size(1176, 865);
            Controls.Add(groupBox1);
            Controls.Add(panelBasicOptions);
            Controls.Add(buttonCancel);
            Controls.Add(buttonOK);
            Margin = new Padding(4, 5, 4, 5);
            MinimumSize = new Size(1191, 896);
            Name = "FormSetupMultipleStations";
            Text = "Setup for multiple recording stations";
            VisibleChanged += FormBasicSetup_VisibleChanged;
            splitContainer1.Panel1.ResumeLayout(false);
            splitContainer1.Panel2.ResumeLayout(false);
            ((ISupportInitialize)splitContainer1).EndInit();
            splitContainer1.ResumeLayout(false);
            splitContainer2.Panel1.ResumeLayout(false);
            splitContainer2.Panel1.PerformLayout();
            splitContainer2.Panel2.ResumeLayout(false);
            splitContainer2.Panel2.PerformLayout();
            ((ISupportInitialize)splitContainer2).EndInit();
            splitContainer2.ResumeLayout(false);
            panel1.ResumeLayout(false);
            ((ISupportInitialize)dataGridViewChamberMap).EndInit();
            panelBasicOptions.ResumeLayout(false);
            groupBox1.ResumeLayout(false);
            groupBox1.PerformLayout();
            ((ISupportInitialize)numericUpDownNumEphysBoxes).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
