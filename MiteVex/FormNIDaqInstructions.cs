using System.Drawing;
using System.Windows.Forms;

namespace MiteVex
{
    /// <summary>
    /// Window for the NI-DAQmx driver instructions; the caller adds the panel from
    /// Program.MakePanelWithDriverInstructions, which fills it.
    /// </summary>
    internal class FormNIDaqInstructions : Form
    {
        public FormNIDaqInstructions()
        {
            Text = "NI-DAQmx driver";
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(560, 260);
        }
    }
}
