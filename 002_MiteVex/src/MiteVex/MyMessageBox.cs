using System;
using System.Drawing;
using System.Windows.Forms;

namespace MiteVex
{
    /// <summary>
    /// A modeless message box, optionally with a picture above the text: the splash screen, the
    /// "please wait" boxes and self-closing notices.
    /// </summary>
    public class MyMessageBox : Form
    {
        readonly FlowLayoutPanel panel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(10) };
        readonly Label labelText = new Label { AutoSize = true, MaximumSize = new Size(500, 0), Margin = new Padding(3, 8, 3, 8) };
        readonly Label[] labelLines = { new Label { AutoSize = true }, new Label { AutoSize = true } };
        readonly Button buttonOK = new Button { Text = "OK", Anchor = AnchorStyles.None };

        /// <summary>
        /// Set when the user closes the box (for the splash screen: the user wants to quit).
        /// </summary>
        public bool ApplicationExiting { get; private set; }

        public MyMessageBox(Control picture)
        {
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            if (picture != null)
                panel.Controls.Add(picture);
            panel.Controls.Add(labelText);
            panel.Controls.AddRange(labelLines);
            panel.Controls.Add(buttonOK);
            Controls.Add(panel);
            buttonOK.Click += (s, e) => Close();
        }

        public void ShowSplash(string text, string caption, string status)
        {
            Text = caption;
            labelText.Text = text;
            labelLines[0].Text = status;
            buttonOK.Visible = false;
            Show();
            Refresh();
        }

        /// <summary>
        /// Shows text on status line 0 or 1 and paints at once, also while the caller keeps the
        /// message loop busy.
        /// </summary>
        public void UpdateLabelText(string text, int line = 0)
        {
            labelLines[line].Text = text;
            Refresh();
            Application.DoEvents();
        }

        public void ShowNoButton(string text)
        {
            labelText.Text = text;
            buttonOK.Visible = false;
            Show();
            Refresh();
        }

        /// <summary>
        /// A box with an OK button; with a timeout above 0 it also closes itself after that many
        /// milliseconds.
        /// </summary>
        public static void ModelessMessageBox(string text, int timeoutMs)
        {
            var box = new MyMessageBox(null) { TopMost = true };
            box.labelText.Text = text;
            box.Show();
            if (timeoutMs <= 0)
                return;
            var timer = new Timer { Interval = timeoutMs };
            timer.Tick += (s, e) =>
            {
                timer.Dispose();
                box.Close();
            };
            timer.Start();
        }

        public static MyMessageBox ModelessMessageBoxNoButton(string text)
        {
            var box = new MyMessageBox(null) { TopMost = true };
            box.ShowNoButton(text);
            return box;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
                ApplicationExiting = true;
            base.OnFormClosing(e);
        }
    }
}
