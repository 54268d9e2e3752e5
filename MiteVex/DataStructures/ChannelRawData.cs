using ClassLibraryShared;
using System;
using System.Linq;

namespace MiteVex.DataStructures
{
    /// <summary>
    /// One per virtual channel. Because virtual channels "span across" physical channel indices, the contents of this purge are necessarily device-counter-based in order to function properly.
    /// </summary>
    internal class ChannelRawData
    {

        /// <summary>
        /// Buffer the last <see cref="SpikePlotBuffer.NumElementsPopulated"/> downsampled values for an online FFT
        /// </summary>
        public CircularBuffer<double> RecentFilteredSamples;

        /// <summary>
        /// Virtual tick just after the newest sample in <see cref="RecentFilteredSamples"/>, i.e. the start of the next buffer
        /// </summary>
        public long RecentFilteredSamplesTimestamp;

        /// <summary>
        /// Start trigger index for a waveform. -1 means unset / don't process.
        /// </summary>
        public long WaveformStartWrite = -1;
        /// <summary>
        /// End trigger index for a waveform. -1 means unset / don't process.
        /// </summary>
        public long WaveformEndWrite = -1;

        public const int LfpSize = 256;
        
        public struct LfpSample
        {
            public double SampleValue;
            public bool IsClipped;
            public LfpSample(double sampleValue, bool isClipped)
            {
                SampleValue = sampleValue;
                IsClipped = isClipped;
            }
        }

        public bool Clipped;
        /// <summary>
        /// Set when a new spike or LFP buffer is ready, but only one of them at a time.
        /// </summary>
        public bool HaveNewUnplottedBuffer; // for spike waveform plots, xor, the LFP buffer.
        public bool HaveNewUnplottedSpikes; // This refers to spike waveform plots.
        public double[] Waveform;
        public double[] WaveformCopy1; // For old mode. Raw data from digitizer. alias 'filterInput' in processors
        public double[] WaveformCopy2; // For old mode. Swap area for Waveform being processed.
        public double[] WaveformCopy; // For new mode. Raw data from digitizer AND output buffer for the next step in the processing pipeline.
        public double[] Filtered;
        public double[] PlotBufferTemporary;
        public int PlotBufferCount;
        public double[] PlotBufferStable;
        public int PlotBufferIndex;
        public double[] PlxUnfilteredValues;
        public double[] PlxFilteredValues;
        public bool PlxHitThreshold;
        /// <summary>
        /// A first attempt at notch filtering against periodic noise, like 50/60Hz.
        /// </summary>
        public double[] PeriodicNoiseBuffer;

        /// <summary>
        /// to calculate a running average
        /// </summary>
        public int LineNoisePeriodsAveraged;

        /// <summary>
        /// Allow the device to apply slow-changing, low-frequency signals that are currently being subtracted.
        /// </summary>
        public double[] AverageReferenceBuffer;


        // Spike processing stuff
        public long BufferStartTimeInVirtualBoardTicks;
        public long PlxBufferStartTimeInBoardTicks;
        public int PlxBufferIndex;

        public double PeriodicNoiseBufferIndex;
        public double MovingAverage; // for strength stimulation

        // The fancy new auto thresholder object
        public AutoThresholdCalculator AutoThresholdCalculator;

        /// <summary>
        /// Buffer of filtered neuralsignal (samples). Used only for plotting speed.
        /// </summary>
        public CircularBuffer<double> SpikePlotBuffer;

        // 8/29/11 things for new separate-LFP pipeline
        public int LfpBufferIndex;
        public int LfpDownsampleCount;
        public double LfpCumSum;
        public bool LfpCumSumClipped;
        public bool LfpBufferFilled;
        public long LfpBufferStartTimeInBoardTicks;
        public long LfpBufferEndTimeInBoardTicks;
        /// <summary>
        /// Both LFP arrays hold LfpSize (256) downsampled values regardless of the sample rate.
        /// </summary>
        public double[] LfpDownSampledTmp = new double[LfpSize];
        public double[] LfpDownSampledStableValues = new double[LfpSize];
        public double[] LfpFiltered;
        public int CachedLfpDownsampleFactor = 1;
        public CircularBuffer<LfpSample> LfpPlotBuffer;

        // 4/14/12 things for not-quite-real-time sorting
        public class SortPoint
        {
            public double Sort1;
            public double Sort2;
            public int SortID;

            public SortPoint(double s1, double s2, int sortID)
            {
                Sort1 = s1;
                Sort2 = s2;
                SortID = sortID;
            }

        }
        public CircularBuffer<SortPoint> SortPointBuffer;

        public long MostRecentSortedTimestamp = -1;
        /// <summary>
        /// Most recent spike timestamp, sorted or unsorted, for quick timeout display
        /// </summary>
        public long MostRecentAnySpike = -1;

        /// <summary>
        /// Stores the spike events meant to be written to a data file
        /// </summary>
        public double[][] SpikeWaveformVoltagesTmp;
        /// <summary>
        /// Stores spike events to be displayed in the waveform plot
        /// </summary>
        public double[][] SpikeWaveformsForPlots;
        /// <summary>
        /// Stores the timestamps of the spike events to be written to a data file
        /// </summary>
        public long[] SpikeTimestampsTmp;
        /// <summary>
        /// Stores the timestamps of the spike events to be displayed in the raster plot
        /// </summary>
        public long[] SpikeTimestampsForPlots;
        /// <summary>
        /// Stores the unit identities of the spike events to be written to a data file
        /// </summary>
        public short[] SpikeSortedUnitIdentityTmp;
        /// <summary>
        /// Stores the unit identities of the spike events to be displayed in the waveform plot
        /// </summary>
        public short[] SpikeSortedUnitIdentityForPlots;
        /// <summary>
        /// Number of spike events in the <see cref="SpikeWaveformVoltagesTmp"/> array that hasn't been written to a data file
        /// </summary>
        public int NumNewTmpSpikes;
        /// <summary>
        /// Number of spike events in the <see cref="SpikeWaveformVoltagesTmp"/> array that hasn't been assigned to the <see cref="SpikeWaveformsForPlots"/> array.
        /// </summary>
        public int NumNewPlotSpikes;

        /// <summary>
        /// Number of spike events in the <see cref="SpikeWaveformVoltagesTmp"/>, =Min(150,<see cref="NumNewPlotSpikes"/>+Previous DrawableSpikes)
        /// </summary>
        public int NumDrawableSpikes;

        /// <summary>
        /// Max number of spike events allowed at a given time in <see cref="SpikeWaveformVoltagesTmp"/>.
        /// Accomodates maximal waveform rate of 4000 Hz, assuming a 250 ms (1/4000 s) "average persistence" of a spike. This value is always true regardless of the user.
        /// </summary>
        public static int MaxTmpSpikes;
        public int PreCount;
        

        /// <summary>
        /// Data about what the raster shows at a given time, for mouse move and such
        /// </summary>
        public RasterData RasterDataForChannel = new RasterData();

        /// <summary>
        /// All buffers used for spikes are initialized here.
        /// </summary>
        public ChannelRawData(BufferConfig configRef, int spikeWaveNumSamples, ADBoard adb)
        {
            double sampRate = adb.VirtualAcquisitionSampleRate;
            int _bufferNumSamples = configRef.BufferNumSamples;
            // A static field, so each new channel overwrites it for all channels. It allows one
            // spike per 0.25 ms of buffer: a 0.1 s buffer gives 400, with a minimum of 2.
            MaxTmpSpikes = Math.Max((int)(_bufferNumSamples / sampRate / 0.00025), 2); // Ensure we'll get a high spike rate OK
            // The extra spikeWaveNumSamples room lets a waveform that starts near the end of a
            // buffer finish without wrapping.
            int BigBufferSize = _bufferNumSamples + spikeWaveNumSamples;
            Waveform = new double[BigBufferSize];
            WaveformCopy = new double[BigBufferSize];
            WaveformCopy1 = new double[BigBufferSize];
            WaveformCopy2 = new double[BigBufferSize];
            Filtered = new double[BigBufferSize];
            LfpFiltered = new double[BigBufferSize];
            AverageReferenceBuffer = new double[BigBufferSize];

            PlotBufferTemporary = new double[_bufferNumSamples];
            PlotBufferStable = new double[_bufferNumSamples];
            PlxUnfilteredValues = new double[_bufferNumSamples];
            PlxFilteredValues = new double[_bufferNumSamples];
            LfpPlotBuffer = new CircularBuffer<LfpSample>(adb.LfpPlotBufferSamples, false)
            {
                NoExceptions = true,
                AutomaticallyDiscardOldestElements = true,
            };
            bool USV_mode = Preferences.Get(Preferences.PreferenceBoolean.USVmode);
            // The inner int cast truncates the seconds, giving 26 s, or 1 s in USV mode. At 30 kHz
            // that is 780000 samples, capped to 250000.
            int numDataPoints = (int)(sampRate * (int)((USV_mode ? 0.5 : 25.0) + 1.0));
            numDataPoints = Math.Min(numDataPoints, 250000);
            SpikePlotBuffer = new CircularBuffer<double>(numDataPoints, true)
            {
                NoExceptions = true,
                AutomaticallyDiscardOldestElements = true,
            };
            AutoThresholdCalculator = new AutoThresholdCalculator(0.99999); // r2 = 0.9999 too lax, if beyond this weird things happens such as surround shown on threshold calc. Or could use base 1 instead of 2

            // Allocates 1.5 times the periodic period so the filter edges fit.
            PeriodicNoiseBuffer = new double[adb.GetPeriodicBufferNumElements() * 3 / 2]; // account for filter edges

            // 7/31/11 LFP
            SpikeWaveformVoltagesTmp = new double[MaxTmpSpikes][];
            SpikeSortedUnitIdentityTmp = new short[MaxTmpSpikes];
            // The fixed 150 matches the NumDrawableSpikes cap and the plot arrays below.
            SpikeWaveformsForPlots = new double[Constants.MAX_PLOT_SPIKES][];
            SpikeSortedUnitIdentityForPlots = new short[Constants.MAX_PLOT_SPIKES];
            SortPointBuffer = new CircularBuffer<SortPoint>(10000, false) { AutomaticallyDiscardOldestElements = true, };
            for (int ii = 0; ii < SpikeWaveformVoltagesTmp.Length; ++ii)
                SpikeWaveformVoltagesTmp[ii] = new double[spikeWaveNumSamples];
            for (int ii = 0; ii < SpikeWaveformsForPlots.Length; ++ii)
                SpikeWaveformsForPlots[ii] = new double[spikeWaveNumSamples];
            SpikeTimestampsTmp = new long[MaxTmpSpikes];
            SpikeTimestampsForPlots = new long[Constants.MAX_PLOT_SPIKES];

            RecentFilteredSamples = new CircularBuffer<double>(4 * 1000, false) { AutomaticallyDiscardOldestElements = true, };
        }

        public void ResetBufferContents()
        {
            MostRecentSortedTimestamp = -1;
            MostRecentAnySpike = -1;
            // 7/31/11 LFP
            NumDrawableSpikes = 0;
            NumNewTmpSpikes = 0;
            HaveNewUnplottedBuffer = false;
            LfpBufferIndex = 0;
            LfpDownsampleCount = 0;
            PlotBufferCount = 0;
            PeriodicNoiseBufferIndex = 0;
            LineNoisePeriodsAveraged = 0;

            // Clears the noise estimate so averaging starts again. Spike and plot arrays are not
            // cleared, only their counters.
            for (int ii = 0; ii < PeriodicNoiseBuffer.Length; ++ii)
                PeriodicNoiseBuffer[ii] = 0;
        }

        /// <summary>
        /// Whether the LFP plot is ready to be drawn: either the LFP buffer has been filled, or the plot buffer
        /// holds at least one update interval's worth of unplotted samples.
        /// </summary>
        /// <param name="sampleRateHertz"></param>
        /// <param name="updateIntervalMilliseconds"></param>
        /// <returns></returns>
        public bool LfpReadyToPlot(double sampleRateHertz, int updateIntervalMilliseconds)
        {
            if (LfpBufferFilled == true)
                return true;

            double updateIntervalInSeconds = (double)updateIntervalMilliseconds / 1000.0;

            // Example: at 1000 Hz with a 50 ms interval, 50 unplotted samples are enough to plot.
            if (this.LfpPlotBuffer.NumUnplottedElements >= sampleRateHertz * updateIntervalInSeconds)
                return true;

            return false;
        }
    }
}
