/*
 * Specializes the generic graph grid for cluster plots and passes zoom, dot-count and cluster-zoom
 * updates on to the owning cluster control's widgets.
 */
using ClassLibraryShared;

namespace MiteVex
{
    class ClusterGraphGrid : ControlGenericGraphGrid<PanelClusterPlot>
    {
        /// <summary>
        /// Holds the same control as controlObjectGraphics, typed as ControlClusters so that its
        /// zoom label, dot text box and clusterZoom can be reached.
        /// </summary>
        readonly ControlClusters controlObjectReal;
        public ClusterGraphGrid(ControlClusters _controlObject)
        {
            controlObjectGraphics = _controlObject;
            controlObjectReal = _controlObject;
        }
        public override void CalculateSetZoomX(double newZoom)  //assumes X is time axis
        {
            base.CalculateSetZoomX(newZoom);
            // Runs after the base zoom step and shows the selected chamber's yMagnificationValue
            // with up to two decimals; for example, 2.5 becomes "Zoom: 2.5x".
            controlObjectReal.labelZoom.Text = "Zoom: " + gridArrayRef[EventAggregatorPhys.SelectedEphysChamberIndex].GridInfo.yMagnificationValue.ToString("#.##") + "x";
        }
        public void SetDotCountText(string s)
        {
            controlObjectReal.textBoxDotsShowing.Text = s;
        }
        public void ClusterZoom(float f)
        {
            controlObjectReal.clusterZoom(f);
        }
    }
}
