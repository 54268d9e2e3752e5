using ClassLibraryShared;
using System;
using static ClassLibraryShared.DataStructuresBase;

namespace MiteVex.DataStructures
{
	public class DaqMap {
		public const string INITIALIZATION_CHECK_STRING = "xxx";
		public const string UNASSIGNED_STRING = "unassigned";
		public DaqBoxDescriptor[] DaqBoxDescriptorArray;
		public FileFormats saveFileFormat;

		/// <summary>
		/// This should return -1 immediately if the map is not initialized at the specified boxIndex
		/// Maps tab indexes to DAQ indexes. INVARIANT: tab indexes always prioritize initialized DAQ indexes
		/// </summary>
		/// <param name="boxIndex">Index of device in map</param>
		/// <returns></returns>
		public int GetEphysTabIndexFromBoxIndex(int boxIndex) {
			// Counts only slots holding a device with a non-empty UniqueID, so tabs are numbered
			// densely over those slots. Example: slots [A, empty, B] give A tab 0 and B tab 1, and
			// slot 1 returns -1.
			int tabIndex = 0;
			for (int i = 0; i < DaqBoxDescriptorArray.Length; i++) {
				if (DaqBoxDescriptorArray[i] == null ||
					 DaqBoxDescriptorArray[i].UniqueID == "") {
					if (boxIndex == i) {
						// An empty or null slot has no tab, even though it still occupies a box
						// index.
						return -1;
					}
					continue;
				}
				if (boxIndex == i) {
					return tabIndex;
				}
				tabIndex++;
			}
			return -1;
		}

		/// <summary>
		/// Inverse of GetEphysTabIndexFromBoxIndex; both must skip the same slots or tab and box
		/// numbering drift apart.
		/// </summary>
		public int GetBoxIndexFromEphysTabIndex(int tabIndex) {
			int tabIdx = 0;
			for (int i = 0; i < DaqBoxDescriptorArray.Length; i++) {
				if (DaqBoxDescriptorArray[i] == null ||
					 DaqBoxDescriptorArray[i].UniqueID == "") {
					continue;
				}
				if (tabIdx == tabIndex) {
					return i;
				}
				tabIdx++;
			}
			return -1;
		}


		public DaqMap() { }

		public DaqMap(int numBoxes) {
			Clear(numBoxes);
		}

		/// <summary>
		/// Get a DAQ Descriptor from its box's index. For example,
		/// m_samples[0] does not necessarily correspond to boxIndex 0
		/// if NeuroPhys isn't running all initialized DAQ boxes.
		/// </summary>
		/// <param name="boxIndex"></param>
		/// <returns></returns>
		public DaqBoxDescriptor GetDeviceFromBoxIndex(int boxIndex) {
			// Out-of-range or unset arrays yield a fresh empty station instead of throwing.
			// Negative indexes are not checked, and a null slot is returned as null.
			if (DaqBoxDescriptorArray == null || boxIndex >= DaqBoxDescriptorArray.Length) {
				return DaqBoxDescriptor.GetEmptyStation();
			}
			return DaqBoxDescriptorArray[boxIndex];
		}

		public void SetDevice(int boxIndex, int numChannels, string uniqueID, int _internalID = -1) {
			DaqBoxDescriptorArray[boxIndex] = new DaqBoxDescriptor(numChannels, uniqueID, _internalID);
		}

		public void SetDevice(int boxIndex, int bank, int numChannels, bool bankMode, string uniqueID, int _internalID = -1) {
			DaqBoxDescriptorArray[boxIndex] = new DaqBoxDescriptor(bank, numChannels, bankMode, uniqueID, _internalID);
		}

		public void SetDevice(int boxIndex, DaqBoxDescriptor dd) {
			if (dd == null) {
				DaqBoxDescriptorArray[boxIndex] = DaqBoxDescriptor.GetEmptyStation();
				return;
			}
			// Stores a copy so later edits to the caller's descriptor do not change the map.
			DaqBoxDescriptorArray[boxIndex] = new DaqBoxDescriptor(dd);
		}

		/// <summary>
		/// Every slot starts null; callers treat null as an empty slot.
		/// </summary>
		public void Clear(int numBoxes) {
			DaqBoxDescriptorArray = new DaqBoxDescriptor[numBoxes];
		}

		public void Resize(int numBoxes) {
			if (numBoxes == DaqBoxDescriptorArray.Length) {
				return;
			}
			// Growing adds null slots; shrinking drops the highest box indexes.
			Array.Resize(ref DaqBoxDescriptorArray, numBoxes);
		}

		/// <summary>
		/// returns number of devices in use in map
		/// </summary>
		/// <returns></returns>
		public int CountDevicesInUse() {
			int cnt = 0;
			foreach (DaqBoxDescriptor daqBox in DaqBoxDescriptorArray) {
				// Uses IsUnassigned, which also counts "unassigned" as empty, while the tab
				// mapping treats only null and "" as empty; a slot holding "unassigned" therefore
				// gets a tab but is not counted here.
				if (daqBox == null || daqBox.IsUnassigned()) {
					continue;
				}
				cnt++;
			}
			return cnt;
		}

		#region Nested Types

		public class DaqBoxDescriptor {
			public int DeviceIndex;
			/// <summary>
			/// Stays at the check string only if no constructor assigns it; every shown constructor
			/// overwrites it.
			/// </summary>
			public string UniqueID = INITIALIZATION_CHECK_STRING; //some number of unknown length that identifies hardware  eg. 0,1,2,...(FSUSB62 uses zero indexing), but can also be serial numbers (CAMBox), or device attributes (FSUSB62 SN's are defeatured).
			private int _numChannels;
			public int NumChannels {
				get { return _numChannels; }
				set { _numChannels = value; }
			}

			public int Bank;
			public double PreampGain = -1.0;
			public bool BankMode;
			private int deviceInstanceIndex;

			public int GetDeviceInstanceIndex() { return deviceInstanceIndex; }

			public void SetDeviceInstanceIndex(int id) { deviceInstanceIndex = id; }

			public bool IsUnassigned() {
				return (UniqueID == null || UniqueID == "" || UniqueID == UNASSIGNED_STRING);
			}

			public DaqBoxDescriptor() {
				Bank = 0;
				UniqueID = UNASSIGNED_STRING;
				deviceInstanceIndex = -1;
				DeviceIndex = -1;
			}

			/// <summary>
			/// The empty UniqueID makes this slot skipped by the tab mapping and makes IsSame fall
			/// back to DeviceIndex.
			/// </summary>
			public static DaqBoxDescriptor GetEmptyStation() {
				return new DaqBoxDescriptor(0, "", -1);
			}

			public DaqBoxDescriptor(int numChannelsAtAssignment, string uniqueID, int _internalDeviceIndex = -1) {
				NumChannels = numChannelsAtAssignment;
				Bank = 0;

				BankMode = false;
				UniqueID = uniqueID;
				this.deviceInstanceIndex = _internalDeviceIndex;

				// DeviceIndex is forced to -1 only for a negative internal index; otherwise it
				// keeps its default of 0.
				if (_internalDeviceIndex < 0) {
					DeviceIndex = -1;
				}
			}

			public DaqBoxDescriptor(int bank, int numChannelsAtAssignment, bool bankMode, string uniqueID, int _internalID = -1) {
				NumChannels = numChannelsAtAssignment;
				Bank = bank;
				BankMode = bankMode;
				UniqueID = uniqueID;
				this.deviceInstanceIndex = _internalID;
			}

			/// <summary>
			/// PreampGain is copied here but never set by the other constructors, which leave it at
			/// -1.0.
			/// </summary>
			public DaqBoxDescriptor(DaqBoxDescriptor dd) {
				this.DeviceIndex = dd.DeviceIndex;
				this.Bank = dd.Bank;
				this.NumChannels = dd.NumChannels;
				this.BankMode = dd.BankMode;
				this.UniqueID = dd.UniqueID;
				this.deviceInstanceIndex = dd.deviceInstanceIndex;
				this.PreampGain = dd.PreampGain;
			}

			/// <summary>
			/// When either UniqueID is empty, identity falls back to DeviceIndex, so two empty
			/// stations with equal DeviceIndex compare as the same. Null arguments throw.
			/// </summary>
			public static bool IsSame(DaqBoxDescriptor dd1, DaqBoxDescriptor dd2) {
				if ((dd1.UniqueID == "") || (dd2.UniqueID == "")) {
					return dd1.DeviceIndex == dd2.DeviceIndex;
				}
				return dd1.UniqueID == dd2.UniqueID;
			}
		}
		#endregion
	}
}
