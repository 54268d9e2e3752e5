/*
 * Keeps one monotonic base timer running since launch and derives a virtual DAQ tick count for
 * each DAQ device from it: (base ticks − fine-tune ticks) × calculated DAQ rate ÷ base rate.
 * AdjustSkew feeds measured skews into that device's AdjustHistoryClass. The history repeatedly
 * shifts the fine-tune offset and, after enough adjustments, re-estimates the DAQ rate through
 * SetCalculatedEphysTickRate. ResetBox records each box's start point both in virtual DAQ ticks
 * and in base seconds, and the box time getters subtract it. Box indices map to the 16 device
 * slots through OperantBoxIndexToDaqDeviceIndex, where -1 means no board; most access to the
 * shared arrays happens under lockObject.
 */
using System;
using System.Diagnostics;

namespace MiteVex
{
	class MasterClock
	{
		/// <summary>
		/// (int)10e3 is 10000 ticks per second. This is the rate every device starts with and the
		/// rate reported for any box with no mapped board.
		/// </summary>
		public const int DEFAULT_TICK_RATE = (int)10e3;

		/// <summary>
		/// C# lock is reentrant on the same thread, so SetCalculatedEphysTickRate and the getters
		/// can be called from inside already locked methods without deadlocking.
		/// </summary>
		static readonly object lockObject = new object();

		/// <summary>
		/// Started in the static constructor only when the high performance timer is off; otherwise
		/// it is set to null there, so only the non-high-perf branches may touch it.
		/// </summary>
		public static readonly System.Diagnostics.Stopwatch masterStopwatch = new System.Diagnostics.Stopwatch();

		/// <summary>
		/// The instant a box was reset, recorded once as its device's virtual DAQ ticks and once as
		/// plain seconds since launch.
		/// </summary>
		private struct ResetInfo
		{
			public double boxResetTimeVirtualBoardDaqTicks;

			public double boxResetTimeSecondsUnadjustedForSkew;
		}

		/// <summary>
		/// Indexed by box, not device. ResetState replaces it with Preferences.NumBoxes entries,
		/// which discards every earlier reset point.
		/// </summary>
		static private ResetInfo[] boxResetInfo;

		/// <summary>
		/// Per device, in base-timer ticks, subtracted before conversion to DAQ ticks. Raising it
		/// by N makes that device's virtual DAQ clock read N × DAQ rate ÷ base rate ticks less from
		/// then on.
		/// </summary>
		static private readonly double[] stopwatchFineTuningAdjustment;

		// DAQ device info
		private static readonly double[] daqBoardCalculatedTickRate = new double[16];

		// To be compared against API query
		private static readonly double[] daqTargetTickRate = new double[16];

		// Required number of individual timestamps
		private const int ULTRA_PRECISE_BLOCKS_PER_ADJUSTMENT=10;

		public static readonly Boolean USE_HIGH_PERF_TIMER = true;

		/// <summary>
		/// Captured once in the static constructor; every high performance time here is measured
		/// relative to it.
		/// </summary>
		static readonly long highPerfStartTime;

		/// <summary>
		/// Per device: the raw skews of the current block, plus up to
		/// ULTRA_PRECISE_BLOCKS_PER_ADJUSTMENT adjustment events used to estimate rate drift.
		/// </summary>
		private class AdjustHistoryClass
		{
			private readonly double[] timeStampSeconds = new double[ULTRA_PRECISE_BLOCKS_PER_ADJUSTMENT];
			private readonly double[] adjustmentTicks = new double[ULTRA_PRECISE_BLOCKS_PER_ADJUSTMENT];

			public int NumAdjustmentEventsStored=0;
			public int NumSkewsStored=0;
			public double[] skewHistory;
			public int NUM_SKEWS_IN_HALF_BLOCK;
			public int MAX_SKEWS;

			/// <summary>
			/// The first event only marks the start of the time span, so its shift is not summed.
			/// Example: ten events spanning 100 s whose later shifts total 5 ticks turn an old rate
			/// of 10000 into 10000 − 5/100 = 9999.95. The span must be nonzero, and AdjustSkew
			/// calls this only once ten events are stored.
			/// </summary>
			public double EstimateNewRate(double oldRate)
			{
				var totalShift = 0.0;
				var totalDeltaTime = timeStampSeconds[NumAdjustmentEventsStored-1] - timeStampSeconds[0];

				for (var i = 1; i < NumAdjustmentEventsStored; i++)
					totalShift += adjustmentTicks[i];

				// Subtract because positive shift means behind, ticks/sec is smaller
				return oldRate - totalShift / totalDeltaTime;
			}

			/// <summary>
			/// There is no bound check here. AdjustSkew resets the count at 2 ×
			/// NUM_SKEWS_IN_HALF_BLOCK, and SetInitialSkewsPerBlock and the cap in
			/// SetCalculatedEphysTickRate keep that at or below skewHistory.Length.
			/// </summary>
			public void AddSkew(double skew)
			{
				skewHistory[NumSkewsStored++]=skew;
			}

			/// <summary>
			/// Once ten events are held, further events are dropped until AdjustSkew re-estimates
			/// the rate and clears the count.
			/// </summary>
			public void AddAdjustmentEvent(double time, double adjust)
			{
				if (NumAdjustmentEventsStored >= timeStampSeconds.Length)
					return;
				timeStampSeconds[NumAdjustmentEventsStored] = time;
				adjustmentTicks[NumAdjustmentEventsStored++] = adjust;
			}
		}
		static readonly AdjustHistoryClass[] AdjustHistory = new AdjustHistoryClass[16];

		/// <summary>
		/// Raw ticks in units of BaseTickRate, with no device fine-tune applied.
		/// </summary>
		static long BaseTicksSinceLaunch()
		{
			if (USE_HIGH_PERF_TIMER)
				return HighPerformanceTimer.CurrentTime - highPerfStartTime;
			return masterStopwatch.ElapsedTicks;
		}

		public static double SecondsSinceLaunch()
		{
			if (USE_HIGH_PERF_TIMER)
				return (double) (HighPerformanceTimer.CurrentTime - highPerfStartTime) / HighPerformanceTimer.Frequency;
			return (double) masterStopwatch.ElapsedTicks / Stopwatch.Frequency;
		}
		static long BaseTickRate()
		{
			if (USE_HIGH_PERF_TIMER)
				return HighPerformanceTimer.Frequency;
			return Stopwatch.Frequency;
		}

		/// <summary>
		/// The base timer is fixed before anything else, so highPerfStartTime is the zero point.
		/// All 16 device slots then get the default rate and an empty history.
		/// </summary>
		static MasterClock()
		{
			if (USE_HIGH_PERF_TIMER)
			{
				masterStopwatch = null;
				highPerfStartTime = HighPerformanceTimer.CurrentTime;
			}
			else
			{
				masterStopwatch.Start();
			}
			for (var i = 0; i < 16; i++)
			{
				SetSampleRate(i, DEFAULT_TICK_RATE);
				AdjustHistory[i] = new AdjustHistoryClass();
			}

			stopwatchFineTuningAdjustment=new double[16];

			boxResetInfo = new ResetInfo[Constants.MAX_STATIONS];

			Program.AppendDiagnosticLogTextTimestamp("System clock has tickrate " + BaseTickRate().ToString()+" Hz", 0);
		}

		/// <summary>
		/// Skew counts are cleared, but adjustment events and fine-tune offsets are kept.
		/// </summary>
		public static void ResetState()
		{
			boxResetInfo = new ResetInfo[Preferences.NumBoxes];
			for (var i=0; i<16; i++)
				AdjustHistory[i].NumSkewsStored=0;
		}

		/// <summary>
		/// Uses the system clock, not DAQ ticks. Example: 90061.5 s with showTenths gives "1
		/// day(s), 01:01:01.500". The extra field is milliseconds, with three digits.
		/// </summary>
		public static string GetElapsedBoxTimeString(int boxIndex, bool showTenths)
		{
			var elapsed = TimeSpan.FromSeconds(GetBoxSecondsUsingSystemClock(boxIndex));

			string daysPrefix;
			if (elapsed.Days >= 1)
			{
				daysPrefix = string.Format("{0:D} day(s), ", elapsed.Days);
			} else
			{
				daysPrefix = "";
			}

			if (showTenths)
				return daysPrefix + string.Format("{0:D2}:{1:D2}:{2:00}.{3:000}", elapsed.Hours, elapsed.Minutes, elapsed.Seconds, elapsed.Milliseconds);

			return daysPrefix + string.Format("{0:D2}:{1:D2}:{2:00}", elapsed.Hours, elapsed.Minutes, elapsed.Seconds);
		}

		public static string GetDiagnosticInfo(int boxIndex)
		{
			var status = USE_HIGH_PERF_TIMER?
				"HiPerfTimerUsed" :
				"StopWatchUsed";
			status += ", HiPerfTime" + HighPerformanceTimer.CurrentTime.ToString() + 
				", hiPerfStartTime: " + highPerfStartTime.ToString() +
				", freq: " + HighPerformanceTimer.Frequency.ToString();
			status += ", Box reset time " + boxResetInfo[boxIndex].boxResetTimeSecondsUnadjustedForSkew.ToString();
			return status;
		}

		/// <summary>
		/// Must run for a device before AdjustSkew, which writes into skewHistory. Example:
		/// updateInterval 100 gives half blocks of 50 skews and room for 1600, which is the ceiling
		/// that doubling half blocks can reach. The array is reused unless the new size is larger.
		/// </summary>
		public static void SetInitialSkewsPerBlock(int id, int updateInterval)
		{
			lock (lockObject)
			{
				var dat = AdjustHistory[id];
				dat.NumSkewsStored = 0;
				dat.NumAdjustmentEventsStored=0;
				dat.NUM_SKEWS_IN_HALF_BLOCK = updateInterval / 2;
				dat.MAX_SKEWS = updateInterval * 16;
				if (dat.skewHistory == null || dat.MAX_SKEWS > dat.skewHistory.Length)
					dat.skewHistory = new double[dat.MAX_SKEWS];
			}
		}

		/// <summary>
		/// Runs without taking lockObject.
		/// </summary>
		public static void ResetSkewHistoryInCurrentBlock(int id)
		{
			AdjustHistory[id].NumSkewsStored=0;
		}

		/// <summary>
		/// Collects skews for a device. Each time two half blocks are full, it compares their
		/// third-lowest skews, shifts the fine-tune offset, and every ten such blocks may also
		/// re-estimate the DAQ rate.
		/// </summary>
		public static void AdjustSkew(int id, double currentTickSkew)
		{
			if (AdjustHistory==null)
				return; // On fast shutdown

			var deviceId = id;

			var adj = AdjustHistory[deviceId];
			lock (lockObject)
			{
				adj.AddSkew(currentTickSkew);
				// The count is cleared first, so the next skew starts a fresh block even though
				// the old values are still read below.
				if (adj.NumSkewsStored == adj.NUM_SKEWS_IN_HALF_BLOCK * 2)
				{
					// Three lowest values of first half
					adj.NumSkewsStored=0 ;

					var firstHalfMin1 = double.MaxValue;
					var firstHalfMin2 = double.MaxValue;
					var firstHalfMin3 = double.MaxValue;
					// Keeping the three smallest values and using the third means up to two
					// unusually low samples in a half cannot decide the result.
					for (var i = 0; i < adj.NUM_SKEWS_IN_HALF_BLOCK; i++)
					{
						var val=adj.skewHistory[i];
						if (val < firstHalfMin1)
						{
							firstHalfMin3 = firstHalfMin2;
							firstHalfMin2 = firstHalfMin1;
							firstHalfMin1 = val;
						}
						else if (val < firstHalfMin2)
						{
							firstHalfMin3 = firstHalfMin2;
							firstHalfMin2 = val;

						}
						else if (val < firstHalfMin3)
						{
							firstHalfMin3 = val;

						}
					}

					// Three lowest values of second half
					var min1 = double.MaxValue;
					var min2 = double.MaxValue;
					var min3 = double.MaxValue;
					for (var i=adj.NUM_SKEWS_IN_HALF_BLOCK; i < adj.NUM_SKEWS_IN_HALF_BLOCK * 2; i++)
					{
						var val=adj.skewHistory[i];
						if (val < min1)
						{
							min3 = min2;
							min2 = min1;
							min1 = val;
						}
						else if (val < min2)
						{
							min3 = min2;
							min2 = val;

						}
						else if (val < min3)
						{
							min3 = val;

						}
					}

					double newAdjust;
					// Re-estimation needs ten recorded events and the UseUltraPreciseDaqTiming
					// preference. Without both, the block is only recorded as another event.
					if (AdjustHistory[deviceId].NumAdjustmentEventsStored >= ULTRA_PRECISE_BLOCKS_PER_ADJUSTMENT
						&& Preferences.Get(Preferences.PreferenceBoolean.UseUltraPreciseDaqTiming))
					{
						var oldTickRate=daqBoardCalculatedTickRate[deviceId];

						var newRate=AdjustHistory[deviceId].EstimateNewRate(daqBoardCalculatedTickRate[deviceId]);

						SetCalculatedEphysTickRate(id, newRate);

						Program.AppendDiagnosticLogTextTimestamp("Estimated ephys tick rate is "+
							daqBoardCalculatedTickRate[deviceId].ToString(), 0);

						AdjustHistory[deviceId].NumAdjustmentEventsStored = 0;

						// We compensate when system-clock-derived times are converted to DAQ ticks.
						// We don't need to hijack the DAQ board and fix IT.
						if (min3 > firstHalfMin3)
							newAdjust = min3 - firstHalfMin3 + min3;
						else
							newAdjust = min3;
						// Converted from DAQ ticks to base ticks. Example: 11 DAQ ticks at 10000
						// Hz with a 10 MHz base timer adds 11000 to the offset.
						stopwatchFineTuningAdjustment[deviceId]+=newAdjust*BaseTickRate()/daqBoardCalculatedTickRate[deviceId];
					}
					else
					{
						// Example: first-half third-lowest 2 and second-half 5 give (5 − 2) × 2 +
						// 5 = 11. First-half 5 and second-half 2 give 2 − 5 + 2 = −1.
						if (min3 > firstHalfMin3)
							newAdjust = (min3-firstHalfMin3)*2 + min3;
						else
							newAdjust = min3 - firstHalfMin3 + min3;

						// Because newAdjust is positive if the DAQ has advanced MORE than the stopwatch,
						// we must SUBTRACT that from the timebase used to determine "system" time,
						// therefore, adding a negative number of ticks. (Duh.)
						AdjustHistory[deviceId].AddAdjustmentEvent(SecondsSinceLaunch(), newAdjust);
						stopwatchFineTuningAdjustment[deviceId]+=newAdjust*BaseTickRate()/daqBoardCalculatedTickRate[deviceId];
					}

					// Example: 600 ticks at 10000 Hz is 0.06 s, above the 0.05 s warning limit.
					var skewInSec=newAdjust / daqBoardCalculatedTickRate[deviceId];

					if (Math.Abs(skewInSec) > 0.05)
						Program.AppendDiagnosticLogTextTimestamp("Warning: clock skew is being adjusted by "
							+ skewInSec.ToString() + " seconds", 0);
				}
			}
		}

		private static void SetSampleRate(int devIndex, double sampleRate)
		{
			var deviceId = devIndex;
			daqBoardCalculatedTickRate[deviceId] = sampleRate;
			daqTargetTickRate[deviceId] = sampleRate;
		}

		/// <summary>
		/// Also overwrites the calculated rate with no fine-tune recalculation, so any estimated
		/// rate is lost and virtual ticks jump by the rate ratio.
		/// </summary>
		public static void SetTargetSampleRate(int id, double sampleRate)
		{
			daqBoardCalculatedTickRate[id] = sampleRate;
			daqTargetTickRate[id] = sampleRate;
		}

		// Argument must be index from the DaqDeviceList (h00,...)
		// NOT the index of boxIndex
		public static double GetTargetSampleRateFromDeviceIndex(int id)
		{
			// Indices outside the 16 slots, including -1, fall back to the default rate.
			if (id < 0 || id >= daqTargetTickRate.Length)
				return DEFAULT_TICK_RATE;
			return daqTargetTickRate[id];
		}

		public static double GetTargetSampleRateFromBoxIndex(int operantBoxIndex)
		{
			lock (lockObject)
			{
				var id = OperantBoxIndexToDaqDeviceIndex(operantBoxIndex);
				if (id >= 0)
					return GetTargetSampleRateFromDeviceIndex(id);
				return DEFAULT_TICK_RATE; // Not connected to board
			}
		}

		/// <summary>
		/// Rewrites the offset so that virtual DAQ ticks stay the same at this instant under the
		/// new rate. Solving (base − new) × newRate = (base − old) × oldRate gives the assignment
		/// below.
		/// </summary>
		private static void SetCalculatedEphysTickRate(int id, double newRate)
		{
			lock (lockObject)
			{
				var deviceId = id;
				var oldRate = daqBoardCalculatedTickRate[deviceId];
				if (oldRate == newRate)
					return; // No need

				// Adjust for different rate
				// At this moment, new rate gives DaqTicks. 
				// Stopwatch time must be: BaseTimerRate = DaqTicks*BaseRate/DaqTickRate
				// By adjusting sw.elapsedticks at current moment, we adjust for ALL time
				var baseTicksSinceLaunch = BaseTicksSinceLaunch();
				
				var adjust = stopwatchFineTuningAdjustment[deviceId];
				stopwatchFineTuningAdjustment[deviceId] = baseTicksSinceLaunch - (baseTicksSinceLaunch-adjust) * oldRate/newRate;

				var adj = AdjustHistory[deviceId];
				adj.NumSkewsStored=0;

				daqBoardCalculatedTickRate[deviceId] = newRate;

				// Each new rate doubles the block length. Example: 50 becomes 100, 200, 400 and
				// then 800, which is capped at half of a 1600-entry history.
				adj.NUM_SKEWS_IN_HALF_BLOCK *= 2;
				if (adj.NUM_SKEWS_IN_HALF_BLOCK >= (adj.skewHistory.Length / 2))
					adj.NUM_SKEWS_IN_HALF_BLOCK = adj.skewHistory.Length / 2;
			}
		}

		/// <summary>
		/// A startTimeHighPerfTicks of zero means "now". Otherwise that high performance timestamp
		/// is used as the reset instant.
		/// </summary>
		public static void ResetBox(int boxIndex, long startTimeHighPerfTicks)
		{
			lock (lockObject)
			{
				var id = OperantBoxIndexToDaqDeviceIndex(boxIndex: boxIndex);
				var fineTuneAdjust = GetFineTuneTicksFromDeviceIndex(id);
				var tickRate = GetCalculatedDaqTickRateFromDeviceIndex(id);

				double baseTicksSinceLaunch;

				if (startTimeHighPerfTicks != 0 && USE_HIGH_PERF_TIMER)
					baseTicksSinceLaunch=startTimeHighPerfTicks - highPerfStartTime;
				else
					baseTicksSinceLaunch = BaseTicksSinceLaunch();

				Program.AppendDiagnosticLogTextTimestamp("ResetBox var reset_box_base_ticks val: " +
					baseTicksSinceLaunch.ToString(), 0);

				// Synchronize box time to most recent DAQ time
				boxResetInfo[boxIndex].boxResetTimeVirtualBoardDaqTicks = (baseTicksSinceLaunch - fineTuneAdjust) * tickRate / BaseTickRate();
				// Box time starts NOW, in seconds
				boxResetInfo[boxIndex].boxResetTimeSecondsUnadjustedForSkew = baseTicksSinceLaunch / BaseTickRate();
			}
		}

		/// <summary>
		/// Returns -1 for a negative index or a missing board. Callers then see the default rate
		/// and a zero offset.
		/// </summary>
		public static int OperantBoxIndexToDaqDeviceIndex(int boxIndex)
		{
			if (boxIndex<0)
				return -1;
			if (EventAggregatorPhys.boardList == null || EventAggregatorPhys.boardList[boxIndex]==null)
				return -1; // Called in from EventAggregatorPhys.Instance.Dispose() before boards are completed
			return EventAggregatorPhys.boardList[boxIndex].deviceInstance;
		}

		public static double MillisecondsSinceLaunch()
		{
			return SecondsSinceLaunch() * 1000;
		}

		// Unadjusted DAQ ticks
		public static double GetDaqTicksFromBoxIndex(int boxIndex)
		{
			lock (lockObject)
			{
				return GetDaqTicksFromDeviceIndex(OperantBoxIndexToDaqDeviceIndex(boxIndex: boxIndex));
			}
		}
		
		// Argument must be index from the DaqDeviceList (h00,...)
		// NOT the index of boxIndex
		public static double GetDaqTicksFromDeviceIndex(int id)
		{
			// Device -1 yields raw base time converted at the default rate.
			lock (lockObject)
			{
				var fineTuneAdjust = GetFineTuneTicksFromDeviceIndex(id);
				var tickRate = GetCalculatedDaqTickRateFromDeviceIndex(id);

				return (BaseTicksSinceLaunch() - fineTuneAdjust) * tickRate / BaseTickRate();
			}
		}

		// Seconds since beginning of experiment = independent of real time and ephys clock
		public static double GetBoxSecondsUsingSystemClock(int operantBoxIndex)
		{
			// Uses no lock and no fine-tune, so it does not follow DAQ skew corrections.
			return SecondsSinceLaunch() - boxResetInfo[operantBoxIndex].boxResetTimeSecondsUnadjustedForSkew;
		}

		// Using DAQ clock, seconds since box reset
		public static double GetBoxSecondsFromTicks(int operantBoxIndex)
		{
			lock (lockObject)
			{
				var id = OperantBoxIndexToDaqDeviceIndex(boxIndex: operantBoxIndex);
				var fineTuneAdjust = GetFineTuneTicksFromDeviceIndex(id);
				var tickRate = GetCalculatedDaqTickRateFromDeviceIndex(id);

				// Equals GetBoxTicks divided by the device's calculated rate.
				return (BaseTicksSinceLaunch() - fineTuneAdjust)/BaseTickRate() - boxResetInfo[operantBoxIndex].boxResetTimeVirtualBoardDaqTicks/tickRate;
			}
		}

		// Using DAQ clock (real time) => Can compensate for clock drift and skew
		// Ticks since box reset
		public static double GetBoxTicks(int operantBoxIndex)
		{
			lock (lockObject)
			{
				var id = OperantBoxIndexToDaqDeviceIndex(boxIndex: operantBoxIndex);
				var fineTuneAdjust = GetFineTuneTicksFromDeviceIndex(id);
				var tickRate = GetCalculatedDaqTickRateFromDeviceIndex(id);

				// Current virtual DAQ ticks minus the ticks recorded at ResetBox.
				return (BaseTicksSinceLaunch() - fineTuneAdjust) * tickRate / BaseTickRate() - boxResetInfo[operantBoxIndex].boxResetTimeVirtualBoardDaqTicks;
			}
		}

		/// <summary>
		/// Same as GetBoxTicks, but for a given high performance timestamp instead of now. This
		/// throws when the base timer is the Stopwatch.
		/// </summary>
		public static double GetBoxTicksFromHighPerfTime(int operantBoxIndex, long highPerfTime)
		{
			if (!USE_HIGH_PERF_TIMER)
				throw new Exception("Must use HighPerformanceTimer");

			lock (lockObject)
			{
				var id = OperantBoxIndexToDaqDeviceIndex(boxIndex: operantBoxIndex);
				var fineTuneAdjust = GetFineTuneTicksFromDeviceIndex(id);
				var tickRate = GetCalculatedDaqTickRateFromDeviceIndex(id);

				return (highPerfTime - highPerfStartTime - fineTuneAdjust) * tickRate / BaseTickRate() - boxResetInfo[operantBoxIndex].boxResetTimeVirtualBoardDaqTicks;
			}
		}

		// Shifts all boxes by their box reset times - Used by IndividualBoxTest
		public static double GetBoxTicksFromVirtualElapsedTicks(int boxIndex, double virtualBoardDaqTicks)
		{
			lock (lockObject)
			{
				return virtualBoardDaqTicks - boxResetInfo[boxIndex].boxResetTimeVirtualBoardDaqTicks;
			}
		}

		/// <summary>
		/// A negative id falls back to device 0, unlike the other getters, which use the default
		/// rate and a zero offset.
		/// </summary>
		public static double GetVirtualDaqTicks(int id)
		{
			lock (lockObject)
			{
				var deviceId = 0;
				if (id >= 0)
					deviceId=id;

				return (BaseTicksSinceLaunch() - stopwatchFineTuningAdjustment[deviceId]) * 
					daqBoardCalculatedTickRate[deviceId] / BaseTickRate();
			}
		}

		public static TimeSpan Elapsed
		{
			get
			{
				if (USE_HIGH_PERF_TIMER)
					return TimeSpan.FromSeconds(SecondsSinceLaunch());
				return masterStopwatch.Elapsed;
			}
		}

		public static double GetCalculatedDaqTickRateFromBoxIndex(int operantBoxIndex)
		{
			return GetCalculatedDaqTickRateFromDeviceIndex(OperantBoxIndexToDaqDeviceIndex(operantBoxIndex));
		}

		public static double GetCalculatedDaqTickRateFromDeviceIndex(int id)
		{
			lock (lockObject)
			{
				if (id >= 0)
					return daqBoardCalculatedTickRate[id];
				return DEFAULT_TICK_RATE;
			}
		}

		public static double GetFineTuneTicksFromBoxIndex(int operantBoxIndex)
		{
			return GetFineTuneTicksFromDeviceIndex(OperantBoxIndexToDaqDeviceIndex(operantBoxIndex));
		}

		public static double GetFineTuneTicksFromDeviceIndex(int id)
		{
			lock (lockObject)
			{
				// A zero offset for -1 means unmapped boxes read uncorrected base time.
				if (id >= 0)
					return stopwatchFineTuningAdjustment[id];
				return 0.0;
			}
		}

	}

}
