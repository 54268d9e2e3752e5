/*
 * A WinForms side panel for local field potential plots, with a status box, time and voltage zoom
 * buttons and labels, a clear-plots button, and audio volume and mute controls. The constructor
 * subscribes to EventAggregatorPhys events. Init must run next: it builds an LfpGraphGrid around
 * this control and keeps its per-box grid array, which most other methods index by box (chamber)
 * index. Zoom clicks go to the LfpGraphGrid, and RefreshControl rebuilds label text and zoom
 * button states from the stored grid info. Audio runs both ways: user input raises
 * TriggerSetAudio, and AudioChanged events set the mute box back under a suspend flag.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using MiteVex.DataStructures;
using UserControl = System.Windows.Forms.UserControl;

namespace MiteVex
{
    using System.Drawing;

    /// <summary>
    /// Implements IControlGeneric. The plot grid comes from the LfpGraphGrid created in Init; this
    /// control drives it and mirrors its zoom state in labels and buttons.
    /// </summary>
    internal class ControlFieldPotentials : UserControl, IControlGeneric
    {
        /// <summary>
        /// Null until Init runs. The zoom click handlers and CleanUp test it before use.
        /// </summary>
        private LfpGraphGrid baseControl;
        /// <summary>
        /// One GridOfPanels per box index, copied from baseControl after its Init. It stays null
        /// before Init, and SetYLabelText, ClearLfpPlotsForSingleStation and the start/stop and
        /// clear handlers test for that.
        /// </summary>
        GridOfPanels<PanelLfpPlot>[] gridArrayRef;
        /// <summary>
        /// The highest magnification indices; both axes start at index 0.
        /// </summary>
        private const int LFP_X_MAG_MAX_INDEX = 4;
        /// <summary>
        /// The Y bound is also used as the volume track bar's TickFrequency in InitializeComponent.
        /// </summary>
        private const int LFP_Y_MAG_MAX_INDEX = 10;
        private IContainer components;
        public TextBox textBoxStatus;
        private Button buttonZoomOutVoltage;
        private Button buttonZoomInVoltage;
        public Button buttonResetZoom;
        private Label labelYZoom;
        private Label labelXscale;
        private Button buttonZoomOutTime;
        private Button buttonZoomInTime;
        public Button buttonResetTimeZoom;
        public Button buttonRestartPlot;
        public TrackBar trackBarVolume;
        public CheckBox checkBoxMute;
        /// <summary>
        /// Transparent marks that the parent colour is not yet captured; see
        /// trackBarSetAudioClippedWarning.
        /// </summary>
        private Color originalParentColor = Color.Transparent;

        public ControlFieldPotentials()
        {
            InitializeComponent();
            // Six handlers are attached after InitializeComponent, so every control they touch
            // already exists when an event arrives.
            EventAggregatorPhys.ClearHistogramAndScatterplots += EventAggregator_ClearStatistics;
            EventAggregatorPhys.StartedStoppedDaqInput += EventAggregator_StartedStoppedDaq;
            EventAggregatorPhys.ChangedSelectedEphysChannel += EventAggregatorPhys_ChangedSelectedEphysChannel;
            EventAggregatorPhys.AudioChanged += EventAggregator_AudioChanged;
            EventAggregatorPhys.AudioClipped += trackBarSetAudioClippedWarning;
            EventAggregatorPhys.UpdatedSupportedGainList += UpdatedSupportedGains;
        }

        /// <summary>
        /// Must run before any method that indexes gridArrayRef. The caller gets its array through
        /// the out parameter of LfpGraphGrid.Init, while this control keeps
        /// baseControl.gridArrayRef.
        /// </summary>
        public void Init(out GridOfPanels<PanelLfpPlot>[] gridArray, GraphGridSetupInfo setupInfo)
        {
            baseControl = new LfpGraphGrid(this);
            baseControl.Init(out gridArray, setupInfo);
            gridArrayRef = baseControl.gridArrayRef;
        }

        public void CleanUp()
        {
            // Does nothing if Init never ran.
            if (baseControl != null) baseControl.CleanUp();
        }

        public void UpdateStatusText(string t)
        {
            Program.ThreadSafeUpdateText(textBoxStatus, t);
        }

        private void UpdatedSupportedGains(int boxIndex)
        {
            // A gain list change refreshes only the Y label; the time label and the zoom buttons
            // are left as they are.
            SetYLabelText(boxIndex);
        }

        private void EventAggregatorPhys_ChangedSelectedEphysChannel(int ephysBoxIndex, int channel)
        {
            // Looks up the virtual unit for this box and channel in the DAQ manager's channel
            // configuration.
            VirtualUnitInfo vui = EventAggregatorPhys.daqManager.ChannelConfig
                .GetVirtualFromBoxIndex(ephysBoxIndex, channel);
            // With no virtual unit, the controls are left unchanged.
            if (vui == null)
                return;
            // Volume and mute are usable only for a unit that is neither disabled nor excluded.
            trackBarVolume.Enabled = checkBoxMute.Enabled = (vui.Disabled == false && vui.Exclude == false);
            RefreshControl(ephysBoxIndex);
        }

        private void EventAggregator_StartedStoppedDaq(bool state, int restartCount, int startBoxIndex, int endBoxIndex)
        {
            // The box range is inclusive. Only a start (state true) clears plots; a stop changes
            // nothing here.
            for (int i = startBoxIndex; i <= endBoxIndex; i++)
            {
                if (state)
                {
                    ClearLfpPlotsForSingleStation(i);
                    // The channel is read for the currently selected box, not for box i. An
                    // out-of-range value falls back to panel 0.
                    int channel = EventAggregatorPhys.GetSelectedChannelForCurrentBox();
                    // These checks keep the indexing below from throwing before Init, for a
                    // negative box, or for a box beyond the grid array.
                    if (i >= 0 && gridArrayRef != null && gridArrayRef.Length > i &&
                        gridArrayRef[i].PanelArray != null)
                    {
                        if (channel < 0 || channel >= gridArrayRef[i].PanelArray.Length)
                            channel = 0;
                        gridArrayRef[i].PanelArray[channel].SetBaseStatusText();
                    }

                    // Labels and zoom buttons reflect only the selected chamber.
                    if (i == EventAggregatorPhys.SelectedEphysChamberIndex)
                        RefreshControl(i);
                }
            }
        }

        private void EventAggregator_ClearStatistics(int boxIndex, int channel)
        {
            // clear statistics for current electrode only
            if (gridArrayRef == null)
                return;

            // Both indices must be valid for gridArrayRef and its PanelArray, because only a null
            // array is tested here.
            gridArrayRef[boxIndex].PanelArray[channel].InvalidateEraseRedraw();
        }

        /// <summary>
        /// Labels are set before the button states. The two button methods read the selected
        /// chamber's grid, not boxIndex, so callers pass the selected chamber.
        /// </summary>
        public void RefreshControl(int boxIndex)
        {
            SetYLabelText(boxIndex);
            SetXLabelText(boxIndex);
            SetZoomYButtonsEnabled();
            SetZoomXButtonsEnabled();
        }

        public void SetZoomXButtonsEnabled()
        {
            // Requires Init to have run and a selected chamber index that lies inside
            // gridArrayRef.
            GridInformation grid = gridArrayRef[EventAggregatorPhys.SelectedEphysChamberIndex].GridInfo;
            // The X index runs from 0 to LFP_X_MAG_MAX_INDEX. At 0 only zoom-in is enabled; at 4
            // only zoom-out is.
            buttonZoomOutTime.Enabled = grid.xMagnificationIndex != 0;
            buttonZoomInTime.Enabled = grid.xMagnificationIndex != LFP_X_MAG_MAX_INDEX;
        }

        public void SetZoomYButtonsEnabled()
        {
            // The Y index runs from 0 to LFP_Y_MAG_MAX_INDEX (10). At 0 only zoom-in is enabled,
            // and at 10 only zoom-out is.
            GridInformation grid = gridArrayRef[EventAggregatorPhys.SelectedEphysChamberIndex].GridInfo;
            buttonZoomOutVoltage.Enabled = grid.yMagnificationIndex != 0;
            buttonZoomInVoltage.Enabled = grid.yMagnificationIndex != LFP_Y_MAG_MAX_INDEX;
        }

        public void SetXLabelText(int boxIndex)
        {
            // Needs Init to have run; unlike SetYLabelText there is no null check on gridArrayRef.
            GridOfPanels<PanelLfpPlot> grid = gridArrayRef[boxIndex];
            // For example, a 25 s buffer at xMagnificationValue 2 shows "Time range: 12.5s".
            double tRange = (EventAggregatorPhys.boardList[boxIndex].LfpPlotBufferDurationSeconds / grid.GridInfo.xMagnificationValue);
            // tRange is computed on the calling thread, and only the label assignment is
            // marshalled through Program.ThreadSafe. The "0.0" format keeps one decimal.
            Program.ThreadSafe(this, () => { labelXscale.Text = "Time range: " + tRange.ToString("0.0") + "s"; });
            grid.UpdateStatusTextForSelectedPanel();
        }

        /// <summary>
        /// The vui argument is ignored.
        /// </summary>
        public void SetYLabelText(int boxIndex, VirtualUnitInfo vui)
        {
            SetYLabelText(boxIndex);
        }

        public void SetYLabelText(int boxIndex)
        {
            // Before Init this returns without touching the label or the status text.
            if (gridArrayRef == null) return;
            GridOfPanels<PanelLfpPlot> ep = gridArrayRef[boxIndex];
            // The range comes from the selected virtual unit, whatever boxIndex is.
            VirtualUnitInfo vui = EventAggregatorPhys.GetSelectedVirtualUnit();
            // vui must not be null here: VoltageRangeAtHeadstage is read without a check.
            double vRange = vui.VoltageRangeAtHeadstage;
            Program.ThreadSafe(this,
                () => {
                    // Half the range gives the ± span. For example, 0.01 V at yMagnificationValue
                    // 4 passes 0.00125 to FormatValue.
                    labelYZoom.Text = "Voltage range: ±" +
                                      Program.FormatValue(vRange / 2 / gridArrayRef[boxIndex].GridInfo
                                                              .yMagnificationValue, 1, false, false) + "V"
                        ;
                });
            // The panel status text is refreshed after the label update has been queued.
            ep.UpdateStatusTextForSelectedPanel();
        }

        private void buttonZoomInVoltage_Click(object sender, EventArgs e)
        {
            // Before Init there is no baseControl, so the zoom buttons do nothing.
            baseControl?.ZoomYIncremental(1, 0, LFP_Y_MAG_MAX_INDEX);
        }

        private void buttonZoomOutVoltage_Click(object sender, EventArgs e)
        {
            baseControl?.ZoomYIncremental(-1, 0, LFP_Y_MAG_MAX_INDEX);
        }

        private void buttonResetZoom_Click(object sender, EventArgs e)
        {
            // Resets voltage zoom through the grid. The button enable states are not recomputed
            // here.
            baseControl?.ResetYZoom();
        }

        private void buttonZoomInTime_Click(object sender, EventArgs e)
        {
            // Unlike the voltage buttons, both time step buttons also require a selected chamber
            // before calling ZoomXIncremental.
            if (baseControl == null) return;
            // Time zoom does nothing while no chamber is selected (index below 0).
            if (EventAggregatorPhys.SelectedEphysChamberIndex < 0) return;
            baseControl.ZoomXIncremental(1, 0f, LFP_X_MAG_MAX_INDEX);
        }

        private void buttonZoomOutTime_Click(object sender, EventArgs e)
        {
            if (baseControl == null) return;
            if (EventAggregatorPhys.SelectedEphysChamberIndex < 0) return;
            baseControl.ZoomXIncremental(-1, 0f, LFP_X_MAG_MAX_INDEX);
        }

        private void buttonResetTimeZoom_Click(object sender, EventArgs e)
        {
            // Passes 0 to CalculateSetZoomX. Unlike the time step buttons, it does not check for a
            // selected chamber.
            baseControl?.CalculateSetZoomX(0);
        }

        private void buttonRestartPlot_Click(object sender, EventArgs e)
        {
            // A negative selected index, meaning no chamber, is turned away by the guard in
            // ClearLfpPlotsForSingleStation.
            ClearLfpPlotsForSingleStation(EventAggregatorPhys.SelectedEphysChamberIndex);
        }

        public void ClearLfpPlotsForSingleStation(int boxIndex)
        {
            // Returns quietly for a negative index, before Init, past the end of the array, or for
            // a null grid slot.
            if (boxIndex < 0 || gridArrayRef == null || boxIndex >= gridArrayRef.Length ||
                gridArrayRef[boxIndex] == null)
                return;

            foreach (PanelLfpPlot plot in gridArrayRef[boxIndex].PanelArray)
            {
                // Each panel is reset with true and then invalidated, so the cleared state is
                // redrawn at once.
                plot.ResetPlot(true);
                plot.InvalidateEraseRedraw();
            }
        }


        private void checkBoxMute_CheckedChanged(object sender, EventArgs e)
        {
            // A ticked box means mute, so Checked maps to Off and unchecked to On.
            EventAggregatorPhys.TriggerSetAudio(
                checkBoxMute.Checked ? EventAggregatorPhys.AudioEnabledState.Off : EventAggregatorPhys.AudioEnabledState.On);
        }

        private void trackBarVolume_Scroll(object sender, EventArgs e)
        {
            // Scrolling always requests the On state together with the new volume.
            EventAggregatorPhys.TriggerSetAudio(EventAggregatorPhys.AudioEnabledState.On, volume: trackBarVolume.Value);
        }

        /// <summary>
        /// Used when an AudioChanged event updates the box, as opposed to a user click on it.
        /// </summary>
        private void SetCheckboxState(bool ischecked)
        {
            // Calls from other threads are re-posted with BeginInvoke and return at once, so the
            // box changes later on the UI thread.
            if (checkBoxMute.InvokeRequired)
            {
                BeginInvoke((Action)(() =>
                {
                    SetCheckboxState(ischecked);
                }));
                return;
            }
            // The flag is true only while Checked is assigned. CheckedChanged fires synchronously
            // inside that assignment, so the TriggerSetAudio call in checkBoxMute_CheckedChanged
            // runs with it set. Clearing it before the assignment would let that call run
            // unflagged.
            EventAggregatorPhys.SuspendAudioHandlerOnce = true;
            checkBoxMute.Checked = ischecked;
            EventAggregatorPhys.SuspendAudioHandlerOnce = false;
        }

        public void trackBarSetAudioClippedWarning(bool warning)
        {
            if (InvokeRequired)
            {
                // BeginInvoke throws when no window handle exists, so a clip warning raised before
                // the handle is created is dropped.
                if (!IsHandleCreated)
                    return;
                BeginInvoke((Action)(() =>
                {
                    trackBarSetAudioClippedWarning(warning);
                }));
                return;
            }
            // A muted monitor never shows the red clip warning.
            if (checkBoxMute.Checked)
                warning = false;

            // Transparent means the parent colour has not been captured yet. It is taken the first
            // time a parent exists. If the parent's own BackColor is Transparent, the slider
            // colour is never changed.
            if (originalParentColor == Color.Transparent && this.Parent != null)
            {
                originalParentColor = this.Parent.BackColor;
            }

            if (originalParentColor != Color.Transparent)
            {
                // Red marks clipping. Otherwise the slider takes back the parent's captured
                // colour.
                trackBarVolume.BackColor = warning ? Color.Red : originalParentColor;
            }
        }

        private void EventAggregator_AudioChanged(EventAggregatorPhys.AudioEnabledState state)
        {
            // Audio changes during shutdown are ignored.
            if (Program.ShuttingDown) return;
            // Off also clears the clip warning before muting, so a muted slider is not left red.
            switch (state)
            {
                case EventAggregatorPhys.AudioEnabledState.Off:
                    // Off clears the warning before ticking Mute. Any other state leaves the
                    // checkbox as it is.
                    trackBarSetAudioClippedWarning(false);
                    SetCheckboxState(true);
                    break;
                case EventAggregatorPhys.AudioEnabledState.On:
                    // On unticks Mute. The volume slider's value is left unchanged.
                    SetCheckboxState(false);
                    break;
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Disposes the components container if it was created, then lets the base class
            // release the rest.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds and positions the child controls and loads button images from the resource
        /// manager by key. BeginInit and EndInit on the track bar postpone its range checks until
        /// Maximum (100) and Value (30) are both set, and layout is suspended until every control
        /// has been added.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(ControlFieldPotentials));
            this.textBoxStatus = new TextBox();
            this.buttonZoomOutVoltage = new Button();
            this.buttonZoomInVoltage = new Button();
            this.buttonResetZoom = new Button();
            this.labelYZoom = new Label();
            this.labelXscale = new Label();
            this.buttonZoomOutTime = new Button();
            this.buttonZoomInTime = new Button();
            this.buttonResetTimeZoom = new Button();
            this.buttonRestartPlot = new Button();
            this.trackBarVolume = new TrackBar();
            this.checkBoxMute = new CheckBox();
            ((ISupportInitialize)(this.trackBarVolume)).BeginInit();
            SuspendLayout();
            //
            // textBoxStatus
            //
            this.textBoxStatus.Anchor =
                ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Bottom) | AnchorStyles.Left)
                                | AnchorStyles.Right));
            this.textBoxStatus.Location = new Point(3, 251);
            this.textBoxStatus.Margin = new Padding(3, 4, 3, 4);
            this.textBoxStatus.Multiline = true;
            this.textBoxStatus.Name = "textBoxStatus";
            this.textBoxStatus.ReadOnly = true;
            this.textBoxStatus.Size = new Size(159, 396);
            this.textBoxStatus.TabIndex = 16;
            //
            // buttonZoomOutVoltage
            //
            this.buttonZoomOutVoltage.AutoSize = true;
            this.buttonZoomOutVoltage.BackgroundImage =
                ((Image)(resources.GetObject("buttonZoomOutVoltage.BackgroundImage")));
            this.buttonZoomOutVoltage.BackgroundImageLayout = ImageLayout.Stretch;
            this.buttonZoomOutVoltage.FlatAppearance.BorderSize = 0;
            this.buttonZoomOutVoltage.FlatStyle = FlatStyle.Flat;
            this.buttonZoomOutVoltage.ForeColor = Color.Transparent;
            this.buttonZoomOutVoltage.Location = new Point(46, 104);
            this.buttonZoomOutVoltage.Margin = new Padding(3, 4, 3, 4);
            this.buttonZoomOutVoltage.Name = "buttonZoomOutVoltage";
            this.buttonZoomOutVoltage.Size = new Size(32, 32);
            this.buttonZoomOutVoltage.TabIndex = 26;
            this.buttonZoomOutVoltage.UseVisualStyleBackColor = true;
            this.buttonZoomOutVoltage.Click += new System.EventHandler(this.buttonZoomOutVoltage_Click);
            //
            // buttonZoomInVoltage
            //
            this.buttonZoomInVoltage.AutoSize = true;
            this.buttonZoomInVoltage.BackColor = Color.Transparent;
            this.buttonZoomInVoltage.BackgroundImage =
                ((Image)(resources.GetObject("buttonZoomInVoltage.BackgroundImage")));
            this.buttonZoomInVoltage.BackgroundImageLayout = ImageLayout.Stretch;
            this.buttonZoomInVoltage.FlatAppearance.BorderSize = 0;
            this.buttonZoomInVoltage.FlatStyle = FlatStyle.Flat;
            this.buttonZoomInVoltage.ForeColor = Color.Transparent;
            this.buttonZoomInVoltage.Location = new Point(9, 104);
            this.buttonZoomInVoltage.Margin = new Padding(3, 4, 3, 4);
            this.buttonZoomInVoltage.Name = "buttonZoomInVoltage";
            this.buttonZoomInVoltage.Size = new Size(32, 32);
            this.buttonZoomInVoltage.TabIndex = 25;
            this.buttonZoomInVoltage.UseVisualStyleBackColor = false;
            this.buttonZoomInVoltage.Click += new System.EventHandler(this.buttonZoomInVoltage_Click);
            //
            // buttonResetZoom
            //
            this.buttonResetZoom.AutoSize = true;
            this.buttonResetZoom.FlatStyle = FlatStyle.Flat;
            this.buttonResetZoom.Location = new Point(86, 100);
            this.buttonResetZoom.Margin = new Padding(3, 4, 3, 4);
            this.buttonResetZoom.Name = "buttonResetZoom";
            this.buttonResetZoom.Size = new Size(75, 44);
            this.buttonResetZoom.TabIndex = 24;
            this.buttonResetZoom.Text = "Reset zoom";
            this.buttonResetZoom.UseVisualStyleBackColor = true;
            this.buttonResetZoom.Click += new System.EventHandler(this.buttonResetZoom_Click);
            //
            // labelYZoom
            //
            this.labelYZoom.AutoSize = true;
            this.labelYZoom.Location = new Point(5, 79);
            this.labelYZoom.Name = "labelYZoom";
            this.labelYZoom.Size = new Size(80, 13);
            this.labelYZoom.TabIndex = 27;
            this.labelYZoom.Text = "Y-axis zoom: 1x";
            this.labelYZoom.TextAlign = ContentAlignment.MiddleLeft;
            //
            // labelXscale
            //
            this.labelXscale.AutoSize = true;
            this.labelXscale.Location = new Point(5, 12);
            this.labelXscale.Name = "labelXscale";
            this.labelXscale.Size = new Size(83, 13);
            this.labelXscale.TabIndex = 31;
            this.labelXscale.Text = "Time range: 25s";
            this.labelXscale.TextAlign = ContentAlignment.MiddleLeft;
            //
            // buttonZoomOutTime
            //
            this.buttonZoomOutTime.AutoSize = true;
            this.buttonZoomOutTime.BackgroundImage =
                ((Image)(resources.GetObject("buttonZoomOutTime.BackgroundImage")));
            this.buttonZoomOutTime.BackgroundImageLayout = ImageLayout.Stretch;
            this.buttonZoomOutTime.FlatAppearance.BorderSize = 0;
            this.buttonZoomOutTime.FlatStyle = FlatStyle.Flat;
            this.buttonZoomOutTime.ForeColor = Color.Transparent;
            this.buttonZoomOutTime.Location = new Point(46, 36);
            this.buttonZoomOutTime.Margin = new Padding(3, 4, 3, 4);
            this.buttonZoomOutTime.Name = "buttonZoomOutTime";
            this.buttonZoomOutTime.Size = new Size(32, 32);
            this.buttonZoomOutTime.TabIndex = 30;
            this.buttonZoomOutTime.UseVisualStyleBackColor = true;
            this.buttonZoomOutTime.Click += new System.EventHandler(this.buttonZoomOutTime_Click);
            //
            // buttonZoomInTime
            //
            this.buttonZoomInTime.AutoSize = true;
            this.buttonZoomInTime.BackColor = Color.Transparent;
            this.buttonZoomInTime.BackgroundImage =
                ((Image)(resources.GetObject("buttonZoomInTime.BackgroundImage")));
            this.buttonZoomInTime.BackgroundImageLayout = ImageLayout.Stretch;
            this.buttonZoomInTime.FlatAppearance.BorderSize = 0;
            this.buttonZoomInTime.FlatStyle = FlatStyle.Flat;
            this.buttonZoomInTime.ForeColor = Color.Transparent;
            this.buttonZoomInTime.Location = new Point(9, 36);
            this.buttonZoomInTime.Margin = new Padding(3, 4, 3, 4);
            this.buttonZoomInTime.Name = "buttonZoomInTime";
            this.buttonZoomInTime.Size = new Size(32, 32);
            this.buttonZoomInTime.TabIndex = 29;
            this.buttonZoomInTime.UseVisualStyleBackColor = false;
            this.buttonZoomInTime.Click += new System.EventHandler(this.buttonZoomInTime_Click);
            //
            // buttonResetTimeZoom
            //
            this.buttonResetTimeZoom.AutoSize = true;
            this.buttonResetTimeZoom.FlatStyle = FlatStyle.Flat;
            this.buttonResetTimeZoom.Location = new Point(86, 35);
            this.buttonResetTimeZoom.Margin = new Padding(3, 4, 3, 4);
            this.buttonResetTimeZoom.Name = "buttonResetTimeZoom";
            this.buttonResetTimeZoom.Size = new Size(75, 42);
            this.buttonResetTimeZoom.TabIndex = 28;
            this.buttonResetTimeZoom.Text = "Reset zoom";
            this.buttonResetTimeZoom.UseVisualStyleBackColor = true;
            this.buttonResetTimeZoom.Click += new System.EventHandler(this.buttonResetTimeZoom_Click);
            //
            // buttonRestartPlot
            //
            this.buttonRestartPlot.AutoSize = true;
            this.buttonRestartPlot.FlatStyle = FlatStyle.Flat;
            this.buttonRestartPlot.Location = new Point(3, 150);
            this.buttonRestartPlot.Margin = new Padding(3, 4, 3, 4);
            this.buttonRestartPlot.Name = "buttonRestartPlot";
            this.buttonRestartPlot.Size = new Size(158, 29);
            this.buttonRestartPlot.TabIndex = 34;
            this.buttonRestartPlot.Text = "Clear Plots";
            this.buttonRestartPlot.UseVisualStyleBackColor = true;
            this.buttonRestartPlot.Click += new System.EventHandler(this.buttonRestartPlot_Click);
            //
            // trackBarVolume
            //
            this.trackBarVolume.Anchor = ((AnchorStyles)(((AnchorStyles.Top | AnchorStyles.Left)
                                                          | AnchorStyles.Right)));
            this.trackBarVolume.AutoSize = false;
            this.trackBarVolume.Location = new Point(3, 209);
            this.trackBarVolume.Margin = new Padding(3, 4, 3, 4);
            this.trackBarVolume.Maximum = 100;
            this.trackBarVolume.Name = "trackBarVolume";
            this.trackBarVolume.Size = new Size(158, 45);
            this.trackBarVolume.TabIndex = 36;
            this.trackBarVolume.TickFrequency = LFP_Y_MAG_MAX_INDEX;
            this.trackBarVolume.Value = 30;
            this.trackBarVolume.Scroll += new System.EventHandler(this.trackBarVolume_Scroll);
            //
            // checkBoxMute
            //
            this.checkBoxMute.AutoSize = true;
            this.checkBoxMute.FlatStyle = FlatStyle.Flat;
            this.checkBoxMute.Location = new Point(3, 185);
            this.checkBoxMute.Margin = new Padding(3, 4, 3, 4);
            this.checkBoxMute.Name = "checkBoxMute";
            this.checkBoxMute.Size = new Size(77, 17);
            this.checkBoxMute.TabIndex = 35;
            this.checkBoxMute.Text = "Mute Audio";
            this.checkBoxMute.UseVisualStyleBackColor = true;
            this.checkBoxMute.CheckedChanged += new System.EventHandler(this.checkBoxMute_CheckedChanged);
            //
            // ControlFieldPotentials
            //
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            this.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Controls.Add(this.textBoxStatus);
            Controls.Add(this.trackBarVolume);
            Controls.Add(this.checkBoxMute);
            Controls.Add(this.buttonRestartPlot);
            Controls.Add(this.labelXscale);
            Controls.Add(this.buttonZoomOutTime);
            Controls.Add(this.buttonZoomInTime);
            Controls.Add(this.buttonResetTimeZoom);
            Controls.Add(this.labelYZoom);
            Controls.Add(this.buttonZoomOutVoltage);
            Controls.Add(this.buttonZoomInVoltage);
            Controls.Add(this.buttonResetZoom);
            Margin = new Padding(3, 4, 3, 4);
            MinimumSize = new Size(60, 0);
            Name = "ControlFieldPotentials";
            Size = new Size(164, 650);
            ((ISupportInitialize)(this.trackBarVolume)).EndInit();
            ResumeLayout(false);
            PerformLayout();

        }
    }

}
