using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ClassLibraryShared;
using Xunit;

namespace MiteVex.Tests
{
    /// <summary>
    /// MED-PC driving the program through NS_Library (its stand-in, stubs/NS_Library): MED-PC's
    /// part is played by the datagrams that the stand-in reads, sent as the README shows.
    /// </summary>
    [Collection("Program")]
    public class MedPcTests
    {
        private readonly RunningProgram program;

        public MedPcTests(RunningProgram program)
        {
            this.program = program;
        }

        private static ScriptRunner Script => EventAggregatorPhys.ScriptsRef[0];

        private static void Send(params string[] commands)
        {
            using (var client = new UdpClient())
                foreach (string command in commands)
                {
                    byte[] datagram = Encoding.ASCII.GetBytes(command);
                    client.Send(datagram, datagram.Length, "127.0.0.1", 55010);
                }
        }

        /// <summary>MED-PC's commands that start a session in station 1; returns once it runs.</summary>
        private static void StartSession(params string[] commands)
        {
            Send(commands);
            RunningProgram.Wait(() => Script.RunEnvironment.LoadedAndNotStopped, 20);
        }

        /// <summary>MED-PC's task 9 for station 1; returns once the session has ended.</summary>
        private static void EndSession()
        {
            Send("task 1 9");
            RunningProgram.Wait(() => !Script.RunEnvironment.LoadedAndNotStopped, 20);
        }

        /// <summary>The session's .plx file (a name already taken in that minute gets a "_").</summary>
        private static string DataFile() => Path.GetFullPath(Script.RunEnvironment.GetDatafileObject().Get<string>("currentWriteFilename"));

        [Fact]
        public void MedPcStartsASessionNamedAfterItsProgramSendsTextAndEventsAndEndsIt()
        {
            StartSession("subject 1 5", "program 1 LeverPress", "names 1 Start Lever Pellet", "task 1 10 0 0");
            Assert.Equal("LeverPress", Script.RunEnvironment.ProgramName);
            Assert.Equal("5", Script.RunEnvironment.SubjectName);
            Assert.True(Script.RunEnvironment.RecordEphys);
            string plx = DataFile();
            Assert.Equal("Station  1 - Running", program.Run(() => program.Main.Get<TabControl>("tabControlTextOutput").SelectedTab.Text));

            double sent = MasterClock.GetBoxTicks(0);
            Send("text 1 Trial 1 done\n", "event 1 2", "event 1 300", "event 9 2");
            RichTextBox output = Script.RunEnvironment.Get<RichTextBox>("textBoxOut");
            RunningProgram.Wait(() => program.Run(() => output.Text.Contains("Trial 1 done")), 10);
            Thread.Sleep(500);
            Assert.True(Script.RunEnvironment.LoadedAndNotStopped);

            EndSession();
            Assert.Contains("Trial 1 done", File.ReadAllText(Path.ChangeExtension(plx, ".txt")));
            DataFilesPlexon reader = Dialogs.ReadPlx(plx);
            Assert.Equal(new[] { "Start", "Lever", "Pellet" }, reader.EventHeaderArray.Where(h => h.EventID < 3).OrderBy(h => h.EventID).Select(h => h.Name));
            int pellet = Array.FindIndex(reader.EventHeaderArray, h => h.EventID == 2);
            long stamp = reader.DataArray.EventTimestampList[pellet].Timestamps.Single();
            Assert.InRange(stamp - sent, 0, 0.2 * EventAggregatorPhys.boardList[0].VirtualAcquisitionSampleRate);
            int numNames = -1;
            DLL.GetEventNameList(0, ref numNames);
            Assert.Equal(0, numNames);
        }

        /// <summary>Task 21 records raw samples as the grid says; task 1 records TTL only (no USV mode).</summary>
        [Fact]
        public void MedPcTasks21And1StartTheirSessionsAsTheGridAndUsvModeSay()
        {
            StartSession("program 1 Remote", "task 1 21 0 0");
            Assert.True(Script.RunEnvironment.RecordEphys);
            Assert.Equal("", Script.RunEnvironment.EphysData_raw_filename);
            EndSession();

            StartSession("program 1 Remote", "task 1 1 0 0");
            Assert.False(Script.RunEnvironment.RecordEphys);
            Assert.Equal("Remote", Script.RunEnvironment.ProgramName);
            EndSession();
        }

        /// <summary>
        /// Video commands 3 and 4 enable and disable the station's tracking check box; with it
        /// clicked on, command 0's positions are recorded as the VideoTrackX/Y channels of the
        /// session's file.
        /// </summary>
        [Fact]
        public void VideoTrackerEnablesTrackingAndItsPositionsAreRecorded()
        {
            CheckBoxGrid grid = program.Main.Get<CheckBoxGrid>("checkboxGrid");
            Send("video 1 3 0 0");
            RunningProgram.Wait(() => program.Run(() => grid.GetCellEnabledStatus(0, CheckBoxGrid.COL_VIDEO_TRACK)));
            // The user's click on the check box.
            program.Run(() =>
            {
                grid.dgvInput.CurrentCell = grid.dgvInput.Rows[0].Cells[CheckBoxGrid.COL_VIDEO_TRACK];
                grid.dgvInput.Call("OnCellContentClick", new DataGridViewCellEventArgs(CheckBoxGrid.COL_VIDEO_TRACK, 0));
            });

            StartSession("program 1 Tracking", "task 1 10 0 0");
            string plx = DataFile();
            Send("video 1 0 120 80");
            Thread.Sleep(1500);
            Send("video 1 0 130 90");
            Thread.Sleep(500);
            EndSession();

            Send("video 1 4 0 0");
            RunningProgram.Wait(() => program.Run(() => !grid.GetCellEnabledStatus(0, CheckBoxGrid.COL_VIDEO_TRACK) && !grid.GetVideoTracking(0)));
            DataFilesPlexon reader = Dialogs.ReadPlx(plx);
            int x = Array.FindIndex(reader.ContinuousHeaderArray, h => h.Name == "VideoTrackX");
            var block = reader.DataArray.ContinuousChanArray[x].blockArray[0];
            Assert.Equal(120, block.RawQuantizedValues[0]);
        }

        /// <summary>Tasks 2 and 3 play the test sine and noise on the NI board's output for the time given.</summary>
        [Fact]
        public void MedPcTasks2And3PlayTheTestWaveformsOnTheStationsDevice()
        {
            Send("task 1 2 50 1000");
            RunningProgram.Wait(() => program.Robot.Messages.Contains("Test waveform is already being generated for simulated device. There is no need to generate it again."));
            program.UseDevice("National Instruments");
            try
            {
                ADBoard board = EventAggregatorPhys.boardList[0];
                foreach (string task in new[] { "task 1 2 50 1000", "task 1 3 50 1000" })
                {
                    Send(task);
                    RunningProgram.Wait(() => board.IsOutputConnected);
                    double[] wave = board.Get<double[]>("testWaveformLeft");
                    Assert.InRange(wave.Max(), 0.45, 0.5);
                    RunningProgram.Wait(() => !board.IsOutputConnected, 5);
                }
            }
            finally
            {
                program.UseDevice("Simulated");
            }
        }
    }
}
