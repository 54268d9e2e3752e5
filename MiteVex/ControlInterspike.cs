/*
 * Builds a side panel for inter-spike interval plots, with status and pulse error text boxes, a
 * time-range label and two clear buttons, and hands the plot grids to an IsiGraphGrid. Init must
 * run before the X label or any clear redraw can reach a panel, because gridArrayRef stays null
 * until then. The clear buttons send clear requests through EventAggregatorPhys, and the handler
 * subscribed in the constructor erases and redraws the panel for the box and channel it receives.
 * Text from other threads is passed to the UI thread before it is shown.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using MiteVex.DataStructures;

namespace MiteVex {
  /// <summary>
  /// Provides a control panel for data gathered during spikes [inter-spike interval] experiments.
  /// </summary>
  class ControlInterspike : UserControl, IControlGeneric {
    IsiGraphGrid baseControl;
    /// <summary>
    /// Copied from baseControl in Init, indexed by box and then by channel through PanelArray.
    /// </summary>
    GridOfPanels<PanelInterspikePlot>[] gridArrayRef;

    System.ComponentModel.IContainer components;
    public TextBox textBoxStatus;
    Label labelZoom;
    public TextBox textBoxPulseErrors;
    Button buttonClearAll;
    Button buttonClearThis;


    #region Initialization methods

    /// <summary>
    /// Setup method for basic properties.
    /// </summary>
    public ControlInterspike() {
      InitializeComponent();
      // The subscription starts before Init, so the handler must cope with gridArrayRef still
      // being null.
      EventAggregatorPhys.ClearHistogramAndScatterplots += EventAggregator_ClearStatistics;
    }


    /// <summary>
    /// After all initializations; populate the GridOfPanels array passed by reference.
    /// </summary>
    /// <param name="gridArray">the array to fill with the individual grids</param>
    /// <param name="setupInfo">complete info to initialize thread capacity and coupling</param>
    public void Init(out GridOfPanels<PanelInterspikePlot>[] gridArray, GraphGridSetupInfo setupInfo) {
      // The grid is given this control so it can report back, for example through
      // UpdateStatusText.
      baseControl = new IsiGraphGrid(this);
      baseControl.Init(out gridArray, setupInfo);
      gridArrayRef = baseControl.gridArrayRef;
    }

    /// <summary>
    /// Put away the class instance, the panels, the controls are automatically destroyed.
    /// </summary>
    public void CleanUp() {
      baseControl?.CleanUp();
    }
    #endregion // Initialization methods


    public void SetYLabelText(int x, VirtualUnitInfo vui) { }

    /// <summary>
    /// Report scrolling and zooming status in the textBoxStatus control.
    /// </summary>
    /// <param name="t">the status text to show</param>
    public void UpdateStatusText(string t) {
      Program.ThreadSafeUpdateText(textBoxStatus, t);
    }

    public void SetZoomXButtonsEnabled() { }
    public void SetZoomYButtonsEnabled() { }

    void EventAggregator_ClearStatistics(int boxIndex, int channel) {
      // A clear request that arrives before Init is ignored.
      if (gridArrayRef == null)
        return;
      gridArrayRef[boxIndex].PanelArray[channel].InvalidateEraseRedraw();
    }

    /// <summary>
    /// Update the X axis label text.
    /// </summary>
    public void SetXLabelText(int boxIndex = -1) {
      if (boxIndex < 0) {
        // A negative boxIndex, the default -1, means the chamber that is currently selected.
        boxIndex = EventAggregatorPhys.SelectedEphysChamberIndex;
      }
      // Panel 0's window stands for the whole box, and gridArrayRef is read without a null check,
      // so Init must have run.
      double timeRange = gridArrayRef[boxIndex].PanelArray[0].GetWindowTimeRangeSeconds();
      Program.ThreadSafe(this, () => labelZoom.Text = "Time range: 0 - " + Program.FormatValue(timeRange, 2, false, false) + "s\r\nUse mouse wheel to zoom");
    }

    /// <summary>
    /// Report the latency from pulse stimulation to a spike being detected.
    /// </summary>
    /// <param name="latency">latency in seconds</param>
    public void ReportStimulationLatency(double latency) {
      // BeginInvoke queues the append on the UI thread and returns without waiting for it.
      if (this.InvokeRequired) {
        this.BeginInvoke(new Action(() => {
          textBoxStatus.AppendText("Latency : " + Program.FormatValue(latency, 2, false, false) + "s\n");
        }));
      } else {
        textBoxStatus.AppendText("Latency : " + Program.FormatValue(latency, 2, false, false) + "s\n");
      }
    }

    #region Event handlers

    void buttonClearAll_Click(object sender, EventArgs e) {
      int boxIndex = EventAggregatorPhys.SelectedEphysChamberIndex;
      if (boxIndex < 0)
        return;
      // Sends one clear request per activated channel, from channel 0 up to the station's count;
      // the panels are redrawn when EventAggregator_ClearStatistics handles each request.
      for (int ch = 0; ch < EventAggregatorPhys.boardList[boxIndex].GetNumActivatedChannelsInStation; ch++) {
        EventAggregatorPhys.TriggerClearHistogramsAndScatterplots(boxIndex, ch);
      }
    }

    void buttonClearThis_Click(object sender, EventArgs e) {
      int boxIndex = EventAggregatorPhys.SelectedEphysChamberIndex;
      if (boxIndex < 0)
        return;
      EventAggregatorPhys.TriggerClearHistogramsAndScatterplots(boxIndex, EventAggregatorPhys.SelectedChannel[boxIndex]);
    }
    #endregion // Event handlers


    #region Component Designer generated code

    protected override void Dispose(bool disposing) {
      if (disposing && (components != null)) {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    /// <summary>
    /// The layout stacks the buttons at the top, then the zoom label, the pulse error box and the
    /// status box, which is anchored on all four sides so it stretches with the control.
    /// </summary>
    void InitializeComponent() {
      this.textBoxStatus = new TextBox();
      this.labelZoom = new Label();
      this.textBoxPulseErrors = new TextBox();
      this.buttonClearAll = new Button();
      this.buttonClearThis = new Button();
      this.SuspendLayout();
      // 
      // textBoxStatus
      // 
      this.textBoxStatus.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
      this.textBoxStatus.Location = new Point(4, 178);
      this.textBoxStatus.Margin = new Padding(4, 4, 4, 4);
      this.textBoxStatus.Multiline = true;
      this.textBoxStatus.Name = "textBoxStatus";
      this.textBoxStatus.ReadOnly = true;
      this.textBoxStatus.Size = new Size(211, 618);
      this.textBoxStatus.TabIndex = 16;
      // 
      // labelZoom
      // 
      this.labelZoom.AutoSize = true;
      this.labelZoom.Location = new Point(8, 73);
      this.labelZoom.Margin = new Padding(4, 0, 4, 0);
      this.labelZoom.Name = "labelZoom";
      this.labelZoom.Size = new Size(79, 16);
      this.labelZoom.TabIndex = 15;
      this.labelZoom.Text = "Time range:";
      // 
      // textBoxPulseErrors
      // 
      this.textBoxPulseErrors.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
      this.textBoxPulseErrors.Location = new Point(4, 122);
      this.textBoxPulseErrors.Margin = new Padding(4, 4, 4, 4);
      this.textBoxPulseErrors.Multiline = true;
      this.textBoxPulseErrors.Name = "textBoxPulseErrors";
      this.textBoxPulseErrors.ReadOnly = true;
      this.textBoxPulseErrors.Size = new Size(211, 48);
      this.textBoxPulseErrors.TabIndex = 35;
      // 
      // buttonClearAll
      // 
      this.buttonClearAll.AutoSize = true;
      this.buttonClearAll.Location = new Point(4, 4);
      this.buttonClearAll.Margin = new Padding(4, 4, 4, 4);
      this.buttonClearAll.Name = "buttonClearAll";
      this.buttonClearAll.Size = new Size(196, 28);
      this.buttonClearAll.TabIndex = 36;
      this.buttonClearAll.Text = "Clear all chan ISI";
      this.buttonClearAll.UseVisualStyleBackColor = true;
      this.buttonClearAll.Click += new EventHandler(this.buttonClearAll_Click);
      // 
      // buttonClearThis
      // 
      this.buttonClearThis.AutoSize = true;
      this.buttonClearThis.Location = new Point(4, 34);
      this.buttonClearThis.Margin = new Padding(4, 4, 4, 4);
      this.buttonClearThis.Name = "buttonClearThis";
      this.buttonClearThis.Size = new Size(196, 28);
      this.buttonClearThis.TabIndex = 37;
      this.buttonClearThis.Text = "Clear this chan ISI";
      this.buttonClearThis.UseVisualStyleBackColor = true;
      this.buttonClearThis.Click += new EventHandler(this.buttonClearThis_Click);
      // 
      // ControlInterspike
      // 
      this.AutoScaleDimensions = new SizeF(8F, 16F);
      this.AutoScaleMode = AutoScaleMode.Font;
      this.AutoSizeMode = AutoSizeMode.GrowAndShrink;
      this.Controls.Add(this.buttonClearThis);
      this.Controls.Add(this.buttonClearAll);
      this.Controls.Add(this.textBoxPulseErrors);
      this.Controls.Add(this.textBoxStatus);
      this.Controls.Add(this.labelZoom);
      this.Margin = new Padding(4, 4, 4, 4);
      this.MinimumSize = new Size(71, 0);
      this.Name = "ControlInterspike";
      this.Size = new Size(219, 800);
      this.ResumeLayout(false);
      this.PerformLayout();
    }

    #endregion // Component Designer generated code

  }
}
