/*
 * Builds the two station grids: an input grid with the session name, start and stop buttons, save
 * options, subject name and TTL input checkboxes, and an output grid for TTL outputs. Column
 * positions are read from each grid's column count as columns are added and stored in static
 * fields. Placeholder columns in the output grid put its name columns and first TTL column at the
 * same positions as in the input grid. Callers then read and update rows by box index, and the
 * custom cell classes below enable or disable single checkboxes and buttons and draw disabled
 * buttons greyed out.
 */
using System;
using System.Windows.Forms;
using System.Drawing;

namespace MiteVex
{
    /// <summary>
    /// Checkbox grids showing per-station session controls and TTL input/output states.
    /// </summary>
    class CheckBoxGrid
    {
        readonly int numBoxes;

        public DataGridViewWithDisableableCells dgvInput;
        public DataGridViewWithDisableableCells dgvOutput;

        /// <summary>
        /// These indices are static, so every instance shares them and the most recent constructor
        /// sets them. They are 0 until a constructor runs.
        /// </summary>
        static int COL_PROGRAM_NAME;
        public static int COL_START_BEHAV;
        public static int COL_START_EPHYS;
        public static int COL_STOP;
        public static int COL_RAW_SAMPLES;
        public static int COL_VIDEO_TRACK;
        static int COL_SUBJECT_NAME;
        public static int COL_FIRST_TTL_CHECKBOX_INPUT;
        public static int COL_FIRST_TTL_CHECKBOX_OUTPUT;

        public CheckBoxGrid(int _numboxes,
                            bool haveUSB_TTL_devices,
                            bool haveMSN_Interpreter)
        {
            numBoxes = _numboxes;
            dgvInput = new DataGridViewWithDisableableCells()
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                RowHeadersWidthSizeMode = DataGridViewRowHeadersWidthSizeMode.AutoSizeToAllHeaders,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize
            };
            dgvOutput = new DataGridViewWithDisableableCells()
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                RowHeadersWidthSizeMode = DataGridViewRowHeadersWidthSizeMode.AutoSizeToAllHeaders
            };


            // Each index is read just before its column is added, so it equals that column's
            // position. Session name is 0, subject name is 6, and the first TTL input column is 7.
            COL_PROGRAM_NAME = dgvInput.ColumnCount;
            AddTextColumn(dgvInput, "boxProgram", "Session name", 200, true);

            COL_START_BEHAV = dgvInput.ColumnCount;
            AddGreenButtonColumn(dgvInput, "startBehavSession", "Start Behavior", "Start Behavior", 100);

            COL_START_EPHYS = dgvInput.ColumnCount;
            AddGreenButtonColumn(dgvInput, "startSession", "", "Start Record", 100);

            COL_STOP = dgvInput.ColumnCount;
            AddRedButtonColumn(dgvInput, "stopSession", "", "Stop Session", 100);

            COL_VIDEO_TRACK = dgvInput.ColumnCount;
            AddDisableCheckboxColumn(dgvInput, "videotrack", "Save video\r\ntracking", 80);

            COL_RAW_SAMPLES = dgvInput.ColumnCount;
            AddDisableCheckboxColumn(dgvInput, "wideband", "Save raw samples\r\n(separate file)", 110);

            COL_SUBJECT_NAME = dgvInput.ColumnCount;
            // The subject column is 100 wide when TTL checkboxes follow it and 500 wide otherwise.
            AddTextColumn(dgvInput, "boxSubject", "Enter\r\nsubject name:", haveUSB_TTL_devices ? 100 : 500, false);

            COL_FIRST_TTL_CHECKBOX_INPUT = dgvInput.ColumnCount;


            // Seven read-only columns mirror the input grid's first seven. This lets
            // COL_PROGRAM_NAME and COL_SUBJECT_NAME address the output grid too, and makes both
            // first TTL indices 7.
            AddTextColumn(dgvOutput, "boxProgram", "Program name", 200, true);
            AddTextColumn(dgvOutput, "startBehavSessionPlaceholder", "", 0, true);
            AddTextColumn(dgvOutput, "startSessionPlaceholder", "", 0, true);
            AddTextColumn(dgvOutput, "stopSessionPlaceholder", "", 0, true);
            AddTextColumn(dgvOutput, "videoTrackPlaceholder", "", 0, true);
            AddTextColumn(dgvOutput, "widebandPlaceholder", "", 0, true);
            AddTextColumn(dgvOutput, "boxSubject", "Subject name", 100, true);

            COL_FIRST_TTL_CHECKBOX_OUTPUT = dgvOutput.ColumnCount;

            // Each TTL number gets one column in each grid, numbered from 1, so NumOutputs 4 gives
            // TTL 1 to TTL 4. Separate column objects are created for the two grids because a
            // column can belong to only one grid. Without USB TTL devices, neither grid gets TTL
            // columns.
            if (haveUSB_TTL_devices)
            {
                for (int i = 0; i < Preferences.NumOutputs; i++)
                {
                    string s = "TTL " + (i + 1).ToString();
                    var c1 = new DataGridViewDisableCheckBoxColumn()
                    {
                        ThreeState = false,
                        HeaderText = s,
                        AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells
                    };
                    var c2 = new DataGridViewDisableCheckBoxColumn()
                    {
                        ThreeState = false,
                        HeaderText = s,
                        AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells
                    };
                    dgvInput.Columns.Add(c1);
                    dgvOutput.Columns.Add(c2);
                }
            }

            // With zero boxes no rows are added to either grid.
            if (numBoxes > 0)
            {
                dgvInput.Rows.Add(numBoxes);
                // Output rows exist only with USB TTL devices, which is why later methods check
                // dgvOutput's row count first.
                if (haveUSB_TTL_devices)
                {
                    dgvOutput.Rows.Add(numBoxes);
                }

                for (int boxIndex = 0; boxIndex < numBoxes; boxIndex++)
                {
                    string s = (Preferences.FirstBoxID.AddOffset(boxIndex)).ToString();
                    string station = "Station  " + s;
                    dgvInput.Rows[boxIndex].HeaderCell.Value = station;
                    if (haveUSB_TTL_devices)
                    {
                        dgvOutput.Rows[boxIndex].HeaderCell.Value = station;
                    }

                    dgvInput.Rows[boxIndex].Cells[COL_PROGRAM_NAME].Value = "--- No session ongoing ---";
                    dgvInput.Rows[boxIndex].Cells[COL_SUBJECT_NAME].Value = "Subject" + s;

                    // Stop and video tracking start disabled on every row. Start Behavior is also
                    // disabled without haveMSN_Interpreter. Start Record, Stop and raw-sample
                    // saving are disabled when there is no board for the box.
                    SetEnableStopButtonStatus(boxIndex, false);
                    SetEnableVideoTrackCheckbox(boxIndex, false);

                    // boardList is indexed by box number, so when it is not null it needs at least
                    // numBoxes entries.
                    bool haveBox = EventAggregatorPhys.boardList != null && EventAggregatorPhys.boardList[boxIndex] != null;

                    if (!haveMSN_Interpreter)
                    {
                        dgvInput.SetEnableButtonStatus(boxIndex, COL_START_BEHAV, enabled: false);
                    }

                    if (!haveBox)
                    {
                        dgvInput.SetEnableButtonStatus(boxIndex, COL_START_EPHYS, false);
                        SetEnableStopButtonStatus(boxIndex, false);
                        dgvInput.SetEnableCheckBoxStatus(boxIndex, COL_RAW_SAMPLES, false);
                    }
                }
            }

            // Only the output grid commits checkbox edits early; the input grid keeps the default
            // commit behaviour.
            dgvOutput.CurrentCellDirtyStateChanged += dgvOutput_CurrentCellDirtyStateChanged;
        }

        public void SetEnableStopButtonStatus(int boxIndex, bool enabled)
        {
            dgvInput.SetEnableButtonStatus(boxIndex, COL_STOP, enabled);
        }

        /// <summary>
        /// A negative boxIndex changes the enabled state on every row but leaves checked values
        /// alone. For a single row, disabling also unchecks the box.
        /// </summary>
        public void SetEnableVideoTrackCheckbox(int boxIndex, bool enabled)
        {
            if (boxIndex < 0)
            {
                for (boxIndex = 0; boxIndex < dgvInput.Rows.Count; boxIndex++)
                {
                    dgvInput.SetEnableCheckBoxStatus(boxIndex, COL_VIDEO_TRACK, enabled);
                }
            }
            else
            {
                dgvInput.SetEnableCheckBoxStatus(boxIndex, COL_VIDEO_TRACK, enabled);
                if (!enabled)
                {
                    dgvInput.Rows[boxIndex].Cells[COL_VIDEO_TRACK].Value = false;
                }
            }
        }

        /// <summary>
        /// Enabled here means the cell is not ReadOnly. A negative column gives false. boxIndex
        /// must already be a valid row.
        /// </summary>
        public bool GetCellEnabledStatus(int boxIndex, int columnIndex)
        {
            if (columnIndex < 0)
            {
                return false;
            }
            return !(dgvInput.Rows[boxIndex].Cells[columnIndex].ReadOnly);
        }

        /// <summary>
        /// Columns.Add(name, header) creates a text column and returns its index, which is used to
        /// fetch the new column back.
        /// </summary>
        private void AddTextColumn(DataGridView dgv, string name, string headerText, int width, bool readOnly)
        {
            var columns = dgv.Columns;
            var column = columns[columns.Add(name, headerText)];
            // A width below the column's minimum (the zero-width placeholders) is raised to that
            // minimum, as Windows does; Mono would throw.
            column.Width = Math.Max(width, column.MinimumWidth);
            column.ReadOnly = readOnly;
        }

        /// <summary>
        /// The label comes from the column, so every row shows the same button text, while the
        /// header can differ or be empty.
        /// </summary>
        private void AddGreenButtonColumn(DataGridView dgv, string name, string headerText, string buttonText, int width)
        {
            DataGridViewColumnCollection columns = dgv.Columns;
            DataGridViewDisableButtonColumn col = new DataGridViewDisableButtonColumn() { Name = name, HeaderText = headerText };
            col.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
            col.Text = buttonText;
            col.Width = width;
            col.FlatStyle = FlatStyle.Popup;
            col.DefaultCellStyle.BackColor = Color.LightGreen;
            col.UseColumnTextForButtonValue = true;

            columns.Add(col);
        }

        /// <summary>
        /// Identical to the green button column apart from the pink background.
        /// </summary>
        private void AddRedButtonColumn(DataGridView dgv, string name, string headerText, string buttonText, int width)
        {
            DataGridViewColumnCollection columns = dgv.Columns;
            DataGridViewDisableButtonColumn col = new DataGridViewDisableButtonColumn() { Name = name, HeaderText = headerText };
            col.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
            col.Text = buttonText;
            col.Width = width;
            col.FlatStyle = FlatStyle.Popup;
            col.DefaultCellStyle.BackColor = Color.Pink;
            col.UseColumnTextForButtonValue = true;

            columns.Add(col);
        }

        /// <summary>
        /// A plain checkbox column, without the per-cell enable support of
        /// AddDisableCheckboxColumn.
        /// </summary>
        private void AddCheckboxColumn(DataGridView dgv, string name, string headerText, int width)
        {
            DataGridViewColumnCollection columns = dgv.Columns;
            var col = new DataGridViewCheckBoxColumn() { Name = name, HeaderText = headerText };
            col.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
            col.Width = width;
            columns.Add(col);
        }

        /// <summary>
        /// Used for the video-tracking and raw-sample columns, so those cells can be enabled or
        /// disabled per row.
        /// </summary>
        private void AddDisableCheckboxColumn(DataGridView dgv, string name, string headerText, int width)
        {
            DataGridViewColumnCollection columns = dgv.Columns;
            var col = new DataGridViewDisableCheckBoxColumn() { Name = name, HeaderText = headerText };
            col.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
            col.Width = width;
            columns.Add(col);
        }

        public enum Direction { Input, Output };
        /// <summary>
        /// Nothing is written if numItems is greater than values.Length, so a full-length
        /// array is accepted.
        /// </summary>
        public void SetCheckboxStates(Direction direction, int boxIndex, int numItems, bool[] values)
        {
            // An out-of-range box or null values returns without writing anything. For outputs,
            // the row must also exist in dgvOutput, which has no rows without USB TTL devices.
            if (boxIndex < 0 || boxIndex >= dgvInput.Rows.Count || values == null)
                return;
            if (direction == Direction.Output)
            {
                if (dgvOutput == null)
                    return;
                if (boxIndex >= dgvOutput.Rows.Count)
                    return;
            }


            DataGridViewRow row = direction == Direction.Output ? dgvOutput.Rows[boxIndex] : dgvInput.Rows[boxIndex];

            // Example: with Input, first TTL column 7, 8 values and a 15-cell row, columns 7 to 14
            // are written. With 9 values the range check fails and nothing is written.
            int firstIndex = direction == Direction.Input ? COL_FIRST_TTL_CHECKBOX_INPUT
                                                          : COL_FIRST_TTL_CHECKBOX_OUTPUT;
            if (firstIndex + numItems > row.Cells.Count || numItems > values.Length)
            {
                return;
            }
            for (int itemNum = 0; itemNum < numItems; itemNum++)
            {
                // Avoid out of range exceptions with the above code which may truncate numItems
                if (itemNum + firstIndex >= row.Cells.Count || itemNum >= values.Length)
                    break;

                DataGridViewCell cell = row.Cells[itemNum + firstIndex];
                // A null cell counts as changed, and only changed cells are invalidated
                // explicitly.
                bool changed = (cell.Value is null || ((bool)cell.Value != values[itemNum]));
                cell.Value = values[itemNum];
                if (direction == Direction.Input && changed) dgvInput.InvalidateCell(cell);
                if (direction == Direction.Output && changed) dgvOutput.InvalidateCell(cell);
            }
        }

        public string GetSubjectName(int boxIndex)
        {
            if (boxIndex < 0 || boxIndex >= dgvInput.Rows.Count)
            {
                return "";
            }
            return (string ) dgvInput.Rows[boxIndex].Cells[COL_SUBJECT_NAME].Value;
        }

        public bool GetRawSelected(int boxIndex)
        {
            if (boxIndex < 0 || boxIndex >= dgvInput.Rows.Count)
            {
                return false;
            }
            // A checkbox cell that was never set holds null, which is read as not selected.
            // GetVideoTracking below follows the same rule.
            if (dgvInput.Rows[boxIndex].Cells[COL_RAW_SAMPLES].Value == null)
            {
                return false;
            }

            return (bool)dgvInput.Rows[boxIndex].Cells[COL_RAW_SAMPLES].Value;
        }
        public bool GetVideoTracking(int boxIndex)
        {
            if (boxIndex < 0 || boxIndex >= dgvInput.Rows.Count)
            {
                return false;
            }
            if (dgvInput.Rows[boxIndex].Cells[COL_VIDEO_TRACK].Value == null)
            {
                return false;
            }

            return (bool)dgvInput.Rows[boxIndex].Cells[COL_VIDEO_TRACK].Value;
        }

        /// <summary>
        /// The output row is updated only when it exists. The shared indices work there because of
        /// the mirrored columns.
        /// </summary>
        public void SetNames(int boxIndex, string progName, string subjectName)
        {
            if (boxIndex >= dgvInput.Rows.Count)
            {
                return;
            }
            dgvInput.Rows[boxIndex].Cells[COL_PROGRAM_NAME].Value = progName;
            dgvInput.Rows[boxIndex].Cells[COL_SUBJECT_NAME].Value = subjectName;

            if (dgvOutput != null && boxIndex < dgvOutput.Rows.Count)
            {
                dgvOutput.Rows[boxIndex].Cells[COL_PROGRAM_NAME].Value = progName;
                dgvOutput.Rows[boxIndex].Cells[COL_SUBJECT_NAME].Value = subjectName;
            }
        }

        /// <summary>
        /// Enables the first numInputs TTL input cells and disables the rest, then does the same
        /// with numOutputs on the output row. Example: 8 TTL columns starting at 7 with numInputs 3
        /// enable columns 7 to 9 and disable 10 to 14.
        /// </summary>
        public void SetNumInputsOutputs(int boxIndex, int numInputs, int numOutputs)
        {
            if (boxIndex < 0 || boxIndex >= dgvInput.Rows.Count)
            {
                return;
            }
            DataGridViewRow row = dgvInput.Rows[boxIndex];

            int numCols = row.Cells.Count;
            if (numCols == COL_FIRST_TTL_CHECKBOX_INPUT) // There were no checkboxes to show
            {
                if (numInputs > 0 || numOutputs > 0)
                {
                    MessageBox.Show("Warning: checkbox grid was not created. Please contact software developer.");
                }
                // Returning here also stops the output-row lookup below when no TTL columns were
                // built, which is exactly when dgvOutput has no rows.
                return;
            }

            for (int i = COL_FIRST_TTL_CHECKBOX_INPUT; i < numCols; i++)
            {
                DataGridViewDisableableCheckBoxCell cb = (DataGridViewDisableableCheckBoxCell) row.Cells[i];

                if (i < COL_FIRST_TTL_CHECKBOX_INPUT + numInputs)
                {
                    cb.Enabled = true;
                }
                else
                {
                    cb.Enabled = false;
                }
            }

            row = dgvOutput.Rows[boxIndex];
            numCols = row.Cells.Count;
            // The output cells are updated whenever there are TTL columns, so asking for all of
            // them or more enables every one of them.
            if (numCols > COL_FIRST_TTL_CHECKBOX_OUTPUT)
            {
                for (int i = COL_FIRST_TTL_CHECKBOX_OUTPUT; i < numCols; i++)
                {
                    DataGridViewDisableableCheckBoxCell cb = (DataGridViewDisableableCheckBoxCell) row.Cells[i];

                    if (i < COL_FIRST_TTL_CHECKBOX_OUTPUT + numOutputs)
                    {
                        cb.Enabled = true;
                    }
                    else
                    {
                        cb.Enabled = false;
                    }
                }
            }
        }

        //see: http://stackoverflow.com/questions/9427307/how-to-catch-the-checkbox-event-in-a-datagridview
        //this function causes the changed checkbox to immediately execute cellValueChanged events
        private void dgvOutput_CurrentCellDirtyStateChanged(object sender, EventArgs e)
        {
            // Every column before the first TTL column is read-only text, so only TTL checkbox
            // edits are committed early.
            DataGridViewWithDisableableCells dgv = (DataGridViewWithDisableableCells)sender;

            if (dgv.CurrentCell.ColumnIndex < COL_FIRST_TTL_CHECKBOX_OUTPUT)
            {
                return;
            }
            if (dgv.IsCurrentCellDirty)
            {
                dgv.CommitEdit(DataGridViewDataErrorContexts.Commit);
            }
        }
    }

    /// <summary>
    /// A button cell whose Enabled flag is mirrored into ReadOnly. Each set also gives ErrorText a
    /// new numbered value; any change to a cell's error text raises the grid's CellErrorTextChanged
    /// event.
    /// </summary>
    class DataGridViewDisableableButtonCell : DataGridViewButtonCell
    {
        bool enabled = true;
        int hackyErrorTextCounter = 0;

        public DataGridViewDisableableButtonCell() : base() { }

        public bool Enabled
        {
            get
            {
                return enabled;
            }
            set
            {
                enabled = value;
                ReadOnly = !value;
                ErrorText = (++hackyErrorTextCounter).ToString();
            }
        }
    }

    /// <summary>
    /// A checkbox cell whose Enabled flag sets ReadOnly and switches between standard black styling
    /// and flat light-gray styling. Disabled cells also get a transparent selection background.
    /// </summary>
    class DataGridViewDisableableCheckBoxCell : DataGridViewCheckBoxCell
    {
        bool enabled = true;

        public DataGridViewDisableableCheckBoxCell() : base()
        {
        }

        public bool Enabled
        {
            get
            {
                return enabled;
            }
            set
            {
                enabled = value;
                FlatStyle = enabled ? FlatStyle.Standard : FlatStyle.Flat;
                Style.ForeColor = enabled ? Color.Black : Color.LightGray;
                Style.SelectionBackColor = enabled ? Color.Blue : Color.Transparent;
                ReadOnly = !enabled;
            }
        }

        /// <summary>
        /// Draws exactly as the base cell. The disabled look comes from the style set in Enabled.
        /// </summary>
        protected override void Paint(
            System.Drawing.Graphics graphics,
            System.Drawing.Rectangle clipBounds,
            System.Drawing.Rectangle cellBounds,
            int rowIndex,
            DataGridViewElementStates elementState,
            object value,
            object formattedValue,
            string errorText,
            DataGridViewCellStyle cellStyle,
            DataGridViewAdvancedBorderStyle advancedBorderStyle,
            DataGridViewPaintParts paintParts)
        {
            base.Paint(graphics, clipBounds, cellBounds, rowIndex, elementState, value, formattedValue, errorText, cellStyle, advancedBorderStyle, paintParts);
        }
    }

    /// <summary>
    /// A button cell that draws itself disabled when Enabled is false. Enabled is only stored here
    /// and does not set ReadOnly. Each set also renews ErrorText, as in
    /// DataGridViewDisableableButtonCell.
    /// </summary>
    public class DataGridViewDisableButtonCell : DataGridViewButtonCell
    {
        private bool enabledValue;
        private int hackyErrorTextCounter = 0;


        public bool Enabled
        {
            get
            {
                return enabledValue;
            }
            set
            {
                enabledValue = value;
                ErrorText = (++hackyErrorTextCounter).ToString();
            }
        }

        /// <summary>
        /// The base Clone does not copy fields added by a subclass, so Enabled is copied by hand.
        /// The grid clones a column's template cell for each new row.
        /// </summary>
        public override object Clone()
        {
            DataGridViewDisableButtonCell cell = (DataGridViewDisableButtonCell)base.Clone();
            cell.Enabled = enabledValue;
            return cell;
        }

        public DataGridViewDisableButtonCell()
          : base()
        {
            this.enabledValue = true;
        }

        protected override void Paint(Graphics graphics,
           Rectangle clipBounds, Rectangle cellBounds, int rowIndex,
          DataGridViewElementStates elementState, object value,
          object formattedValue, string errorText, DataGridViewCellStyle cellStyle,
          DataGridViewAdvancedBorderStyle advancedBorderStyle,
          DataGridViewPaintParts paintParts)
        {
            // Disabled painting draws the background and border only when paintParts asks for
            // them. It then draws a disabled push button inside the borders, followed by the
            // formatted text in the system gray text colour.
            if (!enabledValue)
            {
                if ((paintParts & DataGridViewPaintParts.Background) == DataGridViewPaintParts.Background)
                {
                    SolidBrush cellBackground = new SolidBrush(cellStyle.BackColor);
                    graphics.FillRectangle(cellBackground, cellBounds);
                    cellBackground.Dispose();
                }
                if ((paintParts & DataGridViewPaintParts.Border) == DataGridViewPaintParts.Border)
                {
                    PaintBorder(graphics, clipBounds, cellBounds, cellStyle,
                        advancedBorderStyle);
                }

                // BorderWidths returns the left, top, right and bottom widths in X, Y, Width and
                // Height. The area is moved past the left and top borders and shortened by the
                // right and bottom ones.
                Rectangle buttonArea = cellBounds;
                Rectangle buttonAdjustment = this.BorderWidths(advancedBorderStyle);
                buttonArea.X += buttonAdjustment.X;
                buttonArea.Y += buttonAdjustment.Y;
                buttonArea.Height -= buttonAdjustment.Height;
                buttonArea.Width -= buttonAdjustment.Width;
                ButtonRenderer.DrawButton(graphics, buttonArea,
                    System.Windows.Forms.VisualStyles.PushButtonState.Disabled);

                // Text is drawn only when FormattedValue is a string.
                if (FormattedValue is String)
                {
                    TextRenderer.DrawText(graphics, (string)FormattedValue,
                        DataGridView.Font, buttonArea, SystemColors.GrayText);
                }
            }
            else
            {
                // Do Normal Paint
                base.Paint(graphics, clipBounds, cellBounds, rowIndex, elementState,
                    value, formattedValue, errorText, cellStyle,
                    advancedBorderStyle, paintParts);
            }
        }
    }
}
