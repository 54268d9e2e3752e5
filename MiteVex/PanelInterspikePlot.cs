/*
 * Draws the inter-spike interval histograms of one channel of one box, one line per unit index
 * from 0 to 7, with the channel number and each non-empty unit's total count in the top right
 * corner and a vertical axis line. Drawing runs from the Paint handler and also right after the
 * background is painted when an erase is pending. Mouse movement turns the cursor's x position
 * into a time and sends it as status text to the shared grid control, a click takes focus and the
 * wheel zooms the x axis through that control. Status text, clicks, wheel and RefreshControlObject
 * all cast ControlObject to IsiGraphGrid, so SetControlObject must have been called with one
 * first.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace MiteVex
{
    internal class PanelInterspikePlot : PanelGenericPlot
    {

        /// <summary>
        /// Being static, this reference is shared by every panel of this type, so the last call to
        /// SetControlObject wins for all of them.
        /// </summary>
        public static UserControl ControlObject;// reference to the IsiGrid object containing this panel

        readonly int STRING_PADDING = 3; // horizontal and vertical padding (pixels) within the display of spike counts.
        readonly StringBuilder statusTextBuilder = new StringBuilder(2 * 1024);// reduce memory usage by allocating this once

        public PanelInterspikePlot()
        {
            Paint += PanelInterspikePlot_Paint;
            MouseMove += PanelInterspikePlot_MouseMove;
            Overlay = false;
            DoubleBuffered = true;
            ShowSizeGrip = false;
            ShowCheckBox = false;
        }

        public override void SetControlObject(UserControl controlObject)
        {
            ControlObject = controlObject;
        }
       
        private void PanelInterspikePlot_Paint(object sender, PaintEventArgs e)
        {
            DrawHistograms(e.Graphics);
        }
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // ErasePending is read before the base call paints the background; when an erase was
            // pending, the histograms are drawn again on top of the newly painted background.
            bool eraseNow = ErasePending();
            base.OnPaintBackground(e);
            if (eraseNow)
                DrawHistograms(GetLocalGraphics(e));
        }

        void DrawHistograms(Graphics g)
        {
            // The start time is only used to report drawing duration for channel zero when the
            // graphics-duration diagnostic is selected.
            double t0 = MasterClock.MillisecondsSinceLaunch();
            var cData = EventAggregatorPhys.daqManager.EphysData[boxIndex, virtualChannelIndex];
            // Width and height are shrunk by one because DrawRectangle draws one pixel past the
            // given size, which would otherwise put the right and bottom edges outside the panel.
            Rectangle r = ClientRectangle; r.Width--; r.Height--;
            if (vui.Exclude || cData == null)
            {
                g.FillRectangle(BackgroundBrush, r);
                g.DrawRectangle(HaveFocus ? Pens.Red : Pens.DimGray, r);
            }
            else if (!vui.Exclude)
            {
                PlotHistograms(ref g, virtualChannelIndex, !vui.RecordSpikes, ref cData.RasterDataForChannel);
                if (!GridInfoRef.ShowingFullScreenGroupPanels)
                    g.DrawRectangle(HaveFocus ? Pens.Red : Pens.Gray, r);

                g.FillRectangle(Brushes.DimGray, Width - 20, 0, 20, 16);
                string s = (virtualChannelIndex + 1).ToString() + "\r\n";
                SizeF size = g.MeasureString(s, TextFont);
                int y = 2;
                g.DrawString(s, TextFont, WhiteTextBrush, Width - size.Width - STRING_PADDING, y);
                y += (int)size.Height + STRING_PADDING;
                // Index 0 is labelled "unsorted" and indices 1 to 7 get letters, e.g. u = 3 gives
                // 'A' + 2 = 'C'; each drawn label moves the next one down by its height plus the
                // padding.
                for (int u = 0; u < 8; u++)
                {
                    if (cData.RasterDataForChannel.isiHistogram[u].TotalElements > 0)
                    {
                        s = u > 0 ? (char)('A' + u - 1) + ": " + cData.RasterDataForChannel.isiHistogram[u].TotalElements + "\r\n" : "unsorted: " + cData.RasterDataForChannel.isiHistogram[u].TotalElements + "\r\n";
                        size = g.MeasureString(s, TextFont);
                        g.DrawString(s, TextFont, GetBrush(virtualChannelIndex, u), Width - size.Width, y);
                        y += (int)size.Height + STRING_PADDING;
                    }
                    
                }
            }
            if (virtualChannelIndex == 0 && Preferences.Get(Preferences.PreferenceInteger.DiagnosticType) == (int)Preferences.DiagnosticType.GraphicsDurationChannelZero)
            {
                double t1 = MasterClock.MillisecondsSinceLaunch();
                EventAggregatorPhys.daqManager.EphysData.StoreDiagnosticBoard(EventAggregatorPhys.boardList[boxIndex].deviceInstance, t1 - t0, false);
            }
        }
      

        protected void PlotHistograms(ref Graphics g, int unit, bool disable, ref RasterData r)
        {
            int trodalness = GridInfoRef.GetTrodalness(boxIndex);
            for (int u = 0; u < 8; u++)
            {
                pointList.Clear();
                var h = r.isiHistogram[u];
                // Empty units are skipped except unit 0, which is always drawn and then lies flat
                // along the bottom edge because y becomes Height.
                if (h.MaxElementsInBin == 0 && u > 0)
                    continue;
                var p = GetPen(unit, u, trodalness, disable);
                for (int i = 0; i < h.NumBins; i++)
                {
                    // Bin index is scaled to the width times the magnification; with 100 bins,
                    // width 400 and magnification 2, bin 50 lands at x = 400, so half the bins
                    // fall past the right edge.
                    int x = (int)(i * Width * GridInfoRef.xMagnificationValue / h.NumBins);
                    int y;
                    if (h.MaxElementsInBin == 0)
                        y = Height;
                    else
                        y = (int)(Height - h[i] * Height * 0.9 / h.MaxElementsInBin);
                    pointList.Add(new Point(x, y));
                }
                if (pointList.Count > 1)
                    g.DrawLines(p, pointList.ToArray());
            }
            //  draw axis line
            int t = (int)(1.0 * GridInfoRef.xMagnificationValue * Width / r.isiHistogram[0].MaxBinMilliseconds);
            g.DrawLine(AxesPen, t, 0, t, Height - 1);
        }

        private void PanelInterspikePlot_MouseMove(object sender, MouseEventArgs e)
        {
            StatusText(e.X, e.Y);
        }

        public override void RefreshControlObject()
        {
            ((IsiGraphGrid)ControlObject).SetXLabelText(boxIndex);
        }

       
        public override void StatusText(int x, int y)
        {
            if (!HaveFocus)
                return;

            if (Visible) // text will show only if panel is visible - otherwise wrong text would show
            {
                statusTextBuilder.Clear();
                statusTextBuilder.Append("Station  " + Preferences.FirstBoxID.AddOffset(boxIndex)
                                                         + "\r\nChannel " + (virtualChannelIndex + 1) + "\r\n\r\n");

                double time;
                if (EventAggregatorPhys.daqManager.EphysData[boxIndex, virtualChannelIndex] == null)
                    time = 0;
                else
                    time = x * GetWindowTimeRangeSeconds() / Width;
                statusTextBuilder.Append("X: " + Program.FormatValue(time, 2, false, false) + "s\r\n");


                ((IsiGraphGrid)ControlObject).SetXLabelText(-1);

                ((IsiGraphGrid)ControlObject).UpdateStatusText(statusTextBuilder.ToString());

            }
        }
        public double GetWindowTimeRangeSeconds()
        {
            var cData = EventAggregatorPhys.daqManager.EphysData[boxIndex, virtualChannelIndex];
            if (cData == null)
                return 0;
            return cData.RasterDataForChannel.isiHistogram[0].MaxBinMilliseconds / GridInfoRef.xMagnificationValue / 1000.0;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            BringToFront();
            // A click on a panel that is not already focused is dropped entirely, base handling
            // included, when selecting its channel for stimulation fails.
            if (SubpanelIndex != GridInfoRef.FocusedPanelIndex && !EventAggregatorPhys.daqManager.EphysData.SelectChannelForStimulation(GridInfoRef.EphysBoxIndex, SubpanelIndex, 0))
                return;
            AcquireFocus(true);
            EventAggregatorPhys.TriggerSetAudio(EventAggregatorPhys.AudioEnabledState.NoChange, -1, vui.BoxIndex, vui.VirtualChannelIndex);
            ((IsiGraphGrid)ControlObject).SetPulseErrorText("");
            base.OnMouseDown(e);
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            ((IsiGraphGrid)ControlObject).ZoomXIncremental((float)e.Delta / 120 / 2, 0, 5);
            base.OnMouseWheel(e);
        }
    }
}
