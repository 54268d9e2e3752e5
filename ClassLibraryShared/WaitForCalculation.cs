/*
 * Builds a small fixed, centered wait dialog holding one centered label that fills the form.
 */
using System.Windows.Forms;

namespace ClassLibraryShared
{
    /// <summary>
    /// Shown while a long sort calculation runs.
    /// </summary>
    public class WaitForCalculation : Form
    {
        public WaitForCalculation()
        {
            Text = "Please wait";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new System.Drawing.Size(260, 60);
            // Without a control box there is no title-bar close button, so whoever shows this form
            // must close it.
            ControlBox = false;
            Controls.Add(new Label { Text = "Calculating, please wait...", Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleCenter });
        }
    }
}
