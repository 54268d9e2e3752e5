/*
 * Builds a fixed-size, centered dialog from code: a label with the program name and
 * Program.GetVersion(), and one OK button that hides the form rather than closing it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MiteVex
{
    /// <summary>
    /// The program's name and version. Closing only hides it, so the main form can show it again.
    /// </summary>
    public class AboutDialog : Form
    {
        public AboutDialog()
        {
            Text = "About NeuroPhys";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(300, 110);
            var buttonOK = new Button { Text = "OK", Location = new Point(112, 72) };
            buttonOK.Click += (s, e) => Hide();
            Controls.Add(new Label { Text = "NeuroPhys\r\n\r\nVersion " + Program.GetVersion(), Location = new Point(12, 12), Size = new Size(276, 50), TextAlign = ContentAlignment.MiddleCenter });
            Controls.Add(buttonOK);
            // OK is both accept and cancel button, so Enter and Escape hide the dialog too.
            AcceptButton = CancelButton = buttonOK;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only closes by the user are cancelled; other reasons, such as the application
            // exiting, still close the form so it cannot block shutdown.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
            base.OnFormClosing(e);
        }
    }
}
