using System;
using System.Drawing;
using System.Windows.Forms;

namespace MiteVex.Code_Editor.NumberedTextBoxLib
{
    /// <summary>
    /// The editor's text box with a line-number gutter on its left. DoubleBufferEditBox is a hidden
    /// copy that the highlighting task formats off screen; CommitChanges puts the result back.
    /// </summary>
    internal class NumberedTextBox : UserControl
    {
        public RichTextBoxX RealEditBox;
        public RichTextBoxX DoubleBufferEditBox;
        private readonly Panel gutter;

        public NumberedTextBox()
        {
            RealEditBox = new RichTextBoxX { Dock = DockStyle.Fill, WordWrap = false, AcceptsTab = true, DetectUrls = false, HideSelection = false, ScrollBars = RichTextBoxScrollBars.ForcedBoth };
            // The hidden box has no parent and no window, so the highlighting task can format it
            // on its own thread.
            DoubleBufferEditBox = new RichTextBoxX { WordWrap = false, DetectUrls = false };
            gutter = new Panel { Dock = DockStyle.Left, Width = 40, BackColor = SystemColors.Control };
            gutter.Paint += Gutter_Paint;
            Controls.Add(RealEditBox);
            Controls.Add(gutter);
            RealEditBox.VScroll += (s, e) => UpdateGutter();
            RealEditBox.TextChanged += (s, e) => UpdateGutter();
            RealEditBox.Resize += (s, e) => UpdateGutter();
        }

        /// <summary>
        /// Records the first visible line, then repaints the gutter.
        /// </summary>
        private void UpdateGutter()
        {
            RealEditBox.lineIndex = RealEditBox.GetLineFromCharIndex(RealEditBox.GetCharIndexFromPosition(new Point(1, 1)));
            gutter.Invalidate();
        }

        private void Gutter_Paint(object sender, PaintEventArgs e)
        {
            for (int line = RealEditBox.lineIndex; ; line++)
            {
                int index = RealEditBox.GetFirstCharIndexFromLine(line);
                if (index < 0) { break; }
                int y = RealEditBox.GetPositionFromCharIndex(index).Y + RealEditBox.Top;
                if (y > gutter.Height) { break; }
                e.Graphics.DrawString((line + 1).ToString(), RealEditBox.Font, SystemBrushes.GrayText, 2, y);
            }
        }

        /// <summary>
        /// Copies the real box's text and formatting into the hidden box. Returns false, so the
        /// caller skips this pass, when a key was pressed or the control is gone.
        /// </summary>
        public bool CreateBackBuffer()
        {
            string rtf = null;
            int length = 0;
            if (!RunOnUiThread(() => { rtf = RealEditBox.Rtf; length = RealEditBox.TextLength; }))
            {
                return false;
            }
            CopyRtf(DoubleBufferEditBox, rtf, length);
            return true;
        }

        /// <summary>
        /// Copies the hidden box back into the real one, unless the text was edited meanwhile. The
        /// copy sets avoidReparsing, so it does not count as an edit.
        /// </summary>
        public void CommitChanges()
        {
            string rtf = DoubleBufferEditBox.Rtf;
            string text = DoubleBufferEditBox.Text;
            RunOnUiThread(() =>
            {
                if (RealEditBox.Text != text) { return; }
                RealEditBox.SuspendPainting();
                RealEditBox.avoidReparsing = true;
                CopyRtf(RealEditBox, rtf, text.Length);
                RealEditBox.ResumePainting();
                UpdateGutter();
            });
        }

        /// <summary>
        /// Mono's RTF reader adds a line end to the text, which is cut off again here.
        /// </summary>
        private static void CopyRtf(RichTextBoxX box, string rtf, int length)
        {
            box.Rtf = rtf;
            if (box.TextLength > length)
            {
                box.Select(length, box.TextLength - length);
                box.SelectedText = "";
            }
        }

        /// <summary>
        /// Runs work on the editor window's thread. The calling task gives up waiting when a key is
        /// pressed, since the UI thread then waits for the task. The window decides, not this
        /// control: a box on a tab never shown has no handle yet, and Mono would then create it on
        /// the calling thread.
        /// </summary>
        private bool RunOnUiThread(Action work)
        {
            Control window = TopLevelControl ?? this;
            if (IsDisposed) { return false; }
            if (!window.InvokeRequired) { work(); return true; }
            IAsyncResult result = window.BeginInvoke(work);
            while (!result.AsyncWaitHandle.WaitOne(20))
            {
                if (FormCodeEditor.KeyEventOccurred || IsDisposed) { return false; }
            }
            window.EndInvoke(result);
            return true;
        }
    }
}
