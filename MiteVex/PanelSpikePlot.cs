using ClassLibraryShared;
using MiteVex.DataStructures;
using System;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using static MiteVex.Preferences;

#nullable enable

namespace MiteVex {
	/// <summary>
	/// This panel plots unit activity, either raw data followed by a reset, or
	/// thresholded spike waveforms.
	/// </summary>
	internal class PanelSpikePlot : PanelGenericPlot {
		public static UserControl ControlObject;

		private bool isDraggingVoltageThreshold;

		/// <summary>
		/// One flag per time cursor; at most one drag is active because the mouse-down handler sets
		/// only one.
		/// </summary>
		private readonly bool[] isDraggingTimeCursor = new bool[2];

		private readonly ToolTip toolTip = new ToolTip();
		/// <summary>
		/// Distance in pixels within which a click or hover grabs a threshold or cursor line.
		/// </summary>
		private const int CAPTURE_ZONE = 5;
		private int oldCursorX = -1;
		private int oldCursorY = -1;

		private static bool usvMode;
		private bool paused;
		private float gridYvoltage;       //Vertical size of grid
		private float gridXseconds;       //Horizontal size of grid
		private int bufCount;             // How many buffers since last reinitialize, for sweep
		private bool sweep;               // Fast plot?
		private readonly StringBuilder statusTextBuilder = new StringBuilder(2048);
		private float minY, maxY;         // min and max y values seen for given pixel
		private int oldx;                 // Last pixel seen
		private double[]? tmpArray;
		private readonly bool staircasePlotMode = false;
		private Point[] paintSpikesPointArray;
		private GDI.POINT[] win32SpikesPointArraySpikes;

		public PanelSpikePlot() {
			Paint += PanelSpikePlot_Paint;
			MouseMove += PanelSpikePlot_MouseMove;
			MouseDown += PanelSpikePlot_MouseDown;

			OnCheckStateChangedEvent += SizeablePanel_CheckChanged;

			toolTip.BackColor = Color.DarkGray;
			toolTip.AutomaticDelay = 200;
			toolTip.UseFading = false;

			ShowSizeGrip = Preferences.Get(Preferences.PreferenceBoolean.AllowSpikePlotResizing);
			ShowCheckBox = true;
			Overlay = true;
		}


		protected override void OnPaintBackground(PaintEventArgs e) {
			//Recording status may have changed since last draw - exclude wins out
			IsChecked = !vui.Exclude && vui.RecordSpikes;
			// While paused the background is not erased, so the last drawn frame stays visible.
			if (paused) { return; }			
			base.OnPaintBackground(e);
		}
		
		private void PanelSpikePlot_Paint(object? sender, PaintEventArgs e) {
			bool eraseAtEnd = false;
			Graphics g = e.Graphics;
			double s0 = MasterClock.MillisecondsSinceLaunch();

			//To keep ethernet units and network from stomping on DAQx devices, this thread runs at lowest priority
			System.Threading.Thread.CurrentThread.Priority = System.Threading.ThreadPriority.Lowest;

			ADBoard board = EventAggregatorPhys.boardList[boxIndex];
			bool renderGraphics = Preferences.Get(Preferences.PreferenceBoolean.DebugGraphics);
			if (paused && !Program.CPU_lagging) {
				paused = false;
				SetCursor();
			}

			if (renderGraphics || board == null) {
				ShowCheckBox = false;
				return;
			}

			if (paused) {
				ShowCheckBox = true;
				return;
			}

			// This frame is still drawn. Later paints return early, and keep the last image
			// because the background erase is also skipped, until CPU lag clears.
			if (Program.CPU_lagging) {
				paused = true;
				SetCursor();
			}
			Rectangle r = ClientRectangle;
			r.Width = r.Width - 1;
			r.Height = r.Height - 1;

			if (vui.Exclude) { return; } //Don't erase

			bool showingGrids = usvMode ? ((UsvGraphGrid)ControlObject).ShowGrid() : ((SpikeGraphGrid)ControlObject).ShowGrid();
			// Windows of 0.24 s or longer are drawn as a rolling sweep. Shorter ones are redrawn
			// from the left on each paint.
			sweep = GetWindowTimeRange() >= ControlSpikes.ThresholdSweepMode;

			bool haveDataToPlot;
			// If this is a DacQ reference channel, always erase
			if (EventAggregatorPhys.daqManager.ChannelConfig.IsSpikeReference(vui)) {
				if (backgroundJustErased) { DrawGreenX(g); }
				ShowCheckBox = false;
				haveDataToPlot = backgroundJustErased;
			} else {
				ShowCheckBox = true;

				// Channels that neither record spikes nor record all filtered samples are drawn
				// greyed out.
				eraseAtEnd = !EventAggregatorPhys.daqManager.ChannelConfig.IsRecordingSpikesForCurrentTrode(vui) && !vui.RecordAllFilteredSamples;

				haveDataToPlot = paintSpikeWindow(g, r, board, eraseAtEnd, showingGrids, usvMode) || backgroundJustErased;
			}

			if (haveDataToPlot) {

				// Draw frame and channel number
				DrawBorder(g, r, eraseAtEnd ? Pens.DimGray : null);
				g.DrawString((vui.VirtualChannelIndex + 1).ToString(), TextFont, WhiteTextBrush, 3, 2);

				// Scale text is drawn only on the first non-excluded channel of the box, or on
				// every panel in full-screen group view.
				if (vui.VirtualChannelIndex == EventAggregatorPhys.daqManager.ChannelConfig.GetFirstNonExcludedChannel(boxIndex) || GridInfoRef.ShowingFullScreenGroupPanels) {
					if (showingGrids && gridXseconds > 0) {
						g.DrawString("X grid " + Program.FormatValue(gridXseconds, 0, true) + "s", TextFont, WhiteTextBrush,
									 2, Height - ((TextFont.Height * 3)));
						g.DrawString("Y grid " + Program.FormatValue(gridYvoltage, 0, true) + "V", TextFont, WhiteTextBrush,
									 2, Height - ((TextFont.Height * 3) / 2));
					}

					if (!showingGrids) {
						g.DrawString("X: " + GetWindowTimeRangeText(), TextFont, WhiteTextBrush,
									 2, Height - ((TextFont.Height * 3)));
						g.DrawString("Y: " + GetWindowVoltageText(), TextFont, WhiteTextBrush,
									 2, Height - ((TextFont.Height * 3) / 2));
					}
				}
			}

			// Send diagnostics
			if (vui.VirtualChannelIndex == 0 && Preferences.Get(Preferences.PreferenceInteger.DiagnosticType) == (int)Preferences.DiagnosticType.GraphicsDurationChannelZero) {
				double s1 = MasterClock.MillisecondsSinceLaunch();
				EventAggregatorPhys.daqManager.EphysData.StoreDiagnosticBoard(board.deviceInstance, s1 - s0, false);
			}
		}

		//we always want to plot spikes even if we have changed canvas size
		public override bool NeedPlot() {
			double windowTime = GetWindowTimeRange();
			// Spike-window views (0.24 s or more) are always repainted so that overlays survive
			// canvas resizes.
			if (windowTime >= ControlSpikes.ThresholdSweepMode) { return true; }

			int thisChannelIndex = vui.VirtualChannelIndex;

			ChannelRawData? ed = EventAggregatorPhys.daqManager.EphysData[boxIndex, thisChannelIndex];
			ADBoard adb = EventAggregatorPhys.boardList[boxIndex];
			int magnificationBufIntervals = (int)Math.Round(1.0 / GridInfoRef.xMagnificationValue);
			int minElementsToPlot = magnificationBufIntervals * adb.bufferConfig.BufferNumSamples;

			var plotBuffer = ed.SpikePlotBuffer;
			// Worked numbers: at xMagnification 0.5 there are 2 buffer intervals. With 1000
			// samples per buffer, minElementsToPlot is 2000. If PlotBufferCount is 3, the sweep is
			// at position 1000, so 3000 unplotted samples are needed before a repaint is worth
			// doing.
			int curPlotBufPosition = (ed.PlotBufferCount % magnificationBufIntervals) * adb.bufferConfig.BufferNumSamples;
			int plottableElements = plotBuffer.NumUnplottedElements;

			return plottableElements >= (minElementsToPlot + curPlotBufPosition);
		}
		
		/// <summary>
		/// screenVoltageRange is the total range of voltages displayed on the screen at one time,
		/// NOT the range of acquired voltages
		/// </summary>
		/// <param name="g"></param>
		/// <param name="screenVoltageRange"></param>
		/// <param name="greyOut"></param>
		/// <param name="yoffset"></param>
		private void DrawGrid(Graphics g,
							  double screenVoltageRange,
							  bool greyOut,
							  float yoffset) {
			float totalTimeScreenRange = (float)GetWindowTimeRange();
			if (float.IsNaN(totalTimeScreenRange)) { return; }
			bool useFatLines = GridInfoRef.ShowingFullScreenGroupPanels || Width > 600;

			gridYvoltage = Gridlines.GetGridSpacing(Convert.ToDecimal(screenVoltageRange), useFatLines ? 5 : 2, false);
			gridXseconds = Gridlines.GetGridSpacing(Convert.ToDecimal(totalTimeScreenRange), useFatLines ? 7 : 2, true);

			float yTickSpacing = Gridlines.GetTickSpacing((decimal)screenVoltageRange, useFatLines ? 3M : .15M, false);
			float xSubTickSpacing = Gridlines.GetTickSpacing((decimal)totalTimeScreenRange, useFatLines ? 3M : .15M, false);	//sub-gridlines

			// This is the pixel spacing of the vertical grid lines. Worked numbers: 0.1 s grid,
			// Width 500 and a 1 s window give 50 px.
			float xGridSpacingPixels = gridXseconds * Width / totalTimeScreenRange;
			float yGridSpacingPixels = (float)(gridYvoltage * Height / screenVoltageRange);

			// In thresholded view the grid is shifted by the pre-spike time, so a vertical line
			// falls on the spike's time zero.
			float totalTimeScreenOffset = ShowingThresholded() ? (float)(-GetWindowStartTime() * Convert2Pixels(Width, totalTimeScreenRange, 1)) : 0F;

			if (!greyOut) {
				Gridlines.DrawGridLines(Height, 0, Width, g, Gridlines.GridPen, xGridSpacingPixels, yGridSpacingPixels, totalTimeScreenOffset, yoffset);
			}
			Gridlines.DrawTicks(Height, 0, Width, g, Pens.DimGray, xSubTickSpacing * Width / totalTimeScreenRange, yTickSpacing * Height / screenVoltageRange, totalTimeScreenOffset, yoffset);
		}

		/// <summary>
		/// Returns true if anything was painted
		/// </summary>
		private bool paintSpikeWindow(Graphics g, Rectangle r, ADBoard adb, bool greyOut, bool drawGrid, bool usvMode) {
			bool ret = false;
			int thisChannelIndex = vui.VirtualChannelIndex;

			ChannelRawData? ed = EventAggregatorPhys.daqManager.EphysData[boxIndex, thisChannelIndex];

			double voltageRange = vui.VoltageRangeAtHeadstage / GridInfoRef.yMagnificationValue;

			bool useThresholds = usvMode ? EventAggregatorPhys.UseThresholdsForUsvWaveforms : true;

			float vCenter = Height / 2;

			bool thresholded = usvMode ? false : ((SpikeGraphGrid)ControlObject).ShowThreshold();

			// Draw time axis
			g.DrawLine(AxesPen, 0, vCenter, Width, vCenter);
			if (thresholded) {
				int preSpikeX = (int)(adb.bufferConfig.PreSpikeSamples * Convert2Pixels(this.Width, EventAggregatorPhys.boardList[boxIndex].bufferConfig.SpikeWaveNumSamples, 1));
				g.DrawLine(AxesPen, preSpikeX, 0, preSpikeX, Height);
			}

			bool customGraphingMode = !vui.RecordSpikes && !vui.RecordAllFilteredSamples;

			// Grab new data
			if (ed == null) { return false; } // not an error - can happen when first binding

			if (thresholded) {
				if (drawGrid) { DrawGrid(g, voltageRange, greyOut, vCenter); }

				if (ed.NumDrawableSpikes > 0) {
					PlotSpikes(g,
					thisChannelIndex,
					greyOut,
					ed.NumDrawableSpikes,
					ref ed.SpikeWaveformsForPlots,
					ref ed.SpikeSortedUnitIdentityForPlots,
					voltageRange);
				}
			} else { // if we are not thresholding or clipping, plot raw sweeps of data
				int unit = thisChannelIndex / GridInfoRef.GetTrodalness(boxIndex);

				Pen myPen;
				bool inRange;
				if (usvMode) {
					inRange = useThresholds ? ed.PlxHitThreshold : true;
					myPen = (greyOut || !inRange)
						? GrayPen
						: PenTable[unit % PenTable.Length];

				} else {
					inRange = ed.PlxHitThreshold;
					myPen = greyOut
						? GrayPen
						: PenTable[unit % PenTable.Length];
				}

				// Worked number: xMagnification 0.5 gives Round(2.0) = 2 buffer intervals across
				// one screen width.
				int magnificationBufIntervals = (int)Math.Round(1.0 / GridInfoRef.xMagnificationValue); //1 for 1x, 2 for 1/2x, opposite of the magnification
				bufCount = ed.PlotBufferCount % magnificationBufIntervals;
				int curPlotBufPosition = bufCount * adb.bufferConfig.BufferNumSamples;
				// This is the right edge, in pixels, of the slice the current buffer fills. Worked
				// numbers: Width 800 with 2 intervals gives 400 for bufCount 0 and 800 for
				// bufCount 1.
				float timeShift = Width * (bufCount + 1f) / magnificationBufIntervals;

				var plotBuffer = ed.SpikePlotBuffer;

				// 2x magnification means every other second. 0.5x means every 0.5
				int maxPlottableThisFrame = magnificationBufIntervals * adb.bufferConfig.BufferNumSamples;

				int numToPlot = plotBuffer.NumUnplottedElements;
				//Are there too many, and did we catch a new recording file? Fix it.
				if (maxPlottableThisFrame < numToPlot) {
					if (numToPlot > maxPlottableThisFrame + curPlotBufPosition) {
						plotBuffer.RemoveAllForPlot();
						//restore the data points we would have plotted last paint, starting at this point in the buffer and later
						plotBuffer.RestoreUnplottedStatus(maxPlottableThisFrame + curPlotBufPosition);
					}
					numToPlot = maxPlottableThisFrame;
				}
				//If we just erased, we need to replot last time's data
				if (backgroundJustErased) {
					// After an erase the screen is blank, so the last screen's worth of samples is
					// marked unplotted again and redrawn.
					plotBuffer.RestoreUnplottedStatus(maxPlottableThisFrame);
					numToPlot = plotBuffer.NumUnplottedElements;
				}

				PlotWaveFromCircularBuffer(g,
					myPen,
					plotBuffer,
					adb.bufferConfig.BufferNumSamples,
					(float)voltageRange,
					numToPlot,
					GridInfoRef.xMagnificationValue,
					timeShift);

				if (drawGrid) { DrawGrid(g, voltageRange, greyOut, vCenter); }

				ret = true;

				// See if we have passed to next buffer in overlay
				bufCount += 1;
				if (bufCount >= magnificationBufIntervals) {
					bufCount = 0;
				}
			} // if thresholded, clipped, or sweep
			// Cleared whether or not anything was drawn, so the same buffer does not count as new
			// on the next paint.
			ed.HaveNewUnplottedBuffer = false; // Reset for next time

			// Draw threshold toggling arrows
			if (backgroundJustErased | ret) { //only need to remake the gridlines if we have repainted the background
				double pixPerV = Convert2Pixels(Height, voltageRange, 1);

				// The threshold line is placed relative to the vertical center. In USV mode a
				// second line mirrors it below center, matching the hit test in
				// IsNearVoltageThreshold.
				double y = pixPerV * ((SortInformationGeneric)vui).ThresholdVoltage;
				int yy = Clipped((int)(vCenter - y), Height);
				g.DrawLine(greyOut ? GrayPen : ThresholdPens[EventAggregatorPhys.AutoThresholdEnabled ? 2 : 0], 0, yy, Width, yy);
				if (usvMode) {
					yy = Clipped((int)(vCenter + y), Height);
					g.DrawLine(greyOut ? GrayPen : ThresholdPens[EventAggregatorPhys.AutoThresholdEnabled ? 2 : 0], 0, yy, Width, yy);
				}

				// Draw time cursor(s), which is used only when thresholding watching the effect of stim artifacts
				if (thresholded && vui.RecordSpikes) {
					for (int n = 0; n < 2; n++) {

						int myX = (int)(Convert2Pixels(this.Width, EventAggregatorPhys.boardList[boxIndex].bufferConfig.SpikeWaveNumSamples, 1) * (vui.TimeCursor[n] + EventAggregatorPhys.boardList[boxIndex].bufferConfig.PreSpikeSamples));
							myX = Clipped(myX, Width);
						g.DrawLine(vui.Disabled ? GrayPen : ThresholdPens[n], myX, 0, myX, Height);
					}
				}

				// Draw outline and X if not being recorded
				if (customGraphingMode) {
					g.DrawLine(GrayPen, 0, 0, Width, Height);
					g.DrawLine(GrayPen, 0, Height, Width, 0);
				}
				if (ed.Clipped) {
					g.DrawRectangle(EventAggregatorPhys.IsDaqConnected(vui.BoxIndex) ? BorderPenWarning : BorderPenThinGray, r);
				}
			}
			return ret;
		}

		/// <summary>
		/// Plot up to samplesAvailable samples. data in circular buffer method.
		/// </summary>
		protected void PlotWaveFromCircularBuffer(Graphics g, Pen pen, CircularBuffer<double> data, int bufferSize,
										  float yRange, int samplesToPlot,
										  double XMagnification = 1, float xOffsetPixels = 0) {
			// Integer division places the center line, for example 99 for a height of 199.
			int vCenter = Height / 2;
			double y0Pix = this.Convert2Pixels(this.Height, yRange, 1);
			double pixelsPerSample = this.Convert2Pixels(this.Width, bufferSize, XMagnification); // For display speed and orientation, account for multisample mode
			if (samplesToPlot == 0) { return; }

			if (GridInfoRef.UseWin32Graphics) { Hdc = g.GetHdc(); }

			// To achieve visually the same amplitudes when samples are less than pixels available, we want to plot an extra point.
			// That extra point is always same amplitude as the last measured point, so we have a visual plot during recording
			// that lasts until we acquire the next point.
			bool drawJagged = pixelsPerSample < 1;
			double x = 0.0, lastX = -1.0;
			// Samples are laid out so that the last one lands at xOffsetPixels. This start value
			// is therefore negative when the batch is wider than the offset.
			double orientationHorizontalAdjustment = xOffsetPixels - samplesToPlot * pixelsPerSample;
			if (GridInfoRef.UseWin32Graphics) {
				CPen = GDI.CreatePen(GDI.PenStyle.PS_GEOMETRIC, 1, (uint)ColorTranslator.ToWin32(pen.Color));
				OldPen = GDI.SelectObject(Hdc, CPen);
			} else { OldPen = IntPtr.Zero; }

			int pointCount = 0;
			int arrayMax = this.Width + 1;
			if (GridInfoRef.UseWin32Graphics) {
				if (win32SpikesPointArray == null || win32SpikesPointArray.Length < arrayMax) {
					win32SpikesPointArray = new GDI.POINT[arrayMax];
				}
			} else {
				pointList.Clear();
			}

			// Non-sweep plots always redraw the full width from the left edge.
			if (!sweep) {
				orientationHorizontalAdjustment = 0;
				x = 0.0;
				lastX = this.Width;
				ResetPlot();
			} else { //multiple spikes
				// A start position to the left of the panel wraps to the right side of the sweep.
				// The min/max tracking is reset there because the trace is not continuous across
				// the wrap.
				if (orientationHorizontalAdjustment < -1) { // Sweep - if past the right edge, reset to 0 on the left
					orientationHorizontalAdjustment += Width;
					oldx = (int)orientationHorizontalAdjustment;
					minY = Height;
					maxY = 0;
				}

				// If we have put too much time between samples, reset our min and maxY values used for drawing vertical lines
				if (Math.Abs(orientationHorizontalAdjustment - oldx) > pixelsPerSample * 5 + 2) {
					oldx = (int)orientationHorizontalAdjustment;
					minY = Height;
					maxY = 0;
				}


				// Plot region of data, unless the background was just erased
				if (!backgroundJustErased) {
					lastX = (int)(orientationHorizontalAdjustment + samplesToPlot * pixelsPerSample);
					// Drawing resumes one pixel after the last pixel drawn in the previous paint,
					// so earlier trace stays untouched.
					x = oldx + 1;  // start just after the last plotted spike
				}
			}

			//Erase this time's area
			if (!GridInfoRef.UseWin32Graphics && lastX >= x) {
				// Only the strip about to be redrawn is cleared, leaving the rest of the sweep
				// from earlier paints on screen.
				g.FillRectangle(BackgroundBrush, (float)x, 0, (float)(lastX - x + 1), Height);
			}

			// The scratch array only ever grows. It may be longer than samplesToPlot, and only its
			// first samplesToPlot entries are read.
			if (tmpArray == null || samplesToPlot > tmpArray.Length) { tmpArray = new double[samplesToPlot]; }

			data.RemoveNForPlot(samplesToPlot, ref tmpArray);
			int arrayIndex = 0;
			while ((samplesToPlot--) > 0) {
				// Positive voltages plot upward. Results are clamped to keep a 3-pixel margin at
				// the top and bottom.
				float y = vCenter - (float)(y0Pix * tmpArray[arrayIndex++]);
				if (y < 3) { y = 3; }
				if (y >= (Height - 3)) { y = Height - 1 - 3; }

				// When samples are denser than pixels, each pixel column gets one vertical bar
				// spanning the min to max of its samples instead of a polyline.
				if (drawJagged) {
					// if y is bigger than what we have in minY and maxY, set it as the new maxY (and vice versa for minY)
					if (y < minY) { minY = y; }
					if (y > maxY) { maxY = y; }

					// if we have moved at least one pixel (meaning there may be some missing values in between since we may not HAVE a point for every pixel)
					if ((orientationHorizontalAdjustment - oldx) >= 1) {
						// draw only if we haven't clipped the left edge
						if (orientationHorizontalAdjustment >= 0) {
							if (GridInfoRef.UseWin32Graphics) {
								GDI.MoveToEx(Hdc, (int)orientationHorizontalAdjustment, (int)minY - 1, IntPtr.Zero);
								GDI.LineTo(Hdc, (int)orientationHorizontalAdjustment, (int)(maxY));
							} else {
								g.DrawLine(pen, (int)orientationHorizontalAdjustment, (int)minY - 1, (int)orientationHorizontalAdjustment, (int)(maxY));
							}
						}
						minY = maxY = y; // Reset
					}
				} else {
					// plot last, since DrawLines does not draw the last point
					if (GridInfoRef.UseWin32Graphics) {
						win32SpikesPointArray[pointCount].X = (int)orientationHorizontalAdjustment; win32SpikesPointArray[pointCount++].Y = (int)y;
					} else if (orientationHorizontalAdjustment >= 0) {
						pointList.Add(new Point((int)orientationHorizontalAdjustment, (int)y));
					}
				}

				oldx = (int)orientationHorizontalAdjustment;
				orientationHorizontalAdjustment += pixelsPerSample;
				// A fixed (non-sweep) plot stops at the right edge. A sweep wraps to the left and
				// continues.
				if (orientationHorizontalAdjustment >= Width) {
					if (!sweep) { break; } else { orientationHorizontalAdjustment -= Width; }
				}

			}

			if (GridInfoRef.UseWin32Graphics) {
				// A polyline needs at least two points; a single sample draws nothing.
				if (pointCount > 1) { GDI.Polyline(Hdc, win32SpikesPointArray, pointCount); }
			} else {
				if (pointList.Count > 1) { g.DrawLines(pen, pointList.ToArray()); }
			}

			// Overlay edge
			if (!GridInfoRef.UseWin32Graphics) {
				// The white vertical line marks the sweep's leading edge, just after the newest
				// sample.
				if (orientationHorizontalAdjustment < (Width - 1)) {
					int clipX = oldx + 1;
					g.DrawLine(Pens.White, clipX, 0, clipX, Height);
				}
				g.DrawLine(AxesPen, 0, vCenter, Width, vCenter);
			}

			if (GridInfoRef.UseWin32Graphics) {
				// Free memory back to O/S
				GDI.DeleteObject(GDI.SelectObject(Hdc, OldPen));
				g.ReleaseHdc();
			}
		}

		public void ResetPlot() {
			minY = Height;
			maxY = -1;
			oldx = 0;
		}


		///<summary>
		/// Pull records off queue & plot. Queue should be locked at this point.
		///</summary>
		private void PlotSpikes(Graphics g, int unit, bool disable, int numDrawableSpikes, ref double[][] spikeWaveforms, ref short[] spikeSortUnit, double voltageRange) {

			int yMax = Height;
			int yCenter = yMax / 2;
			int SpikeWaveformNumSamples = EventAggregatorPhys.boardList[boxIndex].bufferConfig.SpikeWaveNumSamples;
			float yScale = (float)Convert2Pixels(yMax, voltageRange, 1);
			float xScale = (float)Convert2Pixels(Width, SpikeWaveformNumSamples, 1);
			// At most 20 waveforms are drawn per paint. Unit 0 and all other units are counted
			// separately, and once either count passes 20, no further spikes are drawn.
			int MAX_PAINT_UNIT0 = 20;
			int num0 = 0;
			int MAX_PAINT_UNIT1 = 20;
			int num1 = 0;

			bool useWin32 = GridInfoRef.UseWin32Graphics;
			int arrayMax = SpikeWaveformNumSamples * (staircasePlotMode ? 2 : 1);
			if (useWin32) {
				if (win32SpikesPointArraySpikes == null || win32SpikesPointArraySpikes.Length < arrayMax) {
					win32SpikesPointArraySpikes = new GDI.POINT[arrayMax];
				}
			} else {
				if (paintSpikesPointArray == null || paintSpikesPointArray.Length != arrayMax) {
					paintSpikesPointArray = new Point[arrayMax];
				}
			}

			if (useWin32) { Hdc = g.GetHdc(); CPen = IntPtr.Zero; }

			Color? penColor = Color.Transparent;
			int trodalness = GridInfoRef.GetTrodalness(boxIndex);
			for (int spikeIndex = 0; spikeIndex < numDrawableSpikes; spikeIndex++) {
				int aUnit = spikeSortUnit[spikeIndex];
				if (aUnit == 0) { num0++; } else { num1++; }

				Pen p = GetPen(unit, aUnit, trodalness, disable);

				// Only draw if we haven't hit the count limit for this unit
				if (num0 > MAX_PAINT_UNIT0 || num1 > MAX_PAINT_UNIT1) {
					// Nothing. We've hit our max already
				} else {

					if (useWin32) {
						if (p.Color != penColor) {
							// Any earlier GDI pen is deselected and deleted before a new one is
							// created, so only one created pen is alive at a time.
							if (CPen != IntPtr.Zero) { GDI.DeleteObject(GDI.SelectObject(Hdc, OldPen)); }
							CPen = GDI.CreatePen(GDI.PenStyle.PS_GEOMETRIC, (int)p.Width, (uint)ColorTranslator.ToWin32(p.Color));
							OldPen = GDI.SelectObject(Hdc, CPen);
						}
					} else { OldPen = IntPtr.Zero; }

					// Each waveform starts a fifth of a sample width in from the left edge.
					float x = xScale / 5, lastValueY = 0;
					int pointCount = 0;

					for (int j = 0; j < SpikeWaveformNumSamples; ++j) {
						float y = yCenter - (float)(yScale * spikeWaveforms[spikeIndex][j]);
						if (y < 0) { y = 0; }
						if (y >= Height) { y = Height - 1; }

						if (j > 0) { x += xScale; }
						if (useWin32) {
							if (j > 0 && staircasePlotMode) { win32SpikesPointArraySpikes[pointCount].X = (int)x; win32SpikesPointArraySpikes[pointCount++].Y = (int)lastValueY; }
							win32SpikesPointArraySpikes[pointCount].X = (int)x; win32SpikesPointArraySpikes[pointCount++].Y = (int)y;
						} else {
							if (j > 0 && staircasePlotMode) { paintSpikesPointArray[pointCount].X = (int)x; paintSpikesPointArray[pointCount++].Y = (int)lastValueY; }
							paintSpikesPointArray[pointCount].X = (int)x; paintSpikesPointArray[pointCount++].Y = (int)y;
						}
						lastValueY = y;
					}

					// Plot array to display
					if (useWin32) {
						// In staircase mode each sample after the first adds a horizontal step
						// point, giving 2n−1 points for n samples.
						GDI.Polyline(Hdc, win32SpikesPointArraySpikes, staircasePlotMode ? SpikeWaveformNumSamples * 2 - 1 : SpikeWaveformNumSamples);
					} else if (paintSpikesPointArray.Length >= 2) {
						// Every waveform has the same length, so the whole array is drawn each
						// time; the array is rebuilt whenever that length changes.
						g.DrawLines(p, paintSpikesPointArray);
					}
				}
			} // Loop thru sorted pts
			if (useWin32) {
				// Free memory back to O/S
				GDI.DeleteObject(GDI.SelectObject(Hdc, OldPen));
				g.ReleaseHdc();
			}
		} // PlotSpikes

		protected override void FinalizePaint(PaintEventArgs e) {
			base.FinalizePaint(e);
		}

		public bool ShowingThresholded() {
			if (ControlObject.GetType() == typeof(UsvGraphGrid)) { return false; } // Spikes only

			return ((SpikeGraphGrid)ControlObject).ShowThreshold();
		}

		/// <summary>
		/// Range of time that can be displayed in this window * magnification
		/// </summary>
		public double GetWindowTimeRange() {
			if (ShowingThresholded()) { return EventAggregatorPhys.boardList[boxIndex].GetSpikeDurationSeconds(); }
			return EventAggregatorPhys.boardList[boxIndex].GetPlotBufferDurationSeconds() / GridInfoRef.xMagnificationValue;
		}

		public double GetWindowStartTime() {
			if (ShowingThresholded()) { return 0 - EventAggregatorPhys.boardList[boxIndex].GetPreSpikeDurationSeconds(); }
			return 0; // on the left side of display
		}

		public double GetWindowEndTime() {
			if (ShowingThresholded()) { return EventAggregatorPhys.boardList[boxIndex].GetSpikeDurationSeconds() - EventAggregatorPhys.boardList[boxIndex].GetPreSpikeDurationSeconds(); }
			return EventAggregatorPhys.boardList[boxIndex].GetPlotBufferDurationSeconds() / GridInfoRef.xMagnificationValue;
		}

		public string GetWindowTimeRangeText() {
			double endTime = GetWindowEndTime();
			if (ShowingThresholded()) { return Program.FormatValue(GetWindowStartTime(), 0) + "s to " + Program.FormatValue(endTime, 0) + "s"; }
			return "0 to " + Program.FormatValue(endTime, 0) + "s";
		}

		public string GetWindowVoltageText() {
			double vRange = vui.VoltageRangeAtHeadstage;

			return Program.FormatValue(-vRange / 2 / GridInfoRef.yMagnificationValue, 1) + "V to "
				   + Program.FormatValue(vRange / 2 / GridInfoRef.yMagnificationValue, 1) + "V\r\n\r\n";
		}

		public override void StatusText(int x, int y) {
			if (!IsHandleCreated) { return; }
			if (InvokeRequired) {
				// Status text touches controls, so calls from other threads are re-posted to the
				// UI thread.
				BeginInvoke(new Action(() => { StatusText(x, y); }));
				return;
			}
			if (!HaveFocus) { return; }

			bool usvMode = ControlObject.GetType() == typeof(UsvGraphGrid);

			if (this.Visible) {
				statusTextBuilder.Clear();

				float vCenter = Height / 2;
				double v = vui.VoltageRangeAtHeadstage;

				statusTextBuilder.Append("Station  "
					+ Preferences.FirstBoxID.AddOffset(vui.BoxIndex)?.ToString()
					+ "\r\nChannel " + (vui.VirtualChannelIndex + 1).ToString() + "\r\n");

				if (vui.Exclude) {
					statusTextBuilder.Append("\r\nExcluded.  Will not record or display.");
				} else {
					statusTextBuilder.Append("Reference: " + EventAggregatorPhys.daqManager.ChannelConfig.GetReferenceChannelString(vui) + "\r\n\r\n");
					if (usvMode) {
						((UsvGraphGrid)ControlObject).SetTimeRangeText(GetWindowTimeRangeText());
					} else {
						((SpikeGraphGrid)ControlObject).SetXLabelText(boxIndex);
					}

					if (usvMode) {
						((UsvGraphGrid)ControlObject).SetVoltageRangeText(Program.FormatValue(-v / 2 / GridInfoRef.yMagnificationValue, 1) + "V to "
								+ Program.FormatValue(v / 2 / GridInfoRef.yMagnificationValue, 1) + "V\r\n\r\n");
						((UsvGraphGrid)ControlObject).SetYLabelText(boxIndex, vui);
					} else {
						((SpikeGraphGrid)ControlObject).SetYLabelText(boxIndex, vui);
					}

					if (x >= 0) {
						// Mouse height is measured from the center line: above center is a
						// positive voltage.
						double cursorVoltage = (vCenter - y) * ConvertFromPixels(Height, v, GridInfoRef.yMagnificationValue);
						// Worked numbers: Width 500, a 1 s window and x 250 give 0.5 s plus the
						// window start, which is negative in thresholded view.
						double xValue = x * GetWindowTimeRange() / Width + GetWindowStartTime();
						statusTextBuilder.Append("Mouse cursor position:\r\n"
							+ "X = " + Program.FormatValue(xValue, 2) + "s\r\n"
							+ "Y = " + Program.FormatValue(cursorVoltage, 2) + "V\r\n\r\n");
					}

					ADBoard board = EventAggregatorPhys.boardList[boxIndex];
					double daqFreq = board?.bufferConfig.RawAcquisitionSampleRate ?? MasterClock.GetCalculatedDaqTickRateFromBoxIndex(boxIndex); // For non active trodes, or for File created before ADBoard class was set
					bool oversample = Preferences.Get(Preferences.PreferenceBoolean.Oversample);
					// With oversampling on, the displayed rate is doubled.
					daqFreq *= oversample ? 2 : 1;
					statusTextBuilder.Append("Sample freq: " + daqFreq + "Hz" + (oversample ? " (oversampled 2x)" : ""));

					if (board != null && board.IsNiDAQ()) {
						statusTextBuilder.Append("\r\n\r\nPreamplifier gain: " + board.GetPreampGain(vui.BoxIndex).ToString("0.#"));
					}
				}

				if (usvMode) {
					((UsvGraphGrid)ControlObject).UpdateStatusText(statusTextBuilder.ToString());
				} else {
					((SpikeGraphGrid)ControlObject).UpdateStatusText(statusTextBuilder.ToString());
				}
			}
		}

		// Grab mouse if it's near the threshold setting
		private void PanelSpikePlot_MouseDown(object? sender, MouseEventArgs e) {
			if (e.Button != MouseButtons.Left) { return; }

			//Turn on amplifier to listen to spikes from this trode
			EventAggregatorPhys.TriggerSetAudio(EventAggregatorPhys.AudioEnabledState.NoChange, -1, vui.BoxIndex, vui.VirtualChannelIndex);

			if (vui.Exclude) { StatusText(e.X, e.Y); return; } // Grab no mouse if excluded

			// Spike-window panels are not brought forward on click; only short-window panels are.
			if (GetWindowTimeRange() < ControlSpikes.ThresholdSweepMode) { BringToFront(); }

			if (IsNearVoltageThreshold(vui, e.Y)) {
				this.isDraggingVoltageThreshold = true;
				StatusText(e.X, e.Y);
			} else if (IsNearTimeThreshold(vui, e.X, out int whichTimeCursor)) {
				this.isDraggingTimeCursor[whichTimeCursor] = true;
				StatusText(e.X, e.Y);
				return;
			}
			StatusText(e.X, e.Y);
		}

		private void PanelSpikePlot_MouseMove(object? sender, MouseEventArgs e) {
			if (vui.Exclude) { return; }

			ADBoard board = EventAggregatorPhys.boardList[boxIndex];
			if (this.isDraggingVoltageThreshold) {
				((SortInformationGeneric)vui).ThresholdVoltage = (ConvertFromPixels(Height, vui.VoltageRangeAtHeadstage, GridInfoRef.yMagnificationValue) * ((Height / 2) - e.Y));
				this.InvalidateEraseRedraw();
				if (e.X != oldCursorX || e.Y != oldCursorY) {
					toolTip.Show("Threshold voltage: " + Program.FormatValue(((SortInformationGeneric)vui).ThresholdVoltage, 3) + "V ", this, e.X, e.Y);
					oldCursorX = e.X;
					oldCursorY = e.Y;
				}

			} else if (this.isDraggingTimeCursor[0]) {

				// This inverts the drawing mapping (pixel → sample, minus PreSpikeSamples), so
				// TimeCursor is measured in samples relative to the threshold crossing and may be
				// negative.
				vui.TimeCursor[0] = (int)(ConvertFromPixels(Width, board.bufferConfig.SpikeWaveNumSamples, 1) * e.X - board.bufferConfig.PreSpikeSamples);

				if (e.X != oldCursorX || e.Y != oldCursorY) {
					// The TimeCursor sample count is divided by the sample rate, so the value
					// shown is in seconds.
					double seconds = vui.TimeCursor[0] / board.VirtualAcquisitionSampleRate;
					toolTip.Show("Cursor 1, " + Program.FormatValue(seconds, 3) + "s", this, e.X + 10, e.Y - 10, 1000);
					oldCursorX = e.X;
					oldCursorY = e.Y;
				}

				this.InvalidateEraseRedraw();

			} else if (this.isDraggingTimeCursor[1]) {

				vui.TimeCursor[1] = (int)(ConvertFromPixels(Width, board.bufferConfig.SpikeWaveNumSamples, 1) * e.X - board.bufferConfig.PreSpikeSamples);

				if (e.X != oldCursorX || e.Y != oldCursorY) {
					double seconds = vui.TimeCursor[1] / board.VirtualAcquisitionSampleRate;
					toolTip.Show("Cursor 2, " + Program.FormatValue(seconds, 3) + "s", this, e.X + 10, e.Y - 10, 1000);
					oldCursorX = e.X;
					oldCursorY = e.Y;
				}
				this.InvalidateEraseRedraw();
			} else if (IsNearVoltageThreshold(vui, e.Y)) {

				this.Cursor = Cursors.HSplit;
				if (string.IsNullOrEmpty(toolTip.GetToolTip(this))) {
					toolTip.Show("Threshold voltage: " + Program.FormatValue(((SortInformationGeneric)vui).ThresholdVoltage, 3) + "V", this, e.X + 4, e.Y + 4);
				}

			} else if (IsNearTimeThreshold(vui, e.X, out int whichTimeCursor)) {

				this.Cursor = Cursors.VSplit;
				double seconds = vui.TimeCursor[whichTimeCursor] / board.VirtualAcquisitionSampleRate;
				if (string.IsNullOrEmpty(toolTip.GetToolTip(this))) {
					toolTip.Show("Cursor " + (whichTimeCursor + 1).ToString() + ", " + Program.FormatValue(seconds, 3) + "s", this, e.X + 10, e.Y - 10);
				}

			} else {
				SetCursor();
				toolTip.Hide(this);
			}
			StatusText(e.X, e.Y);
		}
		protected override void OnMouseUp(MouseEventArgs e) {
			// Cursor moves change what the histograms and scatterplots measure, so those are
			// cleared before the new positions are saved.
			if (this.isDraggingTimeCursor[0] || this.isDraggingTimeCursor[1]) {
				// Save current positions to persistent config file in case we crash
				EventAggregatorPhys.TriggerClearHistogramsAndScatterplots(vui.BoxIndex, vui.VirtualChannelIndex);
				GridInfoRef.BoardRef!.SaveEphysConfigurationToPersistentConfigFileAndSuppressErrorMessages();
			}

			if (isDraggingVoltageThreshold) {
				GridInfoRef.BoardRef!.SaveEphysConfigurationToPersistentConfigFileAndSuppressErrorMessages();
			}

			this.isDraggingVoltageThreshold = false;
			this.isDraggingTimeCursor[0] = this.isDraggingTimeCursor[1] = false;
			oldCursorX = oldCursorY = -1;
			SetCursor();

			if (e.Button == MouseButtons.Right) { //Right click menu
				Point formButtonCoords = new Point(e.X, e.Y);
				GridInfoRef.RightClickMenu.Show(this, formButtonCoords);
			}
			base.OnMouseUp(e);
		}

		protected override void OnMouseLeave(EventArgs e) {
			//Mouse cursor left this window. Should be end of dragging, but would sometimes subsequently move outside, so treat like mouse up
			if (this.isDraggingTimeCursor[0] || this.isDraggingTimeCursor[1] || this.isDraggingVoltageThreshold) {
				GridInfoRef.BoardRef!.SaveEphysConfigurationToPersistentConfigFileAndSuppressErrorMessages();
			}
			this.isDraggingVoltageThreshold = false;
			this.isDraggingTimeCursor[0] = this.isDraggingTimeCursor[1] = false;
			oldCursorX = oldCursorY = -1;
			toolTip.Hide(this);
			SetCursor();
			base.OnMouseLeave(e);
		}

		/// <summary>
		/// Keeps a line 3 pixels inside each edge. Worked numbers: with a size of 200, results fall
		/// in 3..196.
		/// </summary>
		private int Clipped(int pixels, int maxPlusOne) {
			if (pixels < 3) { return 3; }
			if (pixels > maxPlusOne - 3 - 1) { return maxPlusOne - 3 - 1; }
			return pixels;
		}

		private bool IsNearVoltageThreshold(VirtualUnitInfo vui, int yCoord) {
			// The threshold is drawn at center minus voltage times pixels-per-volt. USV mode also
			// has a mirrored line below the center.
			int vThreshPixel = (int)(Height / 2 - ((SortInformationGeneric)vui).ThresholdVoltage * Convert2Pixels(Height, vui.VoltageRangeAtHeadstage, GridInfoRef.yMagnificationValue));
			if (IsNear(yCoord, Clipped(vThreshPixel, Height))) {
				return true;
			}
			if (usvMode) {
				vThreshPixel = (int)(Height / 2 + ((SortInformationGeneric)vui).ThresholdVoltage * Convert2Pixels(Height, vui.VoltageRangeAtHeadstage, GridInfoRef.yMagnificationValue));
				return IsNear(yCoord, Clipped(vThreshPixel, Height));
			}
			return false;
		}

		/// <summary>
		/// Used to set the time cursor(s), which is used only when thresholding to watch stim artifacts
		/// </summary>
		/// <returns>true if either slider is near the time cursor
		/// sets whichTimeCursor to -1 if no cursor, or the 0 or 1 */
		/// if a cursor was found near the desired x position
		/// </returns>
		private bool IsNearTimeThreshold(VirtualUnitInfo vui, int xCoord, out int whichTimeCursor) {
			if (!ShowingThresholded()) {
				whichTimeCursor = -1;
				return false;
			}
			for (whichTimeCursor = 0; whichTimeCursor < 2; whichTimeCursor++) {
				// A time cursor's pixel is (TimeCursor + PreSpikeSamples) scaled to the width,
				// which is the same mapping used to draw it, so the hit test matches the drawn
				// line.
				int tThreshPixel = (int)((vui.TimeCursor[whichTimeCursor] + EventAggregatorPhys.boardList[boxIndex].bufferConfig.PreSpikeSamples) * Convert2Pixels(Width, EventAggregatorPhys.boardList[boxIndex].bufferConfig.SpikeWaveNumSamples, 1));
				if (IsNear(xCoord, Clipped(tThreshPixel, Width))) {
					return true;
				}
			}
			whichTimeCursor = -1;
			return false;
		}

		private bool IsNear(int val, int target) {
			return Math.Abs(val - target) <= CAPTURE_ZONE;
		}

		public override void SetControlObject(UserControl controlObject) {
			// ControlObject and usvMode are static, so the last panel to set them decides the grid
			// type for every spike panel.
			ControlObject = controlObject;
			usvMode = ControlObject.GetType() == typeof(UsvGraphGrid);
		}

		private void SizeablePanel_CheckChanged(object? sender, EventArgs e) {
			// The checkbox sets the recording state for every channel in this channel's trode
			// group, not just this channel.
			EventAggregatorPhys.daqManager.ChannelConfig.SetRecordingStateForAllChannelsInTrodalGroup(vui, IsChecked);
		}

	}
}
