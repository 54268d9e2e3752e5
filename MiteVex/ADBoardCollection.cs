/*
 * Routes per-box requests to the board that owns the box, and runs operations across every entry
 * of the event aggregator's board list. Box-level calls look up the owning board through the DAQ
 * manager and do nothing when no board owns the box. List-wide calls skip null entries. The
 * constructor subscribes to the stimulation-type event, registers the instance with the aggregator
 * and configures the DAQ manager, and CloseAllBoards tears this down in a fixed order at shutdown.
 * A nested abstract DeviceInfo class holds the capabilities each device type reports, plus values
 * derived from them such as bank counts.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace MiteVex
{
    /// <summary>
    /// A collection of ADBoard objects, with calls that are forwarded to the board owning a given box.
    /// </summary>
    class ADBoardCollection
    {
        private double PERIOD_MS = 50; // 50ms by default.

        private bool requestParallelPortThreadExit; // Flag to control atExit queue worker
        private bool EXTERNAL_SYNC;

        #region constructor and destructor

        /// <summary>
        /// SetStimulationType is a static event, so the subscription keeps this instance reachable
        /// until CloseAllBoards removes the handler. Configure runs only after the instance has
        /// been stored as BoardObjectRef.
        /// </summary>
        public ADBoardCollection()
        {
            EventAggregatorPhys.SetStimulationType += EventAggregatorPhys_SetStimulationType;
            EventAggregatorPhys.BoardObjectRef = this;

            EventAggregatorPhys.daqManager.Configure();
        }

        #endregion constructor and destructor

        #region loading parameters from XML functions

        /// <summary>
        /// All per-box forwarders follow this pattern: the call is dropped silently when no board
        /// owns the box, so callers get no sign that nothing happened.
        /// </summary>
        public void AssignSoftwareReferenceSpike(int boxIndex, int virtualChannel, int channelRef)
        {
            ADBoard ad = EventAggregatorPhys.daqManager.GetBoardFromBoxIndex(boxIndex);
            if (ad != null)
            {
                ad.AssignSoftwareReferenceSpike(boxIndex, virtualChannel, channelRef);
            }
        }

        public void AssignSoftwareReferenceEEG(int boxIndex, int virtualChannel, int channelRef)
        {
            ADBoard ad = EventAggregatorPhys.daqManager.GetBoardFromBoxIndex(boxIndex);
            if (ad != null)
            {
                ad.AssignSoftwareReferenceEEG(boxIndex, virtualChannel, channelRef);
            }
        }

        #endregion loading parameters from XML functions

        #region Boards, Boxes, Memberships user interface handlers

        /// <summary>
        /// Return after requested threads have all exited, subject to a safetimeout
        /// </summary>

        public void CloseAllBoards()
        {
            // Audio is set Off before the disconnect requests. IsAnyInputOrOutputRunning also
            // counts a running audio monitor, so WaitDaqStop below waits on it too.
            EventAggregatorPhys.TriggerSetAudio(EventAggregatorPhys.AudioEnabledState.Off, -1, -1, -1);

            requestParallelPortThreadExit = true;
            // This pass only requests a disconnect. Boards are closed in a second pass after the
            // wait, so closing does not begin while their workers may still be running.
            foreach (ADBoard b in EventAggregatorPhys.boardList)
            {
                if (b != null)
                {
                    b.RequestDisconnectAnalogInputOutput();
                }
            }
            // Waits at most about 2.5 s. Shutdown continues either way, because WaitDaqStop does
            // not report whether the boards actually stopped.
            WaitDaqStop(2500);

            foreach (ADBoard b in EventAggregatorPhys.boardList)
            {
                if (b != null)
                {
                    b.CloseBoard();
                }
            }

            // The configuration is saved before the channel manager is cleaned up, closed and set
            // to null. After this method the DAQ manager has no channel manager.
            SaveEphysConfigurationToPersistentConfigFileAndSuppressErrorMessages();
            EventAggregatorPhys.daqManager.channelManager.CleanUp();
            EventAggregatorPhys.daqManager.channelManager.Close();
            EventAggregatorPhys.daqManager.channelManager = null;

            // Removing the handler last releases the static event's reference to this instance.
            EventAggregatorPhys.SetStimulationType -= EventAggregatorPhys_SetStimulationType;
        }

        /// <summary>
        /// Polls every 50 ms and pumps the UI message loop between polls, so the form keeps
        /// responding while workers finish. With a limit of 2500 it gives up after 50 sleeps. A
        /// zero or negative limit still allows one 50 ms sleep when something is running. It
        /// returns nothing, so a clean stop and a timeout look the same to the caller.
        /// </summary>
        public void WaitDaqStop(int timeLimitMs)
        {
            int waitMs = 0;

            while (IsAnyInputOrOutputRunning())  // Spin until all of the various queue workers have exited
            {
                Application.DoEvents();
                Thread.Sleep(50);
                waitMs += 50;
                if (waitMs >= timeLimitMs)
                {
                    break;
                }
            }
        }

        /// <summary>
        /// Sets all boards "request disconnect" flag
        /// </summary>
        public void RequestDisconnectAllAnalog()
        {
            // Only sets each board's request and does not wait. Pair it with WaitDaqStop when the
            // boards must be idle afterwards.
            foreach (ADBoard b in EventAggregatorPhys.boardList)
            {
                if (b != null)
                {
                    b.RequestDisconnectAnalogInputOutput();
                }
            }
        }

        /// <summary>
        /// Each status check returns true at the first non-null board that matches, and false for
        /// an empty list.
        /// </summary>
        public bool IsAnyInputRunning()
        {
            foreach (ADBoard b in EventAggregatorPhys.boardList)
            {
                if (b != null && b.IsInputConnected)
                {
                    return true;
                }
            }
            return false;
        }

        public bool IsAnyInputPending()
        {
            foreach (ADBoard b in EventAggregatorPhys.boardList)
            {
                if (b != null && b.IsConnectionPending)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// This is not the inverse of IsAnyInputRunning: with one board connected and another idle,
        /// both methods return true. A board counts as stopped only when it is neither connected
        /// nor pending.
        /// </summary>
        public bool IsAnyInputStopped()
        {
            foreach (ADBoard b in EventAggregatorPhys.boardList)
            {
                if (b != null && !b.IsConnectionPending && !b.IsInputConnected)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// This is the broadest check and the one WaitDaqStop polls: output connections and a
        /// running audio monitor count as activity alongside input.
        /// </summary>
        public bool IsAnyInputOrOutputRunning()
        {
            foreach (ADBoard b in EventAggregatorPhys.boardList)
            {
                if (b != null)
                {
                    if (b.IsInputOrOutputConnected || b.IsAudioMonitorRunning)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        #endregion Boards, Boxes, Memberships user interface handlers

        #region Disk files and save settings

        /// <summary>  Writes the channel configuration to the persistent config file, except on first run </summary>
        public void SaveEphysConfigurationToPersistentConfigFileAndSuppressErrorMessages()
        {
            if (Preferences.FirstRun)
            {
                return;
            }
            EventAggregatorPhys.daqManager.ChannelConfig.WriteChannelConfigXml(Preferences.GetPersistentEphysConfigFile, false);
        }

        #endregion Disk files and save settings

        /// <summary>
        /// This method does not check whether a board is already connected before asking it to
        /// connect.
        /// </summary>
        public void StartAllAcquisition()
        {
            foreach (ADBoard b in EventAggregatorPhys.boardList)
            {
                if (b != null)
                {
                    b.ConnectDaqPersistent();
                }
            }
        }

        public void StartTestWaveformImmediately(EventAggregatorPhys.TestWaveform waveType,
            int ephysBoxIndex, bool inverted, double msDuration = -1, double volume = 1)
        {
            ADBoard ad = EventAggregatorPhys.daqManager.GetBoardFromBoxIndex(ephysBoxIndex);
            if (ad != null)
            {
                ad.StartTestWaveformImmediately(waveType, ephysBoxIndex, inverted, msDuration, volume);
            }
        }

        #region EventAggregator related functions

        /// <summary>
        /// Session, DayPaste and NoChange leave the exit flag unchanged. ManualTrigger and every
        /// other type set it. The latency argument is not used.
        /// </summary>
        protected void EventAggregatorPhys_SetStimulationType(
                        EventAggregatorPhys.RasterEventTypeEnum stimType, double latency)
        {
            switch (stimType)
            {
                case EventAggregatorPhys.RasterEventTypeEnum.ManualTrigger:
                    requestParallelPortThreadExit = true;
                    break;

                case EventAggregatorPhys.RasterEventTypeEnum.Session:
                case EventAggregatorPhys.RasterEventTypeEnum.DayPaste:
                case EventAggregatorPhys.RasterEventTypeEnum.NoChange:
                    break;

                default:
                    requestParallelPortThreadExit = true;
                    break;
            }
        }

        public void AssignChannelAsCrosspointReference(int boxIndex, int virtualChannel, DataStructures.ReferenceID refID)
        {
            ADBoard ad = EventAggregatorPhys.daqManager.GetBoardFromBoxIndex(boxIndex);
            if (ad != null)
            {
                ad.AssignChannelAsHardwareReference(boxIndex, virtualChannel, refID);
            }
        }

        /// <summary>
        /// Reports powered up unless the board's type is exactly DAQ_NI. An unowned box, any other
        /// board type, or a class derived from DAQ_NI yields true without a query. Only an exact
        /// DAQ_NI board is asked for its preamplifier status.
        /// </summary>
        public bool IsPreamplifierPoweredUp(int boxIndex)
        {
            ADBoard ad = EventAggregatorPhys.daqManager.GetBoardFromBoxIndex(boxIndex);
            return ((ad == null) ||
                (ad.GetType() != typeof(DAQ_NI)) ||
                ((DAQ_NI)ad).GetPreamplifierStatus(boxIndex).IsPoweredUp);
        }

        public void ResetAllHardwareReferences(int boxIndex)
        {
            ADBoard ad = EventAggregatorPhys.daqManager.GetBoardFromBoxIndex(boxIndex);
            if (ad != null)
            {
                ad.ResetAllHardwareReferences(boxIndex);
            }
        }

        public void SetAllChannelsToReferenceID(DataStructures.VirtualUnitInfo vui, DataStructures.ReferenceID refID)
        {
            ADBoard ad = EventAggregatorPhys.daqManager.GetBoardFromBoxIndex(vui.BoxIndex);
            if (ad != null)
            {
                ad.SetAllChannelsToReferenceID(vui, refID);
            }
        }

        /// <summary>
        /// Unlike the per-box calls, this writes references through every non-null board, and each
        /// board handles all of its own boxes.
        /// </summary>
        public void WriteReferenceAllBoxes()
        {
            foreach (ADBoard ad in EventAggregatorPhys.boardList)
            {
                if (ad != null)
                {
                    ad.WriteHardwareReferenceAllBoxesInBoard();
                }
            }
        }
        #endregion EventAggregator related functions



        #region DAQ device enumeration support, and Generic Device Info base class

        /// <summary>
        /// Base for per-device capability records. Counts and flags are filled in by derived
        /// classes through protected setters. The description, subtype and Enabled come only from
        /// the constructor.
        /// </summary>
        public abstract class DeviceInfo
        {
            /// <summary>
            /// Display in grid view, short menu items, etc
            /// </summary>

            public string DeviceShortName { get; protected set; }

            /// <summary>
            /// With short name "A" and subtype "B" this gives "A, B". An empty subtype gives "A"
            /// alone, and the constructor already turns a null subtype into an empty string.
            /// </summary>
            public string DeviceShortNameWithSubType
            {
                get
                {
                    if (DevSubTypeName == null || DevSubTypeName.Length == 0)
                    {
                        return DeviceShortName;
                    }

                    return DeviceShortName + ", " + DevSubTypeName;
                }
            }

            public readonly string DeviceDescription;

            public abstract string DeviceIdentifier { get; }

            public readonly string DevSubTypeName;

            public bool AllowMultipleInstances { get; protected set; }

            public abstract bool AllowAutoRetry { get; }

            public double HardwareDelayRawSamples;

            public int NumMaxAvailableAnalogInputChannels { get; protected set; }

            public int NumAvailableAnalogOutputChannels { get; protected set; }

            public int NumAvailableDigitalChannels { get; protected set; }

            public bool Enabled { get; private set; }

            /// <summary>
            /// Shifts 1 left by SaveFileOvervoltageBits: the default of 0 bits gives 1, and 3 bits
            /// gives 8.
            /// </summary>
            public int SaveFileOvervoltageRatio
                => 1 << SaveFileOvervoltageBits;

            public int SaveFileOvervoltageBits { get; protected set; }

            public int ResolutionBits { get; protected set; } = 16;

            /// <summary>
            /// The base getter always returns 1 and the setter discards its value. A derived class
            /// must override both for a stored gain to take effect.
            /// </summary>
            public virtual double DefaultPreampGain
            {
                get
                {
                    return 1;
                }
                set
                {
                }
            }

            public double GuessSampleRate { get; protected set; } = 10000;

            public bool AdjustSkewDuringCallback { get; protected set; } = true;

            public bool HardwareSelectableReference { get; protected set; }

            public string ExtraInfo { get; protected set; }

            public DeviceInfo(
                string deviceCategory,
                string description,
                string deviceSubTypeString,
                bool enabled
                )
            {
                DeviceShortName = deviceCategory;
                DeviceDescription = description;

                if (deviceSubTypeString == null)
                {
                    DevSubTypeName = "";
                }
                else
                {
                    DevSubTypeName = deviceSubTypeString;
                }
                Enabled = enabled;
            }

            /// <summary>
            /// ExtraInfo is appended last. A null ExtraInfo adds nothing, because string
            /// concatenation treats null as empty.
            /// </summary>
            public string GetInfo()
            {
                return "Device category       \t: " + DeviceShortName + "\r\n"
                + "Device description    \t: " + DeviceDescription + "\r\n"
                + "Device subtype        \t: " + DevSubTypeName + "\r\n\r\n"

                + "Input channels        \t: " + NumMaxAvailableAnalogInputChannels + "\r\n"
                + "Output channels       \t: " + NumAvailableAnalogOutputChannels + "\r\n"
                + "A/D bits              \t: " + ResolutionBits + "\r\n\r\n"

                + ExtraInfo;
            }

            /// <summary>
            /// These type checks compare exact runtime types, so a class derived from the named
            /// type does not match.
            /// </summary>
            public bool IsJaga()
            {
                return GetType() == typeof(DAQ_JAGA.DeviceInfoJingaHi);
            }

            public bool IsSimulated()
            {
                return GetType() == typeof(DAQ_Simulated.DeviceInfoSimulated);
            }

            /// <summary>
            /// Overridden by hardware that limits how many channels a single bank can hold
            /// </summary>
            public virtual int MaxChannelsPerBank
                => NumMaxAvailableAnalogInputChannels;

            /// <summary>
            /// Uses integer division: 64 inputs at 16 per bank give 4 banks, and 40 at 16 give 2.
            /// The zero check returns 0 before dividing. With the base MaxChannelsPerBank the
            /// result is 1.
            /// </summary>
            public int BanksPerDevice
            {
                get
                {
                    if (NumMaxAvailableAnalogInputChannels == 0)
                    {
                        return 0;
                    }
                    return NumMaxAvailableAnalogInputChannels / MaxChannelsPerBank;
                }
            }

            public bool IsNiDAQ()
                => (GetType() == typeof(DAQ_NI.DeviceInfoNI)) ||
                    (GetType() == typeof(DAQ_NI_placeholder.DeviceInfoNIplaceholder));

            public bool IsNiDAQ_Placeholder()
                => GetType() == typeof(DAQ_NI_placeholder.DeviceInfoNIplaceholder);

            /// <summary>
            /// Appends one more simulated device when the first entry is simulated. A null or empty
            /// list is left as is, and only the first entry is examined.
            /// </summary>
            public static void CreateNew(
                            List < ADBoardCollection.DeviceInfo > availableDeviceInstances)
            {
                if (availableDeviceInstances == null ||
                    availableDeviceInstances.Count == 0)
                {
                    return;
                }

                if (availableDeviceInstances[0].IsSimulated())
                {
                    availableDeviceInstances.Add(new DAQ_Simulated.DeviceInfoSimulated());
                }
            }
        }

        #endregion DAQ device enumeration support, and Generic Device Info base class
    }
}
