/*
 * Lets the main tab pages be shown as tabs, as docked panes, or as floating child windows, and
 * runs the periodic timer slice that drives behavioral scripts and ephys graphics.
 * InitializePanels wraps the first control of each tab page in a PanelTabForm. SetViewStyle
 * (called lazily on first use) then uses MoveSingleControl to move that control between its tab
 * page, the panel, and the paneled view. TimerTick measures the time since its previous run, runs
 * TimerBehaviorSliceSynchronous once enough time has built up, and posts the GUI and graphics work
 * to the UI thread with BeginInvoke. Several fields hold timing totals that carry over between
 * ticks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using FTD2XX_NET;
using NAudio.Wave;

namespace MiteVex
{
    internal partial class FormMain : System.Windows.Forms.Form
    {
        /// <summary>
        /// Win32 P/Invoke binding that takes a native thread handle and a priority level and
        /// reports success as a Boolean.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern Boolean SetThreadPriority(IntPtr hThread, Int32 nPriority);


        /// <summary>
        /// Once ArrangePanels has laid out the grid, this stays true, so later arrange calls only
        /// pull stray panels back into view. The reset-tiles button clears it to force a fresh
        /// grid.
        /// </summary>
        private bool havePanelsBeenTiled;

        // MAIN TAB
        public ViewStyle currentViewStyle;

        /// <summary>
        /// One wrapper per tab page, built by InitializePanels; the array index is the page's
        /// original tab index.
        /// </summary>
        private PanelTabForm[] mainTabTileArray;
        /// <summary>
        /// Created hidden by InitializePanels and shown only in the paneled view style; it hosts
        /// the tab control and the extracted cluster and interspike panels.
        /// </summary>
        private ControlPaneledView controlPaneledView1;
        

        
        // Inputs/Outputs TAB
        private int ticksToSkip;
        /// <summary>
        /// Counts every tick that gets past the shutdown and enable checks, including ticks that
        /// are then skipped.
        /// </summary>
        private int timerTickCalls;

        // SPIKES TAB
        private double millisecondsSinceBehaviorSlice = 0;
        /// <summary>
        /// Grows by each tick's gap; once it reaches 10000 ms, the behavior text files of running
        /// scripts are flushed and it is reset.
        /// </summary>
        private double millisecondsSinceBehFileFlush = 0;
        /// <summary>
        /// Zero means no device scan has been timed yet; after that, new USB devices are looked for
        /// at most once every 250 ms.
        /// </summary>
        private double lastUsbCheck = 0;

        public bool RequestEraseSpikes;
        //spikes tab.. these grid things might be operating on all the channels
        private GridOfPanels<PanelRasterPlot>[] rasterPlotGridArray;


        private const int ResetWaitTimeMilliseconds = 100;
        private ScriptParseAndRun[] Scripts;

        public RuntimeCodeViewer codeViewer = null;
        public static FormRawOptions formRawOptions = null;

        private ADBoardCollection boards;
        private readonly MiteVex.Code_Editor.FormCodeEditor formCodeEditor;

        private CheckBoxGrid checkboxGrid = null;
        private System.Windows.Forms.RichTextBox[] textOut;




        private bool adjustedOwnerDrawTabSize;
        private int scanEphysBoxIndex;
        private int scanChanInBox;


        private GridOfPanels<PanelSpikePlot>[] spikePlotGridArray;
        private GridOfPanels<PanelClusterPlot>[] clusterPlotGridArray;
        private GridOfPanels<PanelInterspikePlot>[] interspikePlotGridArray;
        private GridOfPanels<PanelLfpPlot>[] fieldPotentialPlotGridArray;

        public TTL_Devices USB;
        /// <summary>
        /// Running total of slice gaps, passed to the ephys graphics update each tick.
        /// </summary>
        private double timerTickMilliseconds = 0.0;
        private int sliceTickNum = 0;
        private double sliceGap = 0.0;
        /// <summary>
        /// Largest gap seen between tick starts; it only grows in the code shown.
        /// </summary>
        private double timerMaxTickGap = 0.0;
        private double sliceDuration = 0.0;
        /// <summary>
        /// A value of zero or less makes the next tick count a gap of 0 and start measuring again.
        /// </summary>
        private double prevTimerTickStartMilliseconds = 0.0;
        private int mostRecentRestartDaqCount = 0;

        private delegate void TimerSliceDelegate();
        /// <summary>
        /// Posted to the UI thread after each synchronous behavior slice, so the GUI half of the
        /// slice never runs on the timer thread.
        /// </summary>
        private TimerSliceDelegate timerBehaviorSliceGuiDelegate;

        
        public bool relaunch;


        private string CONNECT_BUTTON_TEXT;


        private TabPage hiddenCodePage;

        /// <summary>
        /// Gate checked at the start of TimerTick and again before posting UI work; while false,
        /// ticks do nothing.
        /// </summary>
        private bool allowSliceTimer = false;
        private double multimediaTimerStartTime = 0;

        //runtime code delegates
        private OutputClassicTextDelegate outputClassicTextDelegate;
        private MiteVex.DataStructures.VirtualUnitInfo mostRecentNeuronClicked;
        private int whichSortBoxZeroBased = -1;

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.MenuStrip menuStrip1;
        private System.Windows.Forms.ToolStripMenuItem fileToolStripMenuItem;
        private System.Windows.Forms.SplitContainer splitContainerSessionStatus;
        private System.Windows.Forms.TabControl tabControlInputsOutputs;
        private System.Windows.Forms.TabPage tabPageHardwareOutputs;
        private System.Windows.Forms.TabPage tabPageHardwareInputs;
        private System.Windows.Forms.TabControl tabControlTextOutput;
        private System.Windows.Forms.TabPage tabPageClassic;
        private System.Windows.Forms.ToolStripMenuItem toolsToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem optionsToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem aboutToolStripMenuItem;
        private System.Windows.Forms.ToolStrip toolStrip1;
        private System.Windows.Forms.ToolStripButton toolStripButtonPreferences;
        private System.Windows.Forms.ToolStripButton toolStripButtonUsbDevices;
        private System.Windows.Forms.ToolStripMenuItem exitToolStripMenuItem;
        private System.Windows.Forms.ToolStripButton toolStripButtonEdit;
        private System.Windows.Forms.TabControl tabControlMain;
        private System.Windows.Forms.TabPage tabPageRunStatus;
        private System.Windows.Forms.TabPage tabPageCode;
        private System.Windows.Forms.TabControl tabControlCodePages;
        private System.Windows.Forms.DataGridView dataGridViewClassicOutput;
        private System.Windows.Forms.RichTextBox richTextBoxStatusLine;
        private System.Windows.Forms.TabPage tabPageSpikes;
        public System.Windows.Forms.TabControl tabControlNeuronsOrUSV;
        private System.Windows.Forms.ContextMenuStrip contextMenuStripNeurons;
        private System.Windows.Forms.ToolStripMenuItem enableRecordingSpikesToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemUseAsReference;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemReferenceAllToGround;
        private System.Windows.Forms.ToolStripMenuItem showDiagnosticWindowToolStripMenuItem;
        public System.Windows.Forms.CheckBox checkBoxPauseScreen;
        private System.Windows.Forms.ToolStripMenuItem makeAllThresholdsLikeThisToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator2;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator3;
        private System.Windows.Forms.ToolStripMenuItem excludeChannelToolStripMenuItem;
        private System.Windows.Forms.SplitContainer splitContainerSpikes;
        private System.Windows.Forms.ToolStripMenuItem enableAllToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem disableAllToolStripMenuItem;
        private System.Windows.Forms.DataGridViewTextBoxColumn Box;
        private System.Windows.Forms.TabPage tabPageRasters;
        public System.Windows.Forms.TabControl tabControlRasters;
        private System.Windows.Forms.SplitContainer splitContainerRasters;
        public ControlRasters controlRasters;
        private System.Windows.Forms.ToolStripMenuItem saveEphysConfigurationToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem loadEphysConfigurationToolStripMenuItem;
        private System.Windows.Forms.CheckBox checkBoxKeepOnTop;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator4;
        private System.Windows.Forms.ContextMenuStrip contextMenuStripSortBoxes;
        private System.Windows.Forms.ToolStripMenuItem removeThisSortBoxToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem removeAllSortBoxesToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator5;
        private System.Windows.Forms.ToolStripMenuItem triggerAntidromicSpikesOnThisSortBoxToolStripMenuItem;
        private System.Windows.Forms.ToolStripButton toolStripButtonSendEvent;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemRecordAllFilteredSamples;
        private System.Windows.Forms.TabPage tabPageClusters;
        private System.Windows.Forms.SplitContainer splitContainerSorting;
        private ControlClusters controlClusters;
        public System.Windows.Forms.TabControl tabControlClusters;
        private System.Windows.Forms.ToolStripMenuItem restoreDefaultConfigurationToolStripMenuItem;
        private System.Windows.Forms.ComboBox comboBoxViewStyle;
        private System.Windows.Forms.TabPage tabPageInterspike;
        private System.Windows.Forms.SplitContainer splitContainerInterspike;
        private ControlInterspike controlInterspikes;
        private System.Windows.Forms.TabControl tabControlInterspike;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemClearOnePanelClusterDots;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator6;
        private System.Windows.Forms.TabPage tabPageFieldPotentials;
        private System.Windows.Forms.SplitContainer splitContainerFields;
        private ControlFieldPotentials controlFieldPotentials1;
        public System.Windows.Forms.TabControl tabControlFieldPotentials;
        private System.Windows.Forms.ToolStripButton toolStripButtonStartAcq;
        private System.Windows.Forms.ToolStripButton toolStripButtonStopAcq;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator7;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator8;
        private System.Windows.Forms.ContextMenuStrip contextMenuStripLFP;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemLFP_EnableLFP;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator9;
        private System.Windows.Forms.ToolStripButton toolStripButtonShowChannelManager;
        private System.Windows.Forms.ToolStripMenuItem registerProductToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem aboutNeuroPhysToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem advancedSetupToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem makeAllCursorsLikeThisToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem licenseUsingLocalhostServerToolStripMenuItem;
        private System.Windows.Forms.ToolStripMenuItem deleteALLSortBoxesFromALLChannelsToolStripMenuItem;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemMakeAllSortBoxesLikeThis;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator10;
        private System.Windows.Forms.Button buttonResetTiles;
        private System.Windows.Forms.ToolStripMenuItem basicSetupToolStripMenuItem1;
        private System.Windows.Forms.ToolStripMenuItem refreshPreamplifierToolStripMenuItem;
        private System.Windows.Forms.Button buttonGenerateGuiDelay;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemSetReferenceLFP;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemReferenceAllChannelsToGroundEEG;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator11;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemLoadOneStationConfig;
        private System.Windows.Forms.ToolStripMenuItem toolStripMenuItemSaveOneStationConfig;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator12;
        private System.Windows.Forms.Button buttonOpenConfigFolder;
        private System.Windows.Forms.Panel panelTopRightButtons;
        private System.Windows.Forms.ToolStripButton toolStripButtonShowDataFolder;
        private System.Windows.Forms.Panel panelTopBar;
        private System.Windows.Forms.Panel panelMainTabContainer;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator13;
        private System.Windows.Forms.ToolStripSeparator toolStripSeparator14;

        /// <summary>
        /// Pulls floating panels that now lie at or past the right or bottom edge back inside the
        /// resized container.
        /// </summary>
        private void panelMain_Resize(object sender, EventArgs e)
        {
            ReArrangePanels();
        }

        /// <summary>
        /// Must run before any view-style move, because MoveSingleControl depends on the wrappers
        /// and the paneled view built here. It records the border width between the form and the
        /// tab control, so the width at which the tab buttons fit can be recovered later.
        /// </summary>
        public void InitializePanels()
        {
            // need to save the initial window width where the tab buttons fit...
            tabControlBorderWidth = this.Width - tabControlMain.Width;

            controlPaneledView1 = new ControlPaneledView();
            this.panelMainTabContainer.Controls.Add(controlPaneledView1);
            controlPaneledView1.Dock = DockStyle.Fill;
            controlPaneledView1.Hide();

            // Each wrapper keeps a reference to its tab page's first control, so every tab page
            // must hold at least one control.
            mainTabTileArray = new PanelTabForm[tabControlMain.TabCount];
            
            // Starting layout is 4 columns over 2 rows. For example, with a 1200×800 container,
            // tab 5 is placed at (300 × (5 % 4), 400 × (5 / 4)) = (300, 400).
            int numCells = 4;
            int widthEach = this.panelMainTabContainer.Width / numCells;
            int heightEach = this.panelMainTabContainer.Height / 2;
            for (int i = 0; i < tabControlMain.TabCount; i++)
            {
                var tabPage = tabControlMain.TabPages[i];
                var panel = new PanelTabForm(tabPage.Controls[0]);
                mainTabTileArray[i] = panel;

                panel.TopLevel = false;
                panel.Visible = true;
                string s = tabControlMain.TabPages[i].Text;
                // Strips the leading five characters of titles beginning with "Show", that is the
                // word and the character after it, so "Show Rasters" becomes "Rasters".
                if (s.StartsWith("Show") && s.Length >= 5)
                    s = s.Remove(0, 5);
                panel.Text = s;
                panel.ShowIcon = false;
                panel.FormBorderStyle = FormBorderStyle.None;
                // Only the cluster and interspike pages are marked to leave the tab control and
                // dock into their own pane in paneled mode. Every other page, including run
                // status, code and spikes, stays a tab.
                if (tabPage != tabPageRunStatus && tabPage != tabPageCode && tabPage != tabPageSpikes)
                {
                    if (tabPage == tabPageClusters)
                    {
                        
                        panel.ExtractInPanelMode = true;
                        panel.HomePaneledContainer = controlPaneledView1.ClusterPanel;
                        panel.Dock = System.Windows.Forms.DockStyle.Fill;
                    }
                    else if (tabPage == tabPageInterspike)
                    {
                        panel.ExtractInPanelMode = true;
                        panel.HomePaneledContainer = controlPaneledView1.GetHistogramPanel();
                        panel.Dock = System.Windows.Forms.DockStyle.Fill;
                    }
                }

                // Closing a floating panel is cancelled unless the program is shutting down, so
                // the wrapper stays available for later layout changes.
                panel.FormClosing += floatingForm_FormClosing;
                panel.HomeTabPage = tabPage;
                panel.OriginalTabIndex = i;
                panel.Location = new System.Drawing.Point(widthEach * (i % numCells), heightEach * (i / numCells));
            }
        }

        /// <summary>
        /// Reparents the panel's control for the target style. In WinForms, adding a control to a
        /// new Controls collection removes it from its old parent, so each branch only needs to add
        /// the control where it belongs.
        /// </summary>
        private void MoveSingleControl(PanelTabForm panel, ViewStyle view)
        {
            var ctrl = panel.thisControl;
            var tabPage = panel.HomeTabPage;
            switch (view)
            {
                // The control moves into the panel, and the panel becomes a sizable, undocked
                // child of the main container.
                case ViewStyle.Floating:
                    panel.Controls.Add(ctrl);
                    panelMainTabContainer.Controls.Add(panel);
                    panel.Dock = System.Windows.Forms.DockStyle.None;
                    panel.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Sizable;
                    break;

                case ViewStyle.Paneled:
                    // Takes the panel out of the floating container in case the previous style was
                    // Floating.
                    if (panelMainTabContainer.Controls.Contains(panel))
                        panelMainTabContainer.Controls.Remove(panel);
                    // Extracted pages lose their tab, and the panel is docked to fill its assigned
                    // pane inside the paneled view.
                    if (panel.ExtractInPanelMode == true)
                    {
                        if (tabControlMain.TabPages.Contains(tabPage))
                        {
                            tabControlMain.TabPages.Remove(tabPage);
                        }
                        panel.Controls.Add(ctrl);
                        panel.FormBorderStyle = FormBorderStyle.None;
                        panel.HomePaneledContainer.Controls.Add(panel);

                        panel.Visible = true;
                        panel.Dock = System.Windows.Forms.DockStyle.Fill;
                    }
                    else
                    {
                        // TabPages.Add appends, so a page that was removed comes back at the end
                        // of the tab strip, in the order the panel array is walked.
                        if (!tabControlMain.TabPages.Contains(tabPage))
                            tabControlMain.TabPages.Add(tabPage);
                        tabPage.Controls.Add(ctrl);
                    }
                    break;

                // Returns every control to its own tab page, re-adding any page removed in paneled
                // mode.
                case ViewStyle.Tabbed:
                    if (panelMainTabContainer.Controls.Contains(panel))
                        panelMainTabContainer.Controls.Remove(panel);
                    if (!tabControlMain.TabPages.Contains(tabPage))
                        tabControlMain.TabPages.Add(tabPage);
                    tabPage.Controls.Add(ctrl);
                    break;
            }
        }

        /// <summary>
        /// Moves every panel first and only then tiles them, so tiling sees all the panels in the
        /// container.
        /// </summary>
        private void MovePanels(ViewStyle viewStyle, PanelTabForm[] panelArray)
        {
            foreach (var panel in panelArray)
                MoveSingleControl(panel, viewStyle);
            if (viewStyle == ViewStyle.Floating)
                this.ArrangePanels();
        }

        /// <summary>
        /// Returns at once when the style is unchanged. This also ends the re-entry caused by
        /// setting comboBoxViewStyle.SelectedIndex at the end, because currentViewStyle is already
        /// updated when the combo's change handler calls back in.
        /// </summary>
        public void SetViewStyle(ViewStyle newViewStyle)
        {
            if (newViewStyle == currentViewStyle)
                return;

            if (controlPaneledView1 == null)
                InitializePanels();

            switch (newViewStyle)
            {
                // In paneled mode, the tab control itself moves into the paneled view's tab pane,
                // next to the extracted cluster and interspike panes.
                case ViewStyle.Paneled:
                    MovePanels(newViewStyle, mainTabTileArray);
                    controlPaneledView1.GetTabPanel().Controls.Add(tabControlMain);
                    tabControlMain.Show();
                    controlPaneledView1.Show();
                    setFullScreenState(PanelGenericPlot.FullTabState.MakeFullTabUnchangeable);
                    buttonResetTiles.Visible = false;
                    break;

                case ViewStyle.Tabbed:
                    this.WindowState = System.Windows.Forms.FormWindowState.Normal;
                    // The selected tab is saved before pages are moved, because adding and
                    // removing pages can change the selection; run status is used when nothing was
                    // selected.
                    System.Windows.Forms.TabPage t = tabControlMain.SelectedTab;
                    if (t == null)
                        t = tabPageRunStatus;
                    MovePanels(newViewStyle, mainTabTileArray);
                    this.panelMainTabContainer.Controls.Add(tabControlMain);
                    tabControlMain.Show();
                    controlPaneledView1.Hide();
                    setFullScreenState(PanelGenericPlot.FullTabState.ExitFullTab);
                    tabControlMain.SelectedTab = t;
                    buttonResetTiles.Visible = false;
                    break;

                // The form is maximized so the tiled floating panels get the full screen, and the
                // reset-tiles button is shown only in this style.
                case ViewStyle.Floating:
                    this.WindowState = System.Windows.Forms.FormWindowState.Maximized;
                    MovePanels(newViewStyle, mainTabTileArray);
                    tabControlMain.Hide();
                    controlPaneledView1.Hide();
                    setFullScreenState(PanelGenericPlot.FullTabState.ExitFullTab);
                    buttonResetTiles.Visible = true;
                    break;

                default:
                    return;
            }
            // Updated before the combo box so the SelectedIndexChanged callback sees the new style
            // and returns early.
            currentViewStyle = newViewStyle;
            comboBoxViewStyle.SelectedIndex = (int)newViewStyle;

        }

        /// <summary>
        /// The combo box items must be in the same order as the ViewStyle enum values, because the
        /// index is cast straight to the enum.
        /// </summary>
        private void comboBoxViewStyle_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            this.SetViewStyle((ViewStyle)comboBoxViewStyle.SelectedIndex);
        }

        /// <summary>
        /// Applies the full-tab mode to every cluster and interspike plot grid, skipping a null
        /// array or null entries. Paneled mode locks the full-tab state, and the other styles leave
        /// full-tab mode.
        /// </summary>
        private void setFullScreenState(PanelGenericPlot.FullTabState s)
        {
            if (clusterPlotGridArray != null)
            {
                foreach (GridOfPanels<PanelClusterPlot> grid in clusterPlotGridArray)
                    if (grid != null)
                        grid.SetFullTabMode(s);
            }
            if (interspikePlotGridArray != null)
            {
                foreach (GridOfPanels<PanelInterspikePlot> grid in interspikePlotGridArray)
                    if (grid != null)
                        grid.SetFullTabMode(s);
            }
        }

        /// <summary>
        /// Tiles the floating panels only the first time, or after a reset; otherwise it only
        /// nudges them back into view.
        /// </summary>
        private void ArrangePanels()
        {
            if (havePanelsBeenTiled == true)
            {
                this.ReArrangePanels();
                return;
            }

            if (mainTabTileArray == null || mainTabTileArray.Length == 0)
                return;

            int i = 0;
            int numCells;
            // Uses 4 columns for more than 6 panels and 3 otherwise, over two rows. For example,
            // with 8 panels in a 1600×900 container, each panel is 400×450, and panel 5 lands at
            // (400 × 1, 450 × 1) = (400, 450).
            if (mainTabTileArray.Length > 6)
                numCells = 4;
            else
                numCells = 3;
            int widthEach = this.panelMainTabContainer.Width / numCells;
            int heightEach = this.panelMainTabContainer.Height / 2;
            foreach (var panel in mainTabTileArray)
            {
                panel.Location = new System.Drawing.Point(widthEach * (i % numCells), heightEach * (i / numCells));
                panel.Width = widthEach;
                panel.Height = heightEach;
                // Panels are restored to a normal, undocked, visible state so the explicit size
                // and location take effect.
                panel.WindowState = System.Windows.Forms.FormWindowState.Normal;
                panel.Dock = System.Windows.Forms.DockStyle.None;
                panel.Visible = true;
                i++;
            }
            havePanelsBeenTiled = true;
        }

        /// <summary>
        /// A panel whose left or top edge is within 20 px of the container's right or bottom edge,
        /// or past it, is moved so its far edge lines up with the container. For example, with a
        /// container width of 1000, a panel at x = 990 that is 300 wide moves to x = 700.
        /// </summary>
        private void ReArrangePanels()
        {
            if (mainTabTileArray == null || mainTabTileArray.Length == 0)
                return;

            foreach (var panel in mainTabTileArray)
            {
                bool isShifted = false;
                int x = panel.Location.X;
                int y = panel.Location.Y;
                if (x > panelMainTabContainer.Width - 20)
                {
                    x = panelMainTabContainer.Width - panel.Width;
                    isShifted = true;
                }
                if (y > panelMainTabContainer.Height - 20)
                {
                    y = panelMainTabContainer.Height - panel.Height;
                    isShifted = true;
                }

                if (isShifted)
                    panel.Location = new System.Drawing.Point(x, y);
            }
        }

        /// <summary>
        /// Cancelling the close keeps floating panels alive and owned by the main form; during
        /// shutdown the close is allowed.
        /// </summary>
        private void floatingForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (Program.ShuttingDown)
                return;
            // if the form is closing, don't close it.
            e.Cancel = true;
        }

        /// <summary>
        /// Clearing the flag makes ArrangePanels do a full grid layout instead of only clamping
        /// positions.
        /// </summary>
        private void buttonResetTiles_Click(object sender, EventArgs e)
        {
            havePanelsBeenTiled = false;
            ArrangePanels();
        }





        /// <summary>
        /// Run timer slice for both screen update and behavioral timing decisions.
        /// </summary>
        private void TimerTick(Object sender, EventArgs e)
        {
            if (Program.ShuttingDown)
                return;

            if (allowSliceTimer == false)
                return;

            // Set up so that if the CPU is too slow to keep up, the slice timer will intentionally skip ticks..
            // This that ensures good update of the output windows when the script is updating only infrequently.
            try
            {
                // The counter is raised inside the lock and lowered in the finally block, so every
                // return inside the try still lowers it.
                lock (this)
                {
                    timerSliceInstances++;
                    timerTickCalls++;

                    // Pending skips are used up one per tick before the overlap check.
                    if (ticksToSkip > 0)
                    {
                        ticksToSkip--;
                        return;
                    }
                    else if (timerSliceInstances > 1)
                    {
                        Program.AppendDiagnosticLogTextTimestamp("timer_Tick calls have overlapped. Will skip one tick.\n");
                        return; 
                    }
                    // When the check reports expiry, a message box is shown but the tick
                    // continues.
                    if (Program.AWSLicenseForm.CheckFreeVersionExpired(MasterClock.Elapsed))
                    {
                        MessageBox.Show("Free version is limited to " + (-1d).ToString() + " minutes of continuous running. Please close program and relaunch.");
                    }
                    // With no valid license and no free version, the tick stops here, so neither
                    // behavior nor graphics work runs.
                    if (Program.AWSLicenseForm.LicenseValid == false && Program.AWSLicenseForm.IsFreeVersion == false)
                    {
                        return;
                    }

                    Thread.CurrentThread.Priority = ThreadPriority.Highest;
                    double sliceTimerStartMilliseconds = MasterClock.MillisecondsSinceLaunch();
                    // The first tick, or the first after a reset, counts a gap of 0. After that,
                    // the gap is the time between tick starts: for example, starts at 1000.0 and
                    // 1016.5 give a sliceGap of 16.5 ms.
                    if (prevTimerTickStartMilliseconds <= 0)
                    {
                        sliceGap = 0;
                        prevTimerTickStartMilliseconds = sliceTimerStartMilliseconds;
                    }
                    else
                    {
                        sliceGap = (sliceTimerStartMilliseconds - prevTimerTickStartMilliseconds);
                        prevTimerTickStartMilliseconds = sliceTimerStartMilliseconds;
                        if (sliceGap > timerMaxTickGap)
                            timerMaxTickGap = sliceGap;
                        if (sliceGap > Constants.SLICE_GAP_WARNING_MILLISECONDS && Preferences.Get(Preferences.PreferenceBoolean.VerboseDiagnosticMode))
                            Program.AppendDiagnosticLogTextTimestamp("Slice gap " + sliceGap.ToString("F3") + "\n");
                    }

                    // All three totals grow by the same measured gap, so behavior timing, file
                    // flushing and graphics time advance together.
                    millisecondsSinceBehaviorSlice += sliceGap;
                    millisecondsSinceBehFileFlush += sliceGap;
                    timerTickMilliseconds += sliceGap;

                    if (millisecondsSinceBehaviorSlice >= Preferences.TTL_TickPeriodMilliseconds)
                    {
                        // The board for the selected chamber is looked up before the slice runs,
                        // so the slice duration can be stored against it afterwards.
                        ADBoard b = EventAggregatorPhys.daqManager.GetBoardFromBoxIndex(EventAggregatorPhys.SelectedEphysChamberIndex);

                        if (!Preferences.ShowNISkewNotSliceSkew && boards != null)
                        {
                            EventAggregatorPhys.daqManager.EphysData.StoreDiagnosticGlobal(sliceGap);
                        }
                        // A backlog over 50 ms is dropped instead of replayed. Otherwise the
                        // period is subtracted and the remainder carries over: with a 10 ms
                        // period, 13 ms accumulated leaves 3, while 60 ms accumulated resets to 0.
                        if (millisecondsSinceBehaviorSlice > 50)
                            millisecondsSinceBehaviorSlice = 0;
                        else
                            millisecondsSinceBehaviorSlice -= Preferences.TTL_TickPeriodMilliseconds;


                        TimerBehaviorSliceSynchronous();

                        if (boards != null && Preferences.Get(Preferences.PreferenceInteger.DiagnosticType) == (int)Preferences.DiagnosticType.TimerSliceDuration)
                        {
                            sliceDuration = MasterClock.MillisecondsSinceLaunch() - sliceTimerStartMilliseconds;
                            if (b != null)
                                EventAggregatorPhys.daqManager.EphysData.StoreDiagnosticBoard(b.deviceInstance, sliceDuration);
                        }

                        // Checked again after the synchronous slice, because shutdown or disabling
                        // may have started while it ran.
                        if (Program.ShuttingDown || allowSliceTimer == false)
                            return;

                        this.BeginInvoke(this.timerBehaviorSliceGuiDelegate);
                    }

                    try
                    {
                        // Copied to a local so the queued lambda uses this tick's total, not a
                        // value changed by later ticks.
                        var localTimeMilliseconds = timerTickMilliseconds;
                        BeginInvoke(
                            // timer tick doesn't seem to run reliably on the UI thread, but we take care of that..
                            new Action(() =>
                            {
                                if (Program.ShuttingDown || !allowSliceTimer)
                                    return;
                                TimerSliceEphysGraphics(localTimeMilliseconds);
                            }
                            )
                        );
                    }
                    catch {; }

                    // After a gap over one second, the baseline is cleared, so the next tick
                    // counts a gap of 0 instead of the time until then.
                    if (sliceGap > 1000)
                        prevTimerTickStartMilliseconds = 0;
                    return;
                }
            }
            finally
            {
                lock (this)
                {
                    timerSliceInstances--;
                }
            }
        }

        /// <summary>
        /// Hardware inputs are cached before any script is evaluated, and virtual lines are written
        /// to hardware after all scripts have run. If caching fails, a warning is logged and shown,
        /// and device-change handling is triggered.
        /// </summary>
        private void TimerBehaviorSliceSynchronous()
        {
            if (Scripts.Length > 0 && USB != null)
            {
                if (!USB.CacheAndMapHardwareInputs())
                {
                    Program.AppendDiagnosticLogTextTimestamp("Warning: One or more TTL devices is now inaccessible (was it unplugged?). Behavioral events may not be recorded.");
                    Program.ModelessWarnings("Warning: one or more USB devices is unplugged or inaccessible. Behavioral events may not be recorded until you reconnect the device.");
                    EventAggregatorPhys.OnTTL_DevicesChanged();
                }
            }

            double nowMilliseconds = MasterClock.MillisecondsSinceLaunch();
            // The first call only records the time; after that, the scan for new USB devices runs
            // when more than 250 ms have passed since the last scan.
            if (lastUsbCheck == 0)
                lastUsbCheck = nowMilliseconds;
            else if (nowMilliseconds - lastUsbCheck > 250)
            {
                lastUsbCheck = nowMilliseconds;
                if (USB != null && USB.FindNewDevices(newDeviceList, null) > 0)
                {
                    USB.AddNewDevices(ref newDeviceList);
                    EventAggregatorPhys.OnTTL_DevicesChanged();
                }
            }

            // The loop stops at the first null entry, and runners whose box index is greater than
            // Preferences.NumBoxes are skipped.
            foreach (ScriptRunner runner in Scripts)
            {
                if (runner == null)
                    break;
                int boxIndex = runner.RunEnvironment.ThisBoxIndex;
                if (boxIndex > Preferences.NumBoxes)
                    continue;
                // A pending load request marks the runner as loaded, so it is evaluated in this
                // same slice.
                if (runner.RunEnvironment.RequestLoadFlag.IsSet())
                    runner.RunEnvironment.LoadedAndNotStopped = true;

                if (runner.RunEnvironment.LoadedAndNotStopped)
                {
                    runner.RunEnvironment.UpdateOutputZKFlags();
                    // Writing digital input transitions, evaluating the script, handling stops and
                    // counting ticks all happen under the shared slice lock.
                    lock (Program.MsnSliceLockObject)
                    {
                        runner.RunEnvironment.PlxWriteDigitalInputTransitions(boxIndex);
                        if (runner.ProgramTreeRef != null)
                        {
                            // Evaluation is skipped once a stop has been requested. A failed
                            // evaluation requests a stop and shows its error if the message is not
                            // empty.
                            if (!runner.RunEnvironment.RequestStopFlag.PeekSet())
                            {
                                string errorMsg = "";
                                if (!runner.Eval(ref errorMsg))
                                {
                                    runner.RequestStop();
                                    if (errorMsg.Length > 0)
                                        Program.ModelessError(errorMsg);
                                }
                            }
                            // Handles stops requested both before this slice and by a failed
                            // evaluation just above, ending the session in the same slice.
                            if (runner.RunEnvironment.RequestStopFlag.IsSet())
                                runner.StopSession();
                        }
                        // Counted once per slice for every loaded runner, even when no program
                        // tree is attached.
                        runner.RunEnvironment.ElapsedSliceTicks++;
                    }
                } // is loaded and not stopped
            }


            if (Scripts.Length > 0 && USB != null)
                USB.WriteVirtualLinesToHardware();


            // Uses the same null-stop and box-range rules as the main loop, so only loaded,
            // running scripts flush their behavior files.
            if (millisecondsSinceBehFileFlush >= 10000)
            {
                millisecondsSinceBehFileFlush = 0;
                foreach (ScriptRunner runner in Scripts)
                {
                    if (runner == null)
                        break;
                    int boxIndex = runner.RunEnvironment.ThisBoxIndex;
                    if (boxIndex <= Preferences.NumBoxes && runner.RunEnvironment.LoadedAndNotStopped)
                        runner.RunEnvironment.BEHfile.FlushText();
                }
            }
        }

        /// <summary>
        /// Returns early unless the DLL is present. Otherwise it passes the native pointer and the
        /// name count from the DLL to the box's event-name table to parse.
        /// </summary>
        private void GetEventNamesFromDLL(int boxIndex)
        {
            if (!Program.HaveDLL)
                return;
            int numNames = 0;
            IntPtr namesCopiedFromDLL = DLL.GetEventNameList(boxIndex, ref numNames);
            Scripts[boxIndex].RunEnvironment.EventNames.SetEventNamesFromByteArray(numNames, namesCopiedFromDLL);
        }

        /// <summary>
        /// Does nothing until the checkbox grid exists.
        /// </summary>
        public void UpdateGridNumberOfInputsAndOutputs(int boxIndex, int numInputs, int numOutputs)
        {
            if (checkboxGrid != null)
            {
                checkboxGrid.SetNumInputsOutputs(boxIndex, numInputs, numOutputs);
            }
        }

    }
    
}
