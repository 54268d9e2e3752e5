/*
 * Stores the program's user preferences in the current user's registry hive and keeps an in-memory
 * copy of each one for fast reads. Init opens or creates the suite key under Software and the
 * program subkey beneath it, then loads every entry of the boolean, integer and string tables into
 * its CachedValue. Init must run before any other member touches the registry handles. Get reads
 * the cache, while Set writes the registry and updates the cache unless the entry is flagged
 * ChangeAfterRelaunch. A second part handles program-specific values such as box counts, tick
 * period and configuration file paths. It also installs an integration header into a detected
 * MedPC folder and its user.pas.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Win32;
using System.IO;

namespace MiteVex
{
    /// <summary>
    /// Every member is static, so the registry handles and cached values exist as one shared copy
    /// for the whole process, filled once by Init.
    /// </summary>
    static class Preferences
    {
        /// <summary>
        /// Keys into PreferenceBooleanDictionary. Members without an entry there, such as
        /// DebugGraphics, PrunePlots or USVmode, have no registry value, and Get returns false for
        /// them.
        /// </summary>
        public enum PreferenceBoolean
        {
            AllowSpikePlotResizing,
            AllowExcludedChanRef,
            AutomaticallyStartEphys,
            AutomaticallySetGains,
            DiscardTopBitsForLFP,
            DebugGraphics,
            PrunePlots,
            RejectClippedSpikes,
            ShowUsbWarnings,
            UseUltraPreciseDaqTiming,
            VerboseDiagnosticMode,
            ActivateJagaPennyDebuggingMessages,
            UsePort55002,
            ResetLfpFilterSettingsUponLaunch,
            EnableMSN_Interpreter,
            AllowEnhancedCode,
            CaseSensitiveVariables,
            LevelNotToggle,
            ShowClassicMedPCGrid,
            AutodetectAmpPoweredOn,
            GetNumBoxesFromMedPC,
            SuppressDaqProcessing,
            UseThresholdInAllFilteredMode,
            USVmode,
            ZeroOutReferences,
            AutoReconnect,
            Oversample
        }

        /// <summary>
        /// Keys into PreferenceIntegerDictionary. DefaultFileFormat has no entry there, so Get and
        /// GetPending return 0 for it, while HasFlag and SetAndCache index the dictionary directly
        /// and need an entry.
        /// </summary>
        public enum PreferenceInteger
        {
            /// <summary>
            /// The dictionary entry is flagged AllowNegativeValues and DisplayAsTenths, so the
            /// stored default of -25 is shown as -2.5 standard deviations.
            /// </summary>
            AutoThresholdStandardDeviationsTimeTen,
            AntidromicMaxExcessLatencyDetectionMicroseconds,
            AntidromicDescendingIncrementMicroseconds,
            AntidromicPairedPulseIntervalMilliseconds,
            AntidromicPulseDurationMicroseconds,
            DurationSpikeMicroseconds,
            DurationPreSpikeMicroseconds,
            SimulatedBoardChannelCount,
            SampleRateTargetSpikes,
            SampleRateTargetLFP,
            IntervalSpikeErase,
            IntervalLFPUpdate,
            IntervalScreenUpdateMilliseconds,
            StartupConfigSource,
            DAQoffsetMilliseconds,
            DiagnosticType,
            AntidromicPulseIntervalMilliseconds,
            DAQdiagnosticBufferSize,
            DefaultExperimentType,
            DefaultFileFormat,
            SkewCalculateMilliseconds,
            MainsLineFrequency
        }

        /// <summary>
        /// The values line up with the integers stored for MainsLineFrequency: 0 is US60Hz and 1 is
        /// EUR50Hz. PeriodicNoiseMilliseconds casts the stored integer directly to this enum.
        /// </summary>
        public enum LineFrequency
        {
            US60Hz, EUR50Hz
        }

        /// <summary>
        /// Keys into PreferenceStringDictionary. Get(PreferenceString) returns null for a member
        /// without an entry, and Set(PreferenceString) ignores such a member.
        /// </summary>
        public enum PreferenceString
        {
            StartupConfigFile,
            SessionTextDataFolder,
            EphysDataFolder,
            RawNativeDataFolder,
            TestWaveformFilename
        }

        /// <summary>
        /// Settings live under HKCU\Software\BraravexLLC. This program's own values are in its
        /// NeuroPhys subkey.
        /// </summary>
        public const string SuiteName = "BraravexLLC";
        /// <summary>
        /// The same folder name is appended literally to the Documents path in the string defaults
        /// and in CreateDefaultDataFolder, so changing it here alone does not change those paths.
        /// </summary>
        public const string DefaultDataFolder = "NeuroPhysData";
        /// <summary>
        /// Name of the program's registry subkey beneath the suite key; DeleteRegistryPreferences
        /// deletes this subkey.
        /// </summary>
        public const string ProgramName = "NeuroPhys";
        /// <summary>
        /// Same relative path that GetAppDataFolderFullPath spells out literally under the local
        /// application data folder.
        /// </summary>
        public const string AppDataSubfolderName = "BraravexLLC\\NeuroPhys";
        /// <summary>
        /// Upper bound enforced by the NumOutputs setter, and part of its default, Math.Min(16, 64)
        /// = 16.
        /// </summary>
        public const int MAX_INPUTS_OUTPUTS_PER_BOX = 64;
        public const int USV_MICROPHONES_PER_DAQ_DEVICE = 4;

        public enum PreferenceInfo
        {
            BOOLEAN, INTEGER, STRING
        }

        /// <summary>
        /// Root of the current user's hive, used only in Init to open the suite key.
        /// </summary>
        private static Microsoft.Win32.RegistryKey currentUser;
        /// <summary>
        /// Writable key Software\&lt;SuiteName&gt;. It holds ScriptFolder and is chosen for boolean
        /// and integer entries flagged SuiteWide.
        /// </summary>
        private static Microsoft.Win32.RegistryKey suiteKey;
        /// <summary>
        /// Writable key &lt;SuiteName&gt;\&lt;ProgramName&gt; that holds this program's values. A
        /// non-null value also tells Init it has already run. It is null until Init, so a registry
        /// access before then throws NullReferenceException.
        /// </summary>
        private static Microsoft.Win32.RegistryKey softwareKey;
        /// <summary>
        /// Cached copy of the FirstRun registry value, loaded in Init.
        /// </summary>
        private static bool firstRun = false;
        /// <summary>
        /// The setter writes 1 or 0 to the registry and updates the cache together, so later reads
        /// in this process agree with what the next launch will load.
        /// </summary>
        public static bool FirstRun
        {
            get { return firstRun; }
            set { softwareKey.SetValue("FirstRun", value ? 1 : 0); firstRun = value; }
        }
        /// <summary>
        /// Serializes the Set methods so that one call's compare, registry write and cache update
        /// are not interleaved with another's; the Get methods read the cache without taking it.
        /// </summary>
        private static readonly object LockObject = new object();

       

        /// <summary>
        /// Opens or creates the suite and program registry keys, records the start folder, then
        /// loads program-specific values and all dictionary preferences. A second call returns at
        /// once because softwareKey is already set, so the cache is loaded only once per process.
        /// </summary>
        public static void Init()
        {
            if (softwareKey != null)
                return;

            // Captured before InitProgramSpecific, which reads GetStartFolder to fill an empty
            // LaunchCommandWorkingDirectory setting. It is the process's working directory at this
            // moment.
            GetStartFolder = System.IO.Directory.GetCurrentDirectory();

           

            currentUser = Registry.CurrentUser;
            // When the suite key is absent it is created with read/write access; otherwise it is
            // reopened writable. Either way suiteKey ends up writable, which the setters need.
            if (currentUser.OpenSubKey("Software\\" + SuiteName, true) == null)
            {
                suiteKey = currentUser.CreateSubKey("Software\\" + SuiteName, RegistryKeyPermissionCheck.ReadWriteSubTree);
            }
            else
            {
                suiteKey = currentUser.OpenSubKey("Software\\" + SuiteName, true);
            }

            // Same open-or-create step for the program's subkey under the suite key.
            if (suiteKey.OpenSubKey(ProgramName, true) == null)
            {
                softwareKey = suiteKey.CreateSubKey(ProgramName, RegistryKeyPermissionCheck.ReadWriteSubTree);
            }
            else
            {
                softwareKey = suiteKey.OpenSubKey(ProgramName, true);
            }
            // A missing FirstRun value yields the default 1, so a new user or a cleared registry
            // reads as a first run; a stored 0 reads as false.
            firstRun = ((int)softwareKey.GetValue("FirstRun", 1)) > 0;

            // Builds the per-machine configuration file paths and may fill the working-directory
            // setting; it relies on GetStartFolder, set above.
            InitProgramSpecific();

            // Runs last, after both keys are open, because CachePreferences reads through suiteKey
            // and softwareKey.
            CachePreferences();
        }

        /// <summary>
        /// Tests one flag on an integer preference's entry; for example, DisplayAsTenths on
        /// AutoThresholdStandardDeviationsTimeTen gives true. The member must have a dictionary
        /// entry, because the indexer throws KeyNotFoundException otherwise.
        /// </summary>
        public static bool HasFlag(PreferenceInteger prefInteger, PrefPropertyFlags flag)
        {
            return PreferenceIntegerDictionary[prefInteger].Flags.HasFlag(flag);
        }

        /// <summary>
        /// Set once in Init from the current directory. The integration files are looked up under
        /// its Med subfolder.
        /// </summary>
        public static string GetStartFolder { get;private set; }


        /// <summary>
        /// The order matters. DetermineMedPC_InstallationType casts 1 and 2 to probe MedPC5 before
        /// MedPC4, and it skips None (0).
        /// </summary>
        public enum  MedPC_Type {None, MedPC5, MedPC4};

        /// <summary>
        /// Result of the last DetermineMedPC_InstallationType call. GetMedPCFolder() and
        /// BraravexHeaderSource read it, so they return empty strings until detection has found an
        /// installation.
        /// </summary>
        public static MedPC_Type MedInstallationType = MedPC_Type.None;

        /// <summary>
        /// Probes the installation folders in enum order and records the first usable one. When
        /// both folders are present, a 64-bit process picks MedPC5. A 32-bit process shows a
        /// message, skips MedPC5 and picks MedPC4 if that folder exists, or None otherwise.
        /// </summary>
        public static MedPC_Type DetermineMedPC_InstallationType()
        {
            // Enum.GetNames yields three names, so i takes the values 1 and 2: MedPC5, then
            // MedPC4.
            for (int i = 1; i < Enum.GetNames(typeof(MedPC_Type)).Length; i++)
            {
                MedPC_Type t = (MedPC_Type)i;
                if (Directory.Exists(GetMedPCFolder(t)))
                {
                    // MedPC5 is accepted only in a 64-bit process; in a 32-bit process the loop
                    // moves on to MedPC4.
                    if (t == MedPC_Type.MedPC5 && !Environment.Is64BitProcess)
                    {
                        MessageBox.Show("Detected installation of Med-PC version 5, but you are running a 32-bit NeuroPhys, which can only communicate with Med-PC IV.\r\n\r\nIt is recommended that you install 64-bit NeuroPhys for use with Med-PC 5\r\n\r\nNote: you can use 32-bit and 64-bit Neurophys versions simultaneously");
                        continue;
                    }
                    MedInstallationType = t;
                    return MedInstallationType;
                }
            }
            // Reached when no folder exists, or when only a MedPC5 folder was found and skipped.
            // The field is overwritten so an earlier detection result does not linger.
            MedInstallationType = MedPC_Type.None;
            return MedInstallationType;
        }


        /// <summary>
        /// Returns the folder for the type found by the last detection, or an empty string when
        /// that type is None.
        /// </summary>
        public static string GetMedPCFolder()
        {
            return GetMedPCFolder(MedInstallationType);
        }
        /// <summary>
        /// Builds the folder at the root of the system drive. For example, a system directory of
        /// C:\Windows\system32 gives the root C:\ and the result C:\MED-PC\ for MedPC5. The
        /// trailing separator is part of the result, so callers append file names directly.
        /// </summary>
        public static string GetMedPCFolder(MedPC_Type medType)
        {
            if (medType == MedPC_Type.MedPC5)
                return Path.GetPathRoot(Environment.SystemDirectory + Path.DirectorySeparatorChar) + "MED-PC\\";
            else if (medType == MedPC_Type.MedPC4)
                return Path.GetPathRoot(Environment.SystemDirectory + Path.DirectorySeparatorChar) + "MED-PC IV\\";
            else
                return "";
        }

        

        /// <summary>
        /// Display labels for the preference categories; None and DebugOnly have no label here.
        /// </summary>
        public static Dictionary<ProgramPreferenceCategory, string> PreferenceCategoryNames = new Dictionary<ProgramPreferenceCategory, string>()
        {
            { ProgramPreferenceCategory.Ephys,              "Advanced Ephys"        },
            { ProgramPreferenceCategory.NationalInstrumentsEphys,   "NI-DAQ"        },
            { ProgramPreferenceCategory.Antidromic,         "Antidromic stimulation"},
            { ProgramPreferenceCategory.Editor,             "Editor"                },
            { ProgramPreferenceCategory.Display,            "Display"               },
            { ProgramPreferenceCategory.Behavior,           "Behavior"              }
            };

        /// <summary>
        /// Category stored in each PrefInfo to group its entry.
        /// </summary>
        public enum ProgramPreferenceCategory
        {
            None,
            Ephys,
            NationalInstrumentsEphys,
            Antidromic,
            Editor,
            Display,
            Behavior,
            DebugOnly

        };

        /// <summary>
        /// Kinds of diagnostic measurement; DiagnosticTypeNames supplies a label for every member.
        /// </summary>
        public enum DiagnosticType { None, BufferArrivalLatency, FilterDuration, GraphicsDurationChannelZero, AudioBufferPercentFilled, SpikeExtractionLatency,
            TimerSliceDuration, OversampleCalculationDuration, AmplifierCheckDuration, SpikeExtractionDuration, StoreOversampleAndFilterDuration,
            JAGA_MillisecondsQueued, JAGA_PacketsDiscarded, CPU_lag, CallbackDuration}


        /// <summary>
        /// One label for each of the 15 DiagnosticType members; the unit in parentheses tells what
        /// the measured number means.
        /// </summary>
        public static Dictionary<DiagnosticType, string> DiagnosticTypeNames = new Dictionary<DiagnosticType, string>()
        {
            { DiagnosticType.None, "None"},
            { DiagnosticType.BufferArrivalLatency, "Buffer arrival latency (ms)"},
            { DiagnosticType.FilterDuration, "Filtering duration (ms)"},
            { DiagnosticType.GraphicsDurationChannelZero, "Graphics duration for channel 0 (ms)"},
            { DiagnosticType.AudioBufferPercentFilled, "Audio buffer filled (%)"},
            { DiagnosticType.SpikeExtractionLatency, "Spike extract latency (ms)"},
            { DiagnosticType.TimerSliceDuration, "Timer slice duration (ms)"},
            { DiagnosticType.OversampleCalculationDuration, "Oversample calculation duration (ms)" },
            { DiagnosticType.AmplifierCheckDuration, "Amplifier check duration (ms)" },
            { DiagnosticType.SpikeExtractionDuration, "Spike extract duration (ms)" },
            { DiagnosticType.StoreOversampleAndFilterDuration, "Store, oversample, and filter duration (ms)" },
            { DiagnosticType.JAGA_MillisecondsQueued, "JAGA queue backlog (ms)" },
            { DiagnosticType.JAGA_PacketsDiscarded, "Total JAGA packets discarded" },
            { DiagnosticType.CPU_lag, "CPU lag (ms)" },
            { DiagnosticType.CallbackDuration, "Callback duration (ms)" }
        };

        /// <summary>
        /// Reused as the start of the AutomaticallySetGains description.
        /// </summary>
        public static string AutoConfigurePreampGainString = "Auto-configure NI channel gains";

        /// <summary>
        /// Holds the metadata and the cached value for one boolean or integer preference. Booleans
        /// use the same int field, holding 0 or 1.
        /// </summary>
        public class PrefInfo
        {
            public string Description;
            
            /// <summary>
            /// Live value read by Get. CachePreferences fills it from the registry, and the Set
            /// methods change it unless the entry is flagged ChangeAfterRelaunch.
            /// </summary>
            public int CachedValue;
            /// <summary>
            /// Used when the registry value is absent or of the wrong kind, and restored by
            /// DeleteRegistryPreferences.
            /// </summary>
            public int DefaultValue;
            /// <summary>
            /// Defaults to int.MaxValue; no entry in the dictionaries passes a different maximum.
            /// </summary>
            public int MaxValue = int.MaxValue;
            /// <summary>
            /// Registry value name, which often differs from the enum member; for example,
            /// SampleRateTargetSpikes is stored as EphysSampleRate. Changing this name leaves any
            /// value stored under the old name unread.
            /// </summary>
            public string KeyNameStringForRegistry;
            public PrefPropertyFlags Flags;
            public ProgramPreferenceCategory PrefCategory;

            public PrefInfo(string keyNameStringForRegistry, string description, int defaultValue, PrefPropertyFlags flags, ProgramPreferenceCategory category, int maxValue = int.MaxValue)
            {
                this.KeyNameStringForRegistry = keyNameStringForRegistry;
                this.Description = description;
                this.DefaultValue = defaultValue;
                this.Flags = flags;
                this.PrefCategory = category;
                this.MaxValue = maxValue;
            }
        }

        /// <summary>
        /// String counterpart of PrefInfo, without a category or a maximum.
        /// </summary>
        public class PrefInfoString
        {
            public string Description;

            /// <summary>
            /// Live value returned by Get(PreferenceString); Set(PreferenceString) writes it
            /// together with the registry.
            /// </summary>
            public string CachedValue;
            public string DefaultValue;
            /// <summary>
            /// Registry value name; for example, RawNativeDataFolder is stored as WidebandFolder.
            /// </summary>
            public string Key;
            public PrefPropertyFlags Flags;

            public PrefInfoString(string key, string description, string defaultValue, PrefPropertyFlags flags)
            {
                this.Key = key;
                this.Description = description;
                this.DefaultValue = defaultValue;
                this.Flags = flags;
            }
        }

        /// <summary>
        /// Bit flags that entries combine with |; the code tests them with Enum.HasFlag.
        /// </summary>
        [Flags]
        public enum PrefPropertyFlags
        {
            None                = 0x0,
            AutoPopulate        = 0x1,
            /// <summary>
            /// With this flag, the Set methods write the registry but leave CachedValue unchanged
            /// and return true. The old value stays in effect until the next launch loads the
            /// cache.
            /// </summary>
            ChangeAfterRelaunch = 0x2,
            AllowNegativeValues = 0x4,
            DisplayAsTenths     = 0x8,
            /// <summary>
            /// In CachePreferences, DeleteRegistryPreferences and GetPending, boolean and integer
            /// entries with this flag go through suiteKey rather than softwareKey.
            /// </summary>
            SuiteWide           = 0x10,
            RequirePositiveValues= 0x20,
            NI_boardsOnly       = 0x40
        }

        // ------------ initialize all program preferences here ------------------
        public static Dictionary<PreferenceBoolean, PrefInfo> PreferenceBooleanDictionary = new Dictionary<PreferenceBoolean, PrefInfo>()
            {
                { PreferenceBoolean.AutodetectAmpPoweredOn,             new PrefInfo("AutodetectAmpPoweredOn", "Autodetect whether preamplifier box is connected and powered on",1,          PrefPropertyFlags.AutoPopulate, ProgramPreferenceCategory.NationalInstrumentsEphys ) },
                { PreferenceBoolean.AutomaticallyStartEphys,            new PrefInfo("AutoStartEphys", "Auto-connect to device(s) at program launch",0,                                     PrefPropertyFlags.AutoPopulate, ProgramPreferenceCategory.Ephys)},
                { PreferenceBoolean.RejectClippedSpikes,                new PrefInfo("RejectClippedSpikes", "Reject detected spikes if headstage voltage is saturated (these are often movement artifacts)", 1, PrefPropertyFlags.AutoPopulate, ProgramPreferenceCategory.Ephys)},
                { PreferenceBoolean.ResetLfpFilterSettingsUponLaunch,   new PrefInfo("ResetLfpUponLaunch", "Reset LFP filter settings at program launch",0,                       PrefPropertyFlags.AutoPopulate, ProgramPreferenceCategory.Ephys)},
                { PreferenceBoolean.UsePort55002,                       new PrefInfo("UsePort55003", "Use Ports 55002/55003 for JAGA16 (instead of 55000/50001)",0, PrefPropertyFlags.AutoPopulate, ProgramPreferenceCategory.Ephys)},
                { PreferenceBoolean.UseUltraPreciseDaqTiming,           new PrefInfo("UseUltraPreciseDaqTiming", "Use ultra-precise method for DAQ clock drift compensation (usually not necessary)",0, PrefPropertyFlags.AutoPopulate| PrefPropertyFlags.ChangeAfterRelaunch, ProgramPreferenceCategory.Ephys)},
                { PreferenceBoolean.VerboseDiagnosticMode,              new PrefInfo("VerboseDiagnosticMode","Issue verbose diagnostics",1,PrefPropertyFlags.None, ProgramPreferenceCategory.Ephys)},
                { PreferenceBoolean.AutoReconnect,                          new PrefInfo("AutoReconnect", "Attempt auto reconnect if device becomes disconencted (recommended for USB devices or JAGA, not for PCI boards)",0,                                     PrefPropertyFlags.AutoPopulate, ProgramPreferenceCategory.Ephys)},

                { PreferenceBoolean.Oversample,                         new PrefInfo("OverSample", "Oversample spike waveforms 2x, to improve waveform shape and spike sorting",0,      PrefPropertyFlags.AutoPopulate|PrefPropertyFlags.ChangeAfterRelaunch, ProgramPreferenceCategory.Ephys)},
                { PreferenceBoolean.EnableMSN_Interpreter,              new PrefInfo("EnableMSN_Interpreter", "Enable MSN interpreter",0,                                               PrefPropertyFlags.AutoPopulate|PrefPropertyFlags.ChangeAfterRelaunch, ProgramPreferenceCategory.Behavior)},
                { PreferenceBoolean.AutomaticallySetGains,              new PrefInfo("AutoSetNI_Gains", AutoConfigurePreampGainString +" (recommended)",1,              PrefPropertyFlags.AutoPopulate, ProgramPreferenceCategory.NationalInstrumentsEphys)},
                
                { PreferenceBoolean.DiscardTopBitsForLFP,               new PrefInfo("DiscardTopNI_LFP_bits", "For 18-bit NI boards and LFP channels, discard top bits instead of bottom (recommended, improves resolution of small LFP signals).",1,                  PrefPropertyFlags.AutoPopulate, ProgramPreferenceCategory.NationalInstrumentsEphys)},
                { PreferenceBoolean.UseThresholdInAllFilteredMode,      new PrefInfo("UseThresholdInAllFilteredMode", "In channels where \"Record all samples\" is selected, record only epochs exceeding threshold (recommended in USV mode only).",0, PrefPropertyFlags.AutoPopulate, ProgramPreferenceCategory.NationalInstrumentsEphys)},
                { PreferenceBoolean.ZeroOutReferences,                  new PrefInfo("ZeroOutReferences", "Automatically zero-out reference wires. (Recommended, as it reduces noise.)",1,                 PrefPropertyFlags.AutoPopulate, ProgramPreferenceCategory.NationalInstrumentsEphys)},
                
                { PreferenceBoolean.AllowExcludedChanRef,               new PrefInfo("AllowExludedChanRef", "Allow excluded channels to be references",1,          PrefPropertyFlags.None, ProgramPreferenceCategory.Ephys)},
                { PreferenceBoolean.AllowEnhancedCode,                  new PrefInfo("EnhancedCode","Use advanced Med-State Notation.  This enables new features, such as long variable names, that might be available in future generations of MED-PC.",0, PrefPropertyFlags.None, ProgramPreferenceCategory.Editor)},
                { PreferenceBoolean.LevelNotToggle,                     new PrefInfo("LevelInsteadOfToggle", "MSN code responds to input level instead of toggle (superseded by RT and RL inputs)",0, PrefPropertyFlags.None, ProgramPreferenceCategory.Editor)},
                { PreferenceBoolean.GetNumBoxesFromMedPC,               new PrefInfo("GetNumBoxesFromMedPC", "Attempt to determine number of operant chambers by reading Med PC configuration", 1, PrefPropertyFlags.None, ProgramPreferenceCategory.None)}
                

            };

        /// <summary>
        /// Integer preferences with their registry names and defaults. The default becomes
        /// CachedValue whenever the registry has no usable value.
        /// </summary>
        public static Dictionary<PreferenceInteger, PrefInfo> PreferenceIntegerDictionary = new Dictionary<PreferenceInteger, PrefInfo>()
            {
                { PreferenceInteger.StartupConfigSource,                    new PrefInfo("StartupConfigSource", "Startup configuration source: 0 = previous config, 1 = default config, 2 = file",0,    PrefPropertyFlags.None, ProgramPreferenceCategory.None)},
                { PreferenceInteger.AutoThresholdStandardDeviationsTimeTen, new PrefInfo("AutoThresholdStandardDeviationsTimesTen", "Autothreshold level in standard deviations",-25,                                                                              PrefPropertyFlags.AutoPopulate| PrefPropertyFlags.AllowNegativeValues| PrefPropertyFlags.DisplayAsTenths, ProgramPreferenceCategory.Ephys)},

                { PreferenceInteger.DurationSpikeMicroseconds,              new PrefInfo("SpikeWaveMicroseconds", "Duration of each recorded spike, total (microseconds)",800,                            PrefPropertyFlags.AutoPopulate|PrefPropertyFlags.ChangeAfterRelaunch, ProgramPreferenceCategory.Ephys)},
                { PreferenceInteger.DurationPreSpikeMicroseconds,           new PrefInfo("PreSpikeWaveMicroseconds", "Duration of each recorded spike, prior to hitting threshold (microseconds)",200,                     PrefPropertyFlags.AutoPopulate|PrefPropertyFlags.ChangeAfterRelaunch, ProgramPreferenceCategory.Ephys)},
                { PreferenceInteger.SimulatedBoardChannelCount,             new PrefInfo("SimulatedBoardChannelCount", "Number of channels in simulated DAQ board.",16,                                     PrefPropertyFlags.AutoPopulate, ProgramPreferenceCategory.Ephys)},
                { PreferenceInteger.SampleRateTargetLFP,                    new PrefInfo("SlowTargetSampleRate", "Target sample rate (Hertz) for LFP acquisition. Actual achieved sample rate may be slightly different.",625,PrefPropertyFlags.AutoPopulate|PrefPropertyFlags.ChangeAfterRelaunch, ProgramPreferenceCategory.Ephys)},
                { PreferenceInteger.SampleRateTargetSpikes,                 new PrefInfo("EphysSampleRate", "Target sample rate (Hertz) for spike acquisition. If not supported by hardware, will set closest achievable rate (see diagnostic log).",40000,                PrefPropertyFlags.AutoPopulate| PrefPropertyFlags.ChangeAfterRelaunch, ProgramPreferenceCategory.Ephys)},

                { PreferenceInteger.IntervalSpikeErase,                     new PrefInfo("SpikeEraseInterval", "Duration between erasing of spike windows in thresholded mode (milliseconds), recommended 1000-2000",2000,                                                                    PrefPropertyFlags.None, ProgramPreferenceCategory.Display)},
                { PreferenceInteger.IntervalLFPUpdate,                      new PrefInfo("LfpUpdateIntervalMilliseconds", "Duration between updates to LFP/EEG waveforms on screen (milliseconds), recommend 100",100,                                                                               PrefPropertyFlags.None, ProgramPreferenceCategory.Display)},
                { PreferenceInteger.IntervalScreenUpdateMilliseconds,       new PrefInfo("ScreenUpdateRate", "Duration between screen text updates (milliseconds), recommend 50",50,                                                                                       PrefPropertyFlags.None, ProgramPreferenceCategory.Display)},
                { PreferenceInteger.AntidromicDescendingIncrementMicroseconds,new PrefInfo("AntidromicDescendingIncrementMicrosec", "Antidromic descending increment, microsec",200,																						PrefPropertyFlags.AutoPopulate, ProgramPreferenceCategory.Antidromic)},
                { PreferenceInteger.AntidromicMaxExcessLatencyDetectionMicroseconds,new PrefInfo("MaxExcessAntidromicLatencyMicrosec", "Max allowed delay in spike detection for antidromic stim, microsec",2000,PrefPropertyFlags.AutoPopulate, ProgramPreferenceCategory.Antidromic)},

                { PreferenceInteger.AntidromicPairedPulseIntervalMilliseconds,new PrefInfo("PairedPulseInterval", "Paired pulse interval, in milliseconds",10,                                                                                    PrefPropertyFlags.None, ProgramPreferenceCategory.Antidromic)},
                { PreferenceInteger.AntidromicPulseIntervalMilliseconds,    new PrefInfo("SyncPulseMilliseconds", "How many milliseconds between sync pulse generation",100,                                                                                PrefPropertyFlags.None, ProgramPreferenceCategory.Antidromic)},
                { PreferenceInteger.AntidromicPulseDurationMicroseconds,    new PrefInfo("PulseDurationMicroseconds", "Stimulation pulse width, in microseconds",500,                                                                                        PrefPropertyFlags.None, ProgramPreferenceCategory.Antidromic)},

                { PreferenceInteger.DAQoffsetMilliseconds,                  new PrefInfo("DAQoffset", "milliseconds by which DAQ clock is out of date",0,                                                                                                     PrefPropertyFlags.AutoPopulate, ProgramPreferenceCategory.DebugOnly)},
                { PreferenceInteger.DiagnosticType,                         new PrefInfo("DiagnosticType", "-1 = none, 0 = callback duration, 1 = buffer latency, 2 = filter duration, 3 = graphics duration, 4 = audio fraction full, 5 = spike extraction latency, 6 = Timer Slice Duration, 7 = Oversample Duration, 8 = Amplifier Check duration, 9 = ExtractSpikesDuration, 10 = Store, Oversample and Filter duration", 1,    PrefPropertyFlags.AutoPopulate|PrefPropertyFlags.AllowNegativeValues, ProgramPreferenceCategory.DebugOnly)},
            
                { PreferenceInteger.SkewCalculateMilliseconds,              new PrefInfo("SkewCalculateMilliseconds", "How many ms between DAQ clock skew calculations (recommend 200)?",200,                                                                                  PrefPropertyFlags.AutoPopulate, ProgramPreferenceCategory.Ephys)},
                { PreferenceInteger.DAQdiagnosticBufferSize,                new PrefInfo("DAQ_diagnosticBufferSize", "# of samples in DAQ diagnostic buffer",500,                                                                                            PrefPropertyFlags.None, ProgramPreferenceCategory.Ephys)},

                { PreferenceInteger.DefaultExperimentType,                  new PrefInfo("DefaultExperimentType", "Default experiment type: 0 = Spike, 1 = EEG/LFP, 2 = sleep, 3 = None",0, PrefPropertyFlags.None , ProgramPreferenceCategory.Ephys)},
                { PreferenceInteger.MainsLineFrequency,                     new PrefInfo("MainsLineFrequency", "-not autopopulated-",0,                                                                                                       PrefPropertyFlags.None , ProgramPreferenceCategory.Ephys)}
            };

        /// <summary>
        /// Folder defaults are computed once, when the static fields are initialized, as the user's
        /// Documents folder plus NeuroPhysData. Three entries carry SuiteWide.
        /// </summary>
        public static Dictionary<PreferenceString, PrefInfoString> PreferenceStringDictionary = new Dictionary<PreferenceString, PrefInfoString>()
        {
            { PreferenceString.EphysDataFolder,     new PrefInfoString("EphysDataFolder", "Folder where ephys session data is stored", Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\NeuroPhysData", PrefPropertyFlags.SuiteWide) },
            { PreferenceString.RawNativeDataFolder, new PrefInfoString("WidebandFolder", "Folder where raw ephys data files are stored", Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\NeuroPhysData", PrefPropertyFlags.SuiteWide) },
            { PreferenceString.StartupConfigFile,   new PrefInfoString("DefaultConfigFile", "Default configuration file", "", PrefPropertyFlags.None) },
            { PreferenceString.SessionTextDataFolder,new PrefInfoString("DataFolder", "Folder where behavior session data is stored", Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\NeuroPhysData", PrefPropertyFlags.SuiteWide) },
            { PreferenceString.TestWaveformFilename, new PrefInfoString("TestWaveformFilename", "WAV file used to generate test waveform", "test.wav", PrefPropertyFlags.None)}
        };
        
        /// <summary>
        /// cache all preferences from registry into static class info; this should be one of the last step at program launch
        /// </summary>
        public static void CachePreferences()
        {
            // Program-specific values are loaded first; this call dereferences softwareKey, so
            // Init must already have opened it.
            CachePreferencesProgramSpecific();
            foreach(KeyValuePair<PreferenceBoolean, PrefInfo> entry in PreferenceBooleanDictionary)
            {
                string keyName = entry.Value.KeyNameStringForRegistry;
                RegistryKey regKey;
                // No boolean entry carries SuiteWide, so every one resolves to softwareKey.
                if (entry.Value.Flags.HasFlag(PrefPropertyFlags.SuiteWide))
                {
                    regKey = suiteKey;
                }
                else
                {
                    regKey = softwareKey;
                }
                int defaultValue = entry.Value.DefaultValue;
                try
                {
                    // GetValue returns the default when the value is absent. A value stored as
                    // another kind, such as a string, makes the int cast throw
                    // InvalidCastException.
                    entry.Value.CachedValue = (int)regKey.GetValue(keyName, defaultValue);
                }
                catch
                {
                    // The bad value is removed so the next launch reads the default. DeleteValue
                    // with one argument throws if the value is absent, but this path is reached
                    // only when a value exists.
                    regKey.DeleteValue(keyName);
                    entry.Value.CachedValue = defaultValue;
                }
            }
            // Same read-or-reset steps for integer preferences.
            foreach (KeyValuePair<PreferenceInteger, PrefInfo> entry in PreferenceIntegerDictionary)
            {
                string keyName = entry.Value.KeyNameStringForRegistry;
                int defaultValue = entry.Value.DefaultValue;
                RegistryKey regKey;
                if (entry.Value.Flags.HasFlag(PrefPropertyFlags.SuiteWide))
                {
                    regKey = suiteKey;
                }
                else
                {
                    regKey = softwareKey;
                }
                try
                {
                    entry.Value.CachedValue = (int)regKey.GetValue(keyName, defaultValue);
                }
                catch
                {
                    regKey.DeleteValue(keyName);
                    entry.Value.CachedValue = defaultValue;
                }
            }
            foreach (KeyValuePair<PreferenceString, PrefInfoString> entry in PreferenceStringDictionary)
            {
                string keyName = entry.Value.Key;
                string defaultValue = entry.Value.DefaultValue;
                RegistryKey regKey;
                if (entry.Value.Flags.HasFlag(PrefPropertyFlags.SuiteWide))
                {
                    regKey = suiteKey;
                }
                else
                {
                    regKey = softwareKey;
                }
                try
                {
                    // An absent value gives the default. A value stored as a non-string kind fails
                    // the cast, is removed, and is replaced in the cache by the default.
                    entry.Value.CachedValue = (string)softwareKey.GetValue(keyName, defaultValue);
                }
                catch
                {
                    softwareKey.DeleteValue(keyName);
                    entry.Value.CachedValue = defaultValue;
                }
            }
        }


        /// <summary>
        /// delete all registry entries
        /// </summary>
        public static void DeleteRegistryPreferences()
        {
            // Program-specific values are deleted first, while softwareKey still refers to an
            // existing subkey.
            ResetPreferencesProgramSpecific();
            // Passing false makes a missing subkey a no-op instead of an exception.
            suiteKey.DeleteSubKey(ProgramName,false);

            foreach (KeyValuePair<PreferenceBoolean, PrefInfo> entry in PreferenceBooleanDictionary)
            {
                string keyName = entry.Value.KeyNameStringForRegistry;
                RegistryKey regKey;
                if (entry.Value.Flags.HasFlag(PrefPropertyFlags.SuiteWide))
                {
                    regKey = suiteKey;
                }
                else
                {
                    regKey = softwareKey;
                }
                int defaultValue = entry.Value.DefaultValue;
                // Passing false ignores a missing value, so a partly cleared registry does not
                // stop the loop.
                regKey.DeleteValue(keyName,false);
                // The cache goes back to the default at once, so Get reflects the reset without a
                // relaunch.
                entry.Value.CachedValue = defaultValue;
            }
            foreach (KeyValuePair<PreferenceInteger, PrefInfo> entry in PreferenceIntegerDictionary)
            {
                string keyName = entry.Value.KeyNameStringForRegistry;
                int defaultValue = entry.Value.DefaultValue;
                RegistryKey regKey;
                if (entry.Value.Flags.HasFlag(PrefPropertyFlags.SuiteWide))
                {
                    regKey = suiteKey;
                }
                else
                {
                    regKey = softwareKey;
                }
                regKey.DeleteValue(keyName,false);
                entry.Value.CachedValue = defaultValue;
            }
            foreach (KeyValuePair<PreferenceString, PrefInfoString> entry in PreferenceStringDictionary)
            {
                string keyName = entry.Value.Key;
                string defaultValue = entry.Value.DefaultValue;
                RegistryKey regKey;
                if (entry.Value.Flags.HasFlag(PrefPropertyFlags.SuiteWide))
                {
                    regKey = suiteKey;
                }
                else
                {
                    regKey = softwareKey;
                }
                softwareKey.DeleteValue(keyName, false);
                entry.Value.CachedValue = defaultValue;
            }
        }

        /// <summary>
        /// Returns the per-user configuration folder and creates it if needed. A creation error is
        /// shown to the user, but the path is still returned, so callers may get a folder that does
        /// not exist.
        /// </summary>
        public static string GetAppDataFolderFullPath()
        {
            //Load the user config for settings for this application
            string path = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\BraravexLLC\\NeuroPhys";
            try
            {
                if (!Directory.Exists(path))    // create dir if necessary
                {
                    Directory.CreateDirectory(path);
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(@"Error creating folder """ + path + @""" for storing configuration information. Please contact program developer." + "\r\n\r\n" + e.Message);
            }
            return path;
        }
        /// <summary>
        /// True only when the cached value is exactly 1. A stored 0, any other number, or a member
        /// without an entry reads as false.
        /// </summary>
        public static bool Get(PreferenceBoolean pType)
        {
            return (PreferenceBooleanDictionary.ContainsKey(pType) && PreferenceBooleanDictionary[pType].CachedValue == 1);
        }

        /// <summary>
        /// Saves preference to registry and returns true if restart is required (in which case cached value won't be set)
        /// </summary>
        /// <param name="pType"></param>
        /// <param name="val"></param>
        /// <returns></returns>
        public static bool Set(PreferenceBoolean pType, bool val)
        {
            // Unknown members are ignored and report that no restart is needed.
            if (!PreferenceBooleanDictionary.ContainsKey(pType))
                return false;
            lock (LockObject)
            {
                int valInt = val ? 1 : 0;
                // Compares with the cache, not the registry.
                if (valInt == PreferenceBooleanDictionary[pType].CachedValue)
                    return false;
                PrefInfo ppi = PreferenceBooleanDictionary[pType];
                // Stored as a DWORD of 1 or 0 under softwareKey.
                softwareKey.SetValue(ppi.KeyNameStringForRegistry, valInt);
                // For ChangeAfterRelaunch entries such as Oversample, EnableMSN_Interpreter and
                // UseUltraPreciseDaqTiming, the cache keeps the old value. Get keeps returning
                // that value until the next launch, and the true result signals that a restart is
                // needed.
                if (ppi.Flags.HasFlag(PrefPropertyFlags.ChangeAfterRelaunch))
                {
                    return true;
                }
                PreferenceBooleanDictionary[pType].CachedValue = valInt;
                return false;
            }
        }
        /// <summary>
        /// Returns the cached value, or 0 for a member without an entry.
        /// </summary>
        public static int Get(PreferenceInteger pType)
        {
            if (PreferenceIntegerDictionary.ContainsKey(pType))
                return PreferenceIntegerDictionary[pType].CachedValue;

            return 0;
        }

        /// <summary>
        /// Reads the value as currently stored in the registry, which can differ from Get for
        /// ChangeAfterRelaunch entries changed in this session. An absent value or one of the wrong
        /// kind yields the default, and a member without an entry yields 0.
        /// </summary>
        public static int GetPending(PreferenceInteger pType)
        {
            if (PreferenceIntegerDictionary.ContainsKey(pType))
            {
                PrefInfo ppi = PreferenceIntegerDictionary[pType];
                string keyName = ppi.KeyNameStringForRegistry;
                int defaultValue = ppi.DefaultValue;

                RegistryKey regKey;
                if (ppi.Flags.HasFlag(PrefPropertyFlags.SuiteWide))
                    regKey = suiteKey;
                else
                    regKey = softwareKey;
                try
                {
                    // The int cast throws for values that are not DWORDs. Unlike CachePreferences,
                    // the catch then falls through to the default without deleting anything.
                    return (int)regKey.GetValue(keyName, defaultValue);
                }
                catch
                {
                    // no action
                }
                return defaultValue;
            }
            return 0;
        }

        /// <summary>
        /// Writes an integer preference and returns true when the change waits for a relaunch. For
        /// example, with DurationSpikeMicroseconds cached at 800, Set(1000) writes 1000 and returns
        /// true while Get still gives 800. A second Set(1000) then returns false because the
        /// registry already holds 1000.
        /// </summary>
        public static bool Set(PreferenceInteger pType, int val)
        {
            lock (LockObject)
            {
                // Compares against the registry, not the cache, so repeating a pending change is a
                // no-op.
                if (val == (GetPending(pType)))
                    return false;
                PrefInfo ppi = PreferenceIntegerDictionary[pType];
                softwareKey.SetValue(ppi.KeyNameStringForRegistry, val);
                if (ppi.Flags.HasFlag(PrefPropertyFlags.ChangeAfterRelaunch))
                {
                    return true;
                }
                else
                {
                    // Entries without ChangeAfterRelaunch take effect in the cache immediately.
                    PreferenceIntegerDictionary[pType].CachedValue = val;
                }
            }
            return false;
        }

        /// <summary>
        /// Writes the registry and the cache in one step, even for ChangeAfterRelaunch entries, and
        /// returns false on both paths. The member must have an entry, or the indexer throws.
        /// </summary>
        public static bool SetAndCache(PreferenceInteger pType, int val)
        {
            lock (LockObject)
            {
                // Skips the registry write when the cached value already matches.
                if (val == PreferenceIntegerDictionary[pType].CachedValue)
                    return false;
                PrefInfo ppi = PreferenceIntegerDictionary[pType];
                softwareKey.SetValue(ppi.KeyNameStringForRegistry, val);
                PreferenceIntegerDictionary[pType].CachedValue = val;
            }
            return false;
        }

        /// <summary>
        /// Returns the cached string, or null for a member without an entry.
        /// </summary>
        public static string Get(PreferenceString pType)
        {
            if (PreferenceStringDictionary.ContainsKey(pType))
                return PreferenceStringDictionary[pType].CachedValue;
            else
                return null;
        }
        /// <summary>
        /// Strings have no deferred mode. A changed value is written under softwareKey and cached
        /// immediately; an unchanged one causes no registry write.
        /// </summary>
        public static void Set(PreferenceString pType, string val)
        {
            lock (LockObject)
            {
                if (!PreferenceStringDictionary.ContainsKey(pType))
                    return;
                if (val != PreferenceStringDictionary[pType].CachedValue)
                {
                    softwareKey.SetValue(PreferenceStringDictionary[pType].Key, val);
                    PreferenceStringDictionary[pType].CachedValue = val;
                }
            }
        }

       
        /// <summary>
        /// Folder for script programs, kept under the suite key rather than the program subkey. The
        /// first read with no stored value picks a default and stores it, so later reads return
        /// that same folder.
        /// </summary>
        public static string ScriptFolder
        {
            get
            {
                if (suiteKey.GetValue("ScriptFolder") == null)
                {
                    // current behavior is to default to the Med-PC program folder, then the Documents folder
                    string testPath = GetMedPCFolder() + "MPC\\";
                    // With no installation detected, GetMedPCFolder() is empty, so testPath is the
                    // relative MPC\ and is checked against the current directory. When that folder
                    // is missing, Documents is used.
                    if (!Directory.Exists(testPath))
                    {
                        testPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                    }
                    // Persisted so the default is chosen only once.
                    suiteKey.SetValue("ScriptFolder", testPath);
                    return testPath;
                }
                else
                    return (string)suiteKey.GetValue("ScriptFolder", Environment.GetFolderPath(Environment.SpecialFolder.Personal));
            }
            set
            {
                suiteKey.SetValue("ScriptFolder", value);
            }
        }

        

        /// <summary>
        /// Sets ScriptFolder interactively; the firstRun parameter hides the static field of the
        /// same name. On a first run, an existing MedPC folder is taken without asking. Otherwise
        /// the user is asked, or told that the default is missing, and a browse dialog opens at the
        /// system drive root. Only a non-empty path to an existing folder is stored.
        /// </summary>
        public static void ChooseScriptFolder(bool firstRun)
        {
            string startPath = Path.GetPathRoot(Environment.SystemDirectory + Path.DirectorySeparatorChar);
            if (!firstRun)
            {
                DialogResult dr = MessageBox.Show("You have not specified a script folder where Med-State programs reside.  Would you like to select it now?", "", MessageBoxButtons.YesNo);
                if (dr == DialogResult.No)
                    return;
            }
            else
            { // first run - try for default folder if Med-PC 5 or Med-PC IV is installed
                // The MedPC root folder itself is stored here, not the MPC subfolder that the
                // ScriptFolder getter probes.
                string medPC_Folder = GetMedPCFolder();
                if (Directory.Exists(medPC_Folder))
                {
                    ScriptFolder = medPC_Folder;
                    return;
                }
                else
                {
                    MessageBox.Show(@"You are running this editor for the first time, and default Med-PC folder """ + medPC_Folder + @""" was not found. You will now be prompted to select a different folder");
                }
            }
            string newFolder = FormPreferences.BrowseForNewFolder(startPath);
            if (newFolder != null && newFolder != "" && Directory.Exists(newFolder))
                ScriptFolder = newFolder;
        }

        /// <summary>
        /// A value of -1 means the tick period has not yet been read;
        /// CachePreferencesProgramSpecific fills it during Init.
        /// </summary>
        private static double cachedTickPeriod = -1;
        /// <summary>
        /// Tick period in milliseconds, stored in the registry as text. The getter reads the
        /// registry only while the cache holds -1. The setter clamps the value and writes only the
        /// registry, so the getter returns the new value only after a new process loads it.
        /// </summary>
        public static double TTL_TickPeriodMilliseconds
        {
            get
            {
                if (cachedTickPeriod == -1)
                {
                    cachedTickPeriod = ParseKey("TTL_TickPeriod", 1.0);
                }
                return cachedTickPeriod;
            }
            set
            {
                // Clamps to the range (0, 1000]; for example, -5 becomes 1.0 and 2500 becomes
                // 1000.0.
                if (value <= 0)
                    value = 1.0;
                if (value > 1000)
                    value = 1000.0;
                // A double is neither an int nor a string, so RegistryKey.SetValue stores its
                // ToString text as a string value, which ParseKey later parses.
                softwareKey.SetValue("TTL_TickPeriod", value);
            }
        }

        /// <summary>
        /// Parses a string registry value as a double. An absent value (null), unparsable text, or
        /// a value of another kind yields defVal.
        /// </summary>
        private static double ParseKey(String s, double defVal)
        {
            try
            {
                // Both the write through ToString and this parse use the current culture, so the
                // decimal separator matches on the same machine.
                return double.Parse((String)softwareKey.GetValue(s));
            }
            catch
            {
                return defVal;
            }
        }

        #region neuroPhys program-specific
        /// <summary>
        /// Upper limit applied by GetSimulatedChanCount and used to size SubtractPeriodic.
        /// </summary>
        public static int MAX_SIMULATED_CHANS = 32;
        public static int MAX_ZK_FLAGS { get { return 1024; } }
        /// <summary>
        /// Path set per machine in InitProgramSpecific; it is null until Init.
        /// </summary>
        private static string persistentEphysConfig;
        public static string GetPersistentEphysConfigFile { get {return persistentEphysConfig;}}
        /// <summary>
        /// Set in InitProgramSpecific, with the machine name in the file name.
        /// </summary>
        public static string XmlDaqMapFile { get; private set; }
        /// <summary>
        /// A single fixed file name, unlike the two per-machine files.
        /// </summary>
        public static string XmlFTDI_MapFile { get; private set; }
        /// <summary>
        /// Recomputed on every read, and that also creates the folder if it is absent.
        /// </summary>
        public static string ConfigurationFolder { get { return GetAppDataFolderFullPath(); } }

        /// <summary>
        /// Casts the stored integer: 0 is Spike, 1 is EEG_LFP, 2 is EEG_sleep and 3 is None,
        /// matching the DefaultExperimentType description.
        /// </summary>
        public static ExperimentType GetExperimentType() { return (ExperimentType)Preferences.Get(PreferenceInteger.DefaultExperimentType); }


        public enum ExperimentType
        {
            Spike,
            EEG_LFP,
            EEG_sleep,
            None
        }

        /// <summary>
        /// Sized at twice MAX_SIMULATED_CHANS, 64 entries, when the type is initialized; changing
        /// MAX_SIMULATED_CHANS later does not resize it.
        /// </summary>
        public static bool[] SubtractPeriodic = new bool[MAX_SIMULATED_CHANS * 2];
        /// <summary>
        /// Returned as a double by GetFineTuneAdjustment.
        /// </summary>
        public static int PeriodicFilterMovingAverage = 50;

        /// <summary>
        /// Builds the configuration file paths under the app-data folder; for example, on a machine
        /// named LAB1 the config path ends in config2_LAB1.xml. It also fills an empty
        /// LaunchCommandWorkingDirectory setting with the start folder.
        /// </summary>
        private static void InitProgramSpecific()
        {
            //Load the user config for settings for this application
            persistentEphysConfig = System.IO.Path.Combine(GetAppDataFolderFullPath(), "config2_" + System.Environment.MachineName + ".xml");

            XmlDaqMapFile = Path.Combine(GetAppDataFolderFullPath(), "daqMap2_" + System.Environment.MachineName + ".xml");
            XmlFTDI_MapFile = Path.Combine(GetAppDataFolderFullPath(), "FTDIDeviceMap.xml");


            // set the LaunchCommandWorkingDirectory to installation folder if it was not set (this will allow text editor to launch programs correctly
            if (MiteVex.Properties.Settings.Default.LaunchCommandWorkingDirectory == "")
            {
                String startFolder = Preferences.GetStartFolder;
                MiteVex.Properties.Settings.Default.LaunchCommandWorkingDirectory = startFolder;
                // Saves the new setting and then reloads the settings from storage.
                MiteVex.Properties.Settings.Default.Save();
                MiteVex.Properties.Settings.Default.Reload();
                try
                {
                    if (!System.IO.Directory.Exists(startFolder))    // create dir if necessary
                    {
                        System.IO.Directory.CreateDirectory(startFolder);
                    }
                }
                catch (Exception e)
                {
                    MessageBox.Show("Error: " + e.Message + "\nwhile creating directory \\" + startFolder + "\\");
                }
            }
        }


        /// <summary>
        /// Removes the three configuration files, all registry preferences and the application
        /// settings, then tells the user to close the program. File.Delete does nothing for a
        /// missing file, but Init must have set the paths first. With restoreFirstRun, FirstRun is
        /// written as 1 before the registry values are cleared.
        /// </summary>
        public static void DeleteAllConfiguration(bool restoreFirstRun)
        {
            if (restoreFirstRun)
            {
                FirstRun = true;
            }
            File.Delete(GetPersistentEphysConfigFile);
            File.Delete(XmlDaqMapFile);
            File.Delete(XmlFTDI_MapFile);
            // Clears the program subkey and resets every dictionary cache to its default.
            DeleteRegistryPreferences();
            // Restores the application settings to their default values.
            MiteVex.Properties.Settings.Default.Reset();

            if (restoreFirstRun)
            {
                MessageBox.Show("All configuration info has been deleted. Please close application immediately to avoid errors.\r\n\r\nAt next launch, program will behave as if it is being run for the first time.");
            }
            else
            {
                MessageBox.Show("All configuration info has been deleted. Please close application immediately to avoid errors.");
            }
        }

        /// <summary>
        /// Creates Documents\NeuroPhysData when it is absent and returns its path, which is the
        /// same folder used by the string preference defaults. Creation errors are not caught here.
        /// </summary>
        public static string CreateDefaultDataFolder()
        {
            String dataFolder = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\NeuroPhysData";
            if (!Directory.Exists(dataFolder))
            {
                Directory.CreateDirectory(dataFolder);
            }
            return dataFolder;
        }

        /// <summary>
        /// Fills the caches behind FirstBoxID, NumBoxes, NumUsvBoxes, NumOutputs,
        /// ShowNISkewNotSliceSkew and TTL_TickPeriodMilliseconds at Init, replacing their -1
        /// sentinels. The int casts throw if one of those values is stored as a non-DWORD, and
        /// nothing here catches that.
        /// </summary>
        private static void CachePreferencesProgramSpecific()
        {
            cachedFirstBoxID = (int)softwareKey.GetValue("FirstBoxID", 1);
            cachedNumBoxes = (int)softwareKey.GetValue("NumBoxes", 1);
            cachedNumUsvBoxes = (int)softwareKey.GetValue("NumUsvBoxes", 1);
            cachedNumOutputs = (int)softwareKey.GetValue("NumOutputs", Math.Min(16, Preferences.MAX_INPUTS_OUTPUTS_PER_BOX));
            cachedShowNIskew = (int)softwareKey.GetValue("ShowNISkewNotSliceSkew", 0);
            cachedTickPeriod = Preferences.ParseKey("TTL_TickPeriod", 10);
            // Removes any value named TickPeriod; passing false makes an absent one harmless.
            softwareKey.DeleteValue("TickPeriod", false);
        }

        /// <summary>
        /// Deletes each program-specific value and tolerates absent ones; the caches keep their
        /// current values in this process.
        /// </summary>
        private static void ResetPreferencesProgramSpecific()
        {
            softwareKey.DeleteValue("FirstBoxID",false);
            softwareKey.DeleteValue("NumBoxes", false);
            softwareKey.DeleteValue("NumUsvBoxes", false);
            softwareKey.DeleteValue("NumOutputs", false);
            softwareKey.DeleteValue("ShowNISkewNotSliceSkew", false);
            softwareKey.DeleteValue("TickPeriod", false);
            softwareKey.DeleteValue("TTL_TickPeriod", false);
        }

        public static bool NeedResetChannelConfig = false;

        #region MedPC integration installation helpers
        private const string BraravexHeaderDest = "BraravexDLL.hed"; //if changed, previous headers need to be deleted
        /// <summary>
        /// Name of the MedPC configuration file that GetNumMedBoxes reads.
        /// </summary>
        private const string MedConfig = "MPC2INST.DTA";
        /// <summary>
        /// Field name searched case-insensitively in that file.
        /// </summary>
        private const string MedConfigNumBoxesField = "NUMBOXES";
        /// <summary>
        /// Name of the source header in the Med subfolder of the start folder. For MedPC4 it
        /// matches the destination name; for MedPC5 it is a 64-bit variant. It is empty when
        /// nothing was detected, so callers need detection to have run first.
        /// </summary>
        private static string BraravexHeaderSource
        {
            get
            {
                if (MedInstallationType == MedPC_Type.MedPC4)
                {
                    return BraravexHeaderDest;
                }
                else if (MedInstallationType == MedPC_Type.MedPC5)
                {
                    return "BraravexDLL64.hed";
                }
                return ""; // no MedPC detected
            }
        }

        /// <summary>
        /// used first to see if file exists and is same as in program folder
        /// </summary>
        /// <returns></returns>
        public static bool IsHeaderFileInstalled(out bool needRecompile)
        {
            // The destination is always BraravexHeaderDest in the MedPC folder, whichever source
            // variant is installed.
            string destFile = GetMedPCFolder() + BraravexHeaderDest;
            needRecompile = false;
            // Not installed at all: returns false with needRecompile false, so InstallMedPC copies
            // the header without the recompile message.
            if (!File.Exists(destFile))
                return false;
            // Installed but different, or either file unreadable because FileContentsEqual returns
            // false on errors. needRecompile is then set so that InstallMedPC shows its recompile
            // message after copying.
            if (!FileContentsEqual(GetStartFolder + "\\Med\\" + BraravexHeaderSource, destFile))
            {
                needRecompile = true;
                return false;
            }
            return true;
        }

        /// <summary>
        /// used second to see if file is included into user.pas
        /// </summary>
        /// <returns></returns>
        public static bool IsHeaderFileIncluded()
        {
            // Searches user.pas case-insensitively for the header name anywhere in the text,
            // including comments. A missing user.pas makes the StreamReader throw, and
            // InstallMedPC's catch reports that error.
            using (StreamReader stream = new StreamReader(GetMedPcUserPasFile))
            {
                if ((stream.ReadToEnd().IndexOf(BraravexHeaderDest, StringComparison.OrdinalIgnoreCase)) < 0)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the number of boxes as specified in MedPC configuration
        /// </summary>
        /// <returns></returns>
        public static int GetNumMedBoxes()
        {
                // Reads the box count from the MedPC configuration file by parsing the text after
                // the first NUMBOXES, up to the next carriage return, as an integer. For example,
                // a line NUMBOXES 8 gives " 8", which int.TryParse accepts with its surrounding
                // whitespace, returning 8. A missing file, missing field, unparsable text or read
                // error returns 0.
                string path = GetMedPCFolder() + MedConfig;

                if (!File.Exists(path)) return 0;
                string content;

          

                try
                {

                    using (StreamReader stream = new StreamReader(path))
                    {
                        content = stream.ReadToEnd();
                        int ind = content.IndexOf(MedConfigNumBoxesField, StringComparison.OrdinalIgnoreCase);
                        if (ind < 0) return 0;
                        ind += MedConfigNumBoxesField.Length;
                        int indEnd = content.IndexOf('\r', ind);
                        // With no carriage return after the field, the rest of the file is taken.
                        if (indEnd < 0) indEnd = content.Length;
                        string rStr = content.Substring(ind, indEnd - ind);
                        int temp = -1;
                        if (int.TryParse(rStr, out temp))
                        {
                            return temp;
                        }
                        return 0;

                    }

                }
                catch
                {
                    //couldn't open file, so just exit
                }
           
            return 0;
        }

        /// <summary>
        /// Compares the full text of two files ordinally; any exception, such as a missing file,
        /// yields false.
        /// </summary>
        private static bool FileContentsEqual(string file1, string file2)
        {
            try
            {
                using (StreamReader reader1 = new StreamReader(file1))
                {
                    using (StreamReader reader2 = new StreamReader(file2))
                    {
                        string s1 = reader1.ReadToEnd(), s2 = reader2.ReadToEnd();

                        return String.CompareOrdinal(s1, s2) == 0;
                    }
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Path of user.pas in the detected MedPC folder; with no detection it becomes the relative
        /// user.pas.
        /// </summary>
        private static string GetMedPcUserPasFile { get { return GetMedPCFolder() + "user.pas"; } }

        /// <summary>
        /// Detects MedPC, checks the Med source folder and header, and stops if the process is
        /// 64-bit but the installation is MedPC4. It copies the header when that file is absent or
        /// different, then adds an include line to user.pas if no line names the header. A failed
        /// check shows a message and stops, and exceptions from the copy or file edits are caught
        /// and shown.
        /// </summary>
        public static void InstallMedPC()
        {
            // Detection runs here so that MedInstallationType, used by GetMedPCFolder() and
            // BraravexHeaderSource below, is current.
            MedPC_Type t = Preferences.DetermineMedPC_InstallationType();
            if (t == MedPC_Type.None)
                return;
            string typeString = "";
            if (t == MedPC_Type.MedPC5)
                typeString = "Med PC5";
            else if (t == MedPC_Type.MedPC4)
                typeString = "Med PC IV";
            string medStub = GetStartFolder + "\\Med\\";
            if (!Directory.Exists(medStub))
            {
                MessageBox.Show("Missing folder:\r\n\r\n" + medStub + "\r\n\r\nwhich contains files for integration with " + typeString +"\r\nPlease contact software developer");
                return;
            }
            string srcFile = (medStub + BraravexHeaderSource);
            if (!File.Exists(srcFile))
            {
                MessageBox.Show("Missing file: " + srcFile + ", which is needed for integration with " + typeString + "\r\nPlease contact software developer");
                return;
            }

            // DetermineMedPC_InstallationType already rules out MedPC5 in a 32-bit process; this
            // check covers the opposite pairing.
            if (MedInstallationType == MedPC_Type.MedPC4 && Environment.Is64BitProcess)
            {
                // can't use 64-bit DLL with 32-bit Med-PC
                MessageBox.Show("You are running a 64-bit version of NeuroPhys, but a 32-bit version of Med-PC, which is incompatible. Will not attempt Med-PC integration.");
                return;
            }
            try
            {
                bool needRecompile;
                // The header is copied only when it is absent or differs, and an existing file is
                // overwritten.
                if (!IsHeaderFileInstalled(out needRecompile))
                {
                    // The source name differs by Med-PC type, but the destination name is always
                    // BraravexHeaderDest. That lets user.pas include one fixed name.
                    File.Copy(srcFile, GetMedPCFolder() + BraravexHeaderDest, true);
                    if (needRecompile)
                    {
                        MessageBox.Show("NeuroPhys just updated Med-PC integration header file from an older version.\n\nYou should recompile all Med-PC programs.");
                    }
                }
                if (!IsHeaderFileIncluded())
                {
                    string pasFile = GetMedPcUserPasFile;
                    string content = "";
                    using (StreamReader stream = new StreamReader(pasFile))
                    {
                        content = stream.ReadToEnd();
                        int pos = 0;
                        // The include goes after the line containing FILENAME.HED when that text
                        // is found past index 0; otherwise it goes at the end of the file.
                        int existingPos = content.IndexOf("FILENAME.HED", StringComparison.OrdinalIgnoreCase);
                        if (existingPos > 0)
                            pos = skipPastNewline(content, existingPos);
                        else
                            pos = content.Length;
                        // For example, with content "{$I FILENAME.HED}\r\nEND" and FILENAME.HED at
                        // index 4, pos lands on the E of END, so the new include of the
                        // upper-cased header name and its CRLF come just before END.
                        content = content.Insert(pos, "{$I " + BraravexHeaderDest.ToUpper() + "}\r\n");

                    }

                    // Any earlier backup is deleted first, because File.Move throws when the
                    // target file already exists.
                    string backupFile = pasFile + ".bak";
                    if (File.Exists(backupFile))
                    {
                        File.Delete(backupFile);
                    }
                    MessageBox.Show("Detected " + typeString + " installation, and enabled integration with NeuroPhys. Please recompile any Med-PC programs ");
                    // The original is kept as user.pas.bak and the edited text is written under
                    // the original name; the message above is shown before these two steps.
                    File.Move(pasFile, backupFile);
                    File.WriteAllText(pasFile, content);
                }
            }
            catch (Exception e)
            {
                MessageBox.Show("Error while installing Med-PC integration files:" + "\r\n\r\n" + e.Message+"\r\n\r\nPlease contact support@labtools.example");
            }
        }

        /// <summary>
        /// Returns the index of the first character after the first run of CR/LF characters at or
        /// after indexToStart, or s.Length when no such run is followed by another character. For
        /// example, in "ab\r\ncd" from index 0 it passes a and b, counts \r and \n, and returns 4,
        /// the index of c.
        /// </summary>
        private static int skipPastNewline(string s, int indexToStart)
        {
            int ret = 0;
            for (; indexToStart < s.Length; indexToStart++)
            {
                char c = s[indexToStart];
                if (c == '\r' || c == '\n')
                    ret++;
                else
                    if (ret > 0)
                        return indexToStart;
            }
            return s.Length;
        }

        #endregion MedPC integration installation helpers

        /// <summary>
        /// Maps a zero-based box index to a box ID by offsetting FirstBoxID through
        /// BoxID.AddOffset.
        /// </summary>
        public static BoxID GetBoxIDFromIndex(int boxIndex)
        {
            return FirstBoxID.AddOffset(boxIndex);
        }

        /// <summary>
        /// Inverse mapping: with FirstBoxID 3, box ID 5 gives index 2. There is no range check, so
        /// an ID below FirstBoxID gives a negative index.
        /// </summary>
        public static int GetBoxIndexFromID(int boxID)
        {
            return boxID - FirstBoxID.Value;
        }
        
        /// <summary>
        /// Period of one mains cycle. A stored 0 gives 1000/60 ≈ 16.67 ms, 1 gives 20 ms, and any
        /// other number uses the 60 Hz period.
        /// </summary>
        public static double PeriodicNoiseMilliseconds()
        {
            switch ((LineFrequency)(Get(PreferenceInteger.MainsLineFrequency)))
            {
                case LineFrequency.US60Hz:
                    return 1000.0 / 60;

                case LineFrequency.EUR50Hz:
                    return 1000.0 / 50;
                default:
                    return 1000.0 / 60;
            }
        }


        /// <summary>
        /// Returns PeriodicFilterMovingAverage converted to a double, 50.0 unless that field has
        /// been changed.
        /// </summary>
        public static double GetFineTuneAdjustment()
        {
            return (PeriodicFilterMovingAverage);
        }

        /// <summary>
        /// A value of -1 means not yet loaded; Init replaces it through
        /// CachePreferencesProgramSpecific.
        /// </summary>
        private static int cachedFirstBoxID = -1;
        /// <summary>
        /// First box number, returned as a new BoxID on each read. The setter ignores values of 0
        /// or less and writes only the registry, so the getter keeps returning the cached number
        /// until a new process loads it.
        /// </summary>
        public static BoxID FirstBoxID
        {
            get
            {
                if (cachedFirstBoxID<0)
                    cachedFirstBoxID = (int)softwareKey.GetValue("FirstBoxID", 1);
                
                return new BoxID(cachedFirstBoxID);
            }
            set
            {
                if (value.Value <= 0)
                {
                    return;
                }
                softwareKey.SetValue("FirstBoxID", value.Value);
            }
        }

        /// <summary>
        /// Derived value: with FirstBoxID 3 and 4 boxes, the last ID is 3 + 4 - 1 = 6.
        /// </summary>
        public static BoxID LastBoxID { get { return new BoxID(FirstBoxID.Value + NumBoxes - 1); } }


        private static int cachedNumBoxes = -1;
        /// <summary>
        /// Box count. The setter writes only the registry, so the new count appears after the next
        /// launch loads it.
        /// </summary>
        public static int NumBoxes
        {
            get
            {
                // Program.AWSLicenseForm.IsFreeVersion forces a single box, ahead of every other
                // rule.
                if (Program.AWSLicenseForm.IsFreeVersion)
                    return 1;
                // When Get(USVmode) is true, the count is fixed at 4 and the stored value is not
                // consulted.
                if (Get(PreferenceBoolean.USVmode))
                    return 4;
                if (cachedNumBoxes < 0)
                    cachedNumBoxes = (int)softwareKey.GetValue("NumBoxes", 1);
                return cachedNumBoxes;
            }
            set
            {
                softwareKey.SetValue("NumBoxes", value);
            }
        }

        private static int cachedNumUsvBoxes = -1;
        /// <summary>
        /// Same lazy-cache pattern as NumBoxes, without the overrides; the default is 1, and the
        /// setter writes only the registry.
        /// </summary>
        public static int NumUsvBoxes
        {
            get
            {
               
                if (cachedNumUsvBoxes < 0)
                    cachedNumUsvBoxes = (int)softwareKey.GetValue("NumUsvBoxes", 1);

                return cachedNumUsvBoxes;
            }
            set
            {
                softwareKey.SetValue("NumUsvBoxes", value);
            }
        }

        private static int cachedNumOutputs = -1;
        public static int NumOutputs
        {
            get
            {
                if (cachedNumOutputs < 0)
                    cachedNumOutputs = (int)softwareKey.GetValue("NumOutputs", Math.Min(16, Preferences.MAX_INPUTS_OUTPUTS_PER_BOX));
                return cachedNumOutputs;
            }
            set
            {
                // Values above 64 are silently ignored; accepted values go only to the registry.
                if (value > MAX_INPUTS_OUTPUTS_PER_BOX)
                    return;
                softwareKey.SetValue("NumOutputs", value);
            }
        }

        /// <summary>
        /// A value of -1 means not yet loaded; the getter treats only a stored 1 as true.
        /// </summary>
        private static int cachedShowNIskew = -1;
        public static bool ShowNISkewNotSliceSkew
        {
            get
            {
                if (cachedShowNIskew < 0)
                    cachedShowNIskew = (int)softwareKey.GetValue("ShowNISkewNotSliceSkew", 0);
                return cachedShowNIskew == 1;
            }
            set
            {
                // Unlike the other program-specific setters, this one updates the cache as well as
                // the registry, so the change is visible immediately.
                cachedShowNIskew = (value ? 1 : 0);
                softwareKey.SetValue("ShowNISkewNotSliceSkew", cachedShowNIskew);
            }
        }

        /// <summary>
        /// Clamps the simulated channel preference to the range 1 to MAX_SIMULATED_CHANS: 0 becomes
        /// 1, 48 becomes 32, and the default of 16 passes through unchanged.
        /// </summary>
        public static int GetSimulatedChanCount()
        {
            int val = Preferences.Get(PreferenceInteger.SimulatedBoardChannelCount);
            if (val < 1)
                val = 1;
            if (val > MAX_SIMULATED_CHANS)
                val = MAX_SIMULATED_CHANS;
            return val;
        }
        #endregion
    }
}
