/*
 * Lays out an array of plot panels of type T as a grid that fills its parent, for one ephys box.
 * The constructor subscribes to the shared RearrangePanels event, builds the panels, and hands
 * each one the shared GridInformation, the whole array and its own index before the first layout.
 * Cleanup must be called later to unsubscribe. ArrangeAllPanels takes its column and row counts
 * from the number of non-excluded channels and the box's trodalness, hides excluded channels and
 * packs the rest row by row. In full-screen group mode, ArrangePanelsInGroup shows only the group
 * that holds one channel. Arrow keys raise the channel-selection event, which comes back through
 * RearrangePanels to lay out and redraw the grid.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Xml.Serialization;
using ClassLibraryShared;
using MiteVex.DataStructures;

using static MiteVex.EventAggregatorPhys;

namespace MiteVex
{
    /// <summary>
    /// The new() constraint lets CreateSubPanels construct each panel. The two base constraints
    /// give access to the Init, focus, overlay and redraw members used below.
    /// </summary>
    internal class GridOfPanels<T> : Panel where T : PanelGenericPlot, InterfacePanel, new()
    {
        #region Public Properties and Fields
        /// <summary>
        /// Holds one panel per channel, at the channel's index. CreateSubPanels replaces the whole
        /// array.
        /// </summary>
        public T[] PanelArray;
        /// <summary>
        /// Passed to every panel through Init. FocusedPanelIndex and ShowingFullScreenGroupPanels
        /// are read from it here but never set in this class.
        /// </summary>
        public GridInformation GridInfo;
        /// <summary>
        /// The count of panels created, which can be more than the number shown, because
        /// ArrangeAllPanels sizes the grid from the non-excluded count only.
        /// </summary>
        public int NumPanels { get; private set; }

        public enum LayoutStyle
        {
            Auto,
            ConstrainRows,
            ConstrainColumns,
            SingleRow
        };

        #endregion // Public Properties and Fields

        #region Private Fields

        /// <summary>
        /// The column count from the last layout. It is kept as a field because ProcessCmdKey uses
        /// it to move the selection one row up or down.
        /// </summary>
        private int numberOfGridColumns = 1;

        #endregion // Private Fields

        #region Public Functions

        /// <summary>
        /// Builds no panels and subscribes to nothing, so PanelArray stays null until
        /// CreateSubPanels is called.
        /// </summary>
        public GridOfPanels() { }

        /// <summary>
        /// The order matters here. GridInfo must exist before InitSubpanels hands it to the panels,
        /// and the panels must exist before ArrangeAllPanels positions them.
        /// </summary>
        public GridOfPanels(int numPanels, int ephysBoxIndex, GraphGridSetupInfo setupInfo)
        {
            Dock = DockStyle.Fill;
            // Subscribing to a static event keeps this grid reachable from the aggregator until
            // Cleanup removes the handler.
            EventAggregatorPhys.RearrangePanels += RearrangePanels;

            GridInfo = new GridInformation
            {
                EphysBoxIndex = ephysBoxIndex,
                BoardRef = setupInfo.Board,
                RightClickMenu = setupInfo.Menu1,
                SortBoxContextMenu = setupInfo.Menu2
            };

            var objectType = typeof(T);
            if (objectType == typeof(PanelSpikePlot))
            {
                GridInfo.UseWin32Graphics = false;
            }
            else
            {
                GridInfo.UseWin32Graphics = false;
            }

            // A fixed single column makes ArrangeAllPanels skip the trodalness-based column choice
            // for LFP plots.
            if (objectType == typeof(PanelLfpPlot))
            {
                GridInfo.TargetNumberOfColumns = 1;
            }

            CreateSubPanels(numPanels);
            InitSubpanels();
            ArrangeAllPanels();
        }

        /// <summary>
        /// Call this when the grid is discarded; otherwise the static event keeps calling
        /// RearrangePanels on it.
        /// </summary>
        public void Cleanup()
        {
            EventAggregatorPhys.RearrangePanels -= RearrangePanels;
        }

        /// <summary>
        /// Each panel starts borderless on black and is added as a child control. Later layout only
        /// moves, sizes, shows or hides these panels.
        /// </summary>
        public void CreateSubPanels(int _numPanels)
        {
            NumPanels = _numPanels;
            PanelArray = new T[NumPanels];
            for (var i = 0; i < _numPanels; i++)
            {
                PanelArray[i] = new T { BorderStyle = BorderStyle.None, BackColor = Color.Black };
                Controls.Add(PanelArray[i]);
            }
        }

        /// <summary>
        /// Passing the whole array and the index lets each panel refer to its neighbours and to its
        /// own position.
        /// </summary>
        public void InitSubpanels()
        {
            for (var j = 0; j < PanelArray.Length; j++)
            {
                ((PanelGenericPlot)PanelArray[j]).Init(GridInfo, PanelArray, j);
            }
        }

        /// <summary>
        /// In normal mode every panel may be shown. In full-screen group mode, only panels in the
        /// same trodalness-sized group as the selected channel of the selected chamber may be
        /// shown.
        /// </summary>
        public bool CanView(int panelNum)
        {
            // don't even bring up panels that we aren't allowing to view

            var tmpIndex = SelectedEphysChamberIndex;

            var trodalness = GridInfo.GetTrodalness(tmpIndex);

            if (!GridInfo.ShowingFullScreenGroupPanels)
            {
                return true;
            }

            var id = SelectedChannel[tmpIndex];
            // Rounds down to the start of the group. With trodalness 4 and selected channel 6, id
            // becomes 4, so panels 4 to 7 pass.
            id = id - (id % trodalness);

            return (panelNum >= id) && (panelNum < (id + trodalness));
        }
        #endregion // Public Functions

        #region Private Functions

        /// <summary>
        /// Returns without doing anything for an out-of-range index or for the panel that is
        /// already focused.
        /// </summary>
        public void ChooseFocus(int panelNum)
        {
            if (panelNum < 0 || panelNum >= PanelArray.Length)
                return;
            if (GridInfo.FocusedPanelIndex == panelNum)
                return;

            PanelArray[panelNum].BringToFront();

            // In group mode the layout is redone around the new panel. FocusedPanelIndex is read
            // here, before AcquireFocus is called on the new panel.
            if (GridInfo.ShowingFullScreenGroupPanels)
            {
                ArrangeAllPanels(panelNum);
                PanelArray[GridInfo.FocusedPanelIndex].Dock = DockStyle.None;
            }

            PanelArray[panelNum].AcquireFocus(true);
            if (typeof(T) == typeof(PanelRasterPlot))
            {
                daqManager.EphysData.SelectChannelForStimulation(GridInfo.EphysBoxIndex, panelNum, 0);
            }
        }

        // Receiving end of 'Changed box or channel' event, triggered by keyboard
        public void RearrangePanels(int boxIndex, int channelIndex)
        {
            // A negative box index only re-lays out, without a redraw. Events for other boxes are
            // ignored. For this box, the grid is laid out around the given channel and then fully
            // erased and redrawn.
            if (boxIndex < 0)
            {
                ArrangeAllPanels();
                return;
            }
            if (boxIndex != GridInfo.EphysBoxIndex)
            {
                return;
            }
            ArrangeAllPanels(channelIndex);
            InvalidateEraseRedrawAll();
        }

        /// <summary>
        /// Read on every call, so a change to the channel configuration takes effect on the next
        /// layout.
        /// </summary>
        public int GetTrodalness()
        {
            return daqManager.ChannelConfig.Trodalness[GridInfo.EphysBoxIndex];
        }

        // set this.bounds field to resize all panels in a grid
        public void ResizePanels()
        {
            ArrangeAllPanels();
        }


        /// <summary>
        /// The channel argument is used only in full-screen group mode, where it picks which group
        /// to show.
        /// </summary>
        private void ArrangeAllPanels(int channel = -1)
        {
            if (GridInfo.ShowingFullScreenGroupPanels)
            {
                ArrangePanelsInGroup(channel);
                return;
            }
            var totalWidth = Width;
            var totalHeight = Height;

            // Returns without any layout when the box index has no board.
            if (GridInfo.EphysBoxIndex >= boardList.Length)
                return;
            // The grid size comes from the non-excluded count, while the loop below walks all
            // NumPanels so that excluded panels can be hidden.
            var numPanels = daqManager.ChannelConfig.GetNumNonExcludedChannels(GridInfo.EphysBoxIndex);
            int numRows;
            if (GridInfo.TargetNumberOfColumns == 0)
            {
                // choose the number of columns from the channel count and the channel grouping
                var trodalness = GetTrodalness();
                // With trodalness 1: 9 channels give 3 columns and 3 rows, 8 give 4 columns and 2
                // rows, and 20 give 8 columns and 3 rows.
                if (trodalness == 1)
                {
                    var n = numPanels;
                    if (n > 16)
                        numberOfGridColumns = 8;
                    else if (n == 9)
                        numberOfGridColumns = 3;
                    else if (n >= 7)
                        numberOfGridColumns = 4;
                    else if (n >= 5)
                        numberOfGridColumns = 3;
                    else if (n > 1)
                        numberOfGridColumns = 2;
                    else
                        numberOfGridColumns = 1;
                }
                else if (trodalness == 2)
                {
                    // With trodalness 2: 6 channels give 4 columns and 2 rows, and 3 channels give
                    // 2 columns and 2 rows.
                    var n = numPanels;
                    if (n > 16)
                        numberOfGridColumns = 8;
                    else if (n == 9)
                        numberOfGridColumns = 4;
                    else if (n >= 7)
                        numberOfGridColumns = 4;
                    else if (n >= 5)
                        numberOfGridColumns = 4;
                    else if (n > 1)
                        numberOfGridColumns = 2;
                    else
                        numberOfGridColumns = 1;
                }
                else if (trodalness == 4)
                {
                    var n = numPanels;

                    // With trodalness 4: up to 4 channels fit in one row, and 12 channels give 4
                    // columns and 3 rows.
                    if (n > 16)
                        numberOfGridColumns = 8;
                    else if (n >= 5)
                        numberOfGridColumns = 4;
                    else
                        numberOfGridColumns = n;
                }
                // Uses ceiling division, so 10 panels over 4 columns give 3 rows. A trodalness
                // other than 1, 2 or 4 reaches this point with the column count left from the
                // previous layout.
                numRows = (int)Math.Ceiling((double)numPanels / numberOfGridColumns);
            }
            else
            {
                // do not allow columns to exceed total number of subpanels
                numberOfGridColumns = Math.Min(GridInfo.TargetNumberOfColumns, numPanels);
                // Keeps the divisor non-zero when no channel is non-excluded.
                if (numberOfGridColumns == 0)
                    numberOfGridColumns = 1;
                numRows = (int)Math.Ceiling((double)numPanels / numberOfGridColumns);
            }
            // Counts only shown panels, so excluded ones leave no gap. The k-th shown panel goes
            // to row k / columns and column k % columns.
            var panelsToShow = 0;
            for (var i = 0; i < NumPanels; i++)
            {
                VirtualUnitInfo currVirtualUnit = null;
                // A panel past the end of the virtual unit array, or with a null entry, is treated
                // like an excluded one and hidden.
                VirtualUnitInfo[] viArray = daqManager.ChannelConfig.VirtualUnitInfoArray[GridInfo.EphysBoxIndex];
                if (viArray != null && viArray.Length > 0 && i < viArray.Length)
                {
                    currVirtualUnit = viArray[i];
                }
                if (currVirtualUnit == null || currVirtualUnit.Exclude == true)
                {
                    // If we can't find the channel in our list of non-excluded, set this grid panel to invisible
                    if (InvokeRequired)
                    {
                        int tmpUnit = i;
                        PanelArray[i].BeginInvoke(((Action)(() => { PanelArray[tmpUnit].Hide(); })));
                    }
                    else
                    {
                        PanelArray[i].Hide();
                    }
                }
                else
                {
                    if (InvokeRequired)
                    {
                        int tmpUnit = i;
                        PanelArray[i].BeginInvoke(((Action)(() => { PanelArray[tmpUnit].Show(); })));
                    }
                    else
                    {
                        PanelArray[i].Show();
                    }
                    var row = panelsToShow / numberOfGridColumns;
                    var col = panelsToShow % numberOfGridColumns;

                    var p = (Panel)PanelArray[i];
                    Action layout = () =>
                    {
                        // Each edge comes from integer division of the total, and each size is the
                        // next edge minus this one, so the sizes add up to exactly the total. A
                        // width of 100 over 3 columns gives edges 0, 33, 66 and 100, and widths
                        // 33, 33 and 34.
                        p.Left = ((col * totalWidth) / numberOfGridColumns);
                        p.Width = (((col + 1) * totalWidth) / numberOfGridColumns) - ((col * totalWidth) / numberOfGridColumns);
                        p.Top = (row * totalHeight) / numRows;
                        p.Height = (((row + 1) * totalHeight) / numRows) - ((row * totalHeight) / numRows);
                    };
                    // totalWidth, totalHeight, row and col are captured when the action is built,
                    // so a queued layout uses the values from when it was computed.
                    if (p.InvokeRequired)
                        p.BeginInvoke(layout);
                    else
                        layout();

                    panelsToShow++;
                }
            }
        }

        /// <summary>
        /// Lays out one group as a single row, with columns equal to trodalness and numRows fixed
        /// at 1. With trodalness 4 and current panel 6, startPanel is 4, and panels 4 to 7 each
        /// take a quarter of the width.
        /// </summary>
        private void ArrangePanelsInGroup(int currentPanel = -1)
        {
            var totalWidth = Width;
            var totalHeight = Height;

            var numRows = 1;
            var startPanel = -1;
            var trodalness = GetTrodalness();
            // Without a channel, or with a trodalness of zero, startPanel stays -1 and no
            // visibility is changed.
            if (currentPanel >= 0 && trodalness > 0)
            {
                startPanel = currentPanel - (currentPanel % trodalness);
            }

            // The number of rows and columns could be optimized - 
            // in current application, however, we will have only 2 and 4 panels per column
            // so stick with that for now
            if (trodalness > 0)
            {
                numberOfGridColumns = trodalness;
            }

            var panelsShown = 0;
            for (var i = 0; i < NumPanels; i++)
            {
                // when in "showByGroup" mode, hide and skip panels that we aren't looking at now
                if (startPanel >= 0)
                {
                    if ((i >= startPanel) && (i < startPanel + trodalness))
                    {
                        if (PanelArray[i].InvokeRequired)
                        {
                            int tmpUnit = i;
                            PanelArray[i].BeginInvoke(((Action)(() => { PanelArray[tmpUnit].Show(); })));
                        }
                        else
                        {
                            PanelArray[i].Show();
                        }
                    }
                    else
                    {
                        int tmpUnit = i;
                        PanelArray[i].BeginInvoke(((Action)(() => { PanelArray[tmpUnit].Hide(); })));
                        continue;
                    }
                }
                else if (!PanelArray[i].Visible)
                {
                    continue;
                }

                var row = panelsShown / numberOfGridColumns;
                var col = panelsShown % numberOfGridColumns;
                // DoEvents processes pending messages before each layout is queued, so queued Show
                // and Hide calls can run and other handlers can re-enter here.
                System.Windows.Forms.Application.DoEvents();

                var p = PanelArray[i];
                // Here the layout is always queued with BeginInvoke, even on the UI thread, so it
                // runs after the current message has been handled.
                p.BeginInvoke((Action)(() =>
                {
                    p.Left = (col * totalWidth) / numberOfGridColumns;
                    p.Width = (((col + 1) * totalWidth) / numberOfGridColumns) - ((col * totalWidth) / numberOfGridColumns);
                    p.Top = (row * totalHeight) / numRows;
                    p.Height = (((row + 1) * totalHeight) / numRows) - ((row * totalHeight) / numRows);
                }));

                panelsShown++;
            }
        }

        /// <summary>
        /// In group mode this yields the focused panel's group; focus 5 with trodalness 2 gives 4
        /// and 6. Otherwise it yields 0 and NumPanels. Both values stay 0 when no panel is focused.
        /// </summary>
        public void GetFirstLastVisiblePlot(out int firstIndexShown, out int lastIndexShownPlusOne)
        {
            firstIndexShown = 0;
            lastIndexShownPlusOne = 0;
            if (GridInfo.FocusedPanelIndex < 0)
                return;

            if (GridInfo.ShowingFullScreenGroupPanels)
            {
                firstIndexShown = GridInfo.FocusedPanelIndex - (GridInfo.FocusedPanelIndex % GetTrodalness());
            }
            else
            {
                firstIndexShown = 0;
            }
            if (GridInfo.ShowingFullScreenGroupPanels)
            {
                lastIndexShownPlusOne = firstIndexShown + GetTrodalness();
            }
            else
            {
                lastIndexShownPlusOne = NumPanels;
            }
        }

        /// <summary>
        /// Gives the same group range as above, whatever the display mode.
        /// </summary>
        public void GetFirstLastPlotInTrodalGroup(out int firstIndexShown, out int lastIndexShownPlusOne)
        {
            firstIndexShown = 0;
            lastIndexShownPlusOne = 0;
            if (GridInfo.FocusedPanelIndex < 0)
                return;

            firstIndexShown = GridInfo.FocusedPanelIndex - (GridInfo.FocusedPanelIndex % GetTrodalness());
            lastIndexShownPlusOne = firstIndexShown + GetTrodalness();
        }

        public void SetAllOverlay(bool isOverlay)
        {
            foreach (T p in PanelArray)
            {
                p.Overlay = isOverlay;
            }
        }

        public void UpdateStatusTextForSelectedPanel()
        {
            if (GridInfo.FocusedPanelIndex < 0)
                return;
            if (PanelArray.Length == 0)
                return;

            PanelArray[GridInfo.FocusedPanelIndex].StatusText(0, 0);
        }

        public void EraseAllOnNextInvalidate()
        {
            foreach (T p in PanelArray)
            {
                p.TriggerErase();
            }
        }

        public void InvalidateAll()
        {
            foreach (T p in PanelArray)
            {
                p.Invalidate();
            }
        }

        /// <summary>
        /// Lays out again with no channel before each panel's full erase and redraw.
        /// </summary>
        public void InvalidateEraseRedrawAll()
        {
            ArrangeAllPanels();
            foreach (T p in PanelArray)
            {
                p.InvalidateEraseRedraw();
            }
        }
        #endregion // Private Functions

        #region Event Handlers

        /// <summary>
        /// Every resize lays the grid out again from the new Width and Height before the base
        /// handler runs.
        /// </summary>
        protected override void OnResize(EventArgs eventargs)
        {
            ResizePanels();
            base.OnResize(eventargs);
        }

        /// <summary>
        /// When no panel is focused, panel 0 is asked to take focus first. The state is then
        /// applied to whichever panel GridInfo marks as focused after that call.
        /// </summary>
        public void SetFullTabMode(PanelGenericPlot.FullTabState state)
        {
            if (GridInfo.FocusedPanelIndex < 0)
            {
                PanelArray[0].AcquireFocus(false);
            }
            PanelArray[GridInfo.FocusedPanelIndex].SetFullScreenState(state);
        }

        /// <summary>
        /// Left and Right move the focus by one panel, and Up and Down by one row of
        /// numberOfGridColumns, wrapping over NumPanels. The key is still passed to the base
        /// handler afterwards.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (GridInfo.FocusedPanelIndex >= 0)
            {
                var isOtherKey = false;
                var newPanelSelected = GridInfo.FocusedPanelIndex;
                switch (keyData)
                {
                    case Keys.Right:
                        newPanelSelected++;
                        break;
                    case Keys.Left:
                        newPanelSelected--;
                        break;
                    case Keys.Up:
                        newPanelSelected -= numberOfGridColumns;
                        break;
                    case Keys.Down:
                        newPanelSelected += numberOfGridColumns;
                        break;
                    default:
                        isOtherKey = true;
                        break;
                }
                if (!isOtherKey)
                {
                    // Note: Trip zone, recursion. If using keyboard to select channel, arrows will trigger 'ChangedBoxOrChannel' event,  
                    // which will in turn trigger arranging panels, claiming focus, and triggering the event again.
                    if (newPanelSelected < 0)
                    {
                        // With 16 panels, 4 columns and focus 1, Up gives -3, which becomes 13
                        // after adding NumPanels. Down from 14 gives 18, which becomes 2 after the
                        // modulo.
                        newPanelSelected += NumPanels;
                    }
                    newPanelSelected %= NumPanels;

                    // The new selection is not applied here. It is raised as an event, and
                    // RearrangePanels handles it when the event comes back for this box.
                    OnChangedSelectedBoxOrChannel(GridInfo.EphysBoxIndex, newPanelSelected);
                }
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        #endregion // Event Handlers
    }

}
