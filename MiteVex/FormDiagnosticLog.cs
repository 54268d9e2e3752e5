/*
 * Shows a diagnostics window with an event-log text tab and a latency-graph tab, where a
 * ControlDiagnostic panel sits beside a PanelDiagnosticPlot. The constructor builds the controls,
 * links the plot to the control, loads the verbose setting from Preferences and hides the query
 * buttons and timing checkbox. Init must then be called with the board collection and main form.
 * Closing only hides the window unless the program is shutting down, so one instance can be shown
 * again with its log intact.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace MiteVex
{
    class FormDiagnosticLog : Form
    {
        private IContainer components;
        public RichTextBox richTextBoxPopupLog;
        Button buttonClearLog;
        TabControl tabControlLogWindow;
        TabPage tabPageEventLogTab;
        TabPage tabPageLatencyGraphTab;
        public CheckBox checkBoxPauseLog;
        public PanelDiagnosticPlot diagnosticLatencyGraph;
        CheckBox checkBoxReportHighSliceLatency;
        Button buttonQuery;
        Button buttonQuery2;
        private Button buttonBrowseLogFiles;
        public CheckBox checkBoxWriteTimingToDisk;
        public ControlDiagnostic diagnosticControl;
        /// <summary>
        /// Static, so every instance and other code share one flag; within this file only the
        /// checkbox handler sets it.
        /// </summary>
        public static bool WriteTimingToDisk;
        FormMain formMainRef;
        public SplitContainer splitContainerDiagnosticLog;
        Button buttonFTDI;

        public FormDiagnosticLog()
        {
            InitializeComponent();
            diagnosticLatencyGraph.Init(diagnosticControl);
            checkBoxReportHighSliceLatency.Checked = Preferences.Get(Preferences.PreferenceBoolean.VerboseDiagnosticMode);
            buttonQuery.Visible = false;
            buttonQuery2.Visible = false;
            checkBoxWriteTimingToDisk.Visible = false;
        }

        public void Init(ADBoardCollection _board, FormMain _mainRef)
        {
            // Completes the two-way link begun in the constructor, where the plot was given the
            // control.
            diagnosticControl.Init(diagnosticLatencyGraph);
            GridInformation gridInfo = new GridInformation();
            gridInfo.BoardRef = _board;
            gridInfo.UseWin32Graphics = false;
            diagnosticLatencyGraph.Init(gridInfo, null, 0);
            formMainRef = _mainRef;
        }

        private void ProgramLog_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (Program.ShuttingDown)
                return;
            // Cancelling and hiding keeps the form and its log text alive; during shutdown the
            // close goes ahead normally.
            e.Cancel = true;
            Hide();
        }

        private void buttonClearLog_Click(object sender, EventArgs e)
        {
            richTextBoxPopupLog.Text = "";
            EventAggregatorPhys.daqManager.EphysData.ClearDiagnosticData();
            // Clearing the text alone would leave the stored diagnostic data, so both are cleared
            // and the control's XGain is set back to 1.
            diagnosticControl.XGain = 1;
        }

        private void checkBoxReportHighSliceLatency_CheckedChanged(object sender, EventArgs e)
        {
            Preferences.Set(Preferences.PreferenceBoolean.VerboseDiagnosticMode, checkBoxReportHighSliceLatency.Checked);
        }

        private void buttonQuery_Click(object sender, EventArgs e)
        {
        }
        private void buttonQuery2_Click(object sender, EventArgs e)
        {
            Program.Query2Flag = true;
        }
        private void buttonBrowseLogFiles_Click(object sender, EventArgs e)
        {
            Program.BrowseToLogFolder();
        }
        private void checkBoxWriteTimingToDisk_CheckedChanged(object sender, EventArgs e)
        {
            WriteTimingToDisk = checkBoxWriteTimingToDisk.Checked;
        }

        private void buttonFTDI_Click(object sender, EventArgs e)
        {
            // formMainRef is assigned only in Init, so this handler relies on Init having run.
            Program.AppendDiagnosticLogTextTimestamp(formMainRef.USB.DeviceDictionaryForm.GetDeviceMapString(), 0);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            richTextBoxPopupLog = new RichTextBox();
            buttonClearLog = new Button();
            tabControlLogWindow = new TabControl();
            tabPageEventLogTab = new TabPage();
            tabPageLatencyGraphTab = new TabPage();
            splitContainerDiagnosticLog = new SplitContainer();
            diagnosticControl = new ControlDiagnostic();
            diagnosticLatencyGraph = new PanelDiagnosticPlot();
            checkBoxPauseLog = new CheckBox();
            checkBoxReportHighSliceLatency = new CheckBox();
            buttonQuery = new Button();
            buttonQuery2 = new Button();
            buttonBrowseLogFiles = new Button();
            checkBoxWriteTimingToDisk = new CheckBox();
            buttonFTDI = new Button();
            tabControlLogWindow.SuspendLayout();
            tabPageEventLogTab.SuspendLayout();
            tabPageLatencyGraphTab.SuspendLayout();
            ((ISupportInitialize)splitContainerDiagnosticLog).BeginInit();
            splitContainerDiagnosticLog.Panel1.SuspendLayout();
            splitContainerDiagnosticLog.Panel2.SuspendLayout();
            splitContainerDiagnosticLog.SuspendLayout();
            SuspendLayout();

            richTextBoxPopupLog.Dock = DockStyle.Fill;
            richTextBoxPopupLog.Location = new Point(3, 3);
            richTextBoxPopupLog.Name = "richTextBoxPopupLog";
            richTextBoxPopupLog.Size = new Size(776, 477);
            richTextBoxPopupLog.TabIndex = 0;
            richTextBoxPopupLog.Text = "";

            buttonClearLog.Location = new Point(3, 5);
            buttonClearLog.Name = "buttonClearLog";
            buttonClearLog.Size = new Size(105, 23);
            buttonClearLog.TabIndex = 1;
            buttonClearLog.Text = "Clear log display";
            buttonClearLog.UseVisualStyleBackColor = true;
            buttonClearLog.Click += new EventHandler(buttonClearLog_Click);

            tabControlLogWindow.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            tabControlLogWindow.Controls.Add(tabPageEventLogTab);
            tabControlLogWindow.Controls.Add(tabPageLatencyGraphTab);
            tabControlLogWindow.Location = new Point(-1, 34);
            tabControlLogWindow.Name = "tabControlLogWindow";
            tabControlLogWindow.SelectedIndex = 0;
            tabControlLogWindow.Size = new Size(790, 509);
            tabControlLogWindow.TabIndex = 2;

            tabPageEventLogTab.Controls.Add(richTextBoxPopupLog);
            tabPageEventLogTab.Location = new Point(4, 22);
            tabPageEventLogTab.Name = "tabPageEventLogTab";
            tabPageEventLogTab.Padding = new Padding(3);
            tabPageEventLogTab.Size = new Size(782, 483);
            tabPageEventLogTab.TabIndex = 0;
            tabPageEventLogTab.Text = "Event Log";
            tabPageEventLogTab.UseVisualStyleBackColor = true;

            tabPageLatencyGraphTab.Controls.Add(splitContainerDiagnosticLog);
            tabPageLatencyGraphTab.Location = new Point(4, 22);
            tabPageLatencyGraphTab.Name = "tabPageLatencyGraphTab";
            tabPageLatencyGraphTab.Padding = new Padding(3);
            tabPageLatencyGraphTab.Size = new Size(782, 483);
            tabPageLatencyGraphTab.TabIndex = 1;
            tabPageLatencyGraphTab.Text = "Latency graphs";
            tabPageLatencyGraphTab.UseVisualStyleBackColor = true;

            splitContainerDiagnosticLog.Dock = DockStyle.Fill;
            splitContainerDiagnosticLog.FixedPanel = FixedPanel.Panel1;
            splitContainerDiagnosticLog.Location = new Point(3, 3);
            splitContainerDiagnosticLog.Name = "splitContainerDiagnosticLog";
            splitContainerDiagnosticLog.Panel1.Controls.Add(diagnosticControl);
            splitContainerDiagnosticLog.Panel2.Controls.Add(diagnosticLatencyGraph);
            splitContainerDiagnosticLog.Size = new Size(776, 477);
            splitContainerDiagnosticLog.SplitterDistance = 199;
            splitContainerDiagnosticLog.TabIndex = 0;

            diagnosticControl.Dock = DockStyle.Fill;
            diagnosticControl.Location = new Point(0, 0);
            diagnosticControl.Margin = new Padding(4, 5, 4, 5);
            diagnosticControl.Name = "diagnosticControl";
            diagnosticControl.Size = new Size(199, 477);
            diagnosticControl.TabIndex = 0;

            diagnosticLatencyGraph.BackColor = Color.Black;
            diagnosticLatencyGraph.Dock = DockStyle.Fill;
            diagnosticLatencyGraph.Location = new Point(0, 0);
            diagnosticLatencyGraph.Name = "diagnosticLatencyGraph";
            diagnosticLatencyGraph.Overlay = false;
            diagnosticLatencyGraph.Size = new Size(573, 477);
            diagnosticLatencyGraph.TabIndex = 1;
            ((Panel)diagnosticLatencyGraph).TabStop = true;
            diagnosticLatencyGraph.VUI = null;

            checkBoxPauseLog.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            checkBoxPauseLog.AutoSize = true;
            checkBoxPauseLog.Location = new Point(632, 9);
            checkBoxPauseLog.Name = "checkBoxPauseLog";
            checkBoxPauseLog.Size = new Size(56, 17);
            checkBoxPauseLog.TabIndex = 3;
            checkBoxPauseLog.Text = "Pause";
            checkBoxPauseLog.UseVisualStyleBackColor = true;

            checkBoxReportHighSliceLatency.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            checkBoxReportHighSliceLatency.AutoSize = true;
            checkBoxReportHighSliceLatency.Location = new Point(694, 9);
            checkBoxReportHighSliceLatency.Name = "checkBoxReportHighSliceLatency";
            checkBoxReportHighSliceLatency.Size = new Size(82, 17);
            checkBoxReportHighSliceLatency.TabIndex = 4;
            checkBoxReportHighSliceLatency.Text = "Verbose log";
            checkBoxReportHighSliceLatency.UseVisualStyleBackColor = true;
            checkBoxReportHighSliceLatency.CheckedChanged += new EventHandler(checkBoxReportHighSliceLatency_CheckedChanged);

            buttonQuery.Location = new Point(309, 5);
            buttonQuery.Name = "buttonQuery";
            buttonQuery.Size = new Size(75, 23);
            buttonQuery.TabIndex = 5;
            buttonQuery.Text = "Query1+2";
            buttonQuery.UseVisualStyleBackColor = true;
            buttonQuery.Click += new EventHandler(buttonQuery_Click);

            buttonQuery2.Location = new Point(390, 5);
            buttonQuery2.Name = "buttonQuery2";
            buttonQuery2.Size = new Size(75, 23);
            buttonQuery2.TabIndex = 6;
            buttonQuery2.Text = "Query2";
            buttonQuery2.UseVisualStyleBackColor = true;
            buttonQuery2.Click += new EventHandler(buttonQuery2_Click);

            buttonBrowseLogFiles.Location = new Point(114, 5);
            buttonBrowseLogFiles.Name = "buttonBrowseLogFiles";
            buttonBrowseLogFiles.Size = new Size(105, 23);
            buttonBrowseLogFiles.TabIndex = 7;
            buttonBrowseLogFiles.Text = "Browse log files";
            buttonBrowseLogFiles.UseVisualStyleBackColor = true;
            buttonBrowseLogFiles.Click += new EventHandler(buttonBrowseLogFiles_Click);

            checkBoxWriteTimingToDisk.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            checkBoxWriteTimingToDisk.AutoSize = true;
            checkBoxWriteTimingToDisk.Location = new Point(471, 9);
            checkBoxWriteTimingToDisk.Name = "checkBoxWriteTimingToDisk";
            checkBoxWriteTimingToDisk.Size = new Size(144, 17);
            checkBoxWriteTimingToDisk.TabIndex = 8;
            checkBoxWriteTimingToDisk.Text = "Save red plots to disk file";
            checkBoxWriteTimingToDisk.UseVisualStyleBackColor = true;
            checkBoxWriteTimingToDisk.CheckedChanged += new EventHandler(checkBoxWriteTimingToDisk_CheckedChanged);

            buttonFTDI.Location = new Point(225, 5);
            buttonFTDI.Name = "buttonFTDI";
            buttonFTDI.Size = new Size(75, 23);
            buttonFTDI.TabIndex = 9;
            buttonFTDI.Text = "FTDI";
            buttonFTDI.UseVisualStyleBackColor = true;
            buttonFTDI.Click += new EventHandler(buttonFTDI_Click);

            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(788, 543);
            Controls.Add(buttonFTDI);
            Controls.Add(checkBoxWriteTimingToDisk);
            Controls.Add(buttonBrowseLogFiles);
            Controls.Add(buttonQuery2);
            Controls.Add(buttonQuery);
            Controls.Add(checkBoxReportHighSliceLatency);
            Controls.Add(checkBoxPauseLog);
            Controls.Add(tabControlLogWindow);
            Controls.Add(buttonClearLog);
            Name = "FormDiagnosticLog";
            Text = "Diagnostics";
            TopMost = true;
            FormClosing += new FormClosingEventHandler(ProgramLog_FormClosing);
            tabControlLogWindow.ResumeLayout(false);
            tabPageEventLogTab.ResumeLayout(false);
            tabPageLatencyGraphTab.ResumeLayout(false);
            splitContainerDiagnosticLog.Panel1.ResumeLayout(false);
            splitContainerDiagnosticLog.Panel2.ResumeLayout(false);
            ((ISupportInitialize)splitContainerDiagnosticLog).EndInit();
            splitContainerDiagnosticLog.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
