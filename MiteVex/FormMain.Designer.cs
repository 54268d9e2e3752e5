namespace MiteVex
{
    partial class FormMain
    {
        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.menuStrip1 = new System.Windows.Forms.MenuStrip();
            this.fileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.saveEphysConfigurationToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.loadEphysConfigurationToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripMenuItemSaveOneStationConfig = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItemLoadOneStationConfig = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator10 = new System.Windows.Forms.ToolStripSeparator();
            this.restoreDefaultConfigurationToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator11 = new System.Windows.Forms.ToolStripSeparator();
            this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.optionsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.basicSetupToolStripMenuItem1 = new System.Windows.Forms.ToolStripMenuItem();
            this.advancedSetupToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator12 = new System.Windows.Forms.ToolStripSeparator();
            this.refreshPreamplifierToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.showDiagnosticWindowToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.aboutToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.registerProductToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.aboutNeuroPhysToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.licenseUsingLocalhostServerToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.panelTopBar = new System.Windows.Forms.Panel();
            this.toolStrip1 = new System.Windows.Forms.ToolStrip();
            this.toolStripButtonStartAcq = new System.Windows.Forms.ToolStripButton();
            this.toolStripButtonStopAcq = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator7 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripButtonPreferences = new System.Windows.Forms.ToolStripButton();
            this.toolStripButtonUsbDevices = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator8 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripButtonEdit = new System.Windows.Forms.ToolStripButton();
            this.toolStripButtonSendEvent = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator13 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripButtonShowChannelManager = new System.Windows.Forms.ToolStripButton();
            this.toolStripSeparator14 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripButtonShowDataFolder = new System.Windows.Forms.ToolStripButton();
            this.panelTopRightButtons = new System.Windows.Forms.Panel();
            this.comboBoxViewStyle = new System.Windows.Forms.ComboBox();
            this.buttonResetTiles = new System.Windows.Forms.Button();
            this.checkBoxKeepOnTop = new System.Windows.Forms.CheckBox();
            this.checkBoxPauseScreen = new System.Windows.Forms.CheckBox();
            this.buttonGenerateGuiDelay = new System.Windows.Forms.Button();
            this.buttonOpenConfigFolder = new System.Windows.Forms.Button();
            this.richTextBoxStatusLine = new System.Windows.Forms.RichTextBox();
            this.panelMainTabContainer = new System.Windows.Forms.Panel();
            this.tabControlMain = new System.Windows.Forms.TabControl();
            this.tabPageRunStatus = new System.Windows.Forms.TabPage();
            this.splitContainerSessionStatus = new System.Windows.Forms.SplitContainer();
            this.tabControlInputsOutputs = new System.Windows.Forms.TabControl();
            this.tabPageHardwareInputs = new System.Windows.Forms.TabPage();
            this.tabPageHardwareOutputs = new System.Windows.Forms.TabPage();
            this.tabControlTextOutput = new System.Windows.Forms.TabControl();
            this.tabPageClassic = new System.Windows.Forms.TabPage();
            this.dataGridViewClassicOutput = new System.Windows.Forms.DataGridView();
            this.Box = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.tabPageCode = new System.Windows.Forms.TabPage();
            this.tabControlCodePages = new System.Windows.Forms.TabControl();
            this.tabPageSpikes = new System.Windows.Forms.TabPage();
            this.splitContainerSpikes = new System.Windows.Forms.SplitContainer();
            this.tabControlNeuronsOrUSV = new System.Windows.Forms.TabControl();
            this.tabPageClusters = new System.Windows.Forms.TabPage();
            this.splitContainerSorting = new System.Windows.Forms.SplitContainer();
            this.controlClusters = new MiteVex.ControlClusters();
            this.tabControlClusters = new System.Windows.Forms.TabControl();
            this.tabPageRasters = new System.Windows.Forms.TabPage();
            this.splitContainerRasters = new System.Windows.Forms.SplitContainer();
            this.controlRasters = new MiteVex.ControlRasters();
            this.tabControlRasters = new System.Windows.Forms.TabControl();
            this.tabPageInterspike = new System.Windows.Forms.TabPage();
            this.splitContainerInterspike = new System.Windows.Forms.SplitContainer();
            this.controlInterspikes = new MiteVex.ControlInterspike();
            this.tabControlInterspike = new System.Windows.Forms.TabControl();
            this.tabPageFieldPotentials = new System.Windows.Forms.TabPage();
            this.splitContainerFields = new System.Windows.Forms.SplitContainer();
            this.controlFieldPotentials1 = new MiteVex.ControlFieldPotentials();
            this.tabControlFieldPotentials = new System.Windows.Forms.TabControl();
            this.contextMenuStripNeurons = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.enableRecordingSpikesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItemRecordAllFilteredSamples = new System.Windows.Forms.ToolStripMenuItem();
            this.excludeChannelToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.makeAllThresholdsLikeThisToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.makeAllCursorsLikeThisToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripMenuItemUseAsReference = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItemReferenceAllToGround = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator4 = new System.Windows.Forms.ToolStripSeparator();
            this.enableAllToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.disableAllToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.contextMenuStripSortBoxes = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.removeThisSortBoxToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.removeAllSortBoxesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItemMakeAllSortBoxesLikeThis = new System.Windows.Forms.ToolStripMenuItem();
            this.deleteALLSortBoxesFromALLChannelsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator5 = new System.Windows.Forms.ToolStripSeparator();
            this.triggerAntidromicSpikesOnThisSortBoxToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator6 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripMenuItemClearOnePanelClusterDots = new System.Windows.Forms.ToolStripMenuItem();
            this.contextMenuStripLFP = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.toolStripMenuItemLFP_EnableLFP = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator9 = new System.Windows.Forms.ToolStripSeparator();
            this.toolStripMenuItemSetReferenceLFP = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripMenuItemReferenceAllChannelsToGroundEEG = new System.Windows.Forms.ToolStripMenuItem();
            this.menuStrip1.SuspendLayout();
            this.panelTopBar.SuspendLayout();
            this.toolStrip1.SuspendLayout();
            this.panelTopRightButtons.SuspendLayout();
            this.panelMainTabContainer.SuspendLayout();
            this.tabControlMain.SuspendLayout();
            this.tabPageRunStatus.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainerSessionStatus)).BeginInit();
            this.splitContainerSessionStatus.Panel1.SuspendLayout();
            this.splitContainerSessionStatus.Panel2.SuspendLayout();
            this.splitContainerSessionStatus.SuspendLayout();
            this.tabControlInputsOutputs.SuspendLayout();
            this.tabControlTextOutput.SuspendLayout();
            this.tabPageClassic.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridViewClassicOutput)).BeginInit();
            this.tabPageCode.SuspendLayout();
            this.tabPageSpikes.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainerSpikes)).BeginInit();
            this.splitContainerSpikes.Panel2.SuspendLayout();
            this.splitContainerSpikes.SuspendLayout();
            this.tabPageClusters.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainerSorting)).BeginInit();
            this.splitContainerSorting.Panel1.SuspendLayout();
            this.splitContainerSorting.Panel2.SuspendLayout();
            this.splitContainerSorting.SuspendLayout();
            this.tabPageRasters.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainerRasters)).BeginInit();
            this.splitContainerRasters.Panel1.SuspendLayout();
            this.splitContainerRasters.Panel2.SuspendLayout();
            this.splitContainerRasters.SuspendLayout();
            this.tabPageInterspike.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainerInterspike)).BeginInit();
            this.splitContainerInterspike.Panel1.SuspendLayout();
            this.splitContainerInterspike.Panel2.SuspendLayout();
            this.splitContainerInterspike.SuspendLayout();
            this.tabPageFieldPotentials.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainerFields)).BeginInit();
            this.splitContainerFields.Panel1.SuspendLayout();
            this.splitContainerFields.Panel2.SuspendLayout();
            this.splitContainerFields.SuspendLayout();
            this.contextMenuStripNeurons.SuspendLayout();
            this.contextMenuStripSortBoxes.SuspendLayout();
            this.contextMenuStripLFP.SuspendLayout();
            this.SuspendLayout();
            this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.fileToolStripMenuItem,
            this.toolsToolStripMenuItem,
            this.aboutToolStripMenuItem});
            this.menuStrip1.Name = "menuStrip1";
            this.fileToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.saveEphysConfigurationToolStripMenuItem,
            this.loadEphysConfigurationToolStripMenuItem,
            this.toolStripSeparator1,
            this.toolStripMenuItemSaveOneStationConfig,
            this.toolStripMenuItemLoadOneStationConfig,
            this.toolStripSeparator10,
            this.restoreDefaultConfigurationToolStripMenuItem,
            this.toolStripSeparator11,
            this.exitToolStripMenuItem});
            this.fileToolStripMenuItem.Name = "fileToolStripMenuItem";
            this.fileToolStripMenuItem.Text = "&File";
            this.saveEphysConfigurationToolStripMenuItem.Name = "saveEphysConfigurationToolStripMenuItem";
            this.saveEphysConfigurationToolStripMenuItem.Text = "Save ephys configuration...";
            this.saveEphysConfigurationToolStripMenuItem.Click += new System.EventHandler(this.saveEphysConfigurationToolStripMenuItem_Click);
            this.loadEphysConfigurationToolStripMenuItem.Name = "loadEphysConfigurationToolStripMenuItem";
            this.loadEphysConfigurationToolStripMenuItem.Text = "Load ephys configuration...";
            this.loadEphysConfigurationToolStripMenuItem.Click += new System.EventHandler(this.loadEphysConfigurationToolStripMenuItem_Click);
            this.toolStripMenuItemSaveOneStationConfig.Enabled = false;
            this.toolStripMenuItemSaveOneStationConfig.Name = "toolStripMenuItemSaveOneStationConfig";
            this.toolStripMenuItemSaveOneStationConfig.Text = "Save config for station";
            this.toolStripMenuItemSaveOneStationConfig.Click += new System.EventHandler(this.toolStripMenuItemSaveOneStationConfig_Click);
            this.toolStripMenuItemLoadOneStationConfig.Enabled = false;
            this.toolStripMenuItemLoadOneStationConfig.Name = "toolStripMenuItemLoadOneStationConfig";
            this.toolStripMenuItemLoadOneStationConfig.Text = "Load config for station";
            this.toolStripMenuItemLoadOneStationConfig.Click += new System.EventHandler(this.toolStripMenuItemLoadOneStationConfig_Click);
            this.restoreDefaultConfigurationToolStripMenuItem.Name = "restoreDefaultConfigurationToolStripMenuItem";
            this.restoreDefaultConfigurationToolStripMenuItem.Text = "Restore default configuration";
            this.restoreDefaultConfigurationToolStripMenuItem.Click += new System.EventHandler(this.restoreDefaultConfigurationToolStripMenuItem_Click);
            this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
            this.exitToolStripMenuItem.Text = "E&xit";
            this.exitToolStripMenuItem.Click += new System.EventHandler(this.exitToolStripMenuItem_Click);
            this.toolsToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.optionsToolStripMenuItem,
            this.basicSetupToolStripMenuItem1,
            this.advancedSetupToolStripMenuItem,
            this.toolStripSeparator12,
            this.refreshPreamplifierToolStripMenuItem,
            this.showDiagnosticWindowToolStripMenuItem});
            this.toolsToolStripMenuItem.Name = "toolsToolStripMenuItem";
            this.toolsToolStripMenuItem.Text = "&Tools";
            this.optionsToolStripMenuItem.Name = "optionsToolStripMenuItem";
            this.optionsToolStripMenuItem.Text = "Options...";
            this.optionsToolStripMenuItem.Click += new System.EventHandler(this.optionsToolStripMenuItem_Click);
            this.basicSetupToolStripMenuItem1.Name = "basicSetupToolStripMenuItem1";
            this.basicSetupToolStripMenuItem1.Text = "Basic setup...";
            this.basicSetupToolStripMenuItem1.Click += new System.EventHandler(this.basicSetupToolStripMenuItem1_Click);
            this.advancedSetupToolStripMenuItem.Name = "advancedSetupToolStripMenuItem";
            this.advancedSetupToolStripMenuItem.Text = "Advanced setup...";
            this.advancedSetupToolStripMenuItem.Click += new System.EventHandler(this.advancedSetupToolStripMenuItem_Click);
            this.refreshPreamplifierToolStripMenuItem.Name = "refreshPreamplifierToolStripMenuItem";
            this.refreshPreamplifierToolStripMenuItem.Text = "Refresh preamplifier";
            this.refreshPreamplifierToolStripMenuItem.Click += new System.EventHandler(this.refreshPreamplifierToolStripMenuItem_Click);
            this.showDiagnosticWindowToolStripMenuItem.Name = "showDiagnosticWindowToolStripMenuItem";
            this.showDiagnosticWindowToolStripMenuItem.Text = "Show diagnostic window";
            this.showDiagnosticWindowToolStripMenuItem.Click += new System.EventHandler(this.toolStripMenuItemShowDiagnosticWindow_Click);
            this.aboutToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.registerProductToolStripMenuItem,
            this.aboutNeuroPhysToolStripMenuItem,
            this.licenseUsingLocalhostServerToolStripMenuItem});
            this.aboutToolStripMenuItem.Name = "aboutToolStripMenuItem";
            this.aboutToolStripMenuItem.Text = "&About";
            this.registerProductToolStripMenuItem.Name = "registerProductToolStripMenuItem";
            this.registerProductToolStripMenuItem.Text = "Register product...";
            this.registerProductToolStripMenuItem.Click += new System.EventHandler(this.registerProductToolStripMenuItem_Click);
            this.aboutNeuroPhysToolStripMenuItem.Name = "aboutNeuroPhysToolStripMenuItem";
            this.aboutNeuroPhysToolStripMenuItem.Text = "About NeuroPhys...";
            this.aboutNeuroPhysToolStripMenuItem.Click += new System.EventHandler(this.aboutNeuroPhysToolStripMenuItem_Click);
            this.licenseUsingLocalhostServerToolStripMenuItem.Name = "licenseUsingLocalhostServerToolStripMenuItem";
            this.licenseUsingLocalhostServerToolStripMenuItem.Text = "License using localhost server";
            this.licenseUsingLocalhostServerToolStripMenuItem.Click += new System.EventHandler(this.licenseUsingLocalhostServerToolStripMenuItem_Click);
            this.panelTopBar.Controls.Add(this.toolStrip1);
            this.panelTopBar.Controls.Add(this.panelTopRightButtons);
            this.panelTopBar.Dock = System.Windows.Forms.DockStyle.Top;
            this.panelTopBar.Name = "panelTopBar";
            this.panelTopBar.Size = new System.Drawing.Size(1180, 35);
            this.toolStrip1.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
            this.toolStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripButtonStartAcq,
            this.toolStripButtonStopAcq,
            this.toolStripSeparator7,
            this.toolStripButtonPreferences,
            this.toolStripButtonUsbDevices,
            this.toolStripSeparator8,
            this.toolStripButtonEdit,
            this.toolStripButtonSendEvent,
            this.toolStripSeparator13,
            this.toolStripButtonShowChannelManager,
            this.toolStripSeparator14,
            this.toolStripButtonShowDataFolder});
            this.toolStrip1.Name = "toolStrip1";
            this.toolStripButtonStartAcq.Name = "toolStripButtonStartAcq";
            this.toolStripButtonStartAcq.Text = "Connect";
            this.toolStripButtonStartAcq.Click += new System.EventHandler(this.toolStripButtonStartAcq_Click);
            this.toolStripButtonStopAcq.Enabled = false;
            this.toolStripButtonStopAcq.Name = "toolStripButtonStopAcq";
            this.toolStripButtonStopAcq.Text = "Disconnect";
            this.toolStripButtonStopAcq.Click += new System.EventHandler(this.toolStripButtonStopAcq_Click);
            this.toolStripButtonPreferences.Name = "toolStripButtonPreferences";
            this.toolStripButtonPreferences.Text = "Preferences";
            this.toolStripButtonPreferences.Click += new System.EventHandler(this.toolStripButtonPreferences_Click);
            this.toolStripButtonUsbDevices.Name = "toolStripButtonUsbDevices";
            this.toolStripButtonUsbDevices.Text = "USB devices";
            this.toolStripButtonUsbDevices.Click += new System.EventHandler(this.toolStripButtonTools_Click);
            this.toolStripButtonEdit.Name = "toolStripButtonEdit";
            this.toolStripButtonEdit.Text = "Code editor";
            this.toolStripButtonEdit.Click += new System.EventHandler(this.toolStripButtonEdit_Click);
            this.toolStripButtonSendEvent.Name = "toolStripButtonSendEvent";
            this.toolStripButtonSendEvent.Text = "Send event";
            this.toolStripButtonSendEvent.Click += new System.EventHandler(this.toolStripButtonSendEvent_Click);
            this.toolStripButtonShowChannelManager.Name = "toolStripButtonShowChannelManager";
            this.toolStripButtonShowChannelManager.Text = "Channel manager";
            this.toolStripButtonShowChannelManager.Click += new System.EventHandler(this.ToolStripButtonShowChannelManager_Click);
            this.toolStripButtonShowDataFolder.Name = "toolStripButtonShowDataFolder";
            this.toolStripButtonShowDataFolder.Text = "Data folder";
            this.toolStripButtonShowDataFolder.Click += new System.EventHandler(this.toolStripButtonShowDataFolder_Click);
            this.panelTopRightButtons.Controls.Add(this.comboBoxViewStyle);
            this.panelTopRightButtons.Controls.Add(this.buttonResetTiles);
            this.panelTopRightButtons.Controls.Add(this.checkBoxKeepOnTop);
            this.panelTopRightButtons.Controls.Add(this.checkBoxPauseScreen);
            this.panelTopRightButtons.Controls.Add(this.buttonGenerateGuiDelay);
            this.panelTopRightButtons.Controls.Add(this.buttonOpenConfigFolder);
            this.panelTopRightButtons.Dock = System.Windows.Forms.DockStyle.Right;
            this.panelTopRightButtons.Name = "panelTopRightButtons";
            this.panelTopRightButtons.Size = new System.Drawing.Size(390, 35);
            this.comboBoxViewStyle.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxViewStyle.Items.AddRange(new object[] {
            "Tabbed",
            "Paneled",
            "Floating"});
            this.comboBoxViewStyle.Location = new System.Drawing.Point(5, 6);
            this.comboBoxViewStyle.Name = "comboBoxViewStyle";
            this.comboBoxViewStyle.Size = new System.Drawing.Size(90, 21);
            this.buttonResetTiles.Location = new System.Drawing.Point(100, 5);
            this.buttonResetTiles.Name = "buttonResetTiles";
            this.buttonResetTiles.Size = new System.Drawing.Size(80, 23);
            this.buttonResetTiles.Text = "Reset tiles";
            this.buttonResetTiles.Click += new System.EventHandler(this.buttonResetTiles_Click);
            this.checkBoxKeepOnTop.AutoSize = true;
            this.checkBoxKeepOnTop.Location = new System.Drawing.Point(190, 9);
            this.checkBoxKeepOnTop.Name = "checkBoxKeepOnTop";
            this.checkBoxKeepOnTop.Text = "Keep on top";
            this.checkBoxKeepOnTop.CheckedChanged += new System.EventHandler(this.checkBoxKeepOnTop_CheckedChanged);
            this.checkBoxPauseScreen.AutoSize = true;
            this.checkBoxPauseScreen.Location = new System.Drawing.Point(295, 9);
            this.checkBoxPauseScreen.Name = "checkBoxPauseScreen";
            this.checkBoxPauseScreen.Text = "Pause screen";
            this.checkBoxPauseScreen.CheckedChanged += new System.EventHandler(this.checkBoxPauseScreen_CheckedChanged);
            this.buttonGenerateGuiDelay.Location = new System.Drawing.Point(400, 5);
            this.buttonGenerateGuiDelay.Name = "buttonGenerateGuiDelay";
            this.buttonGenerateGuiDelay.Size = new System.Drawing.Size(80, 23);
            this.buttonGenerateGuiDelay.Text = "GUI delay";
            this.buttonGenerateGuiDelay.Click += new System.EventHandler(this.buttonGenerateGuiDelay_Click);
            this.buttonOpenConfigFolder.Location = new System.Drawing.Point(485, 5);
            this.buttonOpenConfigFolder.Name = "buttonOpenConfigFolder";
            this.buttonOpenConfigFolder.Size = new System.Drawing.Size(90, 23);
            this.buttonOpenConfigFolder.Text = "Config folder";
            this.buttonOpenConfigFolder.Click += new System.EventHandler(this.buttonOpenConfigFolder_Click);
            this.richTextBoxStatusLine.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.richTextBoxStatusLine.Name = "richTextBoxStatusLine";
            this.richTextBoxStatusLine.ReadOnly = true;
            this.richTextBoxStatusLine.Size = new System.Drawing.Size(1180, 36);
            this.richTextBoxStatusLine.Text = "";
            this.panelMainTabContainer.Controls.Add(this.tabControlMain);
            this.panelMainTabContainer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelMainTabContainer.Name = "panelMainTabContainer";
            this.panelMainTabContainer.Size = new System.Drawing.Size(1180, 605);
            this.panelMainTabContainer.Resize += new System.EventHandler(this.panelMain_Resize);
            this.tabControlMain.Controls.Add(this.tabPageRunStatus);
            this.tabControlMain.Controls.Add(this.tabPageCode);
            this.tabControlMain.Controls.Add(this.tabPageSpikes);
            this.tabControlMain.Controls.Add(this.tabPageClusters);
            this.tabControlMain.Controls.Add(this.tabPageRasters);
            this.tabControlMain.Controls.Add(this.tabPageInterspike);
            this.tabControlMain.Controls.Add(this.tabPageFieldPotentials);
            this.tabControlMain.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabControlMain.DrawMode = System.Windows.Forms.TabDrawMode.OwnerDrawFixed;
            this.tabControlMain.Name = "tabControlMain";
            this.tabControlMain.SelectedIndex = 0;
            this.tabControlMain.SizeMode = System.Windows.Forms.TabSizeMode.Fixed;
            this.tabControlMain.Size = new System.Drawing.Size(1180, 605);
            this.tabControlMain.DrawItem += new System.Windows.Forms.DrawItemEventHandler(this.tabControlMain_DrawItem);
            this.tabControlMain.SelectedIndexChanged += new System.EventHandler(this.TabControlMain_SelectedIndexChanged);
            this.tabPageRunStatus.Controls.Add(this.splitContainerSessionStatus);
            this.tabPageRunStatus.Name = "tabPageRunStatus";
            this.tabPageRunStatus.Text = "Show run status";
            this.splitContainerSessionStatus.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainerSessionStatus.Name = "splitContainerSessionStatus";
            this.splitContainerSessionStatus.Orientation = System.Windows.Forms.Orientation.Horizontal;
            this.splitContainerSessionStatus.Panel1.Controls.Add(this.tabControlInputsOutputs);
            this.splitContainerSessionStatus.Panel2.Controls.Add(this.tabControlTextOutput);
            this.splitContainerSessionStatus.Size = new System.Drawing.Size(1172, 579);
            this.splitContainerSessionStatus.SplitterDistance = 250;
            this.splitContainerSessionStatus.Resize += new System.EventHandler(this.splitContainerSessionStatus_Resize);
            this.tabControlInputsOutputs.Controls.Add(this.tabPageHardwareInputs);
            this.tabControlInputsOutputs.Controls.Add(this.tabPageHardwareOutputs);
            this.tabControlInputsOutputs.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabControlInputsOutputs.Name = "tabControlInputsOutputs";
            this.tabPageHardwareInputs.Name = "tabPageHardwareInputs";
            this.tabPageHardwareInputs.Text = "Sessions and TTL inputs";
            this.tabPageHardwareOutputs.Name = "tabPageHardwareOutputs";
            this.tabPageHardwareOutputs.Text = "TTL outputs";
            this.tabControlTextOutput.Controls.Add(this.tabPageClassic);
            this.tabControlTextOutput.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabControlTextOutput.Name = "tabControlTextOutput";
            this.tabPageClassic.Controls.Add(this.dataGridViewClassicOutput);
            this.tabPageClassic.Name = "tabPageClassic";
            this.tabPageClassic.Text = "Classic view";
            this.dataGridViewClassicOutput.AllowUserToAddRows = false;
            this.dataGridViewClassicOutput.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.Box});
            this.dataGridViewClassicOutput.Dock = System.Windows.Forms.DockStyle.Fill;
            this.dataGridViewClassicOutput.Name = "dataGridViewClassicOutput";
            this.dataGridViewClassicOutput.ReadOnly = true;
            this.Box.HeaderText = "Station ";
            this.Box.Name = "Box";
            this.tabPageCode.Controls.Add(this.tabControlCodePages);
            this.tabPageCode.Name = "tabPageCode";
            this.tabPageCode.Text = "Show code";
            this.tabControlCodePages.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabControlCodePages.Name = "tabControlCodePages";
            this.tabPageSpikes.Controls.Add(this.splitContainerSpikes);
            this.tabPageSpikes.Name = "tabPageSpikes";
            this.tabPageSpikes.Text = "Show Spikes";
            this.splitContainerSpikes.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainerSpikes.FixedPanel = System.Windows.Forms.FixedPanel.Panel1;
            this.splitContainerSpikes.Name = "splitContainerSpikes";
            this.splitContainerSpikes.Panel2.Controls.Add(this.tabControlNeuronsOrUSV);
            this.tabControlNeuronsOrUSV.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabControlNeuronsOrUSV.Name = "tabControlNeuronsOrUSV";
            this.tabPageClusters.Controls.Add(this.splitContainerSorting);
            this.tabPageClusters.Name = "tabPageClusters";
            this.tabPageClusters.Text = "Show clusters";
            this.splitContainerSorting.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainerSorting.FixedPanel = System.Windows.Forms.FixedPanel.Panel1;
            this.splitContainerSorting.Name = "splitContainerSorting";
            this.splitContainerSorting.Panel1.Controls.Add(this.controlClusters);
            this.splitContainerSorting.Panel2.Controls.Add(this.tabControlClusters);
            this.controlClusters.Dock = System.Windows.Forms.DockStyle.Fill;
            this.controlClusters.Name = "controlClusters";
            this.tabControlClusters.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabControlClusters.Name = "tabControlClusters";
            this.tabPageRasters.Controls.Add(this.splitContainerRasters);
            this.tabPageRasters.Name = "tabPageRasters";
            this.tabPageRasters.Text = "Show rasters";
            this.splitContainerRasters.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainerRasters.FixedPanel = System.Windows.Forms.FixedPanel.Panel1;
            this.splitContainerRasters.Name = "splitContainerRasters";
            this.splitContainerRasters.Panel1.Controls.Add(this.controlRasters);
            this.splitContainerRasters.Panel2.Controls.Add(this.tabControlRasters);
            this.controlRasters.Dock = System.Windows.Forms.DockStyle.Fill;
            this.controlRasters.Name = "controlRasters";
            this.tabControlRasters.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabControlRasters.Name = "tabControlRasters";
            this.tabPageInterspike.Controls.Add(this.splitContainerInterspike);
            this.tabPageInterspike.Name = "tabPageInterspike";
            this.tabPageInterspike.Text = "Show interspike intervals";
            this.splitContainerInterspike.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainerInterspike.FixedPanel = System.Windows.Forms.FixedPanel.Panel1;
            this.splitContainerInterspike.Name = "splitContainerInterspike";
            this.splitContainerInterspike.Panel1.Controls.Add(this.controlInterspikes);
            this.splitContainerInterspike.Panel2.Controls.Add(this.tabControlInterspike);
            this.controlInterspikes.Dock = System.Windows.Forms.DockStyle.Fill;
            this.controlInterspikes.Name = "controlInterspikes";
            this.tabControlInterspike.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabControlInterspike.Name = "tabControlInterspike";
            this.tabPageFieldPotentials.Controls.Add(this.splitContainerFields);
            this.tabPageFieldPotentials.Name = "tabPageFieldPotentials";
            this.tabPageFieldPotentials.Text = "Show field potentials";
            this.splitContainerFields.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainerFields.FixedPanel = System.Windows.Forms.FixedPanel.Panel1;
            this.splitContainerFields.Name = "splitContainerFields";
            this.splitContainerFields.Panel1.Controls.Add(this.controlFieldPotentials1);
            this.splitContainerFields.Panel2.Controls.Add(this.tabControlFieldPotentials);
            this.controlFieldPotentials1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.controlFieldPotentials1.Name = "controlFieldPotentials1";
            this.tabControlFieldPotentials.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabControlFieldPotentials.Name = "tabControlFieldPotentials";
            this.contextMenuStripNeurons.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.enableRecordingSpikesToolStripMenuItem,
            this.toolStripMenuItemRecordAllFilteredSamples,
            this.excludeChannelToolStripMenuItem,
            this.toolStripSeparator2,
            this.makeAllThresholdsLikeThisToolStripMenuItem,
            this.makeAllCursorsLikeThisToolStripMenuItem,
            this.toolStripSeparator3,
            this.toolStripMenuItemUseAsReference,
            this.toolStripMenuItemReferenceAllToGround,
            this.toolStripSeparator4,
            this.enableAllToolStripMenuItem,
            this.disableAllToolStripMenuItem});
            this.contextMenuStripNeurons.Name = "contextMenuStripNeurons";
            this.contextMenuStripNeurons.Opening += new System.ComponentModel.CancelEventHandler(this.contextMenuStripNeurons_Opening);
            this.enableRecordingSpikesToolStripMenuItem.Name = "enableRecordingSpikesToolStripMenuItem";
            this.enableRecordingSpikesToolStripMenuItem.Text = "Enable spike recording";
            this.enableRecordingSpikesToolStripMenuItem.Click += new System.EventHandler(this.enableSpikeRecordingToolStripMenuItem_Click);
            this.toolStripMenuItemRecordAllFilteredSamples.Name = "toolStripMenuItemRecordAllFilteredSamples";
            this.toolStripMenuItemRecordAllFilteredSamples.Text = "Record all filtered samples";
            this.toolStripMenuItemRecordAllFilteredSamples.Click += new System.EventHandler(this.toolStripMenuItemRecordAllFilteredSamples_Click);
            this.excludeChannelToolStripMenuItem.Name = "excludeChannelToolStripMenuItem";
            this.excludeChannelToolStripMenuItem.Text = "Exclude channel";
            this.excludeChannelToolStripMenuItem.Click += new System.EventHandler(this.excludeChannelToolStripMenuItem_Click);
            this.makeAllThresholdsLikeThisToolStripMenuItem.Name = "makeAllThresholdsLikeThisToolStripMenuItem";
            this.makeAllThresholdsLikeThisToolStripMenuItem.Text = "Make all thresholds like this";
            this.makeAllThresholdsLikeThisToolStripMenuItem.Click += new System.EventHandler(this.makeAllThresholdsLikeThisToolStripMenuItem_Click);
            this.makeAllCursorsLikeThisToolStripMenuItem.Name = "makeAllCursorsLikeThisToolStripMenuItem";
            this.makeAllCursorsLikeThisToolStripMenuItem.Text = "Make all cursors like this";
            this.makeAllCursorsLikeThisToolStripMenuItem.Click += new System.EventHandler(this.makeAllCursorsLikeThisToolStripMenuItem_Click);
            this.toolStripMenuItemUseAsReference.Name = "toolStripMenuItemUseAsReference";
            this.toolStripMenuItemUseAsReference.Text = "Use as reference";
            this.toolStripMenuItemUseAsReference.Click += new System.EventHandler(this.toolStripMenuItemUseAsReference_Click);
            this.toolStripMenuItemReferenceAllToGround.Name = "toolStripMenuItemReferenceAllToGround";
            this.toolStripMenuItemReferenceAllToGround.Text = "Reference all to ground";
            this.toolStripMenuItemReferenceAllToGround.Click += new System.EventHandler(this.toolStripMenuItemReferenceAllChannelsToGround_Click);
            this.enableAllToolStripMenuItem.Name = "enableAllToolStripMenuItem";
            this.enableAllToolStripMenuItem.Text = "Enable spike recording on all channels";
            this.enableAllToolStripMenuItem.Click += new System.EventHandler(this.enableAllToolStripMenuItem_Click);
            this.disableAllToolStripMenuItem.Name = "disableAllToolStripMenuItem";
            this.disableAllToolStripMenuItem.Text = "Disable spike recording on all channels";
            this.disableAllToolStripMenuItem.Click += new System.EventHandler(this.disableAllToolStripMenuItem_Click);
            this.contextMenuStripSortBoxes.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.removeThisSortBoxToolStripMenuItem,
            this.removeAllSortBoxesToolStripMenuItem,
            this.toolStripMenuItemMakeAllSortBoxesLikeThis,
            this.deleteALLSortBoxesFromALLChannelsToolStripMenuItem,
            this.toolStripSeparator5,
            this.triggerAntidromicSpikesOnThisSortBoxToolStripMenuItem,
            this.toolStripSeparator6,
            this.toolStripMenuItemClearOnePanelClusterDots});
            this.contextMenuStripSortBoxes.Name = "contextMenuStripSortBoxes";
            this.contextMenuStripSortBoxes.Opening += new System.ComponentModel.CancelEventHandler(this.contextMenuStripSortBoxes_Opening);
            this.removeThisSortBoxToolStripMenuItem.Name = "removeThisSortBoxToolStripMenuItem";
            this.removeThisSortBoxToolStripMenuItem.Text = "Remove this sort box";
            this.removeThisSortBoxToolStripMenuItem.Click += new System.EventHandler(this.removeThisSortBoxToolStripMenuItem_Click);
            this.removeAllSortBoxesToolStripMenuItem.Name = "removeAllSortBoxesToolStripMenuItem";
            this.removeAllSortBoxesToolStripMenuItem.Text = "Remove all sort boxes";
            this.removeAllSortBoxesToolStripMenuItem.Click += new System.EventHandler(this.removeAllSortBoxesToolStripMenuItem_Click);
            this.toolStripMenuItemMakeAllSortBoxesLikeThis.Name = "toolStripMenuItemMakeAllSortBoxesLikeThis";
            this.toolStripMenuItemMakeAllSortBoxesLikeThis.Text = "Make all sort boxes like this";
            this.toolStripMenuItemMakeAllSortBoxesLikeThis.Click += new System.EventHandler(this.toolStripMenuItemMakeAllSortBoxesLikeThis_Click);
            this.deleteALLSortBoxesFromALLChannelsToolStripMenuItem.Name = "deleteALLSortBoxesFromALLChannelsToolStripMenuItem";
            this.deleteALLSortBoxesFromALLChannelsToolStripMenuItem.Text = "Delete ALL sort boxes from ALL channels";
            this.deleteALLSortBoxesFromALLChannelsToolStripMenuItem.Click += new System.EventHandler(this.deleteALLSortBoxesFromALLChannelsToolStripMenuItem_Click);
            this.triggerAntidromicSpikesOnThisSortBoxToolStripMenuItem.Name = "triggerAntidromicSpikesOnThisSortBoxToolStripMenuItem";
            this.triggerAntidromicSpikesOnThisSortBoxToolStripMenuItem.Text = "Trigger antidromic spikes on this sort box";
            this.triggerAntidromicSpikesOnThisSortBoxToolStripMenuItem.Click += new System.EventHandler(this.triggerAntidromicSpikesOnThisSortBoxToolStripMenuItem_Click);
            this.toolStripMenuItemClearOnePanelClusterDots.Name = "toolStripMenuItemClearOnePanelClusterDots";
            this.toolStripMenuItemClearOnePanelClusterDots.Text = "Clear cluster dots on this panel";
            this.toolStripMenuItemClearOnePanelClusterDots.Click += new System.EventHandler(this.toolStripMenuItemClearOnePanelClusterDots_Click);
            this.contextMenuStripLFP.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripMenuItemLFP_EnableLFP,
            this.toolStripSeparator9,
            this.toolStripMenuItemSetReferenceLFP,
            this.toolStripMenuItemReferenceAllChannelsToGroundEEG});
            this.contextMenuStripLFP.Name = "contextMenuStripLFP";
            this.contextMenuStripLFP.Opening += new System.ComponentModel.CancelEventHandler(this.contextMenuStripLFP_Opening);
            this.toolStripMenuItemLFP_EnableLFP.Name = "toolStripMenuItemLFP_EnableLFP";
            this.toolStripMenuItemLFP_EnableLFP.Text = "Record LFP";
            this.toolStripMenuItemLFP_EnableLFP.Click += new System.EventHandler(this.recordLFPToolStripMenuItem_Click);
            this.toolStripMenuItemSetReferenceLFP.Name = "toolStripMenuItemSetReferenceLFP";
            this.toolStripMenuItemSetReferenceLFP.Text = "Use as reference";
            this.toolStripMenuItemSetReferenceLFP.Click += new System.EventHandler(this.toolStripMenuItemSetReferenceLFP_Click);
            this.toolStripMenuItemReferenceAllChannelsToGroundEEG.Name = "toolStripMenuItemReferenceAllChannelsToGroundEEG";
            this.toolStripMenuItemReferenceAllChannelsToGroundEEG.Text = "Reference all to ground";
            this.toolStripMenuItemReferenceAllChannelsToGroundEEG.Click += new System.EventHandler(this.toolStripMenuItemReferenceAllChannelsToGroundEEG_Click);
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1180, 700);
            this.Controls.Add(this.panelMainTabContainer);
            this.Controls.Add(this.richTextBoxStatusLine);
            this.Controls.Add(this.panelTopBar);
            this.Controls.Add(this.menuStrip1);
            this.MainMenuStrip = this.menuStrip1;
            this.Name = "FormMain";
            this.Text = "NeuroPhys";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.MainForm_FormClosing);
            this.menuStrip1.ResumeLayout(false);
            this.menuStrip1.PerformLayout();
            this.toolStrip1.ResumeLayout(false);
            this.toolStrip1.PerformLayout();
            this.panelTopRightButtons.ResumeLayout(false);
            this.panelTopRightButtons.PerformLayout();
            this.panelTopBar.ResumeLayout(false);
            this.panelTopBar.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridViewClassicOutput)).EndInit();
            this.tabPageClassic.ResumeLayout(false);
            this.tabControlTextOutput.ResumeLayout(false);
            this.tabControlInputsOutputs.ResumeLayout(false);
            this.splitContainerSessionStatus.Panel1.ResumeLayout(false);
            this.splitContainerSessionStatus.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainerSessionStatus)).EndInit();
            this.splitContainerSessionStatus.ResumeLayout(false);
            this.tabPageRunStatus.ResumeLayout(false);
            this.tabPageCode.ResumeLayout(false);
            this.splitContainerSpikes.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainerSpikes)).EndInit();
            this.splitContainerSpikes.ResumeLayout(false);
            this.tabPageSpikes.ResumeLayout(false);
            this.splitContainerSorting.Panel1.ResumeLayout(false);
            this.splitContainerSorting.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainerSorting)).EndInit();
            this.splitContainerSorting.ResumeLayout(false);
            this.tabPageClusters.ResumeLayout(false);
            this.splitContainerRasters.Panel1.ResumeLayout(false);
            this.splitContainerRasters.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainerRasters)).EndInit();
            this.splitContainerRasters.ResumeLayout(false);
            this.tabPageRasters.ResumeLayout(false);
            this.splitContainerInterspike.Panel1.ResumeLayout(false);
            this.splitContainerInterspike.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainerInterspike)).EndInit();
            this.splitContainerInterspike.ResumeLayout(false);
            this.tabPageInterspike.ResumeLayout(false);
            this.splitContainerFields.Panel1.ResumeLayout(false);
            this.splitContainerFields.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainerFields)).EndInit();
            this.splitContainerFields.ResumeLayout(false);
            this.tabPageFieldPotentials.ResumeLayout(false);
            this.tabControlMain.ResumeLayout(false);
            this.panelMainTabContainer.ResumeLayout(false);
            this.contextMenuStripNeurons.ResumeLayout(false);
            this.contextMenuStripSortBoxes.ResumeLayout(false);
            this.contextMenuStripLFP.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
