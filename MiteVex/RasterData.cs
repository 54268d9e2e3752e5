using ClassLibraryShared;

namespace MiteVex {
    public class RasterData {
        public class SpikeInfo : CopyableItem<SpikeInfo> {
            public long TimeInBoxTicks;
            public short SortIdOneBased;

            public SpikeInfo() { }

            public SpikeInfo( long _timestamp, short _sortID ) {
                TimeInBoxTicks = _timestamp;
                SortIdOneBased = _sortID;
            }

            public void CopyFrom(SpikeInfo sourceItem)
            {
                TimeInBoxTicks = sourceItem.TimeInBoxTicks;
                SortIdOneBased = sourceItem.SortIdOneBased;
            }
        }

        public class StimInfo {
            public double StimulationTimestamp, ReferenceTimestamp, ReferenceTimestamp2;

            public StimInfo( double timestamp, double refTime, double refTime2 ) {
                this.StimulationTimestamp = timestamp;
                this.ReferenceTimestamp = refTime;
                this.ReferenceTimestamp2 = refTime2;
            }
        }

        public class SingleRasterRow {
            public StimInfo stimInfo;
            public int numEventTimes;
            public SpikeInfo[] eventTimes = new SpikeInfo[500];

            public SingleRasterRow( StimInfo _stimInfo ) {
                this.stimInfo = _stimInfo;
            }

            public void AddEvent( SpikeInfo t ) {
                // A row holds at most 500 spikes; later ones are dropped silently.
                if ( numEventTimes >= this.eventTimes.Length ) { return; }     // ignore events that won't fit in our event list
                this.eventTimes[numEventTimes++] = t;
            }
        }

        /// <summary>
        /// At 30000 samples per second the window runs 100 ms before and 200 ms after each
        /// stimulation.
        /// </summary>
        const int RANGE_PRE_SAMPLES = 3000, RANGE_POST_SAMPLES = 6000;    // num samples (at 30k/sec)

        /// <summary>
        /// One histogram per unit: 0 unsorted, 1 to 8 the sort polygons.
        /// </summary>
        public ISIhistogram[] isiHistogram = new ISIhistogram[9];

        /// <summary>
        /// Cross-correlograms [first unit, second unit] over lags of 0 to 1000 ms, made when first used.
        /// </summary>
        public readonly ISIhistogram[,] crossCorrHistogram = new ISIhistogram[9, 9];

        /// <summary>
        /// Old spikes are discarded once 2000 are stored, so a long gap between stimulations can
        /// drop spikes that belong in a raster window.
        /// </summary>
        public CircularBuffer<SpikeInfo> spikeTimes = new CircularBuffer<SpikeInfo>(2000);
        readonly CircularBuffer<StimInfo> stimTimes = new CircularBuffer<StimInfo>(500);
        public CircularBuffer<SingleRasterRow> rasters = new CircularBuffer<SingleRasterRow>(500);
        readonly SpikeInfo reusableSpikeInfoObject = new SpikeInfo();

        public RasterData() {
            this.spikeTimes.AutomaticallyDiscardOldestElements = true;
            this.stimTimes.AutomaticallyDiscardOldestElements = true;
            this.rasters.AutomaticallyDiscardOldestElements = true;

            for (int i = 0; i < isiHistogram.Length; i++) {
                this.isiHistogram[i] = new ISIhistogram( 400, 100.0 );
            }
        }

        public void ClearAllHistograms() {
            for ( int i = 0; i < isiHistogram.Length; i++ ) {
                this.isiHistogram[i].Clear();
            }
            foreach ( ISIhistogram h in crossCorrHistogram ) {
                h?.Clear();
            }
        }

        // called when a stim time has been detected by the Intan box
        public void AddStimulation( double stimulationTime, double referenceTime, double referenceTime2 )
        {
            this.stimTimes.Add( new StimInfo( stimulationTime, referenceTime, referenceTime2 ) );
            if (this.stimTimes.NumStoredElements < 2) { return; }      // size() must be >= 2 for peek with offset == 1 to be valid below

            // The row is built for the previous stimulation, not the one just added, so spikes in
            // its post window have had time to arrive; the newest stimulation only gets a row when
            // the next one comes in.
            StimInfo previousStimInfo = this.stimTimes.PeekFromNewest( 1 );       // once two stims are available we can process one (the last one)
            double lastStimTime = previousStimInfo.StimulationTimestamp;
            SingleRasterRow theNewRow = new SingleRasterRow( previousStimInfo );
            int numSpikeEvents = this.spikeTimes.NumStoredElements;
            for (int i = 0; i < numSpikeEvents; i++)
            {
                SpikeInfo t1 = this.spikeTimes.PeekFromNewest( i );

                // Spikes are scanned newest to oldest, so spikes past the post window are skipped
                // and the scan stops at the first spike before the pre window; this relies on
                // spikes being added in time order.
                if (t1.TimeInBoxTicks > lastStimTime + RANGE_POST_SAMPLES) { continue; }
                if (t1.TimeInBoxTicks < lastStimTime - RANGE_PRE_SAMPLES) break;
                theNewRow.AddEvent( t1 );       // we know that event is between pre-stim range and post-stim range
            }
            this.rasters.Add( theNewRow );

            // don't clear spikeTimes because we never want to skip over a stim event in next AddStimulation() method call
        }

        public void AddSpike( long timeInBoxTicks, short sortID, double sampleRate )
        {
            spikeTimes.Add(new SpikeInfo(timeInBoxTicks, sortID));

            // For example, 60000 ticks at 30000 samples per second gives 2000 ms.
            double timeMsec = timeInBoxTicks * 1000.0 / sampleRate;
            this.isiHistogram[sortID].AddTimestampMilliseconds( timeMsec );
        }

        /// <summary>
        /// Counts a spike of unitB that follows one of unitA by lagMs.
        /// </summary>
        public void AddCrossCorr(short unitA, short unitB, double lagMs)
        {
            ISIhistogram h = crossCorrHistogram[unitA, unitB];
            if (h == null)
                h = crossCorrHistogram[unitA, unitB] = new ISIhistogram(1000, 1000.0);
            h.AddInterval(lagMs);
        }

        public SingleRasterRow GetLatestRow() {
            // Returns null until at least two stimulations have been added.
            if ( this.rasters.IsEmpty ) { return null; }
            return this.rasters.PeekFromNewest( 0 );
        }

        public SpikeInfo PeekRecentSpike(int offset) {
            // Returns null when fewer than offset + 1 spikes are stored.
            if ( this.spikeTimes.NumStoredElements <= offset ) { return null; }
            return this.spikeTimes.PeekFromNewest( offset );
        }
    }
}
