/*
 * Base panel for one trace cell in a grid. It keeps static pen and brush tables that are built
 * once, tracks which virtual unit it shows, and recolors its background on DAQ start/stop and
 * amplifier-offline events. It draws focus and trode-group borders and moves focus and full-tab
 * state through the shared GridInformation. Plot renders a slice of samples with GDI+ or Win32
 * GDI, switching to min/max vertical lines when samples are denser than pixels. Call Init before
 * drawing, because the color tables stay null until then, and call CleanUp to detach the static
 * event handlers.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Collections.Generic;

using ClassLibraryShared;
using MiteVex.DataStructures;

namespace MiteVex {
  /// <summary>
  /// Base class for panels shown in SingleGrid.  This does some utility functions (like toggling zoom in/out).
  /// Each child class should have an overridable Plot() function that worries about showing the data iteslf 
  /// </summary>
  internal class PanelGenericPlot : SizeablePanel, InterfacePanel {

    /// <summary>
    /// Used as the width of the focus and group pens, and as the distance a trode-group member's
    /// rectangle is widened so it overlaps its neighbour's border.
    /// </summary>
    public const int BORDER_THICKNESS = 3;

    /// <summary>
    /// Requests handled by SetFullScreenState.
    /// </summary>
    public enum FullTabState {
      MakeFullTab,    /// would request full tab mode
      MakeFullTabUnchangeable,   /// would request full tab mode, but override anything else for this chamber
      ExitFullTab,    /// exits (turns off) full tab mode (if on)
      Toggle,    /// if in full tab mode, turn off full tab mode, if not, turn on full tab mode for this panel    
    };


    /// <summary>
    /// Index of this panel in panelArray, compared against GridInfoRef.FocusedPanelIndex; stays -1
    /// until Init sets it.
    /// </summary>
    public int SubpanelIndex = -1;
    protected int boxIndex;
    protected int virtualChannelIndex;
    protected VirtualUnitInfo vui;
    /// <summary>
    /// Setting the unit also caches its box and channel indices; assigning null resets both to -1.
    /// </summary>
    public VirtualUnitInfo VUI {
      get { return vui; }
      set {
        vui = value;
        if (vui == null) {
          boxIndex = -1;
          virtualChannelIndex = -1;
          return;
        }
        boxIndex = vui.BoxIndex;
        virtualChannelIndex = vui.VirtualChannelIndex;
      }
    }
    public virtual void SetControlObject(UserControl controlObject) { }
    private SizeablePanel[] panelArray;
    /// <summary>
    /// Null until InitPenTables runs, which also uses it as the flag that the tables are built;
    /// entries are made from darkColorTable.
    /// </summary>
    public static Pen[] PenTable;   // colors, first color is default.  First item is bright, 2nd is dark color
    public static Pen[] DashedPenTable;   // colors, first color is default.  First item is bright, 2nd is dark color
    public static Pen[] ThickPenTable;
    private static Brush[] darkBrushTable;
    private static Brush[] brushTable;
    /// <summary>
    /// Indexed in parallel with colorTable by InitPenTables, so it must have at least as many
    /// entries.
    /// </summary>
    private static readonly Color[] darkColorTable = {
      Color.DarkMagenta,
      Color.DarkRed,
      Color.FromArgb(192,96,0),    // dark orange (DarkOrange was a bit other)
      Color.DarkGoldenrod,
      Color.Green,
      Color.DarkCyan,
      Color.Blue,
      Color.DarkViolet 
    };
    private static readonly Color[] colorTable = {
      Color.Magenta,
      Color.Red,
      Color.Orange,
      Color.Yellow,
      Color.FromArgb(0,255,0),
      Color.Cyan,     
      Color.FromArgb(64,64,255),
      Color.Violet
    };

    public static Pen DiagnosticTracePen = new Pen(Color.Red, 1), 
                      DarkGrayPen        = new Pen(Color.FromArgb(48,48,48), 1), 
                      GrayPen            = new Pen(Color.Gray, 1),
                      ThickWhitePen      = new Pen(Color.White, 2),
                      ThickLightGrayPen  = new Pen(Color.LightGray, 2),
                      ThickDarkGrayPen   = new Pen(Color.Gray, 2),
                      ThickGrayPen       = new Pen(Color.DarkGray, 2),
                      ThickRedPen        = new Pen(Color.Red, 2),
                      BorderPenThinGray  = new Pen(Color.DimGray);

    private static readonly Pen BorderPenTrodalGroup = new Pen(Color.SlateBlue, BORDER_THICKNESS);
    private static readonly Pen BorderPenThinGrayDashed = new Pen(Color.FromArgb(96,96,96));
    public static Pen BorderPenWarning = new Pen(Color.Red, 6);
    public static Pen BorderPenFocused = new Pen(Color.White, BORDER_THICKNESS);
    public static Pen BorderPenFocusedNotRunning = new Pen(Color.Gray, 6);
    public static Pen BorderPenGroupFocus = new Pen(Color.LightBlue, BORDER_THICKNESS);
    public static Pen BorderPenThickBlack = new Pen(Color.Black, 3);
// ReSharper disable once UnusedMember.Global
    public static Pen WhitePen = new Pen(Color.White);

    public static Pen AxesPen = new Pen(Color.DarkGray);
    public static Pen TracePen = new Pen(Color.Green);
    /// <summary>
    /// Background while the box's DAQ is not connected or has stopped; ampOfflineColor is used when
    /// it is connected but the amplifier reports offline.
    /// </summary>
    private static readonly Color notRunningColor = Color.FromArgb(64,64,64);
    private static readonly Color ampOfflineColor  =ControlPaint.Dark(Color.DarkRed);
    public static Pen[] ThresholdPens = {
      new Pen(Color.DarkGoldenrod),
      new Pen(Color.Sienna),
      new Pen(Color.DarkGoldenrod, 3),
      new Pen(Color.Sienna)
    };    
    /// <summary>
    /// GetPen indexes this with sortID - 1, so it covers sortID values 1 through 8.
    /// </summary>
    public static Pen[] TracePenArray = { ThickWhitePen, ThickLightGrayPen, ThickDarkGrayPen, ThickGrayPen, ThickGrayPen, ThickGrayPen, ThickGrayPen, ThickGrayPen };
    public static Font TextFont = new Font("Arial", 8, FontStyle.Regular);
    public static Brush WhiteTextBrush = new SolidBrush(Color.White);
    public static Brush LightGrayTextBrush = new SolidBrush(Color.LightGray);
    public static Brush GrayTextBrush = new SolidBrush(Color.Gray);

    /// <summary>
    /// The colored tables are built only on the first call; the dash styles and inset alignment
    /// below are reapplied on every call.
    /// </summary>
    private static void InitPenTables() {
      if (PenTable == null) {
        PenTable = new Pen[colorTable.Length];
        DashedPenTable = new Pen[colorTable.Length];
        ThickPenTable = new Pen[colorTable.Length];
        
        darkBrushTable = new Brush[colorTable.Length];
        brushTable = new Brush[colorTable.Length];
        
        AxesPen.DashStyle= DashStyle.Dash;
        BorderPenThinGrayDashed.DashStyle = DashStyle.Dot;
        {
          int i = 0;
          foreach (Color c in colorTable) {
            PenTable[i] = new Pen(darkColorTable[i]);
            DashedPenTable[i] = new Pen(c, 1);
            DashedPenTable[i].DashStyle = DashStyle.Dot;
            
            darkBrushTable[i] = new SolidBrush(darkColorTable[i]);
            brushTable[i] = new SolidBrush(c);

            ThickPenTable[i++] = new Pen(c, 3);
          }
        }

        
      }
      for (int i = 0; i < ThresholdPens.Length; i++) {
        ThresholdPens[i].DashStyle = DashStyle.Dot;
      }
      // Inset alignment keeps these border strokes inside the rectangle being drawn.
      BorderPenThinGray.Alignment = BorderPenWarning.Alignment = BorderPenFocused.Alignment = PenAlignment.Inset;
    }

    /// <summary>
    /// Dividing by trodalness gives every channel of one trode group the same color; for example
    /// unit 5 with trodalness 4 becomes 1 and picks PenTable[1]. sortID 0 gives a thin colored pen,
    /// sortID 2 a thick one, and other values a TracePenArray pen, so sortID 1 gives ThickWhitePen;
    /// disable swaps in gray.
    /// </summary>
    public Pen GetPen(int unit, int sortID, int trodalness, bool disable) {
      unit /= trodalness;
      if (sortID == 0) {   // Other
        if (disable) {
          return GrayPen;
        } else {
          return PenTable[unit % PenTable.Length];
        }
      } else if (disable) {
        return ThickGrayPen;
      } else if (sortID == 2) {   // Multi
          return ThickPenTable[unit % PenTable.Length];
      } else  {
        return TracePenArray[sortID - 1];
      }
    }

    /// <summary>
    /// Unlike GetPen, unit is not divided by trodalness here; the modulus uses PenTable.Length,
    /// which equals the brush table lengths.
    /// </summary>
    public Brush GetBrush(int unit, int sortID) {
      if (sortID == 0) {   // Other
        return darkBrushTable[unit % PenTable.Length];
      } else if (sortID == 1) {
        return WhiteTextBrush;
      } else if (sortID == 2) {
        return brushTable[unit % PenTable.Length];
      } else {
        return GrayTextBrush;
      }
    }


    /// <summary>
    /// Usually shared by all panels of one grid so focus and full-tab state are common; Init
    /// substitutes a private instance if given null.
    /// </summary>
    public GridInformation GridInfoRef = null;   // GridInfo
    /// <summary>
    /// Holds a device context only while Plot is drawing with Win32 graphics.
    /// </summary>
    public IntPtr Hdc = (IntPtr)0;
    private bool pointMode;
    /// <summary>
    /// These arrays have two slots indexed by traceNum, so Plot supports trace numbers 0 and 1.
    /// They persist between calls so a plot drawn in successive chunks continues from the previous
    /// column and y value.
    /// </summary>
    private readonly int[] oldx = new int[2];
    private readonly int[] oldy = new int[2];
    private readonly float[] minY = new float[2];
    private readonly float[] maxY = new float[2];

    public IntPtr CPen = IntPtr.Zero;
    public IntPtr OldPen = IntPtr.Zero;
    protected GDI.POINT[] win32SpikesPointArray;
    /// <summary>
    /// Plot resets this to 1 on every call and raises it to 3 when pruning applies.
    /// </summary>
    private int pointModeThreshold = 1;

    /// <summary>
    /// Cleared and refilled on every GDI+ Plot call.
    /// </summary>
    protected readonly List<Point> pointList = new List<Point>();   // Redundant if Win32


    /// <summary>
    /// Subscribes to static events, which keep this panel reachable until CleanUp detaches the
    /// handlers.
    /// </summary>
    public PanelGenericPlot() {
      SetStyle(ControlStyles.Selectable, true);
      TabStop = true;
    
      EventAggregatorPhys.StartedStoppedDaqInput += EventAggregatorPhys_StartedStoppedDaq;
      EventAggregatorPhys.OnAmplifierOfflineStateChanged += EventAggregatorPhys_OnAmplifierStateChanged;

      // Starts in the not-running color until a DAQ start event arrives.
      SetPanelBackColor(notRunningColor);
    }

    public void CleanUp() {
      EventAggregatorPhys.StartedStoppedDaqInput -= EventAggregatorPhys_StartedStoppedDaq;
      EventAggregatorPhys.OnAmplifierOfflineStateChanged -= EventAggregatorPhys_OnAmplifierStateChanged;

    }

    /// <summary>
    /// Reacts only to events for this panel's own box.
    /// </summary>
    private void EventAggregatorPhys_OnAmplifierStateChanged(int ephysBoxIndex, bool offline) {
      if (vui == null) {
        return;
      }
      if (ephysBoxIndex != vui.BoxIndex) {
        return;
      }
      if (EventAggregatorPhys.IsDaqConnected(ephysBoxIndex)) {
        if (offline) {
          SetPanelBackColor(ampOfflineColor);
        }
        else {
          SetPanelBackColor(Color.Black);
        }
        return;
      }
      SetPanelBackColor(notRunningColor);
    }

    private int mostRecentRestartDaqCount;
    /// <summary>
    /// Notifications whose restartCount is below the highest seen are stale and ignored; equal
    /// counts are still handled. A startBoxIndex of -1 applies to all boxes, otherwise only boxes
    /// in the inclusive range react, and a panel with no unit always reacts.
    /// </summary>
    private void EventAggregatorPhys_StartedStoppedDaq(bool achievedState, int restartCount, int startBoxIndex, int endBoxIndex) {
      if (restartCount < mostRecentRestartDaqCount) {
        return;
      }
      mostRecentRestartDaqCount = restartCount;

      if (startBoxIndex != -1 && vui != null) {
        if (vui.BoxIndex < startBoxIndex || vui.BoxIndex > endBoxIndex) {
          return;
        }
      }

      if (achievedState) {
        // We have started
        if (vui != null && EventAggregatorPhys.AmpOfflineFlag(vui.BoxIndex)) {
          SetPanelBackColor(ampOfflineColor);
        }
        else {
          SetPanelBackColor(Color.Black);
        }
      }
      else {
        // We have stopped
        SetPanelBackColor(notRunningColor);
      }
    }
    

    /// <summary>
    /// True when the grid's focused index equals this panel's index.
    /// </summary>
    public bool HaveFocus {
      get {
        if (GridInfoRef == null) {
          return false;
        }
        return GridInfoRef.FocusedPanelIndex == SubpanelIndex;
      }
    }

    /// <summary>
    /// Passes SubpanelIndex as the channel; with trodalness 4 and selected channel 6 the group is
    /// channels 4 to 7, so panels 4 to 7 report group focus.
    /// </summary>
    public bool HaveGroupFocus {
      get {
        if (GridInfoRef == null) {
          return false;
        }
        return GridInfoRef.InSelectedGroup(SubpanelIndex);
      }
    }

    /// <summary>
    /// Must run before any drawing, since it builds the static pen and brush tables.
    /// </summary>
    public virtual void Init(GridInformation gridInfo, SizeablePanel[] panelArrayRef, int subpanelIndex) {
      GridInfoRef = gridInfo;
      panelArray = panelArrayRef;
      if (GridInfoRef == null) {
        GridInfoRef = new GridInformation();
      }
      InitPenTables();
      SubpanelIndex = subpanelIndex;
    }


    public new void DrawGreenX(Graphics g) {
      Pen pen = Pens.LightGreen;
      g.DrawLine(pen, 0, 0, Width, Height);
      g.DrawLine(pen, 0, Height, Width, 0);
    }



    /// <summary>
    /// The focused panel gets a thick border, white when its DAQ is connected and gray otherwise.
    /// For other panels in a trode group the rectangle is widened by BORDER_THICKNESS to the left
    /// unless the panel is the group's first member and to the right unless it is the last.
    /// Neighbouring borders then merge into one box around the group. With 4 trodes, channel 5
    /// gives k = 1 and is widened on both sides.
    /// </summary>
    public void DrawBorder(Graphics g, Rectangle r, Pen nonFocusedBorderPen = null) {
      if (HaveFocus) {
        if (EventAggregatorPhys.IsDaqConnected(vui.BoxIndex)) {
          g.DrawRectangle(BorderPenFocused, r);
        } else {
          g.DrawRectangle(BorderPenFocusedNotRunning, r);
        }
      } else {
        int numTrodes = 1;
        Rectangle oldR = r;
        if (GridInfoRef != null && vui != null) {
          numTrodes = GridInfoRef.GetTrodalness(vui.BoxIndex);
          if (numTrodes > 1) {
            int k = vui.VirtualChannelIndex % numTrodes;
            if (k > 0) {
              r = new Rectangle(r.Left - BORDER_THICKNESS, r.Top, r.Width + BORDER_THICKNESS, r.Height);
              // A dotted line at the left edge separates a non-first member from the channel
              // before it inside the group.
              g.DrawLine(BorderPenThinGrayDashed, 0, 0, 0, Height);
            }
            if (k < numTrodes - 1) {
              r = new Rectangle(r.Left, r.Top, r.Width + BORDER_THICKNESS, r.Height);
            }
          }
        }
        // Without an explicit pen, single-trode panels get a thin gray border and grouped panels
        // the slate-blue group border.
        if (nonFocusedBorderPen == null) {
          if (numTrodes == 1) {
            nonFocusedBorderPen = BorderPenThinGray;
          } else {
            nonFocusedBorderPen = BorderPenTrodalGroup;
          }
        }
        g.DrawRectangle(nonFocusedBorderPen, r);

        // The group-focus outline is recomputed from the unwidened rectangle and drawn over the
        // group border.
        if (HaveGroupFocus && numTrodes > 1) {
          r = oldR;
          int k = vui.VirtualChannelIndex % numTrodes;
          if (k > 0) {
            r = new Rectangle(r.Left - BORDER_THICKNESS, r.Top, r.Width + BORDER_THICKNESS, r.Height);
          }
          if (k < numTrodes - 1) {
            r = new Rectangle(r.Left, r.Top, r.Width + BORDER_THICKNESS, r.Height);
          }
          if (EventAggregatorPhys.IsDaqConnected(vui.BoxIndex)) {
            g.DrawRectangle(BorderPenGroupFocus, r);
          } else {
            g.DrawRectangle(BorderPenThinGray, r);
          }
        }
      }
    }

    public void DrawGroupFocusedBorder(Graphics g, Rectangle r) {
      if (EventAggregatorPhys.IsDaqConnected(vui.BoxIndex)) {
        g.DrawRectangle(BorderPenGroupFocus, r);
      } else {
        g.DrawRectangle(BorderPenThinGray, r);
      }
    }



    /// <summary>
    /// Old and new panels are invalidated only when focus actually moves and the caller asks for
    /// it; an old index below 0 means nothing was focused and is skipped.
    /// </summary>
    public void AcquireFocus(bool invalidateWhenChangingFocus) {
      Focus();
      if (GridInfoRef == null) { return; }
      int oldFocusedIndex = GridInfoRef.FocusedPanelIndex;
      if (oldFocusedIndex != SubpanelIndex && invalidateWhenChangingFocus) {      // Not sure if we need to check and invalidate old focused index
        if (oldFocusedIndex >= 0) {
          panelArray[oldFocusedIndex].InvalidateEraseRedraw();
        }
        panelArray[SubpanelIndex].InvalidateEraseRedraw();
      }

      GridInfoRef.FocusedPanelIndex = SubpanelIndex;
    }

    public virtual void StatusText(int x, int y) {
      // does nothing
    }
    
    public virtual void RefreshControlObject() {
      // does nothing
    }

    /// <summary>
    /// Toggle does nothing while DisableToggleFullScreen is set, and only MakeFullTabUnchangeable
    /// sets it. Only ExitFullTab clears that lock. Leaving full-tab mode resets Dock to None. A
    /// panel rearrangement is requested only when a unit is assigned, and ExitFullTab requests
    /// none.
    /// </summary>
    public void SetFullScreenState(FullTabState s) {
      AcquireFocus(false);
      if (GridInfoRef == null) { return; }
      switch (s) {
        case FullTabState.Toggle:
          if (!GridInfoRef.DisableToggleFullScreen) {
            GridInfoRef.ShowingFullScreenGroupPanels = !GridInfoRef.ShowingFullScreenGroupPanels;
            if (!GridInfoRef.ShowingFullScreenGroupPanels) {
              Dock = DockStyle.None;
            }
            if (vui != null) {
              EventAggregatorPhys.TriggerRearrangePanels(vui.BoxIndex, vui.VirtualChannelIndex);
            }
            break;
          }
          break;
        case FullTabState.MakeFullTabUnchangeable:
        case FullTabState.MakeFullTab:
          GridInfoRef.ShowingFullScreenGroupPanels = true;
          if (s == FullTabState.MakeFullTabUnchangeable) {
            GridInfoRef.DisableToggleFullScreen = true;
          }
          if (vui != null) {
            EventAggregatorPhys.TriggerRearrangePanels(vui.BoxIndex, vui.VirtualChannelIndex);
          }
          break;
        case FullTabState.ExitFullTab:
          Dock = DockStyle.None;
          GridInfoRef.ShowingFullScreenGroupPanels = false;
          GridInfoRef.DisableToggleFullScreen = false;
          break;
      }
    }

    /// <summary>
    /// Takes focus, then announces a new selection only if this panel's box or channel differs from
    /// the current one.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e) {
      AcquireFocus(true);
      if (vui != null) {
        if (boxIndex != EventAggregatorPhys.SelectedEphysChamberIndex || vui.VirtualChannelIndex != EventAggregatorPhys.GetSelectedChannelForCurrentBox()) {
          EventAggregatorPhys.OnChangedSelectedBoxOrChannel(vui.BoxIndex, vui.VirtualChannelIndex);
        }
      }
      base.OnMouseDown(e);
    }

    /// <summary>
    /// Reacts only to left double clicks on a panel with a unit, outside its check box; it raises
    /// the panel, takes focus, sends an audio request and toggles full-tab mode.
    /// </summary>
    protected override void OnMouseDoubleClick(MouseEventArgs e) {
      if (e.Button != MouseButtons.Left) {
        return;
      }
      if (vui == null) {
        return;
      }
      if (IsInCheckBox(e.Location)) {
        return;
      }
      
      // bring us to the front
      BringToFront();
  
      AcquireFocus(true);
          
      
      // toggle audio
      EventAggregatorPhys.TriggerSetAudio(EventAggregatorPhys.AudioEnabledState.NoChange, -1, vui.BoxIndex, vui.VirtualChannelIndex); 
      SetFullScreenState(FullTabState.Toggle);
      
      base.OnMouseDoubleClick(e);
    }

    /// <summary>
    /// Pixels per data unit; a 200-pixel height over a range of 10 gives 20 pixels per unit.
    /// ConvertFromPixels is the inverse, data units per pixel.
    /// </summary>
    protected double Convert2Pixels(int pixelRange, double voltageRange, double softwareMagnification) {
      return ((double)pixelRange / voltageRange * softwareMagnification);
    }

    protected double ConvertFromPixels(int pixelRange, double voltageRange, double softwareMagnification) {
      return (voltageRange / (double)pixelRange / softwareMagnification);
    }

    // Magnification applies stretching to Y
    // xMAgnificatino and xOffsetPixels SHOULD BE AVOIDED until we clean up their usage with pre-processing in TraceGroup
    protected void Plot(Graphics g, Pen pen, int traceNum, double[] data, int firstItem, int lastPlusOne, int bufferSize, float yRange, int offset, 
                        bool diagnostic, bool haveFocus, bool useStaircasePlot, double XMagnification = 1, float xOffsetPixels = 0) {
      // The vertical centre is the zero line; samples are scaled by Height / yRange.
      float baseOfGraph = Height / 2;   // this is 0V
      float pixelsPerY = (float)Convert2Pixels(Height, yRange, 1);

        // With Width 500 and bufferSize 2000 this is 0.25 pixels per sample.
        float pixelsPerX = (float) Convert2Pixels(Width, bufferSize, XMagnification);

        pointModeThreshold = 1;
      bool debugGraphics = Preferences.Get(Preferences.PreferenceBoolean.DebugGraphics) && !diagnostic;
      if (firstItem < 0) {
        firstItem = 0;
      }
      if (lastPlusOne <= firstItem) {
        return;
      }
      if (GridInfoRef.UseWin32Graphics && !debugGraphics) {
        Hdc = g.GetHdc();
      }
      // Unfocused panels showing more than 200 samples, with pruning enabled, draw coarser columns
      // of at least 3 pixels.
      if (!diagnostic && Preferences.Get(Preferences.PreferenceBoolean.PrunePlots) && !haveFocus && (lastPlusOne - firstItem) > 200) {
        pointModeThreshold = 3;  // lines of < 3 pixel are rendered as lines
      }
      // At 0.25 pixels per sample point mode is on and about four samples fold into one vertical
      // min-to-max line.
      pointMode = pixelsPerX < pointModeThreshold;  // if less than two pixels per data point, it is faster to draw vertical lines than to draw with increments of 1 pixel
      float x = firstItem * pixelsPerX + xOffsetPixels;
      // The min/max run restarts only when drawing begins at sample 0 with no offset; otherwise it
      // carries over from the previous call.
      if (firstItem == 0 && pointMode && xOffsetPixels == 0) {
        minY[traceNum] = Height;
        maxY[traceNum] = -1;
        oldx[traceNum] = 0;
      }
      // A Win32 pen is created for each call and selected into the HDC; the end of Plot reselects
      // the old pen and deletes the created one.
      if (GridInfoRef.UseWin32Graphics && !debugGraphics) {
        CPen = GDI.CreatePen(GDI.PenStyle.PS_GEOMETRIC, 1, (UInt32)ColorTranslator.ToWin32(pen.Color));
        OldPen = GDI.SelectObject(Hdc, CPen);
      } else {
        OldPen = IntPtr.Zero;
      }

      int k = 0;
      // A staircase plot emits up to two points per sample, so it sizes the buffer for two points
      // per pixel column.
      int pixelWidth = useStaircasePlot ? 2 * (Width + 1) : Width + 1;
      if (GridInfoRef.UseWin32Graphics) {
        // The Win32 point buffer only grows and is reused between calls. A staircase plot adds two
        // points per sample, so the buffer then holds two points per pixel column.
        if (win32SpikesPointArray == null || win32SpikesPointArray.Length < pixelWidth) {
          win32SpikesPointArray = new GDI.POINT[pixelWidth];
        }
      } else {
        pointList.Clear();
      }
  
      for (int i = firstItem; i < lastPlusOne; i++) {   // Trigger value in x, Trigger time in y
        // Reads sample i + offset; with Height 200, 20 pixels per unit and a value of 2, plotY is
        // 100 - 40 = 60. The clamps keep the trace between 3 and Height - 4.
        float plotY = baseOfGraph - (float)(pixelsPerY * data[i + offset]);
        if (plotY < 3) { plotY = 3; }
        if (plotY >= Height - 3) { plotY = Height - 1 - 3; }
        
        if (pointMode) {
          if (plotY < minY[traceNum]) { minY[traceNum] = plotY; }
          if (plotY > maxY[traceNum]) { maxY[traceNum] = plotY; }
          // A column is drawn once x has moved at least the threshold since the last column; the
          // min and max then restart at the current y.
          if ((x - oldx[traceNum]) >= pointModeThreshold) {
            if (!debugGraphics && x >= 0) {
              if (GridInfoRef.UseWin32Graphics) {
                GDI.MoveToEx(Hdc, (int)x, (int)minY[traceNum] - 1, IntPtr.Zero);
                GDI.LineTo(Hdc, (int)x, (int)maxY[traceNum]);            
              } else {
                g.DrawLine(pen, (int)x, (int)minY[traceNum] - 1, (int)x, (int)maxY[traceNum]);
              }
            }
            minY[traceNum] = maxY[traceNum] = plotY;
            oldx[traceNum] = (int)x;
          }
        }  else {
          if (GridInfoRef.UseWin32Graphics) {
            // For a staircase the previous y is first repeated at the new x, drawing a flat step
            // before the vertical change; the first sample of the buffer gets no step.
            if (useStaircasePlot && i > 0) {
              win32SpikesPointArray[k].X = (int)x;
              win32SpikesPointArray[k++].Y = oldy[traceNum];
            }
            win32SpikesPointArray[k].X = (int)x;
            win32SpikesPointArray[k++].Y = (int)plotY; 
          } else {
            // Note to whoever thought of this, it might be nice to offload the Point
            // init and the data preprocessing for x and y off to the TraceGroup plot,
            // which executes in seperate threads. This should save some CPU time for
            // large plots.
            if (x >= 0) {
              if (useStaircasePlot && i > 0) {
                // Staircase data
                pointList.Add(new Point((int)x, oldy[traceNum]));
              }
              pointList.Add(new Point((int)x, (int)plotY));
            }
          }
          oldy[traceNum] = (int)plotY;
          oldx[traceNum] = (int)x;        
        }      
        x += pixelsPerX;
        // Drawing stops at the right edge, and any remaining samples are left unread.
        if (x >= Width) {
          break;
        }
      }
      // A polyline needs at least two points.
      if (GridInfoRef.UseWin32Graphics) {
        if (k > 1) {
          GDI.Polyline(Hdc, win32SpikesPointArray, k);
        }
      } else {
        if (pointList.Count > 1) {
          g.DrawLines(pen, pointList.ToArray());
        }
      }
      // The HDC is released only if it was acquired above, after the original pen is restored.
      if (GridInfoRef.UseWin32Graphics && !debugGraphics) {
        GDI.DeleteObject(GDI.SelectObject(Hdc, OldPen));
        g.ReleaseHdc();
      }
    }
    /// <summary>
    /// Shows the wait cursor while the program flags the CPU as lagging.
    /// </summary>
    public void SetCursor() {
      Cursor = Program.CPU_lagging ? Cursors.WaitCursor : Cursors.Arrow;
    }
    /// <summary>
    /// Explicit interface member that forwards to TriggerErase.
    /// </summary>
    void InterfacePanel.TriggerErase() { TriggerErase(); }
  }
}
