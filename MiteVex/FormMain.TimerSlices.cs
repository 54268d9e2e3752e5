using System;
using System.Drawing;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.Net.Sockets;
using Microsoft.Win32;
using System.Media;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Reflection;
using MiteVex.DataStructures;

namespace MiteVex
{
    internal partial class FormMain : Form
    {
        /// <summary>
        /// This timer has to run faster than or equal to the BehTaskList built in interfaceDLLModified.h
        /// </summary>
        private void TimerBehaviorSliceAsynchronousGui()
        {
            // Once shutdown starts, nothing more is polled from the DLL and no controls are
            // touched.
            if (Program.ShuttingDown) return;

            // this is the place where interface DLL events should be parsed, after calling .NET from a C dll that in turn was called from *this app* in C# (phew)    
            int param = 0;      // Behavior DLL parameter
            int param2 = 0;     // Behavior DLL parameter
            int behTask;        // Behavior DLL command
            Int64 event_time = 0;
            short event_num = 0;
            int box = 0;

            // This counts ticks, which drives the periodic flush below.
            sliceTickNum++;

            if (Program.HaveDLL)    // Try to read the interface DLL's event or text buffers
            {   //  (FOR THE *NOT* USING DLL CASE, BEHAVIOR OUTPUT TEXT AND EVENT HANDLING WILL BE DISABLED)
                // Drain every pending behaviour task in this tick. A negative return from
                // GetBehTask means the queue is empty and ends the loop.
                while ((behTask = DLL.GetBehTask(ref box, ref param, ref param2)) >= 0)
                {
                    // A box index outside 0..NumBoxes-1 is logged and skipped, because it would
                    // index Scripts and the grids out of range.
                    if (box < 0 || box >= Preferences.NumBoxes)
                    {
                        Program.AppendDiagnosticLogTextTimestamp("Warning: receiving task from box " + Preferences.FirstBoxID.AddOffset(box)?.ToString() + " that is out of range " + Preferences.FirstBoxID?.ToString() + " to " + Preferences.LastBoxID, 0);
                        continue;
                    }

                    long param64;
                    // Adding 2^32 to a negative int gives its unsigned reading. For example, -2
                    // becomes 4294967294, which is the bit pattern the DLL sent.
                    if (param < 0)
                        param64 = param + ((long)uint.MaxValue + 1);
                    else
                        param64 = param;
                    // param holds the low 32 bits and param2 the high 32 bits of one 64-bit value.
                    // A negative param is reinterpreted as unsigned before param2 is shifted in,
                    // so param = -1, param2 = 0 gives 4294967295 rather than -1. Sign-extending
                    // param would corrupt the high half.
                    param64 += ((long)param2 << 32);

                    Program.AppendDiagnosticLogTextTimestamp("BehTaskParams: " + param.ToString() + ", " + param2.ToString(),0);
                    Program.AppendDiagnosticLogTextTimestamp("BehTaskParam64: " + param64.ToString(),0);

                    switch (behTask)
                    {
                        case 10:     // Basic MPC IV emulation
                            {
                                int subjectNumber = DLL.GetSubjectNumber(box);
                                string programName = Marshal.PtrToStringAnsi(DLL.GetProgramName(box));
                                // Both 0 and 1 map to 0 here. Cases 21 and 1 map only 1 to 0, so a
                                // 0 already sent passes through unchanged there as well.
                                if (param64 == 0 || param64 == 1)    // In MPC-IV programming language, subject number 0 or 1 is the same as choosing <<Var Input>> when asked for subject number
                                    param64 = 0;                    // We pass 0 to indicate user wants "variable" option.  Zero necessary to match interfaceDLLModified.h.  1 means same thing in MPC IV, but maybe 1 is a valid subject number in Nonsoftware Measurement Systems software.

                                GetEventNamesFromDLL(box);
                                StartNoScriptSession(box, true, subjectNumber.ToString(), programName, ClassLibraryShared.LocalOrRemote.LOCAL_USING_MPC_IV_DLL, true, checkboxGrid.GetVideoTracking(box), param64);
                                // This switches the text output tab to the box's page, offset by
                                // showClassicViewTab.
                                tabControlTextOutput.SelectedIndex = box + showClassicViewTab;
                                break;
                            }
                        case 21:    // record_USV_data -- Basic MPC IV emulation, 
                            {
                                int subjectNumber = DLL.GetSubjectNumber(box);
                                string programName = Marshal.PtrToStringAnsi(DLL.GetProgramName(box));
                                if (param64 == 1)    // In MPC-IV programming language, subject number 0 or 1 is the same as choosing <<Var Input>> when asked for subject number
                                    param64 = 0;                    // We pass 0 to indicate user wants "variable" option.  Zero necessary to match interfaceDLLModified.h.  1 means same thing in MPC IV, but maybe 1 is a valid subject number in Nonsoftware Measurement Systems software.

                                GetEventNamesFromDLL(box);
                                StartNoScriptSession(box, true, subjectNumber.ToString(), programName, ClassLibraryShared.LocalOrRemote.LOCAL_USING_MPC_IV_DLL, checkboxGrid.GetRawSelected(box), checkboxGrid.GetVideoTracking(box), param64);
                                tabControlTextOutput.SelectedIndex = box + showClassicViewTab;
                                break;
                            }


                        case 1:     // FOR PORT -- THIS IS THE .NET VERSION OF START PROGRAM (SINCE THE DLL VERSION ONLY STARTS THE RAT COUNTER)
                            {
                                int subjectNumber = DLL.GetSubjectNumber(box);
                                string programName = Marshal.PtrToStringAnsi(DLL.GetProgramName(box));
                                if (param64 == 1)    // In MPC-IV programming language, subject number 0 or 1 is the same as choosing <<Var Input>> when asked for subject number
                                    param64 = 0;                    // We pass 0 to indicate user wants "variable" option.  Zero necessary to match interfaceDLLModified.h.  1 means same thing in MPC IV, but maybe 1 is a valid subject number in Nonsoftware Measurement Systems software.

                                bool usingUSVmode;
                                // boardList may be null, or have no board for this box. Either way
                                // USV mode is treated as off, whatever the preference says.
                                if (EventAggregatorPhys.boardList != null && EventAggregatorPhys.boardList[box] != null)
                                    usingUSVmode = Preferences.Get(Preferences.PreferenceBoolean.USVmode);
                                else
                                    usingUSVmode = false;

                                // Ephys is recorded only in USV mode, and only when this box has a
                                // board. Otherwise the session records TTL only, and raw recording
                                // is off.
                                StartNoScriptSession(
                                    box,
                                    useEphys: usingUSVmode,
                                    subjectNumber.ToString(),
                                    programName,
                                    ClassLibraryShared.LocalOrRemote.LOCAL_USING_MPC_IV_DLL,
                                    usingUSVmode ? checkboxGrid.GetRawSelected(box) : false,
                                    checkboxGrid.GetVideoTracking(box),
                                    param64);
                                tabControlTextOutput.SelectedIndex = box + showClassicViewTab;
                                break;
                            }
                        case 9:     // FOR PORT -- THIS IS THE .NET VERSION OF END PROGRAM
                            StopRemoteSession(box);
                            tabControlTextOutput.SelectedIndex = box + showClassicViewTab;
                            break;
                        case 3:     // TEST WHITE NOISE
                            {
                                // param is scaled by 0.01, so param = 50 passes 0.5. param2 goes
                                // through unchanged.
                                boards.StartTestWaveformImmediately(EventAggregatorPhys.TestWaveform.WhiteNoise, box, inverted: false, param2, 0.01 * param);
                                break;
                            }
                        case 2:     // TEST SINE WAVE
                            {
                                boards.StartTestWaveformImmediately(EventAggregatorPhys.TestWaveform.Sinusoid, box, inverted: false, param2, 0.01 * param);
                                break;
                            }
                    }
                }
            }

            if (Program.HaveDLL)    // Try to read the interface DLL's event or text buffers
            {   //  (FOR THE *NOT* USING DLL CASE, BEHAVIOR OUTPUT TEXT AND EVENT HANDLING WILL BE DISABLED)
                IntPtr p;
                // Drain all queued text. A zero pointer means no more text. box is filled by
                // reference for each string.
                while ((p = DLL.GetMPCText(ref box)) != IntPtr.Zero)
                {
                    if (box < 0 || box >= Preferences.NumBoxes)
                        Program.DiagnosticLogWindow.richTextBoxPopupLog.AppendText("Warning: receiving text from box " + Preferences.FirstBoxID.AddOffset(box)?.ToString() + " that is out of range " + Preferences.FirstBoxID + " to " + Preferences.LastBoxID);
                    else if (Scripts[box] != null)
                    {
                        string s = Marshal.PtrToStringAnsi(p);
                        // The warning is shown only when no script is loaded or pending to load.
                        // The "DLL process attached" message is excluded, so the DLL's own startup
                        // notice does not trigger it.
                        if (!Scripts[box].RunEnvironment.LoadedAndNotStopped &&
                            !s.Contains("DLL process attached") &&
                            !Scripts[box].RunEnvironment.RequestLoadFlag.PeekSet())
                        {
                            Scripts[box].RunEnvironment.SendDiagnosticTextToScreenAndBehFileBuffers("Warning: received text from MED-PC program, but NeuroPhys program is not running a script. Text will display on screen but will NOT save to file.\n");
                            Scripts[box].RunEnvironment.FlushScreenText();
                        }
                        // The text always goes to screen and buffers when the box has a script. If
                        // no script is running, it is shown but not saved, as the warning says.
                        Scripts[box].RunEnvironment.SendTextToScreenAndBehFileBuffers(s, false);
                    }
                }
            }

            if (Program.HaveDLL)    // Try to read the interface DLL's event or text buffers
            {   //  (FOR THE *NOT* USING DLL CASE, BEHAVIOR OUTPUT TEXT AND EVENT HANDLING WILL BE DISABLED)
                while (DLL.GetEvent(ref box, ref event_num, ref event_time))
                {
                    // Negative event numbers or timestamps are dropped silently, before the range
                    // checks.
                    if (event_num < 0 || event_time < 0)
                        continue;

                    if (box < 0 || box >= Preferences.NumBoxes)
                    {
                        Program.AppendDiagnosticLogTextTimestamp("Warning: received event " + event_num + " from station " + Preferences.FirstBoxID.AddOffset(box)?.ToString() + " that is out of range " + Preferences.FirstBoxID?.ToString() + " to " + Preferences.LastBoxID?.ToString());
                        continue;
                    }
                    else if (event_num > ClassLibraryShared.EventNameListClass.MAX_USER_EVENT)
                    {
                        Program.AppendDiagnosticLogTextTimestamp("Warning: received event " + event_num + " from station " + Preferences.FirstBoxID.AddOffset(box)?.ToString() + " that is out of range 0 to " + ClassLibraryShared.EventNameListClass.MAX_USER_EVENT);
                        continue;
                    }

                    // event_time is in high-performance timer ticks. The difference is how long
                    // ago the event happened.
                    long elapsedHighPerfTicks = HighPerformanceTimer.CurrentTime - event_time;
                    if (MasterClock.USE_HIGH_PERF_TIMER)
                    {
                        double boxTicks = MasterClock.GetBoxTicksFromHighPerfTime(box, event_time);

                        Scripts[box]?.RunEnvironment.PlxWriteEvent(event_num, (long)boxTicks);
                    }
                    else
                    {
                        ADBoard? board = (EventAggregatorPhys.boardList == null) ? null : EventAggregatorPhys.boardList[box];
                        // With no board for this box, 10000 Hz is used as the tick rate so events
                        // can still be timestamped.
                        double sampleFreq = (board == null) ? MasterClock.DEFAULT_TICK_RATE : board.VirtualAcquisitionSampleRate;   // Decision for event times where no ephys is attached whatsoever = use 10000 Hz. 
                        // Elapsed timer ticks are converted to acquisition samples. For example,
                        // 0.5 s elapsed at 10000 Hz is 5000 box ticks subtracted from the current
                        // box tick count.
                        double virtualBoxTickDifference = (elapsedHighPerfTicks) * sampleFreq / HighPerformanceTimer.Frequency;
                        Scripts[box]?.RunEnvironment.PlxWriteEvent(event_num, (long)(MasterClock.GetBoxTicks(box) - virtualBoxTickDifference));
                    }
                }

                int command = 0;
                int param3 = 0;
                int param4 = 0;
                Int64 tick_time = 0;
                while (DLL.GetVideoEvent(ref box, ref command, ref param3, ref param4, ref tick_time))
                {
                    if (command < 0 || tick_time < 0)
                        continue;

                    if (box < 0 || box >= Preferences.NumBoxes)
                    {
                        Program.AppendDiagnosticLogTextTimestamp("Warning: received video event " + command + " from station " + Preferences.FirstBoxID.AddOffset(box)?.ToString() + " that is out of range " + Preferences.FirstBoxID?.ToString() + " to " + Preferences.LastBoxID?.ToString());
                        continue;
                    }

                    // As in the event loop above, a null boardList is treated as no board for
                    // this box.
                    ADBoard? board = (EventAggregatorPhys.boardList == null) ? null : EventAggregatorPhys.boardList[box];

                    double sampleFreq = (board == null) ? MasterClock.DEFAULT_TICK_RATE : board.VirtualAcquisitionSampleRate;   // Decision for event times where no ephys is attached whatsoever = use 10000 Hz. 
                    long elapsedHighPerfTicks = HighPerformanceTimer.CurrentTime - tick_time;
                    double virtualBoxTickDifference = elapsedHighPerfTicks * sampleFreq / HighPerformanceTimer.Frequency;
                    // The video event is back-dated the same way as behaviour events, to the box's
                    // sample clock.
                    long localTickTime = (long)(MasterClock.GetBoxTicks(box) - virtualBoxTickDifference);

                    switch (command)
                    {
                        case 0:
                            // param3 and param4 are written as 16-bit values and truncated if
                            // larger.
                            Scripts[box]?.RunEnvironment.WriteVideoTracking(localTickTime, (short)param3, (short)param4);
                            break;
                        case 1:
                            formPreferences.SetColor(param3, param4);
                            break;
                        case 2:
                            formPreferences.SetColorValue(param3);
                            formPreferences.UpdateVideoTrackColorToScreen();
                            break;
                        case 3:
                            // Commands 3 and 4 enable and disable the box's video-tracking
                            // checkbox. Commands 1, 2 and 5 change tracking colour settings.
                            // Unknown commands are ignored.
                            checkboxGrid.SetEnableVideoTrackCheckbox(box, enabled: true);
                            break;
                        case 4:
                            checkboxGrid.SetEnableVideoTrackCheckbox(box, enabled: false);
                            break;
                        case 5:
                            formPreferences.SetColorThresholdSettings(param3, param4);
                            break;
                    }
                }
            }

            if (!EventAggregatorPhys.ScreenPaused)
            {
                // Holding MsnSliceLockObject keeps script slices from changing run state while the
                // screen is updated.
                lock (Program.MsnSliceLockObject)
                {
                    foreach (ScriptRunner runner in Scripts)
                    {
                        if (runner == null)
                            continue;
                        runner.RunEnvironment.SlicesSinceMedScreenUpdate++;
                        box = runner.RunEnvironment.ThisBoxID - Preferences.FirstBoxID;
                        // The screen refreshes once accumulated slice time reaches the preference
                        // interval. For example, a 10 ms tick with a 100 ms interval refreshes
                        // every 10th slice.
                        if (runner.RunEnvironment.SlicesSinceMedScreenUpdate * Preferences.TTL_TickPeriodMilliseconds >= Preferences.Get(Preferences.PreferenceInteger.IntervalScreenUpdateMilliseconds) && !EventAggregatorPhys.ScreenPaused)
                        {
                            runner.RunEnvironment.SlicesSinceMedScreenUpdate = 0;
                            runner.RunEnvironment.FlushScreenText();
                            // TTL Screen I/O Update
                            if (USB != null && USB.VirtualInputsForAllBoxes.AnyUncommittedChanges(box))
                            {
                                //IF THIS IS THE SELECTED BOX, TELL THE CHECKBOX GRID TO UPDATE
                                checkboxGrid.SetCheckboxStates(CheckBoxGrid.Direction.Input, box, 16, USB.VirtualInputsForAllBoxes.GetBoolArray(box));
                            }
                            if (runner.RunEnvironment.StatementChanged) // Highlight current statement in the code editor.  
                            {
                                if (tabControlMain.SelectedTab == tabPageCode && tabControlCodePages.SelectedIndex == box)
                                    codeViewer.HighlightStatement(box, runner.ProgramTreeRef, scrollToFirstState: false);
                                runner.RunEnvironment.StatementChanged = false;
                            }
                            if (runner.RunEnvironment.VarChanged)
                            {   // Update variables in the code editor.
                                codeViewer.UpdateVarDisplay(box, runner.RunEnvironment);
                                runner.RunEnvironment.VarChanged = false;
                            }
                            // OutputTextChanged flags 0..63 are checked, but OutputClassicText
                            // ignores column 0, so line 0 is cleared without being displayed.
                            for (int line = 0; line < 64; line++)
                            {   // Check for new text in output fields.
                                if (runner.RunEnvironment.OutputTextChanged[line])
                                {
                                    runner.RunEnvironment.OutputTextChanged[line] = false;
                                    OutputClassicText(box, line, runner.RunEnvironment.OutputStrings[line], runner.RunEnvironment.OutputValues[line]);
                                }
                            }
                            if (USB != null && USB.VirtualOutputsForAllBoxes.AnyUndisplayedChanges(box))
                            {
                                //IF THIS IS THE SELECTED BOX, TELL THE CHECKBOX GRID TO UPDATE
                                checkboxGrid.SetCheckboxStates(CheckBoxGrid.Direction.Output, box, 16, USB.VirtualOutputsForAllBoxes.GetBoolArray(box));
                            }
                        }
                        // This is the number of ticks in 10000 ms, so output files are flushed
                        // about every 10 s. For example, a 10 ms tick gives 1000.
                        int plexFlushFreq = (int)(10000 / Preferences.TTL_TickPeriodMilliseconds);
                        if (sliceTickNum % plexFlushFreq == 0)
                            runner.RunEnvironment.PlxFlush();
                    }
                }
            }
        }

        private void SetButtonState(bool state, int box)
        {
            // Calls from other threads are re-posted to the UI thread without waiting, then the
            // method returns.
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action(() => SetButtonState(state, box)));
                return;
            }
            bool boardsExist = boards != null && EventAggregatorPhys.daqManager.MaxAvailableBoxIndexOneBased > 0;
            bool acqRunning = boardsExist && boards.IsAnyInputRunning();
            bool acqPending = boardsExist && boards.IsAnyInputPending();
            bool acqStopped = boardsExist && boards.IsAnyInputStopped();

            // Start is enabled while any input is stopped. Stop is enabled while any input is
            // running or pending. With no boards, both are disabled.
            toolStripButtonStartAcq.Enabled = acqStopped;
            toolStripButtonStartAcq.Text = acqPending ? "Pending..." : (acqRunning ? "Connected" : CONNECT_BUTTON_TEXT);
            toolStripButtonStopAcq.Enabled = acqRunning || acqPending;
            if (state)
            {
                SelectDefaultTab();
                // No panels for the selected chamber means there is no channel to show status for.
                if (spikePlotGridArray[EventAggregatorPhys.SelectedEphysChamberIndex].PanelArray.Length == 0)
                    return;
                spikePlotGridArray[EventAggregatorPhys.SelectedEphysChamberIndex].PanelArray[EventAggregatorPhys.GetSelectedChannelForCurrentBox()].StatusText(-1, -1);
            }
        }

        private void TimerSliceEphysGraphics(double timeElapsedMilliseconds)
        {
            // Graphics updates are serialised by ephysGraphicsLockObject. The shutdown check is
            // inside the lock, so a tick that was waiting also sees the shutdown.
            lock (ephysGraphicsLockObject)
            {
                if (Program.ShuttingDown) return;
                if (formCodeEditor != null && intervalCheckerArray[IntervalType.Editor].CheckTime(timeElapsedMilliseconds))
                    formCodeEditor.TimerSlice((int)intervalCheckerArray[IntervalType.Editor].limitMilliseconds);

                // Main GUI
                if (intervalCheckerArray[IntervalType.DaqStatus].CheckTime(timeElapsedMilliseconds))
                {
                    // DAQ status indicator display
                    if (!CheckAllPreamplifiers((int)intervalCheckerArray[IntervalType.DaqStatus].limitMilliseconds))
                        richTextBoxStatusLine.BackColor = ControlPaint.Light(Color.Red);
                    else
                        richTextBoxStatusLine.BackColor = SystemColors.Window;
                    SetButtonState(false, -1);
                }
                if (intervalCheckerArray[IntervalType.StatusText].CheckTime(timeElapsedMilliseconds))
                {
                    // Calculate total time and Ephys times for status display
                    TimeSpan totalTime = MasterClock.Elapsed;
                    statusTextStringBuilder.Clear();
                    statusTextStringBuilder.Append("Total elapsed time: " + String.Format("{0:00}:{1:00}:{2:00}", totalTime.Hours, totalTime.Minutes, totalTime.Seconds));
                    if ((boards != null) && EventAggregatorPhys.IsAnyDaqRunning)
                    {
                        totalTime = EventAggregatorPhys.daqManager.GetFirstInstalledDevice().ElapsedThisAcquisition;
                        statusTextStringBuilder.Append("\tContinuous display time: " + String.Format("{0:00}:{1:00}:{2:00}", totalTime.Hours, totalTime.Minutes, totalTime.Seconds));
                    }
                    foreach (ScriptRunner runner in Scripts)
                    {
                        if (runner != null && runner.RunEnvironment.LoadedAndNotStopped)
                        {
                            string elapsed = MasterClock.GetElapsedBoxTimeString(runner.RunEnvironment.ThisBoxID - Preferences.FirstBoxID, false);
                            statusTextStringBuilder.Append("\tBox " + runner.RunEnvironment.ThisBoxID + ", elapsed time " + elapsed + ", " + (runner.RunEnvironment.GetPlxFileSizeString()));
                        }
                    }
                    // Loss is only shown above 0.002 % (0.00002). A negative recent rate means no
                    // recent window is available, so only the total since start is shown.
                    if ((boards != null) && EventAggregatorPhys.IsAnyDaqRunning && EventAggregatorPhys.FirstDevice.GetDataLossRate(false, -1) > 0.00002)
                    {   // Fraction of frames that were lost (using device 0): 
                        double dataLossRate = EventAggregatorPhys.FirstDevice.GetDataLossRate(false, -1);
                        double lastDataLossRate = EventAggregatorPhys.FirstDevice.GetDataLossRate(true, -1);
                        if (lastDataLossRate < 0)
                            statusTextStringBuilder.Append("\tData loss: " + (dataLossRate * 100).ToString("0.000") + "%");
                        else
                            statusTextStringBuilder.Append("\tData loss in previous " + 30 + " seconds: " + (lastDataLossRate * 100).ToString("0.000") + "%" + ", since start: " + (dataLossRate * 100).ToString("0.000") + "%");
                        timerMaxTickGap = 0;
                    }

                    if (EventAggregatorPhys.AnyAmpOffline())
                        statusTextStringBuilder.Append("\r\nOne or more preamplifier(s) not connected, or not powered on.  Audio will be disabled for those boxes.");

                    richTextBoxStatusLine.Text = statusTextStringBuilder.ToString();

                    Program.FlushDiagnosticLogText(false, 0);
                    Program.FlushDiagnosticLogText(false, 1);
                }

                // Everything below needs acquisition boards. Without boards, only the status and
                // editor updates run.
                if (boards == null)
                    return;


                if (EventAggregatorPhys.daqManager.EphysData.HaveNewDiagnosticData)
                {   // Update diagnostic log, a Winforms object that does not necessarily have to be visible.
                    if (Program.DiagnosticLogWindow.diagnosticLatencyGraph.Visible)
                    {
                        Program.DiagnosticLogWindow.diagnosticLatencyGraph.diagnosticPanelIncrementalAppend();
                    }
                }

                // Skip graphic update if CPU is backed up.
                if (EventAggregatorPhys.FirstDevice != null && EventAggregatorPhys.FirstDevice.CPU_LagMilliseconds > 20)  // If CPU is backed up by certain amount, don't spend time updating graphics
                {
                    return;     // Don't do graphic updates if buffer is progressing.  
                }

                if (!EventAggregatorPhys.ScreenPaused && intervalCheckerArray[IntervalType.SlowGraphics].CheckTime(timeElapsedMilliseconds))
                {
                    // The slow graphics interval is 2500 ms for view style 2 and 500 ms otherwise.
                    if (comboBoxViewStyle.SelectedIndex == (int)ViewStyle.Floating)
                        intervalCheckerArray[IntervalType.SlowGraphics].SetLimit(Constants.INTERVAL_SLOW_GRAPHICS_FLOATING_WINDOWS_MS);
                    else
                        intervalCheckerArray[IntervalType.SlowGraphics].SetLimit(Constants.INTERVAL_SLOW_GRAPHICS_MS);

                    // Separation of cluster spikes into erase vs palette redraws, so as to have independent erase and redraw rates
                    intervalCheckerArray[IntervalType.SpikeErase].SetLimit(Preferences.Get(Preferences.PreferenceInteger.IntervalSpikeErase));

                    int tabIndex = tabControlClusters.SelectedIndex;
                    if (tabIndex >= 0 && clusterPlotGridArray != null && clusterPlotGridArray.Length > tabIndex && clusterPlotGridArray[tabIndex] != null)
                        clusterPlotGridArray[tabIndex].InvalidateAll(); // Refresh palettes
                    tabIndex = tabControlInterspike.SelectedIndex;
                    if (tabIndex >= 0 && interspikePlotGridArray != null && interspikePlotGridArray.Length > tabIndex && interspikePlotGridArray[tabIndex] != null)
                        interspikePlotGridArray[tabIndex].InvalidateAll(); // Refresh interspike plots

                    if (EventAggregatorPhys.AutoThresholdEnabled)
                    {
                        // The preference stores standard deviations times ten, so 35 means 3.5.
                        // USV mode doubles it to 7.0.
                        double standardDeviations = Preferences.Get(Preferences.PreferenceInteger.AutoThresholdStandardDeviationsTimeTen) / 10.0;
                        if (Preferences.Get(Preferences.PreferenceBoolean.USVmode))
                            standardDeviations = standardDeviations * 2;
                        for (int boardIndex = 0; boardIndex < EventAggregatorPhys.daqManager.MaxAvailableBoxIndexOneBased; boardIndex++)
                        {
                            // The auto threshold is recomputed only for the selected chamber, and
                            // only when it has a board.
                            if (EventAggregatorPhys.boardList[boardIndex]!=null && EventAggregatorPhys.SelectedEphysChamberIndex == boardIndex)
                            {
                                int channelCount = EventAggregatorPhys.boardList[boardIndex].GetNumActivatedChannelsInStation;
                                for (int boxChannelIndex = 0; boxChannelIndex < channelCount; boxChannelIndex++)
                                {
                                    ChannelRawData channelData = EventAggregatorPhys.daqManager.EphysData[boardIndex, boxChannelIndex];
                                    VirtualUnitInfo? channelConfig = EventAggregatorPhys.daqManager.ChannelConfig.GetVirtualFromBoxIndex(boardIndex, boxChannelIndex);
                                    if (channelConfig != null)
                                        channelConfig.ThresholdVoltage = channelData.AutoThresholdCalculator.GetThreshold(standardDeviations);
                                }
                                spikePlotGridArray[boardIndex].InvalidateEraseRedrawAll();
                            }
                        }
                    }
                }

                // Update Plots as frequently as possible while not overflowing the CPU
                if (!EventAggregatorPhys.ScreenPaused && intervalCheckerArray[IntervalType.FastGraphics].CheckTime(timeElapsedMilliseconds))
                {
                    TabPage selectedPage = (tabControlNeuronsOrUSV != null && (tabControlNeuronsOrUSV.TabCount > 0)) ? tabControlNeuronsOrUSV.SelectedTab : null;
                    int selectedBoardIdxFromZero = -1;
                    if (selectedPage != null)
                        selectedBoardIdxFromZero = (int)selectedPage.Tag;
                    if (selectedPage != null && selectedBoardIdxFromZero >= 0)
                    {   // Update Spike buffer display - Do screen erase.
                        if (RequestEraseSpikes || (intervalCheckerArray[IntervalType.SpikeErase].CheckTime(timeElapsedMilliseconds) && (controlSpikes.checkBoxShowThresholded.Checked && EventAggregatorPhys.IsDaqConnected(selectedBoardIdxFromZero))))   // Separation of cluster spikes into erase vs palette redraws, so as to have independent erase and redraw rates
                        {   // Spikes only get erased this way when there is a change in the number of spike channels enabled in this box.  Continuous ephys is erased with "SlowUpdate" flag.
                            if (selectedBoardIdxFromZero >= 0 && spikePlotGridArray[selectedBoardIdxFromZero] != null)
                                spikePlotGridArray[selectedBoardIdxFromZero].EraseAllOnNextInvalidate();
                            RequestEraseSpikes = false;
                        }
                    }

                    // The scan resumes where the last tick stopped, so plots are refreshed
                    // round-robin across ticks.
                    int firstPlotToRefresh = scanEphysBoxIndex;
                    int firstChannelToRefresh = scanChanInBox;

                    int plotsSinceOldest = 0;
                    int newPlotsSinceLast = 0;
                    bool firstMove = true;
                    int resetWait = 0;
                    int strideScanDelta = 1;
                    // With buffers shorter than 50 ms, up to 5 panels are invalidated per tick
                    // instead of 1.
                    if (Constants.BUFFER_MILLISECONDS < 50)
                    {
                        strideScanDelta = 5;
                    }
                    if (EventAggregatorPhys.SelectedEphysChamberIndex >= Preferences.NumBoxes)
                        return;
                    while (spikePlotGridArray != null && newPlotsSinceLast < strideScanDelta)
                    {
                        // The first pass reuses the saved position. Later passes advance one
                        // channel and stop after one full lap, or after ResetWaitTimeMilliseconds
                        // steps.
                        if (!firstMove)
                        {
                            scanChanInBox++;
                            if (scanEphysBoxIndex == firstPlotToRefresh && scanChanInBox == firstChannelToRefresh)
                                break;
                            if (++resetWait >= ResetWaitTimeMilliseconds)
                                break;
                        }
                        firstMove = false;

                        // Try to avoid repainting when not necessary.  
                        if (scanEphysBoxIndex < spikePlotGridArray.Length && (spikePlotGridArray[scanEphysBoxIndex] == null || scanChanInBox >= spikePlotGridArray[scanEphysBoxIndex].PanelArray.Length))
                        {   // Reset scan for boxes that are disabled.
                            scanChanInBox = -1;
                            // Moving to the next box sets the channel to -1, so the next pass
                            // advances it to 0.
                            scanEphysBoxIndex = (scanEphysBoxIndex + 1) % spikePlotGridArray.Length;
                        }
                        else if (scanEphysBoxIndex >= spikePlotGridArray.Length || scanEphysBoxIndex >= Preferences.NumBoxes)
                        {   // Station index changed and is out of range, so reset scan.
                            scanEphysBoxIndex = 0;
                            scanChanInBox = -1;
                        }
                        else if (spikePlotGridArray[scanEphysBoxIndex] == null)
                        {   // Skip box if disabled.
                            scanEphysBoxIndex = (scanEphysBoxIndex + 1) % spikePlotGridArray.Length;
                            scanChanInBox = -1;
                        }
                        else if (scanEphysBoxIndex != EventAggregatorPhys.SelectedEphysChamberIndex)
                        {   // Skip this box if the tabbed box is displaying classic output tab instead.  These will then be ignored.
                            scanEphysBoxIndex = (scanEphysBoxIndex + 1) % spikePlotGridArray.Length;
                            scanChanInBox = -1;
                        }
                        else if (scanEphysBoxIndex < spikePlotGridArray.Length && scanChanInBox >= spikePlotGridArray[scanEphysBoxIndex].PanelArray.Length)
                        {   // Reset/skip scan for boxes that are disabled.
                            scanChanInBox = -1;
                            scanEphysBoxIndex = (scanEphysBoxIndex + 1) % spikePlotGridArray.Length;
                        }
                        else
                        {
                            ClassLibraryShared.SizeablePanel panel = spikePlotGridArray[scanEphysBoxIndex].PanelArray[scanChanInBox];
                            // A channel with a null cluster panel is skipped. continue returns to
                            // the loop head, which advances the channel.
                            if (clusterPlotGridArray != null && clusterPlotGridArray[scanEphysBoxIndex] != null)
                                if (clusterPlotGridArray[scanEphysBoxIndex].PanelArray[scanChanInBox] == null)
                                    continue;

                            if (panel != null)
                            {
                                ChannelRawData thisChannelData = EventAggregatorPhys.daqManager.EphysData[scanEphysBoxIndex, scanChanInBox];
                                if (thisChannelData != null)
                                {
                                    plotsSinceOldest++;
                                    VirtualUnitInfo? virtualChannelConfig = EventAggregatorPhys.daqManager.ChannelConfig.GetVirtualFromBoxIndex(scanEphysBoxIndex, scanChanInBox);
                                    bool showPalette = (controlSpikes.checkBoxShowThresholded.Checked && (virtualChannelConfig != null));
                                    if (panel.Visible)
                                    {
                                        if (showPalette)
                                        {   // Plot spikes            // Ignore request if hidden
                                            if (thisChannelData.HaveNewUnplottedSpikes)
                                            {
                                                if (panel.Visible && spikePlotGridArray[scanEphysBoxIndex].CanView(scanChanInBox))
                                                {
                                                    // Clearing the flag before invalidating lets spikes
                                                    // that arrive during the repaint mark the channel
                                                    // again.
                                                    thisChannelData.HaveNewUnplottedSpikes = false;
                                                    panel.Invalidate();
                                                    newPlotsSinceLast++;
                                                }
                                            }
                                            else if (panel.ErasePending())   // Hide display
                                            {   // Ifdef this out to verify that erases actually happen when display is disabled.
                                                panel.Invalidate();
                                            }
                                        }
                                        else
                                        {   // Plot buffer:   // If we are going into live ephys view mode, request redraw of background color and axes even if no new data is plotting
                                            // Buffer plots are refreshed only for the box whose
                                            // ephys tab is selected and whose panel reports it
                                            // needs a plot.
                                            if (thisChannelData.HaveNewUnplottedBuffer && (EventAggregatorPhys.daqManager.DaqMapObject.GetEphysTabIndexFromBoxIndex(scanEphysBoxIndex) == tabControlNeuronsOrUSV.SelectedIndex) && panel.NeedPlot())
                                            {
                                                thisChannelData.HaveNewUnplottedBuffer = false;
                                                panel.Invalidate();
                                                newPlotsSinceLast++;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }



        public void OutputClassicText(int boxIndex, int column, string s, decimal val)
        {
            if (this.InvokeRequired)
            {
                // The delegate is created once and reused for every cross-thread post.
                if (outputClassicTextDelegate == null)
                    outputClassicTextDelegate = new OutputClassicTextDelegate(OutputClassicText);
                this.BeginInvoke(outputClassicTextDelegate, boxIndex, column, s, val);
                return;
            }

            // Columns are 1-based, 1..64. Column c uses grid cells 2c-1 for text and 2c for value,
            // so column 1 uses cells 1 and 2. The box index is not range-checked.
            if (column < 1 || column > 64)
                return;

            dataGridViewClassicOutput.Rows[boxIndex].Cells[column * 2 - 1].Value = s;
            dataGridViewClassicOutput.Rows[boxIndex].Cells[column * 2].Value = val;
        }



        private void EventAggregatorPhys_OnAmplifierStateChanged(int ephysBoxIndex, bool offline)
        {
            UpdateEphysTabText(ephysBoxIndex);
        }
        private void EventAggregator_RefreshRasterPlots(int ephysBoxIndex)
        {
            if (rasterPlotGridArray != null && rasterPlotGridArray[ephysBoxIndex] != null)
                rasterPlotGridArray[ephysBoxIndex].InvalidateAll();
        }







        private void triggerAntidromicSpikesOnThisSortBoxToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // The sort box is passed 1-based.
            EventAggregatorPhys.daqManager.EphysData.SelectChannelForStimulation(mostRecentNeuronClicked.BoxIndex, mostRecentNeuronClicked.VirtualChannelIndex, whichSortBoxZeroBased + 1);
        }

        private void refreshPreamplifierToolStripMenuItem_Click(object sender, EventArgs e)
        {
            boards.WriteReferenceAllBoxes();
        }
    }

}
