/*
 * Drives the live program's plot panels through the ways a user reaches them. Mouse events are
 * raised on the real panels through reflection, side-control buttons are clicked, and context-menu
 * items are chosen. The effects are then checked in channel settings, the saved configuration,
 * sort data and the pixels drawn. The "Program" collection fixture gives every test the same
 * running program. The constructor starts acquisition on box 0 only if it is not already
 * connected, and Dispose stops it only in that case. All control access goes through program.Run
 * onto the program's window thread. Each test records the view style and the settings it changes
 * and sets them back, because later tests see the same program state.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using ClassLibraryShared;
using MiteVex.DataStructures;
using Xunit;
using static MiteVex.Tests.Reflect;

namespace MiteVex.Tests
{
    /// <summary>
    /// The plot panels of a connected simulated station, driven as the user drives them: the
    /// panels' own mouse handlers (raised through reflection on the real panels), the side
    /// controls' buttons and the context menus' items.
    /// </summary>
    [Collection("Program")]
    public class DisplayTests : IDisposable
    {
        private readonly RunningProgram program;
        private readonly bool connectedHere;

        public DisplayTests(RunningProgram program)
        {
            this.program = program;
            // Another test class may have left box 0 connected already; then this instance neither
            // starts nor stops acquisition.
            if (EventAggregatorPhys.IsDaqConnected(0))
                return;
            program.Run(() => ((ToolStripButton)Get(program.Main, "toolStripButtonStartAcq")).PerformClick());
            RunningProgram.Wait(() => EventAggregatorPhys.IsDaqConnected(0), 60);
            // Set only after the wait succeeds, so Dispose stops acquisition only when this
            // instance started it.
            connectedHere = true;
        }

        public void Dispose()
        {
            if (!connectedHere)
                return;
            program.Run(() => ((ToolStripButton)Get(program.Main, "toolStripButtonStopAcq")).PerformClick());
            RunningProgram.Wait(() => !EventAggregatorPhys.IsDaqConnected(0), 30);
        }

        [Fact]
        public void SpikePanelsShowThresholdedSpikesAndTheirLinesCheckBoxZoomAndGridWork()
        {
            // The first panel of box 0's spike grid, which shows box 0's channel 0 (the panel's
            // VUI).
            var panel = Grid<PanelSpikePlot>("spikePlotGridArray").PanelArray[0];
            var controls = (ControlSpikes)Get(program.Main, "controlSpikes");
            VirtualUnitInfo vui = panel.VUI;
            // The colour of pen 0, counted in the panel's back buffer to tell that spikes have
            // been drawn.
            Color unsorted = PanelGenericPlot.PenTable[0].Color;
            // ViewStyle returns the style in force before, and that style is put back at the end
            // of the test.
            int style = ViewStyle(0);
            Show("tabPageSpikes");
            program.Run(() => controls.checkBoxShowThresholded.Checked = true);
            // Waits until the thresholded view is on and at least one pixel of that colour has
            // been drawn; both are read on the window thread.
            RunningProgram.Wait(() => program.Run(() => panel.ShowingThresholded() && Pixels(panel, unsorted) > 0));

            // Dragging the threshold line 10 pixels up sets the threshold there and saves it.
            int y = program.Run(() => LinePixel(panel, vui.ThresholdVoltage));
            // This inverts LinePixel for the row 10 pixels up. For example, with a height of 200,
            // the line at row 80 and the drop at row 70, the threshold becomes 30 rows times range
            // / 200 / magnification above the centre. The integer height / 2 matches the one
            // LinePixel uses.
            double expected = program.Run(() => vui.VoltageRangeAtHeadstage / panel.Height / panel.GridInfoRef.yMagnificationValue * (panel.Height / 2 - (y - 10)));
            Drag(panel, panel.Width / 2, y, panel.Width / 2, y - 10);
            Assert.Equal(expected, vui.ThresholdVoltage, 12);
            // The new threshold is written to the configuration file at once, in the XmlConvert
            // form that Saved reads back.
            Assert.Equal(XmlConvert.ToString(vui.ThresholdVoltage), Saved(0, "ThresholdVoltage"));

            // Time cursor 1 follows the mouse in thresholded view.
            BufferConfig buffers = EventAggregatorPhys.boardList[0].bufferConfig;
            // The pixel column of cursor 1: with the cursor at 10, 8 pre-spike samples, 32 samples
            // per wave and a width of 320, it is (10 + 8) * 320 / 32 = 180.
            int x = program.Run(() => (vui.TimeCursor[0] + buffers.PreSpikeSamples) * panel.Width / buffers.SpikeWaveNumSamples);
            // The drag row is chosen in the half of the panel away from the threshold line, so
            // that the press does not land on that line.
            int lineFree = y < panel.Height / 2 ? panel.Height - 10 : 10;
            Drag(panel, x, lineFree, x + 15, lineFree);
            // The cursor follows the drop column back into samples, truncated: continuing the
            // example, 32 / 320 * 195 - 8 = 11.5 gives 11.
            Assert.Equal((int)((double)buffers.SpikeWaveNumSamples / panel.Width * (x + 15) - buffers.PreSpikeSamples), vui.TimeCursor[0]);

            // The check box switches spike recording off and on again.
            bool recording = vui.RecordSpikes;
            // The click lands near the top-right corner, where the panel's recording check box is;
            // two clicks leave the setting as it was.
            Click(panel, panel.Width - 10, 8);
            Assert.Equal(!recording, vui.RecordSpikes);
            Click(panel, panel.Width - 10, 8);
            Assert.Equal(recording, vui.RecordSpikes);

            // Voltage zoom, time zoom (in the sweep view) and the grid.
            GridInformation info = panel.GridInfoRef;
            double yMagnification = info.yMagnificationValue;
            // These zoom buttons are private fields, reached by reflection through Btn; the reset
            // buttons and check boxes are public.
            program.Run(() => Btn(controls, "buttonZoomInVoltage").PerformClick());
            Assert.True(info.yMagnificationValue > yMagnification);
            // The time zoom is tried with the thresholded view off, which is the sweep view.
            program.Run(() => controls.checkBoxShowThresholded.Checked = false);
            double xMagnification = info.xMagnificationValue;
            program.Run(() => Btn(controls, "buttonZoomOutTime").PerformClick());
            Assert.True(info.xMagnificationValue < xMagnification);
            program.Run(() => controls.checkBoxShowGrid.Checked = true);
            // More grid-coloured pixels than the panel is tall means more than a single grid
            // column was drawn.
            RunningProgram.Wait(() => program.Run(() => Pixels(panel, Gridlines.GridPen.Color) > panel.Height));
            program.Run(() =>
            {
                controls.checkBoxShowGrid.Checked = false;
                controls.buttonResetZoomVoltage.PerformClick();
                controls.buttonResetZoomTime.PerformClick();
            });
            // The reset buttons restore the magnifications recorded before zooming, so the shared
            // grid information is left unchanged.
            Assert.Equal(yMagnification, info.yMagnificationValue);
            Assert.Equal(xMagnification, info.xMagnificationValue);
            ViewStyle(style);
        }

        [Fact]
        public void LfpPanelsScrollTheFieldSignalAndTheirCheckBoxZoomAndRestartWork()
        {
            // The first panel of box 0's field-potential grid, showing channel 0.
            var panel = Grid<PanelLfpPlot>("fieldPotentialPlotGridArray").PanelArray[0];
            var controls = (ControlFieldPotentials)Get(program.Main, "controlFieldPotentials1");
            VirtualUnitInfo vui = panel.VUI;
            // In the Paneled view the panel is narrow enough that a buffer moves the sweep by about a pixel.
            int style = ViewStyle(1);
            Show("tabPageFieldPotentials");

            // The check box switches LFP recording and saves it; a recorded channel is drawn in its colour.
            bool recording = vui.RecordLfp;
            // The click near the top-right corner toggles LFP recording, and the new value is
            // saved to the configuration file straight away.
            Click(panel, panel.Width - 10, 8);
            Assert.Equal(!recording, vui.RecordLfp);
            Assert.Equal(XmlConvert.ToString(vui.RecordLfp), Saved(0, "RecordLfp"));
            // Makes sure the channel records, so that its trace is drawn in the pen colour counted
            // below; the original value is put back at the end.
            if (!vui.RecordLfp)
                Click(panel, panel.Width - 10, 8);

            // The sweep moves on, leaving the signal behind it and only its own reset line.
            Func<double> sweep = () => (double)Get(panel, "x");
            // The sweep position is the panel's private field x, read on the window thread; the
            // test waits until it is past 250.
            RunningProgram.Wait(() => program.Run(sweep) > 250);
            // At least 30 pixels of the trace colour show that a signal has been left behind the
            // sweep.
            program.Run(() => Assert.True(Pixels((Bitmap)Get(panel, "localBitmap"), PanelGenericPlot.PenTable[0].Color) > 30));
            // Besides the sweep's own reset line, at most one more mostly-white column is allowed,
            // so no stretch of the panel is left blank.
            Assert.True(program.Run(() => WhiteColumns((Bitmap)Get(panel, "localBitmap"))) <= 2);

            // Restarting the plot starts the sweep again from the left.
            program.Run(() => controls.buttonRestartPlot.PerformClick());
            // Read straight after the click, with no wait, so the sweep must already be back below
            // 250.
            Assert.True(program.Run(sweep) < 250);

            GridInformation info = panel.GridInfoRef;
            double yMagnification = info.yMagnificationValue, xMagnification = info.xMagnificationValue;
            program.Run(() =>
            {
                Btn(controls, "buttonZoomInVoltage").PerformClick();
                Btn(controls, "buttonZoomInTime").PerformClick();
            });
            // One click of each zoom-in button has to raise both magnifications.
            Assert.True(info.yMagnificationValue > yMagnification && info.xMagnificationValue > xMagnification);
            program.Run(() =>
            {
                controls.buttonResetZoom.PerformClick();
                controls.buttonResetTimeZoom.PerformClick();
            });
            // Toggles recording back only if it differs from the value the test started with.
            if (vui.RecordLfp != recording)
                Click(panel, panel.Width - 10, 8);
            // The style is restored before the magnifications are compared, and those comparisons
            // hold after the style change too.
            ViewStyle(style);
            Assert.Equal(yMagnification, info.yMagnificationValue);
            Assert.Equal(xMagnification, info.xMagnificationValue);
        }

        [Fact]
        public void ClusterPanelsShowDotsAndADrawnPolygonSortsAndIsMovedPannedAndRotated()
        {
            var panel = Grid<PanelClusterPlot>("clusterPlotGridArray").PanelArray[0];
            VirtualUnitInfo vui = panel.VUI;
            // The raw data of box 0, channel 0, whose sort-point buffer holds the dots this panel
            // plots.
            ChannelRawData data = EventAggregatorPhys.daqManager.EphysData[0, 0];
            int style = ViewStyle(0);
            Show("tabPageClusters");
            // Starts from no sort polygons, so the one drawn below is the channel's only one.
            program.Run(() => vui.DeleteAllSortPolygons());
            // Waits for more than 30 stored sort points and more than 10 dots drawn in the
            // unsorted colour.
            RunningProgram.Wait(() => data.SortPointBuffer.NumStoredElements > 30 && program.Run(() => Pixels(panel, PanelGenericPlot.PenTable[0].Color)) > 10);

            // Click, drag and release; click the next corners; double-click the last one.
            Rectangle box = program.Run(() =>
            {
                // The pixel positions of the 30 newest sort points, so that the polygon drawn
                // around them sorts real spikes.
                Point[] dots = Enumerable.Range(0, 30).Select(i => ToPixels(panel, data.SortPointBuffer.PeekFromNewest(i).Sort1, data.SortPointBuffer.PeekFromNewest(i).Sort2)).ToArray();
                // Their bounding box, with 10 pixels added on each side.
                var r = Rectangle.FromLTRB(dots.Min(d => d.X) - 10, dots.Min(d => d.Y) - 10, dots.Max(d => d.X) + 10, dots.Max(d => d.Y) + 10);
                // Inflate grows both sides, so a box 30 wide grows by 10 on each side to 50; a box
                // already 50 or more is left as it is.
                r.Inflate(Math.Max(0, 50 - r.Width) / 2, Math.Max(0, 50 - r.Height) / 2);
                return r;
            });
            // The first side is drawn by pressing at the top-left corner, dragging to the
            // top-right and releasing there; the click that follows places that corner again.
            program.Run(() =>
            {
                Mouse(panel, "MouseDown", MouseButtons.Left, box.Left, box.Top);
                Mouse(panel, "MouseMove", MouseButtons.Left, box.Left + 10, box.Top);
                Mouse(panel, "MouseMove", MouseButtons.Left, box.Right, box.Top);
                Mouse(panel, "MouseClick", MouseButtons.Left, box.Right, box.Top);
                Mouse(panel, "MouseUp", MouseButtons.Left, box.Right, box.Top);
            });
            Click(panel, box.Right, box.Top);
            // The pointer moves to each next corner before it is clicked, as a real mouse does.
            program.Run(() => Mouse(panel, "MouseMove", MouseButtons.None, box.Right, box.Bottom));
            Click(panel, box.Right, box.Bottom);
            program.Run(() => Mouse(panel, "MouseMove", MouseButtons.None, box.Left, box.Bottom));
            Click(panel, box.Left, box.Bottom);
            program.Run(() =>
            {
                // The double-click, with a click count of 2, on the last corner finishes the
                // polygon.
                Mouse(panel, "MouseDown", MouseButtons.Left, box.Left, box.Bottom, 2);
                Mouse(panel, "MouseDoubleClick", MouseButtons.Left, box.Left, box.Bottom, 2);
                Mouse(panel, "MouseUp", MouseButtons.Left, box.Left, box.Bottom, 2);
            });
            Assert.Equal(1, vui.NumValidSortPolygons);
            SortInformationGeneric.Polygon polygon = vui.SortPolygonList[0];
            // Distinct is applied, so a corner placed twice counts once; the four distinct
            // vertices must sit on the box corners in drawing order.
            Assert.Equal(new[] { box.Location, new Point(box.Right, box.Top), new Point(box.Right, box.Bottom), new Point(box.Left, box.Bottom) },
                program.Run(() => polygon.Vertices.Select(v => ToPixels(panel, v.X, v.Y)).Distinct().ToArray()));

            // The channel's new spikes go to unit 1 (A), and its interval histogram follows.
            RunningProgram.Wait(() => data.RasterDataForChannel.isiHistogram[1].TotalElements > 2);

            // Drag a corner, then pan the polygon from inside and rotate it from just outside a corner.
            Drag(panel, box.Right, box.Top, box.Right + 6, box.Top - 6);
            // Dragging from the top-right corner moves only vertex 1, by the drag's 6 pixels right
            // and 6 up.
            Assert.Equal(new Point(box.Right + 6, box.Top - 6), program.Run(() => ToPixels(panel, polygon.Vertices[1].X, polygon.Vertices[1].Y)));
            Point centre = new Point(box.Left + box.Width / 2, box.Top + box.Height / 2);
            Point[] before = program.Run(() => polygon.Vertices.Select(v => ToPixels(panel, v.X, v.Y)).ToArray());
            // A drag that starts inside the polygon pans it: every vertex moves 8 pixels right.
            Drag(panel, centre.X, centre.Y, centre.X + 8, centre.Y);
            Assert.Equal(before.Select(p => new Point(p.X + 8, p.Y)), program.Run(() => polygon.Vertices.Select(v => ToPixels(panel, v.X, v.Y)).ToArray()));
            Point corner = program.Run(() => ToPixels(panel, polygon.Vertices[2].X, polygon.Vertices[2].Y));
            // The vertex values are copied before the drag, for comparison once it is done.
            SortInformationGeneric.Polygon.Vertex[] beforeRotation = polygon.Vertices.Select(v => new SortInformationGeneric.Polygon.Vertex(v.X, v.Y)).ToArray();
            // A drag that starts 12 pixels right of a corner turns the polygon instead. The
            // vertices' mean X stays the same to 9 places, while vertex 2 moves, and the channel
            // still has one polygon.
            Drag(panel, corner.X + 12, corner.Y, corner.X + 12, corner.Y + 20);
            Assert.Single(vui.SortPolygonList);
            Assert.Equal(beforeRotation.Average(v => v.X), polygon.Vertices.Average(v => v.X), 9);
            Assert.NotEqual(beforeRotation[2].X, polygon.Vertices[2].X);
            program.Run(() => vui.DeleteAllSortPolygons());
            ViewStyle(style);
        }

        [Fact]
        public void RasterAndIntervalPanelsFillForTheSortedUnitAndTheIntervalsClear()
        {
            // The raster and interval panels of box 0, channel 0.
            var raster = Grid<PanelRasterPlot>("rasterPlotGridArray").PanelArray[0];
            var intervals = Grid<PanelInterspikePlot>("interspikePlotGridArray").PanelArray[0];
            var controls = (ControlInterspike)Get(program.Main, "controlInterspikes");
            VirtualUnitInfo vui = raster.VUI;
            // Raster data for channel 0, which is sorted below, and for channel 1, which has no
            // polygon and so stays in unit 0.
            RasterData data = EventAggregatorPhys.daqManager.EphysData[0, 0].RasterDataForChannel;
            RasterData data2 = EventAggregatorPhys.daqManager.EphysData[0, 1].RasterDataForChannel;
            int style = ViewStyle(0);
            program.Run(() =>
            {
                // A square ten times the headstage range on each side, large enough to take in the
                // channel's spikes, so its spikes go to unit 1.
                double r = 10 * vui.VoltageRangeAtHeadstage;
                vui.StartSortPolygon(-r, -r, false);
                vui.AddVertexToSortPolygon(r, -r);
                vui.AddVertexToSortPolygon(r, r);
                vui.AddVertexToSortPolygon(-r, r);
                vui.FinishSortPolygon();
                EventAggregatorPhys.OnChangedSelectedBoxOrChannel(0, 0);
            });
            Show("tabPageRasters");
            // The white-pixel count before any stimulation, the baseline for the raster rows that
            // follow.
            int white = program.Run(() => Pixels(raster, Color.White));

            // Stimulations as a DAQ board reports them: each row shows the unit's spikes around one.
            for (int i = 0; i < 20; i++)
            {
                // Twenty stimulations, 100 ms apart, each stamped with box 0's current tick and
                // followed by a raster refresh.
                program.Run(() => EventAggregatorPhys.daqManager.EphysData.AddStimulationToAllChannels(MasterClock.GetBoxTicks(0)));
                EventAggregatorPhys.TriggerRefreshRasterPlots(0);
                System.Threading.Thread.Sleep(100);
            }
            // At least one stored raster row must hold a spike of unit 1 among its event times.
            Assert.Contains(Enumerable.Range(0, data.rasters.NumStoredElements).Select(i => data.rasters.PeekFromNewest(i)),
                row => row.eventTimes.Take(row.numEventTimes).Any(e => e.SortIdOneBased == 1));
            // More than 10 extra white pixels show that rows were drawn.
            Assert.True(program.Run(() => Pixels(raster, Color.White)) > white + 10);

            Show("tabPageInterspike");
            // Channel 0's intervals are counted under unit 1 and channel 1's under unit 0.
            RunningProgram.Wait(() => data.isiHistogram[1].TotalElements > 20 && data2.isiHistogram[0].TotalElements > 20);
            // The interval panel is drawn into a fresh bitmap, and its white pixels must outnumber
            // the panel's width.
            Assert.True(program.Run(() =>
            {
                var picture = new Bitmap(intervals.Width, intervals.Height);
                intervals.DrawToBitmap(picture, new Rectangle(Point.Empty, picture.Size));
                return Pixels(picture, Color.White);
            }) > intervals.Width);

            // Clear this channel, then all channels.
            int count2 = data2.isiHistogram[0].TotalElements;
            // Clear this acts on the selected channel, 0. Its count may grow again from new
            // spikes, hence the bound of 5, while channel 1's count must not drop.
            program.Run(() => Btn(controls, "buttonClearThis").PerformClick());
            Assert.True(data.isiHistogram[1].TotalElements < 5 && data2.isiHistogram[0].TotalElements >= count2);
            // Clear all empties channel 1 too.
            program.Run(() => Btn(controls, "buttonClearAll").PerformClick());
            Assert.True(data2.isiHistogram[0].TotalElements < 5);
            program.Run(() => vui.DeleteAllSortPolygons());
            ViewStyle(style);
        }

        [Fact]
        public void ViewStylesTabbedPaneledAndFloatingPlaceTheControlsAndResetTilesTilesThem()
        {
            FormMain main = program.Main;
            var tabs = (TabControl)Get(main, "tabControlMain");
            var clusters = (Control)Get(main, "controlClusters");
            var intervals = (Control)Get(main, "controlInterspikes");
            // Paneled style first; the original style is restored at the end.
            int style = ViewStyle(1);

            // Paneled: the tabs on one side, clusters over intervals on the other.
            var paneled = (ControlPaneledView)Get(main, "controlPaneledView1");
            // Ancestors gives the chain from a control up to the given panel, or an empty array
            // when that panel is not among its parents, so containing the control shows that it
            // sits inside that panel.
            program.Run(() =>
            {
                Assert.True(paneled.Visible);
                Assert.Same(paneled.GetTabPanel(), tabs.Parent);
                Assert.Contains(clusters, Ancestors(paneled.ClusterPanel, clusters));
                Assert.Contains(intervals, Ancestors(paneled.GetHistogramPanel(), intervals));
                // In the paneled view the clusters page is no longer one of the tabs.
                Assert.DoesNotContain((TabPage)Get(main, "tabPageClusters"), tabs.TabPages.Cast<TabPage>());
            });

            // Floating: each tab's control in a window of its own; Reset tiles lays them out again.
            ViewStyle(2);
            var container = (Panel)Get(main, "panelMainTabContainer");
            // The floating windows, one for each tab.
            Form[] tiles = ((Array)Get(main, "mainTabTileArray")).Cast<Form>().ToArray();
            program.Run(() =>
            {
                Assert.False(tabs.Visible);
                Assert.All(tiles, tile => Assert.Same(container, tile.Parent));
                // Tile 0 is moved and narrowed so that Reset has something to undo.
                tiles[0].Location = new Point(37, 41);
                tiles[0].Width = 100;
                ((Button)Get(main, "buttonResetTiles")).PerformClick();
                // Tiles are laid out in 4 columns when there are more than 6, otherwise in 3, each
                // half the container's height. With 6 tiles in a 900 by 600 container, each tile
                // is 300 by 300, and tile 4 sits at (300, 300).
                int columns = tiles.Length > 6 ? 4 : 3, width = container.Width / columns, height = container.Height / 2;
                Assert.Equal(Enumerable.Range(0, tiles.Length).Select(i => new Rectangle(width * (i % columns), height * (i / columns), width, height)), tiles.Select(tile => tile.Bounds));
            });

            // Tabbed: every control back on its own tab page.
            ViewStyle(0);
            // Back in the tabbed view there is one tab page for each floating window, and the
            // moved controls are back on their own pages.
            program.Run(() =>
            {
                Assert.True(tabs.Visible && !paneled.Visible);
                Assert.Same(container, tabs.Parent);
                Assert.Equal(tiles.Length, tabs.TabCount);
                Assert.Contains(clusters, Ancestors((Control)Get(main, "tabPageClusters"), clusters));
                Assert.Contains(intervals, Ancestors((Control)Get(main, "tabPageInterspike"), intervals));
            });
            ViewStyle(style);
        }

        [Fact]
        public void SpikePanelMenuItemsActOnTheClickedChannel()
        {
            // The panel for channel 1, while channel 0 is the selected channel, so the menu has to
            // act on the clicked panel.
            var panel = Grid<PanelSpikePlot>("spikePlotGridArray").PanelArray[1];
            VirtualUnitInfo[] all = EventAggregatorPhys.daqManager.ChannelConfig.VirtualUnitInfoArray[0];
            VirtualUnitInfo vui = all[1];
            // A snapshot of every channel's settings; the cursors are copied with ToArray because
            // they are changed in place further on.
            var saved = all.Select(v => new { v.RecordSpikes, v.ThresholdVoltage, Cursors = v.TimeCursor.ToArray(), v.Exclude }).ToArray();
            Show("tabPageSpikes");
            program.Run(() => EventAggregatorPhys.OnChangedSelectedBoxOrChannel(0, 0));

            // Each toggle is chosen twice, so the setting ends where it started; channel 0's value
            // must not move.
            Choose(panel, "enableRecordingSpikesToolStripMenuItem");
            Assert.Equal(!saved[1].RecordSpikes, vui.RecordSpikes);
            Assert.Equal(saved[0].RecordSpikes, all[0].RecordSpikes);
            Choose(panel, "enableRecordingSpikesToolStripMenuItem");
            Assert.Equal(saved[1].RecordSpikes, vui.RecordSpikes);

            Choose(panel, "toolStripMenuItemRecordAllFilteredSamples");
            Assert.True(vui.RecordAllFilteredSamples);
            Choose(panel, "toolStripMenuItemRecordAllFilteredSamples");
            Assert.False(vui.RecordAllFilteredSamples);

            Choose(panel, "excludeChannelToolStripMenuItem");
            Assert.True(vui.Exclude);
            Choose(panel, "excludeChannelToolStripMenuItem");
            Assert.False(vui.Exclude);

            program.Run(() =>
            {
                // Distinct values set on channel 1 and copied to every channel by the two make-all
                // items.
                vui.ThresholdVoltage = -31e-6;
                vui.TimeCursor[0] = 2;
                vui.TimeCursor[1] = 7;
            });
            Choose(panel, "makeAllThresholdsLikeThisToolStripMenuItem");
            Choose(panel, "makeAllCursorsLikeThisToolStripMenuItem");
            Assert.All(all, v => Assert.Equal(-31e-6, v.ThresholdVoltage));
            Assert.All(all, v => Assert.Equal(new[] { 2, 7 }, v.TimeCursor));

            // Using channel 1 as reference changes no channel's Exclude flag. Each included
            // channel then uses either software reference index 1 or crosspoint reference 1,
            // depending on the mode.
            Choose(panel, "toolStripMenuItemUseAsReference");
            Assert.Equal(saved.Select(v => v.Exclude), all.Select(v => v.Exclude));
            if (vui.UseSoftwareReference)
                Assert.All(all.Where(v => !v.Exclude), v => Assert.Equal(1, v.SoftwareReferenceVirtualChannelIndexSpike));
            else
                Assert.All(all.Where(v => !v.Exclude), v => Assert.Equal(ReferenceID.CrossPoint1, v.CrosspointReference));
            // Referencing all to ground clears both forms of reference on every included channel.
            Choose(panel, "toolStripMenuItemReferenceAllToGround");
            Assert.All(all.Where(v => !v.Exclude), v => Assert.True(v.SoftwareReferenceVirtualChannelIndexSpike == -1 && v.CrosspointReference == ReferenceID.AnimalGround));

            // Disable all clears spike recording on every channel of the box.
            Choose(panel, "disableAllToolStripMenuItem");
            Assert.All(all, v => Assert.False(v.RecordSpikes));
            Choose(panel, "enableAllToolStripMenuItem");
            // The free version records on the first 4 channels only.
            Assert.All(all.Take(Math.Min(4, EventAggregatorPhys.boardList[0].GetNumActivatedChannelsInStation)), v => Assert.True(v.RecordSpikes));

            // Restores recording, thresholds and cursors from the snapshot; the toggles above have
            // already put back Exclude and recording of all filtered samples.
            program.Run(() =>
            {
                for (int i = 0; i < all.Length; i++)
                {
                    all[i].RecordSpikes = saved[i].RecordSpikes;
                    all[i].ThresholdVoltage = saved[i].ThresholdVoltage;
                    all[i].TimeCursor = saved[i].Cursors;
                }
            });
        }

        [Fact]
        public void SortBoxMenuItemsActOnTheClickedChannel()
        {
            // The cluster panel for channel 1.
            var panel = Grid<PanelClusterPlot>("clusterPlotGridArray").PanelArray[1];
            VirtualUnitInfo[] all = EventAggregatorPhys.daqManager.ChannelConfig.VirtualUnitInfoArray[0];
            VirtualUnitInfo vui = all[1];
            int style = ViewStyle(0);
            Show("tabPageClusters");
            // Draws a square of half-side range / x-magnification / 4, centred on the origin, so
            // it sits in the middle of the panel under the centred mouse.
            Action square = () =>
            {
                double r = vui.VoltageRangeAtHeadstage / panel.GridInfoRef.xMagnificationValue / 4;
                vui.StartSortPolygon(-r, -r, false);
                vui.AddVertexToSortPolygon(r, -r);
                vui.AddVertexToSortPolygon(r, r);
                vui.AddVertexToSortPolygon(-r, r);
                vui.FinishSortPolygon();
                EventAggregatorPhys.OnChangedSelectedBoxOrChannel(0, 0);
                // The menu's remove and trigger items take the sort box under the mouse.
                Mouse(panel, "MouseMove", MouseButtons.None, panel.Width / 2, panel.Height / 2);
            };
            program.Run(square);
            // Remove this sort box deletes the box under the mouse, leaving the channel with none.
            Choose(panel, "removeThisSortBoxToolStripMenuItem");
            Assert.Empty(vui.SortPolygonList);

            program.Run(square);
            // Every activated channel gets exactly one polygon with the same vertex X values as
            // channel 1's.
            Choose(panel, "toolStripMenuItemMakeAllSortBoxesLikeThis");
            Assert.All(all.Take(EventAggregatorPhys.boardList[0].GetNumActivatedChannelsInStation),
                v => Assert.Equal(vui.SortPolygonList[0].Vertices.Select(p => p.X), Assert.Single(v.SortPolygonList).Vertices.Select(p => p.X)));
            // The antidromic trigger is set to this channel and to its sort box 1.
            Choose(panel, "triggerAntidromicSpikesOnThisSortBoxToolStripMenuItem");
            Assert.Same(vui, EventAggregatorPhys.daqManager.EphysData.VuiStimulationChannel);
            Assert.Equal(1, EventAggregatorPhys.daqManager.EphysData.StimulationSortBoxIndexOneBased);
            // Remove all boxes acts on the clicked channel only; channel 0 keeps the copy it
            // received.
            Choose(panel, "removeAllSortBoxesToolStripMenuItem");
            Assert.Empty(vui.SortPolygonList);
            Assert.Single(all[0].SortPolygonList);
            Choose(panel, "deleteALLSortBoxesFromALLChannelsToolStripMenuItem");
            Assert.All(all, v => Assert.Empty(v.SortPolygonList));

            // Waits for dots on channel 1, then clears that panel's dots only; channel 0's dots
            // stay above 10.
            RunningProgram.Wait(() => EventAggregatorPhys.daqManager.EphysData[0, 1].SortPointBuffer.NumStoredElements > 10);
            Choose(panel, "toolStripMenuItemClearOnePanelClusterDots");
            Assert.True(EventAggregatorPhys.daqManager.EphysData[0, 1].SortPointBuffer.NumStoredElements < 5);
            Assert.True(EventAggregatorPhys.daqManager.EphysData[0, 0].SortPointBuffer.NumStoredElements > 10);
            ViewStyle(style);
        }

        [Fact]
        public void LfpPanelMenuItemsActOnTheClickedChannel()
        {
            // The panel for channel 2, with channel 0 selected, so the items have to act on the
            // clicked channel.
            var panel = Grid<PanelLfpPlot>("fieldPotentialPlotGridArray").PanelArray[2];
            VirtualUnitInfo[] all = EventAggregatorPhys.daqManager.ChannelConfig.VirtualUnitInfoArray[0];
            VirtualUnitInfo vui = all[2];
            bool recording = vui.RecordLfp, recording0 = all[0].RecordLfp;
            bool[] excluded = all.Select(v => v.Exclude).ToArray();
            Show("tabPageFieldPotentials");
            program.Run(() => EventAggregatorPhys.OnChangedSelectedBoxOrChannel(0, 0));

            Choose(panel, "toolStripMenuItemLFP_EnableLFP");
            Assert.Equal(!recording, vui.RecordLfp);
            Assert.Equal(recording0, all[0].RecordLfp);
            Choose(panel, "toolStripMenuItemLFP_EnableLFP");
            Assert.Equal(recording, vui.RecordLfp);

            // Setting channel 2 as reference leaves the Exclude flags alone; included channels
            // point to index 2 or to crosspoint reference 1, depending on the mode.
            Choose(panel, "toolStripMenuItemSetReferenceLFP");
            Assert.Equal(excluded, all.Select(v => v.Exclude));
            if (vui.UseSoftwareReference)
                Assert.All(all.Where(v => !v.Exclude), v => Assert.Equal(2, v.SoftwareReferenceVirtualChannelIndexEEG));
            else
                Assert.All(all.Where(v => !v.Exclude), v => Assert.Equal(ReferenceID.CrossPoint1, v.CrosspointReference));
            Choose(panel, "toolStripMenuItemReferenceAllChannelsToGroundEEG");
            Assert.All(all.Where(v => !v.Exclude), v => Assert.True(v.SoftwareReferenceVirtualChannelIndexEEG == -1 && v.CrosspointReference == ReferenceID.AnimalGround));
        }

        [Fact]
        public void DiagnosticWindowPlotZoomsWithTheWheelAndPansByDragging()
        {
            // The diagnostic window is opened from the main menu, with its latency graph tab
            // selected.
            FormDiagnosticLog window = Program.DiagnosticLogWindow;
            PanelDiagnosticPlot plot = window.diagnosticLatencyGraph;
            program.Run(() =>
            {
                ((ToolStripMenuItem)Get(program.Main, "showDiagnosticWindowToolStripMenuItem")).PerformClick();
                ((TabControl)Get(window, "tabControlLogWindow")).SelectedTab = (TabPage)Get(window, "tabPageLatencyGraphTab");
            });
            // The plot's private pan offset, measured at unity gain.
            Func<double> offset = () => (double)Get(plot, "XOffsetAtUnityGain");

            Click(plot, 200, 50);
            program.Run(() =>
            {
                // Three wheel notches in bring the horizontal gain to 2, and three notches out
                // bring it back to 1.
                for (int i = 0; i < 3; i++)
                    Mouse(plot, "MouseWheel", MouseButtons.None, 200, 50, 0, 120);
            });
            Assert.Equal(2, window.diagnosticControl.XGain, 5);
            double before = offset();
            // At gain 2, a 100-pixel drag to the left lowers the offset by 50.
            Drag(plot, 300, 50, 200, 50);
            Assert.Equal(before - 50, offset(), 5);

            program.Run(() =>
            {
                for (int i = 0; i < 3; i++)
                    Mouse(plot, "MouseWheel", MouseButtons.None, 200, 50, 0, -120);
                window.Close();
            });
            Assert.Equal(1, window.diagnosticControl.XGain, 5);
            Assert.False(window.Visible);

            // The stored DAQ buffer size outlasts a start with the DAQ-skew trace chosen.
            bool skew = Preferences.ShowNISkewNotSliceSkew;
            // Both preferences are saved first and restored in finally, so a failed assertion
            // still leaves them as they were for the other tests.
            int size = Preferences.Get(Preferences.PreferenceInteger.DAQdiagnosticBufferSize);
            try
            {
                Preferences.ShowNISkewNotSliceSkew = true;
                Preferences.Set(Preferences.PreferenceInteger.DAQdiagnosticBufferSize, 1234);
                program.Run(() =>
                {
                    // A new diagnostic control is initialised on the plot with the skew trace
                    // chosen, and the stored buffer size of 1234 must come through unchanged.
                    using (var control = new ControlDiagnostic())
                        control.Init(plot);
                });
                Assert.Equal(1234, Preferences.Get(Preferences.PreferenceInteger.DAQdiagnosticBufferSize));
            }
            finally
            {
                Preferences.ShowNISkewNotSliceSkew = skew;
                Preferences.Set(Preferences.PreferenceInteger.DAQdiagnosticBufferSize, size);
            }
        }

        #region Helpers

        /// <summary>
        /// Each field holds one grid for each box, and index 0 is box 0's grid.
        /// </summary>
        private GridOfPanels<T> Grid<T>(string field) where T : PanelGenericPlot, InterfacePanel, new()
        {
            return ((GridOfPanels<T>[])Get(program.Main, field))[0];
        }

        /// <summary>
        /// Reaches a button kept in a private field of its control.
        /// </summary>
        private static Button Btn(Control parent, string field) => (Button)Get(parent, field);

        /// <summary>
        /// Selects the page on the window thread, waits half a second, then has the window thread
        /// handle its pending messages, so the panels are sized before the test reads their width
        /// and height.
        /// </summary>
        private void Show(string tabPage)
        {
            program.Run(() =>
            {
                var tabs = (TabControl)Get(program.Main, "tabControlMain");
                tabs.SelectedTab = (TabPage)Get(program.Main, tabPage);
            });
            // The panels are laid out for the page after it shows.
            System.Threading.Thread.Sleep(500);
            program.Run(() => Application.DoEvents());
        }

        /// <summary>The control and its parents up to (not including) the given one.</summary>
        private static Control[] Ancestors(Control top, Control c)
        {
            // Walks up the parents, stopping at the given control or at the top of the tree.
            var list = new System.Collections.Generic.List<Control>();
            for (; c != null && c != top; c = c.Parent)
                list.Add(c);
            // If the walk ran out of parents without meeting top, the control is not below it, and
            // the result is empty.
            return c == top ? list.ToArray() : new Control[0];
        }

        /// <summary>Sets the view style (0 Tabbed, 1 Paneled, 2 Floating); returns the one before.</summary>
        private int ViewStyle(int style)
        {
            // The style is chosen through the main form's combo box, as the user does; the
            // previous index is returned so the caller can restore it.
            var combo = (ComboBox)Get(program.Main, "comboBoxViewStyle");
            return program.Run(() =>
            {
                int before = combo.SelectedIndex;
                combo.SelectedIndex = style;
                return before;
            });
        }

        /// <summary>Where a cluster panel draws a point of these sort coordinates.</summary>
        private static Point ToPixels(PanelClusterPlot panel, double x, double y)
        {
            // X runs right from the centre and Y runs up from the centre. With a width of 200, a
            // range of 1 and a magnification of 1, x = 0.25 maps to column 100 + 50 = 150.
            double range = panel.VUI.VoltageRangeAtHeadstage;
            GridInformation info = panel.GridInfoRef;
            return new Point((int)Math.Round(panel.Width / 2 + x * panel.Width / range * info.xMagnificationValue),
                (int)Math.Round(panel.Height / 2 - y * panel.Height / range * info.yMagnificationValue));
        }

        /// <summary>Right-clicks the panel as the user does, then chooses the menu item and closes the menu.</summary>
        private void Choose(PanelGenericPlot panel, string item)
        {
            program.Run(() =>
            {
                // A right press and release at the panel's centre open its context menu, so items
                // that depend on the pointer act on what is under the centre.
                int x = panel.Width / 2, y = panel.Height / 2;
                Mouse(panel, "MouseDown", MouseButtons.Right, x, y);
                Mouse(panel, "MouseUp", MouseButtons.Right, x, y);
                // The menu items are fields of the main form, and each must be showing and enabled
                // when chosen; the item name serves as the failure message.
                var menuItem = (ToolStripMenuItem)Get(program.Main, item);
                Assert.True(menuItem.Owner.Visible && menuItem.Enabled, item);
                menuItem.PerformClick();
                ((ToolStripDropDown)menuItem.Owner).Close();
            });
        }

        /// <summary>Raises OnMouseDown, OnMouseMove... of the real control, as a mouse event does.</summary>
        private static void Mouse(Control c, string what, MouseButtons button, int x, int y, int clicks = 1, int delta = 0)
        {
            // Calls the protected OnMouseDown, OnMouseMove and similar methods of the real
            // control, so its overrides and mouse events run without a pointer; only MouseWheel
            // uses delta.
            typeof(Control).GetMethod("On" + what, BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(MouseEventArgs) }, null)
                .Invoke(c, new object[] { new MouseEventArgs(button, clicks, x, y, delta) });
        }

        /// <summary>
        /// Down, click, up, in the order Windows Forms raises them for a single click.
        /// </summary>
        private void Click(Control c, int x, int y, MouseButtons button = MouseButtons.Left)
        {
            program.Run(() =>
            {
                Mouse(c, "MouseDown", button, x, y);
                Mouse(c, "MouseClick", button, x, y);
                Mouse(c, "MouseUp", button, x, y);
            });
        }

        /// <summary>
        /// One move to the midpoint (integer halves) before the end point, so handlers that track
        /// movement see the drag progress.
        /// </summary>
        private void Drag(Control c, int x0, int y0, int x1, int y1)
        {
            program.Run(() =>
            {
                Mouse(c, "MouseDown", MouseButtons.Left, x0, y0);
                Mouse(c, "MouseMove", MouseButtons.Left, (x0 + x1) / 2, (y0 + y1) / 2);
                Mouse(c, "MouseMove", MouseButtons.Left, x1, y1);
                Mouse(c, "MouseUp", MouseButtons.Left, x1, y1);
            });
        }

        /// <summary>Where a horizontal line at this voltage is drawn on a spike panel.</summary>
        private static int LinePixel(PanelSpikePlot panel, double volts)
        {
            // Truncates where ToPixels rounds. With a height of 200, a range of 1 and a
            // magnification of 1, -0.1 V gives 100 + 20 = row 120.
            return (int)(panel.Height / 2 - volts * panel.Height / panel.VUI.VoltageRangeAtHeadstage * panel.GridInfoRef.yMagnificationValue);
        }

        /// <summary>The value a channel's setting has in the saved configuration file.</summary>
        private static string Saved(int channel, string setting)
        {
            // Reads the configuration file as it is on disk, so a value has to have been saved,
            // not only set.
            var file = new XmlDocument();
            file.Load(Preferences.GetPersistentEphysConfigFile);
            // If no node matches, SelectSingleNode returns null and reading InnerText throws.
            return file.SelectSingleNode("//VirtualUnitInfo[BoxIndex=0 and VirtualChannelIndex=" + channel + "]/" + setting).InnerText;
        }

        /// <summary>How many pixels of the panel's kept picture have this colour.</summary>
        private static int Pixels(SizeablePanel panel, Color color) => Pixels((Bitmap)Get(panel, "backBuffer"), color);

        private static int Pixels(Bitmap picture, Color color)
        {
            // Counts exact ARGB matches only, so anti-aliased shades of the colour are not
            // counted.
            int n = 0;
            for (int x = 0; x < picture.Width; x++)
                for (int y = 0; y < picture.Height; y++)
                    if (picture.GetPixel(x, y).ToArgb() == color.ToArgb())
                        n++;
            return n;
        }

        /// <summary>Columns that are mostly white: vertical lines that a trace may cross.</summary>
        private static int WhiteColumns(Bitmap picture)
        {
            // Two columns at each edge are skipped. A column counts when more than three quarters
            // of it is white: at a height of 100 it needs 76 white pixels.
            return Enumerable.Range(2, picture.Width - 4).Count(x => Enumerable.Range(0, picture.Height).Count(y => picture.GetPixel(x, y).ToArgb() == Color.White.ToArgb()) > picture.Height * 3 / 4);
        }

        #endregion
    }
}
