/*
 * Builds the editor's fixed, centered about box from code: a label with the application's product
 * name and version, and an OK button that hides the form.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MiteVex.Code_Editor
{
    /// <summary>
    /// The editor's about box. One instance is reused, so closing only hides it.
    /// </summary>
    internal class About : Form
    {
        public About()
        {
            Text = "About Med-Edit";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(300, 110);
            Label label = new Label { Location = new Point(12, 12), Size = new Size(276, 50), Text = "Med-Edit script editor\r\n" + Application.ProductName + " version " + Application.ProductVersion };
            Button ok = new Button { Text = "OK", Location = new Point(213, 75) };
            ok.Click += (s, e) => Hide();
            Controls.Add(label);
            Controls.Add(ok);
            // Enter and Escape both click OK, so they hide the box as well.
            AcceptButton = CancelButton = ok;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Other close reasons, such as the application exiting, are let through, so the reused
            // instance never keeps the program from ending.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
            base.OnFormClosing(e);
        }
    }
}
