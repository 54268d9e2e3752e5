namespace MiteVex
{
    partial class FormPreferences
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormPreferences));
            this.numericUpDownFirstBoxID = new System.Windows.Forms.NumericUpDown();
            this.label1 = new System.Windows.Forms.Label();
            this.buttonSaveAndClose = new System.Windows.Forms.Button();
            this.textBoxScriptFolder = new System.Windows.Forms.TextBox();
            this.labelScriptFolder = new System.Windows.Forms.Label();
            this.buttonScriptFolderBrowse = new System.Windows.Forms.Button();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.labelNumBehaviorOutputs = new System.Windows.Forms.Label();
            this.numericUpDownNumOutputs = new System.Windows.Forms.NumericUpDown();
            this.comboBoxTickMilliseconds = new System.Windows.Forms.ComboBox();
            this.labelBehavioralTimingResolution = new System.Windows.Forms.Label();
            this.textBoxBehDataFolder = new System.Windows.Forms.TextBox();
            this.buttonBrowseBehaviorFolder = new System.Windows.Forms.Button();
            this.label6 = new System.Windows.Forms.Label();
            this.checkBoxLevelVsToggle = new System.Windows.Forms.CheckBox();
            this.buttonApply = new System.Windows.Forms.Button();
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.tabPageFoldersAndBoxes = new System.Windows.Forms.TabPage();
            this.panel2 = new System.Windows.Forms.Panel();
            this.label19 = new System.Windows.Forms.Label();
            this.textBoxMedPC = new System.Windows.Forms.TextBox();
            this.checkBoxInvertedInputs = new System.Windows.Forms.CheckBox();
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this.buttonChooseTestWaveformFile = new System.Windows.Forms.Button();
            this.textBoxTestWaveformFilename = new System.Windows.Forms.TextBox();
            this.radioButtonUseFile = new System.Windows.Forms.RadioButton();
            this.radioButtonUseSinusoid = new System.Windows.Forms.RadioButton();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.radioButtonStartupConfigUseFile = new System.Windows.Forms.RadioButton();
            this.radioButtonStartupConfigUseDefault = new System.Windows.Forms.RadioButton();
            this.radioButtonStartupConfigUsePrevious = new System.Windows.Forms.RadioButton();
            this.buttonBrowseConfig = new System.Windows.Forms.Button();
            this.textBoxConfigFile = new System.Windows.Forms.TextBox();
            this.label8 = new System.Windows.Forms.Label();
            this.checkBoxUseMpcNumBoxes = new System.Windows.Forms.CheckBox();
            this.buttonRestoreFirstRunStatus = new System.Windows.Forms.Button();
            this.buttonBrowseTotalRecordFolder = new System.Windows.Forms.Button();
            this.label16 = new System.Windows.Forms.Label();
            this.textBoxTotalRecordFolder = new System.Windows.Forms.TextBox();
            this.buttonBrowseEphysFolder = new System.Windows.Forms.Button();
            this.label15 = new System.Windows.Forms.Label();
            this.textBoxEphysFolder = new System.Windows.Forms.TextBox();
            this.tabPageFilterSettings = new System.Windows.Forms.TabPage();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.buttonCloseFilters = new System.Windows.Forms.Button();
            this.buttonApplyFilterAllBoxes = new System.Windows.Forms.Button();
            this.buttonApplyFilterCurrentChannel = new System.Windows.Forms.Button();
            this.buttonApplyFilterCurrentBox = new System.Windows.Forms.Button();
            this.labelFilterSettingsTitle = new System.Windows.Forms.Label();
            this.buttonResetDefaults = new System.Windows.Forms.Button();
            this.label17 = new System.Windows.Forms.Label();
            this.numericUpDownHighCutFreq = new System.Windows.Forms.NumericUpDown();
            this.checkBoxHighCut = new System.Windows.Forms.CheckBox();
            this.label7 = new System.Windows.Forms.Label();
            this.numericUpDownHighCutLFPFreq = new System.Windows.Forms.NumericUpDown();
            this.checkBoxHighCutLFP = new System.Windows.Forms.CheckBox();
            this.label12 = new System.Windows.Forms.Label();
            this.numericUpDownLowCutLFPFreq = new System.Windows.Forms.NumericUpDown();
            this.checkBoxLowCutLFP = new System.Windows.Forms.CheckBox();
            this.label13 = new System.Windows.Forms.Label();
            this.numericUpDownLowCutFreq = new System.Windows.Forms.NumericUpDown();
            this.checkBoxLowCut = new System.Windows.Forms.CheckBox();
            this.label4 = new System.Windows.Forms.Label();
            this.checkBoxSubtractPeriodic = new System.Windows.Forms.CheckBox();
            this.comboBoxSelectLineFrequency = new System.Windows.Forms.ComboBox();
            this.trackBarPeriodicMovingAverage = new System.Windows.Forms.TrackBar();
            this.label3 = new System.Windows.Forms.Label();
            this.tabPageVideoTracking = new System.Windows.Forms.TabPage();
            this.label14 = new System.Windows.Forms.Label();
            this.label18 = new System.Windows.Forms.Label();
            this.numericUpDownValueUpperThreshold = new System.Windows.Forms.NumericUpDown();
            this.numericUpDownValueLowThreshold = new System.Windows.Forms.NumericUpDown();
            this.label10 = new System.Windows.Forms.Label();
            this.label11 = new System.Windows.Forms.Label();
            this.numericUpDownSaturationUpperThreshold = new System.Windows.Forms.NumericUpDown();
            this.numericUpDownSaturationLowThreshold = new System.Windows.Forms.NumericUpDown();
            this.label9 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.numericUpDownHueUpperThreshold = new System.Windows.Forms.NumericUpDown();
            this.numericUpDownHueLowThreshold = new System.Windows.Forms.NumericUpDown();
            this.textBoxTrackColor = new System.Windows.Forms.TextBox();
            this.groupBox5 = new System.Windows.Forms.GroupBox();
            this.buttonBrowseLaunchCommand = new System.Windows.Forms.Button();
            this.buttonLaunchNow2 = new System.Windows.Forms.Button();
            this.checkBoxLaunchCommand = new System.Windows.Forms.CheckBox();
            this.buttonBrowseWorkingDirectory2 = new System.Windows.Forms.Button();
            this.label5 = new System.Windows.Forms.Label();
            this.textBoxLaunchCommandDirectory = new System.Windows.Forms.TextBox();
            this.textBoxLaunchProgram = new System.Windows.Forms.TextBox();
            this.toolTipUserHelp = new System.Windows.Forms.ToolTip(this.components);
            this.colorDialog1 = new System.Windows.Forms.ColorDialog();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownFirstBoxID)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownNumOutputs)).BeginInit();
            this.tabControl1.SuspendLayout();
            this.tabPageFoldersAndBoxes.SuspendLayout();
            this.panel2.SuspendLayout();
            this.groupBox3.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.tabPageFilterSettings.SuspendLayout();
            this.groupBox2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownHighCutFreq)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownHighCutLFPFreq)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownLowCutLFPFreq)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownLowCutFreq)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.trackBarPeriodicMovingAverage)).BeginInit();
            this.tabPageVideoTracking.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownValueUpperThreshold)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownValueLowThreshold)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownSaturationUpperThreshold)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownSaturationLowThreshold)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownHueUpperThreshold)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownHueLowThreshold)).BeginInit();
            this.groupBox5.SuspendLayout();
            this.SuspendLayout();
            // 
            // numericUpDownFirstBoxID
            // 
            this.numericUpDownFirstBoxID.Location = new System.Drawing.Point(95, 12);
            this.numericUpDownFirstBoxID.Margin = new System.Windows.Forms.Padding(4);
            this.numericUpDownFirstBoxID.Maximum = new decimal(new int[] { 128, 0, 0, 0 });
            this.numericUpDownFirstBoxID.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.numericUpDownFirstBoxID.Name = "numericUpDownFirstBoxID";
            this.numericUpDownFirstBoxID.Size = new System.Drawing.Size(72, 22);
            this.numericUpDownFirstBoxID.TabIndex = 0;
            this.numericUpDownFirstBoxID.Value = new decimal(new int[] { 1, 0, 0, 0 });
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(175, 15);
            this.label1.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(100, 17);
            this.label1.TabIndex = 2;
            this.label1.Text = "First Station ID";
            // 
            // buttonSaveAndClose
            // 
            this.buttonSaveAndClose.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
            this.buttonSaveAndClose.Location = new System.Drawing.Point(380, 747);
            this.buttonSaveAndClose.Margin = new System.Windows.Forms.Padding(4);
            this.buttonSaveAndClose.Name = "buttonSaveAndClose";
            this.buttonSaveAndClose.Size = new System.Drawing.Size(132, 28);
            this.buttonSaveAndClose.TabIndex = 4;
            this.buttonSaveAndClose.Text = "Save and close";
            this.buttonSaveAndClose.UseVisualStyleBackColor = true;
            this.buttonSaveAndClose.Click += new System.EventHandler(this.buttonOK_Click);
            // 
            // textBoxScriptFolder
            // 
            this.textBoxScriptFolder.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.textBoxScriptFolder.Location = new System.Drawing.Point(176, 298);
            this.textBoxScriptFolder.Margin = new System.Windows.Forms.Padding(4);
            this.textBoxScriptFolder.Name = "textBoxScriptFolder";
            this.textBoxScriptFolder.Size = new System.Drawing.Size(833, 22);
            this.textBoxScriptFolder.TabIndex = 5;
            this.textBoxScriptFolder.KeyDown += new System.Windows.Forms.KeyEventHandler(this.textBoxScriptFolder_KeyDown);
            this.textBoxScriptFolder.Validated += new System.EventHandler(this.textBoxScriptFolder_Validated);
            // 
            // labelScriptFolder
            // 
            this.labelScriptFolder.Location = new System.Drawing.Point(24, 306);
            this.labelScriptFolder.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.labelScriptFolder.Name = "labelScriptFolder";
            this.labelScriptFolder.Size = new System.Drawing.Size(144, 17);
            this.labelScriptFolder.TabIndex = 6;
            this.labelScriptFolder.Text = "Script folder";
            this.labelScriptFolder.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // buttonScriptFolderBrowse
            // 
            this.buttonScriptFolderBrowse.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonScriptFolderBrowse.Location = new System.Drawing.Point(1018, 295);
            this.buttonScriptFolderBrowse.Margin = new System.Windows.Forms.Padding(4);
            this.buttonScriptFolderBrowse.MinimumSize = new System.Drawing.Size(100, 28);
            this.buttonScriptFolderBrowse.Name = "buttonScriptFolderBrowse";
            this.buttonScriptFolderBrowse.Size = new System.Drawing.Size(100, 28);
            this.buttonScriptFolderBrowse.TabIndex = 7;
            this.buttonScriptFolderBrowse.Text = "Browse";
            this.buttonScriptFolderBrowse.UseVisualStyleBackColor = true;
            this.buttonScriptFolderBrowse.Click += new System.EventHandler(this.buttonScriptFolderBrowse_Click);
            // 
            // buttonCancel
            // 
            this.buttonCancel.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
            this.buttonCancel.Location = new System.Drawing.Point(652, 747);
            this.buttonCancel.Margin = new System.Windows.Forms.Padding(4);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(100, 28);
            this.buttonCancel.TabIndex = 8;
            this.buttonCancel.Text = "Close";
            this.buttonCancel.UseVisualStyleBackColor = true;
            this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
            // 
            // labelNumBehaviorOutputs
            // 
            this.labelNumBehaviorOutputs.AutoSize = true;
            this.labelNumBehaviorOutputs.Location = new System.Drawing.Point(103, 210);
            this.labelNumBehaviorOutputs.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.labelNumBehaviorOutputs.Name = "labelNumBehaviorOutputs";
            this.labelNumBehaviorOutputs.Size = new System.Drawing.Size(239, 17);
            this.labelNumBehaviorOutputs.TabIndex = 10;
            this.labelNumBehaviorOutputs.Text = "Behavior outputs per operant station";
            // 
            // numericUpDownNumOutputs
            // 
            this.numericUpDownNumOutputs.Location = new System.Drawing.Point(23, 208);
            this.numericUpDownNumOutputs.Margin = new System.Windows.Forms.Padding(4);
            this.numericUpDownNumOutputs.Maximum = new decimal(new int[] { 256, 0, 0, 0 });
            this.numericUpDownNumOutputs.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.numericUpDownNumOutputs.Name = "numericUpDownNumOutputs";
            this.numericUpDownNumOutputs.Size = new System.Drawing.Size(72, 22);
            this.numericUpDownNumOutputs.TabIndex = 9;
            this.numericUpDownNumOutputs.Value = new decimal(new int[] { 1, 0, 0, 0 });
            // 
            // comboBoxTickMilliseconds
            // 
            this.comboBoxTickMilliseconds.FormattingEnabled = true;
            this.comboBoxTickMilliseconds.Location = new System.Drawing.Point(23, 240);
            this.comboBoxTickMilliseconds.Margin = new System.Windows.Forms.Padding(4);
            this.comboBoxTickMilliseconds.Name = "comboBoxTickMilliseconds";
            this.comboBoxTickMilliseconds.Size = new System.Drawing.Size(71, 24);
            this.comboBoxTickMilliseconds.TabIndex = 11;
            this.comboBoxTickMilliseconds.SelectedIndexChanged += new System.EventHandler(this.comboBoxTicksPerSecond_SelectedIndexChanged);
            // 
            // labelBehavioralTimingResolution
            // 
            this.labelBehavioralTimingResolution.AutoSize = true;
            this.labelBehavioralTimingResolution.Location = new System.Drawing.Point(103, 244);
            this.labelBehavioralTimingResolution.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.labelBehavioralTimingResolution.Name = "labelBehavioralTimingResolution";
            this.labelBehavioralTimingResolution.Size = new System.Drawing.Size(771, 17);
            this.labelBehavioralTimingResolution.TabIndex = 12;
            this.labelBehavioralTimingResolution.Text = "TTL timing resolution (milliseconds). Recommend 10ms. Lower values give more precision, but uses more CPU resources";
            // 
            // textBoxBehDataFolder
            // 
            this.textBoxBehDataFolder.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.textBoxBehDataFolder.Location = new System.Drawing.Point(176, 44);
            this.textBoxBehDataFolder.Margin = new System.Windows.Forms.Padding(4);
            this.textBoxBehDataFolder.Name = "textBoxBehDataFolder";
            this.textBoxBehDataFolder.Size = new System.Drawing.Size(833, 22);
            this.textBoxBehDataFolder.TabIndex = 13;
            this.textBoxBehDataFolder.TextChanged += new System.EventHandler(this.textBoxBehDataFolder_TextChanged);
            // 
            // buttonBrowseBehaviorFolder
            // 
            this.buttonBrowseBehaviorFolder.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonBrowseBehaviorFolder.Location = new System.Drawing.Point(1018, 42);
            this.buttonBrowseBehaviorFolder.Margin = new System.Windows.Forms.Padding(4);
            this.buttonBrowseBehaviorFolder.MinimumSize = new System.Drawing.Size(100, 28);
            this.buttonBrowseBehaviorFolder.Name = "buttonBrowseBehaviorFolder";
            this.buttonBrowseBehaviorFolder.Size = new System.Drawing.Size(100, 28);
            this.buttonBrowseBehaviorFolder.TabIndex = 14;
            this.buttonBrowseBehaviorFolder.Text = "Browse";
            this.buttonBrowseBehaviorFolder.UseVisualStyleBackColor = true;
            this.buttonBrowseBehaviorFolder.Click += new System.EventHandler(this.buttonBrowseBehaviorFolder_Click);
            // 
            // label6
            // 
            this.label6.Location = new System.Drawing.Point(7, 48);
            this.label6.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(160, 22);
            this.label6.TabIndex = 15;
            this.label6.Text = "Session log folder";
            this.label6.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // checkBoxLevelVsToggle
            // 
            this.checkBoxLevelVsToggle.AutoSize = true;
            this.checkBoxLevelVsToggle.Location = new System.Drawing.Point(80, 273);
            this.checkBoxLevelVsToggle.Margin = new System.Windows.Forms.Padding(4);
            this.checkBoxLevelVsToggle.Name = "checkBoxLevelVsToggle";
            this.checkBoxLevelVsToggle.Size = new System.Drawing.Size(553, 21);
            this.checkBoxLevelVsToggle.TabIndex = 16;
            this.checkBoxLevelVsToggle.Text = "Respond to input Level instead of Toggle (this is superseded by RL and RT inputs)";
            this.checkBoxLevelVsToggle.UseVisualStyleBackColor = true;
            // 
            // buttonApply
            // 
            this.buttonApply.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
            this.buttonApply.Location = new System.Drawing.Point(529, 747);
            this.buttonApply.Margin = new System.Windows.Forms.Padding(4);
            this.buttonApply.Name = "buttonApply";
            this.buttonApply.Size = new System.Drawing.Size(100, 28);
            this.buttonApply.TabIndex = 21;
            this.buttonApply.Text = "Apply";
            this.buttonApply.UseVisualStyleBackColor = true;
            this.buttonApply.Click += new System.EventHandler(this.buttonApply_Click);
            // 
            // tabControl1
            // 
            this.tabControl1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.tabControl1.Controls.Add(this.tabPageFoldersAndBoxes);
            this.tabControl1.Controls.Add(this.tabPageFilterSettings);
            this.tabControl1.Controls.Add(this.tabPageVideoTracking);
            this.tabControl1.Location = new System.Drawing.Point(16, 15);
            this.tabControl1.Margin = new System.Windows.Forms.Padding(4);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new System.Drawing.Size(1149, 725);
            this.tabControl1.TabIndex = 22;
            this.tabControl1.SelectedIndexChanged += new System.EventHandler(this.tabControl1_SelectedIndexChanged);
            // 
            // tabPageFoldersAndBoxes
            // 
            this.tabPageFoldersAndBoxes.Controls.Add(this.panel2);
            this.tabPageFoldersAndBoxes.Location = new System.Drawing.Point(4, 25);
            this.tabPageFoldersAndBoxes.Margin = new System.Windows.Forms.Padding(4);
            this.tabPageFoldersAndBoxes.Name = "tabPageFoldersAndBoxes";
            this.tabPageFoldersAndBoxes.Padding = new System.Windows.Forms.Padding(4);
            this.tabPageFoldersAndBoxes.Size = new System.Drawing.Size(1141, 696);
            this.tabPageFoldersAndBoxes.TabIndex = 0;
            this.tabPageFoldersAndBoxes.Text = "Basic settings";
            this.tabPageFoldersAndBoxes.UseVisualStyleBackColor = true;
            // 
            // panel2
            // 
            this.panel2.AutoScroll = true;
            this.panel2.Controls.Add(this.label19);
            this.panel2.Controls.Add(this.textBoxMedPC);
            this.panel2.Controls.Add(this.checkBoxInvertedInputs);
            this.panel2.Controls.Add(this.groupBox3);
            this.panel2.Controls.Add(this.groupBox1);
            this.panel2.Controls.Add(this.checkBoxUseMpcNumBoxes);
            this.panel2.Controls.Add(this.buttonRestoreFirstRunStatus);
            this.panel2.Controls.Add(this.numericUpDownFirstBoxID);
            this.panel2.Controls.Add(this.buttonBrowseTotalRecordFolder);
            this.panel2.Controls.Add(this.label1);
            this.panel2.Controls.Add(this.label16);
            this.panel2.Controls.Add(this.textBoxTotalRecordFolder);
            this.panel2.Controls.Add(this.buttonBrowseEphysFolder);
            this.panel2.Controls.Add(this.textBoxScriptFolder);
            this.panel2.Controls.Add(this.label15);
            this.panel2.Controls.Add(this.labelScriptFolder);
            this.panel2.Controls.Add(this.textBoxEphysFolder);
            this.panel2.Controls.Add(this.numericUpDownNumOutputs);
            this.panel2.Controls.Add(this.buttonScriptFolderBrowse);
            this.panel2.Controls.Add(this.comboBoxTickMilliseconds);
            this.panel2.Controls.Add(this.buttonBrowseBehaviorFolder);
            this.panel2.Controls.Add(this.textBoxBehDataFolder);
            this.panel2.Controls.Add(this.labelBehavioralTimingResolution);
            this.panel2.Controls.Add(this.checkBoxLevelVsToggle);
            this.panel2.Controls.Add(this.labelNumBehaviorOutputs);
            this.panel2.Controls.Add(this.label6);
            this.panel2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel2.Location = new System.Drawing.Point(4, 4);
            this.panel2.Margin = new System.Windows.Forms.Padding(4);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(1133, 688);
            this.panel2.TabIndex = 24;
            // 
            // label19
            // 
            this.label19.Location = new System.Drawing.Point(23, 334);
            this.label19.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label19.Name = "label19";
            this.label19.Size = new System.Drawing.Size(144, 17);
            this.label19.TabIndex = 33;
            this.label19.Text = "MedPC folder";
            this.label19.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // textBoxMedPC
            // 
            this.textBoxMedPC.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.textBoxMedPC.Location = new System.Drawing.Point(176, 330);
            this.textBoxMedPC.Margin = new System.Windows.Forms.Padding(4);
            this.textBoxMedPC.Name = "textBoxMedPC";
            this.textBoxMedPC.ReadOnly = true;
            this.textBoxMedPC.Size = new System.Drawing.Size(833, 22);
            this.textBoxMedPC.TabIndex = 32;
            // 
            // checkBoxInvertedInputs
            // 
            this.checkBoxInvertedInputs.AutoSize = true;
            this.checkBoxInvertedInputs.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.checkBoxInvertedInputs.Location = new System.Drawing.Point(48, 144);
            this.checkBoxInvertedInputs.Margin = new System.Windows.Forms.Padding(4);
            this.checkBoxInvertedInputs.Name = "checkBoxInvertedInputs";
            this.checkBoxInvertedInputs.Size = new System.Drawing.Size(260, 21);
            this.checkBoxInvertedInputs.TabIndex = 31;
            this.checkBoxInvertedInputs.Text = "Inverted Electrophysiological Inputs?";
            this.checkBoxInvertedInputs.UseVisualStyleBackColor = true;
            this.checkBoxInvertedInputs.CheckedChanged += new System.EventHandler(this.checkBoxInvertedInputs_CheckedChanged);
            // 
            // groupBox3
            // 
            this.groupBox3.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBox3.Controls.Add(this.buttonChooseTestWaveformFile);
            this.groupBox3.Controls.Add(this.textBoxTestWaveformFilename);
            this.groupBox3.Controls.Add(this.radioButtonUseFile);
            this.groupBox3.Controls.Add(this.radioButtonUseSinusoid);
            this.groupBox3.Location = new System.Drawing.Point(19, 550);
            this.groupBox3.Margin = new System.Windows.Forms.Padding(4);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Padding = new System.Windows.Forms.Padding(4);
            this.groupBox3.Size = new System.Drawing.Size(1103, 81);
            this.groupBox3.TabIndex = 30;
            this.groupBox3.TabStop = false;
            this.groupBox3.Text = "Waveform for self-test/simulation";
            // 
            // buttonChooseTestWaveformFile
            // 
            this.buttonChooseTestWaveformFile.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonChooseTestWaveformFile.Location = new System.Drawing.Point(990, 47);
            this.buttonChooseTestWaveformFile.Margin = new System.Windows.Forms.Padding(4);
            this.buttonChooseTestWaveformFile.MinimumSize = new System.Drawing.Size(100, 28);
            this.buttonChooseTestWaveformFile.Name = "buttonChooseTestWaveformFile";
            this.buttonChooseTestWaveformFile.Size = new System.Drawing.Size(100, 28);
            this.buttonChooseTestWaveformFile.TabIndex = 28;
            this.buttonChooseTestWaveformFile.Text = "Browse";
            this.buttonChooseTestWaveformFile.UseVisualStyleBackColor = true;
            this.buttonChooseTestWaveformFile.Click += new System.EventHandler(this.buttonChooseTestWaveformFile_Click);
            // 
            // textBoxTestWaveformFilename
            // 
            this.textBoxTestWaveformFilename.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.textBoxTestWaveformFilename.Location = new System.Drawing.Point(141, 49);
            this.textBoxTestWaveformFilename.Margin = new System.Windows.Forms.Padding(4);
            this.textBoxTestWaveformFilename.Name = "textBoxTestWaveformFilename";
            this.textBoxTestWaveformFilename.Size = new System.Drawing.Size(839, 22);
            this.textBoxTestWaveformFilename.TabIndex = 27;
            this.textBoxTestWaveformFilename.TextChanged += new System.EventHandler(this.textBoxTestWaveformFilename_TextChanged);
            // 
            // radioButtonUseFile
            // 
            this.radioButtonUseFile.AutoSize = true;
            this.radioButtonUseFile.Checked = true;
            this.radioButtonUseFile.Location = new System.Drawing.Point(20, 53);
            this.radioButtonUseFile.Margin = new System.Windows.Forms.Padding(4);
            this.radioButtonUseFile.Name = "radioButtonUseFile";
            this.radioButtonUseFile.Size = new System.Drawing.Size(80, 21);
            this.radioButtonUseFile.TabIndex = 1;
            this.radioButtonUseFile.TabStop = true;
            this.radioButtonUseFile.Text = "Use file:";
            this.radioButtonUseFile.UseVisualStyleBackColor = true;
            this.radioButtonUseFile.CheckedChanged += new System.EventHandler(this.radioButtonUseFile_CheckedChanged);
            // 
            // radioButtonUseSinusoid
            // 
            this.radioButtonUseSinusoid.AutoSize = true;
            this.radioButtonUseSinusoid.Location = new System.Drawing.Point(20, 25);
            this.radioButtonUseSinusoid.Margin = new System.Windows.Forms.Padding(4);
            this.radioButtonUseSinusoid.Name = "radioButtonUseSinusoid";
            this.radioButtonUseSinusoid.Size = new System.Drawing.Size(146, 21);
            this.radioButtonUseSinusoid.TabIndex = 0;
            this.radioButtonUseSinusoid.Text = "Use 1kHz sinusoid";
            this.radioButtonUseSinusoid.UseVisualStyleBackColor = true;
            this.radioButtonUseSinusoid.CheckedChanged += new System.EventHandler(this.radioButtonUseSinusoid_CheckedChanged);
            // 
            // groupBox1
            // 
            this.groupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBox1.Controls.Add(this.radioButtonStartupConfigUseFile);
            this.groupBox1.Controls.Add(this.radioButtonStartupConfigUseDefault);
            this.groupBox1.Controls.Add(this.radioButtonStartupConfigUsePrevious);
            this.groupBox1.Controls.Add(this.buttonBrowseConfig);
            this.groupBox1.Controls.Add(this.textBoxConfigFile);
            this.groupBox1.Controls.Add(this.label8);
            this.groupBox1.Location = new System.Drawing.Point(19, 396);
            this.groupBox1.Margin = new System.Windows.Forms.Padding(4);
            this.groupBox1.MinimumSize = new System.Drawing.Size(400, 123);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Padding = new System.Windows.Forms.Padding(4);
            this.groupBox1.Size = new System.Drawing.Size(1103, 130);
            this.groupBox1.TabIndex = 27;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Ephys configuration file";
            // 
            // radioButtonStartupConfigUseFile
            // 
            this.radioButtonStartupConfigUseFile.AutoSize = true;
            this.radioButtonStartupConfigUseFile.Location = new System.Drawing.Point(8, 89);
            this.radioButtonStartupConfigUseFile.Margin = new System.Windows.Forms.Padding(4);
            this.radioButtonStartupConfigUseFile.Name = "radioButtonStartupConfigUseFile";
            this.radioButtonStartupConfigUseFile.Size = new System.Drawing.Size(301, 21);
            this.radioButtonStartupConfigUseFile.TabIndex = 29;
            this.radioButtonStartupConfigUseFile.TabStop = true;
            this.radioButtonStartupConfigUseFile.Text = "On startup, load configuration from this file:";
            this.radioButtonStartupConfigUseFile.UseVisualStyleBackColor = true;
            this.radioButtonStartupConfigUseFile.CheckedChanged += new System.EventHandler(this.radioButtonStartupConfigUseFile_CheckedChanged);
            // 
            // radioButtonStartupConfigUseDefault
            // 
            this.radioButtonStartupConfigUseDefault.AutoSize = true;
            this.radioButtonStartupConfigUseDefault.Location = new System.Drawing.Point(8, 59);
            this.radioButtonStartupConfigUseDefault.Margin = new System.Windows.Forms.Padding(4);
            this.radioButtonStartupConfigUseDefault.Name = "radioButtonStartupConfigUseDefault";
            this.radioButtonStartupConfigUseDefault.Size = new System.Drawing.Size(338, 21);
            this.radioButtonStartupConfigUseDefault.TabIndex = 28;
            this.radioButtonStartupConfigUseDefault.TabStop = true;
            this.radioButtonStartupConfigUseDefault.Text = "On startup, use default acquisition configurations";
            this.radioButtonStartupConfigUseDefault.UseVisualStyleBackColor = true;
            this.radioButtonStartupConfigUseDefault.CheckedChanged += new System.EventHandler(this.radioButtonStartupConfigUseDefault_CheckedChanged);
            // 
            // radioButtonStartupConfigUsePrevious
            // 
            this.radioButtonStartupConfigUsePrevious.AutoSize = true;
            this.radioButtonStartupConfigUsePrevious.Location = new System.Drawing.Point(8, 31);
            this.radioButtonStartupConfigUsePrevious.Margin = new System.Windows.Forms.Padding(4);
            this.radioButtonStartupConfigUsePrevious.Name = "radioButtonStartupConfigUsePrevious";
            this.radioButtonStartupConfigUsePrevious.Size = new System.Drawing.Size(346, 21);
            this.radioButtonStartupConfigUsePrevious.TabIndex = 27;
            this.radioButtonStartupConfigUsePrevious.TabStop = true;
            this.radioButtonStartupConfigUsePrevious.Text = "On startup, load previous acquisition configuration";
            this.radioButtonStartupConfigUsePrevious.UseVisualStyleBackColor = true;
            this.radioButtonStartupConfigUsePrevious.CheckedChanged += new System.EventHandler(this.radioButtonStartupConfigUsePrevious_CheckedChanged);
            // 
            // buttonBrowseConfig
            // 
            this.buttonBrowseConfig.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonBrowseConfig.Location = new System.Drawing.Point(991, 82);
            this.buttonBrowseConfig.Margin = new System.Windows.Forms.Padding(4);
            this.buttonBrowseConfig.MinimumSize = new System.Drawing.Size(100, 28);
            this.buttonBrowseConfig.Name = "buttonBrowseConfig";
            this.buttonBrowseConfig.Size = new System.Drawing.Size(100, 28);
            this.buttonBrowseConfig.TabIndex = 26;
            this.buttonBrowseConfig.Text = "Browse";
            this.buttonBrowseConfig.UseVisualStyleBackColor = true;
            this.buttonBrowseConfig.Click += new System.EventHandler(this.buttonBrowseConfig_Click);
            // 
            // textBoxConfigFile
            // 
            this.textBoxConfigFile.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.textBoxConfigFile.Location = new System.Drawing.Point(316, 85);
            this.textBoxConfigFile.Margin = new System.Windows.Forms.Padding(4);
            this.textBoxConfigFile.Name = "textBoxConfigFile";
            this.textBoxConfigFile.Size = new System.Drawing.Size(666, 22);
            this.textBoxConfigFile.TabIndex = 24;
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Location = new System.Drawing.Point(105, 36);
            this.label8.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(0, 17);
            this.label8.TabIndex = 14;
            // 
            // checkBoxUseMpcNumBoxes
            // 
            this.checkBoxUseMpcNumBoxes.AutoSize = true;
            this.checkBoxUseMpcNumBoxes.Location = new System.Drawing.Point(48, 172);
            this.checkBoxUseMpcNumBoxes.Margin = new System.Windows.Forms.Padding(4);
            this.checkBoxUseMpcNumBoxes.Name = "checkBoxUseMpcNumBoxes";
            this.checkBoxUseMpcNumBoxes.Size = new System.Drawing.Size(403, 21);
            this.checkBoxUseMpcNumBoxes.TabIndex = 24;
            this.checkBoxUseMpcNumBoxes.Text = "Determine # of chambers by reading Med PC configuration.";
            this.checkBoxUseMpcNumBoxes.UseVisualStyleBackColor = true;
            this.checkBoxUseMpcNumBoxes.Visible = false;
            // 
            // buttonRestoreFirstRunStatus
            // 
            this.buttonRestoreFirstRunStatus.Location = new System.Drawing.Point(781, 172);
            this.buttonRestoreFirstRunStatus.Margin = new System.Windows.Forms.Padding(4);
            this.buttonRestoreFirstRunStatus.Name = "buttonRestoreFirstRunStatus";
            this.buttonRestoreFirstRunStatus.Size = new System.Drawing.Size(195, 59);
            this.buttonRestoreFirstRunStatus.TabIndex = 23;
            this.buttonRestoreFirstRunStatus.Text = "Delete configuration and restore first-run status";
            this.buttonRestoreFirstRunStatus.UseVisualStyleBackColor = true;
            this.buttonRestoreFirstRunStatus.Click += new System.EventHandler(this.buttonRestoreFirstRunStatus_Click);
            // 
            // buttonBrowseTotalRecordFolder
            // 
            this.buttonBrowseTotalRecordFolder.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonBrowseTotalRecordFolder.Location = new System.Drawing.Point(1018, 110);
            this.buttonBrowseTotalRecordFolder.Margin = new System.Windows.Forms.Padding(4);
            this.buttonBrowseTotalRecordFolder.Name = "buttonBrowseTotalRecordFolder";
            this.buttonBrowseTotalRecordFolder.Size = new System.Drawing.Size(100, 28);
            this.buttonBrowseTotalRecordFolder.TabIndex = 21;
            this.buttonBrowseTotalRecordFolder.Text = "Browse";
            this.buttonBrowseTotalRecordFolder.UseVisualStyleBackColor = true;
            this.buttonBrowseTotalRecordFolder.Click += new System.EventHandler(this.buttonBrowseTotalRecordFolder_Click);
            // 
            // label16
            // 
            this.label16.Location = new System.Drawing.Point(8, 116);
            this.label16.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label16.Name = "label16";
            this.label16.Size = new System.Drawing.Size(159, 21);
            this.label16.TabIndex = 22;
            this.label16.Text = "Raw samples data folder";
            this.label16.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // textBoxTotalRecordFolder
            // 
            this.textBoxTotalRecordFolder.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.textBoxTotalRecordFolder.Location = new System.Drawing.Point(176, 112);
            this.textBoxTotalRecordFolder.Margin = new System.Windows.Forms.Padding(4);
            this.textBoxTotalRecordFolder.Name = "textBoxTotalRecordFolder";
            this.textBoxTotalRecordFolder.Size = new System.Drawing.Size(833, 22);
            this.textBoxTotalRecordFolder.TabIndex = 20;
            this.textBoxTotalRecordFolder.TextChanged += new System.EventHandler(this.textBoxTotalRecordFolder_TextChanged);
            // 
            // buttonBrowseEphysFolder
            // 
            this.buttonBrowseEphysFolder.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonBrowseEphysFolder.Location = new System.Drawing.Point(1018, 74);
            this.buttonBrowseEphysFolder.Margin = new System.Windows.Forms.Padding(4);
            this.buttonBrowseEphysFolder.Name = "buttonBrowseEphysFolder";
            this.buttonBrowseEphysFolder.Size = new System.Drawing.Size(100, 28);
            this.buttonBrowseEphysFolder.TabIndex = 18;
            this.buttonBrowseEphysFolder.Text = "Browse";
            this.buttonBrowseEphysFolder.UseVisualStyleBackColor = true;
            this.buttonBrowseEphysFolder.Click += new System.EventHandler(this.buttonBrowseEphysFolder_Click);
            // 
            // label15
            // 
            this.label15.Location = new System.Drawing.Point(11, 80);
            this.label15.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label15.Name = "label15";
            this.label15.Size = new System.Drawing.Size(157, 21);
            this.label15.TabIndex = 19;
            this.label15.Text = "Ephys data folder";
            this.label15.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // textBoxEphysFolder
            // 
            this.textBoxEphysFolder.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.textBoxEphysFolder.Location = new System.Drawing.Point(176, 76);
            this.textBoxEphysFolder.Margin = new System.Windows.Forms.Padding(4);
            this.textBoxEphysFolder.Name = "textBoxEphysFolder";
            this.textBoxEphysFolder.Size = new System.Drawing.Size(833, 22);
            this.textBoxEphysFolder.TabIndex = 17;
            this.textBoxEphysFolder.TextChanged += new System.EventHandler(this.textBoxEphysFolder_TextChanged);
            // 
            // tabPageFilterSettings
            // 
            this.tabPageFilterSettings.Controls.Add(this.groupBox2);
            this.tabPageFilterSettings.Controls.Add(this.label4);
            this.tabPageFilterSettings.Controls.Add(this.checkBoxSubtractPeriodic);
            this.tabPageFilterSettings.Controls.Add(this.comboBoxSelectLineFrequency);
            this.tabPageFilterSettings.Controls.Add(this.trackBarPeriodicMovingAverage);
            this.tabPageFilterSettings.Controls.Add(this.label3);
            this.tabPageFilterSettings.Location = new System.Drawing.Point(4, 25);
            this.tabPageFilterSettings.Margin = new System.Windows.Forms.Padding(4);
            this.tabPageFilterSettings.Name = "tabPageFilterSettings";
            this.tabPageFilterSettings.Size = new System.Drawing.Size(1141, 696);
            this.tabPageFilterSettings.TabIndex = 3;
            this.tabPageFilterSettings.Text = "Filter settings";
            this.tabPageFilterSettings.UseVisualStyleBackColor = true;
            // 
            // groupBox2
            // 
            this.groupBox2.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBox2.Controls.Add(this.buttonCloseFilters);
            this.groupBox2.Controls.Add(this.buttonApplyFilterAllBoxes);
            this.groupBox2.Controls.Add(this.buttonApplyFilterCurrentChannel);
            this.groupBox2.Controls.Add(this.buttonApplyFilterCurrentBox);
            this.groupBox2.Controls.Add(this.labelFilterSettingsTitle);
            this.groupBox2.Controls.Add(this.buttonResetDefaults);
            this.groupBox2.Controls.Add(this.label17);
            this.groupBox2.Controls.Add(this.numericUpDownHighCutFreq);
            this.groupBox2.Controls.Add(this.checkBoxHighCut);
            this.groupBox2.Controls.Add(this.label7);
            this.groupBox2.Controls.Add(this.numericUpDownHighCutLFPFreq);
            this.groupBox2.Controls.Add(this.checkBoxHighCutLFP);
            this.groupBox2.Controls.Add(this.label12);
            this.groupBox2.Controls.Add(this.numericUpDownLowCutLFPFreq);
            this.groupBox2.Controls.Add(this.checkBoxLowCutLFP);
            this.groupBox2.Controls.Add(this.label13);
            this.groupBox2.Controls.Add(this.numericUpDownLowCutFreq);
            this.groupBox2.Controls.Add(this.checkBoxLowCut);
            this.groupBox2.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.groupBox2.Location = new System.Drawing.Point(20, 17);
            this.groupBox2.Margin = new System.Windows.Forms.Padding(4);
            this.groupBox2.MinimumSize = new System.Drawing.Size(400, 220);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Padding = new System.Windows.Forms.Padding(4);
            this.groupBox2.Size = new System.Drawing.Size(969, 304);
            this.groupBox2.TabIndex = 28;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Filter settings for currently selected channel";
            // 
            // buttonCloseFilters
            // 
            this.buttonCloseFilters.Anchor = System.Windows.Forms.AnchorStyles.Bottom;
            this.buttonCloseFilters.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.buttonCloseFilters.Location = new System.Drawing.Point(423, 270);
            this.buttonCloseFilters.Margin = new System.Windows.Forms.Padding(4);
            this.buttonCloseFilters.Name = "buttonCloseFilters";
            this.buttonCloseFilters.Size = new System.Drawing.Size(100, 27);
            this.buttonCloseFilters.TabIndex = 32;
            this.buttonCloseFilters.Text = "Close";
            this.buttonCloseFilters.UseVisualStyleBackColor = true;
            this.buttonCloseFilters.Click += new System.EventHandler(this.buttonCloseFilters_Click);
            // 
            // buttonApplyFilterAllBoxes
            // 
            this.buttonApplyFilterAllBoxes.Anchor = System.Windows.Forms.AnchorStyles.Top;
            this.buttonApplyFilterAllBoxes.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.buttonApplyFilterAllBoxes.Location = new System.Drawing.Point(91, 228);
            this.buttonApplyFilterAllBoxes.Margin = new System.Windows.Forms.Padding(4);
            this.buttonApplyFilterAllBoxes.Name = "buttonApplyFilterAllBoxes";
            this.buttonApplyFilterAllBoxes.Size = new System.Drawing.Size(240, 27);
            this.buttonApplyFilterAllBoxes.TabIndex = 31;
            this.buttonApplyFilterAllBoxes.Text = "Apply to all channels in all boxes";
            this.buttonApplyFilterAllBoxes.UseVisualStyleBackColor = true;
            this.buttonApplyFilterAllBoxes.Click += new System.EventHandler(this.buttonApplyFilterAllBoxes_Click);
            // 
            // buttonApplyFilterCurrentChannel
            // 
            this.buttonApplyFilterCurrentChannel.Anchor = System.Windows.Forms.AnchorStyles.Top;
            this.buttonApplyFilterCurrentChannel.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.buttonApplyFilterCurrentChannel.Location = new System.Drawing.Point(609, 228);
            this.buttonApplyFilterCurrentChannel.Margin = new System.Windows.Forms.Padding(4);
            this.buttonApplyFilterCurrentChannel.Name = "buttonApplyFilterCurrentChannel";
            this.buttonApplyFilterCurrentChannel.Size = new System.Drawing.Size(253, 27);
            this.buttonApplyFilterCurrentChannel.TabIndex = 30;
            this.buttonApplyFilterCurrentChannel.Text = "Apply to current channel, box";
            this.buttonApplyFilterCurrentChannel.UseVisualStyleBackColor = true;
            this.buttonApplyFilterCurrentChannel.Click += new System.EventHandler(this.buttonApplyFilterCurrentChannel_Click);
            // 
            // buttonApplyFilterCurrentBox
            // 
            this.buttonApplyFilterCurrentBox.Anchor = System.Windows.Forms.AnchorStyles.Top;
            this.buttonApplyFilterCurrentBox.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.buttonApplyFilterCurrentBox.Location = new System.Drawing.Point(340, 228);
            this.buttonApplyFilterCurrentBox.Margin = new System.Windows.Forms.Padding(4);
            this.buttonApplyFilterCurrentBox.Name = "buttonApplyFilterCurrentBox";
            this.buttonApplyFilterCurrentBox.Size = new System.Drawing.Size(255, 27);
            this.buttonApplyFilterCurrentBox.TabIndex = 29;
            this.buttonApplyFilterCurrentBox.Text = "Apply to all channels in current box";
            this.buttonApplyFilterCurrentBox.UseVisualStyleBackColor = true;
            this.buttonApplyFilterCurrentBox.Click += new System.EventHandler(this.buttonApplyFilterCurrentBox_Click);
            // 
            // labelFilterSettingsTitle
            // 
            this.labelFilterSettingsTitle.AutoSize = true;
            this.labelFilterSettingsTitle.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.labelFilterSettingsTitle.Location = new System.Drawing.Point(269, 37);
            this.labelFilterSettingsTitle.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.labelFilterSettingsTitle.Name = "labelFilterSettingsTitle";
            this.labelFilterSettingsTitle.Size = new System.Drawing.Size(408, 17);
            this.labelFilterSettingsTitle.TabIndex = 30;
            this.labelFilterSettingsTitle.Text = "Showing filter settings for box (N/A) and channel (N/A):";
            // 
            // buttonResetDefaults
            // 
            this.buttonResetDefaults.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonResetDefaults.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.buttonResetDefaults.Location = new System.Drawing.Point(767, 80);
            this.buttonResetDefaults.Margin = new System.Windows.Forms.Padding(4);
            this.buttonResetDefaults.Name = "buttonResetDefaults";
            this.buttonResetDefaults.Size = new System.Drawing.Size(165, 49);
            this.buttonResetDefaults.TabIndex = 29;
            this.buttonResetDefaults.Text = "Restore default gain, filter settings";
            this.buttonResetDefaults.UseVisualStyleBackColor = true;
            this.buttonResetDefaults.Click += new System.EventHandler(this.buttonResetDefaults_Click);
            // 
            // label17
            // 
            this.label17.AutoSize = true;
            this.label17.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label17.Location = new System.Drawing.Point(455, 108);
            this.label17.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label17.Name = "label17";
            this.label17.Size = new System.Drawing.Size(143, 17);
            this.label17.TabIndex = 12;
            this.label17.Text = "Cutoff frequency (Hz)";
            // 
            // numericUpDownHighCutFreq
            // 
            this.numericUpDownHighCutFreq.Increment = new decimal(new int[] { 10, 0, 0, 0 });
            this.numericUpDownHighCutFreq.Location = new System.Drawing.Point(360, 105);
            this.numericUpDownHighCutFreq.Margin = new System.Windows.Forms.Padding(4);
            this.numericUpDownHighCutFreq.Maximum = new decimal(new int[] { 100000, 0, 0, 0 });
            this.numericUpDownHighCutFreq.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.numericUpDownHighCutFreq.Name = "numericUpDownHighCutFreq";
            this.numericUpDownHighCutFreq.Size = new System.Drawing.Size(87, 23);
            this.numericUpDownHighCutFreq.TabIndex = 11;
            this.numericUpDownHighCutFreq.Value = new decimal(new int[] { 1, 0, 0, 0 });
            // 
            // checkBoxHighCut
            // 
            this.checkBoxHighCut.AutoSize = true;
            this.checkBoxHighCut.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.checkBoxHighCut.Location = new System.Drawing.Point(20, 108);
            this.checkBoxHighCut.Margin = new System.Windows.Forms.Padding(4);
            this.checkBoxHighCut.Name = "checkBoxHighCut";
            this.checkBoxHighCut.Size = new System.Drawing.Size(316, 21);
            this.checkBoxHighCut.TabIndex = 10;
            this.checkBoxHighCut.Text = "Attenuate high frequencies? (spike channels)";
            this.checkBoxHighCut.UseVisualStyleBackColor = true;
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label7.Location = new System.Drawing.Point(455, 172);
            this.label7.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(143, 17);
            this.label7.TabIndex = 8;
            this.label7.Text = "Cutoff frequency (Hz)";
            // 
            // numericUpDownHighCutLFPFreq
            // 
            this.numericUpDownHighCutLFPFreq.Increment = new decimal(new int[] { 10, 0, 0, 0 });
            this.numericUpDownHighCutLFPFreq.Location = new System.Drawing.Point(360, 169);
            this.numericUpDownHighCutLFPFreq.Margin = new System.Windows.Forms.Padding(4);
            this.numericUpDownHighCutLFPFreq.Maximum = new decimal(new int[] { 100000, 0, 0, 0 });
            this.numericUpDownHighCutLFPFreq.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.numericUpDownHighCutLFPFreq.Name = "numericUpDownHighCutLFPFreq";
            this.numericUpDownHighCutLFPFreq.Size = new System.Drawing.Size(87, 23);
            this.numericUpDownHighCutLFPFreq.TabIndex = 7;
            this.numericUpDownHighCutLFPFreq.Value = new decimal(new int[] { 1, 0, 0, 0 });
            // 
            // checkBoxHighCutLFP
            // 
            this.checkBoxHighCutLFP.AutoSize = true;
            this.checkBoxHighCutLFP.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.checkBoxHighCutLFP.Location = new System.Drawing.Point(20, 172);
            this.checkBoxHighCutLFP.Margin = new System.Windows.Forms.Padding(4);
            this.checkBoxHighCutLFP.Name = "checkBoxHighCutLFP";
            this.checkBoxHighCutLFP.Size = new System.Drawing.Size(308, 21);
            this.checkBoxHighCutLFP.TabIndex = 6;
            this.checkBoxHighCutLFP.Text = "Attenuate high frequencies? (LFP channels)";
            this.checkBoxHighCutLFP.UseVisualStyleBackColor = true;
            // 
            // label12
            // 
            this.label12.AutoSize = true;
            this.label12.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label12.Location = new System.Drawing.Point(455, 140);
            this.label12.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label12.Name = "label12";
            this.label12.Size = new System.Drawing.Size(143, 17);
            this.label12.TabIndex = 5;
            this.label12.Text = "Cutoff frequency (Hz)";
            // 
            // numericUpDownLowCutLFPFreq
            // 
            this.numericUpDownLowCutLFPFreq.DecimalPlaces = 1;
            this.numericUpDownLowCutLFPFreq.Increment = new decimal(new int[] { 10, 0, 0, 0 });
            this.numericUpDownLowCutLFPFreq.Location = new System.Drawing.Point(360, 137);
            this.numericUpDownLowCutLFPFreq.Margin = new System.Windows.Forms.Padding(4);
            this.numericUpDownLowCutLFPFreq.Maximum = new decimal(new int[] { 100000, 0, 0, 0 });
            this.numericUpDownLowCutLFPFreq.Minimum = new decimal(new int[] { 0, 0, 0, 65536 });
            this.numericUpDownLowCutLFPFreq.Name = "numericUpDownLowCutLFPFreq";
            this.numericUpDownLowCutLFPFreq.Size = new System.Drawing.Size(87, 23);
            this.numericUpDownLowCutLFPFreq.TabIndex = 4;
            this.numericUpDownLowCutLFPFreq.Value = new decimal(new int[] { 1, 0, 0, 0 });
            // 
            // checkBoxLowCutLFP
            // 
            this.checkBoxLowCutLFP.AutoSize = true;
            this.checkBoxLowCutLFP.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.checkBoxLowCutLFP.Location = new System.Drawing.Point(20, 140);
            this.checkBoxLowCutLFP.Margin = new System.Windows.Forms.Padding(4);
            this.checkBoxLowCutLFP.Name = "checkBoxLowCutLFP";
            this.checkBoxLowCutLFP.Size = new System.Drawing.Size(301, 21);
            this.checkBoxLowCutLFP.TabIndex = 3;
            this.checkBoxLowCutLFP.Text = "Attenuate low frequencies? (LFP channels)";
            this.checkBoxLowCutLFP.UseVisualStyleBackColor = true;
            // 
            // label13
            // 
            this.label13.AutoSize = true;
            this.label13.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label13.Location = new System.Drawing.Point(455, 76);
            this.label13.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label13.Name = "label13";
            this.label13.Size = new System.Drawing.Size(143, 17);
            this.label13.TabIndex = 2;
            this.label13.Text = "Cutoff frequency (Hz)";
            // 
            // numericUpDownLowCutFreq
            // 
            this.numericUpDownLowCutFreq.DecimalPlaces = 1;
            this.numericUpDownLowCutFreq.Increment = new decimal(new int[] { 10, 0, 0, 0 });
            this.numericUpDownLowCutFreq.Location = new System.Drawing.Point(360, 73);
            this.numericUpDownLowCutFreq.Margin = new System.Windows.Forms.Padding(4);
            this.numericUpDownLowCutFreq.Maximum = new decimal(new int[] { 100000, 0, 0, 0 });
            this.numericUpDownLowCutFreq.Minimum = new decimal(new int[] { 1, 0, 0, 65536 });
            this.numericUpDownLowCutFreq.Name = "numericUpDownLowCutFreq";
            this.numericUpDownLowCutFreq.Size = new System.Drawing.Size(87, 23);
            this.numericUpDownLowCutFreq.TabIndex = 1;
            this.numericUpDownLowCutFreq.Value = new decimal(new int[] { 1, 0, 0, 0 });
            // 
            // checkBoxLowCut
            // 
            this.checkBoxLowCut.AutoSize = true;
            this.checkBoxLowCut.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.checkBoxLowCut.Location = new System.Drawing.Point(20, 76);
            this.checkBoxLowCut.Margin = new System.Windows.Forms.Padding(4);
            this.checkBoxLowCut.Name = "checkBoxLowCut";
            this.checkBoxLowCut.Size = new System.Drawing.Size(309, 21);
            this.checkBoxLowCut.TabIndex = 0;
            this.checkBoxLowCut.Text = "Attenuate low frequencies? (spike channels)";
            this.checkBoxLowCut.UseVisualStyleBackColor = true;
            this.checkBoxLowCut.CheckedChanged += new System.EventHandler(this.checkBoxLowCut_CheckedChanged);
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(881, 374);
            this.label4.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(91, 17);
            this.label4.TabIndex = 33;
            this.label4.Text = "More stability";
            // 
            // checkBoxSubtractPeriodic
            // 
            this.checkBoxSubtractPeriodic.AutoSize = true;
            this.checkBoxSubtractPeriodic.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.checkBoxSubtractPeriodic.Location = new System.Drawing.Point(40, 370);
            this.checkBoxSubtractPeriodic.Margin = new System.Windows.Forms.Padding(4);
            this.checkBoxSubtractPeriodic.Name = "checkBoxSubtractPeriodic";
            this.checkBoxSubtractPeriodic.Size = new System.Drawing.Size(248, 21);
            this.checkBoxSubtractPeriodic.TabIndex = 9;
            this.checkBoxSubtractPeriodic.Text = "Subtract AC line noise? (50/60 Hz)";
            this.toolTipUserHelp.SetToolTip(this.checkBoxSubtractPeriodic, "This feature can be used to subtract SMALL amounts of line noise. If you encounter large amounts of noise, you should eliminate the noise at its source, through better shielding.");
            this.checkBoxSubtractPeriodic.UseVisualStyleBackColor = true;
            this.checkBoxSubtractPeriodic.CheckedChanged += new System.EventHandler(this.checkBoxSubtractPeriodic_CheckedChanged);
            // 
            // comboBoxSelectLineFrequency
            // 
            this.comboBoxSelectLineFrequency.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.comboBoxSelectLineFrequency.FormattingEnabled = true;
            this.comboBoxSelectLineFrequency.Items.AddRange(new object[] {
            "60Hz",
            "50Hz"});
            this.comboBoxSelectLineFrequency.Location = new System.Drawing.Point(380, 370);
            this.comboBoxSelectLineFrequency.Margin = new System.Windows.Forms.Padding(4);
            this.comboBoxSelectLineFrequency.Name = "comboBoxSelectLineFrequency";
            this.comboBoxSelectLineFrequency.Size = new System.Drawing.Size(91, 25);
            this.comboBoxSelectLineFrequency.TabIndex = 17;
            this.comboBoxSelectLineFrequency.SelectedIndexChanged += new System.EventHandler(this.comboBoxSelectLineFrequency_SelectedIndexChanged);
            // 
            // trackBarPeriodicMovingAverage
            // 
            this.trackBarPeriodicMovingAverage.BackColor = System.Drawing.Color.White;
            this.trackBarPeriodicMovingAverage.Location = new System.Drawing.Point(601, 368);
            this.trackBarPeriodicMovingAverage.Margin = new System.Windows.Forms.Padding(4);
            this.trackBarPeriodicMovingAverage.Maximum = 200;
            this.trackBarPeriodicMovingAverage.Minimum = 10;
            this.trackBarPeriodicMovingAverage.Name = "trackBarPeriodicMovingAverage";
            this.trackBarPeriodicMovingAverage.Size = new System.Drawing.Size(284, 56);
            this.trackBarPeriodicMovingAverage.TabIndex = 31;
            this.trackBarPeriodicMovingAverage.TickFrequency = 10;
            this.trackBarPeriodicMovingAverage.Value = 50;
            this.trackBarPeriodicMovingAverage.Scroll += new System.EventHandler(this.trackBarPeriodicMovingAverage_Scroll);
            this.trackBarPeriodicMovingAverage.MouseHover += new System.EventHandler(this.trackBarPeriodicMovingAverage_MouseHover);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(488, 375);
            this.label3.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(90, 17);
            this.label3.TabIndex = 32;
            this.label3.Text = "Faster adaptation";
            // 
            // tabPageVideoTracking
            // 
            this.tabPageVideoTracking.Controls.Add(this.label14);
            this.tabPageVideoTracking.Controls.Add(this.label18);
            this.tabPageVideoTracking.Controls.Add(this.numericUpDownValueUpperThreshold);
            this.tabPageVideoTracking.Controls.Add(this.numericUpDownValueLowThreshold);
            this.tabPageVideoTracking.Controls.Add(this.label10);
            this.tabPageVideoTracking.Controls.Add(this.label11);
            this.tabPageVideoTracking.Controls.Add(this.numericUpDownSaturationUpperThreshold);
            this.tabPageVideoTracking.Controls.Add(this.numericUpDownSaturationLowThreshold);
            this.tabPageVideoTracking.Controls.Add(this.label9);
            this.tabPageVideoTracking.Controls.Add(this.label2);
            this.tabPageVideoTracking.Controls.Add(this.numericUpDownHueUpperThreshold);
            this.tabPageVideoTracking.Controls.Add(this.numericUpDownHueLowThreshold);
            this.tabPageVideoTracking.Controls.Add(this.textBoxTrackColor);
            this.tabPageVideoTracking.Controls.Add(this.groupBox5);
            this.tabPageVideoTracking.Location = new System.Drawing.Point(4, 25);
            this.tabPageVideoTracking.Margin = new System.Windows.Forms.Padding(4);
            this.tabPageVideoTracking.Name = "tabPageVideoTracking";
            this.tabPageVideoTracking.Size = new System.Drawing.Size(1141, 696);
            this.tabPageVideoTracking.TabIndex = 4;
            this.tabPageVideoTracking.Text = "Video tracking";
            this.tabPageVideoTracking.UseVisualStyleBackColor = true;
            // 
            // label14
            // 
            this.label14.AutoSize = true;
            this.label14.Location = new System.Drawing.Point(147, 446);
            this.label14.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label14.Name = "label14";
            this.label14.Size = new System.Drawing.Size(158, 17);
            this.label14.TabIndex = 47;
            this.label14.Text = "Value (upper threshold)";
            // 
            // label18
            // 
            this.label18.AutoSize = true;
            this.label18.Location = new System.Drawing.Point(147, 417);
            this.label18.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label18.Name = "label18";
            this.label18.Size = new System.Drawing.Size(154, 17);
            this.label18.TabIndex = 46;
            this.label18.Text = "Value (lower threshold)";
            // 
            // numericUpDownValueUpperThreshold
            // 
            this.numericUpDownValueUpperThreshold.Location = new System.Drawing.Point(29, 443);
            this.numericUpDownValueUpperThreshold.Margin = new System.Windows.Forms.Padding(4);
            this.numericUpDownValueUpperThreshold.Maximum = new decimal(new int[] { 1024, 0, 0, 0 });
            this.numericUpDownValueUpperThreshold.Name = "numericUpDownValueUpperThreshold";
            this.numericUpDownValueUpperThreshold.Size = new System.Drawing.Size(108, 22);
            this.numericUpDownValueUpperThreshold.TabIndex = 45;
            // 
            // numericUpDownValueLowThreshold
            // 
            this.numericUpDownValueLowThreshold.Location = new System.Drawing.Point(29, 410);
            this.numericUpDownValueLowThreshold.Margin = new System.Windows.Forms.Padding(4);
            this.numericUpDownValueLowThreshold.Maximum = new decimal(new int[] { 1024, 0, 0, 0 });
            this.numericUpDownValueLowThreshold.Name = "numericUpDownValueLowThreshold";
            this.numericUpDownValueLowThreshold.Size = new System.Drawing.Size(108, 22);
            this.numericUpDownValueLowThreshold.TabIndex = 44;
            // 
            // label10
            // 
            this.label10.AutoSize = true;
            this.label10.Location = new System.Drawing.Point(147, 361);
            this.label10.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label10.Name = "label10";
            this.label10.Size = new System.Drawing.Size(187, 17);
            this.label10.TabIndex = 43;
            this.label10.Text = "Saturation (upper threshold)";
            // 
            // label11
            // 
            this.label11.AutoSize = true;
            this.label11.Location = new System.Drawing.Point(147, 332);
            this.label11.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label11.Name = "label11";
            this.label11.Size = new System.Drawing.Size(183, 17);
            this.label11.TabIndex = 42;
            this.label11.Text = "Saturation (lower threshold)";
            // 
            // numericUpDownSaturationUpperThreshold
            // 
            this.numericUpDownSaturationUpperThreshold.Location = new System.Drawing.Point(29, 358);
            this.numericUpDownSaturationUpperThreshold.Margin = new System.Windows.Forms.Padding(4);
            this.numericUpDownSaturationUpperThreshold.Maximum = new decimal(new int[] { 1024, 0, 0, 0 });
            this.numericUpDownSaturationUpperThreshold.Name = "numericUpDownSaturationUpperThreshold";
            this.numericUpDownSaturationUpperThreshold.Size = new System.Drawing.Size(108, 22);
            this.numericUpDownSaturationUpperThreshold.TabIndex = 41;
            // 
            // numericUpDownSaturationLowThreshold
            // 
            this.numericUpDownSaturationLowThreshold.Location = new System.Drawing.Point(29, 325);
            this.numericUpDownSaturationLowThreshold.Margin = new System.Windows.Forms.Padding(4);
            this.numericUpDownSaturationLowThreshold.Maximum = new decimal(new int[] { 1024, 0, 0, 0 });
            this.numericUpDownSaturationLowThreshold.Name = "numericUpDownSaturationLowThreshold";
            this.numericUpDownSaturationLowThreshold.Size = new System.Drawing.Size(108, 22);
            this.numericUpDownSaturationLowThreshold.TabIndex = 40;
            // 
            // label9
            // 
            this.label9.AutoSize = true;
            this.label9.Location = new System.Drawing.Point(147, 274);
            this.label9.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(148, 17);
            this.label9.TabIndex = 39;
            this.label9.Text = "Hue (upper threshold)";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(147, 246);
            this.label2.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(144, 17);
            this.label2.TabIndex = 38;
            this.label2.Text = "Hue (lower threshold)";
            // 
            // numericUpDownHueUpperThreshold
            // 
            this.numericUpDownHueUpperThreshold.Location = new System.Drawing.Point(29, 272);
            this.numericUpDownHueUpperThreshold.Margin = new System.Windows.Forms.Padding(4);
            this.numericUpDownHueUpperThreshold.Maximum = new decimal(new int[] { 1024, 0, 0, 0 });
            this.numericUpDownHueUpperThreshold.Name = "numericUpDownHueUpperThreshold";
            this.numericUpDownHueUpperThreshold.Size = new System.Drawing.Size(108, 22);
            this.numericUpDownHueUpperThreshold.TabIndex = 37;
            // 
            // numericUpDownHueLowThreshold
            // 
            this.numericUpDownHueLowThreshold.Location = new System.Drawing.Point(29, 239);
            this.numericUpDownHueLowThreshold.Margin = new System.Windows.Forms.Padding(4);
            this.numericUpDownHueLowThreshold.Maximum = new decimal(new int[] { 1024, 0, 0, 0 });
            this.numericUpDownHueLowThreshold.Name = "numericUpDownHueLowThreshold";
            this.numericUpDownHueLowThreshold.Size = new System.Drawing.Size(108, 22);
            this.numericUpDownHueLowThreshold.TabIndex = 36;
            this.numericUpDownHueLowThreshold.ValueChanged += new System.EventHandler(this.numericUpDownHueLowThreshold_ValueChanged);
            // 
            // textBoxTrackColor
            // 
            this.textBoxTrackColor.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.textBoxTrackColor.Location = new System.Drawing.Point(16, 159);
            this.textBoxTrackColor.Margin = new System.Windows.Forms.Padding(4);
            this.textBoxTrackColor.Multiline = true;
            this.textBoxTrackColor.Name = "textBoxTrackColor";
            this.textBoxTrackColor.Size = new System.Drawing.Size(968, 51);
            this.textBoxTrackColor.TabIndex = 35;
            // 
            // groupBox5
            // 
            this.groupBox5.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBox5.Controls.Add(this.buttonBrowseLaunchCommand);
            this.groupBox5.Controls.Add(this.buttonLaunchNow2);
            this.groupBox5.Controls.Add(this.checkBoxLaunchCommand);
            this.groupBox5.Controls.Add(this.buttonBrowseWorkingDirectory2);
            this.groupBox5.Controls.Add(this.label5);
            this.groupBox5.Controls.Add(this.textBoxLaunchCommandDirectory);
            this.groupBox5.Controls.Add(this.textBoxLaunchProgram);
            this.groupBox5.Location = new System.Drawing.Point(16, 21);
            this.groupBox5.Margin = new System.Windows.Forms.Padding(4);
            this.groupBox5.Name = "groupBox5";
            this.groupBox5.Padding = new System.Windows.Forms.Padding(4);
            this.groupBox5.Size = new System.Drawing.Size(969, 130);
            this.groupBox5.TabIndex = 34;
            this.groupBox5.TabStop = false;
            this.groupBox5.Text = "Startup command execution";
            // 
            // buttonBrowseLaunchCommand
            // 
            this.buttonBrowseLaunchCommand.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonBrowseLaunchCommand.Location = new System.Drawing.Point(857, 58);
            this.buttonBrowseLaunchCommand.Margin = new System.Windows.Forms.Padding(4);
            this.buttonBrowseLaunchCommand.MinimumSize = new System.Drawing.Size(100, 28);
            this.buttonBrowseLaunchCommand.Name = "buttonBrowseLaunchCommand";
            this.buttonBrowseLaunchCommand.Size = new System.Drawing.Size(100, 28);
            this.buttonBrowseLaunchCommand.TabIndex = 36;
            this.buttonBrowseLaunchCommand.Text = "Browse";
            this.buttonBrowseLaunchCommand.UseVisualStyleBackColor = true;
            this.buttonBrowseLaunchCommand.Click += new System.EventHandler(this.buttonBrowseLaunchCommand_Click);
            // 
            // buttonLaunchNow2
            // 
            this.buttonLaunchNow2.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonLaunchNow2.Location = new System.Drawing.Point(13, 90);
            this.buttonLaunchNow2.Margin = new System.Windows.Forms.Padding(4);
            this.buttonLaunchNow2.MinimumSize = new System.Drawing.Size(100, 28);
            this.buttonLaunchNow2.Name = "buttonLaunchNow2";
            this.buttonLaunchNow2.Size = new System.Drawing.Size(163, 28);
            this.buttonLaunchNow2.TabIndex = 35;
            this.buttonLaunchNow2.Text = "Launch Now";
            this.buttonLaunchNow2.UseVisualStyleBackColor = true;
            this.buttonLaunchNow2.Click += new System.EventHandler(this.buttonLaunchNow_Click);
            // 
            // checkBoxLaunchCommand
            // 
            this.checkBoxLaunchCommand.AutoSize = true;
            this.checkBoxLaunchCommand.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.checkBoxLaunchCommand.Location = new System.Drawing.Point(61, 62);
            this.checkBoxLaunchCommand.Margin = new System.Windows.Forms.Padding(4);
            this.checkBoxLaunchCommand.Name = "checkBoxLaunchCommand";
            this.checkBoxLaunchCommand.Size = new System.Drawing.Size(183, 21);
            this.checkBoxLaunchCommand.TabIndex = 34;
            this.checkBoxLaunchCommand.Text = "Run command at launch";
            this.checkBoxLaunchCommand.UseVisualStyleBackColor = true;
            // 
            // buttonBrowseWorkingDirectory2
            // 
            this.buttonBrowseWorkingDirectory2.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.buttonBrowseWorkingDirectory2.Location = new System.Drawing.Point(857, 22);
            this.buttonBrowseWorkingDirectory2.Margin = new System.Windows.Forms.Padding(4);
            this.buttonBrowseWorkingDirectory2.MinimumSize = new System.Drawing.Size(100, 28);
            this.buttonBrowseWorkingDirectory2.Name = "buttonBrowseWorkingDirectory2";
            this.buttonBrowseWorkingDirectory2.Size = new System.Drawing.Size(100, 28);
            this.buttonBrowseWorkingDirectory2.TabIndex = 29;
            this.buttonBrowseWorkingDirectory2.Text = "Browse";
            this.buttonBrowseWorkingDirectory2.UseVisualStyleBackColor = true;
            this.buttonBrowseWorkingDirectory2.Click += new System.EventHandler(this.buttonBrowseWorkingDirectory_Click);
            // 
            // label5
            // 
            this.label5.Location = new System.Drawing.Point(9, 30);
            this.label5.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(248, 22);
            this.label5.TabIndex = 34;
            this.label5.Text = "Working directory for startup:";
            this.label5.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // textBoxLaunchCommandDirectory
            // 
            this.textBoxLaunchCommandDirectory.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.textBoxLaunchCommandDirectory.Location = new System.Drawing.Point(265, 26);
            this.textBoxLaunchCommandDirectory.Margin = new System.Windows.Forms.Padding(4);
            this.textBoxLaunchCommandDirectory.Name = "textBoxLaunchCommandDirectory";
            this.textBoxLaunchCommandDirectory.Size = new System.Drawing.Size(583, 22);
            this.textBoxLaunchCommandDirectory.TabIndex = 29;
            // 
            // textBoxLaunchProgram
            // 
            this.textBoxLaunchProgram.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.textBoxLaunchProgram.Location = new System.Drawing.Point(265, 58);
            this.textBoxLaunchProgram.Margin = new System.Windows.Forms.Padding(4);
            this.textBoxLaunchProgram.Name = "textBoxLaunchProgram";
            this.textBoxLaunchProgram.Size = new System.Drawing.Size(583, 22);
            this.textBoxLaunchProgram.TabIndex = 27;
            this.textBoxLaunchProgram.Text = "c:\\Python27\\Python.exe  track.py";
            // 
            // FormPreferences
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoScroll = true;
            this.ClientSize = new System.Drawing.Size(1177, 790);
            this.Controls.Add(this.tabControl1);
            this.Controls.Add(this.buttonApply);
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.buttonSaveAndClose);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(4);
            this.MaximizeBox = false;
            this.MinimumSize = new System.Drawing.Size(1061, 728);
            this.Name = "FormPreferences";
            this.Text = "Options";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.PreferencesForm_FormClosing);
            this.VisibleChanged += new System.EventHandler(this.FormPreferences_VisibleChanged);
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownFirstBoxID)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownNumOutputs)).EndInit();
            this.tabControl1.ResumeLayout(false);
            this.tabPageFoldersAndBoxes.ResumeLayout(false);
            this.panel2.ResumeLayout(false);
            this.panel2.PerformLayout();
            this.groupBox3.ResumeLayout(false);
            this.groupBox3.PerformLayout();
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.tabPageFilterSettings.ResumeLayout(false);
            this.tabPageFilterSettings.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownHighCutFreq)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownHighCutLFPFreq)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownLowCutLFPFreq)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownLowCutFreq)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.trackBarPeriodicMovingAverage)).EndInit();
            this.tabPageVideoTracking.ResumeLayout(false);
            this.tabPageVideoTracking.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownValueUpperThreshold)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownValueLowThreshold)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownSaturationUpperThreshold)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownSaturationLowThreshold)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownHueUpperThreshold)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownHueLowThreshold)).EndInit();
            this.groupBox5.ResumeLayout(false);
            this.groupBox5.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.NumericUpDown numericUpDownFirstBoxID;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button buttonSaveAndClose;
        private System.Windows.Forms.TextBox textBoxScriptFolder;
        private System.Windows.Forms.Label labelScriptFolder;
        private System.Windows.Forms.Button buttonScriptFolderBrowse;
        private System.Windows.Forms.Button buttonCancel;
        private System.Windows.Forms.Label labelNumBehaviorOutputs;
        private System.Windows.Forms.NumericUpDown numericUpDownNumOutputs;
        private System.Windows.Forms.ComboBox comboBoxTickMilliseconds;
        private System.Windows.Forms.Label labelBehavioralTimingResolution;
        private System.Windows.Forms.TextBox textBoxBehDataFolder;
        private System.Windows.Forms.Button buttonBrowseBehaviorFolder;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.CheckBox checkBoxLevelVsToggle;
        private System.Windows.Forms.Button buttonApply;
        private System.Windows.Forms.TabControl tabControl1;
        private System.Windows.Forms.TabPage tabPageFoldersAndBoxes;
        private System.Windows.Forms.Button buttonBrowseEphysFolder;
        private System.Windows.Forms.Label label15;
        private System.Windows.Forms.TextBox textBoxEphysFolder;
        private System.Windows.Forms.Button buttonBrowseTotalRecordFolder;
        private System.Windows.Forms.Label label16;
        private System.Windows.Forms.TextBox textBoxTotalRecordFolder;
        private System.Windows.Forms.Button buttonRestoreFirstRunStatus;
        private System.Windows.Forms.Panel panel2;
        private System.Windows.Forms.CheckBox checkBoxUseMpcNumBoxes;
        private System.Windows.Forms.TabPage tabPageFilterSettings;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.ComboBox comboBoxSelectLineFrequency;
        private System.Windows.Forms.Label label17;
        private System.Windows.Forms.NumericUpDown numericUpDownHighCutFreq;
        private System.Windows.Forms.CheckBox checkBoxHighCut;
        private System.Windows.Forms.CheckBox checkBoxSubtractPeriodic;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.NumericUpDown numericUpDownHighCutLFPFreq;
        private System.Windows.Forms.CheckBox checkBoxHighCutLFP;
        private System.Windows.Forms.Label label12;
        private System.Windows.Forms.NumericUpDown numericUpDownLowCutLFPFreq;
        private System.Windows.Forms.CheckBox checkBoxLowCutLFP;
        private System.Windows.Forms.Label label13;
        private System.Windows.Forms.NumericUpDown numericUpDownLowCutFreq;
        private System.Windows.Forms.CheckBox checkBoxLowCut;
        private System.Windows.Forms.Button buttonApplyFilterAllBoxes;
        private System.Windows.Forms.Button buttonApplyFilterCurrentChannel;
        private System.Windows.Forms.Button buttonApplyFilterCurrentBox;
        private System.Windows.Forms.Button buttonResetDefaults;
        private System.Windows.Forms.Label labelFilterSettingsTitle;
        private System.Windows.Forms.Button buttonCloseFilters;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.TrackBar trackBarPeriodicMovingAverage;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.ToolTip toolTipUserHelp;
        private System.Windows.Forms.GroupBox groupBox3;
        private System.Windows.Forms.Button buttonChooseTestWaveformFile;
        private System.Windows.Forms.TextBox textBoxTestWaveformFilename;
        private System.Windows.Forms.RadioButton radioButtonUseFile;
        private System.Windows.Forms.RadioButton radioButtonUseSinusoid;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.RadioButton radioButtonStartupConfigUseFile;
        private System.Windows.Forms.RadioButton radioButtonStartupConfigUseDefault;
        private System.Windows.Forms.RadioButton radioButtonStartupConfigUsePrevious;
        private System.Windows.Forms.Button buttonBrowseConfig;
        private System.Windows.Forms.TextBox textBoxConfigFile;
        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.CheckBox checkBoxInvertedInputs;
        private System.Windows.Forms.TabPage tabPageVideoTracking;
        private System.Windows.Forms.GroupBox groupBox5;
        private System.Windows.Forms.Button buttonLaunchNow2;
        private System.Windows.Forms.CheckBox checkBoxLaunchCommand;
        private System.Windows.Forms.Button buttonBrowseWorkingDirectory2;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.TextBox textBoxLaunchCommandDirectory;
        private System.Windows.Forms.TextBox textBoxLaunchProgram;
        private System.Windows.Forms.ColorDialog colorDialog1;
        private System.Windows.Forms.TextBox textBoxTrackColor;
        private System.Windows.Forms.Label label9;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.NumericUpDown numericUpDownHueUpperThreshold;
        private System.Windows.Forms.NumericUpDown numericUpDownHueLowThreshold;
        private System.Windows.Forms.Label label14;
        private System.Windows.Forms.Label label18;
        private System.Windows.Forms.NumericUpDown numericUpDownValueUpperThreshold;
        private System.Windows.Forms.NumericUpDown numericUpDownValueLowThreshold;
        private System.Windows.Forms.Label label10;
        private System.Windows.Forms.Label label11;
        private System.Windows.Forms.NumericUpDown numericUpDownSaturationUpperThreshold;
        private System.Windows.Forms.NumericUpDown numericUpDownSaturationLowThreshold;
        private System.Windows.Forms.Button buttonBrowseLaunchCommand;
        private System.Windows.Forms.Label label19;
        private System.Windows.Forms.TextBox textBoxMedPC;
    }
}
