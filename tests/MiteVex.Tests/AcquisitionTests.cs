/*
 * Drives one shared running copy of the program through its own controls and checks what the
 * acquisition code leaves in channel buffers, in painted panels and in recorded files. Controls
 * and private fields are reached by name through Reflect.Get, and actions on them go through
 * program.Run. Each check polls program state, such as EventAggregatorPhys.boardList or a
 * channel's circular buffers, with RunningProgram.Wait until it holds. Connect has to come before
 * any wait on data. Because the tests share the program, every test that switches device puts
 * Simulated back in a finally block. The helpers at the end wrap the toolbar, menus, modal dialogs
 * and the record grid, and compare signals by correlation.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ClassLibraryShared;
using MiteVex.DataStructures;
using NAudio.Wave;
using Xunit;
using static MiteVex.Tests.Reflect;

namespace MiteVex.Tests
{
    /// <summary>
    /// A station's signal path for each device kind, driven as the user drives it: the toolbar's
    /// Connect and Disconnect, Tools > Basic setup to change the station's device (the interface
    /// relaunches; each test that changes it brings the simulated device back), the station grid's
    /// Start Record and Stop, and the File menu's channel configuration items.
    /// </summary>
    [Collection("Program")]
    public class AcquisitionTests
    {
        /// <summary>
        /// The running program from the Program collection; its devices, settings and connection
        /// outlive a single test, so the tests put back what they change.
        /// </summary>
        private readonly RunningProgram program;

        public AcquisitionTests(RunningProgram program)
        {
            this.program = program;
        }

        [Fact]
        public void SimulatedStationFillsSpikeLfpIsiAndClusterPanelsUntilDisconnected()
        {
            // Each wait condition needs data that has passed through detection, ISI binning,
            // sorting and LFP storage, so this wait only passes once the whole path is running.
            Connect();
            ChannelRawData ch = Channel(0);
            RunningProgram.Wait(() => ch.NumDrawableSpikes > 0 && ch.RasterDataForChannel.isiHistogram[0].TotalElements > 20
                && ch.SortPointBuffer.NumStoredElements > 20 && ch.LfpPlotBuffer.NumStoredElements > ChannelRawData.LfpSize, 30);
            // Each page's first panel keeps drawing the new data (the cluster dots from cleared).
            foreach (var (page, grid) in new[] { ("tabPageSpikes", "spikePlotGridArray"), ("tabPageFieldPotentials", "fieldPotentialPlotGridArray"),
                ("tabPageInterspike", "interspikePlotGridArray"), ("tabPageClusters", "clusterPlotGridArray") })
            {
                // Follows the named grid array on the main form to its first grid, then that
                // grid's PanelArray, then its first panel.
                var panel = (Control)((Array)Get(((Array)Get(program.Main, grid)).GetValue(0), "PanelArray")).GetValue(0);
                // The page is selected first so that its panel is the one being painted.
                program.Run(() => ((TabControl)Get(program.Main, "tabControlMain")).SelectedTab = (TabPage)Get(program.Main, page));
                if (page == "tabPageClusters")
                    program.Run(() => ((Button)Get(Get(program.Main, "controlClusters"), "buttonClearAllDots")).PerformClick());
                // The half-second sleep lets the panel settle after the tab switch, so a change of
                // hash after it comes from new data and not from the switch itself.
                Thread.Sleep(500);
                long before = program.Run(() => Picture(panel));
                RunningProgram.Wait(() => program.Run(() => Picture(panel)) != before, 10);
            }
            // Once disconnected, the ISI count must stay fixed over half a second, which shows
            // that no samples reach the channel any more.
            Disconnect();
            int spikes = ch.RasterDataForChannel.isiHistogram[0].TotalElements;
            Thread.Sleep(500);
            Assert.Equal(spikes, ch.RasterDataForChannel.isiHistogram[0].TotalElements);
        }

        [Fact]
        public void NiStationOnStandInDriverAcquiresAndItsStimulationPulsesFillRasters()
        {
            program.UseDevice("National Instruments");
            try
            {
                Connect();
                Assert.IsType<DAQ_NI>(EventAggregatorPhys.boardList[0]);
                var stimulation = (RadioButton)Get(Get(program.Main, "controlRasters"), "radioButtonStimulation");
                program.Run(() => stimulation.Checked = true);
                ChannelRawData ch = Channel(0);
                RunningProgram.Wait(() => ch.RasterDataForChannel.rasters.NumStoredElements > 2 && ch.RasterDataForChannel.isiHistogram[0].TotalElements > 0
                    && ch.LfpPlotBuffer.NumStoredElements > ChannelRawData.LfpSize, 60);
                // Set back to None before disconnecting, so that later tests do not start with
                // stimulation rasters.
                program.Run(() => ((RadioButton)Get(Get(program.Main, "controlRasters"), "radioButtonNone")).Checked = true);
                Disconnect();
            }
            finally
            {
                program.UseDevice("Simulated");
            }
        }

        [Fact]
        public void JagaStationReceivesTheSendersDatagramsAndRecordsTheNativeFile()
        {
            program.UseDevice("JAGA16");
            // Five levels up from the test assembly's folder, then into the sender's build output.
            string exe = Path.Combine(Path.GetDirectoryName(typeof(AcquisitionTests).Assembly.Location), "../../../../../stubs/JagaSender/bin/Debug/net48/JagaSender.exe");
            // Standard output is redirected so that its first line can be read below.
            Process sender = Process.Start(new ProcessStartInfo("mono", "\"" + Path.GetFullPath(exe) + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            try
            {
                // ReadLine blocks until the sender prints, so the sender is already sending before
                // Connect listens.
                Assert.StartsWith("Sending", sender.StandardOutput.ReadLine());
                // The program listens for the first datagram only briefly; the preference JAGA users set retries.
                Preferences.Set(Preferences.PreferenceBoolean.AutoReconnect, true);
                Connect();
                ChannelRawData ch = Channel(0);
                RunningProgram.Wait(() => ch.RasterDataForChannel.isiHistogram[0].TotalElements > 5 && ch.LfpPlotBuffer.NumStoredElements > 0, 30);
                // Assert.Equal with precision 0 compares after rounding to whole numbers, so the
                // per-channel rate (virtual rate over oversample ratio) must round to 14035.
                Assert.Equal(14035, EventAggregatorPhys.boardList[0].VirtualAcquisitionSampleRate / EventAggregatorPhys.boardList[0].bufferConfig.OversampleRatio, 0);

                // raw: true ticks the grid's raw-samples cell, which is what makes the native file
                // asked for by name below.
                ScriptRunner.Env env = Record("Jaga", raw: true);
                var native = new DataJAGA_Dat(Dialogs.TextBox());
                using (new Dialogs())
                    Assert.True(native.ReadDisplayAllHeaders(null, new RichTextBox(), DataPath(env.EphysData_native_filename[0]), new FileBase.SelectiveLoadParameters()));
                // The header of the native file must show the 16 channels and the same 14035 rate
                // seen live.
                Assert.Equal(16, native.CurrentReadHeader.NumContinuousChannels);
                Assert.Equal(14035, native.CurrentReadHeader.ADFrequency);
                Assert.True(native.DataArray.ContinuousChanArray[0].blockArray.Count > 10);
            }
            finally
            {
                // The sender is killed only if it is still alive; Kill on a process that has
                // exited would throw.
                if (!sender.HasExited)
                    sender.Kill();
                // AutoReconnect is a stored preference, so it is turned back off here, or later
                // connects would retry too.
                Preferences.Set(Preferences.PreferenceBoolean.AutoReconnect, false);
                Disconnect();
                program.UseDevice("Simulated");
            }
        }

        [Fact]
        public void PennyStationReceivesTheReceiversTransfers()
        {
            program.UseDevice("JAGA Penny");
            try
            {
                Connect();
                // All four channels must each pass the ISI and LFP checks, not just the first.
                RunningProgram.Wait(() => Enumerable.Range(0, 4).All(c => Channel(c).RasterDataForChannel.isiHistogram[0].TotalElements > 5
                    && Channel(c).LfpPlotBuffer.NumStoredElements > 0), 30);
                Disconnect();
            }
            finally
            {
                program.UseDevice("Simulated");
            }
        }

        /// <summary>
        /// With LFP recording switched on for every channel; the free version records channels 1 to 4 only.
        /// </summary>
        [Fact]
        public void StartRecordWritesThePlxFileOfTheStationsSpikesAndLfp()
        {
            // Station 0's channel settings; the same objects are changed here and put back in the
            // finally block.
            VirtualUnitInfo[] channels = EventAggregatorPhys.daqManager.ChannelConfig.VirtualUnitInfoArray[0];
            program.Run(() => { foreach (VirtualUnitInfo vui in channels) vui.RecordLfp = true; });
            Connect();
            ScriptRunner.Env env;
            try
            {
                // Record runs inside try so that a failed recording still disconnects and turns
                // LFP recording back off.
                env = Record("Sim", raw: false);
            }
            finally
            {
                Disconnect();
                program.Run(() => { foreach (VirtualUnitInfo vui in channels) vui.RecordLfp = false; });
            }

            EphysDataArray data = Dialogs.ReadPlx(DataPath(env.EphysDataFilename)).DataArray;
            for (int c = 0; c < data.SingleWireArray.Length; c++)
            {
                // Channel c has spikes and LFP blocks exactly when c is below 4, so channels 5 and
                // up must be empty.
                Assert.Equal(c < 4, data.SingleWireArray[c].NumTotalReadSpikes > 0);
                Assert.Equal(c < 4, data.ContinuousChanArray[c].blockArray.Count > 0);
            }

            // Spikes: channel 1's in the file are those the station found then (on the station's
            // clock, which the session's start set back to 0).
            long[] written = data.SingleWireArray[0].Spikes.Take(data.SingleWireArray[0].NumTotalReadSpikes).Select(s => s.TimestampTicks).ToArray();
            // spikeTimes is read newest first.
            CircularBuffer<RasterData.SpikeInfo> found = Channel(0).RasterDataForChannel.spikeTimes;
            var newest = Enumerable.Range(0, found.NumStoredElements).Select(i => found.PeekFromNewest(i).TimeInBoxTicks).ToList();
            // Pairs each time with the one before it and finds the first pair where the earlier
            // time is larger, which is where the clock was reset. For example, newest-first [900,
            // 500, 100, 7000] gives pairs (900,500), (500,100) and (100,7000); the third is true,
            // so start is 2.
            int start = newest.Zip(newest.Skip(1), (later, earlier) => earlier > later).ToList().IndexOf(true);
            // Keeps the times since the reset (all of them if none was found), then keeps those
            // within the file's first and last spike, and reverses them to oldest first; with
            // start 2 above, that gives [100, 500, 900] before the range filter.
            long[] station = newest.Take(start < 0 ? newest.Count : start + 1).Where(t => t >= written.First() && t <= written.Last()).Reverse().ToArray();
            Assert.Equal(station, written);

            // LFP: the file's first block is a stretch of the station's LFP trace.
            var block = data.ContinuousChanArray[0].blockArray[0];
            // The LFP buffer is reversed to oldest first, like the file's block, so that
            // BestCorrelation can slide the block along it.
            CircularBuffer<ChannelRawData.LfpSample> lfp = Channel(0).LfpPlotBuffer;
            double[] trace = Enumerable.Range(0, lfp.NumStoredElements).Select(i => lfp.PeekFromNewest(i).SampleValue).Reverse().ToArray();
            Assert.True(BestCorrelation(block.RawQuantizedValues.Take(block.NumSamples).Select(v => (double)v).ToArray(), trace) > 0.999);
        }

        [Fact]
        public void ChannelConfigurationSavesLoadsPerStationAndRestoresDefault()
        {
            VirtualUnitInfo vui = EventAggregatorPhys.daqManager.ChannelConfig.VirtualUnitInfoArray[0][0];
            // A folder with a new GUID in its name keeps the files apart from any other run; it is
            // deleted with its contents in finally.
            string folder = Path.Combine(Path.GetTempPath(), "mitevex-config-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                // First the whole configuration, then one station's, each put through the same
                // save, reset and load cycle.
                foreach (string item in new[] { "saveEphysConfigurationToolStripMenuItem", "toolStripMenuItemSaveOneStationConfig" })
                {
                    string file = Path.Combine(folder, item + ".xml");
                    // -4e-5 differs from the default of -2.5e-5 checked below, so a load that did
                    // nothing would fail.
                    program.Run(() => vui.ThresholdVoltage = -4e-5);
                    Menu(item, file);
                    Menu("restoreDefaultConfigurationToolStripMenuItem");
                    Assert.Equal(-2.5e-5, vui.ThresholdVoltage);
                    // The load item's name is derived from the save item's:
                    // "saveEphysConfigurationToolStripMenuItem" becomes
                    // "loadEphysConfigurationToolStripMenuItem", and
                    // "toolStripMenuItemSaveOneStationConfig" becomes
                    // "toolStripMenuItemLoadOneStationConfig".
                    Menu(item.Replace("save", "load").Replace("Save", "Load"), file);
                    Assert.Equal(-4e-5, vui.ThresholdVoltage);
                }
            }
            finally
            {
                // Restoring defaults even on failure keeps the -4e-5 threshold out of later tests.
                Menu("restoreDefaultConfigurationToolStripMenuItem");
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// The sound card's WaveOut can't open here (no winmm): its failure is caught and told. The
        /// test then opens the output in its place and reads from the board as WaveOut reads.
        /// </summary>
        [Fact]
        public void AudioReadHandsTheSelectedChannelResampled()
        {
            program.UseDevice("JAGA Penny");
            // The board's private WaveOut field; setting it stands in for an output the program
            // could not open.
            FieldInfo waveOut = typeof(ADBoard).GetField("waveOut", BindingFlags.Instance | BindingFlags.NonPublic);
            var controls = (ControlSpikes)Get(program.Main, "controlSpikes");
            ADBoard board = null;
            try
            {
                Connect();
                board = EventAggregatorPhys.boardList[0];
                // Channel 3 selected, the volume slider moved down to 5: that turns the audio on.
                program.Run(() =>
                {
                    // Box 0 with zero-based channel 2, which is channel 3 to the user.
                    EventAggregatorPhys.OnChangedSelectedBoxOrChannel(0, 2);
                    controls.trackBarVolume.Value = 5;
                    // Setting Value does not raise Scroll, so the protected OnScroll is called to
                    // act as a user drag.
                    typeof(TrackBar).GetMethod("OnScroll", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(controls.trackBarVolume, new object[] { EventArgs.Empty });
                });
                // Reads the text box on Program's private static warning form.
                Assert.Contains("Unable to start audio output", ((Form)typeof(Program).GetField("warningBox", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null))
                    .Controls.Cast<Control>().Single(c => c is TextBoxBase).Text);
                Assert.False(board.IsAudioMonitorRunning);

                var device = new WaveOut();
                GC.SuppressFinalize(device);
                program.Run(() =>
                {
                    // The buffer is reset before the device is set, so Read starts from a fresh
                    // buffer.
                    board.CreateResetCircularBuffer();
                    waveOut.SetValue(board, device);
                });
                double scale = (double)Get(board, "audioScaleFactor"), average = 0;
                var heard = new System.Collections.Generic.List<double>();
                var sound = new short[44100];
                // Read as the sound card does, keeping the buffer half full so that no stretch is
                // dropped or repeated.
                for (var played = Stopwatch.StartNew(); played.ElapsedMilliseconds < 2500; Thread.Sleep(50))
                {
                    // Taken again on each pass, in case the board replaces its buffer.
                    var stored = (CircularBuffer<float>)Get(board, "circularBuffer");
                    // Reads only what is above half the capacity; for example, with capacity 8000
                    // and 5000 stored it reads 1000, and below half it reads 0.
                    int n = board.Read(sound, 0, Math.Max(0, stored.NumStoredElements - stored.MaxCapacity / 2));
                    if (sound.Take(n).All(v => v == 0))
                        continue; // silence until the buffer has filled
                    // Read's DC tracker undone gives back the resampled samples (drifting slowly
                    // with the rounding, so the steps between samples are compared below).
                    foreach (short v in sound.Take(n))
                    {
                        // The running average has to be updated exactly as the board does it, or
                        // the drift would grow from sample to sample.
                        double x = v / (0.99 * scale) + average;
                        average = 0.99 * average + 0.01 * x;
                        heard.Add(x);
                    }
                }
                // The four channels' recent filtered samples, oldest first.
                double[][] recent = Enumerable.Range(0, 4).Select(c => Channel(c).RecentFilteredSamples)
                    .Select(r => Enumerable.Range(0, r.NumStoredElements).Select(i => r.PeekFromNewest(i)).Reverse().ToArray()).ToArray();
                // The number of output samples per acquisition sample (the output rate times
                // 1.0002 over the acquisition rate); it steps through the heard samples below.
                double ratio = board.WaveFormat.SampleRate * 1.0002 / board.VirtualAcquisitionSampleRate;
                // Takes one output sample per acquisition sample from the last 35280 heard, at the
                // middle of each step; with ratio 2 it picks offsets 1, 3, 5 and so on, 17640
                // samples in all.
                double[] held = Enumerable.Range(0, (int)(35280 / ratio)).Select(k => heard[heard.Count - 35280 + (int)((k + 0.5) * ratio)]).ToArray();
                // Steps are compared, not levels, so the slow drift of the rebuilt level drops
                // out.
                double[] correlations = recent.Select(r => BestCorrelation(Steps(held), Steps(r))).ToArray();
                Assert.True(correlations[2] > 0.95, string.Join(" ", correlations));
                // Channel 3 (index 2) must match best of all four, not just pass 0.95.
                Assert.Equal(2, Array.IndexOf(correlations, correlations.Max()));
            }
            finally
            {
                // board stays null if Connect failed before it was read, so only a board that was
                // set gets its field cleared.
                if (board != null)
                    waveOut.SetValue(board, null);
                program.Run(() => controls.trackBarVolume.Value = 30);
                Disconnect();
                program.UseDevice("Simulated");
            }
        }

        [Fact]
        public void FreeVersionKeepsOneStationInAdvancedSetup()
        {
            decimal stations = 0;
            Dialog("advancedSetupToolStripMenuItem", () => DaqManager.formSelectDaq, form =>
            {
                var count = DialogRobot.All(form).OfType<NumericUpDown>().Single(n => n.Name == "numericUpDownNumEphysBoxes");
                // Asks for 2 stations; reading Value back right after shows what the free version
                // let it keep.
                count.Value = 2;
                stations = count.Value;
                program.Robot.Click(form, "Cancel");
            });
            Assert.Equal(1, stations);
            Assert.Contains("Free version is limited to one operant station!", program.Robot.Messages);
            // Cancel must leave the program with just one DAQ instance.
            Assert.Equal(1, EventAggregatorPhys.daqManager.DaqInstancesInUse.Length);
        }

        #region Helpers

        /// <summary>
        /// Station 0's data for the given zero-based channel.
        /// </summary>
        private static ChannelRawData Channel(int channel) => EventAggregatorPhys.daqManager.EphysData[0, channel];

        private void Connect()
        {
            // Clicks Start only when not yet connected, so a second Connect just waits.
            if (!EventAggregatorPhys.IsDaqConnected(0))
                program.Run(() => ((ToolStripButton)Get(program.Main, "toolStripButtonStartAcq")).PerformClick());
            RunningProgram.Wait(() => EventAggregatorPhys.IsDaqConnected(0), 60);
        }

        private void Disconnect()
        {
            // Stop is clicked even when not connected, so finally blocks can call this whether or
            // not Connect happened.
            program.Run(() => ((ToolStripButton)Get(program.Main, "toolStripButtonStopAcq")).PerformClick());
            RunningProgram.Wait(() => !EventAggregatorPhys.IsDaqConnected(0), 30);
        }

        /// <summary>
        /// Clicks a menu item; a file dialog it opens is given file.
        /// </summary>
        private void Menu(string item, string file = null)
        {
            // The robot may hand this handler later file dialogs as well; the flag makes it fill
            // only the first.
            bool answered = false;
            if (file != null)
                program.Robot.Answer("DialogForm", form =>
                {
                    if (answered)
                        return; // a later file dialog is another test's
                    answered = true;
                    // The dialog form's private owner field holds the file dialog, whose file name
                    // box and Open/Save button are set.
                    object dialog = Get(form, "owner");
                    ((ComboBox)Get(dialog, "fileNameComboBox")).Text = file;
                    ((Button)Get(dialog, "openSaveButton")).PerformClick();
                });
            program.Run(() => ((ToolStripMenuItem)Get(program.Main, item)).PerformClick());
        }

        /// <summary>
        /// Opens a modal dialog from a menu item and answers it once it shows (the robot answers a
        /// form only once, and the setup dialogs are shown again and again).
        /// </summary>
        private void Dialog(string item, Func<Form> dialog, Action<Form> answer)
        {
            // BeginInvoke queues the click, so the modal dialog's loop does not block this thread,
            // which then waits for the dialog to show.
            program.Main.BeginInvoke((MethodInvoker)(() => ((ToolStripMenuItem)Get(program.Main, item)).PerformClick()));
            RunningProgram.Wait(() => program.Run(() => dialog() != null && dialog().Visible));
            program.Run(() => answer(dialog()));
        }

        /// <summary>
        /// Start Record on the station grid for a few seconds, then Stop, confirmed; returns the
        /// session. The subject is made unique (the file names go by the minute).
        /// </summary>
        private ScriptRunner.Env Record(string subject, bool raw)
        {
            // The grid's cell clicks go through the protected OnCellContentClick, as a user's
            // click on the cell would.
            var grid = ((CheckBoxGrid)Get(program.Main, "checkboxGrid")).dgvInput;
            MethodInfo click = typeof(DataGridView).GetMethod("OnCellContentClick", BindingFlags.Instance | BindingFlags.NonPublic);
            ScriptRunner.Env env = EventAggregatorPhys.ScriptsRef[0].RunEnvironment;
            // Registered before Stop is clicked, so the confirmation is answered when it shows.
            program.Robot.Answer("Confirm stopping", form => program.Robot.Click(form, "OK"));
            program.Run(() =>
            {
                // Eight hex digits of a new GUID keep two recordings started in the same minute
                // from sharing a file name.
                grid.Rows[0].Cells["boxSubject"].Value = subject + Guid.NewGuid().ToString("N").Substring(0, 8);
                grid.Rows[0].Cells[CheckBoxGrid.COL_RAW_SAMPLES].Value = raw;
                click.Invoke(grid, new object[] { new DataGridViewCellEventArgs(CheckBoxGrid.COL_START_EPHYS, 0) });
            });
            RunningProgram.Wait(() => EventAggregatorPhys.RecordingRunning(0));
            Thread.Sleep(4000);
            program.Run(() => click.Invoke(grid, new object[] { new DataGridViewCellEventArgs(CheckBoxGrid.COL_STOP, 0) }));
            // Recording has ended once the session is no longer loaded and running.
            RunningProgram.Wait(() => !env.LoadedAndNotStopped);
            return env;
        }

        /// <summary>
        /// Backslashes in the stored folder are turned into slashes, so the path also resolves
        /// where '/' is the separator.
        /// </summary>
        private static string DataPath(string file) => Path.Combine(Preferences.Get(Preferences.PreferenceString.EphysDataFolder).Replace('\\', '/'), file);

        /// <summary>
        /// Differences of neighbours, one fewer than the input; for example, [1, 4, 6] gives [3,
        /// 2].
        /// </summary>
        private static double[] Steps(double[] a) => a.Skip(1).Select((x, i) => x - a[i]).ToArray();

        /// <summary>
        /// The highest normalized correlation of a with any stretch of b as long as a.
        /// </summary>
        private static double BestCorrelation(double[] a, double[] b)
        {
            // Returns -1 when b is shorter than a. A zero-energy a or stretch of b gives NaN, and
            // Math.Max then keeps NaN, so any threshold comparison on it fails.
            double best = -1, aa = a.Sum(x => x * x);
            for (int lag = 0; lag + a.Length <= b.Length; lag++)
            {
                double ab = 0, bb = 0;
                for (int i = 0; i < a.Length; i++)
                {
                    ab += a[i] * b[lag + i];
                    bb += b[lag + i] * b[lag + i];
                }
                // Normalised by both energies, so a result of 1 means the stretch is a scaled copy
                // of a, whatever its amplitude.
                best = Math.Max(best, ab / Math.Sqrt(aa * bb));
            }
            return best;
        }

        /// <summary>A hash of the panel as it paints itself now.</summary>
        private static long Picture(Control panel)
        {
            // Each pixel's ARGB is folded in with a multiplier of 31; unchecked lets the sum wrap,
            // so any panel size gives a hash.
            using (var picture = new System.Drawing.Bitmap(panel.Width, panel.Height))
            {
                panel.DrawToBitmap(picture, panel.ClientRectangle);
                long hash = 0;
                for (int x = 0; x < picture.Width; x++)
                    for (int y = 0; y < picture.Height; y++)
                        hash = unchecked(hash * 31 + picture.GetPixel(x, y).ToArgb());
                return hash;
            }
        }

        #endregion
    }
}
