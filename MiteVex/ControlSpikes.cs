using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using GalmevanLibrary;
using MiteVex.DataStructures;

namespace MiteVex
{
  /// <summary>
  /// Side panel holding the zoom, view, trodalness, grid, audio and auto-threshold controls for the
  /// selected ephys box. It delegates plotting state to a SpikeGraphGrid.
  /// </summary>
  class ControlSpikes : UserControl, IControlGeneric
  {
    public const Int32 MAX_EXTRA_ZOOM_BITS = 5; // the maximal number of zoom bits that the slider zoom can invert to 
    public const double ThresholdSweepMode = 0.24;

    // baseControl contains the elements from SpikeGraphs that can be used across windows, removing the need to duplicate elements into other windows
    private SpikeGraphGrid baseControl;
    private GridOfPanels<PanelSpikePlot>[] gridArrayRef;

    private IContainer components;
    private TextBox textBoxStatus;
    private Label labelTrodalness;
    public CheckBox checkBoxShowThresholded;
    public ComboBox comboBoxTrodalness;
    public CheckBox checkBoxMute;
    public TrackBar trackBarVolume;
    private Button buttonZoomInVoltage;
    private Button buttonZoomOutVoltage;
    public CheckBox checkBoxShowGrid;
    private Button buttonAutoThreshold;
    private Button buttonZoomOutTime;
    private Button buttonZoomInTime;
    public Button buttonResetZoomTime;
    public Label labelTimeRange;
    public Label labelZoomVoltage;
    public Button buttonResetZoomVoltage;

    bool notYetShowedThreshold = true;

    // nb: ControlSpikes designed to stacked on top of the spike controls
    // when the form style is changed from Waterfall to Paneled, the parent becomes the full-width grid container panel; the stuff stacked on top of the spike controls will become invisible due this swap
    // however on program startup, we want the buttons to display; to accomplish this, could hook the Load event and take note of the background color, but then the color of the parent panel at the moment of Load is bad, so instead we call a routine in which we set the background color from the constructor to be hopefully set to the right values when the Load() event is called    
    System.Drawing.Color originalParentColor = System.Drawing.Color.Transparent;

    public ControlSpikes()
    {
      InitializeComponent();
      checkBoxMute.Checked = true;
      comboBoxTrodalness.SelectedIndex = 0;

      EventAggregatorPhys.AudioClipped += trackBarSetAudioClippedWarning;
      EventAggregatorPhys.AudioChanged += EventAggregator_AudioChanged;

      EventAggregatorPhys.LoadedUnloadedSession += EventAggregatorPhys_StartedSession;
      EventAggregatorPhys.ChangedSelectedEphysChannel += EventAggregatorPhys_ChangedSelectedChannel;
      EventAggregatorPhys.StartedStoppedDaqInput += EventAggregatorPhys_StartedStoppedDaqInput;
      EventAggregatorPhys.UpdatedSupportedGainList += EventAggregatorPhys_UpdatedSupportedGainList;

      if ((originalParentColor == Color.Transparent) && (this.Parent != null))
        originalParentColor = this.Parent.BackColor;
    }

    /// <summary>
    /// A gain list change affects only its own box, so the range is that single index.
    /// </summary>
    private void EventAggregatorPhys_UpdatedSupportedGainList(int boxIndex)
    {
      Recalc_Y_Zoom(boxIndex, boxIndex);
    }



    /// <summary>
    /// Init must run before handlers that use baseControl or gridArrayRef. Audio starts Off here
    /// for box 0.
    /// </summary>
    public void Init(out GridOfPanels<PanelSpikePlot>[] gridArray, GraphGridSetupInfo setupInfo)
    {
      baseControl = new SpikeGraphGrid(this);
      baseControl.Init(out gridArray, setupInfo);
      this.gridArrayRef = baseControl.gridArrayRef;

      // set audio 'off'
      EventAggregatorPhys.TriggerSetAudio(EventAggregatorPhys.AudioEnabledState.Off, trackBarVolume.Value, 0, 0);

      SetZoomXButtonsEnabled();
    }

    /// <summary>
    /// called when use requests to close full program; disconnect internal events, etc.; this.dispose is called by external code after shutdown is done, finishing the job
    /// </summary>
    public void CleanUp()
    {
      // Does nothing if Init never ran.
      if (baseControl != null)
        baseControl.CleanUp();
    }

    private void EventAggregatorPhys_StartedStoppedDaqInput(bool State, int restartCount, int startBoxIndex, int endBoxIndex)
    {
      // is our viewing box part of new active group; if not, ignore 
      int viewingIndex = EventAggregatorPhys.SelectedEphysChamberIndex;
      // Start/stop of a box range that does not include the viewed box leaves this panel alone.
      if ((viewingIndex < startBoxIndex) || (viewingIndex > endBoxIndex))
        return;

      // Only a start triggers a y zoom recalculation.
      if (!State) // .. note that stopping should have zero effect on anything else here, but do it anyway
        return;

      Recalc_Y_Zoom(startBoxIndex, endBoxIndex);
    }



    /// <summary>
    /// The box range is inclusive. Default y zoom is reapplied only when
    /// useAmplifierOverheadForZoom is set, but the button states are refreshed either way.
    /// </summary>
    private void Recalc_Y_Zoom(int startBoxIndex, int endBoxIndex)
    {
      if ((baseControl != null) && (baseControl.useAmplifierOverheadForZoom))
      {
        for (int i = startBoxIndex; i <= endBoxIndex; i++)
          baseControl.SetDefaultYZoom(i, true);
      }
      UpdateX_Y_Zoom();
    }


    public void UpdateStatusText(string t)
    {
      Program.ThreadSafeUpdateText(textBoxStatus, t);
    }


    private void EventAggregatorPhys_ChangedSelectedChannel(int ephysBoxIndex, int channel)
    {
      // is our ephys chamber group (early 2020 this means one USB device; uh oh, should be 1 computer!) render Trodalness state; trackbar audio state; zoom state; thresholded state
      if (null == gridArrayRef)
        return;
      // The index is bounds- and null-checked before any per-box state is read.
      if ((ephysBoxIndex >= gridArrayRef.Length) || (null == gridArrayRef[ephysBoxIndex]))
        return;

      // This may raise comboBoxTrodalness_SelectedIndexChanged, which writes the same value back
      // and rearranges the panels. The stored value only matches an item if it prints as "1", "2"
      // or "4".
      comboBoxTrodalness.SelectedItem = EventAggregatorPhys.daqManager.ChannelConfig.Trodalness[ephysBoxIndex].ToString();

      // trigger x and y zoom control states to be updated, just in case
      UpdateX_Y_Zoom();

      // set audio and mute enabled chances
      VirtualUnitInfo thisV = EventAggregatorPhys.daqManager.ChannelConfig.GetVirtualFromBoxIndex(ephysBoxIndex, channel);
      // Without virtual unit info, the repaint and the audio update below are skipped and the
      // volume and mute enabled states are left as they were.
      if (null == thisV)
        return;
      // Volume and mute are usable only for channels that are neither disabled nor excluded.
      trackBarVolume.Enabled = checkBoxMute.Enabled = !thisV.Disabled && !thisV.Exclude;

      // repaint the whole grid
      gridArrayRef[ephysBoxIndex].InvalidateEraseRedrawAll();
      gridArrayRef[ephysBoxIndex].UpdateStatusTextForSelectedPanel();

      // trigger the audio to start (or the remote slave code to make it match)
      EventAggregatorPhys.TriggerSetAudio(EventAggregatorPhys.AudioEnabledState.NoChange, trackBarVolume.Value, ephysBoxIndex, -1);
    }


    /// <summary>
    /// update the "y" zoom buttons enabled states
    /// </summary>
    private void UpdateX_Y_Zoom()
    {
      // don't call if upon closing the program
      if ((gridArrayRef == null) || (EventAggregatorPhys.SelectedEphysChamberIndex >= gridArrayRef.Length))
        return;

      GridInformation gridinfo = gridArrayRef[EventAggregatorPhys.SelectedEphysChamberIndex].GridInfo;
      baseControl.CalculateSetZoomX(gridinfo.xMagnificationIndex); // probably redundant
      baseControl.CalculateSetZoomY(gridinfo.yMagnificationIndex); // probably redundant

      // set the arrow+/- enabled states
      SetZoomXButtonsEnabled();
      SetZoomYButtonsEnabled();
    }

    public void SetZoomXButtonsEnabled()
    {
      if (EventAggregatorPhys.SelectedEphysChamberIndex < 0)
        return;

      GridInformation gridinfo = gridArrayRef[EventAggregatorPhys.SelectedEphysChamberIndex].GridInfo;

      if (checkBoxShowThresholded.Checked)
      {
        // In thresholded mode all three time-zoom buttons are disabled, and the range checks below
        // are skipped.
        buttonZoomInTime.Enabled = buttonZoomOutTime.Enabled = false; // the x-zoom buttons get easily confused while peaks occur with temporary very large x-zoom & xposition to align to the threshold at zero ms; instead disable the buttons if zoom buttons
        buttonResetZoomTime.Enabled = false;
        return;
      }
      else
        buttonResetZoomTime.Enabled = true;

      // An index below the minimum is replaced by the default and applied before the button states
      // are derived from it.
      if (gridinfo.xMagnificationIndex < baseControl.MinXZoomIndex) // check for illegal values & correct (this can happen if control is loaded with the wrong # of elements; the xMagnification can come form the Settings.ini shared with 2020 system, which has a wider time range)
      {
        gridinfo.xMagnificationIndex = baseControl.DefaultXZoomIndex;
        baseControl.CalculateSetZoomX(baseControl.DefaultXZoomIndex);
      }

      // A lower x index means a shorter time window. The legal range is MinXZoomIndex to
      // SpikeTimeRangeValues.Length - 1, and zoom in steps the index down.
      buttonZoomInTime.Enabled = gridinfo.xMagnificationIndex > baseControl.MinXZoomIndex;
      buttonZoomOutTime.Enabled = gridinfo.xMagnificationIndex < baseControl.SpikeTimeRangeValues.Length - 1;
    }

    public void SetZoomYButtonsEnabled()
    {
      GridInformation gridinfo = gridArrayRef[EventAggregatorPhys.SelectedEphysChamberIndex].GridInfo;

      // Zoom out stops at index 0 and zoom in stops at MaxYZoomIndex, matching the limits passed
      // to ZoomYIncremental.
      buttonZoomOutVoltage.Enabled = gridinfo.yMagnificationIndex != 0;
      buttonZoomInVoltage.Enabled = gridinfo.yMagnificationIndex != MaxYZoomIndex;
    }

    void EventAggregatorPhys_StartedSession(bool started, int boxIndex)
    {

    }


    /// <summary>
    /// audio on and off
    /// </summary>
    /// <param name="state"></param>
    void EventAggregator_AudioChanged(EventAggregatorPhys.AudioEnabledState state)
    {
      // audio changed from some external object; did audio stop?
      if (Program.ShuttingDown)
        return; // if program is shutting down, do nothing

      // NoChange and other states leave the mute checkbox as it is. Off also clears the clipping
      // warning.
      if (state == EventAggregatorPhys.AudioEnabledState.Off)
      {
        trackBarSetAudioClippedWarning(false);
        SetCheckboxState(true);
      }
      else if (state == EventAggregatorPhys.AudioEnabledState.On)
      {
        SetCheckboxState(false);
      }

    }



    private void SetCheckboxState(bool ischecked)
    {
      // AudioChanged may arrive off the UI thread. BeginInvoke queues the call and returns at
      // once, so the checkbox has not changed yet when this method returns.
      if (checkBoxMute.InvokeRequired)
      {
        this.BeginInvoke((Action)(() => { SetCheckboxState(ischecked); }));
        return;
      }

      // Setting Checked raises CheckedChanged synchronously, so checkBoxMuteAudio_CheckedChanged
      // runs while this flag is raised. It is lowered right after, so only this programmatic
      // change sees it and later user clicks do not.
      EventAggregatorPhys.SuspendAudioHandlerOnce = true;
      checkBoxMute.Checked = ischecked;
      EventAggregatorPhys.SuspendAudioHandlerOnce = false;
    }




    #region Y-Axis
    private void buttonResetZoomVoltage_Click(object sender, EventArgs e)
    {

      int ephysBoxIndex = EventAggregatorPhys.SelectedEphysChamberIndex;
      baseControl.ResetYZoom();
      gridArrayRef[ephysBoxIndex].UpdateStatusTextForSelectedPanel();
      SetZoomYButtonsEnabled();
    }


    /// <summary>
    /// change the setting label value related to the voltage plot range associated with the selected plot (not trigger class instance)
    /// </summary>
    /// <param name="boxIndex"></param>
    public void SetYLabelText(int boxIndex, VirtualUnitInfo vui)
    {
      if ((gridArrayRef == null) || (gridArrayRef.Length <= boxIndex) || (gridArrayRef[boxIndex] == null))
        return;

      double txt_AbsMaxVoltage = vui.VoltageRangeAtHeadstage;
      BeginInvoke((Action)(() =>
      {
        // The grid is checked again inside the queued call because it may be replaced or emptied
        // between queueing and running.
        if ((gridArrayRef == null) || (gridArrayRef.Length <= boxIndex) || (gridArrayRef[boxIndex] == null))
          return; // the grid array can be null when the Control Spikes group is w/o any active USB content - this getting called in callback from daqmxmanager!
        // Half the headstage range is shown as ±, divided by the magnification. For example, a
        // 0.01 range at magnification 4 gives ±0.00125.
        labelZoomVoltage.Text = "Voltage range: ±" + Program.FormatValue(txt_AbsMaxVoltage / 2 / (gridArrayRef[boxIndex].GridInfo.yMagnificationValue), 1, false, false) + "V";
      }));
    }
    #endregion // y-axis

    #region X-axis
    public void SetXLabelText(int boxIndex) // called when magnification factor x-value changes
    {
      if ((gridArrayRef == null) || (gridArrayRef.Length <= boxIndex) || (gridArrayRef[boxIndex] == null))
        return; // doesn't exist

      // setting time range label
      double WindowStartTime, WindowEndTime;
      if (checkBoxShowThresholded.Checked)
      {
        // In thresholded mode the window is aligned so the threshold crossing is at zero. For
        // example, spike 0.002 s with pre-spike 0.0005 s gives -0.0005 s to 0.0015 s.
        WindowStartTime = 0 - EventAggregatorPhys.boardList[boxIndex].GetPreSpikeDurationSeconds();
        WindowEndTime = EventAggregatorPhys.boardList[boxIndex].GetSpikeDurationSeconds() - EventAggregatorPhys.boardList[boxIndex].GetPreSpikeDurationSeconds();
      }
      else
      {
        WindowStartTime = 0;
        // In sweep mode the window is the plot buffer shortened by the x magnification. For
        // example, 2 s at magnification 4 gives 0.5 s.
        WindowEndTime = EventAggregatorPhys.boardList[boxIndex].GetPlotBufferDurationSeconds() / gridArrayRef[boxIndex].GridInfo.xMagnificationValue;
      }

      if (checkBoxShowThresholded.Checked)
        labelTimeRange.Text = "Time: " + Program.FormatValue(WindowStartTime, 0) + "s to " + Program.FormatValue(WindowEndTime, 0) + "s";
      else
      {
        // sweeping mode
        if ((WindowEndTime > 0.05) && (WindowEndTime < 1))
          WindowEndTime = Math.Round(WindowEndTime * 100) / 100; // if 190 (0.19) show 0.19 not 0.20

        Program.ThreadSafe(this, () => { labelTimeRange.Text = "Time range: 0 to " + Program.FormatValue(WindowEndTime, 0) + "s"; });
      }
    }

    /// <summary>
    /// change this window to suit spikes or not; if spikes, shows the spike panels on the side
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void checkBoxShowThresholded_CheckedChanged(object sender, EventArgs e)
    {
      int ephysBoxIndex = EventAggregatorPhys.SelectedEphysChamberIndex;
      if ((ephysBoxIndex < 0) || (baseControl.gridArrayRef == null))
        return;

      if (checkBoxShowThresholded.Checked && notYetShowedThreshold)
      {
        notYetShowedThreshold = false;
        // The switch to Paneled view happens only on the first check, guarded by
        // notYetShowedThreshold. DoEvents pumps pending messages so the view change is processed
        // before the notice box. Other handlers may run re-entrantly here.
        bool hasSwitchedToPanelMode = EventAggregatorPhys.SetViewStyle(FormMain.ViewStyle.Paneled);
        Application.DoEvents();
        if (hasSwitchedToPanelMode)
          Tools.ModelessMessageBox("Window has switched to \"Paneled\" mode, which makes spike sorting tools visible (cluster and ISI plots).\r\n\r\nTo revert back, use drop-down menu at upper right", 4000);
      }

      if (null == gridArrayRef[ephysBoxIndex])
        return; // occurs if audiocard is disabled

      baseControl.gridArrayRef[ephysBoxIndex].InvalidateEraseRedrawAll();
      baseControl.gridArrayRef[ephysBoxIndex].UpdateStatusTextForSelectedPanel();
      
      SetZoomXButtonsEnabled();
    }

    #endregion // x-axis

    #region misc controls and graphics routines

    /// <summary>
    /// sets volume down cue on
    /// </summary>
    /// <param name="warning"></param>
    public void trackBarSetAudioClippedWarning(bool warning)
    {
      if (InvokeRequired)
      {
        // BeginInvoke needs a window handle. Without one (e.g. during shutdown) the warning is
        // dropped instead of being queued.
        if (!IsHandleCreated) // possible when trying to close app
          return;

        BeginInvoke((Action)(() => { trackBarSetAudioClippedWarning(warning); }));
        return;
      }

      // warning not needed while muted
      if (checkBoxMute.Checked)
        warning = false;

      // Transparent means the parent colour is not known yet. The capture is retried on every call
      // because the parent can change when the panel layout changes.
      if ((originalParentColor == Color.Transparent) && (this.Parent != null))
        originalParentColor = this.Parent.BackColor; // if the parent changes because we go from 4 panels to 16 panels, we can update this color here

      // set the warning color, but only if the original parent color is known, which depends on the program's redraw state
      if (originalParentColor != Color.Transparent)
        trackBarVolume.BackColor = warning ? Color.Red : originalParentColor; // stopped being clipped
    }

    #endregion // misc controls and graphics routines


    #region Misc Event Handlers

    /// <summary>
    /// The y zoom index runs from 0 to DefaultZoomIndex + MAX_EXTRA_ZOOM_BITS for the selected box.
    /// For example, default 3 gives a maximum of 8.
    /// </summary>
    private int MaxYZoomIndex
    {
      get { return MAX_EXTRA_ZOOM_BITS + baseControl.gridArrayRef[EventAggregatorPhys.SelectedEphysChamberIndex].GridInfo.DefaultZoomIndex; }
    }


    /// <summary>
    /// audio voume changed
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void trackBarVolume_Scroll(object sender, EventArgs e)
    {
      // Moving the slider requests the On state, not NoChange.
      EventAggregatorPhys.TriggerSetAudio(EventAggregatorPhys.AudioEnabledState.On, trackBarVolume.Value);
    }

    /// <summary>
    /// reset x zoom
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void buttonResetZoomTime_Click(object sender, EventArgs e)
    {
      baseControl.CalculateSetZoomX(baseControl.DefaultXZoomIndex);
      SetZoomXButtonsEnabled();
    }

    /// <summary>
    /// zoom in on y axis
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void buttonZoomInVoltage_Click(object sender, EventArgs e)
    {
      // +1 steps toward MaxYZoomIndex, and -1 below steps toward 0.
      baseControl.ZoomYIncremental(1, 0, MaxYZoomIndex);
    }

    /// <summary>
    /// zoom out on y axis
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void buttonZoomOutVoltage_Click(object sender, EventArgs e)
    {
      baseControl.ZoomYIncremental(-1, 0, MaxYZoomIndex);
    }
    #endregion


    #region Tooltips
    private void checkBoxMuteAudio_CheckedChanged(object sender, EventArgs e)
    {
      EventAggregatorPhys.TriggerSetAudio(checkBoxMute.Checked ? EventAggregatorPhys.AudioEnabledState.Off : EventAggregatorPhys.AudioEnabledState.On);
    }

    private void checkBoxShowThresholded_MouseHover(object sender, EventArgs e)
    {
      baseControl.toolTip.Show("If checked, will only show signals that exceed spike threshold", (IWin32Window)sender, 50, 20, 5000);
    }

    private void _MouseLeave(object sender, EventArgs e)
    {
      baseControl.toolTip.Hide((IWin32Window)sender);
    }

    private void checkBoxShowGrid_CheckedChanged(object sender, EventArgs e)
    {
      int ephysBoxIndex = EventAggregatorPhys.SelectedEphysChamberIndex;
      if ((ephysBoxIndex < 0) || (baseControl.gridArrayRef == null))
        return;

      gridArrayRef[ephysBoxIndex].InvalidateEraseRedrawAll();
      gridArrayRef[ephysBoxIndex].UpdateStatusTextForSelectedPanel();
    }

    private void comboBoxTrodalness_SelectedIndexChanged(object sender, EventArgs e)
    {
      int ephysBoxIndex = EventAggregatorPhys.SelectedEphysChamberIndex;
      if ((ephysBoxIndex < 0) || (gridArrayRef == null))
        return;

      short newTrodalness;
      // With no selection the cast yields null, TryParse fails and nothing is written.
      if (short.TryParse((string)comboBoxTrodalness.SelectedItem, out newTrodalness))
      {
        EventAggregatorPhys.daqManager.ChannelConfig.Trodalness[ephysBoxIndex] = newTrodalness;
        EventAggregatorPhys.TriggerRearrangePanels(ephysBoxIndex, EventAggregatorPhys.SelectedChannel[ephysBoxIndex]);
      }
    }

    /// <summary>
    /// Causes next plot update to recalculate Y-scale for all panels (measured in advance from psth buffering constructin process)
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void buttonAutoThreshold_MouseDown(object sender, MouseEventArgs e)
    {
      EventAggregatorPhys.AutoThresholdEnabled = true;
      // The colour is captured on every press so MouseUp restores whatever was shown before this
      // press.
      originalButtonColor = buttonAutoThreshold.ForeColor;
      buttonAutoThreshold.ForeColor = Color.Red;
      // Redraw is forced only when the x magnification is below 1.
      if ((gridArrayRef != null) && (gridArrayRef[EventAggregatorPhys.SelectedEphysChamberIndex].GridInfo.xMagnificationValue < 1)) // we need to poke redraw routine when user button is released since the release would normally not trigger a redraw, if while buffering; a bit hackish!
        gridArrayRef[EventAggregatorPhys.SelectedEphysChamberIndex].InvalidateEraseRedrawAll();
    }

    private void buttonAutoThreshold_MouseUp(object sender, MouseEventArgs e)
    {
      // On release the calculator of every activated channel that has virtual unit info is reset,
      // across all boxes, so each hold starts from a reset state.
      EventAggregatorPhys.AutoThresholdEnabled = false;
      buttonAutoThreshold.ForeColor = originalButtonColor;

      // and fully invalidate the y-zoom of spikes setting
      if ((gridArrayRef != null) && (gridArrayRef.Length > 0))
      {
        DaqManager daqm = EventAggregatorPhys.daqManager;
        // MaxAvailableBoxIndexOneBased is used as an exclusive upper bound, so indices run 0 to
        // that value - 1. Empty slots are skipped.
        for (int boxIndex = 0; boxIndex < daqm.MaxAvailableBoxIndexOneBased; boxIndex++) // key methods, and order of structs: daqm.DaqInstancesInUse[boxIndex].EphysBuffers.Ch[ephysChannelIndex].AutoThresholdCalculator.Reset(); 
        {
          ADBoard thisBoard = daqm.DaqInstancesInUse[boxIndex];

          if (null != thisBoard)
          {
            int numChansToBuffer = thisBoard.GetNumActivatedChannelsInStation;
            for (int ephysChannelIndex = 0; ephysChannelIndex < numChansToBuffer; ephysChannelIndex++)
            {
              ChannelRawData cd = daqm.EphysData[boxIndex, ephysChannelIndex];
              VirtualUnitInfo thisV = daqm.ChannelConfig.GetVirtualFromBoxIndex(boxIndex, ephysChannelIndex);
              if (null != thisV)
                cd.AutoThresholdCalculator.Reset();
            }
          }

        }
      }

      // if in time-locked to spikes mode, will need to redraw time-locked window, else it might remain displayed as "inactive"
      if ((gridArrayRef != null) && (gridArrayRef[EventAggregatorPhys.SelectedEphysChamberIndex].GridInfo.xMagnificationValue < 1))
        gridArrayRef[EventAggregatorPhys.SelectedEphysChamberIndex].InvalidateEraseRedrawAll();


    }

    private void buttonAutoThreshold_MouseHover(object sender, EventArgs e)
    {
      baseControl.toolTip.Show("Click and HOLD this button for a few seconds to automatically calculate thresholds for all plots", (IWin32Window)sender, 50, 20, 5000);
    }

    private void buttonAutoThreshold_Click(object sender, EventArgs e)
    {

    }

    /// <summary>
    /// color of the auto threshold buttons typical
    /// </summary>
    Color originalButtonColor = SystemColors.ButtonFace;

    /// <summary>
    /// zoom in on x axis
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void buttonZoomInTime_Click(object sender, EventArgs e)
    {
      // Button states are recomputed after each step, because the index may now sit at either
      // limit.
      baseControl.ZoomXIncremental(-1, baseControl.MinXZoomIndex, baseControl.SpikeTimeRangeValues.Length - 1);
      SetZoomXButtonsEnabled();
    }

    /// <summary>
    /// zoom out on x axis
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void buttonZoomOutTime_Click(object sender, EventArgs e)
    {
      baseControl.ZoomXIncremental(1, baseControl.MinXZoomIndex, baseControl.SpikeTimeRangeValues.Length - 1);
      SetZoomXButtonsEnabled();
    }
    #endregion // Tooltips





    #region Windows Form Designer generated code

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ControlSpikes));
      this.checkBoxShowThresholded = new System.Windows.Forms.CheckBox();
      this.textBoxStatus = new System.Windows.Forms.TextBox();
      this.comboBoxTrodalness = new System.Windows.Forms.ComboBox();
      this.labelTrodalness = new System.Windows.Forms.Label();
      this.checkBoxMute = new System.Windows.Forms.CheckBox();
      this.trackBarVolume = new System.Windows.Forms.TrackBar();
      this.labelZoomVoltage = new System.Windows.Forms.Label();
      this.buttonZoomInVoltage = new System.Windows.Forms.Button();
      this.buttonZoomOutVoltage = new System.Windows.Forms.Button();
      this.checkBoxShowGrid = new System.Windows.Forms.CheckBox();
      this.buttonAutoThreshold = new System.Windows.Forms.Button();
      this.buttonZoomOutTime = new System.Windows.Forms.Button();
      this.buttonZoomInTime = new System.Windows.Forms.Button();
      this.buttonResetZoomTime = new System.Windows.Forms.Button();
      this.labelTimeRange = new System.Windows.Forms.Label();
      this.buttonResetZoomVoltage = new System.Windows.Forms.Button();
      ((System.ComponentModel.ISupportInitialize)(this.trackBarVolume)).BeginInit();
      this.SuspendLayout();
      // 
      // checkBoxShowThresholded
      // 
      this.checkBoxShowThresholded.AutoSize = true;
      this.checkBoxShowThresholded.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
      this.checkBoxShowThresholded.Location = new System.Drawing.Point(3, 3);
      this.checkBoxShowThresholded.Name = "checkBoxShowThresholded";
      this.checkBoxShowThresholded.Size = new System.Drawing.Size(108, 17);
      this.checkBoxShowThresholded.TabIndex = 14;
      this.checkBoxShowThresholded.Text = "Show thresholded";
      this.checkBoxShowThresholded.UseVisualStyleBackColor = true;
      this.checkBoxShowThresholded.CheckedChanged += new System.EventHandler(this.checkBoxShowThresholded_CheckedChanged);
      this.checkBoxShowThresholded.MouseLeave += new System.EventHandler(this._MouseLeave);
      this.checkBoxShowThresholded.MouseHover += new System.EventHandler(this.checkBoxShowThresholded_MouseHover);
      // 
      // textBoxStatus
      // 
      this.textBoxStatus.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
      this.textBoxStatus.Location = new System.Drawing.Point(3, 272);
      this.textBoxStatus.Multiline = true;
      this.textBoxStatus.Name = "textBoxStatus";
      this.textBoxStatus.ReadOnly = true;
      this.textBoxStatus.Size = new System.Drawing.Size(144, 375);
      this.textBoxStatus.TabIndex = 16;
      // 
      // comboBoxTrodalness
      // 
      this.comboBoxTrodalness.DisplayMember = "1";
      this.comboBoxTrodalness.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
      this.comboBoxTrodalness.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
      this.comboBoxTrodalness.FormattingEnabled = true;
      this.comboBoxTrodalness.Items.AddRange(new object[] {
            "1",
            "2",
            "4"});
      this.comboBoxTrodalness.Location = new System.Drawing.Point(3, 38);
      this.comboBoxTrodalness.Name = "comboBoxTrodalness";
      this.comboBoxTrodalness.Size = new System.Drawing.Size(41, 21);
      this.comboBoxTrodalness.TabIndex = 17;
      this.comboBoxTrodalness.SelectedIndexChanged += new System.EventHandler(this.comboBoxTrodalness_SelectedIndexChanged);
      // 
      // labelTrodalness
      // 
      this.labelTrodalness.AutoSize = true;
      this.labelTrodalness.Location = new System.Drawing.Point(50, 40);
      this.labelTrodalness.Name = "labelTrodalness";
      this.labelTrodalness.Size = new System.Drawing.Size(59, 13);
      this.labelTrodalness.TabIndex = 18;
      this.labelTrodalness.Text = "Trodalness";
      // 
      // checkBoxMute
      // 
      this.checkBoxMute.AutoSize = true;
      this.checkBoxMute.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
      this.checkBoxMute.Location = new System.Drawing.Point(3, 186);
      this.checkBoxMute.Name = "checkBoxMute";
      this.checkBoxMute.Size = new System.Drawing.Size(77, 17);
      this.checkBoxMute.TabIndex = 19;
      this.checkBoxMute.Text = "Mute Audio";
      this.checkBoxMute.UseVisualStyleBackColor = true;
      this.checkBoxMute.CheckedChanged += new System.EventHandler(this.checkBoxMuteAudio_CheckedChanged);
      // 
      // trackBarVolume
      // 
      this.trackBarVolume.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
      this.trackBarVolume.AutoSize = false;
      this.trackBarVolume.Location = new System.Drawing.Point(1, 207);
      this.trackBarVolume.Maximum = 100;
      this.trackBarVolume.Name = "trackBarVolume";
      this.trackBarVolume.Size = new System.Drawing.Size(145, 45);
      this.trackBarVolume.TabIndex = 20;
      this.trackBarVolume.TickFrequency = 10;
      this.trackBarVolume.Value = 30;
      this.trackBarVolume.Scroll += new System.EventHandler(this.trackBarVolume_Scroll);
      // 
      // labelZoomVoltage
      // 
      this.labelZoomVoltage.AutoSize = true;
      this.labelZoomVoltage.Location = new System.Drawing.Point(0, 126);
      this.labelZoomVoltage.Name = "labelZoomVoltage";
      this.labelZoomVoltage.Size = new System.Drawing.Size(76, 13);
      this.labelZoomVoltage.TabIndex = 13;
      this.labelZoomVoltage.Text = "Voltage range:";
      // 
      // buttonZoomInVoltage
      // 
      this.buttonZoomInVoltage.AutoSize = true;
      this.buttonZoomInVoltage.BackColor = System.Drawing.Color.Transparent;
      this.buttonZoomInVoltage.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("buttonZoomInVoltage.BackgroundImage")));
      this.buttonZoomInVoltage.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
      this.buttonZoomInVoltage.FlatAppearance.BorderSize = 0;
      this.buttonZoomInVoltage.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
      this.buttonZoomInVoltage.ForeColor = System.Drawing.Color.Transparent;
      this.buttonZoomInVoltage.Location = new System.Drawing.Point(8, 152);
      this.buttonZoomInVoltage.Name = "buttonZoomInVoltage";
      this.buttonZoomInVoltage.Size = new System.Drawing.Size(32, 32);
      this.buttonZoomInVoltage.TabIndex = 22;
      this.buttonZoomInVoltage.UseVisualStyleBackColor = false;
      this.buttonZoomInVoltage.Click += new System.EventHandler(this.buttonZoomInVoltage_Click);
      // 
      // buttonZoomOutVoltage
      // 
      this.buttonZoomOutVoltage.AutoSize = true;
      this.buttonZoomOutVoltage.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("buttonZoomOutVoltage.BackgroundImage")));
      this.buttonZoomOutVoltage.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
      this.buttonZoomOutVoltage.FlatAppearance.BorderSize = 0;
      this.buttonZoomOutVoltage.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
      this.buttonZoomOutVoltage.ForeColor = System.Drawing.Color.Transparent;
      this.buttonZoomOutVoltage.Location = new System.Drawing.Point(47, 152);
      this.buttonZoomOutVoltage.Name = "buttonZoomOutVoltage";
      this.buttonZoomOutVoltage.Size = new System.Drawing.Size(32, 32);
      this.buttonZoomOutVoltage.TabIndex = 23;
      this.buttonZoomOutVoltage.UseVisualStyleBackColor = true;
      this.buttonZoomOutVoltage.Click += new System.EventHandler(this.buttonZoomOutVoltage_Click);
      // 
      // checkBoxShowGrid
      // 
      this.checkBoxShowGrid.AutoSize = true;
      this.checkBoxShowGrid.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
      this.checkBoxShowGrid.Location = new System.Drawing.Point(3, 18);
      this.checkBoxShowGrid.Name = "checkBoxShowGrid";
      this.checkBoxShowGrid.Size = new System.Drawing.Size(70, 17);
      this.checkBoxShowGrid.TabIndex = 30;
      this.checkBoxShowGrid.Text = "Show grid";
      this.checkBoxShowGrid.UseVisualStyleBackColor = true;
      this.checkBoxShowGrid.CheckedChanged += new System.EventHandler(this.checkBoxShowGrid_CheckedChanged);
      // 
      // buttonAutoThreshold
      // 
      this.buttonAutoThreshold.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
      this.buttonAutoThreshold.Location = new System.Drawing.Point(3, 240);
      this.buttonAutoThreshold.Name = "buttonAutoThreshold";
      this.buttonAutoThreshold.Size = new System.Drawing.Size(142, 23);
      this.buttonAutoThreshold.TabIndex = 31;
      this.buttonAutoThreshold.Text = "Auto threshold";
      this.buttonAutoThreshold.UseVisualStyleBackColor = true;
      this.buttonAutoThreshold.Click += new System.EventHandler(this.buttonAutoThreshold_Click);
      this.buttonAutoThreshold.MouseDown += new System.Windows.Forms.MouseEventHandler(this.buttonAutoThreshold_MouseDown);
      this.buttonAutoThreshold.MouseLeave += new System.EventHandler(this._MouseLeave);
      this.buttonAutoThreshold.MouseHover += new System.EventHandler(this.buttonAutoThreshold_MouseHover);
      this.buttonAutoThreshold.MouseUp += new System.Windows.Forms.MouseEventHandler(this.buttonAutoThreshold_MouseUp);
      // 
      // buttonZoomOutTime
      // 
      this.buttonZoomOutTime.AutoSize = true;
      this.buttonZoomOutTime.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("buttonZoomOutTime.BackgroundImage")));
      this.buttonZoomOutTime.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
      this.buttonZoomOutTime.FlatAppearance.BorderSize = 0;
      this.buttonZoomOutTime.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
      this.buttonZoomOutTime.ForeColor = System.Drawing.Color.Transparent;
      this.buttonZoomOutTime.Location = new System.Drawing.Point(47, 89);
      this.buttonZoomOutTime.Name = "buttonZoomOutTime";
      this.buttonZoomOutTime.Size = new System.Drawing.Size(32, 32);
      this.buttonZoomOutTime.TabIndex = 34;
      this.buttonZoomOutTime.UseVisualStyleBackColor = true;
      this.buttonZoomOutTime.Click += new System.EventHandler(this.buttonZoomOutTime_Click);
      // 
      // buttonZoomInTime
      // 
      this.buttonZoomInTime.AutoSize = true;
      this.buttonZoomInTime.BackColor = System.Drawing.Color.Transparent;
      this.buttonZoomInTime.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("buttonZoomInTime.BackgroundImage")));
      this.buttonZoomInTime.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
      this.buttonZoomInTime.FlatAppearance.BorderSize = 0;
      this.buttonZoomInTime.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
      this.buttonZoomInTime.ForeColor = System.Drawing.Color.Transparent;
      this.buttonZoomInTime.Location = new System.Drawing.Point(8, 89);
      this.buttonZoomInTime.Name = "buttonZoomInTime";
      this.buttonZoomInTime.Size = new System.Drawing.Size(32, 32);
      this.buttonZoomInTime.TabIndex = 33;
      this.buttonZoomInTime.UseVisualStyleBackColor = false;
      this.buttonZoomInTime.Click += new System.EventHandler(this.buttonZoomInTime_Click);
      // 
      // buttonResetZoomTime
      // 
      this.buttonResetZoomTime.AutoSize = true;
      this.buttonResetZoomTime.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
      this.buttonResetZoomTime.Font = new System.Drawing.Font("Microsoft Sans Serif", 6.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.buttonResetZoomTime.Location = new System.Drawing.Point(85, 86);
      this.buttonResetZoomTime.Name = "buttonResetZoomTime";
      this.buttonResetZoomTime.Size = new System.Drawing.Size(61, 36);
      this.buttonResetZoomTime.TabIndex = 32;
      this.buttonResetZoomTime.Text = "Reset\r\nX-Zoom";
      this.buttonResetZoomTime.UseVisualStyleBackColor = true;
      this.buttonResetZoomTime.Click += new System.EventHandler(this.buttonResetZoomTime_Click);
      // 
      // labelTimeRange
      // 
      this.labelTimeRange.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
      this.labelTimeRange.Location = new System.Drawing.Point(0, 61);
      this.labelTimeRange.Name = "labelTimeRange";
      this.labelTimeRange.Size = new System.Drawing.Size(182, 19);
      this.labelTimeRange.TabIndex = 35;
      this.labelTimeRange.Text = "Time range:";
      this.labelTimeRange.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
      // 
      // buttonResetZoomVoltage
      // 
      this.buttonResetZoomVoltage.AutoSize = true;
      this.buttonResetZoomVoltage.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
      this.buttonResetZoomVoltage.Font = new System.Drawing.Font("Microsoft Sans Serif", 6.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
      this.buttonResetZoomVoltage.Location = new System.Drawing.Point(85, 150);
      this.buttonResetZoomVoltage.Name = "buttonResetZoomVoltage";
      this.buttonResetZoomVoltage.Size = new System.Drawing.Size(61, 36);
      this.buttonResetZoomVoltage.TabIndex = 15;
      this.buttonResetZoomVoltage.Text = "Reset\r\nY-Zoom";
      this.buttonResetZoomVoltage.UseVisualStyleBackColor = true;
      this.buttonResetZoomVoltage.Click += new System.EventHandler(this.buttonResetZoomVoltage_Click);
      // 
      // ControlSpikes
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
      this.Controls.Add(this.buttonZoomOutTime);
      this.Controls.Add(this.buttonZoomInTime);
      this.Controls.Add(this.buttonResetZoomTime);
      this.Controls.Add(this.buttonAutoThreshold);
      this.Controls.Add(this.checkBoxShowGrid);
      this.Controls.Add(this.buttonZoomOutVoltage);
      this.Controls.Add(this.buttonZoomInVoltage);
      this.Controls.Add(this.textBoxStatus);
      this.Controls.Add(this.trackBarVolume);
      this.Controls.Add(this.checkBoxMute);
      this.Controls.Add(this.labelTrodalness);
      this.Controls.Add(this.comboBoxTrodalness);
      this.Controls.Add(this.checkBoxShowThresholded);
      this.Controls.Add(this.buttonResetZoomVoltage);
      this.Controls.Add(this.labelTimeRange);
      this.Controls.Add(this.labelZoomVoltage);
      this.MinimumSize = new System.Drawing.Size(53, 0);
      this.Name = "ControlSpikes";
      this.Size = new System.Drawing.Size(148, 650);
      ((System.ComponentModel.ISupportInitialize)(this.trackBarVolume)).EndInit();
      this.ResumeLayout(false);
      this.PerformLayout();

    }
    #endregion

  }
}
