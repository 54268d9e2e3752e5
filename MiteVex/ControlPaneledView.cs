using System.Windows.Forms;

namespace MiteVex
{
    /// <summary>
    /// The Paneled view style: the main tab control on the left, and the cluster plots above the
    /// interspike histograms on the right, so the sorting tools show beside the spikes.
    /// </summary>
    internal class ControlPaneledView : UserControl
    {
        public readonly Panel ClusterPanel = new Panel { Dock = DockStyle.Fill };
        private readonly Panel histogramPanel = new Panel { Dock = DockStyle.Fill };
        private readonly Panel tabPanel = new Panel { Dock = DockStyle.Fill };

        public ControlPaneledView()
        {
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2 };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 65));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 35));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
            layout.Controls.Add(tabPanel, 0, 0);
            layout.SetRowSpan(tabPanel, 2);
            layout.Controls.Add(ClusterPanel, 1, 0);
            layout.Controls.Add(histogramPanel, 1, 1);
            Controls.Add(layout);
        }

        public Panel GetHistogramPanel()
        {
            return histogramPanel;
        }

        public Panel GetTabPanel()
        {
            return tabPanel;
        }
    }
}
