/*
 * Left-hand settings pane that turns spinner, combo box and radio button input into the zoom
 * gains, trace choice and buffer length read by a separate plot panel. The constructor fills the
 * diagnostic-type list and restores its saved index. Init must run next: it links the plot panel
 * and restores the green-trace mode and the DAQ buffer length. Each handler then updates the
 * shared fields and, once the panel is linked, asks it to repaint.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace MiteVex
{
    /// <summary>
    /// Left-hand pane of the latency graph. Zoom spinners hold log2 exponents, and each green-trace
    /// mode keeps its own buffer length.
    /// </summary>
    class ControlDiagnostic : UserControl
    {
        private IContainer components;
        private NumericUpDown numericUpDownYGain;
        private Label labelYmag;
        public TextBox textBoxStatus;
        private NumericUpDown numericUpDownBufferSize;
        private Label label3;
        private Label labelRedTraceId;
        private Label labelXmag;
        private NumericUpDown numericUpDownXGain;
        private ComboBox comboBoxDiagnosticType;
        private RadioButton radioButtonSliceGap;
        private RadioButton radioButtonDaqSkew;

        /// <summary>
        /// Stays null until Init runs, so every handler checks it before asking for a repaint.
        /// </summary>
        PanelDiagnosticPlot latencyGraphPanel;
        /// <summary>
        /// Both gains are 2^spinner. For example, Y spinner 5 gives 32, and X spinner 1.5 gives
        /// about 2.83.
        /// </summary>
        public double YGain = 1.0;
        public double XGain = 1.0;
        /// <summary>
        /// Only the DAQ length is saved to preferences. The slice length starts at 2000 each time.
        /// </summary>
        int bufferSizeSlice = 2000;
        int bufferSizeDAQ = 500;

        public ControlDiagnostic()
        {
            InitializeComponent();
            var ee = Preferences.PreferenceIntegerDictionary[Preferences.PreferenceInteger.DiagnosticType];

            // The combo items follow the enumeration order of the names dictionary, so the stored
            // index only means something while that order stays the same.
            foreach (KeyValuePair<Preferences.DiagnosticType, string> kvp in Preferences.DiagnosticTypeNames)
            {
                comboBoxDiagnosticType.Items.Add(kvp.Value);
            }
            int ind = Preferences.Get(Preferences.PreferenceInteger.DiagnosticType);
            // A stored index outside the list falls back to 0 and is written back. The flag stops
            // the loaded value from being saved again.
            if (ind >= 0 && ind < comboBoxDiagnosticType.Items.Count)
            {
                disablePreferenceUpdating = true;
                comboBoxDiagnosticType.SelectedIndex = ind;
                disablePreferenceUpdating = false;
            }
            else
            {
                comboBoxDiagnosticType.SelectedIndex = 0;
                Preferences.Set(Preferences.PreferenceInteger.DiagnosticType, 0);
            }
        }
        /// <summary>
        /// Throws InvalidCastException if the panel passed in is not a PanelDiagnosticPlot.
        /// </summary>
        public void Init(Panel _p)
        {
            latencyGraphPanel = (PanelDiagnosticPlot)_p;
            // Checking the radio copies bufferSizeDAQ into the spinner, whose handler saves it, so
            // the stored size is loaded first. A stored size above the spinner maximum of 100000
            // makes the assignment throw.
            bufferSizeDAQ = Preferences.Get(Preferences.PreferenceInteger.DAQdiagnosticBufferSize);
            // The designer leaves both radios unchecked. If the stored flag is false, Checked does
            // not change, no handler runs, and both radios stay unchecked.
            radioButtonDaqSkew.Checked = Preferences.ShowNISkewNotSliceSkew;
            // In that unchecked case this returns the slice length of 2000. That matches the
            // designer value, so the buffer handler does not fire.
            numericUpDownBufferSize.Value = GetCurrentBufferSize();
            // The designer set the Y value 5 before attaching its handler, so YGain stays 1.0
            // until it is computed here.
            YGain = System.Math.Pow(2, (double)numericUpDownYGain.Value);
        }

        private void numericUpDownYGain_ValueChanged(object sender, EventArgs e)
        {
            YGain = System.Math.Pow(2, (double)numericUpDownYGain.Value);
            if (latencyGraphPanel != null)
                latencyGraphPanel.Invalidate();
        }
        /// <summary>
        /// Returns the slice length whenever the DAQ radio is not checked, including when neither
        /// radio is checked.
        /// </summary>
        public int GetCurrentBufferSize()
        {
            return radioButtonDaqSkew.Checked ? bufferSizeDAQ : bufferSizeSlice;
        }
        private void numericUpDownBufferSize_ValueChanged(object sender, EventArgs e)
        {
            // Values below 100 are ignored. The spinner shows the typed number, but the buffer
            // keeps its old length.
            if ((int)numericUpDownBufferSize.Value < 100) return;
            // Only the DAQ length is written to preferences here. A slice length typed by the user
            // is lost on restart.
            if (radioButtonDaqSkew.Checked)
            {
                bufferSizeDAQ = (int)numericUpDownBufferSize.Value;
                Preferences.Set(Preferences.PreferenceInteger.DAQdiagnosticBufferSize, bufferSizeDAQ);
            }
            else
            {
                bufferSizeSlice = (int)numericUpDownBufferSize.Value;
            }
            // A change in buffer length triggers a full erase-and-redraw, while a gain change only
            // invalidates.
            if (latencyGraphPanel != null)
                latencyGraphPanel.InvalidateEraseRedraw();
        }

        private void numericUpDownXGain_ValueChanged(object sender, EventArgs e)
        {
            XGain = System.Math.Pow(2, (double)numericUpDownXGain.Value);
            if (latencyGraphPanel != null)
                latencyGraphPanel.Invalidate();
        }
        /// <summary>
        /// Set only around the constructor's restore, so a user's selection is always saved.
        /// </summary>
        bool disablePreferenceUpdating;
        private void comboBoxDiagnosticType_SelectedIndexChanged(object sender, EventArgs e)
        {
            // An index of -1, meaning nothing is selected, is never stored.
            if (comboBoxDiagnosticType.SelectedIndex >= 0 && !disablePreferenceUpdating)
            {
                Preferences.Set(Preferences.PreferenceInteger.DiagnosticType, comboBoxDiagnosticType.SelectedIndex);
            }
        }
        /// <summary>
        /// The increment is in log2 units and is clamped to the spinner range. For example, 1.0 +
        /// 0.5 gives 1.5. Setting Value fires the X handler, which recomputes XGain and redraws.
        /// </summary>
        public void Zoom(double increment)
        {
            decimal dd = numericUpDownXGain.Value;
            // A zero step returns before Value is touched, so no handler runs and nothing is
            // redrawn.
            if (increment == 0) return;
            dd += (decimal)increment;
            // The X spinner keeps the default range of 0 to 100. For example, 99.5 + 1 is clamped
            // to 100, and steps below 0 stop at 0, so XGain never drops below 1.
            if (dd > numericUpDownXGain.Maximum)
                dd = numericUpDownXGain.Maximum;
            if (dd < numericUpDownXGain.Minimum)
                dd = numericUpDownXGain.Minimum;
            numericUpDownXGain.Value = dd;
        }

        /// <summary>
        /// Both radios route here and only the checked one counts, so the uncheck event changes
        /// nothing extra.
        /// </summary>
        private void UpdateGreenTraceSetting()
        {
            // Setting the buffer spinner here fires its handler, which stores the value if it is
            // at least 100. A value below 100 is ignored, so the mode's length is left as it was.
            if (radioButtonSliceGap.Checked)
            {
                Preferences.ShowNISkewNotSliceSkew = false;
                numericUpDownBufferSize.Value = bufferSizeSlice;
            }
            else if (radioButtonDaqSkew.Checked)
            {
                Preferences.ShowNISkewNotSliceSkew = true;
                numericUpDownBufferSize.Value= bufferSizeDAQ;
            }
        }

        private void radioButtonSliceGap_CheckedChanged(object sender, EventArgs e)
        {
            UpdateGreenTraceSetting();
        }

        private void radioButtonDaqSkew_CheckedChanged(object sender, EventArgs e)
        {
            UpdateGreenTraceSetting();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// The Y and buffer spinners get their start values before their handlers are attached, so
        /// those assignments do not fire the handlers. The Y and X spinners keep the default range
        /// of 0 to 100, and the buffer spinner has a range of 0 to 100000.
        /// </summary>
        private void InitializeComponent()
        {
            numericUpDownYGain = new NumericUpDown();
            labelYmag = new Label();
            textBoxStatus = new TextBox();
            numericUpDownBufferSize = new NumericUpDown();
            label3 = new Label();
            labelRedTraceId = new Label();
            labelXmag = new Label();
            numericUpDownXGain = new NumericUpDown();
            comboBoxDiagnosticType = new ComboBox();
            radioButtonSliceGap = new RadioButton();
            radioButtonDaqSkew = new RadioButton();
            ((ISupportInitialize)numericUpDownYGain).BeginInit();
            ((ISupportInitialize)numericUpDownBufferSize).BeginInit();
            ((ISupportInitialize)numericUpDownXGain).BeginInit();
            SuspendLayout();

            numericUpDownYGain.Location = new Point(4, 44);
            numericUpDownYGain.Name = "numericUpDownYGain";
            numericUpDownYGain.Size = new Size(53, 20);
            numericUpDownYGain.TabIndex = 1;
            numericUpDownYGain.TextAlign = HorizontalAlignment.Right;
            numericUpDownYGain.Value = new decimal(new int[] { 5, 0, 0, 0 });
            numericUpDownYGain.ValueChanged += new EventHandler(numericUpDownYGain_ValueChanged);

            labelYmag.AutoSize = true;
            labelYmag.Location = new Point(63, 50);
            labelYmag.Name = "labelYmag";
            labelYmag.Size = new Size(91, 13);
            labelYmag.TabIndex = 2;
            labelYmag.Text = "Y mag (log2 units)";

            textBoxStatus.Location = new Point(0, 168);
            textBoxStatus.Multiline = true;
            textBoxStatus.Name = "textBoxStatus";
            textBoxStatus.Size = new Size(160, 315);
            textBoxStatus.TabIndex = 3;

            numericUpDownBufferSize.Location = new Point(4, 142);
            numericUpDownBufferSize.Maximum = new decimal(new int[] { 100000, 0, 0, 0 });
            numericUpDownBufferSize.Name = "numericUpDownBufferSize";
            numericUpDownBufferSize.Size = new Size(60, 20);
            numericUpDownBufferSize.TabIndex = 6;
            numericUpDownBufferSize.Value = new decimal(new int[] { 2000, 0, 0, 0 });
            numericUpDownBufferSize.ValueChanged += new EventHandler(numericUpDownBufferSize_ValueChanged);

            label3.AutoSize = true;
            label3.Location = new Point(70, 144);
            label3.Name = "label3";
            label3.Size = new Size(75, 13);
            label3.TabIndex = 7;
            label3.Text = "buffer samples";

            labelRedTraceId.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            labelRedTraceId.Location = new Point(4, 0);
            labelRedTraceId.Name = "labelRedTraceId";
            labelRedTraceId.Size = new Size(153, 16);
            labelRedTraceId.TabIndex = 10;
            labelRedTraceId.Text = "What to plot for red trace:";

            labelXmag.AutoSize = true;
            labelXmag.Location = new Point(63, 76);
            labelXmag.Name = "labelXmag";
            labelXmag.Size = new Size(91, 13);
            labelXmag.TabIndex = 12;
            labelXmag.Text = "X mag (log2 units)";

            numericUpDownXGain.DecimalPlaces = 1;
            numericUpDownXGain.Location = new Point(4, 70);
            numericUpDownXGain.Name = "numericUpDownXGain";
            numericUpDownXGain.Size = new Size(53, 20);
            numericUpDownXGain.TabIndex = 11;
            numericUpDownXGain.TextAlign = HorizontalAlignment.Right;
            numericUpDownXGain.ValueChanged += new EventHandler(numericUpDownXGain_ValueChanged);

            comboBoxDiagnosticType.FormattingEnabled = true;
            comboBoxDiagnosticType.Location = new Point(4, 19);
            comboBoxDiagnosticType.Name = "comboBoxDiagnosticType";
            comboBoxDiagnosticType.Size = new Size(150, 21);
            comboBoxDiagnosticType.TabIndex = 13;
            comboBoxDiagnosticType.SelectedIndexChanged += new EventHandler(comboBoxDiagnosticType_SelectedIndexChanged);

            radioButtonSliceGap.AutoSize = true;
            radioButtonSliceGap.Location = new Point(7, 96);
            radioButtonSliceGap.Margin = new Padding(2, 2, 2, 2);
            radioButtonSliceGap.Name = "radioButtonSliceGap";
            radioButtonSliceGap.Size = new Size(124, 17);
            radioButtonSliceGap.TabIndex = 14;
            radioButtonSliceGap.TabStop = true;
            radioButtonSliceGap.Text = "Green=slice gap (ms)";
            radioButtonSliceGap.UseVisualStyleBackColor = true;
            radioButtonSliceGap.CheckedChanged += new EventHandler(radioButtonSliceGap_CheckedChanged);

            radioButtonDaqSkew.AutoSize = true;
            radioButtonDaqSkew.Location = new Point(7, 118);
            radioButtonDaqSkew.Margin = new Padding(2, 2, 2, 2);
            radioButtonDaqSkew.Name = "radioButtonDaqSkew";
            radioButtonDaqSkew.Size = new Size(133, 17);
            radioButtonDaqSkew.TabIndex = 15;
            radioButtonDaqSkew.TabStop = true;
            radioButtonDaqSkew.Text = "Green=DAQ skew (ms)";
            radioButtonDaqSkew.UseVisualStyleBackColor = true;
            radioButtonDaqSkew.CheckedChanged += new EventHandler(radioButtonDaqSkew_CheckedChanged);

            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            Controls.Add(radioButtonDaqSkew);
            Controls.Add(radioButtonSliceGap);
            Controls.Add(comboBoxDiagnosticType);
            Controls.Add(labelXmag);
            Controls.Add(numericUpDownXGain);
            Controls.Add(labelRedTraceId);
            Controls.Add(label3);
            Controls.Add(numericUpDownBufferSize);
            Controls.Add(textBoxStatus);
            Controls.Add(labelYmag);
            Controls.Add(numericUpDownYGain);
            Name = "ControlDiagnostic";
            Size = new Size(160, 486);
            ((ISupportInitialize)numericUpDownYGain).EndInit();
            ((ISupportInitialize)numericUpDownBufferSize).EndInit();
            ((ISupportInitialize)numericUpDownXGain).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
