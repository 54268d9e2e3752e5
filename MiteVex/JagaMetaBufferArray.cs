using System;
using System.Windows.Forms;

namespace MiteVex
{
    class JagaMetaBufferArray
    {
        private const int NUM_METABUFFERS = 400; //capacity in terms of metabuffers
        private const int DATAGRAM_LENGTH_IN_BYTES = 1400;
        private const double TIMESTAMP_LAG_IN_S = 0.0041;

        private const int EVENTCODE_GAP_START_PRIMARY = (int)ClassLibraryShared.EventNameListClass.DefaultEvents.DATA_GAP_START;
        private const int EVENTCODE_GAP_END_PRIMARY = (int)ClassLibraryShared.EventNameListClass.DefaultEvents.DATA_GAP_END;
        private const int EVENTCODE_CRC_RECONSTRUCTION_START = (int)ClassLibraryShared.EventNameListClass.DefaultEvents.DATA_RECONSTRUCTED_START;
        private const int EVENTCODE_CRC_RECONSTRUCTION_END = (int)ClassLibraryShared.EventNameListClass.DefaultEvents.DATA_RECONSTRUCTED_END;
        private const int EVENTCODE_GAP_START_SECONDARY = (int)ClassLibraryShared.EventNameListClass.DefaultEvents.DATA_GAP_START_ECHELON_SLAVE;
        private const int EVENTCODE_GAP_END_SECONDARY = (int)ClassLibraryShared.EventNameListClass.DefaultEvents.DATA_GAP_END_ECHELON_SLAVE;

        private readonly int numChannelsPerSubDevice;
        public readonly int samplesPerChannelPerDatagram;
        private readonly int numMetaBufferSamplesForAllChannels; // = buffer samples * num chans

        private bool usingCRC = false;
        #region Metabuffers
        private readonly double[][] metaBufferSet;
        private readonly MetaBufferInfo[] metaBufferInfo;

        private int jagaWriteBufferIndex = 0;
        private int writePositionIndex = 0; //the raw (unscaled) jagaData
        private int numBuffersStored = 0;
        private int jagaReadBufferIndex = 0;

        public int MetabufferNumSamplesPerChannel
        {
            get
            { 
                if (this.numChannelsPerSubDevice == 0)
                    return 0;
                else
                { return this.numMetaBufferSamplesForAllChannels / this.numChannelsPerSubDevice; }
            }
        }        

        #endregion 

        #region Read in/out statistics
        // Stats counting only writes to size of CRC period
        public long totalCorrectedSamplesAcquired = 0;
        public long totalCorrectedSamplesLost = 0;
        public long cumulativeSamplesLostCurrentMinute = 0;
        public long totalSamplesReconstructed = 0;
        public long totalPacketsDiscardedByDevice { get; private set; }
       
        private long lastDiscardedCount = -1;

        // Stats adputed and counting for a read only
        private long lastCorrectedDatagramTimestamp = -1;
        private double[] average;
        private long consecutiveDatagramsAcquired = 0;
        private long consecutiveCorrectedDatagramsAcquired = 0;
        private long timestampInSamplesAtEndOfLastAcquiredBuffer = 0;

        // CRC
        public int CRC_period_in_datagrams
        {
            get
            {
                if (this.crcBuffers == null)
                    return 0;
                return this.crcBuffers.crcPeriod;
            }
        }
        private CRC_reconstructor crcBuffers;
                
        public double CRC_period_in_metabuffers
        {
            get
            {
                if (this.crcBuffers == null || this.MetabufferNumSamplesPerChannel == 0)
                    return 0;
                else
                    return ((double)this.crcBuffers.crcPeriod * (double)this.samplesPerChannelPerDatagram / (double)this.MetabufferNumSamplesPerChannel);
            }
        }
        #endregion 

        private readonly DataGramHeader currentDataGram;
        private long previousRawDatagramTimestamp = -1; //just used for diagnostic checking for now
        private readonly int echelonIndex;
        private int samplesPerSecond;

        public JagaMetaBufferArray(int metaBufferSamplesEachChannel, int _numChansPerSubdevice, int _samplesPerChannelPerDatagram, int _echelonIndex)
        {  
            this.numChannelsPerSubDevice = _numChansPerSubdevice;
            this.samplesPerChannelPerDatagram = _samplesPerChannelPerDatagram;
            this.echelonIndex = _echelonIndex;

            // Each metabuffer holds the samples of all channels interleaved, so its length is
            // samples per channel times channels.
            this.numMetaBufferSamplesForAllChannels = metaBufferSamplesEachChannel * _numChansPerSubdevice;

            //allocate raw buffers
            this.metaBufferSet = new double[NUM_METABUFFERS][];
            this.metaBufferInfo = new MetaBufferInfo[NUM_METABUFFERS];            
            for (int a = 0; a < NUM_METABUFFERS; ++a)
            {
                this.metaBufferSet[a] = new double[this.numMetaBufferSamplesForAllChannels];
                this.metaBufferInfo[a] = new MetaBufferInfo();
            }

            //datagram header memory allocation
            this.currentDataGram = new DataGramHeader();
            this.ResetMetaBuffers();
        }

        #region Stats after a readAndStore()
        public int numBackloggedSamplesOnHeadstage { get; private set; }
        public int currentNumBackloggedSamplesOnHeadstage { get; private set; }

        public double numBackloggedMillisecondsOnHeadstage
        {
            get
            {
                if (this.samplesPerSecond == 0)
                    return 0;
                else
                    return 1000.0 * (double)this.numBackloggedSamplesOnHeadstage / (double)this.samplesPerSecond;
            }
        }

        public long TotalRawSamplesAcquiredPerChannel
        {
            get 
            {
                if (this.currentDataGram.format >= 1)
                {
                    // With header format 1 or higher, samples still queued on the headstage are
                    // added to the count.
                    return this.timestampInSamplesAtEndOfLastAcquiredBuffer + this.numBackloggedSamplesOnHeadstage;
                }
                else 
                { 
                    return this.timestampInSamplesAtEndOfLastAcquiredBuffer;
                } 
            }
        }

        public int SamplesPerDatagram
        {
            get
            {
                return this.samplesPerChannelPerDatagram;
            }
        }

        public double metabufferBacklog
        {
            get
            {
                // Fraction of the current metabuffer filled so far, from 0 up to just below 1.
                return ((double)this.writePositionIndex / (double)this.numMetaBufferSamplesForAllChannels);      
            }
        }
        #endregion
           
        public void ResetMetaBuffers()
        {            
            //stats
            this.samplesPerSecond = 0;

            this.previousRawDatagramTimestamp = -1;
            this.lastCorrectedDatagramTimestamp = -1;
            this.lastDiscardedCount = -1;
            
            this.totalCorrectedSamplesAcquired = 0;
            this.totalCorrectedSamplesLost = 0;
            this.totalPacketsDiscardedByDevice = 0;
            
            this.cumulativeSamplesLostCurrentMinute = 0;            
            this.timestampInSamplesAtEndOfLastAcquiredBuffer = 0;            
            this.consecutiveDatagramsAcquired = 0;
            this.consecutiveCorrectedDatagramsAcquired = 0;

            this.numBackloggedSamplesOnHeadstage = 0;
            this.currentNumBackloggedSamplesOnHeadstage = 0;

            this.average = new double[this.numChannelsPerSubDevice];
            if (this.crcBuffers != null)
                this.crcBuffers.ResetAcquisition();
            this.currentDataGram.ResetState();
            
          }        

        public int StoreSingleDatagram(byte[] buf, int boxIndex, ADBoard boardRef, int OversampleRate, out bool unpluggedDetected)
        {
            unpluggedDetected = false;
            this.currentDataGram.ReadDataGramHeader(buf);

            if (this.currentDataGram.UnpluggedDetected)
            {
                this.previousRawDatagramTimestamp = -1;                
                // A reset clears statistics, timestamps and the CRC ring but keeps the metabuffer
                // ring and the read and write positions.
                this.ResetMetaBuffers(); //Reset all statistics  (but not HW buffer which is being pinned open by opal kelly function during this file reading)
                unpluggedDetected = true;
            }

            if (this.currentDataGram.HaveDiscardedCounter)
            {
                if (this.lastDiscardedCount >= 0)
                {
                    // The device discard counter is a single byte and wraps at 256, so a negative
                    // difference is corrected by adding 256. Example: 250 then 3 gives 9
                    // discarded.
                    long difference = this.currentDataGram.NumDiscardedPackets - this.lastDiscardedCount;
                    if (difference < 0)
                        difference += 256;
                    if (difference > 0)
                        this.totalPacketsDiscardedByDevice += difference;
                }

                // The first counter seen only sets the baseline, so packets discarded before
                // acquisition starts are not counted.
                this.lastDiscardedCount = this.currentDataGram.NumDiscardedPackets;
            }

            if (this.currentDataGram.HaveBacklogCount)
            {
                this.currentNumBackloggedSamplesOnHeadstage = this.currentDataGram.NumBackloggedSamples;
                this.numBackloggedSamplesOnHeadstage = this.currentDataGram.NumBackloggedSamples;
            }
            else
            {
                // CRC packets leave the current backlog unchanged. A data packet with no backlog
                // field counts as a backlog of one.
                if (this.currentDataGram.IsCRCpacket == false)
                  this.currentNumBackloggedSamplesOnHeadstage = 1; //minimum backlog is 1 unless there is a backlog flag, or it is a CRC packet
            }
             

            // If reconstruction is on, we need the size of the crc buffer to reconstruct packets.
            // We can read the period from the first packet that is a CRC packet
            if (this.currentDataGram.IsCRCpacket)
            {
                // The reconstructor is created once, from the first CRC packet that gives a
                // positive period. After that the period is fixed until the object is replaced.
                if (this.crcBuffers == null && this.currentDataGram.CRC_Period > 0)
                {
                    this.usingCRC = true;
                    this.crcBuffers = new CRC_reconstructor(this.currentDataGram.CRC_Period);
                }
            }
            else
            { 
                //sanity checks
            if (this.currentDataGram.channels != this.numChannelsPerSubDevice)
                    throw new System.Exception("Encountered device with wrong number of channels: " + this.currentDataGram.channels + " instead of " + this.numChannelsPerSubDevice + ". Did you switch devices? Please restart any ongoing sessions.");
            if (this.currentDataGram.NumSamplesPerPacket != this.samplesPerChannelPerDatagram)
                    throw new System.Exception("Encountered device with wrong number of samples: " + this.currentDataGram.NumSamplesPerPacket + " instead of " + this.samplesPerChannelPerDatagram + ". Did you switch devices? Please restart any ongoing sessions.");
            // The first data packet sets the rate used for later checks and for the
            // backlog-in-milliseconds value. A reset sets it back to zero so it can be learned
            // again.
            if (this.samplesPerSecond == 0)
                this.samplesPerSecond = this.currentDataGram.samples_per_second;
                // This sits outside the if and runs for every data packet. It records the end of
                // the packet just received, and TotalRawSamplesAcquiredPerChannel reads it.
                this.timestampInSamplesAtEndOfLastAcquiredBuffer = this.currentDataGram.TimeStampSamples + this.currentDataGram.NumSamplesPerPacket;
            if (this.currentDataGram.samples_per_second != this.samplesPerSecond)
                    throw new System.Exception("Sample rate has changed from " + this.samplesPerSecond + " to " + this.currentDataGram.samples_per_second + ". Did you switch devices? Please restart any ongoing sessions.");
            // The difference is cast to int, so a jump larger than int range in either direction
            // changes sign. A difference of zero does not fail here but fails in the gap check
            // later.
            if (this.previousRawDatagramTimestamp >= 0 && ((int)(this.currentDataGram.TimeStampSamples - this.previousRawDatagramTimestamp) < 0)) /*work out if timestamps have wrapped around (but this is surely too late anyway, since it will have written errors to the HD)*/
            {
                Program.AppendDiagnosticLogTextTimestamp("Error: raw JAGA buffer has earlier timestamp than previous: " + this.currentDataGram.TimeStampSamples + " (packet " + this.currentDataGram.TimeStampSamples / this.samplesPerChannelPerDatagram + ") is earlier than " + this.previousRawDatagramTimestamp + "(packet " + this.previousRawDatagramTimestamp / this.samplesPerChannelPerDatagram +")");
                throw new System.Exception("Timestamp has gone backwards. Please make sure you have only one device turned on.");
            }
                this.previousRawDatagramTimestamp = this.currentDataGram.TimeStampSamples;
            }

            //CRC logic
            if (this.usingCRC && EventAggregatorPhys.ApplyCRC_correction)
            {
               
                int numDatagramsReconstructed;
                // While packets are held back for a CRC period, storing returns false and nothing
                // is written. When it returns true, held packets are drained oldest first, and
                // they may include a reconstructed one.
                if (this.crcBuffers.storeDatagramForCRC(this.currentDataGram,
                    buf,
                    boxIndex,
                    boardRef,
                    this.TotalRawSamplesAcquiredPerChannel,
                    out numDatagramsReconstructed,
                    this.numBackloggedSamplesOnHeadstage,
                    ref this.consecutiveDatagramsAcquired,
                    OversampleRate))
                { 
                    if (numDatagramsReconstructed > 0) //report stuff about this reconstruction 
                        {
                        this.totalSamplesReconstructed += numDatagramsReconstructed * this.samplesPerChannelPerDatagram;
                        if (Preferences.Get(Preferences.PreferenceBoolean.VerboseDiagnosticMode))
                        {
                            string logMessage;
                            logMessage = "Packets discarded by device (i.e. never sent) = " + this.totalPacketsDiscardedByDevice + ", lost (either because not sent, or not received) = " + this.totalCorrectedSamplesLost / this.samplesPerChannelPerDatagram + " (" + ((double)this.totalCorrectedSamplesLost / (double)this.totalCorrectedSamplesAcquired * 100.0).ToString("0.000") + "%).";
                            if (this.usingCRC)
                                logMessage += " Reconstructed = " + (this.totalSamplesReconstructed / this.samplesPerChannelPerDatagram) + " (" + ((double)this.totalSamplesReconstructed / (double)this.totalCorrectedSamplesAcquired * 100.0).ToString("0.000") + "%)";
                            logMessage += " after " + this.consecutiveDatagramsAcquired + " consecutive packets.\r\n";
                            if (currentDataGram.HaveBacklogCount)
                                logMessage += "Backlog is " + this.currentDataGram.NumBackloggedSamples + " samples";

                            Program.AppendDiagnosticLogTextTimestamp(logMessage);
                        }
                        // The run of consecutive packets restarts after any reconstruction.
                        this.consecutiveDatagramsAcquired = 0;
                    }

                    int numBuffersWritten = 0;
                    while (this.crcBuffers.HaveRetrievableDatagram)
                    {

                        buf = this.crcBuffers.GetDatagram();
                        if (buf == null)
                            break;


                            // The header has to be re-read for each drained buffer, because
                            // StoreSingleDatagram2 reads the CRC flag, header size and timestamp
                            // from currentDataGram. A reconstructed buffer carries the artificial
                            // timestamp written by the reconstructor.
                            this.currentDataGram.ReadDataGramHeader(buf); //We need to read this in earlier to figure out the
                        numBuffersWritten += StoreSingleDatagram2(buf, this.currentDataGram.TimeStampSamples, boxIndex, boardRef, OversampleRate, true); //we are going to trust that this function acquires the current data gram correctly off the buffer, if it was allocated
                    }

                    return numBuffersWritten;
                }
                else
                {
                    return 0;
                }
            }
            else 
            {
                return StoreSingleDatagram2(buf, this.currentDataGram.TimeStampSamples, boxIndex, boardRef, OversampleRate, false);
            } 
        
        }


        //We can't use the timestamp in the header datagram because current datagram might be a reconstruction, which needs an artificial timestamp. 
        int StoreSingleDatagram2(byte[] buf, long timeStampSamples, int ephysBoxIndex, ADBoard boardRef, int OversampleRate, bool useCRC)
        {

            if (buf == null)
                return 0;
            //the below should never happen, but we'll leave it in there for defensive programming
            if (this.currentDataGram.IsCRCpacket)
                return 0;


            int startIndex = this.currentDataGram.HEADER_SIZE; 
            // Rejects a buffer too short for header plus 2 bytes times samples times channels. The
            // sum is done in long so it cannot overflow.
            if (startIndex < 0 || (long)startIndex + 2L * this.samplesPerChannelPerDatagram * this.numChannelsPerSubDevice > buf.Length)
                return 0;
            int numBuffersWritten = 0;

            #region checkForGapAndFillItWithDummyValuesIfNeeded

            int gapSamples = 0;

            if (this.lastCorrectedDatagramTimestamp >= 0)
            {
                // The expected next timestamp is the previous one plus one datagram of samples;
                // anything beyond that is missing samples per channel. Example: previous 1000, 10
                // samples per datagram, current 1030 gives a gap of 20 samples, which is two
                // datagrams.
                gapSamples = (int)(timeStampSamples - this.lastCorrectedDatagramTimestamp - this.samplesPerChannelPerDatagram);



                // Zero gap means exactly one datagram later. A negative value means a repeated or
                // earlier timestamp, which would corrupt the ordering of the metabuffers, so
                // acquisition stops.
                if (gapSamples < 0)
                    throw new System.Exception("JAGA buffer timestamp has gone backwards (or not incremented) from " + this.lastCorrectedDatagramTimestamp + " to " + this.currentDataGram.TimeStampSamples + ". Something is seriously wrong.");
                if (gapSamples > 0)
                {
                    this.totalCorrectedSamplesAcquired += gapSamples;
                    this.totalCorrectedSamplesLost += gapSamples;
                    this.cumulativeSamplesLostCurrentMinute += gapSamples;

                    // The gap must be written before this datagram's samples so the metabuffer
                    // stream stays in timestamp order. It starts at the first missing timestamp.
                    numBuffersWritten += this.WriteGapValues(gapSamples, this.lastCorrectedDatagramTimestamp + this.samplesPerChannelPerDatagram);


                    #region diagnostic
                    if (Preferences.Get(Preferences.PreferenceBoolean.VerboseDiagnosticMode))
                    {
                        string gapMessage = "JAGA acquisition gap " + (gapSamples / this.samplesPerChannelPerDatagram) + " packets. " +
                                            "Latest received packet " + (timeStampSamples / this.samplesPerChannelPerDatagram).ToString() + ". " +
                                            "Discarded by device (never sent) " + this.totalPacketsDiscardedByDevice + ". " +
                                            "Lost (not sent or not received) " + this.totalCorrectedSamplesLost / this.samplesPerChannelPerDatagram + " (" + ((double)this.totalCorrectedSamplesLost / (double)this.totalCorrectedSamplesAcquired * 100.0).ToString("0.000") + "%).";
                        if (useCRC)
                            gapMessage += " Reconstructed " + (this.totalSamplesReconstructed / this.samplesPerChannelPerDatagram) + " (" + ((double)this.totalSamplesReconstructed / (double)this.totalCorrectedSamplesAcquired * 100.0).ToString("0.000") + "%)";
                        gapMessage += " after " + this.consecutiveCorrectedDatagramsAcquired + " consecutive.";
                        if (currentDataGram.HaveBacklogCount)
                            gapMessage += "Backlog " + this.currentDataGram.NumBackloggedSamples + " samples";
                        if (this.echelonIndex > 0)
                            gapMessage += "Echelon device index (0 is master, 1 is slave) " + this.echelonIndex;
                        Program.AppendDiagnosticLogTextTimestamp(gapMessage);
                    }
                    #endregion

                    // Add markers to the stream at the start & end of the gap.
                    long startTimeTicks = (long)MasterClock.GetBoxTicksFromVirtualElapsedTicks(ephysBoxIndex, boardRef.GetAdjustedRealTicksFromSamplesAcquiredAfterLatestDaqStart(((timeStampSamples - gapSamples - ((double)this.currentDataGram.samples_per_second) * TIMESTAMP_LAG_IN_S) * OversampleRate)));
                    long endTimeTicks = (long)MasterClock.GetBoxTicksFromVirtualElapsedTicks(ephysBoxIndex, boardRef.GetAdjustedRealTicksFromSamplesAcquiredAfterLatestDaqStart(((timeStampSamples - 1 - ((double)this.currentDataGram.samples_per_second) * TIMESTAMP_LAG_IN_S) * OversampleRate)));

                    // Event codes differ for echelon index 0 and for every other index, so gaps
                    // from each device can be told apart in the event stream.
                    EventAggregatorPhys.ScriptsRef[ephysBoxIndex].RunEnvironment.PlxWriteEvent((short)(echelonIndex == 0 ? EVENTCODE_GAP_START_PRIMARY : EVENTCODE_GAP_START_SECONDARY), startTimeTicks);
                    EventAggregatorPhys.ScriptsRef[ephysBoxIndex].RunEnvironment.PlxWriteEvent((short)(echelonIndex == 0 ? EVENTCODE_GAP_END_PRIMARY : EVENTCODE_GAP_END_SECONDARY), endTimeTicks);

                    this.consecutiveDatagramsAcquired = 0;
                    this.consecutiveCorrectedDatagramsAcquired = 0;
                }
            }
            #endregion            
            
            int rawValue = 0;

            // The means are recomputed from this datagram alone. They must be cleared before the
            // sum, because WriteGapValues uses them for the next gap.
            for (int a = 0; a < this.numChannelsPerSubDevice; ++a)
                this.average[a] = 0;

            this.totalCorrectedSamplesAcquired += this.samplesPerChannelPerDatagram;
            this.consecutiveDatagramsAcquired += 1;
            this.consecutiveCorrectedDatagramsAcquired += 1;

            for (int j = this.samplesPerChannelPerDatagram * this.numChannelsPerSubDevice, i = 0; i < j; ++i)
            {
                // Each sample is two bytes, low byte first, stored unsigned; subtracting 1 << 15
                // centres it on zero, so bytes 0x00,0x80 give 0 and 0xFF,0xFF give 32767. Values
                // are interleaved by channel, so i % numChannelsPerSubDevice is the channel of
                // value i.
                rawValue = buf[startIndex++] + (buf[startIndex++] << 8) - (1 << 15); /*jaga values are 2 bytes, unsigned*/
                this.average[i % this.numChannelsPerSubDevice] += rawValue; //Dumb implementation of mean since this only happens when there is a backlog.
                //we want to compute the mean for each channel, thus sum up all samples for each channel and dont overflow/use too much memory, we use doubles not ints.
                //we do the divsion later (it's like global epctation of X)
                //Should be really only causing minimal delay.

                this.metaBufferSet[this.jagaWriteBufferIndex][this.writePositionIndex++] = rawValue;

                if (this.writePositionIndex >= this.numMetaBufferSamplesForAllChannels)
                {
                    // The metabuffer ends on sample (i / channels) of this datagram, so its first
                    // sample is that position plus one minus the metabuffer length. Example:
                    // timestamp 1000, metabuffer 256 samples per channel, filled at sample 9 of
                    // the packet gives 1000 + 9 + 1 - 256 = 754.
                    this.metaBufferInfo[this.jagaWriteBufferIndex].StartTimestamp = timeStampSamples + (i / this.numChannelsPerSubDevice) + 1 - this.MetabufferNumSamplesPerChannel;
                    if (this.echelonIndex > 0)
                    {
                        Program.AppendDiagnosticLogTextTimestamp("Finished metabuffer. Timestamp is " + (timeStampSamples - this.samplesPerChannelPerDatagram + (i / this.numChannelsPerSubDevice)));
                    }
                    this.incrementWriteBuffer();
                    ++numBuffersWritten;
                }
            }

            // Divides the per-channel sums by the samples per channel to turn them into means.
            for (int i = 0; i < numChannelsPerSubDevice; ++i)
                this.average[i] /= this.samplesPerChannelPerDatagram;

            // This check runs after the samples have already been written. The gap check above
            // rejects the same case earlier whenever a previous timestamp exists.
            if (timeStampSamples < this.lastCorrectedDatagramTimestamp) /*work out if timestamps have wrapped around (but this is surely too late anyway, since it will have written errors to the HD)*/
                throw new System.Exception("Timestamp has gone backwards. Something is seriously wrong.");
            this.lastCorrectedDatagramTimestamp = timeStampSamples;

            return numBuffersWritten;

        }



        /// <summary>
        /// Advances the ring of metabuffers. An exception is thrown once NUM_METABUFFERS completed
        /// buffers are waiting unread, since the next one would overwrite unread data. The check
        /// comes after the index moves and the next slot's info is cleared.
        /// </summary>
        private bool incrementWriteBuffer()
        {

            ++this.jagaWriteBufferIndex;
            this.writePositionIndex = 0;

            if (this.jagaWriteBufferIndex >= NUM_METABUFFERS)
                this.jagaWriteBufferIndex = 0;
            this.metaBufferInfo[this.jagaWriteBufferIndex].Init();

            if (this.numBuffersStored >= NUM_METABUFFERS)
                throw new System.Exception("JAGA data has overflowed metabuffer. CPU is seriously lagging.");

            ++this.numBuffersStored;
            return true;

        }

        private int WriteGapValues(int numSamples, long timestampSamples)
        {
            int numBuffersWritten = 0;
            for (int i = 0; i < numSamples; ++i)
            {
                for (int j = 0; j < numChannelsPerSubDevice; j++)
                {
                    // Gap samples are filled with each channel's mean over the most recently
                    // stored datagram, so a gap holds a flat level per channel rather than zeros.
                    // Before any datagram has been stored the means are zero.
                    this.metaBufferSet[jagaWriteBufferIndex][writePositionIndex++] = this.average[j];                
                }

                if (this.writePositionIndex >= this.numMetaBufferSamplesForAllChannels)
                    {
                        // Same start-time rule as for real data, counted from the first missing
                        // sample. Gap sample i is the last one written, so the metabuffer starts
                        // at timestampSamples + i + 1 minus its length.
                        this.metaBufferInfo[this.jagaWriteBufferIndex].StartTimestamp = timestampSamples + (i) + 1 - this.MetabufferNumSamplesPerChannel;
                        this.incrementWriteBuffer();
                    ++numBuffersWritten;
                }
                
            }
            return numBuffersWritten;
        }
        
        /// <summary>
        /// Returns the oldest completed metabuffer, or null with timestamp 0 when none is complete.
        /// The array returned is the live ring slot, and it is refilled once the writer wraps
        /// around to it.
        /// </summary>
        public double[] GetBuffer(out long timestampInSamples) 
        {
            if (this.numBuffersStored == 0)
            {
                timestampInSamples = 0;
                return null;
            }

            // This frees the slot before the caller has read it, so a consumer must copy the data
            // before the writer laps it.
            --this.numBuffersStored;
            
            //important implementation limitation: can only get buffer after full jagaData finished, and if buffer gets emptied then previous max buffer size must have been surpassed
            timestampInSamples = this.metaBufferInfo[this.jagaReadBufferIndex].StartTimestamp;
            double[] bufToReturn = this.metaBufferSet[this.jagaReadBufferIndex];
                                    

            ++this.jagaReadBufferIndex;
            if (this.jagaReadBufferIndex >= NUM_METABUFFERS)
                this.jagaReadBufferIndex = 0;

            return bufToReturn;
        }


        private class MetaBufferInfo
        {
            public long StartTimestamp;

            public void Init()
            {
                this.StartTimestamp = 0;
            }
        }

        /// <summary>
        /// Buffer to process CRC packets to see if any data packets are missing
        /// </summary>
        private class CRC_reconstructor
        {
            // Constant for the period of UDP packet that a CRC packet is a bitwise xor of, does not include the CRC packet itself
            public readonly int crcPeriod;

            // Contains x number of buffers equal to crcPeriod + 2 (to account for the 
            // CRC packet and the packet beyond that we haven't received after the period expires)
            // two extra for the pointers to start and end of discarded
            private readonly byte[][] buffers;
            // Captures whether we have the datagram that begins the buffer at that index.
            private readonly bool[] haveDatagram;

            // Next index to write a packet to
            private int nextWriteIndex = 0;
            // Index of the element in the queue that is chronologically oldest
            private int oldestElementIndex = 0;

            private DataGramHeader cachedDatagram;

            // Number of datagrams currently being stored in the crc buffer
            public int numRetrievableDatagrams = 0;
            public bool HaveRetrievableDatagram
            {
                get
                {
                    return this.numRetrievableDatagrams > 0;
                }
            }

            public int numDatagramsStored { get; private set; }

            private long lastDatagramNum = -1;

            public CRC_reconstructor(int _crcPeriod)
            {
                this.crcPeriod = _crcPeriod;

                // Two slots more than the period, so that a full period plus the CRC placeholder
                // and one more packet fit before isFull refuses writes.
                int numBuffers = this.crcPeriod + 2;
                this.buffers = new byte[numBuffers][];
                this.haveDatagram = new bool[numBuffers];
                for (int i = 0; i < numBuffers; ++i)
                    this.buffers[i] = new byte[DATAGRAM_LENGTH_IN_BYTES];
            }

            public void ResetAcquisition()
            {
                this.nextWriteIndex = 0;
                this.oldestElementIndex = 0;
                this.numDatagramsStored = 0;
                this.numRetrievableDatagrams = 0;
                this.cachedDatagram = null;
                this.lastDatagramNum = -1;
            }

            public bool storeDatagramForCRC(DataGramHeader dg, byte[] buf, int ephysBoxIndex, ADBoard boardRef, long totalRawSamplesAcquired, out int datagramsReconstructed, int backlogSamples, ref long consecutiveDatagramsAcquired, int OversampleRate)
            {

                datagramsReconstructed = 0;
                if (!dg.IsCRCpacket)
                {
                    // We don't have a cached datagram, so cache this one
                    if (this.cachedDatagram == null)
                    {
                        this.cachedDatagram = dg.MakeCopy();
                    }
                    // Datagram numbers come from timestamps divided by the packet size of the
                    // first cached header, so consecutive packets differ by exactly 1.
                    long currentDatagramNum = dg.TimeStampSamples / this.cachedDatagram.NumSamplesPerPacket;
                    // If this is the first data packet we've received, there's nothing to do
                    if (this.lastDatagramNum < 0)
                    {
                        this.lastDatagramNum = currentDatagramNum;
                        this.addDatagram(true, buf);
                        return false;
                    }
                    int datagramNumStep = (int)(currentDatagramNum - this.lastDatagramNum);
                    this.lastDatagramNum = currentDatagramNum;
                    // No missing datagram, so nothing to do
                    if (datagramNumStep == 1)
                    {
                        this.addDatagram(true, buf);
                        if (this.numDatagramsStored > this.crcPeriod)
                        {
                            // Have enough datagrams stored to get one while keeping a full crc period in the buffer            
                            this.numRetrievableDatagrams = this.numDatagramsStored - 1;
                            if (Preferences.Get(Preferences.PreferenceBoolean.VerboseDiagnosticMode))
                            {
                                Program.AppendDiagnosticLogTextTimestamp("Missing CRC packet at " + this.lastDatagramNum + ", backlog is " + backlogSamples + " samples" + "\r\n");
                            }
                            return true;
                        }
                        return false;
                    }
                    // A missing datagram, but we can account for it
                    else if (datagramNumStep == 2)
                    {
                        // Add a null datagram
                        this.addDatagram(false, null);
                        // Add the real datagrm
                        this.addDatagram(true, buf);
                        if (this.numDatagramsStored > this.crcPeriod)
                        {
                            // Have enough datagrams stored to get one while keeping a full crc period in the buffer            
                            this.numRetrievableDatagrams = this.numDatagramsStored - 1;
                            return true;
                        }
                        return false;
                    }
                    // Too many missing datagrams, cannot process anything.
                    // Return all data packets we have stored, and restart the buffer
                    else
                    {
                        // With a gap of three or more, or a repeated number, everything held is
                        // released unrepaired and the new packet starts a fresh run. The missing
                        // span is filled later as a gap.
                        this.numRetrievableDatagrams = this.numDatagramsStored;
                        this.addDatagram(true, buf);
                        return true;
                    }
                }
                // Statements for CRC packet
                else
                {
                    // Failed earlier reconstructions, so just return.
                    // We have to have at least one datagram in the buffer or the logic below won't work
                    if (this.cachedDatagram == null || this.lastDatagramNum < 0)
                    {
                        return false;
                    }
                    long currentDatagramNum = dg.TimeStampSamples / this.cachedDatagram.NumSamplesPerPacket;
                    int datagramNumStep = (int)(currentDatagramNum - this.lastDatagramNum);
                    this.lastDatagramNum = currentDatagramNum;
                    // This is the CRC packet
                    if (datagramNumStep == 1)
                    {
                        // The CRC packet takes a slot with no data, so the next period's slots
                        // start after it. GetDatagram skips slots that have no data.
                        this.addDatagram(false, null);
                    }
                    //  We missed more datagrams than either the CRC period or the number of datagrams we
                    // have stored in the buffer.  This indicates an error
                    else if (datagramNumStep > 1)
                    {
                        // Missing packets before the CRC packet make repair impossible, so
                        // everything held is released.
                        this.numRetrievableDatagrams = this.numDatagramsStored;
                        return true;
                    }

                    if (this.numDatagramsStored >= this.crcPeriod)
                    {
                        int missingIndex = this.getMissingDatagramIndex();
                        if (missingIndex >= 0)
                        {
                            datagramsReconstructed = this.reconstructMissingDatagram(buf, missingIndex);
                            if (datagramsReconstructed > 0) //report stuff about this reconstruction
                            {
                                int finalDatagramIndex = this.GetRelativeOffset(missingIndex);
                                // GetRelativeOffset gives how many slots the rebuilt datagram lies
                                // before the newest entry, which is the CRC placeholder. Its
                                // timestamp is the CRC timestamp minus that many packets.
                                long timestamp = dg.TimeStampSamples - (finalDatagramIndex * this.cachedDatagram.NumSamplesPerPacket);
                                // The rebuilt header is the cached header with only the USING_TTL
                                // bit kept in its mode word and the new timestamp. This replaces
                                // the XOR of the headers, which is not meaningful.
                                this.cachedDatagram.mode_word &= DataGramHeader.GetModeWord(DataGramHeader.ModeBit.TTL_RECORDING); // Get rid of every bit in mode word except for USING_TTL
                                this.cachedDatagram.TimeStampSamples = timestamp;
                                DataGramHeader.CopyDataGramHeader(this.buffers[missingIndex], this.cachedDatagram);
                                double virtualElapsedTicks = totalRawSamplesAcquired - ((finalDatagramIndex + datagramsReconstructed) * this.cachedDatagram.NumSamplesPerPacket) - ((double)dg.samples_per_second) * TIMESTAMP_LAG_IN_S;
                                long startTimeTicks = (long)MasterClock.GetBoxTicksFromVirtualElapsedTicks(ephysBoxIndex, boardRef.GetAdjustedRealTicksFromSamplesAcquiredAfterLatestDaqStart(virtualElapsedTicks * OversampleRate));
                                long endTimeTicks = (long)MasterClock.GetBoxTicksFromVirtualElapsedTicks(ephysBoxIndex, boardRef.GetAdjustedRealTicksFromSamplesAcquiredAfterLatestDaqStart((virtualElapsedTicks + this.cachedDatagram.NumSamplesPerPacket) * OversampleRate));
                                Program.AppendDiagnosticLogTextTimestamp("Reconstructed " + datagramsReconstructed + " datagram(s) using CRC packet " + this.lastDatagramNum + " after " + consecutiveDatagramsAcquired + " consecutive packets acquired. Timestamp of reconstructed packet is " + timestamp + "\r\n");
                                if (dg.HaveBacklogCount)
                                    Program.AppendDiagnosticLogTextTimestamp("Backlog is " + dg.NumBackloggedSamples + " samples");
                                EventAggregatorPhys.ScriptsRef[ephysBoxIndex].RunEnvironment.PlxWriteEvent(EVENTCODE_CRC_RECONSTRUCTION_START, startTimeTicks);
                                EventAggregatorPhys.ScriptsRef[ephysBoxIndex].RunEnvironment.PlxWriteEvent(EVENTCODE_CRC_RECONSTRUCTION_END, endTimeTicks);
                            }
                        }
                    }
                    // After a CRC packet, every stored datagram can be released, including a
                    // rebuilt one.
                    this.numRetrievableDatagrams = this.numDatagramsStored;
                    return true;
                }
            }

            /// <summary>
            /// Full means every slot is in use. addDatagram then drops the packet without telling
            /// the caller.
            /// </summary>
            private bool isFull()
            {
                return this.numDatagramsStored >= this.buffers.Length;
            }

            private bool addDatagram(bool exists, byte[] buf)
            {
                // Too many datagrams, more have to be removed first. return false
                if (this.isFull())
                {
                    return false;
                }

                // Write datagram to the buffer if it exists
                if (exists)
                {
                    Buffer.BlockCopy(buf, 0, this.buffers[this.nextWriteIndex], 0, Math.Min(buf.Length, this.buffers[this.nextWriteIndex].Length));
                    this.haveDatagram[this.nextWriteIndex] = true;
                }
                else
                {
                    this.haveDatagram[this.nextWriteIndex] = false;
                }
                // Move pointers, iterate number of datagrams
                this.nextWriteIndex = (this.nextWriteIndex + 1) % this.buffers.Length;
                ++this.numDatagramsStored;

                return true;
            }

            public byte[] GetDatagram()
            {
                byte[] retBuffer;
                bool haveDatagram;
                do
                {
                    // Stops at the retrievable limit even if stored entries remain, so datagrams
                    // that are still needed for the next period stay in the ring.
                    if (this.numDatagramsStored <= 0 || numRetrievableDatagrams <= 0)
                        return null;

                    retBuffer = this.buffers[this.oldestElementIndex];
                    haveDatagram = this.haveDatagram[this.oldestElementIndex];
                    this.oldestElementIndex = (this.oldestElementIndex + 1) % this.buffers.Length;
                    --this.numDatagramsStored;
                    --this.numRetrievableDatagrams;
                } while (haveDatagram == false); // Returns the datagram that we've stored
                return retBuffer;
            }

            private int getMissingDatagramIndex()
            {
                if (this.numDatagramsStored < this.crcPeriod)
                {
                    if (Preferences.Get(Preferences.PreferenceBoolean.VerboseDiagnosticMode))
                    {
                        Program.AppendDiagnosticLogTextTimestamp("CRC buffer was received, but we only have " + this.numDatagramsStored + " packets, not enough to check\r\n");
                    }
                    return -1;
                }
                // Getting index of the beginning of the crc buffer.
                // Both modulo operations are to handle if we wrap around the end of the buffers array
                int index = (this.nextWriteIndex + this.buffers.Length - this.crcPeriod) % this.buffers.Length;
                int numMissingPackets = 0;
                // -1 indicates outside array range
                int missingPacketIndex = -1;
                for (int i = 0; i < this.crcPeriod; ++i)
                {
                    if (this.haveDatagram[index] == false)
                    {
                        ++numMissingPackets;
                        missingPacketIndex = index;

                    }
                    index = (index + 1) % this.buffers.Length;
                }
                // Returns the slot index when exactly one datagram is missing. It returns -1 when
                // none is missing or too few are stored, and -2 when two or more are missing.
                if (numMissingPackets == 1)
                    return missingPacketIndex;
                else if (numMissingPackets == 0)
                    return -1;
                else
                {
                    if (Preferences.Get(Preferences.PreferenceBoolean.VerboseDiagnosticMode))
                    {
                        Program.AppendDiagnosticLogTextTimestamp("CRC arrived, but there are " + numMissingPackets + " missing packets. Can't reconstruct.\r\n");
                    }
                    return -2;
                }
                    
            }

            /// <summary>
            /// Given a CRC packet and a singley missing packet, this reconstructs the missing datagram in the buffers
            /// array
            /// </summary>
            /// <param name="buf">CRC packet</param>
            /// <param name="missingPacketIndex">Index of the missing datagram in the buffers array</param>
            private int reconstructMissingDatagram(byte[] buf, int missingPacketIndex)
            {
                // Not enough data packets stored to reconstruct
				if (this.numDatagramsStored < this.crcPeriod)
                {
                    return 0;
                }

                // Note that the headers get reconstructed from the data as well, then replaced outside 
                // this function
                int length = Math.Min(buf.Length, DATAGRAM_LENGTH_IN_BYTES);
                for (int i = 0; i < length; ++i)
                {
                    // Start with CRC byte
                    byte byteValue = buf[i];


                    // Change starting point in the buffer based on starting point of the crc period (can vary)
                    int index = (this.nextWriteIndex + this.buffers.Length - this.crcPeriod) % this.buffers.Length;

                    // XOR together CRC packet and all datagrams in the CRC period 
                    for (int j = 0; j < this.crcPeriod; ++j)
                    {
                        if (index != missingPacketIndex)
                            byteValue ^= this.buffers[index][i];
                        index = (index + 1) % this.buffers.Length;
                    }

                    // The XOR of the CRC packet with every present datagram in the period leaves
                    // the bytes of the one missing datagram. Its header bytes are overwritten
                    // afterwards by the caller.
                    this.buffers[missingPacketIndex][i] = byteValue;
                }
                this.haveDatagram[missingPacketIndex] = true;

                return 1;
            }

            /// <summary>
            /// Returns i as an offset of the nextWriteIndex from the end
            /// </summary>
            /// <param name="i">index to convert</param>
            /// <returns></returns>
            private int GetRelativeOffset(int i)
            {
                // Converts a ring index into a distance back from the newest entry, which sits at
                // nextWriteIndex - 1. Example: 10 slots, next write 2, index 8 gives 2 - (8 - 10)
                // - 1 = 3.
                if (i >= this.nextWriteIndex)
                    i -= this.buffers.Length;

                return this.nextWriteIndex - i - 1;
            }

            /// <summary>
            /// Given a CRC packet, this will verify that all data packets necessary to verify it are stored in
            /// the data buffer, and will return true if the crc passes, false otherwise
            /// </summary>
            /// <param name="buf">CRC packet</param>
            private bool verifyCRC(byte[] buf)
            {
                if (this.numDatagramsStored < this.crcPeriod)
                {
                    return false;
                }

                bool validatedCRC = true;
                int length = Math.Min(buf.Length, DATAGRAM_LENGTH_IN_BYTES);
                // The comparison starts at byte 2, so the first two bytes are not checked.
                for (int i = 2; i < length; ++i)
                {
                    byte byteValue = 0;

                    // Change starting point in the buffer based on starting point of the crc period (can vary)
                    int index = (this.nextWriteIndex + this.buffers.Length - this.crcPeriod) % this.buffers.Length;

                    // XOR together all stored datagrams
                    for (int j = 0; j < this.crcPeriod; ++j)
                    {
                        byteValue ^= this.buffers[index][i];
                        index = (index + 1) % this.buffers.Length;
                    }
                    if (byteValue != buf[i])
                    {
                        validatedCRC = false;
                        break;
                    }
                }
                if (!validatedCRC && Preferences.Get(Preferences.PreferenceBoolean.VerboseDiagnosticMode))
                {
                    Program.AppendDiagnosticLogTextTimestamp("CRC check failed.\r\n");
                }
                return validatedCRC;
            }
        }
    }
}
