/*
 * Lets the user choose what triggers the raster (none, stimulation pulses, paired pulses,
 * antidromic pulses or a parallel port edge) and edit pulse interval, pulse width, paired pulse
 * interval, antidromic latency, audio volume and mute. Source and audio choices go out through
 * EventAggregatorPhys trigger calls. The pulse timing values are checked against each other and
 * stored in Preferences, and OnPaint loads them back into the boxes. Other threads call the Report
 * methods and raise EventAggregatorPhys events, and these paths use BeginInvoke to move control
 * updates onto the UI thread.
 */
using System;
using System.Drawing;
namespace MiteVex
{
    /// <summary>
    /// Side panel choosing the raster trigger source and editing the stimulation preferences. It
    /// also shows counts, latencies and pulse warnings that other threads push in.
    /// </summary>
    class ControlRasters : DummyRasters
    {
        /// <summary>
        /// Read-only log. ReportStimulationLatency adds one line to it for each latency reported.
        /// </summary>
        public System.Windows.Forms.TextBox textBoxStatus;
        private System.Windows.Forms.Label label1;
        public System.Windows.Forms.NumericUpDown numericUpDownSoftGain;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.NumericUpDown numericUpDownMaxAntidromicLatency;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.TextBox textBoxAntidromicStimulations;
        public System.Windows.Forms.TrackBar trackBarVolume;
        public System.Windows.Forms.CheckBox checkBoxMute;
        public System.Windows.Forms.NumericUpDown numericUpDownMillisecondsBetweenPulses;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label5;
        public System.Windows.Forms.NumericUpDown numericUpDownPairedPulseInterval;
        private System.Windows.Forms.RadioButton radioButtonStimulation;
        private System.Windows.Forms.RadioButton radioButtonPairedPulses;
        private System.Windows.Forms.RadioButton radioButtonAntidromic;
        private System.Windows.Forms.RadioButton radioButtonNone;
        private System.Windows.Forms.TextBox textBoxPulseErrors;
        private System.Windows.Forms.RadioButton radioButtonParallelPort;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.ComboBox comboBoxPolarity;
        private System.Windows.Forms.RadioButton radioButtonBehaviorEvents;
        public System.Windows.Forms.NumericUpDown numericUpDown1;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.Label label8;
        public System.Windows.Forms.NumericUpDown numericUpDownPulseWidthMicroseconds;

        private Color originalColor = Color.Transparent;
        /// <summary>
        /// The controls are built before the three EventAggregatorPhys subscriptions, so a raised
        /// event never finds them null. Inside InitializeComponent, radioButtonNone is checked
        /// before its handler is attached, so construction sends no stimulation type.
        /// </summary>
        public ControlRasters()
        {
            InitializeComponent();
            // Index 0 is "Rising", so the parallel port handler always has a polarity to read.
            comboBoxPolarity.SelectedIndex = 0;
            EventAggregatorPhys.AudioChanged += EventAggregator_OnAudioChanged;
            EventAggregatorPhys.AudioClipped += trackBarSetAudioClippedWarning;
            EventAggregatorPhys.SetStimulationType += EventAggregatorPhys_SetStimulationType;
        }

        private void EventAggregatorPhys_SetStimulationType(EventAggregatorPhys.RasterEventTypeEnum stimType, double latency)
        {
            // Only None is mirrored onto the radio buttons. Other types leave the current
            // selection as it is.
            if (stimType == EventAggregatorPhys.RasterEventTypeEnum.None)
            {
                // The event can arrive off the UI thread, so the call is re-posted to the
                // control's thread before touching the radio button.
                if (InvokeRequired)
                {
                    BeginInvoke(new Action(() =>
                    {
                        EventAggregatorPhys_SetStimulationType(stimType, latency);
                    }));
                    return;
                }
                // If the button was not yet checked, this raises radioButtonNone_CheckedChanged,
                // which sends None again. Assigning true to a button that is already checked
                // raises nothing, so a repeated None stops here.
                radioButtonNone.Checked = true;
            }
        }

        // Receive the event and update checkBoxMute
        private new void EventAggregator_OnAudioChanged(EventAggregatorPhys.AudioEnabledState state)
        {
            // On gives an unticked box and Off a ticked one, the same mapping
            // checkBoxMute_CheckedChanged uses, so the box and the audio state agree. Any other
            // state value is ignored. A real change of Checked raises checkBoxMute_CheckedChanged;
            // assigning the value the box already has raises nothing.
            if (state == EventAggregatorPhys.AudioEnabledState.On)
            {
                EventAggregatorPhys.SuspendAudioHandlerOnce = true; // because we will call on again, and we don't want to loop

                // BeginInvoke needs a window handle. Before the handle exists, the mute state
                // change is dropped.
                if (IsHandleCreated)
                {
                    BeginInvoke(new Action(() =>
                    {
                        checkBoxMute.Checked = false;
                    }));
                }
                EventAggregatorPhys.SuspendAudioHandlerOnce = false;
            }
            else if (state == EventAggregatorPhys.AudioEnabledState.Off)
            {
                EventAggregatorPhys.SuspendAudioHandlerOnce = true; // because we will call on again, and we don't want to loop

                if (IsHandleCreated)
                {
                    BeginInvoke(new Action(() =>
                    {
                        checkBoxMute.Checked = true;
                    }));
                }
                EventAggregatorPhys.SuspendAudioHandlerOnce = false;
            }
        }
        /// <summary>
        /// Turns the volume slider red while warning is true and back to its captured default when
        /// false. Calls from other threads are first re-posted to the UI thread.
        /// </summary>
        public void trackBarSetAudioClippedWarning(bool warning)
        {
            if (this.InvokeRequired)
            {
                BeginInvoke(new Action(() =>
                {
                    trackBarSetAudioClippedWarning(warning);
                }));
                return;
            }
            // Transparent marks "not captured yet", so the default color is stored on the first
            // call, before red can be applied.
            if (originalColor == Color.Transparent)
            {
                // remember default color
                originalColor = trackBarVolume.BackColor;
            }
            trackBarVolume.BackColor = warning ? Color.Red : originalColor;
        }
        protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
        {
            // Every paint reloads the three preferences. Assigning an unchanged Value raises no
            // ValueChanged. A changed one runs the validating handlers below, which check against
            // the other stored preference, so interval is loaded before width.
            numericUpDownMillisecondsBetweenPulses.Value = Preferences.Get(Preferences.PreferenceInteger.AntidromicPulseIntervalMilliseconds);
            // Stored values must lie within each box's Minimum and Maximum (0 to 10000 ms for the
            // intervals, 0 to 20000 µs for the width), or the Value setter throws
            // ArgumentOutOfRangeException.
            numericUpDownPairedPulseInterval.Value = Preferences.Get(Preferences.PreferenceInteger.AntidromicPairedPulseIntervalMilliseconds);
            numericUpDownPulseWidthMicroseconds.Value = Preferences.Get(Preferences.PreferenceInteger.AntidromicPulseDurationMicroseconds);
            base.OnPaint(e);
        }


        /// <summary>
        /// Replaces the shown count, including the "0" written when the antidromic or parallel port
        /// source is selected.
        /// </summary>
        public void ReportNumStimulations(int num)
        {
            if (this.InvokeRequired)
            {
                BeginInvoke(new Action(() =>
                {
                    textBoxAntidromicStimulations.Text = num.ToString();
                }));
                return;
            }
            textBoxAntidromicStimulations.Text = num.ToString();
        }
        /// <summary>
        /// Each call adds one line, "Latency : " plus the value from Program.FormatValue and "s",
        /// since the latency is in seconds.
        /// </summary>
        public void ReportStimulationLatency(double latency)
        {
            if (this.InvokeRequired)
            {
                BeginInvoke(new Action(() =>
                {
                    textBoxStatus.AppendText("Latency : " + Program.FormatValue(latency, 2) + "s\n");
                }));
                return;
            }
            textBoxStatus.AppendText("Latency : " + Program.FormatValue(latency, 2) + "s\n");
        }

        /// <summary>
        /// Replaces the whole pulse error text, which also overwrites the paired pulse warning set
        /// by numericUpDownPairedPulseInterval_ValueChanged.
        /// </summary>
        public void ReportText(string txt)
        {
            if (this.InvokeRequired)
            {
                BeginInvoke(new Action(() =>
                {
                    textBoxPulseErrors.Text = txt;
                }));
                return;
            }
            textBoxPulseErrors.Text = txt;
        }
        private void numericUpDownSoftGain_ValueChanged(object sender, EventArgs e)
        {
            // A negative index means no chamber is selected, and zoom is not applied.
            if (EventAggregatorPhys.SelectedEphysChamberIndex < 0) return;
            // The designer range is -2 to 3.
            CalculateSetZoomX((float)numericUpDownSoftGain.Value);
        }

        private void numericUpDownMillisecondsBetweenPulses_ValueChanged(object sender, EventArgs e)
        {
            int pulseUs = Preferences.Get(Preferences.PreferenceInteger.AntidromicPulseDurationMicroseconds);
            // Integer arithmetic truncates. With 2000 µs, 3000/1000 = 3, so the interval must
            // exceed 3 ms and is reset to 4. With 500 µs the limit truncates to 0.
            if (numericUpDownMillisecondsBetweenPulses.Value <= pulseUs * 3/2/1000)
            {
                // The message shows the pulse duration, for example 2.000ms for 2000 µs, not the
                // computed limit.
                GalmevanLibrary.Tools.MessageBoxTopMost("Cannot set pulse interval smaller than 1.5x pulse duration " + (pulseUs / 1000.0).ToString("0.000") + "ms");
                // Setting Value re-enters this handler. The new value passes the check, so the
                // preference is still saved.
                numericUpDownMillisecondsBetweenPulses.Value = pulseUs*3/2/1000+1;
            }
            // In the 2000 µs example, the re-entered call saves 4, and this line then saves 4
            // again, because Value already holds the corrected number.
            Preferences.Set(Preferences.PreferenceInteger.AntidromicPulseIntervalMilliseconds,(int)numericUpDownMillisecondsBetweenPulses.Value);
        }
        


        private void numericUpDownMaxAntidromicLatency_ValueChanged(object sender, EventArgs e)
        {
            // Milliseconds become seconds, for example 2.5 becomes 0.0025. NoChange updates only
            // the latency.
            EventAggregatorPhys.TriggerSetStimulationType(EventAggregatorPhys.RasterEventTypeEnum.NoChange,(double)numericUpDownMaxAntidromicLatency.Value/1000.0);
        }

        /// <summary>
        /// Ticked means muted and sends Off, unticked sends On. Volume goes as -1 here, while
        /// trackBarVolume_Scroll sends the slider value.
        /// </summary>
        private void checkBoxMute_CheckedChanged(object sender, EventArgs e)
        {
            EventAggregatorPhys.TriggerSetAudio(checkBoxMute.Checked ? EventAggregatorPhys.AudioEnabledState.Off : EventAggregatorPhys.AudioEnabledState.On, -1, -1, -1); // send all the rest as -1, so we can use the min/max they record themselves.  Otherwise, it would leave them all as we set them just before this statement.
            
        }

        private void trackBarVolume_Scroll(object sender, EventArgs e)
        {
            // Moving the slider always sends On, so dragging it also requests unmuting.
            EventAggregatorPhys.TriggerSetAudio(EventAggregatorPhys.AudioEnabledState.On, trackBarVolume.Value, -1, -1); // send all the rest as -1, so we can use the min/max they record themselves.  Otherwise, it would leave them all as we set them just before this statement.
            
        }

        private void radioButtonStimulation_CheckedChanged(object sender, EventArgs e)
        {
            // CheckedChanged also fires on the button being cleared. The Checked guard sends only
            // for the newly selected source.
            if (radioButtonStimulation.Checked) EventAggregatorPhys.TriggerSetStimulationType(EventAggregatorPhys.RasterEventTypeEnum.PeriodicStimulation, -1);
        }

        /// <summary>
        /// Sent only when this button becomes checked, as in the other source handlers.
        /// </summary>
        private void radioButtonPairedPulses_CheckedChanged(object sender, EventArgs e)
        {
            if (radioButtonPairedPulses.Checked) EventAggregatorPhys.TriggerSetStimulationType(EventAggregatorPhys.RasterEventTypeEnum.PeriodicPairedPulse, -1);
        }

        private void radioButtonAntidromic_CheckedChanged(object sender, EventArgs e)
        {
            if (radioButtonAntidromic.Checked)
            {
                EventAggregatorPhys.TriggerSetStimulationType(EventAggregatorPhys.RasterEventTypeEnum.AntidromicStimulation,-1);
                // The displayed stimulation count restarts when this source is chosen.
                textBoxAntidromicStimulations.Text = "0";
            }
        }

        private void numericUpDownPairedPulseInterval_ValueChanged(object sender, EventArgs e)
        {
            // The value is saved first because the check below reads it back from Preferences.
            Preferences.Set(Preferences.PreferenceInteger.AntidromicPairedPulseIntervalMilliseconds, (int)numericUpDownPairedPulseInterval.Value);

            // Check for unintended regime: pairedPulseMs * 1000 < pulseUs
            if (Preferences.Get(Preferences.PreferenceInteger.AntidromicPairedPulseIntervalMilliseconds)*1000 <
                Preferences.Get(Preferences.PreferenceInteger.AntidromicPulseDurationMicroseconds))
            {
                // Example: an interval of 1 ms gives 1000, which is below a 2000 µs width, so the
                // warning appears. The interval has already been saved and is kept as entered.
                textBoxPulseErrors.Text = "Warning: paired pulse interval is less than pulse duration.  Pulses will merge together.";
            }
        }

        /// <summary>
        /// Also raised when EventAggregatorPhys_SetStimulationType checks this button after a None
        /// event from another thread.
        /// </summary>
        private void radioButtonNone_CheckedChanged(object sender, EventArgs e)
        {
            if (radioButtonNone.Checked) EventAggregatorPhys.TriggerSetStimulationType(EventAggregatorPhys.RasterEventTypeEnum.None,-1);
        }

        private void radioButtonParallelPort_CheckedChanged(object sender, EventArgs e)
        {
            if (radioButtonParallelPort.Checked)
            {
                // Polarity is read only at the moment this button becomes checked.
                if (comboBoxPolarity.SelectedIndex == 0) EventAggregatorPhys.TriggerSetStimulationType(EventAggregatorPhys.RasterEventTypeEnum.ParallelPortRising,-1);
                else EventAggregatorPhys.TriggerSetStimulationType(EventAggregatorPhys.RasterEventTypeEnum.ParallelPortFalling, -1);
                // As with the antidromic source, the displayed stimulation count restarts at 0.
                textBoxAntidromicStimulations.Text = "0";
            }
            
        }

        private void numericUpDownPulseWidthMicroseconds_ValueChanged(object sender, EventArgs e)
        {
            int pulseIntervalMs = Preferences.Get(Preferences.PreferenceInteger.AntidromicPulseIntervalMilliseconds);
            // Integer arithmetic: a 10 ms interval gives 20000/3 = 6666, so the width must stay
            // below 6666 µs and is reset to 6665.
            if (numericUpDownPulseWidthMicroseconds.Value >= pulseIntervalMs * 1000 * 2/3)
            {
                GalmevanLibrary.Tools.MessageBoxTopMost("Pulse width cannot be longer than 2/3 pulse interval " + pulseIntervalMs.ToString() + "ms");
                // Example: with a 10 ms interval the reset value 6665 is below the limit of 6666,
                // so the re-entered handler passes the check and saves it.
                numericUpDownPulseWidthMicroseconds.Value = pulseIntervalMs * 1000 * 2 / 3-1;
            }
            // The reset above re-enters this handler, and the value saved is the corrected one.
            Preferences.Set(Preferences.PreferenceInteger.AntidromicPulseDurationMicroseconds, (int)numericUpDownPulseWidthMicroseconds.Value);
        }

        #region custom code
        /// <summary>
        /// Container that Dispose releases when it is not null.
        /// </summary>
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// With disposing true the container is released first. base.Dispose then releases the
        /// control, and the WinForms Control base also disposes its child controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// Creates each child control, sets its layout and attaches its handler. BeginInit and
        /// EndInit on the numeric boxes and the track bar delay range checks until Minimum, Maximum
        /// and Value are all set, and SuspendLayout with ResumeLayout gathers the layout into one
        /// pass at the end. The polarity items are added as Rising then Falling, which matches the
        /// index 0 test in radioButtonParallelPort_CheckedChanged. The latency box steps by 0.1
        /// with one decimal place.
        /// </summary>
        private void InitializeComponent()
        {
            textBoxStatus = new System.Windows.Forms.TextBox();
            label1 = new System.Windows.Forms.Label();
            numericUpDownSoftGain = new System.Windows.Forms.NumericUpDown();
            textBoxAntidromicStimulations = new System.Windows.Forms.TextBox();
            label3 = new System.Windows.Forms.Label();
            numericUpDownMaxAntidromicLatency = new System.Windows.Forms.NumericUpDown();
            label4 = new System.Windows.Forms.Label();
            trackBarVolume = new System.Windows.Forms.TrackBar();
            checkBoxMute = new System.Windows.Forms.CheckBox();
            numericUpDownMillisecondsBetweenPulses = new System.Windows.Forms.NumericUpDown();
            label2 = new System.Windows.Forms.Label();
            label5 = new System.Windows.Forms.Label();
            numericUpDownPairedPulseInterval = new System.Windows.Forms.NumericUpDown();
            radioButtonStimulation = new System.Windows.Forms.RadioButton();
            radioButtonPairedPulses = new System.Windows.Forms.RadioButton();
            radioButtonAntidromic = new System.Windows.Forms.RadioButton();
            radioButtonNone = new System.Windows.Forms.RadioButton();
            textBoxPulseErrors = new System.Windows.Forms.TextBox();
            radioButtonParallelPort = new System.Windows.Forms.RadioButton();
            label6 = new System.Windows.Forms.Label();
            comboBoxPolarity = new System.Windows.Forms.ComboBox();
            radioButtonBehaviorEvents = new System.Windows.Forms.RadioButton();
            numericUpDown1 = new System.Windows.Forms.NumericUpDown();
            label7 = new System.Windows.Forms.Label();
            label8 = new System.Windows.Forms.Label();
            numericUpDownPulseWidthMicroseconds = new System.Windows.Forms.NumericUpDown();
            ((System.ComponentModel.ISupportInitialize)numericUpDownSoftGain).BeginInit();
            ((System.ComponentModel.ISupportInitialize)numericUpDownMaxAntidromicLatency).BeginInit();
            ((System.ComponentModel.ISupportInitialize)trackBarVolume).BeginInit();
            ((System.ComponentModel.ISupportInitialize)numericUpDownMillisecondsBetweenPulses).BeginInit();
            ((System.ComponentModel.ISupportInitialize)numericUpDownPairedPulseInterval).BeginInit();
            ((System.ComponentModel.ISupportInitialize)numericUpDown1).BeginInit();
            ((System.ComponentModel.ISupportInitialize)numericUpDownPulseWidthMicroseconds).BeginInit();
            SuspendLayout();
            // 
            // textBoxStatus
            // 
            textBoxStatus.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            textBoxStatus.Location = new System.Drawing.Point(4, 534);
            textBoxStatus.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            textBoxStatus.Multiline = true;
            textBoxStatus.Name = "textBoxStatus";
            textBoxStatus.ReadOnly = true;
            textBoxStatus.Size = new System.Drawing.Size(190, 225);
            textBoxStatus.TabIndex = 16;
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new System.Drawing.Point(48, 431);
            label1.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            label1.Name = "label1";
            label1.Size = new System.Drawing.Size(97, 16);
            label1.TabIndex = 15;
            label1.Text = "X Magnification";
            // 
            // numericUpDownSoftGain
            // 
            numericUpDownSoftGain.AutoSize = true;
            numericUpDownSoftGain.Location = new System.Drawing.Point(4, 428);
            numericUpDownSoftGain.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            numericUpDownSoftGain.Maximum = new decimal(new int[] { 3, 0, 0, 0 });
            numericUpDownSoftGain.Minimum = new decimal(new int[] { 2, 0, 0, int.MinValue });
            numericUpDownSoftGain.Name = "numericUpDownSoftGain";
            numericUpDownSoftGain.Size = new System.Drawing.Size(40, 22);
            numericUpDownSoftGain.TabIndex = 9;
            numericUpDownSoftGain.ValueChanged += numericUpDownSoftGain_ValueChanged;
            // 
            // textBoxAntidromicStimulations
            // 
            textBoxAntidromicStimulations.Location = new System.Drawing.Point(8, 342);
            textBoxAntidromicStimulations.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            textBoxAntidromicStimulations.Name = "textBoxAntidromicStimulations";
            textBoxAntidromicStimulations.Size = new System.Drawing.Size(39, 22);
            textBoxAntidromicStimulations.TabIndex = 20;
            // 
            // label3
            // 
            label3.AutoSize = true;
            label3.Location = new System.Drawing.Point(4, 322);
            label3.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            label3.Name = "label3";
            label3.Size = new System.Drawing.Size(143, 16);
            label3.TabIndex = 21;
            label3.Text = "Antidromic stimulations";
            // 
            // numericUpDownMaxAntidromicLatency
            // 
            numericUpDownMaxAntidromicLatency.AutoSize = true;
            numericUpDownMaxAntidromicLatency.DecimalPlaces = 1;
            numericUpDownMaxAntidromicLatency.Increment = new decimal(new int[] { 1, 0, 0, 65536 });
            numericUpDownMaxAntidromicLatency.Location = new System.Drawing.Point(8, 390);
            numericUpDownMaxAntidromicLatency.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            numericUpDownMaxAntidromicLatency.Name = "numericUpDownMaxAntidromicLatency";
            numericUpDownMaxAntidromicLatency.Size = new System.Drawing.Size(67, 22);
            numericUpDownMaxAntidromicLatency.TabIndex = 22;
            numericUpDownMaxAntidromicLatency.ValueChanged += numericUpDownMaxAntidromicLatency_ValueChanged;
            // 
            // label4
            // 
            label4.AutoSize = true;
            label4.Location = new System.Drawing.Point(4, 370);
            label4.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            label4.Name = "label4";
            label4.Size = new System.Drawing.Size(116, 16);
            label4.TabIndex = 23;
            label4.Text = "Antidromic latency";
            // 
            // trackBarVolume
            // 
            trackBarVolume.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            trackBarVolume.AutoSize = false;
            trackBarVolume.Location = new System.Drawing.Point(0, 460);
            trackBarVolume.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            trackBarVolume.Maximum = 100;
            trackBarVolume.Name = "trackBarVolume";
            trackBarVolume.Size = new System.Drawing.Size(247, 55);
            trackBarVolume.TabIndex = 25;
            trackBarVolume.TickFrequency = 10;
            trackBarVolume.Value = 30;
            trackBarVolume.Scroll += trackBarVolume_Scroll;
            // 
            // checkBoxMute
            // 
            checkBoxMute.AutoSize = true;
            checkBoxMute.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            checkBoxMute.Location = new System.Drawing.Point(8, 495);
            checkBoxMute.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            checkBoxMute.Name = "checkBoxMute";
            checkBoxMute.Size = new System.Drawing.Size(90, 20);
            checkBoxMute.TabIndex = 24;
            checkBoxMute.Text = "Mute Audio";
            checkBoxMute.UseVisualStyleBackColor = true;
            checkBoxMute.CheckedChanged += checkBoxMute_CheckedChanged;
            // 
            // numericUpDownMillisecondsBetweenPulses
            // 
            numericUpDownMillisecondsBetweenPulses.Location = new System.Drawing.Point(16, 70);
            numericUpDownMillisecondsBetweenPulses.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            numericUpDownMillisecondsBetweenPulses.Maximum = new decimal(new int[] { 10000, 0, 0, 0 });
            numericUpDownMillisecondsBetweenPulses.Name = "numericUpDownMillisecondsBetweenPulses";
            numericUpDownMillisecondsBetweenPulses.Size = new System.Drawing.Size(83, 22);
            numericUpDownMillisecondsBetweenPulses.TabIndex = 17;
            numericUpDownMillisecondsBetweenPulses.ValueChanged += numericUpDownMillisecondsBetweenPulses_ValueChanged;
            // 
            // label2
            // 
            label2.AutoSize = true;
            label2.Location = new System.Drawing.Point(104, 74);
            label2.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            label2.Name = "label2";
            label2.Size = new System.Drawing.Size(71, 16);
            label2.TabIndex = 18;
            label2.Text = "interval ms";
            // 
            // label5
            // 
            label5.AutoSize = true;
            label5.Location = new System.Drawing.Point(89, 151);
            label5.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            label5.Name = "label5";
            label5.Size = new System.Drawing.Size(71, 16);
            label5.TabIndex = 29;
            label5.Text = "interval ms";
            // 
            // numericUpDownPairedPulseInterval
            // 
            numericUpDownPairedPulseInterval.Location = new System.Drawing.Point(17, 149);
            numericUpDownPairedPulseInterval.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            numericUpDownPairedPulseInterval.Maximum = new decimal(new int[] { 10000, 0, 0, 0 });
            numericUpDownPairedPulseInterval.Name = "numericUpDownPairedPulseInterval";
            numericUpDownPairedPulseInterval.Size = new System.Drawing.Size(64, 22);
            numericUpDownPairedPulseInterval.TabIndex = 28;
            numericUpDownPairedPulseInterval.ValueChanged += numericUpDownPairedPulseInterval_ValueChanged;
            // 
            // radioButtonStimulation
            // 
            radioButtonStimulation.AutoSize = true;
            radioButtonStimulation.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            radioButtonStimulation.Location = new System.Drawing.Point(4, 49);
            radioButtonStimulation.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            radioButtonStimulation.Name = "radioButtonStimulation";
            radioButtonStimulation.Size = new System.Drawing.Size(94, 20);
            radioButtonStimulation.TabIndex = 30;
            radioButtonStimulation.Text = "Stim Pulses";
            radioButtonStimulation.UseVisualStyleBackColor = true;
            radioButtonStimulation.CheckedChanged += radioButtonStimulation_CheckedChanged;
            // 
            // radioButtonPairedPulses
            // 
            radioButtonPairedPulses.AutoSize = true;
            radioButtonPairedPulses.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            radioButtonPairedPulses.Location = new System.Drawing.Point(4, 128);
            radioButtonPairedPulses.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            radioButtonPairedPulses.Name = "radioButtonPairedPulses";
            radioButtonPairedPulses.Size = new System.Drawing.Size(108, 20);
            radioButtonPairedPulses.TabIndex = 31;
            radioButtonPairedPulses.Text = "Paired Pulses";
            radioButtonPairedPulses.UseVisualStyleBackColor = true;
            radioButtonPairedPulses.CheckedChanged += radioButtonPairedPulses_CheckedChanged;
            // 
            // radioButtonAntidromic
            // 
            radioButtonAntidromic.AutoSize = true;
            radioButtonAntidromic.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            radioButtonAntidromic.Location = new System.Drawing.Point(4, 172);
            radioButtonAntidromic.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            radioButtonAntidromic.Name = "radioButtonAntidromic";
            radioButtonAntidromic.Size = new System.Drawing.Size(131, 20);
            radioButtonAntidromic.TabIndex = 32;
            radioButtonAntidromic.Text = "Antidromic Pulses";
            radioButtonAntidromic.UseVisualStyleBackColor = true;
            radioButtonAntidromic.CheckedChanged += radioButtonAntidromic_CheckedChanged;
            // 
            // radioButtonNone
            // 
            radioButtonNone.AutoSize = true;
            radioButtonNone.Checked = true;
            radioButtonNone.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            radioButtonNone.Location = new System.Drawing.Point(4, 25);
            radioButtonNone.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            radioButtonNone.Name = "radioButtonNone";
            radioButtonNone.Size = new System.Drawing.Size(57, 20);
            radioButtonNone.TabIndex = 33;
            radioButtonNone.TabStop = true;
            radioButtonNone.Text = "None";
            radioButtonNone.UseVisualStyleBackColor = true;
            radioButtonNone.CheckedChanged += radioButtonNone_CheckedChanged;
            // 
            // textBoxPulseErrors
            // 
            textBoxPulseErrors.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            textBoxPulseErrors.Location = new System.Drawing.Point(4, 273);
            textBoxPulseErrors.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            textBoxPulseErrors.Multiline = true;
            textBoxPulseErrors.Name = "textBoxPulseErrors";
            textBoxPulseErrors.ReadOnly = true;
            textBoxPulseErrors.Size = new System.Drawing.Size(195, 45);
            textBoxPulseErrors.TabIndex = 35;
            // 
            // radioButtonParallelPort
            // 
            radioButtonParallelPort.AutoSize = true;
            radioButtonParallelPort.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            radioButtonParallelPort.Location = new System.Drawing.Point(4, 197);
            radioButtonParallelPort.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            radioButtonParallelPort.Name = "radioButtonParallelPort";
            radioButtonParallelPort.Size = new System.Drawing.Size(96, 20);
            radioButtonParallelPort.TabIndex = 36;
            radioButtonParallelPort.Text = "Parallel port";
            radioButtonParallelPort.UseVisualStyleBackColor = true;
            radioButtonParallelPort.CheckedChanged += radioButtonParallelPort_CheckedChanged;
            // 
            // label6
            // 
            label6.AutoSize = true;
            label6.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 0);
            label6.Location = new System.Drawing.Point(11, 2);
            label6.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            label6.Name = "label6";
            label6.Size = new System.Drawing.Size(96, 15);
            label6.TabIndex = 37;
            label6.Text = "Raster source";
            // 
            // comboBoxPolarity
            // 
            comboBoxPolarity.FormattingEnabled = true;
            comboBoxPolarity.Items.AddRange(new object[] { "Rising", "Falling" });
            comboBoxPolarity.Location = new System.Drawing.Point(109, 194);
            comboBoxPolarity.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            comboBoxPolarity.Name = "comboBoxPolarity";
            comboBoxPolarity.Size = new System.Drawing.Size(85, 24);
            comboBoxPolarity.TabIndex = 38;
            // 
            // radioButtonBehaviorEvents
            // 
            radioButtonBehaviorEvents.AutoSize = true;
            radioButtonBehaviorEvents.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            radioButtonBehaviorEvents.Location = new System.Drawing.Point(4, 222);
            radioButtonBehaviorEvents.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            radioButtonBehaviorEvents.Name = "radioButtonBehaviorEvents";
            radioButtonBehaviorEvents.Size = new System.Drawing.Size(133, 20);
            radioButtonBehaviorEvents.TabIndex = 39;
            radioButtonBehaviorEvents.Text = "Behavioral Events";
            radioButtonBehaviorEvents.UseVisualStyleBackColor = true;
            // 
            // numericUpDown1
            // 
            numericUpDown1.AutoSize = true;
            numericUpDown1.Location = new System.Drawing.Point(100, 242);
            numericUpDown1.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            numericUpDown1.Maximum = new decimal(new int[] { 10000, 0, 0, 0 });
            numericUpDown1.Name = "numericUpDown1";
            numericUpDown1.Size = new System.Drawing.Size(71, 22);
            numericUpDown1.TabIndex = 40;
            // 
            // label7
            // 
            label7.AutoSize = true;
            label7.Location = new System.Drawing.Point(33, 246);
            label7.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            label7.Name = "label7";
            label7.Size = new System.Drawing.Size(57, 16);
            label7.TabIndex = 41;
            label7.Text = "Event ID";
            // 
            // label8
            // 
            label8.AutoSize = true;
            label8.Location = new System.Drawing.Point(119, 100);
            label8.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            label8.Name = "label8";
            label8.Size = new System.Drawing.Size(54, 16);
            label8.TabIndex = 43;
            label8.Text = "width µs";
            // 
            // numericUpDownPulseWidthMicroseconds
            // 
            numericUpDownPulseWidthMicroseconds.Location = new System.Drawing.Point(16, 96);
            numericUpDownPulseWidthMicroseconds.Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            numericUpDownPulseWidthMicroseconds.Maximum = new decimal(new int[] { 20000, 0, 0, 0 });
            numericUpDownPulseWidthMicroseconds.Name = "numericUpDownPulseWidthMicroseconds";
            numericUpDownPulseWidthMicroseconds.Size = new System.Drawing.Size(99, 22);
            numericUpDownPulseWidthMicroseconds.TabIndex = 42;
            numericUpDownPulseWidthMicroseconds.ValueChanged += numericUpDownPulseWidthMicroseconds_ValueChanged;
            // 
            // ControlRasters
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            Controls.Add(label8);
            Controls.Add(numericUpDownPulseWidthMicroseconds);
            Controls.Add(checkBoxMute);
            Controls.Add(label7);
            Controls.Add(numericUpDown1);
            Controls.Add(radioButtonBehaviorEvents);
            Controls.Add(comboBoxPolarity);
            Controls.Add(label6);
            Controls.Add(radioButtonParallelPort);
            Controls.Add(textBoxPulseErrors);
            Controls.Add(radioButtonNone);
            Controls.Add(radioButtonAntidromic);
            Controls.Add(radioButtonPairedPulses);
            Controls.Add(radioButtonStimulation);
            Controls.Add(label5);
            Controls.Add(numericUpDownPairedPulseInterval);
            Controls.Add(label4);
            Controls.Add(numericUpDownMaxAntidromicLatency);
            Controls.Add(label3);
            Controls.Add(textBoxAntidromicStimulations);
            Controls.Add(label2);
            Controls.Add(numericUpDownMillisecondsBetweenPulses);
            Controls.Add(textBoxStatus);
            Controls.Add(label1);
            Controls.Add(numericUpDownSoftGain);
            Controls.Add(trackBarVolume);
            Margin = new System.Windows.Forms.Padding(4, 4, 4, 4);
            MinimumSize = new System.Drawing.Size(71, 0);
            Name = "ControlRasters";
            Size = new System.Drawing.Size(203, 763);
            ((System.ComponentModel.ISupportInitialize)numericUpDownSoftGain).EndInit();
            ((System.ComponentModel.ISupportInitialize)numericUpDownMaxAntidromicLatency).EndInit();
            ((System.ComponentModel.ISupportInitialize)trackBarVolume).EndInit();
            ((System.ComponentModel.ISupportInitialize)numericUpDownMillisecondsBetweenPulses).EndInit();
            ((System.ComponentModel.ISupportInitialize)numericUpDownPairedPulseInterval).EndInit();
            ((System.ComponentModel.ISupportInitialize)numericUpDown1).EndInit();
            ((System.ComponentModel.ISupportInitialize)numericUpDownPulseWidthMicroseconds).EndInit();
            ResumeLayout(false);
            PerformLayout();

        }
        #endregion
    }
}
