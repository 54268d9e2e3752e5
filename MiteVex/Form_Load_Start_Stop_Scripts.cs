/*
 * A Windows Forms dialog that lists the script files (extension .mpc) in the preferences script
 * folder and drives each station's script object in EventAggregatorPhys.ScriptsRef through load,
 * session start, start signal and stop. Init must supply the station count and the main form
 * before any button is used, because every loop and tab switch depends on them. LoadOneBox parses
 * the selected file into a station's script object. StartScriptSession then creates the data
 * files, evaluates the preamble and requests the load. The start button only signals stations
 * whose scripts are already loaded, and closing the form normally hides it so its list survives.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Threading;
using System.Management;
using System.Drawing;
using GalmevanLibrary;
using MiteVex.Properties;
using ClassLibraryShared;
using NAudio.Wave;
using static MiteVex.ScriptRunner;



namespace MiteVex
{
    // ReSharper disable once InconsistentNaming
    internal class Form_Load_Start_Stop_Scripts : System.Windows.Forms.Form
    {
        /// <summary>
        /// Upper bound for every station loop here; stays 0 until Init is called, so the loops do
        /// nothing before that.
        /// </summary>
        private int numBoxes;

        /// <summary>
        /// Main window whose code viewer and tabs are updated as stations load and start; it is
        /// null until Init.
        /// </summary>
        private FormMain mainForm;

        private readonly DialogResult startBoxDialogResult;

        private System.ComponentModel.IContainer components;
        private ListBox listBoxPrograms;
        private Button buttonLoadAllStations;
        private Button buttonCancel;
        private Button buttonSetParameters;
        private Button buttonStart;
        private Button buttonLoadSingleStation;
        
        /// <summary>
        /// A single instance is reused both for the preamble variable display and for the
        /// per-station parameter dialog.
        /// </summary>
        private readonly FormDisplayUserVars formDisplayUserVars = new FormDisplayUserVars();

        public Form_Load_Start_Stop_Scripts()
        {
            this.InitializeComponent();
        }

        public void Init(int _numBoxes, FormMain _mainForm)
        {
            this.numBoxes = _numBoxes;
            this.mainForm = _mainForm;
        }


        /// <summary>
        /// Rebuilds the list from scratch on each call; an unreadable or missing folder ends in a
        /// message box and can leave the list empty.
        /// </summary>
        public void PopulatePrograms()
        {
            try
            {
                var fileEntries = Directory.GetFiles(Preferences.ScriptFolder);
                this.listBoxPrograms.Items.Clear();
                
                foreach (var fileName in fileEntries)
                {
                    if (!(fileName.EndsWith(".mpc", StringComparison.CurrentCultureIgnoreCase) || fileName.EndsWith(".lib", StringComparison.CurrentCultureIgnoreCase)))
                        continue;

                    // Only files whose extension is .MPC, in any letter case, reach the list, and
                    // they are listed without the extension.
                    if (Path.GetExtension(fileName).ToUpper() != ".MPC") continue;

                    var shortFileName = Path.GetFileNameWithoutExtension(fileName);
                    this.listBoxPrograms.Items.Add(shortFileName);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error:\r\n\r\n" + ex.Message + "\r\n\r\nencountered while trying to find script folder. Please check folder settings.");
            }
        }



        private void RunProgramForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Closing only hides the form unless the program is shutting down, so the same
            // instance and its list survive and can be shown again. A modal dialog is kept
            // anyway; Mono leaves its owner disabled when it is only hidden, so it is closed.
            if (Program.ShuttingDown || Modal) return;
            e.Cancel = true;
            this.Hide();
        }


        /// <summary>
        /// Load one or all of the script
        /// </summary>
        private void buttonLoadAllStations_Click(object sender, EventArgs e)
        {
            var totalBoxesSelected = 0;
            var startBoxErrors = false;
            
            if (this.listBoxPrograms.SelectedItem == null)
            {
                MessageBox.Show("Please select a program from list");
                return;
            }

            // Stations that already have a live script are skipped by this check.
            for (var boxIndex = 0; boxIndex < this.numBoxes ; boxIndex++)
            {
                if (EventAggregatorPhys.ScriptsRef[boxIndex].RunEnvironment.LoadedAndNotStopped) continue;

                if (listBoxPrograms.SelectedIndex < 0)
                {
                    MessageBox.Show("No program is selected");
                    return;                    
                }
            }

            // Each station from 0 to numBoxes-1 gets the same selected program, and a session is
            // started only where loading succeeded; a failure on one station does not stop the
            // others.
            for (var boxIndex = 0; boxIndex < this.numBoxes; boxIndex++)
            {
                totalBoxesSelected++;
                if (this.LoadOneBox(boxIndex, false, out _))
                    this.StartScriptSession(boxIndex, false);
            }


            if (startBoxErrors)
                return;

            this.mainForm.ShowRunTab();
        }



        /// <summary>
        /// Load a single box.
        /// </summary>
        /// <returns>True if successful, false on error</returns>
        public bool LoadOneBox(int boxIndex, bool recordEphys, out string shortProgName)
        {
            var progName = "";
            shortProgName = "";
            // Script object for this station; its run environment carries the names and flags set
            // at the end of this method.
            var s = EventAggregatorPhys.ScriptsRef[boxIndex];
            if (s.RunEnvironment.LoadedAndNotStopped)
            {
                MessageBox.Show("Script already running in box " +
                                Preferences.GetBoxIDFromIndex(boxIndex) +
                                ", will skip");
                return false;
            }

            if (this.listBoxPrograms.SelectedIndex >= 0)
            {
                // List entries have no extension, so the file's own extension is found again.
                progName = Path.GetFileName(Array.Find(Directory.GetFiles(Preferences.ScriptFolder), f => Path.GetFileNameWithoutExtension(f) == (string)this.listBoxPrograms.SelectedItem && Path.GetExtension(f).ToUpper() == ".MPC"));
                shortProgName =
                    Path.GetFileNameWithoutExtension(progName);
            }
            else
            {
                progName = "";
                shortProgName = "";
            }


            try
            {
                // The process-wide working directory is switched to the script folder before the
                // file is parsed by its bare file name.
                Directory.SetCurrentDirectory(Preferences.ScriptFolder);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error: \"" + ex.Message +
                                "\" encountered while looking for script folder \"" +
                                Preferences.ScriptFolder + "\"");
                return false;
            }


            // With nothing selected the station gets an empty program tree and is marked remote
            // instead of parsing a file.
            if (progName == "")
            {
                s.ProgramTreeRef = new ProgramTree();
                s.ScriptTypeLocalOrRemote = LocalOrRemote.RunningRemote;
            }
            else
            {
                s.ParseProgramFile(progName, null);
                s.ScriptTypeLocalOrRemote = LocalOrRemote.RunningLocal;

                this.mainForm.codeViewer.ShowTextAndErrors(boxIndex, s.ProgText,
                    s.RunEnvironment.ErrorWarningList);

                // Errors keep the station unloaded and bring its code tab forward; warnings alone
                // do not block loading.
                if (s.RunEnvironment.ErrorWarningList.GetNumErrors() > 0)
                {
                    this.mainForm.ShowCodeTabs(boxIndex); // so error is more apparent   
                    return false; // errors
                }

                if (s.RunEnvironment.USB_ref != null &&
                    s.RunEnvironment.USB_ref.DeviceDictionaryForm.DoesBoxHaveInstalledDevice(boxIndex))
                {
                    // good.
                }
                else
                {
                    var result = MessageBox.Show("There is no USB behavioral hardware detected for station " +
                                                 Preferences.GetBoxIDFromIndex(boxIndex) +
                                                 ".  Run anyway?", "Warning",
                        MessageBoxButtons.YesNo);

                    if (result != DialogResult.Yes)
                    {
                        return false; // user pressed no
                    }
                }
            }

            // Reached for both the local and the remote case; the subject name is cleared and the
            // program name is the short name, empty when remote.
            s.RunEnvironment.SubjectName = "";
            s.RunEnvironment.ProgramName = shortProgName;
            s.RunEnvironment.RecordEphys = recordEphys;
            return true;
        }


        /// <summary>
        /// Start a session for one box and evaluate its preamble.
        /// </summary>
        public bool StartScriptSession(int boxIndex, bool recordRaw)
        {
            // The station's master clock is reset to 0 before any data file is opened for the
            // session.
            MasterClock.ResetBox(boxIndex, 0);

            var showVarDisplay = false;

            var curDateTime = DateTime.Now;
            var filename = "";

            var s = EventAggregatorPhys.ScriptsRef[boxIndex];
            // The data file gets the TTL event channels, as a session without a script does.
            s.RunEnvironment.EventNames.CreateLocalScriptEvents(s.ScriptTypeLocalOrRemote, s.RunEnvironment.RecordEphys);
            
            // Channel configuration is passed only when electrophysiology recording was requested
            // in LoadOneBox; the files are always created in PLX format.
            if (!s.RunEnvironment.CreateDataFiles(s.RunEnvironment.RecordEphys ? EventAggregatorPhys.daqManager.ChannelConfig : null, 
                                recordRaw, DataStructuresBase.FileFormats.PLX, curDateTime, s.RunEnvironment.RecordVideoTracking))
            {
                return false;
            }

            // The preamble may set filename through the ref argument, and that value is passed to
            // the warning display on failure.
            if (!s.ProgramTreeRef.EvalPreamble(s.RunEnvironment, out showVarDisplay, ref filename))
            {
                Program.ModelessWarnings(filename);
                return false;
            }

            this.mainForm.codeViewer.HighlightStatement(boxIndex, s.ProgramTreeRef, true);

            // The load is requested only after data files exist and the preamble succeeded, so a
            // failed session never reaches this call.
            s.RequestLoad();


            if (!showVarDisplay) return true;

            Thread.Sleep(100); // wait for remote script to actually load *before* we can even send the vars

            formDisplayUserVars.Populate(s.RunEnvironment);
            formDisplayUserVars.Show();
            // Pumps window messages until the user hides the variable form, so the caller waits
            // while the interface stays responsive.
            while (formDisplayUserVars.Visible)
                Application.DoEvents();

            return true;
        }

        private void buttonCancel_Click(object sender, EventArgs e)
        {
            this.Close();
        }


        private void buttonSetParameters_Click(object sender, EventArgs e)
        {
            var numBoxesSelected = 0;
            // Only stations marked as running a local script get a dialog; they are shown one
            // after another as modal dialogs, and the code viewer's variables are refreshed after
            // each one.
            for (var boxIndex = 0; boxIndex < this.numBoxes; boxIndex++)
            {
                if (EventAggregatorPhys.ScriptsRef[boxIndex] == null ||
                    EventAggregatorPhys.ScriptsRef[boxIndex].ScriptTypeLocalOrRemote != LocalOrRemote.RunningLocal)
                    continue;

                numBoxesSelected++;
                if (EventAggregatorPhys.ScriptsRef[boxIndex] == null) continue;

                this.formDisplayUserVars.Populate(EventAggregatorPhys.ScriptsRef[boxIndex].RunEnvironment);
                this.formDisplayUserVars.Text = "Parameters for Station  " + Preferences.GetBoxIDFromIndex(boxIndex);
                this.formDisplayUserVars.ShowDialog();
                this.mainForm.BringToFront();
                this.mainForm.codeViewer.UpdateVarDisplay(boxIndex, EventAggregatorPhys.ScriptsRef[boxIndex].RunEnvironment);
            }
        }


        private void buttonStart_Click(object sender, EventArgs e)
        {
            this.StartAllSelectedBoxes();
        }


        /// <summary>
        /// Every index is counted as selected, so the warning at the end appears only when numBoxes
        /// is 0. The form is closed, which normally hides it, once at least one station has
        /// started.
        /// </summary>
        private void StartAllSelectedBoxes()
        {
            var numBoxesStarted = 0;
            var numBoxesSelected = 0;
            const bool startBoxErrors = false;

            for (var boxIndex = 0; boxIndex < this.numBoxes; boxIndex++)
            {
                numBoxesSelected++;
                if (this.StartOneLoadedBox(boxIndex))
                    numBoxesStarted++;
            }
                
            if (numBoxesStarted > 0)
            {
                if (!startBoxErrors)
                    this.mainForm.ShowRunTab(); // but if we have errors, we need to stay with code tab.
                this.Close();
            }

            if (numBoxesSelected == 0)
                Tools.MessageBoxTopMost("Warning: you did not select any boxes", "");
        }


        /// <summary>
        /// Assumes LoadOneBox() has already been called.
        /// </summary>
        private bool StartOneLoadedBox(int boxIndex)
        {
            if (EventAggregatorPhys.ScriptsRef.Length <= boxIndex || EventAggregatorPhys.ScriptsRef[boxIndex] == null ||
                !EventAggregatorPhys.ScriptsRef[boxIndex].RunEnvironment.LoadedAndNotStopped
            )
            {
                MessageBox.Show("Cannot start station " + Preferences.GetBoxIDFromIndex(boxIndex) + " because script was not loaded.");
                return false;
            }

            EventAggregatorPhys.ScriptsRef[boxIndex].SendStartSignalToScript();
            this.mainForm.ShowOutputTab(boxIndex);

            return true;
        }

        /// <summary>
        /// The DLL returns a pointer plus a count through numEvents, and both are handed to the
        /// event name table together.
        /// </summary>
        private void GetEventNamesFromDLL(int boxIndex, ScriptParseAndRun s)
        {
            if (!Program.HaveDLL) return; // No DLL present.

            var numEvents = 0;
            var ptrEventNames = DLL.GetEventNameList(boxIndex, ref numEvents);
            s.RunEnvironment.EventNames.SetEventNamesFromByteArray(numEvents, ptrEventNames);
        }

        /// <summary>
        /// Silently ignores stations with no script object or with no loaded, unstopped script, so
        /// repeated stop calls are harmless.
        /// </summary>
        public void StopRemoteSession(int boxIndex)
        {
            if (EventAggregatorPhys.ScriptsRef[boxIndex] == null ||
                !EventAggregatorPhys.ScriptsRef[boxIndex].RunEnvironment.LoadedAndNotStopped) return;
            // only request stop when program is running

            EventAggregatorPhys.ScriptsRef[boxIndex].RequestStop();
        }

        /// <summary>
        /// Closes the form, which through the FormClosing handler usually just hides it.
        /// </summary>
        private void buttonLoadSingleStation_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the program list and the five buttons, lays them out, wires each click handler,
        /// and hooks FormClosing so that closing can turn into hiding.
        /// </summary>
        private void InitializeComponent()
        {
            this.listBoxPrograms = new ListBox();
            this.buttonLoadAllStations = new Button();
            this.buttonCancel = new Button();
            this.buttonSetParameters = new Button();
            this.buttonStart = new Button();
            this.buttonLoadSingleStation = new Button();
            this.SuspendLayout();
            // 
            // listBoxPrograms
            // 
            this.listBoxPrograms.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.listBoxPrograms.BackColor = SystemColors.Window;
            this.listBoxPrograms.Font = new Font("Courier New", 9.75F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.listBoxPrograms.FormattingEnabled = true;
            this.listBoxPrograms.ItemHeight = 16;
            this.listBoxPrograms.Location = new Point(13, 52);
            this.listBoxPrograms.Name = "listBoxPrograms";
            this.listBoxPrograms.Size = new Size(759, 484);
            this.listBoxPrograms.TabIndex = 1;
            // 
            // buttonLoadAllStations
            // 
            this.buttonLoadAllStations.Anchor = AnchorStyles.Left;
            this.buttonLoadAllStations.BackColor = SystemColors.ActiveCaption;
            this.buttonLoadAllStations.Location = new Point(219, 12);
            this.buttonLoadAllStations.Name = "buttonLoadAllStations";
            this.buttonLoadAllStations.Size = new Size(119, 23);
            this.buttonLoadAllStations.TabIndex = 2;
            this.buttonLoadAllStations.Text = "Load All Stations";
            this.buttonLoadAllStations.UseVisualStyleBackColor = false;
            this.buttonLoadAllStations.Click += new EventHandler(this.buttonLoadAllStations_Click);
            // 
            // buttonCancel
            // 
            this.buttonCancel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.buttonCancel.Location = new Point(668, 12);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new Size(75, 23);
            this.buttonCancel.TabIndex = 3;
            this.buttonCancel.Text = "Close";
            this.buttonCancel.UseVisualStyleBackColor = true;
            this.buttonCancel.Click += new EventHandler(this.buttonCancel_Click);
            // 
            // buttonSetParameters
            // 
            this.buttonSetParameters.Anchor = AnchorStyles.Left;
            this.buttonSetParameters.Location = new Point(344, 12);
            this.buttonSetParameters.Name = "buttonSetParameters";
            this.buttonSetParameters.Size = new Size(119, 23);
            this.buttonSetParameters.TabIndex = 4;
            this.buttonSetParameters.Text = "Set Parameters";
            this.buttonSetParameters.UseVisualStyleBackColor = true;
            this.buttonSetParameters.Click += new EventHandler(this.buttonSetParameters_Click);
            // 
            // buttonStart
            // 
            this.buttonStart.Anchor = AnchorStyles.Left;
            this.buttonStart.BackColor = Color.FromArgb(192, 255, 192);
            this.buttonStart.Location = new Point(469, 12);
            this.buttonStart.Name = "buttonStart";
            this.buttonStart.Size = new Size(119, 23);
            this.buttonStart.TabIndex = 5;
            this.buttonStart.Text = "Start all stations";
            this.buttonStart.UseVisualStyleBackColor = false;
            this.buttonStart.Click += new EventHandler(this.buttonStart_Click);
            // 
            // buttonLoadSingleStation
            // 
            this.buttonLoadSingleStation.Anchor = AnchorStyles.Left;
            this.buttonLoadSingleStation.BackColor = Color.FromArgb(255, 192, 192);
            this.buttonLoadSingleStation.Location = new Point(13, 12);
            this.buttonLoadSingleStation.Name = "buttonLoadSingleStation";
            this.buttonLoadSingleStation.Size = new Size(119, 23);
            this.buttonLoadSingleStation.TabIndex = 14;
            this.buttonLoadSingleStation.Text = "Run Single Station";
            this.buttonLoadSingleStation.UseVisualStyleBackColor = false;
            this.buttonLoadSingleStation.Click += new EventHandler(this.buttonLoadSingleStation_Click);
            // 
            // Form_Load_Start_Stop_Scripts
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(784, 569);
            this.Controls.Add(this.buttonLoadSingleStation);
            this.Controls.Add(this.buttonStart);
            this.Controls.Add(this.buttonSetParameters);
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.buttonLoadAllStations);
            this.Controls.Add(this.listBoxPrograms);
            this.MinimumSize = new Size(516, 500);
            this.Name = "Form_Load_Start_Stop_Scripts";
            this.Text = "Select boxes and programs to run";
            this.FormClosing += new FormClosingEventHandler(this.RunProgramForm_FormClosing);
            this.ResumeLayout(false);
        }

    }
}
