/*
 * Graph grid of interspike-interval plots. After each base X zoom step it refreshes the X label
 * for the selected chamber, and it writes pulse-error text through Program.ThreadSafe.
 */
using ClassLibraryShared;

namespace MiteVex
{
    class IsiGraphGrid : ControlGenericGraphGrid<PanelInterspikePlot>
    {
        public IsiGraphGrid(ControlInterspike _controlObject)
        {
            controlObjectGraphics = _controlObject;
        }

        public override void CalculateSetZoomX(double newZoomIndex)  //assumes X is time axis
        {
            base.CalculateSetZoomX(newZoomIndex);
            controlObjectGraphics.SetXLabelText(EventAggregatorPhys.SelectedEphysChamberIndex);
        }
        public void SetPulseErrorText(string s)
        {
            Program.ThreadSafe(this, () =>
            {
                ((ControlInterspike)controlObjectGraphics).textBoxPulseErrors.Text = s;
            });
        }
    }
}
