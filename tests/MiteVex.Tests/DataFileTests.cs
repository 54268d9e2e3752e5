/*
 * Round-trip checks for the recording file formats. A session is written through the Plexon writer
 * as PLX or CSV, or a JAGA native file is built by hand, then read back with the matching reader,
 * and its header, spikes, events and continuous blocks are checked against what was written. The
 * constructor makes a fresh temporary folder and Dispose deletes it with its contents. Each read
 * runs inside a Dialogs scope, which answers and records any message box the readers raise, so a
 * test can require silence or a given message.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using ClassLibraryShared;
using Xunit;

namespace MiteVex.Tests
{
    public class DataFileTests : IDisposable
    {
        /// <summary>
        /// The name is unique for each instance, and xUnit makes a new instance for each test, so
        /// each test writes into a folder of its own under the temp path.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "mitevex-tests-" + Guid.NewGuid().ToString("N"));

        public DataFileTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            // Recursive, so the recordings and exports a test leaves behind are deleted with the
            // folder.
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Writes a file the way a recorded session does.
        /// </summary>
        internal static string WriteRecording(string path, DataStructuresBase.FileFormats format = DataStructuresBase.FileFormats.PLX)
        {
            // The same writer produces both formats; format also decides, further down, how the
            // file is finished.
            var plx = new DataFilesPlexon();
            Assert.True(plx.OpenForWriting(path, false, true, format));
            // The session text and start time set here are what the read-back tests find again:
            // the PLX test looks for the text and the year in the displayed header, and the CSV
            // test compares each start-time field.
            var header = new DataFilesPlexon.PlxFileHeader(30000, 2, 3, 2, 32, 8, 16, 5000, 5000, 1, 0, 1, "Rat 7 session", new DateTime(2026, 3, 4, 5, 6, 7, 89));
            Assert.True(plx.WriteHeader(header, new FileBase.SelectiveSaveParameters()));
            // Headers go in before any data, in this order: two spike channels, three event
            // channels, two continuous channels, then SignalHeadersFinished. Spikes, continuous
            // samples and the event are written only after that call.
            plx.WriteSpikeChannelHeader(new DataFilesPlexon.PlxSpikeChanHeader("Spike1", 1, 1, -200, null, 0));
            plx.WriteSpikeChannelHeader(new DataFilesPlexon.PlxSpikeChanHeader("Spike2", 2, 1, -300, null, 0));
            for (int i = 0; i < 3; i++)
                plx.WriteEventHeader(new DataStructuresBase.EventHeader("UserEvent" + i, i));
            plx.WriteContinuousChannelHeader(new DataFilesPlexon.PlxContinuousChannelHeader("LFP1", 1, 1000, 1, 1));
            // An ID above the header's 256 continuous counts, which the ID lookup allows.
            plx.WriteContinuousChannelHeader(new DataFilesPlexon.PlxContinuousChannelHeader("LFP2", 300, 1000, 1, 1));
            plx.SignalHeadersFinished();

            // Sample i of the waveform is -i/1024. Queued with 2048 on channel 1, sample 15
            // (-15/1024) reads back as the raw value -30.
            double[] wave = new double[32];
            for (int i = 0; i < 32; i++)
                wave[i] = -i / 1024.0;
            // Spikes are queued out of time order: channel 2 at 900, 950 and 100, and channel 1 at
            // 300 and 600, with sort units 1, -1, 1 and 0, 2. Each channel reads back in time
            // order, channel 2 as 100, 900, 950 with units 1, 1, -1.
            plx.QueueSpikeVoltages(2, 1, 900, wave, 32, 1, 1024);
            plx.QueueSpikeVoltages(1, 1, 300, wave, 32, 0, 2048);
            plx.QueueSpikeVoltages(1, 1, 600, wave, 32, 2, 2048);
            plx.QueueSpikeVoltages(2, 1, 950, wave, 32, -1, 1024);
            // Earlier than every queued spike: it is written first.
            plx.QueueSpikeVoltages(2, 1, 100, wave, 32, 1, 1024);
            plx.FlushSpikeQueue();

            // The 600 samples of i/256, written with 256 and 30, read back as two blocks of 512
            // and 88 samples. The second block is stamped 512 * 30 = 15360 DAQ samples, and its
            // sample 1, sample 513 overall, reads back as 513.
            double[] lfp = new double[600];
            for (int i = 0; i < lfp.Length; i++)
                lfp[i] = i / 256.0;
            plx.WriteContinuousVoltages(1, 0, lfp, (short)lfp.Length, 0, 256, 30);
            // A PLX file has its header rewritten after the continuous data and again after the
            // event. The second rewrite, passed true, also ends writing, as the IsOpenForWriting
            // check confirms; a CSV file is simply closed.
            if (format == DataStructuresBase.FileFormats.PLX)
                plx.ReWriteHeaderForCurrentlyOpenFile(false);
            Assert.True(plx.WriteEvent(1, 450, null));
            if (format == DataStructuresBase.FileFormats.PLX)
                plx.ReWriteHeaderForCurrentlyOpenFile(true, null);
            else
                plx.CloseForWriting();
            Assert.False(plx.IsOpenForWriting());
            return path;
        }

        [Fact]
        public void RecordedFileReadsBackWithHeaderSpikesEventsAndContinuousData()
        {
            string path = WriteRecording(Path.Combine(folder, "session.plx"));
            var header = new RichTextBox();
            // The reader gets a text box that already has a window handle, and the header goes to
            // a separate box that is read afterwards.
            var reader = new DataFilesPlexon(Dialogs.TextBox());
            // Message boxes raised during the read are answered and kept, so an empty list shows
            // that the read reported nothing.
            using (var dialogs = new Dialogs())
            {
                Assert.True(reader.ReadDisplayAllHeaders(null, header, path, new FileBase.SelectiveLoadParameters()));
                Assert.Empty(dialogs.Messages);
            }

            Assert.Contains("Rat 7 session", header.Text);
            Assert.Contains("Year           : 2026", header.Text);
            // Index 0 holds the spikes written to channel 1 (300 and 600), and index 1 those of
            // channel 2.
            EphysDataArray.SpikeChannel first = reader.DataArray.SingleWireArray[0];
            Assert.Equal(2, first.NumTotalReadSpikes);
            Assert.Equal(new long[] { 300, 600 }, new[] { first.Spikes[0].TimestampTicks, first.Spikes[1].TimestampTicks });
            Assert.Equal(new short[] { 0, 2 }, new[] { first.Spikes[0].SortUnitID, first.Spikes[1].SortUnitID });
            Assert.Equal(-30, first.Spikes[0].RawWaveform[15]);
            EphysDataArray.SpikeChannel second = reader.DataArray.SingleWireArray[1];
            Assert.Equal(new long[] { 100, 900, 950 }, second.Spikes.Take(3).Select(spike => spike.TimestampTicks));
            Assert.Equal(new short[] { 1, 1, -1 }, second.Spikes.Take(3).Select(spike => spike.SortUnitID));
            // The event written to channel 1 is found in list 1.
            Assert.Equal(new long[] { 450 }, reader.DataArray.EventTimestampList[1].Timestamps.ToArray());

            var blocks = reader.DataArray.ContinuousChanArray[0].blockArray;
            Assert.Equal(new long[] { 0, 512 * 30 }, new[] { blocks[0].TimestampInDaqSamples, blocks[1].TimestampInDaqSamples });
            Assert.Equal(512 + 88, blocks[0].NumSamples + blocks[1].NumSamples);
            Assert.Equal(513, blocks[1].RawQuantizedValues[1]);
            // The header keeps timestamp counts per channel and unit: channel 1's two spikes are
            // counted under units 0 and 2.
            Assert.Equal(2, reader.CurrentReadHeader.TSCounts[1, 0] + reader.CurrentReadHeader.TSCounts[1, 2]);
        }

        [Fact]
        public void RecordedCsvFileReadsBackWithDateUnitsEventsAndContinuousData()
        {
            string path = WriteRecording(Path.Combine(folder, "session.csv"), DataStructuresBase.FileFormats.CSV);
            var reader = new DataFilesCSV(Dialogs.TextBox());
            using (var dialogs = new Dialogs())
            {
                Assert.True(reader.ReadDisplayAllHeaders(null, new RichTextBox(), path, new FileBase.SelectiveLoadParameters()));
                Assert.Empty(dialogs.Messages);
            }

            DataStructuresBase.FileHeader h = reader.CurrentReadHeader;
            // The start time survives the CSV header field by field, milliseconds included.
            Assert.Equal(new[] { 2026, 3, 4, 5, 6, 7, 89 }, new[] { h.Year, h.Month, h.Day, h.Hour, h.Minute, h.Second, h.StartTimeMilliseconds });
            EphysDataArray.SpikeChannel first = reader.DataArray.SingleWireArray[0];
            Assert.Equal(new short[] { 0, 2 }, new[] { first.Spikes[0].SortUnitID, first.Spikes[1].SortUnitID });
            Assert.Equal(-30, first.Spikes[0].RawWaveform[15]);
            Assert.Equal(new long[] { 450 }, reader.DataArray.EventTimestampList[1].Timestamps.ToArray());
            Assert.Equal(513, reader.DataArray.ContinuousChanArray[0].blockArray[1].RawQuantizedValues[1]);

            // Fractional voltages are scaled by the largest gain that fits, which the other line shares.
            ushort[] Voltages(string lines)
            {
                // Parses a header from in-memory text and returns the spike maximum, the
                // field-potential maximum and the gain chosen for them.
                var h = new DataFilesCSV.CSVFileHeader();
                Assert.True(h.ReadHeader(new StreamReader(new MemoryStream(Encoding.ASCII.GetBytes(lines)))));
                return new[] { h.SpikeMaxMagnitudeMV_singleSided, h.SlowMaxMagnitudeMV_singleSided, h.PreAmpGain };
            }
            // 70.5 is stored as 705 at a gain of 10, and the 5 on the other line is stored at that
            // same gain as 50. With no spike line, the spike value stays 0 and the field line
            // alone sets the gain.
            Assert.Equal(new ushort[] { 705, 50, 10 }, Voltages("Max voltage for spikes (+/- mV), 70.5\nMax voltage for EEG/LFP (+/- mV), 5\n"));
            Assert.Equal(new ushort[] { 0, 705, 10 }, Voltages("Max voltage for EEG/LFP (+/- mV), 70.5\n"));
        }

        /// <summary>
        /// One JAGA16 datagram (format 0, 16 channels of 43 offset-binary samples at 1000 Hz)
        /// whose sample j of channel c reads back as c * 100 + j.
        /// </summary>
        private static byte[] JagaPacket(int timestamp)
        {
            // The header is six 16-bit little-endian words, and the last two split the timestamp
            // into thousands and remainder: packet 5's timestamp 215 is written as 0 and 215.
            var packet = new MemoryStream();
            var w = new BinaryWriter(packet);
            w.Write((ushort)0);
            w.Write((ushort)16);
            w.Write((ushort)16);
            w.Write((ushort)1000);
            w.Write((ushort)(timestamp / 1000));
            w.Write((ushort)(timestamp % 1000));
            // Samples are written one time step at a time, with the 16 channels side by side.
            // Adding 32768 gives the offset-binary word, so channel 3, sample 2 is written as
            // 33070 and reads back as 302.
            for (int j = 0; j < 43; j++)
                for (int c = 0; c < 16; c++)
                    w.Write((ushort)(32768 + c * 100 + j));
            return packet.ToArray();
        }

        [Fact]
        public void NativeJagaFileReadsBackChannelsAndMarksTheDataGap()
        {
            string path = Path.Combine(folder, "session_native1.dat");
            var native = new FileBase();
            Assert.True(native.OpenForWriting(path, true, true));
            // Packet 4 is left out, so the reader reports a gap. Each packet's timestamp is its
            // number times 43, the number of samples it holds per channel, so packets that follow
            // each other carry no gap.
            foreach (int packet in new[] { 0, 1, 2, 3, 5, 6 })
            {
                // An 8-byte double, 1.0e9 plus the packet number, precedes each datagram in the
                // file.
                native.WriteBinary(BitConverter.GetBytes(1.0e9 + packet));
                native.WriteBinary(JagaPacket(packet * 43));
            }
            native.CloseForWriting();

            var reader = new DataJAGA_Dat(Dialogs.TextBox());
            using (var dialogs = new Dialogs())
            {
                Assert.True(reader.ReadDisplayAllHeaders(null, new RichTextBox(), path, new FileBase.SelectiveLoadParameters()));
                Assert.Contains(dialogs.Messages, m => m.StartsWith("There are some data gaps"));
            }

            Assert.Equal(16, reader.CurrentReadHeader.NumContinuousChannels);
            Assert.Equal(1000, reader.CurrentReadHeader.ADFrequency);
            var blocks = reader.DataArray.ContinuousChanArray[3].blockArray;
            // One block for each packet read, six in all. Block 4 is packet 5, stamped 5 * 43 =
            // 215.
            Assert.Equal(6, blocks.Count);
            Assert.Equal(302, blocks[1].RawQuantizedValues[2]);
            Assert.Equal(5 * 43, blocks[4].TimestampInDaqSamples);
            // The gap also appears as events: list 0 holds 4 * 43 + 1 = 173, and list 1 holds 215,
            // where the data resumes.
            Assert.Equal(new long[] { 4 * 43 + 1 }, reader.DataArray.EventTimestampList[0].Timestamps.ToArray());
            Assert.Equal(new long[] { 5 * 43 }, reader.DataArray.EventTimestampList[1].Timestamps.ToArray());
        }

        [Fact]
        public void PlexonFileResavesSelectedRangeAsCsvAndExportsContinuousChannelToText()
        {
            string path = WriteRecording(Path.Combine(folder, "session.plx"));
            string csv = Path.Combine(folder, "range.csv"), text = Path.Combine(folder, "lfp.txt");
            var reader = new DataFilesPlexon(Dialogs.TextBox());
            var progress = new ProgressBar();
            IntPtr handle = progress.Handle;
            // EventAggregator.progressBar and the selected range are static and shared, so both
            // are set here, and the range is cleared again once the save is done.
            EventAggregator.progressBar = progress;
            // Only ticks 500 to 20000 are saved, shifted so that 500 becomes 0. Channel 1 keeps
            // only its spike at 600, saved as 100. Channel 2's first kept spike is 900, saved as
            // 400. The event at 450 falls before the range.
            EventAggregator.SelectedFileRegionTrackBarRange = new TrackbarRange(500, 20000);
            var save = new FileBase.SelectiveSaveParameters { SaveSelectedTimeRangeOnly = true, UseRelativeTimestampsForSelectedTimeRange = true };
            // FileName answers the file dialog that the text export opens, so the export is
            // written to lfp.txt.
            using (var dialogs = new Dialogs { FileName = text })
            {
                Assert.True(reader.ReadDisplayAllHeaders(null, new RichTextBox(), path, new FileBase.SelectiveLoadParameters()));
                Assert.True(reader.Resave(csv, save, false, DataStructuresBase.FileFormats.CSV));
                reader.ExportContinuousDataToTextFile();
                // The only message is the resave's; the export raises no box of its own.
                Assert.Equal(new[] { "Successfully saved file: " + csv }, dialogs.Messages);
            }
            // Saving does not count the saved spikes into the header again.
            Assert.Equal(2, reader.CurrentReadHeader.TSCounts[1, 0] + reader.CurrentReadHeader.TSCounts[1, 2]);
            EventAggregator.SelectedFileRegionTrackBarRange = new TrackbarRange();

            var saved = new DataFilesCSV(Dialogs.TextBox());
            using (new Dialogs())
                Assert.True(saved.ReadDisplayAllHeaders(null, new RichTextBox(), csv, new FileBase.SelectiveLoadParameters()));
            Assert.Equal(1, saved.DataArray.SingleWireArray[0].NumTotalReadSpikes);
            Assert.Equal(100, saved.DataArray.SingleWireArray[0].Spikes[0].TimestampTicks);
            Assert.Equal(400, saved.DataArray.SingleWireArray[1].Spikes[0].TimestampTicks);
            Assert.Empty(saved.DataArray.EventTimestampList[0].Timestamps);
            // Of the two continuous blocks, only the one stamped 15360 is saved, shifted by 500 to
            // 14860.
            var block = Assert.Single(saved.DataArray.ContinuousChanArray[0].blockArray);
            Assert.Equal(512 * 30 - 500, block.TimestampInDaqSamples);

            string[] lines = File.ReadAllLines(text);
            // 601 lines for a channel of 600 samples.
            Assert.Equal(601, lines.Length);
            Assert.Equal("0\t0.001\t0.152587890625", lines[2]);
        }

        [Fact]
        public void MistakenFilesGiveTheirMessage()
        {
            string notPlx = Path.Combine(folder, "notes.plx");
            File.WriteAllText(notPlx, "not a recording");
            var reader = new DataFilesPlexon(Dialogs.TextBox());
            using (var dialogs = new Dialogs())
            {
                // A file with the wrong content fails in the header read, and a missing file fails
                // to open. Each call returns false and leaves one message.
                Assert.False(reader.ReadDisplayAllHeaders(null, new RichTextBox(), notPlx, new FileBase.SelectiveLoadParameters()));
                Assert.False(reader.ReadDisplayAllHeaders(null, new RichTextBox(), Path.Combine(folder, "missing.plx"), new FileBase.SelectiveLoadParameters()));
                Assert.Equal(2, dialogs.Messages.Count);
                Assert.EndsWith("While reading PLX file header.", dialogs.Messages[0]);
                Assert.StartsWith("Error \"Could not find file", dialogs.Messages[1]);
            }
        }
    }
}
