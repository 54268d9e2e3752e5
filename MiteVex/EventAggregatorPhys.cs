/*
 * Central static hub for the electrophysiology side of the program. It holds shared selection and
 * mode state, such as the selected box and channel, the raster and stimulation type, the audio
 * state and the amplifier offline flags, and it relays notifications between components through
 * events. Most Trigger and On methods check whether their event has subscribers and invoke it,
 * sometimes after first updating shared state, so callers never test for null themselves. Status
 * queries read the DAQ manager's board array and the script runner array, which other code must
 * assign before those queries run.
 */
using System;
using System.Windows.Forms;
using static GalmevanLibrary.Tools;
using MiteVex;
using MiteVex.DataStructures;

#nullable disable
namespace MiteVex
{
  internal static class EventAggregatorPhys
  {
    /// <summary>
    /// Per-box offline flags, created by Init with one entry per ephys box; null until then.
    /// </summary>
    private static bool[] isAmplifierOffline;
    public static ADBoardCollection BoardObjectRef;
    public static ScriptParseAndRun[] ScriptsRef;
    /// <summary>
    /// Source of the board array, channel configuration and ephys data used below; most methods
    /// dereference it directly.
    /// </summary>
    public static DaqManager daqManager;
    /// <summary>
    /// Needed by SetViewStyle and TriggerRelaunchInterface; the relaunch handler is skipped while
    /// it is null.
    /// </summary>
    public static FormMain mainFormRef;
    public static EventAggregatorPhys.RasterEventTypeEnum CurrentRasterType = EventAggregatorPhys.RasterEventTypeEnum.None;
    public static bool FileChanged = false;
    /// <summary>
    /// Index of the selected ephys box; -1 means none is selected, and TriggerRelaunchInterface
    /// resets it to 0.
    /// </summary>
    public static int SelectedEphysChamberIndex = -1;
    /// <summary>
    /// Selected channel per station, indexed by box; replaced by a fresh zero-filled array on
    /// relaunch.
    /// </summary>
    public static int[] SelectedChannel = new int[Constants.MAX_STATIONS];
    public static bool ScreenPaused = false;
    public static bool AutoThresholdEnabled = false;
    public static int AudioInterpolationFactor = 1;
    public static EventAggregatorPhys.TestWaveform TestWaveformType = EventAggregatorPhys.TestWaveform.File;
    public static bool TestWaveformInverted = false;
    public static string TestWaveformFilename = "";
    public static double TestWaveformFrequency = 1000.0;
    public static bool UseThresholdsForUsvWaveforms = false;
    public static int RasterBehavioralEventId = -1;
    public static bool ApplyCRC_correction = true;
    public static bool InvertedInputs = false;
    /// <summary>
    /// Reentrancy counter for OnChangedSelectedBoxOrChannel; while it is nonzero, further calls to
    /// that method return at once.
    /// </summary>
    private static int OnChangedEphysChannelEntries = 0;
    /// <summary>
    /// One-shot switch: when set, the next TriggerSetAudio call is swallowed and the flag is
    /// cleared.
    /// </summary>
    public static bool SuspendAudioHandlerOnce = false;
    /// <summary>
    /// Last audio state reported through OnAudioChanged; TriggerSetAudio substitutes it for
    /// NoChange.
    /// </summary>
    private static EventAggregatorPhys.AudioEnabledState currentAudioState = EventAggregatorPhys.AudioEnabledState.Off;
    /// <summary>
    /// Rises by one with each DAQ input start or stop notification that has subscribers, and is
    /// passed to those subscribers.
    /// </summary>
    private static int restartDaqCount = 0;

    /// <summary>
    /// Must run before SetAmpOfflineFlag, which indexes the array directly; calling it again
    /// discards all flags, because the new array starts all false.
    /// </summary>
    public static void Init(int numEphysBoxes)
    {
      EventAggregatorPhys.isAmplifierOffline = new bool[numEphysBoxes];
    }

    /// <summary>
    /// A box with no board in the DAQ manager counts as offline even when its flag is clear; an
    /// out-of-range index or a missing array gives false. Example: box 1 with DaqInstancesInUse[1]
    /// null returns true.
    /// </summary>
    public static bool AmpOfflineFlag(int ephysBoxIndex)
    {
      if (EventAggregatorPhys.isAmplifierOffline == null || ephysBoxIndex < 0 || ephysBoxIndex >= EventAggregatorPhys.isAmplifierOffline.Length)
        return false;
      return EventAggregatorPhys.daqManager.DaqInstancesInUse[ephysBoxIndex] == null || EventAggregatorPhys.isAmplifierOffline[ephysBoxIndex];
    }

    /// <summary>
    /// In USV mode the stored flag is forced to false, yet subscribers still receive the requested
    /// offline value. An out-of-range index is ignored and raises no event.
    /// </summary>
    public static void SetAmpOfflineFlag(int ephysBoxIndex, bool offline)
    {
      if (ephysBoxIndex < 0 || ephysBoxIndex >= EventAggregatorPhys.isAmplifierOffline.Length)
        return;
      if (Preferences.Get(Preferences.PreferenceBoolean.USVmode))
        EventAggregatorPhys.isAmplifierOffline[ephysBoxIndex] = false;
      else
        EventAggregatorPhys.isAmplifierOffline[ephysBoxIndex] = offline;
      if (EventAggregatorPhys.OnAmplifierOfflineStateChanged == null)
        return;
      EventAggregatorPhys.OnAmplifierOfflineStateChanged(ephysBoxIndex, offline);
    }

    /// <summary>
    /// Looks only at the stored flags, so unlike AmpOfflineFlag a box that lacks a board does not
    /// count here.
    /// </summary>
    public static bool AnyAmpOffline()
    {
      if (EventAggregatorPhys.isAmplifierOffline == null)
        return false;
      for (int index = 0; index < EventAggregatorPhys.isAmplifierOffline.Length; ++index)
      {
        if (EventAggregatorPhys.isAmplifierOffline[index])
          return true;
      }
      return false;
    }

    public static event EventAggregatorPhys.RefreshRasterPlotsHandler RefreshRasterPlots;

    public static event EventAggregatorPhys.ChangedSoftwareReferenceUsageHandler ChangedHardwareVsSoftwareReference;

    public static event EventAggregatorPhys.SetStimulationTypeHandler SetStimulationType;

    public static event EventAggregatorPhys.OnAmplifierStateChangedHandler OnAmplifierOfflineStateChanged;

    public static void TriggerRefreshRasterPlots(int boxIndex)
    {
      if (EventAggregatorPhys.RefreshRasterPlots == null)
        return;
      EventAggregatorPhys.RefreshRasterPlots(boxIndex);
    }

    /// <summary>
    /// True only for the two periodic stimulation types and antidromic stimulation; every other
    /// value, including None, gives false.
    /// </summary>
    public static bool UsingStimulation()
    {
      return EventAggregatorPhys.CurrentRasterType == EventAggregatorPhys.RasterEventTypeEnum.PeriodicStimulation || EventAggregatorPhys.CurrentRasterType == EventAggregatorPhys.RasterEventTypeEnum.PeriodicPairedPulse || EventAggregatorPhys.CurrentRasterType == EventAggregatorPhys.RasterEventTypeEnum.AntidromicStimulation;
    }

    /// <summary>
    /// Stores the type before notifying, so CurrentRasterType and UsingStimulation reflect it even
    /// when no handler is attached; latency defaults to -1.
    /// </summary>
    public static void TriggerSetStimulationType(
      EventAggregatorPhys.RasterEventTypeEnum stimType,
      double latency = -1.0)
    {
      EventAggregatorPhys.CurrentRasterType = stimType;
      if (EventAggregatorPhys.SetStimulationType == null)
        return;
      EventAggregatorPhys.SetStimulationType(stimType, latency);
    }

    public static void OnSwitchedHardwareVsSoftwareReference(bool useSoftwareRef)
    {
      if (EventAggregatorPhys.ChangedHardwareVsSoftwareReference == null)
        return;
      EventAggregatorPhys.ChangedHardwareVsSoftwareReference(useSoftwareRef);
    }

    /// <summary>
    /// Live view of the DAQ manager's board array, indexed by box, with null slots for boxes that
    /// have no board; null when no manager is set.
    /// </summary>
    public static ADBoard[] boardList => EventAggregatorPhys.daqManager == null ? (ADBoard[]) null : EventAggregatorPhys.daqManager.DaqInstancesInUse;

    /// <summary>
    /// Falls back to channel 0 when no valid box is selected.
    /// </summary>
    public static int GetSelectedChannelForCurrentBox()
    {
      return EventAggregatorPhys.SelectedEphysChamberIndex >= 0 && EventAggregatorPhys.SelectedEphysChamberIndex < EventAggregatorPhys.SelectedChannel.Length ? EventAggregatorPhys.SelectedChannel[EventAggregatorPhys.SelectedEphysChamberIndex] : 0;
    }

    /// <summary>
    /// True at the first board with input or output connected; null slots are skipped.
    /// </summary>
    public static bool IsAnyDaqRunning
    {
      get
      {
        foreach (ADBoard board in EventAggregatorPhys.boardList)
        {
          if (board != null && board.IsInputOrOutputConnected)
            return true;
        }
        return false;
      }
    }

    /// <summary>
    /// Same scan over the script runners, true at the first runner that is loaded and not stopped.
    /// </summary>
    public static bool IsAnyScriptRunning
    {
      get
      {
        foreach (ScriptRunner scriptReference in EventAggregatorPhys.ScriptsRef)
        {
          if (scriptReference != null && scriptReference.RunEnvironment.LoadedAndNotStopped)
            return true;
        }
        return false;
      }
    }

    public static bool IsAnyAudioRunning
    {
      get
      {
        foreach (ADBoard board in EventAggregatorPhys.boardList)
        {
          if (board != null && board.IsAudioMonitorRunning)
            return true;
        }
        return false;
      }
    }

    /// <summary>
    /// Delegates to the manager's own search for the first installed device.
    /// </summary>
    public static ADBoard FirstDevice => EventAggregatorPhys.daqManager.GetFirstInstalledDevice();

    /// <summary>
    /// The index goes straight into the board array, so the caller must pass a valid box; a null
    /// slot gives false.
    /// </summary>
    public static bool IsDaqInputOutputRunning(int operantBoxIndex)
    {
      ADBoard board = EventAggregatorPhys.daqManager.DaqInstancesInUse[operantBoxIndex];
      return board != null && board.IsInputOrOutputConnected;
    }

    /// <summary>
    /// Unlike IsDaqInputOutputRunning, this checks only the input connection.
    /// </summary>
    public static bool IsDaqConnected(int operantBoxIndex)
    {
      ADBoard board = EventAggregatorPhys.daqManager.DaqInstancesInUse[operantBoxIndex];
      return board != null && board.IsInputConnected;
    }

    public static event EventAggregatorPhys.RestartInterfaceHandler RelaunchInterface;

    public static event EventAggregatorPhys.RefreshSingleChannelPlotHandler RefreshAllPlotsForSingleChannelOrBox;

    public static event EventAggregatorPhys.ChangedSelectedChannelHandler ChangedSelectedEphysChannel;

    public static event EventAggregatorPhys.ClearHistogramAndScatterplotsHandler ClearHistogramAndScatterplots;

    public static event EventAggregatorPhys.RefreshSpikeAndScatterPlotsHandler RefreshSpikeAndScatterplots;

    public static event EventAggregatorPhys.RefreshFieldPotentialPlotsHandler RefreshFieldPotentialPlots;

    public static event EventAggregatorPhys.SetAudioHandler SetAudio;

    public static event EventAggregatorPhys.AudioClippedHandler AudioClipped;

    public static event EventAggregatorPhys.OnAudioChangedHandler AudioChanged;

    public static event EventAggregatorPhys.StartedStoppedDaqInputHandler StartedStoppedDaqInput;

    public static event EventAggregatorPhys.StartedStoppedDaqOutputHandler StartedStoppedDaqOutput;

    public static event EventAggregatorPhys.UpdatedChannelConfigurationHandler UpdatedChannelConfiguration;

    public static event EventAggregatorPhys.RearrangePanelsHandler RearrangePanels;

    public static event EventAggregatorPhys.ShowPreferencePagesHandler ShowPreferencePages;

    public static event EventAggregatorPhys.LoadedUnloadedSessionHandler LoadedUnloadedSession;

    public static event EventAggregatorPhys.USBDevicesChangedHandler USBDevicesChanged;

    public static event EventAggregatorPhys.UpdatedSupportedGainListHandler UpdatedSupportedGainList;

    /// <summary>
    /// One board can serve several boxes, so the box index is offset by the board's
    /// StartingBoxIndex to pick its entry. Example: box 3 on a board starting at box 2 reads
    /// DisplayScaleFactorBits[1].
    /// </summary>
    public static byte GetWidebandOverheadBits(int ephysBoxIndex)
    {
      return EventAggregatorPhys.boardList[ephysBoxIndex].DisplayScaleFactorBits[ephysBoxIndex - EventAggregatorPhys.boardList[ephysBoxIndex].StartingBoxIndex];
    }

    /// <summary>
    /// Scans in order and returns false as soon as it meets a null runner, so runners after a null
    /// slot are never checked. StopAllScripts relies on this result both to start and to end its
    /// wait.
    /// </summary>
    public static bool AnythingRunning()
    {
      if (EventAggregatorPhys.ScriptsRef == null)
        return false;
      foreach (ScriptRunner scriptReference in EventAggregatorPhys.ScriptsRef)
      {
        if (scriptReference == null)
          return false;
        if (scriptReference.RunEnvironment.LoadedAndNotStopped)
          return true;
      }
      return false;
    }

    /// <summary>
    /// The valid box range depends on mode: NumUsvBoxes in USV mode, NumBoxes otherwise, and the
    /// index must also fit the runner array. True only for a runner that is loaded, not stopped and
    /// set to record ephys.
    /// </summary>
    public static bool RecordingRunning(int ephysBoxIndex)
    {
      if (ephysBoxIndex < 0 || ephysBoxIndex >= (Preferences.Get(Preferences.PreferenceBoolean.USVmode) ? Preferences.NumUsvBoxes : Preferences.NumBoxes) || EventAggregatorPhys.ScriptsRef == null || ephysBoxIndex >= EventAggregatorPhys.ScriptsRef.Length)
        return false;
      ScriptRunner scriptReference = EventAggregatorPhys.ScriptsRef[ephysBoxIndex];
      return scriptReference != null && scriptReference.RunEnvironment.LoadedAndNotStopped && scriptReference.RunEnvironment.RecordEphys;
    }

    /// <summary>
    /// Returns null when no box or channel is selected, when the unit table is missing or too
    /// short, or when the box has no entries; otherwise returns the entry for the selected channel
    /// of the selected box.
    /// </summary>
    public static VirtualUnitInfo GetSelectedVirtualUnit()
    {
      if (EventAggregatorPhys.SelectedEphysChamberIndex < 0 || EventAggregatorPhys.SelectedChannel[EventAggregatorPhys.SelectedEphysChamberIndex] < 0 || EventAggregatorPhys.daqManager.ChannelConfig.VirtualUnitInfoArray == null || EventAggregatorPhys.SelectedEphysChamberIndex >= EventAggregatorPhys.daqManager.ChannelConfig.VirtualUnitInfoArray.Length)
        return (VirtualUnitInfo) null;
      VirtualUnitInfo[] virtualUnitInfoArray = EventAggregatorPhys.daqManager.ChannelConfig.VirtualUnitInfoArray[EventAggregatorPhys.SelectedEphysChamberIndex];
      return virtualUnitInfoArray == null || virtualUnitInfoArray.Length == 0 ? (VirtualUnitInfo) null : virtualUnitInfoArray[EventAggregatorPhys.SelectedChannel[EventAggregatorPhys.SelectedEphysChamberIndex]];
    }

    /// <summary>
    /// Requests a stop from each active runner, then blocks the caller until AnythingRunning
    /// reports nothing left. Each round pumps Windows messages and sleeps 50 ms, so the UI keeps
    /// responding while it waits.
    /// </summary>
    public static void StopAllScripts()
    {
      if (!EventAggregatorPhys.AnythingRunning())
        return;
      foreach (ScriptRunner scriptReference in EventAggregatorPhys.ScriptsRef)
      {
        if (scriptReference.RunEnvironment.LoadedAndNotStopped)
          scriptReference.RequestStop();
      }
      while (EventAggregatorPhys.AnythingRunning())
      {
        Application.DoEvents();
        System.Threading.Thread.Sleep(50);
      }
    }

    /// <summary>
    /// An empty txt is replaced by the default notice, while null shows no message box at all. When
    /// scripts are running the user can cancel; otherwise scripts are stopped, all DAQ boards
    /// disconnected and preferences cached before the selection state is reset and the relaunch
    /// handler runs.
    /// </summary>
    public static void TriggerRelaunchInterface(string txt = "", Action callback = null)
    {
      if (txt == "")
        txt = "Relaunching interface with new settings. Please wait.";
      if (EventAggregatorPhys.IsAnyScriptRunning && MessageBox.Show("Warning: you appear to have ongoing recording sessions. If you proceed, all sessions will terminate. Proceed anyway?", "Warning", MessageBoxButtons.YesNo) == DialogResult.No)
        return;
      MyMessageBox msgBox = (MyMessageBox) null;
      // Modeless box without buttons, closed only after the relaunch handler returns.
      if (txt != null && txt.Length > 0)
        msgBox = MyMessageBox.ModelessMessageBoxNoButton(txt);
      EventAggregatorPhys.StopAllScripts();
      EventAggregatorPhys.ConnectDisconnectAllDaq(false);
      Preferences.CachePreferences();
      // Selection and auto-threshold are reset even when no relaunch handler is attached.
      EventAggregatorPhys.SelectedChannel = new int[Constants.MAX_STATIONS];
      EventAggregatorPhys.SelectedEphysChamberIndex = 0;
      EventAggregatorPhys.AutoThresholdEnabled = false;
      if (EventAggregatorPhys.RelaunchInterface == null || EventAggregatorPhys.mainFormRef == null)
        return;
      // Off the main form's thread, the handler is marshalled with BeginInvoke, which returns at
      // once, so the relaunch then runs after this method has returned.
      if (EventAggregatorPhys.mainFormRef.InvokeRequired)
        EventAggregatorPhys.mainFormRef.BeginInvoke((Delegate) new Action(() =>
        {
          EventAggregatorPhys.RelaunchInterface(callback);
          msgBox?.Close();
        }));
      else
      {
        EventAggregatorPhys.RelaunchInterface(callback);
        msgBox?.Close();
      }
    }

    /// <summary>
    /// Negative arguments keep the current selection. Example: (-1, 5) while box 2 is selected sets
    /// SelectedChannel[2] to 5 and keeps box 2. Arguments at or above the station or channel limits
    /// are rejected.
    /// </summary>
    public static void OnChangedSelectedBoxOrChannel(int ephysBoxIndex, int channel)
    {
      if (EventAggregatorPhys.OnChangedEphysChannelEntries > 0)
        return;
      // The counter rises before any work and falls on both exit paths, so a handler that changes
      // the selection again is ignored instead of recursing.
      ++EventAggregatorPhys.OnChangedEphysChannelEntries;
      if (ephysBoxIndex >= Constants.MAX_STATIONS || channel >= Constants.MAX_CHANNELS_PER_STATION)
      {
        --EventAggregatorPhys.OnChangedEphysChannelEntries;
        return;
      }
      if (ephysBoxIndex >= 0)
        EventAggregatorPhys.SelectedEphysChamberIndex = ephysBoxIndex;
      else
        ephysBoxIndex = EventAggregatorPhys.SelectedEphysChamberIndex;
      if (channel >= 0)
        EventAggregatorPhys.SelectedChannel[ephysBoxIndex] = channel;
      else
        channel = EventAggregatorPhys.SelectedChannel[ephysBoxIndex];
      // Order: the stimulation channel follows the selection first, then listeners are told, then
      // audio is re-pointed to the new box and channel with its state unchanged.
      EventAggregatorPhys.daqManager.EphysData.SelectChannelForStimulation(ephysBoxIndex, channel, 0);
      if (EventAggregatorPhys.ChangedSelectedEphysChannel != null)
        EventAggregatorPhys.ChangedSelectedEphysChannel(ephysBoxIndex, channel);
      EventAggregatorPhys.TriggerSetAudio(EventAggregatorPhys.AudioEnabledState.NoChange, boxIndex: ephysBoxIndex, channel: channel);
      --EventAggregatorPhys.OnChangedEphysChannelEntries;
    }

    public static void TriggerClearHistogramsAndScatterplots(int ephysBoxIndex, int chan)
    {
      if (EventAggregatorPhys.ClearHistogramAndScatterplots == null)
        return;
      EventAggregatorPhys.ClearHistogramAndScatterplots(ephysBoxIndex, chan);
    }

    public static void TriggerRefreshSpikeAndScatterplots(int ephysBoxIndex, int chan = -1)
    {
      if (EventAggregatorPhys.RefreshSpikeAndScatterplots == null)
        return;
      EventAggregatorPhys.RefreshSpikeAndScatterplots(ephysBoxIndex, chan);
    }

    public static void TriggerRefreshAllPlotsForOneChannelOrBox(int ephysBoxIndex, int channel)
    {
      if (EventAggregatorPhys.RefreshAllPlotsForSingleChannelOrBox == null)
        return;
      EventAggregatorPhys.RefreshAllPlotsForSingleChannelOrBox(ephysBoxIndex, channel);
    }

    /// <summary>
    /// A negative boxIndex or channel falls back to the current selection. Example:
    /// TriggerSetAudio(On) with box 1 selected and SelectedChannel[1] = 7 sends (On, -1, 1, 7);
    /// with no box selected, the channel becomes 0.
    /// </summary>
    public static void TriggerSetAudio(
      EventAggregatorPhys.AudioEnabledState state,
      int volume = -1,
      int boxIndex = -1,
      int channel = -1)
    {
      // The suppressed call is dropped entirely, including any state or volume it carried.
      if (EventAggregatorPhys.SuspendAudioHandlerOnce)
      {
        EventAggregatorPhys.SuspendAudioHandlerOnce = false;
      }
      else
      {
        // currentAudioState changes only through OnAudioChanged, so NoChange resolves to the last
        // reported state, which starts as Off.
        if (state == EventAggregatorPhys.AudioEnabledState.NoChange)
          state = EventAggregatorPhys.currentAudioState;
        if (EventAggregatorPhys.SetAudio == null)
          return;
        if (boxIndex < 0)
          boxIndex = EventAggregatorPhys.SelectedEphysChamberIndex;
        if (channel < 0)
        {
          if (boxIndex >= 0)
            channel = EventAggregatorPhys.SelectedChannel[boxIndex];
          else
            channel = 0;
        }
        EventAggregatorPhys.SetAudio(state, volume, boxIndex, channel);
      }
    }

    /// <summary>
    /// Records the new state before notifying, so later NoChange requests reuse it.
    /// </summary>
    public static void OnAudioChanged(EventAggregatorPhys.AudioEnabledState state)
    {
      EventAggregatorPhys.currentAudioState = state;
      if (EventAggregatorPhys.AudioChanged == null)
        return;
      EventAggregatorPhys.AudioChanged(state);
    }

    /// <summary>
    /// When state is true, returns how many boards connected successfully. Disconnecting only sends
    /// a request to each board and always returns 0. Null slots are skipped either way.
    /// </summary>
    public static int ConnectDisconnectAllDaq(bool state)
    {
      int num = 0;
      if (EventAggregatorPhys.daqManager.DaqInstancesInUse == null)
        return 0;
      foreach (ADBoard adBoard in EventAggregatorPhys.daqManager.DaqInstancesInUse)
      {
        if (adBoard != null)
        {
          if (state)
          {
            if (adBoard.ConnectDaqPersistent())
              ++num;
          }
          else
            adBoard.RequestDisconnectAnalogInputOutput();
        }
      }
      return num;
    }

    /// <summary>
    /// With no handler attached nothing happens: no counter increment and no plot refresh.
    /// Otherwise handlers get the incremented restart count, then every box from startBoxIndex
    /// through endBoxIndex inclusive has all its plots refreshed with channel -1.
    /// </summary>
    public static void OnStartedStoppedDaqInput(
      bool state,
      int startBoxIndex,
      int endBoxIndex)
    {
      if (EventAggregatorPhys.StartedStoppedDaqInput == null)
        return;
      ++EventAggregatorPhys.restartDaqCount;
      EventAggregatorPhys.StartedStoppedDaqInput(state, EventAggregatorPhys.restartDaqCount, startBoxIndex, endBoxIndex);
      for (int ephysBoxIndex = startBoxIndex; ephysBoxIndex <= endBoxIndex; ++ephysBoxIndex)
        EventAggregatorPhys.TriggerRefreshAllPlotsForOneChannelOrBox(ephysBoxIndex, -1);
    }

    public static void OnStartedStoppedDaqOutput(bool state)
    {
      if (EventAggregatorPhys.StartedStoppedDaqOutput == null)
        return;
      EventAggregatorPhys.StartedStoppedDaqOutput(state);
    }

    public static void TriggerRefreshFieldPotentialPlots(
      int boxIndex,
      int virtualChannelIndex,
      bool erase)
    {
      if (EventAggregatorPhys.RefreshFieldPotentialPlots == null)
        return;
      EventAggregatorPhys.RefreshFieldPotentialPlots(boxIndex, virtualChannelIndex, erase);
    }

    public static void OnAudioClipped(bool clipped)
    {
      if (EventAggregatorPhys.AudioClipped == null)
        return;
      EventAggregatorPhys.AudioClipped(clipped);
    }

    public static void OnUpdatedChannelConfiguration(int ephysBoxIndex, int virtualChannelIndex)
    {
      if (EventAggregatorPhys.UpdatedChannelConfiguration == null)
        return;
      EventAggregatorPhys.UpdatedChannelConfiguration(ephysBoxIndex, virtualChannelIndex);
    }

    public static void TriggerRearrangePanels(int ephysBoxIndex, int virtualChannelIndex)
    {
      if (EventAggregatorPhys.RearrangePanels == null)
        return;
      EventAggregatorPhys.RearrangePanels(ephysBoxIndex, virtualChannelIndex);
    }

    public static void TriggerShowPreferences(EventAggregatorPhys.PreferencePageType p)
    {
      if (EventAggregatorPhys.ShowPreferencePages == null)
        return;
      EventAggregatorPhys.ShowPreferencePages(p);
    }

    public static void OnLoadedUnloadedSession(bool loaded, int boxIndex)
    {
      if (EventAggregatorPhys.LoadedUnloadedSession == null)
        return;
      EventAggregatorPhys.LoadedUnloadedSession(loaded, boxIndex);
    }

    public static void OnTTL_DevicesChanged()
    {
      if (EventAggregatorPhys.USBDevicesChanged == null)
        return;
      EventAggregatorPhys.USBDevicesChanged();
    }

    /// <summary>
    /// Returns false and changes nothing when vs is already current or when asked to go from
    /// Floating to Paneled; otherwise applies the style to the main form and returns true.
    /// </summary>
    public static bool SetViewStyle(FormMain.ViewStyle vs)
    {
      if (vs == EventAggregatorPhys.mainFormRef.currentViewStyle || vs == FormMain.ViewStyle.Paneled && EventAggregatorPhys.mainFormRef.currentViewStyle == FormMain.ViewStyle.Floating)
        return false;
      EventAggregatorPhys.mainFormRef.SetViewStyle(vs);
      return true;
    }

    /// <summary>
    /// Null when there is no manager or board array, or when boxIndex is past the array's end.
    /// </summary>
    public static ADBoard GetBoardFromBox(int boxIndex)
    {
      return EventAggregatorPhys.daqManager == null || EventAggregatorPhys.daqManager.DaqInstancesInUse == null || EventAggregatorPhys.daqManager.DaqInstancesInUse.Length <= boxIndex ? (ADBoard) null : EventAggregatorPhys.daqManager.DaqInstancesInUse[boxIndex];
    }

    public static void OnUpdatedSupportedGainList(int boxIndex)
    {
      if (EventAggregatorPhys.UpdatedSupportedGainList == null)
        return;
      EventAggregatorPhys.UpdatedSupportedGainList(boxIndex);
    }

    public delegate bool AnythingRunningHandler();

    public delegate void AudioClippedHandler(bool clipped);

    public delegate void ChangedPreamplifierModelHandler();

    public delegate void ChangedSelectedChannelHandler(int ephysBoxIndex, int channel);

    public delegate void ChangedSoftwareReferenceUsageHandler(bool useSoftwareRef);

    public delegate void ClearHistogramAndScatterplotsHandler(int ephysBoxIndex, int channel);

    public delegate void LoadedUnloadedSessionHandler(bool loaded, int boxIndex);

    public delegate void OnAmplifierStateChangedHandler(int ephysBoxIndex, bool offline);

    public delegate void OnAudioChangedHandler(EventAggregatorPhys.AudioEnabledState state);

    public delegate void RearrangePanelsHandler(int ephysBoxIndex, int virtualChannelIndex);

    public delegate bool RecordingRunningHandler(int ephysBoxIndex);

    public delegate void RefreshFieldPotentialPlotsHandler(
      int ephysBoxIndex,
      int channel,
      bool erase);

    public delegate void RefreshRasterPlotsHandler(int ephysBoxIndex);

    public delegate void RefreshSingleChannelPlotHandler(int ephysBoxIndex, int channel);

    public delegate void RefreshSpikeAndScatterPlotsHandler(int ephysBoxIndex, int channel);

    /// <summary>
    /// The callback is passed through unchanged from TriggerRelaunchInterface.
    /// </summary>
    public delegate void RestartInterfaceHandler(Action callback);

    public delegate void SetAchievedLfpSampleRateHandler(double rate);

    public delegate void SetAchievedSampleRateHandler(int boxIndex, double rate);

    public delegate void SetAudioHandler(
      EventAggregatorPhys.AudioEnabledState state,
      int volume,
      int ephysBoxIndex,
      int channel);

    public delegate void SetStimulationTypeHandler(
      EventAggregatorPhys.RasterEventTypeEnum stimType,
      double latency);

    public delegate void ShowPreferencePagesHandler(EventAggregatorPhys.PreferencePageType p);

    /// <summary>
    /// restartCount carries the value of restartDaqCount after its increment.
    /// </summary>
    public delegate void StartedStoppedDaqInputHandler(
      bool State,
      int restartCount,
      int ephysStartBoxIndex,
      int ephysEndBoxIndex);

    public delegate void StartedStoppedDaqOutputHandler(bool State);

    public delegate void UpdatedChannelConfigurationHandler(
      int ephysBoxIndex,
      int virtualChannelIndex);

    public delegate void UpdatedReferenceAssignmentHandler(
      int ephysBoxIndex,
      ReferenceID referenceID);

    public delegate void UpdatedSupportedGainListHandler(int boxIndex);

    public delegate void USBDevicesChangedHandler();

    /// <summary>
    /// NoChange is a request value that TriggerSetAudio resolves to the last reported state.
    /// </summary>
    public enum AudioEnabledState
    {
      On = 0,
      Off = 1,
      NoChange = 2,
    }

    public enum LfpDisplayStyle
    {
      Scroll,
      Sweep,
    }

    public enum PreferencePageType
    {
      Behavior,
      Ephys,
      Advanced,
    }

    /// <summary>
    /// Only values 1 to 3 count as stimulation in UsingStimulation.
    /// </summary>
    public enum RasterEventTypeEnum
    {
      None = 0,
      PeriodicStimulation = 1,
      PeriodicPairedPulse = 2,
      AntidromicStimulation = 3,
      ParallelPortRising = 4,
      ParallelPortFalling = 5,
      BehavioralEvent = 6,
      ManualTrigger = 7,
      Session = 8,
      DayPaste = 9,
      MicroStimulation = 10,
      ElectricalPulse = 11,
      DigitalPulse = 12,
      NoChange = 255, // 0x000000FF
    }

    public enum TestWaveform
    {
      CompoundSinusoid,
      Sinusoid,
      Square,
      WhiteNoise,
      File,
      None,
    }
  }
}
