using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using System.Text;
using MiteVex.DataStructures;

namespace MiteVex
{
    class PanelRasterPlot : PanelGenericPlot
    {
        int unit;   // ephys unit within box
        int rasterRow;          // which row of the raster by height we're on now
        /// <summary>
        /// Static, so all raster panels share the last control object set.
        /// </summary>
        public static UserControl ControlObject;
        float x;
        readonly double offsetFraction = 0.25;        // X axis is drawn at this fraction of plot width

        const int SKIP_SCROLL_PIXELS = 25;  // skip this many pixels when scrolling.  This way the scroll only happens infrequently.  Last 25 rows remain on the screen

        readonly StringBuilder statusTextBuilder = new StringBuilder(2048);

        public PanelRasterPlot()
        {
            this.Paint += PanelRasterPlot_Paint;
            this.MouseMove += PanelRasterPlot_MouseMove;
            // Double buffering is off, so each paint draws only the new rows over what is already
            // on screen; a full redraw happens only when backgroundJustErased is set.
            Overlay = true;
            DoubleBuffered = false;
            ShowSizeGrip = false;
            ShowCheckBox = false;
        }

        public override void SetControlObject(UserControl controlObject)
        {
            // ControlObject is cast to ControlRasters in RefreshControlObject, StatusText and
            // OnMouseDown.
            Debug.Assert(controlObject is ControlRasters);
            ControlObject = controlObject;
        }

        void EraseResetAndPaintAxes(Graphics g)
        {
            rasterRow = 0;      // start over drawing raster
            g.Clear(BackColor);

            //paint x axis 
            x = (float)(offsetFraction * Width);
            g.DrawLine(AxesPen, (int)x, 0, (int)x, Height - 1);
            
            if (HaveFocus)
            {
                g.DrawRectangle(BorderPenThinGray, ClientRectangle);
            }
        }

        void PanelRasterPlot_Paint(object sender, PaintEventArgs e)
        {
            DrawRasters(e.Graphics);
        }

        void DrawRasters(Graphics g)
        {
            double t0 = MasterClock.MillisecondsSinceLaunch();
            boxIndex = vui.BoxIndex;
            unit = vui.VirtualChannelIndex;


            ChannelRawData chData = EventAggregatorPhys.daqManager.EphysData[boxIndex, unit];

            // Make the inset.
            Rectangle rect = ClientRectangle;
            --rect.Width;
            --rect.Height;

            if (vui.Exclude)
            {
                g.FillRectangle(BackgroundBrush, rect);
                g.DrawRectangle(HaveFocus ? Pens.Red : Pens.DimGray, rect);
            }
            else if (!vui.Exclude) // not excluded
            {
                if (chData != null)
                {
                    plotRasters2(ref g, unit, ref chData.RasterDataForChannel, backgroundJustErased, 1);
                }

                // Draw border (later than just after client erase so it stays on top)
                g.DrawRectangle(HaveFocus ? Pens.Red : Pens.Gray, rect);       // painting a recangle around the raster plot
            

            // Draw ID number
            g.FillRectangle(Brushes.DimGray, 0, 0, 20, 16);
            g.DrawString((unit + 1).ToString(), TextFont, WhiteTextBrush, 3, 2);
            }

            // Recording diagnostic
            if (unit == 0 && Preferences.Get(Preferences.PreferenceInteger.DiagnosticType) == (int)Preferences.DiagnosticType.GraphicsDurationChannelZero)
            {
                double t1 = MasterClock.MillisecondsSinceLaunch();
                ADBoard board = EventAggregatorPhys.boardList[boxIndex];
                if (board != null)
                    EventAggregatorPhys.daqManager.EphysData.StoreDiagnosticBoard(board.deviceInstance, t1 - t0);
            }
        }

        protected void plotRasters2(ref Graphics g, int unit, ref RasterData r, bool reDraw, int bottomPixelsToIgnore)
        {
            // Raster plot displays a series of rasters, one trace on its own horizontal line. Each time a trace is plotted, the existing plot scrolls up.
            // All rasters not yet plotted are drawn, one row each. When the rows would run past the bottom of the panel,
            // the panel is first scrolled up far enough to fit them, plus SKIP_SCROLL_PIXELS extra rows.

            if (reDraw) //redraw entire plot, not just last trace
            {
                // Clearing resets rasterRow and redraws the axis before every row is marked
                // unplotted again, so the full history is replotted from the top.
                EraseResetAndPaintAxes(g);
                rasterRow = 0;
                r.rasters.MarkAllItemsUnplotted();
            }

            int numRastersToDraw = r.rasters.NumUnplottedElements;

            if (numRastersToDraw == 0) return;

            // Reserve two pixels for the border plus the ignored bottom pixels; scroll only if the
            // new rows would not fit.
            if (rasterRow + numRastersToDraw > Height - 2 - bottomPixelsToIgnore)
            {
                // Rows needed beyond the usable height, plus SKIP_SCROLL_PIXELS spare rows so
                // scrolling happens only every 25 or so new rows. Example: Height 200,
                // bottomPixelsToIgnore 1, rasterRow 190, 15 new rows: 190+15-200+2+1+25 = 33
                // pixels.
                int scroll = rasterRow + numRastersToDraw - Height + 2 + bottomPixelsToIgnore + SKIP_SCROLL_PIXELS; // skip 25 pixels when scrolling - leave last 25 rows remaining on window

                // Scroll no further than the rows already drawn, so rasterRow never goes negative.
                if (scroll > rasterRow) scroll = rasterRow;
                rasterRow -= scroll;

                // ScrollUp returns the Graphics to draw with from here on; g is passed by ref so
                // the caller gets it too.
                g = ScrollUp(scroll, bottomPixelsToIgnore);

                // If the number of rasters is greater than the height of the view, the oldest
                // ones would not fit anyway, so drop them without drawing.

                while (numRastersToDraw > Height)
                {
                    r.rasters.RemoveForPlot();
                    numRastersToDraw--;
                }

                int xTemp = (int)(offsetFraction * Width);
                // Clamp so the axis redraw starts at or below the top of the panel.
                if (scroll > Height) scroll = Height;
                // The scrolled-in strip at the bottom has no axis, so it is redrawn over just that
                // strip.
                g.DrawLine(AxesPen, xTemp, Height - scroll, xTemp, Height - bottomPixelsToIgnore);     // Redraw temporal axes after ScrollUp
            }
            // One buffer of samples spans one plot width before magnification.
            double ticksPerWindow = EventAggregatorPhys.boardList[boxIndex].bufferConfig.BufferNumSamples;

            int trodalness = GridInfoRef.GetTrodalness(boxIndex);

            while (r.rasters.NumUnplottedElements > 0)
            {
                RasterData.SingleRasterRow row = r.rasters.RemoveForPlot();
                if (row != null)
                {
                    for (int i = 0; i < row.numEventTimes; i++)
                    {
                        int trodeId = row.eventTimes[i].SortIdOneBased;
                        Pen pen = GetPen(unit, trodeId, trodalness, false);
                        // Spike times are drawn relative to the stimulation time, so zero falls on
                        // the axis at offsetFraction of the width.
                        plotPoint(g, pen, ticksPerWindow, row.eventTimes[i].TimeInBoxTicks - row.stimInfo.StimulationTimestamp);
                    }

                    // Draw the reference point, if there is one
                    if (row.stimInfo.ReferenceTimestamp2 >= 0)
                        plotPoint(g, ThickGrayPen, ticksPerWindow, row.stimInfo.ReferenceTimestamp2 - row.stimInfo.StimulationTimestamp);
                }

                // Each stimulation takes exactly one pixel row, even when its row is null, so row
                // count and pixel height match.
                rasterRow++;
                // Stop at the bottom edge; rows still unplotted stay queued for the next paint.
                if (rasterRow > Height - 1)
                    break;
            }
        }

        void plotPoint(Graphics g, Pen pen, double ticksPerWindow, double timeStampVirtualTicks)
        {
            // Ticks are scaled to pixels and shifted by the axis offset. Example: Width 400,
            // magnification 1, a tick 1/4 window after stimulation gives 100 + 100 = x 200.
            x = (float)((timeStampVirtualTicks / ticksPerWindow * Width * GridInfoRef.xMagnificationValue) + (offsetFraction * Width));

            // Do not plot -- the point lies outside the window
            if (x < 0 || x > Width) 
                return;

            // A three-pixel vertical tick centred on the current row.
            g.DrawLine(pen, (int)x, rasterRow - 1, (int)x, rasterRow + 1);
        }

        void PanelRasterPlot_MouseMove(object sender, MouseEventArgs e)
        {
            StatusText(e.X, e.Y);
        }

        public override void RefreshControlObject()
        {
            ((ControlRasters)ControlObject).numericUpDownSoftGain.Value = (decimal)GridInfoRef.xMagnificationIndex;
        }

        public override void StatusText(int x, int y)
        {
            if (!HaveFocus) return;

            if (Visible)
            {
                statusTextBuilder.Clear();

                statusTextBuilder.Append("Station  " + Preferences.FirstBoxID.AddOffset(boxIndex) + "\r\nChannel " + (unit + 1) + "\r\n\r\n");

                double left = 0;
                double right = EventAggregatorPhys.boardList[boxIndex].GetPlotBufferDurationSeconds();

                statusTextBuilder.Append("Time range:\r\n " + Program.FormatValue(left, 2) +
                   "s to " + Program.FormatValue(right, 2) + "s\r\n\r\n");

                // Inverse of the mapping in plotPoint: pixels from the axis are converted to
                // seconds using the buffer duration and the magnification.
                double tX = ((x - (offsetFraction * Width)) * ConvertFromPixels(Width, right - left, GridInfoRef.xMagnificationValue)) + left;
                statusTextBuilder.Append("X = " + Program.FormatValue(tX, 2) + "s\r\n\r\n");

                Program.ThreadSafeUpdateText(((ControlRasters)ControlObject).textBoxStatus, statusTextBuilder.ToString());
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            BringToFront();
            // In antidromic mode a click on another panel leaves the stimulation channel as it is
            // and skips the audio change and the base handling.
            if (SubpanelIndex != GridInfoRef.FocusedPanelIndex && EventAggregatorPhys.CurrentRasterType == EventAggregatorPhys.RasterEventTypeEnum.AntidromicStimulation)
            {
                Program.ModelessError("Clicking a plot normally selects that channel as stimulation channel, but we are in antidromic stimulation mode, so stimulation channel will remain the same.");
                return;
            }

            EventAggregatorPhys.TriggerSetAudio(EventAggregatorPhys.AudioEnabledState.NoChange, -1, vui.BoxIndex, vui.VirtualChannelIndex);

            ((ControlRasters)ControlObject).ReportText("");

            base.OnMouseDown(e);
        }
    }
}
