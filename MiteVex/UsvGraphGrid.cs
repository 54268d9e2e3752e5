using System;
using System.Windows.Forms;
using ClassLibraryShared;

namespace MiteVex
{
    /// <summary>
    /// The accessors cast controlObjectGraphics to ControlUSV, so it must keep holding the control
    /// passed in.
    /// </summary>
    class UsvGraphGrid : ControlGenericGraphGrid<PanelSpikePlot>
    {
        /// <summary>
        /// Longest time window in seconds; USV plot buffers hold only a little more.
        /// </summary>
        public const double MAX_TIMEBASE = 0.5;
        public UsvGraphGrid(ControlUSV _controlObject)
        {
            controlObjectGraphics = _controlObject;
        }
        public void SetTimeRangeText(string s)
        {
            ((ControlUSV)controlObjectGraphics).textBoxTimeRange.Text = s;
        }
        public void SetVoltageRangeText(string s)
        {
            ((ControlUSV)controlObjectGraphics).textBoxVoltageRange.Text = s;
        }
        public bool ShowGrid()
        {
            return ((ControlUSV)controlObjectGraphics).checkBoxShowGrid.Checked;
        }
        public int MaxYZoomIndex
        {
            get { return MagnificationValues.Length - 1; }
        }
        /// <summary>
        /// Highest X zoom index whose window still fits in MAX_TIMEBASE.
        /// </summary>
        public int MaxXZoomIndex
        {
            get
            {
                int boxIndex = EventAggregatorPhys.SelectedEphysChamberIndex;
                if (boxIndex < 0 || EventAggregatorPhys.boardList[boxIndex] == null)
                    return 0;
                double bufferSeconds = EventAggregatorPhys.boardList[boxIndex].GetPlotBufferDurationSeconds();
                int i = 0;
                while (i + 1 < MagnificationValues.Length && Math.Floor(MagnificationValues[i + 1]) * bufferSeconds <= MAX_TIMEBASE)
                    i++;
                return i;
            }
        }
        /// <summary>
        /// The panels show 1, 2, 5, 10... whole buffers across, so xMagnificationValue is the inverse
        /// of a whole number and never above 1 (they divide by Math.Round(1 / xMagnificationValue)).
        /// </summary>
        protected override double GetXMagnificationValueFromIndex(ref double zoomIndex)
        {
            return 1.0 / Math.Floor(base.GetXMagnificationValueFromIndex(ref zoomIndex));
        }
    }
}
