/*
 * Draws two diagnostic traces on a black panel: a global buffer and one per-board buffer, both
 * taken from the shared ephys raw data. The user can pan along X with a left-drag and zoom along X
 * with the mouse wheel. Paint clears the panel and redraws everything through drawAll, while
 * diagnosticPanelIncrementalAppend draws only the samples added since the last draw, using a
 * Graphics it creates for itself. When a buffer pointer moves backwards, the incremental path
 * falls back to a full redraw. Both paths share lastDrawnDiagPointPlusOne, which holds one entry
 * per trace, and XOffsetAtUnityGain, which is scaled by the current X gain before plotting.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using MiteVex.DataStructures;

namespace MiteVex
{
    class PanelDiagnosticPlot : PanelGenericPlot
    {
        /// <summary>
        /// Full Y span in data units at unity Y gain; Plot receives this divided by YGain, so a
        /// YGain of 2 shows a 1000-unit span.
        /// </summary>
        private const int DIAGNOSTIC_Y_RANGE = 2000;

        /// <summary>
        /// Static, so every instance shares the control that Init last assigned; mouse and zoom
        /// handlers read XGain from it.
        /// </summary>
        public static ControlDiagnostic ControlObject;

        /// <summary>
        /// Pan offset in unity-gain X units, kept at zero or below; multiplied by XGain to give the
        /// pixel offset passed to Plot.
        /// </summary>
        private double XOffsetAtUnityGain;
        private bool isPanning;
        /// <summary>
        /// Mouse X and offset captured at mouse down, so each drag step is computed from the start
        /// of the drag rather than accumulated.
        /// </summary>
        private int startXMouse;
        private double startXOffset;
        /// <summary>
        /// Created lazily by the incremental append; Paint disposes and nulls it, so the next
        /// append creates a fresh one.
        /// </summary>
        private Graphics graphicsDiagnosticPanel;

        /// <summary>
        /// Must run before the panel is used: it sets the static control object, which the mouse
        /// handlers and plotting read.
        /// </summary>
        public void Init(ControlDiagnostic controlDiag)
        {
            ControlObject = controlDiag;
            this.Paint += new PaintEventHandler(diagnosticPanelPaint);
            this.MouseMove += new MouseEventHandler(diagnosticPanelMouseMove);
            EventAggregatorPhys.ChangedSelectedEphysChannel += new EventAggregatorPhys.ChangedSelectedChannelHandler(this.EventAggregatorPhys_ChangedSelectedEphysChannel);
            this.DoubleBuffered = true;
        }

        /// <summary>
        /// A new channel selection may point at a different board buffer, so the whole panel is
        /// repainted.
        /// </summary>
        private void EventAggregatorPhys_ChangedSelectedEphysChannel(int ephysBoxIndex, int channel)
        {
            Invalidate();
        }

        public override void SetControlObject(UserControl _controlObject)
        {
        }

        public void Reset()
        {
        }

        private void diagnosticPanelMouseMove(object sender, MouseEventArgs e)
        {
            if (isPanning)
            {
                // Example: at XGain 2, dragging 100 px right moves the offset by 50 unity-gain
                // units.
                double xPixels = (double)(e.X - startXMouse);
                double newOffset = startXOffset + (xPixels / ControlObject.XGain);

                if (newOffset > 0)
                    newOffset = 0;  // must be in range: (0, -bufferSize), so don't look to the right of X=0

                XOffsetAtUnityGain = newOffset;
                Invalidate();
            }

            //Code to calculate and output the location of the curson, within the graph panel, as data units
            StatusText(e.X, e.Y);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Only the left button starts a pan; other buttons just pass through to the base
            // handler.
            if (e.Button == MouseButtons.Left)
            {
                startXMouse = e.X;
                startXOffset = XOffsetAtUnityGain;
                isPanning = true;
                Cursor = Cursors.Hand;      // grabbing hand
            }
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                StopPanning();
            }
            base.OnMouseUp(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            // Ends the pan here too, so a button released outside the panel cannot leave isPanning
            // stuck on.
            StopPanning();
            base.OnMouseLeave(e);
        }

        private void StopPanning()
        {
            isPanning = false;
            Cursor = Cursors.Arrow;
        }

        /// <summary>
        /// Reports the zoom levels, and for x &gt; 0 the cursor position in samples and Y units,
        /// into the diagnostic control's status box.
        /// </summary>
        public override void StatusText(int x, int y)
        {
            //handle AXIS VALUES reporting
            if (InvokeRequired)
            {
                // Re-posts itself to the UI thread, because the text box may only be touched
                // there.
                BeginInvoke(new Action(() => StatusText(x, y)));
                return;
            }

            ControlDiagnostic cd = Program.DiagnosticLogWindow.diagnosticControl;
            if (Visible)
            {
                int heightHalved = Height / 2;
                //Add text for zooms
                cd.textBoxStatus.Text =
                    @"X Zoom = " + cd.XGain + @" x
Y Zoom = " + cd.YGain + @" x
";
                if (x > 0)
                {
                    // Removes the pan in pixels (a non-positive offset times XGain) and then
                    // scales by ConvertFromPixels for the width, buffer size and gain; with offset
                    // -50 and XGain 2 the pixel term is x + 100.
                    double xValue = (x - XOffsetAtUnityGain * cd.XGain) * ConvertFromPixels(Width, Program.DiagnosticLogWindow.diagnosticControl.GetCurrentBufferSize(), cd.XGain);
                    cd.textBoxStatus.Text += @"X value = " + xValue.ToString("F3") + @" samples
";

                    // Measured upward from the mid-line, so points above the centre give positive
                    // values.
                    double yValue = (heightHalved - y) * ConvertFromPixels(Height, DIAGNOSTIC_Y_RANGE, cd.YGain);
                    cd.textBoxStatus.Text += @"Y value = " + yValue.ToString("F3") + @"
";
                }
            }
        }

        /// <summary>
        /// Drops the cached incremental Graphics, then does a full redraw onto the paint surface.
        /// </summary>
        private void diagnosticPanelPaint(object sender, PaintEventArgs e)
        {
            if (graphicsDiagnosticPanel != null)
            {
                graphicsDiagnosticPanel.Dispose();
                graphicsDiagnosticPanel = null;
            }

            drawAll(e.Graphics);
        }

        private void drawAll(Graphics g)
        {
            g.Clear(Color.Black);

            // At exactly unity gain the pan is discarded, so the view snaps back to X = 0.
            if (Program.DiagnosticLogWindow.diagnosticControl.XGain == 1)
            {
                XOffsetAtUnityGain = 0;
            }

            //Draw "zero" axis
            int yScaleAtZero = Height / 2;
            // The zero axis is drawn before the null checks, so an empty panel still shows it.
            g.DrawLine(AxesPen, 0, yScaleAtZero, Width, yScaleAtZero);

            if (GridInfoRef.BoardRef == null) //when starting, this can be null still
                return;
            if (EventAggregatorPhys.daqManager.GetBoardFromBoxIndex(EventAggregatorPhys.SelectedEphysChamberIndex) == null)
                return;

            EphysRawData ephysData = EventAggregatorPhys.daqManager.EphysData;
            int boardNum = EventAggregatorPhys.daqManager.GetBoardFromBoxIndex(EventAggregatorPhys.SelectedEphysChamberIndex).deviceInstance;

            // Trace 0 is the global buffer drawn with TracePen; trace 1 is the selected board's
            // buffer drawn with DiagnosticTracePen.
            for (int i = 0; i < 2; i++)     //There are 2 custom diagnostic traces, that are simply the lastly plotted data
            {
                // draw
                if (i == 0)     //global buffer
                {
                    // Records each pointer as the last drawn point, so later incremental appends
                    // continue from here.
                    lastDrawnDiagPointPlusOne[i] = ephysData.DiagnosticPtrGlobal;
                }
                else            //board buffer
                {
                    lastDrawnDiagPointPlusOne[i] = ephysData.DiagnosticPtrBoard[boardNum];
                }

                // Plots each buffer from sample 0 up to its current pointer.
                Plot(g, i == 0 ? TracePen : DiagnosticTracePen, i,
                    i == 0 ? ephysData.DiagnosticDataGlobal : ephysData.DiagnosticDataBoard[boardNum],
                    0, lastDrawnDiagPointPlusOne[i],
                    Program.DiagnosticLogWindow.diagnosticControl.GetCurrentBufferSize(),
                    (float)(DIAGNOSTIC_Y_RANGE / Program.DiagnosticLogWindow.diagnosticControl.YGain), 0,
                    true, true, true, Program.DiagnosticLogWindow.diagnosticControl.XGain,
                    (int)(XOffsetAtUnityGain * ControlObject.XGain));

                ephysData.HaveNewDiagnosticData = false;
            }
        }

        readonly int[] lastDrawnDiagPointPlusOne = new int[2];
        /// <summary>
        /// Called to extend the traces without a full repaint; returns early if logging is paused
        /// or no board is available yet.
        /// </summary>
        public void diagnosticPanelIncrementalAppend()
        {
            if (graphicsDiagnosticPanel == null)        //Do this here so that we run on the EPHYS thread, which generates the diagnostic data
            {
                graphicsDiagnosticPanel = this.CreateGraphics();
            }

            if(Program.DiagnosticLogWindow.checkBoxPauseLog.Checked)    //no more drawing
            {
                return;
            }

            if (GridInfoRef.BoardRef == null)       //when starting, this can be null still
            {
                return;
            }

            bool needToClear = false;
            if (EventAggregatorPhys.daqManager.GetBoardFromBoxIndex(EventAggregatorPhys.SelectedEphysChamberIndex) == null)
                return;

            EphysRawData ephysData = EventAggregatorPhys.daqManager.EphysData;
            int boardNum = EventAggregatorPhys.daqManager.GetBoardFromBoxIndex(EventAggregatorPhys.SelectedEphysChamberIndex).deviceInstance;


            // A trace is updated when its pointer has wrapped back, when its force-redraw flag is
            // set, or when at least 10 new samples have arrived. Otherwise it waits for more data.
            for (int i = 0; i < 2; i++)     //There are 2 diagnostic traces: the global buffer and the board buffer
            {
                // draw
                int ptr;
                if (i == 0)                 //global buffer
                {
                    ptr = ephysData.DiagnosticPtrGlobal;
                }
                else                        //board buffer
                {
                    ptr = ephysData.DiagnosticPtrBoard[boardNum];
                }

                // does it need reseting?
                if (ptr < lastDrawnDiagPointPlusOne[i] || ephysData.DiagnosticForceRedrawBoard[i] ||                // first condition: circular buffer case, second: when data changes completely (e.g. at load/new)
                    ptr >= lastDrawnDiagPointPlusOne[i] + 10)                                                           // (10 = do not update too frequently)
                {
                    // Keeps the previous end point, so only the segment from it to the new pointer
                    // is drawn.
                    int tmpPtr = lastDrawnDiagPointPlusOne[i];

                    lastDrawnDiagPointPlusOne[i] = ptr;

                    // A pointer below the last drawn point means the circular buffer restarted, so
                    // the panel is cleared and the loop stops. The full redraw below then
                    // refreshes both traces and resets their pointers.
                    if (lastDrawnDiagPointPlusOne[i] < tmpPtr)      // we moved back to the beginning, need to redraw
                    {
                        graphicsDiagnosticPanel.Clear(Color.Black);
                        needToClear = true;
                        break;
                    }

                    // Example: last drawn 100 and pointer 115 plots samples 100 to 115; a pointer
                    // of 105 without a forced redraw is skipped.
                    Plot(graphicsDiagnosticPanel, i == 0 ? TracePen : DiagnosticTracePen, i,
                        i == 0 ? ephysData.DiagnosticDataGlobal : ephysData.DiagnosticDataBoard[boardNum],
                        tmpPtr, lastDrawnDiagPointPlusOne[i],
                        Program.DiagnosticLogWindow.diagnosticControl.GetCurrentBufferSize(),
                        (float)(DIAGNOSTIC_Y_RANGE / Program.DiagnosticLogWindow.diagnosticControl.YGain), 0,
                        true, true, true, Program.DiagnosticLogWindow.diagnosticControl.XGain,
                        (int)(XOffsetAtUnityGain * ControlObject.XGain));
                }
            }
            if (needToClear)
            {
                // drawAll clears HaveNewDiagnosticData itself, which is why this path returns
                // straight away.
                drawAll(graphicsDiagnosticPanel);
                return;
            }

            ephysData.HaveNewDiagnosticData = false;
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            double oldXGain = ControlObject.XGain;
            // A standard 120-unit wheel notch requests a zoom step of one third.
            ControlObject.Zoom(e.Delta / 120.0 / 3);
            double xGain = ControlObject.XGain;

            //Old offsetAtUnity + appliedOffsetDifferenceInScreenPixels
            int newOffset = (int) (XOffsetAtUnityGain + e.X * ((1.0 / xGain) - (1.0 / oldXGain)));

            // The same clamp as in dragging, so zooming cannot reveal space to the left of sample
            // 0.
            if (newOffset > 0)
            {
                newOffset = 0; // must be in range: (0, -bufferSize), so don't look to the right of X=0
            }

            XOffsetAtUnityGain = newOffset;
            base.OnMouseWheel(e);
        }
    }
}
