using System;
using System.Drawing;
using System.Windows.Forms;

namespace ClassLibraryShared
{
    /// <summary>
    /// Base of every plot panel. It draws an optional check box (top right) and size grip (bottom
    /// right), and keeps track of requested erases. An Overlay panel draws into a back buffer that
    /// is only cleared when an erase is pending, so new drawing goes on top of the old image; other
    /// panels are repainted normally.
    /// </summary>
    public class SizeablePanel : Panel
    {
        private const int CHECKBOX_SIZE = 13, GRIP_SIZE = 12, MIN_SIZE = 20;

        /// <summary>
        /// Raised only when the user clicks the drawn check box; setting IsChecked raises nothing.
        /// </summary>
        public event EventHandler OnCheckStateChangedEvent;
        public bool IsChecked { get; set; }
        public bool ShowCheckBox { get; set; }
        public bool ShowSizeGrip { get; set; }
        public bool Overlay { get; set; }

        protected bool backgroundJustErased;
        protected bool checkBoxAlreadyDrawn;
        protected readonly object graphicsLock = new object();
        protected Brush BackgroundBrush = new SolidBrush(Color.Black);

        private volatile bool erasePending = true;
        private Bitmap backBuffer;
        private Graphics backGraphics;
        private bool isResizing;
        private Point resizeOffset;

        public SizeablePanel()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
            // Callers BeginInvoke on panels before they have a parent, which needs a handle.
            CreateHandle();
        }

        private Rectangle CheckBoxRect
        {
            get { return new Rectangle(Width - CHECKBOX_SIZE - 3, 2, CHECKBOX_SIZE, CHECKBOX_SIZE); }
        }

        private Rectangle GripRect
        {
            get { return new Rectangle(Width - GRIP_SIZE, Height - GRIP_SIZE, GRIP_SIZE, GRIP_SIZE); }
        }

        /// <summary>
        /// The next paint clears the background first. Nothing is invalidated here.
        /// </summary>
        public void TriggerErase()
        {
            erasePending = true;
        }

        public bool ErasePending()
        {
            return erasePending;
        }

        /// <summary>
        /// Erases and redraws the panel; may be called from any thread.
        /// </summary>
        public void InvalidateEraseRedraw()
        {
            if (InvokeRequired)
            {
                BeginInvoke((Action)InvalidateEraseRedraw);
                return;
            }
            erasePending = true;
            Invalidate();
        }

        /// <summary>
        /// Redraws the panel without erasing it, so new data is added to the picture; may be called from any thread.
        /// </summary>
        public void Append()
        {
            if (InvokeRequired)
            {
                BeginInvoke((Action)Append);
                return;
            }
            Invalidate();
        }

        public virtual bool NeedPlot()
        {
            return true;
        }

        /// <summary>
        /// Background colour for stopped, running or offline states; may be called from any thread.
        /// </summary>
        protected void SetPanelBackColor(Color c)
        {
            if (InvokeRequired)
            {
                BeginInvoke((Action)(() => SetPanelBackColor(c)));
                return;
            }
            BackColor = c;
        }

        protected bool IsInCheckBox(Point p)
        {
            return ShowCheckBox && CheckBoxRect.Contains(p);
        }

        protected void DrawCheckBoxOnPanel(Graphics g)
        {
            ControlPaint.DrawCheckBox(g, CheckBoxRect, ButtonState.Flat | (IsChecked ? ButtonState.Checked : ButtonState.Normal));
        }

        public void DrawGreenX(Graphics g)
        {
            g.DrawLine(Pens.LightGreen, 0, 0, Width, Height);
            g.DrawLine(Pens.LightGreen, 0, Height, Width, 0);
        }

        /// <summary>
        /// The surface that keeps its drawing between paints: the back buffer for Overlay panels.
        /// </summary>
        protected Graphics GetLocalGraphics(PaintEventArgs e)
        {
            return Overlay ? GetBackGraphics() : e.Graphics;
        }

        /// <summary>
        /// Moves the kept picture up by pixels, leaving the bottom rows alone, clears the rows freed
        /// and returns the Graphics to go on drawing with.
        /// </summary>
        protected Graphics ScrollUp(int pixels, int bottomPixelsToIgnore)
        {
            Graphics g = GetBackGraphics();
            int bottom = Height - bottomPixelsToIgnore;
            if (pixels <= 0 || bottom <= 0)
                return g;
            if (bottom > pixels)
            {
                using (Bitmap part = backBuffer.Clone(new Rectangle(0, pixels, backBuffer.Width, bottom - pixels), backBuffer.PixelFormat))
                    g.DrawImageUnscaled(part, 0, 0);
            }
            g.FillRectangle(BackgroundBrush, 0, Math.Max(0, bottom - pixels), Width, Math.Min(pixels, bottom));
            return g;
        }

        private Graphics GetBackGraphics()
        {
            int w = Math.Max(1, Width), h = Math.Max(1, Height);
            if (backBuffer == null || backBuffer.Width != w || backBuffer.Height != h)
            {
                backGraphics?.Dispose();
                backBuffer?.Dispose();
                backBuffer = new Bitmap(w, h);
                backGraphics = Graphics.FromImage(backBuffer);
                backGraphics.Clear(BackColor);
                erasePending = true;
            }
            return backGraphics;
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // Mono also paints the windows of hidden forms (before Init has run); Windows does not.
            if (!Visible)
                return;
            if (!Overlay)
            {
                erasePending = false;
                backgroundJustErased = true;
                base.OnPaintBackground(e);
                return;
            }
            lock (graphicsLock)
            {
                Graphics g = GetBackGraphics();
                if (erasePending)
                {
                    erasePending = false;
                    g.FillRectangle(BackgroundBrush, ClientRectangle);
                    backgroundJustErased = true;
                }
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (!Visible)
                return;
            if (!Overlay)
            {
                // A panel that skips the base OnPaintBackground has handled any erase by now.
                erasePending = false;
                base.OnPaint(e);
                FinalizePaint(e);
                return;
            }
            lock (graphicsLock)
            {
                var bufferArgs = new PaintEventArgs(GetBackGraphics(), ClientRectangle);
                base.OnPaint(bufferArgs);
                FinalizePaint(bufferArgs);
                e.Graphics.DrawImageUnscaled(backBuffer, 0, 0);
            }
        }

        /// <summary>
        /// Draws the check box (unless already drawn) and the size grip, then ends the paint.
        /// </summary>
        protected virtual void FinalizePaint(PaintEventArgs e)
        {
            if (ShowCheckBox && !checkBoxAlreadyDrawn)
                DrawCheckBoxOnPanel(e.Graphics);
            if (ShowSizeGrip)
                ControlPaint.DrawSizeGrip(e.Graphics, BackColor, GripRect);
            checkBoxAlreadyDrawn = false;
            backgroundJustErased = false;
        }

        protected override void OnResize(EventArgs eventargs)
        {
            TriggerErase();
            base.OnResize(eventargs);
        }

        protected override void OnBackColorChanged(EventArgs e)
        {
            Brush old = BackgroundBrush;
            BackgroundBrush = new SolidBrush(BackColor);
            old.Dispose();
            TriggerErase();
            base.OnBackColorChanged(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                if (IsInCheckBox(e.Location))
                {
                    IsChecked = !IsChecked;
                    OnCheckStateChangedEvent?.Invoke(this, EventArgs.Empty);
                    Invalidate();
                }
                else if (ShowSizeGrip && GripRect.Contains(e.Location))
                {
                    isResizing = true;
                    resizeOffset = new Point(Width - e.X, Height - e.Y);
                    BringToFront();
                }
            }
            base.OnMouseDown(e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (isResizing)
                Size = new Size(Math.Max(MIN_SIZE, e.X + resizeOffset.X), Math.Max(MIN_SIZE, e.Y + resizeOffset.Y));
            base.OnMouseMove(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            isResizing = false;
            base.OnMouseUp(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                backGraphics?.Dispose();
                backBuffer?.Dispose();
                BackgroundBrush.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
