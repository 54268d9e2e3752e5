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
    }
}
