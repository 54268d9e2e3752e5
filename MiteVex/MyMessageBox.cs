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
        const int MaxTextWidth = 500;
        readonly Control picture;
        readonly Label labelText = new Label();
        readonly Label[] labelLines = { new Label(), new Label() };
        readonly Button buttonOK = new Button { Text = "OK" };
        bool showButton = true;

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
            this.picture = picture;
            if (picture != null)
                Controls.Add(picture);
            Controls.Add(labelText);
            Controls.AddRange(labelLines);
            Controls.Add(buttonOK);
            buttonOK.Click += (s, e) => Close();
        }

        /// <summary>
        /// Stacks the picture, the text, the status lines and the button, and sizes the box to
        /// them.
        /// </summary>
        void Arrange()
        {
            int y = 10, width = 200;
            if (picture != null)
            {
                picture.Location = new Point(10, y);
                y += picture.Height + 10;
                width = Math.Max(width, picture.Width);
            }
            foreach (Label label in new[] { labelText, labelLines[0], labelLines[1] })
            {
                label.Size = TextRenderer.MeasureText(label.Text, label.Font, new Size(MaxTextWidth, 0), TextFormatFlags.WordBreak);
                label.Location = new Point(10, y);
                y += label.Text.Length > 0 ? label.Height + 6 : 0;
                width = Math.Max(width, label.Width);
            }
            buttonOK.Visible = showButton;
            if (showButton)
            {
                buttonOK.Location = new Point(10 + (width - buttonOK.Width) / 2, y + 4);
                y += buttonOK.Height + 8;
            }
            ClientSize = new Size(width + 20, y + 6);
        }

        public void ShowSplash(string text, string caption, string status)
        {
            Text = caption;
            labelText.Text = text;
            labelLines[0].Text = status;
            showButton = false;
            Arrange();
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
            Arrange();
            Refresh();
            Application.DoEvents();
        }

        public void ShowNoButton(string text)
        {
            labelText.Text = text;
            showButton = false;
            Arrange();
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
            box.Arrange();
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
