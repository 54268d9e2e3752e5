using ClassLibraryShared;

namespace MiteVex.DataStructures
{
    /// <summary>
    /// Represents a single sortable entity, or "virtual unit" (aka "channel"). In the February 2012 documentation, "channel", "sortable unit" and "virtual unit" are synonymous.
    /// </summary>
    public class VirtualUnitInfo : SortInformationChannel
    {
        /// <summary>
        /// What is the index of the box for this virtual channel?
        /// </summary>
        public int BoxIndex;
        /// <summary>
        /// What is the index "within the box" for this virtual channel?
        /// </summary>
        public int VirtualChannelIndex;
        /// <summary>
        /// After a crosspoint change, we need to wait to redraw the plots to see new data. This flag is set to mark that a crosspoint change is currently in effect.
        /// </summary>
        private bool haveCrosspointChange = true;
        private ReferenceID crosspointReference = ReferenceID.AnimalGround;
        private bool exclude;
        private bool recordSpikes;
        private bool recordLfp;
        private bool recordAllFilteredSamples;
        private double gainInDaqBoard;
        /// <summary>
        /// Software reference channel, to be used for spike sorting. If set to "-1" then not using a software reference for this unit. If set to a value >= 0, then this value is the virtual channel index in the DAQ Manager Channel Config that represents the reference site.
        /// </summary>
        public int SoftwareReferenceVirtualChannelIndexSpike = -1;
        /// <summary>
        /// Software reference channel, to be used by as LFP reference. If set to "-1" then not using a software reference for this unit. If set to a value >= 0, then this value is the virtual channel index in the DAQ Manager Channel Config that represents the reference site.
        /// </summary>
        public int SoftwareReferenceVirtualChannelIndexEEG = -1;
        /// <summary>
        /// Gets and sets the internal hardware-like reference that will be applied for this virtual channel. Crosspoint references include the hardware shared reference wires, plus are able to reference to the device Analog Input ground, or the DAQ board's Analog Output ground. Push/Pull does not allow for these references, only software references are available for this setting.
        /// </summary>
        /// <value>The crosspoint reference.</value>
        public ReferenceID CrosspointReference
        {
            get
            {
                return crosspointReference;
            }
            set
            {
                // Setting the same reference again neither raises the change flag nor sends a
                // configuration update, so plots are not held back for nothing.
                if (value != crosspointReference)
                {
                    crosspointReference = value;
                    // Raise the flag before the update event so that any handler reading
                    // CheckCrosspointChangeFlag already sees the change.
                    haveCrosspointChange = true;
                    EventAggregatorPhys.OnUpdatedChannelConfiguration(BoxIndex, VirtualChannelIndex);
                }
            }
        }

        public bool UseLowCutFilter;
        public bool UseHighCutFilter;
        public bool UseLowCutFilterLfp;
        public bool UseHighCutFilterLfp;
        private double lowCutFreq;
        private int highCutFreq;
        private double lowCutFreqLfp;
        private int highCutFreqLfp;
        /// <summary>
        /// Default constructor, for a "virtual" unit which exists as part of the unmanaged list. 
        /// </summary>
        public VirtualUnitInfo()
        {
            // -1 marks a unit that belongs to no box; the setters still send updates carrying
            // these indices.
            BoxIndex = -1; VirtualChannelIndex = -1;
            Preferences.ExperimentType experimentType = Preferences.GetExperimentType();
            if (Preferences.Get(Preferences.PreferenceBoolean.USVmode) == true)
            {
                recordSpikes = false;
                // USV mode takes priority over the experiment type: spikes are off and every
                // filtered sample is recorded. recordLfp is left at its default of false.
                RecordAllFilteredSamples = true;
            }
            else
            {
                // Writes the backing fields directly, so no configuration update event is raised
                // while the object is still being built.
                switch (experimentType)
                {
                    case Preferences.ExperimentType.Spike:
                        recordSpikes = true;
                        recordLfp = false;
                        break;
                    case Preferences.ExperimentType.EEG_LFP:
                    case Preferences.ExperimentType.EEG_sleep:
                        recordSpikes = false;
                        recordLfp = true;
                        break;
                    case Preferences.ExperimentType.None:
                        recordSpikes = false;
                        recordLfp = false;
                        break;
                }
                RecordAllFilteredSamples = false;
            }
        }

        public short BankWithinBox { get; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="_boxIndex"></param>
        /// <param name="unitInBox"></param>
        /// <param name="_bankWithinBox"></param>
        public VirtualUnitInfo(int _boxIndex, int unitInBox, short _bankWithinBox)
        {
            BoxIndex = _boxIndex;
            VirtualChannelIndex = unitInBox;
            BankWithinBox = _bankWithinBox;
            // The board for this box must already exist, because its LFP-filter capability selects
            // the filter defaults.
            SetDefaultConfiguration( EventAggregatorPhys.daqManager.GetBoardFromBoxIndex(_boxIndex).AllowSoftwareLfpFilter() );
        }

        /// <summary>
        /// Used be software referencing in SortingForm
        /// </summary>
        public bool UseSoftwareReference
        {
            get
            {
                // Indexes boardList directly, so a BoxIndex of -1 from the parameterless
                // constructor fails here instead of returning false.
                ADBoard adb = EventAggregatorPhys.boardList[BoxIndex];
                if (adb == null)
                    return false;

                return adb.UseSoftwareReference;
            }
        }

        /// <summary>
        /// Read-and-clear: only the first call after a reference change returns true, so only one
        /// consumer per change sees it.
        /// </summary>
        public bool CheckCrosspointChangeFlag()
        {
            bool wasFlagSet = haveCrosspointChange;
            haveCrosspointChange = false;
            return wasFlagSet;
        }

        public static string GetFormattedGainString(double value) { return Program.FormatValue(value, 1, true, true); }




        public void SetDefaultConfiguration(bool useLfpFilters)
        {
            // These setters raise an update event each time, so one reset sends several updates
            // for this channel.
            Exclude = false;
            RecordAllFilteredSamples = false;
            ThresholdVoltage = -2.5e-05;
            DaqGain = 1;
          Preferences.ExperimentType experimentType = Preferences.GetExperimentType();

          if (Preferences.Get(Preferences.PreferenceBoolean.USVmode) == true)
          {
            RecordSpikes = false;
            RecordLfp = false;
            RecordAllFilteredSamples = true;
          } else
          {

          switch (experimentType)
            {
                case Preferences.ExperimentType.Spike:
                    RecordSpikes = true;
                    RecordLfp = false;
                    RecordAllFilteredSamples = false;
                    break;
                case Preferences.ExperimentType.EEG_LFP:
                case Preferences.ExperimentType.EEG_sleep:
                    // In sleep mode only the first eight channels, 0 to 7, stay included. Setting
                    // the field bypasses the Exclude setter, so no panel rearrangement is
                    // triggered.
                    if (experimentType == Preferences.ExperimentType.EEG_sleep && VirtualChannelIndex >= 8)
                        exclude = true;
                    RecordSpikes = false;
                    RecordLfp = true;
                    RecordAllFilteredSamples = false;
                    break;
                case Preferences.ExperimentType.None:
                    RecordSpikes = false;
                    RecordLfp = false;
                    RecordAllFilteredSamples = false;
                    break;

            }
          }

            // If the reference is already AnimalGround, the setter sees no change and leaves the
            // crosspoint flag alone.
            CrosspointReference = ReferenceID.AnimalGround;
            SoftwareReferenceVirtualChannelIndexSpike = -1;
            SoftwareReferenceVirtualChannelIndexEEG = -1;
            SetFilterDefaults(useLfpFilters);
        }

        public void SetFilterDefaults(bool useLfpFilters)
        {
            UseLowCutFilter = true;
            UseHighCutFilter = true;
            UseLowCutFilterLfp = useLfpFilters;
            UseHighCutFilterLfp = useLfpFilters;
            LowCutFreq = 300;
            HighCutFreq = 6000;
            LowCutFreqLfp = 1;
            // Defaults: a 300 to 6000 Hz spike band and a 1 to 100 Hz LFP band. The LFP filters
            // are on only when the board allows a software LFP filter.
            HighCutFreqLfp = 100;
        }

        public bool Exclude
        {
            get
            {
                return exclude;
            }
            set
            {
                // Only a real change triggers the configuration update and the panel
                // rearrangement.
                if (value != exclude)
                {
                    exclude = value;
                    EventAggregatorPhys.OnUpdatedChannelConfiguration(BoxIndex, VirtualChannelIndex);
                    EventAggregatorPhys.TriggerRearrangePanels(BoxIndex, VirtualChannelIndex);
                }
            }
        }

        /// <summary>
        /// For the free version, channels with index 4 and above always read as not recording. The
        /// stored flags are kept, so they apply again once the condition no longer holds.
        /// </summary>
        private bool NeedOverride { get => (Program.AWSLicenseForm.IsFreeVersion && VirtualChannelIndex >= 4); }

        public bool RecordSpikes
        {
          get
          {
            if (NeedOverride == true)
              return false;
            return recordSpikes;
          }
          set
          {
            recordSpikes = value;

            EventAggregatorPhys.OnUpdatedChannelConfiguration(BoxIndex, VirtualChannelIndex);
          }
        }
        public bool RecordLfp
        {
          get
          {
            if(NeedOverride == true)
              return false;
            return recordLfp;
          }
          set
          {
            recordLfp = value;
            EventAggregatorPhys.OnUpdatedChannelConfiguration(BoxIndex, VirtualChannelIndex);
          }
        }

        bool useForAverageReference = true;
        public bool UseForAverageReference
        {
            get
            {
                return useForAverageReference;
            }
            set
            {
                useForAverageReference = value;
                EventAggregatorPhys.OnUpdatedChannelConfiguration(BoxIndex, VirtualChannelIndex);
            }
        }


        public bool RecordAllFilteredSamples
        {
          get
          {
            if (NeedOverride == true)
              return false;
            return recordAllFilteredSamples;
          }
          set
          {
            // Unlike the other recording flags, this setter raises no configuration update.
            recordAllFilteredSamples = value;
          }
        }

        /// <summary>
        /// A channel counts as disabled when it is excluded or records nothing. Because the getters
        /// are used, free-version override channels above index 3 always count as disabled.
        /// </summary>
        public bool Disabled { get { return (Exclude == true) || ((RecordSpikes == false) && (RecordLfp == false) && (RecordAllFilteredSamples == false)); } }

        public double DaqGain
        {
            get
            {
                // A gain of zero reads as 1, so dividing by DaqGain can never divide by zero.
                return this.gainInDaqBoard == 0 ? 1.0 : this.gainInDaqBoard;
            }
            set
            {
                if (value == 0)
                    value = 1;

                this.gainInDaqBoard = value;
                EventAggregatorPhys.OnUpdatedChannelConfiguration(BoxIndex, VirtualChannelIndex);
            }
        }

        public double LowCutFreq
        {
            get
            {
                return lowCutFreq;
            }
            set
            {
                // Zero or negative cutoffs are clamped to 1 Hz rather than rejected. The same rule
                // applies to the three setters below.
                if (value <= 0f)
                    lowCutFreq = 1;
                else
                    lowCutFreq = value;
                EventAggregatorPhys.OnUpdatedChannelConfiguration(BoxIndex, VirtualChannelIndex);
            }
        }
        public int HighCutFreq
        {
            get
            {
                return highCutFreq;
            }
            set
            {
                if (value <= 0f)
                    highCutFreq = 1;
                else
                    highCutFreq = value;
                EventAggregatorPhys.OnUpdatedChannelConfiguration(BoxIndex, VirtualChannelIndex);
            }
        }

        public double LowCutFreqLfp
        {
            get
            {
                return lowCutFreqLfp;
            }
            set
            {
                if (value <= 0f)
                    lowCutFreqLfp = 1;
                else
                    lowCutFreqLfp = value;
                EventAggregatorPhys.OnUpdatedChannelConfiguration(BoxIndex, VirtualChannelIndex);
            }
        }
        public int HighCutFreqLfp
        {
            get
            {
                return highCutFreqLfp;
            }
            set
            {
                if (value <= 0f)
                    highCutFreqLfp = 1;
                else
                    highCutFreqLfp = value;
                EventAggregatorPhys.OnUpdatedChannelConfiguration(BoxIndex, VirtualChannelIndex);
            }
        }


        /// <summary>
        /// What is the dedicated range of this virtual channel, given the gain of the DAQ and the headstage? This value determines the AD range
        /// </summary>
        public double VoltageRangeAtHeadstage
        {
            get
            {
                ADBoard adb = EventAggregatorPhys.daqManager.GetBoardFromBoxIndex(BoxIndex);
                if (adb == null)
                    return 0;

                // Range at the headstage is the board range divided by this channel's gain, for
                // example 10 / 2 gives 5. If no board is found for the box, this returns 0.
                return adb.GetVoltageRangeAtHeadstageExcludingChannelSpecificGain(BoxIndex) / DaqGain;
            }
        }

        /// <summary>
        /// For quality improvements, ChannelManagerSingleton and SortingForm share the "Primary"
        /// <see cref="VirtualUnitInfo"/> object, and then simply swap out the entire structures of
        /// instances without ever using reference swapping.
        /// </summary>
        /// <param name="src">Source data object.</param>
        public void CopyFrom(VirtualUnitInfo src)
        {
            ThresholdVoltage = src.ThresholdVoltage;
            // Assigns the list reference, so the source and this object share one polygon list
            // afterwards.
            SortPolygonList = src.SortPolygonList;

            // A time cursor is copied only when both of its ends are nonzero, so an unset source
            // cursor does not overwrite this one.
            if (src.TimeCursor[0] != 0
                && src.TimeCursor[1] != 0)
                TimeCursor = src.TimeCursor;

            UseLowCutFilter = src.UseLowCutFilter;
            UseHighCutFilter = src.UseHighCutFilter;
            LowCutFreq = src.LowCutFreq;
            HighCutFreq = src.HighCutFreq;
            // Fields are assigned directly here, so copying does not set the crosspoint change
            // flag, raise events or rearrange panels.
            crosspointReference = src.crosspointReference;
            SoftwareReferenceVirtualChannelIndexSpike = src.SoftwareReferenceVirtualChannelIndexSpike;
            SoftwareReferenceVirtualChannelIndexEEG = src.SoftwareReferenceVirtualChannelIndexEEG;
            useForAverageReference = src.useForAverageReference;
            DaqGain = src.DaqGain;
            exclude = src.exclude;
            // When LFP settings are reset at launch, this object keeps its own LFP filter settings
            // and the source's are ignored.
            if (Preferences.Get(Preferences.PreferenceBoolean.ResetLfpFilterSettingsUponLaunch) == false)
            {
                UseLowCutFilterLfp = src.UseLowCutFilterLfp;
                UseHighCutFilterLfp = src.UseHighCutFilterLfp;
                LowCutFreqLfp = src.LowCutFreqLfp;
                HighCutFreqLfp = src.HighCutFreqLfp;
            }

            // In USV mode, spike and LFP recording are forced off instead of copied.
            // RecordAllFilteredSamples is never copied.
            if (Preferences.Get(Preferences.PreferenceBoolean.USVmode) == false)
            {
              recordSpikes = src.recordSpikes;
              recordLfp = src.recordLfp;
            } else
            {
              recordSpikes = false;
              recordLfp = false;
            }
        }


        /// <summary>
        /// Something like a filter setting changed. Force a recalulation of filters
        /// </summary>
        public void UpdateChannelManager()
        {
            EventAggregatorPhys.OnUpdatedChannelConfiguration(BoxIndex, VirtualChannelIndex);
        }

    }//end VirtualUnitInfo
}
