/*
 * A raster-plot graph grid that adds nothing to the generic grid.
 */
using System.Windows.Forms;
using ClassLibraryShared;

namespace MiteVex
{
    class DummyRasters : ControlGenericGraphGrid<PanelRasterPlot>
    {
        public DummyRasters() : base()
        {
        }
    }
}
