/*
 * Reads a binary recording file laid out as a file header, then per-channel headers for spike,
 * event and continuous channels, then a stream of 16-byte data block headers, each followed by
 * 16-bit sample words. ReadDisplayAllHeaders opens the file and reads the headers in file order
 * through the shared BinaryReader br. It records dataStart, prints the headers and then calls
 * ScanData once to count and store data as the selective-load settings allow. ScanData rewinds to
 * dataStart and walks every block, dispatching on block type to store spike timestamps and
 * waveforms, event timestamps and continuous blocks in DataArray. ReadContinuousChannelData seeks
 * to a continuous block's recorded file offset and loads its samples.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Runtime.InteropServices;    //For Marshall Class: to convert Bytes to Structures
using System.Diagnostics;
using GalmevanLibrary;

namespace ClassLibraryShared
{
    /// <summary>
    /// Declared unsafe because the continuous-sample readers write through fixed pointers. The
    /// state these methods share (br, the header arrays, DataArray, dataStart,
    /// tmpReadDataBlockHeader) is inherited from DataStructuresBase, so the header readers must run
    /// in file order before any scan.
    /// </summary>
    public unsafe class DataFilesPlexon : DataStructuresBase
    {
        /// <summary>
        /// Reentrancy counter. ScanData returns ScanUnnecessary while it is above zero, increments
        /// it only after PreScan succeeds, and decrements it in its finally block or before its
        /// early no-reader return.
        /// </summary>
        private int entries; //debugging technique
        /// <summary>
        /// Limits the exact-versus-approximate frequency warning in ReadContinuousChannelHeader to
        /// at most once per instance, however many channels disagree.
        /// </summary>
        private bool warningShown = false;
        /// <summary>
        /// ScanData touches rtbData through Invoke or BeginInvoke only when printText is true,
        /// apart from the final refresh, which is guarded by a null check; so a null box still
        /// allows scans that do not print.
        /// </summary>
        public DataFilesPlexon(RichTextBox rtbDataText = null)
        {
            rtbData = rtbDataText;
            // CurrentReadHeader stays null until ReadDisplayAllHeaders replaces it with a new
            // PlxFileHeader.
            CurrentReadHeader = null;
        }


        /// <summary>
        /// Loads a file from scratch: any previous file is closed, headers are read and validated,
        /// header text is printed, and a full scan fills DataArray. Returns false when the file
        /// cannot be opened, a header is rejected, DataArray.Init fails, the user quits, or the
        /// scan reports an error. On success, listeners are notified through EventAggregator.
        /// </summary>
        public override bool ReadDisplayAllHeaders(ListBox availableChannels, RichTextBox rtbHeaderText, string filename, SelectiveLoadParameters selectiveLoad)
        {
            CloseFile();
            if (!OpenForReading(filename)) return false;

            CurrentReadHeader = new PlxFileHeader();
            EventAggregator.FileChanged = false; //true only if header changed because counts didn't appear to be valid
            if (availableChannels != null)
                availableChannels.Items.Clear();
            rtbHeaderText.Clear();
            if (rtbData != null)
                rtbData.Clear();

            // Assigned only by the scan. An exception from the scan leaves it NotStopped, which
            // lets the user choose to keep working with a partly scanned file.
            ReasonForStop reasonForStop = ReasonForStop.NotStopped;

            try
            {
                // ReadHeader shows its own message on failure, so the file is only closed here.
                if (!CurrentReadHeader.ReadHeader(br))
                {
                    CloseFile();
                    return false;
                }
                // Counts are checked before they size the arrays below, where a negative count
                // would make the allocation throw. Spike channels are capped at 4095; event and
                // continuous counts only need to be non-negative.
                if (CurrentReadHeader.NumSpikeChannels < 0 || CurrentReadHeader.NumSpikeChannels > 4095)
                {
                    MessageBox.Show("Header has invalid number of spike channels " + CurrentReadHeader.NumSpikeChannels + ", file may be corrupted. Will not read further.");
                    CloseFile();
                    return false;
                }
                if (CurrentReadHeader.NumEventChannels < 0 || CurrentReadHeader.NumContinuousChannels < 0)
                {
                    MessageBox.Show("Header has invalid number of event or continuous channels, file may be corrupted. Will not read further.");
                    CloseFile();
                    return false;
                }


                // One slot per channel, filled in the same order as the records appear in the
                // file.
                SpikeHeaderArray = new PlxSpikeChanHeader[CurrentReadHeader.NumSpikeChannels];
                ContinuousHeaderArray = new PlxContinuousChannelHeader[CurrentReadHeader.NumContinuousChannels];
                EventHeaderArray = new EventHeader[CurrentReadHeader.NumEventChannels];
                DataArray = new EphysDataArray(CurrentReadHeader);

                // Each spike header is seeded with the waveform length and pre-threshold length
                // from the file header, since ReadSpikeChannelHeader reads no such fields. The
                // three loops must stay in this order (spike, event, continuous) because each
                // reader consumes the next bytes of br.
                for (short i = 0; i < CurrentReadHeader.NumSpikeChannels; i++)
                {
                    SpikeHeaderArray[i] = new PlxSpikeChanHeader
                    {
                        NumPointsWaves = ((PlxFileHeader)CurrentReadHeader).NumPointsWaveAuxiliary,
                        NumPointsPreThreshold = ((PlxFileHeader)CurrentReadHeader).NumPointsPreThresholdAuxiliary
                    };
                    ReadSpikeChannelHeader(i);
                }

                for (short i = 0; i < CurrentReadHeader.NumEventChannels; i++)
                {
                    EventHeaderArray[i] = new EventHeader();
                    ReadEventHeader(i);
                }

                for (short i = 0; i < CurrentReadHeader.NumContinuousChannels; i++)
                {
                    ContinuousHeaderArray[i] = new PlxContinuousChannelHeader();
                    ReadContinuousChannelHeader(i);
                }

                // Init receives the selective-load settings and all three header arrays; a false
                // return ends loading.
                if (!DataArray.Init(selectiveLoad, CurrentReadHeader, SpikeHeaderArray, EventHeaderArray, ContinuousHeaderArray))
                    return false;

                // The position right after the last continuous header. ScanData seeks back here
                // before every scan.
                dataStart = br.BaseStream.Position;

                // Header text is printed before the scan so it is visible even if scanning fails.
                // If the scan corrects the counts, it is printed again below.
                PrintAllHeaders(true, rtbHeaderText);


                try
                {
                    // Pumps pending UI messages so the header text is painted before the long scan
                    // starts.
                    Application.DoEvents();
                    // A full scan without text output.
                    // StoreEverythingAllowedBySelectiveLoadParameters stores every kind of data
                    // the selective-load settings allow. For files over 2e9 bytes, ScanData also
                    // drops continuous samples.
                    reasonForStop = ScanData(false, false, false, false, ScanMode.StoreEverythingAllowedBySelectiveLoadParameters, selectiveLoad);
                    // ReadHeader clears ChangedCountsFlag and it is checked here after the scan.
                    // The corrected headers are appended after the first print instead of
                    // replacing it.
                    if (CurrentReadHeader.ChangedCountsFlag)
                    {
                        rtbHeaderText.AppendText("\r\n\r\nTimestamp/event counts in header are missing or inaccurate.  Counts shown below were obtained by scanning entire file.\n\n");
                        PrintAllHeaders(false, rtbHeaderText);
                    }

                    // A user quit reports failure but leaves the file open; an error closes it.
                    if (reasonForStop == ReasonForStop.UserQuit)
                    {
                        return false;
                    }
                    if (reasonForStop == ReasonForStop.Error)
                    {
                        MessageBox.Show("Failed to fully read datablocks for file: \"" + filename + "\"\r\nFile may be in use, corrupted, or inaccessible.");
                        CloseFile();
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    // A scan exception is recoverable at the user's choice. Yes keeps the file
                    // open with whatever was stored, appends the message and falls through to the
                    // success path.
                    DialogResult dr = MessageBox.Show("Error: " + ex.Message + "\r\nwhile scanning datablocks in file: \"" + filename + "\"\r\n\r\nAttempt to work with file? (This is not guaranteed to work)", "Error", MessageBoxButtons.YesNo);
                    if (dr == DialogResult.No)
                    {
                        CloseFile();
                        return false;
                    }
                    rtbHeaderText.AppendText("Error reading data blocks : " + ex.Message + "\n");
                }
            }
            catch (Exception ex)
            {
                // Header failures close the file. The inner try swallows a second failure, such as
                // appending to a disposed box, so that false is still returned.
                try
                {
                    CloseFile();
                    rtbHeaderText.AppendText("Error reading headers : " + ex.Message + "\n");
                }
                catch { }
                return false;
            }
            finally
            {
                // Runs on every exit path, including the early returns, and scrolls the header
                // text back to the top unless the box has been disposed.
                if (!rtbHeaderText.IsDisposed)
                {
                    rtbHeaderText.SelectionStart = 0;
                    rtbHeaderText.ScrollToCaret();
                }
            }

            // Reached when the scan neither quit nor failed, or after the user chose to continue
            // past a scan exception.
            EventAggregator.TriggerUpdateMemoryReport();
            EventAggregator.OnLoadedPlxFile(this);
            return true;
        }



        /// <summary>
        /// Prefixes the ID number (as eight hex digits) and the version to the common header text
        /// printed by the base class. The base call is always told not to clear, so clearing
        /// happens only here.
        /// </summary>
        public void PrintAllHeaders(bool clearOldInfo, RichTextBox rtb)
        {
            if (clearOldInfo)
                rtb.Clear();
            rtb.AppendText("ID number      : 0x" + ((PlxFileHeader)CurrentReadHeader).MagicNumber.ToString("X8") + "\n");
            rtb.AppendText("Version        : " + ((PlxFileHeader)CurrentReadHeader).Version + "\n");
            base.PrintAllHeaders(false, rtb);
        }



        /// <summary>
        /// Walks every data block from dataStart to the end of the file in one pass. For each block
        /// it reads the 16-byte block header, then reads or skips the 2-byte sample words so the
        /// stream stays aligned on the next block. What is stored depends on scanMode and sl, and
        /// printText lists blocks in rtbData. Returns EndOfFile after a complete pass and PostScan,
        /// UserQuit or Error when stopped, PreScan's result if that ends it, or ScanUnnecessary
        /// when a scan is already running.
        /// </summary>
        public override ReasonForStop ScanData(bool printText, bool printWaveformValues, bool printUnsortedUnits, bool printInvalidatedUnits, ScanMode scanMode, SelectiveLoadParameters sl, EphysDataArray.TrodeGroupID group = null)
        {
            //in plx, the timestamps of continuous data is at the start of the data, so discarding continuous data means that it can't contribute to
            //the muax timestamp of data in the channel.  

            bool discardContinuous = sl != null && !sl.MakeContinuousDataAvailable;
            // A null sl means nothing is discarded.
            bool discardWaveforms = sl != null && !sl.MakeSpikeWaveformsAvailable;


            // Event checkboxes are indexed by event header index and filter which event blocks are
            // listed; a null array filters nothing.
            CheckBox[] checkBoxes = EventAggregator.CheckBoxEvents;
            ReasonForStop forceStop = ReasonForStop.NotStopped;

            // Application.DoEvents below pumps UI messages, so a UI action can call back into this
            // method while a scan runs on the same thread; the counter turns such a call into
            // ScanUnnecessary.
            if (entries > 0) //don't reenter
                    return ReasonForStop.ScanUnnecessary;

            // PreScan can end the scan before it starts. Its result is returned unchanged, and
            // entries is not incremented.
            forceStop = PreScan(scanMode, group);
            if (forceStop != ReasonForStop.NotStopped) return forceStop;

            entries++;
            // Each of these warnings is shown at most once per scan.
            bool warningShownChanIDNotListed = false;
            bool warningShownUnitOutOfBound = false;
            


            // Spike waveform buffer reused across blocks and enlarged on demand in the spike case.
            short[] waveform = new short[128];
            // Allocated fresh for each continuous block whose samples are read.
            short[] waveformContinuous = null;

            // This return happens before the try, so the decrement is done here instead of by the
            // finally block.
            if (br == null)
            {
                MessageBox.Show("No data file has been selected or opened");
                entries--;
                return ReasonForStop.UserQuit;
            }


            // The elapsed scan time is handed to PostScan.
            Stopwatch sw= new Stopwatch();
            sw.Start();
            try
            {
                // Locks the instance for the whole pass so two threads cannot run it at once.
                // Re-entry on the same thread passes a Monitor lock, which is why the entries
                // check exists as well.
                lock (this)
                {
                    // A trodal-group request is widened to loading every unstored spike channel
                    // when the file is under 500,000,000 bytes or free virtual memory exceeds
                    // twice the file length. For example, a 300,000,000-byte file is always
                    // widened, but a 1,000,000,000-byte file is widened only with more than
                    // 2,000,000,000 bytes free.
                    if (scanMode == ScanMode.StoreTrodalGroup)
                        if (readFileLength < 500000000 || Tools.GetAvailableVirtualMemory() > (ulong)readFileLength * 2)
                            scanMode = ScanMode.StoreUnstoredSpikeChannels;

                    // In full-store mode, files over 2e9 bytes never keep continuous samples,
                    // whatever sl says. Their blocks are still counted and located.
                    if (scanMode == ScanMode.StoreEverythingAllowedBySelectiveLoadParameters)
                        if (readFileLength > 2e9)
                            discardContinuous = true;

                    // Text-box updates are marshalled to the UI thread. The tabs are set with a
                    // blocking Invoke so they are in place before the header row is appended.
                    if (printText)
                        rtbData.BeginInvoke(new Clear(rtbData.Clear));
                    // Cleared at the start and end of every scan. Setting it during the scan stops
                    // the loop at the next block.
                    StopReadFlag = false;
                    if (printText)
                    {
                        int[] tabs = { 0, 50, 125, 200, 250, 300, 350 };
                        rtbData.Invoke(new MethodInvoker(() =>
                        {
                            rtbData.SelectionTabs = tabs;
                        }));
                        rtbData.BeginInvoke(new Action<string>(rtbData.AppendText), "Index\tticks\tsecs\tType\tID\tunit\tName\n");
                    }

                    // Every scan restarts at the first data block.
                    br.BaseStream.Position = dataStart;
                    StringBuilder strDisplayMinibuffer = new StringBuilder("");
                    long maxFoundTimestamp = (long)((PlxFileHeader)CurrentReadHeader).LastTimestampTicks;
                    // The maximum timestamp is rebuilt from zero using the blocks found, not taken
                    // from the header.
                    maxFoundTimestamp = 0;

                    int numDisplayedBlocks = 0;
                    int numberOfValues;
                    int numSingleWires;
                    // Spike blocks are accepted only for index1 below this count, so a missing
                    // SingleWireArray rejects every spike channel.
                    if (DataArray.SingleWireArray == null)
                        numSingleWires = 0;
                    else
                        numSingleWires = DataArray.SingleWireArray.Length;
                    StringBuilder sb = new StringBuilder();
                    try
                    {
                        // The loop has no condition. It ends only by break: at end of stream, on
                        // an unreadable block header, on a user quit or a memory refusal, or after
                        // an Abort answer sets Error.
                        for (int index = 0; ; index++)
                        {
                            if (StopReadFlag)
                            {
                                forceStop = ReasonForStop.UserQuit;
                                MessageBox.Show("Quitting file read.");
                                break;
                            }
                            // Reaching the exact end of the stream is the normal exit.
                            if (br.BaseStream.Position == br.BaseStream.Length)
                            {
                                forceStop = ReasonForStop.EndOfFile;
                                break;
                            }
                            // A block header that cannot be read in full counts as end of file, so
                            // the data read so far still goes through PostScan.
                            if (!ReadDataBlockHeader())
                            {
                                MessageBox.Show("File may be corrupted.  Will not continue reading datablocks, but some header data may still be present.");
                                forceStop = ReasonForStop.EndOfFile;
                                break;
                            }
                            // For continuous and spike waveform blocks, the timestamp is advanced
                            // to the last sample. For example, a block stamped 1000 with 1
                            // waveform of 100 words gives 1000 + 100 - 1 = 1099. The largest such
                            // value seen becomes maxFoundTimestamp.
                            long foundTimestamp = tmpReadDataBlockHeader.GetEntireTimestamp();
                            if (tmpReadDataBlockHeader.Type == DataType.ContinuousWaveform || tmpReadDataBlockHeader.Type == DataType.SpikeWaveform)
                                foundTimestamp += tmpReadDataBlockHeader.NumberOfWaveforms * tmpReadDataBlockHeader.NumberOfWordsInWaveform - 1;
                            if (maxFoundTimestamp < foundTimestamp)
                                maxFoundTimestamp = foundTimestamp;
                            // Word count of the block's payload. Each word is 2 bytes on disk and
                            // must be consumed before the next header can be read.
                            numberOfValues = tmpReadDataBlockHeader.NumberOfWaveforms * tmpReadDataBlockHeader.NumberOfWordsInWaveform;
                            // With printText, pending text is flushed whenever the displayed-block
                            // count is a multiple of 5000, including 0. The loop pauses 5 ms when
                            // running off the UI thread.
                            if (numDisplayedBlocks % 5000 == 0 & printText)
                            {
                                rtbData.BeginInvoke(new Action<string>(rtbData.AppendText), strDisplayMinibuffer.ToString());
                                strDisplayMinibuffer.Length = 0;
                                if (rtbData.InvokeRequired)
                                    System.Threading.Thread.Sleep(5);
                            }
                            // Every 500 blocks, the progress bar is updated and UI messages are
                            // pumped, which is when StopReadFlag can be set. Every 5000 blocks,
                            // free virtual memory is checked; below 50,000,000 bytes the user may
                            // stop the scan.
                            if (index % 500 == 0)
                            {
                                EventAggregator.UpdateProgressBar(br.BaseStream.Position / (double)readFileLength);
                                Application.DoEvents();
                                if (index % 5000 == 0)
                                {
                                    EventAggregator.TriggerUpdateMemoryReport();
                                    long availableMem = (long)Tools.GetAvailableVirtualMemory();
                                    if (availableMem < 50000000)
                                    {
                                        DialogResult dr = MessageBox.Show("Available memory is getting low. Continue loading file? (This may fail, and it is recommended you use \"Load Selective\", which allows selective loading of some file components and not others.", "Warning", MessageBoxButtons.YesNo);
                                        if (dr == DialogResult.No)
                                        {
                                            forceStop = ReasonForStop.UserQuit;
                                            break;
                                        }
                                    }
                                }
                            }

                            // Decides whether this block is listed; the cases below set it.
                            bool print = false;

                            bool wantWaveformData = false;
                            short chan1 = tmpReadDataBlockHeader.ChannelID;
                            short index1;

                            // The cases below read or skip the block's numberOfValues * 2 bytes of
                            // payload so that br lands on the next block header.
                            switch (tmpReadDataBlockHeader.Type)
                            {
                                case DataType.SpikeWaveform:
                                case DataType.StereotrodeWaveform:
                                case DataType.TetrodeWaveform:

                                    // A waveform count of zero with a nonzero word count is read
                                    // as one waveform. For example, 0 waveforms of 32 words gives
                                    // 32 values.
                                    if (tmpReadDataBlockHeader.NumberOfWaveforms == 0 && tmpReadDataBlockHeader.NumberOfWordsInWaveform > 0) //if only one waveform per block
                                    {
                                        tmpReadDataBlockHeader.NumberOfWaveforms = 1;
                                        numberOfValues = tmpReadDataBlockHeader.NumberOfWaveforms * tmpReadDataBlockHeader.NumberOfWordsInWaveform;
                                    }
                                    // A file with no spike channels still has its spike payload
                                    // skipped to keep the stream aligned.
                                    if (CurrentReadHeader.NumSpikeChannels == 0)
                                    {
                                        if (numberOfValues > 0)
                                            br.ReadBytes(numberOfValues * 2);
                                        break;
                                    }
                                    // Channel IDs outside the lookup table map to -1, which is
                                    // reported below as not listed in the header.
                                    if (chan1 >= 0 && chan1 < CurrentReadHeader.getIndexFromSpikeChannelID.Length)
                                        index1 = CurrentReadHeader.getIndexFromSpikeChannelID[chan1];
                                    else
                                        index1 = -1;
                                    // Waveforms are wanted in four cases: in full-store mode
                                    // unless sl discards them, for wires of the requested trodal
                                    // group, for the single requested wire, or for every channel
                                    // in StoreUnstoredSpikeChannels.
                                    wantWaveformData = (scanMode == ScanMode.StoreEverythingAllowedBySelectiveLoadParameters && !discardWaveforms) ||
                                                        (scanMode == ScanMode.StoreTrodalGroup && DataArray.TrodeArray[group.TrodalGroupIndex].ContainsWireID(chan1)) ||
                                                        (scanMode == ScanMode.StoreSingleChannelSpikes && DataArray.SingleWireArray[((EphysDataArray.WireID)group).GetWireIndex()].ChannelID == chan1) ||
                                                        scanMode == ScanMode.StoreUnstoredSpikeChannels;

                                    // A channel whose waveforms are already stored is not stored
                                    // again, so repeated scans only fill in missing channels.
                                    if (wantWaveformData && index1 >= 0 && index1 < numSingleWires && DataArray.SingleWireArray[index1].HaveStoredSpikeWaveforms)
                                        wantWaveformData = false;


                                    if (numberOfValues > 0)
                                    {
                                        try
                                        {

                                            // Values go into the buffer only if they will be
                                            // stored or printed; otherwise their bytes are
                                            // skipped.
                                            if (wantWaveformData | printWaveformValues)
                                            {
                                                // The buffer grows only when a block is longer than
                                                // it, and it is reused across blocks; only the first
                                                // numberOfValues entries are valid.
                                                if (numberOfValues >= waveform.Length)
                                                    waveform = new short[numberOfValues];
                                                for (int i = 0; i < numberOfValues; i++)
                                                    waveform[i] = br.ReadInt16();
                                            }
                                            else
                                                br.ReadBytes(2 * numberOfValues);
                                        }
                                        catch (IOException ex)
                                        {
                                            // An IOException here means the payload runs past the
                                            // end of the file, so the scan is marked as at end of
                                            // file.
                                            MessageBox.Show("File appears to be truncated.\r\nError: \"" + ex.Message + "\"");
                                            forceStop = ReasonForStop.EndOfFile;
                                            break;
                                        }
                                    }

                                    // Blocks with unlisted channel IDs are not stored but are
                                    // still listed when printing.
                                    if (index1 < 0 || index1 >= numSingleWires)
                                    {
                                        if (!warningShownChanIDNotListed)
                                            MessageBox.Show("Warning: Found spike data block with channel ID " + chan1 + ", which is not listed in header.");
                                        warningShownChanIDNotListed = true;
                                        print = true;
                                    }
                                    else
                                    {
                                        // Units -1 through 7 are accepted; any other unit brings
                                        // up the out-of-range dialog.
                                        if (tmpReadDataBlockHeader.Unit >= -1 && tmpReadDataBlockHeader.Unit < 8)
                                        {

                                            EphysDataArray.SpikeChannel spikeChannel = DataArray.SingleWireArray[index1];
                                            // Timestamps are stored only while HaveCountedSpikes
                                            // is false. Waveforms can still be stored below after
                                            // that.
                                            if (!spikeChannel.HaveCountedSpikes)
                                            {
                                                // The channel's trodalness comes from the type of
                                                // its first stored block.
                                                if (spikeChannel.NumTotalReadSpikes == 0)
                                                    spikeChannel.Trodalness = GetTrodalnessFromType(tmpReadDataBlockHeader.Type);
                                                // The spike array is sized from the header's total
                                                // count for this channel ID.
                                                if (spikeChannel.Spikes == null)
                                                    spikeChannel.Spikes = new EphysDataArray.Spike[CurrentReadHeader.GetTotalSpikeCount(chan1)];
                                                // The last argument records whether the block
                                                // carried waveform values.
                                                spikeChannel.StoreSpikeTimestamp(tmpReadDataBlockHeader.Unit, tmpReadDataBlockHeader.GetEntireTimestamp(), numberOfValues > 0);
                                            }
                                            if (wantWaveformData)
                                                spikeChannel.StoreSpikeWaveform(tmpReadDataBlockHeader.Unit, waveform, numberOfValues);

                                        }
                                        else if (!warningShownUnitOutOfBound)
                                        {
                                            // Abort stops the scan after this block with Error.
                                            // Ignore silences this dialog for the rest of the
                                            // scan. Retry continues and asks again at the next bad
                                            // unit. In every case the block is still listed.
                                            DialogResult response = MessageBox.Show("Warning: Found spike data block with unit ID " + tmpReadDataBlockHeader.Unit + ", which is not listed in allowed range (0-7).  File may be corrupted. Stop, continue, or ignore error?", "Error", MessageBoxButtons.AbortRetryIgnore);
                                            if (response == DialogResult.Abort) forceStop = ReasonForStop.Error;
                                            else if (response == DialogResult.Ignore) warningShownUnitOutOfBound = true;
                                        }
                                        print = true;
                                    }
                                    break;
                                case DataType.Event:
                                    // Event payload words, if any, are never stored, only skipped.
                                    if (CurrentReadHeader.NumEventChannels == 0)
                                    {
                                        if (numberOfValues > 0)
                                            br.ReadBytes(numberOfValues * 2);
                                        break;
                                    }
                                    if (chan1 >= 0 && chan1 < CurrentReadHeader.getIndexFromEventChannelID.Length)
                                    {
                                        index1 = CurrentReadHeader.getIndexFromEventChannelID[chan1];
                                        if (index1 < 0)
                                        {
                                            // An unknown event ID gets a new header entry. The
                                            // lookup is then repeated so its timestamp is stored
                                            // under the new index.
                                            MessageBox.Show("Warning: Found event ID " + chan1 + " not listed in header.  Will attempt to create new header entry. Resaving file should fix this.");
                                            AddEventHeader(chan1);
                                            index1 = CurrentReadHeader.getIndexFromEventChannelID[chan1];
                                            warningShownChanIDNotListed = true;
                                            print = true;
                                        }
                                        else
                                            print = true;

                                        // An unchecked event checkbox hides that event's blocks
                                        // from the listing only; counting and storing are
                                        // unaffected.
                                        if (index1 >= 0 && checkBoxes != null && index1 < checkBoxes.Length && !checkBoxes[index1].Checked)
                                            print = false;

                                        // Events are counted and stored only while the event
                                        // counts are not yet marked valid.
                                        if (!DataArray.EventAndContinuousCounts.EventCountsValid)
                                        {
                                            if (index1 >= 0 && index1 < DataArray.EventAndContinuousCounts.NumCountedEvents.Length)
                                                DataArray.EventAndContinuousCounts.NumCountedEvents[index1]++;
                                            DataArray.StoreEventTimestamp(index1, tmpReadDataBlockHeader.GetEntireTimestamp());
                                        }
                                    }
                                    else
                                        index1 = -1;
                                    try
                                    {
                                        if (numberOfValues > 0)
                                            br.ReadBytes(numberOfValues * 2);
                                    }
                                    catch (IOException ex)
                                    {
                                        MessageBox.Show("File appears to be truncated.\r\nError: \"" + ex.Message + "\"");
                                        forceStop = ReasonForStop.EndOfFile;
                                    }
                                    break;
                                // Without continuous channels the payload is only skipped.
                                case DataType.ContinuousWaveform:
                                    if (CurrentReadHeader.NumContinuousChannels == 0)
                                    {
                                        if (numberOfValues > 0)
                                        {
                                            try
                                            {
                                                br.ReadBytes(numberOfValues * 2);
                                            }
                                            catch (IOException ex)
                                            {
                                                MessageBox.Show("File appears to be truncated.\r\nError: \"" + ex.Message + "\"");
                                                forceStop = ReasonForStop.EndOfFile;
                                                break;
                                            }
                                        }
                                        break;
                                    }
                                    // Offset of the block's first sample, recorded with the block
                                    // so its samples can later be read by seeking straight to it.
                                    long fileLocationOfSamples = br.BaseStream.Position;
                                    if (chan1 >= 0 && chan1 < CurrentReadHeader.getIndexFromSlowChannelID.Length)
                                        index1 = CurrentReadHeader.getIndexFromSlowChannelID[chan1];
                                    else
                                        index1 = -1;
                                    // Indexes at or above MAX_CHANNELS_IN_OFFLINE_DATA or beyond the continuous header
                                    // array are ignored, so AddContinuousBlockCount and the header
                                    // lookup stay in range.
                                    if (index1 < 0 || index1 >= EphysDataArray.MAX_CHANNELS_IN_OFFLINE_DATA || index1 >= ContinuousHeaderArray.Length)
                                    {
                                        if (!warningShownChanIDNotListed)
                                            MessageBox.Show("Warning: Found slow data block with channel ID " + chan1 + " not listed in header.  Will not be displayed.");
                                        warningShownChanIDNotListed = true;
                                    }
                                    else
                                    {
                                        // Block sample counts are accumulated on every scan,
                                        // whatever is stored.
                                        DataArray.EventAndContinuousCounts.AddContinuousBlockCount(index1, numberOfValues);
                                        // These start at opposite extremes so the first sample
                                        // sets both. If no samples are read, they keep these
                                        // values.
                                        short contMax = short.MinValue;
                                        short contMin = short.MaxValue;
                                        // Samples are kept in full-store mode unless continuous
                                        // data is discarded.
                                        wantWaveformData = (printText & print) || (scanMode == ScanMode.StoreEverythingAllowedBySelectiveLoadParameters && !discardContinuous);
                                        if (numberOfValues > 0)
                                        {
                                            try
                                            {

                                                if (wantWaveformData)
                                                {
                                                    // Min and max are found while reading. For example,
                                                    // samples 3, -7, 12 give max 12 and min -7.
                                                    waveformContinuous = new short[numberOfValues];
                                                    fixed (short* pwc = waveformContinuous)
                                                        for (short* dataSamples = pwc; dataSamples < pwc + numberOfValues; dataSamples++)
                                                        {
                                                            short data = br.ReadInt16();
                                                            *dataSamples = data;
                                                            if (data > contMax) contMax = data;
                                                            if (data < contMin) contMin = data;
                                                        }
                                                }
                                                else
                                                    br.ReadBytes(2 * numberOfValues);
                                            }
                                            catch (IOException ex)
                                            {
                                                MessageBox.Show("File appears to be truncated.\r\nError: \"" + ex.Message + "\"");
                                                forceStop = ReasonForStop.EndOfFile;
                                                break;
                                            }
                                        }
                                        if (!DataArray.EventAndContinuousCounts.ContinuousCountsValid)
                                        { //we could use peeking to save having to read unwanted data, but it's on the margin whether that's better/faster than reading and discarding
                                            // Records the block's offset, word count, timestamp,
                                            // exact frequency and min/max. Samples are passed only
                                            // if they were read; otherwise null is passed.
                                            DataArray.StoreContinuousBlock(index1, chan1, tmpReadDataBlockHeader.NumberOfWordsInWaveform, fileLocationOfSamples, tmpReadDataBlockHeader.GetEntireTimestamp(),
                                            ContinuousHeaderArray[index1].ExactAdFrequency, wantWaveformData ? waveformContinuous : null, contMax, contMin);

                                        }
                                    }
                                    break;
                                default:
                                    // Unknown block types share the once-per-scan warning flag
                                    // with unlisted channel IDs.
                                    if (!warningShownChanIDNotListed)
                                        MessageBox.Show("Warning: found unrecognized event type " + tmpReadDataBlockHeader.Type);
                                    warningShownChanIDNotListed = true;
                                    index1 = 0;
                                    break;
                            }

                            // PrintText fills sb for this block. Text is posted only when it
                            // reports something to show, and only such blocks count toward
                            // numDisplayedBlocks.
                            if (printText & print && PrintText(ref sb, index, waveform, waveformContinuous, printUnsortedUnits, printInvalidatedUnits, printWaveformValues))
                            {
                                rtbData.BeginInvoke(new Action<string>(rtbData.AppendText), sb.ToString());
                                sb.Clear();
                                numDisplayedBlocks++;
                            }
                            // Only an Abort answer from the unit dialog ends the loop here.
                            if (forceStop == ReasonForStop.Error) break;

                        }
                        // The progress bar is reset on every loop exit. Any stop other than
                        // EndOfFile returns here, before PostScan runs.
                        EventAggregator.UpdateProgressBar(0);
                        if (forceStop != ReasonForStop.EndOfFile)
                            return forceStop;
                    }
                    catch (Exception ex)
                    {
                        // Unexpected exceptions end the scan with Error and skip PostScan.
                        MessageBox.Show("Error: \"" + ex.Message + "\" while reading data blocks. Cannot load file.");
                        EventAggregator.UpdateProgressBar(0);//if we don't do this, the program constantly steals focus whenever an datablock is read
                        return ReasonForStop.Error;
                    }

                    sw.Stop();

                    // PostScan receives the largest block timestamp and the elapsed milliseconds
                    // of the completed pass.
                    PostScan(scanMode, group, maxFoundTimestamp, sw.ElapsedMilliseconds);

                    if (strDisplayMinibuffer.Length > 0 & printText)
                    {
                        rtbData.BeginInvoke(new Action<string>(rtbData.AppendText), strDisplayMinibuffer.ToString());
                    }

                    if (rtbData != null)
                        rtbData.BeginInvoke(new MethodInvoker(() => rtbData.Refresh()));
                    StopReadFlag = false;
                }
                EventAggregator.TriggerUpdateMemoryReport();

                return forceStop;
                }
            finally
            {
                // Runs for every exit once the try has begun, including returns from inside the
                // lock.
                entries--;
                EventAggregator.TriggerSetStatusText("");
            }

        }





        /// <summary>
        /// Loads one continuous block by seeking to its FileLocation and reading NumSamples 16-bit
        /// values into RawQuantizedValues, updating the block's max and min as it goes. An existing
        /// array is reused, and its min/max are reset first. Any exception, including a read past
        /// the end of the file, shows a message and returns false.
        /// </summary>
        public override bool ReadContinuousChannelData(EphysDataArray.ContinuousBlockInfo continuousBlockInfo)
        {
            try
            {
                br.BaseStream.Seek(continuousBlockInfo.FileLocation, SeekOrigin.Begin);
                //first we read all datapoints exactly as specified by the plx file.  Then we'll deal with converting to our duration strings.
                if (continuousBlockInfo.RawQuantizedValues == null)
                    continuousBlockInfo.RawQuantizedValues = new short[continuousBlockInfo.NumSamples];
                else
                {
                    continuousBlockInfo.MaxSampleValueInBlock = short.MinValue;
                    continuousBlockInfo.MinSampleValueInBlock = short.MaxValue;
                }

                // The double max/min fields are pinned so the loop can update them through
                // pointers.
                fixed (short* samples = continuousBlockInfo.RawQuantizedValues)
                fixed (double* maximum = &continuousBlockInfo.MaxSampleValueInBlock, minimum = &continuousBlockInfo.MinSampleValueInBlock)
                    for (short* si = samples; si < samples + continuousBlockInfo.NumSamples; si++)
                    {
                        short data = br.ReadInt16();
                        *si = data;
                        if (data > *maximum) *maximum = data;
                        if (data < *minimum) *minimum = data;
                    }
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error " + ex.Message + " reading sample data");
                return false;
            }
        }

        /// <summary>
        /// Reads one spike channel record at the current position into SpikeHeaderArray[chan],
        /// which must already exist. Fields are read in file order, and the method must be called
        /// once per channel in sequence.
        /// </summary>
        public override bool ReadSpikeChannelHeader(int chan)
        {
            SpikeChanHeader ch = SpikeHeaderArray[chan];
            ch.Name = ReadString(br, 32);
            ch.SigName = ReadString(br, 32);
            ch.ChannelID = br.ReadInt32();
            ch.WFRate = br.ReadInt32();
            ch.Sig = br.ReadInt32();
            ch.RefID = br.ReadInt32();
            ch.ChannelSpecificGain = br.ReadInt32();
            ch.Filter = br.ReadInt32();
            ch.Threshold = br.ReadInt32();
            ch.Method = br.ReadInt32();
            ch.NUnitTypes = br.ReadInt32();
            // A stored gain of zero is replaced by 1.
            if (ch.ChannelSpecificGain == 0) ch.ChannelSpecificGain = 1;


            // Per-unit sort data follows: 64 template words per unit, one fit value per unit, the
            // sort width, then 2 × 4 box words per unit.
            for (int i = 0; i < PlxGlobals.PLX_MaxUnitTypesInTSCountArray; i++)
                for (int j = 0; j < 64; j++)
                    ch.PLX_Template[i, j] = br.ReadInt16();
            for (int i = 0; i < PlxGlobals.PLX_MaxUnitTypesInTSCountArray; i++)
                ch.PLX_Fit[i] = br.ReadInt32();
            ch.SortWidth = br.ReadInt32();
            for (int i = 0; i < PlxGlobals.PLX_MaxUnitTypesInTSCountArray; i++)
                for (int j = 0; j < 2; j++)
                    for (int k = 0; k < 4; k++)
                        ch.PLX_Boxes[i, j, k] = br.ReadInt16();

            ch.SortBeg = br.ReadInt32();
            // ReadString only skips bytes here; 128 bytes and then 44 more end the record.
            ReadString(br, 128);
            ReadString(br, 11 * 4);
            return true;
        }


        /// <summary>
        /// Event channel record: a 32-byte name and a 4-byte ID, followed by 128 + 132 skipped
        /// bytes.
        /// </summary>
        public override bool ReadEventHeader(int chan)
        {
            EventHeaderArray[chan].Name = ReadString(br, 32);
            EventHeaderArray[chan].EventID = br.ReadInt32();
            ReadString(br, 128);
            ReadString(br, 33 * 4);
            return true;
        }


        /// <summary>
        /// Continuous channel record. From version 200, the exact frequency is read and kept only
        /// if it is within 10 of the approximate rate; for example, 40000.5 against 40000 is kept,
        /// but 40020 is replaced by 40000. Older versions use the approximate rate. Both branches
        /// consume 112 bytes after the 128-byte skip (8 + 104, or 112).
        /// </summary>
        public override bool ReadContinuousChannelHeader(int chan)
        {
            PlxContinuousChannelHeader ch = (PlxContinuousChannelHeader)ContinuousHeaderArray[chan];
            ch.Name = ReadString(br, 32);
            ch.ChannelID = br.ReadInt32();
            ch.AdSampleRateApproximate = br.ReadInt32();
            ch.ChannelSpecificGain = br.ReadInt32();
            ch.Enabled = br.ReadInt32();
            ch.PreAmpGain = br.ReadInt32();
            ch.SpikeChannel = br.ReadInt32();
            ReadString(br, 128);
            if (((PlxFileHeader)CurrentReadHeader).Version >= 200)
            {
                ch.ExactAdFrequency = br.ReadDouble();
                if (Math.Abs(ch.ExactAdFrequency - ch.AdSampleRateApproximate) > 10)
                {
                    if (!warningShown)
                    {
                        MessageBox.Show("Warning: exact frequency field value " + ch.ExactAdFrequency + " is not close to approximate value " + ch.AdSampleRateApproximate + "\r\nWill discard exact value in favor of approximate");
                        warningShown = true;
                    }
                    ch.ExactAdFrequency = ch.AdSampleRateApproximate;
                }
                ReadString(br, 13 * 8);
            }
            else
            {
                ch.ExactAdFrequency = ch.AdSampleRateApproximate;
                ReadString(br, 28 * 4);
            }
            return true;
        }




        /// <summary>
        /// Fills the shared tmpReadDataBlockHeader from the next 16 bytes: type, upper and lower
        /// timestamp parts, channel, unit, waveform count and words per waveform. ScanData reads
        /// the payload right after. An exception, such as a short read at the end of the stream,
        /// shows a message and returns false.
        /// </summary>
        public override bool ReadDataBlockHeader()
        {
            try
            {
                tmpReadDataBlockHeader.Type = (DataType)br.ReadInt16();
                tmpReadDataBlockHeader.UpperByteOf5ByteTimestamp = br.ReadUInt16();
                tmpReadDataBlockHeader.TimeStampLower4Bytes = br.ReadUInt32();
                tmpReadDataBlockHeader.ChannelID = br.ReadInt16();
                tmpReadDataBlockHeader.Unit = br.ReadInt16();
                tmpReadDataBlockHeader.NumberOfWaveforms = br.ReadInt16();
                tmpReadDataBlockHeader.NumberOfWordsInWaveform = br.ReadInt16();
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error: \"" + ex.Message + "\"\r\nwhile reading data block header");
                return false;
            }
        }


        /// <summary>
        /// True if the header holds any nonzero timestamp or waveform count among the units each
        /// spike channel declares, or any nonzero event count. False means every one of those
        /// counts is zero.
        /// </summary>
        public bool HaveCounts()
        {
            for (int i = 0; i < CurrentReadHeader.NumSpikeChannels; i++)
            {
                for (int j = 0; j < SpikeHeaderArray[i].NUnitTypes; j++)
                {
                    if (CurrentReadHeader.TSCounts[i, j] > 0) return true;
                    if (CurrentReadHeader.WFCounts[i, j] > 0) return true;
                }
            }
            for (int i = 0; i < CurrentReadHeader.NumEventChannels; i++)
            {
                if (CurrentReadHeader.EVCounts[i] > 0)
                    return true;
            }
            return false;
        }


        #region Header Structures
        /// <summary>
        /// File header that, beyond the base fields, keeps the auxiliary waveform and pre-threshold
        /// lengths used to seed every spike channel header.
        /// </summary>
        public class PlxFileHeader : FileHeader
        {
            public PlxFileHeader() { }

            public PlxFileHeader(double adfreq, int numSpikeChans, int numEventchans, int numSlowchans, int numPointsWave, int numPointsPreThreshold,
                byte bitsPerData, ushort spikeMagnitudeMV, ushort slowMagnitudeMV, ushort preAmpGain, byte widebandScaleFactorBits, byte trodalness, 
                string comment, System.DateTime startTime)
                : base(adfreq, numSpikeChans, numEventchans, numSlowchans, bitsPerData, spikeMagnitudeMV, slowMagnitudeMV, preAmpGain, widebandScaleFactorBits, 
                trodalness, comment, startTime)
            {
                NumPointsPreThresholdAuxiliary = numPointsPreThreshold;
                NumPointsWaveAuxiliary = numPointsWave;
            }
            /// <summary>
            /// Defaults for a new header: the fixed ID number, version 200 and a comment of 128 pad
            /// characters, set before the base defaults.
            /// </summary>
            protected override void Init()
            {
                this.MagicNumber = 0x58454c50;
                this.Version = 200;
                this.Comment = "".PadRight(128, PlxGlobals.PadChar);
                base.Init();
            }

            /// <summary>
            /// Reads the fixed leading fields, then the version-dependent fields. It finally seeks
            /// to offset 7504, so the channel headers are read from there however many bytes the
            /// version consumed. Returns false with a message on any exception.
            /// </summary>
            public override bool ReadHeader(BinaryReader br)
            {
                try
                {
                    this.MagicNumber = br.ReadUInt32();
                    this.Version = br.ReadInt32();
                    this.Comment = ReadString(br, 128);
                    this.ADFrequency = br.ReadInt32();
                    this.NumSpikeChannels = br.ReadInt32();
                    this.NumEventChannels = br.ReadInt32();
                    this.NumContinuousChannels = br.ReadInt32();
                    this.NumPointsWaveAuxiliary = br.ReadInt32();
                    this.NumPointsPreThresholdAuxiliary = br.ReadInt32();
                    this.Year = br.ReadInt32();
                    this.Month = br.ReadInt32();
                    this.Day = br.ReadInt32();
                    this.Hour = br.ReadInt32();
                    this.Minute = br.ReadInt32();
                    this.Second = br.ReadInt32();
                    this.FastRead = br.ReadInt32();
                    this.WaveformFreq = br.ReadInt32();
                    this.LastTimestampTicks = br.ReadDouble();

                    // Cleared on every read. ReadDisplayAllHeaders checks it after the scan to
                    // decide whether to reprint the counts.
                    ChangedCountsFlag = false;

                    //adjust problematic 277 settings
                    if (ADFrequency % 44100 == 0 && Version == 200 && Year <= 2014 && NumSpikeChannels == 0)
                    {
                        // For example, 88200 passes the test (88200 % 44100 == 0) and becomes
                        // 10000 if the other three conditions also hold.
                        MessageBox.Show("Warning: AD frequency will be corrected from " + ADFrequency + " to 10,000Hz");
                        ADFrequency = 10000;
                    }
                    // Defaults for files older than version 103, which lack these fields; newer
                    // versions overwrite them below.
                    PreAmpGain = 1000;
                    SpikeMaxMagnitudeMV_singleSided = 3000;
                    SlowMaxMagnitudeMV_singleSided = 5000;
                    BitsPerSpikeSample = 12;
                    BitsPerSlowSample = 12;
                    if (this.Version >= 103)
                    {
                        // A stored trodalness of 0 is read as 1.
                        this.Trodalness = br.ReadByte();
                        if (Trodalness == 0) Trodalness = 1;
                        this.DataTrodalness = br.ReadByte();
                        this.BitsPerSpikeSample = br.ReadByte();
                        this.BitsPerSlowSample = br.ReadByte();
                        this.SpikeMaxMagnitudeMV_singleSided = br.ReadUInt16();
                        this.SlowMaxMagnitudeMV_singleSided = br.ReadUInt16();
                        if (this.Version >= 105)
                        {
                            this.PreAmpGain = br.ReadUInt16();

                            if (this.Version >= 200)
                            {
                                this.WidebandScaleFactorBits = br.ReadByte();
                                this.ExactAdFrequency = br.ReadDouble();
                                StartTimeMilliseconds = br.ReadUInt16();
                                ReadString(br, 35); //skip 35
                                if (Math.Abs(ExactAdFrequency - ADFrequency) > 10)
                                {
                                    MessageBox.Show("Warning: exact frequency field value " + ExactAdFrequency + " is not close to approximate value " + ADFrequency + "\r\nWill discard exact value in favor of approximate"); 
                                    ExactAdFrequency = ADFrequency;
                                }

                            }
                            else
                            {
                                this.WidebandScaleFactorBits = 0;
                                this.ExactAdFrequency = ADFrequency;
                                ReadString(br, 46);
                            }
                            // Count tables exist only from version 105. Timestamp and waveform
                            // counts are read per channel row and unit, then one run of ints in
                            // which entries below 300 go to EVCounts and any beyond go to
                            // ContinuousCounts, offset by 300; for example, entry 305 lands in
                            // ContinuousCounts[5].
                            for (int i = 0; i < TSCounts.GetLength(0); i++)
                                for (int j = 0; j < PlxGlobals.PLX_MaxUnitTypesInTSCountArray; j++)
                                    this.TSCounts[i, j] = br.ReadInt32();
                            for (int i = 0; i < WFCounts.GetLength(0); i++)
                                for (int j = 0; j < PlxGlobals.PLX_MaxUnitTypesInTSCountArray; j++)
                                    this.WFCounts[i, j] = br.ReadInt32();
                            for (int i = 0; i < EVCounts.Length; i++)
                            {
                                if (i < 300) EVCounts[i] = br.ReadInt32();
                                else ContinuousCounts[i - 300] = br.ReadInt32();
                            }
                        }
                    }

                    // Absolute seek past any unread header bytes; the channel headers are read
                    // from here.
                    br.BaseStream.Seek(7504, SeekOrigin.Begin);

                    return true;
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error: " + ex.Message + "\r\nWhile reading PLX file header.");
                    return false;
                }
            }
        }




        /// <summary>
        /// The name is padded to 32 pad characters, the width of the name field that
        /// ReadSpikeChannelHeader reads.
        /// </summary>
        public class PlxSpikeChanHeader : SpikeChanHeader
        {
            public PlxSpikeChanHeader() { }
            public PlxSpikeChanHeader(string name, int channelID, int channelSpecificGain, int threshold, PlxFileHeader fh, int referenceChannelID) :
                base(name.PadRight(32, PlxGlobals.PadChar), channelID, 
                    channelSpecificGain, threshold,
                    referenceChannelID)
            { }
        }


        /// <summary>
        /// Passes its values to ContinuousChannelHeader unchanged.
        /// </summary>
        public class PlxContinuousChannelHeader : ContinuousChannelHeader
        {
            public PlxContinuousChannelHeader() { }
            public PlxContinuousChannelHeader(string name, int channelID, double adfreq, int gain, int preampgain) :
                base(name, channelID,
                    adfreq, gain, preampgain)
            { }
        }
        #endregion
    }
}
