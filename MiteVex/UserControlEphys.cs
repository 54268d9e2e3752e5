using System;
using System.Drawing;
using System.Linq;
using System.Timers;
using System.Windows.Forms;

namespace MiteVex
{
    /// Hosts one grid of plot panels per station in the tabs of a parent TabControl and manages their zoom state.
    internal class ControlGenericGraphGrid<T> : UserControl where T : PanelGenericPlot, new()
    {
        /// <summary>
        /// Ascending zoom steps for linear mode. A linear zoom index is a position in this table,
        /// from 0 to 15.
        /// </summary>
        protected static float[] MagnificationValues = { 1, 2.5f, 5, 10, 25, 50, 100, 250, 500, 1000, 2500, 5000, 10000, 25000, 50000, 100000 };

        public GridOfPanels<T>[] gridArrayRef;
        public ZoomType XZoomType = ZoomType.base2;
        public ZoomType YZoomType = ZoomType.base2;
        public bool useAmplifierOverheadForZoom;
        public IControlGeneric controlObjectGraphics;
        private TabControl parentTab;
        public ToolTip toolTip = new ToolTip();

        public ControlGenericGraphGrid()
        {
            // Subscribes to a static event, so the aggregator keeps a reference to this instance.
            // The subscription is not removed in CleanUp.
            EventAggregatorPhys.ChangedSelectedEphysChannel += EventAggregator_ControlGenericGraphGrid_ChangedSelectedChannel;
        }

        /// For each box index with an initialized DAQ board, creates a new GridOfPanel,
        /// a new panel for each channel (contained with the VirtualUnitInfo structure for the box)
        /// and adds each panel to the grid. Adds a tab page to the parent TabControl with a grid in
        /// it prefixed with the tabNamePrefix variable.
        public void Init(out GridOfPanels<T>[] _gridArray, GraphGridSetupInfo setupInfo)
        {
            useAmplifierOverheadForZoom = setupInfo.ZoomByDefault;
            XZoomType = setupInfo.XZoomType;
            YZoomType = setupInfo.YZoomType;
            if (setupInfo.Board == null)
            {
                _gridArray = null;
            } else
            {
                var daqManager = EventAggregatorPhys.daqManager;
                int maxBoxes = daqManager.MaxAvailableBoxIndexOneBased; // this is the max number of potential boxes (which could have instruments attached to them (including DC readers, LaserPulsers, MagneticStimulators, etc.) but which are not ADBoard instances

                // Both the out parameter and gridArrayRef refer to one array, indexed by
                // zero-based box index. Slots for boxes without a DAQ instance stay null.
                gridArrayRef = _gridArray = new GridOfPanels<T>[maxBoxes];
                // Tabs already on ParentTab are removed, so after Init the control holds only the
                // station tabs built here.
                if (setupInfo.ParentTab.TabCount > 0)
                {
                    setupInfo.ParentTab.TabPages.Clear();
                }
                for (var ephysBoxIndex = 0; ephysBoxIndex < maxBoxes; ephysBoxIndex++)
                {
                    if (daqManager.DaqInstancesInUse[ephysBoxIndex] != null)
                    {
                        // Only the first box with a DAQ instance becomes the selected chamber, and
                        // only when none is selected yet.
                        if (EventAggregatorPhys.SelectedEphysChamberIndex < 0)
                        {
                            EventAggregatorPhys.SelectedEphysChamberIndex = ephysBoxIndex; // default to whichever box we are configuring grids for first
                        }
                        int maxChannels = daqManager.DaqInstancesInUse[ephysBoxIndex].MaxTheoreticalChannelsPerStation;
                        gridArrayRef[ephysBoxIndex] = new GridOfPanels<T>(maxChannels, ephysBoxIndex, setupInfo);
                        var grid = gridArrayRef[ephysBoxIndex];
                        if (grid.PanelArray.Length > 0)
                        {
                            grid.PanelArray[0].SetControlObject(this);
                        }
                        for (int p = 0; p < maxChannels; p++) // for each panel on this box (one for each channel) (one VUI for each panel also)
                        {
                            // Associate this panel to a VirtualUnitInfo structure for this box ie. give each instance of UserControlGenericPlots a virtual unit for this box
                            MiteVex.DataStructures.VirtualUnitInfo vui = null;
                            // A panel gets a null VUI when the box has no VirtualUnitInfo array or
                            // the array is shorter than the channel count.
                            if (daqManager.ChannelConfig.VirtualUnitInfoArray[ephysBoxIndex] != null && daqManager.ChannelConfig.VirtualUnitInfoArray[ephysBoxIndex].Length > p)
                            {
                                vui = daqManager.ChannelConfig.VirtualUnitInfoArray[ephysBoxIndex][p];
                            }
                            grid.PanelArray[p].VUI = vui;
                        }
                        grid.Paint += OnPaint;

                        grid.Resize += ControlGenericGraphGrid_Resize;

                        // Create tab pages for each panel (box index is 1-based, since 0 value shows index = unknown)
                        var boxID = Preferences.FirstBoxID.AddOffset(ephysBoxIndex); // 1-based here (could be A1, D1, etc...)
                        // The break comes after the grid is built and its events are hooked, so
                        // the grid at this index stays in gridArrayRef without a tab page. No
                        // later box is visited.
                        if (ephysBoxIndex >= Preferences.NumBoxes)
                        {
                            break;
                        }
                        var tp = new TabPage(setupInfo.TabNamePrefix + ", station " + boxID);
                        setupInfo.ParentTab.TabPages.Add(tp);

                        // The tab-change handler reads this Tag back as an int box index, so every
                        // tab page added to ParentTab must carry one.
                        tp.Tag = ephysBoxIndex; // the box index assoc with this tab
                        tp.BackColor = Color.DimGray;
                        tp.Controls.Add(gridArrayRef[ephysBoxIndex]);
                        // Runs after the grid is stored in gridArrayRef, because SetDefaultYZoom
                        // reads the grid from there.
                        SetDefaultYZoom(ephysBoxIndex, setupInfo.ZoomByDefault);
                    }
                }
                toolTip.Active = true;
                parentTab = setupInfo.ParentTab;
                // Hooked once per Init. CleanUp unhooks it through parentTab.
                parentTab.SelectedIndexChanged += tabControlPlots_SelectedIndexChanged;
            }
        }

        #region Commands for Setting Graph Information

        // A grid that is its own side control (ControlRasters) has no control object to forward to.

        public void SetXLabelText(int boxIndex)
        {
            controlObjectGraphics?.SetXLabelText(boxIndex);
        }

        public void SetYLabelText(int boxIndex, MiteVex.DataStructures.VirtualUnitInfo vui)
        {
            controlObjectGraphics?.SetYLabelText(boxIndex, vui);
        }

        public void UpdateStatusText(string s)
        {
            controlObjectGraphics?.UpdateStatusText(s);
        }

        protected void SetZoomXButtonsEnabled()
        {
            controlObjectGraphics?.SetZoomXButtonsEnabled();
        }

        protected void SetZoomYButtonsEnabled()
        {
            controlObjectGraphics?.SetZoomYButtonsEnabled();
        }

        #endregion

        #region Commands to Set Zoom State - Used by UserControlGenericGraphGrid class and descendents

        /// Set the Y zoom to passed DEFAULT value. Also sets this value to be the zoomIndex.
        /// This updates the gridArrayRef[boxIndex].GridInfo.DefaultZoomIndex and
        /// GridInfo.yMagnificationIndex values to be the same and sets gridArrayRef[boxIndex].GridInfo.yMagnificationValue
        /// to be the actual y magnification value.
        public void SetDefaultYZoom(int boxIndex, bool ZoomByDefault)
        {
            DaqManager mDaqManager = EventAggregatorPhys.daqManager;
            double vr;
            int dsfb;
            if (ZoomByDefault)
            {
                // Returning early leaves the grid's zoom fields unchanged.
                if (boxIndex >= mDaqManager.DaqInstancesInUse.Length)
                    return;
                var board = mDaqManager.DaqInstancesInUse[boxIndex];
                if (board == null)
                    return;
                // Under base2 zoom the index is the display scale factor in bits and the value is
                // 2 to that power. Example: 10 bits gives an index of 10 and a magnification of
                // 1024.
                dsfb = board.DisplayScaleFactorBits[boxIndex];
                vr = Math.Pow(2, dsfb);
            } else
            {
                // Without amplifier-based zoom the default is index 0, which means magnification 1
                // in both modes.
                dsfb = 0;
                vr = 1;
            }

            if (YZoomType == ZoomType.base10friendly) // linear
            {
                if (typeof(T) == typeof(PanelLfpPlot))
                {
                    // For LFP panels under linear zoom, the headstage voltage range divided by
                    // 0.01 replaces the bit-based value, which is then snapped to the table below.
                    vr = mDaqManager.DaqInstancesInUse[boxIndex].GetVoltageRangeAtHeadstageExcludingChannelSpecificGain(boxIndex) / 0.01;
                }
                // dsfb is overwritten here with a table index, so under linear zoom
                // DefaultZoomIndex and yMagnificationIndex hold a position in MagnificationValues,
                // not a bit count.
                vr = GetClosestAvailableListZoom((float)vr, out dsfb);
            } else if (YZoomType == ZoomType.base2)
            {
                // do nothing
            } else
            {
                throw new Exception("Linear zoom mode not supported for y-axes");
            }

            var grid = gridArrayRef[boxIndex];
            if (grid != null)
            {
                grid.GridInfo.DefaultZoomIndex = dsfb;
                grid.GridInfo.yMagnificationIndex = dsfb;
                grid.GridInfo.yMagnificationValue = (float)vr;
            }
        }

        private float GetClosestAvailableListZoom(float v, out int index)
        {
            // Walks the ascending table and, at the first entry not below v, compares ratios
            // rather than differences, so the pick is nearest on a log scale. Example: v = 7 gives
            // 10/7 ≈ 1.43 against 7/5 = 1.4, so 5 at index 2 is returned. On a tie the larger
            // entry wins.
            float previous = MagnificationValues[0];
            int previousIndex = 0;
            for (int j = 0; j < MagnificationValues.Length; j++)
            {
                float current = MagnificationValues[j];
                if (current >= v)
                {
                    var d1 = current / v;
                    var d2 = v / previous;
                    if (d1 <= d2)
                    {
                        index = j;
                        return current;
                    } else
                    {
                        index = previousIndex;
                        return previous;
                    }
                }
                previous = MagnificationValues[j];
                previousIndex = j;
            }
            // Reached only when v is above every entry; the last value, 100000, and its index are
            // returned. A v at or below 1 returns 1 at index 0.
            index = MagnificationValues.Length - 1;
            return previous;
        }

        private void ControlGenericGraphGrid_Resize(object sender, EventArgs e)
        {
            ((GridOfPanels<T>)sender).ResizePanels();
        }

        public virtual void CleanUp()
        {
            if (parentTab != null)
            {
                parentTab.SelectedIndexChanged -= tabControlPlots_SelectedIndexChanged;
            }
            if (gridArrayRef == null)
            {
                return;
            }
            // For each grid, its own cleanup runs first, then its handlers are unhooked, then each
            // panel is cleaned up.
            for (int i = 0; i < gridArrayRef.Length; i++)
            {
                GridOfPanels<T> grid = gridArrayRef[i];
                if (grid != null)
                {
                    grid.Cleanup(); // not strictly necessary to call here, but good practice to begin cleanup of grid before each panel below
                    grid.Paint -= OnPaint;
                    grid.Resize -= ControlGenericGraphGrid_Resize;
                    for (int j = 0; j < gridArrayRef[i].PanelArray.Length; j++)
                    {
                        gridArrayRef[i].PanelArray[j].CleanUp();
                    }
                }
            }
        }

        /// Zooms in/out the plot for the selected panel
        public void ZoomYIncremental(double increment, int minZoom, int maxZoom)
        {
            int chamberIndex = EventAggregatorPhys.SelectedEphysChamberIndex;
            if (chamberIndex < 0)
            {
                return;
            }
            if (gridArrayRef == null || gridArrayRef.Length <= chamberIndex || gridArrayRef[chamberIndex] == null)
            {
                return;
            }
            // The index is a double, so increments may leave it fractional. Base2 mode uses the
            // fractional power, while linear mode truncates it when it looks up the table.
            double zoomLocal = gridArrayRef[chamberIndex].GridInfo.yMagnificationIndex; // y type so can be fractional
            zoomLocal += increment;
            // The clamp to maxZoom comes before the clamp to minZoom, so if minZoom is greater
            // than maxZoom the result is minZoom.
            if (zoomLocal > maxZoom)
            {
                zoomLocal = maxZoom;
            }
            if (zoomLocal < minZoom)
            {
                zoomLocal = minZoom; // index i.e. 8-bit, 10-bit, 12-bit, etc...
            }
            CalculateSetZoomY(zoomLocal);
        }

        public virtual void CalculateSetZoomY(double zoomIndex)
        {
            int chamberIndex = EventAggregatorPhys.SelectedEphysChamberIndex;
            if (gridArrayRef == null || chamberIndex < 0 || gridArrayRef.Length <= chamberIndex || gridArrayRef[chamberIndex] == null)
            {
                return;
            }
            var grid = gridArrayRef[chamberIndex];
            // zoomIndex is passed by ref, so under linear zoom the clamped index is the one stored
            // on the next line.
            grid.GridInfo.yMagnificationValue = GetYMagnificationValueFromIndex(ref zoomIndex);
            grid.GridInfo.yMagnificationIndex = zoomIndex;
            grid.InvalidateEraseRedrawAll();
            grid.UpdateStatusTextForSelectedPanel();
            SetZoomYButtonsEnabled();
        }

        public virtual double GetYMagnificationValueFromIndex(ref double zoomIndex)
        {
            switch (YZoomType)
            {
            case ZoomType.base10friendly:
                // Clamps the index into the table range and writes it back to the caller. Example:
                // 20 becomes 15 and gives 100000.
                if (zoomIndex >= MagnificationValues.Length)
                {
                    zoomIndex = MagnificationValues.Length - 1;
                }
                if (zoomIndex < 0)
                {
                    zoomIndex = 0;
                }
                return MagnificationValues[(int)zoomIndex];
            case ZoomType.base2:
                // Example: index 3 gives 8 and index 2.5 gives about 5.66.
                return (float)Math.Pow(2, zoomIndex);
            default:
                return 1; // no effect
            }
        }


        // For Horizontal Zoom (X-Axis)

        // if the zoomType is base2, then the next zoom level is based on restricting the sample window
        // eg, going from a sample window of 512ms to a sample window of 256ms
        /// Zooms in/out by zoom factor
        public void ZoomXIncremental(double increment, float minZoomIndex, float maxZoomIndex)
        {
            int chamberIndex = EventAggregatorPhys.SelectedEphysChamberIndex;
            if (gridArrayRef == null || chamberIndex < 0 || gridArrayRef.Length <= chamberIndex || gridArrayRef[chamberIndex] == null)
            {
                return;
            }
            var z = gridArrayRef[chamberIndex].GridInfo.xMagnificationIndex; // x type so can be fractional
            z = z + increment;
            if (z > maxZoomIndex)
            {
                z = maxZoomIndex;
            }
            if (z < minZoomIndex)
            {
                z = minZoomIndex;
            }
            CalculateSetZoomX(z);
        }

        public virtual void CalculateSetZoomX(double zoomIndex)
        {
            int chamberIndex = EventAggregatorPhys.SelectedEphysChamberIndex;
            if (gridArrayRef == null || chamberIndex < 0 || gridArrayRef.Length <= chamberIndex || gridArrayRef[chamberIndex] == null)
            {
                return;
            }

            GridOfPanels<T> grid = gridArrayRef[chamberIndex];
            grid.GridInfo.xMagnificationValue = GetXMagnificationValueFromIndex(ref zoomIndex);
            grid.GridInfo.xMagnificationIndex = zoomIndex;
            grid.InvalidateEraseRedrawAll();

            grid.UpdateStatusTextForSelectedPanel();

            SetZoomXButtonsEnabled();
        }

        /// Controls how the zoomIndex is translated to an actual magnificationValue.
        /// The behavior depends on the zoomType togle (either linear or base2)
        protected virtual double GetXMagnificationValueFromIndex(ref double zoomIndex)
        {
            switch (XZoomType)
            {
            case ZoomType.base10friendly:
                if (zoomIndex >= MagnificationValues.Length)
                {
                    zoomIndex = MagnificationValues.Length - 1;
                }
                if (zoomIndex < 0)
                {
                    zoomIndex = 0;
                }
                return MagnificationValues[(int)zoomIndex];
            case ZoomType.base2:
                return (float)Math.Pow(2, zoomIndex);
            default:
                return 1; // no effect
            }
        }

        public void ResetXZoom()
        {
            // The X reset also uses DefaultZoomIndex, which only SetDefaultYZoom sets from the
            // Y-axis defaults.
            CalculateSetZoomX(GetDefaultZoomIndex(EventAggregatorPhys.SelectedEphysChamberIndex));
        }

        public void ResetYZoom()
        {
            CalculateSetZoomY(GetDefaultZoomIndex(EventAggregatorPhys.SelectedEphysChamberIndex));
        }

        /// Retrieves the default zoom index value for the current box and current channel
        protected int GetDefaultZoomIndex(int boxIndex)
        {
            // Returns 0 for an unknown or unbuilt box. This line reads gridArrayRef without a null
            // check, so it needs Init to have created the array.
            if (boxIndex < 0 || gridArrayRef.Length <= boxIndex || gridArrayRef[boxIndex] == null)
            {
                return 0;
            }
            return gridArrayRef[boxIndex].GridInfo.DefaultZoomIndex;

        }

        #endregion

        public void InvalidateEraseRedrawAll(int ephysBoxIndex)
        {
            if (ephysBoxIndex < 0 || ephysBoxIndex >= gridArrayRef.Length || gridArrayRef[ephysBoxIndex] == null)
            {
                return;
            }
            gridArrayRef[ephysBoxIndex].InvalidateEraseRedrawAll();
        }

        private void tabControlPlots_SelectedIndexChanged(object sender, EventArgs e)
        {
            var tabControlPlots = (TabControl)sender;
            // Tab pages on this control carry the box index in Tag. A negative Tag is skipped.
            if (tabControlPlots.SelectedTab == null || (int)tabControlPlots.SelectedTab.Tag < 0)
            {
                return;
            }

            // Passing -1 as the channel reports a box change with no particular channel.
            EventAggregatorPhys.OnChangedSelectedBoxOrChannel((int)tabControlPlots.SelectedTab.Tag, -1); // Retrieve the chamber index from the Tag Property
        }

        private void OnPaint(object sender, PaintEventArgs e)
        {
            ((GridOfPanels<T>)sender).Focus();
        }

        private void EventAggregator_ControlGenericGraphGrid_ChangedSelectedChannel(int ephysBoxIndex, int channel)
        {
            // Returns early when there is no array, the box is out of range or the box has no
            // grid. Only the upper bound is checked here.
            if (gridArrayRef == null || ephysBoxIndex >= gridArrayRef.Length || gridArrayRef[ephysBoxIndex] == null)
            {
                return;
            }
            gridArrayRef[ephysBoxIndex].ChooseFocus(channel);
            gridArrayRef[ephysBoxIndex].UpdateStatusTextForSelectedPanel();
            // Only the length is checked before channel is used as an index, so a negative channel
            // is not guarded here.
            if (gridArrayRef[ephysBoxIndex].PanelArray != null && gridArrayRef[ephysBoxIndex].PanelArray.Length > channel)
            {
                gridArrayRef[ephysBoxIndex].PanelArray[channel].RefreshControlObject();
            }
        }
    }

    /// Collection of settings needed to configure a grid of panels.
    internal struct GraphGridSetupInfo
    {
        public ADBoardCollection Board;
        public TabControl ParentTab;
        public string TabNamePrefix;
        public ContextMenuStrip Menu1;
        public ContextMenuStrip Menu2;
        public bool ZoomByDefault;
        public ZoomType XZoomType;
        public ZoomType YZoomType;

        public GraphGridSetupInfo(ADBoardCollection board, TabControl parentTab, string tabNamePrefix, ContextMenuStrip menu1, ContextMenuStrip menu2, bool useAmpOverheadForZoom, ZoomType xZoomType, ZoomType yZoomType)
        {
            Board = board;
            ParentTab = parentTab;
            TabNamePrefix = tabNamePrefix;
            Menu1 = menu1;
            Menu2 = menu2;
            ZoomByDefault = useAmpOverheadForZoom;
            XZoomType = xZoomType;
            YZoomType = yZoomType;
        }
    }
}
