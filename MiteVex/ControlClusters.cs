/*
 * Logic behind the cluster-plot user control: Init builds a ClusterGraphGrid that fills the
 * per-board grid array, and the control keeps a reference to that array for later use. Button
 * handlers act on the selected chamber, passing zoom requests to that grid and calling
 * TriggerClearHistogramsAndScatterplots for its channels. A handler subscribed in the constructor
 * redraws the matching panel when ClearHistogramAndScatterplots fires. Until Init runs, the null
 * checks make zoom and clear handling return without doing anything.
 */
using System;
using System.Windows.Forms;
using MiteVex.DataStructures;

namespace MiteVex
{
    internal partial class ControlClusters : UserControl, IControlGeneric
    {
        private ClusterGraphGrid baseControl;
        /// <summary>
        /// Both constants are passed to ZoomYIncremental and ZoomXIncremental. For example, with
        /// DefaultZoomIndex 2, the calls receive -2 and 4 + 2 = 6.
        /// </summary>
        public const int CLUSTER_ZOOM_OVERHEAD = 4;
        public const int MIN_ZOOM_BITS = -2;
        private GridOfPanels<PanelClusterPlot>[] gridArrayRef;

        public ControlClusters()
        {
            InitializeComponent();
            EventAggregatorPhys.ClearHistogramAndScatterplots += EventAggregator_ClearStatistics;
        }
        public void Init(out GridOfPanels<PanelClusterPlot>[] gridArray, GraphGridSetupInfo setupInfo)
        {
            baseControl = new ClusterGraphGrid(this);
            baseControl.Init(out gridArray, setupInfo);
            gridArrayRef = baseControl.gridArrayRef;

            // Boards with no grid are skipped. This loop only starts both axes of each grid at the
            // same magnification.
            for (int board = 0; board < EventAggregatorPhys.daqManager.MaxAvailableBoxIndexOneBased; board++)
            {
                GridOfPanels<PanelClusterPlot> gridReference = gridArray[board];
                if (gridReference != null)
                {
                    // The X values are copied from Y because clusterZoom later steps both axes by
                    // the same increment with the same bounds, so they stay in step.
                    gridReference.GridInfo.xMagnificationIndex = gridReference.GridInfo.yMagnificationIndex;
                    gridReference.GridInfo.xMagnificationValue = gridReference.GridInfo.yMagnificationValue;
                }
            }
        }
        public void CleanUp()
        {
            baseControl?.CleanUp();
        }
        public void SetXLabelText(int x)
        {
        }
        public void SetYLabelText(int x, VirtualUnitInfo vui)
        {
        }
        public void UpdateStatusText(string t)
        {
            Program.ThreadSafeUpdateText(textBoxStatus, t);
        }
        public void SetZoomXButtonsEnabled()
        {
        }
        public void SetZoomYButtonsEnabled()
        {
        }
        private void EventAggregator_ClearStatistics(int boxIndex, int channel)
        {
            // The event can arrive before Init or for a box without a grid, so both cases return
            // without redrawing.
            if (gridArrayRef is null) return;

            if (gridArrayRef[boxIndex] is null) return;
            gridArrayRef[boxIndex].PanelArray[channel].InvalidateEraseRedraw();
        }
        private void buttonClearAllDots_Click(object sender, EventArgs e)
        {
            int activeBox = EventAggregatorPhys.SelectedEphysChamberIndex;
            // A negative index means no chamber is selected, so nothing is cleared.
            if (activeBox < 0) return;

            // Covers channels 0 up to the activated count minus one, making one trigger call per
            // channel.
            for (int chan = 0; chan < EventAggregatorPhys.boardList[activeBox].GetNumActivatedChannelsInStation; chan++)
            {
                EventAggregatorPhys.TriggerClearHistogramsAndScatterplots(activeBox, chan);
            }
        }
        private void buttonZoomIn_Click(object sender, EventArgs e)
        {
            // A positive increment zooms in. Zoom out passes the same step negated.
            clusterZoom(0.5f);
        }
        private void buttonZoomOut_Click(object sender, EventArgs e)
        {
            clusterZoom(-0.5f);
        }
        public void clusterZoom(float increment)
        {
            if (baseControl is null) return;

            int activeBox = EventAggregatorPhys.SelectedEphysChamberIndex;
            if (activeBox < 0) return;

            GridOfPanels<PanelClusterPlot> gridToZoom = gridArrayRef[activeBox];
            if (gridToZoom is null) return;
            int defaultMagIndex = gridToZoom.GridInfo.DefaultZoomIndex;
            // Both axes get the same increment and bounds. The grid is then redrawn and the
            // selected panel's status text is refreshed.
            baseControl.ZoomYIncremental(increment, MIN_ZOOM_BITS, CLUSTER_ZOOM_OVERHEAD + defaultMagIndex);
            baseControl.ZoomXIncremental(increment, MIN_ZOOM_BITS, CLUSTER_ZOOM_OVERHEAD + defaultMagIndex);
            gridToZoom.InvalidateEraseRedrawAll();
            gridToZoom.UpdateStatusTextForSelectedPanel();
        }
        private void buttonResetZoom_Click(object sender, EventArgs e)
        {
            if (baseControl is null) return;

            baseControl.ResetYZoom();
            baseControl.ResetXZoom();
        }
        private void buttonClearThisChannel_Click(object sender, EventArgs e)
        {
            int activeBox = EventAggregatorPhys.SelectedEphysChamberIndex;
            if (activeBox < 0) return;

            // Only the channel selected for the active chamber is cleared.
            int chan = EventAggregatorPhys.SelectedChannel[activeBox];
            EventAggregatorPhys.TriggerClearHistogramsAndScatterplots(activeBox, chan);
        }
    }
}
