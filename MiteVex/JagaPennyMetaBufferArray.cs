using System;

namespace MiteVex
{
    /// <summary>
    /// Collects the samples of JAGA Penny USB transfers into a ring of metabuffers, one read buffer
    /// each, as JagaMetaBufferArray does for JAGA16 datagrams. Samples are 16-bit big-endian
    /// offset binary with the channels interleaved. The EEG version sends bare samples. The
    /// 4-channel firmware sends frames: a 16-byte header (C8 FA 23 F9 twice, a big-endian 16-bit
    /// frame counter, the frame's sample bytes, the big-endian 16-bit sample rate, 3 spare bytes),
    /// then the frame's samples.
    /// </summary>
    class JagaPennyMetaBufferArray
    {
        private const int NUM_METABUFFERS = 400; //capacity in terms of metabuffers
        private const int HEADER_SIZE = 16;
        private const short EVENTCODE_GAP_START = (short)ClassLibraryShared.EventNameListClass.DefaultEvents.DATA_GAP_START;
        private const short EVENTCODE_GAP_END = (short)ClassLibraryShared.EventNameListClass.DefaultEvents.DATA_GAP_END;

        public readonly int numChannels;
        private readonly int samplesPerChanPerBuffer;
        private readonly JagaPennyDescriptor descriptor;
        private readonly object metaBufferLock = new object();

        #region Metabuffers
        private readonly double[][] metaBufferSet;
        private readonly long[] metaBufferStartTimestamp;
        private readonly bool[] metaBufferIsRestart;

        private int writeBufferIndex = 0;
        private int writePositionIndex = 0;
        private int numBuffersStored = 0;
        private int readBufferIndex = 0;
        private bool nextBufferIsRestart = false;
        private bool stopped = false;
        #endregion

        #region Read in/out statistics
        /// <summary>
        /// Samples per channel received from the device.
        /// </summary>
        public long TotalRawSamplesAcquiredPerChannel { get; private set; }
        /// <summary>
        /// Samples per channel stored since the stream (re)started, received or filled in for lost frames.
        /// </summary>
        public long totalCorrectedSamplesAcquiredPerChannel = 0;
        public long totalCorrectedSamplesLost = 0;
        public long cumulativeSamplesLostInstantaneous = 0;

        private readonly double[] average;
        private int lastFrameCounter = -1;
        #endregion

        public JagaPennyMetaBufferArray(int samplesPerChanPerBuffer, int numChannels, JagaPennyDescriptor jagaPennyDescriptor)
        {
            this.samplesPerChanPerBuffer = samplesPerChanPerBuffer;
            this.numChannels = numChannels;
            this.descriptor = jagaPennyDescriptor;

            this.metaBufferSet = new double[NUM_METABUFFERS][];
            for (int a = 0; a < NUM_METABUFFERS; ++a)
                this.metaBufferSet[a] = new double[samplesPerChanPerBuffer * numChannels];
            this.metaBufferStartTimestamp = new long[NUM_METABUFFERS];
            this.metaBufferIsRestart = new bool[NUM_METABUFFERS];
            this.average = new double[numChannels];
        }

        /// <summary>
        /// True when the 4 bytes at index are one half of the frame header's sync pattern.
        /// </summary>
        public static bool MatchHeader2(byte[] buf, int index)
        {
            return index >= 0 && index + 3 < buf.Length
                && buf[index] == 0xC8 && buf[index + 1] == 0xFA && buf[index + 2] == 0x23 && buf[index + 3] == 0xF9;
        }

        /// <summary>
        /// Later transfers are refused (the store calls return -1).
        /// </summary>
        public void StopAcquisition()
        {
            this.stopped = true;
        }

        /// <summary>
        /// Stores the whole samples of a headerless EEG-version transfer; returns the number of
        /// metabuffers completed, or -1 after StopAcquisition.
        /// </summary>
        public int StoreSingleTransferEEG_version(byte[] buf, int boxIndex, ADBoard boardRef, int oversampleRate, int transferred)
        {
            if (this.stopped)
                return -1;
            return this.StoreSamples(buf, 0, Math.Min(transferred, buf.Length) / (this.numChannels * this.descriptor.PENNY_BYTES_PER_SAMPLE));
        }

        /// <summary>
        /// Stores every whole frame of a 4-channel-firmware transfer. Frames missing by the counter
        /// are filled with each channel's mean over the previous frame; a jump of more than a
        /// second (or backwards) restarts the stream instead. header2pos is where the last frame's
        /// samples begin, 0 when the transfer held no header. Returns the number of metabuffers
        /// completed, or -1 after StopAcquisition.
        /// </summary>
        public int StoreSingleTransferNewPennyVersion(byte[] buf, int boxIndex, ADBoard boardRef, int oversampleRate, int samplesPerFrame, int transferred, out int header2pos)
        {
            header2pos = 0;
            if (this.stopped)
                return -1;

            int frameBytes = samplesPerFrame * this.numChannels * this.descriptor.PENNY_BYTES_PER_SAMPLE;
            int end = Math.Min(transferred, buf.Length);
            int numBuffersWritten = 0;
            for (int pos = 0; pos + HEADER_SIZE + frameBytes <= end; ++pos)
            {
                if (!MatchHeader2(buf, pos) || !MatchHeader2(buf, pos + 4))
                    continue;

                int frameCounter = (buf[pos + 8] << 8) + buf[pos + 9];
                if (this.lastFrameCounter >= 0)
                {
                    // The counter is 16 bits, so a repeated or earlier frame reads as a jump of
                    // nearly 65536 frames.
                    int missingFrames = (frameCounter - this.lastFrameCounter - 1) & 0xFFFF;
                    if (missingFrames > this.descriptor.SampleRate / samplesPerFrame)
                        this.RestartStream();
                    else if (missingFrames > 0)
                        numBuffersWritten += this.WriteGapValues(missingFrames * samplesPerFrame, boxIndex, boardRef, oversampleRate);
                }
                this.lastFrameCounter = frameCounter;

                header2pos = pos + HEADER_SIZE;
                numBuffersWritten += this.StoreSamples(buf, header2pos, samplesPerFrame);
                pos += HEADER_SIZE + frameBytes - 1;
            }
            return numBuffersWritten;
        }

        private int StoreSamples(byte[] buf, int startIndex, int numSamples)
        {
            int numBuffersWritten = 0;
            if (numSamples <= 0)
                return 0;

            // As in JagaMetaBufferArray, the means that fill a later gap come from the latest data alone.
            for (int a = 0; a < this.numChannels; ++a)
                this.average[a] = 0;

            for (int i = 0; i < numSamples; ++i)
            {
                for (int ch = 0; ch < this.numChannels; ++ch)
                {
                    double rawValue = (buf[startIndex] << 8) + buf[startIndex + 1] - (1 << 15);
                    startIndex += 2;
                    this.average[ch] += rawValue;
                    this.metaBufferSet[this.writeBufferIndex][this.writePositionIndex++] = rawValue;
                }
                numBuffersWritten += this.FinishSample();
            }

            for (int a = 0; a < this.numChannels; ++a)
                this.average[a] /= numSamples;
            this.TotalRawSamplesAcquiredPerChannel += numSamples;
            return numBuffersWritten;
        }

        private int WriteGapValues(int numSamples, int boxIndex, ADBoard boardRef, int oversampleRate)
        {
            // Mark the gap in the stream as JagaMetaBufferArray does, moved back by the radio delay.
            double gapStart = this.totalCorrectedSamplesAcquiredPerChannel - this.descriptor.SampleRate * DAQ_JAGA_Penny.WIFI_DELAY_SECONDS;
            long startTimeTicks = (long)MasterClock.GetBoxTicksFromVirtualElapsedTicks(boxIndex, boardRef.GetAdjustedRealTicksFromSamplesAcquiredAfterLatestDaqStart(gapStart * oversampleRate));
            long endTimeTicks = (long)MasterClock.GetBoxTicksFromVirtualElapsedTicks(boxIndex, boardRef.GetAdjustedRealTicksFromSamplesAcquiredAfterLatestDaqStart((gapStart + numSamples - 1) * oversampleRate));
            EventAggregatorPhys.ScriptsRef[boxIndex].RunEnvironment.PlxWriteEvent(EVENTCODE_GAP_START, startTimeTicks);
            EventAggregatorPhys.ScriptsRef[boxIndex].RunEnvironment.PlxWriteEvent(EVENTCODE_GAP_END, endTimeTicks);

            this.totalCorrectedSamplesLost += numSamples;
            this.cumulativeSamplesLostInstantaneous += numSamples;
            if (Preferences.Get(Preferences.PreferenceBoolean.VerboseDiagnosticMode))
                Program.AppendDiagnosticLogTextTimestamp("JAGA Penny acquisition gap of " + numSamples + " samples. Lost so far " + this.totalCorrectedSamplesLost + " (" + (this.GetDataLossRate(false) * 100.0).ToString("0.000") + "%).");

            int numBuffersWritten = 0;
            for (int i = 0; i < numSamples; ++i)
            {
                for (int ch = 0; ch < this.numChannels; ++ch)
                    this.metaBufferSet[this.writeBufferIndex][this.writePositionIndex++] = this.average[ch];
                numBuffersWritten += this.FinishSample();
            }
            return numBuffersWritten;
        }

        /// <summary>
        /// Counts one sample of every channel written; returns 1 when that completed the metabuffer.
        /// </summary>
        private int FinishSample()
        {
            ++this.totalCorrectedSamplesAcquiredPerChannel;
            if (this.writePositionIndex < this.metaBufferSet[this.writeBufferIndex].Length)
                return 0;

            lock (this.metaBufferLock)
            {
                this.metaBufferStartTimestamp[this.writeBufferIndex] = this.totalCorrectedSamplesAcquiredPerChannel - this.samplesPerChanPerBuffer;
                this.metaBufferIsRestart[this.writeBufferIndex] = this.nextBufferIsRestart;
                this.nextBufferIsRestart = false;
                if (this.numBuffersStored >= NUM_METABUFFERS)
                    throw new System.Exception("JAGA Penny data has overflowed metabuffer. CPU is seriously lagging.");
                ++this.numBuffersStored;
                this.writeBufferIndex = (this.writeBufferIndex + 1) % NUM_METABUFFERS;
                this.writePositionIndex = 0;
            }
            return 1;
        }

        /// <summary>
        /// Drops the unfinished metabuffer and counts samples from zero again; the next metabuffer
        /// is a restart buffer, after which the board sets its time origin anew.
        /// </summary>
        private void RestartStream()
        {
            Program.AppendDiagnosticLogTextTimestamp("JAGA Penny frame counter jumped from " + this.lastFrameCounter + "; restarting the stream.");
            this.writePositionIndex = 0;
            this.totalCorrectedSamplesAcquiredPerChannel = 0;
            this.nextBufferIsRestart = true;
        }

        /// <summary>
        /// Returns the oldest completed metabuffer (the live ring slot), or null with timestamp 0
        /// when none is complete. isRestartBuffer tells whether it begins a restarted stream.
        /// </summary>
        public double[] GetBuffer(out long timestampInSamples, out bool isRestartBuffer)
        {
            lock (this.metaBufferLock)
            {
                if (this.numBuffersStored == 0)
                {
                    timestampInSamples = 0;
                    isRestartBuffer = false;
                    return null;
                }

                --this.numBuffersStored;
                timestampInSamples = this.metaBufferStartTimestamp[this.readBufferIndex];
                isRestartBuffer = this.metaBufferIsRestart[this.readBufferIndex];
                double[] bufToReturn = this.metaBufferSet[this.readBufferIndex];
                this.readBufferIndex = (this.readBufferIndex + 1) % NUM_METABUFFERS;
                return bufToReturn;
            }
        }

        public bool IsNextBufferRestartBuffer()
        {
            lock (this.metaBufferLock)
            {
                return this.numBuffersStored > 0 && this.metaBufferIsRestart[this.readBufferIndex];
            }
        }

        /// <summary>
        /// Samples lost as a fraction of samples sent: overall, or (instantaneous) in the current
        /// 30-second window so far.
        /// </summary>
        public double GetDataLossRate(bool instantaneous)
        {
            if (instantaneous)
                return this.descriptor.SampleRate > 0 ? this.cumulativeSamplesLostInstantaneous / (this.descriptor.SampleRate * 30) : 0;
            long total = this.TotalRawSamplesAcquiredPerChannel + this.totalCorrectedSamplesLost;
            return total > 0 ? (double)this.totalCorrectedSamplesLost / total : 0;
        }
    }
}
