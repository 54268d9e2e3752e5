using System;

using MiteVex.DataStructures;
using static MiteVex.DataStructures.DaqMap;

namespace MiteVex
{
    class DaqDict : System.Collections.Generic.Dictionary<string, ADBoardCollection.DeviceInfo>, System.Collections.Generic.IEnumerable<ADBoardCollection.DeviceInfo>
    {
        /// <summary>
        /// Reverse map from value object to its insertion position, used by GetIndex; adding the
        /// same object twice throws here.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<ADBoardCollection.DeviceInfo, int> indexDict = new System.Collections.Generic.Dictionary<ADBoardCollection.DeviceInfo, int>();
        /// <summary>
        /// Keys in insertion order, so itemList[i] is the key of the i-th added entry.
        /// </summary>
        readonly System.Collections.Generic.List<string> itemList = new System.Collections.Generic.List<string>();
        /// <summary>
        /// Next position to hand out; equals the number of Add calls since the last Clear.
        /// </summary>
        private int _count;

        /// <summary>
        /// Resets all three collections and the counter together, so positions restart at 0.
        /// </summary>
        public new void Clear()
        {
            base.Clear();
            indexDict.Clear();
            itemList.Clear();
            _count = 0;
        }

        /// <summary>
        /// Adding "Dev1" and then "Dev2" gives them positions 0 and 1 in both indexDict and
        /// itemList.
        /// </summary>
        public void Add(string s, ADBoardCollection.DeviceInfo adl)
        {
            base.Add(s, adl);
            indexDict.Add(adl, _count++);
            itemList.Add(s);
        }

        /// <summary>
        /// Resolves position to key through itemList, then key to value; an index outside the list
        /// throws.
        /// </summary>
        public new ADBoardCollection.DeviceInfo this[int i] //indexer to be used for numeric indexing
        {
            get
            {
                return base[itemList[i]];
            }
        }

        /// <summary>
        /// Returns null for a null or unassigned descriptor, or when no key equals the prefix of
        /// its UniqueID; "Dev1_ai0" looks up "Dev1".
        /// </summary>
        public new ADBoardCollection.DeviceInfo this[DaqBoxDescriptor d]
        {
            get
            {
                if (d == null || d.IsUnassigned()) return null;
                string s = GetPrefix(d.UniqueID);
                if (TryGetValue(s, out ADBoardCollection.DeviceInfo value))
                {
                    return value;
                }

                return null;
            }
        }

        /// <summary>
        /// Returns -1 for an object that was never added.
        /// </summary>
        public int GetIndex(ADBoardCollection.DeviceInfo devInfoObject)
        {
            if (indexDict.TryGetValue(devInfoObject, out int index))
            {
                return index;
            }
            
            return -1;
        }

        /// <summary>
        /// Returns the text before the first underscore, or the whole string when there is none:
        /// "Dev1_ai0" gives "Dev1".
        /// </summary>
        public static string GetPrefix(string s)
        {
            string[] split = s.Split('_');

            if (split.Length == 0) return string.Empty;
            return split[0];
        }

        /// <summary>
        /// Yields values in insertion order through the numeric indexer, not in the base
        /// dictionary's order.
        /// </summary>
        public new System.Collections.Generic.IEnumerator<ADBoardCollection.DeviceInfo> GetEnumerator()
        {
            return new DEnumerator(this);
        }
        class DEnumerator : System.Collections.Generic.IEnumerator<ADBoardCollection.DeviceInfo>
        {
            readonly DaqDict parent;
            /// <summary>
            /// Starts before the first item; MoveNext increments before checking, so its first call
            /// lands on 0.
            /// </summary>
            int position = -1;

            public DEnumerator(DaqDict _d)
            {
                parent = _d;
            }

            bool System.Collections.IEnumerator.MoveNext()
            {
                position++;
                // Reads the parent's Count on every call rather than a snapshot.
                return (position < parent.Count);
            }
            void System.Collections.IEnumerator.Reset()
            {
                position = -1;
            }
            ADBoardCollection.DeviceInfo System.Collections.Generic.IEnumerator<ADBoardCollection.DeviceInfo>.Current
            {
                get
                {
                    return parent[position];
                }
            }
            object System.Collections.IEnumerator.Current
            {
                get
                {
                    return parent[position];
                }
            }

            // IDisposable
            private bool disposedValue = false;

            /// <summary>
            /// Only sets the flag; the enumerator holds nothing to release.
            /// </summary>
            protected virtual void Dispose(bool disposing)
            {
                if (!disposedValue)
                {
                    disposedValue = true;
                }
            }

            #region IDisposable Support
            void System.IDisposable.Dispose()
            {
                Dispose(true);
            }
            #endregion
        }
    }

    internal class DAQ_NI_placeholder : ADBoard
    {
        public DAQ_NI_placeholder(EphysRawData rawData, ADBoardCollection.DeviceInfo devInfo, int deviceInstance, int startEphysBoxIndex, bool bankMode): base(devInfo, rawData, deviceInstance, startEphysBoxIndex, false, bankMode)
        {
            SetVoltageRangeAll(20);
        }

        public class DeviceInfoNIplaceholder : ADBoardCollection.DeviceInfo
        {
            public bool haveDriver;
            public const string NOT_INSTALLED_ID = "NI placeholder";
            public DeviceInfoNIplaceholder(bool _haveDriver = false) : base("National Instruments DAQ board", _haveDriver ? "No NI-DAQ devices found on this machine" : "NI-DAQ drivers not installed - please download from NI.com", "", false)
            {
                HardwareSelectableReference = true;
                haveDriver = _haveDriver;
            }
            public override string DeviceIdentifier
            {
                get { return haveDriver ? "niDev" : NOT_INSTALLED_ID; }
            }

            public override bool AllowAutoRetry
            {
                get { return false; }
            }
        }

        /// <summary>
        /// Adds one description with haveDriver false under the fixed key; a second call on the
        /// same dictionary throws on the duplicate key.
        /// </summary>
        public static void AppendBoardInfo(ref DaqDict availableDevices)
        {
            ADBoardCollection.DeviceInfo devInfo = new DeviceInfoNIplaceholder(false);
            availableDevices.Add(DeviceInfoNIplaceholder.NOT_INSTALLED_ID, devInfo);
        }

        /// <summary>
        /// Shows a non-blocking warning and reports failure, so callers treat the board as
        /// unconnected.
        /// </summary>
        public override bool ConnectDAQ()
        {
            Program.ModelessWarnings("NI-DAQ drivers are not installed. Please download and install them by going to http://www.ni.com/downloads/ni-drivers/ and searching for \"NI-DAQmx\"");

            return false;
        }

        // Never connected (ConnectDAQ always fails), so there is no hardware count and no data.
        public override long GetEstimatedHardwareSamplesSinceLastConnection(int deviceSubunit) { return -1; }
        public override int GetData(int deviceSubunit) { return 0; }
        public override bool DemuxAndFilterData(int numRawSamples, ChannelRange channelList, long bufferStartTimeVirtualTicks) { return false; }
    }
}
