/*
 * Turns digitized electrode data into per-station, per-channel buffers, detected and sorted
 * spikes, and records written to each station's data files, and also keeps rolling diagnostic
 * values for live graphs and an optional log. The constructor sizes the software filter state and
 * subscribes to acquisition start and stop, and AllocateAll or AllocateOneDevice then builds the
 * ChannelRawData grid indexed by station and channel. For each incoming chunk, DemuxAndFilterData
 * calls DemuxAndOversample and then FilterData. ExtractSpikes thresholds the filtered samples,
 * sorts each spike with cached polygons and fills the temporary spike arrays. WriteDatafile then
 * reads those arrays together with LFP, continuous and stimulation-waveform state, so
 * ExtractSpikes has to run first for a chunk. BeginWriteStimulationWaveformText opens a waveform
 * window that later WriteDatafile calls finish.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ClassLibraryShared;

namespace MiteVex.DataStructures {
    internal partial class EphysRawData {
        /// <summary>
        /// Set true by both Store methods on every stored value and never cleared in this class, so
        /// a reader can poll it.
        /// </summary>
        public bool HaveNewDiagnosticData;
        /// <summary>
        /// Set when the global write pointer wraps back to 0, meaning every slot up to the display
        /// buffer size holds a value.
        /// </summary>
        public bool DiagnosticRolloverGlobal;
        /// <summary>
        /// One flag per board slot (16 after AllocateDiagnosticArray), set when that board's
        /// pointer wraps.
        /// </summary>
        public bool[] DiagnosticRolloverBoard;
        /// <summary>
        /// Next write index into DiagnosticDataGlobal. It wraps at the diagnostic control's current
        /// buffer size, not at the array length.
        /// </summary>
        public int DiagnosticPtrGlobal;
        public double[] DiagnosticDataGlobal;
        /// <summary>
        /// Per-board write indices and ring buffers, indexed by devInstance; both are replaced
        /// together by AllocateDiagnosticArray.
        /// </summary>
        public int[] DiagnosticPtrBoard;
        public double[][] DiagnosticDataBoard;

        /// <summary>
        /// AddStimulationToAllChannels gives referenceTime only to this channel, and WriteDatafile
        /// compares it by reference. Null makes AddStimulationToAllChannels treat station 0,
        /// channel 0 as the stimulation channel.
        /// </summary>
        public VirtualUnitInfo VuiStimulationChannel;
        /// <summary>
        /// Changed only when SelectChannelForStimulation is called again for the channel that is
        /// already selected.
        /// </summary>
        public int StimulationSortBoxIndexOneBased;
        /// <summary>
        /// Source of the physical-to-virtual channel map, board lookup and trode size (Trodalness)
        /// used throughout.
        /// </summary>
        readonly EphysChannelConfig globalConfigRef;

        /// <summary>
        /// Inner arrays stay null for stations that were never allocated; the indexer and the reset
        /// methods check for that.
        /// </summary>
        public ChannelRawData[][] ChanRawArray;                  // provides raw voltage data for each box and channel using dual buffer structure, filtering
        public ChannelRawData[] ChanRawAverageReference;         // provides raw voltage data for average subtraction reference for each station
        public int[] NumChannelsInAverage;                       // holds how many total channels are in the averaging reference pool (per station)

        /// <summary>
        /// Hold the forceRedraw argument of the most recently stored global or board value.
        /// </summary>
        public bool DiagnosticForceRedrawGlobal;
        public bool[] DiagnosticForceRedrawBoard;

        /// <summary>
        /// Taken from daqManager in AllocateAll. Until then it is 0, so AllocateOneDevice creates
        /// empty arrays and AllocateOneStation returns at once.
        /// </summary>
        int availableOperantChambers;
        /// <summary>
        /// Used as the channel dimension of the filter state arrays, so each device has 256 channel
        /// slots.
        /// </summary>
        const int maxOperantChambers = 256;

        /// <summary>
        /// Arrays for 16 board slots, each numChannels long, allocated by InitInterpolator only
        /// when oversampling is above 1.
        /// </summary>
        double[][] prevLastSample;     // these are for updating the state from one data frame to the next for interpolation across boundaries
        double[][] prevLastSample2;
        double[][] prevLastSample3;
        double[][] prevLastSample4;
        /// <summary>
        /// Interpolation weights set once in InitInterpolator.
        /// </summary>
        double sinc025, sinc050, sinc075, sinc125, sinc150, sinc175;

        /// <summary>
        /// Count of running acquisition sessions; it never goes below 0.
        /// </summary>
        int numStartedSessions = 0;     // these must match up as the daqs start and stop

        public double OversampleDelayVirtualSamples { get; private set; }

        // below is stuff for 2nd order real-time filtering in software which is running on 'board world' time steps
        private double[,,] _zL;
        /// <summary>
        /// Filter state indexed [device, channel, 4]; ResetFilter zeroes one station's channels in
        /// all four arrays.
        /// </summary>
        private double[,,] _zH;
        private double[,,] _zLFP_L;
        private double[,,] _zLFP_H;
        /// <summary>
        /// Per-station box tick time of the last transient from ReportTransient; ResetFilter sets
        /// it to 0.
        /// </summary>
        private double[] transientTimeLimit;
        /// <summary>
        /// Snapshot of up to 8 sort polygons for each of 256 physical channels, filled under the
        /// unit's lock at the start of ExtractSpikes so the detection loop can read them without
        /// locking.
        /// </summary>
        readonly ClassLibraryShared.SortInformationGeneric.Polygon[,] cachedPolygonList = new ClassLibraryShared.SortInformationGeneric.Polygon[256, 8];
        /// <summary>
        /// Number of valid polygons cached per physical channel, read as the bound of the sorting
        /// loop.
        /// </summary>
        readonly int[] cachedNumSortBoxes = new int[256];


        /// <summary>
        /// Adds the same stimulation time to the raster data of every allocated channel in the
        /// stimulation station. Only the selected channel gets referenceTime and the others get
        /// -1.0, while referenceTime2 goes to all of them. The call does nothing if that station is
        /// out of range or not allocated.
        /// </summary>
        public void AddStimulationToAllChannels(double stimulationTime, double referenceTime = -1.0, double referenceTime2 = -1.0)
        {
            int boxStim;
            int channelStim;
            if (VuiStimulationChannel == null) {
                boxStim = 0;
                channelStim = 0;
            } else {
                boxStim = VuiStimulationChannel.BoxIndex;
                channelStim = VuiStimulationChannel.VirtualChannelIndex;
            }

            if (ChanRawArray.Length <= boxStim || ChanRawArray[boxStim] == null) {
                return;
            }

            // Runs over every allocated slot, which AllocateOneStation sizes to
            // MaxTheoreticalChannelsPerStation, not just the active channels.
            for (int j = 0; j < ChanRawArray[boxStim].Length; j++) {
                // apply stimulation triggers to all channels so stimulation is available regardless of subsequent change of stimulation parameters

                if (j == channelStim) {
                    ChanRawArray[boxStim][j].RasterDataForChannel.AddStimulation(stimulationTime, referenceTime, referenceTime2);
                } else {
                    ChanRawArray[boxStim][j].RasterDataForChannel.AddStimulation(stimulationTime, -1.0, referenceTime2);
                }
            }
        }

        /// <summary>
        /// When the lookup returns the instance that is already selected, only the sort box index
        /// changes. A new selection replaces the unit but keeps the previous sort box index. Both
        /// paths return true.
        /// </summary>
        public bool SelectChannelForStimulation(int ephysBoxIndex, int channel, int sortBoxIndexOneBased) {
            if (ReferenceEquals(globalConfigRef.GetVirtualFromBoxIndex(ephysBoxIndex, channel), VuiStimulationChannel)) {
                StimulationSortBoxIndexOneBased = sortBoxIndexOneBased;       // adjust stimulation criteria for already selected trode
                return true;
            }
            // new selection
            VuiStimulationChannel = globalConfigRef.GetVirtualFromBoxIndex(ephysBoxIndex, channel);
            return true;
        }

        /// <summary>
        /// Opens a stimulation event in the station's text file with the window [referenceDaqTime -
        /// prior, referenceDaqTime + post]. It writes the header, the window start in board ticks
        /// and any samples older than the current buffer, and later WriteDatafile calls write the
        /// rest. It returns false for a null or disabled unit, a station without an ephys-recording
        /// script, or too little history.
        /// </summary>
        public bool BeginWriteStimulationWaveformText(VirtualUnitInfo vuiTmp, ScriptParseAndRun[] scripts, string headerTxt, long referenceDaqTime, int numPriorSamplesToWrite, int numPostSamplesToWrite)          // box is 0-based
        {
            if (vuiTmp == null || vuiTmp.Disabled) {
                return false;
            }

            int boxStim = vuiTmp.BoxIndex;
            // Scripts are indexed by station; a null entry means no script runs there.
            ScriptRunner sr = scripts[boxStim];
            if (sr == null || !sr.RunEnvironment.RecordEphys) {
                return false;
            }

            ChannelRawData chan = ChanRawArray[boxStim][vuiTmp.VirtualChannelIndex];
            chan.WaveformStartWrite = referenceDaqTime - numPriorSamplesToWrite;
            chan.WaveformEndWrite = referenceDaqTime + numPostSamplesToWrite;
            // Converted from virtual ticks to the station's board ticks before the window start is
            // moved below, so the header shows the true start.
            long virtualChannelTimeInBoardTicks = (long)MasterClock.GetBoxTicksFromVirtualElapsedTicks(boxStim, chan.WaveformStartWrite);

            // Fails when the stored history does not reach back to the window start. Example:
            // timestamp 1000 with 30 stored samples starts the history at 970, after a start of
            // 960, so it fails; with 50 stored samples the history starts at 950 and it passes.
            if (chan.WaveformStartWrite < chan.RecentFilteredSamplesTimestamp && (chan.RecentFilteredSamplesTimestamp - chan.RecentFilteredSamples.NumStoredElements) > chan.WaveformStartWrite) {
                // report when there are not enough filtered samples in the circular buffer to get enough prestimulation samples
                sr.RunEnvironment.TXTfile.OpenAndWrite("Not enough stored buffer samples to write waveform.  This often happens on very first event after stimulation is enabled.");
                return false;
            }

            sr.RunEnvironment.TXTfile.OpenAndWrite(headerTxt);
                                                                                                                                        // write header to start "event" followed by the per channel timestamp
            sr.RunEnvironment.TXTfile.Write($"\ttimestamp\t{virtualChannelTimeInBoardTicks}");

            // The pre-event part that lies before the current buffer is written from the stored
            // history, oldest first. The start is then moved to the buffer start, so WriteDatafile
            // goes on from there. Example: start 40 ticks before RecentFilteredSamplesTimestamp
            // writes PeekFromNewest(39) down to PeekFromNewest(0).
            if (chan.WaveformStartWrite < chan.RecentFilteredSamplesTimestamp) {
                int numBounceSamples = (int)(chan.RecentFilteredSamplesTimestamp - chan.WaveformStartWrite);
                for (int j = 0; j < numBounceSamples; j++)
                    sr.RunEnvironment.TXTfile.Write($"\t{chan.RecentFilteredSamples.PeekFromNewest(numBounceSamples - 1 - j)}");       // send stored samples from before the current buffer
                chan.WaveformStartWrite = chan.RecentFilteredSamplesTimestamp;
            }

            return true;                                                                                                                // success, you may proceed
        }

        /// <summary>
        /// Subscribes to acquisition start and stop and sizes the filter state: devices from the
        /// first dimension of VirtualFromPhysicalArray, channels from maxOperantChambers. Channel
        /// buffers are built later by AllocateAll or AllocateOneDevice.
        /// </summary>
        public EphysRawData(EphysChannelConfig config) {
            globalConfigRef = config;

            EventAggregatorPhys.StartedStoppedDaqInput += EventAggregatorPhys_StartedStoppedDaq;    // when acq board starts and stops State=1 for start
            InitFilter(config.VirtualFromPhysicalArray.GetLength(0), maxOperantChambers);
        }

        /// <summary>
        /// Counts running sessions and restarts the diagnostic log only on a change from none
        /// running to some running. Example: 1, stop to 0, start to 1 resets the log; 2, stop to 1,
        /// start to 2 does not.
        /// </summary>
        private void EventAggregatorPhys_StartedStoppedDaq(bool state, int restartCount, int startBoxIndex, int endBoxIndex) {
            int oldNumRunningDevices = numStartedSessions;
            if (state) {
                numStartedSessions++;
            } else {
                numStartedSessions--;
                // Clamping keeps an extra stop event from leaving a negative count, which would
                // delay the next reset.
                if (numStartedSessions < 0) {
                    numStartedSessions = 0;
                }
            }

            // restart the diagnostic log after stop and start
            if (oldNumRunningDevices == 0 && numStartedSessions > 0) {
                ResetDiagnosticFile();
            }
        }

        /// <summary>
        /// Returns null, not an exception, when the grid, the station or the channel slot is
        /// missing.
        /// </summary>
        public ChannelRawData this[int box, int chan] {
            get {
                // Should actually send an exception to indicate array doesn't exist, but return null instead
                if (ChanRawArray == null || ChanRawArray.Length <= box || ChanRawArray[box] == null || ChanRawArray[box].Length <= chan) {
                    return null;
                }
                return ChanRawArray[box][chan];
            }
        }

        /// <summary>
        /// Sizes the per-station arrays from daqManager and builds channels only for stations whose
        /// board exists and IsStatic; other stations stay null. Finally makes sure the diagnostic
        /// buffers hold at least 100000 values.
        /// </summary>
        public void AllocateAll() {
            availableOperantChambers = EventAggregatorPhys.daqManager.MaxAvailableBoxIndexOneBased;
            NumChannelsInAverage = new int[availableOperantChambers];
            ChanRawAverageReference = new ChannelRawData[availableOperantChambers];
            ChanRawArray = new ChannelRawData[availableOperantChambers][];
            for (int i = 0; i < availableOperantChambers; i++) {
                ADBoard adb = EventAggregatorPhys.boardList[i];
                if (adb == null || !adb.IsStatic) {
                    continue;
                }
                AllocateOneStation(i, adb);
            }
            AllocateDiagnosticArray(100000);
        }

        /// <summary>
        /// Rebuilds every station from StartingBoxIndex to EndBoxIndex inclusive, replacing their
        /// existing ChannelRawData and so dropping buffered data. The arrays are sized with
        /// availableOperantChambers from the last AllocateAll.
        /// </summary>
        public void AllocateOneDevice(ADBoard adb) {
            if (NumChannelsInAverage == null) {
                NumChannelsInAverage = new int[availableOperantChambers];
            }

            if (ChanRawAverageReference == null) {
                ChanRawAverageReference = new ChannelRawData[availableOperantChambers];
            }

            for (int i = adb.StartingBoxIndex; i <= adb.EndBoxIndex; i++) {
                AllocateOneStation(i, adb);
            }
        }

        /// <summary>
        /// With a null board, the board listed for the station is used. Stations at or beyond the
        /// average-reference array length are skipped. The average reference gets no spike waveform
        /// storage, and each channel gets SpikeWaveNumSamples of it.
        /// </summary>
        private void AllocateOneStation(int boxIndex, ADBoard adb) {                                // this is typically only called in case of sudden DAQ changes
            if (adb == null) {
                adb = EventAggregatorPhys.boardList[boxIndex];
            }
            BufferConfig HSconfig = adb.bufferConfig;

            if (boxIndex >= ChanRawAverageReference.Length) {
                return;
            }

            ChanRawAverageReference[boxIndex] = new ChannelRawData(HSconfig, 0, adb);

            if (ChanRawArray == null) {
                ChanRawArray = new ChannelRawData[availableOperantChambers][];
            }

            for (int j = 0; j < adb.MaxTheoreticalChannelsPerStation; j++) {                                                  // this allocates too many channels, but keeps this simple
                // Created on the first pass only; an existing inner array is kept and its entries
                // are overwritten.
                if (ChanRawArray[boxIndex] == null) {
                    ChanRawArray[boxIndex] = new ChannelRawData[adb.MaxTheoreticalChannelsPerStation];
                }

                ChanRawArray[boxIndex][j] = new ChannelRawData(HSconfig, HSconfig.SpikeWaveNumSamples, adb);
            }
        }

        /// <summary>
        /// Reallocates all diagnostic buffers when none exist or the request is longer than board
        /// 0's buffer, so the buffers never shrink. Reallocation drops stored values and resets
        /// board pointers and flags, but leaves DiagnosticPtrGlobal as it was.
        /// </summary>
        private void AllocateDiagnosticArray(int length) {
            if (DiagnosticDataGlobal == null || DiagnosticDataBoard.Length == 0 || length > DiagnosticDataBoard[0].Length) {
                // Fixed 16 board slots, matching the board slots in InitInterpolator.
                int maxBoards = 16;
                DiagnosticDataGlobal = new double[length];
                DiagnosticRolloverBoard = new bool[maxBoards];
                DiagnosticForceRedrawBoard = new bool[maxBoards];
                DiagnosticDataBoard = new double[maxBoards][];
                DiagnosticPtrBoard = new int[maxBoards];
                for (int i = 0; i < DiagnosticDataBoard.Length; i++) {
                    DiagnosticDataBoard[i] = new double[length];
                }
            }
        }

        /// <summary>
        /// Log writer state: sw opens on the first board value after a reset while
        /// WriteTimingToDisk is on, and logFileStartDateTime is the zero point of the
        /// elapsed-milliseconds column.
        /// </summary>
        StreamWriter sw;
        DateTime logFileStartDateTime;
        string diagnosticFilePath;

        /// <summary>
        /// Ring-buffer write whose wrap length is the diagnostic control's current size, which may
        /// be smaller than the array. The wrap test runs before the write. Example: size 1000 and
        /// pointer 1000 set rollover, write slot 0 and leave the pointer at 1.
        /// </summary>
        public void StoreDiagnosticGlobal(double val, bool forceRedraw = false) {
            int bufferLength = Program.DiagnosticLogWindow.diagnosticControl.GetCurrentBufferSize();
            // Values arriving before AllocateAll has run are dropped.
            if (DiagnosticDataGlobal == null) {
                return;
            }

            if (DiagnosticPtrGlobal >= bufferLength) {
                DiagnosticRolloverGlobal = true;
                DiagnosticPtrGlobal = 0;
            }

            // If the control asks for a longer buffer, every diagnostic array is rebuilt at that
            // length.
            if (bufferLength > DiagnosticDataGlobal.Length) {
                AllocateDiagnosticArray(bufferLength);
            }

            DiagnosticDataGlobal[DiagnosticPtrGlobal] = val;
            HaveNewDiagnosticData = true;                       // switched from queue check due to overhead
            DiagnosticForceRedrawGlobal = forceRedraw;
            DiagnosticPtrGlobal++;
        }

        /// <summary>
        /// Same ring-buffer rule as StoreDiagnosticGlobal, per board slot devInstance. When disk
        /// logging is on, it also writes one line of local date, time with milliseconds,
        /// milliseconds since logFileStartDateTime, and the value.
        /// </summary>
        public void StoreDiagnosticBoard(int devInstance, double val, bool forceRedraw = false) {
            int boardPtr = devInstance;
            int bufferLength = Program.DiagnosticLogWindow.diagnosticControl.GetCurrentBufferSize();

            if (DiagnosticPtrBoard == null || DiagnosticDataBoard == null || DiagnosticDataBoard[boardPtr] == null) {
                return;
            }

            if (DiagnosticPtrBoard[boardPtr] >= bufferLength) {
                DiagnosticRolloverBoard[boardPtr] = true;
                DiagnosticPtrBoard[boardPtr] = 0;
            }

            if (bufferLength > DiagnosticDataBoard[boardPtr].Length) {
                AllocateDiagnosticArray(bufferLength);
            }

            DiagnosticDataBoard[boardPtr][DiagnosticPtrBoard[boardPtr]] = val;
            HaveNewDiagnosticData = true;                           // switched from queue check due to overhead
            DiagnosticForceRedrawBoard[boardPtr] = forceRedraw;
            DiagnosticPtrBoard[boardPtr]++;

            // Only board values reach the disk log; StoreDiagnosticGlobal never writes there.
            if (FormDiagnosticLog.WriteTimingToDisk) {
                DateTime now = DateTime.Now;
                // Any exception from creating or writing the file is swallowed; the value is
                // already in the in-memory buffer.
                try {
                    // A new file named from the current local time is created in the app data
                    // folder after each reset, with the selected diagnostic type name as its
                    // header.
                    if (diagnosticFilePath == null) {
                        diagnosticFilePath = now.Year + "_" + now.Month.ToString("00") + "_" + now.Day.ToString("00") + "_" + now.Hour.ToString("00") + "-" + now.Minute.ToString("00") + "-" + now.Second.ToString("00") + "_DiagnosticGraphLog.txt";
                        diagnosticFilePath = Preferences.GetAppDataFolderFullPath() + "\\" + diagnosticFilePath;
                        sw = new StreamWriter(diagnosticFilePath);
                        sw.WriteLine(Preferences.DiagnosticTypeNames[(Preferences.DiagnosticType)Preferences.Get(Preferences.PreferenceInteger.DiagnosticType)]);      // one-time diagnostic file header
                        sw.WriteLine("\n");
                    }

                    string displayData = now.Year + "-" + now.Month.ToString("00") + "-" + now.Day.ToString("00") + "\t" + now.Hour.ToString("00") + ":" + now.Minute.ToString("00") + ":" + now.Second.ToString("00") + "." + now.Millisecond.ToString("000");
                    TimeSpan span = now.Subtract(logFileStartDateTime); // now end time, start time resolution ms
                    sw.WriteLine(displayData + "\t" + span.TotalMilliseconds.ToString() + "\t" + val.ToString());
                } catch {
                }
            }
        }

        /// <summary>
        /// Rewinds the pointers only; stored values and rollover flags stay.
        /// </summary>
        public void ClearDiagnosticData() {
            DiagnosticPtrGlobal = 0;
            for (int i = 0; i < DiagnosticPtrBoard.Length; i++) {
                DiagnosticPtrBoard[i] = 0;
            }
        }

        /// <summary>
        /// The next logged board value opens a new file, and elapsed times count from this moment.
        /// </summary>
        public void ResetDiagnosticFile() {
            diagnosticFilePath = null;
            logFileStartDateTime = DateTime.Now;
            if (sw != null) {
                sw.Close();
                sw = null;
            }
        }

        /// <summary>
        /// Locks on this instance while resetting, so it waits only for code that also locks on it.
        /// The station must be allocated; callers such as ResetBufferContentsAllChannelsInDAQ check
        /// for that.
        /// </summary>
        public void ResetBufferContentsAllChannelsInBox(int ephysBoxIndex)                  // 0-based
        {
            lock (this) {
                for (int i = 0; i < ChanRawArray[ephysBoxIndex].Length; i++) {
                    ChanRawArray[ephysBoxIndex][i].ResetBufferContents();
                }
            }
        }

        /// <summary>
        /// Resets stations minBoxIndex to maxBoxIndex inclusive, stopping at the array end and
        /// skipping unallocated stations.
        /// </summary>
        public void ResetBufferContentsAllChannelsInDAQ(int minBoxIndex, int maxBoxIndex) {
            if (ChanRawArray == null) {
                return;
            }

            for (int stationOffset = minBoxIndex; stationOffset <= maxBoxIndex; stationOffset++) {

                if (ChanRawArray.Length <= stationOffset) {
                    break;
                }

                if (ChanRawArray[stationOffset] != null) {
                    ResetBufferContentsAllChannelsInBox(stationOffset);
                }
            }
        }

        /// <summary>
        /// Handles one incoming chunk for one board: demultiplex and oversample, optionally log the
        /// time taken, then filter. It returns false if the board is unknown, otherwise
        /// FilterData's result.
        /// </summary>
        public bool DemuxAndFilterData(double[] waveform, int waveformOffset, int numRawSamplesPerChannel, int devInstance, ADBoard.ChannelRange destinationChannelList, long miniBufferStartTimeInVirtualTicks, bool multiChannelSource, double voltsPerUnitScaling) {
            ADBoard adb = globalConfigRef.GetBoardFromAvailableBoardIndex(devInstance);
            if (adb == null) {
                return false;
            }
            BufferConfig HSconfig = adb.bufferConfig;

            // Caps the per-channel count so the oversampled data fits. Example: OversampleRatio 4,
            // BufferNumSamples 1000 and 300 incoming samples give 1200 > 1000, so 250 samples are
            // used.
            if (numRawSamplesPerChannel * HSconfig.OversampleRatio > HSconfig.BufferNumSamples) {
                Program.ModelessWarnings("Incoming buffer is larger than data structure. Sizes should be exactly equal - please check programming.");
                numRawSamplesPerChannel = HSconfig.BufferNumSamples / HSconfig.OversampleRatio;        // avoid crash
            }

            double timeStamp1 = MasterClock.MillisecondsSinceLaunch();
            DemuxAndOversample(waveform, waveformOffset, devInstance, destinationChannelList, numRawSamplesPerChannel, miniBufferStartTimeInVirtualTicks, multiChannelSource, voltsPerUnitScaling);

            // Timing is stored per board only when that diagnostic type is selected.
            if (Preferences.Get(Preferences.PreferenceInteger.DiagnosticType) == (int)Preferences.DiagnosticType.OversampleCalculationDuration) {
                double timeStamp2 = MasterClock.MillisecondsSinceLaunch();
                StoreDiagnosticBoard(devInstance, timeStamp2 - timeStamp1, false);
            }
            return FilterData(devInstance, destinationChannelList, numRawSamplesPerChannel);
        }

        /// <summary>
        /// The first call sets up state for 16 board slots and the weights. Per-device carry arrays
        /// are made only when oversampling is above 1 and the existing ones are missing or too
        /// short, and remaking them zeroes the carried samples. id must be below 16.
        /// </summary>
        public void InitInterpolator(int id, int numChannels, int OversampleRate) {
            if (prevLastSample == null) {
                int maxBoards = 16;
                prevLastSample = new double[maxBoards][];
                prevLastSample2 = new double[maxBoards][];
                prevLastSample3 = new double[maxBoards][];
                prevLastSample4 = new double[maxBoards][];
                // Worked values: sinc050 0.57, sinc150 -0.07, sinc025 0.815, sinc075 0.315,
                // sinc125 and sinc175 both -0.065.
                sinc050 = 0.57;
                sinc150 = 1 / 2.0 - sinc050;
                double adjUpDown = 0.03;
                sinc025 = (1 + sinc050) / 2 + adjUpDown;
                sinc075 = sinc050 / 2 + adjUpDown;
                sinc125 = sinc150 / 2 - adjUpDown;
                sinc175 = sinc125;
            }

            int devInstance = id;
            if (OversampleRate > 1) {
                if (prevLastSample[devInstance] == null || prevLastSample[devInstance].Length < numChannels) {
                    prevLastSample[devInstance] = new double[numChannels];
                    prevLastSample2[devInstance] = new double[numChannels];
                    prevLastSample3[devInstance] = new double[numChannels];
                    prevLastSample4[devInstance] = new double[numChannels];
                }
            }
        }

        /// <summary>
        /// First-order smoothing coefficient with RC = fs / (2π fc) in samples. Example: fs 30000
        /// and fc 300 give RC ≈ 15.92 and alpha ≈ 0.939. A cutoff of zero or less is treated as
        /// 0.1.
        /// </summary>
        public double GetAlpha(double cutFreq, double sampleFreq) {
            if (cutFreq <= 0) {
                cutFreq = 0.1;
            }

            double RC = (sampleFreq / 2) / Math.PI / cutFreq;
            return Math.Exp(-1.0 / RC);
        }

        /// <summary>
        /// Creates four filter state arrays with 4 values per device and channel, plus one
        /// transient time per station up to MAX_STATIONS.
        /// </summary>
        private void InitFilter(int maxDeviceCount, int numChansPerBoard) {
            _zL = new double[maxDeviceCount, numChansPerBoard, 4];
            _zH = new double[maxDeviceCount, numChansPerBoard, 4];
            _zLFP_L = new double[maxDeviceCount, numChansPerBoard, 4];
            _zLFP_H = new double[maxDeviceCount, numChansPerBoard, 4];
            this.transientTimeLimit = new double[Constants.MAX_STATIONS];
        }

        public void ReportTransient(int boxIndex) {
            transientTimeLimit[boxIndex] = MasterClock.GetBoxTicks(boxIndex);
        }

        /// <summary>
        /// Zeroes filter state for the station's channels. In bank mode, one board serves several
        /// stations in consecutive channel blocks. Example: StartingBoxIndex 4, 16 active channels
        /// and box 6 clear channels 32 to 47. Channels beyond the 256-slot dimension are skipped.
        /// </summary>
        public void ResetFilter(int boxIndex) {
            ADBoard adb = EventAggregatorPhys.daqManager.GetBoardFromBoxIndex(boxIndex);
            if (adb == null) {
                return;
            }

            int deviceInstance = adb.deviceInstance;
            int firstChanIndex = 0;
            int numChans = adb.GetNumActivatedChannelsInStation;                                                   // iterate only over relevant channels in the module for now
            if (adb.BankMode) {
                firstChanIndex = (boxIndex - adb.StartingBoxIndex) * adb.GetNumActivatedChannelsInStation;
            }

            transientTimeLimit[boxIndex] = 0.0;

            for (int chanZl = firstChanIndex; chanZl < firstChanIndex + numChans; chanZl++) {
                if (chanZl >= _zL.GetLength(1)) {
                    break;
                }
                for (int idx = 0; idx < 4; idx++) {
                    _zL[deviceInstance, chanZl, idx] = 0.0;
                    _zH[deviceInstance, chanZl, idx] = 0.0;
                    _zLFP_L[deviceInstance, chanZl, idx] = 0.0;
                    _zLFP_H[deviceInstance, chanZl, idx] = 0.0;
                }
            }
        }

        /// <summary>
        /// Detects threshold crossings on physical channels Min to Max-1 of board id and processes
        /// them in trode groups of Trodalness channels. A crossing on any channel of a trode stores
        /// a waveform, timestamp and sort identity for every channel of that trode at the same
        /// temporary index. It runs in three passes: cache polygons, reset counters, detect.
        /// </summary>
        public void ExtractSpikes(int bufferSamplesPerChannel, ADBoard.ChannelRange channelList, int id, double bufferStartTimeAdjustedRealTicks) {
            ADBoard adb = globalConfigRef.GetBoardFromAvailableBoardIndex(id);
            BufferConfig HSconfig = adb.bufferConfig;

            int numSpikeSamples = HSconfig.SpikeWaveNumSamples; // max length for any type
            int prespikeSamples = HSconfig.PreSpikeSamples;
            int start;

            // Filtered holds numSpikeSamples carry-over samples ahead of the buffer, and index i
            // tests Filtered[i + numSpikeSamples]. Example: 32 spike samples, 8 pre-spike and a
            // 1000-sample buffer give start -26 and end 976 after the first buffer.
            if (bufferStartTimeAdjustedRealTicks == 0)   // very first buffer, start at 0
            {
                start = 0;
            } else {
                start = prespikeSamples - 2 - numSpikeSamples;
            }
            int end = bufferSamplesPerChannel - numSpikeSamples + prespikeSamples;

            ChannelRawData[] ch = new ChannelRawData[8];        // trodalness up to 8

            // Copies the polygons under the unit's lock so later sorting reads only the cache.
            for (int j = channelList.Min; j < channelList.Max; j++)                                     // cache sort polygons
            {
                VirtualUnitInfo vuiTmp = globalConfigRef.VirtualFromPhysicalArray[id, j];
                if (vuiTmp == null || vuiTmp.Exclude) {
                    continue;
                }
                lock (vuiTmp) // thread safe collection of box/channel sort thresholds
                {
                    int numValidSortPolygons = vuiTmp.NumValidSortPolygons;                     // make a snapshot so it doesn't change while looping
                    cachedNumSortBoxes[j] = numValidSortPolygons;                                      // number of polygons per channel
                    for (int k = 0; k < numValidSortPolygons; k++) {                            // cache to free thread lock faster
                        cachedPolygonList[j, k] = vuiTmp.SortPolygonList[k];
                    }
                }
            }

            for (int j = channelList.Min; j < channelList.Max; j++)                                     // zero out spike counter
            {
                VirtualUnitInfo vuiTmp = globalConfigRef.VirtualFromPhysicalArray[id, j];
                if (vuiTmp == null || vuiTmp.Exclude) {
                    continue;
                }

                ChannelRawData g = ChanRawArray[vuiTmp.BoxIndex][vuiTmp.VirtualChannelIndex];
                g.PreCount = 0;
                g.NumNewTmpSpikes = 0;
                g.MostRecentAnySpike -= bufferSamplesPerChannel; // doesn't span buffers
            }

            // Set per group from the first channel's station, and zero counts as 1 so the loop
            // advances. If that channel has no unit, the previous group's size is kept as the
            // step.
            int trodalness = 1;
            for (int j = channelList.Min; j < channelList.Max; j += trodalness)
            {
                int chanOffset1 = j;
                int spikeTmpIndex = 0;

                VirtualUnitInfo vui = globalConfigRef.VirtualFromPhysicalArray[id, chanOffset1];
                if (vui != null) {
                    trodalness = globalConfigRef.Trodalness[vui.BoxIndex];
                    if (trodalness == 0) {
                        trodalness = 1;
                    }

                    if (!vui.Exclude) {
                        for (int j2 = chanOffset1; j2 < chanOffset1 + trodalness; j2++) {
                            vui = globalConfigRef.VirtualFromPhysicalArray[id, j2];
                            ch[j2 - chanOffset1] = ChanRawArray[vui.BoxIndex][vui.VirtualChannelIndex];
                        }

                        for (int i = start; i < end; i++)                                                   // full resolution
                        {
                            for (int j2 = chanOffset1; j2 < chanOffset1 + trodalness; j2++) {
                                vui = globalConfigRef.VirtualFromPhysicalArray[id, j2];
                                if (vui.Exclude) {
                                    continue;
                                }

                                ChannelRawData chTmp = ch[j2 - chanOffset1];
                                // A full temporary array stops checking the remaining trode
                                // channels at this sample, but the sample loop continues.
                                if (spikeTmpIndex >= chTmp.SpikeTimestampsTmp.Length) {
                                    break;
                                }
                                VirtualUnitInfo vuiTmp = vui;
                                double th = vuiTmp.ThresholdVoltage;

                                // A positive threshold needs a sample above it, and zero or
                                // negative needs one below.
                                bool posThreshold = (th > 0);

                                double pt1 = chTmp.Filtered[i + numSpikeSamples];

                                // PreCount counts quiet samples. A crossing fires only after at
                                // least 2 quiet samples, so a sustained crossing fires once.
                                // Example: quiet, quiet, crossing fires; crossing, crossing does
                                // not fire a second time.
                                if (!(posThreshold ? (pt1 > th) : (pt1 < th))) {
                                    chTmp.PreCount++;
                                    continue;
                                }

                                if (chTmp.PreCount < 2) {
                                    chTmp.PreCount = 0; 
                                    continue;
                                }

                                // A detection clears the quiet counts of the whole trode, so every
                                // channel needs 2 new quiet samples.
                                for (int z = 0; z < trodalness; z++)                                            // kill all channels for a coherent detect
                                {
                                    ch[z].PreCount = 0;
                                }

                                bool rejectSpike = false;
                                // Rejects the spike when any raw sample in its window reaches ±
                                // half the headstage voltage range. Example: a range of 10 gives
                                // limits -5 and +5. The quiet counts are already cleared.
                                if (Preferences.Get(Preferences.PreferenceBoolean.RejectClippedSpikes)) {
                                    double topLimit = -vuiTmp.VoltageRangeAtHeadstage / 2;                              // calibrated at box level, so fine
                                    double bottomLimit = vuiTmp.VoltageRangeAtHeadstage / 2;
                                    for (int k = 0; k < numSpikeSamples; k++) {
                                        int posPadjusted = i + k + numSpikeSamples - prespikeSamples;  // wave 2 points behind thr
                                        double w = chTmp.WaveformCopy[posPadjusted];

                                        if (w <= topLimit || w >= bottomLimit) {
                                            rejectSpike = true;
                                            break;
                                        }
                                    }
                                }

                                if (rejectSpike) {
                                    continue;
                                }

                                // Skips the crossing when an enabled trode channel up to the
                                // current one already has spikes this buffer and its
                                // MostRecentAnySpike lies after i +
                                // bufferStartTimeAdjustedRealTicks - 8.
                                bool haveCoherentDetection = false;

                                for (int d = chanOffset1; d <= j2; d++) {
                                    VirtualUnitInfo vuid = globalConfigRef.VirtualFromPhysicalArray[id, d];
                                    ChannelRawData chTmpCheck = ChanRawArray[vuid.BoxIndex][vuid.VirtualChannelIndex];

                                    if (chTmpCheck.NumNewTmpSpikes == 0 || vuid.Disabled) {
                                        continue;
                                    }

                                    if (chTmpCheck.MostRecentAnySpike > (i + bufferStartTimeAdjustedRealTicks - 2 - 6)) {
                                        haveCoherentDetection = true;
                                        break;
                                    }
                                }

                                if (haveCoherentDetection) {
                                    continue;
                                }

                                int digOffset = numSpikeSamples - prespikeSamples;
                                // Converted to station board ticks; a negative time or a full
                                // spike array drops the detection.
                                long spikeTimestamp = (long)MasterClock.GetBoxTicksFromVirtualElapsedTicks(vuiTmp.BoxIndex, i + bufferStartTimeAdjustedRealTicks);

                                if (spikeTimestamp < 0 || spikeTmpIndex >= ChannelRawData.MaxTmpSpikes) {
                                    continue;
                                }

                                for (int k2 = chanOffset1; k2 < chanOffset1 + trodalness; k2++)                 // compute all the channels of the trode at once
                                {
                                    VirtualUnitInfo vui2 = globalConfigRef.VirtualFromPhysicalArray[id, k2];
                                    ChannelRawData trodeChannelData = ChanRawArray[vui2.BoxIndex][vui2.VirtualChannelIndex];
                                    trodeChannelData.SpikeTimestampsTmp[spikeTmpIndex] = spikeTimestamp;

                                    // for plots
                                    if (trodeChannelData.NumNewPlotSpikes < Constants.MAX_PLOT_SPIKES) {
                                        trodeChannelData.SpikeTimestampsForPlots[trodeChannelData.NumNewPlotSpikes] = spikeTimestamp;
                                    }

                                    trodeChannelData.MostRecentAnySpike = spikeTimestamp;

                                    short sortID = -1;
                                    bool boolMakePlotSpikes = trodeChannelData.NumNewPlotSpikes < Constants.MAX_PLOT_SPIKES;

                                    for (int k = 0; k < numSpikeSamples; k++) {
                                        // The window starts prespikeSamples before the tested
                                        // sample. Example: 32 and 8 with i = 100 test
                                        // Filtered[132] and copy Filtered[124..155].
                                        int posPadjusted = i + k + digOffset;  // wave 2 points behind thr
                                        double wave = trodeChannelData.Filtered[posPadjusted];
                                        trodeChannelData.SpikeWaveformVoltagesTmp[spikeTmpIndex][k] = wave;     // waveform

                                        if (boolMakePlotSpikes) {
                                            trodeChannelData.SpikeWaveformsForPlots[trodeChannelData.NumNewPlotSpikes][k] = wave;    // make available to live plot
                                        }
                                    }

                                    // Clamps each cursor so that i + numSpikeSamples + cursor
                                    // stays inside Filtered, changing the unit's stored cursor.
                                    // Example: length 1056, i 1000, 32 spike samples and cursor 30
                                    // give 1062, so the cursor becomes 23. At least two cursors
                                    // are read.
                                    for (int x = 0; x < vui2.TimeCursor.Length; x++)                            // keep time cursors inside the filtered buffer
                                    {
                                        if (i + numSpikeSamples + vui2.TimeCursor[x] >= trodeChannelData.Filtered.Length) {
                                            vui2.TimeCursor[x] = trodeChannelData.Filtered.Length - i - numSpikeSamples - 1;
                                        }
                                        if (i + numSpikeSamples + vui2.TimeCursor[x] < 0) {
                                            vui2.TimeCursor[x] = -i - numSpikeSamples;
                                        }
                                    }

                                    double tc = trodeChannelData.Filtered[i + numSpikeSamples + vui2.TimeCursor[0]];
                                    double tc2 = trodeChannelData.Filtered[i + numSpikeSamples + vui2.TimeCursor[1]];

                                    // The first cached polygon containing the two cursor values
                                    // wins. The stored identity is sortID + 1, so 0 means
                                    // unsorted.
                                    for (short k = 0; k < cachedNumSortBoxes[k2]; k++)                    // lock-free cached version
                                    {
                                        if (cachedPolygonList[k2, k].IsInsidePolygon(tc, tc2)) {
                                            sortID = k;
                                            break;
                                        }
                                    }

                                    trodeChannelData.SortPointBuffer.Add(new ChannelRawData.SortPoint(tc, tc2, (short)(sortID + 1)));
                                    trodeChannelData.SpikeSortedUnitIdentityTmp[spikeTmpIndex] = (short)(sortID + 1);

                                    // Plot arrays fill up to MAX_PLOT_SPIKES and are not rewound
                                    // here.
                                    if (trodeChannelData.NumNewPlotSpikes < Constants.MAX_PLOT_SPIKES) {
                                        trodeChannelData.SpikeSortedUnitIdentityForPlots[trodeChannelData.NumNewPlotSpikes] = (short)(sortID + 1);
                                    }

                                    if (sortID >= 0)
                                    {
                                        trodeChannelData.MostRecentSortedTimestamp = spikeTimestamp;
                                    }
                                    trodeChannelData.RasterDataForChannel.AddSpike(spikeTimestamp, trodeChannelData.SpikeSortedUnitIdentityTmp[spikeTmpIndex], adb.VirtualAcquisitionSampleRate);

                                    if (trodeChannelData.NumNewPlotSpikes < Constants.MAX_PLOT_SPIKES) {
                                        trodeChannelData.NumNewPlotSpikes++;
                                    }
                                }

                                // With the loop increment, the next sample tested is i + 9, and
                                // the remaining trode channels at this step are checked at the new
                                // i.
                                spikeTmpIndex++;
                                i += 8;    // skip past "dead" zone
                                if (i >= end) {
                                    break;
                                }
                            }
                        }

                        // All channels of the trode get the same spike count, matching the shared
                        // temporary index.
                        for (int j2 = chanOffset1; j2 < chanOffset1 + trodalness; j2++) {
                            VirtualUnitInfo vt = globalConfigRef.VirtualFromPhysicalArray[id, j2];
                            ChanRawArray[vt.BoxIndex][vt.VirtualChannelIndex].NumNewTmpSpikes = spikeTmpIndex;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sets the header comment of each open data file, and of the raw file if open, to the
        /// current local time and rewrites the header. lastWroteHeader skips only consecutive
        /// repeats of a station. Always returns true.
        /// </summary>
        public bool UpdateHeaderTimestamp(int id, int[] channelList, ScriptRunner[] scripts) {
            int lastWroteHeader = -1;

            for (int j = 0; j < channelList.Length; j++)                        // since multiple operant boxes might be on the same channel, differentiate 
            {
                short chan = (short)channelList[j];
                VirtualUnitInfo vuiTmp = globalConfigRef.VirtualFromPhysicalArray[id, chan];

                // because of how this is called, channel is the relative index in the current data structure
                // where baseChannel is the 0-reference point for all channels when written using the adfile objects

                if (vuiTmp != null && !vuiTmp.Disabled) {
                    int currentBoxIndex = vuiTmp.BoxIndex;
                    if (currentBoxIndex != lastWroteHeader) {
                        lastWroteHeader = currentBoxIndex;
                        ScriptRunner sr = scripts[currentBoxIndex];
                        if (sr != null && sr.RunEnvironment.RecordEphys) {
                            DataStructuresBase dat = sr.RunEnvironment.GetDatafileObject();
                            DataStructuresBase datRaw = sr.RunEnvironment.GetDatafileRawObject();
                            if (dat != null && dat.IsOpenForWriting()) {
                                DateTime now = DateTime.Now;
                                string headerPrefix = now.ToString("yyyy-MM-dd HH:mm:ss.fff");

                                dat.mostRecentlyWrittenHeader.Comment = headerPrefix;
                                dat.ReWriteHeaderForCurrentlyOpenFile(false);
                                if (datRaw != null && datRaw.IsOpenForWriting()) {
                                    datRaw.mostRecentlyWrittenHeader.Comment = headerPrefix;
                                    datRaw.ReWriteHeaderForCurrentlyOpenFile(false);
                                }
                            }
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// For each enabled channel, queues spikes, writes a completed LFP block, continues any
        /// stimulation waveform in the text file and writes filtered and raw continuous data. It
        /// then flushes or discards each touched station's spike queue. It reads the
        /// NumNewTmpSpikes left by ExtractSpikes.
        /// </summary>
        public bool WriteDatafile(int id, ADBoard.ChannelRange channelList, ScriptRunner[] scripts, int currentBufferSize, int overvoltageRatio) {
            ADBoard adb = globalConfigRef.GetBoardFromAvailableBoardIndex(id);
            BufferConfig HSconfig = adb.bufferConfig;

            // Every enabled channel's station is listed even when not recording, so its queue is
            // discarded below.
            List<int> boxesWrote = new List<int>();                 // make sure we flush after channels are done
            bool stim_feedback = EventAggregatorPhys.UsingStimulation();

            for (int j = channelList.Min; j < channelList.Max; j++)                        // since multiple operant boxes might be on the same channel, differentiate 
            {
                VirtualUnitInfo vuiTmp = globalConfigRef.VirtualFromPhysicalArray[id, j];

                // because of how this is called, channel is the relative index in the current data structure
                // where baseChannel is the 0-reference point for all channels when written using the adfile objects

                if (vuiTmp == null || vuiTmp.Disabled) {
                    continue;
                }
                int currentBoxIndex = vuiTmp.BoxIndex;
                if (!boxesWrote.Contains(currentBoxIndex)) {
                    boxesWrote.Add(currentBoxIndex);
                }
                ScriptRunner sr = scripts[currentBoxIndex];
                if (sr == null || !sr.RunEnvironment.RecordEphys) {
                    continue;
                }

                DataStructuresBase dat = sr.RunEnvironment.GetDatafileObject();
                DataStructuresBase datRaw = sr.RunEnvironment.GetDatafileRawObject();

                // Spikes and continuous data are scaled with the overvoltage ratio. LFP uses it
                // only for NI boards with DiscardTopBitsForLFP. Example: 1000 quanta/V, gain 2 and
                // ratio 4 give 2000 for LFP and 8000 otherwise.
                double quantaPerVolt = adb.Get16_bitQuantaPerVolts(currentBoxIndex) * vuiTmp.DaqGain;
                double quantaPerVoltAdjustedForOvervoltage = quantaPerVolt * overvoltageRatio;
                if (adb.IsNiDAQ() && Preferences.Get(Preferences.PreferenceBoolean.DiscardTopBitsForLFP)) {
                    quantaPerVolt *= overvoltageRatio;
                }

                ChannelRawData chan = ChanRawArray[currentBoxIndex][vuiTmp.VirtualChannelIndex];

                if (dat != null && dat.IsOpenForWriting()) {
                    // Reference channels are never queued, and channel numbers in the file are
                    // one-based.
                    if (globalConfigRef.IsRecordingSpikesForCurrentTrode(vuiTmp) && !globalConfigRef.IsSpikeReference(vuiTmp))                  // we already know if we're supposed to record by now
                    {
                        for (int i = 0; i < chan.NumNewTmpSpikes; i++) {
                            dat.QueueSpikeVoltages((short)(vuiTmp.VirtualChannelIndex + 1), globalConfigRef.Trodalness[currentBoxIndex], chan.SpikeTimestampsTmp[i], chan.SpikeWaveformVoltagesTmp[i], (short)HSconfig.SpikeWaveNumSamples, chan.SpikeSortedUnitIdentityTmp[i], quantaPerVoltAdjustedForOvervoltage);
                        }
                    }

                    // The filled flag is cleared even when the block's end time converts to
                    // negative board ticks and nothing is written, so that block is dropped.
                    if (chan.LfpBufferFilled && vuiTmp.RecordLfp) {
                        double channelTimestamp = (long)MasterClock.GetBoxTicksFromVirtualElapsedTicks(currentBoxIndex, chan.LfpBufferStartTimeInBoardTicks);
                        if (MasterClock.GetBoxTicksFromVirtualElapsedTicks(currentBoxIndex, chan.LfpBufferEndTimeInBoardTicks) >= 0) {
                            dat.WriteContinuousVoltages((short)(vuiTmp.VirtualChannelIndex + 1), (long)channelTimestamp, chan.LfpDownSampledStableValues, (short)256, 0, quantaPerVolt, chan.CachedLfpDownsampleFactor);
                        }
                        chan.LfpBufferFilled = false;
                    }

                    // An empty or finished window is marked -1 so the test below skips it.
                    if (chan.WaveformEndWrite - chan.WaveformStartWrite <= 0)
                        chan.WaveformStartWrite = chan.WaveformEndWrite = -1;

                    // Writes the part of the window inside this buffer, offset past the carry-over
                    // samples. Example: window 5000 to 5100 with 64-sample buffers starting at
                    // 5000 writes 64 samples, then 36, after which the window is finished.
                    if (chan.WaveformStartWrite > 0) {
                        double channelTimestamp = (long)MasterClock.GetBoxTicksFromVirtualElapsedTicks(currentBoxIndex, chan.BufferStartTimeInVirtualBoardTicks);
                        if (chan.WaveformStartWrite < chan.BufferStartTimeInVirtualBoardTicks)
                            chan.WaveformStartWrite = chan.BufferStartTimeInVirtualBoardTicks;  // floor

                        // These are offsets into the current buffer. The written range is shifted
                        // by SpikeWaveNumSamples because Filtered holds that many carry-over
                        // samples ahead of the buffer proper.
                        int waveformStart = (int)(chan.WaveformStartWrite - chan.BufferStartTimeInVirtualBoardTicks);
                        int waveformEnd = (int)(chan.WaveformEndWrite - chan.BufferStartTimeInVirtualBoardTicks);

                        if (waveformStart < currentBufferSize) {
                            if (waveformEnd > currentBufferSize)
                                waveformEnd = currentBufferSize;    // this buffer only, bounded by next event

                            sr.RunEnvironment.TXTfile.WriteValueList((long)channelTimestamp, chan.Filtered, HSconfig.SpikeWaveNumSamples + waveformStart, waveformEnd - waveformStart);

                            // Moving the start forward by the samples written brings it to the
                            // window's end or to the next buffer's start.
                            chan.WaveformStartWrite += waveformEnd - waveformStart; // advance incremental pointer so subsequent calls on this channel will continue putting data to output file until done
                        }
                    }

                    double XchannelTimestamp = (long)MasterClock.GetBoxTicksFromVirtualElapsedTicks(currentBoxIndex, chan.PlxBufferStartTimeInBoardTicks);

                    // Continuous filtered and raw samples are written only when PlxBufferIndex is
                    // 0.
                    if (chan.PlxBufferIndex == 0)
                    {
                        // Without UseThresholdInAllFilteredMode, RecordAllFilteredSamples decides.
                        // With it, PlxHitThreshold must also hold, except in USV mode with
                        // UseThresholdsForUsvWaveforms off, where all samples are written.
                        bool useSelection;
                        if (!Preferences.Get(Preferences.PreferenceBoolean.UseThresholdInAllFilteredMode)) {   // if we don't care about threshold for all filtered, use it all
                            useSelection = vuiTmp.RecordAllFilteredSamples;                                     // run filtered samples for everything selected
                        } else {
                            if (vuiTmp.RecordAllFilteredSamples) {
                                if (Preferences.Get(Preferences.PreferenceBoolean.USVmode)) {
                                    if (EventAggregatorPhys.UseThresholdsForUsvWaveforms) {
                                        useSelection = chan.PlxHitThreshold;                                        // run filtered samples for thresholded selection (USVs)
                                    } else {
                                        useSelection = true;
                                    }
                                } else {
                                    useSelection = chan.PlxHitThreshold;      // run filtered samples for thresholded selection
                                }
                            } else {
                                useSelection = false;
                            }
                        }

                        // The stimulation channel is written whenever stimulation is in use.
                        // Filtered channels are numbered after the activated spike channels.
                        // Example: 16 activated channels and virtual index 3 give channel 20.
                        if (useSelection || (ReferenceEquals(VuiStimulationChannel, vuiTmp) && stim_feedback)) {
                            dat.WriteContinuousVoltages((short)(vuiTmp.VirtualChannelIndex + adb.GetNumActivatedChannelsInStation + 1), (long)XchannelTimestamp, chan.PlxFilteredValues, (short)HSconfig.BufferNumSamples, 0, quantaPerVoltAdjustedForOvervoltage, 1);
                        }
                    }

                    if (datRaw != null && datRaw.IsOpenForWriting() && chan.PlxBufferIndex == 0)
                    {
                        datRaw.WriteContinuousVoltages((short)(vuiTmp.VirtualChannelIndex + 1), (long)XchannelTimestamp, chan.PlxUnfilteredValues, (short)HSconfig.BufferNumSamples, 0, quantaPerVoltAdjustedForOvervoltage, 1);
                    }
                }
            }

            // Queues are flushed only for stations still recording; the others are discarded.
            foreach (int lastWrote in boxesWrote) {
                ScriptRunner sr = scripts[lastWrote];
                if (sr != null) {
                    DataStructuresBase dat = sr.RunEnvironment.GetDatafileObject();
                    if (dat != null) {
                        if (sr.RunEnvironment.RecordEphys) {
                            dat.FlushSpikeQueue();
                        } else {
                            dat.DiscardSpikeQueue();
                        }
                    }
                }
            }
            return true;
        }
    }
}
