/*
 * Reads JAGA .dat recordings into the shared EphysDataArray structures. In these files each stored
 * packet is an 8-byte value (read as a double by DatFileHeader), then a little-endian datagram
 * header, then interleaved 16-bit samples and, optionally, digital-line bytes.
 * ReadDisplayAllHeaders opens the file, lets DatFileHeader sample the first packets for channel
 * count and AD frequency, and sets up two gap event channels and one continuous header per
 * channel. It then calls ScanData over the whole file. ScanData walks the packets from dataStart,
 * and for each one ReadDataBlockHeader fills tmpReadDataBlockHeader, the dgh mode word and the
 * per-packet channel and sample counts that ScanData then consumes. ScanData turns timestamp jumps
 * into gap events and decodes samples into per-channel blocks, while DataGramHeader decodes and
 * encodes bare datagram headers.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using ClassLibraryShared;
using Label = System.Windows.Forms.Label;

// ReSharper disable InconsistentNaming
// ReSharper disable ArrangeObjectCreationWhenTypeNotEvident

namespace ClassLibraryShared
{
    
    /*
    
    This class supports JAGA data files
    
    */
    
    
    public class DataJAGA_Dat : DataStructuresBase
    {
        /// <summary>
        /// Channel count of the last non-CRC packet. It is kept across calls because a CRC packet's
        /// channels field holds the CRC period instead, so a CRC packet's body length is computed
        /// from this value and the next one.
        /// </summary>
        private short numChansMostRecentDataBlock;
        /// <summary>
        /// Samples per channel in the last non-CRC packet, set from the channel count by the switch
        /// in ReadDataBlockHeader.
        /// </summary>
        private short numSamplesMostRecentDataBlock;
        /// <summary>
        /// Raw mode word of the most recent packet, tested by HasModeBit. It is a signed short, so
        /// bit 15 makes it negative, but the int promotion sign-extends and the mask test still
        /// sees that bit.
        /// </summary>
        private short mostRecentDataBlockModeWord;
        public const double WIFI_DELAY_SECONDS = .0041;
        /// <summary>
        /// Format codes compared against the low byte of the packet's format field; format 3 is
        /// tested as a literal throughout.
        /// </summary>
        public const int JAGA_FORMAT_STANDARD = 0;
        public const int JAGA_FORMAT_CRC = 1; // This format adds a uint16_t of CRC16 onto the end of the datagram.
        public const int JAGA_FORMAT_CRC_EXTENDED = 2; // This format adds a uint16_t (sample_number) followed by a uint16_t of CRC16 onto the end of the datagram.
        /// <summary>
        /// Bit positions in the mode word: 1 &lt;&lt; 15 is 0x8000, 14 gives 0x4000, 13 gives
        /// 0x2000 and 12 gives 0x1000, the same masks DataGramHeader tests.
        /// </summary>
        enum ModeBit : int {
            USING_TTL = 15,
            IS_CRC = 14,
            HAS_BACKLOG_INFO = 13,
            HAS_DISCARDED_INFO = 12
            }
        /// <summary>
        /// Re-entrancy count for ScanData: while it is above zero, a nested call returns
        /// ScanUnnecessary, and the finally block in ScanData decrements it.
        /// </summary>
        private int entries;
        /// <summary>
        /// Scratch header whose mode_word alone is refreshed by ReadDataBlockHeader, so IsCRCpacket
        /// always reflects the packet just read.
        /// </summary>
        private readonly DataGramHeader dgh = new DataGramHeader();
        /// <summary>
        /// Samples per channel per packet, the same table the switches below encode; 16×43 and 8×86
        /// give 688 samples per packet, and 4×125, 2×250 and 1×500 give 500.
        /// </summary>
        public static readonly Dictionary<ushort, ushort> NSAMPLES_PER_CHAN_LUT
            = new Dictionary<ushort, ushort>() { { 1, 500 }, { 2, 250 }, { 4, 125 }, { 8, 86 }, { 16, 43} };
        
        /*
        
        Description of JAGA packet format:
        2 : format
        2 : channels
            If an packet includes a request for CRC, then channels is the CRC period instead of the number of channels
        2 : mode_word
        2 : samples_per_second
        2 : elapsed_seconds
        2 : sequence_number
        2 : diagnostic
            If format =3, diag doesn't exist and we are missing 2 bytes so "diagnostic" doesn't exist

            For format =3 the header layout is:
            2 : format
            2 : channels
            2 diag
            could be assigned 0, but is assigned other values if the source files were initially saved in different formats
        2  : first word of waveform data
        2  : second word of waveform data

        */

        
        public DataJAGA_Dat(RichTextBox rtbDataText)
        {
            // ScanData prints block listings into this box and refreshes it at the end of a scan.
            rtbData = rtbDataText;
            // Placeholder header until ReadDisplayAllHeaders reads the real one from the file.
            CurrentReadHeader = new DatFileHeader();
        }

        /// <summary>
        /// Tests one flag of the latest mode word; for example, USING_TTL checks 1 &lt;&lt; 15, so
        /// a mode word of 0x8010 returns true.
        /// </summary>
        bool HasModeBit(ModeBit bit)
        {
            return ((mostRecentDataBlockModeWord & (1 << (int)bit)) > 0);
        }

        /// <summary>
        /// Reads one stored packet's header at the current stream position and records its channel
        /// count, sample count and timestamp in tmpReadDataBlockHeader. A CRC packet has its body
        /// skipped here and returns true without touching tmpReadDataBlockHeader; ScanData tells
        /// the two cases apart through dgh.IsCRCpacket. Returns false when the packet disagrees
        /// with the file header or the read throws, which ends the scan.
        /// </summary>
        public override bool ReadDataBlockHeader()
        {
            byte[] a;
            int format;

            try
            {
                // 20 bytes are the 8-byte prefix plus the 12-byte datagram header, so datagram
                // offset n is a[8 + n]; a short read at the end of the file makes the indexing
                // below throw, and the catch turns that into false.
                a = br.ReadBytes(20);

                format = a[8];

                // Little-endian 16-bit mode word from datagram offsets 4 and 5.
                mostRecentDataBlockModeWord = (short)((a[13] << 8) + a[12]);
                dgh.mode_word = (ushort) mostRecentDataBlockModeWord;

                if (dgh.IsCRCpacket)
                {
                    // A CRC packet's body is skipped using the previous data packet's geometry,
                    // e.g. 16 channels × 43 samples × 2 bytes = 1376 bytes, plus 2 more in the
                    // extended format for its trailing word.
                    br.ReadBytes(numChansMostRecentDataBlock * numSamplesMostRecentDataBlock * 2 + ((format == JAGA_FORMAT_CRC_EXTENDED) ? 2 : 0));
                    return true;
                }

                // Formats below 3 store channels as a 16-bit field at datagram offset 2 (a[10]);
                // format 3 stores it as a single byte at offset 1 (a[9]).
                if (format < 3)
                {
                    numChansMostRecentDataBlock = a[10];
                }
                else
                {
                    numChansMostRecentDataBlock = a[9];
                }

                // The samples_per_second field, which is later compared against the file header's
                // AD frequency.
                int serialADfrequency = (a[15] << 8) + a[14];
                int elapsed_seconds = (a[17] << 8) + a[16];
                int seq_num = (a[19] << 8) + a[18];

                if (format == JAGA_FORMAT_CRC_EXTENDED)
                {
                    // The extended format places a 16-bit diagnostic after the 12-byte header, and
                    // it must be consumed before the samples.
                    br.ReadInt16(); // read diagnostic value
                }

                long timestamp;
                if (format < 3)
                {
                    // Seconds times rate plus the sample index within the second, e.g. 3 s at 1000
                    // Hz with sequence 250 gives 3250.
                    timestamp = elapsed_seconds * serialADfrequency + seq_num;
                }
                else
                {
                    // Format 3 uses the two fields as one 32-bit count with sequence as the high
                    // half, e.g. elapsed 5 and sequence 2 give 131077.
                    timestamp = elapsed_seconds + (seq_num << 16);
                }

                // Maps channel count to samples per channel; any count not listed, such as 3,
                // falls back to 43.
                numSamplesMostRecentDataBlock = 43;
                switch (numChansMostRecentDataBlock)
                {
                    case 16:
                        numSamplesMostRecentDataBlock = 43;
                        break;
                    case 8:
                        numSamplesMostRecentDataBlock = 86;
                        break;
                    case 4:
                        numSamplesMostRecentDataBlock = 125;
                        break;
                    case 2:
                        numSamplesMostRecentDataBlock = 250;
                        break;
                    case 1:
                        numSamplesMostRecentDataBlock = 500;
                        break;
                    default://3
                        numSamplesMostRecentDataBlock = 43;
                        break;
                }

                tmpReadDataBlockHeader.Type = DataType.ContinuousWaveform;
                tmpReadDataBlockHeader.SetTimestamp(timestamp);
                tmpReadDataBlockHeader.ChannelID = -1;
                tmpReadDataBlockHeader.Unit = -1;
                // Total interleaved samples in the packet, e.g. 8 channels × 86 = 688; ScanData
                // divides this by the channel count again.
                tmpReadDataBlockHeader.NumberOfWaveforms = (short)(numSamplesMostRecentDataBlock * numChansMostRecentDataBlock);
                // Each "waveform" here is a single sample word, so NumberOfWaveforms counts
                // samples.
                tmpReadDataBlockHeader.NumberOfWordsInWaveform = 1;

                // Every packet must match the channel count and rate taken from the file header,
                // because the channel arrays and block frequencies were sized from that header; a
                // mismatch ends the scan.
                if (numChansMostRecentDataBlock != CurrentReadHeader.NumContinuousChannels)
                {
                    MessageBox.Show("Found data packet with wrong number of channels: " + numChansMostRecentDataBlock.ToString() + " instead of " + CurrentReadHeader.NumContinuousChannels.ToString());
                    return false;
                }

                if (serialADfrequency != CurrentReadHeader.ADFrequency)
                {
                    MessageBox.Show("Found data packet with wrong AD frequency: " + serialADfrequency.ToString() + " instead of " + CurrentReadHeader.ADFrequency.ToString());
                    return false;
                }

                return true;
            }
            catch (Exception e)
            {
                MessageBox.Show("Error: \"" + e.Message + "\"\r\nwhile reading data block header");
                return false;
            }
        }

        /// <summary>
        /// Loads a file for display: it reads the header, builds the event and continuous channel
        /// descriptions, initialises DataArray and then scans every packet so that block locations
        /// and counts are stored. Returns false when any stage fails or the user declines to
        /// continue after a scan exception.
        /// </summary>
        public override bool ReadDisplayAllHeaders(ListBox availableChannels, RichTextBox rtbHeaderText,string filename, FileBase.SelectiveLoadParameters contents)
        {
            CloseFile();
            if (!OpenForReading(filename, false))
                return false;

            // A fresh header so that counts and settings from a previously opened file do not
            // carry over.
            CurrentReadHeader = new DatFileHeader();
            EventAggregator.FileChanged = false;
            
            if (availableChannels != null)
                availableChannels.Items.Clear();
            rtbHeaderText.Clear();
            if (rtbData != null)
                rtbData.Clear();
            
            ReasonForStop reasonForStop = ReasonForStop.NotStopped;


            try
            {
                // ReadHeader rewinds the stream to offset 0 before returning true, so dataStart
                // below ends up at the first packet.
                if (!CurrentReadHeader.ReadHeader(br))
                    return false;
                 
                SpikeHeaderArray = null;

                // Gaps in the packet timestamps are stored as events on these two channels, one
                // marking where a gap starts and one marking where it ends.
                CurrentReadHeader.NumEventChannels = 2; // for the gap begin and gap end channel timestamps
                EventHeaderArray = new EventHeader[2];
                EventHeaderArray[0] = new EventHeader("DataGapStart", 200); //  will fit in a byte for storage in EphysDataArray.EventSourceID
                EventHeaderArray[1] = new EventHeader("DataGapEnd", 201);
                // Sized 202 so that the event IDs 200 and 201 above are valid indices.
                CurrentReadHeader.EVCounts = new int[202];

                // take care of waveform headers 
                ContinuousHeaderArray = new ContinuousChannelHeader[CurrentReadHeader.NumContinuousChannels];
                // Continuous channels are named "1" to "n" with index i and the file's AD
                // frequency; the gain argument comes from PreAmpGain, which ReadHeader sets to
                // 1000.
                for (short i = 0; i < CurrentReadHeader.NumContinuousChannels; i++)
                    ContinuousHeaderArray[i] = new ContinuousChannelHeader((i+1).ToString(), i, CurrentReadHeader.ADFrequency, 1, CurrentReadHeader.PreAmpGain);
         

                DataArray = new EphysDataArray(CurrentReadHeader);
                // Init receives the event and continuous descriptions built above, so they must
                // exist before this call.
                if (!DataArray.Init(contents, CurrentReadHeader, null, EventHeaderArray, ContinuousHeaderArray))
                    return false;

                dataStart = br.BaseStream.Position;
                // at this point we have all the relevant header information and know how many occurrences to expect for all entities

                PrintAllHeaders(true, rtbHeaderText);


               
                try
                {
                    // Lets pending UI messages run before the long scan starts.
                    Application.DoEvents();

                    // scan the entire data file to memorize the locations of all the data items
                    reasonForStop = ScanData(false, false, false, false, ScanMode.StoreEverythingAllowedBySelectiveLoadParameters,null);

                    if (reasonForStop == ReasonForStop.UserQuit) return false;

                    if (reasonForStop == ReasonForStop.Error)
                    {
                        MessageBox.Show("Failed to fully read datablocks for file: \"" + filename + "\"\r\nFile may be in use, corrupted, or inaccessible.");
                        return false;            
                    }

                } catch (Exception e) {

                    // The user may choose to keep whatever was loaded before the exception; Yes
                    // appends the error to the header text and the load continues.
                    DialogResult res = MessageBox.Show("Error: " + e.Message + "\r\nwhile scanning datablocks in file: \"" + filename + "\"\r\n\r\nAttempt to work with file? (This is not guaranteed to work)",
                                           "Error", MessageBoxButtons.YesNo);
                    if (res == DialogResult.No) return false;
                    
                    rtbHeaderText.AppendText("Error reading data blocks : " + e.Message + "\n");
                }

            } catch (Exception e) {
                // The append is guarded so that a failure while reporting still ends with the
                // false result.
                try { rtbHeaderText.AppendText("Error reading headers : " + e.Message + "\n"); }
                catch { }  
                return false;
            } finally {
                // Runs on every exit from the try, including the early returns, so the header text
                // always ends up scrolled to the top.
                rtbHeaderText.SelectionStart = 0; 
                rtbHeaderText.ScrollToCaret();
            }
            EventAggregator.TriggerUpdateMemoryReport();

            EventAggregator.OnLoadedPlxFile(this);
            
            return true;
        }


        /// <summary>
        /// Clears the box only when asked, then passes false to the base version so that it does
        /// not clear the text again.
        /// </summary>
        public void PrintAllHeaders(bool clearOldInfo, RichTextBox rtb)
        {
            if (clearOldInfo)
                rtb.Clear();

            base.PrintAllHeaders(false, rtb);

        }


        /// <summary>
        /// Walks every packet from dataStart to the end of the file. For each data packet it
        /// detects timestamp gaps, updates the per-channel block counts and either decodes the
        /// samples into ContinuousBlockInfo blocks or skips past them. It returns EndOfFile on
        /// success, UserQuit or Error otherwise, or whatever PreScan returned if that was not
        /// NotStopped.
        /// </summary>
        public override unsafe ReasonForStop ScanData(bool printText, bool printWaveformValues,
                                               bool printUnsortedUnits, bool printInvalidatedUnits,
                                                ScanMode scanMode,FileBase.SelectiveLoadParameters sl,
                                                EphysDataArray.TrodeGroupID group = null)
        {
            CheckBox[] evBox = EventAggregator.CheckBoxEvents;

            // A scan already in progress on this instance makes a nested call return at once.
            if (entries > 0) 
                return ReasonForStop.ScanUnnecessary;
            
            var tmpPreScan = PreScan(scanMode, group);
            if (tmpPreScan != ReasonForStop.NotStopped) return tmpPreScan;

            // Incremented only after PreScan succeeds; the finally block below undoes it on every
            // later exit.
            entries++;
            Stopwatch watch = new Stopwatch();
            watch.Start();

            long lostSamples = 0;
            var reasonForStop = ReasonForStop.NotStopped;

            try
            {

            // Serialises scans and other code that locks this instance, since the scan moves the
            // shared reader's position.
            lock (this)
            {

                if (br == null)
                {
                    MessageBox.Show("No JAGA .DAT file has been selected");
                    return ReasonForStop.UserQuit;
                }

                readFileLength = br.BaseStream.Length;

                // The text box is updated through BeginInvoke/Invoke so that this also works when
                // the scan runs off the UI thread.
                if (printText)
                    rtbData.BeginInvoke((Clear) rtbData.Clear);
                StopReadFlag = false;
                if (printText)
                {
                    int[] tabs = { 0, 50, 125, 200, 250, 300, 350 };
                    rtbData.Invoke((MethodInvoker) (() =>
                    {
                        rtbData.SelectionTabs = tabs;
                    }));
                    rtbData.BeginInvoke(new Action<string>(rtbData.AppendText),
                                        "Index\tticks\tsecs\tType\tID\tunit\tName\n");
                }

                // Restart from the first packet no matter where earlier reads left the stream.
                br.BaseStream.Position = dataStart;
                var str = new StringBuilder("");

                bool noPrintComplete = false;

                int numCountedEvents = 0;

                // End time, relative to the first packet, of the furthest block seen so far, i.e.
                // the expected start of the next block; the -1 start keeps the first block, at
                // relative time 0, from counting as a gap.
                long timeOfLastWaveformEnd = -1;

                if (scanMode == ScanMode.StoreEverythingAllowedBySelectiveLoadParameters)
                {
                    // Storing mode rebuilds the channel arrays from scratch, so blocks from an
                    // earlier scan are not duplicated.
                    DataArray.ContinuousChanArray = null;
                }

                // Timestamp of the first data packet; every block time below is stored relative to
                // it.
                long lastPrintedTime = -1;

                try
                {
                for (int dataBlockCount = 0; ; dataBlockCount++)
                {
                    if (StopReadFlag)
                    {
                        reasonForStop = ReasonForStop.UserQuit;
                        MessageBox.Show("Quitting file read.");
                        break;
                    }

                    // determining by length may be the better way to go
                    if (br.BaseStream.Position == br.BaseStream.Length)
                    {
                              reasonForStop = ReasonForStop.EndOfFile;
                              break;
                    }

                    // A failed header still counts as EndOfFile, so the data read so far is kept
                    // and the header counts are updated from it.
                    if (!ReadDataBlockHeader())
                    {
                        MessageBox.Show(
                            "File may be corrupted.  Will not continue reading datablocks, but some data may still be readable.");
                        reasonForStop = ReasonForStop.EndOfFile;
                        break;
                    }

                    // at this point we have read the header info for a datablock.
                    // if waveform data needs to be read, this needs to be done now from tmpReadDataBlockHeader's
                    // information.

                    //
                    // processing is different depending on type
                    //

                    #region process data based on type

                    if (!dgh.IsCRCpacket)
                    {
                        if (lastPrintedTime < 0)
                            lastPrintedTime = tmpReadDataBlockHeader.GetEntireTimestamp();
                        long currTime = tmpReadDataBlockHeader.GetEntireTimestamp() - lastPrintedTime;

                        // A packet stamped before the first one is raised by one only; it stays
                        // negative, below the current end, so it neither creates a gap nor moves
                        // timeOfLastWaveformEnd.
                        if (currTime < 0) currTime += 1;

                        // Example: first block at 0 with 43 samples sets the end to 43; a next
                        // block at 100 exceeds 44, so a gap start is stored at 44 and a gap end at
                        // 100, and 100 − 43 = 57 samples are added to lostSamples. A block at 43
                        // or 44 counts as contiguous.
                        if (currTime > timeOfLastWaveformEnd + 1)
                        {
                            DataArray.EventAndContinuousCounts.NumCountedEvents[0] += 1;
                            DataArray.EventAndContinuousCounts.NumCountedEvents[1] += 1;
                            DataArray.StoreEventTimestamp(0, timeOfLastWaveformEnd + 1);
                            DataArray.StoreEventTimestamp(1, currTime);
                            lostSamples += currTime - timeOfLastWaveformEnd;
                        }

                        int waveformSamples = tmpReadDataBlockHeader.NumberOfWaveforms;
                        int samplesPerChannel = waveformSamples / numChansMostRecentDataBlock;
                        // Only blocks that do not start before the current end extend it, so
                        // repeated or earlier stamps cannot pull it backwards.
                        if (currTime >= timeOfLastWaveformEnd) timeOfLastWaveformEnd = currTime + samplesPerChannel;


                        // Flushes buffered text every 5000 printed blocks; the non-short-circuit &
                        // still yields false when printText is false, and the short sleep gives
                        // the UI thread time to drain queued appends.
                        if (numCountedEvents%5000 == 0 & printText)
                        {
                            rtbData.BeginInvoke(new Action<string>(rtbData.AppendText), str.ToString());
                            str.Length = 0;
                            if (rtbData.InvokeRequired) Thread.Sleep(5);
                        }

                        // Progress is the fraction of file bytes consumed; the memory report is
                        // refreshed every 20000 blocks.
                        if (dataBlockCount % 5000 == 0)
                        {
                            EventAggregator.UpdateProgressBar((double)br.BaseStream.Position / (double)readFileLength);
                            Application.DoEvents();

                            //memory report update
                            if (dataBlockCount % 20000 == 0)
                                EventAggregator.TriggerUpdateMemoryReport();

                        }



                        //try not to do anything if the type is one we don't want to load and if
                        //the waveforms have already been counted
                        bool mustPrint = true;
                        bool mustStore = false;

                        // ReadDataBlockHeader always sets this to -1, which is what the printed
                        // listing shows.
                        Int16 waveformChannel = tmpReadDataBlockHeader.ChannelID;


                        short channelIndex;
                        DataType blockType = tmpReadDataBlockHeader.Type;
                        if (blockType == DataType.ContinuousWaveform)
                        {
                            // Each stored block keeps the file offset of its sample bytes,
                            // captured before they are read.
                            long waveformStartPosn = br.BaseStream.Position;

                            for (channelIndex = 0;
                                 channelIndex < numChansMostRecentDataBlock;
                                 channelIndex++)
                            {
                                // Block counts are kept only for channel indices below MAX_CHANNELS_IN_OFFLINE_DATA.
                                if (channelIndex >= 0 && channelIndex < EphysDataArray.MAX_CHANNELS_IN_OFFLINE_DATA)
                                {
                                    // Counts are added for every channel on every block, whether
                                    // or not samples are stored.
                                    DataArray.EventAndContinuousCounts.AddContinuousBlockCount(channelIndex, samplesPerChannel);
                                }
                            }

                            // With mustPrint always true, samples are stored when the counts are
                            // not yet valid or when text is being printed.
                            mustStore = !DataArray.EventAndContinuousCounts.ContinuousCountsValid || (printText && mustPrint);

                            if (waveformSamples > 0)
                            {
                                if (mustStore) //fill data structures
                                {
                                    if (DataArray.ContinuousChanArray == null)
                                        DataArray.ContinuousChanArray =
                                            new EphysDataArray.ContinuousChannel[CurrentReadHeader.NumContinuousChannels];


                                    // try getting the bytes read at once byte array

                                    const int CHAR_SIZE = 2;
                                    // Near the end of the file ReadBytes can return fewer bytes
                                    // than requested; availableBytes below limits the decode to
                                    // what was actually read.
                                    byte[] waveBytes = br.ReadBytes(waveformSamples*CHAR_SIZE);
                                    // Samples are interleaved by channel, so one channel's next
                                    // sample lies 2 × channels bytes further on; one byte less is
                                    // added because the decode has already advanced past the low
                                    // byte.
                                    int jumpToInterleaver = (CHAR_SIZE*numChansMostRecentDataBlock) - 1;

                                    for (
                                        int channelCounter = 0;
                                        channelCounter < numChansMostRecentDataBlock;
                                        channelCounter++
                                        )
                                    {
                                        EphysDataArray.ContinuousChannel channel;

                                        // Channel objects and their block lists are created on
                                        // first use and then reused for later packets.
                                        if (DataArray.ContinuousChanArray[channelCounter] == null)
                                            channel = DataArray.ContinuousChanArray[channelCounter] =
                                                new EphysDataArray.ContinuousChannel(CurrentReadHeader.ADFrequency);
                                        else
                                            channel = DataArray.ContinuousChanArray[channelCounter];


                                        if (channel.blockArray == null)
                                            channel.blockArray =
                                                new List<EphysDataArray.ContinuousBlockInfo>();

                                        // Channel numbers are 1-based, and the start time is the
                                        // block's time relative to the first packet.
                                        EphysDataArray.ContinuousBlockInfo currBlock
                                            = new EphysDataArray.ContinuousBlockInfo(
                                                (short) (channelCounter + 1),
                                                currTime, (Int16) samplesPerChannel,
                                                waveformStartPosn, CurrentReadHeader.ExactAdFrequency,
                                                null, //raw values init after number of samples is known
                                                Int16.MinValue, Int16.MaxValue);
                                        //for raw samples, min and max not needed
                                        channel.blockArray.Add(currBlock);

                                        // Sized to the per-channel sample count, so one channel's
                                        // interleaved samples fill it exactly when the packet is
                                        // complete.
                                        currBlock.RawQuantizedValues =
                                            new short[numSamplesMostRecentDataBlock];


                                        fixed (short* tmpData = currBlock.RawQuantizedValues)
                                        {
                                            fixed (byte* tmpDataBytesPtr = waveBytes)
                                            {
                                                // The loop updates the block's max and min fields in
                                                // place through these pinned pointers, starting from
                                                // whatever values the constructor gave them.
                                                fixed (double* currentMax = &currBlock.MaxSampleValueInBlock, currentMin = &currBlock.MinSampleValueInBlock)
                                                {


                                                    // Channel c's first sample starts at byte 2c, e.g.
                                                    // channel 2 of 4 at byte 4, then at 12, 20 and so
                                                    // on.
                                                    byte* srcPtr = tmpDataBytesPtr  + (channelCounter << 1);
                                                    short* dstPtr = tmpData;

                                                    // Rounds the bytes actually read down to an even
                                                    // count, so the loop never reads a half sample past
                                                    // the data.
                                                    int availableBytes = Math.Min(waveformSamples << 1, waveBytes.Length & ~1);
                                                    byte* endPtr = tmpDataBytesPtr + availableBytes;

                                                    while (srcPtr < endPtr )
                                                    {
                                                        // Low byte plus high byte with its top bit flipped:
                                                        // raw 0x8000 decodes to 0, 0xFFFF to 32767 and
                                                        // 0x0000 to −32768, turning offset values centred on
                                                        // 32768 into signed ones.
                                                        short sample = (short) (*srcPtr++ + ((*srcPtr ^ 128) << 8));
                                                        *dstPtr = sample;
                                                        dstPtr++;

                                                        if (sample > *currentMax) *currentMax = sample;
                                                        if (sample < *currentMin) *currentMin = sample;


                                                        srcPtr += jumpToInterleaver;
                                                    }

                                                }

                                            }

                                        }

                                    }//endforloop channel count
                                }
                                else //skip data
                                {
                                    // Samples that are not stored are still read past, so that the
                                    // reader stays aligned on the next packet.
                                    br.ReadBytes(2*waveformSamples);
                                }
                            }
                        }
                        else
                        {
                            // The warning appears once per scan; later blocks of unrecognised type
                            // are passed over silently.
                            if (!noPrintComplete)
                            {
                                MessageBox.Show("Warning: found unrecognized event type " +
                                                tmpReadDataBlockHeader.Type.ToString());
                            }

                            noPrintComplete = true;
                            channelIndex = 0;
                        }


                        //read digital lines subsequent to waveforms

                        if (HasModeBit(ModeBit.USING_TTL))
                        { // The Digital IO aspect of this packet is appended to the end of the packet in one or more bytes
                            // The digital-line bytes after the samples number samples/8 rounded
                            // down, plus one; e.g. 43 samples give 6 bytes and 500 give 63. They
                            // must be read past to reach the next packet.
                            int ttlBytes = ((int)((((double)numSamplesMostRecentDataBlock) / (double)8) + 1.0));
                            br.ReadBytes(ttlBytes);
                        }

                        #endregion


                        #region actual printing occurs here

                        if (printText && mustPrint)
                        {
                            numCountedEvents++;

                            double prTG;
                            // Absolute timestamp in seconds, e.g. 3250 at 1000 Hz prints 3.25000.
                            prTG = (double)tmpReadDataBlockHeader.GetEntireTimestamp() / (double)CurrentReadHeader.ADFrequency;

                            str.Append(dataBlockCount.ToString() + "\t" + //index
                                        tmpReadDataBlockHeader.GetEntireTimestamp().ToString() + "\t" + //timeStamp
                                        prTG.ToString("F5") + "\t"); //time (s)


                            switch (tmpReadDataBlockHeader.Type)
                            {
                                case DataType.ContinuousWaveform:
                                    //prType
                                    str.Append("waveform\t" + waveformChannel.ToString() + "\t"); //ChannelID
                                    if (tmpReadDataBlockHeader.Unit > 0)
                                        str.Append(tmpReadDataBlockHeader.Unit.ToString()); //trodalness
                                    break;
                                   
                            }

                            if (waveformSamples > 0 & mustPrint)
                                str.Append("\t(" + waveformSamples.ToString() + " samples): ");

                            str.Append("\n");
                        }

                        if (reasonForStop == ReasonForStop.Error)
                            break;
                        #endregion

                    }
                }

                    // Any exit other than EndOfFile, such as UserQuit, returns here, which skips
                    // PostScan and the lost-sample report; the outer finally still runs.
                    EventAggregator.UpdateProgressBar(0);
                    if (reasonForStop == ReasonForStop.EndOfFile)
                    {
                        // Header counts are updated only after a complete pass, so they reflect
                        // every block counted above.
                        CurrentReadHeader.UpdateHeaderCountsFromDataArray(DataArray, true);
                    }
                    else
                    {
                        return reasonForStop;
                    }
                }
                catch (Exception e)
                {
                    // An exception anywhere in the packet loop abandons the load with Error.
                    MessageBox.Show("Error: \"" + e.Message + "\" while reading data blocks. Cannot load file.");
                    EventAggregator.UpdateProgressBar(0);
                    return ReasonForStop.Error;
                }

                watch.Stop();
                
                // The furthest block end serves as the scan's total span in samples.
                PostScan(scanMode, group, timeOfLastWaveformEnd, watch.ElapsedMilliseconds);



                // Sends text still buffered since the last 5000-block flush.
                if (str.Length > 0 & printText) rtbData.BeginInvoke(new Action<string>(rtbData.AppendText), str.ToString());
                if (rtbData != null)    rtbData.BeginInvoke((MethodInvoker) (() => { rtbData.Refresh(); }));
                // Stored on the header even when the value is zero.
                CurrentReadHeader.LostSamples = lostSamples;
                if (lostSamples > 0)
                {
                    // Lost samples over the total span, e.g. 57 of 143 shows as 39.860%.
                    MessageBox.Show("There are some data gaps corresonding to " + ((double) lostSamples/(double) timeOfLastWaveformEnd*100).ToString(".000") + "% of all samples.");
                }

                StopReadFlag = false;
            }

            EventAggregator.TriggerUpdateMemoryReport();


            return reasonForStop;
        }
        finally
        {
            // Runs after every path past the entry increment, including the returns inside the
            // lock, so later scans are not blocked.
            entries--;
            EventAggregator.TriggerSetStatusText("");
        }
        }


        /// <summary>
        /// File-level header for JAGA .dat files. The file has no separate header block, so the
        /// channel count, AD frequency and version are taken from the packets themselves, and the
        /// fixed scale and bit-depth values are set here.
        /// </summary>
        public class DatFileHeader : FileHeader
        {
            /// <summary>
            /// Only its mode word is used here, to decide whether a packet ends in digital-line
            /// bytes.
            /// </summary>
            readonly DataGramHeader tmpDataGram = new DataGramHeader();

            public DatFileHeader()
            {
                Init();
            }

            /// <summary>
            /// Fixed settings: no spike channels, 16 bits per slow sample and single-wire trodes.
            /// </summary>
            public DatFileHeader(double adfreq, int numSlowchans, ushort spikeMagnitudeMV, ushort slowMagnitudeMV, DateTime startTime) :
                base(adfreq, 0, 0, numSlowchans, 16, spikeMagnitudeMV, slowMagnitudeMV, 1, 0, 1, "", startTime)
            {
            }

            protected override void Init()
            {
                Version = 0;
                base.Init();
            }

            /// <summary>
            /// Reads packet headers one after another and keeps the fields of the fifth one,
            /// skipping each earlier packet's body in between. It then rewinds to offset 0, so the
            /// scan re-reads every packet from the start. Any read exception, such as a file with
            /// fewer than five packets, shows a message and returns false.
            /// </summary>
            public override bool ReadHeader(BinaryReader br)
            {
                int count = 0;
                try
                {
                    for (;;)
                    {
                        // The 8-byte value in front of each packet is read and discarded;
                        // ADFrequency comes from the datagram instead.
                        double tmpADFreq = br.ReadDouble();

                        Comment = "";

                        // The format field's low byte doubles as the header version, which selects
                        // the channel-field position below.
                        Version = br.ReadByte();
                        if (Version < 3)
                        {
                            br.ReadByte(); //skip
                            NumContinuousChannels = br.ReadByte();
                        }
                        else
                        {
                            NumContinuousChannels = br.ReadByte();
                            br.ReadByte();
                        }
                        // In both branches this completes the 4 bytes of format and channels
                        // fields, leaving the stream at the mode word.
                        br.ReadByte(); //skip
                        tmpDataGram.mode_word = (ushort)br.ReadInt16();
                    
                        ADFrequency = br.ReadInt16();            
                        ChangedCountsFlag = false;
                        count++;
                        // The fifth packet's remaining bytes are not skipped, because the stream
                        // is rewound afterwards anyway.
                        if (count >= 5)
                            break;

                        // Skips the elapsed-seconds and sequence fields.
                        br.ReadBytes(4); //skip   

                        // Version 2 is the extended format, whose 2-byte diagnostic precedes the
                        // samples.
                        if (Version == 2)
                            br.ReadInt16(); /* read diagnostic value */


                        int numSamplesMostRecentDataBlock;
                        // Same channel-to-samples table as ReadDataBlockHeader, needed to know
                        // each body's length.
                        switch (NumContinuousChannels)
                        {
                            case 16:
                                numSamplesMostRecentDataBlock = 43;
                                break;
                            case 8:
                                numSamplesMostRecentDataBlock = 86;
                                break;
                            case 4:
                                numSamplesMostRecentDataBlock = 125;
                                break;
                            case 2:
                                numSamplesMostRecentDataBlock = 250;
                                break;
                            case 1:
                                numSamplesMostRecentDataBlock = 500;
                                break;
                            default: //3
                                numSamplesMostRecentDataBlock = 43;
                                break;
                        }


                        // Skips the waveform body and any trailing digital-line bytes so the next
                        // loop reads the next packet header; a CRC packet in this region would
                        // misalign the reads.
                        br.ReadBytes(NumContinuousChannels*numSamplesMostRecentDataBlock*2);
                        if (tmpDataGram.AcquiringTTL)
                            br.ReadBytes((int)((((double)numSamplesMostRecentDataBlock) / (double)8) + 1.0));
                    }
                    // Fixed values for every JAGA file: gain 1000, a ±6250 mV slow range and
                    // 16-bit samples.
                    PreAmpGain = 1000; 

                    SpikeMaxMagnitudeMV_singleSided = 0;
                    SlowMaxMagnitudeMV_singleSided = 6250;

                    BitsPerSpikeSample = 0;
                    BitsPerSlowSample = 16;
                    Trodalness = 1; //jaga dat files are always single wire
                    ExactAdFrequency = ADFrequency;

                    br.BaseStream.Seek(0, SeekOrigin.Begin);
                    return true;
                }
                catch (Exception e)
                {
                    MessageBox.Show("Error: " + e.Message + "\r\nWhile reading PLX file header.");
                    return false;
                }
            }

        }



        /// <summary>
        /// In-memory form of one JAGA datagram header as it appears without the 8-byte file prefix.
        /// It decodes the mode-word flags and the format-dependent fields, and can write a header
        /// back into a byte buffer.
        /// </summary>
        private class DataGramHeader
        {
            public byte format;
            public byte channels;
            private UInt16 diagnostic;
            public UInt16 mode_word;
            public UInt16 samples_per_second;
            private UInt16 elapsed_seconds;
            private UInt16 sequence_number;
            public UInt16 NumSamplesPerPacket;
            

            /// <summary>
            /// Bit 15 marks packets that end in digital-line bytes.
            /// </summary>
            public bool AcquiringTTL
            {
                get { return ((mode_word & 0x8000) > 0); }
            }

            public bool IsCRCpacket
            {
                get
                {
                    return ((mode_word & 0x4000) > 0);
                }
            }
            public bool HaveBacklogCount
            {
                get
                {
                    return ((mode_word & 0x2000) > 0);
                }
            }

            public bool HaveDiscardedCounter
            {
                get
                {
                    return ((mode_word & 0x1000) > 0);
                }
            }

            /// <summary>
            /// In the standard format, the mode word's low byte holds the bit depth; the other
            /// formats throw.
            /// </summary>
            public UInt16 BitsPerSample
            {
                get
                {
                    if (format == JAGA_FORMAT_STANDARD)
                    {
                        return (UInt16)(mode_word & 0xff);
                    }
                    else throw new Exception("Packet does not have info about bits per sample");
                }
            }

            /// <summary>
            /// The low byte of the mode word, or the diagnostic field, is read depending on format:
            /// for format 1, a low byte of 3 with 43 samples per packet gives 129; format 2
            /// multiplies the diagnostic instead; format 3 returns the diagnostic as is; other
            /// formats return 0. It throws when the backlog flag is not set.
            /// </summary>
            public int NumBackloggedSamples
            {
                get
                {
                    if (HaveBacklogCount)
                    {
                        if (format == JAGA_FORMAT_CRC)
                        {
                            return ((mode_word & 0xff) * NumSamplesPerPacket);
                        }
                        else if (format == JAGA_FORMAT_CRC_EXTENDED)
                            return diagnostic * NumSamplesPerPacket;
                        else if (format == 3)
                            return diagnostic;
                        else return 0;
                    }
                    else throw new Exception("Packet does not have info about queued packets");
                }
            }

            /// <summary>
            /// Shares the mode word's low byte with the other counters, so it is valid only while
            /// bit 12 is set.
            /// </summary>
            public UInt16 NumDiscardedPackets
            {
                get
                {
                    if (HaveDiscardedCounter)
                        return((ushort)(mode_word & 0xff));
                    else throw new Exception("Packet does not have info about discarded packets");
                }
            }


            /// <summary>
            /// Formats below 3 count seconds × rate + sequence; format 3 joins the fields into one
            /// 32-bit count with sequence as the high half.
            /// </summary>
            public Int64 TimeStampSamples
            {
                get
                {
                    if (format < 3)
                        return (elapsed_seconds * samples_per_second + sequence_number);
                    else
                        return (elapsed_seconds + (sequence_number << 16));
                }

                // Inverse of the getter: at 1000 samples/s, 3250 gives elapsed 3 and sequence 250;
                // in format 3, 131077 gives elapsed 5 and sequence 2. The format-below-3 path
                // divides by samples_per_second, so that field must be nonzero.
                set
                {
                    if (format < 3)
                    {
                        elapsed_seconds = (UInt16)(value/samples_per_second);
                        sequence_number = (UInt16)(value%samples_per_second);
                    }
                    else
                    {
                        elapsed_seconds = (UInt16)(value & 0xffff);
                        sequence_number = (UInt16)(value >> 16);
                    }
                }
            }

            /// <summary>
            /// Largest representable stamp, e.g. 65535 × 1000 + 65535 = 65,600,535 at 1000
            /// samples/s, or 4,294,967,295 for format 3.
            /// </summary>
            public Int64 MaxTimestamp
            {
                get
                {
                    if (format < 3)
                        return (UInt16.MaxValue*samples_per_second+UInt16.MaxValue);
                    else
                        return (UInt32.MaxValue);
                }
             }

            /// <summary>
            /// In a CRC packet the channels field carries the CRC period, so it is exposed only
            /// when the CRC flag is set.
            /// </summary>
            public int CRC_Period
            {
                get
                {
                    if (IsCRCpacket)
                        return channels;
                    else
                        throw new Exception("Attempted to read CRC Period from a non-CRC packet");
                }
            }

            /// <summary>
            /// Decodes a bare datagram whose format field is at buf[0]. The buffer length is also
            /// used to derive the samples per packet, so buf should hold exactly one whole packet.
            /// </summary>
            public void ReadDataGramHeader(byte[] buf)
            {
                
                format = buf[0];
                if (format < 3)
                {
                    channels = buf[2];
                }
                else
                {
                    channels = buf[1];
                }
                mode_word = GetUShort(buf, 4);
                samples_per_second = GetUShort(buf, 6);
                elapsed_seconds = GetUShort(buf, 8);
                sequence_number = GetUShort(buf, 10);
                if (format == JAGA_FORMAT_CRC_EXTENDED)
                {
                    diagnostic = GetUShort(buf, 12);
                    // The extended format's header grows to 14 bytes because of the diagnostic
                    // word; the sample-count division below uses this size.
                    HEADER_SIZE = 14;
                }else if(format == 3)
                {
                    diagnostic = GetUShort(buf,2);
                }
                else
                {
                    diagnostic = 0;
                }

                int packetSizeBytes = buf.Length;
                // Small channel counts come from the lookup table; larger ones are derived from
                // the packet length.
                if(channels != 0 && channels<8)
                {
                    NumSamplesPerPacket = NSAMPLES_PER_CHAN_LUT[(ushort) channels];
                }
                else if(channels != 0) //channels==0 is a special case for statuscode
                {
                    // Example: 8 channels in a 1388-byte packet give (1388 − 12) / 2 / 8 = 86
                    // samples per channel.
                    NumSamplesPerPacket = (ushort) ((packetSizeBytes - HEADER_SIZE)/2/channels);
                }
                else
                {
                    NumSamplesPerPacket = 0;
                }

            }

            /// <summary>
            /// Mask for one flag, e.g. IS_CRC gives 0x4000.
            /// </summary>
            public static UInt16 GetModeWord(ModeBit bit)
            {
                return (UInt16)(1 << (int)bit);
            }

            /// <summary>
            /// Encodes header fields little-endian into buf. Formats other than 3 write format and
            /// channels as 16-bit fields and the diagnostic at offset 12, so buf needs at least 14
            /// bytes; format 3 packs format and channels into single bytes and puts the diagnostic
            /// at offset 2.
            /// </summary>
            public static void WriteDataGramHeader(byte[] buf, byte format, byte channels, UInt16 mode_word,
                UInt16 samples_per_second, UInt16 elapsed_seconds, UInt16 sequence_number, UInt16 diagnostic)
            {
                if (format == 3) 
                {
                    buf[0] = format;
                    buf[1] = channels;
                    PutUShort(buf, 2, diagnostic);
                }
                else
                {
                    PutUShort(buf, 0, format);
                    PutUShort(buf, 2, channels);
                    PutUShort(buf, 12, diagnostic);
                }
                PutUShort(buf, 4, mode_word);
                PutUShort(buf, 6, samples_per_second);
                PutUShort(buf, 8, elapsed_seconds);
                PutUShort(buf, 10, sequence_number);
            }

            /// <summary>
            /// Serialises another instance's fields, private ones included, into buf with the same
            /// layout.
            /// </summary>
            public static void CopyDataGramHeader(byte[] buf, DataGramHeader dgSource)
            {
                WriteDataGramHeader(buf, dgSource.format, dgSource.channels, dgSource.mode_word, 
                    dgSource.samples_per_second, dgSource.elapsed_seconds, dgSource.sequence_number, dgSource.diagnostic);
            }


            /// <summary>
            /// Little-endian read: bytes 0x34, 0x12 give 0x1234.
            /// </summary>
            private UInt16 GetUShort(byte[] buf, int index)
            {
                return (UInt16)(buf[index] + (buf[index + 1] << 8));
            }

            /// <summary>
            /// Little-endian write, low byte first.
            /// </summary>
            private static void PutUShort(byte[] buf, int index, ushort value)
            {
                buf[index++] = (byte)(value & 0xff);
                buf[index++] = (byte)(value >> 8);
            }

            public DataGramHeader MakeCopy()
            {
                // Every field is a value type, so the memberwise copy is independent of the
                // original.
                return (DataGramHeader) this.MemberwiseClone();
            }

            /// <summary>
            /// Defaults to 12 bytes and becomes 14 once an extended-format header has been decoded.
            /// </summary>
            public int HEADER_SIZE = 12; //the size, in bytes, of the above data header

        }



    }
}
