using System;
using System.Drawing;
using System.Windows.Forms;

namespace MiteVex
{
    /// <summary>
    /// Collects warnings. Closing only hides it, so the handle stays for later BeginInvoke calls.
    /// </summary>
    public class FormWarningBox : Form
    {
        readonly TextBox textBox = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, BackColor = SystemColors.Window };

        public FormWarningBox()
        {
            Text = "Warnings";
            ClientSize = new Size(520, 300);
            StartPosition = FormStartPosition.CenterScreen;
            Controls.Add(textBox);
        }

        /// <summary>
        /// May be called from any thread; the text is added on the form's own thread.
        /// </summary>
        public void AddText(string text)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => AddText(text)));
                return;
            }
            textBox.AppendText(text);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
            base.OnFormClosing(e);
        }
    }
}
