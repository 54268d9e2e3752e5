using System.Drawing;

namespace MiteVex {
    /// <summary>
    /// Limits here size arrays and loops elsewhere, so raising one can grow memory for every
    /// station.
    /// </summary>
    internal static class Constants {
        public const int PROCESS_NUMBER_NEUROPHYS = 0;
        public const int PROCESS_NUMBER_PYTHON_VIDEO = 1;

        public const string NO_SESSION_RUNNING_STRING = "--- No session ongoing ---";
        public const string LOCAL_SESSION_RUNNING_STRING = "*** Recording session ongoing ***";
        public const string REMOTE_SESSION_RUNNING_STRING = "Remotely controlled (Med-PC)";

        public const int MAX_STATIONS = 64;

        public const int MAX_TRODALNESS = 8;

        public const string STATION_NAME_PREFIX = "Station ";
        public const string STATION_NAME_PREFIX_LOWER_CASE = "station";

        public const int SPIKE_UPDATE_INTERVAL_MS = 2;

        public const int EDITOR_UPDATE_INTERVAL_MS = 5;

        public const int STATUS_TEXT_UPDATE_INTERVAL_MS = 500;
        public const int DAQ_STATUS_UPDATE_INTERVAL_MS = 100;

        public const int INTERVAL_SLOW_GRAPHICS_MS = 500; //How frequently to update graphics in slower mode (transport must be off)
        public const int INTERVAL_SLOW_GRAPHICS_FLOATING_WINDOWS_MS = 2500; // Additional throttling for floating windows when recording

        public const double ANTIDROMIC_BUFFER_MILLISECONDS = 1.0;

        /// <summary>
        /// Evaluated on every read, so a change to the USV mode preference takes effect at the next
        /// buffer allocation without a restart; callers that cache the value keep the old length.
        /// </summary>
        public static double BUFFER_MILLISECONDS { get { return Preferences.Get(Preferences.PreferenceBoolean.USVmode) ? 5 : 50; } } //Shorter buffers for USV mode

        /// <summary>
        /// At this rate a 5 ms buffer holds 625 samples, while 50 ms at 44100 Hz holds 2205.
        /// </summary>
        public const double USV_TARGET_SAMPLE_RATE = 125000.0;
        public const int DEFAULT_DIAGNOSTIC_BUFFER_SIZE = 100000;

        public const double LFP_PLOT_MAX_DURATION_SECONDS = 25.0;

        public const int DIGITAL_IO_SAMPLE_RATE = 100000;
        public const int MAXFILTERORDER = 4;
        public const int PRE_THRESHOLD = 2;
        public const int MAX_DAQ_DEVICE_TYPES = 16;
        public const int MAX_CHANNELS_PER_STATION = 256;
        public const int MAX_CHANNELS_PER_DAQ_DEVICE = 256;
        /// <summary>
        /// At 10000 ticks per second one tick is 0.1 ms, so a 2 ms spike interval spans 20 ticks.
        /// </summary>
        public const int DEFAULT_TICK_RATE = 10000; // Ticks per second
        public const int MAX_ECHELON_UNITS = 4;
        public const int MAX_PLOT_SPIKES = 150; //Max number of spikes to display per waveplot
        public const int MAX_SORT_POINTS = 10000; //Max number of spikes to be used for autoclustering

        public const int DEMO_VIRTUAL_DEVICE_SAMPLE_RATE = 44100; //Audio card's sample rate

        public const int SLICE_GAP_WARNING_MILLISECONDS = 20;

        public const int VIDEO_TRACKING_TARGET_FRAME_RATE = 30;

        public const int CPU_LAG_THRESOLD_MILLISECONDS = 100;

        /// <summary>
        /// Static and shared by every caller, so it must not be disposed by any one form.
        /// </summary>
        public static Font ConstantWidthFont = new Font("Courier New", 8f, FontStyle.Regular);
    }

}
