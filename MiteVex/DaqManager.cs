/*
 * Finds the acquisition devices available on this machine, keeps a per-station device map saved as
 * XML, and turns that map into running board objects and channel arrays. The constructor runs
 * FindDaqDevices, then LoadDaqMap, then AssignDaqDevices, because validation and setup need both
 * the device list and the loaded map. AssignDaqDevices may show setup dialogs, replace or resize
 * DaqMapObject and change Preferences.NumBoxes. Configure must be called after the constructor,
 * since it relies on ChannelConfig and EphysData. The static guessHaveNI flag is shared between
 * LoadDaqMap and BackCompatibilityGetKeyFromIndex while an older map is being migrated.
 */
using System;
using System.Windows.Forms;

using MiteVex.DataStructures;
using MiteVex.Library;

namespace MiteVex
{
    class DaqManager
    {
        /// <summary>
        /// Looked up by integer index, by string key and by box descriptor. A descriptor lookup
        /// returns null when the device is absent. The constructor replaces this initial empty
        /// dictionary with the result of FindDaqDevices.
        /// </summary>
        public DaqDict AvailableDaqDevices = new DaqDict();
        public int NumDaqsCreated = 0;
        /// <summary>
        /// Holds one slot per station, sized to Preferences.NumBoxes and indexed by station. A slot
        /// stays null when its station is unassigned or skipped. Bank stations after the first
        /// share the previous station's board reference.
        /// </summary>
        public ADBoard[] DaqInstancesInUse;
        /// <summary>
        /// Loaded from XML in the constructor, and replaced by a one-station map when only the
        /// simulated device exists. The setup forms edit it and SaveDaqMap writes it back to the
        /// same file.
        /// </summary>
        public DaqMap DaqMapObject;
        public FormChannelManager channelManager;
        /// <summary>
        /// Set when DAQ_NI.AppendBoardInfo throws; a placeholder device entry is then added in
        /// place of real NI boards.
        /// </summary>
        public bool MissingNiDaqDriver = false;
        /// <summary>
        /// Set when an NI board instance is created, or when a missing device whose ID starts with
        /// "Dev" is mapped during CreateDaqObjectsFromMap.
        /// </summary>
        public bool UsingNiDaqBoards = false;

        /// <summary>
        /// These static forms are built once, using the map and device dictionary of the first
        /// manager that opens them. Every later call reuses the same form instances.
        /// </summary>
        public static FormSetupMultipleStations formSelectDaq;
        public static FormSetupSingleStation formBasicSelectDaq;

        /// <summary>
        /// FindDaqDevices appends the simulated device before any other, and DefaultDevice reads
        /// the entry at this index.
        /// </summary>
        const int DEFAULT_DEVICE_INDEX = 0;

        public EphysChannelConfig ChannelConfig { get; protected set; }
        public EphysRawData EphysData { get; protected set; }
        readonly ControlRasters controlRasters;
        /// <summary>
        /// Reset to false at the start of each migration in LoadDaqMap, and set once the old index
        /// 1 is met. After that, every later index in the same migration is decoded through the NI
        /// compatibility list.
        /// </summary>
        static bool guessHaveNI = false;

        /// <summary>
        /// When true, LoadDaqMap migrates every descriptor, even those that already carry a proper
        /// UniqueID.
        /// </summary>
        private readonly bool SIMULATE_MISSING_ID = false;
        /// <summary>
        /// Makes the migration notice appear at most once per manager, even when several
        /// descriptors need converting.
        /// </summary>
        private bool shownUpgradeError = false;

        // Pass firstRun as a parameter so we don't have to grab more control over the UI in setup
        public DaqManager(ControlRasters controlRasters, bool firstRun)
        {
            // Kept so that CreateDaqObjectsFromMap can pass it to each DAQ_NI instance it creates.
            this.controlRasters = controlRasters;

            AvailableDaqDevices = FindDaqDevices();
            // The map must be loaded before AssignDaqDevices, which validates it against the
            // devices just found or replaces it.
            DaqMapObject = LoadDaqMap(out bool foundValidFile);

            if (Program.splashScreen != null)
            {
                Program.splashScreen.UpdateLabelText("Detecting hardware ....", 1);
            }

            // This call can open dialogs, save the map and grow it to Preferences.NumBoxes before
            // the channel structures are built.
            AssignDaqDevices(firstRun, foundValidFile);

            if (Program.splashScreen != null)
            {
                Program.splashScreen.UpdateLabelText("Initializing data structures ....", 1);
            }

            // build channel arrays
            ChannelConfig = new EphysChannelConfig(AvailableDaqDevices);
            // The channel configuration is sized from every available device, not only from the
            // ones mapped to stations.
            EphysData = new EphysRawData(ChannelConfig);
        }

        /// <summary>
        /// The call order matters here. Boards are created first, and they receive EphysData.
        /// AllocateAll then runs. CreateArrays builds VirtualUnitInfoArray, which
        /// PopulateVirtualUnitArrays fills using DaqInstancesInUse. The channel manager is created
        /// last, so it reads the finished configuration.
        /// </summary>
        public void Configure()
        {
            CreateDaqObjectsFromMap();
            EphysData.AllocateAll();
            ChannelConfig.CreateArrays(DaqMapObject);
            PopulateVirtualUnitArrays();
            ChannelConfig.CreateDefaultVirtualToPhysicalChannelMap(DaqMapObject);
            CreateChannelManager();
        }

        /// <summary>
        /// The simulated device is always added first. NI devices come next, falling back to a
        /// placeholder if the driver call throws, then the two JAGA kinds, whose exceptions are
        /// ignored so that an absent board adds nothing. A full-device or free license sets the
        /// flag passed for every device kind; otherwise each kind checks its own license feature.
        /// </summary>
        DaqDict FindDaqDevices()
        {
            DaqDict daqDicts = new DaqDict();

            DAQ_Simulated.AppendBoardInfo(ref daqDicts);  // always add simulated device

            bool visible = Program.AWSLicenseForm.HaveAllDaq || Program.AWSLicenseForm.IsFreeVersion;
            try
            {
                DAQ_NI.AppendBoardInfo(ref daqDicts, visible || Program.AWSLicenseForm.HasFeature[LicenseChecker.FEATURE_NIDAQ]);
            }
            catch (Exception)
            {
                // CreateDaqObjectsFromMap falls back to the "NI placeholder" key for missing IDs
                // that start with "Dev".
                DAQ_NI_placeholder.AppendBoardInfo(ref daqDicts);
                MissingNiDaqDriver = true;
            }

            // Both JAGA device kinds are gated by this one flag.
            bool mirrorNiDAQ_HaveStuff = visible || Program.AWSLicenseForm.HasFeature[LicenseChecker.FEATURE_JAGA];
            try
            {
                DAQ_JAGA.AppendBoardInfo(ref daqDicts, mirrorNiDAQ_HaveStuff);
            }
            catch
            {
            } // returns nothing in case of no board

            try
            {
                DAQ_JAGA_Penny.AppendBoardInfo(ref daqDicts, mirrorNiDAQ_HaveStuff);

            }
            catch
            {
            } // returns nothing in case of no board

            return daqDicts;
        }

        /// <summary>
        /// Takes one of three paths depending on how many devices were found: none, the simulated
        /// device only, or real hardware. With real hardware it either runs a setup dialog or
        /// checks the stored map against the current devices. It returns false when no devices
        /// exist or the user cancels setup. Every path that returns true ends by growing the map to
        /// Preferences.NumBoxes.
        /// </summary>
        public bool AssignDaqDevices(bool firstRun, bool foundValidFile)
        {
            // A count of zero means even the simulated device could not be added.
            if (AvailableDaqDevices.Count == 0)
            {
                // System Error
                MessageBox.Show("No electrophysiological devices were found, not even simulated device. Please contact software developer for help.");
                return false;
            }
            else if (AvailableDaqDevices.Count == 1) // just simulated devices
            {
                // Did not find any actual devices
                Program.ModelessWarnings("\r\n\r\nYou have not installed any electrophysiological device on this computer.\r\n\r\nYou can only run behavior sessions will work fine, or view demo electrophysiological signals.");

                // Make empty slots for first station with just simulated
                DaqMapObject = new DaqMap(1);

                // With only the simulated device, any loaded map is discarded. Station 0 is then
                // given the simulated device with its full analog input channel count.
                var defaultSimulatedDevice = DefaultDevice();
                DaqMapObject.DaqBoxDescriptorArray[0] = new DaqMap.DaqBoxDescriptor(defaultSimulatedDevice.NumMaxAvailableAnalogInputChannels, defaultSimulatedDevice.DeviceIdentifier);
            }
            else
            {
                // Setup runs in any of three cases: a first run, a missing or invalid file, or a
                // valid map with no devices in use while an experiment type other than None is
                // selected.
                bool needToConfigure = false;

                if (firstRun)
                {
                    MessageBox.Show(
                        "It appears you are either running this program for the first time, or have just activated a new license key." +
                        "\r\n\r\nThank you for your interest and support.\r\n\r\nYou will now be asked to configure your electrophysiological hardware." +
                        "\r\n\r\nYou can change this later in the \"Tools\"->\"Setup\" menus", "Notification");
                    needToConfigure = true;
                }
                else if (!foundValidFile)
                {
                    MessageBox.Show("Previous electrophysiological hardware configuration file is missing, invalid, or is for an earlier version." +
                        "\r\n\r\nYou will now be asked to configure your electrophysiology hardware.\r\n\r\nYou can change this later in the \"Tools\"->\"Setup\" menus");
                    needToConfigure = true;
                }
                else if (DaqMapObject.CountDevicesInUse() == 0 & Preferences.GetExperimentType() != Preferences.ExperimentType.None)
                {
                    MessageBox.Show("No electrophysiology hardware is selected." +
                        "\r\n\r\nYou will now be asked to configure your electrophysiology hardware." +
                        "\r\n\r\nYou can change this later in the \"Tools\"->\"Setup\" menus");
                    needToConfigure = true;
                }

                if (needToConfigure)
                {
                    // Only the device is used here, to decide whether NI boards can raise the
                    // station count; the index output is ignored.
                    var bestAvailableDevice = GetFirstLicensedDeviceAvailableIndex(out var index);

                    // The station count starts from the current map length, with a minimum of 1.
                    int numMaxBoxes = DaqMapObject.DaqBoxDescriptorArray.Length;
                    if (numMaxBoxes == 0) numMaxBoxes = 1;

                    // Boosts number of stations if NI board has enough channels
                    if (bestAvailableDevice != null && bestAvailableDevice.IsNiDAQ())
                    {
                        try
                        {
                            // A failed NI count is ignored, which keeps the earlier value.
                            // Example: a map length of 1 and four NI stations counted gives
                            // NumBoxes 4, so the advanced form opens unless this is a first run.
                            DAQ_NI.CountNIBoards(out int numStationsByNi);
                            if (numStationsByNi > numMaxBoxes) numMaxBoxes = numStationsByNi;
                        }
                        catch
                        {
                        }
                    }

                    Preferences.NumBoxes = numMaxBoxes;
                    Preferences.CachePreferences();

                    // Run a formSelectDaq, as per new system
                    if (firstRun | numMaxBoxes <= 1)
                    {
                        // A first run always uses the single-station form, whatever the station
                        // count. Any other run uses it only when there is at most one station.
                        if (!ShowBasicSetupForm(false))
                        {
                            MessageBox.Show("You did not choose any electrophysiology device. You can still run behavior-only sessions.");
                            // On cancel, the default experiment type falls back to None,
                            // and the method returns before the map is saved or resized.
                            Preferences.Set(Preferences.PreferenceInteger.DefaultExperimentType, (int)Preferences.ExperimentType.None);
                            return false;
                        }
                    }
                    else
                    {
                        if (!ShowAdvancedSetupForm(false, firstRun))
                        {
                            MessageBox.Show("You did not choose any electrophysiology devices. You can still run behavior-only sessions.");
                            Preferences.Set(Preferences.PreferenceInteger.DefaultExperimentType, (int)Preferences.ExperimentType.None);
                            return false;
                        }
                    }
                    SaveDaqMap();
                }
                else
                {
                    // make sure stored settings still match
                    for (int i = 0; i < DaqMapObject.DaqBoxDescriptorArray.Length; i++)
                    {
                        // Checks each assigned station against the device that now carries its ID.
                        // A device that has vanished is only logged here; CreateDaqObjectsFromMap
                        // warns about it later.
                        var DaqBoxDescriptorHere = DaqMapObject.DaqBoxDescriptorArray[i];
                        if (DaqBoxDescriptorHere == null || DaqBoxDescriptorHere.IsUnassigned()) continue;
                        var newDeviceFromID = AvailableDaqDevices[DaqBoxDescriptorHere];
                        if (newDeviceFromID == null)
                        {
                            Program.AppendDiagnosticLogTextTimestamp("Configuration refers to electrophysiology device " + DaqBoxDescriptorHere.UniqueID + " which is not available. Did you uninstall it?");
                            continue; ;
                        }

                        // check sure we don't think it's multi board, but its not
                        bool removeDevice = false;
                        // A bank number above 0 on a device with at most one bank cannot be valid,
                        // so the station is cleared.
                        if (newDeviceFromID.BanksPerDevice <= 1 && DaqBoxDescriptorHere.Bank > 0)
                        {
                            removeDevice = true;
                        }

                        // check that channel count hasn't changed
                        if ((DaqBoxDescriptorHere.BankMode && DaqBoxDescriptorHere.NumChannels != newDeviceFromID.MaxChannelsPerBank) ||       // Banks
                            (!DaqBoxDescriptorHere.BankMode && DaqBoxDescriptorHere.NumChannels != newDeviceFromID.NumMaxAvailableAnalogInputChannels)) // Boards
                        {
                            // A bank-mode station is compared with MaxChannelsPerBank, and a
                            // board-mode station with the total channel count. Simulated devices
                            // keep their assignment and only get the warning. Example: a real
                            // board stored with 32 channels that now reports 64 is cleared.
                            if (!newDeviceFromID.IsSimulated())
                            {
                                removeDevice = true;
                            }

                            // Don't stop, just give warning and update
                            MessageBox.Show("Warning: device for box " + Preferences.FirstBoxID.AddOffset(i) + " has channel count " + newDeviceFromID.NumMaxAvailableAnalogInputChannels +
                                ", but was previously " + DaqBoxDescriptorHere.NumChannels + ". Did you install new hardware?");
                            Program.AppendDiagnosticLogTextTimestamp("Warning: device for box " + Preferences.FirstBoxID.AddOffset(i) + " has different channel count than before " + newDeviceFromID.NumMaxAvailableAnalogInputChannels +
                                " vs " + DaqBoxDescriptorHere.NumChannels + ".");
                        }

                        if (removeDevice)
                        {
                            MessageBox.Show("Electrophysiology hardware for station " + Preferences.FirstBoxID.AddOffset(i) + " has changed." +
                                "\n\nConfiguration will be removed, and you need to run Tools->Setup DAQ to reconfigure.");
                            // Replaced with a new default descriptor; the user has to rerun setup
                            // to assign this station again.
                            DaqMapObject.DaqBoxDescriptorArray[i] = new DaqMap.DaqBoxDescriptor();
                        }
                    }
                }
            }

            // allow space for advanced boxes
            if (Preferences.NumBoxes > DaqMapObject.DaqBoxDescriptorArray.Length)
            {
                // The map only grows to fit more stations here; it is never shrunk. Example:
                // NumBoxes 4 with a map of 2 entries is resized to 4.
                DaqMapObject.Resize(Preferences.NumBoxes);
            }

            return true;
        }

        /// <summary>
        /// Walks the map in station order, up to NumBoxes, and builds at most one board per
        /// station. daqIndexer counts the distinct board instances created and is written into each
        /// descriptor. Channel counts are refreshed from the current device before the board is
        /// built. Always returns true.
        /// </summary>
        bool CreateDaqObjectsFromMap()
        {
            // Rebuilt on each call and sized by NumBoxes rather than by the map length. Stations
            // beyond NumBoxes are skipped below.
            DaqInstancesInUse = new ADBoard[Preferences.NumBoxes];

            // Replaced with 16 outer slots, each null until assigned.
            ChannelConfig.PhysicalChannelInfoArray = new PhysicalUnitInfo[16][];

            int daqIndexer = 0;
            for (int i = 0; i < DaqMapObject.DaqBoxDescriptorArray.Length; i++)
            {
                if (i >= Preferences.NumBoxes)
                {
                    break;
                }

                var boxDescriptor = DaqMapObject.DaqBoxDescriptorArray[i];

                if (boxDescriptor == null || boxDescriptor.IsUnassigned())
                {
                    continue;
                }

                var deviceFromID = AvailableDaqDevices[boxDescriptor];
                if (deviceFromID == null)
                {
                    MessageBox.Show("Electrophysiology device \"" + boxDescriptor.UniqueID + "\"  for station " + Preferences.FirstBoxID.AddOffset(i) +
                        " is no longer present.\r\n\r\nWas it unplugged? To use this device, please plug it back in, then restart app. If you no longer want to use this device, please rerun Tools->Setup");
                    // A missing device whose ID starts with "Dev" takes the NI placeholder if one
                    // is present, so its station still gets a board. Any other missing device
                    // leaves its slot null.
                    if(boxDescriptor.UniqueID.StartsWith("Dev"))
                    {
                        UsingNiDaqBoards = true;
                        if (AvailableDaqDevices.ContainsKey("NI placeholder"))
                        {
                            deviceFromID = AvailableDaqDevices["NI placeholder"];
                        }
                        else
                        {
                           continue;
                        }
                    }
                    else
                    {
                        continue;
                    }

                }
                // In bank mode on a device with a single bank, bank 0 becomes a board-mode station
                // using all channels, and any higher bank is cleared from the map. On a multi-bank
                // device, the channel count becomes the per-bank count.
                if (boxDescriptor.BankMode)
                {
                    if(deviceFromID.BanksPerDevice <= 1)
                    {
                        if (boxDescriptor.Bank > 0)
                        {
                            DaqMapObject.SetDevice(i, null);
                            continue;
                        }
                        else
                        {
                            boxDescriptor.BankMode = false;
                            boxDescriptor.NumChannels = deviceFromID.NumMaxAvailableAnalogInputChannels;
                        }
                    }
                    else
                    {
                        boxDescriptor.NumChannels = deviceFromID.MaxChannelsPerBank;
                    }
                }
                else
                {
                    boxDescriptor.NumChannels = deviceFromID.NumMaxAvailableAnalogInputChannels;
                }
               
                // A bank above 0 reuses the previous station's board only when that board exists,
                // has several banks and has the same identifier. daqIndexer - 1 is then the
                // instance created for the earlier bank. Example: stations 0 and 1 on one 2-bank
                // device both get instance index 0, and daqIndexer ends at 1. If the conditions
                // fail, the slot stays null.
                if (boxDescriptor.Bank > 0)
                {
                    if (i <= 0) continue;
                    var ADB = DaqInstancesInUse[i - 1];
                    if (ADB != null && ADB.DevInfo.BanksPerDevice > 1 && ADB.DevInfo.DeviceIdentifier == deviceFromID.DeviceIdentifier)
                    {
                        DaqInstancesInUse[i] = DaqInstancesInUse[i - 1];
                        boxDescriptor.SetDeviceInstanceIndex(daqIndexer - 1);
                        ADB.SetPreampGainBank(boxDescriptor.Bank, boxDescriptor.PreampGain);

                    }
                    continue;
                }

                
                
                // Compares this descriptor with every earlier one using IsSame. A repeat is
                // replaced by an empty station and gets no board. Bank stations above 0 never
                // reach this check.
                if (!deviceFromID.AllowMultipleInstances)
                {
                    // Check if we've got two of the same board setups by mistake
                    var alreadyInUse = false;
                    for (int backTrackingIterator = 0; backTrackingIterator < i; backTrackingIterator++)
                    {
                        if (DaqMap.DaqBoxDescriptor.IsSame(boxDescriptor, DaqMapObject.DaqBoxDescriptorArray[backTrackingIterator]))
                        {
                            MessageBox.Show("Device is repeated twice in configuration. Will remove duplidate device, but you should please rerun Tools->Setup.");
                            alreadyInUse = true;
                            DaqMapObject.DaqBoxDescriptorArray[i] = DaqMap.DaqBoxDescriptor.GetEmptyStation();
                            break;
                        }
                    }

                    if (alreadyInUse) continue;
                }

                // The device info type is matched exactly with GetType, so a subclass falls
                // through to the last branch and gets a simulated board.
                if (deviceFromID.GetType() == typeof(DAQ_Simulated.DeviceInfoSimulated))
                {
                    DaqInstancesInUse[i] = new DAQ_Simulated(EphysData, deviceFromID, daqIndexer, i);
                }
                else if (deviceFromID.GetType() == typeof(DAQ_JAGA.DeviceInfoJingaHi))
                {
                    DaqInstancesInUse[i] = new DAQ_JAGA(EphysData, deviceFromID, daqIndexer, i);
                }
                else if (deviceFromID.GetType() == typeof(DAQ_JAGA_Penny.DeviceInfoJingaHiPenny))
                {
                    DaqInstancesInUse[i] = new DAQ_JAGA_Penny(EphysData, deviceFromID, daqIndexer, i);
                }
                else if (deviceFromID.GetType() == typeof(DAQ_NI.DeviceInfoNI))
                {
                    DaqInstancesInUse[i] = new DAQ_NI(controlRasters, EphysData, (DAQ_NI.DeviceInfoNI)deviceFromID, daqIndexer, i, boxDescriptor.BankMode);
                    // Only NI boards, and bank stations sharing a board above, have the stored
                    // preamp gain applied for their bank.
                    DaqInstancesInUse[i].SetPreampGainBank(boxDescriptor.Bank, boxDescriptor.PreampGain);
                    UsingNiDaqBoards = true;
                }
                else if (deviceFromID.GetType() == typeof(DAQ_NI_placeholder.DeviceInfoNIplaceholder))
                {
                    // A separate driver-instructions window opens for each station that resolves
                    // to the placeholder.
                    DaqInstancesInUse[i] = new DAQ_NI_placeholder(EphysData, (DAQ_NI_placeholder.DeviceInfoNIplaceholder)deviceFromID, daqIndexer, i, boxDescriptor.BankMode);
                    // Message box only shows when we can't detect NI drivers, but have tried to assign NI devices
                    Form driverInstructionsForm = new FormNIDaqInstructions
                    {
                        Controls = {Program.MakePanelWithDriverInstructions()},
                        TopMost = true
                    };
                    driverInstructionsForm.Show();
                }
                else
                {
                    GalmevanLibrary.Tools.ModelessMessageBox("Warning: Unrecognized DAQ device type " + deviceFromID.GetType());
                    DaqInstancesInUse[i] = new DAQ_Simulated(EphysData, deviceFromID, daqIndexer, i);
                }
                // Reached only when a new board was constructed, so shared or skipped stations do
                // not advance the instance count.
                boxDescriptor.SetDeviceInstanceIndex(daqIndexer);
                daqIndexer += 1;
            }
            return true;
        }

        // set up parameters for VirtualUnitInfo, to create default mapping
        void PopulateVirtualUnitArrays()
        {
            // The bound is the length of DaqInstancesInUse, and the map length also caps it when
            // the map is shorter.
            for (int boxIndex = 0; boxIndex < MaxAvailableBoxIndexOneBased; boxIndex++)
            {
                if (boxIndex >= DaqMapObject.DaqBoxDescriptorArray.Length)
                {
                    break;
                }

                var boxDescriptor = DaqMapObject.DaqBoxDescriptorArray[boxIndex];

                if (boxDescriptor == null || boxDescriptor.IsUnassigned())
                {
                    continue;
                }

                var assignedDaq = DaqInstancesInUse[boxIndex];

                if (assignedDaq == null)
                {
                    continue; // not expected
                }

                // One VirtualUnitInfo is created for each entry that CreateArrays sized for this
                // station.
                for (int virtualUnitInfoIndex = 0; virtualUnitInfoIndex < ChannelConfig.VirtualUnitInfoArray[boxIndex].Length; virtualUnitInfoIndex++)
                {
                    var x = assignedDaq.bufferConfig;

                    // A zero per-bank channel count would make the division below fail, so the
                    // station's entries are left unset.
                    if (assignedDaq.DevInfo.MaxChannelsPerBank == 0)
                        break;

                    // Example: with 16 channels per bank, virtual index 20 falls in bank 1.
                    int bank = virtualUnitInfoIndex / assignedDaq.DevInfo.MaxChannelsPerBank;

                    var virtualUnitInfo = ChannelConfig.VirtualUnitInfoArray[boxIndex][virtualUnitInfoIndex] = new VirtualUnitInfo(boxIndex, virtualUnitInfoIndex, (short)bank)
                    {

                    };

                    var v = virtualUnitInfo;
                    for (int i = 0; i < v.TimeCursor.Length; i++)
                    {
                        // The sample rate is scaled and truncated, then capped at
                        // SpikeWaveNumSamples. Example: a rate of 40000 gives cursors at 3 and 9
                        // samples.
                        v.TimeCursor[0] = Math.Min(x.SpikeWaveNumSamples, (int)(assignedDaq.VirtualAcquisitionSampleRate * 0.000075));
                        v.TimeCursor[1] = Math.Min(x.SpikeWaveNumSamples, (int)(assignedDaq.VirtualAcquisitionSampleRate * 0.000225));
                    }
                }
            }
        }

        /// <summary>
        /// A new channel manager is created on every Configure, with grids built from the current
        /// ChannelConfig.
        /// </summary>
        void CreateChannelManager()
        {
            channelManager = new FormChannelManager();
            channelManager.AddGrids(ChannelConfig);
            channelManager.UpdateFromConfig(ChannelConfig);
        }

        /// <summary>
        /// Returns null before Configure has run or when the index is out of range. A null result
        /// can also mean the station has no board.
        /// </summary>
        public ADBoard GetBoardFromBoxIndex(int boxIndex)
        {
            if (DaqInstancesInUse == null || boxIndex < 0 || boxIndex >= DaqInstancesInUse.Length)
            {
                return null;
            }
            return DaqInstancesInUse[boxIndex];
        }

        /* Find first valid */
        public ADBoardCollection.DeviceInfo GetFirstLicensedDeviceAvailableIndex(out int index)
        {
            // With a single device, that device is returned with index 0 even if it is not
            // enabled. Otherwise the first enabled device in enumeration order is returned with
            // its GetIndex position. When none is enabled, the result is null with index -1.
            if (AvailableDaqDevices.Count == 1)
            {
                index = 0;

                foreach (var c in AvailableDaqDevices)
                {
                    return c;
                }
            }
            else
            {
                foreach (var c in AvailableDaqDevices)
                {
                    index = AvailableDaqDevices.GetIndex(c);
                    if (c.Enabled) return c;
                }
            }

            index = -1;
            return null;
        }

        public ADBoardCollection.DeviceInfo DefaultDevice()
        {
            // Uses the integer indexer, so this returns whichever device sits first in the
            // dictionary.
            return AvailableDaqDevices[DEFAULT_DEVICE_INDEX];
        }

        /// <summary>
        /// The dialog is opened with the first licensed device preselected. Cancel returns false
        /// without saving. Confirming saves the map, and fires the relaunch event when asked, even
        /// if nothing changed.
        /// </summary>
        public bool ShowBasicSetupForm(bool requireRelaunchIfChanged)
        {
            if (formBasicSelectDaq == null)
            {
                formBasicSelectDaq = new FormSetupSingleStation(DaqMapObject, AvailableDaqDevices);
            }
            var f = formBasicSelectDaq;

            var bestAvailableDevice = GetFirstLicensedDeviceAvailableIndex(out var index);

            f.SetSelection(index);
            if (f.ShowDialog() == DialogResult.Cancel)
            {
                return false;
            }


            SaveDaqMap();

            if (requireRelaunchIfChanged)
            {
                EventAggregatorPhys.TriggerRelaunchInterface();
            }

            return true;
        }

        /// <summary>
        /// On a first run the form auto-assigns the map before it opens. The relaunch event fires
        /// only when asked and the form reports changes. The change flag is cleared after each
        /// confirmed dialog but left as it is on cancel.
        /// </summary>
        public bool ShowAdvancedSetupForm(bool requireRelaunch, bool firstRun)
        {
            if (formSelectDaq == null)
            {
                formSelectDaq = new FormSetupMultipleStations(DaqMapObject, AvailableDaqDevices);
            }

            FormSetupMultipleStations f = formSelectDaq;

            if (firstRun)
            {
                f.AutoAssignMap();
            }

            GetFirstLicensedDeviceAvailableIndex(out int index);

            f.SetSelection(index);

            if (f.ShowDialog() == DialogResult.Cancel)
            {
                return false;
            }

            SaveDaqMap();
            if (requireRelaunch)
            {
                // prompt restart
                if (f.anyChanges)
                {
                    // change visual interface to match
                    EventAggregatorPhys.TriggerRelaunchInterface(); //also triggers event to call Program.LoadSettings(daqManager)

                }
            }
            f.anyChanges = false; // only matters for relaunch in the future


            return true;
        }

        // Extra code to map from formula based on NI-DAQ when sorting by indexes instead of key
        public static string BackCompatibilityGetKeyFromIndex(int index)
        {
            // Basically it's the old formula for determining what board is connected - since we always assigned -1 when no NI boards are found even if using the simulated one
            // we have to use what NI detection has found and see if it is "true" in which case we can shift our indexes by one to account for NI device existing

            if(!guessHaveNI)
            {
                // These will never change
                switch (index)
                {
                    // Converts an integer device index stored by older map files into a device
                    // key. Index 1 marks NI as present and falls through to the NI list below.
                    // Example: index 1 gives backCompatibilityMap[0]. Once guessHaveNI is set,
                    // index 2 gives map[1], and -1 gives "unassigned".
                    case -1:
                        return "unassigned";
                    case 0:
                        return "Simulated";
                    case 1:
                        guessHaveNI = true;
                        // Will select one of the next set before returning from this function
                        break;
                    case 2:
                        return "JAGA16";
                    case 3:
                        return "JAGAPenny";
                    default:
                        Program.AppendDiagnosticLogTextTimestamp("Configuration refers to electrophysiological device index " + index + " which is not available. Did you uninstall it?");
                        return "unassigned";

                }
            }

            if (guessHaveNI)
            {
                // The NI codes are hard set to start from 0, so the next three are just checking out device assignment before shifting down by ONE
                int convertIndex = index - 1;
                if(convertIndex >=0 && convertIndex < DAQ_NI.backCompatibilityMap.Count)
                    return DAQ_NI.backCompatibilityMap[convertIndex];
            }

            return "unassigned";

        }


        /// <summary>
        /// A file counts as valid when it deserializes to a map whose descriptor array is not null.
        /// Descriptors whose UniqueID is "xxx" get a key derived from their stored DeviceIndex.
        /// Otherwise a new map sized to Preferences.NumBoxes is returned with foundValidFile false.
        /// </summary>
        public DaqMap LoadDaqMap(out bool foundValidFile)
        {
            Xml.ReadXml(out DaqMap configFile, Preferences.XmlDaqMapFile);
            if (configFile != null && configFile.DaqBoxDescriptorArray != null)
            {
                foundValidFile = true;

                // Hacky guessing so we can attempt to upgrade any previously made hardware choices if they are stored by index instead of keyName
                guessHaveNI = false;
                foreach (var descriptor in configFile.DaqBoxDescriptorArray)
                {
                    // && binds tighter than ||, so the forcing flag alone is enough to migrate a
                    // descriptor.
                    if (!(descriptor != null && descriptor.UniqueID == "xxx" || SIMULATE_MISSING_ID))
                        continue;
                    if (!shownUpgradeError)
                    {
                        MessageBox.Show("Program has detected electrophysiological configuration file created by older version of this software. Program will attempt to migrate configuration to new format, but please rerun Tools->Setup to make sure migration is correct.");
                        shownUpgradeError = true;
                    }
                    descriptor.UniqueID = BackCompatibilityGetKeyFromIndex(descriptor.DeviceIndex);
                }

                return configFile;
            }

            foundValidFile = false;
            return new DaqMap(Preferences.NumBoxes); 
        }


        /// <summary>
        /// Writes to the same preferences path that LoadDaqMap reads.
        /// </summary>
        public void SaveDaqMap()
        {
            Xml.WriteXml(DaqMapObject, Preferences.XmlDaqMapFile);
        }

        /// <summary>
        /// Builds a tab-separated text table. It needs Configure to have run, because it reads
        /// DaqInstancesInUse. Each non-null slot is listed, so a board shared by bank stations
        /// appears once per station.
        /// </summary>
        public string GetAssignmentReport(bool includeAvailableDevices)
        {
            string devicelist = "";
            if (includeAvailableDevices)
            {
                devicelist = "Available devices:\r\n\r\n";
                if (AvailableDaqDevices.Count > 0)
                {
                    devicelist += "Device ID:\tDevice type:\r\n";
                    devicelist += "============\t==============\r\n";
                    foreach (var daqBaseObj in AvailableDaqDevices)
                    {
                        devicelist += daqBaseObj.DeviceIdentifier + "\t" + daqBaseObj.DevSubTypeName + "\r\n";
                    }
                }
                else
                {
                    devicelist += "None\r\n";
                }

                devicelist += "\r\n\r\n";
            }

            devicelist += "Devices in use:\r\n\r\n";


            int daqIndexer = 0;
            if (DaqInstancesInUse.Length > 0)
            {
                devicelist += "Station  range:\tDevice ID:\t Device type:\r\n";
                devicelist += "============\t============\t==============\r\n";
                foreach (ADBoard daqBoard in DaqInstancesInUse)
                {
                    if (daqBoard == null) continue;
                    var stationID = Preferences.FirstBoxID.AddOffset(daqIndexer);
                    devicelist += "Station : " + stationID + "\t";
                    devicelist += daqBoard.DevInfo.DeviceIdentifier + "\t" + daqBoard.DevInfo.DevSubTypeName + "\r\n";
                    daqIndexer++;
                }
            }
            else
            {
                devicelist += "None\r\n";
            }
            return devicelist;
        }

        /// <summary>
        /// Equals the length of DaqInstancesInUse, that is, NumBoxes as of the last
        /// CreateDaqObjectsFromMap.
        /// </summary>
        public int MaxAvailableBoxIndexOneBased => DaqInstancesInUse.Length;

        /// <summary>
        /// Returns the board of the lowest-numbered station that has one, or null.
        /// </summary>
        public ADBoard GetFirstInstalledDevice()
        {
            if (DaqInstancesInUse == null) return null;
            foreach (var board in DaqInstancesInUse)
            {
                if (board != null) return board;
            }
            return null;
        }

        /// <summary>
        /// Does nothing before Configure. A visible window is restored and brought to the front. A
        /// hidden one is refreshed from the configuration and then shown.
        /// </summary>
        public void ShowChannelManager()
        {
            if (channelManager == null)
            {
                return;
            }
            else if (channelManager.Visible)
            {
                channelManager.WindowState = FormWindowState.Normal;
                channelManager.BringToFront();
            }
            else
            {
                channelManager.UpdateFromConfig(ChannelConfig);
                channelManager.Show();
            }
        }
    }
}
