/*
 * Backs the Options dialog. PopulateAll copies stored preferences, folder paths, the selected
 * channel's filter settings and the launch-command settings into the controls each time the form
 * becomes visible, and Apply writes most of them back and reports which changes need a relaunch.
 * Preferences flagged AutoPopulate become checkboxes and numeric boxes on extra tab pages that the
 * constructor adds per category; two lists hold these controls, and each control's Tag names its
 * preference. Filter settings are not saved by Apply but pushed to channel objects by the filter
 * buttons, and several controls write through to shared state as soon as they change. Closing is
 * turned into hiding unless the program is shutting down, and the form can start a command through
 * cmd.exe at construction or on request and kill it later.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using GalmevanLibrary;
using MiteVex.Properties;


namespace MiteVex
{
    /// <summary>
    /// Implements the user interface for changing program preferences.
    /// </summary>
    internal partial class FormPreferences : Form
    {
        /// <summary>
        /// Keeps track of the last selected hue value.
        /// </summary>
        int videoTrackHue;
        
        /// <summary>
        /// Keeps track of the last selected color saturation.
        /// </summary>
        int videoTrackSaturation;
        
        /// <summary>
        /// Keeps track of the last selected color value, that is, luminance brightness.
        /// </summary>
        int videoTrackValue;
        
        /// <summary>
        /// Hold threshold values. Indices correspond to the ordering of items in enum HSV_threshold.
        /// </summary>
        int[] HSV_settings = new int[6];

        /// <summary>
        /// The six video-tracking colour thresholds, in the order of HSV_settings.
        /// </summary>
        enum HSV_threshold { hue_low, hue_high, sat_low, sat_high, val_low, val_high }

        /// <summary>
        /// A list of all the checkboxes.
        /// </summary>
        readonly List<CheckBox> advancedPreferencesCheckboxes = new List<CheckBox>();
      
        /// <summary>
        /// A list of all the upDowns.
        /// </summary>
        readonly List<NumericUpDown> advancedPreferencesNumerics = new List<NumericUpDown>();

        /// <summary>
        /// Manages the dialog box for choosing python.exe & track.py
        /// </summary>
        readonly OpenFileDialog ofd_python = new OpenFileDialog();

        /// <summary>
        /// Manages the dialog box for choosing a configuration file or a test waveform file.
        /// </summary>
        readonly OpenFileDialog ofd = new OpenFileDialog();

        /// <summary>
        /// Provides the tooltip displayed for the periodic noise moving average trackbar.
        /// </summary>
        readonly ToolTip toolTipForTrackbar = new ToolTip();
 
        /// <summary>
        /// Vertical offset of the first auto-populated control on each category tab page.
        /// </summary>
        private const int Y_OFFSET = 12;


        /// <summary>
        /// Spacing between auto-populated controls on the category tab pages.
        /// </summary>
        private const int Y_SPACING = 26;
        
        /// <summary>
        /// Set once CreateCategoricalControls has run from PopulateAll, so the auto-populated
        /// controls are created on the first population only and refilled by
        /// PopulateCategoricalSettings afterwards.
        /// </summary>
        private bool categoryControlsCreated = false;

        /// <summary>
        /// Static because the static BrowseForNewFolder(string) reads it; it starts true, and each
        /// constructor run resets it from the OS version and whether DialogBrowseFolder reports
        /// itself available.
        /// </summary>
        private static bool useWinApiCodePackFolderBrowser = true;
        /// <summary>
        /// When true, the Behavior and Editor category tabs are not created and PopulateAll hides
        /// the behavior-output controls; being readonly, it can only be set in the constructor.
        /// </summary>
        private readonly bool disableBehavior = false;

        /// <summary>
        /// Record the value of the previous number of outputs when preferences were loaded.
        /// </summary>
        int prevNumOutputs;

        /// <summary>
        /// Record the first box ID, if we need to detect a change to it.
        /// </summary>
        int prevFirstBoxID;
        /// <summary>
        /// The cmd.exe process started by LaunchNow; KillStartupProcess kills it and sets this back
        /// to null.
        /// </summary>
        Process process = null;

        /// <summary>
        /// Tick period in milliseconds as loaded by PopulateAll; Apply compares the combo box text
        /// against it to decide whether a relaunch notice is needed.
        /// </summary>
        double prevTickMilliseconds;
        /// <summary>
        /// Reentrancy guard for PopulateAll, which is reached from VisibleChanged and from the
        /// reset button and raises control change events while it fills values.
        /// </summary>
        bool populateInProgress = false;

        /// <summary>
        /// Picks the working directory for the startup command; CheckFolderExists then gets a box
        /// it does not know, finds no missing folder and returns without a message or colour
        /// change.
        /// </summary>
        private void buttonBrowseWorkingDirectory_Click(object sender, EventArgs e)
        {
            BrowseForNewFolder(textBoxLaunchCommandDirectory);
        }

        /// <summary>
        /// Picks the program for the startup command; BrowseForFile decides how the text is
        /// replaced.
        /// </summary>
        private void buttonBrowseLaunchCommand_Click(object sender, EventArgs e)
        {
            BrowseForFile(textBoxLaunchProgram);
        }

        /// <summary>
        /// Reloads the three launch-command controls from application Settings, discarding unsaved
        /// edits to them; called by the constructor and at the end of PopulateAll.
        /// </summary>
        public void PopulateVideoTrackLaunchSettings()
        {
            textBoxLaunchCommandDirectory.Text = Settings.Default.LaunchCommandWorkingDirectory;
            checkBoxLaunchCommand.Checked = Settings.Default.LaunchCommandAtStartup;
            textBoxLaunchProgram.Text = Settings.Default.LaunchProgramWithOptions;
        }

        /// <summary>
        /// Updates the preference dialog with newly-adjusted threshold settings.  Number indicates a threshold setting via enum HSV_threshold.
        /// </summary>
        /// <param name="settingNum">The setting to adjust, as indexed by enum HSV_threshold.</param>
        /// <param name="value">The new value.</param>
        public void SetColorThresholdSettings(int settingNum, int value)
        {
            // Indices outside 0..5 are ignored, so neither the array nor any control changes.
            // Example: settingNum 3 is HSV_threshold.sat_high and lands in HSV_settings[3] and the
            // saturation upper box.
            if ((settingNum < 0) | (settingNum >= 6)) { return; }
            // Only the top is clamped, to the designer Maximum of 1024 shared by all six boxes;
            // their Minimum stays at the NumericUpDown default of 0, so NumericUpDown.Value throws
            // ArgumentOutOfRangeException for a negative value and callers must pass values from 0
            // up. Example: 2000 is stored and shown as 1024.
            if (value >= 1024) { value = 1024; }
            HSV_settings[settingNum] = value;
            // Each case casts the enum so the switch matches the integer index the caller passed.
            switch (settingNum)
            {
                case ((int)HSV_threshold.hue_low):
                    numericUpDownHueLowThreshold.Value = value;
                    break;
                case ((int)HSV_threshold.hue_high):
                    numericUpDownHueUpperThreshold.Value = value;
                    break;
                case ((int)HSV_threshold.sat_low):
                    numericUpDownSaturationLowThreshold.Value = value;
                    break;
                case ((int)HSV_threshold.sat_high):
                    numericUpDownSaturationUpperThreshold.Value = value;
                    break;
                case ((int)HSV_threshold.val_low):
                    numericUpDownValueLowThreshold.Value = value;
                    break;
                case ((int)HSV_threshold.val_high):
                    numericUpDownValueUpperThreshold.Value = value;
                    break;
            }           
        }

        /// <summary>
        /// Runs the startup command now, whatever the launch-at-startup checkbox says.
        /// </summary>
        private void buttonLaunchNow_Click(object sender, EventArgs e)
        {
            LaunchNow();
        }

        /// <summary>
        /// Updates the preferences dialog with a newly-selected hue and saturation level.
        /// </summary>
        /// <param name="_hue">The new hue value.</param>
        /// <param name="_sat">The new color saturation value.</param>
        public void SetColor(int _hue, int _sat)
        {
            // Only stored here; the text box shows them when UpdateVideoTrackColorToScreen is
            // called.
            videoTrackHue = _hue;
            videoTrackSaturation = _sat;
        }

        public void SetColorValue(int _val)
        {
            // Stored only; UpdateVideoTrackColorToScreen shows hue and saturation but not this
            // value.
            videoTrackValue = _val;
        }
		
		/// <summary>
		/// Writes the stored hue and saturation into the multiline box, for example "Hue: 30, Sat:
		/// 200"; callers set them first through SetColor.
		/// </summary>
		public void UpdateVideoTrackColorToScreen()
        {
            textBoxTrackColor.Text = ("Hue: " + videoTrackHue.ToString() + ", Sat: " + videoTrackSaturation.ToString());    
        }

        /// <summary>
        /// Starts the command line from textBoxLaunchProgram through cmd.exe in the chosen working
        /// directory, keeping the Process in the field that KillStartupProcess uses.
        /// </summary>
        private void LaunchNow()
        {
            System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo();
            // With shell execute on, the command runs in its own console window shown with the
            // Normal style.
            psi.UseShellExecute = true;
            psi.WorkingDirectory = textBoxLaunchCommandDirectory.Text;
            psi.WindowStyle = System.Diagnostics.ProcessWindowStyle.Normal;
            psi.FileName = "cmd.exe";
            // /K makes cmd.exe run the text as a command and keep its window open afterwards, so
            // output and errors stay readable; the text is passed as typed, so cmd.exe splits
            // program and arguments.
            psi.Arguments = "/K " + textBoxLaunchProgram.Text;
            try
            {
                process = new System.Diagnostics.Process();                                
                process.StartInfo = psi;
                process.Start();   
            }
            catch (Exception ex)
            {
                // A start failure is reported with the command and directory instead of being
                // thrown; process still holds the unstarted object, whose Kill later fails inside
                // KillStartupProcess's catch.
                MessageBox.Show("Error: " + ex.Message + "\nwhile trying to execute command: " + textBoxLaunchProgram.Text + "\nin directory: " + psi.WorkingDirectory);
            }
        }



        /// <summary>
        /// Saves the three launch-command settings only when one differs from its control; Save
        /// persists them and Reload refreshes the in-memory copy. The notice says relaunch because
        /// the automatic launch runs only in the constructor.
        /// </summary>
        private void updateVideoProperties()
        {
            bool changedSetting = false;
            if (Settings.Default.LaunchCommandAtStartup != checkBoxLaunchCommand.Checked)
            {
                Settings.Default.LaunchCommandAtStartup = checkBoxLaunchCommand.Checked;
                changedSetting = true;
            }
            if (!Settings.Default.LaunchCommandWorkingDirectory.Equals(this.textBoxLaunchCommandDirectory.Text))
            {
                Settings.Default.LaunchCommandWorkingDirectory = this.textBoxLaunchCommandDirectory.Text;
                changedSetting = true;
            }
            if (!Settings.Default.LaunchProgramWithOptions.Equals(this.textBoxLaunchProgram.Text))
            {
                Settings.Default.LaunchProgramWithOptions = this.textBoxLaunchProgram.Text;
                changedSetting = true;
            }
            if (changedSetting)
            {
                Settings.Default.Save();
                Settings.Default.Reload();
                MessageBox.Show("You have changed one or more startup properties. " +
                                    "These will take effect only on relaunch.");
            }   
        }

        private void numericUpDownHueLowThreshold_ValueChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Builds the designer controls, loads preferences and adds one empty tab per allowed
        /// preference category; values are filled in later by PopulateAll when the form is shown.
        /// </summary>
        public FormPreferences()
        {
            InitializeComponent();
            // Init runs before the tick check below, which reads the cached
            // TTL_TickPeriodMilliseconds.
            Preferences.Init();
            // useCachedValue true checks the stored period, since the combo box is still empty
            // here. Example: a stored 0.2 on a single-core machine shows the core-count message
            // and fails.
            if (!checkTimerTickValidity(true))
            {
                // fall back to a 1 ms timer period when the cached value is unsupported
                Preferences.TTL_TickPeriodMilliseconds = 1;
                Preferences.CachePreferences();                
            }            
            // The static flag chosen here decides which folder dialog BrowseForNewFolder(string)
            // shows, including when called from the static ChooseInitialScriptFolder.
            useWinApiCodePackFolderBrowser = Tools.GetOS() >= Tools.OperatingSystem.Windows8;
            if (!DialogBrowseFolder.DialogAvailable)
            {
                useWinApiCodePackFolderBrowser = false;
            }
            // HasFeature is indexed by the feature constant; a true entry sets disableBehavior.
            if (Program.AWSLicenseForm.HasFeature[LicenseChecker.FEATURE_DISABLEBEHAVIOR])
            {
                disableBehavior = true;
            }
            
            // After this assignment disableBehavior is true whatever the license lookup returned,
            // so the Behavior and Editor tabs are skipped and the behavior-output controls hidden.
            disableBehavior = true;
            
            // Enum.GetValues yields categories in declared order, which becomes the order of the
            // added tabs after the three designer pages.
            foreach (Preferences.ProgramPreferenceCategory category in Enum.GetValues(typeof(Preferences.ProgramPreferenceCategory)))
            {
                if (category == Preferences.ProgramPreferenceCategory.None) { continue; }
                if (disableBehavior && (category == Preferences.ProgramPreferenceCategory.Behavior || category == Preferences.ProgramPreferenceCategory.Editor))
                {
                    // do not create tab page for disallowed categories
                    continue;
                }
                // Display and DebugOnly never get a tab, so TabPages lookups for them return null
                // and their auto-populate preferences get no control.
                switch (category)
                {
                    case Preferences.ProgramPreferenceCategory.Display:
                    case Preferences.ProgramPreferenceCategory.DebugOnly:                    
                        continue;                       
                }
                string categoryName = Preferences.PreferenceCategoryNames[category];
                // The category name is both key and caption; CreateCategoricalControls finds the
                // page again through TabPages[name].
                tabControl1.TabPages.Add(categoryName, categoryName);
                // Each category page gets this single scrolling panel as its only child, which
                // CreateCategoricalControls addresses as Controls[0].
                Panel p = new Panel();
                p.AutoScroll = true; p.Dock = DockStyle.Fill;
                tabControl1.TabPages[categoryName].Controls.Add(p);
            }
            
            // The launch settings are loaded before the launch decision because the checkbox is
            // read from them.
            PopulateVideoTrackLaunchSettings();
            if (checkBoxLaunchCommand.Checked)
            {
                // Creating the form therefore starts the startup command when the saved setting
                // asks for it.
                LaunchNow();
            }
            // Keeps the filter tab in step with the channel selected elsewhere in the program.
            EventAggregatorPhys.ChangedSelectedEphysChannel += new EventAggregatorPhys.ChangedSelectedChannelHandler(EventAggregatorPhys_ChangedSelectedChannel);
        }

        #region Functions

        /// <summary>
        /// Kills the process started by LaunchNow, if any; exceptions, for example from a process
        /// that already exited, are swallowed and the field is cleared either way.
        /// </summary>
        public void KillStartupProcess()
        {
            if (process == null) { return; }
            try
            {
                process.Kill();
            }
            catch { }            
            process = null;
        }

        /// <summary>
        /// Populates form with settings for current program configuration.
        /// </summary>
        public void PopulateAll()
        {
            // Returns at once while a population is under way; setting control values below raises
            // their change handlers, and the flag stops a nested call from repopulating halfway.
            if (populateInProgress) { return; }
            populateInProgress = true;                     
            bool isUsvMode = Preferences.Get(Preferences.PreferenceBoolean.USVmode);            
            // The MedPC folder box is read-only, so this is its only source.
            textBoxMedPC.Text = Preferences.GetMedPCFolder();
            // The chained assignment records the loaded value for Apply's change detection.
            // NumericUpDown.Value throws ArgumentOutOfRangeException outside the designer range, 1
            // to 128 here and 1 to 256 for outputs below.
            numericUpDownFirstBoxID.Value = prevFirstBoxID = Preferences.FirstBoxID.Value;
            numericUpDownNumOutputs.Value = prevNumOutputs = Preferences.NumOutputs;
            checkBoxUseMpcNumBoxes.Checked = Preferences.Get(Preferences.PreferenceBoolean.GetNumBoxesFromMedPC);
            // When a folder text differs from what the box held, its TextChanged handler checks
            // that folder on its own before the full check below.
            textBoxBehDataFolder.Text = Preferences.Get(Preferences.PreferenceString.SessionTextDataFolder);
            textBoxEphysFolder.Text = Preferences.Get(Preferences.PreferenceString.EphysDataFolder);
            textBoxTotalRecordFolder.Text = Preferences.Get(Preferences.PreferenceString.RawNativeDataFolder);
            textBoxScriptFolder.Text = Preferences.ScriptFolder;
            textBoxTestWaveformFilename.Text = Preferences.Get(Preferences.PreferenceString.TestWaveformFilename);
            // A null argument checks all four folders and, if any is missing, shows the single
            // combined warning.
            CheckFolderExists(null);
            CheckWaveFileExists();
            bool showBehaviorSettings = !disableBehavior;
            labelNumBehaviorOutputs.Visible = showBehaviorSettings;
            numericUpDownNumOutputs.Visible = showBehaviorSettings;
            checkBoxLevelVsToggle.Visible = showBehaviorSettings;
            comboBoxTickMilliseconds.Visible = true; labelBehavioralTimingResolution.Visible = true;
            // Sets the process working directory to the start folder so a relative test-waveform
            // filename resolves against it; this affects the current directory for the whole
            // process.
            Directory.SetCurrentDirectory(Preferences.GetStartFolder);
            // Reflects the current waveform type; the radio handlers write the type back to
            // EventAggregatorPhys when it changes.
            if (EventAggregatorPhys.TestWaveformType == EventAggregatorPhys.TestWaveform.File)
            {
                radioButtonUseFile.Select();
            }
            else
            {
                radioButtonUseSinusoid.Select();
            }
            textBoxConfigFile.Text = Preferences.Get(Preferences.PreferenceString.StartupConfigFile);
            // Codes: 0 previous configuration, 1 defaults, 2 file, the same mapping Apply writes;
            // any other value leaves the radio buttons as they were.
            int startupConfigSource = Preferences.Get(Preferences.PreferenceInteger.StartupConfigSource);
            switch (startupConfigSource)
            {
                case 0:
                    radioButtonStartupConfigUsePrevious.Checked = true; 
                    break;
                case 1:
                    radioButtonStartupConfigUseDefault.Checked = true;
                    break;
                case 2:
                    radioButtonStartupConfigUseFile.Checked = true;
                    break;
            }
            // Warns only when the file source is chosen and a path is given, so an empty path or
            // another source shows nothing.
            if (textBoxConfigFile.Text != "" && radioButtonStartupConfigUseFile.Checked && !File.Exists(textBoxConfigFile.Text))
            {
                MessageBox.Show("Ephys configuration file " + textBoxConfigFile.Text + " could not be found.  Please select another.", "Warning");
            }
            // The only periods offered, in milliseconds; the list is cleared and rebuilt on each
            // population so repeated calls add no duplicates.
            double[] validTickValues = new double[3] { 0.2, 1, 10 };
            if (comboBoxTickMilliseconds.Items.Count > 0)
            {
                comboBoxTickMilliseconds.Items.Clear();
            }
            foreach (double i in validTickValues)
            {
                comboBoxTickMilliseconds.Items.Add(i.ToString());
            }
            // Controls are built once; later calls only refresh their values through
            // PopulateCategoricalSettings.
            if (!categoryControlsCreated) { CreateCategoricalControls(); categoryControlsCreated = true; }
            PopulateCategoricalSettings();
            // Shows the selected channel's filters; with no channel selected the filter controls
            // keep their earlier values.
            PopulateFilterSettings();
            // USV mode disables the spike-channel high-cut checkbox and, below, its frequency box.
            checkBoxHighCut.Enabled = !isUsvMode;
            // The combo text is set after the items are rebuilt, and the loaded value is kept for
            // Apply's relaunch check. Example: a stored 1 shows as "1", matching the second item.
            prevTickMilliseconds = Preferences.TTL_TickPeriodMilliseconds;
            comboBoxTickMilliseconds.Text = prevTickMilliseconds.ToString();
            numericUpDownHighCutFreq.Enabled = !isUsvMode;
            // Cleared before the launch settings are reloaded, so the guard covers only the fields
            // above.
            populateInProgress = false;
            PopulateVideoTrackLaunchSettings();
        }

        private void cb_CheckedChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// For each boolean and integer preference flagged AutoPopulate whose category has a tab,
        /// adds a checkbox, or a numeric box with a label, as one row on that tab's panel and
        /// records it in the matching list with the preference enum in Tag.
        /// </summary>
        public void CreateCategoricalControls()
        {
            int positionOffset = 0;
            int totalIdx = 0;
            // imp would disable the created controls; it is set false on the next line, so every
            // control is created enabled with its change handler attached.
            var imp = Program.AWSLicenseForm.IsFreeVersion;
            imp = false;
            foreach (Preferences.PreferenceBoolean k in Enum.GetValues(typeof(Preferences.PreferenceBoolean)))
            {
                if (Preferences.PreferenceBooleanDictionary.ContainsKey(k))
                {
                    var pref = Preferences.PreferenceBooleanDictionary[k];
                    if (pref.Flags.HasFlag(Preferences.PrefPropertyFlags.AutoPopulate))
                    {
                        // TabPages looks up by the key given in the constructor and returns null
                        // for categories without a tab, which are then skipped.
                        var p = tabControl1.TabPages[Preferences.PreferenceCategoryNames[pref.PrefCategory]];
                        if (p != null)
                        {
                            CheckBox cb;
                            // PopulateAll calls this only while categoryControlsCreated is false,
                            // so new checkboxes are made there; the other branch takes an existing
                            // one by its running index in the panel.
                            if (!categoryControlsCreated)
                            {
                                cb = new CheckBox() { Tag = k, Text = pref.Description };
                                // Preferences marked ChangeAfterRelaunch carry a visible warning
                                // in the caption.
                                if (pref.Flags.HasFlag(Preferences.PrefPropertyFlags.ChangeAfterRelaunch)) { cb.Text += " ** Changing this option will terminate ongoing sessions **"; }
                                cb.AutoSize = true;					            
                            } else
                            {
                                cb = (CheckBox)p.Controls[0].Controls[totalIdx];
                            }
                            totalIdx++;

                            cb.Checked = Preferences.Get(k);
                            // Each page's Tag holds how many rows it already has, so rows continue
                            // across the boolean and integer loops. Example: the third control on
                            // a page gets positionOffset 2 and y = 2 * 26 + 12 = 64.
                            if (p.Tag == null) { positionOffset = 0; } else { positionOffset = (int)p.Tag; }
                            cb.Location = new Point(15, positionOffset * Y_SPACING + Y_OFFSET);
                            if (imp)
                            {
                                cb.Enabled = false; cb.CheckedChanged -= new System.EventHandler(cb_CheckedChanged);
                            } else
                            {
                                cb.CheckedChanged += new System.EventHandler(cb_CheckedChanged);
                            }
                            // Advances the page's row counter for the next control.
                            p.Tag = ++positionOffset;
                            p.Controls[0].Controls.Add(cb);
                            // Registers the checkbox so PopulateCategoricalSettings and Apply can
                            // read and write it through its Tag.
                            advancedPreferencesCheckboxes.Add(cb);
                        }
                    }
                }
            }

            foreach (Preferences.PreferenceInteger k in Enum.GetValues(typeof(Preferences.PreferenceInteger)))
            {
                if (Preferences.PreferenceIntegerDictionary.ContainsKey(k))
                {
                    var pref = Preferences.PreferenceIntegerDictionary[k];
                    // Unlike the boolean loop, this also requires the category to have a name
                    // entry before the page lookup.
                    if (pref.Flags.HasFlag(Preferences.PrefPropertyFlags.AutoPopulate) && Preferences.PreferenceCategoryNames.ContainsKey(pref.PrefCategory))
                    {
                        var p = tabControl1.TabPages[Preferences.PreferenceCategoryNames[pref.PrefCategory]];
                        if (p != null)
                        {
                            // Maximum is the preference's own limit capped at 1,000,000.
                            NumericUpDown nud = new NumericUpDown() { Tag = k, Width = 100, AutoSize = false, Maximum = Math.Min(1000000, pref.MaxValue) };
                            // RequirePositiveValues wins over AllowNegativeValues; otherwise
                            // negatives get a range mirrored around zero. Example: MaxValue 5000
                            // with AllowNegativeValues gives -5000..5000, with neither flag
                            // 0..5000.
                            if (pref.Flags.HasFlag(Preferences.PrefPropertyFlags.RequirePositiveValues)) { nud.Minimum = 1; } else { nud.Minimum = pref.Flags.HasFlag(Preferences.PrefPropertyFlags.AllowNegativeValues) ? -nud.Maximum : 0; }
                            Label lb = new Label() { Text = pref.Description };
                            if (pref.Flags.HasFlag(Preferences.PrefPropertyFlags.ChangeAfterRelaunch)) { lb.Text += " ** Changing this will terminate ongoing sessions **"; }
                            lb.AutoSize = true;
                            
                            if (p.Tag == null) { positionOffset = 0; } else { positionOffset = (int)p.Tag; }
                            if (imp)
                            {
                                nud.Enabled = false; nud.ValueChanged -= new EventHandler(nud_ValueChanged);
                            } else
                            {
                                nud.ValueChanged += new EventHandler(nud_ValueChanged);
                            }
                            // The label sits right of the 100-pixel box, at x = 25 + 100 = 125, on
                            // the same row.
                            nud.Location = new Point(15, positionOffset * Y_SPACING + Y_OFFSET); lb.Location = new Point(25 + nud.Width, positionOffset * Y_SPACING + Y_OFFSET);
                            p.Controls[0].Controls.Add(nud); p.Controls[0].Controls.Add(lb);
                            p.Tag = ++positionOffset;
                            // Registers the numeric box for PopulateCategoricalSettings and Apply.
                            advancedPreferencesNumerics.Add(nud);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Copies stored values into the auto-populated controls, using each control's Tag to find
        /// its preference.
        /// </summary>
        public void PopulateCategoricalSettings()
        {
            foreach (CheckBox cb in advancedPreferencesCheckboxes)
            {
                Preferences.PreferenceBoolean pref_enum = (Preferences.PreferenceBoolean)cb.Tag;
                cb.Checked = Preferences.Get(pref_enum);
            }

            foreach (NumericUpDown nud in advancedPreferencesNumerics)
            {
                Preferences.PreferenceInteger i_pref = (Preferences.PreferenceInteger)nud.Tag;
                // Integers are read with GetPending, the same accessor Apply uses when it checks
                // spike durations.
                int i_val = Preferences.GetPending(i_pref);
                // Out-of-range stored values are clamped to the control's limits and logged, since
                // assigning them to Value would throw.
                if (i_val > nud.Maximum) { i_val = (int)nud.Maximum; Program.AppendDiagnosticLogTextTimestamp("Warning: registry preference \"" + nud.Tag.ToString() + "\" exceeds max value " + i_val.ToString()); }
                if (i_val < nud.Minimum) { i_val = (int)nud.Minimum; Program.AppendDiagnosticLogTextTimestamp("Warning: registry preference \"" + nud.Tag.ToString() + "\" is below min value " + i_val.ToString()); }
                // DisplayAsTenths stores tenths as an integer: a stored 25 shows as 2.5 with 0.1
                // steps, and Apply multiplies by 10 to store 25 again.
                if (Preferences.PreferenceIntegerDictionary[i_pref].Flags.HasFlag(Preferences.PrefPropertyFlags.DisplayAsTenths))
                {
                    nud.DecimalPlaces = 1;
                    nud.Increment = (decimal)0.1;
                    nud.Value = (i_val / 10.0m);
                }
                else
                {
                    nud.Value = i_val;
                }
            }
        }


        /// <summary>
        /// Fills the filter tab from the currently selected virtual unit and its board; returns
        /// with nothing changed when no unit is selected.
        /// </summary>
        public void PopulateFilterSettings()
        {
            DataStructures.VirtualUnitInfo v = EventAggregatorPhys.GetSelectedVirtualUnit();
            if (v == null) { return; }
            ADBoard b = EventAggregatorPhys.daqManager.GetBoardFromBoxIndex(v.BoxIndex);
            // The LFP filter controls are enabled only when the unit's board allows software LFP
            // filtering.
            checkBoxLowCutLFP.Enabled = b.AllowSoftwareLfpFilter();
            checkBoxHighCutLFP.Enabled = b.AllowSoftwareLfpFilter();
            numericUpDownLowCutLFPFreq.Enabled = b.AllowSoftwareLfpFilter();
            numericUpDownHighCutLFPFreq.Enabled = b.AllowSoftwareLfpFilter();
            // Shows a 1-based station and channel: BoxIndex 2 with first station ID 1 and
            // VirtualChannelIndex 0 reads "station 3, channel 1".
            labelFilterSettingsTitle.Text = "Showing filter settings for station " + (v.BoxIndex + Preferences.FirstBoxID.Value).ToString() + ", channel " + (v.VirtualChannelIndex + 1).ToString() + ": ";
            this.checkBoxLowCut.Checked = v.UseLowCutFilter;
            this.checkBoxHighCut.Checked = v.UseHighCutFilter;
            this.checkBoxLowCutLFP.Checked = v.UseLowCutFilterLfp;
            this.checkBoxHighCutLFP.Checked = v.UseHighCutFilterLfp;
            // Frequencies are cast to decimal for the controls, whose Value throws outside their
            // designer Minimum..Maximum, at most 100000.
            this.numericUpDownLowCutFreq.Value = (decimal)v.LowCutFreq;
            this.numericUpDownHighCutFreq.Value = (decimal)v.HighCutFreq;
            this.numericUpDownLowCutLFPFreq.Value = (decimal)v.LowCutFreqLfp;
            this.numericUpDownHighCutLFPFreq.Value = (decimal)v.HighCutFreqLfp;
            // Line-noise subtraction is held per station, not per channel; setting Checked raises
            // the checkbox handler.
            this.checkBoxSubtractPeriodic.Checked = Preferences.SubtractPeriodic[v.BoxIndex];
            // The stored index selects the item: 0 is "60Hz" and 1 is "50Hz".
            this.comboBoxSelectLineFrequency.SelectedIndex = Preferences.Get(Preferences.PreferenceInteger.MainsLineFrequency);
            // Shows or hides the line-noise fine-tuning controls to match the checkbox.
            SetFineTuneVisible();
        }

        /// <summary>
        /// Applies the filter controls to one channel, to all channels of a box (chan -1) or to all
        /// boxes (box -1), then warns once if either low-cut checkbox is off.
        /// </summary>
        public void ApplyFilterSettings(int box, int chan)
        {
            if (ApplyFilterSettingsHelper(box, chan))
            {
                // The warning follows only a true helper result, so a declined confirmation or an
                // out-of-range target skips it.
                if (!this.checkBoxLowCut.Checked | !this.checkBoxLowCutLFP.Checked)
                {
                    MessageBox.Show("High-pass (low-cut) filtering is disabled for one or more channels. This is not recommended.\r\n\r\nDC offsets will no longer be removed, and signals may no longer be centered on the screen.", "Warning");
                }
            };
        }

        /// <summary>
        /// Recursive worker: a negative box fans out over every box, a negative channel over every
        /// channel of a box, and a non-negative pair writes one VirtualUnitInfo.
        /// </summary>
        public bool ApplyFilterSettingsHelper(int box, int chan)
        {

            var cc = EventAggregatorPhys.daqManager.ChannelConfig;
            // With no unit array yet, nothing is changed.
            if (cc.VirtualUnitInfoArray == null) { return false; }
            if (box < 0)
            {
                // The all-stations confirmation is asked only at the top call, because the
                // recursive calls pass non-negative box indices.
                if (MessageBox.Show("Are you sure you want to change filter settings for ALL channels in ALL stations?", "", MessageBoxButtons.YesNo) == System.Windows.Forms.DialogResult.No) { return false; }
                // Example: (-1, -1) with 2 boxes of 4 channels calls (0, -1) and (1, -1), each of
                // which writes channels 0..3, eight writes in all; inner results are not checked,
                // so the outer call returns true.
                for (int i = 0; i < cc.VirtualUnitInfoArray.Length; i++)
                {
                    ApplyFilterSettingsHelper(i, chan);                    
                }
                return true;
            }
            // Out-of-range boxes or channels, or a box with no channel array, return false without
            // writing.
            if (box >= cc.VirtualUnitInfoArray.Length || cc.VirtualUnitInfoArray[box] == null || chan >= cc.VirtualUnitInfoArray[box].Length) { return false; }
            if (chan < 0)
            {                
                for (int j = 0; j < cc.VirtualUnitInfoArray[box].Length; j++)
                {
                    ApplyFilterSettingsHelper(box, j);
                }
                return true;
            }
            // Copies every filter control into the unit; high-cut frequencies are truncated to
            // int, low-cut ones kept as double.
            var va = cc.VirtualUnitInfoArray[box][chan];
            va.UseLowCutFilter = checkBoxLowCut.Checked;
            va.UseHighCutFilter = checkBoxHighCut.Checked;
            va.UseLowCutFilterLfp = checkBoxLowCutLFP.Checked;
            va.UseHighCutFilterLfp = checkBoxHighCutLFP.Checked;
            va.LowCutFreq = (double)this.numericUpDownLowCutFreq.Value;
            va.HighCutFreq = (int)this.numericUpDownHighCutFreq.Value;         
            va.LowCutFreqLfp = (double)this.numericUpDownLowCutLFPFreq.Value;
            va.HighCutFreqLfp = (int)this.numericUpDownHighCutLFPFreq.Value;
            // Passes the changed unit settings on to the channel manager.
            va.UpdateChannelManager();
            return true;
        }


        /// <summary>
        /// Selects a tab by page type and shows the form; showing raises VisibleChanged, which
        /// repopulates the controls.
        /// </summary>
        public void Show(EventAggregatorPhys.PreferencePageType p)
        {
            switch (p)
            {
                case EventAggregatorPhys.PreferencePageType.Behavior:
                    // The designer adds Basic settings, Filter settings and Video tracking in that
                    // order, so indices 0, 1 and 2 select those pages; category tabs come after
                    // them.
                    tabControl1.SelectedIndex = 0;
                    break;

                case EventAggregatorPhys.PreferencePageType.Ephys:
                    tabControl1.SelectedIndex = 1;
                    break;

                // Unlisted page types fall through to the Advanced case.
                default:
                case EventAggregatorPhys.PreferencePageType.Advanced:
                    tabControl1.SelectedIndex = 2;
                    break;
            }
            base.Show();
        }

        /// <summary>
        /// Colours each checked folder box light red when Directory.Exists is false and the window
        /// colour otherwise, then shows one modeless warning. A null argument checks all four
        /// boxes; any other box checks only itself, and unchecked boxes count as present.
        /// </summary>
        private void CheckFolderExists(TextBox textBoxToCheck)
        {
            bool behFolderExists = true;
            bool ephysFolderExists = true;
            bool scriptFolderExists = true;
            bool rawFolderExists = true;
            bool checkAllBoxes = (textBoxToCheck == null);
            Color db = SystemColors.Window;
            Color de = ControlPaint.Light(Color.Red);
            if ((textBoxToCheck == this.textBoxBehDataFolder) | checkAllBoxes)
            {
                behFolderExists = System.IO.Directory.Exists(this.textBoxBehDataFolder.Text);
                textBoxBehDataFolder.BackColor = (behFolderExists ? db : de);
            }
            if ((textBoxToCheck == this.textBoxEphysFolder) | checkAllBoxes)
            {
                ephysFolderExists = System.IO.Directory.Exists(this.textBoxEphysFolder.Text);
                textBoxEphysFolder.BackColor = (ephysFolderExists ? db : de);
            }
            // The script folder is checked only while its box is visible.
            if (this.textBoxScriptFolder.Visible & ((textBoxToCheck == this.textBoxScriptFolder) | checkAllBoxes))
            {
                scriptFolderExists = System.IO.Directory.Exists(this.textBoxScriptFolder.Text);
                textBoxScriptFolder.BackColor = (scriptFolderExists ? db : de);
            }
            if ((textBoxToCheck == this.textBoxTotalRecordFolder) | checkAllBoxes)
            {
                rawFolderExists = System.IO.Directory.Exists(this.textBoxTotalRecordFolder.Text);
                textBoxTotalRecordFolder.BackColor = (rawFolderExists ? db : de);
            }
            // No message when every checked folder exists.
            if (behFolderExists & ephysFolderExists & scriptFolderExists & rawFolderExists)
            {
                return;
            }
            // The full check uses the general wording, the single-box check the wording about a
            // just-selected folder.
            if (checkAllBoxes)
            {
                Program.ModelessError(this, "Warning: one or more data folders could not be found.  They are highlighted in red.\r\n\r\nEither they do not exist, or are not readable.  Until this is corrected, data may not save properly.");
                return;
            }
            Program.ModelessError(this, "You just selected a folder that could not be found.  Please create it or choose another folder.");
        }

        /// <summary>
        /// Colours the config path box by File.Exists; a relative path resolves against the current
        /// directory.
        /// </summary>
        private void CheckConfigFileExists()
        {
            bool cfgFileExists = System.IO.File.Exists(this.textBoxConfigFile.Text);
            Color db = SystemColors.Window;
            Color de = ControlPaint.Light(Color.Red);
            this.textBoxConfigFile.BackColor = (cfgFileExists ? db : de);
        }

        /// <summary>
        /// Resets the current directory to the start folder first so a relative waveform filename
        /// is checked there, then colours the box and warns when the file is missing.
        /// </summary>
        private void CheckWaveFileExists()
        {
            Directory.SetCurrentDirectory(Preferences.GetStartFolder);
            bool waveFileExists = System.IO.File.Exists(this.textBoxTestWaveformFilename.Text);
            Color db = SystemColors.Window;
            Color de = ControlPaint.Light(Color.Red);
            this.textBoxTestWaveformFilename.BackColor = (waveFileExists ? db : de);
            if (!waveFileExists)
            {
                Program.ModelessError(this, "Warning: wave filename could not be found.  Will only use sinusoidal test wave.");
            }
        }
        private void nud_ValueChanged(object sender, System.EventArgs e)
        {
        }

        /// <summary>
        /// Opens the folder dialog at the box's current text; a null or empty result means
        /// cancelled and leaves the box untouched.
        /// </summary>
        private void BrowseForNewFolder(TextBox tb)
        {
            string newFolder = BrowseForNewFolder(tb.Text);
            if (newFolder == null | newFolder == "")
            {
                return;
            }
            tb.Text = newFolder;
            // The explicit check matters for the script folder box, which has a Validated handler
            // rather than TextChanged; for the other boxes TextChanged has already checked when
            // the text changed.
            CheckFolderExists(tb);
        }

        /// <summary>
        /// Picks an .exe for the startup command; the chosen path replaces the whole text,
        /// including any arguments that followed the program.
        /// </summary>
        private void BrowseForFile(TextBox tb)
        {
            ofd_python.InitialDirectory = tb.Text;
            ofd_python.FileName = tb.Text;
            ofd_python.Filter = "(*.exe)|*.exe|All files (*.*)|*.*";
            // Cancel leaves the text unchanged.
            if (ofd_python.ShowDialog() == DialogResult.Cancel)
            {
                return;
            }
            tb.Text = ofd_python.FileName;
        }

        /// <summary>
        /// Static, so it can run with no form; declining, cancelling or choosing a folder that does
        /// not exist leaves ScriptFolder unchanged.
        /// </summary>
        public static void ChooseInitialScriptFolder()
        {
            if (MessageBox.Show("You have not specified a script folder where Med-State programs reside.  Would you like to select it now?", "", MessageBoxButtons.YesNo) == DialogResult.No) { return; }
            string newFolder = BrowseForNewFolder("C:\\");
            if (newFolder== null | newFolder == "") {return; }
            if (!System.IO.Directory.Exists(newFolder)) { return; }
            Preferences.ScriptFolder = newFolder;
        }

        /// <summary>
        /// Returns the chosen folder, or null when the standard dialog is not confirmed with OK;
        /// the other dialog's result is passed on as it is.
        /// </summary>
        public static string BrowseForNewFolder(string startFolder)
        {
            if (useWinApiCodePackFolderBrowser)
            {
                return DialogBrowseFolder.Show(startFolder);
            }
            FolderBrowserDialog fbd = new FolderBrowserDialog();
            fbd.SelectedPath = startFolder;
            if (fbd.ShowDialog() != DialogResult.OK)
            {
                return null;
            }
            return fbd.SelectedPath;    
        }

        /// <summary>
        /// Validates and saves everything except filter settings, returning false only when the
        /// tick check fails, before anything is written. changedSetting marks changes that need a
        /// full relaunch; changedNonEssential marks changes that trigger an interface relaunch
        /// instead.
        /// </summary>
        private bool Apply()
        {
            if (!checkTimerTickValidity()) { return false; }

            bool anythingRunning = EventAggregatorPhys.AnythingRunning();
            bool changedSetting = false;
            bool changedNonEssential = false;
            var cc = EventAggregatorPhys.daqManager.ChannelConfig;
            // On the first run, output-count and tick-period changes do not count as needing a
            // relaunch.
            if (!Preferences.FirstRun)
            {
                if ((prevNumOutputs != (int)numericUpDownNumOutputs.Value) ||
                    (prevTickMilliseconds != Double.Parse(comboBoxTickMilliseconds.Text)))
                {
                    changedSetting = true;
                }
            }
            foreach (CheckBox cb in advancedPreferencesCheckboxes)
            {
                Preferences.PreferenceBoolean pref_enum = (Preferences.PreferenceBoolean)cb.Tag;
                // A true result from Set is treated as a changed value.
                if (Preferences.Set(pref_enum, cb.Checked))
                {
                    changedNonEssential = true;
                    // While a session runs, each changed checkbox shows its own message and forces
                    // the full-relaunch path.
                    if (anythingRunning)
                    {
                        var c = Preferences.PreferenceBooleanDictionary[pref_enum];                        
                        MessageBox.Show("One or more session(s) running. Change in " + c.KeyNameStringForRegistry + " will take effect only after relaunch.");
                        changedSetting = true;
                    }                    
                }
            }

            foreach (NumericUpDown nud in advancedPreferencesNumerics)
            {
                Preferences.PreferenceInteger i_pref = (Preferences.PreferenceInteger)nud.Tag;
                decimal val = nud.Value;
                // Tenths are converted back to the stored integer: 2.5 becomes 25.
                if (Preferences.HasFlag(i_pref, Preferences.PrefPropertyFlags.DisplayAsTenths))
                {
                    val *= 10;
                }
                if (Preferences.Set(i_pref, System.Convert.ToInt32(val)))
                {
                    changedNonEssential = true;
                    if (anythingRunning)
                    {
                        var c = Preferences.PreferenceIntegerDictionary[i_pref];
                        MessageBox.Show("One or more session(s) running. Change in " + c.KeyNameStringForRegistry + " will take effect only after relaunch");
                        changedSetting = true;
                    }
                }
            }

            bool changedPreferences = false;
            // Checks the spike windows from pending values, after the numeric boxes were written
            // above.
            int dss = Preferences.GetPending(Preferences.PreferenceInteger.DurationSpikeMicroseconds);
            int dpss = Preferences.GetPending(Preferences.PreferenceInteger.DurationPreSpikeMicroseconds);
            // A negative total duration is reset to 800.
            if (dss < 0) { MessageBox.Show("Error: Spike duration (" + dss.ToString() + ") can't be negative. Will revert to 800ms default."); Preferences.Set(Preferences.PreferenceInteger.DurationSpikeMicroseconds, 800); dss = 800; changedPreferences = true; }
            // A pre-threshold duration that is negative or not shorter than the total becomes a
            // quarter of the total. Example: total 800 and pre 900 gives 200.
            if (dss <= dpss || dpss < 0) { MessageBox.Show("Error: pre-threshold spike duration (" + dpss.ToString() + ") can't be negative, nor greater than total spike duration (" + dss.ToString() + "). Will revert to 25% of total spike duration."); Preferences.Set(Preferences.PreferenceInteger.DurationPreSpikeMicroseconds, dss / 4); changedPreferences = true; }
            // Refreshes the numeric boxes so they show the corrected durations.
            if (changedPreferences) { PopulateCategoricalSettings(); }
            Preferences.Set(Preferences.PreferenceString.SessionTextDataFolder, textBoxBehDataFolder.Text);
            Preferences.Set(Preferences.PreferenceString.EphysDataFolder, textBoxEphysFolder.Text);
            Preferences.Set(Preferences.PreferenceString.RawNativeDataFolder, textBoxTotalRecordFolder.Text);

            {
                int currFirstBoxID = (int)numericUpDownFirstBoxID.Value;
                // Stored on every Apply; a change marks changedNonEssential, and the same holds
                // for the output count below.
                Preferences.FirstBoxID = new BoxID(currFirstBoxID);
                if (currFirstBoxID != prevFirstBoxID) { changedNonEssential = true; }                
            }
            {
                int currNumOutputs = (int)numericUpDownNumOutputs.Value;
                Preferences.NumOutputs = currNumOutputs;
                if (currNumOutputs != prevNumOutputs) { changedNonEssential = true; }
            }
            Preferences.ScriptFolder = this.textBoxScriptFolder.Text;
            double newTTL = Double.Parse(comboBoxTickMilliseconds.Text);
            
            Preferences.TTL_TickPeriodMilliseconds = Double.Parse(comboBoxTickMilliseconds.Text);

            // Writes the same 0/1/2 codes PopulateAll reads; with no radio button checked the
            // stored source is left alone.
            if (radioButtonStartupConfigUsePrevious.Checked)
            {
                Preferences.Set(Preferences.PreferenceInteger.StartupConfigSource, 0);
            }
            else if (radioButtonStartupConfigUseDefault.Checked)
            {
                Preferences.Set(Preferences.PreferenceInteger.StartupConfigSource, 1); 
            }
            else if (radioButtonStartupConfigUseFile.Checked)
            {
                Preferences.Set(Preferences.PreferenceInteger.StartupConfigSource, 2);
            }
            Preferences.Set(Preferences.PreferenceString.StartupConfigFile, textBoxConfigFile.Text);
            Preferences.Set(Preferences.PreferenceBoolean.GetNumBoxesFromMedPC, this.checkBoxUseMpcNumBoxes.Checked);
            Preferences.Set(Preferences.PreferenceString.TestWaveformFilename, textBoxTestWaveformFilename.Text);
            // Saves the launch-command settings, which shows its own relaunch notice if any
            // changed.
            updateVideoProperties();
            if (changedSetting)
            {
                MessageBox.Show("You have changed settings that won't take effect until you close and relaunch the application.");
            }
            // Changes that need a full relaunch suppress the interface relaunch.
            if (changedNonEssential && !changedSetting) 
            {
                EventAggregatorPhys.TriggerRelaunchInterface("", null);
            }
            return true;
        }

        /// <summary>
        /// The arguments are not used; PopulateFilterSettings reads the selection itself.
        /// </summary>
        private void EventAggregatorPhys_ChangedSelectedChannel(int ephysBoxIndex, int channel)
        {
            PopulateFilterSettings();
        }

        /// <summary>
        /// Hides the form only after a successful Apply, then offers to choose a script folder if
        /// none is set.
        /// </summary>
        private void buttonOK_Click(object sender, System.EventArgs e)
        {
            if (!Apply()) { return; };
            this.Visible = false;
            if ((!this.Visible) && (Preferences.ScriptFolder == ""))
            {
                ChooseInitialScriptFolder();
            }
        }

        /// <summary>
        /// Only hides; unsaved edits are replaced when the form is next shown and PopulateAll runs,
        /// though handlers that write through on change have already taken effect.
        /// </summary>
        private void buttonCancel_Click(object sender, System.EventArgs e)
        {
            this.Hide();
        }

        /// <summary>
        /// Except during shutdown, closing becomes hiding, so the instance, its created controls
        /// and any started process remain.
        /// </summary>
        private void PreferencesForm_FormClosing(object sender, System.Windows.Forms.FormClosingEventArgs e)
        {
            if (Program.ShuttingDown)
            {
                return;
            }
            e.Cancel = true;
            this.Hide();
        }

        /// <summary>
        /// Re-checks the tick period as soon as the selection changes; here a failure only shows
        /// the message, and Apply refuses later.
        /// </summary>
        private void comboBoxTicksPerSecond_SelectedIndexChanged(object sender, EventArgs e)
        {
            checkTimerTickValidity(false);
        }

        private void buttonBrowseBehaviorFolder_Click(object sender, EventArgs e)
        {
            BrowseForNewFolder(textBoxBehDataFolder);
        }

        private void buttonBrowseEphysFolder_Click(object sender, EventArgs e)
        {
            BrowseForNewFolder(textBoxEphysFolder);
        }

        private void buttonBrowseTotalRecordFolder_Click(object sender, EventArgs e)
        {
            BrowseForNewFolder(textBoxTotalRecordFolder);
        }

        private void buttonScriptFolderBrowse_Click(object sender, EventArgs e)
        {
            this.BrowseForNewFolder(this.textBoxScriptFolder);
        }

        /// <summary>
        /// Applies without closing; the result is not used.
        /// </summary>
        private void buttonApply_Click(object sender, EventArgs e)
        {
            Apply();
        }

        /// <summary>
        /// Rejects periods below 1 ms on machines with fewer than 2 cores. Example: 0.2 ms on one
        /// core fails; 1 and 10 ms always pass.
        /// </summary>
        private bool checkTimerTickValidity(bool useCachedValue = false)
        {
            double t;
            if (useCachedValue)
            {
                t = Preferences.TTL_TickPeriodMilliseconds;
            } else
            {
                // The combo text must parse as a number; Double.Parse throws FormatException
                // otherwise.
                t = Double.Parse(comboBoxTickMilliseconds.Text);
            }
            if (t < 1 && Tools.GetNumberCpuCores() < 2)
            {
                MessageBox.Show("You need at least 2 CPU cores (and preferably 4 or more) to use TTL timer intervals < 1ms");
                return false;
            }
            return true;
        }
        private void textBoxScriptFolder_KeyDown(object sender, KeyEventArgs e)
        {
        }

        /// <summary>
        /// Chooses the startup configuration file, starting in the configuration folder, and
        /// recolours the path box.
        /// </summary>
        private void buttonBrowseConfig_Click(object sender, EventArgs e)
        {
            ofd.InitialDirectory = Preferences.ConfigurationFolder;
            ofd.FileName = this.textBoxConfigFile.Text;
            ofd.Filter = "Config Files|*.xml|All|*.*";
            if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.Cancel) { return; }
            this.textBoxConfigFile.Text = ofd.FileName;
            CheckConfigFileExists();
        }

        /// <summary>
        /// The configuration is deleted before the license question is asked, then the form hides
        /// and the program closes.
        /// </summary>
        private void buttonRestoreFirstRunStatus_Click(object sender, EventArgs e)
        {                     
            Preferences.DeleteAllConfiguration(true);
            if (MessageBox.Show("Delete licensing info as well?", "", MessageBoxButtons.YesNo) == DialogResult.Yes)
            {
                Program.AWSLicenseForm.DeleteLicense(true);
            }
            this.Hide();
            MessageBox.Show("Program will now close.");                   
            Program.CloseApp();
        }

        /// <summary>
        /// After confirmation, resets every channel's configuration when a board object exists,
        /// then repopulates and applies so stored preferences match the refreshed controls.
        /// </summary>
        private void buttonResetDefaults_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show("This will take effect immediately, and can't be undone. Proceed?", "Warning", MessageBoxButtons.OKCancel) == DialogResult.Cancel) { return; }
            if (EventAggregatorPhys.BoardObjectRef != null)
            {
            EventAggregatorPhys.daqManager.ChannelConfig.SetAllChannelsDefaultConfiguration(-1);
            }
            PopulateAll();
            Apply();
        }
        
        private void FormPreferences_VisibleChanged(object sender, EventArgs e)
        {
            if (((FormPreferences)sender).Visible)
            {
                // not sure why this seems to be neccessary; but sometimes the form shows as empty, until it's hidden and shown again.
                // some sort of synchronization concern when the preferences is shown from within a different thread?
                PopulateAll();                                           
            }
        }

        private void radioButtonUseSinusoid_CheckedChanged(object sender, EventArgs e)
        {
            // Writes the waveform type through immediately, without waiting for Apply.
            if (radioButtonUseSinusoid.Checked) { EventAggregatorPhys.TestWaveformType = EventAggregatorPhys.TestWaveform.CompoundSinusoid; }
        }

        private void radioButtonUseFile_CheckedChanged(object sender, EventArgs e)
        {
            if (radioButtonUseFile.Checked) { EventAggregatorPhys.TestWaveformType = EventAggregatorPhys.TestWaveform.File; }
        }

        /// <summary>
        /// The path box is coloured only while the file source is selected; otherwise it returns to
        /// the window colour.
        /// </summary>
        private void radioButtonStartupConfigUseFile_CheckedChanged(object sender, EventArgs e)
        {
            if (radioButtonStartupConfigUseFile.Checked)
            {
                CheckConfigFileExists();
            }
            else
            {
                this.textBoxConfigFile.BackColor = SystemColors.Window;
            }
        }

        /// <summary>
        /// Opens the WAV dialog in the folder of the current filename, or in the start folder when
        /// the name has no folder part.
        /// </summary>
        private void buttonChooseTestWaveformFile_Click(object sender, EventArgs e)
        {
            string currFileName = this.textBoxTestWaveformFilename.Text;
            string currFolder = System.IO.Path.GetDirectoryName(currFileName);
            string currFile = System.IO.Path.GetFileName(currFileName);
            if ((currFolder == null) | (currFolder == "")) { ofd.InitialDirectory = Preferences.GetStartFolder; }
            else { ofd.InitialDirectory = currFolder; }
            ofd.FileName = currFile;
            ofd.Filter = "WAV Files|*.wav|All|*.*";
            if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.Cancel) { return; }
            this.textBoxTestWaveformFilename.Text = ofd.FileName;
            CheckWaveFileExists();
        }

        private void textBoxTestWaveformFilename_TextChanged(object sender, EventArgs e)
        {
            // Each edit updates the filename EventAggregatorPhys uses at once; Apply also stores
            // it as a preference.
            EventAggregatorPhys.TestWaveformFilename = this.textBoxTestWaveformFilename.Text;           
        }

        /// <summary>
        /// The line-frequency selector, the moving-average slider and its two labels are visible
        /// only while line-noise subtraction is on.
        /// </summary>
        private void SetFineTuneVisible()
        {
            comboBoxSelectLineFrequency.Visible = checkBoxSubtractPeriodic.Checked;
            trackBarPeriodicMovingAverage.Visible = checkBoxSubtractPeriodic.Checked;
            this.label4.Visible = this.label3.Visible = checkBoxSubtractPeriodic.Checked;
        }

        private void comboBoxSelectLineFrequency_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Index -1 appears when the selection is cleared and is not stored; any other index is
            // saved at once.
            if (comboBoxSelectLineFrequency.SelectedIndex < 0) { return; }
            Preferences.Set(Preferences.PreferenceInteger.MainsLineFrequency, comboBoxSelectLineFrequency.SelectedIndex);
            return;       
        }

        private void buttonApplyFilterCurrentChannel_Click(object sender, EventArgs e)
        {
            // Applies to the selected channel of the selected station only when the station index
            // fits the per-station SelectedChannel array.
            if (EventAggregatorPhys.SelectedEphysChamberIndex >= 0 & EventAggregatorPhys.SelectedEphysChamberIndex < EventAggregatorPhys.SelectedChannel.Length)
            {
                ApplyFilterSettings(EventAggregatorPhys.SelectedEphysChamberIndex, EventAggregatorPhys.SelectedChannel[EventAggregatorPhys.SelectedEphysChamberIndex]);
            }
        }

        private void buttonApplyFilterCurrentBox_Click(object sender, EventArgs e)
        {
            // Passes the selected station with channel -1; a negative station index takes the
            // all-stations path with its confirmation.
            ApplyFilterSettings(EventAggregatorPhys.SelectedEphysChamberIndex, -1);
        }

        private void buttonApplyFilterAllBoxes_Click(object sender, EventArgs e)
        {
            // Applies to every channel of every station after confirmation.
            ApplyFilterSettings(-1, -1);            
        }

        private void checkBoxSubtractPeriodic_CheckedChanged(object sender, EventArgs e)
        {
            // Writes the per-station flag at once when a station is selected, then updates
            // visibility of the fine-tuning controls.
            if (EventAggregatorPhys.SelectedEphysChamberIndex >= 0)
                Preferences.SubtractPeriodic[EventAggregatorPhys.SelectedEphysChamberIndex] = checkBoxSubtractPeriodic.Checked;
            SetFineTuneVisible();
        }

        private void checkBoxInvertedInputs_CheckedChanged(object sender, EventArgs e)
        {
            // Writes through immediately, like the waveform radio buttons.
            EventAggregatorPhys.InvertedInputs = checkBoxInvertedInputs.Checked;                    
        }

        private void buttonCloseFilters_Click(object sender, EventArgs e)
        {
            this.Hide();
        }

        private void tabControl1_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Apply and Save and close are disabled on the Filter settings tab, whose changes go
            // through its own apply buttons.
            bool disableApply = (tabControl1.SelectedTab == tabPageFilterSettings);
            buttonApply.Enabled = buttonSaveAndClose.Enabled = !disableApply;
        }

        private void trackBarPeriodicMovingAverage_Scroll(object sender, EventArgs e)
        {
            // The designer range is 10 to 200; the value is stored on every scroll.
            Preferences.PeriodicFilterMovingAverage = this.trackBarPeriodicMovingAverage.Value;
        }

        private void trackBarPeriodicMovingAverage_MouseHover(object sender, EventArgs e)
        {
            // Shows the current value in a tooltip while the pointer hovers over the slider.
            toolTipForTrackbar.Show("Value = " + this.trackBarPeriodicMovingAverage.Value.ToString() + ". Use larger values if noise is constant, smaller values if frequency/amplitude is changing, e.g. due to animal movement", this.trackBarPeriodicMovingAverage);
        }

        private void radioButtonStartupConfigUsePrevious_CheckedChanged(object sender, EventArgs e)
        {
        }

        private void radioButtonStartupConfigUseDefault_CheckedChanged(object sender, EventArgs e)
        {
        }

        private void checkBoxLowCut_CheckedChanged(object sender, EventArgs e)
        {
            
        }

        private void textBoxScriptFolder_Validated(object sender, EventArgs e)
        {
            // The script folder is checked after validation when the box loses focus, not on every
            // keystroke.
            this.CheckFolderExists((TextBox)sender);
        }

        private void textBoxBehDataFolder_TextChanged(object sender, EventArgs e)
        {
            // This and the next two boxes are checked on every text change, including each
            // keystroke and values set by PopulateAll.
            this.CheckFolderExists((TextBox)sender);
        }

        private void textBoxEphysFolder_TextChanged(object sender, EventArgs e)
        {
            this.CheckFolderExists((TextBox)sender);
        }

        private void textBoxTotalRecordFolder_TextChanged(object sender, EventArgs e)
        {
            this.CheckFolderExists((TextBox)sender);
        }
        #endregion
    }

}
