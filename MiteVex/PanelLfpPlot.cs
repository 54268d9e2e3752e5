using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using ClassLibraryShared;
using MiteVex.DataStructures;
using System.Text;

namespace MiteVex
{
    /// <summary>
    /// Each instance of the LfpGraph (not LfpGraphGrid) class displays one channel's LFPs.
    /// </summary>
    internal class PanelLfpPlot : PanelGenericPlot
    {
        #region Variables

        /// <summary>
        /// A static reference to the LfpGraphGrid container of this class.
        /// </summary>
        public static UserControl ControlObject;

        private readonly ToolTip toolTip = new ToolTip();
        private readonly StringBuilder statusTextBuilder = new StringBuilder(2048);

        /// <summary>
        /// Pixel position of the last point drawn. It starts the next line segment and gives the
        /// spacing test in point mode.
        /// </summary>
        int oldx;
        int oldy = 0;
        /// <summary>
        /// Running vertical extent of the samples gathered for the current point-mode column.
        /// ResetPlot sets it to an empty range (Height, -1).
        /// </summary>
        float minY;
        float maxY;

        float yOffset;

        /// <summary>
        /// Sweep position in pixels, kept fractional so small per-sample steps add up. It wraps to
        /// 0 at Width.
        /// </summary>
        double x;
        float y;
        float yScale;

        /// <summary>
        /// Pixels per sample for the current width and x magnification.
        /// </summary>
        double xStep;
        bool pointMode;
        /// <summary>
        /// Forces one redraw after a reset even when the buffer has no new samples.
        /// </summary>
        bool plotEvenIfNoNewData;

        Bitmap localBitmap;
        Graphics localGraphics;
        BufferedGraphics bufferedGraphics;

        /// <summary>
        /// Bitmap, buffer and graphics from the size before the last resize. They are kept so that
        /// going back to that size swaps them in again instead of allocating new ones.
        /// </summary>
        private Bitmap lastBitmap;
        private BufferedGraphics lastBufferedGraphics;
        Graphics lastGraphics;
        
        /// <summary>
        /// Larger values compress the plot around peaks. Smaller numbers expand the peaks. Default is 1.
        /// </summary>
        private float pointModeThreshold = 1;
        private readonly StringBuilder baseStatusText = new StringBuilder();
        #endregion

        #region Methods

        /// <summary>
        /// Constructor
        /// </summary>
        public PanelLfpPlot()
            : base()
        {
            MouseMove += PanelLFPPlot_MouseMove;
            OnCheckStateChangedEvent += SizeablePanel_CheckChanged;
            toolTip.BackColor = Color.DarkGray;
            Overlay = false;

            ShowSizeGrip = Preferences.Get(Preferences.PreferenceBoolean.AllowSpikePlotResizing);
            ShowCheckBox = true;
            
            // Initialize drawing objects
            localBitmap = new Bitmap(Width, Height);
            localGraphics = Graphics.FromImage(localBitmap);

            // Off-screen buffer the bitmap is copied into, which Render then shows. Built at the
            // starting size and rebuilt in OnResize.
            bufferedGraphics = BufferedGraphicsManager.Current.Allocate(base.CreateGraphics(), new Rectangle(0, 0, Width, Height));

            DoubleBuffered = false;
        }

        /// <summary>
        /// Set the user control that controls this panel
        /// </summary>
        /// <param name="controlObject"></param>
        public override void SetControlObject(UserControl controlObject)
        {
            ControlObject = controlObject;
        }

        /// <summary>
        /// Event handler when the control is checked or unchecked.
        /// Check state indicates whether LFPs are actually saved.
        /// </summary>
        private void SizeablePanel_CheckChanged(object sender, EventArgs e)
        {
            // Checking or unchecking the box turns LFP recording on or off for this channel. The
            // plots are refreshed and the configuration is saved right away.
            vui.RecordLfp = IsChecked;
            EventAggregatorPhys.TriggerRefreshFieldPotentialPlots(vui.BoxIndex, -1, true);
            EventAggregatorPhys.BoardObjectRef.SaveEphysConfigurationToPersistentConfigFileAndSuppressErrorMessages();
        }

        #endregion
       
        #region Drawing Methods

        /// <summary>
        /// Called when the panel is invalidated to trigger an erase
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // Keeps the check box in line with the channel state. An excluded channel always shows
            // as unchecked.
            IsChecked = !vui.Exclude && vui.RecordLfp;

            // Only clears and redraws the frame when an erase was requested, so ordinary
            // invalidations keep the trace already drawn.
            if (!ErasePending())
            {
                return;
            }

            // Drawing into localGraphics happens while holding graphicsLock.
            lock (graphicsLock)
            {
                Graphics g = localGraphics;
                ResetPlot(false);

                // Clear and re-draw the grid
                g.FillRectangle(BackgroundBrush, 0, 0, Width, Height);
                DrawBorder(g);
                DrawAxes(g);
            }
        }

        /// <summary>
        /// Draws the focus border, with a different pen depending on whether the DAQ is connected.
        /// </summary>
        /// <param name="g"></param>
        /// <param name="r"></param>
        private void DrawThickBorder(Graphics g, Rectangle r)
        {
            if (EventAggregatorPhys.IsDaqConnected(vui.BoxIndex))
            {
                g.DrawRectangle(BorderPenFocused, r);
                return;
            }

            g.DrawRectangle(BorderPenFocusedNotRunning, r);
        }

        /// <summary>
        /// Reset to the beginning of the plot. Called when the ephys/neural recording data stream starts.
        /// </summary>
        /// <param name="clear">If true, data is cleared from the buffer. If false, plot is recentered and will be redrawn with the
        /// old data in it.</param>
        public void ResetPlot(bool clear)
        {
            // Empty min/max range, so the first sample in point mode sets both values.
            minY = Height;
            maxY = -1;
            if (vui == null) return;

            ChannelRawData e = EventAggregatorPhys.daqManager.EphysData[vui.BoxIndex, vui.VirtualChannelIndex];

            long numSamplesPlotted;
            if (clear)
            {
                #region Clear Out Data
                if (e != null)
                {
                    e.LfpPlotBuffer.Clear();
                }

                numSamplesPlotted = 0;

                x = oldx = 0;
                oldy = 0;
                #endregion
            }
            else
            {
                #region Restore Unplotted Status
                // re-center the plot on the oldest sample in the buffer
                if (e == null) return;
                
                // Number of samples that fit in one sweep at the current x magnification. If fewer
                // than that are waiting, older samples are marked unplotted again so the redraw
                // fills a whole sweep.
                double numSamplesInPlot = e.LfpPlotBuffer.MaxCapacity / GridInfoRef.xMagnificationValue;
                if (e.LfpPlotBuffer.NumUnplottedElements < numSamplesInPlot)
                {
                    e.LfpPlotBuffer.RestoreUnplottedStatus((int)numSamplesInPlot);
                }

                // Samples already plotted, which fix where the next sample lands on the sweep.
                numSamplesPlotted = e.LfpPlotBuffer.NumSamplesEverAdded - e.LfpPlotBuffer.NumUnplottedElements;

                x = (float)SamplesToXCoordinate(numSamplesPlotted);
                oldx = (int)x;
                oldy = 0;
                #endregion
            }

            plotEvenIfNoNewData = true;
        }

        // Draw horizontal and vertical axes
        private void DrawAxes(Graphics g)
        {
            Rectangle r = ClientRectangle;
            // Width and height are reduced by one so the rectangle outline stays inside the client
            // area.
            r.Width--;
            r.Height--;

            if (vui.Exclude)
            {
                g.FillRectangle(BackgroundBrush, r);
                if (HaveFocus)
                {
                    DrawThickBorder(g, r);
                }
                else
                {
                    g.DrawRectangle(Pens.DimGray, r);
                }

                return;
            }

            float midY = Height / 2;

            // Draw Horizontal Axes
            if (vui.RecordLfp)
            {
                g.DrawLine(AxesPen, 0, midY, Width, midY);
            }
        }

        private void DrawBorder(Graphics g)
        {
            if (!vui.RecordLfp || vui.Exclude)
            {
                DrawBorder(g, ClientRectangle, Pens.DimGray);
            }
            else
            {
                DrawBorder(g, ClientRectangle);
            }

            // Shows the channel number starting at 1.
            g.DrawString((vui.VirtualChannelIndex+1).ToString(), TextFont, WhiteTextBrush, 3, 2);
        }

        /// <summary>
        /// Event handler from Draw events
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            DrawFrameAndLfp(e.Graphics);
            base.OnPaint(e);
        }

        /// <summary>
        /// If this LFP plot object is being resized, store it's bitmap and graphic objects
        /// and create a new object for LFP.
        /// </summary>
        protected override void OnResize(EventArgs eventargs)
        {
            // Trigger an erase of the plot
            TriggerErase();

            // Store the older bitmap if it is a different size
            if (lastBitmap != null)
            {
                // If it's the same size
                if (Width == localBitmap.Width && Height == localBitmap.Height)
                {
                    // Do nothing
                    return;
                }

                // If the window has increased in size to the last bitmap
                if (Width == lastBitmap.Width && Height == lastBitmap.Height)
                {
                    // Swap bitmaps and graphics to return to the last initial size
                    Bitmap bX = localBitmap;
                    localBitmap = lastBitmap;
                    lastBitmap = bX;

                    BufferedGraphics gX = bufferedGraphics;
                    bufferedGraphics = lastBufferedGraphics;
                    lastBufferedGraphics = gX;

                    Graphics glX = localGraphics;
                    localGraphics = lastGraphics;
                    lastGraphics = glX;
                    base.OnResize(eventargs);
                    return;
                }
            }
            if (localBitmap != null)
            {
                // Store this object's bitmap
                if (lastBitmap != null)
                {
                    lastBitmap.Dispose();
                }
                lastBitmap = localBitmap;

                if (lastBufferedGraphics != null) lastBufferedGraphics.Dispose();
                lastBufferedGraphics = bufferedGraphics;
                if (lastGraphics != null) lastGraphics.Dispose();
                lastGraphics = localGraphics;
            }

            // Create new bitmap and graphics objects for this object (at least 1x1: a minimised panel has size 0)
            bufferedGraphics = BufferedGraphicsManager.Current.Allocate(base.CreateGraphics(), new Rectangle(0, 0, Math.Max(1, Width), Math.Max(1, Height)));

            localBitmap = new Bitmap(Math.Max(1, Width), Math.Max(1, Height));
            localGraphics = Graphics.FromImage(localBitmap);
            base.OnResize(eventargs);
        }
    
        // Update LFP plot for this channel
        // This method handles drawing the lfps for a single channel.
        protected void DrawFrameAndLfp(Graphics g)
        {
            int b = vui.BoxIndex;
            int c = vui.VirtualChannelIndex;

            ChannelRawData d = EventAggregatorPhys.daqManager.EphysData[b, c];
            
            // Nothing new to draw and no forced redraw, so the current picture is left alone.
            if (d != null && d.LfpPlotBuffer.NumUnplottedElements == 0 && !plotEvenIfNoNewData)
            {
                checkBoxAlreadyDrawn = true;
                return;
            }

            plotEvenIfNoNewData = false;
            Rectangle r = ClientRectangle;

            localGraphics.InterpolationMode = InterpolationMode.NearestNeighbor;

            // Draw plot
            // NOTE: when exclude=true, can't modify plot data because we're still drawing in MainForm thread
            if (!vui.Exclude)
            {
                double yRange;
                yRange = vui.VoltageRangeAtHeadstage;
                Pen pen;
                if (vui.RecordLfp)
                {
                    // Choose the pen to use
                    pen = PenTable[c % PenTable.Length];
                }
                else
                {
                    pen = AxesPen;
                }

                // Draw EEG
                if (d != null)
                {
                    PlotFieldPotentials(localGraphics, pen, ref d.LfpPlotBuffer, (float)yRange, GridInfoRef.yMagnificationValue);
                }
            }

            // Draw border
            DrawBorder(localGraphics);

            #region Draw Ticks
            // Draw ticks
            ADBoard b3 = EventAggregatorPhys.boardList[b];
            // Visible ranges shrink as magnification grows. Tick spacing is chosen in data units
            // and then scaled to pixels.
            double voltageAxisRange = vui.VoltageRangeAtHeadstage / GridInfoRef.yMagnificationValue;
            // Time range used when the board is missing.
            double timeAxisRange = .1;
            if (b3 != null)
            {
                timeAxisRange = b3.LfpPlotBufferDurationSeconds / GridInfoRef.xMagnificationValue;
            }
            // Wide or full-screen panels use 1 instead of 0.5 as the spacing argument.
            bool force = GridInfoRef.ShowingFullScreenGroupPanels || r.Width > 600;
            double vTick = Gridlines.GetTickSpacing((decimal)voltageAxisRange, force ? 1 : 0.5m);
            double timeTickX = Gridlines.GetTickSpacing((decimal)timeAxisRange, force ? 1 : 0.5m) * r.Width / timeAxisRange;
            double vTickY = (float)(vTick * r.Height / voltageAxisRange);
            Gridlines.DrawTicks(r.Height, r.X, r.X + r.Width, localGraphics, Pens.DimGray, timeTickX, vTickY, 0,
                                          r.Height / 2);
            #endregion

            base.DrawCheckBoxOnPanel(localGraphics);
            Render(g);
        }

        /// <summary>
        /// Copies the source drawing to the destination. Used to keep from having to draw twice.
        /// </summary>
        /// <param name="g"></param>
        private void Render(Graphics g)
        {
            Graphics bg = bufferedGraphics.Graphics;
            bg.InterpolationMode = InterpolationMode.NearestNeighbor;
            // The finished bitmap is copied into the off-screen buffer and then shown in one step,
            // which avoids drawing the frame twice.
            bg.DrawImage(localBitmap, 0, 0);
            bufferedGraphics.Render(g);
        }

        private double SamplesToXCoordinate(long samples)
        {
            ADBoard b = EventAggregatorPhys.boardList[boxIndex];
            if (b == null) return 0;
            double sweepSeconds = b.LfpPlotBufferSamples / GridInfoRef.xMagnificationValue;
            double secondsPerPixel = Convert2Pixels(Width, sweepSeconds, 1);
            // Sample count times pixels per sample, wrapped into one sweep width. For example,
            // 1000 samples at 0.5 px each on a 400 px panel give 500 % 400 = 100.
            return (samples) * secondsPerPixel % Width;
        }

        /// <summary>
        /// Plots the unplotted samples of the buffer, as a line or, when samples are denser than pixels, as min/max bars.
        /// Assumes that there won't be more than data.MaxCapacity samples to draw.
        /// </summary>
        /// <param name="g"></param>
        /// <param name="pen"></param>
        /// <param name="data"></param>
        /// <param name="yRange"></param>
        /// <param name="softwareGain"></param>
        protected void PlotFieldPotentials(Graphics g, Pen pen, ref CircularBuffer<ChannelRawData.LfpSample> data, float yRange, double softwareGain)
        {
            double d1 = MasterClock.MillisecondsSinceLaunch();
            yOffset = Height / 2;
            // Pixels per volt, with software gain applied, around the center line at yOffset.
            yScale = (float)Convert2Pixels(Height, yRange, softwareGain);

            ADBoard board = EventAggregatorPhys.boardList[boxIndex];
            if (board == null) return;
            double sweepSeconds = board.LfpPlotBufferSamples / GridInfoRef.xMagnificationValue;
            xStep = Convert2Pixels(Width, sweepSeconds, 1);

            pointModeThreshold = 1;

            pointList.Clear();
            // When a sample is one pixel or less wide, samples are merged into vertical min/max
            // bars instead of a line through every sample.
            pointMode = (xStep <= pointModeThreshold);

            #region Synchonize plot with buffer contents
            int unplottedSamples = data.NumUnplottedElements;
            long numSamplesPlotted = data.NumSamplesEverAdded - data.NumUnplottedElements;
            double xFirstSample = SamplesToXCoordinate(numSamplesPlotted);
            if (x >= Width)
            {
                x -= Width;
                oldx -= Width;
            }
            // Sync the plotting x location with the oldest unplotted element in the buffer, if it is out of sync
            
            if (Math.Abs(xFirstSample - x) > .001)
            {
                x = xFirstSample;
                oldx = (int)xFirstSample;
            }
            
            double lastX = x + (unplottedSamples * xStep);

            // Clears the band the new samples will cover, starting one step back and reaching two
            // pixels further, so the old reset line just after x is wiped as well even when the new
            // samples cover less than a pixel.
            g.FillRectangle(BackgroundBrush, Convert.ToInt32(Math.Floor(x - xStep + 1)), 0, (float)(lastX - x) + 2, Height);

            // Draw zero line
            if (vui.RecordLfp)
            {
                g.DrawLine(AxesPen, (float)x, yOffset, (float)lastX, yOffset);
            }

            // Wraparound
            if (lastX >= Width)
            {
                lastX %= Width;
                g.FillRectangle(BackgroundBrush, 0, 0, (float)lastX, Height);
                // Draw zero line
                if (vui.RecordLfp)
                {
                    g.DrawLine(AxesPen, 0, yOffset, (float)lastX, yOffset);
                }
            }

            #endregion

            bool drawClip = false;

            // Show zero line
            if (unplottedSamples == 0 && numSamplesPlotted == 0)
            {
                g.DrawLine(pen, 0, yOffset, Width - 1, yOffset);
            }

            for (int i = 0; i < unplottedSamples; i++)
            {
                ChannelRawData.LfpSample s = data.RemoveForPlot();
                // If the buffer contains more elements than one sweep, we've fallen behind and need to skip drawing
                if ((data.NumUnplottedElements > sweepSeconds) || double.IsNaN(s.SampleValue))
                {
                    #region Skip
                    x += xStep;
                    if (x >= Width)
                    {
                        x -= Width;
                    }
                    oldx = (int)x;
                    continue;
                    #endregion
                }
                
                y = yOffset - (float)(yScale * s.SampleValue);

                if (s.IsClipped)
                {
                    drawClip = true;
                }
                
                // Keeps the trace 3 px inside the top and bottom edges so it stays clear of the
                // clip warning bars at y = 2 and Height - 2.
                if (y < 3)
                {
                    y = 3;
                }

                if (y >= Height - 3)
                {
                    y = Height - 1 - 3;
                }

                if (x < 0)
                {
                    #region Samples before left edge
                    x += xStep;
                    oldx = (int)x;
                    continue;
                    #endregion
                }

                // Lines already gathered are drawn before x wraps, so no segment runs across the
                // whole panel.
                if (x >= Width)
                {
                    // Finish of pending lines already added
                    if (pointList.Count > 1)
                    {
                        g.DrawLines(pen, pointList.ToArray());
                    }
                    pointList.Clear();

                    #region Wraparound
                    x -= Width;
                    oldx = 0;
                    #endregion
                }

                if (pointMode)
                {
                    #region Point Mode
                    if (y < minY)
                    {
                        minY = y;
                    }
                    if (y > maxY)
                    {
                        maxY = y;
                    }

                    // Add new point
                    if ((x - oldx) >= pointModeThreshold)
                    {
                        // Minus one makes a flat range still produce a bar with some height.
                        pointList.Add(new Point((int)x, (int)minY - 1));
                        pointList.Add(new Point((int)x, (int)maxY));

                        if (drawClip)
                        {
                            DrawClipWarning(g, (float)x, (float)x);
                            drawClip = false;
                        }

                        minY = maxY = y;
                        oldx = (int)x;
                    }
                    x += xStep;
                    #endregion
                }
                else
                {
                    #region Line Mode
                    // Starts a new polyline at the previous point so it joins up with what was
                    // drawn before.
                    if (pointList.Count == 0 && x >= xStep)
                    {
                        pointList.Add(new Point(oldx, oldy));
                    }

                    pointList.Add(new Point((int)x, (int)y));

                    if (drawClip)
                    {
                        DrawClipWarning(g, (float)oldx, (float)x);
                        drawClip = false;
                    }

                    oldy = (int)y;
                    oldx = (int)x;
                    x += xStep;
                    #endregion
                }
            }

            if (pointList.Count > 1)
            {
                g.DrawLines(pen, pointList.ToArray());
            }
            
            // Draw vertical reset line
            int lineX = (int)x + 1;
            g.DrawLine(Pens.White, lineX, 0, lineX, Height);
            // Records how long this plot took for the first channel when diagnostic type 3 is set.
            if (virtualChannelIndex == 0 && Preferences.Get(Preferences.PreferenceInteger.DiagnosticType) == (int)Preferences.DiagnosticType.GraphicsDurationChannelZero)
            {
                double d2 = MasterClock.MillisecondsSinceLaunch();
                if (board != null)
                {
                    EventAggregatorPhys.daqManager.EphysData.StoreDiagnosticBoard(board.deviceInstance, (d2 - d1), false);
                }
            }
        }

        /// <summary>
        /// Draws drawing of indicator that data has been clipped, as top and bottom bar
        /// </summary>
        private void DrawClipWarning(Graphics g, float xStart, float xEnd)
        {
            // When xEnd is less than xStart, the clipped span wraps past the right edge, so it is
            // drawn as two pieces.
            if (xEnd >= xStart)
            {
                g.DrawLine(BorderPenWarning, xStart, 2, xEnd + 1, 2);
                g.DrawLine(BorderPenWarning, xStart, Height - 2, xEnd + 1, Height - 2);
                return;
            }

            g.DrawLine(BorderPenWarning, xStart, 2, Width, 2);
            g.DrawLine(BorderPenWarning, xStart, Height - 2, Width, Height - 2);
            g.DrawLine(BorderPenWarning, 0, 2, xEnd, 2);
            g.DrawLine(BorderPenWarning, 0, Height - 2, xEnd, Height - 2);
        }

        public override void RefreshControlObject()
        {
            if (vui == null) return;
            SetBaseStatusText();
        }

        ///<summary>
        /// Low level debugging of the LFP plot drawing to tell why a line isn't drawing correctly
        ///</summary>
        public void DebugText(double xStep)
        {
            if (!Visible) return;
            statusTextBuilder.Clear();
            ChannelRawData e = EventAggregatorPhys.daqManager.EphysData[vui.BoxIndex, vui.VirtualChannelIndex];
            long numSamplesPlotted = e.LfpPlotBuffer.NumSamplesEverAdded - e.LfpPlotBuffer.NumUnplottedElements;
            double xFirstSample = SamplesToXCoordinate(numSamplesPlotted);
            statusTextBuilder.Append((x - xFirstSample).ToString() + "\r\n");
            statusTextBuilder.Append(xStep.ToString() + "\r\n");
            statusTextBuilder.Append(SamplesToXCoordinate(1).ToString());

            UpdateStatusText(statusTextBuilder.ToString());
        }

        /// <summary>
        /// Set the text that appears on this panel's status bar. This is the text that doesn't change based on
        /// the user's mouse movements.
        /// </summary>
        public void SetBaseStatusText()
        {
            baseStatusText.Clear();
            baseStatusText.Append("Station  " + Preferences.FirstBoxID.AddOffset(vui.BoxIndex) + 
                                  "\r\nChannel " + (vui.VirtualChannelIndex+1) + "\r\n");

            if (vui.Exclude)
            {
                baseStatusText.Append("\r\nExcluded. Will not record or display.");
            }
            else
            {
                ADBoard board = EventAggregatorPhys.boardList[boxIndex];
                // LFP Reference info
                if (board.UseSoftwareReference)
                {
                    baseStatusText.Append("Reference: " + vui.SoftwareReferenceVirtualChannelIndexEEG.ToString());
                }
                else
                {
                    ReferenceID referenceID = vui.CrosspointReference;
                    if (referenceID == ReferenceID.AnimalGround)
                    {
                        baseStatusText.Append("Reference: Animal Ground");
                    }
                    else if (referenceID == ReferenceID.DedicatedReferenceWire)
                    {
                        baseStatusText.Append("Reference: Dedicated Reference Line");
                    }
                    else
                    {
                        PhysicalUnitInfo p = EventAggregatorPhys.daqManager.ChannelConfig.ReferenceElectrodeArray.GetRef(vui, referenceID);
                        if (referenceID == ReferenceID.CrossPoint1)
                        {
                            baseStatusText.Append("Reference: Secondary ");
                        }
                        else if (referenceID == ReferenceID.CrossPoint2)
                        {
                            baseStatusText.Append("Reference: Tertiary ");
                        }
                        else
                        {
                            // Reference IDs after the tertiary one are shown as the enum value two
                            // higher, followed by "th".
                            baseStatusText.Append("Reference: " + (referenceID + 2) + "th ");
                        }

                        if (p == null)
                        {
                            baseStatusText.Append("(unassigned)");
                        }
                        else
                        {
                            VirtualUnitInfo v = EventAggregatorPhys.daqManager.ChannelConfig.GetVirtualFromPhysical(p);
                            if (v != null)
                            {
                                baseStatusText.Append("(" + (v.VirtualChannelIndex + 1) + ")");
                            }
                        }
                    }
                }

                baseStatusText.Append("\r\nSample frequency: " + board.LfpSampleRate.ToString("0.#") + "Hz\r\n\r\n");

                if (board.IsNiDAQ())
                {
                    baseStatusText.Append("Preamplifier gain: " + board.GetPreampGain(vui.BoxIndex).ToString("0.#") + "\r\n\r\n");
                    baseStatusText.Append("Total channel gain: " + (board.GetPreampGain(vui.BoxIndex) * vui.DaqGain).ToString("0.#") + "\r\n\r\n");
                }
            }

            UpdateStatusText(baseStatusText.ToString());
        }

        /// <summary>
        /// Show extra status text information, called when mouse is moved
        /// </summary>
        public override void StatusText(int x, int y)
        {
            if (!HaveFocus) return;
            if (!Visible) return;
            statusTextBuilder.Clear();
            statusTextBuilder.Append(baseStatusText.ToString());
            if (!vui.Exclude)
            {
                int midY = Height / 2;
                double yRange = vui.VoltageRangeAtHeadstage;
                double sweepSeconds = EventAggregatorPhys.boardList[boxIndex].LfpPlotBufferDurationSeconds / GridInfoRef.xMagnificationValue;
                // Pixel offset from the center line turned into volts, and x turned into seconds
                // across the sweep.
                double tempY = (midY - y) * ConvertFromPixels(Height, yRange, GridInfoRef.yMagnificationValue);
                double xSeconds = x * ConvertFromPixels(Width, sweepSeconds, 1);
                statusTextBuilder.Append("Cursor X = " + Program.FormatValue(xSeconds, 2) + "sec\r\n" +
                                               "Cursor Y = " + Program.FormatValue(tempY, 2) + "V");
            }
            UpdateStatusText(statusTextBuilder.ToString());
        }

        private void UpdateStatusText(string t)
        {
            ((LfpGraphGrid) ControlObject).UpdateStatusText(t);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // A right click selects the channel too: the context menu acts on the selected
            // channel where it is not told its source panel (Mono).
            if (e.Button != MouseButtons.Left && e.Button != MouseButtons.Right)
            {
                return;
            }
            StatusText(e.X, e.Y);

            base.OnMouseDown(e);
        }


        private void PanelLFPPlot_MouseMove(object sender, MouseEventArgs e)
        {
            if (vui.Exclude)
            {
                return;
            }
            StatusText(e.X,e.Y);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            SetCursor();

            if (e.Button == MouseButtons.Right)
            {
                // Show right-click menu
                Point newLocation = new Point(e.X, e.Y);
                if (GridInfoRef.RightClickMenu != null)
                {
                    GridInfoRef.RightClickMenu.Show(this, newLocation);
                }
            }

            base.OnMouseUp(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            toolTip.Hide(this);
            SetCursor();
            base.OnMouseLeave(e);
        }
        #endregion
    }
}
