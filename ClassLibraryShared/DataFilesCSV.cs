/*
 * Loads a comma-separated text recording of spike, event and continuous (EEG/LFP) channels into
 * the header and data arrays inherited from DataStructuresBase, and reads single continuous blocks
 * back on demand. ReadDisplayAllHeaders drives the load: it opens the stream sr, lets the nested
 * CSVFileHeader parse the name/value file header, then calls the spike, event and continuous
 * channel-header readers in that order. Those readers pass a not-yet-consumed line to one another
 * through unparsedTextLine. It then builds DataArray and calls ScanData, which walks every data
 * line, dispatches on its first column and stores timestamps, waveforms and continuous blocks
 * while reporting progress through EventAggregator.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;
using ClassLibraryShared;
using GalmevanLibrary;
using static ClassLibraryShared.EphysDataArray;

namespace ClassLibraryShared
{
    /// <summary>
    /// Works over the single text reader sr from the base class. The file header, channel headers
    /// and data lines are consumed from it in sequence, so they must be read in that order, and
    /// ReadContinuousChannelData later reads and seeks the same reader.
    /// </summary>
    public class DataFilesCSV : DataStructuresBase
    {
        /// <summary>
        /// A line already read from the file but not yet consumed by a channel-header reader. When
        /// a reader meets a line from another section it returns false and leaves the line here, so
        /// the next section's reader starts from it instead of losing it. A successful read sets it
        /// back to null.
        /// </summary>
        private string unparsedTextLine;
        /// <summary>
        /// Nesting depth of ScanData on this object. The lock in ScanData does not stop the same
        /// thread from entering again, which Application.DoEvents inside the scan loop makes
        /// possible. A non-zero value therefore makes a nested call return ScanUnnecessary at once.
        /// </summary>
        private int entries;

        //  constructor
        public DataFilesCSV(RichTextBox rtbDataText)
        {
            // rtbData receives the per-line text dump when ScanData is asked to print, and it is
            // cleared on each new load. It may be null, which ReadDisplayAllHeaders checks before
            // clearing. CurrentReadHeader stays null until a file header has been read.
            rtbData = rtbDataText;
            CurrentReadHeader = null;
        }


        /// <summary>
        /// Opens filename, reads all header sections, allocates the structures they describe, and
        /// scans the data once to store everything the selective-load parameters allow, writing
        /// header text into rtbHeaderText. It returns true only when the scan finishes without a
        /// quit or error, or after the user chose to continue past a scan exception. A header
        /// failure, a rejected DataArray.Init, a scan error or a user quit returns false. On
        /// success it notifies listeners through EventAggregator.
        /// </summary>
        public override bool ReadDisplayAllHeaders(ListBox availableChannels, RichTextBox rtbHeaderText,
            string filename,
            FileBase.SelectiveLoadParameters selectiveLoad)
        {
            // Any file left open by an earlier load is closed first, so from here on sr belongs to
            // filename.
            CloseFile();

            if (!OpenForReading(filename, true))
            {
                return false;
            }

            // A fresh CSV header replaces the previous one before anything is parsed, so values
            // from an earlier file cannot carry over into this one.
            CurrentReadHeader = new CSVFileHeader();
            EventAggregator.FileChanged = false;
            if (availableChannels != null) availableChannels.Items.Clear();
            rtbHeaderText.Clear();
            if (rtbData != null) rtbData.Clear();

            ReasonForStop reasonForStop = ReasonForStop.NotStopped;

            try
            {
                // read headers
                if (!CurrentReadHeader.ReadHeader(sr))
                {
                    CloseFile();
                    return false;
                }

                // The spike channel count sets the size of SpikeHeaderArray below. A count outside
                // 0 to 4095, such as a negative value from a damaged header line, stops the load
                // before any array is allocated.
                if (CurrentReadHeader.NumSpikeChannels < 0 || CurrentReadHeader.NumSpikeChannels > 4095)
                {
                    MessageBox.Show("Header has invalid number of spike channels " +
                                    CurrentReadHeader.NumSpikeChannels +
                                    ", file may be corrupted. Will not read further.");
                    CloseFile();
                    return false;
                }

                // now we have enough info to init buffers for each array
                DataArray = new EphysDataArray(CurrentReadHeader);

                // forget the old header structures
                SpikeHeaderArray = new SpikeChanHeader[CurrentReadHeader.NumSpikeChannels];
                // Each header array gets exactly the count the file header declared. The loops
                // below fill it slot by slot, and a slot stays null if its section ends early.
                ContinuousHeaderArray = new ContinuousChannelHeader[CurrentReadHeader.NumContinuousChannels];
                EventHeaderArray = new EventHeader[CurrentReadHeader.NumEventChannels];

                // Cleared so the first spike-header read pulls a fresh line from the stream rather
                // than a line left over from an earlier file.
                unparsedTextLine = null;
                // The sections are read in file order: spike, then event, then continuous. A
                // reader returning false ends its loop early, and the line it stopped on stays in
                // unparsedTextLine for the next loop. For example, with two spike channels
                // declared but only one spike line present, the second call reads the first
                // event-header line and rejects it; ReadEventHeader then starts from that same
                // line.
                for (short i = 0; i < CurrentReadHeader.NumSpikeChannels; i++)
                    if (!ReadSpikeChannelHeader(i))
                        break;

                // Event headers fill EventHeaderArray by index in the order they appear. An event
                // ID missing here can still be added during the scan through AddEventHeader.
                for (short i = 0; i < CurrentReadHeader.NumEventChannels; i++)
                    if (!ReadEventHeader(i))
                        break;

                // Continuous headers are read after the event section. Each header's exact sample
                // rate is later passed along with every continuous block the scan stores.
                for (short i = 0; i < CurrentReadHeader.NumContinuousChannels; i++)
                    if (!ReadContinuousChannelHeader(i))
                        break;

                // DataArray.Init receives the filled header arrays together with the
                // selective-load choices. If it refuses, the load stops here before any header
                // text is printed.
                if (!DataArray.Init(selectiveLoad, CurrentReadHeader, SpikeHeaderArray, EventHeaderArray,
                        ContinuousHeaderArray))
                    return false;

                // now that we have counts for minutes, recordings, etc., we can print
                // out some header text to the user
                PrintAllHeaders(true, rtbHeaderText);

                // now read through data to validate and count any data where counts in headers
                // are missing or wrong
                try
                {
                    // Pumps pending window messages so the header text just printed is drawn
                    // before the potentially long scan starts.
                    Application.DoEvents();

                    // This is the first full pass over the data. ScanData counts and stores
                    // whatever the selective-load parameters permit and may correct counts the
                    // header lacked. Its result decides the outcome below: UserQuit and Error end
                    // the load, while any other reason lets it finish.
                    reasonForStop = ScanData(false, false, false, false,
                        ScanMode.StoreEverythingAllowedBySelectiveLoadParameters, selectiveLoad);

                    // When the scan replaced header counts, the corrected headers are appended
                    // under a notice instead of replacing the first printout, so both stay
                    // visible.
                    if (CurrentReadHeader.ChangedCountsFlag)
                    {
                        rtbHeaderText.AppendText(
                            "\r\n\r\nTimestamp/event counts in header are missing or inaccurate.  Counts shown below were obtained by scanning entire file.\n\n");
                        PrintAllHeaders(false, rtbHeaderText);
                    }

                    // A user quit returns false without a further message. The quit was chosen
                    // inside the scan itself, either with the Quit button or by declining to
                    // continue when memory ran low.
                    if (reasonForStop == ReasonForStop.UserQuit)
                    {
                        return false;
                    }

                    if (reasonForStop == ReasonForStop.Error)
                    {
                        MessageBox.Show("Failed to fully read datablocks for file: \"" + filename +
                                        "\"\r\nFile may be in use, corrupted, or inaccessible.");
                        CloseFile();
                        return false;
                    }
                }
                catch (Exception e)
                {
                    // An exception from the scan is not always fatal. Answering Yes keeps whatever
                    // was stored so far and continues as a successful load, with the error noted
                    // in the header text. Answering No closes the file and fails the load.
                    DialogResult result = MessageBox.Show($"Error: {e.Message}\r\nwhile scanning datablocks in file: \"{filename}\"\r\n\r\nAttempt to work with file? (This is not guaranteed to work)",
                        "Error", MessageBoxButtons.YesNo);
                    if (result == DialogResult.No)
                    {
                        CloseFile();
                        return false;
                    }
                    rtbHeaderText.AppendText("Error reading data blocks : " + e.Message + "\n");
                }
            }
            catch (Exception e)
            {
                // Any exception from header parsing or array setup fails the load. Closing and
                // reporting are wrapped in their own try, so a failure there cannot escape this
                // handler.
                try
                {
                    CloseFile();
                    rtbHeaderText.AppendText("Error reading headers : " + e.Message + "\n");
                }
                catch { }

                return false;
            }
            finally
            {
                // Runs on every exit path, success or failure, to show the header text from its
                // top. The IsDisposed check covers a form that closed while the load was pumping
                // messages.
                if (!rtbHeaderText.IsDisposed)
                {
                    rtbHeaderText.SelectionStart = 0;
                    rtbHeaderText.ScrollToCaret();
                }
            }

            // Listeners are told about the new file only after a successful load, since every
            // failing path above returns before this point.
            EventAggregator.TriggerUpdateMemoryReport();
            EventAggregator.OnLoadedPlxFile(this);
            return true;
        }

        /// <summary>
        /// Prints the shared header description. With clearOldInfo the box is cleared here, and the
        /// base printer is always told not to clear. A call with false therefore appends below the
        /// existing text, as the second printout after a count correction does.
        /// </summary>
        public void PrintAllHeaders(bool clearOldInfo, RichTextBox rtb)
        {
            if (clearOldInfo)
            {
                rtb.Clear();
            }

            base.PrintAllHeaders(false, rtb);
        }

        // scan through each complete data block, create UI for each Spike/unit, count packets,
        // store timestamps for each spike and all event types
        // if printText is true, print each data point within that range (slow)
        // keepMemory stores all timestamps in memory expanding as needed
        public override ReasonForStop ScanData(bool printText, bool printWaveformValues, bool printUnsortedUnits,
            bool printInvalidatedUnits, ScanMode scanMode, FileBase.SelectiveLoadParameters sl,
            TrodeGroupID group = null)
        {
            // Selective loading can withhold continuous data and spike waveforms; with no
            // parameters both are kept. checkedList holds the event check boxes, which later
            // decide which events are printed but not which are stored.
            CheckBox[] checkedList = EventAggregator.CheckBoxEvents;
            bool skipContinuousData = (sl != null) && (!sl.MakeContinuousDataAvailable);
            bool skipSpikeData = (sl != null) && (!sl.MakeSpikeWaveformsAvailable);

            ReasonForStop reasonForStop = ReasonForStop.NotStopped;
            // This is the re-entry guard: a nested call, for example one triggered through
            // Application.DoEvents while this scan runs, returns at once. The counter is raised
            // only after PreScan succeeds and is lowered in the finally block below.
            if (entries > 0)
                return ReasonForStop.ScanUnnecessary;

            // PreScan prepares for the requested mode and group. Any result other than NotStopped
            // is returned unchanged before the stream is touched.
            reasonForStop = PreScan(scanMode, group);
            if (reasonForStop != ReasonForStop.NotStopped)
            {
                return reasonForStop;
            }
            entries++;

            bool foundBadUnit = false;
            short[] waveformValues = new short[128];
            short[] continuousValues = null;

            if (sr == null)
            {
                MessageBox.Show("No data file has been selected or opened");
                return ReasonForStop.UserQuit;
            }


            // Times the scan so PostScan receives the elapsed milliseconds.
            Stopwatch st = new Stopwatch();
            st.Start();
            // debug clock
            try
            {
                // only allow one thread in here at a time
                lock (this)
                {
                    // In trodal-group mode, all unstored spike channels are loaded instead of just
                    // the group when the file is under 5E8 bytes or free virtual memory exceeds
                    // twice the file length. For example, a 600,000,000-byte file needs
                    // 1,200,000,000 bytes free; with 2,000,000,000 free the mode switches, and
                    // with 1,000,000,000 free it stays on the group.
                    if (scanMode == ScanMode.StoreTrodalGroup)
                    {
                        if (readFileLength < 5E8 || Tools.GetAvailableVirtualMemory() >
                            (UInt64)readFileLength * 2)
                        {
                            scanMode = ScanMode.StoreUnstoredSpikeChannels;
                        }
                    }

                    if (scanMode == ScanMode.StoreEverythingAllowedBySelectiveLoadParameters)
                    {
                        // For files over 2E9 bytes, a full load keeps continuous sample values
                        // only if the lines are also being printed. The blocks are still counted
                        // and located.
                        if (readFileLength > 2E9)
                        {
                            skipContinuousData = true;
                        }
                    }

                    if (printText)
                    {
                        // Clearing, like every later text update, is posted to the text box's
                        // thread with BeginInvoke so the scan can run off the UI thread. Posts run
                        // in order, so the clear precedes any appended text.
                        rtbData.BeginInvoke((Clear)rtbData.Clear);
                    }

                    // Reset before the loop so that a Quit click from an earlier scan does not
                    // stop this one. The loop tests it at the start of every line.
                    StopReadFlag = false;

                    if (printText)
                    {
                        // The tab stops line up the seven columns of the heading below, from Index
                        // at 0 to Name at 350. They are set with the blocking Invoke, so they are
                        // in place before the heading is posted.
                        int[] tabs = { 0, 50, 125, 200, 250, 300, 350 };


                        rtbData.Invoke(
                            (MethodInvoker)delegate
                            {
                                rtbData.SelectionTabs = tabs;
                            }
                        );

                        rtbData.BeginInvoke((Action<String>)rtbData.AppendText,
                            "Index\tticks\tsecs\tType\tID\tunit\tName\n");
                    }

                    // Batch buffer that is flushed to the text box every 5000 printed lines and
                    // once more after the scan.
                    StringBuilder textLines = new StringBuilder("");
                    // haveBadID and foundBadUnit make each kind of warning appear once per scan
                    // instead of on every offending line.
                    bool haveBadID = false;
                    long topTimeStampInFile = (long)CurrentReadHeader.LastTimestampTicks;
                    topTimeStampInFile = 0;
                    // Counts the lines actually printed; it advances only when PrintText returns
                    // true.
                    int numWinTextLines = 0;
                    // Number of spike channel slots. Channel indices at or beyond this value are
                    // treated as channels not listed in the header.
                    int arrayLength = DataArray.SingleWireArray.Length;
                    // sb collects the text for one printed line and is cleared after each post.
                    StringBuilder sb = new StringBuilder();
                    try
                    {
                        // i counts every line that reached parsing, including skipped unknown
                        // types. It paces progress updates, bounds the tolerance for unknown
                        // types, and is passed to PrintText. Comment, separator, heading and blank
                        // lines are dropped before i advances.
                        int i = 0;
                        while (true)
                        {
                            // if user has clicked Quit button, break out of loop
                            if (StopReadFlag == true)
                            {
                                // The flag can change only while messages are pumped or from
                                // another thread. The quit therefore takes effect at the start of
                                // a line, after this message box.
                                reasonForStop = ReasonForStop.UserQuit;
                                MessageBox.Show("Quitting file read.");
                                break;
                            }

                            // if at end of file, break out of loop
                            if (sr.EndOfStream)
                            {
                                // EndOfFile is the only reason that lets the scan go on to
                                // PostScan after the loop.
                                reasonForStop = ReasonForStop.EndOfFile;
                                break;
                            }

                            // read header of data block
                            string blockLine = sr.ReadLine();

                            if (blockLine == null)
                            {
                                reasonForStop = ReasonForStop.EndOfFile;
                                break;
                            }

                            // Trimmed before the prefix tests so that leading spaces and trailing
                            // whitespace do not defeat them.
                            blockLine = blockLine.Trim();
                            // Ignore comments and format line
                            if (blockLine.StartsWith("=") || blockLine == "" || blockLine.StartsWith("Data type"))
                                continue;

                            // I think everything that remains is data lines

                            string[] items = blockLine.Split(',');
                            if (items == null)
                                break;

                            // Every data line needs type, timestamp and channel ID, in that order;
                            // an event written without a name has no more.
                            if (items.Length < 3)
                            {
                                // A shorter line ends the scan with the reason still NotStopped,
                                // which is returned as-is after the loop. The caller then neither
                                // fails nor runs PostScan.
                                MessageBox.Show("Error: data line " + i + " needs at least 3 comma-separated items: \"" +
                                                blockLine + "\"");
                                break;
                            }

                            // Columns 1 and 2 are parsed before the type column is examined, so
                            // even an unrecognized line must carry a numeric channel ID and
                            // timestamp. A failure throws and is caught after the loop as a scan
                            // Error.
                            if (!Int16.TryParse(items[2], out tmpReadDataBlockHeader.ChannelID))
                            {
                                throw new Exception("Error: data line has unparseable ID \"" + items[2] + "\"");
                            }

                            if (!Int64.TryParse(items[1], out Int64 timestamp))
                            {
                                throw new Exception("Error: continuous channel header for channel " +
                                                    tmpReadDataBlockHeader.ChannelID + " has unparseable timestamp \"" +
                                                    items[1] + "\"");
                            }

                            // The type column decides how many samples follow. A spike line
                            // carries type, timestamp, channel and unit before its samples, so its
                            // count is the item count minus four. A continuous line has no unit
                            // column, so its count is the item count minus three. For example,
                            // "Spike,1000,5,a,10,20,30" gives 3 samples of unit 1.
                            switch (items[0])
                            {
                                case "Spike":
                                    tmpReadDataBlockHeader.Type = DataType.SpikeWaveform;
                                    tmpReadDataBlockHeader.NumberOfWaveforms = 1;
                                    tmpReadDataBlockHeader.NumberOfWordsInWaveform = items.Length - 4;
                                    // Column 3 is the unit as GetUnitName writes it; an unknown name
                                    // falls outside the allowed range below.
                                    string unitName = items[3].Trim();
                                    // "unsorted" maps to 0, "invalidated" to -1, and a single
                                    // character to its offset from 'a' plus one, so "a" gives 1
                                    // and "c" gives 3. An empty or longer name gives
                                    // short.MinValue. A spike line of only three items has no unit
                                    // column, throws here, and ends the scan as an Error.
                                    tmpReadDataBlockHeader.Unit = (short)(unitName == "unsorted" ? 0 : unitName == "invalidated" ? -1
                                        : unitName.Length == 1 ? unitName[0] - 'a' + 1 : short.MinValue);
                                    break;
                                case "Event":
                                    tmpReadDataBlockHeader.Type = DataType.Event;
                                    tmpReadDataBlockHeader.NumberOfWaveforms = 0;
                                    tmpReadDataBlockHeader.NumberOfWordsInWaveform = 0;
                                    break;
                                case "EEG/LFP":
                                    tmpReadDataBlockHeader.Type = DataType.ContinuousWaveform;
                                    tmpReadDataBlockHeader.NumberOfWaveforms = 1;
                                    tmpReadDataBlockHeader.NumberOfWordsInWaveform = (items.Length - 3);
                                    break;
                                default:
                                    // Unrecognized types are skipped while i is at most 2000,
                                    // which covers the first 2001 counted lines. After that an
                                    // unrecognized type is fatal and ends the scan as an Error.
                                    if (i <= 2000)
                                    {
                                        // skip unrecognized lines near the start of the data
                                        goto nextLine;
                                    }
                                    else
                                    {
                                        throw new Exception("Error: unknown data type: " + items[0]);
                                    }
                            }

                            // store top timestamp/value in file so we know how long file is
                            Int64 finalTimestamp = timestamp;
                            // The end time of a waveform line is estimated as its timestamp plus
                            // its sample count minus one. For the 3-sample spike at 1000, that
                            // gives 1002; an event keeps its own timestamp. The largest such value
                            // over the file is handed to PostScan.
                            if (tmpReadDataBlockHeader.Type == DataType.ContinuousWaveform ||
                                tmpReadDataBlockHeader.Type == DataType.SpikeWaveform)
                            {
                                finalTimestamp += (tmpReadDataBlockHeader.NumberOfWaveforms *
                                                   tmpReadDataBlockHeader.NumberOfWordsInWaveform) -
                                                  1; // ignore fact that waveforms sample at differnt rates - close enough
                            }

                            if (topTimeStampInFile < finalTimestamp)
                            {
                                topTimeStampInFile = finalTimestamp;
                            }

                            // This is the sample count that the branches below parse and store; it
                            // is zero for events.
                            int numberOfValues = tmpReadDataBlockHeader.NumberOfWaveforms *
                                                 tmpReadDataBlockHeader.NumberOfWordsInWaveform;


                            // When printing, textLines is flushed whenever the printed-line count
                            // is a multiple of 5000. On a worker thread the scan then pauses 5 ms
                            // so the posted text does not pile up on the UI thread.
                            if (numWinTextLines % 5000 == 0 & printText)
                            {
                                rtbData.BeginInvoke((Action<String>)rtbData.AppendText, textLines.ToString());
                                textLines.Length = 0;

                                // delay to let other thread catch up if necessary
                                if (rtbData.InvokeRequired)
                                {
                                    System.Threading.Thread.Sleep(5);
                                }
                            }

                            // Every 500 counted lines, the progress bar gets the fraction of bytes
                            // read and the UI is pumped, which is what lets a Quit click set
                            // StopReadFlag. Every 5000 lines the memory report is refreshed. Below
                            // 50,000,000 bytes of free virtual memory the user may stop, and
                            // answering No jumps past the loop as UserQuit.
                            if (i % 500 == 0)
                            {
                                EventAggregator.UpdateProgressBar(sr.BaseStream.Position /
                                                                  (double)readFileLength);
                                Application.DoEvents();
                                if (i % 5000 == 0)
                                {
                                    EventAggregator.TriggerUpdateMemoryReport();
                                    if (Tools.GetAvailableVirtualMemory() <
                                        50000000) // enough for one extra array
                                    {
                                        DialogResult result2 = MessageBox.Show(
                                            "Available memory is getting low. Continue loading file? (This may fail, and it is recommended you use \"Load Selective\", which allows selective loading of some file components and not others.",
                                            "Warning",
                                            MessageBoxButtons.YesNo);
                                        if (result2 == DialogResult.No)
                                        {
                                            reasonForStop = ReasonForStop.UserQuit;
                                            goto outOfLoop;
                                        }
                                    }
                                }
                            }

                            // haveData decides only whether this line is printed; storeData
                            // decides whether its waveform or sample values are kept.
                            bool haveData = false; // do we have data for this channel or ID?
                            bool storeData = false;
                            // Starts as the raw channel ID and is replaced by the array slot that
                            // the ID maps to, or by -1 when the ID has no slot.
                            short dataArrayIndex = tmpReadDataBlockHeader.ChannelID;
                            switch (tmpReadDataBlockHeader.Type)
                            {
                                case DataType.SpikeWaveform:
                                case DataType.StereotrodeWaveform:
                                case DataType.TetrodeWaveform:

                                    // A waveform count of zero with samples present is treated as
                                    // one waveform, so numberOfValues equals the sample count.
                                    if (tmpReadDataBlockHeader.NumberOfWaveforms == 0 &&
                                        tmpReadDataBlockHeader.NumberOfWordsInWaveform > 0)
                                    {
                                        // convert to single waveform rather than array of waveforms
                                        tmpReadDataBlockHeader.NumberOfWaveforms = 1;
                                        numberOfValues = tmpReadDataBlockHeader.NumberOfWordsInWaveform;
                                    }

                                    // With no spike channels declared, spike lines are skipped
                                    // entirely: they are not printed, counted or stored.
                                    if (CurrentReadHeader.NumSpikeChannels == 0)
                                    {
                                        goto nextLine;
                                    }

                                    // IDs outside the lookup table get -1 instead of indexing the
                                    // table. Inside it, the table's value is used and is checked
                                    // against arrayLength below.
                                    if (dataArrayIndex < 0 ||
                                        dataArrayIndex >=
                                        CurrentReadHeader.getIndexFromSpikeChannelID.Length)
                                    {
                                        dataArrayIndex = -1;
                                    }
                                    else
                                    {
                                        dataArrayIndex =
                                            CurrentReadHeader.getIndexFromSpikeChannelID[
                                                tmpReadDataBlockHeader.ChannelID];
                                    }

                                    // Waveforms are stored unless selective loading withholds them
                                    // or the channel already holds stored waveforms. A later scan
                                    // of the same file therefore does not store them twice.
                                    storeData = !skipSpikeData;
                                    if (storeData && dataArrayIndex >= 0 && dataArrayIndex < arrayLength)
                                    {
                                        if (DataArray.SingleWireArray[dataArrayIndex].HaveStoredSpikeWaveforms)
                                            storeData = false;
                                    }

                                    if (numberOfValues > 0)
                                    {
                                        try
                                        {
                                            if (storeData | printWaveformValues)
                                            {
                                                // waveformValues starts at 128 samples and is
                                                // replaced with an exactly sized array when a line
                                                // has that many or more. It is reused across lines,
                                                // so entries past numberOfValues may still hold an
                                                // earlier line's samples.
                                                if (numberOfValues >= waveformValues.Length)
                                                {
                                                    waveformValues = new short[numberOfValues];
                                                }

                                                for (int j = 0; j < numberOfValues; j++)
                                                {
                                                    // A sample that fails to parse becomes 0 rather than
                                                    // stopping the scan. An exception from the loop is
                                                    // reported and ends the scan as an Error.
                                                    Int16.TryParse(items[j + 4], out waveformValues[j]);
                                                }
                                            }
                                        }
                                        catch (Exception e)
                                        {
                                            MessageBox.Show("Unparseable spike waveform at timestamp " +
                                                            timestamp + "\r\n\r\n" +
                                                            e.Message + "\"");
                                            reasonForStop = ReasonForStop.Error;
                                            // This break leaves only the switch; the Error check
                                            // after printing then ends the loop.
                                            break;
                                        }
                                    }

                                    // A spike line whose channel has no slot still counts as
                                    // printable, and the warning appears once per scan; nothing is
                                    // stored for it.
                                    if (dataArrayIndex < 0 ||
                                        dataArrayIndex >= arrayLength)
                                    {
                                        // it's a channel we didn't list in the header due to selectiveLoad
                                        // constraints
                                        if (!haveBadID)
                                        {
                                            MessageBox.Show(
                                                "Warning: Found spike data block with channel ID " +
                                                tmpReadDataBlockHeader.ChannelID +
                                                ", which is not listed in header.");
                                        }

                                        haveBadID = true;
                                        haveData = true; // so it'll be displayed
                                    }
                                    else if (tmpReadDataBlockHeader.Unit >=
                                             (short)UnitID.MinAllowed &&
                                             tmpReadDataBlockHeader.Unit <=
                                             (short)UnitID.MaxAllowedForPLX)
                                    {
                                        // store timestamp for this block
                                        EphysDataArray.SpikeChannel dataArray =
                                            DataArray.SingleWireArray[dataArrayIndex];

                                        // Timestamps are stored only while the channel's spikes
                                        // have not yet been counted, so later scans that only add
                                        // waveforms leave the timestamp lists alone. The channel's
                                        // trodalness comes from the first spike seen. Its spike
                                        // array is sized from the header's total count for that
                                        // channel ID before the first timestamp is stored.
                                        if (!dataArray.HaveCountedSpikes)
                                        {
                                            if (dataArray.NumTotalReadSpikes == 0)
                                            {
                                                dataArray.Trodalness =
                                                    GetTrodalnessFromType(
                                                        tmpReadDataBlockHeader.Type);
                                            }

                                            if (dataArray.Spikes == null)
                                            {
                                                dataArray.Spikes =
                                                    new EphysDataArray.Spike[
                                                        CurrentReadHeader.GetTotalSpikeCount(
                                                            tmpReadDataBlockHeader.ChannelID)];
                                            }

                                            // The last argument records whether this spike arrived
                                            // with waveform samples.
                                            dataArray.StoreSpikeTimestamp(
                                                tmpReadDataBlockHeader.Unit,
                                                timestamp, numberOfValues > 0);
                                        }

                                        // Waveforms are stored even when the timestamp was stored
                                        // in an earlier scan, as long as storeData survived the
                                        // checks above.
                                        if (storeData)
                                        {
                                            dataArray.StoreSpikeWaveform(tmpReadDataBlockHeader.Unit,
                                                waveformValues,
                                                numberOfValues);
                                        }

                                        haveData = true;
                                    }
                                    else
                                    {
                                        // it's a unit we don't know about
                                        if (!foundBadUnit)
                                        {
                                            // For an out-of-range unit, Abort ends the scan as an
                                            // Error and Ignore silences this warning for the rest
                                            // of the scan. Retry continues but asks again at the
                                            // next bad unit. The line is printed in every case.
                                            DialogResult result2 =
                                                MessageBox.Show(
                                                    "Warning: Found spike data block with unit ID " +
                                                    tmpReadDataBlockHeader.Unit +
                                                    ", which is not listed in allowed range (0-" +
                                                    (short)UnitID.MaxAllowedForPLX +
                                                    ").  File may be corrupted. Stop, continue, or ignore error?",
                                                    "Error", MessageBoxButtons.AbortRetryIgnore);
                                            if (result2 == DialogResult.Abort)
                                            {
                                                reasonForStop = ReasonForStop.Error;
                                            }
                                            else if (result2 == DialogResult.Ignore)
                                            {
                                                foundBadUnit = true;
                                            }
                                        }

                                        haveData = true; // so it'll be displayed
                                    }

                                    break;
                                case DataType.Event:
                                    // With no event channels declared, event lines are skipped.
                                    if (CurrentReadHeader.NumEventChannels == 0)
                                    {
                                        goto nextLine;
                                    }

                                    // An ID beyond the lookup table leaves dataArrayIndex at -1
                                    // and haveData false. The line is then neither stored nor
                                    // printed, and no warning is shown.
                                    if (dataArrayIndex < 0 ||
                                        dataArrayIndex >=
                                        CurrentReadHeader.getIndexFromEventChannelID.Length)
                                    {
                                        dataArrayIndex = -1;
                                    }
                                    else
                                    {
                                        // An ID inside the lookup range but without a slot is
                                        // added as a new event header with an empty name after a
                                        // warning, and is then looked up again.
                                        dataArrayIndex =
                                            CurrentReadHeader.getIndexFromEventChannelID[
                                                tmpReadDataBlockHeader.ChannelID];

                                        if (dataArrayIndex < 0)
                                        {
                                            MessageBox.Show("Warning: Found event ID " +
                                                            tmpReadDataBlockHeader.ChannelID +
                                                            " not listed in header.  Will attempt to create new header entry. Resaving file should fix this.");
                                            AddEventHeader(tmpReadDataBlockHeader.ChannelID, "");
                                            dataArrayIndex =
                                                CurrentReadHeader.getIndexFromEventChannelID[
                                                    tmpReadDataBlockHeader.ChannelID];
                                            haveBadID = true;
                                            haveData = true;
                                        }
                                        else haveData = true;

                                        // An unchecked event box hides that event from the
                                        // printout only; the counting and storing below do not
                                        // look at it.
                                        if (dataArrayIndex >= 0 && checkedList != null &&
                                            dataArrayIndex <
                                            checkedList.Length &&
                                            !checkedList[dataArrayIndex].Checked)
                                        {
                                            haveData = false;
                                        }

                                        // Events are counted and their timestamps stored only
                                        // while the event counts are not yet valid. A scan run
                                        // after the counts became valid therefore adds no events.
                                        if (!DataArray.EventAndContinuousCounts.EventCountsValid)
                                        {
                                            if (dataArrayIndex >= 0 &&
                                                dataArrayIndex <
                                                DataArray.EventAndContinuousCounts.NumCountedEvents.Length)
                                            {
                                                DataArray.EventAndContinuousCounts.NumCountedEvents[
                                                    dataArrayIndex]++;
                                            }

                                            DataArray.StoreEventTimestamp(dataArrayIndex, timestamp);
                                        }
                                    }

                                    break;

                                case DataType.ContinuousWaveform:
                                    // With no continuous channels declared, EEG/LFP lines are
                                    // skipped.
                                    if (CurrentReadHeader.NumContinuousChannels == 0)
                                    {
                                        goto nextLine;
                                    }

                                    // The underlying stream position is saved with the block.
                                    // Because StreamReader reads ahead in buffers, this value
                                    // marks how far the reader has buffered, not where this line
                                    // starts.
                                    Int64 curDataStreamPosition = sr.BaseStream.Position;

                                    // Negative slots and slots of MAX_CHANNELS_IN_OFFLINE_DATA or
                                    // more are treated as channels absent from the header. They
                                    // are warned about once and are neither stored nor printed.
                                    dataArrayIndex =
                                        CurrentReadHeader.getIndexFromSlowChannelID[
                                            tmpReadDataBlockHeader.ChannelID];
                                    if (dataArrayIndex < 0 || dataArrayIndex >= MAX_CHANNELS_IN_OFFLINE_DATA)
                                    {
                                        // it's a channel we didn't list in the header due to selectiveLoad constraints
                                        if (!haveBadID)
                                        {
                                            MessageBox.Show(
                                                "Warning: Found slow data block with channel ID " +
                                                tmpReadDataBlockHeader.ChannelID +
                                                " not listed in header.  Will not be displayed.");
                                        }

                                        haveBadID = true;
                                    }
                                    else
                                    {
                                        haveData = true; // so it'll be displayed
                                        // Max starts at the smallest short and min at the largest,
                                        // so the first sample sets both. When values are not
                                        // parsed, these starting values are what
                                        // StoreContinuousBlock receives.
                                        short maxVal = unchecked((short)0x8000);
                                        short minVal = (short)0x7fff;
                                        // Samples are parsed when the line is to be printed, or
                                        // when a full load keeps continuous data; otherwise only
                                        // the block's count and location are recorded.
                                        storeData = (printText & haveData) || (scanMode ==
                                                                               ScanMode
                                                                                   .StoreEverythingAllowedBySelectiveLoadParameters &&
                                                                               !skipContinuousData);
                                        if (numberOfValues > 0)
                                        {
                                            try
                                            {
                                                if (storeData)
                                                {
                                                    // store values in buffer
                                                    continuousValues = new short[numberOfValues];
                                                    for (int j = 0; j < numberOfValues; j++)
                                                    {
                                                        short val;
                                                        if (items[3 + j].Length == 0)  // have seen a clipped last line
                                                        {
                                                            // we won't be able to correctly calculate the block time
                                                            short[] temp = continuousValues;
                                                            // The block is cut down to the samples before the
                                                            // empty item. For "EEG/LFP,2000,1,5,7," the count
                                                            // starts at 3 and the third item is empty, so the
                                                            // block keeps 2 samples, 5 and 7. This happens only
                                                            // when values are parsed; otherwise the empty item
                                                            // stays in the count.
                                                            numberOfValues = j;
                                                            continuousValues = new short[numberOfValues];
                                                            for (int k = 0; k < numberOfValues; k++)
                                                            {
                                                                continuousValues[k] = temp[k];
                                                            }
                                                            break;   // break out of items[] loop
                                                        }
                                                        else
                                                        {
                                                            // A non-numeric sample becomes 0 and still takes
                                                            // part in the min and max.
                                                            Int16.TryParse(items[3 + j], out val);
                                                        }

                                                        if (val > maxVal)
                                                        {
                                                            maxVal = val;
                                                        }

                                                        if (val < minVal)
                                                        {
                                                            minVal = val;
                                                        }

                                                        continuousValues[j] = val;
                                                    }
                                                }
                                            }
                                            catch (Exception e)
                                            {
                                                MessageBox.Show(
                                                    "Unparseable continuous waveform at timestamp " +
                                                    timestamp + "\r\n\r\n" +
                                                    e.Message + "\"");
                                                reasonForStop = ReasonForStop.Error;
                                                // As in the spike branch, this break leaves only the
                                                // switch, and the Error check after printing then
                                                // ends the loop.
                                                break;
                                            }
                                        }

                                        // The block's sample count is passed on every time. The
                                        // block itself is stored only while continuous counts are
                                        // not yet valid. When values are withheld, null is passed
                                        // in their place, along with the timestamp, stream
                                        // position and the channel's exact sample rate.
                                        DataArray.EventAndContinuousCounts.AddContinuousBlockCount(
                                            dataArrayIndex,
                                            numberOfValues);

                                        if (!DataArray.EventAndContinuousCounts.ContinuousCountsValid)
                                        {
                                            DataArray.StoreContinuousBlock(dataArrayIndex,
                                                tmpReadDataBlockHeader.ChannelID,
                                                numberOfValues,
                                                curDataStreamPosition, timestamp,
                                                ContinuousHeaderArray[dataArrayIndex].ExactAdFrequency,
                                                storeData ? continuousValues : null,
                                                maxVal, minVal);
                                        }
                                    }

                                    break;

                                default:
                                    // Any other block type shows one warning per scan and is
                                    // otherwise not stored or printed.
                                    if (!haveBadID)
                                    {
                                        MessageBox.Show("Warning: found unrecognized event type " +
                                                        tmpReadDataBlockHeader.Type);
                                    }

                                    haveBadID = true; // so we don't keep alering user
                                    dataArrayIndex = 0;
                                    break;
                            }


                            if (printText & haveData)
                            {
                                // PrintText builds the line in sb from the current block header
                                // and the last parsed values. The line is posted to the text box
                                // only when PrintText reports one.
                                if (PrintText(ref sb, i, waveformValues, continuousValues, printUnsortedUnits,
                                        printInvalidatedUnits, printWaveformValues))
                                {
                                    rtbData.BeginInvoke((Action<String>)rtbData.AppendText, sb.ToString());
                                    sb.Clear();
                                    numWinTextLines++;
                                }
                            }

                            // An Error set inside a branch, including by Abort on a bad unit, ends
                            // the loop here after the line was printed.
                            if (reasonForStop == ReasonForStop.Error)
                            {
                                break;
                            }

                            // Skipped lines jump here so that i still advances; lines dropped
                            // earlier by continue do not advance it.
                            nextLine:
                            i++;
                        }

                        // Declining to continue on low memory jumps here, past the loop, with
                        // UserQuit.
                        outOfLoop:
                        EventAggregator.UpdateProgressBar(0);

                        // Only a scan that reached end of file goes on to PostScan. A quit, an
                        // error, or a break on a short line returns its reason right away.
                        if (reasonForStop != ReasonForStop.EndOfFile) return reasonForStop;
                    }
                    catch (Exception e)
                    {
                        // Exceptions from parsing land here, such as a bad ID or timestamp or an
                        // unknown type past the tolerance. They fail the scan without PostScan.
                        MessageBox.Show("Error: \"" + e.Message + "\" while reading data. Cannot load file.");
                        // bit of a hack, ends progress bar
                        EventAggregator.UpdateProgressBar(0);
                        return ReasonForStop.Error;
                    }

                    // PostScan receives the largest estimated end time found and the elapsed scan
                    // time.
                    st.Stop();
                    // trim excess blank timestamps and set variables
                    PostScan(scanMode, group, topTimeStampInFile, st.ElapsedMilliseconds);

                    // Flushes whatever textLines still holds once the loop is done.
                    if (textLines.Length > 0 & printText)
                    {
                        rtbData.BeginInvoke((Action<String>)rtbData.AppendText, textLines.ToString());
                    }

                    // The refresh is posted after all earlier posts, so it runs once the appended
                    // text is in place.
                    if (rtbData != null)
                        rtbData.BeginInvoke(
                            (MethodInvoker)delegate
                            {
                                rtbData.Refresh();
                            }
                        );
                    // Cleared again so that a quit requested near the end does not stop the next
                    // scan.
                    StopReadFlag = false;
                }

                EventAggregator.TriggerUpdateMemoryReport();
                return reasonForStop;
            }
            finally
            {
                // Runs on every path inside the try, including the error returns, so the re-entry
                // counter and the status text are reset.
                entries--;
                EventAggregator.TriggerSetStatusText("");
            }
        }

        /// <summary>
        /// Reads one continuous block back from its line of text and recomputes the block's min
        /// and max from the samples read.
        /// </summary>
        public override bool ReadContinuousChannelData(ContinuousBlockInfo continuousBlockInfo)
        {
            try
            {
                // FindContinuousLine moves the shared reader sr, so this call changes where any
                // later sequential read of the file continues.
                string[] items = FindContinuousLine(continuousBlockInfo);

                // A missing buffer is created with NumSamples entries. An existing buffer is
                // reused, and its block's min and max restart from the extreme short values before
                // the samples are scanned.
                if (continuousBlockInfo.RawQuantizedValues == null)
                {
                    continuousBlockInfo.RawQuantizedValues = new Int16[continuousBlockInfo.NumSamples];
                }
                else
                {
                    continuousBlockInfo.MaxSampleValueInBlock = unchecked((short)0x8000);
                    continuousBlockInfo.MinSampleValueInBlock = (short)0x7fff;
                }

                unsafe
                {
                    // The buffer and the block's max and min fields are pinned so the loop can
                    // write through pointers. Samples start at item 3, after type, timestamp and
                    // channel.
                    fixed (short* pfix = continuousBlockInfo.RawQuantizedValues)
                    fixed (double* pmax = &continuousBlockInfo.MaxSampleValueInBlock,
                           pmin = &continuousBlockInfo.MinSampleValueInBlock)
                    {
                        short* ptr = pfix;
                        for (int i = 0; i < continuousBlockInfo.NumSamples; i++)
                        {
                            // A line shorter than NumSamples throws, which lands in the catch and
                            // fails the whole block.
                            Int16.TryParse(items[3 + i], out Int16 val);
                            *ptr++ = val;
                            // Each sample widens the block's range. After a reset, samples 5, -3
                            // and 9 leave max at 9 and min at -3.
                            if (val > *pmax)
                            {
                                *pmax = val;
                            }

                            if (val < *pmin)
                            {
                                *pmin = val;
                            }
                        }
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                // Any failure, including a line that cannot be found, is reported and returns
                // false, and the buffer may be left partly filled.
                MessageBox.Show("Error " + e.Message + " reading sample data");
                return false;
            }
        }


        /// <summary>
        /// The line of a continuous block, found by its timestamp and channel: the text reader's
        /// position is not a line's, so the line is searched forward from the last one read, then
        /// once from the start.
        /// </summary>
        private string[] FindContinuousLine(ContinuousBlockInfo block)
        {
            // The search makes two passes. The first continues from wherever sr stands; the second
            // restarts from byte 0 after the first reaches the end. A match needs the EEG/LFP
            // type, an exactly equal timestamp and channel ID, and at least one sample item. Each
            // pass that reaches the end rewinds, so after a miss the reader is left at the start.
            for (int pass = 0; pass < 2; pass++)
            {
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    string[] items = line.Split(',');
                    if (items.Length > 3 && items[0] == "EEG/LFP" && long.TryParse(items[1], out long t) && t == block.TimestampInDaqSamples
                        && short.TryParse(items[2], out short id) && id == block.ChannelID)
                        return items;
                }
                sr.BaseStream.Seek(0, SeekOrigin.Begin);
                // Discarding the buffer is needed after seeking the base stream; otherwise the
                // reader would keep returning text buffered from the old position.
                sr.DiscardBufferedData();
            }
            // Reaching this point means neither pass found the line. The exception is caught and
            // reported by ReadContinuousChannelData.
            throw new Exception("no continuous data at timestamp " + block.TimestampInDaqSamples + " for channel " + block.ChannelID);
        }

        /// <summary>
        /// Parses one spike-channel header line into slot chan of SpikeHeaderArray. It returns
        /// false without consuming the line when the stream ends or when the next non-separator
        /// line is not a spike header. It throws on a wrong item count or a non-integer channel ID,
        /// reference ID or threshold. Item 1 is the name, 3 the channel ID, 5 the reference ID and
        /// 7 the threshold.
        /// </summary>
        public override bool ReadSpikeChannelHeader(int chan)
        {
            string lineFromFile;
            bool firstLine = true;
            do
            {
                // The first pass reuses the line the previous reader stopped on. Every newly read
                // line is stashed at once, so whichever line ends the loop is still available if
                // this call rejects it.
                if (firstLine && unparsedTextLine != null)
                {
                    lineFromFile = unparsedTextLine;
                }
                else
                {
                    lineFromFile = sr.ReadLine();
                    unparsedTextLine = lineFromFile;
                    firstLine = false;
                }

                // At end of file the stash is left null, so any later reader also reads and finds
                // the end.
                if (lineFromFile == null)
                {
                    return false;
                }

                lineFromFile = lineFromFile.Trim();
            } while (lineFromFile.StartsWith("="));

            string[] items = lineFromFile.Split(',');

            if (!items[0].StartsWith("Spike channel name"))
            {
                return false;
            }

            if (items.Length != 8)
            {
                throw new Exception("Error: spike channel header has " + items.Length + " elements instead of 8");
            }

            if (!Int32.TryParse(items[3], out int channelID))
            {
                throw new Exception("Error: spike channel header has non-integer channel ID \"" + items[3] + "\"");
            }

            // An existing slot is kept and updated. A new slot takes its waveform length and
            // pre-threshold points from the values the CSV file header read.
            if (SpikeHeaderArray[chan] == null)
            {
                SpikeHeaderArray[chan] = new SpikeChanHeader();
                SpikeHeaderArray[chan].NumPointsWaves = ((CSVFileHeader)CurrentReadHeader).NumPointsWaveAuxiliary;
                SpikeHeaderArray[chan].NumPointsPreThreshold =
                    ((CSVFileHeader)CurrentReadHeader).NumPointsPreThresholdAuxiliary;
            }

            SpikeChanHeader dsp = SpikeHeaderArray[chan];
            dsp.Name = items[1];
            dsp.ChannelID = channelID;
            if (!Int32.TryParse(items[5], out dsp.RefID))
            {
                throw new Exception("Error: spike channel header for channel " + channelID +
                                    " has non-integer reference ID \"" + items[5] + "\"");
            }

            dsp.ChannelSpecificGain = 1; // no equipment gain in these files

            if (!Int32.TryParse(items[7], out dsp.Threshold))
            {
                throw new Exception("Error: spike channel header for channel " + channelID +
                                    " has non-integer threshold \"" + items[7] + "\"");
            }

            // Clearing the stash marks the line as consumed, so the next call reads a new line.
            unparsedTextLine = null;
            return true;
        }

        /// <summary>
        /// Uses the same stash-and-skip pattern as the spike reader, for event lines of exactly
        /// four items. Item 1 is the name and item 3 the event ID, and each call replaces slot chan
        /// with a new header.
        /// </summary>
        public override bool ReadEventHeader(int chan)
        {
            string lineFromFile;
            bool firstLine = true;
            do
            {
                if (firstLine && unparsedTextLine != null)
                {
                    lineFromFile = unparsedTextLine;
                }
                else
                {
                    lineFromFile = sr.ReadLine();
                    unparsedTextLine = lineFromFile;
                    firstLine = false;
                }

                if (lineFromFile == null)
                {
                    return false;
                }

                lineFromFile = lineFromFile.Trim();
            } while (lineFromFile.StartsWith("="));

            string[] items = lineFromFile.Split(',');

            if (!items[0].StartsWith("Event channel name"))
            {
                return false;
            }

            if (items.Length != 4)
            {
                throw new Exception("Error: event channel header has " + items.Length + " elements instead of 4");
            }

            if (!Int32.TryParse(items[3], out int channelID))
            {
                throw new Exception("Error: event channel header has non-integer channel ID \"" + items[3] + "\"");
            }

            EventHeaderArray[chan] = new EventHeader();
            EventHeader eh = EventHeaderArray[chan];

            eh.Name = items[1];
            eh.EventID = channelID;

            unparsedTextLine = null;
            return true;
        }

        /// <summary>
        /// Uses the same pattern for continuous lines, which need at least eight items; items
        /// beyond eight are ignored. Item 1 is the name, 3 the channel ID, 5 the approximate
        /// integer sample rate and 7 the exact rate.
        /// </summary>
        public override bool ReadContinuousChannelHeader(int chan)
        {
            string lineFromFile;
            bool firstLine = true;
            do
            {
                if (firstLine && unparsedTextLine != null)
                {
                    lineFromFile = unparsedTextLine;
                }
                else
                {
                    lineFromFile = sr.ReadLine();
                    unparsedTextLine = lineFromFile;
                    firstLine = false;
                }

                if (lineFromFile == null)
                {
                    return false;
                }

                lineFromFile = lineFromFile.Trim();
            } while (lineFromFile.StartsWith("="));

            string[] items = lineFromFile.Split(',');

            if (!items[0].StartsWith("EEG/LFP channel name"))
            {
                return false;
            }

            if (items.Length < 8)
            {
                throw new Exception("Error: continuous channel header has " + items.Length + " elements instead of 8");
            }

            if (!Int32.TryParse(items[3], out int channelID))
            {
                throw new Exception("Error: continuous channel header has non-integer channel ID \"" + items[3] + "\"");
            }

            ContinuousChannelHeader ch = ContinuousHeaderArray[chan] = new ContinuousChannelHeader();
            ch.Name = items[1];
            ch.ChannelID = channelID;
            // Every channel read from the file is marked enabled, with a gain of 1 set below.
            ch.Enabled = 1;
            if (!Int32.TryParse(items[5], out ch.AdSampleRateApproximate))
            {
                throw new Exception("Error: continuous channel header for channel " + channelID +
                                    " has non-integer sample rate \"" + items[5] + "\"");
            }

            ch.ChannelSpecificGain = 1;
            // double.TryParse uses the current culture, so the exact rate must be written in that
            // culture's number format.
            if (!double.TryParse(items[7], out ch.ExactAdFrequency))
            {
                throw new Exception("Error: continuous channel header for channel " + channelID +
                                    " has non-numeric sample rate \"" + items[7] + "\"");
            }

            unparsedTextLine = null;
            return true;
        }

        /// <summary>
        /// File-level header for the CSV format. It reads "name,value" lines until the data section
        /// begins and maps each known name onto the shared FileHeader fields. The spike waveform
        /// lengths, which this format gives only in its file header, are kept in the auxiliary
        /// fields and copied into each spike channel header when it is created.
        /// </summary>
        public class CSVFileHeader : FileHeader
        {
            /// <summary>
            /// An unparseable or empty value yields the given default instead of failing, so a
            /// malformed field does not stop header reading.
            /// </summary>
            private static int GetInt(string s, int defaultVal = 0)
            {
                if (!Int32.TryParse(s, out int val))
                {
                    val = defaultVal;
                }

                return val;
            }

            /// <summary>
            /// The double counterpart of GetInt, also parsed in the current culture's number format
            /// and falling back to the given default.
            /// </summary>
            private static double GetDouble(string s, double defaultVal = 0)
            {
                if (!Double.TryParse(s, out double val))
                {
                    val = defaultVal;
                }

                return val;
            }

            public CSVFileHeader() { }

            /// <summary>
            /// Builds a header from explicit values. The two waveform-length arguments go to the
            /// auxiliary fields and the rest to the base constructor.
            /// </summary>
            public CSVFileHeader(double adfreq, int numSpikeChans, int numEventchans, int numSlowchans,
                int numPointsWave, int numPointsPreThreshold, byte bitsPerData, ushort spikeMagnitudeMV,
                ushort slowMagnitudeMV, ushort preAmpGain, byte widebandOverheadBits, byte trodalness, string comment,
                DateTime startTime)
                : base(adfreq, numSpikeChans, numEventchans, numSlowchans, bitsPerData, spikeMagnitudeMV,
                    slowMagnitudeMV, preAmpGain, widebandOverheadBits, trodalness, comment, startTime)
            {
                this.NumPointsWaveAuxiliary = numPointsWave;
                this.NumPointsPreThresholdAuxiliary = numPointsPreThreshold;
            }

            /// <summary>
            /// The identification fields and the comment are cleared before the shared
            /// initialisation runs.
            /// </summary>
            protected override void Init()
            {
                MagicNumber = 0;
                Version = 0;
                Comment = "";
                base.Init();
            }

            // reads the file header lines of a CSV file
            public override bool ReadHeader(StreamReader sr)
            {
                try
                {
                    string lineFromFile;
                    // lineNum is the 0-based index of the current line. An equals line at index 4
                    // or later ends the header and leaves sr at the line after it; equals lines at
                    // earlier indices are skipped.
                    int lineNum = -1;
                    // pretty much useless since we don't know until we see spike data, but...
                    if (Trodalness == 0)
                        Trodalness = 1;

                    while (true)
                    {
                        lineFromFile = sr.ReadLine();
                        // End of file returns true at once, before the exact-rate fallback and the
                        // count flag below are set.
                        if (lineFromFile == null)
                        {
                            return true;
                        }

                        lineNum++;
                        lineFromFile = lineFromFile.Trim();
                        if (lineFromFile.StartsWith("="))
                        {
                            // data follows after these 4 equal-lines
                            if (lineNum > 3)
                            {
                                break;
                            }

                            // else no data - just keep reading
                            continue;
                        }

                        string[] intro = lineFromFile.Split(',');
                        if (intro == null)
                        {
                            continue;
                        }

                        // Lines without a comma carry no value and are ignored, as are any items
                        // after the second.
                        if (intro.Length < 2)
                        {
                            continue;
                        }

                        string name = intro[0].Trim();
                        string val = intro[1].Trim();
                        // This name is tested before the plain "Sample rate" prefix, which it also
                        // starts with and which would otherwise capture it.
                        if (name.StartsWith("Sample rate (Hz) exact"))
                        {
                            ExactAdFrequency = GetDouble(val);
                            continue;
                        }

                        if (name.StartsWith("Sample rate"))
                        {
                            // A value such as "exact 30000.5" loses its first six characters,
                            // "exact ", leaving 30000.5 for the exact rate. Any other value is
                            // read as an integer into the exact, waveform and A/D rates alike, so
                            // "30000.5" there falls back to 0.
                            if (val.StartsWith("exact"))
                            {
                                val = val.Remove(0, 6);
                                ExactAdFrequency = GetDouble(val);
                            }
                            else
                            {
                                ExactAdFrequency = WaveformFreq = ADFrequency = GetInt(val);
                            }

                            continue;
                        }

                        // Channel counts default to 0 when missing or unparseable;
                        // ReadDisplayAllHeaders sizes its header arrays from them.
                        if (name.StartsWith("Number of spike channels"))
                        {
                            NumSpikeChannels = GetInt(val);
                            continue;
                        }

                        if (name.StartsWith("Number of event channels"))
                        {
                            NumEventChannels = GetInt(val);
                            continue;
                        }

                        if (name.StartsWith("Number of EEG"))
                        {
                            NumContinuousChannels = GetInt(val);
                            continue;
                        }

                        if (name.StartsWith("Points per spike waveform"))
                        {
                            NumPointsWaveAuxiliary = GetInt(val);
                            continue;
                        }

                        if (name.StartsWith("Spike wave points pre-threshold"))
                        {
                            NumPointsPreThresholdAuxiliary = GetInt(val);
                            continue;
                        }

                        if (name.StartsWith("Recording Date"))
                        {
                            // Date fields are split on slashes as month/day/year; a missing or
                            // non-numeric part falls back to 1, 1 or 1900.
                            string[] parts = val.Split('/');
                            // Any other number of parts leaves the date fields at their earlier
                            // values.
                            if (parts.Length == 3)
                            {
                                Month = GetInt(parts[0], 1);
                                Day = GetInt(parts[1], 1);
                                Year = GetInt(parts[2], 1900);
                            }

                            continue;
                        }

                        if (name.StartsWith("Recording Time"))
                        {
                            // Time is hour:minute:second with an optional fourth part for
                            // milliseconds after a dot, which is cast to ushort without a range
                            // check.
                            string[] parts = val.Split(':', '.');
                            if (parts.Length >= 3)
                            {
                                Hour = GetInt(parts[0]);
                                Minute = GetInt(parts[1]);
                                Second = GetInt(parts[2]);
                                if (parts.Length >= 4)
                                {
                                    StartTimeMilliseconds = (ushort)GetInt(parts[3]);
                                }
                            }

                            continue;
                        }

                        if (name.StartsWith("Last timestamp in ticks"))
                        {
                            LastTimestampTicks = GetDouble(val);
                            continue;
                        }

                        if (name.StartsWith("Bits per sample (spikes)"))
                        {
                            // The byte cast keeps only the low eight bits of the parsed integer.
                            BitsPerSpikeSample = (byte)GetInt(val);
                            continue;
                        }

                        if (name.StartsWith("Bits per sample (EEG"))
                        {
                            BitsPerSlowSample = (byte)GetInt(val);
                            continue;
                        }

                        if (name.StartsWith("Max voltage for spikes"))
                        {
                            // Example: 5 is whole, so it is stored as 5 with gain 1. 2.5 becomes
                            // 2500 with gain 1000. 100.25 would give 100250, which is too large,
                            // so it becomes 1002 with gain 10.
                            double maxV = GetDouble(val);
                            if (maxV == Math.Round(maxV))
                            {
                                SpikeMaxMagnitudeMV_singleSided = (ushort)maxV;
                                PreAmpGain = 1;
                            }
                            else
                            {
                                // The largest factor whose scaled value still fits a ushort is used.
                                if ((maxV * 1000) < 65535)
                                {
                                    PreAmpGain = 1000;
                                    SpikeMaxMagnitudeMV_singleSided = (ushort)(maxV * PreAmpGain);
                                }
                                else if ((maxV * 10) < 65535)
                                {
                                    PreAmpGain = 10;
                                    SpikeMaxMagnitudeMV_singleSided = (ushort)(maxV * PreAmpGain);
                                }
                                else
                                {
                                    SpikeMaxMagnitudeMV_singleSided = (ushort)maxV;
                                }
                            }

                            continue;
                        }

                        if (name.StartsWith("Max voltage for EEG"))
                        {
                            double maxV = GetDouble(val);
                            // Example: after the spike line set gain 1000, a whole EEG maximum of
                            // 5 is stored as 5000; with no gain set yet, it is stored as 5 with
                            // gain 1. A fractional value goes through the same steps, trying a
                            // factor of 1000 and then 10, as the spike line.
                            if (maxV == Math.Round(maxV))
                            {
                                // The spike line comes first and may have set the shared gain, which
                                // scales this value too.
                                if (PreAmpGain == 0)
                                    PreAmpGain = 1;
                                SlowMaxMagnitudeMV_singleSided = (ushort)(maxV * PreAmpGain);
                            }
                            else
                            {
                                if ((maxV * 1000) < 65535)
                                {
                                    PreAmpGain = 1000;
                                    SlowMaxMagnitudeMV_singleSided = (ushort)(maxV * PreAmpGain);
                                }
                                else if ((maxV * 10) < 65535)
                                {
                                    PreAmpGain = 10;
                                    SlowMaxMagnitudeMV_singleSided = (ushort)(maxV * PreAmpGain);
                                }
                                else
                                {
                                    SlowMaxMagnitudeMV_singleSided = (ushort)maxV;
                                }
                            }

                            continue;
                        }

                        if (name.StartsWith("Trodalness"))
                        {
                            // Sets both the file and the data trodalness; an unparseable value
                            // gives 1.
                            Trodalness = DataTrodalness = (byte)GetInt(val, 1);
                            continue;
                        }
                    }

                    // Falls back to the A/D rate when no exact rate was read. This is reached only
                    // when the header ended on an equals line rather than at end of file.
                    if (ExactAdFrequency == 0)
                    {
                        ExactAdFrequency = ADFrequency;
                    }

                    // can't read this from CSV file - so we treat it as false
                    ChangedCountsFlag = false;

                    return true;
                }
                catch (Exception e)
                {
                    // Any exception while reading is shown and reported as false, which
                    // ReadDisplayAllHeaders treats as a failed load and answers by closing the
                    // file.
                    MessageBox.Show($"Error while reading CSV file header:\r\n\r\n{e.Message}");
                    return false;
                }
            }
        }
    }
}
