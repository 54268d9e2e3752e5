/*
 * Builds and runs a per-box DataGridView editor for electrophysiology channel settings. Row 0
 * holds "All" buttons that copy one row's setting to other rows, and each further row edits one
 * virtual channel's references, gain, recording switches, filter cutoffs and exclusion.
 * ArrangeGrid lays out columns and rows from a fixed column table, and UpdateGridForAllChannels
 * and UpdateGridForSingleChannel copy VirtualUnitInfo values into the cells. User edits arrive
 * mainly through CellValueChanged, are checked, packed into an UpdateInfo and handed to the
 * ADBoard through SafelyCallUpdateHandler. DisableHardwareUpdating stops code-written cells from
 * being sent back to the board, and DisableGuiEventHandling stops configuration events from
 * rewriting rows during a board call. InitializeOneGrid must run first, since it binds the box
 * index, board and configuration that most members read.
 */
namespace MiteVex {
    using System;
    using System.Windows.Forms;
    using System.Linq;
    using System.Drawing;
    using System.Diagnostics;

    /// <summary>
    /// Holds one box's grid together with the state needed to translate between cell values and
    /// board updates; grid row r shows channel r - 1.
    /// </summary>
    internal class ChannelManagerPage {
        /// <summary>
        /// The grid this page fills; the constructor wires its events and CleanUp sets this
        /// property to null.
        /// </summary>
        public DataGridViewX DataGridViewObject { get; private set; }
        /// <summary>
        /// Number of fixed items ("Gnd") ahead of the channel list in each hardware reference menu.
        /// ArrangeGrid sets it to 1, so channel c of a bank appears at item c % bankSize + 1. It
        /// stays -1 until then.
        /// </summary>
        int referenceMenuPreambleEntries = -1;
        /// <summary>
        /// Box whose channels this grid shows; set by InitializeOneGrid and compared with the box
        /// index carried by incoming events so that events for other boxes are ignored.
        /// </summary>
        int ephysBoxIndex = -1;
        /// <summary>
        /// Grid column of the gain selectors, found by ArrangeGrid; while it is still -1,
        /// UpdateSupportedGains ignores gain list changes.
        /// </summary>
        int gainColumnIndex = -1;
        /// <summary>
        /// Grid column of the Exclude checkboxes. The "All" handlers read this column to skip
        /// excluded rows, so they depend on ArrangeGrid having set it.
        /// </summary>
        int excludeColumnIndex = -1;
        /// <summary>
        /// Number of fixed items ("Gnd", "Avg") ahead of the channel list in each software
        /// reference menu. ArrangeGrid sets it to 2, so channel c appears at item c + 2.
        /// </summary>
        int softwareReferenceMenuPreambleEntries = -1;
        /// <summary>
        /// While true, CellValueChanged skips the board updates guarded by this flag, so cells
        /// written by the code itself are not echoed back as user edits. Code that writes cells
        /// saves, sets and restores this flag around those writes.
        /// </summary>
        public bool DisableHardwareUpdating = false;
        /// <summary>
        /// Board that receives every UpdateInfo built here; InitializeOneGrid replaces it only when
        /// it is given a non-null board. IsExcluded treats a null board as "nothing excluded".
        /// </summary>
        private ADBoard boardRef;

        /// <summary>
        /// Channel configuration for all boxes. The grid reads its VirtualUnitInfoArray entry for
        /// ephysBoxIndex and asks it which channel owns each crosspoint reference.
        /// </summary>
        private DataStructures.EphysChannelConfig configRef;
        /// <summary>
        /// One entry per channel of the box, starting at zero. The reference handlers in
        /// CellValueChanged compare a new selection with this entry to recolour the old and new
        /// reference rows, then store the new value.
        /// </summary>
        private int[] previousReferenceChannelIndex;
        /// <summary>
        /// Set just before the code writes a cell, so the CellValueChanged raised by that write
        /// returns at once; the handler clears it as it returns.
        /// </summary>
        private bool ignoreNextCellChangeEvent = false;
        /// <summary>
        /// Same array object as configRef.VirtualUnitInfoArray[ephysBoxIndex], so writes through
        /// it, such as the reference resets in UpdateGridForAllChannels, change the configuration
        /// itself.
        /// </summary>
        private DataStructures.VirtualUnitInfo[] vuiArrayRef;
        /// <summary>
        /// Text of a frequency cell when its edit began; captured in CellBeginEdit and written back
        /// by CellValidating when the new text is rejected.
        /// </summary>
        string oldCellVal = "";

        /// <summary>
        /// Grid row (not channel) of the last row the user worked in, or -1 when none. It anchors
        /// Shift-click ranges for checkbox columns and picks the source row for the "All" buttons.
        /// </summary>
        int mostRecentRowClicked = -1;

        /// <summary>
        /// For every bank of the box and every user-configurable reference ID, checks whether any
        /// activated channel of that bank still uses the channel assigned to that crosspoint. When
        /// none does, it recolours that channel's row and asks the board to release the ID by
        /// assigning channel -1. It returns at once while either FormChannelManager flag is set.
        /// </summary>
        private void ValidateCrosspointReferences(int boxIndex) {
            if (FormChannelManager.IgnoreCellChanges || FormChannelManager.DontValidateReferences)
                return;

            for (short curBank = 0; curBank < EventAggregatorPhys.boardList[boxIndex].BanksPerChamber; curBank++) {
                for (int colOnChip = 0; colOnChip < DataStructures.ReferenceConstants.NumUserConfigurableHardwareReferences; colOnChip++) {
                    // Channel that the configuration currently ties to this reference ID within
                    // this bank; a negative value means the ID is free and needs no check.
                    int assignedRowIndex = configRef.GetVirtualRefChannelFromCrosspoint(ephysBoxIndex,
                        curBank,
                        (DataStructures.ReferenceID)colOnChip);

                    if (assignedRowIndex >= 0) {
                        // Check to see if there's actually anything connected to this reference
                        // Also sees if assignedRowIndex actually exists

                        bool rowFound = false;

                        int bankSize = EventAggregatorPhys.boardList[ephysBoxIndex].DevInfo.MaxChannelsPerBank;
                        // Channels of this bank, with the upper bound capped by the activated
                        // count. E.g. 16 channels per bank and 40 activated: bank 2 covers
                        // channels 32 to 39.
                        int firstVirtualIndexForThisBank = curBank * bankSize;
                        int lastVirtualIndexForThisBank = Math.Min(((int)curBank + 1) * bankSize, EventAggregatorPhys.boardList[ephysBoxIndex].GetNumActivatedChannelsInStation);

                        for (int i = firstVirtualIndexForThisBank; i < lastVirtualIndexForThisBank; i++) {
                            // A channel uses this crosspoint when the configuration reports the
                            // assigned channel as its spike reference channel; the first match is
                            // enough.
                            if (configRef.GetVirtualRefChannelSpike(ephysBoxIndex, i) == assignedRowIndex) {
                                rowFound = true;
                                break;
                            }
                        }

                        if (!rowFound) {
                            if (assignedRowIndex >= 0)
                                SetRowBackgroundColor(assignedRowIndex); // Need to update color of row with previously selected reference

                            // No virtual channel found in this bank is connected to this reference
                            // Clear reference back to default "Not connected"
                            UpdateInfo ui = new UpdateInfo();
                            // Channel -1 releases the reference ID for this bank, so a later
                            // selection can claim it again through GetVirtualRefIndex.
                            ui.MakeReferenceAssignment(ephysBoxIndex,
                                curBank,
                                (DataStructures.ReferenceID)colOnChip,
                                -1);
                            SafelyCallUpdateHandler(ref ui, boardRef);
                        }
                    }
                }
            }
        }
        
        /// <summary>
        /// Get the virtual reference channel to use for virtualChannelIndex.
        /// If the virtual reference channel already exists, returns that index.
        /// Otherwise, if requireNewReference is false: returns the first unused virtual reference channel; 
        /// if requireNewReference is true: returns -1.
        /// </summary>
        /// <returns></returns>
        private int GetVirtualRefIndex(int channelIndex, out bool requireNewReference) {
            // Scans the reference IDs of the channel's bank. If one is already tied to
            // channelIndex, it returns that ID with requireNewReference false; otherwise it sets
            // requireNewReference true and returns the lowest unassigned ID, or -1 when every ID
            // is taken. E.g. IDs 0 and 1 tied to other channels and ID 2 free: it returns 2, and
            // the caller must assign it.
            requireNewReference = false;
            int freeChannelFound = -1;
            int virtualChannelsPerBank = EventAggregatorPhys.boardList[ephysBoxIndex].DevInfo.MaxChannelsPerBank;
            // Bank of the channel within the box; with 16 channels per bank, channel 20 lies in
            // bank 1.
            short bankWithinBox = (short)(channelIndex / virtualChannelsPerBank);
            for (int i = 0; i < DataStructures.ReferenceConstants.NumUserConfigurableHardwareReferences; i++) {
                int futureRefChannelVCI = configRef.GetVirtualRefChannelFromCrosspoint(ephysBoxIndex,
                    bankWithinBox,
                    (DataStructures.ReferenceID)i);

                // An ID already tied to this channel is reused, so several channels can share one
                // reference channel without using up more IDs.
                if (futureRefChannelVCI == channelIndex)  // channelIndex already has reference ground
                    return i;

                // The lowest unassigned ID is remembered, but the loop goes on in case a later ID
                // is already tied to channelIndex.
                if (futureRefChannelVCI < 0) {
                    if (freeChannelFound < 0)
                        freeChannelFound = i;
                }
            }
            requireNewReference = true; // We will have to assign the reference 
            return freeChannelFound;  //we only get here if a new reference must be assigned
        }

        /// <summary>
        /// Row 0 holds the "All" buttons, so grid row r shows channel r - 1, and row 0 maps to -1,
        /// which callers treat as "no channel".
        /// </summary>
        private int ChannelFromRow(int row) {
            return row - 1;
        }

        /// <summary>
        /// Inverse of ChannelFromRow: channel 0 sits in row 1, whose header reads "Channel 1".
        /// </summary>
        private int RowFromChannel(int channel) {
            return channel + 1;
        }

        /// <summary>
        /// Column table. Each entry gives the header text, the cell type of the "All" row (a button
        /// in every entry), the cell type of the channel rows, and the column's role. ArrangeGrid
        /// creates grid columns in this order, so an entry's position is its grid column index.
        /// </summary>
        readonly DataGridColumnInfo[] columnsSoftwareRefAdvanced = new DataGridColumnInfo[] {
                new DataGridColumnInfo("Hardware\r\nReference",typeof(DataGridViewButtonCell), typeof(DataGridViewComboBoxCell),DataGridColumnFunction.HardwareReferenceSelection),
                new DataGridColumnInfo("Software reference\r\nfor spike\r\nrecording",typeof(DataGridViewButtonCell),typeof(DataGridViewComboBoxCell),DataGridColumnFunction.SoftwareReferenceSelectionSpike),
                new DataGridColumnInfo("Input range",typeof(DataGridViewButtonCell),typeof(DataGridViewComboBoxCell),DataGridColumnFunction.Gain),
                new DataGridColumnInfo("Enable\r\nspike\r\nrecording",typeof(DataGridViewButtonCell),typeof(DataGridViewCheckBoxCell),DataGridColumnFunction.EnableSpikeRecording),
                new DataGridColumnInfo("Software reference\r\nfor EEG/LFP\r\nrecording",typeof(DataGridViewButtonCell),typeof(DataGridViewComboBoxCell),DataGridColumnFunction.SoftwareReferenceSelectionEEG),
                new DataGridColumnInfo("Enable\r\nEEG/LFP\r\nrecording",typeof(DataGridViewButtonCell),typeof(DataGridViewCheckBoxCell),DataGridColumnFunction.EnableLfpRecording),
                new DataGridColumnInfo("Enable\r\nrecording all\r\nfiltered samples\r\n(USV mode)",typeof(DataGridViewButtonCell),typeof(DataGridViewCheckBoxCell),DataGridColumnFunction.EnableContinuousAllFilteredRecording),
                new DataGridColumnInfo("Spike\r\nlow cut\r\nfilter",typeof(DataGridViewButtonCell),typeof(DataGridViewCheckBoxCell),DataGridColumnFunction.UseSpikeLowCutFilter),
                new DataGridColumnInfo("Spike\r\nlow cut\r\nfreq (Hz)",typeof(DataGridViewButtonCell),typeof(DataGridViewTextBoxCell),DataGridColumnFunction.SpikeLowCutFreq),
                new DataGridColumnInfo("Spike\r\nhigh cut\r\nfilter",typeof(DataGridViewButtonCell),typeof(DataGridViewCheckBoxCell),DataGridColumnFunction.UseSpikeHighCutFilter),
                new DataGridColumnInfo("Spike\r\nhigh cut\r\nfreq (Hz)",typeof(DataGridViewButtonCell),typeof(DataGridViewTextBoxCell),DataGridColumnFunction.SpikeHighCutFreq),
                new DataGridColumnInfo("EEG/LFP\r\nlow cut\r\nfilter",typeof(DataGridViewButtonCell),typeof(DataGridViewCheckBoxCell),DataGridColumnFunction.UseLfpLowCutFilter),
                new DataGridColumnInfo("EEG/LFP\r\nlow cut\r\nfreq (Hz)",typeof(DataGridViewButtonCell),typeof(DataGridViewTextBoxCell),DataGridColumnFunction.LfpLowCutFreq),
                new DataGridColumnInfo("EEG/LFP\r\nhigh cut\r\nfilter",typeof(DataGridViewButtonCell),typeof(DataGridViewCheckBoxCell),DataGridColumnFunction.UseLfpHighCutFilter),
                new DataGridColumnInfo("EEG/LFP\r\nhigh cut\r\nfreq (Hz)",typeof(DataGridViewButtonCell),typeof(DataGridViewTextBoxCell),DataGridColumnFunction.LfpHighCutFreq),
                new DataGridColumnInfo("Use for\r\nsoftware\r\naverage\r\nreference",typeof(DataGridViewButtonCell),typeof(DataGridViewCheckBoxCell),DataGridColumnFunction.UseForAveraging),
                new DataGridColumnInfo("Exclude\r\nfrom\r\ndisplay/recording",typeof(DataGridViewButtonCell),typeof(DataGridViewCheckBoxCell),DataGridColumnFunction.Exclude),
            };

        /// <summary>
        /// Copy of the column table made by ArrangeGrid. Handlers index it with e.ColumnIndex to
        /// learn a column's role, so it must match the grid's current columns.
        /// </summary>
        DataGridColumnInfo[] columns;
        /// <summary>
        /// Set while SafelyCallUpdateHandler is inside a board call.
        /// UpdateGridForSingleChannel(int) then returns at once, so configuration events raised
        /// during that call do not rewrite cells being edited.
        /// </summary>
        public bool DisableGuiEventHandling = false;

        /// <summary>
        /// Creates the grid for one box and wires its events; the grid stays empty until
        /// InitializeOneGrid or ArrangeGrid builds columns and rows. The two EventAggregatorPhys
        /// subscriptions stay in place until CleanUp removes them.
        /// </summary>
        public ChannelManagerPage(int _boxIndex) {
            DataGridViewObject = new DataGridViewX(_boxIndex);

            DataGridViewObject.AllowUserToAddRows = false;
            DataGridViewObject.AllowUserToOrderColumns = false;

            mostRecentRowClicked = -1;
            DataGridViewObject.CellValueChanged += new DataGridViewCellEventHandler(DataGridWithCheckBoxes_CellValueChanged);
            DataGridViewObject.CellValidating += DataGridViewObject_CellValidating;
            DataGridViewObject.CellBeginEdit += DataGridViewObject_CellBeginEdit;
            DataGridViewObject.SelectionChanged += new System.EventHandler(dataGridView_SelectionChanged);
            DataGridViewObject.CellClick += new DataGridViewCellEventHandler(dataGridView_CellClick);
            DataGridViewObject.CellContentClick += new DataGridViewCellEventHandler(dataGridView_CellContentClick);
            DataGridViewObject.CellPainting += DataGridViewX_CellPainting;

            // With EditOnEnter, editing starts as soon as a cell becomes current, so combo boxes
            // and checkboxes respond to the first click.
            DataGridViewObject.EditMode = DataGridViewEditMode.EditOnEnter;

            EventAggregatorPhys.UpdatedChannelConfiguration += EventAggregatorPhys_UpdateChannelConfiguration;
            EventAggregatorPhys.UpdatedSupportedGainList += UpdateSupportedGains;
        }

        /// <summary>
        /// Accepts a cutoff only when the text parses, in the current culture, as a number greater
        /// than 0 and at most 20000 Hz for spikes or 1000 Hz for EEG/LFP. cutoffFrequency holds the
        /// parsed value, or 0 when the input is null or not a number. E.g. "1500" passes for spikes
        /// but fails for LFP; "0" and the initial "unknown" both fail.
        /// </summary>
        private bool isValidFreqCutoff(object t, bool isSpike, out double cutoffFrequency) {
            cutoffFrequency = 0;
            if (t == null) // Frequency selected is empty?
                return false;
            if (!double.TryParse(t.ToString(), out cutoffFrequency)) // Can't interpret frequency selected?
                return false;
            if (cutoffFrequency <= 0) // Frequency selected is out of range?
                return false;
            double maxAllowedFrequency = isSpike ? 20000 : 1000;
            if (cutoffFrequency > maxAllowedFrequency) // Frequency selected is out of range?
                return false;
            return true;
        }

        /// <summary>
        /// Runs when a cell is about to be committed. For the four frequency columns an invalid
        /// entry is rolled back: the edit is cancelled, the text saved in CellBeginEdit is
        /// restored, and e.Cancel keeps the user in the cell. Other columns, the "All" row and row
        /// headers pass unchecked.
        /// </summary>
        private void DataGridViewObject_CellValidating(object sender, DataGridViewCellValidatingEventArgs e) {
            int channel = ChannelFromRow(e.RowIndex);
            if (e.ColumnIndex < 0 || channel < 0)
                return;
            var column = columns[e.ColumnIndex];
            // Spike columns allow up to 20000 Hz and EEG/LFP columns up to 1000 Hz, so the limit
            // depends on which frequency column is being edited.
            bool isSpike = column.ColumnFunction == DataGridColumnFunction.SpikeLowCutFreq || column.ColumnFunction == DataGridColumnFunction.SpikeHighCutFreq;
            switch (column.ColumnFunction) {
                case DataGridColumnFunction.SpikeLowCutFreq:
                case DataGridColumnFunction.SpikeHighCutFreq:
                case DataGridColumnFunction.LfpLowCutFreq:
                case DataGridColumnFunction.LfpHighCutFreq:
                    // The cell still holds its old value at this point; e.FormattedValue is the
                    // text about to be committed, and that is what gets checked.
                    var valueCell = (DataGridViewTextBoxCell)DataGridViewObject.Rows[e.RowIndex].Cells[e.ColumnIndex];
                    double cutoffFreq;
                    if (!isValidFreqCutoff(e.FormattedValue, isSpike, out cutoffFreq)) {
                        DataGridViewObject.CancelEdit();
                        valueCell.Value = oldCellVal;
                        e.Cancel = true;
                    }
                    break;
                case DataGridColumnFunction.UseSpikeHighCutFilter: break;
                case DataGridColumnFunction.UseLfpLowCutFilter: break;
                case DataGridColumnFunction.UseLfpHighCutFilter: break;
                default: break;
            }
        }

        /// <summary>
        /// Remembers a frequency cell's text when editing begins, so that CellValidating can put it
        /// back if the new text is rejected.
        /// </summary>
        private void DataGridViewObject_CellBeginEdit(object sender, DataGridViewCellCancelEventArgs e) {
            int channel = ChannelFromRow(e.RowIndex);
            if (e.ColumnIndex < 0 || channel < 0)
                return;
            var column = columns[e.ColumnIndex];
            switch (column.ColumnFunction) {
                case DataGridColumnFunction.SpikeLowCutFreq:
                case DataGridColumnFunction.SpikeHighCutFreq:
                case DataGridColumnFunction.LfpLowCutFreq:
                case DataGridColumnFunction.LfpHighCutFreq:
                    var valueCell = (DataGridViewTextBoxCell)DataGridViewObject.Rows[e.RowIndex].Cells[e.ColumnIndex];
                    oldCellVal = valueCell.Value.ToString();
                    break;
                default: break;
            }
        }

        /// <summary>
        /// Removes the two EventAggregatorPhys handlers added in the constructor and drops the grid
        /// reference; the grid's own event handlers stay attached to it.
        /// </summary>
        public void CleanUp() {
            EventAggregatorPhys.UpdatedChannelConfiguration -= EventAggregatorPhys_UpdateChannelConfiguration;
            EventAggregatorPhys.UpdatedSupportedGainList -= UpdateSupportedGains;
            DataGridViewObject = null;
        }

        /// <summary>
        /// Called when gains are adjusted by AutoConfigureGains() for a box
        /// </summary>
        /// <param name="_boxIndex"></param>
        public void UpdateSupportedGains(int _boxIndex) {
            // Gain-list notices for other boxes, or ones arriving before ArrangeGrid has found the
            // gain column, are ignored.
            if (gainColumnIndex < 0 || _boxIndex != ephysBoxIndex)
                return;
            PopulateGains();
        }

        /// <summary>
        /// Populates one or all gain selectors for this grid with the gain options available according 
        /// to the gain list of the box's DAQ device and the box's preamp gain. The two are multiplied
        /// together and shown as channel gains.
        /// </summary>
        /// <param name="_chan"></param>
        public void PopulateGains(int _chan = -1) {
            // Rebuilds the gain menus for one channel (_chan) or, when _chan is negative, for
            // every channel row. Items follow GainList order, and each is a DAQ gain times the
            // preamp gain; e.g. DAQ gain 2 with preamp gain 10 is listed as 20, as formatted by
            // GetFormattedGainString. CellValueChanged relies on that order when mapping a menu
            // position back to a DAQ gain.
            ADBoard board = EventAggregatorPhys.daqManager.GetBoardFromBoxIndex(ephysBoxIndex);
            // Boards that are not NI DAQ leave the menus untouched, so each gain cell keeps the
            // single empty item added by ArrangeGrid.
            if (!board.IsNiDAQ()) // No gain settings for Intan boards
                return;

            int firstChannel;
            int lastChannel;
            if (_chan < 0) {
                firstChannel = 0;
                // The upper bound is exclusive, as in the single-channel case (_chan to _chan +
                // 1).
                lastChannel = DataGridViewObject.MaxChannelInGrid();
            } else {
                firstChannel = _chan;
                lastChannel = _chan + 1;
            }

            // We sometimes set the new values of some combo control's 
            // combo boxes here which we don't want to interpret
            // as the user sending us new values.
            bool oldSetting = DisableHardwareUpdating;
            // Clearing and refilling items changes cell values, which would otherwise go to the
            // board as user gain choices.
            DisableHardwareUpdating = true;

            double preampGain = board.GetPreampGain(ephysBoxIndex);
            var info = (DAQ_NI.DeviceInfoNI)board.DevInfo;
            // The column is renamed from "Input range" once real gains are listed.
            DataGridViewObject.Columns[gainColumnIndex].HeaderText = "Channel Gain";
            for (int channel = firstChannel; channel < lastChannel; channel++) {
                var gainMenu = (DataGridViewComboBoxCell)DataGridViewObject.Rows[RowFromChannel(channel)].Cells[gainColumnIndex];
                // Position of the current choice, read before the items are cleared. It is kept
                // when the new list still has that position; otherwise the first gain is chosen.
                // E.g. position 3 survives a new list of 4 gains but falls back to item 0 with a
                // list of 3.
                int previouslySelectedIndex = DataGridViewObject.FindIndex(gainMenu);
                gainMenu.Value = null;
                gainMenu.Items.Clear();
                foreach (double gain in info.GainList) {
                    string itemText = DataStructures.VirtualUnitInfo.GetFormattedGainString(gain * preampGain);
                    gainMenu.Items.Add(itemText);
                }

                if (previouslySelectedIndex >= 0 && previouslySelectedIndex < gainMenu.Items.Count)
                    gainMenu.Value = gainMenu.Items[previouslySelectedIndex];
                else
                    gainMenu.Value = gainMenu.Items[0];
            }

            // Restores the caller's setting rather than false, so a call from ArrangeGrid, which
            // holds the flag true, leaves it true.
            DisableHardwareUpdating = oldSetting;
        }

        /// <summary>
        /// Binds the page to a box, board and configuration, then lays out a grid of defaults with
        /// ArrangeGrid(false, ...); filling from the configuration is left to a later
        /// UpdateGridForAllChannels. A null board or config keeps whatever was bound before, but a
        /// configuration must have been bound at least once, since its channel array is read here.
        /// </summary>
        public void InitializeOneGrid(int ephysBoxIndex, ADBoard board, DataStructures.EphysChannelConfig config, bool showFilterSettings, bool softwareRef) {
            this.ephysBoxIndex = ephysBoxIndex;


            if (board != null)
                boardRef = board;
            if (config != null)
                configRef = config;

            // One history slot per channel in the configuration, each starting at 0.
            previousReferenceChannelIndex = new int[configRef.VirtualUnitInfoArray[ephysBoxIndex].Length];
            vuiArrayRef = configRef.VirtualUnitInfoArray[ephysBoxIndex];

            ArrangeGrid(false, showFilterSettings, softwareRef);
        }

        /// <summary>
        /// Shows row 0 and channel rows 1 to nChan and hides any later rows; with 32 activated
        /// channels, rows 0 to 32 stay visible.
        /// </summary>
        public void SetRowVisibility() {
            int nChan= EventAggregatorPhys.daqManager.GetBoardFromBoxIndex(ephysBoxIndex).GetNumActivatedChannelsInStation;
            for (int i = 0; i < DataGridViewObject.RowCount; i++)
                DataGridViewObject.Rows[i].Visible = (i <= nChan);
        }

        /// <summary>
        /// Counts visible rows and subtracts the "All" row, giving the number of channel rows
        /// shown; NeedUpdate compares it with the activated channel count.
        /// </summary>
        public int CountVisibleChans() {
            int n = 0;
            for (int i = 0; i < DataGridViewObject.RowCount; i++)
                if (DataGridViewObject.Rows[i].Visible) n++;
            return (n - 1); //Remove the first row in the count as it is the selection row in the channel selector
        }

        /// <summary>
        /// Sets column visibility from the board and the two flags. Gain is shown only for NI DAQ
        /// boards; filter columns only when filter settings are shown and the board allows software
        /// LFP filtering; the hardware reference column only when the device has a selectable
        /// reference; software reference columns when both flags are set or the hardware reference
        /// is not selectable. Columns with other roles keep their visibility.
        /// </summary>
        public void SetColumnVisibility(bool showFilterSettings, bool showSoftwareRef) {
            ADBoard board = EventAggregatorPhys.daqManager.GetBoardFromBoxIndex(ephysBoxIndex);
            bool allowSoftwareLfpFilter = board.AllowSoftwareLfpFilter();
            for (int i = 0; i < DataGridViewObject.ColumnCount; i++) {
                switch (columns[i].ColumnFunction) {
                    case DataGridColumnFunction.Gain:
                        DataGridViewObject.Columns[i].Visible = board.IsNiDAQ();
                        break;
                    case DataGridColumnFunction.UseSpikeLowCutFilter:
                    case DataGridColumnFunction.SpikeLowCutFreq:
                    case DataGridColumnFunction.UseSpikeHighCutFilter:
                    case DataGridColumnFunction.SpikeHighCutFreq:
                    case DataGridColumnFunction.UseLfpLowCutFilter:
                    case DataGridColumnFunction.LfpLowCutFreq:
                    case DataGridColumnFunction.UseLfpHighCutFilter:
                    case DataGridColumnFunction.LfpHighCutFreq:
                        DataGridViewObject.Columns[i].Visible = showFilterSettings && allowSoftwareLfpFilter;
                        break;
                }
                // A second switch is used because the first covers only gain and filter roles;
                // every role reaches this one, and continue moves on to the next column.
                switch (columns[i].ColumnFunction) {
                    case DataGridColumnFunction.HardwareReferenceSelection:
                        DataGridViewObject.Columns[i].Visible = board.DevInfo.HardwareSelectableReference;
                        continue;
                    case DataGridColumnFunction.SoftwareReferenceSelectionSpike:
                    case DataGridColumnFunction.SoftwareReferenceSelectionEEG:
                        DataGridViewObject.Columns[i].Visible = (showFilterSettings && showSoftwareRef) || !board.DevInfo.HardwareSelectableReference;
                        continue;
                    default:
                        continue;
                }
            }
        }

        /// <summary>
        /// True when the number of channel rows shown differs from the board's activated channel
        /// count.
        /// </summary>
        public bool NeedUpdate() {
            return !(CountVisibleChans() == EventAggregatorPhys.daqManager.GetBoardFromBoxIndex(ephysBoxIndex).GetNumActivatedChannelsInStation);
        }

        /// <summary>
        /// Rebuilds all columns and rows. While it builds, FormChannelManager.IgnoreCellChanges and
        /// DisableHardwareUpdating are set so the many programmatic cell writes are not treated as
        /// edits. Columns are created with a button template, so the first row added becomes the
        /// "All" row; the templates are then switched to each column's CellType before channel rows
        /// are added. When populateFromConfig is true the rows are filled from the configuration;
        /// otherwise they keep their defaults.
        /// </summary>
        public void ArrangeGrid(bool populateFromConfig, bool showFilterSettings, bool softwareRef) {
            excludeColumnIndex = -1;
            mostRecentRowClicked = -1;
            // Boxes without a DAQ device get no rebuild; the return comes before anything is
            // cleared, so the grid keeps what it showed before.
            if (configRef.EphysBoxIndexToDaqDeviceIndex(ephysBoxIndex) < 0)
                return;

            var board = EventAggregatorPhys.daqManager.GetBoardFromBoxIndex(ephysBoxIndex);
            int virtualChannelsActivated = board.GetNumActivatedChannelsInStation;

            DisableHardwareUpdating = true;
            FormChannelManager.IgnoreCellChanges = true;
            DataGridViewObject.AllowUserToResizeRows = false;
            DataGridViewObject.SuspendLayout();
            // Left while its column still exists: Mono's grid fails to leave a clicked cell once
            // the columns are cleared.
            DataGridViewObject.CurrentCell = null;
            DataGridViewObject.Columns.Clear();
            DataGridViewObject.Rows.Clear();

            DataGridViewObject.EnableHeadersVisualStyles = false;

            // columns is a separate array, but its DataGridColumnInfo entries are the same objects
            // as in the table, so changing an entry's fields changes the table too.
            var cmiCols = columnsSoftwareRefAdvanced;
            columns = new DataGridColumnInfo[cmiCols.Length];
            Array.Copy(cmiCols, columns, cmiCols.Length);

            for (int i = 0; i < columns.Length; i++) {
                // The column is created with the header-row template, a button cell, which is the
                // cell type row 0 receives below.
                var col = new DataGridViewColumn((DataGridViewCell)Activator.CreateInstance(columns[i].HeaderCellType)) {
                    HeaderText = columns[i].HeaderText
                };
                switch (columns[i].ColumnFunction) {
                    case DataGridColumnFunction.Gain:
                        gainColumnIndex = i;
                        break;
                    case DataGridColumnFunction.Exclude:
                        excludeColumnIndex = i;
                        break;
                }

                col.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
                col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                col.AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells;
                DataGridViewObject.Columns.Add(col);
            }
            // Added while every column still has its button template, so row 0 consists of "All"
            // buttons; clicking one runs dataGridView_CellContentClick.
            DataGridViewObject.Rows.Add();
            DataGridViewRow row = DataGridViewObject.Rows[0];
            row.HeaderCell.Value = "-";

            for (int i = 0; i < DataGridViewObject.Columns.Count; i++) {
                if (row.Cells[i].GetType() == typeof(DataGridViewButtonCell))
                    row.Cells[i].Value = "All";
                else if (row.Cells[i].GetType() == typeof(DataGridViewTextBoxCell))
                    row.Cells[i].ReadOnly = true;
            }

            // From here on, new rows get each column's own cell type (combo box, checkbox or text
            // box).
            for (int column = 0; column < DataGridViewObject.Columns.Count; column++) {
                DataGridViewObject.Columns[column].CellTemplate = (DataGridViewCell)Activator.CreateInstance(columns[column].CellType);
            }

            // Rows are added in channel order, so row RowFromChannel(channel) is the one just
            // added.
            for (int channel = 0; channel < virtualChannelsActivated; channel++) {
                DataGridViewObject.Rows.Add();
                row = DataGridViewObject.Rows[RowFromChannel(channel)];
                row.HeaderCell.Value = "Channel " + RowFromChannel(channel);
                row.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;

                for (int column = 0; column < columns.Length; column++) {
                    switch (columns[column].ColumnFunction) {
                        case DataGridColumnFunction.SoftwareReferenceSelectionSpike:
                        case DataGridColumnFunction.SoftwareReferenceSelectionEEG:
                            // Software reference menu: "Gnd" at 0, "Avg" at 1, then every
                            // activated channel numbered from 1, with the row's own channel marked
                            // "(self)". With 4 channels, channel 2's menu is Gnd, Avg, 1, 2, 3
                            // (self), 4, and channel c sits at item c + 2.
                            var cell = (DataGridViewComboBoxCell)row.Cells[column];
                            cell.Items.Add("Gnd");
                            cell.Items.Add("Avg");
                            softwareReferenceMenuPreambleEntries = cell.Items.Count;

                            for (int i = 0; i < virtualChannelsActivated; i++) {
                                if (i == channel)
                                    cell.Items.Add((i + 1).ToString() + " (self)");
                                else
                                    cell.Items.Add((i + 1).ToString());
                            }
                            // Each menu starts on "Gnd" until the configuration is loaded.
                            cell.Value = cell.Items[0];
                            break;
                        case DataGridColumnFunction.HardwareReferenceSelection:
                            {
                                // The hardware reference menu lists only channels of the row's own
                                // bank after "Gnd". With 16 per bank and 40 activated, channel 35
                                // gets Gnd followed by 33 to 40, so its own entry "36 (self)" is
                                // item 35 % 16 + 1 = 4.
                                var refCell = (DataGridViewComboBoxCell)row.Cells[column];

                                refCell.Items.Add("Gnd");

                                referenceMenuPreambleEntries = refCell.Items.Count;

                                int bankSize = board.DevInfo.MaxChannelsPerBank;
                                int firstVirtualIndexForThisBank = (channel / bankSize) * bankSize;
                                int lastVirtualIndexForThisBank = Math.Min(firstVirtualIndexForThisBank + bankSize, virtualChannelsActivated);

                                for (int i = firstVirtualIndexForThisBank; i < lastVirtualIndexForThisBank; i++) {
                                    if (i == channel)
                                        refCell.Items.Add((i + 1).ToString() + " (self)");
                                    else
                                        refCell.Items.Add((i + 1).ToString());
                                }
                                refCell.Value = refCell.Items[0];
                                break;
                            }
                        // Placeholder text that fails isValidFreqCutoff, so filter updates for the
                        // row are skipped until the configuration or the user supplies a number.
                        case DataGridColumnFunction.SpikeLowCutFreq:
                        case DataGridColumnFunction.SpikeHighCutFreq:
                            ((DataGridViewTextBoxCell)row.Cells[column]).Value = "unknown";
                            break;
                        case DataGridColumnFunction.UseSpikeLowCutFilter:
                        case DataGridColumnFunction.UseSpikeHighCutFilter:
                            ((DataGridViewCheckBoxCell)row.Cells[column]).Value = true;
                            break;
                        case DataGridColumnFunction.UseLfpLowCutFilter:
                        case DataGridColumnFunction.UseLfpHighCutFilter:
                            // On boards without software LFP filtering, the LFP filter cells are
                            // greyed and made read-only; the column and its header are greyed
                            // once, while channel 0's row is built.
                            if (!board.AllowSoftwareLfpFilter()) {
                                var lfpChkCell = (DataGridViewCheckBoxCell)row.Cells[column];
                                lfpChkCell.FlatStyle = FlatStyle.Popup;
                                lfpChkCell.ReadOnly = true;
                                lfpChkCell.Style.ForeColor = SystemColors.GrayText;
                                lfpChkCell.Style.BackColor = SystemColors.Control;

                                //Gray out the entire column if we see a setting that says this board doesn't allow software lfp filter.
                                //This might need to change in the future if there are more kinds of board without software lfp filter
                                if (channel == 0) {
                                    DataGridViewObject.Columns[column].ReadOnly = true;
                                    DataGridViewObject.Columns[column].HeaderCell.Style.ForeColor = SystemColors.GrayText;
                                    DataGridViewObject.Columns[column].HeaderCell.Style.BackColor = SystemColors.Control;
                                }

                            }
                            break;
                        case DataGridColumnFunction.LfpLowCutFreq:
                        case DataGridColumnFunction.LfpHighCutFreq:
                            if (!board.AllowSoftwareLfpFilter()) {
                                var lfpTxtCell = (DataGridViewTextBoxCell)row.Cells[column];
                                lfpTxtCell.ReadOnly = true;
                                lfpTxtCell.Style.ForeColor = SystemColors.GrayText;

                                //Gray out the entire column if we see a setting that says this board doesn't allow software lfp filter.
                                //This might need to change in the future if there are more kinds of board without software lfp filter
                                if (channel == 0) {
                                    DataGridViewObject.Columns[column].ReadOnly = true;
                                    DataGridViewObject.Columns[column].HeaderCell.Style.ForeColor = SystemColors.GrayText;
                                    DataGridViewObject.Columns[column].HeaderCell.Style.BackColor = SystemColors.Control;
                                }
                            }
                            break;
                        case DataGridColumnFunction.Gain:
                            // A single empty item gives the combo box a valid value until
                            // PopulateGains fills in real gains.
                            var gainCell = (DataGridViewComboBoxCell)row.Cells[column];
                            gainCell.Items.Add("");
                            gainCell.Value = "";
                            break;
                        case DataGridColumnFunction.EnableSpikeRecording:
                        case DataGridColumnFunction.EnableContinuousAllFilteredRecording:
                        case DataGridColumnFunction.EnableLfpRecording:
                        case DataGridColumnFunction.Exclude:
                        case DataGridColumnFunction.UseForAveraging:
                            row.Cells[column].Value = false;
                            break;
                    }
                }
            }
            // Runs while DisableHardwareUpdating is still true, so refilling the gain menus is not
            // sent to the board.
            PopulateGains();
            SetColumnVisibility(showFilterSettings, softwareRef);
            var dgvHandle = DataGridViewObject.Handle; // This will cause an "owning control" to be created for the DataGridView.
            //  We need this because Color needs it (otherwise VS will raise "Color is null" exceptions).

            DataGridViewObject.AutoResizeColumnHeadersHeight();
            DataGridViewObject.AutoResizeRowHeadersWidth(DataGridViewRowHeadersWidthSizeMode.AutoSizeToAllHeaders);

            // IgnoreCellChanges is cleared before filling from the configuration, so
            // CellValueChanged runs for those writes and can track reference selections and row
            // colours, while DisableHardwareUpdating stays true until the end.
            FormChannelManager.IgnoreCellChanges = false;
            if (populateFromConfig)
                UpdateGridForAllChannels();

            DisableHardwareUpdating = false;
            DataGridViewObject.ResumeLayout();
        }

        /// <summary>
        /// Pixel size of the visible part of the grid: header height plus visible row heights, and
        /// row-header width plus visible column widths plus one pixel per column, hidden ones
        /// included. E.g. three visible 22-pixel rows under a 60-pixel header give a height of 126.
        /// </summary>
        public Size GetGridDimensionsPixels() {
            Size s = new Size();
            s.Height = DataGridViewObject.ColumnHeadersHeight +
                                (DataGridViewObject.Rows.OfType<DataGridViewRow>()
                                           .Where(r => r.Visible).Select(r => r.Height).Sum());
            s.Width = DataGridViewObject.RowHeadersWidth + (DataGridViewObject.Columns.OfType<DataGridViewColumn>()
                                         .Where(c => c.Visible).Select(c => c.Width).Sum());
            s.Width += DataGridViewObject.Columns.Count;
            return s;
        }

        /// <summary>
        /// Populates the virtual channel settings media with the content from the config file for the specific box.
        /// Content from the config file is copied directly into the grid, which requires that the UI adhere to the same limitations
        /// as the config file, specifically regarding the selection of a reference for a virtual channel, only being able to
        /// select from those allowed within its bank.
        /// </summary>
        public void UpdateGridForAllChannels() {
            // Before filling each row, resets any software reference that points at or beyond the
            // number of rows filled to GROUND. The reset is written into the configuration through
            // vuiArrayRef, and it keeps the software reference menu lookups in range. E.g. with 32
            // rows, a spike reference of 40 becomes GROUND. All rows are recoloured once at the
            // end.
            if (vuiArrayRef == null)
                return;
            int count = Math.Min(vuiArrayRef.Length, DataGridViewObject.MaxChannelInGrid());
            bool oldSetting = DisableHardwareUpdating;
            DisableHardwareUpdating = true;
            for (int channel = 0; channel < vuiArrayRef.Length && channel < count; channel++) {
                // First checks to make sure the virtual reference channels haven't been changed by
                //  someone else.
                if (vuiArrayRef[channel].SoftwareReferenceVirtualChannelIndexSpike >= count)
                    vuiArrayRef[channel].SoftwareReferenceVirtualChannelIndexSpike = DataStructures.ReferenceConstants.GROUND;
                if (vuiArrayRef[channel].SoftwareReferenceVirtualChannelIndexEEG >= count)
                    vuiArrayRef[channel].SoftwareReferenceVirtualChannelIndexEEG = DataStructures.ReferenceConstants.GROUND;

                UpdateGridForSingleChannel(channel, vuiArrayRef[channel]);
            }
            RefreshAllRowsColor();
            DisableHardwareUpdating = oldSetting;
        }

        /// <summary>
        /// Update the row handling the virtual channel specified in virtualChannelIndex
        /// </summary>
        /// <param name="virtualChannelIndex"></param>
        private void UpdateGridForSingleChannel(int virtualChannelIndex) {
            // Returns without touching the grid while it is being rebuilt, during a board call,
            // before a configuration is bound, or for an index past the channel array. A negative
            // index refreshes every channel row.
            if (FormChannelManager.IgnoreCellChanges)
                return;

            if (DisableGuiEventHandling == true)
                return;

            if (vuiArrayRef == null)
                return;
            if (virtualChannelIndex >= vuiArrayRef.Length)
                return;

            if (virtualChannelIndex < 0) {
                for (int i = 0; i < DataGridViewObject.MaxChannelInGrid(); i++) {
                    UpdateGridForSingleChannel(i, vuiArrayRef[i]);
                }
                return;
            }
            UpdateGridForSingleChannel(virtualChannelIndex, vuiArrayRef[virtualChannelIndex]);
        }

        /// <summary>
        /// Update the row handling the virtual channel specified in channel 
        /// </summary>
        /// <param name="channel"></param>
        /// <param name="vui"></param>
        private void UpdateGridForSingleChannel(int channel, DataStructures.VirtualUnitInfo vui) {
            // Copies one VirtualUnitInfo into its row with DisableHardwareUpdating held true, so
            // the flag-guarded board updates in CellValueChanged are skipped for these writes.
            // Cells whose role is not listed below are left as they are.
            if (channel >= DataGridViewObject.MaxChannelInGrid())
                return;

            bool oldSetting = DisableHardwareUpdating;
            DisableHardwareUpdating = true;

            DataGridViewRow row = DataGridViewObject.Rows[RowFromChannel(channel)];

            for (int column = 0; column < columns.Length; column++) {
                switch (columns[column].ColumnFunction) {
                    case DataGridColumnFunction.HardwareReferenceSelection:
                        DataGridViewComboBoxCell crossPointCell = (DataGridViewComboBoxCell)row.Cells[column];
                        int maxVirtualChanPerChip = EventAggregatorPhys.boardList[ephysBoxIndex].DevInfo.MaxChannelsPerBank;
                        // Asks which channel owns the crosspoint reference this channel uses,
                        // within the channel's bank. The menu item is that channel's position in
                        // the bank plus the "Gnd" entry. E.g. 16 per bank and owner channel 18:
                        // item 18 % 16 + 1 = 3, labelled "19".
                        int targetIndex = configRef.GetVirtualRefChannelFromCrosspoint(ephysBoxIndex, (short)(channel / maxVirtualChanPerChip), vui.CrosspointReference);

                        // No owner means the channel is on ground, shown as item 0.
                        if (targetIndex < 0)
                            crossPointCell.Value = crossPointCell.Items[0];
                        if (targetIndex >= 0)
                            crossPointCell.Value = crossPointCell.Items[(targetIndex % maxVirtualChanPerChip) + referenceMenuPreambleEntries];
                        break;
                    case DataGridColumnFunction.SoftwareReferenceSelectionSpike:
                        var refCellSpike = (DataGridViewComboBoxCell)row.Cells[column];
                        int softwareRefChannelIndexSpike = vui.SoftwareReferenceVirtualChannelIndexSpike;

                        // GROUND and AVERAGE map to the two fixed items, and a channel index c
                        // maps to item c + 2; other negative values leave the cell unchanged.
                        if (softwareRefChannelIndexSpike == DataStructures.ReferenceConstants.GROUND)
                            refCellSpike.Value = refCellSpike.Items[0];
                        else if (softwareRefChannelIndexSpike == DataStructures.ReferenceConstants.AVERAGE)
                            refCellSpike.Value = refCellSpike.Items[1];
                        else if (softwareRefChannelIndexSpike >= 0)
                            refCellSpike.Value = refCellSpike.Items[softwareRefChannelIndexSpike + softwareReferenceMenuPreambleEntries];
                        break;
                    case DataGridColumnFunction.SoftwareReferenceSelectionEEG:
                        var refCellEEG = (DataGridViewComboBoxCell)row.Cells[column];
                        int softwareRefChannelIndexEEG = vui.SoftwareReferenceVirtualChannelIndexEEG;

                        if (softwareRefChannelIndexEEG == DataStructures.ReferenceConstants.GROUND)
                            refCellEEG.Value = refCellEEG.Items[0];
                        else if (softwareRefChannelIndexEEG == DataStructures.ReferenceConstants.AVERAGE)
                            refCellEEG.Value = refCellEEG.Items[1];
                        else if (softwareRefChannelIndexEEG >= 0)
                            refCellEEG.Value = refCellEEG.Items[softwareRefChannelIndexEEG + softwareReferenceMenuPreambleEntries];
                        break;
                    case DataGridColumnFunction.Exclude:
                        row.Cells[column].Value = vui.Exclude;
                        break;
                    case DataGridColumnFunction.EnableSpikeRecording:
                        row.Cells[column].Value = vui.RecordSpikes;
                        break;
                    case DataGridColumnFunction.EnableContinuousAllFilteredRecording:
                        row.Cells[column].Value = vui.RecordAllFilteredSamples;
                        break;
                    case DataGridColumnFunction.EnableLfpRecording:
                        row.Cells[column].Value = vui.RecordLfp;
                        break;
                    case DataGridColumnFunction.UseSpikeLowCutFilter:
                        row.Cells[column].Value = vui.UseLowCutFilter;
                        break;
                    case DataGridColumnFunction.SpikeLowCutFreq:
                        row.Cells[column].Value = vui.LowCutFreq;
                        break;
                    case DataGridColumnFunction.UseSpikeHighCutFilter:
                        row.Cells[column].Value = vui.UseHighCutFilter;
                        break;
                    case DataGridColumnFunction.SpikeHighCutFreq:
                        row.Cells[column].Value = vui.HighCutFreq;
                        break;
                    case DataGridColumnFunction.UseLfpLowCutFilter:
                        row.Cells[column].Value = vui.UseLowCutFilterLfp;
                        break;
                    case DataGridColumnFunction.LfpLowCutFreq:
                        row.Cells[column].Value = vui.LowCutFreqLfp;
                        break;
                    case DataGridColumnFunction.UseLfpHighCutFilter:
                        row.Cells[column].Value = vui.UseHighCutFilterLfp;
                        break;
                    case DataGridColumnFunction.LfpHighCutFreq:
                        row.Cells[column].Value = vui.HighCutFreqLfp;
                        break;
                    case DataGridColumnFunction.UseForAveraging:
                        row.Cells[column].Value = vui.UseForAverageReference;
                        break;
                    case DataGridColumnFunction.Gain:
                        // The stored DAQ gain is matched exactly against GainList. Since
                        // PopulateGains builds the menu in GainList order, the match's position is
                        // the menu item; a gain not in the list leaves the selection unchanged.
                        double dg = vui.DaqGain;
                        DataGridViewComboBoxCell gainCtrl = (DataGridViewComboBoxCell)row.Cells[column];

                        var board = EventAggregatorPhys.daqManager.GetBoardFromBoxIndex(ephysBoxIndex);
                        if (board.IsNiDAQ()) {
                            int gainIndex = Array.IndexOf(((DAQ_NI.DeviceInfoNI)board.DevInfo).GainList, dg);
                            if (gainIndex >= 0)
                                gainCtrl.Value = gainCtrl.Items[gainIndex];
                        }
                        break;
                }
            }
            DisableHardwareUpdating = oldSetting;
        }

        /// <summary>
        /// Take a color and scale its value down to dark% percent
        /// dark > 100 is undefined
        /// </summary>
        /// <param name="c"></param>
        /// <param name="dark"></param>
        /// <returns></returns>
        private Color Darken(Color c, int dark) {
            // Scales red, green and blue by dark/100 using integer division and returns an opaque
            // colour, since the three-argument Color.FromArgb sets alpha to 255. E.g. (237, 237,
            // 237) at 40 gives (94, 94, 94).
            return Color.FromArgb((c.R * dark) / 100, (c.G * dark) / 100, (c.B * dark) / 100);
        }

        /// <summary>
        /// Returns true if this cell should be set to read-only, by checking if the channel has been
        /// marked as excluded. The cell's read-only state is set accordingly.
        /// </summary>
        /// <param name="columnIndex"></param>
        /// <param name="channel"></param>
        /// <returns></returns>
        private bool RecommendReadOnly(int columnIndex, int channel) {
            // Besides answering, sets the cell's ReadOnly flag. The Exclude checkbox is made
            // editable, so an excluded channel can be included again, and every other cell of an
            // excluded channel becomes read-only. A negative channel (the "All" row) just answers
            // true.
            if (channel < 0)
                return true;

            var cell = DataGridViewObject.Rows[RowFromChannel(channel)].Cells[columnIndex];
            if (columns[columnIndex].ColumnFunction == DataGridColumnFunction.Exclude) {
                cell.ReadOnly = false;
                return false;
            }

            if (IsExcluded(channel)) {
                cell.ReadOnly = true;
                return true;
            } else
                cell.ReadOnly = false;

            return false;
        }

        /// <summary>
        /// Create a pleasant looking color by masking the standard red plot color with green or blue
        /// </summary>
        /// <param name="addBlue"></param>
        /// <param name="addGreen"></param>
        /// <returns></returns>
        private Color MakeColor(bool addBlue, bool addGreen) {
            // Builds a row colour from channel parity and reference status. Color.FromArgb(int,
            // int, int, int) takes alpha first, so r becomes alpha and g, b, a become red, green
            // and blue. Neither flag gives white; addBlue alone gives light grey (237, 237, 237);
            // addGreen, with or without addBlue, gives green (76, 165, 102), with
            // EXCLUDE_DARKEN_FACTOR supplying the last value.
            Color c;
            int r = 255, g = 255, b = 255, a = 255;
            if (addBlue && !addGreen) {
                g = g * 93 / 100;
                a = a * 93 / 100;
                b = b * 93 / 100;
            }
            if (addGreen) {
                g = g * 30 / 100;
                b = b * 65 / 100;
                a = a * EXCLUDE_DARKEN_FACTOR / 100;
            }
            c = Color.FromArgb(r, g, b, a);
            return c;
        }

        /// <summary>
        /// Returns true if the channel has been marked as an average reference or SW reference for another channel.
        /// </summary>
        /// <param name="channelVirtualIndex"></param>
        /// <returns></returns>
        private bool IsAnyGroundChannel(int channelVirtualIndex) {
            // A channel counts as a reference when the configuration reports it as one;
            // SetRowBackgroundColor tints such rows, and the "All" handler avoids them as a source
            // row.
            return configRef.IsReference(ephysBoxIndex, channelVirtualIndex);
        }

        /// <summary>
        /// Reads the Exclude flag from the configuration rather than from the grid. Returns false
        /// when no board is bound or the channel lies outside the box's channel array, such as a
        /// negative index.
        /// </summary>
        private bool IsExcluded(int channel) {
            if (boardRef == null)
                return false;
            if (channel < 0 || channel >= configRef.VirtualUnitInfoArray[ephysBoxIndex].Length)
                return false;
            return configRef.VirtualUnitInfoArray[ephysBoxIndex][channel].Exclude;
        }

        /// <summary>
        /// Percentage that read-only cells are darkened to; it also supplies the last value in
        /// MakeColor's reference colour. At 40, white becomes (102, 102, 102).
        /// </summary>
        const int EXCLUDE_DARKEN_FACTOR = 40;
        /// <summary>
        /// Percentage that row headers are darkened to, so each header is slightly darker than its
        /// row; white becomes (229, 229, 229).
        /// </summary>
        const int HEADER_DARK = 90;

        private void RefreshAllRowsColor() {
            // Rows.Count - 1 is the number of channel rows, so this visits every channel from 0
            // on; the "All" row is not recoloured.
            for (int i = 0; i < DataGridViewObject.Rows.Count - 1; i++)
                SetRowBackgroundColor(i);
        }

        /// <summary>
        /// Colours one channel's row, or every channel row when channel is negative. The base
        /// colour comes from MakeColor by parity (even channels grey, odd white) and reference
        /// status (green). Read-only cells get that colour darkened to 40 % and the row header gets
        /// it darkened to 90 %, while the Exclude cell keeps the base colour.
        /// </summary>
        private void SetRowBackgroundColor(int channel) {
            if (channel < 0) {
                for (int i = 0; i < DataGridViewObject.MaxChannelInGrid(); i++)
                    SetRowBackgroundColor(i);
                return;
            }

            if (channel < 0 || channel >= DataGridViewObject.MaxChannelInGrid())
                return;

            bool isEvenRow = channel % 2 == 0;

            Color headerCol = MakeColor(isEvenRow, IsAnyGroundChannel(channel));
            Color readOnlyColor = Darken(headerCol, EXCLUDE_DARKEN_FACTOR);
            for (int i = 0; i < DataGridViewObject.Columns.Count; i++) {
                DataGridViewCell cell = DataGridViewObject.Rows[RowFromChannel(channel)].Cells[i];
                if (columns[i].ColumnFunction == DataGridColumnFunction.Exclude) {
                    cell.Style.BackColor = headerCol;
                } else {
                    // RecommendReadOnly also updates the cell's ReadOnly flag here, so recolouring
                    // keeps the read-only state in step with exclusion.
                    bool readOnly = RecommendReadOnly(i, channel);
                    cell.Style.BackColor = readOnly ? readOnlyColor : headerCol;
                }
            }
            DataGridViewObject.Rows[channel + 1].HeaderCell.Style.BackColor = Darken(headerCol, HEADER_DARK);
        }

        /// <summary>
        /// Linear search over the column roles; returns -1 when no column has the role.
        /// </summary>
        private int findColumnIndexByFunction(DataGridColumnFunction f) {
            for (int i = 0; i < DataGridViewObject.Columns.Count; i++) {
                if (columns[i].ColumnFunction == f)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Selection is cleared on every change, so cells never show selection highlighting.
        /// </summary>
        void dataGridView_SelectionChanged(object sender, EventArgs e) {
            DataGridViewObject.ClearSelection();
        }

        /// <summary>
        /// One change request for the board, read by ADBoard.UserUpdateFromChannelManager; each
        /// setter records its update type and the fields that type uses. Setters without box or
        /// channel parameters leave BoxIndex and ChannelIndex to the caller, which lets one
        /// instance be reused across rows by changing only ChannelIndex. A fresh instance has
        /// update type ExcludeStatus with Enabled false.
        /// </summary>
        public class UpdateInfo {
            public enum UpdateTypes {
                ExcludeStatus, EnableSpikes, EnableAllFilteredRecording,
                EnableLfp, SoftwareReferenceSpike, SoftwareReferenceEEG,
                UseForAveraging, LowCutFilterSpikes, HighCutFilterSpikes,
                LowCutFilterLfp, HighCutFilterLfp, VirtualReferenceID,
                ReferenceAssignment, DaqGain
            }

            public int BoxIndex;
            public int ChannelIndex;
            public bool Enabled;
            public MiteVex.DataStructures.ReferenceID RefID;
            /// <summary>
            /// Channel index, GROUND or AVERAGE, for the software reference update types.
            /// </summary>
            public int SoftwareReference;
            /// <summary>
            /// Bank number within the box; only MakeReferenceAssignment sets it.
            /// </summary>
            public short BankWithinBox;
            /// <summary>
            /// Cutoff frequency in Hz for filter updates, or the DAQ gain for DaqGain updates.
            /// </summary>
            public double Param1;
            UpdateTypes updateType;

            /// <summary>
            /// Tells the board which reference ID (crosspoint) a channel uses.
            /// </summary>
            public void SetReference(int boxIndex, int channelIndex, DataStructures.ReferenceID refID) {
                updateType = UpdateTypes.VirtualReferenceID;
                BoxIndex = boxIndex;
                ChannelIndex = channelIndex;
                RefID = refID;
            }

            /// <summary>
            /// Ties reference ID r in one bank to channelIndex; a channelIndex of -1 releases the
            /// ID, as ValidateCrosspointReferences does.
            /// </summary>
            public void MakeReferenceAssignment(int ephysBoxIndex, short bankWithinBox, DataStructures.ReferenceID r, int channelIndex) {
                updateType = UpdateTypes.ReferenceAssignment;
                RefID = r;
                ChannelIndex = channelIndex;
                BoxIndex = ephysBoxIndex;
                BankWithinBox = bankWithinBox;
            }

            public UpdateTypes UpdateType { get { return updateType; } }

            public void SetSoftwareReferenceSpike(int boxIndex, int channelIndex, int softwareReferenceChannelIndex) {
                updateType = UpdateTypes.SoftwareReferenceSpike;
                BoxIndex = boxIndex;
                ChannelIndex = channelIndex;
                SoftwareReference = softwareReferenceChannelIndex;
            }

            public void SetSoftwareReferenceEEG(int boxIndex, int channelIndex, int softwareReferenceChannelIndex) {
                updateType = UpdateTypes.SoftwareReferenceEEG;
                BoxIndex = boxIndex;
                ChannelIndex = channelIndex;
                SoftwareReference = softwareReferenceChannelIndex;
            }

            /// <summary>
            /// Enabled holds the inverse, so true means the channel is included.
            /// </summary>
            public void SetExcluded(bool excluded) {
                updateType = UpdateTypes.ExcludeStatus;
                Enabled = !excluded;
            }

            public void SetEnableSpikes(bool enabled) {
                updateType = UpdateTypes.EnableSpikes;
                Enabled = enabled;
            }

            public void SetEnableContinuous(bool enabled) {
                updateType = UpdateTypes.EnableAllFilteredRecording;
                Enabled = enabled;
            }

            public void SetEnableLfp(bool enabled) {
                updateType = UpdateTypes.EnableLfp;
                Enabled = enabled;
            }

            public void SetUseForAveraging(bool enabled) {
                updateType = UpdateTypes.UseForAveraging;
                Enabled = enabled;
            }

            public void SetLowCutFilter(bool enabled, double cutoff) {
                updateType = UpdateTypes.LowCutFilterSpikes;
                Enabled = enabled;
                Param1 = cutoff;
            }

            public void SetHighCutFilter(bool enabled, double cutoff) {
                updateType = UpdateTypes.HighCutFilterSpikes;
                Enabled = enabled;
                Param1 = cutoff;
            }

            public void SetLowCutFilterLfp(bool enabled, double cutoff) {
                updateType = UpdateTypes.LowCutFilterLfp;
                Enabled = enabled;
                Param1 = cutoff;
            }

            public void SetHighCutFilterLfp(bool enabled, double cutoff) {
                updateType = UpdateTypes.HighCutFilterLfp;
                Enabled = enabled;
                Param1 = cutoff;
            }

            public void SetDaqGainInfo(double daqGain) {
                updateType = UpdateTypes.DaqGain;
                Param1 = daqGain;
            }

            /// <summary>
            /// Forwards the request to the board and returns its success flag; CellValueChanged
            /// stops a reference change when a reference assignment returns false.
            /// </summary>
            public bool CallUpdateHandler(ADBoard boardRef) {
                return boardRef.UserUpdateFromChannelManager(this);
            }
        }

        /// <summary>
        /// Method handles two kinds of events- clicks on the column header and clicks under the header
        /// When clicking on the column header, we change all the columns in all rows.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void dataGridView_CellContentClick(object sender, DataGridViewCellEventArgs e) {
            // For channel rows, remembers the row as the source for later "All" clicks; a click on
            // the row header also moves the current cell to the row's first visible cell. For an
            // "All" button in row 0, it copies a setting from a source row to other rows. The
            // source is the last clicked row or, when none was clicked, row 1 for Exclude and
            // otherwise the first channel that is neither excluded nor a reference.
            if (e.RowIndex >= 1) { //Non header row was clicked

                mostRecentRowClicked = e.RowIndex;
                if (e.ColumnIndex < 0) {
                    for (int ii = 0; ii < DataGridViewObject.Rows[e.RowIndex].Cells.Count; ii++) {
                        if (DataGridViewObject.Rows[e.RowIndex].Cells[ii].Visible) {
                            DataGridViewObject.CurrentCell = DataGridViewObject.Rows[e.RowIndex].Cells[ii];
                            break;
                        }
                    }
                }
            } else if (e.RowIndex == 0) { //Click on the column header
                // At least one channel row is needed to copy from.
                if (DataGridViewObject.Rows.Count < 2)
                    return;
                if (e.ColumnIndex < 0)
                {
                    return;
                }
                Type t = DataGridViewObject.Rows[0].Cells[e.ColumnIndex].GetType();
                if (t != typeof(DataGridViewButtonCell))
                    return;
                var column = columns[e.ColumnIndex];

                int rowIndex = mostRecentRowClicked;
                // A mostRecentRowClicked of 0 or -1 means no channel row was clicked since the
                // last rebuild.
                if (rowIndex <= 0) {
                    if (column.ColumnFunction == DataGridColumnFunction.Exclude) {
                        rowIndex = 1;
                    } else {
                        rowIndex = 1;
                        // must search nested 
                        for (int i = 0; i < DataGridViewObject.MaxChannelInGrid(); i++) {
                            if ((bool)DataGridViewObject.Rows[RowFromChannel(i)].Cells[excludeColumnIndex].Value == false && !IsAnyGroundChannel(i)) {
                                rowIndex = RowFromChannel(i);
                                break;
                            }
                        }
                    }
                }

                // Hardware reference selection
                if (column.ColumnFunction == DataGridColumnFunction.HardwareReferenceSelection) {

                    // The source row's item position is copied to every non-excluded row in the
                    // source row's bank; within a bank, every menu lists the same channels in the
                    // same order. E.g. 16 per bank and source row 20 (channel 19): channels 16 to
                    // 31. Each write raises CellValueChanged, which checks and sends the change.
                    var destCell = (DataGridViewComboBoxCell)DataGridViewObject.Rows[rowIndex].Cells[e.ColumnIndex];
                    int newCrosspointSelection = DataGridViewObject.FindIndex(destCell);

                    int maxVirtualChanPerChip = EventAggregatorPhys.boardList[ephysBoxIndex].DevInfo.MaxChannelsPerBank;

                    int firstVirtualIndexForThisBank = (ChannelFromRow(rowIndex) / maxVirtualChanPerChip) * maxVirtualChanPerChip;
                    int lastVirtualIndexForThisBank = Math.Min(firstVirtualIndexForThisBank + maxVirtualChanPerChip, DataGridViewObject.MaxChannelInGrid());

                    for (int i = firstVirtualIndexForThisBank; i < lastVirtualIndexForThisBank; i++) {
                        var srcRow = DataGridViewObject.Rows[RowFromChannel(i)];
                        if (!((bool)srcRow.Cells[excludeColumnIndex].Value)) {
                            var srcCell = (DataGridViewComboBoxCell)srcRow.Cells[e.ColumnIndex];
                            srcCell.Value = srcCell.Items[newCrosspointSelection];
                        }
                    }
                    return;
                }
                switch (column.ColumnFunction) {
                    case DataGridColumnFunction.SoftwareReferenceSelectionSpike:
                    case DataGridColumnFunction.SoftwareReferenceSelectionEEG:
                        // Every software reference menu lists all channels in the same order, so
                        // copying the item position copies the choice to every non-excluded
                        // channel; each write goes through CellValueChanged.
                        DataGridViewComboBoxCell destRefCell = (DataGridViewComboBoxCell)DataGridViewObject.Rows[rowIndex].Cells[e.ColumnIndex];
                        int destRefValue = DataGridViewObject.FindIndex(destRefCell);
                        for (int i = 0; i < DataGridViewObject.MaxChannelInGrid(); i++) {
                            DataGridViewRow srcRow = DataGridViewObject.Rows[RowFromChannel(i)];
                            if (!((bool)srcRow.Cells[excludeColumnIndex].Value)) {
                                var srcRefCell = (DataGridViewComboBoxCell)srcRow.Cells[e.ColumnIndex];
                                srcRefCell.Value = srcRefCell.Items[destRefValue];
                            }
                        }

                        break;

                    case DataGridColumnFunction.Gain:
                        // With automatic gains on, gain cells are not changed by hand, so the
                        // pending edit is just ended.
                        if (Preferences.Get(Preferences.PreferenceBoolean.AutomaticallySetGains)) {
                            DataGridViewObject.EndEdit();
                            return;
                        }

                        var destGainCell = (DataGridViewComboBoxCell)DataGridViewObject.Rows[rowIndex].Cells[e.ColumnIndex];
                        int destGainIndex = DataGridViewObject.FindIndex(destGainCell);
                        if (destGainIndex < 0)
                            return;
                        // Each of the Rows.Count - 1 channel rows that is not excluded gets the
                        // source row's gain position, which CellValueChanged then sends.
                        for (int i = 0; i < DataGridViewObject.Rows.Count - 1; i++) {
                            if (!((bool)DataGridViewObject.Rows[RowFromChannel(i)].Cells[excludeColumnIndex].Value)) {
                                var srcGainCell = (DataGridViewComboBoxCell)DataGridViewObject.Rows[RowFromChannel(i)].Cells[e.ColumnIndex];
                                srcGainCell.Value = srcGainCell.Items[destGainIndex];
                            }
                        }

                        break;

                    case DataGridColumnFunction.SpikeHighCutFreq:
                    case DataGridColumnFunction.SpikeLowCutFreq:
                    case DataGridColumnFunction.LfpHighCutFreq:
                    case DataGridColumnFunction.LfpLowCutFreq:
                        // Get data from clicked CellContents to propagate across selected cells
                        bool forSpike = column.ColumnFunction == DataGridColumnFunction.SpikeHighCutFreq || column.ColumnFunction == DataGridColumnFunction.SpikeLowCutFreq;
                        bool lowCut;
                        switch (column.ColumnFunction) {
                            case DataGridColumnFunction.SpikeHighCutFreq:
                            case DataGridColumnFunction.LfpHighCutFreq:
                                lowCut = false;
                                break;
                            case DataGridColumnFunction.SpikeLowCutFreq:
                            case DataGridColumnFunction.LfpLowCutFreq:
                                lowCut = true;
                                break;
                            default:
                                Debug.Assert(false);
                                lowCut = false;
                                break;
                        }
                        // Each non-excluded row other than the source gets the source text, and an
                        // update is sent from here that combines that row's own checkbox with the
                        // copied frequency. Rows whose text fails isValidFreqCutoff are skipped,
                        // and nothing is sent from here while DisableHardwareUpdating is true.
                        var destValCell = (DataGridViewTextBoxCell)DataGridViewObject.Rows[rowIndex].Cells[e.ColumnIndex];

                        // One UpdateInfo is reused; only ChannelIndex and the filter fields change
                        // from row to row.
                        UpdateInfo ui = new UpdateInfo() {
                            BoxIndex = ephysBoxIndex
                        };

                        for (int channel = 0; channel < DataGridViewObject.MaxChannelInGrid(); channel++) {
                            if (rowIndex == RowFromChannel(channel))
                                continue;

                            int destinationRow = RowFromChannel(channel);
                            DataGridViewRow srcRow = DataGridViewObject.Rows[channel + 1]; // So row '1' appears on the user's screen.
                            if (!((bool)srcRow.Cells[excludeColumnIndex].Value)) {
                                ((DataGridViewTextBoxCell)srcRow.Cells[e.ColumnIndex]).Value = destValCell.Value;

                                ui.ChannelIndex = channel;

                                if (!ParseFilterFrequencyAndStatus(destinationRow, ui, forSpike, lowCut)) {
                                    continue;
                                }

                                if (!DisableHardwareUpdating) {
                                    SafelyCallUpdateHandler(ref ui, boardRef);
                                }
                            }
                        }
                        break;
                    case DataGridColumnFunction.EnableSpikeRecording:
                    case DataGridColumnFunction.EnableContinuousAllFilteredRecording:
                    case DataGridColumnFunction.EnableLfpRecording:
                    case DataGridColumnFunction.UseSpikeLowCutFilter:
                    case DataGridColumnFunction.UseSpikeHighCutFilter:
                    case DataGridColumnFunction.UseLfpLowCutFilter:
                    case DataGridColumnFunction.UseLfpHighCutFilter:
                    case DataGridColumnFunction.Exclude:
                    case DataGridColumnFunction.UseForAveraging:
                        // Propagate status from the header to all others
                        var newValue = DataGridViewObject.Rows[rowIndex].Cells[e.ColumnIndex].Value;
                        if (DataGridViewObject.Rows[rowIndex].Cells[e.ColumnIndex].ValueType == typeof(bool))
                        {
                            for (int channel = 0; channel < DataGridViewObject.MaxChannelInGrid(); channel++) {
                                if (column.ColumnFunction != DataGridColumnFunction.Exclude && (bool)DataGridViewObject.Rows[RowFromChannel(channel)].Cells[excludeColumnIndex].Value != false)
                                    continue;
                                DataGridViewObject.Rows[RowFromChannel(channel)].Cells[e.ColumnIndex].Value = !((bool)newValue);
                            }
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// With automatic gains on, a click on a gain cell ends the edit and shows how to set gains
        /// by hand; clicks on other columns are left to the grid.
        /// </summary>
        private void dataGridView_CellClick(object sender, DataGridViewCellEventArgs e) {
            if (e.ColumnIndex < 0)
                return;
            var column = columns[e.ColumnIndex];
            switch (column.ColumnFunction) {
                case DataGridColumnFunction.Gain:
                    if (Preferences.Get(Preferences.PreferenceBoolean.AutomaticallySetGains)) // Just a safeguard, cell is set to read-only anyway
                    {
                        DataGridViewObject.EndEdit();
                        MessageBox.Show("Gains are auto-configured. To override, please uncheck 'Auto-configure NI gains' in Tools->Options->NI DAQ");
                        return;
                    }
                    break;
            }
        }

        /// <summary>
        /// For channel cells, RecommendReadOnly both updates the cell's ReadOnly flag and decides
        /// how to paint. Read-only cells are drawn blank in their background colour and default
        /// painting is skipped, which hides the controls of excluded channels. The "All" row and
        /// headers are painted normally, and nothing is done once CleanUp has dropped the grid.
        /// </summary>
        private void DataGridViewX_CellPainting(object sender, DataGridViewCellPaintingEventArgs e) {
            var dgvx = (DataGridViewX)sender;
            if (ChannelFromRow(e.RowIndex) < 0 || e.ColumnIndex < 0)
                return;

            if (DataGridViewObject == null)
                return;

            if (RecommendReadOnly(e.ColumnIndex, ChannelFromRow(e.RowIndex))) {
                DataGridViewObject.DrawBlankCell(e.Graphics, e.CellBounds, e.CellStyle.BackColor);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Sets DisableGuiEventHandling around the board call so configuration events raised during
        /// it do not rewrite the grid mid-edit; returns the board's result.
        /// </summary>
        private bool SafelyCallUpdateHandler(ref UpdateInfo ui, ADBoard boardRef) {
            DisableGuiEventHandling = true;
            bool retval = ui.CallUpdateHandler(boardRef);
            DisableGuiEventHandling = false;
            return retval;
        }

        /// <summary>
        /// Main edit path. Reference columns are handled and sent in the first switch, which
        /// returns. Every other column is skipped while DisableHardwareUpdating is true; otherwise
        /// the second switch fills ui and the shared tail sends it. Writes made by the code itself
        /// set ignoreNextCellChangeEvent, so this handler returns once for them.
        /// </summary>
        private void DataGridWithCheckBoxes_CellValueChanged(object sender, DataGridViewCellEventArgs e) {
            if (ignoreNextCellChangeEvent) {
                ignoreNextCellChangeEvent = false;
                return;
            }

            if (FormChannelManager.IgnoreCellChanges)
                return;

            int channel = ChannelFromRow(e.RowIndex);
            if (e.ColumnIndex < 0 || channel < 0)
                return;

            DataGridViewCell currentRowCell = DataGridViewObject.Rows[e.RowIndex].Cells[e.ColumnIndex];
            // BoxIndex and ChannelIndex are set here because the flag setters used below do not
            // set them.
            UpdateInfo ui = new UpdateInfo() { BoxIndex = ephysBoxIndex, ChannelIndex = channel };
            var column = columns[e.ColumnIndex];

            switch (column.ColumnFunction) {
                case DataGridColumnFunction.SoftwareReferenceSelectionSpike:
                case DataGridColumnFunction.SoftwareReferenceSelectionEEG: {

                        int softwareReferenceValue = DataGridViewObject.FindIndex(currentRowCell); // Figure out what the user put in the menu
                        if (softwareReferenceValue < 0)
                            return;
                        // E.g. item 6, labelled "5", gives channel 4, while items 0 and 1 give
                        // GROUND and AVERAGE.
                        int softwareRefChannelIndex = 0;

                        // In the menu, index 0 is ground and index 1 is average; the other indices are
                        // offset by softwareReferenceMenuPreambleEntries, so subtract to get back to the virtual index.         
                        if (softwareReferenceValue >= softwareReferenceMenuPreambleEntries) {
                            // Unless the AllowExcludedChanRef preference is set, a channel that is
                            // not excluded may not take an excluded channel as its reference. The
                            // menu is put back to the item stored in
                            // previousReferenceChannelIndex, and the edit is committed so the grid
                            // shows it.
                            if (!Preferences.Get(Preferences.PreferenceBoolean.AllowExcludedChanRef) && IsExcluded(softwareReferenceValue - softwareReferenceMenuPreambleEntries) && !IsExcluded(channel)) {
                                MessageBox.Show("Can't choose excluded channel as reference");
                                ignoreNextCellChangeEvent = true;
                                currentRowCell.Value = ((DataGridViewComboBoxCell)currentRowCell).Items[previousReferenceChannelIndex[ChannelFromRow(e.RowIndex)]];
                                ignoreNextCellChangeEvent = false;
                                DataGridViewObject.RefreshEdit();
                                DataGridViewObject.CommitEdit(DataGridViewDataErrorContexts.Commit);
                                return;
                            }
                            softwareRefChannelIndex = softwareReferenceValue - softwareReferenceMenuPreambleEntries;
                        }
                        else if (softwareReferenceValue == 0)
                            softwareRefChannelIndex = DataStructures.ReferenceConstants.GROUND;
                        else if (softwareReferenceValue == 1)
                            softwareRefChannelIndex = DataStructures.ReferenceConstants.AVERAGE;

                        if (!DisableHardwareUpdating) {
                            ui = new UpdateInfo();
                            if (column.ColumnFunction == DataGridColumnFunction.SoftwareReferenceSelectionSpike)
                                ui.SetSoftwareReferenceSpike(ephysBoxIndex, channel, softwareRefChannelIndex);
                            if (column.ColumnFunction == DataGridColumnFunction.SoftwareReferenceSelectionEEG)
                                ui.SetSoftwareReferenceEEG(ephysBoxIndex, channel, softwareRefChannelIndex);

                            SafelyCallUpdateHandler(ref ui, boardRef);
                        }

                        // In this branch, previousReferenceChannelIndex holds menu positions, and
                        // the reference rows are found by subtracting the 2 fixed items. For "Gnd"
                        // or "Avg" that gives -2 or -1, which makes SetRowBackgroundColor recolour
                        // every row. E.g. a move from item 6 to item 0 recolours all rows and then
                        // channel 4.
                        if (softwareReferenceValue != previousReferenceChannelIndex[ChannelFromRow(e.RowIndex)]) {
                            SetRowBackgroundColor(softwareReferenceValue - softwareReferenceMenuPreambleEntries);
                            SetRowBackgroundColor(previousReferenceChannelIndex[ChannelFromRow(e.RowIndex)] - softwareReferenceMenuPreambleEntries);
                            previousReferenceChannelIndex[ChannelFromRow(e.RowIndex)] = softwareReferenceValue;
                        }

                        if (!DisableHardwareUpdating)
                            mostRecentRowClicked = e.RowIndex;

                        // The update (if any) was sent above; going on to the final send would
                        // send the unset UpdateInfo, which excludes the channel.
                        return;
                    }
                // Hardware (crosspoint) reference change, with ParseReference giving the chosen
                // channel. For a channel choice, it finds or reserves a bank reference ID, checks
                // the choice, assigns the ID to the reference channel when it is new, then points
                // this channel, and with ZeroOutReferences the reference channel too, at that ID.
                // For "Gnd" the channel goes to AnimalGround. Reference IDs no longer in use are
                // then released.
                case DataGridColumnFunction.HardwareReferenceSelection: {

                        int crosspointReferenceValue = DataGridViewObject.FindIndex(currentRowCell);
                        if (crosspointReferenceValue < 0)
                            return;

                        int virtualCrosspointReferenceChannelIndex = DataGridViewObject.ParseReference(currentRowCell);
                        // In the menu, the first index is ground, and the other indices are
                        // offset by referenceMenuPreambleEntries, so subtract to get back to the virtual index.
                        int garbageInRefChannelIndexToClear = -1;

                        if (crosspointReferenceValue >= referenceMenuPreambleEntries) {
                            // First check if the selection is valid, and abort otherwise
                            // Valid means any of the following:
                            //     1- Reference exists already, which means a cell is already connected to this reference ID
                            //         and any additional cells must be only connected to the same reference ID 
                            //     2- Reference doesn't exist yet, and there is at least one free reference ID per bank.
                            //         Out of 6 reference IDs per bank, there are allocated by the following order:
                            //             0 - Ground
                            //             1 - Board ground
                            //             2-5 - Other channels
                            //         So this means that a given Headstage Input can
                            //         have 4 electrodes connected to it within its reference group.

                            bool willAssignRef;
                            // chosenRef is the bank reference ID already tied to the chosen
                            // channel, or a free ID with willAssignRef true, or -1 when every ID
                            // of the bank is in use.
                            int chosenRef = GetVirtualRefIndex(virtualCrosspointReferenceChannelIndex, out willAssignRef);

                            //Reference Error checking block
                            if (!FormChannelManager.IgnoreCellChanges) {

                                string errorMessage = null;
                                bool badChoice = false;

                                // The checks apply only to channels that are not excluded.
                                // DontValidateReferences turns off the excluded-reference and
                                // free-ID checks, but the bank check still runs.
                                if (!IsExcluded(channel)) {
                                    if (!FormChannelManager.DontValidateReferences) {
                                        if (IsExcluded(virtualCrosspointReferenceChannelIndex) && !Preferences.Get(Preferences.PreferenceBoolean.AllowExcludedChanRef)) {
                                            badChoice = true;
                                            errorMessage = "Can't reference channel " + (channel + 1) + " to an excluded channel";
                                        } else if (chosenRef < 0) {
                                            badChoice = true;
                                            errorMessage = "Can't choose channel "+(virtualCrosspointReferenceChannelIndex+1)+" because it would create more than 6 unique references";
                                        }
                                    }

                                    // Check to see if assigning this reference will work
                                    if (!badChoice) {
                                        int bankS = EventAggregatorPhys.boardList[ephysBoxIndex].DevInfo.MaxChannelsPerBank;
                                        int bankOfReferenceChannel = virtualCrosspointReferenceChannelIndex / bankS;
                                        int bankOfCurrentChannel = channel / bankS;
                                        // E.g. with 16 channels per bank, channels 3 and 20 lie in
                                        // banks 0 and 1, so channel 20 cannot be the reference of
                                        // channel 3.
                                        if (bankOfReferenceChannel != bankOfCurrentChannel) {
                                            badChoice = true;
                                            errorMessage = "Can't choose channel " + (virtualCrosspointReferenceChannelIndex+1) + " because it is in different bank than channel "+(channel+1);
                                        }
                                    }
                                }
                                if (badChoice) {
                                    if (errorMessage != null)
                                        MessageBox.Show(errorMessage);
                                    // This event is called when changing cell contents, which may not be committed fully. 
                                    // In that case the situation arises where FindIndex above returns the items index, and upon returning from this function
                                    // the menu is reset back to index 0 (Gnd)
                                    int prevBankSize = EventAggregatorPhys.boardList[ephysBoxIndex].DevInfo.MaxChannelsPerBank;
                                    // The revert target comes from the configuration, not from the
                                    // grid: the item of the channel owning this channel's current
                                    // crosspoint, or "Gnd" when there is none. E.g. 16 per bank
                                    // and owner channel 2: item 3.
                                    int prevRefChannel = configRef.GetVirtualRefChannelFromCrosspoint(ephysBoxIndex, (short)(channel / prevBankSize), vuiArrayRef[channel].CrosspointReference);
                                    int previousIndex = prevRefChannel < 0 ? 0 : (prevRefChannel % prevBankSize) + referenceMenuPreambleEntries;

                                    if (previousIndex >= 0) {
                                        ignoreNextCellChangeEvent = true;   // Prevents calling this function again
                                        currentRowCell.Value = ((DataGridViewComboBoxCell)currentRowCell).Items[previousIndex];
                                        ignoreNextCellChangeEvent = false;
                                    }

                                    // Ideally, the value returned is used internally only (the Items[index] is just to show it), and we don't need to
                                    // force showing the prompt again; but in case that doesn't happen, here we force the original value again.
                                    
                                    DataGridViewObject.RefreshEdit();
                                    DataGridViewObject.CommitEdit(DataGridViewDataErrorContexts.Commit);
                                    return;
                                }

                                // Releases bank reference IDs whose owner channel is no longer
                                // used as a reference by any channel of that bank.
                                ValidateCrosspointReferences(ephysBoxIndex);
                            }

                            if (willAssignRef && !DisableHardwareUpdating) {
                                // Need to assign this reference on this column
                                int bankSize = EventAggregatorPhys.boardList[ephysBoxIndex].DevInfo.MaxChannelsPerBank;
                                ui = new UpdateInfo();
                                // The ID is assigned in the reference channel's bank; if the board
                                // refuses, the channel is not pointed at it.
                                ui.MakeReferenceAssignment(ephysBoxIndex, (short)(virtualCrosspointReferenceChannelIndex / bankSize), (DataStructures.ReferenceID)chosenRef, virtualCrosspointReferenceChannelIndex);
                                if (!SafelyCallUpdateHandler(ref ui, boardRef))
                                    return;
                            }

                            if (!DisableHardwareUpdating) {
                                ui = new UpdateInfo();
                                ui.SetReference(ephysBoxIndex, channel, (DataStructures.ReferenceID)chosenRef);
                                SafelyCallUpdateHandler(ref ui, boardRef);
                                // With ZeroOutReferences, the reference channel is also pointed at
                                // the same ID, and its row is refreshed from the configuration at
                                // the end, once the selection has gone through.
                                if (virtualCrosspointReferenceChannelIndex != channel && Preferences.Get(Preferences.PreferenceBoolean.ZeroOutReferences)) {
                                    ui.SetReference(ephysBoxIndex, virtualCrosspointReferenceChannelIndex, (DataStructures.ReferenceID)chosenRef);
                                    SafelyCallUpdateHandler(ref ui, boardRef);
                                    garbageInRefChannelIndexToClear = virtualCrosspointReferenceChannelIndex;
                                }
                            }

                        } else {
                            if (!DisableHardwareUpdating) {
                                ui = new UpdateInfo();
                                // Choosing "Gnd" points the channel at AnimalGround; the
                                // validation that follows may then release the ID the channel used
                                // before.
                                ui.SetReference(ephysBoxIndex, channel, DataStructures.ReferenceID.AnimalGround);
                                SafelyCallUpdateHandler(ref ui, boardRef);
                            }
                            ValidateCrosspointReferences(ephysBoxIndex);
                        }

                        // In this branch, previousReferenceChannelIndex holds channel indices, so
                        // the old and new reference rows are recoloured directly.
                        int previousRefChannel = previousReferenceChannelIndex[ChannelFromRow(e.RowIndex)];
                        if (virtualCrosspointReferenceChannelIndex != previousRefChannel) {
                            SetRowBackgroundColor(virtualCrosspointReferenceChannelIndex);
                            SetRowBackgroundColor(previousRefChannel);
                            previousReferenceChannelIndex[ChannelFromRow(e.RowIndex)] = virtualCrosspointReferenceChannelIndex;
                        }
                        if (!DisableHardwareUpdating) {
                            mostRecentRowClicked = e.RowIndex;
                        }

                        if (garbageInRefChannelIndexToClear >= 0) {
                            // Clear garbage in channel that is being used as reference
                            //   but we don't need it. However, it is useful to not change it 
                            //   until we're pretty sure the channel selection we made is
                            //   valid.
                            UpdateGridForSingleChannel(garbageInRefChannelIndexToClear);
                        }
                        if (!DisableHardwareUpdating) {
                            // The configuration checks the whole box after the change; this is
                            // skipped when the change was written by code.
                            configRef.ValidateReferencesForSingleBox(ephysBoxIndex, boardRef);
                        }
                        return;
                    }
                default:
                    // Edits in other columns only change the display while the code is writing
                    // cells.
                    if (DisableHardwareUpdating)
                        return;
                    break;
            }

            switch (column.ColumnFunction) {
                case DataGridColumnFunction.EnableSpikeRecording:
                case DataGridColumnFunction.EnableContinuousAllFilteredRecording:
                case DataGridColumnFunction.EnableLfpRecording:
                case DataGridColumnFunction.UseSpikeLowCutFilter:
                case DataGridColumnFunction.UseSpikeHighCutFilter:
                case DataGridColumnFunction.UseLfpLowCutFilter:
                case DataGridColumnFunction.UseLfpHighCutFilter:
                case DataGridColumnFunction.Exclude:
                case DataGridColumnFunction.UseForAveraging:

                    //Handle Shift key being held when few channel are selected for group edit
                    bool enabled = (currentRowCell.Value != null) && ((bool)(currentRowCell.Value));
                    if (mostRecentRowClicked < 0)
                        mostRecentRowClicked = e.RowIndex;

                    // Shift-click support: the clicked row's value is applied to every row between
                    // it and mostRecentRowClicked, inclusive, and each row gets its own update.
                    // E.g. last row 3, then a Shift-click that checks row 7: rows 3 to 7 become
                    // checked. Without Shift, the range is just the clicked row.
                    int otherEndRow = e.RowIndex;
                    if ((Control.ModifierKeys & Keys.Shift) != 0) // shift key down
                        otherEndRow = mostRecentRowClicked;

                    int firstGroupSel = Math.Min(e.RowIndex, otherEndRow);
                    int lastGroupSel = Math.Max(e.RowIndex, otherEndRow);

                    for (int i = firstGroupSel; i <= lastGroupSel; i++) {
                        //Direct edits: Fill all the selected cells
                        if (i != e.RowIndex) {
                            // Set around the write so the CellValueChanged it raises returns at
                            // once instead of starting another group edit.
                            ignoreNextCellChangeEvent = true;
                            DataGridViewObject.Rows[i].Cells[e.ColumnIndex].Value = enabled;
                            ignoreNextCellChangeEvent = false;
                            SetRowBackgroundColor(ChannelFromRow(i));
                        }
                        // ui is reused: each row changes ChannelIndex and the setter for this
                        // column, and the row's update is sent at the end of the iteration.
                        ui.ChannelIndex = ChannelFromRow(i);
                        switch (columns[e.ColumnIndex].ColumnFunction) {
                            case DataGridColumnFunction.EnableSpikeRecording:
                                ui.SetEnableSpikes(enabled);
                                break;
                            case DataGridColumnFunction.EnableContinuousAllFilteredRecording:
                                ui.SetEnableContinuous(enabled);
                                break;
                            case DataGridColumnFunction.EnableLfpRecording:
                                ui.SetEnableLfp(enabled);
                                break;
                            case DataGridColumnFunction.UseForAveraging:
                                ui.SetUseForAveraging(enabled);
                                break;
                            case DataGridColumnFunction.Exclude:
                                SetRowBackgroundColor(ChannelFromRow(i));
                                ui.SetExcluded(enabled);
                                break;
                            // Filter checkbox rows with an invalid frequency text are skipped
                            // through continue, so no filter update is sent for them.
                            case DataGridColumnFunction.UseSpikeLowCutFilter:
                                //We always send over the frequency value for low and high cut even if it's disabled 
                                if (!ParseFilterFrequencyAndStatus(i, ui, true, true))
                                    continue;
                                break;
                            case DataGridColumnFunction.UseSpikeHighCutFilter:
                                if (!ParseFilterFrequencyAndStatus(i, ui, true, false))
                                    continue;
                                break;
                            case DataGridColumnFunction.UseLfpLowCutFilter:
                                if (!ParseFilterFrequencyAndStatus(i, ui, false, true))
                                    continue;
                                break;
                            case DataGridColumnFunction.UseLfpHighCutFilter:
                                if (!ParseFilterFrequencyAndStatus(i, ui, false, false))
                                    continue;
                                break;
                        }

                        SafelyCallUpdateHandler(ref ui, boardRef);
                    }

                    // Excluding or including channels changes the read-only state and colours of
                    // rows and what the plots show, so all rows are recoloured and a plot refresh
                    // is triggered for the box with channel -1.
                    if (column.ColumnFunction == DataGridColumnFunction.Exclude) {  //Notify the rest of the GUI about any of the cell change
                        RefreshAllRowsColor();
                        EventAggregatorPhys.TriggerRefreshAllPlotsForOneChannelOrBox(ephysBoxIndex, -1);                       
                    }

                    // After the loop, ui still holds the update for the last row of the range, and
                    // the shared tail below sends it once more.
                    break;
                case DataGridColumnFunction.SpikeLowCutFreq:
                case DataGridColumnFunction.SpikeHighCutFreq:
                case DataGridColumnFunction.LfpLowCutFreq:
                case DataGridColumnFunction.LfpHighCutFreq:
                    // Maps the column role to the filter kind; the frequency and its checkbox are
                    // then read from this row, and nothing is sent when the text is invalid.
                    bool forSpike, lowCut;
                    switch (column.ColumnFunction) {
                        case DataGridColumnFunction.SpikeLowCutFreq:
                        case DataGridColumnFunction.LfpLowCutFreq:
                            lowCut = true;
                            break;
                        case DataGridColumnFunction.SpikeHighCutFreq:
                        case DataGridColumnFunction.LfpHighCutFreq:
                            lowCut = false;
                            break;
                        default:
                            Debug.Assert(false);
                            lowCut = false;
                            break;
                    }
                    switch (column.ColumnFunction) {
                        case DataGridColumnFunction.SpikeLowCutFreq:
                        case DataGridColumnFunction.SpikeHighCutFreq:
                            forSpike = true;
                            break;
                        case DataGridColumnFunction.LfpLowCutFreq:
                        case DataGridColumnFunction.LfpHighCutFreq:
                            forSpike = false;
                            break;
                        default:
                            Debug.Assert(false);
                            forSpike = false;
                            break;
                    }
                    if (!ParseFilterFrequencyAndStatus(e.RowIndex, ui, forSpike, lowCut)) {
                        return;
                    }
                    break;
                case DataGridColumnFunction.Gain:
                    if (Preferences.Get(Preferences.PreferenceBoolean.AutomaticallySetGains)) {                        
                        DataGridViewObject.EndEdit();  //Should switch to read-only back, but is still in edit mode
                        return;
                    }
                    // The menu position is the GainList position, because PopulateGains adds gains
                    // in that order.
                    int selection = DataGridViewObject.FindIndex((DataGridViewComboBoxCell)currentRowCell);
                    if (selection < 0)
                        return;

                    var board = EventAggregatorPhys.daqManager.GetBoardFromBoxIndex(ephysBoxIndex);
                    if (board.IsNiDAQ()) {
                        ui.SetDaqGainInfo(((DAQ_NI.DeviceInfoNI)(board.DevInfo)).GainList[selection]);                       
                    }
                    else
                        return;
                    break;
            }

            // Shared tail for the flag, filter-frequency and gain columns: the row becomes the new
            // anchor and ui is sent.
            mostRecentRowClicked = e.RowIndex;
            SafelyCallUpdateHandler(ref ui, boardRef);
        }

        /// <summary>
        /// Handle high/low cut/pass frequency changes to UpdateInfo, for spikes or LFP
        /// </summary>
        /// <param name="gridRow"></param>
        /// <param name="ui"></param>
        /// <param name="isSpike"></param>
        /// <param name="lowCut"></param>
        /// <returns></returns>
        private bool ParseFilterFrequencyAndStatus(int gridRow, UpdateInfo ui, bool isSpike, bool lowCut) {
            // Reads a row's checkbox and frequency text for the chosen spike or LFP, low or high
            // filter, and stores them in ui with the matching setter. Returns false, leaving ui
            // unchanged, when the frequency text fails isValidFreqCutoff. gridRow is a grid row,
            // not a channel.
            int columnI;
            if (isSpike) {
                columnI = findColumnIndexByFunction(lowCut ? DataGridColumnFunction.UseSpikeLowCutFilter : DataGridColumnFunction.UseSpikeHighCutFilter);
            } else {
                columnI = findColumnIndexByFunction(lowCut ? DataGridColumnFunction.UseLfpLowCutFilter : DataGridColumnFunction.UseLfpHighCutFilter);
            }
            DataGridViewCell statusCell = DataGridViewObject.Rows[gridRow].Cells[columnI];
            // A missing value counts as unchecked.
            bool enabled = (statusCell.Value != null) && (bool)statusCell.Value;

            int filterColI;
            if (isSpike) {
                filterColI = findColumnIndexByFunction(lowCut ? DataGridColumnFunction.SpikeLowCutFreq : DataGridColumnFunction.SpikeHighCutFreq);
            } else {
                filterColI = findColumnIndexByFunction(lowCut ? DataGridColumnFunction.LfpLowCutFreq : DataGridColumnFunction.LfpHighCutFreq);
            }
            // 300 Hz is used only when no frequency column exists for this filter.
            double filterFrq = 300;

            if (filterColI >= 0) {
                var filterCell = (DataGridViewTextBoxCell)DataGridViewObject.Rows[gridRow].Cells[filterColI];
                if (!isValidFreqCutoff(filterCell.Value, isSpike, out filterFrq)) // Frequency selected is empty? Can't interpret it? Out of range?
                    return false;
            }
            if (isSpike) {
                if (lowCut)
                    ui.SetLowCutFilter(enabled, filterFrq);
                else
                    ui.SetHighCutFilter(enabled, filterFrq);
            } else {            // Is LFP
                if (lowCut)
                    ui.SetLowCutFilterLfp(enabled, filterFrq);
                else
                    ui.SetHighCutFilterLfp(enabled, filterFrq);
            }
            return true;
        }  

        /// <summary>
        /// Parses frequency text, falling back to 300 or 6000 Hz (spike low or high) or 1 or 100 Hz
        /// (LFP low or high) when the text is not a number; no range check is made.
        /// </summary>
        private double ParseFrequencyText(string text, bool isSpike, bool isLow) {
            double result;
            if (!double.TryParse(text, out result)) {
                if (isSpike) {
                    result = isLow ? 300 : 6000;
                } else {
                    result = isLow ? 1 : 100;
                }
            }
            return result;
        }

        /// <summary>
        /// Refreshes the changed channel, or every channel for a negative index, when the event
        /// concerns this page's box; UpdateGridForSingleChannel(int) ignores it during a rebuild or
        /// a board call.
        /// </summary>
        void EventAggregatorPhys_UpdateChannelConfiguration(int ephysBoxIndex, int virtualChannelIndex) {
            if (ephysBoxIndex == this.ephysBoxIndex) {
                UpdateGridForSingleChannel(virtualChannelIndex);
            }
        }

        /// <summary>
        /// Rebuilds the gain menus when the event concerns this box; unlike UpdateSupportedGains,
        /// it does not check that the gain column has been found.
        /// </summary>
        void EventAggregatorPhys_UpdateGains(int ephysBoxIndex) {
            if (ephysBoxIndex == this.ephysBoxIndex) {
                PopulateGains();
            }
        }

        /// <summary>
        /// Describes one grid column: its header text, the cell type for the "All" row, the cell
        /// type for channel rows, and the column's role.
        /// </summary>
        class DataGridColumnInfo {
            public string HeaderText;
            public Type HeaderCellType, CellType;
            public DataGridColumnFunction ColumnFunction;

            public DataGridColumnInfo(string headerText, Type headerCellType, Type cellType, DataGridColumnFunction columnType) {
                this.HeaderText = headerText;
                this.HeaderCellType = headerCellType;
                this.CellType = cellType;
                this.ColumnFunction = columnType;
            }
        }

        /// <summary>
        /// Column roles. Handlers switch on the role of columns[e.ColumnIndex], and
        /// findColumnIndexByFunction looks columns up by role, so code finds columns by role rather
        /// than by fixed position.
        /// </summary>
        private enum DataGridColumnFunction {
            HardwareReferenceSelection,
            SoftwareReferenceSelectionSpike,
            SoftwareReferenceSelectionEEG,
            Gain,
            EnableSpikeRecording,
            EnableContinuousAllFilteredRecording,
            EnableLfpRecording,
            UseSpikeLowCutFilter,
            SpikeLowCutFreq,
            UseSpikeHighCutFilter,
            SpikeHighCutFreq,
            UseLfpLowCutFilter,
            LfpLowCutFreq,
            UseLfpHighCutFilter,
            LfpHighCutFreq,
            Exclude,
            UseForAveraging,
        }
    }
}
