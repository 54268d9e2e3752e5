/*
 * Lays out the USV side panel's controls at fixed positions and forwards the zoom buttons to the
 * UsvGraphGrid that Init creates. Until Init runs, baseControl and gridArrayRef are null: zoom
 * clicks do nothing, and the label and enable methods find no grid and return without change. The
 * selected station index is read from EventAggregatorPhys on each call, not stored here. Label and
 * status text are set through Program.ThreadSafe and ThreadSafeUpdateText.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using MiteVex.DataStructures;

namespace MiteVex
{
    /// <summary>
    /// Side panel of the USV (ultrasonic vocalisation) view, shown instead of ControlSpikes in USV
    /// mode: grid, time and voltage zoom, and the status of the selected panel. It delegates
    /// plotting state to a UsvGraphGrid. Built in code and cheap, since FormMain always creates one.
    /// </summary>
    internal class ControlUSV : UserControl, IControlGeneric
    {
        /// <summary>
        /// Null until Init; every zoom click and the MaxXZoomIndex and MaxYZoomIndex bounds come
        /// from it.
        /// </summary>
        private UsvGraphGrid baseControl;
        /// <summary>
        /// Indexed by station index; entries may be null for stations that have no grid.
        /// </summary>
        private GridOfPanels<PanelSpikePlot>[] gridArrayRef;

        public CheckBox checkBoxShowGrid = new CheckBox { Text = "Show grid", Location = new Point(3, 3), AutoSize = true };
        public TextBox textBoxTimeRange = new TextBox { Location = new Point(3, 42), Width = 142, ReadOnly = true };
        public TextBox textBoxVoltageRange = new TextBox { Location = new Point(3, 118), Size = new Size(142, 20), Multiline = true, ReadOnly = true };
        private readonly TextBox textBoxStatus = new TextBox { Location = new Point(3, 180), Size = new Size(142, 375), Multiline = true, ReadOnly = true };
        private readonly Button buttonZoomInTime = new Button { Text = "Zoom in", Location = new Point(3, 68), Width = 70 };
        private readonly Button buttonZoomOutTime = new Button { Text = "Zoom out", Location = new Point(75, 68), Width = 70 };
        private readonly Button buttonZoomInVoltage = new Button { Text = "Zoom in", Location = new Point(3, 144), Width = 70 };
        private readonly Button buttonZoomOutVoltage = new Button { Text = "Zoom out", Location = new Point(75, 144), Width = 70 };

        public ControlUSV()
        {
            Size = new Size(148, 560);
            Controls.AddRange(new Control[] {
                checkBoxShowGrid, new Label { Text = "Time range:", Location = new Point(0, 26), AutoSize = true }, textBoxTimeRange, buttonZoomInTime, buttonZoomOutTime,
                new Label { Text = "Voltage range:", Location = new Point(0, 102), AutoSize = true }, textBoxVoltageRange, buttonZoomInVoltage, buttonZoomOutVoltage, textBoxStatus });
            // Toggling the grid redraws only the selected station's grid and refreshes that grid's
            // status text.
            checkBoxShowGrid.CheckedChanged += (s, e) => InvalidateSelectedGrid();
            // Zooming in on time means fewer buffers across the panel, a lower index.
            buttonZoomInTime.Click += (s, e) => baseControl?.ZoomXIncremental(-1, 0, baseControl.MaxXZoomIndex);
            buttonZoomOutTime.Click += (s, e) => baseControl?.ZoomXIncremental(1, 0, baseControl.MaxXZoomIndex);
            // Voltage zoom runs the other way: a higher y index zooms in, so zoom in adds 1,
            // bounded by 0 and MaxYZoomIndex.
            buttonZoomInVoltage.Click += (s, e) => baseControl?.ZoomYIncremental(1, 0, baseControl.MaxYZoomIndex);
            buttonZoomOutVoltage.Click += (s, e) => baseControl?.ZoomYIncremental(-1, 0, baseControl.MaxYZoomIndex);
        }

        public void Init(out GridOfPanels<PanelSpikePlot>[] gridArray, GraphGridSetupInfo setupInfo)
        {
            baseControl = new UsvGraphGrid(this);
            // The caller's grid array comes from baseControl.Init; the reference kept here is read
            // back from baseControl afterwards, so it must follow Init.
            baseControl.Init(out gridArray, setupInfo);
            gridArrayRef = baseControl.gridArrayRef;
            // Sets the buttons for the station selected now; if it has no grid, they keep their
            // current state.
            SetZoomXButtonsEnabled();
            SetZoomYButtonsEnabled();
        }

        /// <summary>
        /// Called when the program closes or the displays are rebuilt.
        /// </summary>
        public void CleanUp()
        {
            if (baseControl != null)
                baseControl.CleanUp();
        }

        /// <summary>
        /// Grid information of the selected station, or null when it has no grid.
        /// </summary>
        private GridInformation SelectedGridInfo(int boxIndex)
        {
            // These checks let callers pass any index, including a negative one, and get null
            // instead of an exception.
            if (gridArrayRef == null || boxIndex < 0 || boxIndex >= gridArrayRef.Length || gridArrayRef[boxIndex] == null)
                return null;
            return gridArrayRef[boxIndex].GridInfo;
        }

        private void InvalidateSelectedGrid()
        {
            int boxIndex = EventAggregatorPhys.SelectedEphysChamberIndex;
            if (SelectedGridInfo(boxIndex) == null)
                return;
            gridArrayRef[boxIndex].InvalidateEraseRedrawAll();
            gridArrayRef[boxIndex].UpdateStatusTextForSelectedPanel();
        }

        public void SetXLabelText(int boxIndex)
        {
            GridInformation gridInfo = SelectedGridInfo(boxIndex);
            if (gridInfo == null || EventAggregatorPhys.boardList[boxIndex] == null)
                return;
            // The shown span is the plot buffer length divided by the time magnification; e.g. a 2
            // s buffer at magnification 4 ends at 0.5 s.
            double end = EventAggregatorPhys.boardList[boxIndex].GetPlotBufferDurationSeconds() / gridInfo.xMagnificationValue;
            Program.ThreadSafe(this, () => { textBoxTimeRange.Text = "0 to " + Program.FormatValue(end, 0) + "s"; });
        }

        public void SetYLabelText(int boxIndex, VirtualUnitInfo vui)
        {
            GridInformation gridInfo = SelectedGridInfo(boxIndex);
            if (gridInfo == null || vui == null)
                return;
            // Half the headstage range, divided by the voltage magnification, gives a symmetric
            // label; e.g. a 10 V range at magnification 2 gives -2.5 V to 2.5 V.
            double v = vui.VoltageRangeAtHeadstage / 2 / gridInfo.yMagnificationValue;
            Program.ThreadSafe(this, () => { textBoxVoltageRange.Text = Program.FormatValue(-v, 1) + "V to " + Program.FormatValue(v, 1) + "V"; });
        }

        public void UpdateStatusText(string s)
        {
            Program.ThreadSafeUpdateText(textBoxStatus, s);
        }

        public void SetZoomXButtonsEnabled()
        {
            GridInformation gridInfo = SelectedGridInfo(EventAggregatorPhys.SelectedEphysChamberIndex);
            if (gridInfo == null)
                return;
            // Zooming in on time lowers xMagnificationIndex, so zoom in is disabled at index 0 and
            // zoom out at MaxXZoomIndex.
            buttonZoomInTime.Enabled = gridInfo.xMagnificationIndex > 0;
            buttonZoomOutTime.Enabled = gridInfo.xMagnificationIndex < baseControl.MaxXZoomIndex;
        }

        public void SetZoomYButtonsEnabled()
        {
            GridInformation gridInfo = SelectedGridInfo(EventAggregatorPhys.SelectedEphysChamberIndex);
            if (gridInfo == null)
                return;
            // Reversed for voltage: zoom out is disabled at index 0, zoom in at MaxYZoomIndex.
            buttonZoomOutVoltage.Enabled = gridInfo.yMagnificationIndex > 0;
            buttonZoomInVoltage.Enabled = gridInfo.yMagnificationIndex < baseControl.MaxYZoomIndex;
        }
    }
}
