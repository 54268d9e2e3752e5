/*
 * Abstract base for an analog acquisition board that feeds one or more recording stations (boxes).
 * Subclasses supply ConnectDAQ, GetData and DemuxAndFilterData, and call BufferCallback for each
 * arriving buffer; BufferCallback timestamps the buffer against MasterClock, filters it, extracts
 * spikes, refreshes LFP plots, feeds the audio monitor and writes data files. A 500 ms watchdog
 * timer, shared by all boards, runs watchdogTick. The tick reconnects a dropped device, carries
 * out pending disconnect requests, and tears down all tasks when buffers stop arriving.
 * Disconnects and restarts are requested by setting flags in ConnectionState, and the next
 * callback or tick acts on them. The class is also an NAudio WaveProvider16: WaveResampleForAudio
 * resamples one filtered channel into a circular buffer, and the audio output drains that buffer
 * through Read.
 */
using MiteVex.DataStructures;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Timers;
using System.Windows.Forms;
using GalmevanLibrary;
using NAudio.Wave;
using static MiteVex.EventAggregatorPhys;

namespace MiteVex
{
    /// <summary>
    /// Covers boxes StartingBoxIndex through EndBoxIndex inclusive. Per-box arrays such as
    /// PreampGain, DisplayScaleFactorBits and MaxDigitizationVoltageRangeAssumingUnityDaqGain are
    /// indexed by absolute box index, not by offset from StartingBoxIndex.
    /// </summary>
    abstract class ADBoard : WaveProvider16
    {
        public bool IsStatic;
        /// <summary>
        /// Key for this device in MasterClock calls, diagnostic storage and
        /// PhysicalChannelInfoArray; fixed at construction.
        /// </summary>
        public readonly int deviceInstance;
        /// <summary>
        /// Set in the constructor from BankMode: the device's full analog input count when BankMode
        /// is true, otherwise MaxChannelsPerBank. It bounds the channel loop in
        /// SetAllChannelsToReferenceID.
        /// </summary>
        public int MaxTheoreticalChannelsPerStation;
        public BufferConfig bufferConfig;
        public const int LOSS_CALCULATION_INTERVAL_SECONDS = 30;
        /// <summary>
        /// Reset to 0 by ResetAcquisition at every new connection.
        /// </summary>
        protected long rawSampleClockAtLastInstantaneousTally = 0;
        /// <summary>
        /// Channel configuration taken from EventAggregatorPhys.daqManager. It holds the
        /// virtual-to-physical channel maps and the reference electrode table that the reference
        /// methods below edit.
        /// </summary>
        protected EphysChannelConfig configRef;
        /// <summary>
        /// Per-box, per-channel raw and filtered buffers; BufferCallback fills them and the audio
        /// path reads the filtered samples back.
        /// </summary>
        protected EphysRawData ephysData;
        /// <summary>
        /// Rebuilt by GenerateTestWaveformSamples under lockObjTestWaveform; only the File case
        /// writes the right channel.
        /// </summary>
        protected double[] testWaveformLeft, testWaveformRight;
        protected bool shownTestWaveformTip = false;
        /// <summary>
        /// True while the PC sound card plays a test waveform. It blocks StartAudioMonitor and
        /// makes RequestStopAnalogOutput stop the sound card directly.
        /// </summary>
        private bool UsingSoundCardTestWaveform;
        /// <summary>
        /// Snapshot of !FlagRequestDisconnectInput taken near the start of each BufferCallback. It
        /// gates stimulation, the LFP plot refresh and SetupNextRead, so a pending disconnect stops
        /// new reads from being queued.
        /// </summary>
        private bool keepReading;
        /// <summary>
        /// Makes the buffer roll-over mismatch error appear once per board instance.
        /// </summary>
        private bool shownRollOverError;
        public double laserPulseTimeInOperantBoxTicks;
        protected ControlRasters controlRastersRef;
        #region WatchDogTimerClass
        /// <summary>
        /// Number of watchdogTick runs currently inside the locked section, counted across all
        /// boards; incremented after the lock is taken and decremented in finally.
        /// </summary>
        public static int watchdogEntryCount = 0;
        /// <summary>
        /// Watchdog counters and lock for one board. The System.Timers.Timer is static, so every
        /// board adds its watchdogTick to the same timer, and each instance's constructor sets the
        /// same 500 ms interval on it.
        /// </summary>
        public class WatchDogTimerClass
        {
            /// <summary>
            /// Shared by all instances. System.Timers.Timer raises Elapsed on thread-pool threads,
            /// so ticks can overlap, which watchdogTick handles with TryEnter.
            /// </summary>
            internal static System.Timers.Timer watchdogTimer = new System.Timers.Timer();
            /// <summary>
            /// Consecutive ticks without a data callback. Multiplied by the interval, it gives the
            /// silence duration that is compared with NoDataWarningTimeoutMilliseconds.
            /// </summary>
            public int consecTransmissionFailures { get; internal set; }
            /// <summary>
            /// Consecutive ticks that found a requested input disconnect still pending; when it
            /// reaches 2, the watchdog disposes the input tasks itself.
            /// </summary>
            public int consecDisconnectFailures { get; internal set; }
            /// <summary>
            /// Set by BufferCallback and OnConnectionStarted, and cleared by the next watchdog
            /// tick; a tick that finds it false counts one transmission failure.
            /// </summary>
            public bool ConfirmAlive;
            private const int WatchDogIntervalMilliseconds = 500;
            /// <summary>
            /// Taken with TryEnter by watchdogTick and with lock by RequestDisconnectAnalogInput,
            /// so a disconnect request cannot interleave with a tick of the same board.
            /// </summary>
            public object localWatchdogLock = new object();
            public WatchDogTimerClass() { watchdogTimer.Interval = WatchDogIntervalMilliseconds; }
            /// <summary>
            /// Subscribes the handler and starts the shared timer if it is not running. A delegate
            /// subscribed twice is invoked twice per tick.
            /// </summary>
            public void AddWatchdogTimerHandler(ElapsedEventHandler eh)
            {
                watchdogTimer.Elapsed += eh;
                if (!watchdogTimer.Enabled)
                    watchdogTimer.Start();
            }
            /// <summary>
            /// Stops the shared timer before unsubscribing, so the timer stays stopped for every
            /// board until a later AddWatchdogTimerHandler starts it again.
            /// </summary>
            public void RemoveWatchdogTimerHandler(ElapsedEventHandler eh)
            {
                watchdogTimer.Stop();
                watchdogTimer.Elapsed -= eh;
            }
        }
        public WatchDogTimerClass watchDogTimer = new WatchDogTimerClass();
        #endregion
        #region ChannelRange
        /// <summary>
        /// Half-open range of hardware channel indices [Min, Max): new ChannelRange(0, 32) contains
        /// 0 through 31, and GetSpan returns 32. Demux, spike extraction, audio and file writing
        /// each receive the range for the subunit being processed.
        /// </summary>
        public struct ChannelRange
        {
            public int Min;
            public int Max;
            public ChannelRange(int min, int max)
            {
                Min = min;
                Max = max;
            }
            public int GetSpan() { return Max - Min; }
            public bool Contains(int chan) { return chan >= Min && chan < Max; }
        }
        #endregion
        #region CallbackState
        /// <summary>
        /// Timing state for one device subunit. BufferCallback indexes the array by deviceSubunit,
        /// but for every subunit it reads the connection base VirtualTicksAtLastDaqConnection from
        /// entry 0.
        /// </summary>
        protected class CallbackState
        {
            /// <summary>
            /// Virtual tick just past the last processed buffer (its start plus its sample count).
            /// After a reconnect, the distance from here to the new start is logged as the
            /// acquisition gap.
            /// </summary>
            public double MostRecentBufferEndAdjustedRealTicks;
            /// <summary>
            /// Buffer time accumulated since the last clock-skew adjustment; AdjustClockSkew and
            /// ResetAcquisition set it back to 0.
            /// </summary>
            public double SecondsSinceLastSkewCalculation;
            public double CallbackEntryTimeMilliseconds;
            /// <summary>
            /// MasterClock ticks captured when the callback began, or when skew was last measured.
            /// CalculateClockSkewDiagnostics compares this value with the tick at which the data
            /// was expected.
            /// </summary>
            public double CallbackEntryVirtualTicks;
            public double CallbackStartLatency;
            /// <summary>
            /// MasterClock tick that corresponds to hardware sample 0 of the current connection;
            /// set by SetAdjustedRealSampleTime on the first buffer.
            /// </summary>
            public double VirtualTicksAtLastDaqConnection;
            /// <summary>
            /// Oversampled samples handed to processing since the connection started; added to the
            /// base above to timestamp each buffer.
            /// </summary>
            public long VirtualSamplesProcessedSinceConnecting;
            public int numBuffers;
            // Output callback stats
            public double AnalogOutputCallbackEntryTime;
            public double AnalogOutputCallbackEntryTicks;
            public long OutputSamplesProcessedSinceRestart;
        }
        #endregion
        #region ConnectionState
        /// <summary>
        /// Connection flags shared by the acquisition callback, the watchdog thread and UI
        /// requests. A request is made by setting a Flag* field, which BufferCallback or
        /// watchdogTick then carries out, rather than by tearing tasks down directly.
        /// </summary>
        public class ConnectionState
        {
            /// <summary>
            /// When true, the watchdog keeps trying to reconnect after input drops. Explicit
            /// disconnect requests clear it.
            /// </summary>
            public bool AttemptPersistentConnect;
            bool _isInputConnected;
            public bool isInputConnected
            {
                get { return _isInputConnected; }
                // Setting true clears any earlier hardware fault and the reconnect delay counter.
                // Setting false drops a pending disconnect request, because the disconnect has now
                // happened.
                set
                {
                    _isInputConnected = value;
                    if (value)
                    {
                        hardwareFault = false;
                        reconnectDelay = 0;
                    }
                    else
                        FlagRequestDisconnectInput = false;
                }
            }
            /// <summary>
            /// True while ConnectDAQ_Safe is inside ConnectDAQ; the watchdog skips its own
            /// reconnect attempt during that time so two connects never overlap.
            /// </summary>
            public bool InputConnectSetupOngoing;
            public bool hardwareFault;
            /// <summary>
            /// Watchdog ticks counted while disconnected. A reconnect is tried only once the
            /// counter reaches 2, so the first tick after a drop is skipped.
            /// </summary>
            public int reconnectDelay;
            /// <summary>
            /// Set by ResetAcquisition. It tells BufferCallback that the next buffer is the first
            /// of a connection, so the timestamp base must be established.
            /// </summary>
            public bool awaitingFirstBufferAfterConnecting;
            public bool isOutputConnected;
            public bool FlagRequestDisconnectInput;
            public bool FlagRequestStopOutput;
            /// <summary>
            /// Set together with FlagRequestDisconnectInput by RequestRestartIfRunning, so that
            /// BufferCallback connects again after disposing the input.
            /// </summary>
            public bool FlagRequestReconnectInput;
        }
        #endregion
        #region abstract methods
        /// <summary>
        /// Opens the device and starts acquisition. It is reached through ConnectDAQ_Safe, which
        /// refuses when input is already connected and marks setup as ongoing.
        /// </summary>
        public abstract bool ConnectDAQ();
        /// <summary>
        /// Counts raw, not oversampled, hardware samples since the connection started; callers
        /// multiply by OversampleRatio to get virtual ticks.
        /// </summary>
        public abstract long GetEstimatedHardwareSamplesSinceLastConnection(int deviceSubunit);
        /// <summary>
        /// Reads the next buffer for the subunit and returns its raw sample count; BufferCallback
        /// multiplies that count by OversampleRatio to get the virtual count.
        /// </summary>
        public abstract int GetData(int deviceSubunit);
        /// <summary>
        /// Demultiplexes and filters the channels in the range, timestamped at the given virtual
        /// tick. Returns true when the digitization range changed during filtering, which makes
        /// BufferCallback resize buffers and redo roll-over bookkeeping.
        /// </summary>
        public abstract bool DemuxAndFilterData(int numRawSamples, ChannelRange channelList, long bufferStartTimeVirtualTicks);
        #endregion
      
        #region Timer tick for watchdog
        /// <summary>
        /// Runs every 500 ms for each board. In order, it handles a pending forced disconnect, then
        /// a reconnect attempt while disconnected, then the data-arrival check while connected.
        /// With the default 5000 ms timeout, ten consecutive ticks without ConfirmAlive (10 × 500 =
        /// 5000) call DisposeAllTasks.
        /// </summary>
        private void watchdogTick(object sender, EventArgs a)
        {
            // Does nothing during shutdown, so no reconnect or disposal runs alongside teardown.
            if (Program.ShuttingDown)
                return;
            // Skips this tick instead of blocking when the previous tick is still running or a
            // disconnect request holds the lock; the counters advance on a later tick.
            if (!System.Threading.Monitor.TryEnter(watchDogTimer.localWatchdogLock))
                return;
            try
            {
                watchdogEntryCount++;
                // Local cast of the sender; its Interval converts the failure count into
                // milliseconds below.
                System.Timers.Timer watchdogTimer = (System.Timers.Timer)sender;
                #region Forced disconnection
                if (connectionState.FlagRequestDisconnectInput)
                {
                    // Gives BufferCallback one tick to dispose the input itself. The first tick
                    // that sees the request only counts; the second consecutive tick disposes from
                    // the watchdog thread and resets the count.
                    if (IsInputConnected)
                    {
                        if (++watchDogTimer.consecDisconnectFailures >= 2)
                        {
                            DisposeAnalogInputTasks();
                            watchDogTimer.consecDisconnectFailures = 0;
                            return;
                        }
                    }
                    else
                    {
                        // Input is already down, so the request is satisfied and cleared.
                        connectionState.FlagRequestDisconnectInput = false;
                        watchDogTimer.consecDisconnectFailures = 0;
                    }
                    // A requested disconnect must not be undone by automatic reconnection, so
                    // persistent reconnect is turned off here as well.
                    connectionState.AttemptPersistentConnect = false;
                    watchDogTimer.consecTransmissionFailures = 0;
                    return;
                }
                #endregion
                if (!connectionState.isInputConnected)
                {
                    // Reconnects only if a persistent connection was requested and no connect is
                    // already in progress.
                    if (!connectionState.AttemptPersistentConnect) return;
                    if (connectionState.InputConnectSetupOngoing)
                        return;
                    // The first tick after a drop raises the counter to 1 and returns; later ticks
                    // try to reconnect. The counter keeps rising while attempts fail and returns
                    // to 0 when input connects.
                    if (++connectionState.reconnectDelay < 2) return;
                    // Not connected.  Try periodically to restart, if we should.
                    if (Preferences.Get(Preferences.PreferenceBoolean.AutoReconnect))
                    {
                        if (ConnectDAQ_Safe())
                        {
                            // After a successful reconnect, rewrites the hardware references for
                            // every box on the board and restarts the failure count.
                            WriteHardwareReferenceAllBoxesInBoard();
                            watchDogTimer.consecTransmissionFailures = 0;
                        }
                    }
                    return;
                }
                // While connected, the delay stays at 0, so a later drop again waits one tick
                // before retrying.
                connectionState.reconnectDelay = 0;
                /* We just got a data callback, so the USB connection is providing data and must be alive.  Return */
                if (watchDogTimer.ConfirmAlive)
                {
                    watchDogTimer.ConfirmAlive = false;
                    watchDogTimer.consecTransmissionFailures = 0;
                    return;
                }
                /* If we didn't get a data callback, we better check to see that we should have gotten one! */
                if (++watchDogTimer.consecTransmissionFailures * watchdogTimer.Interval >= NoDataWarningTimeoutMilliseconds)
                    DisposeAllTasks();
            }
            finally
            {
                // Released in finally, so an exception from ConnectDAQ_Safe or a disposal cannot
                // leave the lock held and block every later tick.
                System.Threading.Monitor.Exit(watchDogTimer.localWatchdogLock);
                watchdogEntryCount--;
            }
        }
        #endregion
        #region Accessors for device information
        public ADBoardCollection.DeviceInfo DevInfo { get; protected set; }
        public bool IsInputOrOutputConnected { get { return connectionState.isInputConnected || connectionState.isOutputConnected; } }
        public bool IsInputConnected { get { return connectionState.isInputConnected; } }
        public bool IsOutputConnected { get { return connectionState.isOutputConnected; } }
        /* Returns true if device is disconnected but in the process of waiting to reconnect when it becomes plugged in. */
        public bool IsConnectionPending { get { return connectionState.AttemptPersistentConnect && !connectionState.isInputConnected; } }
        public bool IsHardwareFault { get { return connectionState.hardwareFault; } set { connectionState.hardwareFault = value; } }
        public int StartingBoxIndex { get; protected set; }
        public int EndBoxIndex { get; protected set; } // Matters primarily for DAQ_Bank.
        /// <summary>
        /// Indexed by absolute box index; the constructor fills this board's range with
        /// DevInfo.DefaultPreampGain.
        /// </summary>
        protected double[] PreampGain = new double[Constants.MAX_STATIONS];
        /// <summary>
        /// Silence allowed before the watchdog disposes all tasks; subclasses can override it.
        /// </summary>
        public virtual int NoDataWarningTimeoutMilliseconds => 5000;
        /// <summary>
        /// Returns 0 for any box outside this board's range, so callers can query any box index.
        /// </summary>
        public double GetPreampGain(int boxIndex)
        {
            if (boxIndex < StartingBoxIndex || boxIndex > EndBoxIndex)
                return 0;
            return PreampGain[boxIndex];
        }
        /// <summary>
        /// Manual gain change for one bank, applied to box StartingBoxIndex + bankIndex. It is
        /// ignored for an out-of-range bank, a non-positive gain, or while automatic gain setting
        /// is on. Otherwise it recomputes that box's display scale and announces the updated gain
        /// list.
        /// </summary>
        public void SetPreampGainBank(int bankIndex, double gain)
        {
            if (bankIndex < 0 || bankIndex >= DevInfo.BanksPerDevice)
                return;
            if (Preferences.Get(Preferences.PreferenceBoolean.AutomaticallySetGains))
                return;
            if (gain <= 0)
                return;
            PreampGain[StartingBoxIndex + bankIndex] = gain;
            SetVoltageRange(StartingBoxIndex + bankIndex);
            EventAggregatorPhys.OnUpdatedSupportedGainList(StartingBoxIndex + bankIndex);
        }
        #endregion
        #region Accessors for DAQ raw and derived data
        /// <summary>
        /// Sample rate after oversampling; for example, a raw rate of 15625 Hz with OversampleRatio
        /// 2 gives 31250 Hz. All virtual-tick arithmetic in this class uses this rate.
        /// </summary>
        public double VirtualAcquisitionSampleRate => bufferConfig.RawAcquisitionSampleRate * bufferConfig.OversampleRatio;
        /// <summary>
        /// Integer decimation from the virtual rate down to the preferred LFP rate. For example,
        /// 31250 Hz with a 1000 Hz target gives Math.Round(31.25) = 31, so the actual LFP rate is
        /// 31250 / 31 ≈ 1008.06 Hz.
        /// </summary>
        public int LfpDecimationFactor => (int)Math.Round(VirtualAcquisitionSampleRate / Preferences.Get(Preferences.PreferenceInteger.SampleRateTargetLFP));
        /// <summary>
        /// Samples kept for about 25 s of LFP plotting; with the numbers above, (int)(31250 × 25 /
        /// 31) = 25201. Returns 0 when the decimation factor rounds to 0.
        /// </summary>
        public int LfpPlotBufferSamples => LfpDecimationFactor == 0 ? 0 : (int)(VirtualAcquisitionSampleRate * 25.0 / LfpDecimationFactor);
        /// <summary>
        /// Converts the sample count back to seconds: 25201 / 31250 × 31 ≈ 24.999 s, slightly under
        /// 25 because of the truncation above.
        /// </summary>
        public double LfpPlotBufferDurationSeconds => (LfpPlotBufferSamples / VirtualAcquisitionSampleRate) * LfpDecimationFactor;
        public double LfpSampleRate => VirtualAcquisitionSampleRate / LfpDecimationFactor;
        public double GetPlotBufferDurationSeconds() { return bufferConfig.BufferNumSamples / VirtualAcquisitionSampleRate; }
        public double GetPreSpikeDurationSeconds() { return bufferConfig.PreSpikeSamples / VirtualAcquisitionSampleRate; }
        public double GetSpikeDurationSeconds() { return bufferConfig.SpikeWaveNumSamples / VirtualAcquisitionSampleRate; }
        /// <summary>
        /// Periodic-noise window in virtual samples; for example, 20 ms at 31250 Hz is 625, which
        /// GetPeriodicBufferNumElements floors to an element count.
        /// </summary>
        public double GetPeriodicBufferDurationInDaqSampleUnits() { return Preferences.PeriodicNoiseMilliseconds() * VirtualAcquisitionSampleRate / 1000; }
        public int GetPeriodicBufferNumElements() { return (int)Math.Floor(GetPeriodicBufferDurationInDaqSampleUnits()); }

        /// <summary>
        /// Per box, the whole-number log2 of how many times the headstage input range exceeds the
        /// display range; written by SetVoltageRange.
        /// </summary>
        public byte[] DisplayScaleFactorBits { get; private set; } = new byte[Constants.MAX_STATIONS];
        /// <summary>
        /// Per box, the peak-to-peak digitizer range at unity DAQ gain; dividing it by PreampGain
        /// gives the range at the headstage input.
        /// </summary>
        public double[] MaxDigitizationVoltageRangeAssumingUnityDaqGain = new double[Constants.MAX_STATIONS];

        /// <summary>
        /// Two tallies that ResetAcquisition sets to -1 at each new connection.
        /// </summary>
        protected long[] totalCorrectedSamplesLostPreviousMinute = new long[2];
        #endregion
        #region protected fields
        protected readonly ConnectionState connectionState = new ConnectionState();
        protected Random r = new Random();
        protected int analogOutputSamplesRemaining = -1;
        /// <summary>
        /// One timing state per subunit, allocated in the constructor. BufferCallback's
        /// first-buffer reset zeroes the counts in entries 0 and 1.
        /// </summary>
        protected CallbackState[] callbackState = new CallbackState[4];
        protected object lockObject = new object();
        /// <summary>
        /// Passed to MasterClock.SetInitialSkewsPerBlock by ResetAcquisition.
        /// </summary>
        protected int SKEW_UPDATE = 50;
        #endregion
        #region Constructor
        /// <summary>
        /// The order of steps matters. DevInfo, configRef and deviceInstance must be set before
        /// CreatePhysicalChannels uses them, and BankMode before MaxTheoreticalChannelsPerStation
        /// reads it. The constructor subscribes to five EventAggregatorPhys events and the shared
        /// watchdog timer; CloseBoard removes each of these subscriptions.
        /// </summary>
        public ADBoard(ADBoardCollection.DeviceInfo _devInfo, EphysRawData rawData, int deviceInstance, 
            int startEphysBoxIndex, bool useSoundCardForTestWaveform, bool bankMode = false)
        {
            this.DevInfo = _devInfo;
            this.configRef = EventAggregatorPhys.daqManager.ChannelConfig;
            this.ephysData = rawData;
            this.deviceInstance = deviceInstance;
            this.StartingBoxIndex = startEphysBoxIndex;
            // In bank mode there is one box per bank: starting box 2 with 4 banks covers boxes 2
            // through 5. Otherwise the board covers only its starting box.
            this.EndBoxIndex = startEphysBoxIndex + (bankMode ? _devInfo.BanksPerDevice - 1 : 0); // MatlabFileIO.ReadMatlabFile depends on this endpoint when LoadChannelConfig()
            for (int i = StartingBoxIndex; i <= EndBoxIndex; i++)
                PreampGain[i] = _devInfo.DefaultPreampGain;
            CreatePhysicalChannels(deviceInstance);
            EventAggregatorPhys.SetAudio += SetAudioMonitor;
            EventAggregatorPhys.ClearHistogramAndScatterplots += EventAggregator_ClearStatistics;
            EventAggregatorPhys.StartedStoppedDaqInput += EventAggregatorPhys_StartedStoppedDaqInput;
            this.BankMode = bankMode;
            // Reset to zero here; BufferCallback multiplies it by OversampleRatio to move
            // timestamps earlier.
            DevInfo.HardwareDelayRawSamples = 0;
            EventAggregatorPhys.ChangedHardwareVsSoftwareReference += EventAggregatorPhys_ChangedHardwareVsSoftwareReference;
            EventAggregatorPhys.SetStimulationType += EventAggregatorPhys_SetStimulationType;
            MaxTheoreticalChannelsPerStation = BankMode ? _devInfo.NumMaxAvailableAnalogInputChannels : _devInfo.MaxChannelsPerBank;
            // From here on the shared timer calls watchdogTick. The lock and connection state
            // already exist, so an early tick finds the board disconnected with no persistent
            // connect requested and returns.
            watchDogTimer.AddWatchdogTimerHandler(watchdogTick);
            for (int i = 0; i < callbackState.Length; i++)
                callbackState[i] = new CallbackState();
            bufferConfig = new BufferConfig(_devInfo);
            Program.AppendDiagnosticLogTextTimestamp("Initialized device type: \"" + _devInfo.DeviceShortName + "\" for station " + (startEphysBoxIndex + 1)
                + " with " + _devInfo.NumMaxAvailableAnalogInputChannels + " max analog channels and " + _devInfo.NumAvailableDigitalChannels + " digital channels.\r\n");
        }
        #endregion
        #region Preamp gain
        /// <summary>
        /// Applies one peak-to-peak range to every box on the board.
        /// </summary>
        protected void SetVoltageRangeAll(double maxRange)
        {
            for (int boxIndex = StartingBoxIndex; boxIndex <= EndBoxIndex; boxIndex++)
                SetVoltageRange(boxIndex, maxRange);
        }
        /// <summary>
        /// A range of 0 keeps the stored range and only recomputes DisplayScaleFactorBits. Example:
        /// a 10 V range with gain 1000 gives 0.01 V at the headstage; 0.01 / 78e-6 ≈ 128.2, whose
        /// log2 ≈ 7.002 truncates to 7. A headstage range below 78e-6 gives 0.
        /// </summary>
        public void SetVoltageRange(int boxIndex, double PeakToPeakPreampOutputVoltageRange = 0)
        {
            if (PeakToPeakPreampOutputVoltageRange != 0)
                MaxDigitizationVoltageRangeAssumingUnityDaqGain[boxIndex] = PeakToPeakPreampOutputVoltageRange;

            // calculate scaling factor which takes us from A-D output to microvolts at the input to the headstage
            double voltageAtInputToPreamp = MaxDigitizationVoltageRangeAssumingUnityDaqGain[boxIndex] / PreampGain[boxIndex];
            double DisplayVoltageRangeNeeded = 78 * 0.000001;
            if (voltageAtInputToPreamp < DisplayVoltageRangeNeeded)
                DisplayScaleFactorBits[boxIndex] = 0;
            else
                DisplayScaleFactorBits[boxIndex] = (byte)Math.Log(voltageAtInputToPreamp / DisplayVoltageRangeNeeded, 2);
        }
        #endregion
        #region Box and board channel counts
        /// <summary>
        /// Uses the channel count of the current connection, or the device maximum while that count
        /// is still 0.
        /// </summary>
        private int GetNumActivatedChannelsInDevice => bufferConfig.CurrentConnectionHardwareChannelCount == 0 ? DevInfo.NumMaxAvailableAnalogInputChannels
            : bufferConfig.CurrentConnectionHardwareChannelCount;
        /// <summary>
        /// In bank mode the count is capped at one bank, so 64 active channels with 32 per bank
        /// report 32; otherwise every active channel belongs to the station.
        /// </summary>
        public int GetNumActivatedChannelsInStation
        {
            get
            {
                int numActivatedAnalogChansInDevice = GetNumActivatedChannelsInDevice;
                return BankMode ? (numActivatedAnalogChansInDevice < DevInfo.MaxChannelsPerBank ? numActivatedAnalogChansInDevice : DevInfo.MaxChannelsPerBank) : numActivatedAnalogChansInDevice;
            }
        }
        #endregion
        #region Connect/Disconnect
        /// <summary>
        /// Enables watchdog reconnects for devices that allow retry, then tries once. Such devices
        /// report success even when this attempt fails, because the watchdog keeps retrying.
        /// </summary>
        public bool ConnectDaqPersistent()
        {
            if (DevInfo.AllowAutoRetry)
                connectionState.AttemptPersistentConnect = true;
            if (ConnectDAQ_Safe()) return true;
            return (DevInfo.AllowAutoRetry);
        }
        /// allows for greater safety w/ thread processing
        ///<summary> Connect DAQ </summary>
        public bool ConnectDAQ_Safe()
        {
            // Refuses when input is already connected or there is no device info, and drops any
            // pending reconnect request, so a restart cannot connect twice.
            if (IsInputConnected || DevInfo == null)
            {
                connectionState.FlagRequestReconnectInput = false;
                return false;
            }
            // Marks setup as in progress so the watchdog skips its own connect; the finally clears
            // both flags even if ConnectDAQ throws.
            connectionState.InputConnectSetupOngoing = true;
            try { return ConnectDAQ(); }
            finally
            {
                connectionState.FlagRequestReconnectInput = false;
                connectionState.InputConnectSetupOngoing = false;
            }
        }
        public virtual void DisposeDigitalTasks() { }
        /// <summary>
        /// Raises the stopped event for this board's boxes before clearing isInputConnected, whose
        /// setter also clears the disconnect flag.
        /// </summary>
        public virtual void DisposeAnalogInputTasks()
        {
            connectionState.FlagRequestDisconnectInput = false;
            OnStartedStoppedDaqInput(false, StartingBoxIndex, EndBoxIndex);
            connectionState.isInputConnected = false;
        }
        /// <summary>
        /// Clears the stop request and output state, including sound-card test-waveform mode, then
        /// announces that output stopped.
        /// </summary>
        public virtual void DisposeAnalogOutputTasks()
        {
            connectionState.FlagRequestStopOutput = false;
            connectionState.isOutputConnected = false;
            UsingSoundCardTestWaveform = false;
            OnStartedStoppedDaqOutput(false);
        }
        /// <summary>
        /// Sets the software spike reference of one channel, or of every channel in the station
        /// when virtualChannel is negative; that path returns true whatever each channel returns.
        /// Excluded channels are left unchanged. The channel group of the previous reference has
        /// its cluster plots refreshed before the reference is replaced.
        /// </summary>
        public virtual bool AssignSoftwareReferenceSpike(int ephysBoxIndex, int virtualChannel, int reference)
        {
            if (ephysBoxIndex < 0 || ephysBoxIndex >= configRef.VirtualUnitInfoArray.Length) return false;
            var channelArrayLenthForStation = configRef.VirtualUnitInfoArray[ephysBoxIndex].Length;
            if (virtualChannel >= channelArrayLenthForStation) return false;
            if (virtualChannel < 0)
            {
                for (int channelIndex = 0; channelIndex < channelArrayLenthForStation; channelIndex++)
                    AssignSoftwareReferenceSpike(ephysBoxIndex, channelIndex, reference);
                return true;
            }
            VirtualUnitInfo vui = configRef.VirtualUnitInfoArray[ephysBoxIndex][virtualChannel];
            if (vui.Exclude) return false;
            int formerSpikeReference = vui.SoftwareReferenceVirtualChannelIndexSpike;
            if (formerSpikeReference >= 0)
                configRef.RefreshSpikeClusterPlotsAllChannelsInTrodalGroup(configRef.VirtualUnitInfoArray[ephysBoxIndex][formerSpikeReference]);
            vui.SoftwareReferenceVirtualChannelIndexSpike = reference;
            OnUpdatedChannelConfiguration(ephysBoxIndex, virtualChannel);
            return true;
        }
        /// <summary>
        /// Same procedure as AssignSoftwareReferenceSpike, but for the EEG reference. It also
        /// refreshes the spike cluster plots of the former reference's channel group.
        /// </summary>
        public virtual bool AssignSoftwareReferenceEEG(int ephysBoxIndex, int virtualChannel, int reference)
        {
            if (ephysBoxIndex < 0 || ephysBoxIndex >= configRef.VirtualUnitInfoArray.Length) return false;
            var channelArrayLenthForStation = configRef.VirtualUnitInfoArray[ephysBoxIndex].Length;
            if (virtualChannel >= channelArrayLenthForStation) return false;
            if (virtualChannel < 0)
            {
                for (int channelIndex = 0; channelIndex < channelArrayLenthForStation; channelIndex++)
                    AssignSoftwareReferenceEEG(ephysBoxIndex, channelIndex, reference);
                return true;
            }
            VirtualUnitInfo vui = configRef.VirtualUnitInfoArray[ephysBoxIndex][virtualChannel];
            if (vui.Exclude) return false;
            int formerEegReference = vui.SoftwareReferenceVirtualChannelIndexEEG;
            if (formerEegReference >= 0)
                configRef.RefreshSpikeClusterPlotsAllChannelsInTrodalGroup(configRef.VirtualUnitInfoArray[ephysBoxIndex][formerEegReference]);
            vui.SoftwareReferenceVirtualChannelIndexEEG = reference;
            OnUpdatedChannelConfiguration(ephysBoxIndex, virtualChannel);
            return true;
        }
        /// <summary>
        /// The base device has no per-channel hardware reference and reports false; subclasses can
        /// override it.
        /// </summary>
        public virtual bool SetHardwareReferenceForChannel(VirtualUnitInfo vui) => false;
        public virtual double GetDataLossRate(int deviceSubunit, bool instantaneous) => 0;
        public virtual int NumSubDevices => 1;
        /// <summary>
        /// A negative subunit sums over all subunits, so with NumSubDevices 2 the result is rate(0)
        /// + rate(1). Returns 0 while input is disconnected; the base per-subunit overload also
        /// returns 0.
        /// </summary>
        public double GetDataLossRate(bool instantaneous, int deviceSubunit = -1)
        {
            if (!IsInputConnected) return 0;
            double DataLossRate = 0;
            if (deviceSubunit >= 0)
                DataLossRate = GetDataLossRate(deviceSubunit, instantaneous);
            else
            {
                // Sum up loss from all sub useunits
                for (int i = 0; i < NumSubDevices; i++)
                    DataLossRate += GetDataLossRate(i, instantaneous);
            }
            return DataLossRate;
        }


        /// <summary>
        /// Allocates the device's physical channel array on first use, then replaces every entry
        /// with a fresh one per analog input. The bank is channel / MaxChannelsPerBank, so with 32
        /// channels per bank, channel 40 is in bank 1.
        /// </summary>
        public void CreatePhysicalChannels(int deviceIndex)
        {
            if (configRef.PhysicalChannelInfoArray[deviceIndex] == null) configRef.PhysicalChannelInfoArray[deviceIndex] = new PhysicalUnitInfo[DevInfo.NumMaxAvailableAnalogInputChannels];
            for (int j = 0; j < DevInfo.NumMaxAvailableAnalogInputChannels; j++)
                configRef.PhysicalChannelInfoArray[deviceIndex][j] = new PhysicalUnitInfo(deviceIndex, j / DevInfo.MaxChannelsPerBank, j);
        }
        /// <summary>
        /// Shuts down all tasks, then detaches every handler the constructor attached, including
        /// watchdogTick.
        /// </summary>
        public void CloseBoard()
        {
            DisposeAllTasks();
            EventAggregatorPhys.SetAudio -= SetAudioMonitor;
            EventAggregatorPhys.ClearHistogramAndScatterplots -= EventAggregator_ClearStatistics;
            EventAggregatorPhys.StartedStoppedDaqInput -= EventAggregatorPhys_StartedStoppedDaqInput;
            watchDogTimer.RemoveWatchdogTimerHandler(watchdogTick);
            EventAggregatorPhys.ChangedHardwareVsSoftwareReference -= EventAggregatorPhys_ChangedHardwareVsSoftwareReference;
            EventAggregatorPhys.SetStimulationType -= EventAggregatorPhys_SetStimulationType;
        }
        #endregion
        public virtual void SetupNextRead() { }
        /// <summary>
        /// Peak-to-peak range at the headstage input: digitizer range divided by the box's preamp
        /// gain, for example 10 V / 1000 = 0.01 V.
        /// </summary>
        public double GetVoltageRangeAtHeadstageExcludingChannelSpecificGain(int boxIndex)
        {
            return MaxDigitizationVoltageRangeAssumingUnityDaqGain[boxIndex] / PreampGain[boxIndex];
        }
        /// <summary>
        /// Spreads the full 16-bit code span over that range: 65536 / 0.01 V = 6,553,600 codes per
        /// volt.
        /// </summary>
        public double Get16_bitQuantaPerVolts(int boxIndex)
        {
            return 65536.0 / GetVoltageRangeAtHeadstageExcludingChannelSpecificGain(boxIndex);
        }
        /// <summary>
        /// Same calculation using the device's native resolution, 2^ResolutionBits divided by the
        /// range; a 12-bit device over 0.01 V gives 409,600 codes per volt.
        /// </summary>
        public double GetOriginalQuantaPerVolts(int boxIndex)
        {
            return Math.Pow(2, DevInfo.ResolutionBits) / GetVoltageRangeAtHeadstageExcludingChannelSpecificGain(boxIndex);
        }
        /// <summary>
        /// Reacts only when the event's box range overlaps this board's. A board covering boxes
        /// 4..7 ignores an event for 0..3 because StartingBoxIndex 4 &gt; 3. A start event resumes
        /// the elapsed stopwatch; a stop event resets it and logs.
        /// </summary>
        private void EventAggregatorPhys_StartedStoppedDaqInput(bool state, int restartCount, int _startBoxIndex, int _endBoxIndex)
        {
            if (EndBoxIndex < _startBoxIndex || StartingBoxIndex > _endBoxIndex) return;
            if (state)
            {
                elapsedThisAcquistion.Start();
                return;
            }
            elapsedThisAcquistion.Reset();
            Program.AppendDiagnosticLogTextTimestamp("Stopped acquisition for box index " + StartingBoxIndex);
        }
        /// <summary>
        /// True when any box on this board has a script loaded and not stopped.
        /// </summary>
        public bool IsAnySessionRunning()
        {
            var scriptsRef = EventAggregatorPhys.ScriptsRef;
            for (int boxIndex = StartingBoxIndex; boxIndex <= EndBoxIndex; boxIndex++)
            {
                if (boxIndex >= scriptsRef.Length)
                    break; // This can happen if MatlabFileIO opens a 64-box file. Can't just iterate on ScriptsRef.
                if (scriptsRef[boxIndex].RunEnvironment.LoadedAndNotStopped)
                    return true;
            }
            return false;
        }

        #region Disconnect methods
        /// <summary>
        /// Turns off persistent reconnect under the watchdog lock, so a tick cannot start a
        /// reconnect in between. If input is already down, it only announces the stop. Otherwise it
        /// sets the flag, and the next BufferCallback on subunit 0, or the watchdog after two
        /// ticks, disposes the input.
        /// </summary>
        public void RequestDisconnectAnalogInput()
        {
            lock (watchDogTimer.localWatchdogLock)
            {
                connectionState.AttemptPersistentConnect = false;
                if (!connectionState.isInputConnected)
                {
                    OnStartedStoppedDaqInput(false, StartingBoxIndex, EndBoxIndex);
                    return;
                }
            }
            // Checked again outside the lock; if input dropped in the meantime, the flag stays
            // cleared.
            if (connectionState.isInputConnected)
                connectionState.FlagRequestDisconnectInput = true;
            else
                connectionState.FlagRequestDisconnectInput = false;
        }
        /// <summary>
        /// Sound-card output is stopped at once, while device output is only flagged for the
        /// subclass to stop. When no output is running, the flag is cleared.
        /// </summary>
        public virtual void RequestStopAnalogOutput()
        {
            if (connectionState.isOutputConnected)
            {
                connectionState.FlagRequestStopOutput = true;
                if (UsingSoundCardTestWaveform)
                    Tools.StopWave();
            }
            else
                connectionState.FlagRequestStopOutput = false;
        }
        /// <summary>
        /// Also turns the audio monitor off through the aggregator before stopping output.
        /// </summary>
        public void RequestDisconnectAnalogInputOutput()
        {
            RequestDisconnectAnalogInput();
            EventAggregatorPhys.TriggerSetAudio(AudioEnabledState.Off, -1, -1, -1);
            RequestStopAnalogOutput();
        }
        /// <summary>
        /// Disposes analog input first, then analog output, then digital tasks, and finally resets
        /// the acquisition stopwatch.
        /// </summary>
        public void DisposeAllTasks()
        {
            DisposeAnalogInputTasks();
            DisposeAnalogOutputTasks();
            DisposeDigitalTasks();
            elapsedThisAcquistion.Reset();
        }
        #endregion
        #region Clock skew
        /// <summary>
        /// Converts samples counted since the connection started into MasterClock ticks by adding
        /// the connection base; for example, base 996,000 plus 52,000 samples gives 1,048,000.
        /// </summary>
        public double GetAdjustedRealTicksFromSamplesAcquiredAfterLatestDaqStart(double virtualSamplesAcquired)
        {
            return virtualSamplesAcquired + callbackState[0].VirtualTicksAtLastDaqConnection;
        }
        /// <summary>
        /// Sets the base so the current clock reading lines up with the samples already acquired: a
        /// reading of 1,000,000 with 4,000 oversampled samples gives a base of 996,000. Only entry
        /// 0 is written, and all subunits read it.
        /// </summary>
        public void SetAdjustedRealSampleTime(double desiredReading, long DaqRealOverSamplesAcquired)
        {
            callbackState[0].VirtualTicksAtLastDaqConnection = desiredReading - DaqRealOverSamplesAcquired;
        }
        private double GetProcessingDelayInSeconds(int bufSize, int deviceSubunit)
        {
            double adjustedRealNow = MasterClock.GetVirtualDaqTicks(deviceInstance);
            double skewVirtualSamples = adjustedRealNow - callbackState[deviceSubunit].VirtualTicksAtLastDaqConnection
                - callbackState[deviceSubunit].VirtualSamplesProcessedSinceConnecting
                - bufSize;
            return skewVirtualSamples / VirtualAcquisitionSampleRate;
        }
        #endregion
        #region Waveform stimulation
        public enum DiagnosticOutputState { On, Off, RegenerateWaveform }
        /// <summary>
        /// On plays the configured test waveform. Off requests an output stop. RegenerateWaveform
        /// rebuilds the samples with sr = 0, so the device's output rate is used, and its amplitude
        /// is not multiplied by 32768 as it is in StartTestWaveformImmediately.
        /// </summary>
        public void StartStopOutput(int boxIndex, DiagnosticOutputState OnState, double amplitude)
        {
            switch (OnState)
            {
                case DiagnosticOutputState.On:
                    StartTestWaveformImmediately(TestWaveformType, boxIndex, TestWaveformInverted, -1, amplitude);
                    break;
                case DiagnosticOutputState.Off:
                    RequestStopAnalogOutput();
                    break;
                case DiagnosticOutputState.RegenerateWaveform:
                    int sr = 0;
                    GenerateTestWaveformSamples(TestWaveformType, ref sr, TestWaveformInverted, amplitude);
                    break;
            }
        }
        #endregion
        /// <summary>
        /// Clears one channel's sort points and histograms; does nothing when the channel has no
        /// data buffers.
        /// </summary>
        protected void EventAggregator_ClearStatistics(int boxIndex, int channel)
        {
            if (ephysData[boxIndex, channel] == null) return;
            ephysData[boxIndex, channel].SortPointBuffer.Clear();
            ephysData[boxIndex, channel].RasterDataForChannel.ClearAllHistograms();
        }
        #region Events
        /// <summary>
        /// Runs while this board's input is acquiring; reset on stop and in DisposeAllTasks.
        /// </summary>
        private readonly Stopwatch elapsedThisAcquistion = new Stopwatch();
        public TimeSpan ElapsedThisAcquisition => elapsedThisAcquistion.Elapsed;
        #endregion
        #region Test waveform generation
        /// <summary>
        /// Guards testWaveformLeft and testWaveformRight while they are rebuilt.
        /// </summary>
        protected object lockObjTestWaveform = new object();
        /// <summary>
        /// Plays the waveform through the PC sound card. The audio monitor is turned off first
        /// because it uses the same sound card, and volume is scaled by 32768 to the 16-bit sample
        /// range. After a successful start, output counts as connected until audioDoneProc runs.
        /// </summary>
        public virtual void StartTestWaveformImmediately(TestWaveform waveformType, int ephysBoxIndex, bool inverted, double msDuration = -1, double volume = 1)
        {
            int sr = 44100;
            TriggerSetAudio(AudioEnabledState.Off, -1, -1, -1);
            GenerateTestWaveformSamples(waveformType, ref sr, inverted, volume * 32768);
            if (Tools.PlayBufferToSpeakers(testWaveformLeft, sr, true, audioDoneProc))
            {
                connectionState.isOutputConnected = true;
                UsingSoundCardTestWaveform = true;
                OnStartedStoppedDaqOutput(true);
                MessageBox.Show("Generating test waveform through PC audio output. You may need to adjust Windows volume control for optimal output.");
            }
            else
                connectionState.isOutputConnected = false;
        }
        /// <summary>
        /// Called when sound-card playback ends; undoes the output state set by
        /// StartTestWaveformImmediately.
        /// </summary>
        private void audioDoneProc(bool isError)
        {
            connectionState.isOutputConnected = false;
            OnStartedStoppedDaqOutput(false);
            UsingSoundCardTestWaveform = false;
        }
        /// <summary>
        /// Fills testWaveformLeft with the chosen waveform at the given volume. waveSampleRate is
        /// both input and output: 0 selects the device's output rate, and the File, sinusoid and
        /// square cases overwrite it. For NI devices, volume is clamped to ±1 after inversion, so
        /// their samples stay within ±1.
        /// </summary>
        protected void GenerateTestWaveformSamples(TestWaveform waveformType, ref int waveSampleRate, bool inverted, double volume)
        {
            if (inverted)
                volume = -volume;
            if (IsNiDAQ())
            {
                if (volume > 1) volume = 1;
                if (volume < -1) volume = -1;
            }
            lock (lockObjTestWaveform)
            {
                if (waveSampleRate == 0) waveSampleRate = (int)bufferConfig.OutputSampleRate;
                switch (waveformType)
                {
                    case TestWaveform.File:
                        string filename;
                        if (TestWaveformFilename != null && TestWaveformFilename.Length > 0)
                            filename = TestWaveformFilename;
                        else
                            filename = "test.wav";
                        // A bare file name resolves against the process's current directory, which
                        // is set to the start folder first.
                        Directory.SetCurrentDirectory(Preferences.GetStartFolder);
                        if (Tools.openWav(filename, out waveSampleRate, out testWaveformLeft, out testWaveformRight, volume))
                            break;
                        Tools.ModelessMessageBox("Could not find test waveform file \"" + filename + "\".  Will revert to sine wave test waveform.");
                        goto case TestWaveform.CompoundSinusoid; // Oops, no filename we can load.
                    // Ten seconds at 44100 Hz, or 441,000 samples. The sum of 0.2 × a sine at the
                    // configured frequency and 0.8 × a 5 Hz sine already stays within ±1 before
                    // the clamp.
                    case TestWaveform.CompoundSinusoid:
                        waveSampleRate = 44100; // So AudioMonitor sees the same rate
                        testWaveformLeft = new double[waveSampleRate * 10];
                        for (int i = 0; i < testWaveformLeft.Length; i++)
                        {
                            double y = Math.Sin(i * 2 * Math.PI / waveSampleRate * TestWaveformFrequency) * 1 * 0.2
                                + Math.Sin(i * 2 * Math.PI / waveSampleRate * 5) * 1 * 0.8;
                            if (y > 1) y = 1; else if (y < -1) y = -1;
                            testWaveformLeft[i] = y * volume;
                        }
                        break;

                    case TestWaveform.Sinusoid:
                        waveSampleRate = 44100; // So AudioMonitor sees the same rate
                        testWaveformLeft = new double[waveSampleRate * 10]; // 10 seconds of sine wave. Should make an integer number of cycles.
                        for (int i = 0; i < testWaveformLeft.Length; i++)
                        {
                            double y = 1 * Math.Sin(i * 2 * Math.PI / waveSampleRate * TestWaveformFrequency);
                            if (y > 1) y = 1; else if (y < -1) y = -1;
                            testWaveformLeft[i] = y * volume;
                        }
                        break;
                    // The sign of a sine gives +1 or -1 (0 exactly at zero crossings), switching
                    // at the configured frequency.
                    case TestWaveform.Square:
                        waveSampleRate = 44100; // So AudioMonitor sees the same rate
                        testWaveformLeft = new double[waveSampleRate * 10]; // 10 seconds of square wave.
                        for (int i = 0; i < testWaveformLeft.Length; i++)
                        {
                            double y = 1 * Math.Sign(Math.Sin(i * 2 * Math.PI / waveSampleRate * TestWaveformFrequency));
                            if (y > 1) y = 1; else if (y < -1) y = -1;
                            testWaveformLeft[i] = y * volume;
                        }
                        break;
                    // Length follows the incoming rate: 2 s, for example 88,200 samples at 44100
                    // Hz.
                    case TestWaveform.WhiteNoise:
                        testWaveformLeft = new double[waveSampleRate * 2]; // 2 seconds of noise
                        for (int i = 0; i < testWaveformLeft.Length; i++)
                        {
                            // r.Next(MinValue, MaxValue) returns values in [-2^31, 2^31 - 1), so
                            // dividing by MaxValue can dip just below -1 at the low end; the clamp
                            // pins that to -1.
                            double y = r.Next(Int32.MinValue, Int32.MaxValue) / (double)Int32.MaxValue;
                            if (y > 1) y = 1; else if (y < -1) y = -1;
                            testWaveformLeft[i] = y * 1 * volume;
                        }
                        break;
                } // switch
            }
        }   // GenerateTestWaveformSamples
        #endregion Test q
        /// <summary>
        /// Applies one channel-manager edit to the addressed virtual channel; a negative
        /// ChannelIndex addresses the whole box, with vui null. ReferenceAssignment returns
        /// SetRef's result without the final plot refresh. Every other case refreshes plots for the
        /// box and channel and returns true.
        /// </summary>
        public virtual bool UserUpdateFromChannelManager(ChannelManagerPage.UpdateInfo updateInfo)
        {
            var vuiArray = EventAggregatorPhys.daqManager.ChannelConfig.VirtualUnitInfoArray;
            if (EventAggregatorPhys.daqManager.ChannelConfig == null || vuiArray == null)
                return false;
            VirtualUnitInfo vui;
            if (updateInfo.ChannelIndex < 0) vui = null; else vui = vuiArray[updateInfo.BoxIndex][updateInfo.ChannelIndex];
            if (vui == null && updateInfo.ChannelIndex >= 0)
                return false;
            if (updateInfo.ChannelIndex >= 0)
                vui = vuiArray[updateInfo.BoxIndex][updateInfo.ChannelIndex];
            else
                vui = null;
            switch (updateInfo.UpdateType)
            {
                case ChannelManagerPage.UpdateInfo.UpdateTypes.ReferenceAssignment:
                    return configRef.ReferenceElectrodeArray.SetRef(updateInfo.BoxIndex, updateInfo.BankWithinBox, updateInfo.RefID,
                        configRef.GetPhysicalFromVirtual(vui), EventAggregatorPhys.daqManager.ChannelConfig);
                case ChannelManagerPage.UpdateInfo.UpdateTypes.VirtualReferenceID:
                    vui.CrosspointReference = updateInfo.RefID;
                    break;
                case ChannelManagerPage.UpdateInfo.UpdateTypes.ExcludeStatus:
                    vui.Exclude = !updateInfo.Enabled;
                    break;
                case ChannelManagerPage.UpdateInfo.UpdateTypes.EnableSpikes:
                    vui.RecordSpikes = updateInfo.Enabled;
                    break;
                case ChannelManagerPage.UpdateInfo.UpdateTypes.EnableAllFilteredRecording:
                    vui.RecordAllFilteredSamples = updateInfo.Enabled;
                    break;
                case ChannelManagerPage.UpdateInfo.UpdateTypes.EnableLfp:
                    vui.RecordLfp = updateInfo.Enabled;
                    break;
                // Refreshes plots of both the new and the former reference channel, since both
                // change role.
                case ChannelManagerPage.UpdateInfo.UpdateTypes.SoftwareReferenceSpike:
                    int oldSoftwareReference = vui.SoftwareReferenceVirtualChannelIndexSpike;
                    vui.SoftwareReferenceVirtualChannelIndexSpike = updateInfo.SoftwareReference;
                    EventAggregatorPhys.TriggerRefreshAllPlotsForOneChannelOrBox(updateInfo.BoxIndex, updateInfo.SoftwareReference);
                    EventAggregatorPhys.TriggerRefreshAllPlotsForOneChannelOrBox(updateInfo.BoxIndex, oldSoftwareReference);
                    break;
                case ChannelManagerPage.UpdateInfo.UpdateTypes.SoftwareReferenceEEG:
                    vui.SoftwareReferenceVirtualChannelIndexEEG = updateInfo.SoftwareReference;
                    break;
                case ChannelManagerPage.UpdateInfo.UpdateTypes.UseForAveraging:
                    vui.UseForAverageReference = updateInfo.Enabled;
                    break;
                case ChannelManagerPage.UpdateInfo.UpdateTypes.LowCutFilterSpikes:
                    vui.UseLowCutFilter = updateInfo.Enabled;
                    vui.LowCutFreq = updateInfo.Param1;
                    break;
                case ChannelManagerPage.UpdateInfo.UpdateTypes.HighCutFilterSpikes:
                    vui.UseHighCutFilter = updateInfo.Enabled;
                    vui.HighCutFreq = (int)updateInfo.Param1;
                    break;
                case ChannelManagerPage.UpdateInfo.UpdateTypes.LowCutFilterLfp:
                    vui.UseLowCutFilterLfp = updateInfo.Enabled;
                    vui.LowCutFreqLfp = updateInfo.Param1;
                    break;
                case ChannelManagerPage.UpdateInfo.UpdateTypes.HighCutFilterLfp:
                    vui.UseHighCutFilterLfp = updateInfo.Enabled;
                    vui.HighCutFreqLfp = (int)updateInfo.Param1;
                    break;
                // Triggers RequestRestartIfRunning; nothing is restarted while input is down.
                case ChannelManagerPage.UpdateInfo.UpdateTypes.DaqGain:
                    vui.DaqGain = updateInfo.Param1;
                    RequestRestartIfRunning();
                    break;
                default:
                    break;
            }
            EventAggregatorPhys.TriggerRefreshAllPlotsForOneChannelOrBox(updateInfo.BoxIndex, updateInfo.ChannelIndex);
            return true;
        }
        #region HandleEvent Callbacks
        /// <summary>
        /// Sets both flags. BufferCallback on subunit 0 sees the disconnect request and disposes
        /// the input; because the reconnect flag is still set, it then calls ConnectDAQ_Safe, which
        /// clears that flag.
        /// </summary>
        private void RequestRestartIfRunning()
        {
            if (connectionState.isInputConnected)
            {
                connectionState.FlagRequestReconnectInput = true;
                connectionState.FlagRequestDisconnectInput = true;
            }
        }
        /// <summary>
        /// Runs for each new connection. It resets the filters of each box and warns about
        /// non-integer spike or LFP rates. It then sets the MasterClock rate and skew parameters
        /// and flags the next buffer as the first, so BufferCallback rebuilds the timestamp base.
        /// </summary>
        protected virtual void ResetAcquisition()
        {
            double oversampledSampleRate = bufferConfig.RawAcquisitionSampleRate * bufferConfig.OversampleRatio;
            int boxIndex;
            for (boxIndex = StartingBoxIndex; boxIndex <= EndBoxIndex; boxIndex++)
                ephysData.ResetFilter(boxIndex);

            // Notify user if spike sample rate (virtual board after oversampling) is unlikely to match output files (e.g., Plexon PLX)
            if (Math.Abs(oversampledSampleRate - Math.Round(oversampledSampleRate)) > 0)
                Program.ModelessWarnings("Output (PLX) spike channel sample rate (" + oversampledSampleRate.ToString("f2")
                    + " Hz) is not an exact integer. " + "Data will be readable by NeuroSorter, but other software (from Plexon, NeuroExplorer) will round to nearest integer, causing (usually minor) errors.");
            // Notify user if LFP sample rate is unlikely to match output files (e.g., Plexon PLX)
            double lfpSampleRate = VirtualAcquisitionSampleRate / LfpDecimationFactor;
            // With 31250 Hz and decimation 31, the LFP rate is about 1008.06 Hz, which triggers
            // this warning; simulated devices are exempt.
            if ((Math.Abs(lfpSampleRate - Math.Round(lfpSampleRate)) > 0) && !IsSimulated())
            {
                Program.ModelessWarnings("LFP sample rate (" + lfpSampleRate.ToString("f2")
                    + " Hz) for station " + Preferences.FirstBoxID.AddOffset(StartingBoxIndex) + " is not an exact integer. " +
                    "Data will be readable by NeuroSorter, but other software (from Plexon, NeuroExplorer) will round to nearest integer, causing minor errors.");
                string msg = "Recommend changing LFP sample rate for station " + Preferences.FirstBoxID.AddOffset(StartingBoxIndex) + " to ";
                // The suggestions divide the virtual rate exactly: 44100 / 882 = 50, 15625 / 3125
                // = 5, 31250 / 6250 = 5 and 62500 / 6250 = 10. Any divisor of those values
                // therefore gives an integer LFP rate.
                if (VirtualAcquisitionSampleRate == 44100.0)  // some people really use this. Suggest this as a special case.
                    Program.ModelessWarnings(msg + "882 Hz, or any divisor thereof, e.g. 441 Hz.");
                // Most people use devices with one 25 kHz oversampled A-D clock for Spike and LFP data.  Give example to suggest how to pick a better LFP rate.
                else if (VirtualAcquisitionSampleRate == 15625.0)
                    Program.ModelessWarnings(msg + "any divisor of 3125 Hz, e.g. 625 Hz");
                else if (VirtualAcquisitionSampleRate == 31250.0 || VirtualAcquisitionSampleRate == 62500.0)
                    Program.ModelessWarnings(msg + "any divisor of 6250 Hz, e.g. 625 or 1250 Hz");
            }

            // From here on, the clock for this device expects ticks at the virtual rate.
            MasterClock.SetTargetSampleRate(deviceInstance, VirtualAcquisitionSampleRate);
            MasterClock.SetInitialSkewsPerBlock(deviceInstance, SKEW_UPDATE);

            // The next buffer re-establishes the timestamp base, and every subunit's skew
            // accumulator restarts from 0.
            connectionState.awaitingFirstBufferAfterConnecting = true;
            rawSampleClockAtLastInstantaneousTally = 0;
            totalCorrectedSamplesLostPreviousMinute[0] = -1;
            totalCorrectedSamplesLostPreviousMinute[1] = -1;
            for (int i = 0; i < callbackState.Length; i++)
                callbackState[i].SecondsSinceLastSkewCalculation = 0;
            configRef.CheckCursorBounds(this);
        }
        ///<summary> Set the input status as connected/disconnected </summary>
        protected void SetInputconnectedStatus(bool b)
        {
            // State is updated before the event, so handlers read the new IsInputConnected.
            connectionState.isInputConnected = b;
            OnStartedStoppedDaqInput(b, StartingBoxIndex, EndBoxIndex); // update screen and monitor recordings (other springs activation taken care of outside button click handler)
        }
        /// <summary>
        /// Marks input connected and pre-sets ConfirmAlive, so the first watchdog tick after
        /// connecting is not counted as silent.
        /// </summary>
        protected virtual void OnConnectionStarted()
        {
            SetInputconnectedStatus(true);
            watchDogTimer.ConfirmAlive = true;
            string msg = "Connected to device type: " + DevInfo.DeviceShortName + ", ID: " + DevInfo.DeviceIdentifier + ", num channels "
                + GetNumActivatedChannelsInStation + " with raw sample rate " + bufferConfig.RawAcquisitionSampleRate + " Hz";
            if (bufferConfig.OversampleRatio > 1)
                msg += " oversampled to " + VirtualAcquisitionSampleRate + " Hz";
            Program.AppendDiagnosticLogTextTimestamp(msg);
        }
        /// <summary>
        /// Adjust the clockskew between NI acq and system time
        /// </summary>
        /// <param name="oversampleRate"></param>
        /// <returns></returns>
        protected double AdjustClockSkew(int oversampleRate)
        {
            // Calculate skew between last DAQ buffer and system time
            double skew = 0;
            // Expected tick of the latest hardware sample: raw count × oversample plus the
            // connection base. Skew is how far the master clock runs ahead of that. For example, a
            // clock of 1,050,000 against 26,000 × 2 + 996,000 = 1,048,000 gives 2,000 ticks, which
            // is 64 ms at 31250 Hz.
            double estimatedHardwareSampleClock = GetEstimatedHardwareSamplesSinceLastConnection(0) * oversampleRate;
            skew = MasterClock.GetVirtualDaqTicks(deviceInstance)
                 - GetAdjustedRealTicksFromSamplesAcquiredAfterLatestDaqStart(estimatedHardwareSampleClock);

            MasterClock.AdjustSkew(deviceInstance, skew);
            double skewMilliseconds = skew * 1000.0 / VirtualAcquisitionSampleRate;
            if (Preferences.ShowNISkewNotSliceSkew) ephysData.StoreDiagnosticGlobal(skewMilliseconds);
            // Restarts the interval accumulator. Because the accumulator then reads 0,
            // BufferCallback also runs CalculateClockSkewDiagnostics for this buffer.
            if (callbackState != null && callbackState[0] != null)
                callbackState[0].SecondsSinceLastSkewCalculation = 0;
            // A skew over 100 ms, for example 3,200 ticks = 102.4 ms at 31250 Hz, sets the global
            // lag flag and a wait cursor. The flag is overwritten on every adjustment by any
            // device.
            Program.CPU_lagging = skewMilliseconds > 100; // if skew on this DAQ instance is greater than 100 ms, show notification
            if (Program.CPU_lagging)
                Cursor.Current = Cursors.WaitCursor;
            else
                Cursor.Current = Cursors.Default;
            return skewMilliseconds;
        }
        /// <summary>
        /// Time from when this buffer's data should have begun to when the callback started: entry
        /// ticks minus (base + samples processed), divided by the virtual rate. It is stored in
        /// milliseconds for the buffer-arrival diagnostic.
        /// </summary>
        protected void CalculateClockSkewDiagnostics()
        {
            CallbackState bcs = callbackState[0];
            bcs.CallbackStartLatency = bcs.CallbackEntryVirtualTicks - (bcs.VirtualTicksAtLastDaqConnection + bcs.VirtualSamplesProcessedSinceConnecting);
            bcs.CallbackStartLatency /= VirtualAcquisitionSampleRate;
            if (Preferences.Get(Preferences.PreferenceInteger.DiagnosticType) == (int)Preferences.DiagnosticType.BufferArrivalLatency)
                ephysData.StoreDiagnosticBoard(deviceInstance, bcs.CallbackStartLatency * 1000, true);
        }

        protected virtual void ResetTimestampOffset()
        {
            // Note: Offset is set *after* (not before) the first successful read call.
        }
        /// <summary>
        /// The subunit's processed samples plus subunit 0's connection base, truncated to whole
        /// ticks; subclasses can override it.
        /// </summary>
        protected virtual long GetCurrentBufferVirtualTimestamp(int deviceSubunit)
        {
            return callbackState[deviceSubunit].VirtualSamplesProcessedSinceConnecting + (long)callbackState[0].VirtualTicksAtLastDaqConnection;
        }
        /// <summary>
        /// By default every channel of the current connection, [0,
        /// CurrentConnectionHardwareChannelCount).
        /// </summary>
        protected virtual ChannelRange GetChannelList(int deviceSubunit)
        {
            return new ChannelRange(0, bufferConfig.CurrentConnectionHardwareChannelCount);
        }

        /// <summary>
        /// Handles one buffer for one subunit. It checks connection and licence, sets the timestamp
        /// base on the first buffer, periodically adjusts clock skew, reads with GetData, then acts
        /// on any pending disconnect. It then filters, extracts spikes, stimulates, fixes buffer
        /// roll-over bookkeeping, refreshes LFP plots, feeds audio and writes files. Finally it
        /// advances the sample counters and queues the next read.
        /// </summary>
        protected void BufferCallback(int skewAdjustIntervalMilliseconds, int deviceSubunit, double timestampOffsetTicks = 0)
        {
            int numRawSamples = 0;
            Preferences.DiagnosticType diagnosticType = (Preferences.DiagnosticType)Preferences.Get(Preferences.PreferenceInteger.DiagnosticType);
            if (!connectionState.isInputConnected) return;
            if ((!Program.AWSLicenseForm.LicenseValid) && (!Program.AWSLicenseForm.IsFreeVersion)) return;
            // Read once, so every later step of this callback agrees on whether a disconnect is
            // pending, even if another thread sets the flag meanwhile.
            keepReading = !connectionState.FlagRequestDisconnectInput;
            watchDogTimer.ConfirmAlive = true; // We got a callback, so the USB device must still be connected or we wouldn't have got it.;
            // Moves timestamps earlier by the oversampling delay and by the device's hardware
            // delay; for example, a 10 raw-sample hardware delay at OversampleRatio 2 moves them
            // 20 ticks.
            timestampOffsetTicks -= ephysData.OversampleDelayVirtualSamples;
            // Adjust for device-specific delay introduced by A-D filters, etc.
            // i.e. delays the orientation of virtual timestamps so they align with the original signal rather than the hardware's delayed digitized representation of the signal.
            timestampOffsetTicks -= DevInfo.HardwareDelayRawSamples * bufferConfig.OversampleRatio;
            // Entry time used at the end for the callback-duration diagnostic.
            callbackState[deviceSubunit].CallbackEntryTimeMilliseconds = MasterClock.MillisecondsSinceLaunch();
            if (DevInfo.AdjustSkewDuringCallback)
                callbackState[deviceSubunit].CallbackEntryVirtualTicks = MasterClock.GetVirtualDaqTicks(deviceInstance);
            long samplesFromBeginToEndOfLastDaqCall = -1;
            if (connectionState.awaitingFirstBufferAfterConnecting) // this is the first Read buffer
            {
                // On the first buffer, only subunit 0 sets the timestamp base. Other subunits read
                // and discard their buffer, so their counters start together with subunit 0's.
                if (deviceSubunit != 0)
                {
                    GetData(deviceSubunit); // Just get (and discard) buffer.
                    return;
                }
                if (deviceSubunit == 0)
                {
                    // Base = now minus the hardware samples already acquired, in virtual ticks, so
                    // sample 0 of the connection maps to the moment acquisition began.
                    samplesFromBeginToEndOfLastDaqCall = GetEstimatedHardwareSamplesSinceLastConnection(deviceSubunit);
                    SetAdjustedRealSampleTime(MasterClock.GetVirtualDaqTicks(deviceInstance), samplesFromBeginToEndOfLastDaqCall * bufferConfig.OversampleRatio);
                    callbackState[0].VirtualSamplesProcessedSinceConnecting = 0;
                    callbackState[1].VirtualSamplesProcessedSinceConnecting = 0;
                    callbackState[0].numBuffers = 0;
                    callbackState[1].numBuffers = 0;
                }
            }
            // Adds each buffer's duration and adjusts skew once the interval has passed. For
            // example, 3,125-sample buffers at 31250 Hz add 0.1 s each, so a 1000 ms interval
            // triggers an adjustment on every tenth buffer.
            if (DevInfo.AdjustSkewDuringCallback && deviceSubunit == 0)
            {
                callbackState[deviceSubunit].SecondsSinceLastSkewCalculation += bufferConfig.CurrentReadBufferVirtualSamples / VirtualAcquisitionSampleRate;
                if (callbackState[deviceSubunit].SecondsSinceLastSkewCalculation * 1000 >= skewAdjustIntervalMilliseconds)
                {
                    callbackState[deviceSubunit].CallbackEntryVirtualTicks = MasterClock.GetVirtualDaqTicks(deviceInstance);
                    CPU_LagMilliseconds = AdjustClockSkew(bufferConfig.OversampleRatio);
                    if (diagnosticType == Preferences.DiagnosticType.CPU_lag)
                        ephysData.StoreDiagnosticBoard(deviceInstance, CPU_LagMilliseconds);
                }
            }
            try
            {
                numRawSamples = GetData(deviceSubunit);  //get data
            }
            catch (Exception e)
            {
                // A failed read is treated as a hardware fault and the input is disposed.
                // Persistent reconnect is cleared only during shutdown, so otherwise the watchdog
                // can retry.
                Program.ModelessWarnings("Error calling GetData() to retrieve DAQ samples:\r\n" + e.Message);
                DisposeAnalogInputTasks();
                connectionState.hardwareFault = true;
                if (Program.ShuttingDown)
                    connectionState.AttemptPersistentConnect = false;
                return;
            }
            // Handled after the read, so the pending buffer is consumed first. Only subunit 0
            // disposes the input and, if requested, reconnects; other subunits return without
            // advancing their sample counters.
            if (connectionState.FlagRequestDisconnectInput)
            {
                if (deviceSubunit == 0)
                {
                    DisposeAnalogInputTasks();
                    if (Program.ShuttingDown) return;
                    if (connectionState.FlagRequestReconnectInput)
                         ConnectDAQ_Safe();
                }
                return;
            }
            // Virtual samples in this buffer; for example, 3,125 raw samples × 2 = 6,250.
            int totalDaqSamples = numRawSamples * bufferConfig.OversampleRatio;
            ChannelRange demuxChannels = GetChannelList(deviceSubunit);
            // Called before the timestamp is read, so subclasses can set their offset for the
            // first buffer.
            if (deviceSubunit == 0 && connectionState.awaitingFirstBufferAfterConnecting)
                ResetTimestampOffset();
            double adjustedRealTimeTicks = GetCurrentBufferVirtualTimestamp(deviceSubunit);
            // Save connection state so demuxer can adjust timestamps.
            bool justRestartedBool = connectionState.awaitingFirstBufferAfterConnecting;
            // Only subunit 0 clears the first-buffer flag. At this point adjustedRealTimeTicks is
            // the new connection's start, while MostRecentBufferEndAdjustedRealTicks still holds
            // the end of the previous connection's last buffer; their difference is the logged
            // gap.
            if (connectionState.awaitingFirstBufferAfterConnecting && deviceSubunit == 0)
            {
                connectionState.awaitingFirstBufferAfterConnecting = false;
                // Record time before processing so that our read rate calculations include
                // processing time. This way we can detect situations where the consumer
                // can't keep up with writers.
                double lostTime = (adjustedRealTimeTicks - callbackState[deviceSubunit].MostRecentBufferEndAdjustedRealTicks) / VirtualAcquisitionSampleRate;
                Program.AppendDiagnosticLogTextTimestamp("DAQ device " + DevInfo.DeviceShortNameWithSubType + ", for station " + Preferences.FirstBoxID.AddOffset(StartingBoxIndex) + " has started/restarted after acquisition gap of " + (lostTime * 1000.0).ToString("F3") + " ms");
            }
            #region Filtering
            // Empty buffers, or buffers with processing suppressed by preference, skip all
            // processing, but the sample counters below still advance.
            if (numRawSamples > 0 && !Preferences.Get(Preferences.PreferenceBoolean.SuppressDaqProcessing)) // skip whole loop if sampling not started yet
            {
                // Demux, filter, handle RMS
                double diagStart = MasterClock.GetVirtualDaqTicks(deviceInstance);


                // Filtering and spike extraction receive the same timestamp: the
                // connection-relative tick plus the delay offset, which is zero or negative here.
                bool updatedDigitizationRange = DemuxAndFilterData(numRawSamples, demuxChannels, (long)(adjustedRealTimeTicks + timestampOffsetTicks));
                if (diagnosticType == Preferences.DiagnosticType.StoreOversampleAndFilterDuration && deviceSubunit == 0)
                {
                    double diagDemuxFilterEnd = MasterClock.GetVirtualDaqTicks(deviceInstance);
                    double deltaTicks = diagDemuxFilterEnd - diagStart;
                    double ms = deltaTicks * 1000.0 / VirtualAcquisitionSampleRate;
                    ephysData.StoreDiagnosticBoard(deviceInstance, ms);
                }
                // Spike extraction (might take multiple callbacks to finish)
                diagStart = MasterClock.GetVirtualDaqTicks(deviceInstance);

                // Spike extraction takes the oversampled count (totalDaqSamples), while
                // DemuxAndFilterData took the raw count.
                ephysData.ExtractSpikes(totalDaqSamples, demuxChannels, deviceInstance, adjustedRealTimeTicks + timestampOffsetTicks);

                if (deviceSubunit == 0)
                {
                    if (diagnosticType == Preferences.DiagnosticType.SpikeExtractionLatency)
                    {
                        // Time from the end of this buffer's data to now, in milliseconds; the
                        // processed-sample counter has not yet been advanced for this buffer.
                        double SpikeExtractLatency = MasterClock.GetVirtualDaqTicks(deviceInstance) - callbackState[0].VirtualTicksAtLastDaqConnection
                            - callbackState[deviceSubunit].VirtualSamplesProcessedSinceConnecting - totalDaqSamples;
                        ephysData.StoreDiagnosticBoard(deviceInstance, SpikeExtractLatency * 1000.0 / VirtualAcquisitionSampleRate);
                    }
                    else if (diagnosticType == Preferences.DiagnosticType.SpikeExtractionDuration)
                    {
                        double spikeExtractionDelta = MasterClock.GetVirtualDaqTicks(deviceInstance) - diagStart;
                        ephysData.StoreDiagnosticBoard(deviceInstance, spikeExtractionDelta * 1000.0 / VirtualAcquisitionSampleRate);
                    }
                }


                // Only NI devices generate stimulation here, and only when no disconnect is
                // pending. An error turns stimulation off by resetting the type to None.
                if (keepReading && DevInfo.IsNiDAQ()) // Stimulate last, mostly to give best possible alignment w/ closeup waveform plot.
                {
                    try { GenerateStimulation(ephysData.VuiStimulationChannel); }
                    catch (Exception e) { Program.ModelessWarnings("Error generating stimulation output:\r\n" + e.Message);
                        TriggerSetStimulationType(RasterEventTypeEnum.None, -1);
                    }
                }
                // After a digitization range change, every channel's plot buffer should be back at
                // index 0. Spikes found so far are promoted to drawable, and the new-spike count
                // restarts from the new buffer start. A channel that did not roll over is logged
                // once and skipped.
                if (updatedDigitizationRange)
                {
                    bufferConfig.UpdateBufferSize(); // We just changed the overvoltage the digitizer saw while filtering
                    for (int i = 0; i < demuxChannels.GetSpan(); i++)
                    {
                        // Maps each physical channel in the range to its virtual channel; unmapped
                        // channels are skipped.
                        VirtualUnitInfo vui = configRef.GetVirtualFromPhysical(configRef.PhysicalChannelInfoArray[deviceInstance][demuxChannels.Min + i]);
                        if (vui == null) continue;
                        ChannelRawData bufs = ephysData.ChanRawArray[vui.BoxIndex][vui.VirtualChannelIndex];
                        // Fix inconsistent spike count
                        if (bufs.PlotBufferIndex != 0) // should be rolled over
                        {
                            if (!shownRollOverError)
                            {
                                Program.AppendDiagnosticLogTextTimestamp("Warning: Buffer for station " + vui.BoxIndex + ", channel " + vui.VirtualChannelIndex
                                  + " did not roll over when other buffers did.  This should not have happened.");
                                Program.ModelessError("Buffers are rolling over at different times.  Please check log window for details.");
                                shownRollOverError = true;
                            }
                            continue;
                        }
                        if (bufs.NumNewPlotSpikes > 0)
                        {
                            bufs.NumDrawableSpikes = bufs.NumNewPlotSpikes;
                            bufs.HaveNewUnplottedSpikes = true;
                        }
                        bufs.NumNewPlotSpikes = 0;      // Prepare for new detections that will be added starting at new begin of buffers.
                    }
                }
                #endregion  // Filtering

                // LFP plots are refreshed only for channels of the selected chamber while the
                // screen is not paused, using a threshold one less than the preferred interval.
                int LfpUpdateToPlot = Preferences.Get(Preferences.PreferenceInteger.IntervalLFPUpdate);
                // Look for sub - sampled LFP points for plotting in graphics thread
                if (keepReading)
                    for (int i = 0; i < demuxChannels.GetSpan(); i++)
                    {
                        int channel = demuxChannels.Min + i;
                        VirtualUnitInfo vui = configRef.GetVirtualFromPhysical(configRef.PhysicalChannelInfoArray[deviceInstance][channel]);
                        if (vui == null) continue;
                        ChannelRawData bufs = ephysData.ChanRawArray[vui.BoxIndex][vui.VirtualChannelIndex];
                        if (vui.BoxIndex == EventAggregatorPhys.SelectedEphysChamberIndex && !EventAggregatorPhys.ScreenPaused
                            && bufs.LfpReadyToPlot(LfpSampleRate, LfpUpdateToPlot - 1)) /// - 1 because stimulation line and similar things mean high-res updates that can't be undone
                        {
                            EventAggregatorPhys.TriggerRefreshFieldPotentialPlots(vui.BoxIndex, vui.VirtualChannelIndex, false);
                        }
                    }
                // Audio is fed only by the subunit whose channel range contains the monitored
                // physical channel.
                if (PhysicalUnitForAudio != null && demuxChannels.Contains(PhysicalUnitForAudio.ChanNum)) WaveResampleForAudio(justRestartedBool, totalDaqSamples);
 
                // Save Spike and Lfp data for plotting (which is done in graphics thread)
                // Save preceding spike waveforms in SpikeWaveformBuffer so will display in spike waveform plot
                ephysData.CopyWraparound(totalDaqSamples, demuxChannels, deviceInstance);
                // CopyWraparound runs before WriteDatafile; both receive the oversampled count and
                // this subunit's channel range.
                ephysData.WriteDatafile(deviceInstance, demuxChannels, EventAggregatorPhys.ScriptsRef, totalDaqSamples, DevInfo.SaveFileOvervoltageRatio);
            }
            // Advanced even for empty or unprocessed buffers, so timestamps keep following the
            // hardware sample count.
            callbackState[deviceSubunit].VirtualSamplesProcessedSinceConnecting += totalDaqSamples;
            if (keepReading)
            {
                // The next read is queued only when no disconnect is pending. A failure marks
                // input disconnected and skips the bookkeeping below.
                try { SetupNextRead(); }
                catch (Exception e)
                {
                    Program.ModelessWarnings("Error setting up analog read:\r\n" + e.Message);
                    SetInputconnectedStatus(false); // might have failed because we got disconnected.  Well, that's what we want anyway.
                    return;
                }
            }
            // End of this buffer in virtual ticks, used to measure the gap after the next
            // reconnection.
            callbackState[deviceSubunit].MostRecentBufferEndAdjustedRealTicks = adjustedRealTimeTicks + totalDaqSamples;
            // The accumulator reads 0 right after AdjustClockSkew ran in this callback, or after a
            // reset. The diagnostics then use the CallbackEntryVirtualTicks captured just before
            // the skew adjustment.
            if (callbackState[deviceSubunit].SecondsSinceLastSkewCalculation == 0 && DevInfo.AdjustSkewDuringCallback && deviceSubunit == 0)
            {
                CalculateClockSkewDiagnostics();
            }
            if (Preferences.Get(Preferences.PreferenceInteger.DiagnosticType) == (int)Preferences.DiagnosticType.CallbackDuration)
            {
                double callbackEndMilliseconds = MasterClock.MillisecondsSinceLaunch();
                ephysData.StoreDiagnosticBoard(deviceInstance, callbackEndMilliseconds - callbackState[deviceSubunit].CallbackEntryTimeMilliseconds);
            }
        }   // BufferCallback()
        #endregion avoid deadlock in ni stopping daq		
        #region Utilties

        /// <summary>
        /// Set in BufferCallback from AdjustClockSkew's return value, in milliseconds.
        /// </summary>
        public double CPU_LagMilliseconds; // We know it doesn't really refer to CPU lag, but we use it to measure that to activate a warning

        public bool AllowSoftwareLfpFilter()
        {
            if (IsNiDAQ()) return true;
            if (IsJaga()) return true;
            return true;// OpenEphysDAQ is implemented with DAQ_JAGA class, so it also returns True.
        }
        public bool IsJaga() { return GetType() == typeof(DAQ_JAGA) || GetType() == typeof(DAQ_JAGA_Penny); }
        public bool IsSimulated() { return GetType() == typeof(DAQ_Simulated); }
        /// <summary>
        /// Serializes creating, writing and closing the shared diagnostics file across all boards.
        /// </summary>
        static readonly object diagnosticLock = new object();
        public static bool USE_JINGA_HI_DIAGNOSTIC_FILE = false;
        static string diagnosticFilePath;
        static StreamWriter diagnosticStreamWriter;
        static DateTime logFileStartDateTime;
        /// <summary>
        /// Creates the file on first use in the app data folder, named after the local start time,
        /// and writes a tab-separated header. The start time is the zero point of the seconds
        /// column in WriteDiagnostics.
        /// </summary>
        public static void CreateDiagnosticFileIfNotPresent()
        {
            if (diagnosticFilePath == null)
            {
                lock (diagnosticLock)
                {
                    DateTime n = DateTime.Now;
                    logFileStartDateTime = n;
                    diagnosticFilePath = n.Year + "_" + n.Month.ToString("00") + "_" + n.Day.ToString("00") + "_" + n.Hour.ToString("00") + "-" + n.Minute.ToString("00") + "-" + n.Second.ToString("00") + "_DEBUG_JAGA_diagnostics.txt";
                    diagnosticFilePath = Preferences.GetAppDataFolderFullPath() + "\\" + diagnosticFilePath;
                    diagnosticStreamWriter = new StreamWriter(diagnosticFilePath);
                    diagnosticStreamWriter.WriteLine("Date" + "\t" + "Time" + "\t" + "Seconds" + "\t" + "Packets lost" + "\t" + "Cumulative discarded"
                        + "\t" + "Cumulative reconstructed");
                    diagnosticStreamWriter.WriteLine("\n");
                }
            }
        }
        /// <summary>
        /// Closes the writer, ignoring close errors, and clears the path so the next
        /// WriteDiagnostics starts a new file.
        /// </summary>
        public static void CloseDiagnosticFile()
        {
            lock (diagnosticLock)
            {
                if (diagnosticStreamWriter != null)
                {
                    try { diagnosticStreamWriter.Close(); }
                    catch { };
                }
                diagnosticStreamWriter = null;
                diagnosticFilePath = null;
            }
        }
        /// <summary>
        /// Appends one line: date, time with milliseconds, seconds since the file was created, then
        /// msg; a write 1.5 s after creation has 1.5 in the third column. Each line is flushed, and
        /// any error is swallowed so the caller continues.
        /// </summary>
        public static void WriteDiagnostics(string msg)
        {
            lock (diagnosticLock)
            {
                DateTime n = DateTime.Now;
                try
                {
                    CreateDiagnosticFileIfNotPresent();
                    string time = n.Year + "-" + n.Month.ToString("00") + "-" + n.Day.ToString("00") + "\t"
                        + n.Hour.ToString("00") + ":" + n.Minute.ToString("00") + ":" + n.Second.ToString("00");
                    TimeSpan diff = n.Subtract(logFileStartDateTime);

                    diagnosticStreamWriter.WriteLine(time + "." + n.Millisecond.ToString("000") + "\t" + (diff.TotalMilliseconds / 1000.0) + "\t" + msg);
                    diagnosticStreamWriter.Flush();
                }
                catch { }
            }
        }
        public static bool IsDiagnosticFileOpen() { return diagnosticStreamWriter != null; }
        #endregion
        #region Miscellaneous
        ///<summary> Whether or not the DAQ should be used in software referencing </summary>
        public bool AnySessionLoadedAndNotStopped()
        {
            // Stops at the first box without a script and reports false, even if a later box on
            // this board has a running session.
            for (int boxIndex = StartingBoxIndex; boxIndex <= EndBoxIndex; boxIndex++)
            {
                var so = EventAggregatorPhys.ScriptsRef[boxIndex];
                if (so == null) return false; // File hasn't been loaded yet
                if (so.RunEnvironment.LoadedAndNotStopped)
                    return true;
            }
            return false;
        }
        /// <summary>
        /// The user's choice; consulted only when the device supports a hardware-selectable
        /// reference.
        /// </summary>
        bool useSoftwareReference = false;
        public bool UseSoftwareReference
        {
            get
            {
                if (!DevInfo.HardwareSelectableReference)
                    return true; // Device doesn't support hardware reference so we must do a software reference
                return useSoftwareReference; // device supports both and we're letting user choose
            }
            set { useSoftwareReference = value; }
        }
        /// <summary>
        /// Assign physical channel index within the given box as the hardware reference for a specific virtual channel
        /// </summary>		
        public virtual bool AssignChannelAsHardwareReference(int ephysBoxIndex, int virtualChannelIndex, ReferenceID refID)
        {
            // In software-reference mode, nothing is changed and success is reported.
            if (UseSoftwareReference) return true;
            if (ephysBoxIndex < 0 || ephysBoxIndex >= configRef.VirtualUnitInfoArray.Length) return false;
            if (virtualChannelIndex >= configRef.VirtualUnitInfoArray[ephysBoxIndex].Length) return false;
            if (refID == ReferenceID.AnimalGround || refID == ReferenceID.DedicatedReferenceWire)
            {
                MessageBox.Show("Cannot reassign ground or buffered reference.  If you are seeing this, there is a programming bug somewhere.");
                return false;
            }
            PhysicalUnitInfo physRefToApply;
            // A negative channel index puts no physical channel (null) into the reference slot.
            if (virtualChannelIndex >= 0)
                physRefToApply = configRef.GetPhysicalFromVirtual(ephysBoxIndex, virtualChannelIndex);
            else
                physRefToApply = null;
            // Bank from the virtual index using C# truncating division: 40 / 32 = 1, and -1 / 32 =
            // 0, so a negative index addresses bank 0.
            short bankWithinBox = (short)(virtualChannelIndex / DevInfo.MaxChannelsPerBank);
            // The channel group of the current reference has its cluster plots refreshed before
            // the slot is overwritten.
            PhysicalUnitInfo formerPhysRef = configRef.ReferenceElectrodeArray.GetRef(ephysBoxIndex, bankWithinBox, refID);
            if (formerPhysRef != null)
            {
                VirtualUnitInfo vui = configRef.GetVirtualFromPhysical(formerPhysRef);
                if (vui != null)
                    configRef.RefreshSpikeClusterPlotsAllChannelsInTrodalGroup(vui);
            }

            configRef.ReferenceElectrodeArray.SetRef(ephysBoxIndex, bankWithinBox, refID, physRefToApply, EventAggregatorPhys.daqManager.ChannelConfig);
            return true;
        }
        /// <summary>
        /// Derives the bank from the channel's own index and applies the reference to that bank.
        /// </summary>
        public virtual bool SetAllChannelsToReferenceID(VirtualUnitInfo vui, ReferenceID refID)
        {
            var bankWithinBox = (short)(vui.VirtualChannelIndex / DevInfo.MaxChannelsPerBank);
            return SetAllChannelsToReferenceID(vui.BoxIndex, bankWithinBox, refID);
        }
        /// <summary>
        /// Sets CrosspointReference and writes the hardware reference for every virtual channel in
        /// one bank. It covers the whole station instead when bankWithinBox is negative or there is
        /// at most one bank per chamber. With 32 channels per bank and 64 slots, bank 1 covers
        /// indices 32 through 63. The loop stops at the end of the box's array, skips null entries,
        /// and references are validated afterwards.
        /// </summary>
        public virtual bool SetAllChannelsToReferenceID(int ephysBoxIndex, short bankWithinBox, ReferenceID refID)
        {
            if (ephysBoxIndex < StartingBoxIndex || ephysBoxIndex > EndBoxIndex || ephysBoxIndex >= configRef.VirtualUnitInfoArray.Length) return false;
            if (configRef.VirtualUnitInfoArray[ephysBoxIndex] == null) return false;
            int startIndex, lenIndex;
            if (bankWithinBox < 0 || BanksPerChamber <= 1)
            {
                startIndex = 0;
                lenIndex = MaxTheoreticalChannelsPerStation;
            }
            else
            {
                startIndex = bankWithinBox * DevInfo.MaxChannelsPerBank;
                lenIndex = Math.Min(startIndex + DevInfo.MaxChannelsPerBank, MaxTheoreticalChannelsPerStation);
            }
            for (int i = startIndex; i < lenIndex; i++)
            {
                if (i >= configRef.VirtualUnitInfoArray[ephysBoxIndex].Length)
                    break;
                VirtualUnitInfo vui = configRef.VirtualUnitInfoArray[ephysBoxIndex][i];
                if (vui != null)
                {
                    vui.CrosspointReference = refID;
                    SetHardwareReferenceForChannel(vui);
                }
            }
            configRef.ValidateReferencesForSingleBox(StartingBoxIndex, this);
            return true;
        }
        /// <summary>
        /// A negative index resets every box on this board. Otherwise one box, if it is on this
        /// board, is set to AnimalGround across the whole station.
        /// </summary>
        public virtual void ResetAllHardwareReferences(int ephysBoxIndex)
        {
            if (ephysBoxIndex < 0)
            {
                for (int i = 0; i < configRef.VirtualUnitInfoArray.Length; i++)
                {
                    if (i < StartingBoxIndex) continue;
                    if (i > EndBoxIndex) break;
                    ResetAllHardwareReferences(i);
                }
                return;
            }
            if (ephysBoxIndex >= configRef.VirtualUnitInfoArray.Length || ephysBoxIndex < StartingBoxIndex || ephysBoxIndex > EndBoxIndex) return;
            SetAllChannelsToReferenceID(ephysBoxIndex, -1, ReferenceID.AnimalGround); // this will not configure a hardware reference if referencing is done in software.  This is intentional.
        }
        /// <summary>
        /// The base device has no hardware reference to write and returns false.
        /// </summary>
        public virtual bool WriteHardwareReference(int boxIndex, bool forceUpdate = false)
        {
            return false;
        }
        public virtual void WriteHardwareReferenceAllBoxesInBoard()
        {
        }
        /// <summary>
        /// Acts only when the selected chamber belongs to this board. The three listed types are
        /// rejected with a message and stimulation is reset to None; other types pass without
        /// action.
        /// </summary>
        protected virtual void EventAggregatorPhys_SetStimulationType(RasterEventTypeEnum stimType, double latency)
        {
            if (EventAggregatorPhys.SelectedEphysChamberIndex < StartingBoxIndex || EventAggregatorPhys.SelectedEphysChamberIndex > EndBoxIndex)
                return;
            if (stimType == RasterEventTypeEnum.MicroStimulation || stimType == RasterEventTypeEnum.ElectricalPulse
                || stimType == RasterEventTypeEnum.DigitalPulse)
            {
                System.Windows.Forms.MessageBox.Show("This stimulation type is not supported for device: " + DevInfo.DeviceShortNameWithSubType);
                TriggerSetStimulationType(RasterEventTypeEnum.None, -1);
            }
        }
        public virtual void GenerateStimulation(VirtualUnitInfo vuiStim)
        {
        }
        /// <summary>
        /// Switching to software referencing returns hardware references to ground; switching back
        /// writes the stored references to the hardware.
        /// </summary>
        private void EventAggregatorPhys_ChangedHardwareVsSoftwareReference(bool useSoftwareRef)
        {
            if (useSoftwareRef)
                ResetAllHardwareReferences(-1);
            else
                WriteHardwareReferenceAllBoxesInBoard();
        }
        #endregion
        #region Banks/chambers/boxes
        public bool BankMode { get; set; }
        /// <summary>
        /// One bank per chamber in bank mode; otherwise every bank of the device forms one chamber,
        /// with 0 banks treated as 1.
        /// </summary>
        public int BanksPerChamber => BankMode ? 1 : (DevInfo.BanksPerDevice == 0 ? 1 : DevInfo.BanksPerDevice);
        /// <summary>
        /// File information is stored in chambers/boxes.
        /// This returns how many boxes are stored by a given DAQ device when it is configured to act as a single box.
        /// This does not equal the device's maximum channel count.
        /// </summary>
        public int ChambersPerDaqDevice => BanksPerChamber == 0 ? 0 : (DevInfo.BanksPerDevice / BanksPerChamber);
        #endregion
        public bool IsNiDAQ() => GetType() == typeof(DAQ_NI);
        #region Audio

        /// <summary>
        /// Monitored physical channel. WaveResampleForAudio checks that its box belongs to this
        /// board before using it.
        /// </summary>
        public PhysicalUnitInfo PhysicalUnitForAudio;
        public bool IsAudioMonitorRunning => waveOut != null;
        public const int DEFAULT_AUDIO_RATE = 44100;
        /// <summary>
        /// Audio samples produced per virtual ephys sample, recomputed from the current rate; for
        /// example, 44100 / 25000 × 1.0002 ≈ 1.7644.
        /// </summary>
        private double waveToEphysSampleRatio;
        readonly double waveSampleRateTarget = DEFAULT_AUDIO_RATE;
        private bool restartAudioMonitorFlag; // restart because circular buffer is empty
        /// <summary>
        /// Replaced or cleared by CreateResetCircularBuffer when the monitor starts.
        /// </summary>
        CircularBuffer<float> circularBuffer = new CircularBuffer<float>(6615, false); //149 * 44.1
        private WaveOut waveOut;
        /// <summary>
        /// On and Off start or stop the monitor. A non-negative volume sets the gain to volume² ×
        /// 20 / 7.8e-5, so volume 5 gives about 6.41 million. Valid box and channel indices select
        /// the monitored channel.
        /// </summary>
        protected void SetAudioMonitor(AudioEnabledState audioState, int volume, int boxIndex, int channel)
        {
            switch (audioState)
            {
                case AudioEnabledState.On:
                    StartAudioMonitor(boxIndex);
                    break;
                case AudioEnabledState.Off:
                    StopAudioMonitor();
                    break;
                case AudioEnabledState.NoChange:
                    break;
            }
            if (volume >= 0)
                audioScaleFactor = volume * volume * 20 / 7.8e-05;
            VirtualUnitInfo[][] vui = configRef.VirtualUnitInfoArray;
            if (boxIndex >= 0 && channel >= 0 && vui.Length > boxIndex && vui[boxIndex] != null && vui[boxIndex].Length > channel)
            {
                SetAudioChannel(vui[boxIndex][channel]);
            }
        }
        private void SetAudioChannel(VirtualUnitInfo vui) // Want to allow this all the time to allow a disabled, etc. channel to act as a reference for one with "enabled" status
        {
            PhysicalUnitInfo pui = configRef.GetPhysicalFromVirtual(vui);     // Convert from VUI to PUI...
            if (vui == null || pui == null) return;                          // ...to device-correct indexes
            // Switching to a channel on another device drops buffered samples from the old one.
            if (PhysicalUnitForAudio != null && pui.BoardNum != PhysicalUnitForAudio.BoardNum)
                circularBuffer.Clear();
            PhysicalUnitForAudio = pui;
        }
        /// <summary>
        /// Playback ended: announces audio off and drops the output, so IsAudioMonitorRunning
        /// becomes false.
        /// </summary>
        public void AudioFinished(bool isError)
        {
            if (isError) Program.AppendDiagnosticLogTextTimestamp("Audio thread ended with error");
            EventAggregatorPhys.OnAudioChanged(AudioEnabledState.Off);
            waveOut = null;
        }
        /// <summary>
        /// The buffer holds 600 ms of audio: 44100 × 600 / 1000 = 26,460 samples. A different
        /// capacity gets a new buffer; the same capacity is only cleared.
        /// </summary>
        public void CreateResetCircularBuffer()
        {
            waveToEphysSampleRatio = (waveSampleRateTarget / VirtualAcquisitionSampleRate) * 1.0002; // Ratio of wave file's samples relative to ephys data samples. Slightly adjusted so if we clear then recover from a dropout, the buffer will have no tendency to either fill or completely clear itself. Hardware clocks have relatively little error.
            int maxSamples = (int)waveSampleRateTarget * 600 / 1000;
            if (circularBuffer == null || circularBuffer.MaxCapacity != maxSamples)
                // May or may not clear data. Should usually be beneficial; hydrate buffer if new data is faster than old (will
                // cause hardware to recover without clearing) or clear buffer if new data is slower than old (so that the accelerated playback will bring it back down quickly.
                circularBuffer = new CircularBuffer<float>(maxSamples, false);
            else
                circularBuffer.Clear(); // Note: don't clear the wave device, just reset this variable to flag that we need a restart.
        }
        double audioScaleFactor = 1;
        /// <summary>
        /// Starts playback for a box on this board unless the sound card is already playing a test
        /// waveform. restartAudioMonitorFlag makes Read output silence until the buffer is half
        /// full. On failure the output is disposed and audio is reported off.
        /// </summary>
        void StartAudioMonitor(int boxIndex)
        {
            if (boxIndex < StartingBoxIndex || boxIndex > EndBoxIndex)
                return;
            if (UsingSoundCardTestWaveform)
            {
                EventAggregatorPhys.OnAudioChanged(AudioEnabledState.Off);
                Tools.ModelessMessageBox("Can't use audio monitor because sound card is currently generating test waveforms");
                return;
            }
            // Only when not already running; a second On leaves the current playback as it is.
            if (waveOut is null)
            {
                CreateResetCircularBuffer();
                runningAverage = 0;
                try
                {
                    SetWaveFormat((int)waveSampleRateTarget, 1); // mono
                    waveOut = new WaveOut();
                    // From here on, NAudio pulls samples from this object's Read.
                    waveOut.Init(this); // WaveProvider16
                    waveOut.Play();
                    restartAudioMonitorFlag = true;
                    EventAggregatorPhys.OnAudioChanged(AudioEnabledState.On);
                }
                catch (Exception e)
                {
                    Program.ModelessWarnings("Unable to start audio output: " + e.Message);
                    try { waveOut?.Dispose(); } catch (Exception) { } // a device that failed to open can fail to close too
                    waveOut = null;
                    restartAudioMonitorFlag = false;
                    EventAggregatorPhys.OnAudioChanged(AudioEnabledState.Off);
                }
            }
        }
        /// <summary>
        /// Stops and disposes playback, then reports audio off through AudioFinished.
        /// </summary>
        void StopAudioMonitor()
        {
            if (waveOut != null)
            {
                waveOut.Stop(); // Blocks until thread is finished, so no need to use SyncContext before disposing.
                waveOut.Dispose();
                waveOut = null;
                AudioFinished(false);
            }
        }

        double audioPosition = 0; // Fractional number of consecutive ephys  samples by which to delay playback of audio
        /// <summary>
        /// Running sum and count that average ephys samples into one audio sample when
        /// downsampling; they persist across calls.
        /// </summary>
        double audioSum = 0;
        int numSummedEphysSamples = 0;
        /// <summary>
        /// Called by NAudio for sampleCount 16-bit samples. While no channel is set, or while a
        /// restart waits for the buffer to reach half capacity, it outputs silence and returns
        /// sampleCount. Otherwise it drains the buffer, removes DC, scales, clamps to 16 bits and
        /// zero-fills any shortfall. In that case it returns the number of samples taken from the
        /// buffer.
        /// </summary>
        public override int Read(short[] buffer, int offset, int sampleCount)
        {
            if (circularBuffer == null) return 0;
            int count = 0, sample = 0;
            if (PhysicalUnitForAudio == null || restartAudioMonitorFlag && circularBuffer.NumStoredElements < circularBuffer.MaxCapacity / 2)
            {    // Don't restart buffer flow unless it's less than 1/2 full.
                for (sample = 0; sample < sampleCount; sample++)
                    buffer[sample] = 0;
                count = sampleCount;
            }
            else
            {
                restartAudioMonitorFlag = false;
                double fracArrayFull = (double)circularBuffer.NumStoredElements / circularBuffer.MaxCapacity;
                if (Preferences.Get(Preferences.PreferenceInteger.DiagnosticType) == (int)Preferences.DiagnosticType.AudioBufferPercentFilled)
                    ephysData.StoreDiagnosticBoard(deviceInstance, fracArrayFull * 100);   // Using diagnostics.
                bool clipping = false;
                while (!circularBuffer.IsEmpty && count < sampleCount)
                {
                    float sample1 = circularBuffer.Remove();
                    // DC estimate with weights 0.99 and 0.01: a constant input of 100 starting
                    // from 0 gives an estimate of 1 after one sample that approaches 100, so the
                    // output decays toward 0.
                    runningAverage *= 0.99;
                    runningAverage += 0.01 * sample1;
                    double floatSample = audioScaleFactor * (sample1 - runningAverage);
                    int intSample = (int)(floatSample);
                    // Clamps to the 16-bit range; clipping is reported once per Read call.
                    if (intSample > short.MaxValue)
                    {
                        intSample = short.MaxValue;
                        clipping = true;
                    }
                    else if (intSample < short.MinValue)
                    {
                        intSample = short.MinValue;
                        clipping = true;
                    }
                    buffer[sample++] = (short)(intSample);
                    count++;
                }
                EventAggregatorPhys.OnAudioClipped(clipping);

                for (int j = count; j < sampleCount; j++) buffer[sample++] = 0; // Zero fill if needed. Probably buffer is empty and/or we just restarted.
                if (Preferences.Get(Preferences.PreferenceInteger.DiagnosticType) == (int)Preferences.DiagnosticType.AudioBufferPercentFilled)
                {
                    fracArrayFull = (double)circularBuffer.NumStoredElements / circularBuffer.MaxCapacity;
                    ephysData.StoreDiagnosticBoard(deviceInstance, fracArrayFull * 100);   // Using diagnostics.
                }
            }
            return count;
        }
        double runningAverage = 0; // Use simple IIR to calculate DC offset
        double[] array2; // Used to store intermediate results for lower sampling rates and digital filter
        /// <summary>
        /// Runs inside BufferCallback. It resamples the newly filtered samples of the monitored
        /// channel to 44.1 kHz and adds them to the circular buffer while steering its fill level.
        /// The first buffer after connecting sets the restart flag, so Read waits for half capacity
        /// again.
        /// </summary>
        protected void WaveResampleForAudio(bool justRestarted, int numSamples)
        {
            bool fillingBuffer = false;
            if (justRestarted)
                restartAudioMonitorFlag = true;
            if (PhysicalUnitForAudio == null || waveOut == null) return;
            VirtualUnitInfo vui = configRef.GetVirtualFromPhysical(PhysicalUnitForAudio);
            if (vui == null) return;
            if (vui.BoxIndex < StartingBoxIndex || vui.BoxIndex > EndBoxIndex) return; // This box not handled by this board
            // The new block in this array is read starting at index SpikeWaveNumSamples.
            double[] ephysSamples = ephysData[vui.BoxIndex, vui.VirtualChannelIndex].Filtered;
            // A disabled channel drops any partial average.
            if (vui.Disabled)
                audioSum = 0;
            waveToEphysSampleRatio = (waveSampleRateTarget / VirtualAcquisitionSampleRate) * 1.0002; // Ratio of wave file's samples relative to ephys data samples. Slightly adjusted so if we clear then recover from a dropout, the buffer will have no tendency to either fill or completely clear itself. Hardware clocks have relatively little error.
            double ratio = waveToEphysSampleRatio;
            // Steering is skipped while restarting. Example: with capacity 26,460 and 20,000
            // stored (0.756), a 3,125-sample block at ratio 1.764 adds about 5,513 (0.208),
            // predicting 0.964 > 0.9, so the ratio is cut by 0.5%. A prediction above 1 drops the
            // block, and a current fill below 0.25 copies the block repeatedly.
            if (!restartAudioMonitorFlag)
            {
                double fracArrayFull = (double)circularBuffer.NumStoredElements / circularBuffer.MaxCapacity;
                if (Preferences.Get(Preferences.PreferenceInteger.DiagnosticType) == (int)Preferences.DiagnosticType.AudioBufferPercentFilled)
                    ephysData.StoreDiagnosticBoard(deviceInstance, fracArrayFull * 100);   // Using diagnostics.
                double fracArrayFullForHypotheticalNextStep = fracArrayFull + numSamples * waveToEphysSampleRatio / circularBuffer.MaxCapacity;
                if (fracArrayFullForHypotheticalNextStep > 1)
                    return;
                if (fracArrayFullForHypotheticalNextStep > 0.9)
                    ratio *= 0.995; // Pinch off the circular buffer ~0.5% in hardware speed of ADC so it doesn't quite catch up w/ us.
                else if (fracArrayFull < 0.25)
                    fillingBuffer = true; // Request immediate "hydration" of circular buffer to avoid silent pauses.
            }
            // Disabled or spike-reference channels still advance the resampler but add no new
            // sample values.
            bool disabled = vui.Disabled || configRef.IsSpikeReference(vui);
            int oversample = EventAggregatorPhys.AudioInterpolationFactor;
            // Interpolated path: linear steps between neighbouring filtered samples. With
            // oversample 4, the earlier sample gets weights 1, 0.75, 0.5 and 0.25. The ratio is
            // divided by oversample because the array is that much denser.
            if (oversample > 1)
            {
                if (array2 is null || array2.Length < numSamples * oversample) array2 = new double[numSamples * oversample];
                if (numSamples + bufferConfig.SpikeWaveNumSamples > ephysSamples.Length)
                    numSamples = ephysSamples.Length - bufferConfig.SpikeWaveNumSamples; // bound for safety
                if (!disabled)
                    for (int i = 0; i < numSamples; i++)
                        for (int j = 0; j < oversample; j++)
                            // Interpolate for better sound when audio interpolation is enabled.
                            array2[i * oversample + j]
                                = ((ephysSamples[i + bufferConfig.SpikeWaveNumSamples - 1] * (oversample - j)
                                + ephysSamples[i + bufferConfig.SpikeWaveNumSamples] * j)) / oversample;
                CopySamplesFromEphys(ratio / oversample, numSamples * oversample, array2, disabled, justRestarted);
                if (fillingBuffer) // circular buffer is empty
                {
                    while (circularBuffer.NumStoredElements < circularBuffer.MaxCapacity * 0.5) // sync data speed faster to get back to same level as ephys data, or else copy will be blocked and block ephys callback(s)
                        CopySamplesFromEphys(ratio / oversample, numSamples * oversample, array2, disabled, justRestarted);
                }
            }
            else
            {
                // Direct path: reads ephysSamples from index SpikeWaveNumSamples.
                CopySamplesFromEphys(ratio, numSamples, ephysSamples, disabled, justRestarted, bufferConfig.SpikeWaveNumSamples);
                if (fillingBuffer) // circular buffer is empty.
                {
                    while (circularBuffer.NumStoredElements < circularBuffer.MaxCapacity * 0.7)//  copy a bit extra to fill buffer so it isn't up against wall every time 
                        CopySamplesFromEphys(ratio, numSamples, ephysSamples, disabled, justRestarted, bufferConfig.SpikeWaveNumSamples);
                }
            }
            if (Preferences.Get(Preferences.PreferenceInteger.DiagnosticType) == (int)Preferences.DiagnosticType.AudioBufferPercentFilled)
            {
                double fracArrayFull = (double)circularBuffer.NumStoredElements / circularBuffer.MaxCapacity;
                ephysData.StoreDiagnosticBoard(deviceInstance, fracArrayFull * 100);   // Using diagnostics.        
            }
        }
        /// <summary>
        /// Resamples with a fractional position counter that carries over between calls. A ratio
        /// below 1 averages the ephys samples between outputs: at 0.706 the positions run 0.706,
        /// 1.411 (emit the mean of 2, keep 0.411), 1.117 (emit 1), and so on. A ratio of 1 or more
        /// repeats samples. Copying stops when the buffer is full; the leftover sum and position
        /// carry into the next call.
        /// </summary>
        void CopySamplesFromEphys(double audioToEphysRatio, int numEphysSamplesToCopy, double[] ephysSamples, bool disabled, bool justRestarted,
          int offset = 0)
        {
            int j = 0;
            int end = offset + numEphysSamplesToCopy;
            if (audioToEphysRatio < 1) // Output resampling rate is slower than or equal to input sampling rate
            {
                for (int i = offset; i < end; i++)
                {
                    if (!disabled)
                        audioSum += ephysSamples[i];    // Accumulate values to average
                    numSummedEphysSamples++;
                    audioPosition += audioToEphysRatio; // Output resampling rate is slower, so increment fractional counter by portion of a sample 
                    if (circularBuffer.IsFull) break;       // If we break before adding a normalized average to circular buffer, then samples never make it. Multiple calls will evebtually fill circular buffer 
                    if (audioPosition >= 1) // time to use summed data and increment to next position. But only if there is data to add, for efficiency
                    {
                        audioPosition--;
                        float sample = (float)(audioSum / numSummedEphysSamples);
                        // Fade-in after a restart: inputs within the first 100 of the block are
                        // scaled by (i - offset) / 100, so the input at index 50 plays at half
                        // level.
                        if (i - offset < 100 && justRestarted)
                            circularBuffer.Add(sample * (i - offset) / 100);
                        else
                            circularBuffer.Add(sample);
                        audioSum = 0;
                        numSummedEphysSamples = 0;
                        j++;
                    }
                }
            }
            else // Output resampling rate is faster than input sampling rate
            {
                float sample = 0;
                for (int i = offset; i < end; i++)
                {
                    if (circularBuffer.IsFull) break;   // If we break before adding a normalized value to circular buffer, then samples will never make it. Multiple calls will evebtually fill circular buffer so that we don't spend too much time run-ahead circling.
                    if (!disabled)
                        sample = (float)ephysSamples[i];     // Use last sample w/ assumptions it will be held constant across buffer distance 
                    audioPosition += audioToEphysRatio; // Output resampling rate is faster, so increment fractional counter by averaged multiple
                    // Emits while the position is positive, leaving it in (-1, 0]. At 1.764 the
                    // run is 1.764 → 2 outputs (-0.236), 1.528 → 2 (-0.472), 1.293 → 2 (-0.707),
                    // 1.057 → 2 (-0.943), then 0.821 → 1 (-0.179).
                    while (audioPosition > 0 && !circularBuffer.IsFull)
                    {
                        if (i < offset + 100 && justRestarted)
                            circularBuffer.Add(sample * (i - offset) / 100);    // Fade in so it avoids high frequency transient noise when ephys data is flat
                        else
                            circularBuffer.Add(sample);
                        j++;
                        audioPosition--;
                    }
                }
            }
        }   // CopySamplesFromEphys
        #endregion
    }
}
