using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ClassLibraryShared;
using MiteVex.Code_Editor;
using Xunit;

namespace MiteVex.Tests
{
    /// <summary>
    /// Behaviour scripts as a user runs them: the MSN interpreter preference is switched on (the
    /// interface is relaunched, as after a preference change) and the stand-in TTL box is assigned
    /// to station 1 in the USB device grid; the programs are files in a script folder of their own.
    /// Dispose puts both back.
    /// </summary>
    public sealed class ScriptStation : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "MiteVexScriptTests" + System.Diagnostics.Process.GetCurrentProcess().Id);
        private string oldScriptFolder;
        private RunningProgram program;

        /// <summary>Sets the station up on first use.</summary>
        public void Use(RunningProgram runningProgram)
        {
            if (program != null)
                return;
            program = runningProgram;
            oldScriptFolder = Preferences.ScriptFolder;
            Directory.CreateDirectory(Folder);
            Write("ex1.mpc", "\\ ex1\n^HouseLight = 1\n^Pellet = 2\n^Lever = 1\nS.S.1,\nS1,\n  #START: ON ^HouseLight ---> S2\nS2,\n  1#R^Lever: ADD A; ON ^Pellet; SHOW 1, Presses, A ---> S3\n  60\": OFF ^HouseLight ---> STOPABORTFLUSH\nS3,\n  2\": OFF ^Pellet ---> S2\n");
            Write("ex2.mpc", "\\ ex2\nDIM C = 9\nS.S.1,\nS1,\n  #START: SET N = 0 ---> S2\nS2,\n  0.5\": ADD N; SET C(N) = N * 2; SET D = 1 + N * 2 - 2; SET B = BOX * 10; ON 3 ---> S3\nS3,\n  10#T: OFF 3; IF N >= 3 [@Done, @More]\n          @Done: Z1 ---> S4\n          @More: ---> S2\nS4,\n  1\": ---> STOPABORTFLUSH\nS.S.2,\nS1,\n  1#Z1: SHOW 2, Trials, N ---> S1\n");
            Write("ex3.mpc", "\\ ex3\nLIBRARY ex3.lib\n%LIGHTS%\nVAR_ALIAS Trials wanted = W\nS.S.1,\nS1,\n  #START: ---> S2\nS2,\n  0.1\": ADD N; ON ^Light ---> S3\nS3,\n  0.1\": OFF ^Light; IF N >= W [@Done, @More]\n          @Done: SHOW 3, Done, N ---> STOPABORTFLUSH\n          @More: ---> S2\n");
            Write("ex3.lib", "\\ macros for ex3\nDEFINEMACRO LIGHTS = {^Light = 4}\n");
            Write("bad.mpc", "S.S.1,\nS1,\n  #START: ON 1 ---> S7\nS2,\n  1\": OFF 1 S1\n");
            Preferences.ScriptFolder = Folder;
            Relaunch(true, 1);
        }

        private void Write(string name, string text) => File.WriteAllText(Path.Combine(Folder, name), text);

        /// <summary>
        /// Sets the interpreter preference and relaunches the interface, then assigns the TTL box
        /// to a station in the USB device grid.
        /// </summary>
        private void Relaunch(bool interpreter, int boxStation)
        {
            Preferences.Set(Preferences.PreferenceBoolean.EnableMSN_Interpreter, interpreter);
            program.Run(() => EventAggregatorPhys.TriggerRelaunchInterface(null));
            RunningProgram.Wait(() => program.Run(() => program.Main.Visible) && Preferences.Get(Preferences.PreferenceBoolean.EnableMSN_Interpreter) == interpreter, 60);
            program.Run(() =>
            {
                program.Main.Get<ToolStripButton>("toolStripButtonUsbDevices").PerformClick();
                Form grid = Application.OpenForms.Cast<Form>().First(f => f.GetType().Name == "FormUsbDeviceGrid");
                DialogRobot.All(grid).OfType<DataGridView>().First().Rows[0].Cells[0].Value = boxStation;
                program.Robot.Click(grid, "Save changes");
            });
        }

        public void Dispose()
        {
            if (program == null)
                return;
            Relaunch(false, -1);
            Preferences.ScriptFolder = oldScriptFolder;
            Directory.Delete(Folder, true);
        }
    }

    internal static class Reflect
    {
        public static T Get<T>(this object o, string field) => (T)Get(o, field);

        /// <summary>A field of the object, declared by its class or a base class.</summary>
        public static object Get(object o, string field)
        {
            for (Type t = o.GetType(); t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (f != null)
                    return f.GetValue(o);
            }
            throw new MissingFieldException(o.GetType().Name, field);
        }

        public static object Call(this object o, string method, params object[] args) =>
            o.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(o, args);
    }

    [Collection("Program")]
    public class ScriptTests : IClassFixture<ScriptStation>
    {
        private readonly RunningProgram program;
        private readonly ScriptStation station;

        public ScriptTests(RunningProgram program, ScriptStation station)
        {
            this.program = program;
            this.station = station;
            station.Use(program);
        }

        private FormMain Main => program.Main;
        private ScriptRunner Script => EventAggregatorPhys.ScriptsRef[0];

        /// <summary>
        /// Runs start on the window thread and answers the form it opens (the program reuses its
        /// dialogs, so they are answered here rather than by the robot), then waits for start to end.
        /// </summary>
        private void Answer(Action start, string formType, Action<Form> answer)
        {
            Main.BeginInvoke(start);
            Form form = Shown(formType);
            program.Run(() => answer(form));
            program.Run(() => { });
        }

        /// <summary>
        /// Presses the station's Start Behavior button and, in the load/start dialog, picks the
        /// program and presses Run Single Station; then waits until the condition holds.
        /// </summary>
        private void StartBehavior(string name, Func<bool> until)
        {
            program.Robot.Answer("You didn't enter a subject name", form => program.Robot.Click(form, "Yes"));
            Answer(() => ClickStationCell(CheckBoxGrid.COL_START_BEHAV), "Form_Load_Start_Stop_Scripts", form =>
            {
                DialogRobot.All(form).OfType<ListBox>().First().SelectedItem = name;
                program.Robot.Click(form, "Run Single Station");
            });
            RunningProgram.Wait(until, 10);
        }

        /// <summary>Waits for a visible form of this type and returns it.</summary>
        private Form Shown(string formType)
        {
            Form form = null;
            RunningProgram.Wait(() => (form = program.Run(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == formType && f.Visible))) != null);
            return form;
        }

        /// <summary>Sets the first parameter in the VAR_ALIAS form and presses OK.</summary>
        private decimal SetParameter(decimal value)
        {
            Form form = Shown("FormDisplayUserVars");
            return program.Run(() =>
            {
                DataGridViewCell cell = DialogRobot.All(form).OfType<DataGridView>().First().Rows[0].Cells[1];
                decimal old = Convert.ToDecimal(cell.Value);
                cell.Value = value;
                program.Robot.Click(form, "OK");
                return old;
            });
        }

        /// <summary>Answers the file dialog that start opens with this file.</summary>
        private void ChooseFile(Action start, string path) => Answer(start, "DialogForm", form =>
        {
            object dialog = form.Get<object>("owner");
            FieldInfo Field(string name) => typeof(FileDialog).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
            ((ComboBox)Field("fileNameComboBox").GetValue(dialog)).Text = path;
            ((Button)Field("openSaveButton").GetValue(dialog)).PerformClick();
        });

        /// <summary>Opens the code editor from the toolbar.</summary>
        private FormCodeEditor Editor()
        {
            program.Run(() => Main.Get<ToolStripButton>("toolStripButtonEdit").PerformClick());
            return Main.Get<FormCodeEditor>("formCodeEditor");
        }

        private static RichTextBoxX EditBox(FormCodeEditor editor) =>
            ((ControlCodeEditor)editor.Get<TabControl>("tabControlCodeEditor").SelectedTab.Controls[0]).numberedTextBoxProgram.RealEditBox;

        /// <summary>Types into the box as the keyboard does: character messages, Return as a key.</summary>
        private static void Type(Control box, string text)
        {
            foreach (char c in text)
                box.Call("WndProc", c == '\n' ? Message.Create(box.Handle, 0x0100, (IntPtr)Keys.Return, IntPtr.Zero) : Message.Create(box.Handle, 0x0102, (IntPtr)c, IntPtr.Zero));
        }

        private void ClickStationCell(int column) =>
            Main.Get<CheckBoxGrid>("checkboxGrid").dgvInput.Call("OnCellContentClick", new DataGridViewCellEventArgs(column, 0));

        private string ClassicCell(int column) => program.Run(() => Convert.ToString(Main.Get<DataGridView>("dataGridViewClassicOutput").Rows[0].Cells[column].Value));

        /// <summary>The stand-in TTL box's pins on one port, as the box reports them.</summary>
        private byte Pins(string serial)
        {
            byte pins = 0;
            program.Run(() => Main.USB.Devices[serial].Hardware.GetPinStates(ref pins));
            return pins;
        }

        private void SetOutputCheckbox(int line, bool on) =>
            program.Run(() => Main.Get<CheckBoxGrid>("checkboxGrid").dgvOutput.Rows[0].Cells[CheckBoxGrid.COL_FIRST_TTL_CHECKBOX_OUTPUT + line - 1].Value = on);

        private void StopSession()
        {
            program.Robot.Answer("Confirm stopping station", form => program.Robot.Click(form, "OK"));
            program.Run(() => ClickStationCell(CheckBoxGrid.COL_STOP));
            RunningProgram.Wait(() => !Script.RunEnvironment.LoadedAndNotStopped, 10);
        }

        /// <summary>How many times an event is in the .plx file, as its reader gives them.</summary>
        private static int EventCount(string plx, Predicate<DataStructuresBase.EventHeader> which)
        {
            DataFilesPlexon reader = Dialogs.ReadPlx(plx);
            return reader.DataArray.EventTimestampList[Array.FindIndex(reader.EventHeaderArray, which)].Timestamps.Count;
        }

        [Fact]
        public void EditorChecksANewProgramWhileTypingUndoesSavesReloadsAndCloses()
        {
            FormCodeEditor editor = Editor();
            program.Run(() => editor.Get<ToolStripButton>("toolStripButtonNewDocument").PerformClick());
            RichTextBoxX box = EditBox(editor);
            Assert.StartsWith("\\\\ Blank template MPC file.", program.Run(() => box.Text));

            // Typing is checked when it pauses: the error is listed and coloured.
            string text = "S.S.1,\nS1,\n#START: ON 1 ---> S9";
            program.Run(() => { box.SelectAll(); Type(box, text); });
            RichTextBox errors = editor.Get<RichTextBox>("richTextBoxAllErrorsWarnings");
            RunningProgram.Wait(() => program.Run(() => errors.Text.Contains("Jump to undefined state S9")));
            int s9 = text.IndexOf("S9");
            Assert.Equal(System.Drawing.Color.Red.ToArgb(), program.Run(() => { box.Select(s9, 1); return box.SelectionColor.ToArgb(); }));
            // Clicking the error (once the colouring task is done) selects its place in the program.
            RunningProgram.Wait(() => program.Run(() =>
            {
                editor.Call("HighlightSelectedError", errors.GetFirstCharIndexFromLine(1));
                return box.SelectionStart == text.IndexOf("--->");
            }));

            // Typing is undone and redone; unsaved text is named at exit, which may be refused.
            program.Run(() => { box.Select(text.Length, 0); Type(box, "x"); });
            Assert.EndsWith("x", program.Run(() => box.Text));
            program.Run(() => Type(box, "\u001a"));
            Assert.Equal(text, program.Run(() => box.Text));
            program.Run(() => Type(box, "\u0019"));
            Assert.EndsWith("x", program.Run(() => box.Text));
            program.Robot.Answer("You have unsaved edits in the code editor", form => program.Robot.Click(form, "No"));
            Assert.False(program.Run(() => (bool)Main.Call("ConfirmExit")));

            // Save As writes the file; a change on disk is offered and reloaded; Save All saves it again.
            string path = Path.Combine(station.Folder, "edited.mpc");
            File.Delete(path);
            ChooseFile(() => editor.Get<ToolStripMenuItem>("saveAsToolStripMenuItem").PerformClick(), path);
            RunningProgram.Wait(() => File.Exists(path) && File.ReadAllText(path) == text + "x");
            // The question comes on the window thread: Mono gives no mouse input to message boxes on other threads.
            System.Threading.Thread windowThread = program.Run(() => System.Threading.Thread.CurrentThread), askedOn = null;
            program.Robot.Answer("has changed on disk", form => { askedOn = System.Threading.Thread.CurrentThread; program.Robot.Click(form, "Yes"); });
            File.WriteAllText(path, text);
            RunningProgram.Wait(() => program.Run(() => box.Text) == text);
            Assert.Same(windowThread, askedOn);
            program.Run(() => { box.Select(text.Length, 0); Type(box, "y"); editor.Get<ToolStripMenuItem>("saveAllToolStripMenuItem").PerformClick(); });
            Assert.Equal(text + "y", File.ReadAllText(path));

            program.Run(() => editor.Get<ToolStripMenuItem>("closeCurrentTabToolStripMenuItem").PerformClick());
            Assert.Equal(0, program.Run(() => editor.Get<TabControl>("tabControlCodeEditor").TabCount));
            program.Run(() => editor.Close());
        }

        [Fact]
        public void EditorOpensAProgramWithItsLibraryFindsAndGoesToAMacroDefinition()
        {
            FormCodeEditor editor = Editor();
            ChooseFile(() => editor.Get<ToolStripButton>("toolStripButtonLoadFile").PerformClick(), Path.Combine(station.Folder, "ex3.mpc"));
            RunningProgram.Wait(() => program.Run(() => editor.Get<RichTextBox>("richTextBoxAllErrorsWarnings").Text).StartsWith("Found 0 error(s)"));
            TabControl tabs = editor.Get<TabControl>("tabControlCodeEditor");
            Assert.Equal(new[] { "ex3.mpc", "ex3.lib" }, program.Run(() => tabs.TabPages.Cast<TabPage>().Select(t => t.Text).ToArray()));
            // The library's box, on a tab not yet shown, gets its window from the window thread.
            RichTextBoxX libraryBox = program.Run(() => ((ControlCodeEditor)tabs.TabPages[1].Controls[0]).numberedTextBoxProgram.RealEditBox);
            RunningProgram.Wait(() => libraryBox.IsHandleCreated);
            Assert.False(program.Run(() => libraryBox.InvokeRequired));
            RichTextBoxX box = EditBox(editor);

            // Find all instances of the word at the caret searches the library too; Ctrl+F asks.
            program.Run(() => { box.Select(box.Text.IndexOf("ON ^Light") + 4, 0); editor.Get<ToolStripMenuItem>("findAllInstancesOfWordToolStripMenuItem").PerformClick(); });
            Assert.Equal("Found 3 occurrences of \"^Light\"", program.Run(() => editor.Get<TabPage>("tabPageSearchResults").Text));
            Answer(() => Type(box, "\u0006"), "FormSearchReplace", form =>
            {
                ((FormSearchReplace)form).SearchString = "S3";
                program.Robot.Click(form, "Find");
            });
            RunningProgram.Wait(() => program.Run(() => editor.Get<TabPage>("tabPageSearchResults").Text) == "Found 2 occurrences of \"S3\"");

            // Right-click on a macro reference, then Go to definition, shows the macro in its library.
            program.Run(() =>
            {
                System.Drawing.Point at = box.GetPositionFromCharIndex(box.Text.IndexOf("%LIGHTS%") + 2);
                box.Call("OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, at.X + 1, at.Y + 2, 0));
                box.Call("OnMouseUp", new MouseEventArgs(MouseButtons.Right, 1, at.X + 1, at.Y + 2, 0));
                editor.Get<ToolStripMenuItem>("goToDefinitionToolStripMenuItem").PerformClick();
                editor.Get<ContextMenuStrip>("contextMenuStripEditor").Close();
            });
            Assert.Equal("ex3.lib", program.Run(() => tabs.SelectedTab.Text));
            Assert.Equal(File.ReadAllText(Path.Combine(station.Folder, "ex3.lib")).IndexOf("^Light"), program.Run(() => EditBox(editor).SelectionStart));

            program.Run(() => { editor.Get<ToolStripMenuItem>("closeAllTabsToolStripMenuItem").PerformClick(); editor.Close(); });
        }

        [Fact]
        public void StartRecordRecordsTheBoxInputsUntilStopSession()
        {
            program.Robot.Answer("You didn't enter a subject name", form => program.Robot.Click(form, "Yes"));
            program.Robot.Answer("DAQ not connected for station", form => program.Robot.Click(form, "No"));
            program.Run(() => ClickStationCell(CheckBoxGrid.COL_START_EPHYS));
            RunningProgram.Wait(() => Script.RunEnvironment.LoadedAndNotStopped, 10);
            string plx = Path.GetFullPath(Script.RunEnvironment.EphysDataFilename);
            Assert.Equal("TTL recording only", Script.RunEnvironment.ProgramName);

            SetOutputCheckbox(9, true);
            RunningProgram.Wait(() => Main.USB.VirtualInputsForAllBoxes.GetState(0, 1), 5);
            SetOutputCheckbox(9, false);
            StopSession();
            Assert.Equal(1, EventCount(plx, h => h.EventID == EventNameListClass.PLX_INPUT_ON_EVENTS));
        }

        [Fact]
        public void ProgramWithErrorsIsRefusedAtLoadWithItsErrorsListed()
        {
            RichTextBox errors = Main.codeViewer.Get<RichTextBox[]>("rtbErrors")[0];
            StartBehavior("bad", () => program.Run(() => errors.Text.Contains("Jump to undefined state S7")));
            string text = program.Run(() => errors.Text);
            Assert.Contains("Line: 3\tJump to undefined state S7", text);
            Assert.Contains("statement didn't end with JUMP", text);
            Assert.False(Script.RunEnvironment.LoadedAndNotStopped);
        }

        [Fact]
        public void LoadStartDialogLoadsAllStationsSetsParametersAndStartsThem()
        {
            program.Robot.Answer("You didn't enter a subject name", form => program.Robot.Click(form, "Yes"));
            Main.BeginInvoke((Action)(() => ClickStationCell(CheckBoxGrid.COL_START_BEHAV)));
            Form dialog = Shown("Form_Load_Start_Stop_Scripts");
            void Press(string button) => program.Run(() => dialog.BeginInvoke((Action)(() => program.Robot.Click(dialog, button))));
            program.Run(() => DialogRobot.All(dialog).OfType<ListBox>().First().SelectedItem = "ex3");

            // Loading starts the session and asks for its VAR_ALIAS parameters; Set Parameters asks again.
            Press("Load All Stations");
            Assert.Equal(0, SetParameter(3));
            Press("Set Parameters");
            Assert.Equal(3, SetParameter(2));
            Assert.True(Script.RunEnvironment.LoadedAndNotStopped);

            Press("Start all stations");
            RunningProgram.Wait(() => ClassicCell(5) == "Done" && !Script.RunEnvironment.LoadedAndNotStopped, 10);
            Assert.Equal(2, decimal.Parse(ClassicCell(6)));
            Assert.DoesNotContain(program.Robot.Messages, m => m.StartsWith("Script already running"));
        }

        [Fact]
        public void Example1SwitchesTheBoxLinesCountsALeverPressAndStopsOnStopSession()
        {
            StartBehavior("ex1", () => Script.RunEnvironment.LoadedAndNotStopped);
            string plx = Path.GetFullPath(Script.RunEnvironment.EphysDataFilename);
            // Output 1 (house light) is the top line of port C.
            RunningProgram.Wait(() => (Pins("TTLBOX01C") & 0x80) != 0, 5);

            // Output 9 drives port A's first line, wired back to input 1 (the lever) on port B.
            SetOutputCheckbox(9, true);
            RunningProgram.Wait(() => ClassicCell(2) == "1.0", 5);
            Assert.Equal("Presses", ClassicCell(1));
            Assert.NotEqual(0, Pins("TTLBOX01C") & 0x40);
            SetOutputCheckbox(9, false);

            StopSession();
            Assert.Equal(1, EventCount(plx, h => h.Name == "TTL_Input_On_1"));
            Assert.Equal(1, EventCount(plx, h => h.Name == "TTL_Output_On_2"));
        }

        [Fact]
        public void Example2RunsFromStartBehaviorWithZPulsesTimersAndEndsWritingItsFiles()
        {
            StartBehavior("ex2", () => Script.RunEnvironment.LoadedAndNotStopped);
            string plx = Path.GetFullPath(Script.RunEnvironment.EphysDataFilename);
            program.Run(() => Main.ShowCodeTabs(0));

            // S4 is reached after three trials, and only then does Z1 drive the second state set's SHOW.
            RichTextBox code = Main.codeViewer.Get<RichTextBox[]>("rtbPrograms")[0];
            int s4 = program.Run(() => code.Text.IndexOf("S4,"));
            RunningProgram.Wait(() => program.Run(() =>
            {
                code.Select(s4, 1);
                return Environment.OSVersion.Platform == PlatformID.Win32NT ? code.SelectionBackColor == System.Drawing.Color.LightGreen : code.SelectionColor == System.Drawing.Color.Green;
            }), 10);
            RunningProgram.Wait(() => ClassicCell(4) == "3", 5);
            Assert.Equal("Trials", ClassicCell(3));
            DataGridView vars = Main.codeViewer.Get<DataGridView[]>("dgvVars")[0];
            string Var(string name) => program.Run(() => Convert.ToString(vars.Rows.Cast<DataGridViewRow>().First(r => (string)r.Cells[0].Value == name).Cells[1].Value));
            Assert.Equal("6", Var("C(3)"));
            // An operator that binds more weakly than the product before it still applies: 1 + 3 * 2 - 2.
            Assert.Equal("5", Var("D"));
            // A special variable reads the station's number.
            Assert.Equal(Preferences.FirstBoxID.Value * 10, decimal.Parse(Var("B")));

            // STOPABORTFLUSH ends the session; output 3 went on and off once per trial.
            RunningProgram.Wait(() => !Script.RunEnvironment.LoadedAndNotStopped, 10);
            Assert.Equal(3, EventCount(plx, h => h.Name == "TTL_Output_On_3"));
            Assert.Equal(3, EventCount(plx, h => h.Name == "TTL_Output_Off_3"));
            Assert.True(File.Exists(Path.ChangeExtension(plx, ".txt")));
        }
    }
}
