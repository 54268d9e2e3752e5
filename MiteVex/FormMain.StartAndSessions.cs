/*
 * Builds the main window and starts or stops station sessions from it. The constructor subscribes
 * to EventAggregatorPhys events, creates the TTL, DAQ and timer objects, and builds the UI. Once
 * the window handle exists, MainForm_HandleCreated settles TTL assignments, raises priority,
 * starts a timing source and sets allowSliceTimer. Clicks in the checkbox grid pick a script
 * session, a session without a script (StartNoScriptSession) or a stop request, each keyed by row
 * index as station index into ScriptsRef and boardList. Session load and stop events come back
 * through UpdateGUIshowingRunState, which refreshes captions on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using System.Text;
using System.Threading;
using ClassLibraryShared;
using MiteVex.Code_Editor;
using Application = System.Windows.Forms.Application;
using FTD2XX_NET;
using MessageBox = System.Windows.Forms.MessageBox;
using System.Diagnostics;
using System.ComponentModel;
using System.Linq;
using File = System.IO.File;
using System.Runtime.CompilerServices;
using System.Drawing;
using System.Xml.Serialization;
using System.Security.Principal;

namespace MiteVex
{
    // ********************** GUI EVENTS AND HANDLING (user interface elements) ************************************
    partial class FormMain : Form
    {
        private readonly FormPreferences formPreferences = new FormPreferences();
        private readonly Form_Load_Start_Stop_Scripts formLoadStartStopPrograms = new Form_Load_Start_Stop_Scripts();
        private readonly FormTimestampNotes formTimestamp = new FormTimestampNotes();
        private readonly AboutDialog aboutDialog = new AboutDialog();
        private readonly ControlSpikes controlSpikes = new ControlSpikes();
        private readonly Font tabOwnerDrawFont = new Font("Arial", 10f);
        /// <summary>
        /// Periodic tick source for TimerTick. The constructor sets a 1 ms period and resolution.
        /// MainForm_HandleCreated starts it unless the dedicated timing thread is chosen instead.
        /// </summary>
        private readonly Multimedia.Timer millisecondTimer = new Multimedia.Timer();
        private string globalConfigFileName = "";

        /// <summary>
        /// Wires the form to the aggregator events, creates the device, editor and DAQ objects, and
        /// builds the UI. It does all this only after the check for the leftover DLL passes.
        /// </summary>
        public FormMain()
        {
            InitializeComponent();

            // These designer-created items are taken off the menu and the panel, so the user never
            // sees them.
            aboutToolStripMenuItem.DropDownItems.Remove(licenseUsingLocalhostServerToolStripMenuItem);
            panelTopRightButtons.Controls.Remove(buttonGenerateGuiDelay);
            panelTopRightButtons.Controls.Remove(buttonOpenConfigFolder);

            // The aggregator keeps a reference to this form. It is set before the event
            // subscriptions below.
            EventAggregatorPhys.mainFormRef = this;
            // The TTL-assignment prompt, the priority change and the timer start wait until the
            // window handle exists.
            HandleCreated += MainForm_HandleCreated;
            EventAggregatorPhys.RelaunchInterface += CreateUserInterfaceElements;
            EventAggregatorPhys.LoadedUnloadedSession += EventAggregatorPhys_StartedStoppedSession;
            EventAggregatorPhys.ChangedSelectedEphysChannel += OnChangeSelectedBoxOrChannel;
            EventAggregatorPhys.RefreshFieldPotentialPlots += EventAggregator_RefreshFieldPotentialPlots;
            EventAggregatorPhys.RefreshSpikeAndScatterplots += InvalidateSpikeClusterPlots;
            EventAggregatorPhys.StartedStoppedDaqInput += EventAggregator_StartedStoppedDaq;
            EventAggregatorPhys.RefreshAllPlotsForSingleChannelOrBox += EventAggregatorPhys_RefreshChannel;
            EventAggregatorPhys.ShowPreferencePages += EventAggregatorPhys_ShowPreferencePages;
            EventAggregatorPhys.RefreshRasterPlots += EventAggregator_RefreshRasterPlots;
            EventAggregatorPhys.OnAmplifierOfflineStateChanged += EventAggregatorPhys_OnAmplifierStateChanged;

            // A leftover DLL from older installations must be removed before the program can run.
            string oldDllPath = Environment.GetFolderPath(Environment.SpecialFolder.System) + @"\RecordingBehaviorDLL2.dll";
            if (File.Exists(oldDllPath))
            {
                try
                {
                    File.Delete(oldDllPath);
                    MessageBox.Show("A file from previous installation, \"" + oldDllPath + "\" was found, and deleted. Please relaunch the application now.");
                }
                catch
                {
                    MessageBox.Show("The following file from previous installations was found, but could not be deleted:\r\n\r\n" + oldDllPath +
                        "\r\n\r\nYou MUST manually delete it before this program will run properly.\r\n\r\nProgram will now exit.");
                }
                // Setting relaunch and returning skips everything below. The form is then left
                // without USB devices, timers or a DAQ manager.
                relaunch = true;
                return;
            }

            Preferences.CreateDefaultDataFolder();
            // Keeps the button's designer caption in CONNECT_BUTTON_TEXT.
            CONNECT_BUTTON_TEXT = toolStripButtonStartAcq.Text;

            USB = new TTL_Devices();
            EventAggregatorPhys.USBDevicesChanged += EventAggregatorPhysOnUsbDevicesChanged;

            // The index is set before the handler is attached, so this first selection does not
            // run comboBoxViewStyle_SelectedIndexChanged.
            comboBoxViewStyle.SelectedIndex = 0;
            comboBoxViewStyle.SelectedIndexChanged += comboBoxViewStyle_SelectedIndexChanged;

            Program.DiagnosticLogWindow = new FormDiagnosticLog();
            Preferences.InstallMedPC();
            formCodeEditor = new FormCodeEditor();

            buttonResetTiles.Visible = false;

            // Periodic mode with a period of 1 and a resolution of 1 requests a tick every
            // millisecond. Each tick calls TimerTick.
            millisecondTimer.Mode = Multimedia.TimerMode.Periodic;
            millisecondTimer.Period = 1;
            millisecondTimer.Resolution = 1;
            millisecondTimer.Tick += TimerTick;

            // DaqManager is given controlRasters, so it must be built after InitializeComponent
            // has created that control.
            EventAggregatorPhys.daqManager = new DaqManager(controlRasters, Preferences.FirstRun);
            EventAggregatorPhys.TestWaveformFilename = Preferences.Get(Preferences.PreferenceString.TestWaveformFilename);

            // CloseSplash is passed in to run once the interface is built. The same method is
            // subscribed to RelaunchInterface above.
            CreateUserInterfaceElements(CloseSplash);
        }

        // ************************ GUI CREATION AT START UP, ONE-OFF SPECIAL CASES MAINLY ***************************
        private void InsaneResolutionTimerThread()
        {
            while (!Program.ShuttingDown)
            {
                double timerStop = MasterClock.MillisecondsSinceLaunch() + Preferences.TTL_TickPeriodMilliseconds;
                TimerTick(null, null);

                while (MasterClock.MillisecondsSinceLaunch() < timerStop)
                    while (!allowSliceTimer && !Program.ShuttingDown) Thread.Sleep(10);
            }
        }
        /// <summary>
        /// If the splash screen reports that the application is exiting, this sets ShuttingDown,
        /// which ends the timing thread's loop, and stops the multimedia timer. It then closes the
        /// splash and clears Program.splashScreen.
        /// </summary>
        private void CloseSplash()
        {
            if (Program.splashScreen.ApplicationExiting)
            {
                Program.ShuttingDown = true;
                millisecondTimer.Stop();
            }
            Program.splashScreen.Close();
            Program.splashScreen = null;
        }

        /// <summary>
        /// Runs once the window handle exists, so the dialogs below have an owner window.
        /// </summary>
        private void MainForm_HandleCreated(object sender, EventArgs e)
        {
            // The prompt repeats until CheckTTL_Assignments passes, the user answers No, or the
            // device dialog is cancelled.
            while (USB != null && (!USB.DeviceDictionaryForm.CheckTTL_Assignments(false)))
            {
                if (MessageBox.Show("Unassigned TTL devices (USB or NI) were detected. Open a dialog box to make assignments?\r\n\r\n(If you select NO, you can still do this later by clicking the icon that looks like a USB plug)",
                                                "Warning", MessageBoxButtons.YesNo) == DialogResult.No)
                    break;

                if (USB.ShowDialogDeviceInfoForm() == DialogResult.Cancel)
                    break;
            }

            Program.CreateTTL_InstallMessage(this);

            // Realtime priority applies to the whole process and the UI thread gets the highest
            // priority, so that sampling keeps up. Heavy UI work can therefore starve other
            // programs on the machine. Where the user lacks the right to raise the process
            // priority (a non-root user on Linux), the process keeps its normal priority.
            try { Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.RealTime; }
            catch (Win32Exception) { }
            // Only the current thread, the UI thread here, gets Highest priority. Other threads
            // keep their own priority.
            Thread.CurrentThread.Priority = ThreadPriority.Highest;

            if (Preferences.Get(Preferences.PreferenceBoolean.VerboseDiagnosticMode))
                Program.AppendDiagnosticLogTextTimestamp(@"Logging slice gaps > " + Constants.SLICE_GAP_WARNING_MILLISECONDS.ToString() + " ms" + "\n");

            // The delegate is created only once, even if HandleCreated fires again after the
            // handle is recreated.
            if (timerBehaviorSliceGuiDelegate == null) timerBehaviorSliceGuiDelegate = TimerBehaviorSliceAsynchronousGui;

            BringToFront();

            // The thread path needs a tick period below 1 ms, a high-resolution Stopwatch and more
            // than two processors, because its loop spins and occupies a core. For example, a
            // period of 0.25 on a four-core machine starts the thread. A period of 1 uses the
            // multimedia timer.
            if ((Preferences.TTL_TickPeriodMilliseconds < 1) && Stopwatch.IsHighResolution && (Environment.ProcessorCount > 2))
            {
                new Thread(() => InsaneResolutionTimerThread()).Start();
            }
            else
            {
                millisecondTimer.Start();
                // Records when the multimedia timer started, on MasterClock's time base.
                multimediaTimerStartTime = MasterClock.MillisecondsSinceLaunch();
            }

            // Set last, so slice work begins only after the timing source is running. The timing
            // thread sleeps until it sees this flag.
            allowSliceTimer = true;
        }

        // *************** REGULAR GUI EVENT HANDLING ON A REGULAR BASIS, MOUSE ACTIONS AND TIMERS ***********************

        private void DeleteSystemFile(string filepath)
        {
            if (File.Exists(filepath))
            {
                Process p = new Process();
                p.StartInfo = new ProcessStartInfo(@"cmd.exe", "/k takeown /f \"" + filepath + "\" && icacls \"" + filepath + "\" /grant %username%:F");
                p.Start();

                File.Delete(filepath);
            }
        }

        int tabControlBorderWidth = -1;

        /// <summary>
        /// Offset of the station tabs in tabControlTextOutput, because the classic view tab comes
        /// first. With 1, station index 2 is shown on tab 3.
        /// </summary>
        private int showClassicViewTab = 1;
        private Form floatingFormRasters = new Form();
        private Form floatingFormClusters = new Form();

        /// <summary>
        /// Returns true when the current Windows identity is in the built-in Administrators role.
        /// </summary>
        public static bool IsAdministrator()
        {
            WindowsIdentity wi = WindowsIdentity.GetCurrent();
            WindowsPrincipal wp = new WindowsPrincipal(wi);

            return wp.IsInRole(WindowsBuiltInRole.Administrator);
        }

        List<FTDI.FT_DEVICE_INFO_NODE> newDeviceList = new List<FTDI.FT_DEVICE_INFO_NODE>();

        /// <summary>
        /// Keys for intervalCheckerArray. Each key names one kind of periodic UI work that has its
        /// own update interval.
        /// </summary>
        enum IntervalType
        {
            Editor,
            StatusText,
            SlowGraphics,
            FastGraphics,
            SpikeErase,
            DaqStatus
        }

        /// <summary>
        /// One UpdateIntervalChecker per kind of work, each built with its interval in
        /// milliseconds. The SpikeErase interval is read from preferences when the form is
        /// constructed.
        /// </summary>
        private readonly Dictionary<IntervalType, UpdateIntervalChecker> intervalCheckerArray = new Dictionary<IntervalType, UpdateIntervalChecker>
        {
            { IntervalType.Editor, new UpdateIntervalChecker(Constants.EDITOR_UPDATE_INTERVAL_MS) },
            { IntervalType.StatusText, new UpdateIntervalChecker(Constants.STATUS_TEXT_UPDATE_INTERVAL_MS) }, // text status info for console tabs
            { IntervalType.SlowGraphics, new UpdateIntervalChecker(Constants.INTERVAL_SLOW_GRAPHICS_MS) }, // stim window, LED, response table
            { IntervalType.FastGraphics, new UpdateIntervalChecker(2.0) }, // eye camera player
            { IntervalType.SpikeErase, new UpdateIntervalChecker(Preferences.Get(Preferences.PreferenceInteger.IntervalSpikeErase)) },
            { IntervalType.DaqStatus,  new UpdateIntervalChecker(Constants.DAQ_STATUS_UPDATE_INTERVAL_MS) }
        };

        private readonly StringBuilder statusTextStringBuilder = new StringBuilder();
        private readonly object ephysGraphicsLockObject = new object();

        private readonly ControlUSV controlUSV = new ControlUSV();

        /// <summary>
        /// Per-station count of milliseconds the preamplifier has been powered up, indexed by box
        /// index. CheckAllPreamplifiers adds to it and resets it.
        /// </summary>
        private readonly int[] reconnectionTime = new int[Constants.MAX_STATIONS];

        /// <summary>
        /// Called with the time since its last call. For each present board without a hardware
        /// fault, a powered preamplifier adds intervalMilliseconds to its counter. An unpowered one
        /// resets the counter and, the first time, is flagged offline and logged. Once a flagged
        /// station has been powered for ResetWaitTimeMilliseconds, the hardware reference is
        /// rewritten and the flag cleared. Example: with an interval of 100 and a wait of 500, the
        /// fifth powered call reconnects. The method returns true when no amplifier remains
        /// offline.
        /// </summary>
        private bool CheckAllPreamplifiers(int intervalMilliseconds)
        {
            double start = MasterClock.MillisecondsSinceLaunch();

            // Without boards, every counter is cleared and all preamplifiers are reported as fine.
            if (boards == null)
            {
                for (int i = 0; i < reconnectionTime.Length; i++)
                    reconnectionTime[i] = 0;
                return true;
            }

            for (int boxIdx = 0; boxIdx < EventAggregatorPhys.daqManager.MaxAvailableBoxIndexOneBased; boxIdx++)
            {
                ADBoard thisBoard = EventAggregatorPhys.boardList[boxIdx];

                if (thisBoard == null || thisBoard.IsHardwareFault)
                    continue;

                if (boards.IsPreamplifierPoweredUp(boxIdx))
                {
                    reconnectionTime[boxIdx] += intervalMilliseconds;
                }
                else
                {
                    reconnectionTime[boxIdx] = 0;
                    if (!EventAggregatorPhys.AmpOfflineFlag(boxIdx))
                    {
                        Program.AppendDiagnosticLogTextTimestamp("Preamplifier for box " + Preferences.FirstBoxID.AddOffset(boxIdx) + " not detected.");

                        EventAggregatorPhys.SetAmpOfflineFlag(boxIdx, true);
                    }
                }

                if (EventAggregatorPhys.AmpOfflineFlag(boxIdx) && reconnectionTime[boxIdx] >= ResetWaitTimeMilliseconds)
                {
                    if (EventAggregatorPhys.boardList[boxIdx] != null)
                    {
                        EventAggregatorPhys.boardList[boxIdx].WriteHardwareReference(boxIdx, true);
                        EventAggregatorPhys.SetAmpOfflineFlag(boxIdx, false);
                        Program.AppendDiagnosticLogTextTimestamp("Preamplifier for box " + Preferences.FirstBoxID.AddOffset(boxIdx) + " has reconnected.");
                    }
                }
            }

            // In the amplifier-check diagnostic mode, the time this check took is stored against
            // the currently selected station's board.
            if (Preferences.Get(Preferences.PreferenceInteger.DiagnosticType) == (int)Preferences.DiagnosticType.AmplifierCheckDuration)
            {
                double stop = MasterClock.MillisecondsSinceLaunch();
                ADBoard thisBoard = EventAggregatorPhys.daqManager.GetBoardFromBoxIndex(EventAggregatorPhys.SelectedEphysChamberIndex);
                if (thisBoard != null)
                    EventAggregatorPhys.daqManager.EphysData.StoreDiagnosticBoard(thisBoard.deviceInstance, stop - start, false);
            }

            return (!EventAggregatorPhys.AnyAmpOffline());
        }

        /// <summary>
        /// The event can arrive off the UI thread, so the grid update is marshalled with Invoke,
        /// which blocks until it is done.
        /// </summary>
        private void EventAggregatorPhysOnUsbDevicesChanged()
        {
            if (InvokeRequired) Invoke((Action)(() => { USB.UpdateCheckboxArray(); }));
            else USB.UpdateCheckboxArray();
        }

        /// <summary>
        /// Pressing on a TTL input checkbox cell makes it read-only, so the grid does not toggle it
        /// by itself during the press. dgvInput_MouseUp makes it editable again.
        /// </summary>
        private void dgvInput_MouseDown(object sender, MouseEventArgs e)
        {
            // Drag and drag my checkbox state:
            DataGridView.HitTestInfo hti = checkboxGrid.dgvInput.HitTest(e.X, e.Y);
            if (hti.ColumnIndex >= CheckBoxGrid.COL_FIRST_TTL_CHECKBOX_INPUT && hti.RowIndex >= 0)
            {
                checkboxGrid.dgvInput.Rows[hti.RowIndex].Cells[hti.ColumnIndex].ReadOnly = true;
                menuStrip1.Focus(); // Move keyboard focus away from DGV. It has its own autonmous navigation system that conflicts with my hotkeys. 
            }
        }

        /// <summary>
        /// Undoes the read-only state that MouseDown set on TTL checkbox cells and takes focus and
        /// selection off the grid. A release on the raw-samples column opens the raw options window
        /// instead, under the checks below.
        /// </summary>
        private void dgvInput_MouseUp(object sender, MouseEventArgs e)
        {

            DataGridView.HitTestInfo hti = checkboxGrid.dgvInput.HitTest(e.X, e.Y);
            if (hti.ColumnIndex >= CheckBoxGrid.COL_FIRST_TTL_CHECKBOX_INPUT && hti.RowIndex >= 0)
            {
                checkboxGrid.dgvInput.Rows[hti.RowIndex].Cells[hti.ColumnIndex].ReadOnly = false;
                checkBoxPauseScreen.Focus();
                checkboxGrid.dgvInput.ClearSelection();
            }
            else if (hti.ColumnIndex == CheckBoxGrid.COL_RAW_SAMPLES)
            {

                // With a right click, RowIndex can be negative (a header hit) and the boardList
                // lookup below would then be out of range. Any click needs RowIndex to be 0 or
                // more.
                if (hti.RowIndex >= 0)
                {
                    int boxIndex = hti.RowIndex;
                    ADBoard b = EventAggregatorPhys.boardList[boxIndex];

                    // The options window opens only when raw recording is now selected for that
                    // row and the board IsJaga. A running session gets a warning first, but the
                    // window still opens.
                    if (checkboxGrid.GetRawSelected(boxIndex))
                    {
                        if (b.IsAnySessionRunning())
                            MessageBox.Show(@"Recording has already started for this station. Enabling/disabling raw recording will take effect on NEXT recording.");


                        if (b.IsJaga())
                        {
                            formRawOptions.SetBoxIndex(boxIndex);
                            formRawOptions.Show();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handles grid buttons per station. The row index is the station index. The guards return
        /// quietly on header cells, rows past boardList, rows without a board, and cells the grid
        /// has disabled.
        /// </summary>
        private void dgvInput_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            int rowIndex = e.RowIndex;
            if (rowIndex < 0)
                return;

            if (e.ColumnIndex < 0)
                return;

            if (rowIndex >= EventAggregatorPhys.boardList.Length)
                return;

            ADBoard b = EventAggregatorPhys.boardList[rowIndex];
            if (b == null)
                return;
            if (!checkboxGrid.GetCellEnabledStatus(rowIndex, e.ColumnIndex))
                return;

            // Starts a script session for a behavior-only recording. The MSN interpreter must be
            // enabled and the station must be idle. The user picks a script in a modal dialog, and
            // the station is loaded without ephys.
            if (e.ColumnIndex == CheckBoxGrid.COL_START_BEHAV)
            {
                if (!Preferences.Get(Preferences.PreferenceBoolean.EnableMSN_Interpreter))
                {
                    MessageBox.Show(@"MSN interpreter not enabled. Will not run behavior-only session.");
                    return;
                }

                if (EventAggregatorPhys.ScriptsRef[rowIndex].RunEnvironment.LoadedAndNotStopped)
                {
                    MessageBox.Show(@"Session is already running.");
                    return;
                }

                string subjectName = checkboxGrid.GetSubjectName(e.RowIndex);
                // A missing name is accepted as an empty string once the user confirms, so the
                // filename carries no subject.
                if (subjectName == null || subjectName == "")
                {
                    if (MessageBox.Show(@"You didn't enter a subject name, hence no name will be incorporated into filename. Proceed anyway?", "Warning",
                        MessageBoxButtons.YesNo) == DialogResult.No)
                        return;
                    subjectName = "";
                }

                // The script picker is modal, so the load below only happens after the user closes
                // it.
                ChooseScript();
                // A station loaded from the dialog (Load All Stations) is already taken care of.
                if (EventAggregatorPhys.ScriptsRef[rowIndex].RunEnvironment.LoadedAndNotStopped)
                    return;

                // Load but don't start ephys!
                if (!formLoadStartStopPrograms.LoadOneBox(rowIndex, recordEphys: false, out string loadedProgramName))
                    return;

                // The order matters. The subject name and video tracking are set before the script
                // session creates the data files, and only then is the start signal sent to the script.
                ScriptRunner.Env env = EventAggregatorPhys.ScriptsRef[rowIndex].RunEnvironment;
                env.SubjectName = subjectName;
                env.RecordVideoTracking = checkboxGrid.GetVideoTracking(rowIndex);
                if (env.RecordVideoTracking)
                    env.videoTrack.Init(MasterClock.GetTargetSampleRateFromBoxIndex(rowIndex), Constants.VIDEO_TRACKING_TARGET_FRAME_RATE);
                if (!formLoadStartStopPrograms.StartScriptSession(rowIndex, false))
                    return;

                // The run tab is shown before the start signal, so the session's output appears in
                // view.
                ShowRunTab();
                EventAggregatorPhys.ScriptsRef[rowIndex].SendStartSignalToScript();
            }
            else if (e.ColumnIndex == CheckBoxGrid.COL_START_EPHYS)
            {
                bool useEphys = true;

                if (!b.IsInputConnected)
                {
                    if (MessageBox.Show("DAQ not connected for station " + Preferences.GetBoxIDFromIndex(rowIndex) +
                        "\r\n\r\nTry to connect now? (Recommend YES). If you answer NO, session will proceeding saving only TTL but not ephys signals.", "Warning",
                        MessageBoxButtons.YesNo) == DialogResult.Yes)
                    {
                        if (!b.ConnectDAQ_Safe())
                        {
                            string warningMessage = "Unable to connect to DAQ device for station " + Preferences.GetBoxIDFromIndex(rowIndex) + ". Hardware may not be configured, installed, or powered up.";
                            useEphys = false;
                            if (MessageBox.Show(warningMessage + "\r\n\r\nContinue anyway? Will only record TTL signals, without electrophysiology.", "Warning", MessageBoxButtons.YesNo) == DialogResult.No)
                                return;
                        }
                    }
                    else
                        useEphys = false;
                }

                string subjectName = checkboxGrid.GetSubjectName(e.RowIndex);
                if (subjectName == null || subjectName == "")
                {
                    if (MessageBox.Show("You didn't enter a subject name, hence no name will be incorporated into filename. Proceed anyway?", "Warning",
                        MessageBoxButtons.YesNo) == DialogResult.No)
                        return;
                    subjectName = "";
                }

                // Grid starts count as Remote. Raw recording is only asked for along with ephys. A
                // start time of 0 is passed to MasterClock.ResetBox.
                StartNoScriptSession(rowIndex, useEphys, subjectName, useEphys ? "Ephys+TTL recording" : "TTL recording only", ClassLibraryShared.LocalOrRemote.Remote,
                    useEphys ? checkboxGrid.GetRawSelected(rowIndex) : false, checkboxGrid.GetVideoTracking(rowIndex), 0L);
            }
            else if (e.ColumnIndex == CheckBoxGrid.COL_STOP)
            {
                // UserStopOneBox asks for confirmation and only requests the stop.
                UserStopOneBox(rowIndex);
            }
            else if (e.ColumnIndex == CheckBoxGrid.COL_VIDEO_TRACK && Scripts[rowIndex].RunEnvironment.LoadedAndNotStopped)
            {
                Program.ModelessWarnings(@"Warning: session is already running. Changes to video tracking will not take effect until session is stopped and restarted.");
            }
        }

        /// <summary>
        /// Refreshes the program list and shows the loader on top. ShowDialog blocks until the user
        /// closes it.
        /// </summary>
        private void ChooseScript()
        {
            formLoadStartStopPrograms.PopulatePrograms();

            formLoadStartStopPrograms.TopMost = true;
            formLoadStartStopPrograms.WindowState = FormWindowState.Normal;
            formLoadStartStopPrograms.ShowDialog();
        }

        private bool CheckEphysConnected(int boxIndex)
        {
            return CheckEphysConnectedMode(boxIndex, false);
        }
        /// <summary>
        /// Returns true at once if the station's DAQ is connected. Otherwise it refuses while a
        /// session is loaded in any station, because connecting is not allowed during a session.
        /// headless suppresses only the modeless warning, not the refusal message box. The result
        /// of ConnectDAQ_Safe is the answer.
        /// </summary>
        private bool CheckEphysConnectedMode(int boxIndex, bool headless)
        {
            if (EventAggregatorPhys.IsDaqConnected(boxIndex)) return true;

            if (AnySessionLoadedAndNotStopped())
            {
                MessageBox.Show(@"Non-ephys session already running, can't connect ephys unless you stop session first.");
                return false;
            }

            if (!headless) Program.ModelessWarnings(@"Warning: DAQ is not connected. Will attempt to connect for you.");
            ADBoard thisBoard = EventAggregatorPhys.GetBoardFromBox(boxIndex);
            if (thisBoard == null) return false;

            return thisBoard.ConnectDAQ_Safe();
        }

        /// <summary>
        /// Does nothing without the DLL. Otherwise GetEventNameList fills len through the reference
        /// and returns a pointer. Both are handed to the event-name table to decode.
        /// </summary>
        private void GetEventNamesFromDLL(int boxIndex, ScriptRunner s)
        {
            if (!Program.HaveDLL) return;

            int len = 0;
            IntPtr pEventNames = DLL.GetEventNameList(boxIndex, ref len); // 2nd parameter gives length
            s.RunEnvironment.EventNames.SetEventNamesFromByteArray(len, pEventNames);
        }

        /// <summary>
        /// Prepares a station to record without a script, then requests the load. It refuses if the
        /// station is already running or if ephys is requested for a station without a board. A
        /// failed DAQ connection falls back to TTL only if the user agrees. It returns true only
        /// when the data files were created and the load was requested.
        /// </summary>
        public bool StartNoScriptSession(int boxIndex, bool useEphys, string subjectName, string programName,
            ClassLibraryShared.LocalOrRemote _source,
            bool recordRaw, bool trackVideo, long startTimeHighPerfTicks)
        {
            ScriptRunner r = EventAggregatorPhys.ScriptsRef[boxIndex];

            // If not using ephys, turn off raw waveform recording for this session:
            if (!useEphys) recordRaw = false;

            if (r.RunEnvironment.LoadedAndNotStopped)
            {
                GalmevanLibrary.Tools.MessageBoxTopMost(@"Session already running in station " + Preferences.GetBoxIDFromIndex(boxIndex), @"NeuroPhys warning");
                return false;
            }

            // Name, program and source are stored before the ephys checks, so
            // UpdateGUIshowingRunState can show them later.
            r.RunEnvironment.SubjectName = subjectName;
            r.RunEnvironment.ProgramName = programName;
            r.ScriptTypeLocalOrRemote = _source;

            if (useEphys)
            {
                if (EventAggregatorPhys.boardList[boxIndex] != null)
                {
                    if (!CheckEphysConnected(boxIndex))
                    {
                        if (MessageBox.Show(@"Unable to connect DAQ. Run anyway? (Will record TTL but not ephys)", "Warning", MessageBoxButtons.YesNo) == DialogResult.No)
                            return false;
                        useEphys = false;
                    }

                    // Remote and LocalMatlab sessions replace the event names with the default
                    // ephys events.
                    if ((_source == ClassLibraryShared.LocalOrRemote.Remote) || (_source == ClassLibraryShared.LocalOrRemote.LocalMatlab))
                        // If this session is from REST or local matlab: running in a foreign file format (i.e., not ephys only)
                        r.RunEnvironment.EventNames.SetDefaultEphysEvents();
                }
                else
                {
                    MessageBox.Show(@"No DAQ has been configured for operant station " + Preferences.GetBoxIDFromIndex(boxIndex) +
                        @". Please run setup again, or request a non-ephys (TTL only) session.");
                    return false;
                }
            }

            // Restarts the station's clock from the given high-performance tick count before files
            // and buffers are prepared.
            MasterClock.ResetBox(boxIndex, startTimeHighPerfTicks);

            DateTime startTime = DateTime.Now;

            // A session without a script gets an empty program tree.
            r.ProgramTreeRef = new ScriptRunner.ProgramTree();
            r.RunEnvironment.RecordEphys = useEphys;

            // LocalMedPC sessions take their event names from the DLL. Every other source builds
            // local script events from the source type and the RecordEphys flag set just above.
            if (_source == ClassLibraryShared.LocalOrRemote.LocalMedPC) GetEventNamesFromDLL(boxIndex, r); // Set names to proper strings for M-file
            else r.RunEnvironment.EventNames.CreateLocalScriptEvents(r.ScriptTypeLocalOrRemote, r.RunEnvironment.RecordEphys);

            // Old samples are cleared only for an ephys session, so the new files start from empty
            // buffers.
            if (r.RunEnvironment.RecordEphys) 
                EventAggregatorPhys.daqManager.EphysData.ResetBufferContentsAllChannelsInBox(boxIndex);

            if (trackVideo)
                r.RunEnvironment.videoTrack.Init(MasterClock.GetTargetSampleRateFromBoxIndex(boxIndex), Constants.VIDEO_TRACKING_TARGET_FRAME_RATE);

            r.RunEnvironment.RecordVideoTracking = trackVideo;

            // Without ephys, a null channel configuration is passed. Files are written in PLX
            // format, stamped with startTime. RequestLoad is called only if file creation
            // succeeds.
            if (r.RunEnvironment.CreateDataFiles(
                r.RunEnvironment.RecordEphys ? EventAggregatorPhys.daqManager.ChannelConfig : null,
                recordRaw,
                DataStructuresBase.FileFormats.PLX, startTime, trackVideo))
            {
                r.RequestLoad();
                return true;
            }

            return false;
        }
        /// <summary>
        /// Asks for confirmation before requesting a stop. LocalMedPC sessions get a stronger
        /// prompt. A true result means the stop was requested, not that it has finished.
        /// </summary>
        public bool UserStopOneBox(int i)
        {
            ScriptRunner r = EventAggregatorPhys.ScriptsRef[i];
            if (r == null || !r.RunEnvironment.LoadedAndNotStopped)
            {
                MessageBox.Show(@"There is no session running in station " +
                    Preferences.GetBoxIDFromIndex(i) + @".", @"Warning");
                return false;
            }

            string _warningTextString;

            if (r.ScriptTypeLocalOrRemote == LocalOrRemote.LocalMedPC)
                _warningTextString = @"Station " + Preferences.GetBoxIDFromIndex(i) + @" is remotely controlled from another program (e.g. Med-PC or MATLAB), and normally should be closed from there instead. Force close anyway?";
            else
                _warningTextString = @"Confirm stopping station " + Preferences.GetBoxIDFromIndex(i);
            if (MessageBox.Show(_warningTextString, @"Confirm?", MessageBoxButtons.OKCancel) == DialogResult.Cancel)
                return false;

            EventAggregatorPhys.ScriptsRef[i].RequestStop();
            return true;
        }

        /// <summary>
        /// Requests a stop without any prompt. It does nothing when no session is loaded in that
        /// station.
        /// </summary>
        public void StopRemoteSession(int boxIndex)
        {
            ScriptRunner r = EventAggregatorPhys.ScriptsRef[boxIndex];
            if (r == null || !r.RunEnvironment.LoadedAndNotStopped)
                return;

            EventAggregatorPhys.ScriptsRef[boxIndex].RequestStop();
        }

        /// <summary>
        /// Refreshes one station's caption, grid names and stop button. Calls from other threads
        /// are re-posted with BeginInvoke, which does not block the caller.
        /// </summary>
        public void UpdateGUIshowingRunState(int boxIndex)
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke((Action)(() => { UpdateGUIshowingRunState(boxIndex); }));
                return;
            }

            TabControl.TabPageCollection tabPages = tabControlTextOutput.TabPages;
            ScriptRunner r = Scripts[boxIndex];
            bool isRunning = r.RunEnvironment.LoadedAndNotStopped;

            string s;

            if (isRunning)
            {
                s = r.RunEnvironment.ProgramName;
                // With no program name, Remote and LocalMatlab sessions show a generic recording
                // label. Any other source is labelled as remotely controlled.
                if (s == null || s == "")
                {
                    if ((r.ScriptTypeLocalOrRemote == ClassLibraryShared.LocalOrRemote.Remote) ||
                        (r.ScriptTypeLocalOrRemote == ClassLibraryShared.LocalOrRemote.LocalMatlab))
                        s = @"*** Recording session ongoing ***";
                    else
                        s = @"Remotely controlled (Med-PC)";
                }
            }
            else
            {
                s = @"--- No session ongoing ---";
            }

            checkboxGrid.SetEnableStopButtonStatus(boxIndex, isRunning);

            // Valid indexes run from 0 to the tab count minus showClassicViewTab, minus 1. With 5
            // tabs, stations 0 to 3. Other indexes get a warning and nothing after this point is
            // updated.
            if (boxIndex >= tabPages.Count - showClassicViewTab || boxIndex < 0)
            {
                MessageBox.Show(@"Warning: program is trying to set tab text for nonexistent tab index " + boxIndex.ToString());
                return;
            }

            string stationID = Preferences.FirstBoxID.AddOffset(boxIndex).ToString() + (isRunning ? " - Running" : "");

            tabPages[boxIndex + showClassicViewTab].Text = @"Station  " + stationID;

            // Column 0 of the classic output row for the station shows the same ID text as the
            // tab.
            if (dataGridViewClassicOutput != null)
                dataGridViewClassicOutput.Rows[boxIndex].Cells[0].Value = stationID;

            checkboxGrid.SetNames(boxIndex, s, Scripts[boxIndex].RunEnvironment.SubjectName);

            UpdateEphysTabText(boxIndex);
        }

        /// <summary>
        /// Handles session load and stop events for one station. On a stop it copies the 16 virtual
        /// output states into the grid so the grid shows the final outputs, then refreshes the run
        /// state.
        /// </summary>
        private void EventAggregatorPhys_StartedStoppedSession(bool started, int boxIndex)
        {
            ScriptRunner r = Scripts[boxIndex];

            if (!started && r.RunEnvironment.USB_ref != null) // if script just ended, update checkbox display to program's final state
                checkboxGrid.SetCheckboxStates(CheckBoxGrid.Direction.Output, boxIndex, 16,
                    r.RunEnvironment.USB_ref.VirtualOutputsForAllBoxes.GetBoolArray(boxIndex));

            UpdateGUIshowingRunState(boxIndex);

            // For the selected ephys station, the trodalness choice is locked while a session runs
            // and unlocked when it stops.
            if ((boxIndex >= 0) && (boxIndex < Preferences.NumBoxes) && (EventAggregatorPhys.SelectedEphysChamberIndex == boxIndex))
            {
                if (controlSpikes.InvokeRequired)
                    BeginInvoke((Action)(() => {controlSpikes.comboBoxTrodalness.Enabled = !started;}));
                else
                    controlSpikes.comboBoxTrodalness.Enabled = !started;
            }
        }

    }

}
