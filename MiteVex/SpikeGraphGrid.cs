/*
 * Graph grid of spike plots whose X zoom index selects one of the fixed time windows in
 * SpikeTimeRangeValues. The constructor finds the first window at least one buffer long and the
 * default window of at least 50 ms. X magnification is the inverse of the number of whole plot
 * buffers a window spans. The grid and threshold options are read from the owning control's check
 * boxes.
 */
using System;
using System.Windows.Forms;
using ClassLibraryShared;

namespace MiteVex
{
    class SpikeGraphGrid : ControlGenericGraphGrid<PanelSpikePlot>
    {
        public const double MAX_TIMEBASE = 25.0;
        const double DefaultTimeRange = .05;
        public int MinXZoomIndex = 0;
        public int DefaultXZoomIndex;
        public readonly double[] SpikeTimeRangeValues = new double[] { .01, .025, .05, .100, .500, 1, 2, 5, 10, 25 }; //one buffer length max, up to 25 seconds
        public SpikeGraphGrid(ControlSpikes _controlObject)
        {
            controlObjectGraphics = _controlObject;

            // For example, with BUFFER_MILLISECONDS at 100, the index stops at 3 (0.100 s); since
            // 0.05 is not above 0.1, the default index also stays 3.
            while (Constants.BUFFER_MILLISECONDS > Math.Round(1000.0 * SpikeTimeRangeValues[MinXZoomIndex]))
                MinXZoomIndex++;

            DefaultXZoomIndex = MinXZoomIndex;

            while (DefaultTimeRange > SpikeTimeRangeValues[DefaultXZoomIndex])
                DefaultXZoomIndex++;
        }
        public bool ShowGrid()
        {
            return ((ControlSpikes)controlObjectGraphics).checkBoxShowGrid.Checked;
        }
        public bool ShowThreshold()
        {
            return ((ControlSpikes)controlObjectGraphics).checkBoxShowThresholded.Checked;
        }
        public override double GetYMagnificationValueFromIndex(ref double zoomIndex)
        {
            // Only forwards to the base mapping.
            return base.GetYMagnificationValueFromIndex(ref zoomIndex);
        }
        protected override double GetXMagnificationValueFromIndex(ref double zoomIndex)  //hacky special-case override for reversed triangular progression
        {
            double plotBufferDurationSeconds = EventAggregatorPhys.boardList[EventAggregatorPhys.SelectedEphysChamberIndex].GetPlotBufferDurationSeconds();
            // The index is clamped in place through ref, so the caller sees the value that was
            // used.
            if (zoomIndex >= SpikeTimeRangeValues.Length)
                zoomIndex = SpikeTimeRangeValues.Length - 1;
            if (zoomIndex < 0)
                zoomIndex = 0;

            // With a 0.1 s buffer, index 6 (2 s) gives 20 intervals and returns 0.05; index 0
            // (0.01 s) rounds to 0 intervals and returns 1.0.
            double intervals = Math.Round(SpikeTimeRangeValues[(int)zoomIndex] / plotBufferDurationSeconds);
            if (intervals < 1)
                return 1.0;
            else
                return 1.0 / intervals;
        }
    }
}
