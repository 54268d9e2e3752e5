/*
 * Holds a loaded electrophysiology recording in memory (spike wires, groups of wires, event
 * timestamps and continuous blocks) and turns spike waveforms into two-dimensional sort points for
 * a cluster display. Init must run first: it picks the trodalness, sizes every channel array from
 * the header counts, fills the header's channel-ID-to-index maps and builds the shaping filter.
 * Readers then push data in through StoreSpikeTimestamp and StoreSpikeWaveform on each
 * SpikeChannel, and through StoreEventTimestamp and StoreContinuousBlock here. RecalculateClusters
 * projects a group's waveforms onto PCA, ICA, cursor or timestamp axes, and TrodalGroup.Reclassify
 * rewrites unit IDs on every wire of a group while rebuilding counts and histograms. A TrodalGroup
 * holds references into SingleWireArray, so both views share the same SpikeChannel objects.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using MiteVex;

namespace ClassLibraryShared
{
    public class EphysDataArray
    {
        /// <summary>
        /// Caps PCA input when decimation is allowed: SelectWaveformsForPCA then keeps every
        /// (stored / 2000)-th waveform. RecalculateClusters also uses this value as the row count
        /// above which undecimated input shows the wait form.
        /// </summary>
        public const int MAX_WAVES_FOR_PCA = 2000;
        /// <summary>
        /// Fixed length of every per-channel counter array in EventAndContinuousCountsTabulator;
        /// StoreContinuousBlock silently drops channel indexes outside 0 to 1023.
        /// </summary>
        public const int MAX_CHANNELS_IN_OFFLINE_DATA = 1024;
        /// <summary>
        /// Axes displayed on the graph ranges from - (SORT_POINT_RANGE/2) to SORT_POINT_RANGE/2
        /// </summary>
        public const int SORT_POINT_RANGE = 65536;

        /// <summary>
        /// Number of wires per trodal group, taken from the file header unless forced
        /// </summary>
        public int Trodalness = 1;

        /// <summary>
        /// Static, so one wait form is shared by every instance; RecalculateClusters shows it only
        /// around long undecimated PCA or ICA computations, and a null value just skips the
        /// display.
        /// </summary>
        public static WaitForCalculation WaitRecalculateForm = null;

        #region statistics variables
        

        //PCA and ICA calculations
        private readonly Accord.Statistics.Analysis.PrincipalComponentAnalysis[] pca = new Accord.Statistics.Analysis.PrincipalComponentAnalysis[4];
        /// <summary>
        /// One PCA slot and one ICA slot per wire of a group, four of each, filled by
        /// RecalculateClusters during a full recalculation and reused by later calls that only
        /// reproject; slot k holds the model for wire k of whichever group was last fully
        /// recalculated.
        /// </summary>
        private readonly Accord.Statistics.Analysis.IndependentComponentAnalysis[] ica = new Accord.Statistics.Analysis.IndependentComponentAnalysis[4];

        #endregion statistics variables


        //acquisition parameters
        public double GeneralVoltsPerQuantum;
        /// <summary>
        /// Per-sample weights built by InitShapingFilter. The same weights multiply the samples
        /// when WaveformsForPCA is built and again when waveforms are projected, so the model and
        /// the projected data are tapered identically. Its length must cover every sample index
        /// that is projected.
        /// </summary>
        private double[] shapingFilter;

        //data management variables
        public EventAndContinuousCountsTabulator EventAndContinuousCounts; //stores # of spikes already counted per channel etc

        /// <summary>
        /// One entry per event channel in header order; null when events are not loaded, and then
        /// StoreEventTimestamp and AddEventChannel cannot be used.
        /// </summary>
        public EventListObject[] EventTimestampList;

        /// <summary>
        /// Groups of Trodalness consecutive wires; group i starts at wire i * Trodalness.
        /// </summary>
        public TrodalGroup[] TrodeArray; //one element for each tetrode
        public SpikeChannel[] SingleWireArray; //one element for each wire

        /// <summary>
        /// Null when continuous data is not loaded; positions match the values stored in
        /// getIndexFromSlowChannelID.
        /// </summary>
        public ContinuousChannel[] ContinuousChanArray;

        /// <summary>
        /// Header given at construction. Init reads channel counts and trodalness from it, while
        /// the channel-ID maps and the zeroed counts are written to the header argument of Init.
        /// </summary>
        private readonly DataStructuresBase.FileHeader fhRef;

        /// <summary>
        /// Only keeps the header; no arrays exist until Init runs.
        /// </summary>
        public EphysDataArray(DataStructuresBase.FileHeader fh)
        {
            fhRef = fh;
        }

        /// <summary>
        /// Builds all channel arrays for the selected content. Returns false only when the user
        /// answers No to a header-error dialog, which can leave arrays partly filled; answering Yes
        /// keeps reading. The ID maps treat any entry at or above zero as already assigned, so they
        /// must hold negative values for unused IDs before this runs.
        /// </summary>
        public bool Init(FileBase.SelectiveLoadParameters contents, DataStructuresBase.FileHeader header,
            DataStructuresBase.SpikeChanHeader[] spikeHeaderArray,
            DataStructuresBase.EventHeader[] eventHeaderArray,
            DataStructuresBase.ContinuousChannelHeader[] continuousHeaderArray)
        {
            // Auto trusts the file header and the Force modes override it; for example, a header
            // reporting 4 with ForceStereotrode still yields two-wire groups. Unknown modes fall
            // back to single wires.
            switch (EventAggregator.TrodalDetectMode)
            {
                case EventAggregator.TrodalDetectModeEnum.Auto:
                    if (fhRef.Trodalness > 0)
                        Trodalness = fhRef.Trodalness;
                    else
                    {
                        Trodalness = 1; //just in case file is missing info
                        fhRef.Trodalness = 1; //redundant, but here for safety
                    }
                    break;
                case EventAggregator.TrodalDetectModeEnum.ForceSingle:
                    Trodalness = 1;
                    break;
                case EventAggregator.TrodalDetectModeEnum.ForceStereotrode:
                    Trodalness = 2;
                    break;
                case EventAggregator.TrodalDetectModeEnum.ForceTetrode:
                    Trodalness = 4;
                    break;
                default:
                    Trodalness = 1;
                    break;
            }

            // Base volts per quantum; each wire divides it by its own gain, so 0.001 with a gain
            // of 1000 gives 1e-6 volts per quantum on that wire.
            double sc = fhRef.GetVoltsPerQuantum();
            this.GeneralVoltsPerQuantum = sc;

            if (contents.MakeSpikeTimestampsAvailable || contents.MakeSpikeWaveformsAvailable)
            {
                // Sized from fhRef's count; a null header array or a null entry ends the filling
                // loop and leaves the remaining slots null.
                SingleWireArray = new SpikeChannel[fhRef.NumSpikeChannels];
                // allocate means and massage the header
                for (int i = 0; i < fhRef.NumSpikeChannels; i++)
                {
                    if ((spikeHeaderArray == null) || spikeHeaderArray[i] == null)
                        break;

                    // The SpikeChannel is created before its ID is checked, so a channel with an
                    // out-of-range ID stays in SingleWireArray when the user continues; it just
                    // gets no map entry.
                    SingleWireArray[i] = new SpikeChannel(spikeHeaderArray[i].ChannelID, sc / spikeHeaderArray[i].ChannelSpecificGain,
                        fhRef.ADFrequency, spikeHeaderArray[i].NumPointsWaves, spikeHeaderArray[i].NumPointsPreThreshold);
                    SingleWireArray[i].SetThresholdQuanta(spikeHeaderArray[i].Threshold);

                    if (spikeHeaderArray[i].ChannelID < 0 || spikeHeaderArray[i].ChannelID >= header.getIndexFromSpikeChannelID.Length)
                    {
                        DialogResult r = MessageBox.Show("Error: found channel ID " + spikeHeaderArray[i].ChannelID +
                            " that is out of allowable range 0 - " + header.getIndexFromSpikeChannelID.Length +
                            ".  Continue reading header?", "Error", MessageBoxButtons.YesNo);
                        if (r == DialogResult.No) return false;
                    }
                    else
                    {
                        // A duplicate that the user accepts is remapped to the later index, so
                        // lookups by that ID reach the last channel that used it.
                        if (header.getIndexFromSpikeChannelID[spikeHeaderArray[i].ChannelID] >= 0)
                        {
                            DialogResult r = MessageBox.Show("Error: Spike channel ID " + spikeHeaderArray[i].ChannelID +
                                " occurs more than once in file header.  Header may be corrupted.  Continue reading header?",
                                "Error", MessageBoxButtons.YesNo);
                            if (r == DialogResult.No) return false;

                        }
                        header.getIndexFromSpikeChannelID[spikeHeaderArray[i].ChannelID] = (short)i;
                    }


                }

                // Integer division drops leftover wires: 10 channels read as tetrodes give 2
                // groups covering wires 0 to 7, and wires 8 and 9 belong to no group.
                TrodeArray = new TrodalGroup[fhRef.NumSpikeChannels / Trodalness];
                for (int i = 0; i < TrodeArray.Length; i++)
                {
                    if ((spikeHeaderArray == null) || spikeHeaderArray[i * Trodalness] == null)
                        break;

                    DataStructuresBase.SpikeChanHeader shead = spikeHeaderArray[i * Trodalness];
                    // Pre-threshold and waveform lengths come from the group's first wire. The
                    // group holds the same SpikeChannel objects as SingleWireArray, not copies, so
                    // changes through either are visible in both.
                    TrodeArray[i] = new TrodalGroup(Trodalness, i * Trodalness, SingleWireArray, shead.NumPointsPreThreshold, shead.NumPointsWaves);
                    double ampConversion = sc / spikeHeaderArray[i * Trodalness].ChannelSpecificGain;
                    // The group threshold in volts uses the first wire's gain: 500 quanta at a
                    // conversion of 1e-6 stores 0.0005.
                    TrodeArray[i].ChannelSortInfo.ThresholdVoltage = spikeHeaderArray[i * Trodalness].Threshold * ampConversion;
                }
            }
            else //don't initialize spike channels
            {
                // Empty arrays rather than null let loops over the spike arrays run zero times,
                // and the header count is zeroed to record that no spike channels were loaded.
                SingleWireArray = new SpikeChannel[0];
                TrodeArray = new TrodalGroup[0];
                header.NumSpikeChannels = 0;
            }
            if (contents.MakeEventDataAvailable)
            {
                // One list per event channel, each starting empty, mapped through
                // getIndexFromEventChannelID with the same range and duplicate checks as spike
                // channels.
                EventTimestampList = new EventListObject[fhRef.NumEventChannels];
                for (int i = 0; i < EventTimestampList.Length; i++)
                {
                    if ((eventHeaderArray == null) || eventHeaderArray[i] == null)
                        break;
                    EventTimestampList[i] = new EventListObject()
                    {
                        EventID = eventHeaderArray[i].EventID,
                        Timestamps = new List<long>()
                    };
                    int eid = eventHeaderArray[i].EventID;
                    if (eid < 0 || eid >= header.getIndexFromEventChannelID.Length)
                    {
                        DialogResult r = MessageBox.Show("Error: found event channel ID " + eid +
                            " that is out of allowable range 0 - " + header.getIndexFromEventChannelID.Length +
                            ".  Continue reading header?", "Error", MessageBoxButtons.YesNo);
                        if (r == DialogResult.No) return false;
                    }
                    else
                    {
                        if (header.getIndexFromEventChannelID[eid] >= 0)
                        {
                            DialogResult r = MessageBox.Show("Error: Event channel ID " + eid +
                                " occurs more than once in file header.  Header may be corrupted.  Continue reading header?",
                                "Error", MessageBoxButtons.YesNo);
                            if (r == DialogResult.No) return false;

                        }
                        header.getIndexFromEventChannelID[eid] = (short)i;
                    }
                }

            }
            else
            {
                // Null rather than empty, so code reading events must test for null before
                // indexing.
                EventTimestampList = null;
                header.NumEventChannels = 0;
            }
            if (contents.MakeContinuousDataAvailable)
            {
                ContinuousChanArray = new ContinuousChannel[fhRef.NumContinuousChannels];

                for (int i = 0; i < ContinuousChanArray.Length; i++)
                {
                    if ((continuousHeaderArray == null) || continuousHeaderArray[i] == null)
                        break;

                    // Each continuous channel takes the exact AD frequency from its own header,
                    // not the file-wide rate.
                    this.ContinuousChanArray[i] = new ContinuousChannel(continuousHeaderArray[i].ExactAdFrequency);
                    int chanID = continuousHeaderArray[i].ChannelID;
                    this.ContinuousChanArray[i].ChannelID = chanID;

                    if (continuousHeaderArray[i].ChannelID < 0 || continuousHeaderArray[i].ChannelID >= header.getIndexFromSlowChannelID.Length)
                    {
                        DialogResult r = MessageBox.Show("Error: found LFP channel ID " + continuousHeaderArray[i].ChannelID +
                            " that is out of allowable range 0 - " + header.getIndexFromSlowChannelID.Length +
                            ".  Continue reading header?", "Error", MessageBoxButtons.YesNo);
                        if (r == DialogResult.No) return false;
                    }
                    else
                    {
                        if (header.getIndexFromSlowChannelID[continuousHeaderArray[i].ChannelID] >= 0)
                        {
                            DialogResult r = MessageBox.Show("Error: LFP channel ID " + continuousHeaderArray[i].ChannelID +
                                " occurs more than once in file header.  Header may be corrupted.  Continue reading header?",
                                "Error", MessageBoxButtons.YesNo);
                            if (r == DialogResult.No) return false;
                        }

                        // estimatedSamples stays zero when the channel ID lies beyond
                        // ContinuousCounts, and EstimateWaveformMemoryRequirement then reports
                        // zero bytes for that channel.
                        if (chanID < fhRef.ContinuousCounts.Length) //(for compatibility with v before 2.3)
                            ContinuousChanArray[i].estimatedSamples = fhRef.ContinuousCounts[chanID];

                        header.getIndexFromSlowChannelID[continuousHeaderArray[i].ChannelID] = (short)i;
                    }
                }
            }
            else
            {
                ContinuousChanArray = null;
                header.NumContinuousChannels = 0;
            }

            // Counters are replaced rather than reset, so earlier counts are discarded on every
            // Init.
            EventAndContinuousCounts = new EventAndContinuousCountsTabulator();

            // The filter length comes from the header's auxiliary waveform length, so it must be
            // at least as long as any waveform projected later.
            InitShapingFilter(fhRef.NumPointsWaveAuxiliary);


            return true; //success
        }

        /// <summary>
        /// tapers values at the ends of the shapingFilter
        /// </summary>
        public void InitShapingFilter(int numPointsWave)
        {
            // Longer filters ramp up over five samples, hold at 1, then ramp down over five. For
            // 32 points, indexes 0 to 4 get 0, 0.2, 0.4, 0.6 and 0.8, indexes 5 to 26 get 1, and
            // indexes 27 to 31 fall from 0.8 to 0.
            shapingFilter = new double[numPointsWave];
            if (numPointsWave > 10)
            {
                for (int i = 0; i < 5; i++)
                    shapingFilter[i] = ((double)i) / 5;
                for (int i = 5; i < numPointsWave - 5; i++)
                    shapingFilter[i] = 1;
                for (int i = numPointsWave - 5; i < numPointsWave; i++)
                    shapingFilter[i] = ((double)(numPointsWave - 1 - i)) / 5;
            }
            else
            {
                // Short filters instead decay linearly from 1: four points give 1, 0.75, 0.5 and
                // 0.25. A length of zero gives an empty array and no division runs.
                for (int i = 0; i < numPointsWave; i++)
                    shapingFilter[i] = ((double)numPointsWave - (double)i) / (double)numPointsWave;
            }
        }

        /// <summary>
        /// Drops the data arrays, counters and filter but keeps fhRef and the PCA and ICA models;
        /// Init must run again before any store or recalculation call.
        /// </summary>
        public void Clear()
        {
            SingleWireArray = null;
            TrodeArray = null;
            EventTimestampList = null;
            ContinuousChanArray = null;

            EventAndContinuousCounts = null;
            shapingFilter = null;
        }

        /// <summary>
        /// Removes waveforms from spikes that already have timestamps on record
        /// Provides a lower-memory representation and a higher-speed counting
        /// </summary>
        public void PurgeWaveforms()
        {
            // Walks fhRef's spike channel count, so SingleWireArray must have at least that many
            // slots; null slots are skipped.
            for (int i = 0; i < fhRef.NumSpikeChannels; i++)
            {
                if (SingleWireArray[i] != null)
                    SingleWireArray[i].PurgeWaveforms();
            }
        }

        //Determines the number of trodes based on analyzed data
        public int GetNumTrodes()
        {
            // Finds the highest wire index that has read spikes, stopping at the first null wire,
            // then turns the wire count into groups by integer division: spikes on wires up to
            // index 6 with trodalness 4 give 7 / 4 = 1. No spikes anywhere gives 0 / trodalness =
            // 0.
            int largestAnalyzedChannelIndex = -1;

            for (int i = 0; i < SingleWireArray.Length; i++)
            {
                if (SingleWireArray[i] == null)
                    break;

                if (SingleWireArray[i].NumTotalReadSpikes > 0)
                    largestAnalyzedChannelIndex = i;
            }

            return (largestAnalyzedChannelIndex + 1) / Trodalness;
        }

        /// <summary>
        /// Defines dot locations based on the current sort functions selected
        /// Assumes that a processing thread is already running, so does not start one
        /// Does not compute waveform categories
        /// </summary>
        /// <param name="sortType1">describes 1st dot coordinate</param>
        /// <param name="sortType2">describes 2nd dot coordinate</param>
        /// <param name="useAllWaveformsPCA">If processing mode is auto, use all waveforms to calculate PCA.  Otherwise,
        /// use a max of MAX_WAVES_FOR_PCA waveforms. (Don't recalculate PCA if fullRecalculation is false)</param>
        public unsafe void RecalculateClusters(TrodeGroupID group, 
            bool fullRecalculation, 
            DataStructuresBase.SortType sortType1,
            DataStructuresBase.SortType sortType2, 
            bool useAllWaveformsPCA)
        {
            // Every wire of the group is assumed to share wire A's waveform length and
            // pre-threshold count, which are used below to size the projections and to offset the
            // cursors.
            TrodalGroup tetrode = TrodeArray[group.TrodalGroupIndex];
            SpikeChannel[] wireList = tetrode.WireList;
            bool downsampleForPCA = !useAllWaveformsPCA;


            //ICA metric to use in detecting polarity of component
            double[] icaMetric = new double[4];
            int numPointWaves = wireList[0].NumPointsWaves;
            int numPointsPreThreshold = wireList[0].NumPointsPreThreshold;

            // Only a full recalculation announces PCA work; reprojection with existing models runs
            // without that status text.
            if (fullRecalculation)
                EventAggregator.TriggerSetStatusText("Recalculating PCA");

            for (int j = 0; j < wireList.Length; j++)
            {
                SpikeChannel SingleWire = wireList[j];
                SingleWire.SortType1 = sortType1;
                SingleWire.SortType2 = sortType2;
                // Each wire gets the chosen sort types and a freshly built, filter-weighted PCA
                // matrix, decimated unless all waveforms were requested.
                SingleWire.SelectWaveformsForPCA(downsampleForPCA, shapingFilter);

                // An empty matrix on any wire ends the whole call before any sort point is
                // touched; the message appears only when that wire actually read spikes.
                if (SingleWire.WaveformsForPCA == null || SingleWire.WaveformsForPCA.GetLength(0) == 0)
                {
                    if (SingleWire.NumTotalReadSpikes > 0)
                        MessageBox.Show("Can't calculate PCA for channel " + SingleWire.ChannelID + " because no waveforms were found");

                    EventAggregator.TriggerSetStatusText("");
                    return;
                }

                // The wait form is only for the slow case of undecimated input with more than 2000
                // rows, for example 5000 waveforms with useAllWaveformsPCA set.
                bool showStatusDialog = !downsampleForPCA && (SingleWire.WaveformsForPCA.GetLength(0) > MAX_WAVES_FOR_PCA);
                if (fullRecalculation)
                {
                    // Models are rebuilt only on a full recalculation, and only for an analysis
                    // whose dictionary name for either sort type contains PCA or ICA. Otherwise
                    // the models from the last full call are used for projection, so a
                    // reprojection needs an earlier full call that built them.
                    if (DataStructuresBase.SortTypeDictionary[sortType1].Contains("PCA") ||
                        DataStructuresBase.SortTypeDictionary[sortType2].Contains("PCA"))
                    {
                        if (SingleWire.WaveformsForPCA.GetLength(0) < 2)
                        {
                            // With fewer than two waveforms there is no spread to decompose, so
                            // the method returns without projecting anything.
                            MessageBox.Show("Need at least two waveforms to calculate PCA");
                            return;
                        }
                        pca[j] = new Accord.Statistics.Analysis.PrincipalComponentAnalysis(SingleWire.WaveformsForPCA);

                        if (showStatusDialog)
                            WaitRecalculateForm?.Show();
                        // DoEvents lets the wait form paint before the blocking Compute call.
                        System.Windows.Forms.Application.DoEvents();
                        pca[j].Compute();
                        
                        WaitRecalculateForm?.Hide();
                    }

                    if (DataStructuresBase.SortTypeDictionary[sortType1].Contains("ICA") ||
                        DataStructuresBase.SortTypeDictionary[sortType2].Contains("ICA"))
                    {
                        if (SingleWire.WaveformsForPCA.GetLength(0) < 2)
                        {
                            MessageBox.Show("Need at least two waveforms to calculate ICA");
                            return;
                        }

                        if (showStatusDialog)
                            WaitRecalculateForm?.Show();
                        System.Windows.Forms.Application.DoEvents();
                        ica[j] = new Accord.Statistics.Analysis.IndependentComponentAnalysis(SingleWire.WaveformsForPCA);
                        ica[j].Compute();

                        // icaMetric[j] becomes the Euclidean norm of the first column of the
                        // demixing matrix; the ICA axes below divide by icaMetric[0], which scales
                        // those coordinates.
                        for (int i = 0; i < numPointWaves; i++)
                            icaMetric[j] += ica[j].DemixingMatrix[i, 0] * ica[j].DemixingMatrix[i, 0];
                        icaMetric[j] = Math.Sqrt(icaMetric[j]);
                        WaitRecalculateForm?.Hide();
                    }
                }
            }

            //Track down bug in creation of spike channels
            bool numWavesSucksForTrodes = false;
            // These flags make the mismatch warning appear once per call and name the first pair
            // of wires whose spike arrays differ in length.
            bool showedNumWavesSucksDialog = false;
            string wiresWithMismatchedWaves = "";
            // The filter is pinned once for the whole loop, and dp is rewound to its start before
            // each axis.
            fixed (double* fp = shapingFilter)
            {
                // Iterates over wire A's read spike count and indexes the other wires at the same
                // position, relying on spike i of every wire being the same event.
                for (int i = 0; i < wireList[0].NumTotalReadSpikes; i++)
                {
                    // The progress bar updates every 5000 spikes; at i = 10000 of 40000 it shows
                    // 0.25.
                    if (i % 5000 == 0)
                        EventAggregator.UpdateProgressBar((double)i / (double)wireList[0].NumTotalReadSpikes);

                    Spike spik1, spik2;
                    Spike spik3 = null;
                    Spike spik4 = null;
                    // data2 to data4 default to wire A's spike, so with fewer than four wires the
                    // C and D waveforms read wire A, and with a single wire B does too.
                    Spike data1 = (spik1 = wireList[0].Spikes[i]), data2 = spik1, data3 = spik1, data4 = spik1;
                    if (wireList.Length >= 2)
                    {
                        spik2 = wireList[1].Spikes[i];
                        data2 = spik2;
                        if (wireList[1].Spikes.Length != wireList[0].Spikes.Length && !numWavesSucksForTrodes)
                        {
                            wiresWithMismatchedWaves = TrodeArray[group.TrodalGroupIndex].WireList[0].ChannelID + " and " + TrodeArray[group.TrodalGroupIndex].WireList[1].ChannelID;
                            numWavesSucksForTrodes = true;
                        }

                        if (wireList.Length >= 4)
                        {
                            spik3 = wireList[2].Spikes[i];
                            spik4 = wireList[3].Spikes[i];
                            data3 = spik3;
                            data4 = spik4;

                            if (wireList[2].Spikes.Length != wireList[0].Spikes.Length && !numWavesSucksForTrodes)
                            {
                                wiresWithMismatchedWaves = TrodeArray[group.TrodalGroupIndex].WireList[0].ChannelID + " and " + TrodeArray[group.TrodalGroupIndex].WireList[2].ChannelID;
                                numWavesSucksForTrodes = true;
                            }

                            if (wireList[3].Spikes.Length != wireList[0].Spikes.Length && !numWavesSucksForTrodes)
                            {
                                wiresWithMismatchedWaves = TrodeArray[group.TrodalGroupIndex].WireList[0].ChannelID + " and " + TrodeArray[group.TrodalGroupIndex].WireList[3].ChannelID;
                                numWavesSucksForTrodes = true;
                            }
                        }
                    }
                    if (numWavesSucksForTrodes && !showedNumWavesSucksDialog)
                    {
                        MessageBox.Show("You have selected stereotrode or tetrode analysis, but the number of spikes is not equal between channels " + wiresWithMismatchedWaves + ". Original file was probably not recorded in stereotrode or tetrode mode. Continuing to analyze this file will likely result in errors.");
                        showedNumWavesSucksDialog = true;
                    }


                    double xpt = 0;
                    double ypt = 0;
                    // Stops at the first empty slot in wire A; spikes after it keep the sort
                    // points they already had.
                    if (wireList[0].Spikes[i] == null)
                        break;

                    // All four waveforms are pinned even when some of them alias wire A, so a
                    // pointer exists for whichever wire a sort type needs.
                    fixed (short* dat = data1.RawWaveform, d2pt = data2.RawWaveform, d3pt = data3.RawWaveform, d4pt = data4.RawWaveform)
                    {
                        double* dp = fp;
                        // Each projection sums sample times component coefficient times filter
                        // weight over numPointWaves samples; samples 100 and -50 with coefficients
                        // 0.5 and 0.2 and weights of 1 give 40. PCA letters A to D use pca[0] to
                        // pca[3], and components 1 and 2 use columns 0 and 1.
                        short* dt = WaveformForSortType(sortType1, dat, d2pt, d3pt, d4pt);
                        switch (sortType1)
                        {
                            // ICA axes use rows 0 and 1 of wire A's demixing matrix and are
                            // divided by icaMetric[0].
                            case DataStructuresBase.SortType.ICA1:
                                for (int j = 0; j < numPointWaves; j++)
                                    xpt += *dt++ * ica[0].DemixingMatrix[0, j] * *dp++;
                                xpt /= icaMetric[0];
                                break;
                            case DataStructuresBase.SortType.ICA2:
                                for (int j = 0; j < numPointWaves; j++)
                                    xpt += *dt++ * ica[0].DemixingMatrix[1, j] * *dp++;
                                xpt /= icaMetric[0];
                                break;
                            case DataStructuresBase.SortType.PCA1A:
                                for (int j = 0; j < numPointWaves; j++)
                                    xpt += *dt++ * pca[0].ComponentMatrix[j, 0] * *dp++;
                                break;
                            case DataStructuresBase.SortType.PCA2A:
                                for (int j = 0; j < numPointWaves; j++)
                                    xpt += *dt++ * pca[0].ComponentMatrix[j, 1] * *dp++;
                                break;
                            case DataStructuresBase.SortType.PCA1B:
                                for (int j = 0; j < numPointWaves; j++)
                                    xpt += *dt++ * pca[1].ComponentMatrix[j, 0] * *dp++;
                                break;
                            case DataStructuresBase.SortType.PCA2B:
                                for (int j = 0; j < numPointWaves; j++)
                                    xpt += *dt++ * pca[1].ComponentMatrix[j, 1] * *dp++;
                                break;
                            case DataStructuresBase.SortType.PCA1C:
                                for (int j = 0; j < numPointWaves; j++)
                                    xpt += *dt++ * pca[2].ComponentMatrix[j, 0] * *dp++;
                                break;
                            case DataStructuresBase.SortType.PCA2C:
                                for (int j = 0; j < numPointWaves; j++)
                                    xpt += *dt++ * pca[2].ComponentMatrix[j, 1] * *dp++;
                                break;
                            case DataStructuresBase.SortType.PCA1D:
                                for (int j = 0; j < numPointWaves; j++)
                                    xpt += *dt++ * pca[3].ComponentMatrix[j, 0] * *dp++;
                                break;
                            case DataStructuresBase.SortType.PCA2D:
                                for (int j = 0; j < numPointWaves; j++)
                                    xpt += *dt++ * pca[3].ComponentMatrix[j, 1] * *dp++;
                                break;
                            // Relates the spike's tick to the file's last tick, scaled by
                            // SORT_POINT_RANGE, so time itself can serve as an axis.
                            case DataStructuresBase.SortType.Timestamp:
                                xpt = spik1.TimestampTicks / fhRef.LastTimestampTicks * SORT_POINT_RANGE;
                                break;
                            // Cursor axes read one raw sample at a cursor offset measured from the
                            // threshold crossing: with TimeCursor[0,0] = 3 and 8 pre-threshold
                            // points, sample 11 of wire A is used.
                            case DataStructuresBase.SortType.Cursor1A:
                                xpt = data1.RawWaveform[tetrode.ChannelSortInfo.TimeCursor[0, 0] + numPointsPreThreshold];
                                break;
                            case DataStructuresBase.SortType.Cursor2A:
                                xpt = data1.RawWaveform[tetrode.ChannelSortInfo.TimeCursor[0, 1] + numPointsPreThreshold];
                                break;
                            case DataStructuresBase.SortType.Cursor1B:
                                xpt = data2.RawWaveform[tetrode.ChannelSortInfo.TimeCursor[1, 0] + numPointsPreThreshold];
                                break;
                            case DataStructuresBase.SortType.Cursor2B:
                                xpt = data2.RawWaveform[tetrode.ChannelSortInfo.TimeCursor[1, 1] + numPointsPreThreshold];
                                break;
                            case DataStructuresBase.SortType.Cursor1C:
                                xpt = data3.RawWaveform[tetrode.ChannelSortInfo.TimeCursor[2, 0] + numPointsPreThreshold];
                                break;
                            case DataStructuresBase.SortType.Cursor2C:
                                xpt = data3.RawWaveform[tetrode.ChannelSortInfo.TimeCursor[2, 1] + numPointsPreThreshold];
                                break;
                            case DataStructuresBase.SortType.Cursor1D:
                                xpt = data4.RawWaveform[tetrode.ChannelSortInfo.TimeCursor[3, 0] + numPointsPreThreshold];
                                break;
                            case DataStructuresBase.SortType.Cursor2D:
                                xpt = data4.RawWaveform[tetrode.ChannelSortInfo.TimeCursor[3, 1] + numPointsPreThreshold];
                                break;
                        }
                        // The second axis repeats the same dispatch from the rewound filter
                        // pointer, so both axes weight samples identically.
                        dp = fp;
                        dt = WaveformForSortType(sortType2, dat, d2pt, d3pt, d4pt);
                        switch (sortType2)
                        {
                            case DataStructuresBase.SortType.ICA1:
                                for (int j = 0; j < numPointWaves; j++)
                                    ypt += *dt++ * ica[0].DemixingMatrix[0, j] * *dp++;
                                ypt /= icaMetric[0];
                                break;
                            case DataStructuresBase.SortType.ICA2:
                                for (int j = 0; j < numPointWaves; j++)
                                    ypt += *dt++ * ica[0].DemixingMatrix[1, j] * *dp++;
                                ypt /= icaMetric[0];
                                break;
                            case DataStructuresBase.SortType.PCA1A:
                                for (int j = 0; j < numPointWaves; j++)
                                    ypt += *dt++ * pca[0].ComponentMatrix[j, 0] * *dp++;
                                break;
                            case DataStructuresBase.SortType.PCA2A:
                                for (int j = 0; j < numPointWaves; j++)
                                    ypt += *dt++ * pca[0].ComponentMatrix[j, 1] * *dp++;
                                break;
                            case DataStructuresBase.SortType.PCA1B:
                                for (int j = 0; j < numPointWaves; j++)
                                    ypt += *dt++ * pca[1].ComponentMatrix[j, 0] * *dp++;
                                break;
                            case DataStructuresBase.SortType.PCA2B:
                                for (int j = 0; j < numPointWaves; j++)
                                    ypt += *dt++ * pca[1].ComponentMatrix[j, 1] * *dp++;
                                break;
                            case DataStructuresBase.SortType.PCA1C:
                                for (int j = 0; j < numPointWaves; j++)
                                    ypt += *dt++ * pca[2].ComponentMatrix[j, 0] * *dp++;
                                break;
                            case DataStructuresBase.SortType.PCA2C:
                                for (int j = 0; j < numPointWaves; j++)
                                    ypt += *dt++ * pca[2].ComponentMatrix[j, 1] * *dp++;
                                break;
                            case DataStructuresBase.SortType.PCA1D:
                                for (int j = 0; j < numPointWaves; j++)
                                    ypt += *dt++ * pca[3].ComponentMatrix[j, 0] * *dp++;
                                break;
                            case DataStructuresBase.SortType.PCA2D:
                                for (int j = 0; j < numPointWaves; j++)
                                    ypt += *dt++ * pca[3].ComponentMatrix[j, 1] * *dp++;
                                break;
                            case DataStructuresBase.SortType.Timestamp:
                                ypt = spik1.TimestampTicks / fhRef.LastTimestampTicks * SORT_POINT_RANGE;
                                break;
                            case DataStructuresBase.SortType.Cursor1A:
                                ypt = data1.RawWaveform[tetrode.ChannelSortInfo.TimeCursor[0, 0] + numPointsPreThreshold];
                                break;
                            case DataStructuresBase.SortType.Cursor2A:
                                ypt = data1.RawWaveform[tetrode.ChannelSortInfo.TimeCursor[0, 1] + numPointsPreThreshold];
                                break;
                            case DataStructuresBase.SortType.Cursor1B:
                                ypt = data2.RawWaveform[tetrode.ChannelSortInfo.TimeCursor[1, 0] + numPointsPreThreshold];
                                break;
                            case DataStructuresBase.SortType.Cursor2B:
                                ypt = data2.RawWaveform[tetrode.ChannelSortInfo.TimeCursor[1, 1] + numPointsPreThreshold];
                                break;
                            case DataStructuresBase.SortType.Cursor1C:
                                ypt = data3.RawWaveform[tetrode.ChannelSortInfo.TimeCursor[2, 0] + numPointsPreThreshold];
                                break;
                            case DataStructuresBase.SortType.Cursor2C:
                                ypt = data3.RawWaveform[tetrode.ChannelSortInfo.TimeCursor[2, 1] + numPointsPreThreshold];
                                break;
                            case DataStructuresBase.SortType.Cursor1D:
                                ypt = data4.RawWaveform[tetrode.ChannelSortInfo.TimeCursor[3, 0] + numPointsPreThreshold];
                                break;
                            case DataStructuresBase.SortType.Cursor2D:
                                ypt = data4.RawWaveform[tetrode.ChannelSortInfo.TimeCursor[3, 1] + numPointsPreThreshold];
                                break;
                        }
                    }
                    // The point is stored only on wire A's spike, created on first use and updated
                    // in place afterwards.
                    if (spik1.SpikeSortPoint == null)
                        spik1.SpikeSortPoint = new SortPoint(xpt, ypt);
                    else
                        spik1.SpikeSortPoint.SetValue(xpt, ypt);
                }
            }

            // Clears the status text and progress bar after a completed pass; the early returns
            // above skip this step.
            EventAggregator.TriggerSetStatusText("");
            EventAggregator.UpdateProgressBar(0);
        }

        /// <summary>
        /// PCA of wire B, C or D projects that wire's waveform; every other sort type reads wire A's.
        /// </summary>
        private static unsafe short* WaveformForSortType(DataStructuresBase.SortType sortType, short* a, short* b, short* c, short* d)
        {
            // Cursor and timestamp sort types ignore the returned pointer and read RawWaveform or
            // the tick directly.
            switch (sortType)
            {
                case DataStructuresBase.SortType.PCA1B: case DataStructuresBase.SortType.PCA2B: return b;
                case DataStructuresBase.SortType.PCA1C: case DataStructuresBase.SortType.PCA2C: return c;
                case DataStructuresBase.SortType.PCA1D: case DataStructuresBase.SortType.PCA2D: return d;
                default: return a;
            }
        }

        /// <summary>
        /// Appends one timestamp by array index, not by event ID; out-of-range indexes are dropped
        /// silently, and no ordering is enforced.
        /// </summary>
        public void StoreEventTimestamp(int eventIndex, long timestamp)
        {
            if (eventIndex < 0 || eventIndex >= EventTimestampList.Length)
                return;

            EventTimestampList[eventIndex].Timestamps.Add(timestamp);
        }

        /// <summary>
        /// Indexes outside 0 to 1023 are dropped silently, while indexes inside that range but
        /// beyond the loaded channels raise a message. The block keeps a reference to the caller's
        /// sample array and the caller's precomputed extremes.
        /// </summary>
        public void StoreContinuousBlock(int chanIndex, short channelID, int numsamples, long fileLoc, long timestamp, double adFreq,
            short[] dataPoints, short maxValue, short minValue)
        {
            if (chanIndex < 0 || chanIndex >= MAX_CHANNELS_IN_OFFLINE_DATA)
                return;

            if (chanIndex >= ContinuousChanArray.Length)
            {
                MessageBox.Show("Found LFP channel " + chanIndex + " that is higher than expected maximum " + ContinuousChanArray.Length + "\r\nWill not read");
                return;
            }
            ContinuousChanArray[chanIndex].blockArray.Add(new ContinuousBlockInfo(channelID,
                timestamp, numsamples, fileLoc, adFreq, dataPoints, maxValue, minValue));
        }

        /// <summary>
        /// Returns the tabulator's block count for a channel index; valid indexes are 0 to 1023.
        /// </summary>
        public int GetNumSlowDataBlocks(int channelIndex)
        {
            return EventAndContinuousCounts.NumCountedContinuousBlocks[channelIndex];
        }

        /// <summary>
        /// add the specified event, but NOT to the data header
        /// </summary>
        public void AddEventChannel(int eventID)
        {
            // Grows the list by one slot, so the new channel's index equals the old length: with 3
            // channels it lands at index 3 and NumEventChannels becomes 4. The event-ID map is not
            // updated, so lookups by ID do not reach it.
            int ind = EventTimestampList.Length;
            Array.Resize(ref EventTimestampList, ind + 1);
            EventTimestampList[ind] = new EventListObject()
            {
                EventID = eventID,
                Timestamps = new List<long>(500)
            };
            fhRef.NumEventChannels = ind + 1;
        }


        #region utility classes

        /// <summary>
        /// Sort unit numbers a file may hold: -1 invalidated, 0 unsorted, 1 to 7 sorted.
        /// </summary>
        public enum UnitID : short
        {
            /// <summary>
            /// MaxAllowedForPLX equals the last slot of the eight-element per-unit counter arrays
            /// in SpikeChannel.
            /// </summary>
            MinAllowed = -1,
            MaxAllowedForPLX = 7,
        }

        /// <summary>
        /// Per-wire spike store. Spikes holds one Spike per event, and timestamps and waveforms are
        /// written through separate positions so that the nth waveform pairs with the nth
        /// timestamp. Counts for units 0 to 7 and the ISI and cross-correlation histograms are
        /// updated as timestamps arrive, and TrodalGroup.Reclassify rebuilds them.
        /// </summary>
        public class SpikeChannel
        {
            public bool HaveCountedSpikes = false;
            public bool HaveStoredSpikeTimestamps = false;
            public bool HaveStoredSpikeWaveforms = false;

            public int ChannelID; //its ID assigned

            /// <summary>
            /// Next write positions for timestamps and for waveforms; each advances by one per
            /// store call and can run past the current Spikes length, which makes the array grow.
            /// </summary>
            public int numTotalStoredSpikeTimestamps { get; private set; } //number of spikes already stored in Dat array (only up to MaxSpikesInMemory)
            public int numTotalStoredSpikeWaveforms { get; private set; } //number of spikes already stored in Dat array (only up to MaxSpikesInMemory)

            /// <summary>
            /// Eight slots, one per unit 0 to 7; unit IDs outside that range are not counted here.
            /// </summary>
            public readonly int[] NumCountedSpikes;

            public readonly int[] NumCountedWaveforms;

            /// <summary>
            /// Counts every stored timestamp whatever its unit; Invalidate lowers it again.
            /// </summary>
            public int NumTotalReadSpikes;
            public double ADfrequency { get; private set; }
            public int NumPointsWaves;
            public int NumPointsPreThreshold;

            public Spike[] Spikes;

            public int thresholdQuanta { get; private set; } //replacing ChannelHeader.Threshold for this

            public double ElectrodeVoltsPerQuantum;

            public readonly RasterData ChannelRasterData = new RasterData();

            /// <summary>
            /// Rows are selected waveforms and columns are samples, each already multiplied by the
            /// shaping filter.
            /// </summary>
            public double[,] WaveformsForPCA;

            /// <summary>
            /// Largest unit ID seen while storing or reclassifying; ClearSubunitCounts resets it to
            /// 0.
            /// </summary>
            public int HighestSortUnit; //keeps track of what the highest sorted channel ID is

            public short Trodalness = 1;

            public DataStructuresBase.SortType SortType1;
            public DataStructuresBase.SortType SortType2;

            /// <summary>
            /// Set on the first growth of Spikes; ClearSubunitCounts resets it.
            /// </summary>
            private bool errorShown = false;

            #region initialization

            /// <summary>
            /// Allocates the eight unit counters; Spikes stays null until InitSpikeDataArrays runs,
            /// and until then StoreSpikeTimestamp counts but warns and stores nothing.
            /// </summary>
            public SpikeChannel(int chanID, double electrodeVoltsPerQuantum, double adFrequency, int numPointsWaves, int numPointsPreThreshold)
            {
                this.ChannelID = chanID;
                NumCountedSpikes = new int[8];
                NumCountedWaveforms = new int[8];

                this.ElectrodeVoltsPerQuantum = electrodeVoltsPerQuantum;

                this.ADfrequency = adFrequency;
                this.NumPointsWaves = numPointsWaves;
                this.NumPointsPreThreshold = numPointsPreThreshold;
            }

            public void SetADfreq(double adFreq)
            {
                this.ADfrequency = adFreq;
            }

            public void SetThresholdQuanta(int t)
            {
                this.thresholdQuanta = t;
            }

            /// <summary>
            /// Preallocates capacity empty spikes and resets both write positions. The returned
            /// estimate adds 4 bytes per slot to Spike.GetSize: 1000 slots with 32-point waveforms
            /// give 1000 * (4 + 100) = 104000. Waveform arrays themselves are created later by
            /// StoreSpikeWaveform.
            /// </summary>
            public long InitSpikeDataArrays(int capacity, int waveformSize)
            {
                long size = (long)0;
                HaveStoredSpikeTimestamps = false;
                HaveStoredSpikeWaveforms = false;
                numTotalStoredSpikeTimestamps = 0;
                numTotalStoredSpikeWaveforms = 0;

                Spikes = new Spike[capacity];
                bool bWaveform = (waveformSize > 0);
                for (int i = 0; i < capacity; i++)
                {
                    Spikes[i] = new Spike();
                }

                size += (capacity) * (4 + (long)Spike.GetSize(waveformSize));
                WaveformsForPCA = null;

                return size;
            }

            /// <summary>
            /// Returns the channel to its empty state; InitSpikeDataArrays must run again before
            /// more spikes can be stored.
            /// </summary>
            public void ClearAllData()
            {
                Spikes = null;
                WaveformsForPCA = null;
                ClearSubunitCounts();
                ChannelRasterData.ClearAllHistograms();
                NumTotalReadSpikes = 0;
                numTotalStoredSpikeTimestamps = 0;
                numTotalStoredSpikeWaveforms = 0;
            }

            //resets only the counts of channels
            public void ClearSubunitCounts()
            {
                // Resets histograms, unit counters and the highest unit but keeps the spikes, so
                // Reclassify can recount from them.
                ChannelRasterData.ClearAllHistograms();
                HighestSortUnit = 0;

                for (int i = 0; i < NumCountedSpikes.Length; i++)
                {
                    NumCountedSpikes[i] = 0;
                    NumCountedWaveforms[i] = 0;
                }

                errorShown = false;
            }

            #endregion initialization

            /// <summary>
            /// Drops waveform arrays and waveform counts while keeping timestamps and spike counts;
            /// the waveform write position is kept.
            /// </summary>
            public void PurgeWaveforms()
            {
                HaveStoredSpikeWaveforms = false;
                for (int i = 0; i < NumCountedSpikes.Length; i++)
                {
                    NumCountedWaveforms[i] = 0;
                }
                if (Spikes == null) return;
                foreach (Spike s in Spikes)
                {
                    if (s != null)
                        s.RawWaveform = null;
                }
            }

            /// <summary>
            /// Converts a spike sort 'number' (0 for unsorted spikes, >0 for clusters of sorted spikes) to a letter representation (- for unsorted spikes, a for cluster 1, etc...)
            /// </summary>
            public char GetSpikeIDChar(int unitID)
            {
                // Unit 3 becomes 'c'; negative IDs get no special case.
                if (unitID == 0)
                    return '-';
                else
                    return (char)(((short)'a') + unitID - 1);
            }

            /// <summary>
            /// Produces a string representing the number of spikes in a unit (based on the subunit index, ie also a sort 'number')
            /// </summary>
            public string GetSpikeCountString(int unitID, bool longString)
            {
                // Unit 2 with longString gives "unit b: " followed by its count; unitID must index
                // NumCountedSpikes, so 0 to 7.
                string cs;
                if (unitID == 0)
                    cs = "unsorted: ";
                else
                {
                    cs = (char)(((short)'a') + unitID - 1) + ": ";
                    if (longString)
                        cs = "unit " + cs;
                }
                return cs + NumCountedSpikes[unitID].ToString();
            }

            #region data storage routines

            public void StoreSpikeTimestamp(short sortUnit, long timestampTicks, bool waveformPresent)
            {
                // Unit counters move only for IDs 0 to 7, but the total and HighestSortUnit are
                // updated for any ID.
                if (sortUnit >= 0 && sortUnit < NumCountedSpikes.Length)
                {
                    NumCountedSpikes[sortUnit]++;
                    if (waveformPresent)
                        NumCountedWaveforms[sortUnit]++;
                }

                NumTotalReadSpikes++;

                if (sortUnit > HighestSortUnit)
                    HighestSortUnit = sortUnit;

                // Counting happens before this check, so totals still grow when no storage array
                // exists.
                if (Spikes == null)
                {
                    MessageBox.Show("Warning: no data array allocated to store spike timestamps");
                    return;
                }

                // Growth is by half plus 100: a full array of 1000 grows to 1600. The new tail
                // slots are null and are filled one at a time below.
                int index = numTotalStoredSpikeTimestamps++;
                if (index >= Spikes.Length)
                {
                    if (!errorShown)
                    {
                        errorShown = true;
                    }
                    Array.Resize(ref Spikes, Spikes.Length * 3 / 2 + 100); //semisemiarbitrary resize
                }
                if (Spikes[index] == null)
                    Spikes[index] = new Spike();
                Spike spikeToModify = Spikes[index];

                // A non-zero tick in the target slot means this position was written before; zero
                // serves as the empty marker, so a real timestamp of 0 does not trigger it.
                if (spikeToModify.TimestampTicks != 0)
                    MessageBox.Show("This spike timestamp was already stored. This is probably due to a programming bug in SpikeSorter", "Warning");
                // Out-of-order timestamps are stored anyway after the warning; the
                // cross-correlation walk below relies on ascending order to stop early.
                if (index > 0 && timestampTicks < Spikes[index - 1].TimestampTicks)
                    MessageBox.Show("Timestamps in channel " + ChannelID + " are not in chronological order. Timestamp " + index
                        + " has value " + timestampTicks + " which is less than previous timestamp " + Spikes[index - 1].TimestampTicks
                        + "\r\n\r\nChannel may not display correctly", "Warning");
                spikeToModify.TimestampTicks = timestampTicks;
                spikeToModify.SortUnitID = sortUnit;



                // Ticks convert to milliseconds with the channel rate: 40000 ticks at 40 kHz give
                // 1000 ms.
                if (sortUnit >= 0)
                    ChannelRasterData.isiHistogram[sortUnit].AddTimestampMilliseconds(((double)spikeToModify.TimestampTicks) * 1000 / ADfrequency);
                AddSpikeForCrossCorr(index);
            }

            public void StoreSpikeWaveform(short sortUnit, short[] waveform, int nWords)
            {
                if (Spikes == null)
                    return;
                // Waveforms use their own write position, so a waveform lands in the slot with the
                // same ordinal as its timestamp, whichever of the two is stored first.
                int index = numTotalStoredSpikeWaveforms++;

                if (index >= Spikes.Length)
                {
                    if (!errorShown)
                    {
                        errorShown = true;
                    }

                    // Grows to at least double the length, and always enough to hold the index.
                    Array.Resize(ref Spikes, Math.Max(Spikes.Length * 2, index + 1));
                }

                if (Spikes[index] == null)
                    Spikes[index] = new Spike();
                Spike spikeToModify = Spikes[index];

                if (nWords > 0)
                {
                    // The array is reallocated when its length differs from nWords, and only the
                    // overlap with the source is copied: for nWords 32 and a 30-word source, the
                    // last two words of a new array stay zero.
                    if (spikeToModify.RawWaveform == null || spikeToModify.RawWaveform.Length != nWords)
                        spikeToModify.RawWaveform = new short[nWords];
                    int wordsToCopy = Math.Min(nWords, waveform == null ? 0 : waveform.Length);
                    if (wordsToCopy > 0)
                    {
                        unsafe
                        {
                            fixed (short* src = waveform, dst = spikeToModify.RawWaveform)
                            {
                                short* p = src;
                                short* q = dst;
                                for (int i = 0; i < wordsToCopy; i++)
                                    *q++ = *p++;
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// calculate histogram of cross correlation after import
            /// spikes are stored individually!
            /// </summary>
            public void CalculateCrossCorr()
            {
                // Rebuilds cross-correlation by pairing each sorted spike with every earlier
                // sorted spike up to 1000 ms back; null and unsorted spikes are skipped without
                // ending the walk. At 40 kHz a gap of 20000 ticks is 500 ms and is recorded, while
                // 44000 ticks is 1100 ms and ends the walk.
                for (int i = 0; i < Spikes.Length; i++)
                {
                    Spike currentSpike = Spikes[i];

                    if (currentSpike == null || currentSpike.SortUnitID <= 0 || i <= 0) //SORTIND
                        continue; //only orphaned events will cause this next code to execute

                    int j = i - 1;
                    while (j >= 0)
                    {
                        Spike nextSpike = Spikes[j];

                        //if we hit orphaned events (sortedInd[i]), just skip these, but don't break
                        if (nextSpike == null || nextSpike.SortUnitID <= 0)
                        {
                            j--;
                            continue;
                        }

                        //find the time difference between both spikes
                        double timeDif = (((double)(currentSpike.TimestampTicks - nextSpike.TimestampTicks))) / ADfrequency * 1000;
                        //break out if we went back beyond the max interval
                        if (timeDif > 1000)
                            break;

                        //otherwise, store in the histogram and continue
                        ChannelRasterData.AddCrossCorr(nextSpike.SortUnitID, currentSpike.SortUnitID, timeDif);
                        j--;
                    }
                }
            }

            /// <summary>
            /// Incremental form called as each timestamp is stored, so only pairs ending at the
            /// newest spike are added. Earlier slots must be non-null, because this walk does not
            /// test for null.
            /// </summary>
            public void AddSpikeForCrossCorr(long latestAddedSpikeIndex)
            {
                Spike currentSpike = Spikes[latestAddedSpikeIndex];
                if (currentSpike.SortUnitID <= 0) //SORTIND //just waveform available
                    return;
                if (latestAddedSpikeIndex > 0) //SORTIND
                {
                    long j = latestAddedSpikeIndex - 1;
                    while (j >= 0)
                    {
                        Spike nextSpike = Spikes[j];

                        //if we hit orphaned events (sortedInd[i]), just skip these, but don't break
                        if (nextSpike.SortUnitID <= 0)
                        {
                            j--;
                            continue;
                        }

                        //find the time difference between both spikes
                        double timeDif = ((double)(currentSpike.TimestampTicks - nextSpike.TimestampTicks)) * 1000 / ADfrequency;
                        //break out if we went back beyond the max interval
                        if (timeDif > 1000)
                            break;

                        //otherwise, store in the histogram and continue
                        ChannelRasterData.AddCrossCorr(nextSpike.SortUnitID, currentSpike.SortUnitID, timeDif); //SORTIND SORTIND
                        j--;
                    }
                }
            }
            #endregion data storage routines

            /// <summary>
            /// Builds the PCA input in two passes over the stored waveforms: the first counts the
            /// rows to keep, the second fills them, and both skip orphaned spikes with negative
            /// unit IDs. Every decimation-th valid spike is kept; 5000 stored with decimation
            /// allowed gives 5000 / 2000 = 2, so every second one, while 1500 gives 0, which is
            /// raised to 1.
            /// </summary>
            public void SelectWaveformsForPCA(bool allowDecimation, double[] shapingFilter)
            {
                // A 0 by 0 matrix signals that no waveforms are usable. The column count comes
                // from the first spike's waveform, so every selected waveform and shapingFilter
                // must be at least that long.
                if (numTotalStoredSpikeWaveforms <= 0 || Spikes == null || Spikes.Length == 0 || Spikes[0].RawWaveform == null)
                {
                    this.WaveformsForPCA = new double[0, 0];
                    return;
                }

                //the downsampling subsampling frequency
                int decimation;
                if (allowDecimation)
                    decimation = numTotalStoredSpikeWaveforms / MAX_WAVES_FOR_PCA;
                else
                    decimation = 1;
                if (decimation == 0) decimation = 1;

                int numRows = 0;
                int numColumns = Spikes[0].RawWaveform.Length;


                int tmpInd = 0;
                for (int i = 0; i < numTotalStoredSpikeWaveforms; i++)
                {
                    if (Spikes[i].SortUnitID >= 0) //SORTIND
                    {
                        tmpInd++;
                        if (tmpInd >= decimation)
                        {
                            tmpInd = 0;
                            numRows++;
                        }
                    }
                }
                this.WaveformsForPCA = new double[numRows, numColumns];

                tmpInd = 0;
                int curRow = 0;
                for (int i = 0; i < numTotalStoredSpikeWaveforms; i++)
                {
                    if (Spikes[i].SortUnitID >= 0)//SORTIND
                    {
                        tmpInd++;
                        if (tmpInd >= decimation)
                        {
                            tmpInd = 0;
                            short[] a = Spikes[i].RawWaveform;
                            for (int j = 0; j < numColumns; j++)
                                WaveformsForPCA[curRow, j] = ((double)(a[j])) * shapingFilter[j];
                            curRow++;
                        }
                    }
                }
            }

            /// <summary>
            /// Takes the highest unit from the nonzero counters rather than from HighestSortUnit,
            /// so a unit whose spikes were all moved away no longer counts; returns 0 when nothing
            /// is counted.
            /// </summary>
            public int GetHighestSortUnit()
            {
                int maxInd = 0;
                for (int i = 0; i < NumCountedSpikes.Length; i++)
                {
                    if (NumCountedSpikes[i] > 0)
                        maxInd = i;
                }
                return maxInd;
            }

            /// <summary>
            /// Copies identity, rate, write positions and the first numTotalStoredSpikeTimestamps
            /// spikes, reusing an existing array that is large enough. Spike.CopyFrom brings over
            /// the timestamp, the unit and a new sort point but no waveform, and unit counters and
            /// histograms are not copied.
            /// </summary>
            public void CopyDataFrom(SpikeChannel sc)
            {
                this.ChannelID = sc.ChannelID;
                this.ElectrodeVoltsPerQuantum = sc.ElectrodeVoltsPerQuantum;

                this.ADfrequency = sc.ADfrequency;
                this.numTotalStoredSpikeTimestamps = sc.numTotalStoredSpikeTimestamps;
                this.numTotalStoredSpikeWaveforms = sc.numTotalStoredSpikeWaveforms;

                if (this.Spikes == null || numTotalStoredSpikeTimestamps > Spikes.Length)
                    Spikes = new Spike[numTotalStoredSpikeTimestamps];
                for (int i = 0; i < numTotalStoredSpikeTimestamps; i++)
                {
                    if (Spikes[i] == null)
                        Spikes[i] = new Spike();
                    Spikes[i].CopyFrom(sc.Spikes[i]);
                }
            }

            /// <summary>
            /// Estimates memory from the stored timestamps and the first spike's waveform length:
            /// 500 spikes with 32-point waveforms give 500 * 100 = 50000.
            /// </summary>
            public long GetSize()
            {
                if (Spikes == null || Spikes.Length == 0)
                    return 0;
                else
                {
                    int waveformSize = Spikes[0].RawWaveform == null ? 0 : Spikes[0].RawWaveform.Length;
                    return numTotalStoredSpikeTimestamps * Spike.GetSize(waveformSize);
                }
            }
        }

        /// <summary>
        /// Identifies a group by its index alone; the comparison and equality operators all work on
        /// that index.
        /// </summary>
        public class TrodeGroupID
        {
            protected int trodalGroupIndex;
            protected int wireWithinTrode;

            public TrodeGroupID() { }

            public TrodeGroupID(int TrodeGroupIDValue)
            {
                this.trodalGroupIndex = TrodeGroupIDValue;
            }

            public int TrodalGroupIndex
            {
                get
                {
                    return trodalGroupIndex;
                }
            }

            public void SetGroupIndex(int TrodeGroupIDValue)
            {
                trodalGroupIndex = TrodeGroupIDValue;
            }

            public static int operator -(TrodeGroupID id1, TrodeGroupID id2)
            {
                return id1.TrodalGroupIndex - id2.TrodalGroupIndex;
            }

            public static bool operator >(TrodeGroupID id1, TrodeGroupID id2)
            {
                return id1.TrodalGroupIndex > id2.TrodalGroupIndex;
            }

            public static bool operator >=(TrodeGroupID id1, TrodeGroupID id2)
            {
                return id1.TrodalGroupIndex >= id2.TrodalGroupIndex;
            }

            public static bool operator <(TrodeGroupID id1, TrodeGroupID id2)
            {
                return id1.TrodalGroupIndex < id2.TrodalGroupIndex;
            }

            public static bool operator <=(TrodeGroupID id1, TrodeGroupID id2)
            {
                return id1.TrodalGroupIndex <= id2.TrodalGroupIndex;
            }

            /// <summary>
            /// Two distinct instances are equal when their group indexes match, regardless of the
            /// wire within the group.
            /// </summary>
            public static bool operator ==(TrodeGroupID id1, TrodeGroupID id2)
            {
                {
                    // If both are null, or both are same instance, return true.
                    if (System.Object.ReferenceEquals(id1, id2))
                    {
                        return true;
                    }

                    // If one is null, but not both, return false.
                    if (((object)id1 == null) || ((object)id2 == null))
                    {
                        return false;
                    }

                    // Return true if the fields match:
                    return id1.TrodalGroupIndex == id2.TrodalGroupIndex;
                }
            }

            /// <summary>
            /// Hashes only the index, matching what equality compares.
            /// </summary>
            public override int GetHashCode()
            {
                return trodalGroupIndex.GetHashCode();
            }

            public static bool operator !=(TrodeGroupID id1, TrodeGroupID id2)
            {
                return !(id1 == id2);
            }

            /// <summary>
            /// Requires the exact runtime type TrodeGroupID, so a WireID argument never compares
            /// equal here even when == would match the indexes.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (obj == null) return false;
                if (obj.GetType() != typeof(TrodeGroupID)) return false;
                return this.trodalGroupIndex == ((TrodeGroupID)obj).trodalGroupIndex;
            }

            public override string ToString()
            {
                return trodalGroupIndex.ToString();
            }
        }

        /// <summary>
        /// Splits an absolute wire number into group and position: wire 9 with trodalness 4 gives
        /// group 2 and wire 1, and GetWireIndex rebuilds 2 * 4 + 1 = 9. Trodalness must be nonzero.
        /// </summary>
        public class WireID : TrodeGroupID
        {
            private readonly int trodalness;
            public WireID(int absoluteWireNumber, int trodalness)
            {
                this.trodalness = trodalness;
                trodalGroupIndex = absoluteWireNumber / trodalness;
                wireWithinTrode = absoluteWireNumber - trodalGroupIndex * trodalness;
            }

            public int GetWireIndex()
            {
                return trodalGroupIndex * trodalness + wireWithinTrode;
            }
        }


        /// <summary>
        /// Wires sorted together: they share one SortInformationTrodalGroup, and Reclassify gives
        /// them the same unit ID at each spike index.
        /// </summary>
        public class TrodalGroup
        {
            public SpikeChannel[] WireList;

            public int NumWires = 1; //redundant, could remove, but useful for just in case

            public readonly SortInformationTrodalGroup ChannelSortInfo;

            public readonly int preSpikeSamples;
            public readonly int waveformSamples;

            /// <summary>
            /// Takes trodalness consecutive references starting at offset, so singleWireArray must
            /// hold at least offset + trodalness entries.
            /// </summary>
            public TrodalGroup(int trodalness, int offset, SpikeChannel[] singleWireArray, int preSpikeSamples, int waveformSamples)
            {
                NumWires = trodalness;
                WireList = new SpikeChannel[NumWires];
                for (int i = 0; i < NumWires; i++)
                    WireList[i] = singleWireArray[offset + i];
                ChannelSortInfo = new SortInformationTrodalGroup();
                this.preSpikeSamples = preSpikeSamples;
                this.waveformSamples = waveformSamples;
            }

            /// <summary>
            /// Builds independent SpikeChannel copies through CopyDataFrom; ChannelSortInfo is not
            /// assigned here, and both sample counts stay zero.
            /// </summary>
            public TrodalGroup(TrodalGroup tg2)
            {
                NumWires = tg2.NumWires;
                WireList = new SpikeChannel[NumWires];
                for (int i = 0; i < NumWires; i++)
                {
                    WireList[i] = new SpikeChannel(0, tg2.WireList[i].ElectrodeVoltsPerQuantum, 0, tg2.WireList[i].NumPointsWaves, tg2.WireList[i].NumPointsPreThreshold);
                    WireList[i].CopyDataFrom(tg2.WireList[i]);
                }
            }

            /// <summary>
            /// Matches by channel ID, not by position in the array.
            /// </summary>
            public bool ContainsWireID(int wireID)
            {
                foreach (SpikeChannel sc in WireList)
                    if (sc.ChannelID == wireID)
                        return true;
                return false;
            }

            /// <summary>
            /// Verifies that spike n carries the same tick on every wire, scanning up to the
            /// longest wire's array. An index missing from wire A, or whose tick differs on a wire
            /// long enough to hold it, is invalidated on all wires. Returns false only for tick
            /// mismatches; a wire A tick of 1200 against 1210 on wire B at index 5 orphans index 5
            /// everywhere.
            /// </summary>
            public bool CheckTrodes()
            {
                if (NumWires <= 1)
                    return true;
                //uses the ticks to make right
                bool forwardOrderCorrect = true;

                // find max count of spikes read in
                int mx = -1;
                for (int i = 0; i < NumWires; i++)
                {
                    if (WireList[i].Spikes != null)
                    {
                        int spikeCount = WireList[i].Spikes.Length;
                        if (spikeCount > mx) mx = spikeCount;
                    }
                }

                for (int index = 0; index < mx; index++)
                {
                    long tics = -1;
                    if (WireList[0].Spikes == null || index >= WireList[0].Spikes.Length || WireList[0].Spikes[index] == null)
                    {
                        Invalidate(index);

                        continue;
                    }
                    tics = WireList[0].Spikes[index].TimestampTicks;
                    for (int i = 1; i < NumWires; i++)
                    {
                        Spike[] sa = WireList[i].Spikes;
                        // Wires shorter than the current index are not compared, so a missing
                        // entry there does not invalidate the index.
                        if (index < sa.Length)
                        {
                            if (sa[index].TimestampTicks != tics)
                            {
                                Invalidate(index);
                                forwardOrderCorrect = false;
                                break;
                            }
                        }
                    }
                }
                return forwardOrderCorrect;
            }

            /// <summary>
            /// Marks the spike at this index on every wire as orphaned (-1). When its old unit was
            /// 0 to 7, a positive spike count for that unit and the total drop by one, and so does
            /// a positive waveform count.
            /// </summary>
            public void Invalidate(int index)
            {
                for (int i = 0; i < NumWires; i++)
                {
                    if (WireList[i].Spikes != null)
                    {
                        if (index < WireList[i].Spikes.Length && WireList[i].Spikes[index] != null)
                        {
                            Spike spik = WireList[i].Spikes[index];
                            short subind = spik.SortUnitID;
                            if (subind >= 0 && subind < WireList[i].NumCountedSpikes.Length)
                            {
                                if (WireList[i].NumCountedSpikes[subind] > 0)
                                {
                                    WireList[i].NumCountedSpikes[subind]--;
                                    WireList[i].NumTotalReadSpikes--;
                                }

                                if (WireList[i].NumCountedWaveforms[subind] > 0)
                                    WireList[i].NumCountedWaveforms[subind]--;
                            }
                            WireList[i].Spikes[index].SortUnitID = -1; //orphaned, this is not a boundary in the saved file, but useful below
                        }
                    }
                }
            }



            /// <summary>
            /// Sums the per-wire estimates from SpikeChannel.GetSize.
            /// </summary>
            public long GetSize()
            {
                long size = (long)0;
                for (int i = 0; i < NumWires; i++)
                    size += WireList[i].GetSize();
                return size;
            }


            #region player/interface
            #region update cluster data

            /// <summary>
            /// Applies one sort action to spikes chosen by polygon region or waveform intersection,
            /// within an optional time range. Each resulting unit ID is then copied to the same
            /// index on every wire while counters, ISI and cross-correlation are rebuilt from
            /// scratch. Returns false without changes when there is nothing to sort, no shape is
            /// drawn, or the unit cannot be deleted.
            /// </summary>
            public bool Reclassify(short newUnitID,
                EventAggregator.UpdateType updateType,
                EventAggregator.WaveformIdentificationMethod updateRegion,
                TrackbarRange updateTimeRange,
                int wireNumber = 0)
            {
                if (WireList[wireNumber].Spikes == null || WireList[wireNumber].Spikes.Length == 0)
                {
                    MessageBox.Show("No spikes to sort");
                    return false;
                }

                //If the region is empty, don't reclassify anything!!!
                switch (updateType)
                {
                    // Add, Remove and Invalidate in region or intersection mode need a drawn
                    // shape; other identification methods leave every point selected.
                    case EventAggregator.UpdateType.Add:
                    case EventAggregator.UpdateType.Remove:
                    case EventAggregator.UpdateType.Invalidate:
                        if (updateRegion == EventAggregator.WaveformIdentificationMethod.Region)
                        {
                            if (ChannelSortInfo.SortPolygonList.Count == 0) return false;
                        }
                        else if (updateRegion == EventAggregator.WaveformIdentificationMethod.Intersect)
                        {
                            if (ChannelSortInfo.IntersectionSegment == null) return false;
                        }
                        break;
                    case EventAggregator.UpdateType.DeleteUnit:
                        if (newUnitID <= 0) return false; //can't delete unsorted waves; waveforms don't have unit number attached as default
                        break;
                    // Deleting a channel wipes every wire's data at once and skips the per-spike
                    // loop.
                    case EventAggregator.UpdateType.DeleteChannel:
                        EventAggregator.FileChanged = true;
                        foreach (SpikeChannel sc in WireList)
                        {
                            sc.ClearAllData();
                            sc.HaveCountedSpikes = true;
                        }
                        return true;
                }

                EventAggregator.FileChanged = true;

                // Counts are cleared first and rebuilt in the loop below, so the totals depend on
                // which spikes the loop visits.
                foreach (SpikeChannel schan in WireList)
                    schan.ClearSubunitCounts();
                SpikeChannel sourceChannel = WireList[wireNumber];

                // ISI and cross-correlation are rebuilt only on the first wire.
                SpikeChannel shortestNumSpikeChannel = WireList[0];

                // Walks the source wire's waveform positions; other wires are indexed at the same
                // positions and must have at least as many spikes.
                for (int dataInd = 0; dataInd < sourceChannel.numTotalStoredSpikeWaveforms; dataInd++)
                {
                    Spike checkedSpike = sourceChannel.Spikes[dataInd];

                    bool pointSelected = true;
                    if (updateTimeRange != null)
                    {
                        // Spikes before the range keep their unit but are still recounted. The
                        // first spike after the range ends the loop, so it and every later spike
                        // add nothing to the rebuilt counts and histograms.
                        if (checkedSpike.TimestampTicks < updateTimeRange.SelectedMinIndex)
                            pointSelected = false; //still counted below, but not reclassified
                        else if (checkedSpike.TimestampTicks > updateTimeRange.SelectedMaxIndex)
                            break;
                    }

                    // In region and intersection modes, orphaned spikes inside the time range are
                    // skipped entirely: they are not reclassified, counted or copied to other
                    // wires. Only the first polygon is tested, against the sort point computed by
                    // RecalculateClusters.
                    if (pointSelected && updateRegion == EventAggregator.WaveformIdentificationMethod.Region)
                    {
                        if (checkedSpike.SortUnitID < 0)
                            continue; //SORTIND only operate on data that hasn't been marked as orphans
                        pointSelected = this.ChannelSortInfo.SortPolygonList[0].IsInsidePolygon(checkedSpike.SpikeSortPoint.Sort1, checkedSpike.SpikeSortPoint.Sort2);
                    }
                    else if (pointSelected && updateRegion == EventAggregator.WaveformIdentificationMethod.Intersect)
                    {
                        if (checkedSpike.SortUnitID < 0)
                            continue; //SORTIND only operate on data that hasn't been marked as orphans
                        // Intersection tests the raw waveform against the drawn segment, using the
                        // group's pre-threshold sample count as the offset.
                        pointSelected = ChannelSortInfo.IntersectionSegment.IntersectsWave(checkedSpike.RawWaveform, preSpikeSamples);
                    }

                    if (pointSelected)
                    {
                        switch (updateType)
                        {
                            // Add moves a selected spike into the unit, Remove returns only that
                            // unit's members to unsorted, Invalidate orphans, and Revalidate
                            // returns orphans to unsorted.
                            case EventAggregator.UpdateType.Add:
                                if (checkedSpike.SortUnitID != newUnitID)
                                    checkedSpike.SortUnitID = newUnitID;
                                break;
                            case EventAggregator.UpdateType.Remove:
                                if (checkedSpike.SortUnitID == newUnitID)
                                    checkedSpike.SortUnitID = 0;
                                break;
                            case EventAggregator.UpdateType.Invalidate:
                                checkedSpike.SortUnitID = -1;
                                break;
                            case EventAggregator.UpdateType.Revalidate:
                                if (checkedSpike.SortUnitID < 0)
                                    checkedSpike.SortUnitID = 0;
                                break;
                            // Deleting unit 2 sends its spikes to 0 and renumbers units 3 and 4 to
                            // 2 and 3, keeping unit IDs contiguous.
                            case EventAggregator.UpdateType.DeleteUnit:
                                if (checkedSpike.SortUnitID < 0)
                                    continue;
                                if (checkedSpike.SortUnitID == newUnitID)
                                {
                                    checkedSpike.SortUnitID = 0;
                                }
                                else if (checkedSpike.SortUnitID > newUnitID)
                                    checkedSpike.SortUnitID--;
                                break;
                            case EventAggregator.UpdateType.DeleteChannel:
                                checkedSpike.SortUnitID = -1;
                                break;
                        }
                    }

                    //APPLY SORT UNIT TO HIGHER CHANNELS
                    foreach (SpikeChannel sc in WireList)
                    {
                        // Every wire's spike at this index takes the source unit. Counters grow
                        // for any unit at or above zero, so unit IDs must stay within 0 to 7, the
                        // size of the counter arrays.
                        if (sc != sourceChannel)
                            sc.Spikes[dataInd].SortUnitID = checkedSpike.SortUnitID; //SORTIND
                        if (checkedSpike.SortUnitID >= 0)
                        {
                            sc.NumCountedSpikes[checkedSpike.SortUnitID]++; ////SORTIND
                            sc.NumCountedWaveforms[checkedSpike.SortUnitID]++; ////SORTIND
                            if (checkedSpike.SortUnitID > sc.HighestSortUnit)
                                sc.HighestSortUnit = checkedSpike.SortUnitID;
                        }
                    }


                    // Only non-orphaned spikes enter the first wire's ISI histogram and
                    // cross-correlation.
                    if (checkedSpike.SortUnitID >= 0)
                    {
                        shortestNumSpikeChannel.ChannelRasterData.isiHistogram[checkedSpike.SortUnitID].AddTimestampMilliseconds(((double)checkedSpike.TimestampTicks) * 1000 / shortestNumSpikeChannel.ADfrequency);
                        shortestNumSpikeChannel.AddSpikeForCrossCorr(dataInd);
                    }
                }

                return true;
            }
            #endregion update cluster data

            /// <summary>
            /// Reads wire A's counters only; the other wires carry the same units after Reclassify.
            /// </summary>
            public int GetHighestSortUnit()
            {
                return WireList[0].GetHighestSortUnit();
            }
            #endregion player/interface

            /// <summary>
            /// True only when every wire reports stored waveforms.
            /// </summary>
            public bool HaveStoredSpikeWaveforms()
            {
                foreach (SpikeChannel sc in WireList)
                {
                    if (!sc.HaveStoredSpikeWaveforms) return false;
                }
                return true;
            }

            /// <summary>
            /// Reuses the existing wires when the count matches, and creates missing ones from the
            /// source's parameters before copying spike data into them.
            /// </summary>
            public void CopyDataFrom(TrodalGroup tg2)
            {
                this.NumWires = tg2.NumWires;
                if (WireList == null || WireList.Length != NumWires)
                    WireList = new SpikeChannel[NumWires];
                for (int i = 0; i < NumWires; i++)
                {
                    if (WireList[i] == null)
                    {
                        SpikeChannel sc = tg2.WireList[i];
                        WireList[i] = new SpikeChannel(0, sc.ElectrodeVoltsPerQuantum, 0, sc.NumPointsWaves, sc.NumPointsPreThreshold);
                    }
                    WireList[i].CopyDataFrom(tg2.WireList[i]);
                }
            }
        }

        /// <summary>
        /// Turns a spike waveform (point in some PCA space) into a single point using the selected sort functions for display in the cluster window
        /// Note that we don't include the threshold crossing time offset in the dotFunction
        /// </summary>
        public class SortPoint
        {
            /// <summary>
            /// Coordinates along sortType1 and sortType2 as computed by RecalculateClusters;
            /// Reclassify tests them against the sort polygon.
            /// </summary>
            public double Sort1;
            public double Sort2;

            public SortPoint(double s1, double s2) { this.Sort1 = s1; this.Sort2 = s2; }

            public void SetValue(double s1, double s2) { this.Sort1 = s1; this.Sort2 = s2; }

            /// <summary>
            /// Two doubles, 16 bytes, counted into Spike.GetSize.
            /// </summary>
            static public int GetSize()
            {
                return 2 * sizeof(double);
            }
        }

        /// <summary>
        /// One detected event on one wire. SortUnitID 0 means unsorted, positive values are units,
        /// and -1 marks an orphan that PCA selection and region or intersection sorting skip.
        /// </summary>
        public class Spike
        {
            /// <summary>
            /// Zero doubles as "not yet stored" in StoreSpikeTimestamp's check for duplicate
            /// writes.
            /// </summary>
            public long TimestampTicks = 0;
            public short SortUnitID = 0;
            public short[] RawWaveform;

            /// <summary>
            /// sort coordinate calculation for this spike
            /// </summary>
            public SortPoint SpikeSortPoint = null;

            public Spike() { }

            /// <summary>
            /// Estimate of 16 + 4 + 16 bytes plus 2 per sample, so a 32-point waveform gives 100.
            /// </summary>
            public static int GetSize(int waveformSize)
            {
                return 4 * 2 * 2 + 4 + SortPoint.GetSize() + (waveformSize) * 2;
            }

            /// <summary>
            /// Copies time and unit and clones the sort point; RawWaveform is left as it was, and
            /// the method returns this for chaining.
            /// </summary>
            public Spike CopyFrom(Spike s)
            {
                this.TimestampTicks = s.TimestampTicks;
                this.SortUnitID = s.SortUnitID;
                if (s.SpikeSortPoint != null)
                    this.SpikeSortPoint = new SortPoint(s.SpikeSortPoint.Sort1, s.SpikeSortPoint.Sort2);
                else
                    this.SpikeSortPoint = null;
                return this;
            }
        }

        /// <summary>
        /// Per-channel-index counters for events and continuous blocks, sized for 1024 channels;
        /// ResetCounts clears both Valid flags.
        /// </summary>
        public class EventAndContinuousCountsTabulator
        {
            public bool EventCountsValid = false;
            public bool ContinuousCountsValid = false;

            public int[] NumCountedEvents;
            public int[] NumCountedContinuousBlocks; //how many buffers loaded
            public int[] NumCountedContinuousSamples;

            public EventAndContinuousCountsTabulator()
            {
                ResetCounts();
            }

            /// <summary>
            /// Also need to call SpikeChannel.ClearSubunitCounts() if you want to reset all counters
            /// WARNING: don't reset if you use save selections of events versus spikes
            /// (although that behavior is not even implemented yet)
            /// </summary>
            public void ResetCounts()
            {
                // Allocates new arrays rather than zeroing the old ones, so a caller still holding
                // an old array keeps the old counts.
                EventCountsValid = false;
                NumCountedEvents = new int[MAX_CHANNELS_IN_OFFLINE_DATA];

                ContinuousCountsValid = false;
                NumCountedContinuousBlocks = new int[MAX_CHANNELS_IN_OFFLINE_DATA];
                NumCountedContinuousSamples = new int[MAX_CHANNELS_IN_OFFLINE_DATA];
            }

            /// <summary>
            /// No bounds check, so chanIndex must be 0 to 1023; two blocks of 1000 samples leave
            /// counts of 2 and 2000.
            /// </summary>
            public void AddContinuousBlockCount(int chanIndex, int numSamples)
            {
                NumCountedContinuousBlocks[chanIndex]++;
                NumCountedContinuousSamples[chanIndex] += numSamples;
            }
        }

        public class EventListObject
        {
            public int EventID = 0;
            /// <summary>
            /// Filled by StoreEventTimestamp in call order; a channel added through AddEventChannel
            /// starts with room for 500 entries.
            /// </summary>
            public List<long> Timestamps;
        }

        /// <summary>
        /// Stores continuous channel data
        /// </summary>
        public class ContinuousChannel
        {
            /// <summary>
            /// blockArray collects blocks in arrival order from StoreContinuousBlock; Selected
            /// starts true.
            /// </summary>
            public int ChannelID;

            public double SlowADfrequency;
            public long estimatedSamples;
            public List<ContinuousBlockInfo> blockArray;
            public bool Selected = true;
            public ContinuousChannel(double adFrequency)
            {
                this.blockArray = new List<ContinuousBlockInfo>();
                this.SlowADfrequency = adFrequency;
            }

            /// <summary>
            /// Two bytes per 16-bit sample: 1,000,000 estimated samples need 2,000,000 bytes.
            /// </summary>
            public long EstimateWaveformMemoryRequirement()
            {
                return this.estimatedSamples * 2;
            }
        }

        public class ContinuousBlockInfo
        {
            public short ChannelID;
            public long TimestampInDaqSamples;
            public int NumSamples;
            public short[] RawQuantizedValues;
            public long FileLocation;
            public double MaxSampleValueInBlock;
            public double MinSampleValueInBlock;
            public double SlowADfrequency;

            public ContinuousBlockInfo(
                    short chanID,
                    long timestamp, int numSamples,
                    long fileLoc, double adFreq,
                    short[] dataPoints, short maxValue = Int16.MinValue, short minValue = Int16.MaxValue)
            {
                this.ChannelID = chanID;
                this.TimestampInDaqSamples = timestamp;
                this.NumSamples = numSamples;
                this.FileLocation = fileLoc;
                this.SlowADfrequency = adFreq;

                // Without sample data the extremes are set to an inverted range, max at
                // Int16.MinValue and min at Int16.MaxValue, so any real sample would widen it.
                if (dataPoints != null)
                {
                    this.RawQuantizedValues = dataPoints;
                    this.MaxSampleValueInBlock = maxValue;
                    this.MinSampleValueInBlock = minValue;
                }
                else
                {
                    this.MinSampleValueInBlock = Int16.MaxValue;
                    this.MaxSampleValueInBlock = Int16.MinValue;
                }
            }

            /// <summary>
            /// Largest magnitude of either extreme: max 1200 and min -3000 give 3000.
            /// </summary>
            public double GetMaxAmplitude()
            {
                return Math.Max(Math.Abs(MaxSampleValueInBlock), Math.Abs(MinSampleValueInBlock));
            }

            /// <summary>
            /// Fixed 48-byte estimate of the scalar fields, not counting the sample array.
            /// </summary>
            public static int GetSize()
            {
                return 2 * 2 + 4 + 8 * 5;
            }
        }
        #endregion utility classes
    }
}
