/*
 * Holds the headers and in-memory data of an electrophysiology recording and writes them out as
 * binary PLX or as CSV text. Reading is left to derived classes through the virtual
 * ReadDataBlockHeader, ScanData and ReadContinuousChannelData, which here only report failure. A
 * save runs in this order: OpenForWriting, which sets saveFormat for the format dispatch in the
 * writers, then WriteHeader, the channel headers, the data blocks and CloseForWriting. WriteHeader
 * keeps its header in mostRecentlyWrittenHeader, and data writes then add to its counts and last
 * timestamp, so ReWriteHeaderForCurrentlyOpenFile can write it again at offset 0. Writers take
 * lock(this) and share tmpWriteBlockHeader, and background jobs run on th and watch StopReadFlag.
 */
using System;
using System.IO;
using System.Runtime.Hosting;
using GalmevanLibrary;
using System.Windows.Forms;
using System.Drawing;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Timers;
using System.Security.Principal;
using System.Runtime.InteropServices;

namespace ClassLibraryShared
{
	/// <summary>
	/// This file contains all the definitions relating to the header blocks, which are written 
	/// at the beginning of the file. 
	/// </summary>
	public abstract class DataStructuresBase : FileBase
    {
        #region Variables

        /// <summary>
        /// Set by the write paths when they fail with a reason. WriteDataBlockHeader and
        /// ExportNamedEventCSV set it to an empty string when data writing is not allowed yet.
        /// </summary>
        public string MostRecentErrorString { get; protected set; }

		/// <summary>
		/// If true, then we convert tick values to seconds when saving to CSV files.
		/// </summary>
		public bool ConvertTickToSecondsWhenSavingCSV;

		/// <summary>
		/// Only used when ConvertTickToSecondsWhenSavingCSV is true.
		/// </summary>
		public int SampleRateForConversion;

        #region Headers and things in the header
        /// <summary>
        /// These are headers that contain all the relevant channel descriptors, etc.
        /// </summary>
        public SpikeChanHeader[] SpikeHeaderArray;
		/// <summary>
		/// These header arrays are indexed by channel index, not by channel ID. The
		/// getIndexFrom...ChannelID tables in FileHeader translate an ID found in a data block into
		/// an index here.
		/// </summary>
		public ContinuousChannelHeader[] ContinuousHeaderArray;
		public EventHeader[] EventHeaderArray;

		/// <summary>
		/// Resave passes this as the block limit, so a 1200-sample continuous block is written as
		/// blocks of 512, 512 and 176 samples.
		/// </summary>
		public const short MAX_SLOW_BLOCK_SAMPLES = 512; // This is the maximum number of 16bit slow-channel words that can be in a single data block.  If more points are in this channel, then multiple blocks must be used.

        #endregion //Headers and things in the header

		/// <summary>
		/// Setting this flag to true will cause data reading/Writing/processing threads to terminate.
		/// </summary>
		public bool StopReadFlag;

        /// <summary>
		/// The data that has been read from the file.
		/// </summary>
		public EphysDataArray DataArray;

		/// <summary>
		/// Null while no file is open: CloseFile clears it, and Resave returns false when it is
		/// null.
		/// </summary>
		public FileHeader CurrentReadHeader;

		/// <summary>
		/// SelectDictionary points this at one of the three per-trodalness tables below and
		/// rebuilds reverseSortTypeDictionary from it. The two lookups stay matched only when the
		/// table is changed through SelectDictionary.
		/// </summary>
		public static Dictionary<SortType, string> SortTypeDictionary;

		/// <summary>
		/// Holds the undo snapshots of DataArray taken by ReclassifyAndUpdateHeaderCounts.
		/// CloseFile clears it.
		/// </summary>
		protected readonly UndoRedoInfo undoRedoInfo = new UndoRedoInfo();

		/// <summary>
		/// The header that later data writes keep up to date. While it is null, data writes change
		/// no header counts, and Resave relies on that after writing the read header itself.
		/// </summary>
		public FileHeader mostRecentlyWrittenHeader;
		/// <summary>
		/// Set by the four-argument OpenForWriting and read by the format switches below. For
		/// formats other than PLX and CSV, most writers return false or write nothing.
		/// </summary>
		protected FileFormats saveFormat;
		/// <summary>
		/// The single background thread. ExportContinuousDataToTextFileThreaded and
		/// ReadDisplayDataThreaded refuse to start while it is alive, and Dispose and StopThread
		/// end it.
		/// </summary>
		protected Thread th;
		/// <summary>
		/// Byte length of the input file, set by PreScan. Resave starts its output size estimate
		/// from it.
		/// </summary>
		protected long readFileLength;

        #endregion //Variables

        // Text box that receives progress output while exporting:
        protected RichTextBox rtbData;


		/// <summary>
		/// Scratch header for the block most recently read. PrintText and the LFP export inspect it
		/// after ReadDataBlockHeader returns.
		/// </summary>
		protected DataBlockHeader tmpReadDataBlockHeader = new DataBlockHeader();
        /// <summary>
        /// One scratch header reused by the spike and continuous writers. They fill it and write it
        /// inside lock(this), so two threads cannot mix their fields.
        /// </summary>
        protected readonly DataBlockHeader tmpWriteBlockHeader = new DataBlockHeader();

		// Spike blocks queued for writing, ordered by timestamp
		protected readonly LinkedList<DataBlockHeader> blocks = new LinkedList<DataBlockHeader>();

		#region Dictionaries
		/// <summary>
		/// File extensions without the leading dot. Auto has no entry, so indexing this table with
		/// Auto throws KeyNotFoundException.
		/// </summary>
		public static Dictionary<FileFormats, string> extensionDictionary = new Dictionary<FileFormats, string>()
		{
			{ FileFormats.PLX, "plx" },
			{ FileFormats.CSV, "csv" },
			{ FileFormats.NLX, "nlx" }
		};

		/// <summary>
		/// Display names of the sort features for stereotrodes. The A and B suffixes map to
		/// Element1 and Element2.
		/// </summary>
		protected static Dictionary<SortType, string> SortTypeDictionaryStereotrode = new Dictionary<SortType, string>()
		{
			{ SortType.Cursor1A, "Element1 Cursor1" },
			{ SortType.Cursor2A, "Element1 Cursor2" },
			{ SortType.Cursor1B, "Element2 Cursor1" },
			{ SortType.Cursor2B, "Element2 Cursor2" },
			{ SortType.PCA1A, "Element1 PCA1" },
			{ SortType.PCA2A, "Element1 PCA2" },
			{ SortType.PCA1B, "Element2 PCA1" },
			{ SortType.PCA2B, "Element2 PCA2" },
			{ SortType.Timestamp, "Timestamp" }
		};

		/// <summary>
		/// The same naming for four wires, with A to D mapping to Element1 to Element4. The names
		/// must stay unique, because the reverse table is filled with Dictionary.Add.
		/// </summary>
		public static Dictionary<SortType, string> SortTypeDictionaryTetrode = new Dictionary<SortType, string>()
		{
			{ SortType.Cursor1A, "Element1 Cursor1" },
			{ SortType.Cursor1B, "Element2 Cursor1" },
			{ SortType.Cursor1C, "Element3 Cursor1" },
			{ SortType.Cursor1D, "Element4 Cursor1" },
			{ SortType.Cursor2A, "Element1 Cursor2" },
			{ SortType.Cursor2B, "Element2 Cursor2" },
			{ SortType.Cursor2C, "Element3 Cursor2" },
			{ SortType.Cursor2D, "Element4 Cursor2" },
			{ SortType.PCA1A, "Element1 PCA1" },
			{ SortType.PCA1B, "Element2 PCA1" },
			{ SortType.PCA1C, "Element3 PCA1" },
			{ SortType.PCA1D, "Element4 PCA1" },
			{ SortType.PCA2A, "Element1 PCA2" },
			{ SortType.PCA2B, "Element2 PCA2" },
			{ SortType.PCA2C, "Element3 PCA2" },
			{ SortType.PCA2D, "Element4 PCA2" },
			{ SortType.Timestamp, "Timestamp" }
		};

		/// <summary>
		/// Single wires only use the A features, so their names drop the element prefix.
		/// </summary>
		public static Dictionary<SortType, string> SortTypeDictionarySingleWire = new Dictionary<SortType, string>()
		{
			{ SortType.Cursor1A, "Cursor1" },
			{ SortType.Cursor2A, "Cursor2" },
			{ SortType.PCA1A, "PCA1" },
			{ SortType.PCA2A, "PCA2" },
			{ SortType.Timestamp, "Timestamp" }
		};

		/// <summary>
		/// Name-to-type lookup used by GetSortTypeByName. It is rebuilt whenever SelectDictionary
		/// changes the active table.
		/// </summary>
		protected static readonly Dictionary<string, SortType> reverseSortTypeDictionary = new Dictionary<string, SortType>();
		#endregion


        #region Constructor
        /// <summary>
        /// Disables the Undo and Redo menu items, because the new instance's undoRedoInfo holds
        /// nothing to undo yet.
        /// </summary>
        public DataStructuresBase()
		{			
			EventAggregator.SetEnableUndoMenuItem(false);
			EventAggregator.SetEnableRedoMenuItem(false);

		}
		#endregion
		#region Static methods

		/// <summary>
		/// Clears the reverse table and refills it from SortTypeDictionary. Dictionary.Add throws
		/// if two sort types share a display name, and enumerating a null SortTypeDictionary throws
		/// too, so SelectDictionary must set the table first.
		/// </summary>
		protected static void BuildReverseSortTypesDictionary()
		{
			reverseSortTypeDictionary.Clear();
			foreach (KeyValuePair<SortType, string> k in SortTypeDictionary)
			{
				reverseSortTypeDictionary.Add(k.Value, k.Key);
			}
		}



		/// <summary>
		/// Negative units are invalidated, zero means unsorted, and positive units become letters.
		/// Unit 1 gives "a" and unit 3 gives "c"; with longForm, unit 3 gives unit "c" with the
		/// letter in quotes.
		/// </summary>
		public static string GetUnitName(int unitNum, bool longForm = false)
		{
			if (unitNum < 0)
			{
				return longForm ? "invalidated units" : "invalidated";
			}

			if (unitNum == 0 )
			{
				return longForm ? "unsorted units" : "unsorted";
			}
			else
			{
				return longForm ? "unit \"" + (char)('a' + unitNum - 1) + "\"" : ((char)('a' + unitNum - 1)).ToString();
			}

		}

        /// <summary>
        /// Maps a block type to wires per spike: tetrode gives 4, stereotrode gives 2, and every
        /// other type, including events and continuous data, gives 1.
        /// </summary>
        public static short GetTrodalnessFromType(DataType t)
        {
            if (t == DataType.TetrodeWaveform) return 4;
            if (t == DataType.StereotrodeWaveform) return 2;
            return 1;
        }
        /// <summary>
        /// Inverse of GetTrodalnessFromType. Any trodalness other than 2 or 4, such as 3, maps to
        /// single-wire spikes.
        /// </summary>
        public static DataType GetTypeFromTrodalness(short trodalness)
        {
            if (trodalness == 4) return DataType.TetrodeWaveform;
            if (trodalness == 2) return DataType.StereotrodeWaveform;
            return DataType.SpikeWaveform;
        }


        #endregion // Static methods
        #region non-static methods

		/// <summary>
		/// Given a physical channel index 0.. (NumSpikeChannels-1), what is the spike channel ID at this location in the header?
		/// 
		/// If channelIndex is out of range, or SpikeHeaderArray == null (i.e. not even open to read), then we return -1
		/// </summary>
		/// <param name="channelIndex"></param>
		/// <returns></returns>
		public int GetChannelIDfromIndex(int channelIndex)
		{
			if (SpikeHeaderArray == null)
				return -1;

			if (channelIndex < 0 || channelIndex >= SpikeHeaderArray.Length)
				return -1; // overloaded convention, meaning error


			return SpikeHeaderArray[channelIndex].ChannelID;
		}



		/// <summary>
		/// Can be called with file in either write or read mode.  This just closes the file.
		/// </summary>
		public void Dispose()
		{
			// First, halt any background thread if it is still running
			if (th != null && th.IsAlive)
			{
				// First: let it stop by itself:
				StopReadFlag = true;
				// Gives the thread up to 5000 ms to notice StopReadFlag and return by itself
				// before it is aborted.
				th.Join(5000); // wait 5 seconds to let it quit
				if (th.IsAlive)
				{
					th.Abort(); // kill it
				}
			}

			// CloseFile also discards the spike queue, the in-memory data and the undo history.
			CloseFile();
		}


		/// <summary>
		/// Given a data channel index that throughout this application is defined from 0...(number of channels-1), 
		/// What is the name string and gain, which are stored in the SpikeChanHeader and ContinuousChanHeader channel headers?
		/// </summary>
		/// <param name="dataType"></param>
		/// <param name="channelIndex"></param>
		/// <returns></returns>
		public string GetChannelDescriptorString(DataType dataType, int channelIndex, int sortUnitID)
		{
			string retVal;

			// Only plain spike channels fall through to the channel ID, name and unit suffix;
			// stereotrode and tetrode return just their type word. Example: spike index 2 with ID
			// 5, name Sig005 and unit 1 gives Spike channel ID 5, Sig005, unit "a". Event and
			// continuous channels read their own header arrays at channelIndex.
			switch (dataType)
			{
				case DataType.SpikeWaveform:
					retVal = "Spike";
					break;
				case DataType.StereotrodeWaveform:
					return "Stereotrode";
				case DataType.TetrodeWaveform:
					return "Tetrode";
				case DataType.Event:
					return "Event ID " + EventHeaderArray[channelIndex].EventID.ToString() + ", " + EventHeaderArray[channelIndex].Name;
				case DataType.ContinuousWaveform:
					// A continuous channel with an empty name is described by its channel ID
					// instead.
					return ContinuousHeaderArray[channelIndex].Name.Length > 0 ? 
						"Continuous channel name: " + ContinuousHeaderArray[channelIndex].Name :
						"Continuous channel ID " + ContinuousHeaderArray[channelIndex].ChannelID.ToString();
				default:
					return "Unknown channel type " + dataType.ToString();
			}

			retVal += " channel ID " + SpikeHeaderArray[channelIndex].ChannelID.ToString()
					+ ", " + SpikeHeaderArray[channelIndex].Name
					+ ", unit " + GetUnitName(sortUnitID, true);

			return retVal;

		}


		public double GetPreSpikeDurationSeconds(int channelIndex)
		{
			// Pre-threshold points divided by the file sample rate: 8 points at 40000 Hz give
			// 0.0002 s.
			return (double)SpikeHeaderArray[channelIndex].NumPointsPreThreshold / (double)CurrentReadHeader.ADFrequency;
		}

		public double GetSpikeDurationSeconds(int channelIndex)
		{
			// Waveform length in seconds: 32 points at 40000 Hz give 0.0008 s.
			return (double)SpikeHeaderArray[channelIndex].NumPointsWaves / (double)CurrentReadHeader.ADFrequency;
		}


		/// <summary>
		/// Given a sort type name such as "Cursor2", returns the matching sort type of the current dictionary.
		/// If the name is unknown, it returns PCA1A.
		/// </summary>
		/// <param name="sortTypeName"></param>
		/// <returns></returns>
		public static SortType GetSortTypeByName(string sortTypeName)
		{
			// Unknown or null names fall back to PCA1A instead of throwing, so callers always get
			// a sort type.
			if (sortTypeName == null || !reverseSortTypeDictionary.ContainsKey(sortTypeName))
				return SortType.PCA1A;

			return reverseSortTypeDictionary[sortTypeName];
		}



        /// <summary>
		/// Return value in microvolts
		/// </summary>
		/// <param name="chan"></param>
		/// <returns></returns>
		public double GetVoltageRangeAtElectrode(int chan)
		{
            // Divides the two-sided range by the common preamp gain, and also by the channel gain
            // when the channel has a header. Example: SpikeMaxMagnitudeMV_singleSided 5000 gives a
            // range of 10.0; PreAmpGain 20 makes it 0.5, and a channel gain of 2 makes it 0.25.
            if (SpikeHeaderArray[chan] == null) 
                return CurrentReadHeader.GetVoltageRangeTwoSided() / CurrentReadHeader.PreAmpGain;
            else 
                return CurrentReadHeader.GetVoltageRangeTwoSided() / CurrentReadHeader.PreAmpGain / SpikeHeaderArray[chan].ChannelSpecificGain;
        }

		public int GetMaxQuanta()
		{
			// Number of distinct sample codes: 12 bits give 1 << 12 = 4096.
			return 1 << CurrentReadHeader.BitsPerSpikeSample;
		}


		#endregion
		#region Functions

		#region Resave

		/// <summary>
		/// Saves the data that is currently in memory to a new file in PLX or CSV format.
		/// </summary>
		public bool Resave(string filename, SelectiveSaveParameters saveParameters, bool convertInvalidatedToUnsorted, FileFormats format)
		{
			// Needs an open read header, because its counts and channel headers are what gets
			// written out.
			if (CurrentReadHeader == null)
				return false;

			if (saveParameters == null)
				saveParameters = new SelectiveSaveParameters();

			// Auto becomes PLX. NLX and any other format are rejected, because the writers below
			// handle only PLX and CSV.
			if (format == FileFormats.Auto)
				format = FileFormats.PLX;

			if (format != FileFormats.CSV && format != FileFormats.PLX)
			{
				MessageBox.Show("File format must be PLX or CSV");
				return false;
			}

			bool isCSV = format == FileFormats.CSV;
			// The size estimate starts at the input file length, and unselected channels are
			// subtracted from it below. Progress is reported only while the output is still
			// smaller than this estimate.
			long estimatedFileSize = readFileLength;

			// Writing over the open file is refused, because waveforms and continuous blocks that
			// are not in memory are read back from it during the save.
			if (filename == CurrentReadFilename)
			{
				MessageBox.Show("Can't save over current file. Please select a new filename.");
				return false;
			}

			// The four-argument overload sets saveFormat before opening, and the Write* dispatch
			// below depends on it.
			if (!OpenForWriting(filename, true, false, format))
				return false;

			// Brings the header counts up to date with DataArray before they are written into the
			// header.
			CurrentReadHeader.UpdateHeaderCountsFromDataArray(DataArray, true);

			// Selected region bounds in ticks, taken from the trackbar. They are used only when
			// SaveSelectedTimeRangeOnly is set.
			long selectedMin = EventAggregator.SelectedFileRegionTrackBarRange.SelectedMinIndex;
			long selectedMax = EventAggregator.SelectedFileRegionTrackBarRange.SelectedMaxIndex;
			double originalLastTimestamp = CurrentReadHeader.LastTimestampTicks;

			// Shrinks the last timestamp only for the duration of WriteHeader. Example: with a
			// selection from 1000 to 5000 and relative timestamps, a last timestamp of 9000 is
			// written as 4000.
			if (saveParameters.SaveSelectedTimeRangeOnly)
			{
				long lastTimestamp = selectedMax;
				if (saveParameters.UseRelativeTimestampsForSelectedTimeRange)
					lastTimestamp -= selectedMin;

				if (CurrentReadHeader.LastTimestampTicks > lastTimestamp)
					CurrentReadHeader.LastTimestampTicks = lastTimestamp;
			}

			bool headerWritten = WriteHeader(CurrentReadHeader, saveParameters);
			// The written header is the read header itself, whose counts already hold every item,
			// so the writes below must not count them into it again.
			mostRecentlyWrittenHeader = null;
			// The value changed above is restored whether or not the header was written, so the
			// in-memory header keeps the true last timestamp.
			CurrentReadHeader.LastTimestampTicks = originalLastTimestamp;
			if (!headerWritten)
				return false;

			// Channel headers
			for (int i = 0; i < CurrentReadHeader.NumSpikeChannels; i++)
			{
				// CSV output leaves out spike channels that have no spikes. PLX writes a header
				// for every channel that the file header counts.
				if (isCSV && CurrentReadHeader.GetTotalSpikeCount(SpikeHeaderArray[i].ChannelID) == 0)
					continue;

				// Unselected channels still get a header, but their spikes are not written below,
				// so their estimated bytes come off the size estimate. Example: 1000 spikes of 32
				// points in PLX remove 1000 * (16 + 64) = 80000 bytes.
				if (saveParameters.SkipUnselectedItems && !EventAggregator.channelManager.IsSpikeChanSelected(i))
					estimatedFileSize -= DataArray.SingleWireArray[i].NumTotalReadSpikes * GetSpikeDataBlockSize(SpikeHeaderArray[i].NumPointsWaves);

				WriteSpikeChannelHeader(SpikeHeaderArray[i]);
			}

			for (int i = 0; i < CurrentReadHeader.NumEventChannels; i++)
			{
				// GetEventCount maps the event ID through the header lookup table. Channels with a
				// count of zero are left out of CSV output.
				if (isCSV && CurrentReadHeader.GetEventCount(EventHeaderArray[i].EventID) == 0)
					continue;

				WriteEventHeader(EventHeaderArray[i]);
			}

			for (int i = 0; i < CurrentReadHeader.NumContinuousChannels; i++)
			{
				// For an unselected continuous channel, the estimate drops one block header per
				// counted block plus 2 bytes per counted sample.
				if (isCSV && DataArray.EventAndContinuousCounts.NumCountedContinuousBlocks[i] == 0)
					continue;

				if (saveParameters.SkipUnselectedItems && !EventAggregator.channelManager.IsContinuousChanSelected(i))
					estimatedFileSize -= DataArray.EventAndContinuousCounts.NumCountedContinuousBlocks[i] * GetContinuousDataBlockSize(0)
						+ DataArray.EventAndContinuousCounts.NumCountedContinuousSamples[i] * 2;

				WriteContinuousChannelHeader(ContinuousHeaderArray[i]);
			}

			// CSV files get a column heading between the channel headers and the data rows.
			if (isCSV)
			{
				WriteLine("");
				WriteLine("===============================================");
				WriteLine("Data type, Timestamp, Channel ID, Unit/Name");
				WriteLine("===============================================");
			}

			long itemsWritten = 0;
			// The CSV block writer reads these two fields for every row, so they are set before
			// any data is written.
			ConvertTickToSecondsWhenSavingCSV = saveParameters.UseSecondsInsteadOfTicks;
			if (saveParameters.UseSecondsInsteadOfTicks)
				SampleRateForConversion = CurrentReadHeader.ADFrequency;
			else
				SampleRateForConversion = 0;

			// Spike data, one trode group at a time
			for (int trodeStart = 0; trodeStart < CurrentReadHeader.NumSpikeChannels; trodeStart += CurrentReadHeader.Trodalness)
			{
				if (saveParameters.SkipUnselectedItems && !EventAggregator.channelManager.IsSpikeChanSelected(trodeStart))
					continue;

				for (int wire = trodeStart; wire < trodeStart + CurrentReadHeader.Trodalness; wire++)
				{
					EphysDataArray.SpikeChannel spikeChannel = DataArray.SingleWireArray[wire];

					// Load the waveforms if they are not in memory yet
					if (!spikeChannel.HaveStoredSpikeWaveforms && spikeChannel.NumTotalReadSpikes > 0
						&& ScanData(false, false, false, false, ScanMode.StoreSingleChannelSpikes, null, new EphysDataArray.WireID(wire, CurrentReadHeader.Trodalness)) == ReasonForStop.Error)
						return false;

					EventAggregator.TriggerSetStatusText("Saving channel ID " + spikeChannel.ChannelID.ToString() + ", " + SpikeHeaderArray[wire].Name);
					short channelID = (short)SpikeHeaderArray[wire].ChannelID;

					for (int j = 0; j < spikeChannel.NumTotalReadSpikes; j++)
					{
						// Invalidated spikes, which have negative units, are dropped when
						// SkipInvalid is set or are written as unsorted when
						// convertInvalidatedToUnsorted is set. SkipUnsorted tests the stored unit,
						// not the converted one, so unit -1 is skipped even after conversion to 0.
						short unit = spikeChannel.Spikes[j].SortUnitID;
						if (unit < 0)
						{
							if (saveParameters.SkipInvalid)
								continue;

							if (convertInvalidatedToUnsorted)
								unit = 0;
						}

						if (saveParameters.SkipUnsorted && spikeChannel.Spikes[j].SortUnitID <= 0)
							continue;

						long timestamp = spikeChannel.Spikes[j].TimestampTicks;
						// Spikes are treated as being in ascending time order: those before the
						// selection are skipped, and the first one after it ends this channel.
						// With relative timestamps, a spike at 3500 in a selection starting at
						// 1000 is written at 2500.
						if (saveParameters.SaveSelectedTimeRangeOnly)
						{
							if (timestamp < selectedMin)
								continue;
							if (timestamp > selectedMax)
								break;
							if (saveParameters.UseRelativeTimestampsForSelectedTimeRange)
								timestamp -= selectedMin;
						}

						// Waveform samples are written only when SaveWaveforms is set; otherwise
						// the sample count passed is zero.
						if (!WriteSpikeData((short)wire, channelID, spikeChannel.Trodalness, timestamp, spikeChannel.Spikes[j].RawWaveform,
							saveParameters.SaveWaveforms ? (short)spikeChannel.NumPointsWaves : (short)0, unit))
						{
							// A failed spike write closes the output and abandons the save.
							CloseForWriting();
							return false;
						}

						itemsWritten++;
						// Every 100 items, and only while the output is under the size estimate,
						// progress is updated and Application.DoEvents lets the UI handle pending
						// messages during this long loop. The bar shows the fraction done of the
						// current channel.
						if (itemsWritten % 100 == 0 && WriteFileSize < estimatedFileSize)
						{
							EventAggregator.UpdateProgressBar((double)j / (double)spikeChannel.NumTotalReadSpikes);
							Application.DoEvents();
						}
					}
				}
			}

			// Events
			for (int i = 0; i < CurrentReadHeader.NumEventChannels; i++)
			{
				// Events are written for every event channel, because SkipUnselectedItems does not
				// apply to them. In CSV, each row also carries the event name.
				short eventID = (short)EventHeaderArray[i].EventID;
				List<long> timestamps = DataArray.EventTimestampList[i].Timestamps;

				for (int j = 0; j < timestamps.Count; j++)
				{
					long timestamp = timestamps[j];
					if (saveParameters.SaveSelectedTimeRangeOnly)
					{
						if (timestamp < selectedMin)
							continue;
						if (timestamp > selectedMax)
							break;
						if (saveParameters.UseRelativeTimestampsForSelectedTimeRange)
							timestamp -= selectedMin;
					}

					WriteEvent(eventID, timestamp, isCSV ? EventHeaderArray[i].Name : null);

					itemsWritten++;
					// Events update progress every 200 items rather than every 100.
					if (itemsWritten % 200 == 0 && WriteFileSize < estimatedFileSize)
					{
						EventAggregator.UpdateProgressBar((double)j / (double)timestamps.Count);
						Application.DoEvents();
					}
				}
			}

			// Continuous data
			for (int i = 0; i < CurrentReadHeader.NumContinuousChannels; i++)
			{
				if (saveParameters.SkipUnselectedItems && !EventAggregator.channelManager.IsContinuousChanSelected(i))
					continue;

				// Each continuous block keeps its own start timestamp.
				List<EphysDataArray.ContinuousBlockInfo> blockList = DataArray.ContinuousChanArray[i].blockArray;
				if (blockList.Count > 0)
					EventAggregator.TriggerSetStatusText("Saving continuous channel ID " + blockList[0].ChannelID.ToString() + ", " + ContinuousHeaderArray[i].Name);

				int blocksWritten = 0;
				foreach (EphysDataArray.ContinuousBlockInfo block in blockList)
				{
					// The selection test uses only the block's start timestamp, so a block that
					// starts inside the selection is written whole.
					long timestamp = block.TimestampInDaqSamples;
					if (saveParameters.SaveSelectedTimeRangeOnly)
					{
						if (timestamp < selectedMin)
							continue;
						if (timestamp > selectedMax)
							break;
						if (saveParameters.UseRelativeTimestampsForSelectedTimeRange)
							timestamp -= selectedMin;
					}

					// Blocks whose samples are not in memory are read back from the input file
					// before writing.
					if (block.RawQuantizedValues == null)
						ReadContinuousChannelData(block);

					// Unit 0 and the 512-sample limit split long blocks, and
					// WriteContinuousRawData advances the timestamp by one tick per sample between
					// pieces.
					WriteContinuousRawData(block.ChannelID, timestamp, block.RawQuantizedValues, block.NumSamples, 0, MAX_SLOW_BLOCK_SAMPLES);

					itemsWritten++;
					blocksWritten++;
					if (itemsWritten % 100 == 0 && WriteFileSize < estimatedFileSize)
					{
						EventAggregator.UpdateProgressBar((double)blocksWritten / (double)blockList.Count);
						Application.DoEvents();
					}
				}
			}

			// After closing, FileChanged is cleared, which marks the in-memory data as saved.
			CloseForWriting();
			EventAggregator.progressBar.Value = 0;
			EventAggregator.TriggerSetStatusText("Successfully saved file " + filename);
			MessageBox.Show("Successfully saved file: " + filename);

			EventAggregator.FileChanged = false;
			return true;
		}

		/// <summary>
		/// Goes back to the start of the file being written and writes the most recently written header again, e.g. with updated counts.
		/// </summary>
		public void ReWriteHeaderForCurrentlyOpenFile(bool closeAfterWriting, SelectiveSaveParameters saveMode = null)
		{
			// CSV headers are text lines whose length changes with the values, so they cannot be
			// overwritten in place.
			if (saveFormat == FileFormats.CSV)
				throw new Exception("Can't rewriter header for CSV files");

			// There is nothing to rewrite until WriteHeader has run for this output, or while bw
			// is null.
			if (mostRecentlyWrittenHeader == null)
				return;

			if (bw == null)
				return;

			lock (this)
			{
				// Rewriting at offset 0 relies on the header being the same size as before. Binary
				// headers have a fixed size for a given version. Writing then goes on at the end.
				long end = bw.BaseStream.Position, size = WriteFileSize;
				bw.Seek(0, SeekOrigin.Begin);
				WriteHeader(mostRecentlyWrittenHeader, saveMode);
				bw.BaseStream.Position = end;
				// WriteHeader adds the header size to WriteFileSize again, so the saved size is
				// put back to avoid counting the header twice.
				WriteFileSize = size;

				// CloseForWriting runs inside the lock, so no writer can append between the
				// rewrite and the close.
				if (closeAfterWriting)
					CloseForWriting();
			}
		}

		#endregion

		#region Read/Write Headers

        /// <summary>
        /// These return false here; a derived class must override them to read channel headers.
        /// </summary>
        public virtual bool ReadSpikeChannelHeader(int chan) { return false; }
        public virtual bool ReadEventHeader(int chan) { return false; }
         public virtual bool ReadContinuousChannelHeader(int chan) { return false; }

        /// <summary>
        /// Chooses the sort feature names for 1, 2 or 4 wires per trode and rebuilds the reverse
        /// lookup. Any other value, such as 3, shows a warning, selects the single-wire names and
        /// returns false.
        /// </summary>
        public static bool SelectDictionary(int trodalness)
        {
            switch (trodalness)
            {
                case 1: SortTypeDictionary = SortTypeDictionarySingleWire; break;
                case 2: SortTypeDictionary = SortTypeDictionaryStereotrode; break;
                case 4: SortTypeDictionary = SortTypeDictionaryTetrode; break;
                default:
                    MessageBox.Show("Warning: header has unrecognized trodalness value " + trodalness.ToString() + ".\r\nWill default to single wire mode.");
                    SortTypeDictionary = SortTypeDictionarySingleWire;
                    BuildReverseSortTypesDictionary();
                    return false;
            }

            BuildReverseSortTypesDictionary();
            return true;
        }


		/// <summary>
		/// Depending on the current mode, writes a header in either plx or csv format.  Returns false if the header could not be written.
		/// </summary>
		/// <param name="fh"></param>
		/// <returns></returns>
		public bool WriteHeader(FileHeader fh, SelectiveSaveParameters saveParameters = null)
		{
			// Both exporters store fh in mostRecentlyWrittenHeader once bw is open, so later data
			// writes update this same object.
			if (this.saveFormat == FileFormats.CSV)
			{
				return ExportHeaderCSV(fh, saveParameters);
			}

			else if (this.saveFormat == FileFormats.PLX)
			{
				return ExportHeaderPlx(fh, saveParameters);
			}

			MessageBox.Show("Cannot save to format " + saveFormat.ToString());
			return false;
		}

		/// <summary>
		/// Formats other than PLX and CSV write nothing. The event and continuous header writers
		/// below behave the same way.
		/// </summary>
		public void WriteSpikeChannelHeader(SpikeChanHeader ch)
		{
			if (this.saveFormat == FileFormats.CSV)
			{
				ExportSpikeChannelHeaderCSV(ch);
				return;
			}

			else if (this.saveFormat == FileFormats.PLX)
			{
				ExportSpikeChannelHeaderPLX(ch);
				return;
			}
		}

		public void WriteEventHeader(EventHeader eh)
		{
			if (this.saveFormat == FileFormats.CSV)
			{
				ExportEventHeaderCSV(eh);
				return;
			}

			else if (this.saveFormat == FileFormats.PLX)
			{
				ExportEventHeaderPLX(eh);
				return;
			}
		}

		public void WriteContinuousChannelHeader(ContinuousChannelHeader sch)
		{
			if (this.saveFormat == FileFormats.CSV)
			{
				ExportContinuousChannelHeaderCSV(sch);
				return;
			}
			else if (this.saveFormat == FileFormats.PLX)
			{
				ExportContinuousChannelHeaderPLX(sch);
				return;
			}
		}

        /// <summary>
        /// CSV rows carry the event name when one is given; PLX ignores the name.
        /// </summary>
        public bool WriteEvent(short evNumber, long timeStampTicks, string name = null)
        {
            if (this.saveFormat == FileFormats.CSV)
            {
                return ExportNamedEventCSV(evNumber, timeStampTicks, name);
            }

            else if (this.saveFormat == FileFormats.PLX)
            {
                return ExportEventPLX(evNumber, timeStampTicks);
            }
            MostRecentErrorString = "Cannot write to format " + saveFormat.ToString();
			return false;
		}


		/// <summary>
		/// Checks that writing is allowed and that bw is open before dispatching. An unknown format
		/// returns false without an error message.
		/// </summary>
		public bool WriteDataBlockHeader(DataBlockHeader dbh)
		{

            if (!allowDataWriting)
            {
                MostRecentErrorString = "";
                return false;
            }

            if (bw == null)
            {
                MostRecentErrorString = "File is closed";
                return false;
            }

			if (this.saveFormat == FileFormats.CSV)
			{
				return ExportDataBlockHeaderCSV(dbh);
			}

			else if (this.saveFormat == FileFormats.PLX)
			{
				return ExportDataBlockHeaderPLX(dbh);
			}

			return false;
		}

		/// <summary>
		/// PLX block headers are a fixed 16 bytes, as written by ExportDataBlockHeaderPLX. CSV
		/// sizes are estimates per type from GetDatablockHeaderSizeCSV.
		/// </summary>
		public int GetDataBlockHeaderSize(DataType dt)
		{
			if (this.saveFormat == FileFormats.CSV)
			{
				return GetDatablockHeaderSizeCSV(dt);
			}
			else if (this.saveFormat == FileFormats.PLX)
			{
				return 16;
			}

			return 0;
		}


		/// <summary>
		/// The inner write's result is not passed on; this overload returns true. lock(this) is
		/// re-entrant, so the inner writers do not block when they take the same lock again.
		/// </summary>
		public bool WriteSpikeData(short zeroBasedChannelIndex, short channelID, short trodalness, EphysDataArray.Spike s, short numVoltageValues)
		{
			lock (this)
			{
				// Header will be updated later after calling the function that calls WriteSpikeData
				WriteSpikeData(zeroBasedChannelIndex, channelID, trodalness, s.TimestampTicks, s.RawWaveform, numVoltageValues, s.SortUnitID);
			}

			return true;
		}

        // Timestamps is stored as 5 bytes, so that we can handle very large numbers of timestamp clock ticks.
        public bool WriteSpikeData(short zeroBasedChannelIndex, short channelID, short trodalness, long timeStampTicks, short[] rawWaveform, short numVoltageSamples, short unit)
        {
			if (this.saveFormat == FileFormats.CSV)
			{
				return ExportSpikeDataCSV(zeroBasedChannelIndex, channelID, trodalness, timeStampTicks, rawWaveform, numVoltageSamples, unit);
			}
			else if (this.saveFormat == FileFormats.PLX)
			{
				return ExportSpikeDataPLX(zeroBasedChannelIndex, channelID, trodalness, timeStampTicks, rawWaveform, numVoltageSamples, unit);
			}
			else
 				return false;

        }
        /// <summary>
        /// Estimated bytes per spike. PLX uses 16 header bytes plus 2 per sample, so 32 samples
        /// give 80. CSV uses the text estimate plus 3 characters per sample, so 32 samples give 19
        /// + 96 = 115.
        /// </summary>
        public int GetSpikeDataBlockSize(int numWaveformSamples)
        {
            if (this.saveFormat == FileFormats.CSV)
            {
				return GetDatablockHeaderSizeCSV(DataType.SpikeWaveform) + numWaveformSamples * 3;
            }
			else if (this.saveFormat == FileFormats.PLX)
            {
                return GetDataBlockHeaderSize(DataType.SpikeWaveform) + 2 * numWaveformSamples;
            }
            else
                return 0;

        }



        /// <summary>
        /// Splits totalwords samples into blocks of at most maxWordsPerBlock, each with its own
        /// block header and a timestamp one tick per sample later. Example: 1200 samples at tick
        /// 1000 with a limit of 512 give blocks at 1000, 1512 and 2024 holding 512, 512 and 176
        /// samples. A negative timestamp writes nothing and returns false, and only the last
        /// timestamp of the header is updated here, not its counts.
        /// </summary>
        public bool WriteContinuousRawData(short channelID, long timeStampTicks, short[] rawValues, int totalwords, 
			short unit, short maxWordsPerBlock)
        {
			lock(this)
			{
				if (!allowDataWriting)
					return false;

				if (bw == null)
					return false;

				if(timeStampTicks < 0)
					return false;

				int numWordsLeft = totalwords;
				int idx = 0;

				while (numWordsLeft > 0)
				{
					int numWordsInThisBlock = Math.Min(numWordsLeft, (int)maxWordsPerBlock);

					tmpWriteBlockHeader.Type = DataType.ContinuousWaveform;
					tmpWriteBlockHeader.ChannelID = channelID;
					tmpWriteBlockHeader.NumberOfWaveforms = 1;
					tmpWriteBlockHeader.NumberOfWordsInWaveform = numWordsInThisBlock;
					tmpWriteBlockHeader.SetTimestamp(timeStampTicks);
					tmpWriteBlockHeader.Unit = unit;
					WriteDataBlockHeader(tmpWriteBlockHeader);


					if (this.saveFormat == FileFormats.CSV)
					{
						for (int i = 0; i < numWordsInThisBlock; i++)
						{
							WriteBinaryString(","); // start at the second element because of the above separation with \n

							string s = rawValues[idx + i].ToString();
							WriteBinaryString(s);
							WriteFileSize += 1 + s.Length;
						}
						WriteBinaryString("\r\n");
						WriteFileSize += 2; // write the \r\n

					}
					else
					{
						for (int i = 0; i < numWordsInThisBlock; i++)
						{
							// BinaryWriter writes each sample as a little-endian 16-bit value, 2
							// bytes each.
							bw.Write(rawValues[idx + i]);
						}
						WriteFileSize += numWordsInThisBlock * 2;
					}

					// Move onto the next block if needed
					idx += numWordsInThisBlock;
					timeStampTicks += numWordsInThisBlock;
					numWordsLeft -= numWordsInThisBlock;
				}


				if (mostRecentlyWrittenHeader != null)
				{
					// timeStampTicks now points one tick past the last sample written. It becomes
					// the header's last timestamp when it is larger.
					if(timeStampTicks > mostRecentlyWrittenHeader.LastTimestampTicks)
						mostRecentlyWrittenHeader.LastTimestampTicks = timeStampTicks;
				}
			}
			
			return true;
        }

		/// <summary>
		/// Writes continuous voltages, converted to quanta, in blocks of at most MAX_SLOW_BLOCK_SAMPLES samples.
		/// Samples that lie before timestamp 0 are skipped. Returns false if nothing could be written.
		/// </summary>
		/// <param name="channelID"></param>
		/// <param name="timeStampTicks"></param>
		/// <param name="voltageValues"></param>
		/// <param name="totalwords"></param>
		/// <param name="unit"></param>
		/// <param name="quantaPerVolt"></param>
		/// <param name="downsampleFactor"></param>
		public bool WriteContinuousVoltages(short channelID, long timeStampTicks, double[] voltageValues, short totalwords,
			short unit,  double quantaPerVolt, int downsampleFactor)
		{
			lock(this)
			{
				if (!allowDataWriting)
					return false;

				if (bw == null)
					return false;


				short numWordsLeft = totalwords;
				int idx = 0;

				// Samples before tick 0 are dropped. Example: with a start of -10 and
				// downsampleFactor 4, ceil(10 / 4) = 3 samples are skipped, and writing starts at
				// sample 3 at tick 2. If every sample would be skipped, nothing is written and
				// false is returned.
				if (timeStampTicks < 0)
				{
					// Skip any points leading up to an iterval time tick:
					int remainingPoints = (int)Math.Ceiling((double)-timeStampTicks / downsampleFactor);

					if (remainingPoints >= totalwords)
						return false; // don't write anything this time

					numWordsLeft = (short)(totalwords - (short)remainingPoints);
					timeStampTicks += remainingPoints * downsampleFactor;
					idx += remainingPoints;
				}

				while (numWordsLeft > 0)
				{
					const short maxWordsPerBlock = DataStructuresBase.MAX_SLOW_BLOCK_SAMPLES;
					// Each block holds at most 512 samples and advances the timestamp by
					// downsampleFactor ticks per sample.
					short numWordsInThisBlock = Math.Min(numWordsLeft, maxWordsPerBlock);

					tmpWriteBlockHeader.Type = DataType.ContinuousWaveform;
					tmpWriteBlockHeader.ChannelID = channelID;
					tmpWriteBlockHeader.NumberOfWaveforms = 1;
					tmpWriteBlockHeader.NumberOfWordsInWaveform = numWordsInThisBlock;
					tmpWriteBlockHeader.SetTimestamp(timeStampTicks);
					tmpWriteBlockHeader.Unit = unit;
					WriteDataBlockHeader(tmpWriteBlockHeader);


					if (this.saveFormat == FileFormats.CSV)
					{
						for (int i = 0; i < numWordsInThisBlock; i++)
						{
							WriteBinaryString(","); // start at the second element because of the above separation with \n

							// Each voltage is multiplied by quantaPerVolt, clamped to the 16-bit
							// range and rounded; for example, 0.0012 at 10000 quanta per volt
							// gives 12.
							string s = Math.Round(Math.Max(Int16.MinValue, Math.Min(Int16.MaxValue, voltageValues[idx + i] * quantaPerVolt))).ToString();
							WriteBinaryString(s);
							WriteFileSize += 1 + s.Length;
						}
						WriteBinaryString("\r\n");
						WriteFileSize += 2; // write the \r\n
					}
					else
					{
						for (int i = 0; i < numWordsInThisBlock; i++)
						{
							double qV = voltageValues[idx + i] * quantaPerVolt;
							if (qV < Int16.MinValue)
								qV = Int16.MinValue;
							else if (qV > Int16.MaxValue)
								qV = Int16.MaxValue;

							// The same clamping and rounding as the CSV branch, stored as 2 bytes.
							short q = (short)Math.Round(qV);
							bw.Write(q);
						}
						WriteFileSize += 2 * numWordsInThisBlock;
					}


					// Move onto the next block if needed
					idx += numWordsInThisBlock;
					timeStampTicks += numWordsInThisBlock * downsampleFactor;
					numWordsLeft -= numWordsInThisBlock;

					// This runs after the timestamp has advanced, so the header's last timestamp
					// becomes the tick after this block's last sample.
					IncrementHeaderCounts(tmpWriteBlockHeader, timeStampTicks);
				}


				if (mostRecentlyWrittenHeader != null)
				{
					if(timeStampTicks > mostRecentlyWrittenHeader.LastTimestampTicks)
						mostRecentlyWrittenHeader.LastTimestampTicks = timeStampTicks;
				}
			}

			return true;
		}

		/// <summary>
		/// Block header size plus 2 bytes per sample for PLX, or an estimated 3 characters per
		/// sample for CSV. Resave calls it with 0 to get the block header size alone.
		/// </summary>
		public int GetContinuousDataBlockSize(int numValues)
		{
			int size = GetDataBlockHeaderSize(DataType.ContinuousWaveform);

			if (this.saveFormat == FileFormats.CSV)
				size += numValues * 3;
			else
				size += numValues * 2;

			return size;
		}

	    #endregion

		#region CSV header write functions


		/// <summary>
		/// Writes the file header as lines of label and value. The count lines list only spike
		/// units and events with non-zero counts, and unit 0 is left out when unsorted spikes are
		/// skipped.
		/// </summary>
		private bool ExportHeaderCSV(FileHeader fh, SelectiveSaveParameters saveParameters = null)
		{
			lock (this)
			{
				if (bw == null)
					return false;

				bool skipUnsorted = false;

				if (saveParameters != null)
					skipUnsorted = saveParameters.SkipUnsorted;

				mostRecentlyWrittenHeader = fh;

				WriteLine("====================");
				WriteLine("=     HEADER       =");
				WriteLine("====================");
				WriteLine("Sample rate (Hz), " + fh.ADFrequency.ToString());
				WriteLine("Sample rate (Hz) exact, " + fh.ExactAdFrequency.ToString());
				WriteLine("Number of spike channels, " + fh.NumSpikeChannels.ToString());
				WriteLine("Number of event channels, " + fh.NumEventChannels.ToString());
				WriteLine("Number of EEG/LFP channels, " + fh.NumContinuousChannels.ToString());
				WriteLine("Points per spike waveform, " + fh.NumPointsWaveAuxiliary.ToString());
				WriteLine("Spike wave points pre-threshold, " + fh.NumPointsPreThresholdAuxiliary.ToString());
				WriteLine("Recording Date (month/day/year), " + fh.Month.ToString() + "/" + fh.Day.ToString() + "/" + fh.Year.ToString());
				WriteLine("Recording Time, " + fh.Hour.ToString("00") + ":" + fh.Minute.ToString("00") + ":" + fh.Second.ToString("00") + "." + fh.StartTimeMilliseconds.ToString("000"));
				WriteLine("Last timestamp in ticks, " + fh.LastTimestampTicks.ToString());


				if (fh.Trodalness > 1)
				{
					// Trodalness 2 or 4 gets a description in brackets; any other value above 1
					// ends the line with nothing after it.
					this.WriteBinaryString("Trodalness," + fh.Trodalness.ToString());
					if (fh.Trodalness == 2)
						this.WriteLine(", (stereotrodes)");
					else if (fh.Trodalness == 4)
						this.WriteLine(", (tetrodes)");
					else
						this.WriteLine("");
				}
                WriteLine("Bits per sample (spikes), " + fh.BitsPerSpikeSample.ToString());
                WriteLine("Bits per sample (EEG/LFP), " + fh.BitsPerSlowSample.ToString());
                // The stored magnitudes are divided by PreAmpGain, so 5000 with a gain of 20
                // prints 250.
                WriteLine("Max voltage for spikes (+/- mV), " + ((double)fh.SpikeMaxMagnitudeMV_singleSided / fh.PreAmpGain).ToString());
                WriteLine("Max voltage for EEG/LFP (+/- mV), " + ((double)fh.SlowMaxMagnitudeMV_singleSided / fh.PreAmpGain).ToString());
                WriteLine("Comment, " + fh.Comment);


				// Write the counts for each channel:
				for (int chan = 0; chan < fh.TSCounts.GetLength(0); chan++)
				{
					for (int unit = 0; unit < fh.TSCounts.GetLength(1); unit++)
					{
						// Skips unit 0, the unsorted unit, when unsorted spikes are skipped.
						if (skipUnsorted && unit == 0)
							continue;

						// A row looks like: Spike channel, 5, unit, b, total items, 120.
						if (fh.TSCounts[chan, unit] > 0)
							WriteLine("Spike channel, " + chan.ToString() + ", unit, " + GetUnitName(unit, false) + ", total items, " + fh.TSCounts[chan, unit].ToString());
					}
				}

				for (int event_ = 0; event_ < fh.EVCounts.Length; event_++)
				{
					if (fh.EVCounts[event_] > 0)
						WriteLine("Event channel, " + event_.ToString() + ", total items, " + fh.EVCounts[event_].ToString());
				}


				WriteLine("");
				WriteLine("======================");
				WriteLine("=  CHANNEL HEADERS   =");
				WriteLine("======================");
                return true;
			}
		}

		/// <summary>
		/// Writes the binary file header, whose layout grows with fh.Version. It has a 200-byte
		/// base, 8 more bytes from version 103, and from version 105 another 7296 bytes of gain,
		/// padding and count arrays. The byte counts in this method count one byte per written
		/// char.
		/// </summary>
		private bool ExportHeaderPlx(FileHeader fh, SelectiveSaveParameters saveParameters = null)
		{
			lock (this)
			{
				if (bw == null)
					return false;

				bool skipUnsorted = false;
				// Always true here, so the event channel count and the event counts are always
				// written.
				bool countEvents = true;

				if (saveParameters != null)
					skipUnsorted = saveParameters.SkipUnsorted;

				// retain this in a field for later modification for when the user changes names, removes specific channels, etc.
				mostRecentlyWrittenHeader = fh;


				// Pads the comment in place to 128 chars so the fixed 128-char write below has
				// enough to write. A longer comment is cut to its first 128 chars by that write.
				fh.Comment = fh.Comment.PadRight(128, PlxGlobals.PadChar);

				// Write the default part of the Plexon file
				bw.Write(fh.MagicNumber);
				bw.Write(fh.Version);
				bw.Write(fh.Comment.ToCharArray(), 0, 128);
				bw.Write(fh.ADFrequency);
				bw.Write(fh.NumSpikeChannels);

				if (countEvents)
					bw.Write(fh.NumEventChannels);
				else
					bw.Write(0);


				bw.Write(fh.NumContinuousChannels);
				bw.Write(fh.NumPointsWaveAuxiliary);
				bw.Write(fh.NumPointsPreThresholdAuxiliary);


				bw.Write(fh.Year);
				bw.Write(fh.Month);
				bw.Write(fh.Day);
				bw.Write(fh.Hour);
				bw.Write(fh.Minute);
				bw.Write(fh.Second);

				bw.Write(fh.FastRead);
				bw.Write(fh.WaveformFreq);
				bw.Write(fh.LastTimestampTicks);

				// 4 + 4 + 128 + 4 + 3 * 4 + 2 * 4 + 6 * 4 + 4 + 4 + 8 = 200 bytes so far.
				this.WriteFileSize += 200;

				int version = fh.Version;


				// Version 103 and later:
                if (version >= 103)
				{
					bw.Write((byte)fh.Trodalness);
					bw.Write((byte)fh.DataTrodalness);
					bw.Write((byte)fh.BitsPerSpikeSample);
					bw.Write((byte)fh.BitsPerSlowSample);
					bw.Write((ushort)fh.SpikeMaxMagnitudeMV_singleSided);
					bw.Write((ushort)fh.SlowMaxMagnitudeMV_singleSided);
					// Four single bytes plus two ushorts make 8 bytes.
					this.WriteFileSize += 8;

					if (version >= 105)
					{
						bw.Write((ushort)fh.PreAmpGain);

                        // Both branches write 46 bytes after PreAmpGain: 1 + 8 + 2 + 35 in the
                        // newer layout and 46 zero chars in the older one. The count arrays
                        // therefore start at the same offset in both.
                        if (version >= FileHeader.BraraVexVersion)
						{
							// New versions
							bw.Write((byte)fh.WidebandScaleFactorBits);
							bw.Write(fh.ExactAdFrequency);
							bw.Write((ushort)fh.StartTimeMilliseconds);
							bw.Write(new char[35]);

						}
						else
						{
							// Old versions:
							bw.Write(new char[46]);
						}

						// 130 channels by 5 units of 4-byte counts, 2600 bytes in all; TSCounts
						// has 8 unit columns, but only the first 5 are written. Unit 0 is written
						// as zero when unsorted spikes are skipped.
						for (int i = 0; i < PlxGlobals.MaxChansInTSCountArray; i++)
						{
							for (int j = 0; j < PlxGlobals.PLX_MaxUnitTypesInTSCountArray; j++)
							{
								// add zeros into count for unsorted units
								if ((j == 0) && (skipUnsorted))
									bw.Write((int)0);
								else
									bw.Write(fh.TSCounts[i, j]);
							}
						}
						// Waveform counts in the same 130 by 5 layout, another 2600 bytes.
						for (int i = 0; i < PlxGlobals.MaxChansInTSCountArray; i++)
						{
							for (int j = 0; j < PlxGlobals.PLX_MaxUnitTypesInTSCountArray; j++)
							{
								bw.Write(fh.WFCounts[i, j]);
							}
						}

						// Event counts, followed by the continuous counts from index 300 on
						for (int i = 0; i < PlxGlobals.MaxEventTypesInEVCountArray; i++)
						{
							
							int countOfSamples = fh.EVCounts[i];

							// Slots from 300 on hold continuous counts, so slot 300 + k holds
							// ContinuousCounts[k]. The 512 slots take 2048 bytes.
							if (i >= 300)
								countOfSamples = fh.ContinuousCounts[i - 300];
							else
								countOfSamples = fh.EVCounts[i];

							if (countEvents || i >= 300)
								bw.Write(countOfSamples);
							else
							{
								bw.Write(0);
							}
						}

						// 2 + 46 + 2600 + 2600 + 2048 = 7296.
						this.WriteFileSize += 7296; // gain, padding and count arrays
					}
				}


				return true;
			}
		}
		#endregion
		#region Functions
		/// <summary>
		/// This is the counterpart to ReadChannelHeader()
		/// </summary>
		/// <param name="ch"></param>
		private bool ExportSpikeChannelHeaderCSV(SpikeChanHeader ch)
		{
			lock (this)
			{
				if (bw == null)
					return false;

				// Because % voltage resolution is defined by the max voltage range and samples, ChannelSpecificGain is completely redundant.  Just ignore it.
				WriteLine("Spike channel name, " + ch.Name.TrimEnd('\0', ' ') + ", channel ID number, " + ch.ChannelID.ToString() + ", reference channel, " + ch.RefID.ToString() + ", Spike detection threshold (mV), " + ch.Threshold.ToString());
                return true;
			}
		}

		private void ExportSpikeChannelHeaderPLX(SpikeChanHeader ch)
		{
			lock (this)
			{
				if (bw == null)
					return;

				// Pads both names in place to 32 chars so the fixed-length writes below have
				// enough chars. The header object keeps the padding afterwards.
				ch.Name = ch.Name.PadRight(32, PlxGlobals.PadChar);
				ch.SigName = ch.SigName.PadRight(32, PlxGlobals.PadChar);

				bw.Write(ch.Name.ToCharArray(), 0, 32);			// The first 32 bytes are the name of the channel
                bw.Write(ch.SigName.ToCharArray(), 0, 32);		// second 32 is the names of the channel as it appears on the headstage
                bw.Write(ch.ChannelID);				// + 64

				bw.Write(ch.WFRate);				// + 68
				bw.Write(ch.Sig);					// + 72
				bw.Write(ch.RefID);					// + 76

				bw.Write(ch.ChannelSpecificGain);	// +80

				bw.Write(ch.Filter);				// + 84

                bw.Write(ch.Threshold);				// + 88
                bw.Write(ch.Method);				// + 92
                bw.Write(ch.NUnitTypes);			// + 96

				// Sort templates, fits and boxes are written back exactly as stored, 5 units each.
				for (int i = 0; i < PlxGlobals.PLX_MaxUnitTypesInTSCountArray; i++)
				{
					for (int j = 0; j < 64; j++)
					{
						bw.Write(ch.PLX_Template[i, j]);
					}
				}

				for (int i = 0; i < PlxGlobals.PLX_MaxUnitTypesInTSCountArray; i++)
				{
					bw.Write(ch.PLX_Fit[i]);
				}
				bw.Write(ch.SortWidth);

				for (int i = 0; i < PlxGlobals.PLX_MaxUnitTypesInTSCountArray; i++)
				{
					for (int j = 0; j < 2; j++)
					{
						for (int k = 0; k < 4; k++)
						{
							bw.Write(ch.PLX_Boxes[i, j, k]);
						}
					}
				}
				bw.Write(ch.SortBeg);
				bw.Write(ch.Comment, 0, 128);
				bw.Write(new char[44]);

				WriteFileSize += 1016;
			}
		}

		//----------------------------------------------------------------
		// event headers don't contain as much information, 
		private void ExportEventHeaderCSV(EventHeader eh)
		{
			lock (this)
			{
				if (bw == null)
					return;
				// Event IDs of 512 or more throw, because EVCounts has 512 slots.
				if (eh.EventID >= PlxGlobals.MaxEventTypesInEVCountArray)
					throw new Exception("Event number " + eh.EventID.ToString() + " exceeds maximum " + (PlxGlobals.MaxEventTypesInEVCountArray - 1).ToString());

				// Only names that differ from the default "Event" + ID form get a line, so ID 3
				// named Event3 writes nothing.
				if (eh.Name != null && eh.Name.Length > 0)
				{
					// If the event name is not the default, we'll output it here:
					string defaultString = "Event" + eh.EventID.ToString();

					if (eh.Name != defaultString)
						WriteLine("Event channel name, " + eh.Name + ", event ID number, " + eh.EventID.ToString());
				}
			}
		}
		private void ExportEventHeaderPLX(EventHeader eh)
		{
			lock (this)
			{
				if (bw == null)
					return;
				if (eh.EventID >= PlxGlobals.MaxEventTypesInEVCountArray)
					throw new Exception("Event number " + eh.EventID.ToString() + " exceeds maximum " + (PlxGlobals.MaxEventTypesInEVCountArray - 1).ToString());

				// A 32-char name, a 4-byte ID, 128 comment chars and 132 padding chars make 296
				// bytes.
				eh.Name = eh.Name.PadRight(32, PlxGlobals.PadChar);

				bw.Write(eh.Name.ToCharArray(), 0, 32);	// The first 32 bytes are the string representation
				bw.Write(eh.EventID);												// the event ID number
				bw.Write(eh.Comment, 0, 128);

				bw.Write(new char[132]);
				WriteFileSize += 296;
			}
		}

		#endregion

		#region Data write methods

		/// <summary>
		/// Writes the start of a CSV data row without its line end: type, timestamp, channel ID,
		/// then the unit letter for spikes or the name for events. Example: a spike on channel 7,
		/// unit 2, at tick 40000 gives Spike, 40000, 7, b, or Spike, 1.00000, 7, b when converting
		/// at 40000 Hz. Callers add the samples and the line end.
		/// </summary>
		private bool ExportDataBlockHeaderCSV(DataBlockHeader dbh, string name = null)
		{
			lock (this)
			{
				try
				{
					// Type < Event covers all three spike types, because DataType numbers them 1
					// to 3.
					if (dbh.Type < DataType.Event)
					{
						WriteBinaryString("Spike");
					}
					else if (dbh.Type == DataType.Event)
					{
						WriteBinaryString("Event");
					}
					else if (dbh.Type == DataType.ContinuousWaveform)
					{
						WriteBinaryString("EEG/LFP");
					}

					if (ConvertTickToSecondsWhenSavingCSV)
					{
						WriteBinaryString(", " + dbh.GetEntireTimestampSeconds(SampleRateForConversion).ToString("0.00000"));
					}
					else
						WriteBinaryString(", " + dbh.GetEntireTimestamp().ToString());

					if (dbh.Type < DataType.Event)
					{
						WriteBinaryString(", " + dbh.ChannelID.ToString() + ", " + GetUnitName(dbh.Unit));
					}
					else if (dbh.Type == DataType.Event && name != null)
					{
						WriteBinaryString(", " + dbh.ChannelID.ToString() + ", " + name);
					}
					else
					{
						WriteBinaryString(", " + dbh.ChannelID.ToString());
					}


					return true;
				}
				catch (Exception err)
				{
					// A failed write is reported through MostRecentErrorString and a false return
					// instead of an exception.
					MostRecentErrorString = "Error \"" + err.Message + "\" while writing to data file";
					return false;
				}
			}
		}

		/// <summary>
		/// Writes a fixed 16-byte record: a 2-byte type, a 2-byte upper timestamp and a 4-byte
		/// lower timestamp, then channel, unit, waveform count and sample count as 2 bytes each.
		/// </summary>
		private bool ExportDataBlockHeaderPLX(DataBlockHeader dbh)
		{
			lock (this)
			{
				try
				{
					bw.Write((short)dbh.Type);
					bw.Write(dbh.UpperByteOf5ByteTimestamp);
					bw.Write(dbh.TimeStampLower4Bytes);
					bw.Write(dbh.ChannelID);
					bw.Write(dbh.Unit);
					bw.Write(dbh.NumberOfWaveforms);
					bw.Write((short)dbh.NumberOfWordsInWaveform);


					WriteFileSize += 16;

					return true;
				}
				catch
				{
					// Any write failure returns false without setting MostRecentErrorString.
					return false;
				}
			}
		}



		/// <summary>
		/// Estimates the characters in a CSV row header: the length of the type word plus 6, then 8
		/// more for spikes, 12 for events and 4 otherwise. Spike gives 5 + 6 + 8 = 19, Event gives
		/// 5 + 6 + 12 = 23, and continuous gives 7 + 6 + 4 = 17.
		/// </summary>
		private int GetDatablockHeaderSizeCSV(DataType dt)
		{
			int numCharsForData = 0;
			

			if (dt < DataType.Event)
			{
				numCharsForData = "Spike".Length;
			}
			else if (dt == DataType.Event)
			{
				numCharsForData = "Event".Length;
			}
			else if (dt == DataType.ContinuousWaveform)
			{
				numCharsForData = "EEG/LFP".Length;
			}
			numCharsForData += 6;


			if (dt < DataType.Event)
			{
				numCharsForData += 8;
			}
			else if (dt == DataType.Event)
			{
				numCharsForData += 12;
			}
			else
			{
				numCharsForData += 4;
			}

			return numCharsForData;
		}


		//----------------------------------------------------------------
		// continuous channel headers don't contain as much information, 
		private void ExportContinuousChannelHeaderCSV(ContinuousChannelHeader sch)
		{
			lock (this)
			{
				if (bw == null)
					return;

				// One line per continuous channel, with both the rounded and the exact sample
				// rate.
				WriteLine("EEG/LFP channel name, " + sch.Name + ", channel ID number, " + sch.ChannelID.ToString()
					+ ", Sample rate approximate (Hz), " + sch.AdSampleRateApproximate.ToString() + ", Sample rate exact (Hz), "
					+ sch.ExactAdFrequency.ToString());
			}
		}



		private void ExportContinuousChannelHeaderPLX(ContinuousChannelHeader sch)
		{
			lock (this)
			{
				if (bw == null)
					return;

				// A 32-char name, six 4-byte ints, 128 comment chars, an 8-byte exact rate and 104
				// padding chars make 32 + 24 + 128 + 8 + 104 = 296 bytes.
				sch.Name = sch.Name.PadRight(32, PlxGlobals.PadChar);

				bw.Write(sch.Name.ToCharArray(), 0, 32);		// name of the channel
				bw.Write(sch.ChannelID);														// the number of the A-D channel
				bw.Write(sch.AdSampleRateApproximate);											// rate for this channel
				bw.Write(sch.ChannelSpecificGain);
				bw.Write(sch.Enabled);
				bw.Write(sch.PreAmpGain);
				bw.Write(sch.SpikeChannel);
				bw.Write(sch.Comment, 0, 128);
				bw.Write(sch.ExactAdFrequency);
				bw.Write(new char[104]);
				WriteFileSize += 296;
			}
		}
		#endregion


		#region Functions
		/// <summary>
		/// Writes an event in CSV format, optionally followed by the event name.
		/// </summary>
		private bool ExportNamedEventCSV(short evNumber, long timeStampTicks, string name)
		{
			lock (this)
			{
				if (!allowDataWriting)
				{
					MostRecentErrorString = "";
					return false;
				}

				if (bw == null)
				{
					MostRecentErrorString = "File is closed";
					return false;
				}

				// Negative timestamps are skipped but reported as success, so callers keep going.
				if (timeStampTicks < 0)
					return true;

				if (mostRecentlyWrittenHeader != null)
				{
					// EVCounts is indexed by event ID here, matching the event count slots of the
					// PLX header.
					mostRecentlyWrittenHeader.EVCounts[evNumber]++;

					if (timeStampTicks > mostRecentlyWrittenHeader.LastTimestampTicks)
						mostRecentlyWrittenHeader.LastTimestampTicks = timeStampTicks;
				}

				// Passing Event as the type keeps the channel number unchanged in the constructor.
				// The row ends right after, because events carry no samples.
				bool s = ExportDataBlockHeaderCSV(new DataBlockHeader(DataType.Event, timeStampTicks, evNumber, 0, 0, 0), name);
				if (s)
					WriteBinaryString("\r\n");
				return s;
			}
		}

		public bool ExportEventPLX(short evNumber, long timeStampTicks)
		{
			lock (this)
			{
				if (!allowDataWriting)
					return false;

				if (bw == null)
				{
					MostRecentErrorString = "File is closed";
					return false;
				}


				if (timeStampTicks < 0)
					return true;

				// Update the most recent header to ensure sanity of file
				if (mostRecentlyWrittenHeader != null)
				{
					mostRecentlyWrittenHeader.EVCounts[evNumber]++;

					if (timeStampTicks > mostRecentlyWrittenHeader.LastTimestampTicks)
						mostRecentlyWrittenHeader.LastTimestampTicks = timeStampTicks;

				}

				// The event is counted above, because IncrementHeaderCounts skips events.
				return WriteDataBlockHeader(new DataBlockHeader(DataType.Event, timeStampTicks, evNumber, 0, 0, 0));
			}
		}


		private bool ExportSpikeDataCSV(short zeroBasedChannelIndex, short channelID, short trodalness, long timeStampTicks, short[] rawWaveform, short numVoltageSamples, short unit)
		{
			lock (this)
			{
				if (!allowDataWriting)
					return false;

				if (bw == null)
					return false;

				// Fills the shared scratch header and writes the start of the row.
				tmpWriteBlockHeader.SetSpikeDatablockItems(channelID, trodalness, timeStampTicks, numVoltageSamples, unit);
				ExportDataBlockHeaderCSV(tmpWriteBlockHeader);

				if (rawWaveform == null)
					return false;

				for (int i = 0; i < numVoltageSamples; i++)
				{
					WriteBinaryString(",");// start at the second element because of the above separation with \n
					WriteBinaryString(rawWaveform[i].ToString());

				}

				WriteBinaryString("\r\n");

				// Adds the spike to the header's TSCounts and WFCounts and moves its last
				// timestamp forward.
				IncrementHeaderCounts(tmpWriteBlockHeader, timeStampTicks);
			}

			return true;
		}

		// Timestamps is stored as 5 bytes, so that we can handle very large numbers of timestamp clock ticks.
		private bool ExportSpikeDataPLX(short zeroBasedChannelIndex, short channelID, short trodalness, long timeStampTicks, short[] rawWaveform, short numVoltageSamples, short unit)
		{
			lock (this)
			{
				if (!allowDataWriting)
					return false;

				if (bw == null)
					return false;

				tmpWriteBlockHeader.SetSpikeDatablockItems(channelID, trodalness, timeStampTicks, numVoltageSamples, unit);

				// The block header carries the sample count, so exactly numVoltageSamples 16-bit
				// values must follow it in the file.
				WriteDataBlockHeader(tmpWriteBlockHeader);
				IncrementHeaderCounts(tmpWriteBlockHeader, timeStampTicks);

				if (numVoltageSamples > 0)
				{
					if (rawWaveform == null)
						return false;

					for (int i = 0; i < numVoltageSamples; i++)
						bw.Write(rawWaveform[i]);

					WriteFileSize += 2 * numVoltageSamples;
				}
			}
			return true;
		}

		#endregion

		#region Functions

		/// <summary>
		/// Runs the LFP export on its own thread in a single-threaded apartment, which WinForms
		/// needs for the SaveFileDialog the export opens. A second call while one is running does
		/// nothing.
		/// </summary>
		public void ExportContinuousDataToTextFileThreaded()
		{
			if (th != null && th.IsAlive)
				return;

			th = new Thread(new ThreadStart(() => ExportContinuousDataToTextFile()));
			th.SetApartmentState(ApartmentState.STA);
			th.Start();
		}

		//----------------------------------------------------------------
        // Exports the first continuous channel found in the file to a text file
        public void ExportContinuousDataToTextFile()
		{
			// Exports the samples of the first continuous channel met in the file as tab-separated
			// rows, reading blocks directly from br starting at dataStart. The lock is held for
			// the whole export, so other lock(this) users wait.
			lock (this)
			{
				short[] wf = new short[128];


                SaveFileDialog ofd = new SaveFileDialog();
				ofd.Filter = "Text file|*.txt|All files|*.*";
				ofd.Title = "Save exported LFP data";
				ofd.FileName = Path.GetFileNameWithoutExtension(CurrentReadFilename) + "_LFP.txt";
				StringBuilder strBldr = new StringBuilder("");
				int burstCount = 0;

				if (br == null)
				{
					MessageBox.Show("No PLX file has been selected");
					return;
				}

				DialogResult result = ofd.ShowDialog();
				if (result == DialogResult.Cancel)
					return;

				string filename = ofd.FileName;
				StreamWriter sw;
				try
				{
					sw = new StreamWriter(filename);
				}
				catch (Exception err)
				{
					MessageBox.Show("Error \"" + err.Message + "\" encountered throwing to open \"" + filename + "\" for writing.");
					return;
				}

				// Controls are updated through BeginInvoke, because this method can run on the
				// export thread.
				rtbData.BeginInvoke((Clear)rtbData.Clear);
				// StopReadFlag is cleared first, so only a stop requested during this export ends
				// it.
				StopReadFlag = false;
				long fileLength = br.BaseStream.Length; // in bytes, not in records

				double[] samplesPerChannel = new double[CurrentReadHeader.NumContinuousChannels];
				int currentChannelIndex = -1;

				br.BaseStream.Position = dataStart;
				bool warnedMissingChannel = false;

				sw.WriteLine("Channel\tTimestamp\tVoltage");

				bool warnedMultipleChannels = false;
				int blocksRead = 0;

				double micro_volts_per_AD_value = 0;



				while (true)
				{
					if (StopReadFlag)
						break;

					if (br.BaseStream.Position == br.BaseStream.Length)
						break;

					if (!this.ReadDataBlockHeader())

						break;

					// The sample count is waveforms times words per waveform, computed as long so
					// the checks below see the true value before any cast.
					long wordsInBlock = (long)tmpReadDataBlockHeader.NumberOfWaveforms * tmpReadDataBlockHeader.NumberOfWordsInWaveform;

					// The block cannot hold more samples than are left in the file
					if (wordsInBlock > int.MaxValue || wordsInBlock * 2 > br.BaseStream.Length - br.BaseStream.Position)
						break;

					int totalNumWordsInBlock = (int)wordsInBlock;

					if (totalNumWordsInBlock > 0)
					{
						// The sample buffer starts at 128 values, only grows, and is reused across
						// blocks.
						if (totalNumWordsInBlock > wf.Length)
							wf = new short[totalNumWordsInBlock];

						for (int i = 0; i < totalNumWordsInBlock; i++)
						{
							wf[i] = br.ReadInt16();
						}
					}

					// Display the progress
					if ((blocksRead % 500) == 0)
					{
						if ((blocksRead % 50000) == 0)
						{
							rtbData.BeginInvoke((Action<string>)rtbData.AppendText, strBldr.ToString());
							strBldr.Length = 0;
						}

						EventAggregator.progressBar.BeginInvoke((MethodInvoker)delegate ()
						{
							EventAggregator.progressBar.Value = (int)(br.BaseStream.Position * 100 / fileLength);
						});
					}



					// Read any slow channel waveform data (e.g. EEG)
					bool gotChanIndex = false;
					int slowChannelNumber = tmpReadDataBlockHeader.ChannelID;
					int channelIndex = -1;

					if (tmpReadDataBlockHeader.Type == DataType.ContinuousWaveform)
					{
						// Channel IDs outside the lookup table, or mapped to -1, count as unknown,
						// and the warning box is shown once per export.
						if (slowChannelNumber >= 0 && slowChannelNumber < CurrentReadHeader.getIndexFromSlowChannelID.Length)
							channelIndex = CurrentReadHeader.getIndexFromSlowChannelID[slowChannelNumber];

						// If the channel index is not found:
						if (channelIndex < 0)
						{
							if (!warnedMissingChannel)
							{
								MessageBox.Show("Warning: Found slow data block with channel ID " + slowChannelNumber.ToString() + ", which is not named in header.");
							}

							warnedMissingChannel = true;
						}
						else
							gotChanIndex = true;
					}

					if (totalNumWordsInBlock > 0 & gotChanIndex)
					{

						// If this is the first channel encountered, set field so we only take samples from this channel
						if (currentChannelIndex < 0)
						{
							// The first known channel found fixes the channel to export and its
							// scale: maximum magnitude over channel gain over 2^(bits - 1). For
							// example, 5000 / 1 / 2048 is about 2.44 per sample value at 12 bits.
							currentChannelIndex = channelIndex;

							micro_volts_per_AD_value = ((double)CurrentReadHeader.SlowMaxMagnitudeMV_singleSided / (double)ContinuousHeaderArray[channelIndex].ChannelSpecificGain
							/Math.Pow(2,CurrentReadHeader.BitsPerSlowSample-1));
						}
						else if (channelIndex != currentChannelIndex)
						{
							if (!warnedMultipleChannels)
							{
								MessageBox.Show("You have selected more than one LFP channel to export.  Will only export channel index " + currentChannelIndex.ToString() + ", and will ignore all others");
								warnedMultipleChannels = true;
							}
						}


						// If this is the channel that we are interested in:
						if (channelIndex == currentChannelIndex)
						{
							for (int i = 0; i < totalNumWordsInBlock; i++)
							{
								// The time column is the number of samples written for this
								// channel divided by its rounded sample rate, so sample 500 at
								// 1000 Hz is 0.5. Block timestamps are not used.
								sw.WriteLine("{0}\t{1:0.#####}\t{2}",
									channelIndex,
									samplesPerChannel[channelIndex]++ / ContinuousHeaderArray[channelIndex].AdSampleRateApproximate, // the current sample number divided by the sample rate
									wf[i] * micro_volts_per_AD_value);
							}
						}

					}

					blocksRead++;
				}

				if (strBldr.Length > 0)
				{
					rtbData.BeginInvoke((Action<string>)rtbData.AppendText, strBldr.ToString());
				}

				rtbData.BeginInvoke((MethodInvoker)delegate ()
				{
					rtbData.AppendText("\n\nEvents in bursts: " + burstCount.ToString() + "\n");
				});
				EventAggregator.progressBar.BeginInvoke((MethodInvoker)delegate ()
				{
					EventAggregator.progressBar.Value = 100;
				});
				EventAggregator.progressBar.BeginInvoke((MethodInvoker)delegate ()
				{
					EventAggregator.progressBar.ForeColor = Color.Red;
				});
				rtbData.BeginInvoke((MethodInvoker)delegate ()
				{
					rtbData.Refresh();
				});
				// Closing the writer flushes the rows, and StopReadFlag is cleared so the next
				// threaded job does not start stopped.
				sw.Close();
				StopReadFlag = false;
			}
		}
		#endregion

		#region "Bottom-half" implementations in the subclasses
		/// <summary>
		/// Reports failure here. Resave calls it for continuous blocks whose samples are not in
		/// memory.
		/// </summary>
		public virtual bool ReadContinuousChannelData(EphysDataArray.ContinuousBlockInfo continuousBlockInfo)
		{
			return false;
		}

		/// <summary>
		/// Returns false here, which ends the LFP export loop at once.
		/// </summary>
		public virtual bool ReadDataBlockHeader()
		{
			return false;
		}

		/// <summary>
		/// Returns Error here, so a Resave that needs to load waveforms fails.
		/// </summary>
		public virtual ReasonForStop ScanData(bool printText, bool printWaveformValues, bool printUnsortedUnits, bool printInvalidatedUnits,
			ScanMode scanMode, SelectiveLoadParameters sl, EphysDataArray.TrodeGroupID group = null)
		{
			return ReasonForStop.Error;
		}
		#endregion

		#region Scan helpers

		/// <summary>
		/// Checks whether a scan is needed at all, and whether there is enough memory for it.
		/// </summary>
		protected ReasonForStop PreScan(ScanMode scanMode, EphysDataArray.TrodeGroupID group)
		{
			// Returns ScanUnnecessary when the group's waveforms are already stored or its first
			// wire has no spikes.
			if (scanMode == ScanMode.StoreTrodalGroup)
			{
				EphysDataArray.TrodalGroup trode = DataArray.TrodeArray[group.TrodalGroupIndex];
				EventAggregator.TriggerSetStatusText("Scanning channel " + trode.WireList[0].ChannelID.ToString());

				if (trode.HaveStoredSpikeWaveforms() || trode.WireList[0].NumTotalReadSpikes == 0)
					return ReasonForStop.ScanUnnecessary;
			}

			if (scanMode == ScanMode.StoreSingleChannelSpikes)
			{
				// In this mode group must be a WireID; the cast throws InvalidCastException for
				// any other TrodeGroupID.
				EphysDataArray.SpikeChannel wire = DataArray.SingleWireArray[((EphysDataArray.WireID)group).GetWireIndex()];
				EventAggregator.TriggerSetStatusText("Scanning channel " + wire.ChannelID.ToString());

				if (wire.HaveStoredSpikeWaveforms || wire.NumTotalReadSpikes == 0)
					return ReasonForStop.ScanUnnecessary;
			}

			if (scanMode == ScanMode.ScanTimestampsOnly)
				EventAggregator.TriggerSetStatusText("Scanning timestamps for file: " + CurrentReadFilename);

			long memoryRequired = 0;

			// Takes the input length from br for binary input and from sr otherwise.
			if (br != null)
				readFileLength = br.BaseStream.Length;
			else
				readFileLength = sr.BaseStream.Length;

			// Waveform loads estimate (22 + 64) bytes per spike for each channel involved. A full
			// load uses the larger of the header estimate and the file length.
			if (scanMode == ScanMode.StoreTrodalGroup)
			{
				foreach (EphysDataArray.SpikeChannel wire in DataArray.TrodeArray[group.TrodalGroupIndex].WireList)
					memoryRequired += CurrentReadHeader.EstimateWaveformMemoryRequirementPerChannel(wire.ChannelID);
			}
			else if (scanMode == ScanMode.StoreSingleChannelSpikes)
			{
				// The single-channel estimate uses the channel at TrodalGroupIndex times
				// Trodalness.
				int channelID = SpikeHeaderArray[group.TrodalGroupIndex * CurrentReadHeader.Trodalness].ChannelID;
				memoryRequired = CurrentReadHeader.EstimateWaveformMemoryRequirementPerChannel(channelID);
			}
			else if (scanMode == ScanMode.StoreEverythingAllowedBySelectiveLoadParameters)
			{
				memoryRequired = CurrentReadHeader.EstimateMemoryRequirement();
				if (readFileLength > memoryRequired)
					memoryRequired = readFileLength;
			}

			// Keeps 50,000,000 bytes in reserve, so needing 200,000,000 bytes calls for
			// 250,000,000 available.
			const long memoryReserve = 50000000;
			long availableMemory = (long)Tools.GetAvailableVirtualMemory();

			// When memory is short, a full load asks the user whether to go on anyway. Other scans
			// purge the stored waveforms, check again, and give up with UserQuit if memory is
			// still short.
			if (availableMemory < memoryReserve + memoryRequired)
			{
				if (scanMode == ScanMode.StoreEverythingAllowedBySelectiveLoadParameters)
				{
					if (!Environment.Is64BitOperatingSystem)
						MessageBox.Show("You appear to be running a 32-bit version of Windows. Working with large files will be much easier with a 64-bit operating system.");

					DialogResult result = MessageBox.Show("There isn't enough memory to read entire file into memory. Need  "
						+ ((memoryRequired + memoryReserve) / 1e6).ToString("0") + " MB but only have " + (availableMemory / 1e6).ToString("0")
						+ " MB available.\r\n\r\nContinue anyway?.\r\n\r\nIf so, will attempt to read timestamps only, and will load waveforms as needed. You could also try \"File->Open Selective\"",
						"Warning", MessageBoxButtons.YesNo);

					if (result == DialogResult.No)
						return ReasonForStop.UserQuit;
				}
				else
				{
					DataArray.PurgeWaveforms();
					availableMemory = (long)Tools.GetAvailableVirtualMemory();
					if (availableMemory < memoryReserve + memoryRequired)
					{
						MessageBox.Show("Out of memory, will not load data");
						return ReasonForStop.UserQuit;
					}
				}
			}

			return ReasonForStop.NotStopped;
		}

		/// <summary>
		/// Marks what has been read into memory after a scan, and updates the header counts.
		/// </summary>
		protected void PostScan(ScanMode scanMode, EphysDataArray.TrodeGroupID group, long lastTimestamp, long elapsedMilliseconds)
		{
			// Records the scan's last timestamp and marks the event and continuous counts valid,
			// so UpdateHeaderCountsFromDataArray copies them into the header at the end.
			CurrentReadHeader.LastTimestampTicks = lastTimestamp;
			DataArray.EventAndContinuousCounts.EventCountsValid = true;
			DataArray.EventAndContinuousCounts.ContinuousCountsValid = true;

			// After a timestamp scan, every spike channel is marked as counted, and each trode is
			// checked for matching timestamps on all of its wires.
			if (scanMode == ScanMode.ScanTimestampsOnly)
			{
				for (int i = 0; i < CurrentReadHeader.NumSpikeChannels; i++)
				{
					EphysDataArray.SpikeChannel spikeChannel = DataArray.SingleWireArray[i];
					spikeChannel.HaveCountedSpikes = true;
					spikeChannel.HaveStoredSpikeTimestamps = spikeChannel.Spikes != null;
				}

				foreach (EphysDataArray.TrodalGroup trode in DataArray.TrodeArray)
				{
					if (!trode.CheckTrodes())
						MessageBox.Show("Trode " + trode.WireList[0].ChannelID.ToString() + " fails trodalness test, i.e. not all timestamps are present on all wires.\r\n\r\nThese timestamps were invalidated");
				}
			}
			else if (scanMode == ScanMode.StoreEverythingAllowedBySelectiveLoadParameters || scanMode == ScanMode.StoreUnstoredSpikeChannels)
			{
				for (int i = 0; i < CurrentReadHeader.NumSpikeChannels; i++)
				{
					EphysDataArray.SpikeChannel spikeChannel = DataArray.SingleWireArray[i];
					if (spikeChannel == null)
						break;

					spikeChannel.HaveStoredSpikeTimestamps = spikeChannel.Spikes != null;
					spikeChannel.HaveCountedSpikes = spikeChannel.HaveStoredSpikeTimestamps;
					// Waveforms count as stored when the first spike has one.
					spikeChannel.HaveStoredSpikeWaveforms = spikeChannel.HaveStoredSpikeTimestamps && spikeChannel.Spikes[0].RawWaveform != null;
				}
			}
			else if (group != null && group.TrodalGroupIndex < DataArray.TrodeArray.Length)
			{
				// Other modes refresh the flags only for the scanned trode group and ignore an
				// index past the end of TrodeArray.
				EphysDataArray.TrodalGroup trode = DataArray.TrodeArray[group.TrodalGroupIndex];
				if (trode != null)
				{
					for (int i = 0; i < trode.WireList.Length; i++)
					{
						trode.WireList[i].HaveStoredSpikeTimestamps = trode.WireList[i].Spikes != null;
						trode.WireList[i].HaveCountedSpikes = trode.WireList[i].HaveStoredSpikeTimestamps;
						trode.WireList[i].HaveStoredSpikeWaveforms = trode.WireList[i].HaveStoredSpikeTimestamps && trode.WireList[i].Spikes[0].RawWaveform != null;
					}
				}
			}

			CurrentReadHeader.UpdateHeaderCountsFromDataArray(DataArray, true);
			EventAggregator.UpdateProgressBar(1.0);
		}

		/// <summary>
		/// Formats the most recently read data block header as a line of text. Returns false if the block is not to be shown.
		/// </summary>
		public bool PrintText(ref StringBuilder tmpstr, long iBlock, short[] spikeWaveform, short[] continuousWaveform, bool printUnsortedUnits, bool printInvalidatedUnits, bool printWaveformValues)
		{
			int numWaveforms = tmpReadDataBlockHeader.NumberOfWaveforms;
			int channelID = tmpReadDataBlockHeader.ChannelID;

			if (tmpReadDataBlockHeader.Type == DataType.SpikeWaveform)
			{
				short unit = tmpReadDataBlockHeader.Unit;
				// Spike blocks are filtered by unit: sorted units always print, unsorted ones only
				// with printUnsortedUnits, and invalidated ones only with printInvalidatedUnits.
				// Blocks of every other type always print.
				bool show = unit > 0 || (unit == 0 & printUnsortedUnits) || (unit < 0 & printInvalidatedUnits);
				if (!show)
					return false;
			}

			tmpstr.Clear();
			// Seconds are ticks over the file rate, so tick 80000 at 40000 Hz prints 2.00000.
			double seconds = (double)tmpReadDataBlockHeader.GetEntireTimestamp() / (double)CurrentReadHeader.ADFrequency;
			short[] waveform = null;

			tmpstr.Append(iBlock.ToString() + "\t" + tmpReadDataBlockHeader.GetEntireTimestamp().ToString() + "\t" + seconds.ToString("F5") + "\t");

			switch (tmpReadDataBlockHeader.Type)
			{
				case DataType.SpikeWaveform:
					tmpstr.Append("Spike\t" + channelID.ToString() + "\t");
					if (tmpReadDataBlockHeader.Unit != 0)
						tmpstr.Append(tmpReadDataBlockHeader.Unit.ToString());
					waveform = spikeWaveform;
					break;
				case DataType.StereotrodeWaveform:
					tmpstr.Append("Stereotrode\t" + channelID.ToString() + "\t");
					if (tmpReadDataBlockHeader.Unit != 0)
						tmpstr.Append(tmpReadDataBlockHeader.Unit.ToString());
					waveform = spikeWaveform;
					break;
				case DataType.TetrodeWaveform:
					tmpstr.Append("Tetrode\t" + channelID.ToString() + "\t");
					if (tmpReadDataBlockHeader.Unit != 0)
						tmpstr.Append(tmpReadDataBlockHeader.Unit.ToString());
					waveform = spikeWaveform;
					break;
				case DataType.Event:
					tmpstr.Append("Event\t" + tmpReadDataBlockHeader.ChannelID.ToString() + "\t");
					if (tmpReadDataBlockHeader.Unit > 0)
						tmpstr.Append(tmpReadDataBlockHeader.Unit.ToString());

					// Event names are looked up through the ID-to-index table, and unknown IDs
					// print an empty name column.
					if (channelID >= 0 && channelID < CurrentReadHeader.getIndexFromEventChannelID.Length)
					{
						int eventIndex = CurrentReadHeader.getIndexFromEventChannelID[channelID];
						if (eventIndex >= 0 && eventIndex < EventHeaderArray.Length)
							tmpstr.Append("\t" + EventHeaderArray[eventIndex].Name);
						else
							tmpstr.Append("\t");
					}
					else
						tmpstr.Append("\t");
					break;
				case DataType.ContinuousWaveform:
					tmpstr.Append("Slow\t" + tmpReadDataBlockHeader.ChannelID.ToString() + "\t");
					if (tmpReadDataBlockHeader.Unit > 0)
						tmpstr.Append(tmpReadDataBlockHeader.Unit.ToString());
					waveform = continuousWaveform;
					break;
			}

			// The count shown, and the number of values listed, is numWaveforms, taken from the
			// block's NumberOfWaveforms.
			if (tmpReadDataBlockHeader.NumberOfWaveforms > 0)
			{
				tmpstr.Append("\t(" + numWaveforms.ToString() + " samples): ");
				if (printWaveformValues && waveform != null)
				{
					tmpstr.Append("\t[");
					for (int i = 0; i < numWaveforms; i++)
					{
						tmpstr.Append(waveform[i]);
						if (i < numWaveforms - 1)
							tmpstr.Append(", ");
					}
					tmpstr.Append("]");
				}
			}

			tmpstr.Append("\n");
			return true;
		}

		#endregion

		#region Header and data management

		public void AddEventHeader(int eventID, string name = "")
		{
			// IDs outside the 4096-entry lookup table are ignored.
			if (eventID < 0 || eventID >= CurrentReadHeader.getIndexFromEventChannelID.Length)
				return;

			// The post-increment grows NumEventChannels and also gives the new slot: with 3
			// channels, the new header goes to index 3 and the count becomes 4.
			int index = CurrentReadHeader.NumEventChannels++;
			if (index >= EventHeaderArray.Length)
				Array.Resize(ref EventHeaderArray, index + 1);

			// An empty name defaults to Event_ plus the ID, for example Event_7.
			if (name == null || name.Length == 0)
				EventHeaderArray[index] = new EventHeader("Event_" + eventID.ToString(), eventID);
			else
				EventHeaderArray[index] = new EventHeader(name, eventID);

			// Maps the ID to the new index, so lookups by ID find this header.
			CurrentReadHeader.getIndexFromEventChannelID[eventID] = (short)index;
			DataArray.AddEventChannel(eventID);
		}

		public void ReclassifyAndUpdateHeaderCounts(EphysDataArray.TrodeGroupID groupID, short sortUnit, EventAggregator.UpdateType updateType, TrackbarRange updateTimeRange,
			EventAggregator.WaveformIdentificationMethod updateRegion = EventAggregator.WaveformIdentificationMethod.None, int wireNumber = 0)
		{
			// Undo is saved before reclassifying. If it cannot be saved, the user can cancel and
			// nothing changes.
			bool undoSaved = undoRedoInfo.SaveUndo(groupID, DataArray);
			if (!undoSaved)
			{
				DialogResult result = MessageBox.Show("There is not enough memory to save UNDO information. Proceed anyway?", "Warning", MessageBoxButtons.OKCancel);
				if (result == DialogResult.Cancel)
					return;
			}

			bool changed = DataArray.TrodeArray[groupID.TrodalGroupIndex].Reclassify(sortUnit, updateType, updateRegion, updateTimeRange, wireNumber);

			// Nothing changed, so the undo information is not needed
			if (!changed && undoSaved)
				undoRedoInfo.DiscardLatestUndo();

			CurrentReadHeader.UpdateHeaderCountsFromDataArray(DataArray, true);
		}

		public bool OpenForWriting(string filename, bool immediatelyAllowDataWriting, bool autoGenerateUniqueFilename, FileFormats format)
		{
			// Drops spikes queued for an earlier output, then sets saveFormat before opening so
			// the writers dispatch on the new format.
			DiscardSpikeQueue();
			saveFormat = format;
			return OpenForWriting(filename, immediatelyAllowDataWriting, autoGenerateUniqueFilename);
		}

		/// <summary>
		/// Converts the voltages to quanta and queues the spike, ordered by timestamp, until FlushSpikeQueue is called.
		/// </summary>
		public void QueueSpikeVoltages(short channelID, short trodalness, long timeStampTicks, double[] waveformVoltages, short numVoltageSamples, short unit, double scaleFactor)
		{
			// Insertion below starts from the head. A block earlier than the head becomes the new head.
			LinkedListNode<DataBlockHeader> node = blocks.First;

			DataBlockHeader block = new DataBlockHeader();
			block.SetSpikeDatablockItems(channelID, trodalness, timeStampTicks, numVoltageSamples, unit);
			// Samples are scaled, clamped to the 16-bit range and truncated by the cast: 1.7
			// quanta becomes 1 and -1.7 becomes -1.
			block.waveformData = new short[numVoltageSamples];

			for (int i = 0; i < numVoltageSamples; i++)
			{
				double q = waveformVoltages[i] * scaleFactor;
				if (q < Int16.MinValue)
					q = Int16.MinValue;
				else if (q > Int16.MaxValue)
					q = Int16.MaxValue;

				block.waveformData[i] = (short)q;
			}

			// With an empty queue, or when it is earlier than the head, the block becomes the first entry.
			if (node == null || timeStampTicks < node.Value.GetEntireTimestamp())
			{
				blocks.AddFirst(block);
				return;
			}

			// Move past all blocks that are not later than this one
			while (node.Next != null && node.Next.Value.GetEntireTimestamp() <= timeStampTicks)
				node = node.Next;

			// Equal timestamps go after those already queued, which keeps their arrival order.
			// With 100, 150 and 200 queued, a new 150 lands between the existing 150 and 200.
			blocks.AddAfter(node, block);
		}

		public void DiscardSpikeQueue()
		{
			blocks.Clear();
		}

		/// <summary>
		/// Writes the queued spikes in timestamp order, with channel index 0 and the trodalness
		/// taken from each block's type, then empties the queue. If writing is not allowed or bw is
		/// null, the queue is kept and false is returned.
		/// </summary>
		public bool FlushSpikeQueue()
		{
			lock (this)
			{
				if (!allowDataWriting)
					return false;

				if (bw == null)
					return false;

				for (LinkedListNode<DataBlockHeader> node = blocks.First; node != null; node = node.Next)
				{
					DataBlockHeader block = node.Value;
					WriteSpikeData(0, block.ChannelID, GetTrodalnessFromType(block.Type), block.GetEntireTimestamp(), block.waveformData,
						(short)block.NumberOfWordsInWaveform, block.Unit);
				}
			}

			blocks.Clear();
			return true;
		}

		/// <summary>
		/// The queue, the read header and the base file state are cleared under the lock. DataArray
		/// and the undo history are dropped after it.
		/// </summary>
		public override void CloseFile()
		{
			lock (this)
			{
				DiscardSpikeQueue();
				CurrentReadHeader = null;
				base.CloseFile();
			}

			DataArray = null;
			undoRedoInfo.Clear();
		}

		#endregion

		/// <summary>
		/// Writes a text summary of the read header and the channel tables into rtb.
		/// CurrentReadHeader must be set, and each channel table stops at its first null header.
		/// </summary>
		public void PrintAllHeaders(bool clearOldInfo, RichTextBox rtb)
		{
			if (clearOldInfo)
				rtb.Clear();

			rtb.AppendText("Version        : " + CurrentReadHeader.Version.ToString() + "\n");
			rtb.AppendText("Comment        : " + CurrentReadHeader.Comment + "\n");
			rtb.AppendText("AD frequency   : " + CurrentReadHeader.ADFrequency.ToString() + "\n");
			rtb.AppendText("DSP chans      : " + CurrentReadHeader.NumSpikeChannels.ToString() + "\n");
			rtb.AppendText("Event chans    : " + CurrentReadHeader.NumEventChannels.ToString() + "\n");
			rtb.AppendText("Slow chans     : " + CurrentReadHeader.NumContinuousChannels.ToString() + "\n");
			rtb.AppendText("Year           : " + CurrentReadHeader.Year.ToString() + "\n");
			rtb.AppendText("Month          : " + CurrentReadHeader.Month.ToString() + "\n");
			rtb.AppendText("Day            : " + CurrentReadHeader.Day.ToString() + "\n");
			rtb.AppendText("Hour           : " + CurrentReadHeader.Hour.ToString() + "\n");
			rtb.AppendText("Minute         : " + CurrentReadHeader.Minute.ToString() + "\n");
			rtb.AppendText("Second         : " + CurrentReadHeader.Second.ToString() + "\n");
			rtb.AppendText("Milliseconds:  : " + CurrentReadHeader.StartTimeMilliseconds.ToString() + "\n");
			rtb.AppendText("Waveform freq  : " + CurrentReadHeader.WaveformFreq.ToString() + "\n");
			rtb.AppendText("LastTimeStamp  : " + CurrentReadHeader.LastTimestampTicks.ToString() + "\n");
			rtb.AppendText("Trodalness     : " + CurrentReadHeader.Trodalness.ToString() + "\n");
			rtb.AppendText("DataTrodalness : " + CurrentReadHeader.DataTrodalness.ToString() + "\n");
			rtb.AppendText("Bits/SpikeSamp : " + CurrentReadHeader.BitsPerSpikeSample.ToString() + "\n");
			rtb.AppendText("Bits/SlowSamp  : " + CurrentReadHeader.BitsPerSlowSample.ToString() + "\n");
			rtb.AppendText("SpikeMaxMV     : " + CurrentReadHeader.SpikeMaxMagnitudeMV_singleSided.ToString() + "\n");
			rtb.AppendText("SlowMaxMV      : " + CurrentReadHeader.SlowMaxMagnitudeMV_singleSided.ToString() + "\n");
			rtb.AppendText("SpikePreampGain: " + CurrentReadHeader.PreAmpGain.ToString() + "\n");
            rtb.AppendText("WidebandScaleFactorBits:" + CurrentReadHeader.WidebandScaleFactorBits.ToString() + "\n");

			if (CurrentReadHeader.NumSpikeChannels > 0 && SpikeHeaderArray != null && SpikeHeaderArray[0] != null)
			{
				rtb.AppendText("Points/Wave    : " + SpikeHeaderArray[0].NumPointsWaves.ToString() + "\n");
				rtb.AppendText("Prethresh pts  : " + SpikeHeaderArray[0].NumPointsPreThreshold.ToString() + "\n");

				rtb.AppendText("\nSpikes:\nIndex\tChan\tName\tGain\tRef\t# spikes\tThreshold (µV)\n");

				for (int i = 0; i < CurrentReadHeader.NumSpikeChannels; i++)
				{
					SpikeChanHeader hdr = SpikeHeaderArray[i];
					if (hdr == null)
						break;

					int chanID = hdr.ChannelID;

					rtb.AppendText(i.ToString() + "\t" + chanID.ToString()
						+ "\t" + hdr.Name
						+ "\t");
					rtb.AppendText(hdr.ChannelSpecificGain.ToString() + "\t"
						+ hdr.RefID.ToString()
						+ "\t(All: " + CurrentReadHeader.GetTotalSpikeCount(chanID).ToString() 
						+ ", ");

					if (chanID >= 0 && chanID < CurrentReadHeader.TSCounts.GetLength(0))
					{
						// Lists units 0 to NUnitTypes that have non-zero counts, stopping at the 8
						// unit columns of TSCounts.
						for (int j = 0; j <= hdr.NUnitTypes; j++)
						{
							if (j >= CurrentReadHeader.TSCounts.GetLength(1))
								break;

							if (CurrentReadHeader.TSCounts[chanID, j] > 0)
							{
								rtb.AppendText(
									CurrentReadHeader.GetSpikeCountString(chanID, j));

								// Only add the comma in between
								if (j < hdr.NUnitTypes) 
									rtb.AppendText(", ");
							}
						}
					}
					rtb.AppendText(")"
						+ "\t");

	                // Threshold in quanta times volts per quantum, over the channel gain, times
	                // 1e6. Example: threshold 100, with 10 / 4096 / 20 per quantum and gain 1,
	                // prints about 12207.0.
	                rtb.AppendText((hdr.Threshold * CurrentReadHeader.GetVoltsPerQuantum() / hdr.ChannelSpecificGain * 1e6).ToString("0.0"));
					
					rtb.AppendText("\n");
				}
			}

			if (CurrentReadHeader.NumEventChannels > 0)
			{
				rtb.AppendText("\nEvents:\nIndex\tChan\tName\t# Events\n");

				for (int i = 0; i < CurrentReadHeader.NumEventChannels; i++)
				{
					if (EventHeaderArray[i] == null)
						break;

					rtb.AppendText(i.ToString() + "\t" + EventHeaderArray[i].EventID.ToString()
						+ "\t" + EventHeaderArray[i].Name
						+ "\t(" + CurrentReadHeader.EVCounts[i].ToString() + ")"
						+ "\n");
				}
			}

			if (CurrentReadHeader.NumContinuousChannels > 0)
			{
				rtb.AppendText("\nSlow channels:\nIndex\tChan\tName\tChannel Gain\tCommon gain\tFrequency\tExact freq\tNum samples\n");

				for (int i = 0; i < CurrentReadHeader.NumContinuousChannels; i++)
				{
					ContinuousChannelHeader hdr = ContinuousHeaderArray[i];
					if (hdr == null)
						break;


					rtb.AppendText(i.ToString() + "\t"
						+ hdr.ChannelID.ToString() + "\t" + hdr.Name + "\t"
						+ hdr.ChannelSpecificGain + "\t"
						+ hdr.PreAmpGain.ToString() + "\t"
						+ hdr.AdSampleRateApproximate + "\t"
						+ hdr.ExactAdFrequency + "\t"
						+ (hdr.ChannelID >= 0 && hdr.ChannelID < CurrentReadHeader.ContinuousCounts.Length ? CurrentReadHeader.ContinuousCounts[hdr.ChannelID] : 0).ToString() + "\n");
				}
			}

			rtb.AppendText("\n");

		}

        /// <summary>
        /// Adds all the spike channels for which there is any data into the TreeView.
        /// </summary>
        /// <param name="treeViewPlx"></param>
        /// <param name="showSlowChannels"></param>
        /// <param name="colorTable">Like the ones used in sorting PCA plots, etc.</param>
        /// <param name="restoreSelectedItems">If true, then the old selections in the TreeView will be restored after repopulating the tree</param>
        public void PopulateTree(TreeView treeViewPlx, bool showSlowChannels, Color[] colorTable, bool restoreSelectedItems)
		{

			List<TreeNode> spikeChannelNodes = new List<TreeNode>();
			List<TreeNode> eventChannelNodes = new List<TreeNode>();
			List<TreeNode> continuousChannelNodes = new List<TreeNode>();

			// Add all of the spike channel names (and populate their sort units)
			for (int i = 0; i < CurrentReadHeader.NumSpikeChannels; i++)
			{

				// Spike nodes are built per trode group: i / Trodalness selects the group, and an
				// empty group slot ends the spike list.
				if (DataArray.TrodeArray[i / DataArray.Trodalness] == null)
					break;

				// One unit node per sort unit up to the highest one in use, so a highest unit of 3
				// gives nodes for units 0 to 3.
				TreeNode[] spikeUnitNodes = new TreeNode[DataArray.TrodeArray[i / DataArray.Trodalness].GetHighestSortUnit() + 1];


				string channelName;
                switch (DataArray.Trodalness)
                {
                    case 1: channelName = "Channel "; break;
                    case 2: channelName = "Stereotrode "; break;
                    case 4: channelName = "Tetrode "; break;
                    default: channelName = "Channel "; break;
                }
                channelName += SpikeHeaderArray[i].ChannelID.ToString() + " (" + DataArray.SingleWireArray[i].NumTotalReadSpikes.ToString() + " spikes)";
                string unitName = "Unit " + SpikeHeaderArray[i].ChannelID.ToString();


                for (int j = 0; j < spikeUnitNodes.Length; j++)
                {

                    spikeUnitNodes[j] = new TreeNode(DataArray.SingleWireArray[i].GetSpikeCountString(j, true));
                    // Unit nodes carry the electrode's two-sided range: 5000 * 2 / 1000 / channel
                    // gain / preamp gain, for example 10 / 1 / 20 = 0.5.
                    spikeUnitNodes[j].Tag = new ChanInfo(DataType.SpikeWaveform, i, SpikeHeaderArray[i].ChannelID, (short)j,
                        channelName + ", " + spikeUnitNodes[j].Text, unitName + DataArray.SingleWireArray[i].GetSpikeIDChar(j),
                        CurrentReadHeader.SpikeMaxMagnitudeMV_singleSided * 2 / 1000.0 / SpikeHeaderArray[i].ChannelSpecificGain / CurrentReadHeader.PreAmpGain,
                        CurrentReadHeader.ExactAdFrequency);

                    if (colorTable != null)
                        spikeUnitNodes[j].ForeColor = colorTable[i % colorTable.Length];
                    else
                        spikeUnitNodes[j].ForeColor = Color.Red;

                }


                // Only add the node if it has some data underneath (either filled or unsorted)
                if (DataArray.SingleWireArray[i].NumTotalReadSpikes > 0) 
				{
					TreeNode spikeChannelNode = new TreeNode(channelName, spikeUnitNodes);
					spikeChannelNode.Expand();
					spikeChannelNode.ForeColor = spikeUnitNodes[0].ForeColor;

					spikeChannelNode.Tag = new ChanInfo( DataType.SpikeWaveform, i, SpikeHeaderArray[i].ChannelID, 0, 
						spikeChannelNode.Text, unitName, 0, CurrentReadHeader.ExactAdFrequency);
					spikeChannelNodes.Add(spikeChannelNode);
				}

                // Together with the loop's i++, these steps move i to the next group's first wire:
                // 0, 2, 4 for stereotrodes and 0, 4, 8 for tetrodes.
                switch (DataArray.Trodalness)
                {
                    case 1: channelName = "Channel "; break;
                    case 2: channelName = "Stereotrode "; i++; break;
                    case 4: channelName = "Tetrode "; i += 3; break;
                }

            }

            // Event nodes
            for (int event_ = 0; event_ < CurrentReadHeader.NumEventChannels; event_++)
			{
				// Only event channels with counted events get a node.
				if (DataArray.EventAndContinuousCounts.NumCountedEvents[event_] > 0)
				{
					TreeNode eventNode = new TreeNode(EventHeaderArray[event_].Name + " (" + DataArray.EventAndContinuousCounts.NumCountedEvents[event_].ToString() + " events)");
					eventNode.Tag = new ChanInfo(DataType.Event, event_, EventHeaderArray[event_].EventID, 0,
						eventNode.Text, EventHeaderArray[event_].Name, 0, 0);

					eventChannelNodes.Add(eventNode);
				}
			}


			// Continuous nodes
			if (showSlowChannels)
			{
				for (int i = 0; i < CurrentReadHeader.NumContinuousChannels; i++)
				{
					if (DataArray.EventAndContinuousCounts.NumCountedContinuousBlocks[i] > 0)
					{
						// A continuous preamp gain of 0 or 1 falls back to the file's PreAmpGain.
						// If that is 0 too, 1 is used, so the range division below stays finite.
						double commonPreampGain = ContinuousHeaderArray[i].PreAmpGain;
						if (commonPreampGain == 1 || commonPreampGain == 0)
							commonPreampGain = CurrentReadHeader.PreAmpGain;
						if (commonPreampGain == 0)
							commonPreampGain = 1;

						TreeNode continuousNode = new TreeNode(ContinuousHeaderArray[i].Name + " (" + DataArray.EventAndContinuousCounts.NumCountedContinuousSamples[i].ToString() + " samples)");
						continuousNode.Tag = new ChanInfo(DataType.ContinuousWaveform, i, ContinuousHeaderArray[i].ChannelID, 0,
							continuousNode.Text, ContinuousHeaderArray[i].Name, CurrentReadHeader.SlowMaxMagnitudeMV_singleSided * 2 / 1000.0 / ContinuousHeaderArray[i].ChannelSpecificGain / commonPreampGain, ContinuousHeaderArray[i].ExactAdFrequency);

						continuousChannelNodes.Add(continuousNode);
					}
				}
			}


			// The new nodes are built in a detached TreeView, so the old check states can be
			// copied onto them by position before the visible tree is cleared.
			TreeView tmpSelectionStatus = new TreeView();
			TreeNode spikeNode = new TreeNode("Spike channels", spikeChannelNodes.ToArray());
			tmpSelectionStatus.Nodes.Add(spikeNode);

			TreeNode eventChannelsNode = new TreeNode("Event channels", eventChannelNodes.ToArray());
			tmpSelectionStatus.Nodes.Add(eventChannelsNode);

			if (showSlowChannels && continuousChannelNodes.Count > 0)
			{
				TreeNode continuousNode = new TreeNode("Continuous channels", continuousChannelNodes.ToArray());
				tmpSelectionStatus.Nodes.Add(continuousNode);
			}

			if (restoreSelectedItems)
				CopyTreeChecks(tmpSelectionStatus.Nodes, treeViewPlx.Nodes);

			treeViewPlx.Nodes.Clear();
			treeViewPlx.CheckBoxes = true;

			// Move over all the child nodes		
			List<TreeNode> topNodes = new List<TreeNode>();
			// Nodes are collected first and removed from the temporary tree before being added,
			// because a TreeNode can belong to only one tree and a collection cannot change while
			// it is enumerated.
			foreach (TreeNode n in tmpSelectionStatus.Nodes)
				topNodes.Add(n);

			foreach (TreeNode n in topNodes)
			{
				tmpSelectionStatus.Nodes.Remove(n);

				treeViewPlx.Nodes.Add(n);

				// Top-level nodes and spike channel nodes hide their check boxes, so check boxes
				// remain on units, event channels and continuous channels.
				Tools.HideCheckBox(treeViewPlx, n);

				if (n.Text.StartsWith("Spike"))
				{
					// Hide the spike tree nodes, 
					foreach (TreeNode m in n.Nodes)
					{
						Tools.HideCheckBox(treeViewPlx, m);
					}
				}
			}

		}


		/// <summary>
		/// A recursive function that copies the Checked status from the nodes in the source TreeNodes array.
		/// This is used to restore the selected items in the treeViewPlx when the tree is being repopulated
		/// with nodes after a user selects to bin sort units, or whatever.
		/// </summary>
		/// <param name="dest"></param>
		/// <param name="src"></param>
		public void CopyTreeChecks(TreeNodeCollection dest, TreeNodeCollection src)
		{
			// Matches nodes by position, not by text. When dest has more nodes at a level than
			// src, the extra nodes and all their descendants are checked.
			if (dest == null) // we're done
				return;


			for (int i = 0; i < dest.Count; i++)
			{
				if (src != null && i < src.Count)
				{
					dest[i].Checked = src[i].Checked;
					CopyTreeChecks(dest[i].Nodes, src[i].Nodes);
				}
				else
				{
					// Recursively enable this node and all subordinate nodes
					dest[i].Checked = true;
					CopyTreeChecks(dest[i].Nodes, null);
				}
			}

		}

        /// <summary>
        /// Syncs the header counts with DataArray, showing warnings, then makes sure every wire has
        /// a spike header.
        /// </summary>
        public void UpdateHeaderCountsFromDataArray()
        {
			CurrentReadHeader.UpdateHeaderCountsFromDataArray(DataArray);

			if (SpikeHeaderArray == null)
				SpikeHeaderArray = new SpikeChanHeader[0];

			// Add default headers for any spike channels that have no header yet
			if (DataArray.SingleWireArray.Length > SpikeHeaderArray.Length)
			{
				int oldLength = SpikeHeaderArray.Length;
				Array.Resize(ref SpikeHeaderArray, DataArray.SingleWireArray.Length);

				// New headers get channel ID i, the name Spike plus i + 1, gain 1 and the wire's
				// threshold. With 4 headers and 6 wires, Spike5 with ID 4 and Spike6 with ID 5 are
				// added.
				for (int i = oldLength; i < DataArray.SingleWireArray.Length; i++)
					SpikeHeaderArray[i] = new SpikeChanHeader("Spike" + (i + 1).ToString(), i, 1, DataArray.SingleWireArray[i].thresholdQuanta, 0);
			}
		}


		public void Undo()
		{
			// Counts are rebuilt only when Undo reports that DataArray was replaced; Redo follows
			// the same rule.
			if (undoRedoInfo.Undo(ref DataArray))
				UpdateHeaderCountsFromDataArray();

		}

		public void Redo()
		{
            if (undoRedoInfo.Redo(ref DataArray))
                UpdateHeaderCountsFromDataArray();

		}
		#endregion

		#region "Bottom half" functions in subclasses.

		/// <summary>
		/// Starts a background timestamp scan that prints text, and returns false if another job is
		/// already running on th. As a background thread, it does not keep the process alive.
		/// </summary>
		public bool ReadDisplayDataThreaded(bool showWaveforms, bool showUnsortedUnits, bool showInvalidatedUnits)
		{
			if (th != null && th.IsAlive)
				return false;

			th = new Thread(new ThreadStart(() => ScanData(true, showWaveforms, showUnsortedUnits, showInvalidatedUnits, ScanMode.ScanTimestampsOnly, null, null)));
			
			th.IsBackground = true;
			th.Start();
			return true;
		}
		#endregion

		/// <summary>
		/// Aborts the thread without setting StopReadFlag first, unlike Dispose. Exceptions from
		/// Abort are swallowed, and th is always cleared.
		/// </summary>
		public void StopThread()
		{
			try
			{
				if(th!=null && th.IsAlive)
					th.Abort();
			}
			catch
			{
			}
			th = null;
		}

		#region Text output

		/// <summary>
		/// Writes a line of text, terminated by \r\n, to the output file.
		/// </summary>
		/// <param name="s"></param>
		public void WriteLine(string s)
		{
			WriteBinaryString(s + "\r\n");
		}

		/// <summary>
		/// Writes the UTF-8 bytes of s and adds its character count to WriteFileSize. Nothing
		/// happens while bw is null.
		/// </summary>
		public void WriteBinaryString(string s)
		{
			if (bw != null)
			{
				bw.Write(Encoding.UTF8.GetBytes(s));
				WriteFileSize += s.Length;
			}
		}

		#endregion

		/// <summary>
		/// Updates the counts and the last timestamp of the most recently written header for a block that has been written.
		/// </summary>
		protected virtual void IncrementHeaderCounts(DataBlockHeader block, long timeStampTicks = -1)
		{
			if (mostRecentlyWrittenHeader == null)
				return;

			if (block.Type == DataType.ContinuousWaveform)
			{
				if (block.ChannelID >= 0 && block.ChannelID < mostRecentlyWrittenHeader.ContinuousCounts.Length)
					mostRecentlyWrittenHeader.ContinuousCounts[block.ChannelID] += block.NumberOfWaveforms * block.NumberOfWordsInWaveform;
			}
			else
			{
				if (block.Type == DataType.Event)
					return;

				if (block.ChannelID >= 0 && block.ChannelID < mostRecentlyWrittenHeader.TSCounts.GetLength(0)
					&& block.Unit >= 0 && block.Unit < mostRecentlyWrittenHeader.TSCounts.GetLength(1))
				{
					mostRecentlyWrittenHeader.TSCounts[block.ChannelID, block.Unit]++;
					mostRecentlyWrittenHeader.WFCounts[block.ChannelID, block.Unit] += block.NumberOfWaveforms;
				}
			}

			// A negative timeStampTicks, including the default -1, means the block's own timestamp
			// is used.
			if (timeStampTicks < 0)
				timeStampTicks = block.GetEntireTimestamp();

			if (timeStampTicks > mostRecentlyWrittenHeader.LastTimestampTicks)
				mostRecentlyWrittenHeader.LastTimestampTicks = timeStampTicks;
		}


		#region Nested types

		/// <summary>
		/// Describes the channel behind one tree node. PopulateTree stores it in TreeNode.Tag with
		/// the index, ID, unit, labels, voltage range and sample rate.
		/// </summary>
		public class ChanInfo
		{
			public int ChannelIndex; // which spike or event channel am I?
			public int ChannelID;
			public short SortUnitID; // if I'm a spikechan, which unit am I?
			public DataType ChannelDataType;
			public string Description;
			public string ShortDescription;
			public double VoltageRangeAtElectrodeTwoSided;
			public double SampleRate;

			public ChanInfo()
			{
				ChannelIndex = 0;
				SortUnitID = 0;
				ChannelDataType = DataType.SpikeWaveform;
				Description = "";
			}

			public ChanInfo(DataType dataType, int chanIndex, int chanID, short sortUnit, string description, string shortDescription, double voltageRangeAtElectrodeTwoSided, double sampleRate)
			{
				ChannelDataType = dataType;
				ChannelIndex = chanIndex;
				ChannelID = chanID;
				SortUnitID = sortUnit;
				Description = description;
				ShortDescription = shortDescription;
				VoltageRangeAtElectrodeTwoSided = voltageRangeAtElectrodeTwoSided;
				SampleRate = sampleRate;
			}
		}


		/// <summary>
		/// In-memory form of the file header, with per-channel counts and ID-to-index lookup
		/// tables. ExportHeaderPlx and ExportHeaderCSV write it, and
		/// UpdateHeaderCountsFromDataArray keeps its counts in step with the data.
		/// </summary>
		public class FileHeader
		{
			public uint MagicNumber;

			/// <summary>
			/// Channel IDs 0 to 4095 fit the lookup tables, which hold -1 for IDs that are not in
			/// use.
			/// </summary>
			public const int MaxChannelID = 4095;
			public short[] getIndexFromSpikeChannelID;
			public short[] getIndexFromEventChannelID;
			public short[] getIndexFromSlowChannelID;

	        public int NumPointsWaveAuxiliary;
			public int NumPointsPreThresholdAuxiliary;
			public int Version;
			/// <summary>
			/// From this version on, the PLX header also carries the wideband bits, the exact rate
			/// and the start milliseconds.
			/// </summary>
			public const int BraraVexVersion = 200;
			/// <summary>
			/// Size of ContinuousCounts, which continuous channel IDs index directly.
			/// </summary>
			public const int MaxContinuousChannels = 256;

			public bool ChangedCountsFlag; // set when the counts were updated from the data

			public string Comment;//[128]

			/// <summary>
			/// AD clock rate in Hz
			/// </summary>
			public int ADFrequency;

			public int NumSpikeChannels;	// the number of spike channels = the number of SpikeChanHeaders the file has to hold

			public int NumEventChannels;	// the number of event channels = the number of EventHeaders the file has to hold

			/// <summary>
			/// The number of continuous (EEG/LFP) channels that have been defined.
			/// </summary>
			public int NumContinuousChannels;

			public int Year;
			public int Month;
			public int Day;
			public int Hour;
			public int Minute;
			public int Second;

			public int FastRead;
			public int WaveformFreq;
			public double LastTimestampTicks;   //the maximum timestamp in the file in clock ticks

			public byte Trodalness; // 1 for single wires, 2 for stereotrodes, 4 for tetrodes
	        public byte DataTrodalness;
	        public byte BitsPerSpikeSample;
	        public byte BitsPerSlowSample;

	        /// <summary>
	        /// Maximum magnitudes as stored. GetVoltageRangeTwoSided doubles the spike value and
	        /// divides it by 1000.
	        /// </summary>
	        public ushort SpikeMaxMagnitudeMV_singleSided;
	        public ushort SlowMaxMagnitudeMV_singleSided;

			/// <summary>
			/// For example: 20 = 2000%, 1 = 100%
			/// </summary>
			public ushort PreAmpGain;

	        public byte WidebandScaleFactorBits;
	        public double ExactAdFrequency;
	        public ushort StartTimeMilliseconds;

			/// <summary>
			/// Spike counts per channel and unit.
			/// </summary>
			public int[,] TSCounts;

			/// <summary>
			/// Waveform counts per channel and unit.
			/// </summary>
			public int[,] WFCounts;

			/// <summary>
			/// Event counts, per event ID.
			/// </summary>
			public int[] EVCounts;

			/// <summary>
			/// Sample counts per continuous channel ID. The PLX header writes them into event count
			/// slots 300 onward.
			/// </summary>
			public int[] ContinuousCounts;

			public long LostSamples;

			public FileHeader()
			{
				Init();
			}

			/// <summary>
			/// TSCounts and WFCounts have 8 unit columns, while the PLX header writes only the
			/// first 5.
			/// </summary>
			protected virtual void Init()
			{
				TSCounts = new int[PlxGlobals.MaxChansInTSCountArray, 8];
				WFCounts = new int[PlxGlobals.MaxChansInTSCountArray, 8];
				EVCounts = new int[PlxGlobals.MaxEventTypesInEVCountArray];

				ContinuousCounts = new int[MaxContinuousChannels];

				// Initialize the getIndexFromChannelID lookup tables to -1's:
				getIndexFromSpikeChannelID = new short[MaxChannelID + 1];
				getIndexFromEventChannelID = new short[MaxChannelID + 1];
				getIndexFromSlowChannelID = new short[MaxChannelID + 1];
				for (int i = 0; i <= MaxChannelID; i++)
					getIndexFromSlowChannelID[i] = getIndexFromSpikeChannelID[i] = getIndexFromEventChannelID[i] = -1;
			}

			/// <summary>
			/// Spike and slow channels share bitsPerData, and the rate is truncated to int for
			/// ADFrequency and WaveformFreq but kept exact in ExactAdFrequency, so 40000.5 Hz gives
			/// ADFrequency 40000. Trodalness 0 becomes 1, and an empty comment becomes the start
			/// time.
			/// </summary>
			public FileHeader(double adfreq, int numSpikeChans, int numEventchans, int numSlowchans, byte bitsPerData, ushort spikeMagnitudeMV, ushort slowMagnitudeMV,
				ushort preAmpGain, byte widebandScaleFactorBits, byte trodalness, string comment, DateTime startTime)
			{
				Init();

				ADFrequency = (int)adfreq;

				NumSpikeChannels = numSpikeChans;
				NumEventChannels = numEventchans;
				NumContinuousChannels = numSlowchans;

				WaveformFreq = (int)adfreq;

				BitsPerSlowSample = BitsPerSpikeSample = bitsPerData;
				SpikeMaxMagnitudeMV_singleSided = spikeMagnitudeMV;
				SlowMaxMagnitudeMV_singleSided = slowMagnitudeMV;

				PreAmpGain = preAmpGain;
				WidebandScaleFactorBits = widebandScaleFactorBits;

				if (trodalness >= 1)
					Trodalness = trodalness;
				else
					Trodalness = 1;

				ExactAdFrequency = adfreq;

				// Time of day stamps:
				Year = startTime.Year;
				Month = startTime.Month;
				Day = startTime.Day;
				Hour = startTime.Hour;
				Minute = startTime.Minute;
				Second = startTime.Second;
				StartTimeMilliseconds = (ushort)startTime.Millisecond;

				if (comment == null || comment.Length == 0)
					comment = startTime.ToString("yyyy-MM-dd HH:mm:ss.fff");
				Comment = comment;
			}

			/// <summary>
			/// Returns false here; a derived header class must override it to read anything. The
			/// StreamReader overload below does the same.
			/// </summary>
			public virtual bool ReadHeader(BinaryReader br)
			{
				return false;
			}

			public virtual bool ReadHeader(StreamReader sr)
			{
				return false;
			}


			/// <summary>
			/// Sums units 0 to 4. IDs of 130 or more give 0.
			/// </summary>
			public int GetTotalSpikeCount(int channelID)
			{
				if (channelID >= TSCounts.GetLength(0))
					return 0;

				int total = 0;
				for (int i = 0; i <= 4; i++)
					total += TSCounts[channelID, i];
				return total;
			}

			/// <summary>
			/// Looks up the index for the event ID and reads EVCounts at that index. Unmapped IDs
			/// give 0.
			/// </summary>
			public int GetEventCount(int channelID)
			{
				int idx = getIndexFromEventChannelID[channelID];
				if (idx < 0 || idx >= EVCounts.Length)
					return 0;

				return EVCounts[idx];
			}


			/// <summary>
			/// Unit 0 gives unsorted: followed by the count; unit 2 gives b: followed by the count.
			/// </summary>
			public string GetSpikeCountString(int channelID, int unitID)
			{
				string s;
				if (unitID == 0)
					s = "unsorted: ";
				else
					s = Convert.ToChar((Convert.ToInt16('a') + unitID - 1)) + ": ";

				return s + this.TSCounts[channelID, unitID].ToString();

			}


			/// <summary>
			///  reconcile the total spike counts, etc. in header vs. the actual spike counts
			/// </summary>
			public virtual bool UpdateHeaderCountsFromDataArray(EphysDataArray dataArray, bool showErrors = true)
			{
				// Overwrites the header counts with those in dataArray and returns whether any
				// spike count changed. Event and continuous counts are copied only when they are
				// marked valid. ChangedCountsFlag is set for spike or continuous changes but not
				// for event-only changes, and each loop stops at its first null entry.
				bool headerSpikesChanged = false;
				bool headerEventsChanged = false;
				bool haveEVIDMismatch = false;
				bool headerContinChanged = false;

				// The spike channel count always follows the data.
				if (NumSpikeChannels != dataArray.SingleWireArray.Length)
				{
	                NumSpikeChannels = dataArray.SingleWireArray.Length;
	            }

				int tmpLen = TSCounts.GetLength(0);
				if (tmpLen > 0)
				{
					for (int wireIndex = 0; wireIndex < NumSpikeChannels; wireIndex++)
					{
						EphysDataArray.SpikeChannel e = dataArray.SingleWireArray[wireIndex];
						if (e == null)
							break; // don't check channels beyond the currently valid number

						int id = e.ChannelID;
						// Counts are stored by channel ID, so a wire with ID 5 updates TSCounts[5,
						// *]. IDs outside 0 to 129 only raise a warning.
						if (id >= 0 && id < tmpLen)
						{
							for (int j = 0; j < TSCounts.GetLength(1); j++)
							{
								if (TSCounts[id, j] != e.NumCountedSpikes[j])
								{
									// TSCounts are out of sync, mark for resave
									headerSpikesChanged = true;
									TSCounts[id, j] = e.NumCountedSpikes[j];
								}

								if (WFCounts[id, j] != e.NumCountedWaveforms[j])
								{
									// WFCounts are out of sync, mark for resave
									headerSpikesChanged = true;
									WFCounts[id, j] = e.NumCountedWaveforms[j];
								}
							}
						}
						else
						{
							if (showErrors)
								MessageBox.Show("Warning: found channel ID " + id.ToString() + " outside acceptable range 0-" + (TSCounts.GetLength(0) - 1).ToString() + ".  Data header may be corrupted. Resaving should fix this.");
						}
					}
				}


				if (dataArray.EventAndContinuousCounts.EventCountsValid)
					for (int ev = 0; ev < NumEventChannels; ev++)
					{
						if (dataArray.EventTimestampList[ev] == null)
							break; // outside the currently valid range

						int eventID = dataArray.EventTimestampList[ev].EventID;
						// Event IDs outside 0 to 511 are skipped, with a warning shown once per
						// call.
						if (eventID < 0 || eventID >= EVCounts.Length)
						{
							// Report the warning only once to avoid littering the user with repeated warnings:
							if (!haveEVIDMismatch)
								MessageBox.Show("Warning: found event ID " + eventID.ToString() + " that is outside allowed range 0-" + EVCounts.Length.ToString() + ". Data header may be corrupt. Resaving should fix this.");

							haveEVIDMismatch = true;
						}
						else
						{
							if (EVCounts[eventID] != dataArray.EventAndContinuousCounts.NumCountedEvents[ev])
							{
								headerEventsChanged = true;
								EVCounts[eventID] = dataArray.EventAndContinuousCounts.NumCountedEvents[ev];
							}
						}
					}


				if (dataArray.EventAndContinuousCounts.ContinuousCountsValid)
				{
					for (int cc = 0; cc < NumContinuousChannels; cc++)
					{
						if (dataArray.ContinuousChanArray[cc] == null)
							break; // outside the currently valid range

						int ccID = dataArray.ContinuousChanArray[cc].ChannelID;
						// Continuous counts are stored by channel ID, and IDs of 256 or more are
						// skipped without a warning.
						if (ccID < ContinuousCounts.Length && ContinuousCounts[ccID] != dataArray.EventAndContinuousCounts.NumCountedContinuousSamples[cc])
						{
							// Counts are out of sync, mark for resave
							headerContinChanged = true;
							ContinuousCounts[ccID] = dataArray.EventAndContinuousCounts.NumCountedContinuousSamples[cc];
						}
					}
				}

				if (headerSpikesChanged || headerContinChanged)
					ChangedCountsFlag = true;

				return headerSpikesChanged;
			}

			/// <summary>
			/// Rough bytes for a full load: 64 + 22 per spike, 22 per event and 2 per continuous
			/// sample. For example, 1000 spikes, 100 events and 10000 samples give 86000 + 2200 +
			/// 20000 = 108200.
			/// </summary>
			public long EstimateMemoryRequirement()
			{
				const int extraAllowance = 64; // extra size in bytes for arrays and other classes
				long totalBytesRequired = 0;

				if (TSCounts != null)
					for (int i = 0; i < TSCounts.GetLength(0); i++)
						totalBytesRequired += (extraAllowance + DataStructuresBase.DataBlockHeader.GetSize()) * GetTotalSpikeCount(i);

				if (EVCounts != null)
					for (int i = 0; i < EVCounts.Length; i++)
						totalBytesRequired += DataStructuresBase.DataBlockHeader.GetSize() * EVCounts[i];

				if (ContinuousCounts != null)
					for (int i = 0; i < ContinuousCounts.Length; i++)
						totalBytesRequired += ContinuousCounts[i] * 2;

				return totalBytesRequired;
			}

			/// <summary>
			/// Uses 22 + 64 bytes per spike, so 500 spikes need 43000.
			/// </summary>
			public long EstimateWaveformMemoryRequirementPerChannel(int channelID)
			{
				return GetTotalSpikeCount(channelID) * (DataStructuresBase.DataBlockHeader.GetSize() + 64);
			}

			/// <summary>
			/// Timestamps only, at 22 bytes per spike.
			/// </summary>
			public long EstimateTimestampMemoryRequirementPerChannel(int channelID)
			{
				return GetTotalSpikeCount(channelID) * (DataStructuresBase.DataBlockHeader.GetSize());
			}

			public double GetVoltageRangeTwoSided() => SpikeMaxMagnitudeMV_singleSided * 2.0 / 1000;

			/// <summary>
			/// A range of 10 over 2^12 = 4096 codes with PreAmpGain 20 gives about 0.000122 per
			/// quantum.
			/// </summary>
			public double GetVoltsPerQuantum()
			{
				return GetVoltageRangeTwoSided() / Math.Pow(2, BitsPerSpikeSample) / PreAmpGain;
			}
			/// <summary>
			/// Counts of sample codes: 16 bits give 65536.
			/// </summary>
			public int GetQuantaSpikes() => 1 << BitsPerSpikeSample;
			public int GetQuantaContinuous() => 1 << BitsPerSlowSample;
		};


		/// <summary>
		/// Per-channel spike header in the order ExportSpikeChannelHeaderPLX writes it. The sort
		/// arrays are sized for 5 units.
		/// </summary>
		public class SpikeChanHeader      // one SpikeChanHeader for each spike channel
		{
			public string Name;		    // [32] name of the channel
			public string SigName;		// [32] name of the channel as it appears on the headstage
			public int ChannelID;
			public int WFRate;
			public int Sig;
			public int RefID;             // the reference channel
			public int ChannelSpecificGain;
			public int Filter;

			public int Threshold;
			public int Method;
			public int NUnitTypes;

			// Kept so that they can be rewritten unaltered.
			public short[,] PLX_Template;    // [5, 64]
			public int[] PLX_Fit;      // [5]
			public int SortWidth;
			public short[,,] PLX_Boxes;     // [5, 2, 4]
			public int SortBeg;


			public int NexUnit = -1;
			public int NumPointsWaves;
			public int NumPointsPreThreshold;

			public char[] Comment = new char[128];
			public int[] Padding = new int[11];

			public SpikeChanHeader()
			{
				const int num = PlxGlobals.PLX_MaxUnitTypesInTSCountArray;
				PLX_Template = new short[num, 64];
				PLX_Boxes = new short[num, 2, 4];
				PLX_Fit = new int[num];
			}

			/// <summary>
			/// Creates a spike channel header with default sort settings.
			/// </summary>
			public SpikeChanHeader(string name, int channelID, int channelSpecificGain, int threshold, int referenceChannelID)
			{
				const int num = PlxGlobals.PLX_MaxUnitTypesInTSCountArray;
				PLX_Template = new short[num, 64];
				PLX_Boxes = new short[num, 2, 4];
				PLX_Fit = new int[num];

				this.ChannelID = channelID;
				this.RefID = referenceChannelID;
				this.Name = name;
				this.SigName = "";
				this.ChannelSpecificGain = channelSpecificGain;
				// Method 2 and NUnitTypes 4 are the defaults set here. A channel gain of 0 becomes
				// 1, so the divisions by it elsewhere stay finite.
				this.Method = 2;
				this.Threshold = threshold;
				this.NUnitTypes = num - 1;


	            if (this.ChannelSpecificGain == 0)
	                this.ChannelSpecificGain = 1;

			}
		}


		public class ContinuousChannelHeader  // One continuous header for each slow channel
		{
			public string Name;
			public int ChannelID;
			public int AdSampleRateApproximate;  // rate for this channel
			public int ChannelSpecificGain;
			public int Enabled;
			public int PreAmpGain;
			public int SpikeChannel;
			public double ExactAdFrequency;
			public char[] Comment = new char[128];
			public int[] Padding = new int[20];

			public ContinuousChannelHeader()
			{
			}

			/// <summary>
			/// Keeps both the rounded rate and the exact one, so 1000.4 Hz gives
			/// AdSampleRateApproximate 1000.
			/// </summary>
			public ContinuousChannelHeader(string name, int channelID, double adfreq, int gain, int preampgain)
			{
				this.Name = name;
				this.ChannelID = channelID;
				this.AdSampleRateApproximate = (int)Math.Round(adfreq);
				this.ChannelSpecificGain = gain;
				this.PreAmpGain = preampgain;
	            this.ExactAdFrequency = adfreq; // exact Hz
			}
		}


		/// <summary>
		/// Name and ID of one event channel, plus a fixed-length comment for the PLX event header.
		/// </summary>
		public class EventHeader
		{
			public string Name;
			public int EventID;
			public char[] Comment = new char[128];
			public int[] Padding = new int[33];

			public EventHeader()
			{
			}

			public EventHeader(string name, int eventID)
			{
				this.Name = name;
				this.EventID = eventID;
			}

		}



		//----------------------------------------------------------------
		// written in front of each waveform and event
		public class DataBlockHeader
		{
			public DataType Type;				// block type 1 = spike_waveform, 4 = EVENT
			/// <summary>
			/// The timestamp is split: the low 32 bits go in TimeStampLower4Bytes and the rest in
			/// this field. Tick 4294967301, which is 2^32 + 5, is stored as upper 1 and lower 5.
			/// </summary>
			public ushort UpperByteOf5ByteTimestamp;
			public uint TimeStampLower4Bytes;
			public short ChannelID;               // channel number
			public short Unit;                    // sorted code
			public short NumberOfWaveforms;       // == 1 for event and continuous.
			public int NumberOfWordsInWaveform;   // 16-bit samples in waveform (= 0 for events).
			public short[] waveformData;          // Only used for queued spike data

			public DataBlockHeader() { }

			/// <summary>
			/// With isOneBased, the default, non-event channels are shifted up by one, so channel 0
			/// becomes ChannelID 1. Event IDs are kept as given.
			/// </summary>
			public DataBlockHeader(DataType type, long timeStampTicks, short zeroBasedChan, short unit, short numWaveforms, short samplesPerWaveform, bool isOneBased = true)
			{
				Type = type;
				TimeStampLower4Bytes = (uint)(timeStampTicks & 0xffffffff);
				UpperByteOf5ByteTimestamp = (ushort)(timeStampTicks >> 32);
				if (isOneBased && type != DataType.Event)
					zeroBasedChan++;


				ChannelID = zeroBasedChan;

				Unit = unit;
				NumberOfWaveforms = numWaveforms;
				NumberOfWordsInWaveform = samplesPerWaveform;
			}


			public void SetSpikeDatablockItems(short channelID, short trodalness, long timeStampTicks, short numVoltageSamples, short unit)
			{
				// Trodalness 4 and 2 select the tetrode and stereotrode types, and any other value
				// gives single-wire spikes. A sample count of zero makes a timestamp-only block
				// with no waveforms.
				Type = trodalness == 4 ? DataType.TetrodeWaveform : (trodalness == 2 ? DataType.StereotrodeWaveform : DataType.SpikeWaveform);

				ChannelID = channelID;
				NumberOfWordsInWaveform = numVoltageSamples;

				if (numVoltageSamples > 0)
					NumberOfWaveforms = 1;
				else
					NumberOfWaveforms = 0;
				TimeStampLower4Bytes = (uint)(timeStampTicks & 0xffffffff);
				UpperByteOf5ByteTimestamp = (ushort)(timeStampTicks >> 32);
				Unit = unit;
			}

			/// <summary>
			/// Joins the two parts of the timestamp, so upper 1 and lower 5 give 4294967301.
			/// </summary>
			public Int64 GetEntireTimestamp()
			{
				return ((Int64)UpperByteOf5ByteTimestamp << 32) + (Int64)TimeStampLower4Bytes;
			}

			/// <summary>
			/// Ticks over samples per second, so 20000 at 40000 gives 0.5.
			/// </summary>
			public double GetEntireTimestampSeconds(int sampleRate) => ((double)GetEntireTimestamp()) / sampleRate;

			public void SetTimestamp(long timeStampTicks)
			{
				TimeStampLower4Bytes = (uint)(timeStampTicks & 0xffffffff);
				UpperByteOf5ByteTimestamp = (ushort)(timeStampTicks >> 32);

			}

			/// <summary>
			/// Fixed per-block size used by the memory estimates in FileHeader.
			/// </summary>
			public static int GetSize() => 22;

		};


		/// <summary>
		/// Matches RichTextBox.Clear, so that method can be passed to BeginInvoke.
		/// </summary>
		public delegate void Clear();


		/// <summary>
		/// Order matters here: the CSV writers treat any value below Event as a spike type.
		/// </summary>
		public enum DataType
	    {			// data packets are either waveforms(1-3), events(4), or continuous data(5)
	        SpikeWaveform = 1,
	        StereotrodeWaveform = 2,
	        TetrodeWaveform = 3,
	        Event = 4,
	        ContinuousWaveform = 5,
		};

		/// <summary>
		/// Resave replaces Auto with PLX. NLX has an extension entry but no writer here.
		/// </summary>
		public enum FileFormats : int
		{
			PLX = 0,
			CSV = 1,
			NLX = 2,
			Auto = 999
		}


		/// <summary>
		/// Sizes of the count arrays shared by FileHeader and the PLX writers: 130 channels by 5
		/// units, and 512 event slots.
		/// </summary>
		public static class PlxGlobals
		{
			public const int MaxChansInTSCountArray = 130;
			public const int PLX_MaxUnitTypesInTSCountArray = 5;
			public const int MaxEventTypesInEVCountArray = 512;
			/// <summary>
			/// Fill character used when names and comments are padded to their fixed PLX lengths.
			/// </summary>
			public static char PadChar;
		}


		/// <summary>
		/// PreScan returns ScanUnnecessary when the data is already in memory, and Resave aborts
		/// only on Error.
		/// </summary>
		public enum ReasonForStop : int
		{
			NotStopped = 0,
			EndOfFile = 1, UserQuit = 2,  Error = 3, ScanUnnecessary = 4
		};


		public enum ScanMode :int
		{
			/// <summary>
			/// Only time stamps are stored, no waveforms.
			/// </summary>
			ScanTimestampsOnly = 0,

			/// <summary>
			/// Reads in the waveforms of a trode group.
			/// </summary>
			StoreTrodalGroup = 1,

			/// <summary>
			/// Reads in the waveforms from a single single-wire spike channel.
			/// </summary>
			StoreSingleChannelSpikes = 2,

			/// <summary>
			/// Reads in all of the data allowed by the selective load parameters.
			/// </summary>
			StoreEverythingAllowedBySelectiveLoadParameters = 3,

			/// <summary>
			/// Only load the spike channels that have no data in memory. 
			/// </summary>
			StoreUnstoredSpikeChannels = 4,
		}


		/// <summary>
		/// Keys of the sort-name tables. Unknown, ICA1 and ICA2 appear in none of them, so
		/// GetSortTypeByName cannot return them.
		/// </summary>
		public enum SortType : int
		{
			Unknown = 0,
			Cursor1A = 1,
			Cursor2A = 2,
			Cursor1B = 3,
			Cursor2B = 4,
			Cursor1C = 5,
			Cursor2C = 6,
			Cursor1D = 7,
			Cursor2D = 8,
			PCA1A = 9,
			PCA2A = 10,
			PCA1B = 11,
			PCA2B = 12,
			PCA1C = 13,
			PCA2C = 14,
			PCA1D = 15,
			PCA2D = 16,
			ICA1 = 17,
			ICA2 = 18,
			Timestamp = 19,
		}

		#endregion
	}
}
