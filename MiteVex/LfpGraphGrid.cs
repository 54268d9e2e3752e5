/*
 * Graph grid of field-potential plots. After each base X or Y zoom step it refreshes the matching
 * axis label for the selected chamber, passing null as the Y label's second argument.
 */
using ClassLibraryShared;
using System.Windows.Forms;

namespace MiteVex
{
    class LfpGraphGrid : ControlGenericGraphGrid<PanelLfpPlot>
    {
        public LfpGraphGrid(ControlFieldPotentials _controlObject)
        {
            controlObjectGraphics = _controlObject;
        }

        public override void CalculateSetZoomX(double newZoomIndex)  //assumes X is time axis
        {
            base.CalculateSetZoomX(newZoomIndex);
            SetXLabelText(EventAggregatorPhys.SelectedEphysChamberIndex);
        }
        public override void CalculateSetZoomY(double newZoomIndex)
        {
            base.CalculateSetZoomY(newZoomIndex);
            SetYLabelText(EventAggregatorPhys.SelectedEphysChamberIndex, null);
        }
    }
}
