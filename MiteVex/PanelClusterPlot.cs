/*
 * Plots one channel's pair of sort values as dots around centered axes and lets the user draw,
 * pan, rotate and reshape sort polygons over them with the mouse. Normal paints only drain the
 * points not yet plotted from the channel's SortPointBuffer, while a paint after the background
 * was erased clears the panel, marks every buffered point unplotted and draws them all again,
 * followed by the polygon outlines. Mouse handling is a state machine kept in private flags:
 * MouseDown picks rotate, pan, vertex grab or a pending new polygon, MouseMove applies whichever
 * is active, clicks add vertices, a double-click finishes, and a right-button release cancels.
 * Pixels map to volts with the panel center as origin and y pointing up, through the shared
 * ConvertFromPixels and Convert2Pixels scales.
 */
using System;
using System.Linq;
using System.Text;
using System.Drawing;
using System.Windows.Forms;
using ClassLibraryShared;
using static MiteVex.DataStructures.ChannelRawData;

namespace MiteVex
{
    internal class PanelClusterPlot : PanelGenericPlot
    {
        /// <summary>
        /// Static, so every instance shares the last value passed to SetControlObject; it is cast
        /// to ClusterGraphGrid for dot counts, status text and zoom, so it must be one before the
        /// mouse or paint handlers run.
        /// </summary>
        public static UserControl ControlObject;

        /// <summary>
        /// Dots drawn since the last full erase; set to zero by EraseResetAndPaintAxes and shown
        /// through SetDotCountText.
        /// </summary>
        private int numPointsShowing;
        /// <summary>
        /// Indexed by the zero-based polygon index in StatusText; new polygons start only while
        /// fewer than 8 are valid, so only the first entries are reached that way.
        /// </summary>
        static readonly string[] sortBoxNames = { "A", "B", "C", "D", "E", "F", "G", "H", "I", "J", "K", "L" };
        /// <summary>
        /// Pixel radius used three ways: the vertex hit tolerance, converted to volts, in
        /// IsNearBox, the IsNear test, and the drag distance that turns a pending press into a new
        /// polygon.
        /// </summary>
        private const int CAPTURE_ZONE = 8;

        /// <summary>
        /// -1 means no polygon; set by IsNearBox, set to the new index when a polygon starts, and
        /// cleared on mouse up and mouse leave, so StatusText reports the region under the cursor
        /// or being edited.
        /// </summary>
        private int whichSortBoxIsNearbyZeroBased = -1;
        /// <summary>
        /// Vertex index from IsNearBox at mouse down; while it and the polygon index are both
        /// non-negative, OnMouseMove drags that vertex.
        /// </summary>
        private int grabbedVertexIndex = -1;

        private int latestCursorX; // for defining tooltip hit zones, as mouse is conceptually grabbing these spots
        private int latestCursorY; // same reason

        /// <summary>
        /// True from the drag that starts a polygon until a double-click finishes it or a
        /// right-button release cancels it; it survives left mouse ups, so vertices are added by
        /// separate clicks.
        /// </summary>
        private bool isDefiningPolygon;
        private bool isPanningPolygon;
        private Point mouseDownLocation; // used during panning, which is relative
        private double mouseDownAngle; // used for rotating CCW or CW
        private bool rotatingPolygonFlag;
        /// <summary>
        /// Set on a left press over empty space and cleared by any mouse up, so the polygon only
        /// starts if the cursor moves CAPTURE_ZONE pixels while the button is still down.
        /// </summary>
        private bool pendingPolygonDefinition; // first button press down
        /// <summary>
        /// Lets MouseClick skip the release that ends the starting drag, whose vertex
        /// StartSortPolygon and MoveMostRecentlyAddedVertex already placed.
        /// </summary>
        private bool releasedFirstVertex; // first vertex

        readonly System.Windows.Forms.ToolTip tip = new System.Windows.Forms.ToolTip();

        /// <summary>
        /// Reused by StatusText, which clears it on each call instead of building a new string.
        /// </summary>
        readonly StringBuilder statusTextBuilder = new StringBuilder(2048);

        /// <summary>
        /// Paint, MouseDown and MouseClick are taken as events, while the move, up, wheel, leave
        /// and double-click handling overrides the base methods.
        /// </summary>
        public PanelClusterPlot()
        {
            Paint += PanelClusterPlot_Paint;
            MouseDown += PanelClusterPlot_MouseDown;
            MouseClick += PanelClusterPlot_MouseClick;
            Overlay = true;
            ShowSizeGrip = false;
            tip.AutomaticDelay = 200;
            tip.UseFading = false;
            ShowCheckBox = false;
            ResetToolTip();
        }

        public override void SetControlObject(UserControl controlObject)
        {
            ControlObject = controlObject;
        }

        private void ResetToolTip()
        {
            tip.SetToolTip(this, "Click left mouse button, and drag WHILE HOLDING BUTTON DOWN, to create new sort polygon");
            tip.Active = true;
        }

        /// <summary>
        /// Centers come from integer division before the float conversion; a 201-pixel width puts
        /// the vertical axis at x = 100.
        /// </summary>
        private void EraseResetAndPaintAxes(Graphics g)
        {
            g.Clear(BackColor);
            // must not shrink these values, to avoid cutting off last pixel in width and height, which is problematic (must be visible on screen)
            float centerX = Width / 2;
            float centerY = Height / 2;

            numPointsShowing = 0;

            g.DrawLine(PanelGenericPlot.AxesPen, (int)centerX, 0, (int)centerX, Height - 1);
            g.DrawLine(PanelGenericPlot.AxesPen, 0, (int)centerY, Width, (int)centerY);

            if (HaveFocus)
                g.DrawRectangle(PanelGenericPlot.BorderPenThinGray, ClientRectangle);

        }
        /// <summary>
        /// Paints only the points still unplotted in the buffer, so repeated paints add new dots on
        /// top of what is already on screen.
        /// </summary>
        private void PanelClusterPlot_Paint(object sender, PaintEventArgs e)
        {
            DrawClusters(e.Graphics, false);
        }

        /// <summary>
        /// backgroundJustErased comes from the base; only then is a full redraw done, because
        /// erasing the background wiped the dots drawn earlier.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            base.OnPaintBackground(e);
            if (backgroundJustErased)
                DrawClusters(base.GetLocalGraphics(e), true);
        }

        /// <summary>
        /// Reads the channel's raw data from the shared DAQ manager by box and channel index; t0 is
        /// kept only for the timing diagnostic at the end.
        /// </summary>
        private void DrawClusters(Graphics g, bool reDraw)
        {
            double t0 = MasterClock.MillisecondsSinceLaunch();
            DataStructures.ChannelRawData rawData = EventAggregatorPhys.daqManager.EphysData[boxIndex, virtualChannelIndex];

            Rectangle rect = ClientRectangle;
            // DrawRectangle covers one pixel more than its width and height, so shrinking by one
            // keeps the focus border inside the client area.
            rect.Width--;
            rect.Height--;
            // A spike-reference channel shows a green X when it is not excluded, and gets no dots
            // or polygons.
            bool isRef = EventAggregatorPhys.daqManager.ChannelConfig.IsSpikeReference(vui);
            if (isRef && !vui.Exclude)
                DrawGreenX(g);
            if (vui.Exclude == false && rawData != null && isRef == false)
            {
                int trodalness = GridInfoRef.GetTrodalness(boxIndex);
                // Pens are chosen per group of trodalness channels; with trodalness 4, channel
                // index 9 is group 2, taken modulo the table length, and gray is used when spikes
                // are not recorded.
                Pen p = vui.RecordSpikes ? PanelGenericPlot.PenTable[(virtualChannelIndex / trodalness) % PanelGenericPlot.PenTable.Length] : PanelGenericPlot.GrayPen;
                if (reDraw)
                {
                    EraseResetAndPaintAxes(g);
                    rawData.SortPointBuffer.MarkAllItemsUnplotted();
                    numPointsShowing = 0;
                }
                double voltageRangeAtHeadstage = vui.VoltageRangeAtHeadstage;

                // Drains the buffer; a null from RemoveForPlot ends the loop even if the unplotted
                // count is still positive.
                while (rawData.SortPointBuffer.NumUnplottedElements > 0)
                {
                    SortPoint sortPoint = rawData.SortPointBuffer.RemoveForPlot();
                    if (sortPoint == null)
                        break;
                    // Sort1 goes right from the center and Sort2 goes up, hence the subtraction on
                    // y, since screen y grows downward.
                    float pointX = (float)((Width / 2) + Convert2Pixels(Width, voltageRangeAtHeadstage, GridInfoRef.xMagnificationValue) * sortPoint.Sort1);
                    float pointY = (float)((Height / 2) - Convert2Pixels(Height, voltageRangeAtHeadstage, GridInfoRef.yMagnificationValue) * sortPoint.Sort2);
                    // it would be a loss of detail to use the rounded versions of these numbers, so we do NOT do this, even though they are consistent across 
                    //   the prior 3D graph (panel) right above us, based on an examination of the rounding functions (see AddDetectionToRawData)
                    g.DrawLine(p, pointX, pointY, pointX,  pointY + 1);

                    numPointsShowing += 1;
                }

                if (HaveFocus)
                    ((ClusterGraphGrid)ControlObject).SetDotCountText(numPointsShowing.ToString());

                for (int j = 0; j < vui.SortPolygonList.Count; j++) // we don't "NumValidSortPolygons" here to allow extra that will become valid next
                {
                    p = GetPen(virtualChannelIndex, j + 1, trodalness, vui.Disabled);
                    SortInformationGeneric.Polygon poly = vui.SortPolygonList[j];
                    SortInformationGeneric.Polygon.Vertex lastVertex = null;

                    // For a closed polygon the walk starts from the last vertex, so the closing
                    // edge back to the first vertex is drawn; an open one draws only the edges
                    // between consecutive vertices.
                    if (poly.IsClosed)
                        lastVertex = poly.LastVertex;
                    foreach (SortInformationGeneric.Polygon.Vertex v in poly.Vertices)
                    {
                        if (lastVertex != null)
                        {
                            int x1 = Clipped((int)((Width / 2) + lastVertex.X * Convert2Pixels(Width, voltageRangeAtHeadstage, GridInfoRef.xMagnificationValue)), Width);
                            int x2 = Clipped((int)((Width / 2) + v.X * Convert2Pixels(Width, voltageRangeAtHeadstage, GridInfoRef.xMagnificationValue)), Width);
                            int y1 = Clipped((int)((Height / 2) - lastVertex.Y * Convert2Pixels(Height, voltageRangeAtHeadstage, GridInfoRef.yMagnificationValue)), Height);
                            int y2 = Clipped((int)((Height / 2) - v.Y * Convert2Pixels(Height, voltageRangeAtHeadstage, GridInfoRef.yMagnificationValue)), Height);
                            // When both ends share a coordinate, the second end is moved one
                            // pixel, so an edge whose ends land on the same pixel still draws a
                            // short line.
                            if (x1 == x2)
                                ++x2;
                            if (y1 == y2)
                                ++y2;
                            g.DrawLine(p, x1, y1, x2, y2);
                        }
                        lastVertex = v;
                    }
                }

                if (!vui.RecordSpikes) // draw a big X over the display to indicate channel is disabled
                {
                    g.DrawLine(PanelGenericPlot.GrayPen, 0, 0, Width - 1, Height - 1);
                    g.DrawLine(PanelGenericPlot.GrayPen, 0, Height - 1, Width - 1, 0);
                }
            }
            // A dark box in the top-left corner holds the one-based channel number; the red or
            // gray border marks focus except in full-screen group mode.
            if (!vui.Exclude)
            {
                g.FillRectangle(Brushes.DimGray, 0, 0, 20, 16);
                if (!GridInfoRef.ShowingFullScreenGroupPanels)
                    g.DrawRectangle(HaveFocus ? Pens.Red : Pens.Gray, rect);
                g.DrawString((virtualChannelIndex + 1).ToString(), TextFont, WhiteTextBrush, 3, 2);
            }
            // Drawing time is reported only for channel index 0 and only under the graphics
            // duration diagnostic setting.
            if (virtualChannelIndex == 0 && Preferences.Get(Preferences.PreferenceInteger.DiagnosticType) == (int)Preferences.DiagnosticType.GraphicsDurationChannelZero)
            {
                double t1 = MasterClock.MillisecondsSinceLaunch();
                ADBoard ad = EventAggregatorPhys.boardList[boxIndex];
                if (ad != null)
                    EventAggregatorPhys.daqManager.EphysData.StoreDiagnosticBoard(ad.deviceInstance, t1 - t0, false);
            }
        }

        private int Clipped(int pixels, int maxPlusOne)
        {
            return pixels; // this doesn't solve the problem of polygons that DO draw CROSSING outside the box, and will be eliminated by a wave analysis window-covering-up polygons with .Region() to clip
                           //  BUT it does solve the problem of having a polygonn that is entirely OUTSIDE the box, in which case precision judgments are made at boundaary-level resolution
        }
        private bool IsBetween(int val, int bound1, int bound2, int padding)
        {
            if (bound1 < bound2)
                return (val >= bound1 - padding && val <= bound2 + padding);
            else
                return (val >= bound2 - padding && val <= bound1 + padding);
        }
        /// <summary>
        /// Inclusive on both sides: with a target of 100, a value of 108 is near and 109 is not.
        /// </summary>
        private bool IsNear(int val, int target)
        {
            return Math.Abs(val - target) <= CAPTURE_ZONE;
        }


        // is the current cursor position near a box
        public bool IsCurrentCursorPositionNearBox(out int whichSortBoxIsNearbyZeroBased, out bool isJustOutsideVertex)
        {
            // Uses the position last recorded by OnMouseMove rather than a live query, and
            // discards the vertex index.
            return IsNearBox(latestCursorX, latestCursorY, out _, out whichSortBoxIsNearbyZeroBased, out isJustOutsideVertex);
        }
        // these routines are not pure -- some global mutable state indicates whether a cursor is changed. However, that change in cursor is idempotent.
        private bool IsNearBox(int x, int y, out int whichVertexIsNearby, out int whichSortBoxIsNearbyZeroBased, out bool isJustOutsideVertex)
        {
            whichVertexIsNearby = -1;
            whichSortBoxIsNearbyZeroBased = -1;
            isJustOutsideVertex = false;
            double voltageRangeAtHeadstage = vui.VoltageRangeAtHeadstage;

            // inspect each valid box for its proximity (or interior) to the cursor specified
            for (int j = 0; j < vui.NumValidSortPolygons; j++) // we don't want to loop over .SortPolygonList.Count here because that might include an extra open one at the end of a list
            {
                int nearVertex;
                bool justOutside;
                if (vui.SortPolygonList[j].IsNearVertex(
                    ConvertFromPixels(Width, voltageRangeAtHeadstage, GridInfoRef.xMagnificationValue) * (x - Width / 2),
                    ConvertFromPixels(Height, voltageRangeAtHeadstage, GridInfoRef.yMagnificationValue) * (Height / 2 - y),
                    ConvertFromPixels(Width, voltageRangeAtHeadstage, GridInfoRef.xMagnificationValue) * CAPTURE_ZONE,
                    out nearVertex, out justOutside))
                {
                    whichSortBoxIsNearbyZeroBased = j;
                    isJustOutsideVertex = justOutside;
                    whichVertexIsNearby = nearVertex;
                    break;
                }
                if (whichVertexIsNearby >= 0)
                {
                    whichSortBoxIsNearbyZeroBased = j;
                    break;
                }
                if (vui.SortPolygonList[j].IsInsidePolygon(
                    ConvertFromPixels(Width, voltageRangeAtHeadstage, GridInfoRef.xMagnificationValue) * (x - Width / 2),
                    ConvertFromPixels(Height, voltageRangeAtHeadstage, GridInfoRef.yMagnificationValue) * (Height / 2 - y)))
                {
                    whichSortBoxIsNearbyZeroBased = j;
                    break;
                }
            }
            // Cursor priority is rotate, then vertex move, then polygon move; SetCursorAndToolTip
            // ignores a cursor that is already set.
            if (whichSortBoxIsNearbyZeroBased >= 0)
            {
                if (isJustOutsideVertex)
                    SetCursorAndToolTip(Cursors.NoMove2D, "Rotate polygon");
                else if (whichVertexIsNearby >= 0)
                    SetCursorAndToolTip(Cursors.Cross, "Move vertex");
                else
                    SetCursorAndToolTip(Cursors.SizeAll, "Move polygon");
            }
            else if (Cursor != Cursors.Arrow)
            {
                this.Cursor = Cursors.Arrow;
                tip.SetToolTip(this, "");
            }
            return (whichSortBoxIsNearbyZeroBased >= 0);
        }

        private void SetCursorAndToolTip(Cursor c, string tipText)
        {
            // Skipping an unchanged cursor keeps the tooltip from being reset on every mouse move
            // over the same region.
            if (Cursor == c)
                return;
            Cursor = c;
            tip.Active = true;
            tip.SetToolTip(this, tipText);
        }

        /// <summary>
        /// A right press only hides the tooltip; the rest of right-button handling happens in
        /// OnMouseUp.
        /// </summary>
        private void PanelClusterPlot_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
                tip.Hide(Control.FromHandle(Handle)); // <--- this should no longer show tooltip that is stuck

            if (e.Button != MouseButtons.Left)
                return;

            // An excluded channel only updates its status text, with no audio change and no sort
            // editing.
            if (vui.Exclude)
            {
                StatusText(e.X, e.Y);
                return;
            }

            // Passes this channel's box and channel index to TriggerSetAudio with NoChange as the
            // enabled state.
            EventAggregatorPhys.TriggerSetAudio(EventAggregatorPhys.AudioEnabledState.NoChange, -1, vui.BoxIndex, vui.VirtualChannelIndex);

            ((ClusterGraphGrid)ControlObject).SetDotCountText(numPointsShowing.ToString()); // show latest info

            // While a polygon is being built or is pending, a press only refreshes the status
            // text; the clicks themselves are handled in MouseClick.
            if (!isDefiningPolygon && !pendingPolygonDefinition)
            {
                bool isJustOutsideVertex;
                if (IsNearBox(e.X, e.Y, out grabbedVertexIndex, out whichSortBoxIsNearbyZeroBased, out isJustOutsideVertex))
                {
                    if (isJustOutsideVertex)
                    {
                        // Rotation stores the cursor's starting angle about the polygon centroid,
                        // in volts, so later moves rotate by the change from this angle.
                        double voltageRangeAtHeadstage = vui.VoltageRangeAtHeadstage;
                        isPanningPolygon = false;
                        rotatingPolygonFlag = true;
                        vui.SetPanningRotatingOrigin(whichSortBoxIsNearbyZeroBased);
                        mouseDownAngle = vui.SortPolygonList[whichSortBoxIsNearbyZeroBased].CalculateAngleFromCentroid((e.X - Width / 2) * ConvertFromPixels(Width, voltageRangeAtHeadstage, GridInfoRef.xMagnificationValue),
                            (Height / 2 - e.Y) * ConvertFromPixels(Height, voltageRangeAtHeadstage, GridInfoRef.yMagnificationValue));
                    }
                    else if (whichSortBoxIsNearbyZeroBased >= 0 && grabbedVertexIndex < 0)
                    {
                        isPanningPolygon = true;
                        vui.SetPanningRotatingOrigin(whichSortBoxIsNearbyZeroBased);
                        mouseDownLocation = new Point(e.X, e.Y);
                    }
                    StatusText(e.X, e.Y);
                    return;
                }
                else if (!isPanningPolygon && !rotatingPolygonFlag && grabbedVertexIndex < 0 && vui.NumValidSortPolygons < 8) // we kind of are but want to wait till MouseMove too       
                {
                    pendingPolygonDefinition = true;
                    releasedFirstVertex = false;
                    mouseDownLocation = new Point(e.X, e.Y);
                }
            }
            StatusText(e.X, e.Y);
        }

        private void PanelClusterPlot_MouseClick(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left)
                return;

            if (vui.Exclude)
            {
                StatusText(e.X, e.Y);
                return;
            }

            // Each click after the first release adds a vertex at the cursor in volts; the tooltip
            // then shows the remaining controls.
            if (isDefiningPolygon)
            {
                double voltageRangeAtHeadstage = vui.VoltageRangeAtHeadstage;
                if (releasedFirstVertex) // don't start adding at the point where the cursor is as the button is pressed -- wait until it is released
                    vui.AddVertexToSortPolygon(ConvertFromPixels(Width, voltageRangeAtHeadstage, GridInfoRef.xMagnificationValue) * (e.X - Width / 2),
                        ConvertFromPixels(Height, voltageRangeAtHeadstage, GridInfoRef.yMagnificationValue) * (Height / 2 - e.Y));
                releasedFirstVertex = true;
                tip.SetToolTip((Control)this, "Click adds next vertex, double-click adds last vertex, right-click cancels");
            }
            StatusText(e.X, e.Y);
        }

        // assume we're "in" the channel so sort functions directly
        protected override void OnMouseMove(MouseEventArgs e)
        {
            latestCursorX = e.X; // simply record cursor location
            latestCursorY = e.Y;

            double voltageRangeAtHeadstage = vui.VoltageRangeAtHeadstage;
            int deltaX;
            int deltaY;
            double voltsPerPixelX;
            double voltsPerPixelY;

            if (isPanningPolygon)
            {
                // The offset is measured from the press, not from the last move, so PanSortPolygon
                // gets the total offset from the origin set at mouse down; dragging 10 px right
                // and 5 px down at 0.001 V per pixel gives (0.01, -0.005).
                deltaX = e.X - mouseDownLocation.X;
                deltaY = e.Y - mouseDownLocation.Y;
                voltsPerPixelX = ConvertFromPixels(Width, voltageRangeAtHeadstage, GridInfoRef.xMagnificationValue);
                voltsPerPixelY = ConvertFromPixels(Height, voltageRangeAtHeadstage, GridInfoRef.yMagnificationValue);
                vui.PanSortPolygon(deltaX * voltsPerPixelX, -deltaY * voltsPerPixelY);
                InvalidateEraseRedraw();
                Cursor = Cursors.SizeAll;
                return;
            }
            else if (rotatingPolygonFlag)
            {
                voltsPerPixelX = ConvertFromPixels(Width, voltageRangeAtHeadstage, GridInfoRef.xMagnificationValue);
                voltsPerPixelY = ConvertFromPixels(Height, voltageRangeAtHeadstage, GridInfoRef.yMagnificationValue);
                // The angle passed to RotatePolygon is the total turn since the press, not the
                // change since the last move.
                double now = vui.SortPolygonList[whichSortBoxIsNearbyZeroBased].CalculateAngleFromCentroid(voltsPerPixelX * (e.X - Width / 2),
                    voltsPerPixelY * (Height / 2 - e.Y));
                vui.RotatePolygon(now - mouseDownAngle);
                InvalidateEraseRedraw();
                return;
            }
            else if (isDefiningPolygon)
            {
                voltsPerPixelX = ConvertFromPixels(Width, voltageRangeAtHeadstage, GridInfoRef.xMagnificationValue);
                voltsPerPixelY = ConvertFromPixels(Height, voltageRangeAtHeadstage, GridInfoRef.yMagnificationValue);
                vui.MoveMostRecentlyAddedVertex(voltsPerPixelX * (e.X - Width / 2), voltsPerPixelY * (Height / 2 - e.Y));
                InvalidateEraseRedraw();
                return;
            }
            else if (pendingPolygonDefinition)
            {
                deltaX = e.X - mouseDownLocation.X;
                deltaY = e.Y - mouseDownLocation.Y;
                // A move of (5, 5) is about 7.07 pixels and is ignored, while (6, 6) is about 8.49
                // pixels and starts the polygon.
                if (Math.Sqrt(deltaX * deltaX + deltaY * deltaY) < CAPTURE_ZONE)
                    return;
                // The new polygon goes right after the valid ones, so its index equals the count
                // of valid polygons.
                whichSortBoxIsNearbyZeroBased = vui.NumValidSortPolygons;
                voltsPerPixelX = ConvertFromPixels(Width, voltageRangeAtHeadstage, GridInfoRef.xMagnificationValue);
                voltsPerPixelY = ConvertFromPixels(Height, voltageRangeAtHeadstage, GridInfoRef.yMagnificationValue);
                // The first vertex goes at the press point and the next one follows the cursor;
                // later moves in the building state keep dragging the newest vertex.
                vui.StartSortPolygon(
                    voltsPerPixelX * (mouseDownLocation.X - Width / 2),
                    voltsPerPixelY * (Height / 2 - mouseDownLocation.Y),
                    true);
                vui.MoveMostRecentlyAddedVertex(voltsPerPixelX * (e.X - Width / 2), voltsPerPixelY * (Height / 2 - e.Y));
                InvalidateEraseRedraw();
                pendingPolygonDefinition = false;
                isDefiningPolygon = true;
                tip.SetToolTip(this, "Click adds next vertex, double-click adds last vertex, right-click cancels");
                return;
            }
            else if (grabbedVertexIndex >= 0 && whichSortBoxIsNearbyZeroBased >= 0)
            {
                voltsPerPixelX = ConvertFromPixels(Width, voltageRangeAtHeadstage, GridInfoRef.xMagnificationValue);
                voltsPerPixelY = ConvertFromPixels(Height, voltageRangeAtHeadstage, GridInfoRef.yMagnificationValue);
                vui.SortPolygonList[whichSortBoxIsNearbyZeroBased].ChangeVertex(grabbedVertexIndex, voltsPerPixelX * (e.X - Width / 2), voltsPerPixelY * (Height / 2 - e.Y));
                InvalidateEraseRedraw();
            }
            else
            {
                // Hovering: IsNearBox sets the cursor and tooltip when over a polygon, and
                // SetCursor handles every other position.
                if (!IsNearBox(e.X, e.Y, out _, out whichSortBoxIsNearbyZeroBased, out _))
                    SetCursor();
            }
            StatusText(e.X, e.Y); // needs to be up-to-date so call is after IsNearBox
        }
      
        /// <summary>
        /// The polygon index, grabbed vertex and pending flag are cleared on every button release,
        /// while isDefiningPolygon stays set, so a polygon being built continues across releases.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            whichSortBoxIsNearbyZeroBased = -1;
            grabbedVertexIndex = -1;
            pendingPolygonDefinition = false;

            // Pan and rotate edits are saved to the persistent configuration only when the drag
            // ends, not on each move.
            if (isPanningPolygon)
            {
                isPanningPolygon = false;
                Cursor = Cursors.Arrow;
                GridInfoRef.BoardRef.SaveEphysConfigurationToPersistentConfigFileAndSuppressErrorMessages();
            }
            if (rotatingPolygonFlag)
            {
                rotatingPolygonFlag = false;
                Cursor = Cursors.Arrow;
                GridInfoRef.BoardRef.SaveEphysConfigurationToPersistentConfigFileAndSuppressErrorMessages();
            }
            // A right release cancels a polygon being built; otherwise it opens the sort box
            // context menu at the cursor, if one is set.
            if (e.Button == MouseButtons.Right)
            {
                if (isDefiningPolygon)
                {
                    isDefiningPolygon = false;
                    vui.CancelSortPolygon();
                    InvalidateEraseRedraw();
                    Cursor = Cursors.Arrow;
                }
                else
                {
                    Point pt = new Point(e.X, e.Y);
                    if (GridInfoRef.SortBoxContextMenu != null)
                        GridInfoRef.SortBoxContextMenu.Show((Control)this, pt);
                }
            }

            base.OnMouseUp(e);
        }
        /// <summary>
        /// One wheel notch is a Delta of 120, so each notch asks for a zoom step of plus or minus
        /// 0.5.
        /// </summary>
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            ((ClusterGraphGrid)ControlObject).ClusterZoom((float)(e.Delta / 120.0 / 2.0));
            base.OnMouseWheel(e);
        }
        /// <summary>
        /// Leaving ends any pan or rotation and saves it the same way a mouse up does; a polygon
        /// being built keeps its instructions tooltip instead of the default one.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e)
        {
            if (isPanningPolygon || rotatingPolygonFlag)
            {
                GridInfoRef.BoardRef.SaveEphysConfigurationToPersistentConfigFileAndSuppressErrorMessages();
            }

            isPanningPolygon = false;
            rotatingPolygonFlag = false;
            whichSortBoxIsNearbyZeroBased = -1;
            SetCursor();
            if (!isDefiningPolygon)
                ResetToolTip();
            tip.Hide(Control.FromHandle(Handle));
            base.OnMouseLeave(e);
        }
        /// <summary>
        /// Empty and without the base call, so the MouseEnter event is not raised for this panel.
        /// </summary>
        protected override void OnMouseEnter(EventArgs e)
        {
        }

        /// <summary>
        /// Only the focused, visible panel writes status, showing its station, channel and the
        /// region name from whichSortBoxIsNearbyZeroBased.
        /// </summary>
        public override void StatusText(int x, int y)
        {
            if (HaveFocus == false)
                return;

            if (Visible)
            {
                statusTextBuilder.Clear();

                statusTextBuilder.Append("Station  "+ Preferences.FirstBoxID.AddOffset(boxIndex)?.ToString()+ // Assume positive values
                    "\r\nChannel " + (virtualChannelIndex + 1) + "\r\n\r\n");
                if (whichSortBoxIsNearbyZeroBased < 0)
                {
                    statusTextBuilder.Append("Unsorted region\r\n");
                }
                else
                {
                    statusTextBuilder.Append("Sorted region: \"" + (sortBoxNames[whichSortBoxIsNearbyZeroBased]) + "\"\r\n ");
                }
                UpdateStatusText(statusTextBuilder.ToString());

            }
        }

        private void UpdateStatusText(string t)
        {
            ((ClusterGraphGrid)ControlObject).UpdateStatusText(t);
        }

        /// <summary>
        /// A left double-click while building closes the polygon with the vertices added so far,
        /// saves the configuration and turns the tooltip off; otherwise it drops any pending start
        /// and passes the event on.
        /// </summary>
        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left)
                return;

            if (vui.Exclude)
                return;

            if (isDefiningPolygon)
            {
                vui.FinishSortPolygon();
                InvalidateEraseRedraw();
                isDefiningPolygon = false;
                GridInfoRef.BoardRef.SaveEphysConfigurationToPersistentConfigFileAndSuppressErrorMessages(); // after completing polygon
                tip.Active = false;
            }
            else
            {
                pendingPolygonDefinition = false;
                base.OnMouseDoubleClick(e);
            }
        }
    }
}
