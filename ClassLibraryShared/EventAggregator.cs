using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace ClassLibraryShared
{
    /// <summary>
    /// Hub between the file readers/writers of this library and the window that shows them. A
    /// program that shows a file subscribes to the events and sets progressBar, CheckBoxEvents and
    /// channelManager; with nothing attached the triggers do nothing.
    /// </summary>
    public static class EventAggregator
    {
        public enum UpdateType { Add, Remove, Invalidate, Revalidate, DeleteUnit, DeleteChannel }

        public enum WaveformIdentificationMethod { None, Region, Intersect }

        public enum TrodalDetectModeEnum { Auto, ForceSingle, ForceStereotrode, ForceTetrode }

        /// <summary>
        /// The spike and continuous channels chosen for saving; all are chosen until one is removed.
        /// </summary>
        public class ChannelSelection
        {
            public readonly HashSet<int> UnselectedSpikeChannels = new HashSet<int>();
            public readonly HashSet<int> UnselectedContinuousChannels = new HashSet<int>();

            public bool IsSpikeChanSelected(int channelIndex) => !UnselectedSpikeChannels.Contains(channelIndex);

            public bool IsContinuousChanSelected(int channelIndex) => !UnselectedContinuousChannels.Contains(channelIndex);
        }

        public static TrodalDetectModeEnum TrodalDetectMode = TrodalDetectModeEnum.Auto;

        /// <summary>
        /// Set when the data in memory differs from the file it was read from.
        /// </summary>
        public static bool FileChanged;

        /// <summary>
        /// One check box per event channel; events of an unchecked box are not printed.
        /// </summary>
        public static CheckBox[] CheckBoxEvents;

        public static ProgressBar progressBar;

        public static ChannelSelection channelManager = new ChannelSelection();

        /// <summary>
        /// The part of the file, in ticks, that a selective save keeps.
        /// </summary>
        public static TrackbarRange SelectedFileRegionTrackBarRange = new TrackbarRange();

        public static event Action<string> SetStatusText;
        public static event Action UpdateMemoryReport;
        public static event Action<DataStructuresBase> LoadedPlxFile;
        public static event Action<bool> EnableUndoMenuItem;
        public static event Action<bool> EnableRedoMenuItem;

        /// <summary>
        /// Fraction 0..1; may be called from a worker thread.
        /// </summary>
        public static void UpdateProgressBar(double fraction)
        {
            ProgressBar bar = progressBar;
            if (bar == null || !bar.IsHandleCreated)
                return;
            int value = (int)(Math.Max(0, Math.Min(1, fraction)) * (bar.Maximum - bar.Minimum)) + bar.Minimum;
            bar.BeginInvoke((MethodInvoker)(() => bar.Value = value));
        }

        public static void TriggerSetStatusText(string text) => SetStatusText?.Invoke(text);

        public static void TriggerUpdateMemoryReport() => UpdateMemoryReport?.Invoke();

        public static void OnLoadedPlxFile(DataStructuresBase file) => LoadedPlxFile?.Invoke(file);

        public static void SetEnableUndoMenuItem(bool enable) => EnableUndoMenuItem?.Invoke(enable);

        public static void SetEnableRedoMenuItem(bool enable) => EnableRedoMenuItem?.Invoke(enable);
    }
}
