using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using ClassLibraryShared;
using Microsoft.Win32;
using MiteVex.DataStructures;
using Xunit;

namespace MiteVex.Tests
{
    /// <summary>
    /// The program's start, its licence, the dialogs its menus and buttons open, and the stand-in
    /// TTL box, driven as the user drives them. Dialogs the program keeps and shows again are
    /// answered by Answering (the shared robot answers a window only once).
    /// </summary>
    [Collection("Program")]
    public class StartTests
    {
        private readonly RunningProgram program;

        public StartTests(RunningProgram program)
        {
            this.program = program;
        }

        private FormMain Main => program.Main;

        [Fact]
        public void MainWindowHasItsToolbarViewStylesAndThePlotTabsOfTheSimulatedStation()
        {
            // Board 0 must be the simulated DAQ. RawOptionsOfAJagaStationChooseItsNativeFile
            // switches devices, so it has to restore "Simulated" or this assertion fails.
            Assert.IsType<DAQ_Simulated>(EventAggregatorPhys.boardList[0]);
            program.Run(() =>
            {
                // Only ToolStripButton items are compared, and in order, so separators and other
                // kinds of toolbar item don't count.
                Assert.Equal(new[] { "Connect", "Disconnect", "Preferences", "USB devices", "Code editor", "Send event", "Channel manager", "Data folder" },
                    Field<ToolStrip>(Main, "toolStrip1").Items.OfType<ToolStripButton>().Select(b => b.Text));
                var viewStyle = Field<ComboBox>(Main, "comboBoxViewStyle");
                Assert.Equal(new[] { "Tabbed", "Paneled", "Floating" }, viewStyle.Items.Cast<string>());
                Assert.Equal(0, viewStyle.SelectedIndex);
                // The listed captions must all appear among the main tabs; extra tabs are allowed,
                // because the tabs are the superset argument.
                Assert.Subset(Field<TabControl>(Main, "tabControlMain").TabPages.Cast<TabPage>().Select(p => p.Text).ToHashSet(),
                    new[] { "Show run status", "Show Spikes", "Show clusters", "Show rasters", "Show interspike intervals", "Show field potentials" }.ToHashSet());
                // StartsWith, so any text after "Spikes, station 1" on the first tab is ignored.
                Assert.StartsWith("Spikes, station 1", Field<TabControl>(Main, "tabControlNeuronsOrUSV").TabPages[0].Text);
            });
        }

        /// <summary>
        /// Help > Register product refuses both kinds of key; the next start (a new checker, as
        /// Program.Main makes) takes the stored free version without asking, until the licence is
        /// deleted (Restore first run status) or the stored licence's key doesn't pass.
        /// </summary>
        [Fact]
        public void LicenceDialogRefusesKeysAndTheStoredChoiceHoldsUntilDeleted()
        {
            // Counts only fresh registration windows shown by a new start; the form already kept
            // by the running checker is driven directly below instead.
            int asked = 0;
            Form running = Field<Form>(Program.AWSLicenseForm, "lf");
            // The handler fires for any window whose title holds "Register". It returns early for
            // the running form so that the direct clicks stay in control of that form.
            program.Robot.Answer("Register", form =>
            {
                if (form == running)
                    return;
                asked++;
                program.Robot.Click(form, "Run FREE version");
            });
            Click("registerProductToolStripMenuItem");
            Assert.True(program.Run(() => running.Visible));
            // One well-formed key and one malformed string. The two message assertions after the
            // loop show that each is refused, with a different text.
            foreach (string key in new[] { "ABCDE-FGHJK-LMNPQ-RSTUV-WXYZ2", "not a key!" })
                program.Run(() =>
                {
                    // The key goes into the second text box that DialogRobot.All enumerates, not
                    // the first.
                    DialogRobot.All(running).OfType<TextBox>().ElementAt(1).Text = key;
                    program.Robot.Click(running, "Activate");
                });
            Assert.Contains(program.Robot.Messages, m => m.StartsWith("License key is not valid"));
            Assert.Contains(program.Robot.Messages, m => m.Contains("Cannot activate product"));
            program.Run(() => program.Robot.Click(running, "Close"));
            // Closing without a successful activation leaves the running checker on the free
            // version.
            Assert.True(program.Run(() => !running.Visible && Program.AWSLicenseForm.IsFreeVersion));

            LicenseChecker next = NextStart();
            // asked is still 0, so the new start took the stored free choice without showing the
            // dialog.
            Assert.True(next.IsFreeVersion && !next.LicenseValid && asked == 0);
            Assert.False(next.CheckFreeVersionExpired(TimeSpan.FromDays(3650)));

            // Once the licence is deleted, the next start shows the dialog a single time; the
            // handler answers it with Run FREE version, and asked becomes 1.
            program.Run(() => next.DeleteLicense(true));
            Assert.True(NextStart().IsFreeVersion && asked == 1);

            // Writes a seven-line licence file into the app-data folder. The summary says its key
            // doesn't pass, so the next start asks again (asked becomes 2) and falls back to the
            // free version.
            File.WriteAllLines(Path.Combine(Preferences.GetAppDataFolderFullPath(), "License.txt"), new[] { "LICENSED", "Demo",
                "ABCDE-FGHJK-LMNPQ-RSTUV-WXYZ2", "A", "H", DateTime.MaxValue.Ticks.ToString(), DateTime.Now.Ticks.ToString() });
            next = NextStart();
            Assert.True(next.IsFreeVersion && !next.LicenseValid && asked == 2);
        }

        /// <summary>
        /// The checker is built and checked on the window thread, because StartupCheck may show the
        /// registration dialog there.
        /// </summary>
        private LicenseChecker NextStart() => program.Run(() =>
        {
            var checker = new LicenseChecker("Demo", "XXXXX-XXXXX-XXXXX-XXXXX-XXXXX", 200, 100, null, null);
            checker.StartupCheck(DefaultFolder: true);
            return checker;
        });

        [Fact]
        public void PreferenceChangedInTheDialogIsStoredAndShownAgain()
        {
            Click("toolStripButtonPreferences");
            // Single fails the test if no preferences form is visible, or if more than one is.
            Form prefs = program.Run(() => Application.OpenForms.OfType<FormPreferences>().Single(f => f.Visible));
            try
            {
                program.Run(() =>
                {
                    // Picking the default startup configuration is expected to store 1 as
                    // StartupConfigSource, both in Preferences and under the current user's
                    // Software\SuiteName\ProgramName registry key.
                    Field<RadioButton>(prefs, "radioButtonStartupConfigUseDefault").Checked = true;
                    program.Robot.Click(prefs, "Save and close");
                });
                Assert.False(program.Run(() => prefs.Visible));
                Assert.Equal(1, Preferences.Get(Preferences.PreferenceInteger.StartupConfigSource));
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\" + Preferences.SuiteName + @"\" + Preferences.ProgramName))
                    Assert.Equal(1, key.GetValue("StartupConfigSource"));
                // Reopening from the Options menu must show the same form instance, with the
                // stored choice still checked.
                Click("optionsToolStripMenuItem");
                Assert.True(program.Run(() => prefs.Visible && Field<RadioButton>(prefs, "radioButtonStartupConfigUseDefault").Checked));
            }
            finally
            {
                // Runs even when an assertion fails, so later starts and tests get the "use
                // previous" choice back.
                program.Run(() =>
                {
                    Field<RadioButton>(prefs, "radioButtonStartupConfigUsePrevious").Checked = true;
                    program.Robot.Click(prefs, "Save and close");
                });
            }
        }

        [Fact]
        public void AdvancedSetupAssignsTheStationsDeviceAndWritesTheMapFile()
        {
            // Deleting the map file first means the final Contains check can only pass if the
            // dialog wrote the file anew.
            File.Delete(Preferences.XmlDaqMapFile);
            int type = Preferences.Get(Preferences.PreferenceInteger.DefaultExperimentType);
            // EEG_sleep is set so the test can check that the dialog keeps it. The old value is
            // restored in finally.
            Preferences.Set(Preferences.PreferenceInteger.DefaultExperimentType, (int)Preferences.ExperimentType.EEG_sleep);
            bool left = false, refusedAndKept = false;
            try
            {
                // The answer runs from a timer tick inside the dialog's modal loop; see Answering.
                Answering<FormSetupMultipleStations>(form =>
                {
                    // Deassigned, the station's channel cell can be left after an edit, and OK is refused before anything is saved.
                    DataGridView grid = DialogRobot.All(form).OfType<DataGridView>().Single();
                    Field<Button>(form, "buttonRemoveDevice").PerformClick();
                    // Starts an edit on the Channels cell of the unassigned row, then tries to
                    // move to column 0. left records whether the grid let the cell go.
                    grid.CurrentCell = grid.Rows[0].Cells[Column(grid, "Channels")];
                    grid.BeginEdit(false);
                    grid.CurrentCell = grid.Rows[0].Cells[0];
                    left = grid.CurrentCell.ColumnIndex == 0;
                    if (!left)
                    {
                        form.Dispose(); // a cell that cannot be left keeps the dialog from closing
                        return;
                    }
                    program.Robot.Click(form, "OK");
                    // OK with no device assigned must leave the dialog open, and the global map
                    // must still hold a device, which shows nothing was saved.
                    refusedAndKept = form.Visible && !Field<DaqMap>(form, "globalDaqMap").GetDeviceFromBoxIndex(0).IsUnassigned();
                    // Assigns the first listed device to box 1; the second OK then closes the
                    // dialog and writes the map file.
                    DialogRobot.All(form).OfType<ListBox>().Single().SelectedIndex = 0;
                    program.Robot.Click(form, "Assign selected device to box 1");
                    program.Robot.Click(form, "OK");
                }, () => Field<ToolStripMenuItem>(Main, "advancedSetupToolStripMenuItem").PerformClick());
                Assert.True(left);
                Assert.True(refusedAndKept);
                // EEG sleep, which the dialog shows as EEG/LFP, is kept.
                Assert.Equal(Preferences.ExperimentType.EEG_sleep, Preferences.GetExperimentType());
            }
            finally
            {
                Preferences.Set(Preferences.PreferenceInteger.DefaultExperimentType, type);
            }
            // The written map names the simulated device by its UniqueID, and board 0 is still the
            // simulated DAQ.
            Assert.Contains("<UniqueID>Simulated</UniqueID>", File.ReadAllText(Preferences.XmlDaqMapFile));
            Assert.IsType<DAQ_Simulated>(EventAggregatorPhys.boardList[0]);
        }

        /// <summary>
        /// The grid is rebuilt when the station (re)connects, also after a cell was clicked.
        /// </summary>
        [Fact]
        public void ChannelManagerExcludesAChannelAndChangesItsRecordFlags()
        {
            // Station 0's channel objects. The grid edits reach these objects, so the assertions
            // read them directly.
            VirtualUnitInfo[] channels = EventAggregatorPhys.daqManager.ChannelConfig.VirtualUnitInfoArray[0];
            Click("toolStripButtonShowChannelManager");
            FormChannelManager form = EventAggregatorPhys.daqManager.channelManager;
            DataGridView grid = program.Run(() => DialogRobot.All(form).OfType<DataGridView>().Single());
            // Columns are found by header prefix. The spike column's header contains a line break.
            int exclude = Column(grid, "Exclude"), spikes = Column(grid, "Enable\r\nspike");
            void Set(int row, int column, bool value) => program.Run(() => grid.Rows[row].Cells[column].Value = value);
            try
            {
                // Grid row r maps to channels[r - 1]: row 3 excludes channels[2], row 2 clears
                // channels[1]'s spikes, and row 6 targets channels[5].
                Set(3, exclude, true);
                Set(2, spikes, false);
                Set(6, spikes, true);
                program.Run(() => grid.CurrentCell = grid.Rows[5].Cells[exclude]);
                Assert.True(channels[2].Exclude && !channels[1].RecordSpikes);
                Assert.True(channels[0].RecordSpikes && !channels[0].Exclude);
                // The free version records four channels: the sixth stays off.
                Assert.False(channels[5].RecordSpikes);
                // Connecting rebuilds the grid, per the summary. The edited values must reappear
                // in the rebuilt rows.
                Connect();
                Assert.True(program.Run(() => Equals(grid.Rows[3].Cells[exclude].Value, true) && Equals(grid.Rows[2].Cells[spikes].Value, false)));
            }
            finally
            {
                // Disconnects first, then restores the three cells. The assertion after finally
                // shows that the restore reached the channel objects.
                Disconnect();
                Set(3, exclude, false);
                Set(2, spikes, true);
                Set(6, spikes, false);
                program.Run(() => form.Hide());
            }
            Assert.True(!channels[2].Exclude && channels[1].RecordSpikes);
        }

        [Fact]
        public void UsbDeviceGridListsTheStandInBoxAndAssignsItToAStation()
        {
            try
            {
                // Skip(1) drops the station cell that AssignBox overwrites; the rest is the box's
                // row as the grid listed it before the change.
                Assert.Equal(new object[] { "32", "SmartCtrl", "TTLBOX01" }, AssignBox(1).Skip(1).Select(v => v.ToString()));
                // The assignment shows up in the device dictionary under FirstBoxID and in the
                // FTDI map file.
                Assert.Equal("TTLBOX01", Main.USB.DeviceDictionaryForm.GetDeviceMapFromBoxID(Preferences.FirstBoxID).SerialMain);
                Assert.Contains("<Value>1</Value>", File.ReadAllText(Preferences.XmlFTDI_MapFile));
            }
            finally
            {
                // -1 unassigns the box, so the lookup after finally must return null.
                AssignBox(-1);
            }
            Assert.Null(Main.USB.DeviceDictionaryForm.GetDeviceMapFromBoxID(Preferences.FirstBoxID));
        }

        /// <summary>
        /// Output 1 is the top line of port C; output 9 drives port A's first line, wired back to
        /// input 1 on port B.
        /// </summary>
        [Fact]
        public void StationGridOutputSwitchesTheBoxLineAndTheBoxInputReachesTheGrid()
        {
            CheckBoxGrid grid = Field<CheckBoxGrid>(Main, "checkboxGrid");
            void Output(int line, bool on) => program.Run(() => grid.dgvOutput.Rows[0].Cells[CheckBoxGrid.COL_FIRST_TTL_CHECKBOX_OUTPUT + line - 1].Value = on);
            bool Input() => program.Run(() => Equals(grid.dgvInput.Rows[0].Cells[CheckBoxGrid.COL_FIRST_TTL_CHECKBOX_INPUT].Value, true));
            AssignBox(1);
            try
            {
                Output(1, true);
                // Output 1 shows as bit 0x80 of port C's pins.
                RunningProgram.Wait(() => (Pins("TTLBOX01C") & 0x80) != 0, 5);
                // The input must still be off here, which shows that it later comes from output
                // 9's loopback and not from output 1.
                Assert.False(Input());
                Output(9, true);
                RunningProgram.Wait(() => Main.USB.VirtualInputsForAllBoxes.GetState(0, 1) && Input(), 5);
                Output(1, false);
                Output(9, false);
                // Turning both outputs off must clear the pin and the input together.
                RunningProgram.Wait(() => (Pins("TTLBOX01C") & 0x80) == 0 && !Input(), 5);
            }
            finally
            {
                AssignBox(-1);
            }
        }

        [Fact]
        public void SendEventPutsTheEventIntoTheRunningSessionsFile()
        {
            Click("toolStripButtonSendEvent");
            Form form = program.Run(() => Application.OpenForms.OfType<FormTimestampNotes>().Single(f => f.Visible));
            program.Run(() => program.Robot.Click(form, "Send event"));
            // With no session running, sending an event only gives a message that names station 1.
            Assert.Contains("No session is running in station 1.", program.Robot.Messages);

            var grid = Field<CheckBoxGrid>(Main, "checkboxGrid").dgvInput;
            ScriptRunner.Env env = EventAggregatorPhys.ScriptsRef[0].RunEnvironment;
            Connect();
            try
            {
                program.Run(() =>
                {
                    // Setting a subject name avoids the missing-subject question before recording
                    // starts.
                    grid.Rows[0].Cells["boxSubject"].Value = "SendEvent";
                    Call(grid, "OnCellContentClick", new DataGridViewCellEventArgs(CheckBoxGrid.COL_START_EPHYS, 0));
                });
                RunningProgram.Wait(() => EventAggregatorPhys.RecordingRunning(0));
                program.Run(() =>
                {
                    Field<NumericUpDown>(form, "numericUpDownEvent").Value = 7;
                    program.Robot.Click(form, "Send event");
                    Field<TextBox>(form, "textBoxNote").Text = "a note";
                    program.Robot.Click(form, "Send note");
                });
            }
            finally
            {
                // Registered before the stop click, so the confirmation dialog is answered when it
                // appears.
                program.Robot.Answer("Confirm stopping", f => program.Robot.Click(f, "OK"));
                program.Run(() => Call(grid, "OnCellContentClick", new DataGridViewCellEventArgs(CheckBoxGrid.COL_STOP, 0)));
                RunningProgram.Wait(() => !env.LoadedAndNotStopped);
                Disconnect();
                program.Run(() => form.Hide());
            }
            // Backslashes are turned into slashes so the stored folder works as a path outside
            // Windows.
            string folder = Preferences.Get(Preferences.PreferenceString.EphysDataFolder).Replace('\\', '/');
            DataFilesPlexon plx = Dialogs.ReadPlx(Path.Combine(folder, env.EphysDataFilename));
            // Exactly one timestamp must exist for event ID 7; null entries in the list are
            // skipped.
            Assert.Single(plx.DataArray.EventTimestampList.Single(e => e != null && e.EventID == 7).Timestamps);
            // The note goes to a .txt file that has the same base name as the .plx file.
            Assert.Contains(": note at tick ", File.ReadAllText(Path.Combine(folder, Path.GetFileNameWithoutExtension(env.EphysDataFilename) + ".txt")));
        }

        [Fact]
        public void AboutAndDiagnosticWindowsOpenFromTheirMenus()
        {
            Click("aboutNeuroPhysToolStripMenuItem");
            Form about = program.Run(() => Application.OpenForms.OfType<AboutDialog>().Single(f => f.Visible));
            Assert.Contains("Version " + Program.GetVersion(), program.Run(() => string.Join(" ", about.Controls.Cast<Control>().Select(c => c.Text))));
            program.Run(() => program.Robot.Click(about, "OK"));
            Assert.False(program.Run(() => about.Visible));

            Click("showDiagnosticWindowToolStripMenuItem");
            // Waits up to 10 s for the log window to be visible and to contain "has started".
            RunningProgram.Wait(() => program.Run(() => Program.DiagnosticLogWindow.Visible && Program.DiagnosticLogWindow.richTextBoxPopupLog.Text.Contains("has started")), 10);
            program.Run(() => Program.DiagnosticLogWindow.Hide());
        }

        [Fact]
        public void KeepOnTopAndPauseScreenDoTheirWork()
        {
            // Reaches the first spike panel through two arrays: element 0 of spikePlotGridArray,
            // then element 0 of its PanelArray.
            var panel = (Control)((Array)Field<object>(((Array)Field<object>(Main, "spikePlotGridArray")).GetValue(0), "PanelArray")).GetValue(0);
            int paints = 0;
            PaintEventHandler count = (s, e) => paints++;
            Connect();
            try
            {
                program.Run(() =>
                {
                    panel.Paint += count;
                    Field<TabControl>(Main, "tabControlMain").SelectedTab = Field<TabPage>(Main, "tabPageSpikes");
                    Field<CheckBox>(Main, "checkBoxKeepOnTop").Checked = true;
                    Field<CheckBox>(Main, "checkBoxPauseScreen").Checked = true;
                });
                Assert.True(program.Run(() => Main.TopMost));
                // The 500 ms lets paints already queued finish. The counter is then reset, and a
                // full second with no paint shows that the pause holds.
                Thread.Sleep(500);
                paints = 0;
                Thread.Sleep(1000);
                Assert.Equal(0, paints);
                program.Run(() => Field<CheckBox>(Main, "checkBoxPauseScreen").Checked = false);
                // Unpausing must bring painting back within 10 s.
                RunningProgram.Wait(() => paints > 0, 10);
            }
            finally
            {
                program.Run(() =>
                {
                    panel.Paint -= count;
                    Field<CheckBox>(Main, "checkBoxKeepOnTop").Checked = false;
                    Field<CheckBox>(Main, "checkBoxPauseScreen").Checked = false;
                });
                Disconnect();
            }
            // Checked after finally, so it proves the restore turned Keep on top off.
            Assert.False(program.Run(() => Main.TopMost));
        }

        /// <summary>
        /// Raw options open from a JAGA station's raw samples cell; the station's native file is
        /// chosen there.
        /// </summary>
        [Fact]
        public void RawOptionsOfAJagaStationChooseItsNativeFile()
        {
            // Switches the program to another device. finally switches back to "Simulated", which
            // other tests expect as board 0.
            program.UseDevice("JAGA Penny");
            FormRawOptions options = FormMain.formRawOptions;
            try
            {
                var grid = Field<CheckBoxGrid>(Main, "checkboxGrid").dgvInput;
                program.Run(() =>
                {
                    Field<TabControl>(Main, "tabControlMain").SelectedTab = Field<TabPage>(Main, "tabPageRunStatus");
                    // Checks the raw samples cell, then sends a left mouse-up at the cell's centre
                    // to Main's dgvInput_MouseUp handler, which opens the options form.
                    grid.Rows[0].Cells[CheckBoxGrid.COL_RAW_SAMPLES].Value = true;
                    Rectangle cell = grid.GetCellDisplayRectangle(CheckBoxGrid.COL_RAW_SAMPLES, 0, false);
                    Call(Main, "dgvInput_MouseUp", grid, new MouseEventArgs(MouseButtons.Left, 1, cell.X + cell.Width / 2, cell.Y + cell.Height / 2, 0));
                });
                // UseNativeFormat(0) is asked for station index 0, before and after the checkbox
                // is cleared.
                Assert.True(program.Run(() => options.Visible) && options.UseNativeFormat(0));
                program.Run(() =>
                {
                    Field<CheckBox>(options, "checkBoxUseNative").Checked = false;
                    program.Robot.Click(options, "OK");
                });
                Assert.False(program.Run(() => options.Visible) || options.UseNativeFormat(0));
            }
            finally
            {
                // The relaunch builds the station grid and the raw options anew.
                program.UseDevice("Simulated");
            }
        }

        /// <summary>
        /// Outside Windows the folder goes to the desktop's opener, xdg-open: a stand-in on the PATH
        /// notes what it is given.
        /// </summary>
        [Fact]
        public void DataFolderButtonShowsTheFolderInTheFileBrowser()
        {
            // A unique folder name keeps repeated or parallel runs apart.
            string bin = Path.Combine(Path.GetTempPath(), "mitevex-opener-" + Guid.NewGuid().ToString("N"));
            string seen = Path.Combine(bin, "seen"), path = Environment.GetEnvironmentVariable("PATH");
            Directory.CreateDirectory(bin);
            // The shell script writes its first argument into the seen file.
            File.WriteAllText(Path.Combine(bin, "xdg-open"), "#!/bin/sh\necho \"$1\" > \"" + seen + "\"\n");
            // The file must be executable for the shell to run it as xdg-open.
            Process.Start(new ProcessStartInfo("chmod", "+x \"" + Path.Combine(bin, "xdg-open") + "\"") { UseShellExecute = false }).WaitForExit();
            // Prepended with the Unix ':' separator, so this script is found before any other
            // xdg-open on the PATH.
            Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            try
            {
                Click("toolStripButtonShowDataFolder");
                // Waits for non-empty content, because the file can exist before the echo has
                // written to it.
                RunningProgram.Wait(() => File.Exists(seen) && File.ReadAllText(seen).Length > 0, 10);
                string folder = File.ReadAllText(seen).Trim();
                Assert.Equal(Preferences.Get(Preferences.PreferenceString.EphysDataFolder).Replace('\\', '/'), folder);
                Assert.True(Directory.Exists(folder));
            }
            finally
            {
                // PATH is restored before the folder is deleted, so nothing afterwards looks up
                // the removed script.
                Environment.SetEnvironmentVariable("PATH", path);
                Directory.Delete(bin, true);
            }
        }

        #region Helpers

        /// <summary>
        /// Looks the field up on the class and its base classes, including private fields.
        /// </summary>
        private static T Field<T>(object o, string name) => (T)Reflect.Get(o, name);

        private static object Call(object o, string method, params object[] args) => Reflect.Call(o, method, args);

        /// <summary>Clicks a menu item or toolbar button of the main window.</summary>
        private void Click(string item) => program.Run(() => Field<ToolStripItem>(Main, item).PerformClick());

        /// <summary>
        /// Runs open on the program's thread and answers the dialog of type T that it shows modally.
        /// </summary>
        private void Answering<T>(Action<T> answer, Action open) where T : Form => program.Run(() =>
        {
            // The timer is started before open() because open shows a modal dialog and blocks. Its
            // ticks still run inside the modal loop on this thread, every 100 ms, until a visible
            // T appears.
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                T form = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible);
                if (form == null)
                    return;
                // Disposing the timer stops further ticks, so answer runs only once for the
                // dialog.
                timer.Dispose();
                answer(form);
            };
            timer.Start();
            open();
        });

        /// <summary>
        /// Single throws unless exactly one header starts with the given prefix.
        /// </summary>
        private static int Column(DataGridView grid, string header) =>
            grid.Columns.Cast<DataGridViewColumn>().Single(c => c.HeaderText.StartsWith(header)).Index;

        /// <summary>
        /// Assigns the stand-in box to a station (-1: none) in the USB device grid; returns its row
        /// as the grid listed it.
        /// </summary>
        private object[] AssignBox(int station) => program.Run(() =>
        {
            Field<ToolStripButton>(Main, "toolStripButtonUsbDevices").PerformClick();
            Form form = Main.USB.DeviceDictionaryForm;
            // Single: the grid must list exactly one device row.
            DataGridViewRow row = DialogRobot.All(form).OfType<DataGridView>().Single().Rows.Cast<DataGridViewRow>().Single();
            // The cells are copied before the station cell is overwritten, so the returned row
            // shows the state from before the change.
            object[] listed = row.Cells.Cast<DataGridViewCell>().Select(c => c.Value).ToArray();
            row.Cells[0].Value = station;
            program.Robot.Click(form, "Save changes");
            return listed;
        });

        private byte Pins(string serial)
        {
            byte pins = 0;
            // GetPinStates fills pins through ref on the window thread.
            program.Run(() => Main.USB.Devices[serial].Hardware.GetPinStates(ref pins));
            return pins;
        }

        private void Connect()
        {
            // Clicks start only when not yet connected, so Connect can be called twice; connecting
            // may take up to 60 s.
            if (!EventAggregatorPhys.IsDaqConnected(0))
                Click("toolStripButtonStartAcq");
            RunningProgram.Wait(() => EventAggregatorPhys.IsDaqConnected(0), 60);
        }

        private void Disconnect()
        {
            // Disconnect always clicks stop, then waits up to 30 s for station 0 to report
            // disconnected.
            Click("toolStripButtonStopAcq");
            RunningProgram.Wait(() => !EventAggregatorPhys.IsDaqConnected(0), 30);
        }

        #endregion
    }
}
