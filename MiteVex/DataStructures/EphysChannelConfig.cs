/*
 * Holds the channel setup for every recording box: per-box rows of virtual channel settings,
 * per-device rows of physical channels, two lookup tables between them, and per-box, per-bank
 * reference electrode slots. CreateArrays sizes the per-box rows from a DaqMap, and
 * CreateDefaultVirtualToPhysicalChannelMap then fills the virtual-to-physical and
 * physical-to-virtual tables and empties every reference slot. Most queries resolve a channel
 * through those tables, so they return null or negative codes until the map has been built. The
 * reference checks clear duplicate or unresolvable slots and move the channels that used them back
 * to animal ground, pushing each change to the board hardware. The XML readers and writers save
 * and restore the virtual settings and reference slots for all boxes or one box, around the static
 * EventAggregatorPhys board list, Preferences and FormChannelManager flags.
 */
using System;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace MiteVex.DataStructures
{
    /// <summary>
    /// Two index spaces meet here: box index (a station, shared with EventAggregatorPhys.boardList)
    /// with virtual channel index, and device instance or board number with physical channel
    /// number.
    /// </summary>
    internal class EphysChannelConfig
    {
        /// <summary>
        /// Reference slots indexed as [box][bank within box][ReferenceID]; each non-null slot holds
        /// the physical channel wired as that reference. Rebuilt empty by CreateArrays.
        /// </summary>
        public EphysChannelConfig.ReferenceArray ReferenceElectrodeArray;
        /// <summary>
        /// Set once in the constructor; indexed by a DaqBoxDescriptor to get the DeviceInfo whose
        /// BanksPerDevice and analog input limit bound the default mapping.
        /// </summary>
        public readonly DaqDict AvailableDeviceInfoRef;
        /// <summary>
        /// One row per device instance, as chosen by GetDeviceInstanceIndex or
        /// ADBoard.deviceInstance; the default mapping reads entry bank start plus offset from a
        /// row, so entries are expected in physical channel order.
        /// </summary>
        public PhysicalUnitInfo[][] PhysicalChannelInfoArray;
        /// <summary>
        /// Outer index is box, inner index is virtual channel; boxes whose descriptor is missing or
        /// unassigned keep a null row.
        /// </summary>
        public VirtualUnitInfo[][] VirtualUnitInfoArray;
        /// <summary>
        /// Channels per trode group for each box. CreateArrays sets 1 for assigned boxes and leaves
        /// 0 elsewhere; GetFirstLastChannelInTrodalGroup divides by this value.
        /// </summary>
        public short[] Trodalness;

        /// <summary>
        /// Resolves a hardware crosspoint reference choice to a virtual channel index. Returns -1
        /// for animal ground, -2 for the dedicated reference wire, and -3 when the bank slot is
        /// empty or its physical channel has no virtual mapping; otherwise the referenced channel's
        /// VirtualChannelIndex.
        /// </summary>
        public int GetVirtualRefChannelFromCrosspoint(
          int ephysBoxIndex,
          short bankWithinBox,
          ReferenceID refID)
        {
            switch (refID)
            {
                case ReferenceID.AnimalGround:
                    return -1;
                case ReferenceID.DedicatedReferenceWire:
                    return -2;
                default:
                    // Only reference IDs other than the two fixed ones are looked up in the
                    // per-bank slots.
                    PhysicalUnitInfo r1 = this.ReferenceElectrodeArray.GetRef(ephysBoxIndex, bankWithinBox, refID);
                    if (r1 == null)
                        return -3;
                    VirtualUnitInfo virtualFromPhysical = this.GetVirtualFromPhysical(r1);
                    return virtualFromPhysical == null ? -3 : virtualFromPhysical.VirtualChannelIndex;
            }
        }

        /// <summary>
        /// Display text for a channel using a hardware reference. The fixed choices get fixed
        /// labels; other IDs go through GetVirtualRefChannelSpike and show a 1-based number, e.g. a
        /// reference on virtual channel 4 reads "Chan 5", while -3 reads "(unassigned)".
        /// </summary>
        private string GetCrossPointReferenceString(VirtualUnitInfo vui)
        {
            switch (vui.CrosspointReference)
            {
                case ReferenceID.AnimalGround:
                    return "Animal Ground";
                case ReferenceID.DedicatedReferenceWire:
                    return "Dedicated Reference Line";
                default:
                    int refChannelSpike = this.GetVirtualRefChannelSpike(vui);
                    return refChannelSpike >= 0 ? "Chan " + (refChannelSpike + 1).ToString() : "(unassigned)";
            }
        }

        /// <summary>
        /// Moves every channel in one bank that uses whichReference back to animal ground and, when
        /// boardRef is given, writes each change to the hardware. Scans virtual indexes from bank
        /// times MaxChannelsPerBank up to the smaller of the next bank start and the station's
        /// activated channel count; e.g. 32 per bank, bank 1, 40 activated gives 32 to 39. Returns
        /// true if any channel changed, false when the box row is missing or empty or the board has
        /// no DevInfo.
        /// </summary>
        private bool PurgeReference(
          int ephysBoxIndex,
          short bankWithinBox,
          ReferenceID whichReference,
          ADBoard boardRef)
        {
            bool flag = false;
            if (ephysBoxIndex >= this.VirtualUnitInfoArray.Length || this.VirtualUnitInfoArray[ephysBoxIndex] == null || this.VirtualUnitInfoArray[ephysBoxIndex].Length == 0)
                return false;
            ADBoardCollection.DeviceInfo devInfo = EventAggregatorPhys.boardList[ephysBoxIndex].DevInfo;
            if (devInfo == null)
                return false;
            int channelsPerBank = devInfo.MaxChannelsPerBank;
            int num1 = (int)bankWithinBox * devInfo.MaxChannelsPerBank;
            // Clamps so a partly activated last bank stops at the activated channel count.
            int num2 = Math.Min(EventAggregatorPhys.boardList[ephysBoxIndex].GetNumActivatedChannelsInStation, num1 + channelsPerBank);
            for (int index = num1; index < num2; ++index)
            {
                VirtualUnitInfo virtualUnitInfo = this.VirtualUnitInfoArray[ephysBoxIndex][index];
                if (virtualUnitInfo == null)
                    break;
                if (virtualUnitInfo.CrosspointReference == whichReference)
                {
                    virtualUnitInfo.CrosspointReference = ReferenceID.AnimalGround;
                    flag = true;
                    boardRef?.SetHardwareReferenceForChannel(virtualUnitInfo);
                }
            }
            return flag;
        }

        /// <summary>
        /// Runs the single-box check for each non-null entry of the board list; null entries are
        /// skipped.
        /// </summary>
        public bool ValidateReferencesForAllBoxes()
        {
            bool flag = false;
            for (int ephysBoxIndex = 0; ephysBoxIndex < EventAggregatorPhys.boardList.Length; ++ephysBoxIndex)
            {
                ADBoard boardRef = EventAggregatorPhys.boardList[ephysBoxIndex];
                if (boardRef != null && this.ValidateReferencesForSingleBox(ephysBoxIndex, boardRef))
                    flag = true;
            }
            return flag;
        }

        /// <summary>
        /// For each bank of the board and each selectable reference ID: a slot repeating a physical
        /// channel already held by a lower-numbered ID is cleared; an empty slot sends its users to
        /// animal ground; a filled slot is cleared when no channel of the box that uses it resolves
        /// to a virtual channel in this box; and an excluded reference channel is unassigned unless
        /// the AllowExcludedChanRef preference is on.
        /// </summary>
        public bool ValidateReferencesForSingleBox(int ephysBox, ADBoard boardRef)
        {
            bool flag = false;
            // The reference grid has two bank entries per box, so BanksPerChamber is expected not
            // to exceed that.
            for (short bankWithinBox = 0; (int)bankWithinBox < boardRef.BanksPerChamber; ++bankWithinBox)
            {
                foreach (ReferenceID enumValue in Enum.GetValues(typeof(ReferenceID)))
                {
                    if (enumValue != ReferenceID.AnimalGround && enumValue != ReferenceID.DedicatedReferenceWire)
                    {
                        PhysicalUnitInfo r1 = this.ReferenceElectrodeArray.GetRef(ephysBox, bankWithinBox, enumValue);
                        if (r1 != null)
                        {
                            // Compares against every slot with a smaller numeric ID, so the lowest
                            // ID keeps a shared channel. E.g. slots 2 and 5 both holding one
                            // channel: while handling 5 the match at 2 clears slot 5 and nulls r1.
                            for (int index = 0; index < (int)enumValue; ++index)
                            {
                                if (this.ReferenceElectrodeArray.GetRef(ephysBox, bankWithinBox, (ReferenceID)index) == r1)
                                {
                                    this.ReferenceElectrodeArray.SetRef(ephysBox, bankWithinBox, enumValue, (PhysicalUnitInfo)null);
                                    r1 = (PhysicalUnitInfo)null;
                                    break;
                                }
                            }
                        }
                        // An empty or just-cleared slot reaches here, so channels that pointed at
                        // it fall back to animal ground.
                        if (r1 == null)
                            this.PurgeReference(ephysBox, bankWithinBox, enumValue, boardRef);
                        else
                        {
                            bool flag1 = false;
                            VirtualUnitInfo NextSimilarVui = (VirtualUnitInfo)null;
                            // Walks the whole box, not only this bank; GetRef uses each channel's
                            // own BankWithinBox, so a user in another bank can satisfy the check.
                            for (int index = 0; index < this.VirtualUnitInfoArray[ephysBox].Length; ++index)
                            {
                                VirtualUnitInfo virtualUnitInfo = this.VirtualUnitInfoArray[ephysBox][index];
                                if (virtualUnitInfo.CrosspointReference == enumValue)
                                {
                                    PhysicalUnitInfo refForChannel = this.ReferenceElectrodeArray.GetRef(this.VirtualUnitInfoArray[ephysBox][index], enumValue);
                                    if (refForChannel != null)
                                    {
                                        VirtualUnitInfo virtualFromPhysical = this.GetVirtualFromPhysical(refForChannel);
                                        if (virtualFromPhysical != null && virtualFromPhysical.BoxIndex == ephysBox)
                                        {
                                            flag1 = true;
                                            break;
                                        }
                                    }
                                }
                            }
                            // With no in-box user resolving, only the bank slot is emptied here;
                            // channel settings are not rewritten on this path.
                            if (!flag1)
                            {
                                this.ReferenceElectrodeArray.SetRef(ephysBox, bankWithinBox, enumValue, (PhysicalUnitInfo)null);
                                if (NextSimilarVui != null)
                                {
                                    NextSimilarVui.CrosspointReference = ReferenceID.AnimalGround;
                                    boardRef?.SetHardwareReferenceForChannel(NextSimilarVui);
                                }
                            }
                            else
                            {
                                VirtualUnitInfo virtualFromPhysical = this.GetVirtualFromPhysical(r1);
                                // A valid reference whose own channel is excluded is dropped
                                // unless the preference allows excluded channels as references.
                                if (virtualFromPhysical != null && virtualFromPhysical.Exclude && !Preferences.Get(Preferences.PreferenceBoolean.AllowExcludedChanRef))
                                {
                                    // Passes -1 as the channel for this reference ID on the board,
                                    // then purges the bank's users so they go back to animal
                                    // ground.
                                    boardRef.AssignChannelAsHardwareReference(ephysBox, -1, enumValue);
                                    this.PurgeReference(ephysBox, bankWithinBox, enumValue, boardRef);
                                }
                            }
                        }
                    }
                }
            }
            return flag;
        }

        /// <summary>
        /// Forward table [box, virtual channel] to physical channel, sized by MAX_STATIONS and
        /// MAX_CHANNELS_PER_STATION.
        /// </summary>
        public PhysicalUnitInfo[,] PhysicalFromVirtualArray = new PhysicalUnitInfo[Constants.MAX_STATIONS, Constants.MAX_CHANNELS_PER_STATION];
        /// <summary>
        /// Reverse table [BoardNum, physical channel] to virtual channel; fixed at 16 by 256, so
        /// board numbers and channel numbers outside that range cannot be stored or looked up.
        /// </summary>
        public VirtualUnitInfo[,] VirtualFromPhysicalArray = new VirtualUnitInfo[16, 256];

        /// <summary>
        /// Only keeps the device dictionary; no arrays exist until CreateArrays runs.
        /// </summary>
        public EphysChannelConfig(DaqDict _availableDeviceList)
        {
            this.AvailableDeviceInfoRef = _availableDeviceList;
        }

        /// <summary>
        /// Replaces the per-box rows, trodalness and reference grid, dropping any earlier settings.
        /// A zero box count preference is first raised to 1 and cached. Assigned boxes get a row of
        /// NumChannels null entries and trodalness 1; the entries themselves are filled elsewhere,
        /// and the default mapping skips any still null. Every box, assigned or not, gets a 2-bank
        /// by 8-slot reference grid.
        /// </summary>
        public void CreateArrays(DaqMap daqMap)
        {
            if (Preferences.NumBoxes == 0)
            {
                Preferences.NumBoxes = 1;
                Preferences.CachePreferences();
            }
            int length = daqMap.DaqBoxDescriptorArray.Length;
            this.VirtualUnitInfoArray = new VirtualUnitInfo[length][];
            this.Trodalness = new short[length];
            this.ReferenceElectrodeArray = new EphysChannelConfig.ReferenceArray(length);
            for (int index = 0; index < length; ++index)
            {
                DaqMap.DaqBoxDescriptor daqBoxDescriptor = daqMap.DaqBoxDescriptorArray[index];
                if (daqBoxDescriptor != null && !daqBoxDescriptor.IsUnassigned())
                {
                    this.VirtualUnitInfoArray[index] = new VirtualUnitInfo[daqBoxDescriptor.NumChannels];
                    this.Trodalness[index] = (short)1;
                }
            }
        }

        /// <summary>
        /// Maps virtual slots of each configured box in order onto consecutive physical channels
        /// from the descriptor's bank, rolling into the next bank every MaxChannelsPerBank. E.g.
        /// bank 0, 48 channels, 32 per bank, 2 banks per device: slots 0 to 31 map to physical 0 to
        /// 31, then slots 32 to 47 to 32 to 47. Null virtual entries still consume a physical
        /// offset. After mapping, all reference slots of the box are emptied.
        /// </summary>
        public void CreateDefaultVirtualToPhysicalChannelMap(DaqMap daqMap)
        {
            int ephysBoxIndex = 0;
            for (; ephysBoxIndex < this.VirtualUnitInfoArray.Length; ++ephysBoxIndex)
            {
                if (this.VirtualUnitInfoArray[ephysBoxIndex] != null && this.VirtualUnitInfoArray[ephysBoxIndex].Length != 0)
                {
                    DaqMap.DaqBoxDescriptor daqBoxDescriptor = daqMap.DaqBoxDescriptorArray[ephysBoxIndex];
                    if (daqBoxDescriptor != null && !daqBoxDescriptor.IsUnassigned())
                    {
                        // This break ends the whole box loop, so the clearing loop below starts at
                        // this box index.
                        if (ephysBoxIndex >= EventAggregatorPhys.boardList.Length || ephysBoxIndex >= Preferences.NumBoxes)
                            break;
                        int numChannels = daqBoxDescriptor.NumChannels;
                        ADBoard adBoard = EventAggregatorPhys.boardList[ephysBoxIndex];
                        if (adBoard != null)
                        {
                            int maxChannelsPerBank = adBoard.DevInfo.MaxChannelsPerBank;
                            int num1 = daqBoxDescriptor.Bank * maxChannelsPerBank;
                            int num2 = 0;
                            int num3 = 0;
                            // Bank count and analog input limit come from the descriptor's device
                            // entry, while MaxChannelsPerBank comes from the board's own DevInfo.
                            ADBoardCollection.DeviceInfo deviceInfo = this.AvailableDeviceInfoRef[daqBoxDescriptor];
                            for (int defaultSlotNumber = 0; defaultSlotNumber < numChannels; ++defaultSlotNumber)
                            {
                                if (this.VirtualUnitInfoArray[ephysBoxIndex][defaultSlotNumber] != null)
                                {
                                    PhysicalUnitInfo[] infoArray = this.PhysicalChannelInfoArray[daqBoxDescriptor.GetDeviceInstanceIndex()];
                                    if (infoArray == null)
                                    {
                                        MessageBox.Show("No physical channels found for device " + Preferences.FirstBoxID.AddOffset(ephysBoxIndex).ToString() + ". Did you change an installed device? Please re-run basic setup");
                                        // Each message box break stops mapping only this box; its
                                        // reference slots are still cleared below.
                                        break;
                                    }
                                    if (infoArray.Length <= num1 + num2)
                                    {
                                        MessageBox.Show("Number of physical channels for station " + Preferences.FirstBoxID.AddOffset(ephysBoxIndex).ToString() + " is lower than expected: " + infoArray.Length.ToString() + " instead of " + (num1 + numChannels).ToString() + ". Did you change an installed device? Please re-run basic setup");
                                        break;
                                    }
                                    PhysicalUnitInfo physicalUnitInfo = infoArray[num1 + num2];
                                    this.PhysicalFromVirtualArray[ephysBoxIndex, defaultSlotNumber] = physicalUnitInfo;
                                    // The reverse entry is keyed by the row position;
                                    // GetVirtualFromPhysical looks up by ChanNum, so the two agree
                                    // only when each physical channel's position in its row equals
                                    // its ChanNum.
                                    this.VirtualFromPhysicalArray[(int)physicalUnitInfo.BoardNum, num1 + num2] = this.VirtualUnitInfoArray[ephysBoxIndex][defaultSlotNumber];
                                }
                                ++num2;
                                if (num2 >= maxChannelsPerBank)
                                {
                                    num2 = 0;
                                    ++num3;
                                    // Counts banks consumed from the starting bank; mapping stops
                                    // once BanksPerDevice banks have been used.
                                    if (num3 >= deviceInfo.BanksPerDevice)
                                        break;
                                    num1 += maxChannelsPerBank;
                                    // Warns only when more virtual slots remain after running past
                                    // the device's analog input limit.
                                    if (num1 >= deviceInfo.NumMaxAvailableAnalogInputChannels && defaultSlotNumber < numChannels - 1)
                                    {
                                        MessageBox.Show("Number of physical channels for station " + Preferences.FirstBoxID.AddOffset(ephysBoxIndex).ToString() + " is lower than expected: " + deviceInfo.NumMaxAvailableAnalogInputChannels.ToString() + " instead of " + numChannels.ToString() + ". Did you change an installed device? Please re-run basic setup");
                                        break;
                                    }
                                }
                            }
                            // Empties every reference slot of the box after remapping, so no slot
                            // keeps a physical channel from before.
                            for (short bankWithinBox = 0; (int)bankWithinBox < adBoard.BanksPerChamber; ++bankWithinBox)
                            {
                                for (int refIndex = 0; refIndex < this.ReferenceElectrodeArray.array[ephysBoxIndex][(int)bankWithinBox].Length; ++refIndex)
                                    this.ReferenceElectrodeArray.Deassign(ephysBoxIndex, bankWithinBox, (ReferenceID)refIndex);
                            }
                        }
                    }
                }
            }
            // After a full pass this clears the rows for indexes past the configured boxes, up to
            // the MAX_STATIONS-row limit.
            for (; ephysBoxIndex < Constants.MAX_STATIONS; ++ephysBoxIndex)
            {
                for (int virtualChanneltIndex = 0; virtualChanneltIndex < PhysicalFromVirtualArray.GetLength(1); ++virtualChanneltIndex)
                    this.PhysicalFromVirtualArray[ephysBoxIndex, virtualChanneltIndex] = (PhysicalUnitInfo)null;
            }
        }

        /// <summary>
        /// A negative index resets every box and returns true whatever each box reports. Returns
        /// false for a missing array, an index past the rows or a null row, and true without
        /// changes when no board serves the box. Otherwise every entry of the row is reset with the
        /// board's software LFP filter allowance, so entries must all be non-null.
        /// </summary>
        public bool SetAllChannelsDefaultConfiguration(int ephysBoxIndex)
        {
            if (this.VirtualUnitInfoArray == null)
                return false;
            if (ephysBoxIndex < 0)
            {
                for (int ephysBoxIndex1 = 0; ephysBoxIndex1 < this.VirtualUnitInfoArray.Length; ++ephysBoxIndex1)
                    this.SetAllChannelsDefaultConfiguration(ephysBoxIndex1);
                return true;
            }
            if (ephysBoxIndex >= this.VirtualUnitInfoArray.Length || this.VirtualUnitInfoArray[ephysBoxIndex] == null)
                return false;
            ADBoard boardFromBoxIndex = EventAggregatorPhys.daqManager.GetBoardFromBoxIndex(ephysBoxIndex);
            if (boardFromBoxIndex == null)
                return true;
            bool allowSoftwareLfpFilter = boardFromBoxIndex.AllowSoftwareLfpFilter();
            int length = this.VirtualUnitInfoArray[ephysBoxIndex].Length;
            for (int index = 0; index < length; ++index)
                this.VirtualUnitInfoArray[ephysBoxIndex][index].SetDefaultConfiguration(allowSoftwareLfpFilter);
            return true;
        }

        /// <summary>
        /// Reads virtual slot 0 of the forward table; null if the box was never mapped.
        /// </summary>
        public PhysicalUnitInfo GetFirstPhysicalChanInBox(int ephysBoxIndex) =>
            this.PhysicalFromVirtualArray[ephysBoxIndex, 0];

        /// <summary>
        /// Counts non-null, non-excluded entries; a null row gives 0.
        /// </summary>
        public int GetNumNonExcludedChannels(int ephysBoxIndex)
        {
            int chanWithUnexcludedChannels = 0;
            if (this.VirtualUnitInfoArray[ephysBoxIndex] == null)
                return 0;
            for (int index = 0; index < this.VirtualUnitInfoArray[ephysBoxIndex].Length; ++index)
            {
                if (this.VirtualUnitInfoArray[ephysBoxIndex][index] != null && !this.VirtualUnitInfoArray[ephysBoxIndex][index].Exclude)
                    ++chanWithUnexcludedChannels;
            }
            return chanWithUnexcludedChannels;
        }

        /// <summary>
        /// Returns the first non-null, non-excluded virtual index, or -1 when there is none.
        /// </summary>
        public int GetFirstNonExcludedChannel(int ephysBoxIndex)
        {
            for (int index = 0; index < this.VirtualUnitInfoArray[ephysBoxIndex].Length; ++index)
            {
                if (this.VirtualUnitInfoArray[ephysBoxIndex][index] != null && !this.VirtualUnitInfoArray[ephysBoxIndex][index].Exclude)
                    return index;
            }
            return -1;
        }

        /// <summary>
        /// Null when the box or channel lies past the rows or the row is null; otherwise the
        /// VirtualUnitInfo overload, which also gives null for a null entry.
        /// </summary>
        public PhysicalUnitInfo GetPhysicalFromVirtual(int ephysBoxIndex, int channel)
        {
            if (ephysBoxIndex >= this.VirtualUnitInfoArray.Length || this.VirtualUnitInfoArray[ephysBoxIndex] == null || channel >= this.VirtualUnitInfoArray[ephysBoxIndex].Length)
                return (PhysicalUnitInfo)null;
            return this.GetPhysicalFromVirtual(this.VirtualUnitInfoArray[ephysBoxIndex][channel]);
        }

        /// <summary>
        /// -3 when the channel has no physical mapping; a software-referenced channel returns its
        /// stored spike reference index, otherwise the crosspoint resolution (-1, -2, -3 or a
        /// channel index).
        /// </summary>
        public int GetVirtualRefChannelSpike(VirtualUnitInfo vui)
        {
            if (this.GetPhysicalFromVirtual(vui) == null)
                return -3;
            return vui.UseSoftwareReference ? vui.SoftwareReferenceVirtualChannelIndexSpike : this.GetVirtualRefChannelFromCrosspoint(vui.BoxIndex, vui.BankWithinBox, vui.CrosspointReference);
        }

        public int GetVirtualRefChannelSpike(int ephysBoxIndex, int virtualChannelIndex) =>
            this.GetVirtualRefChannelSpike(this.VirtualUnitInfoArray[ephysBoxIndex][virtualChannelIndex]);

        /// <summary>
        /// Reference text for a channel: no physical mapping gives a hardware warning, software
        /// referencing lists the spike and EEG references, hardware referencing uses the crosspoint
        /// label.
        /// </summary>
        public string GetReferenceChannelString(VirtualUnitInfo vui)
        {
            if (this.GetPhysicalFromVirtual(vui) == null)
                return "unknown - could not detect hardware";
            return vui.UseSoftwareReference ? this.ChanToStr(vui.SoftwareReferenceVirtualChannelIndexSpike) + "(spike), " + this.ChanToStr(vui.SoftwareReferenceVirtualChannelIndexEEG) + "(EEG)" : this.GetCrossPointReferenceString(vui);
        }

        /// <summary>
        /// -2 reads "Average", -1 reads "Ground", any other value is shown 1-based, so 0 reads
        /// "Chan 1".
        /// </summary>
        private string ChanToStr(int r)
        {
            if (r == -2)
                return "Average";
            return r == -1 ? "Ground" : "Chan " + (r + 1).ToString();
        }

        /// <summary>
        /// True only when every non-null board passes its cursor check; each board is checked even
        /// after one fails.
        /// </summary>
        public bool CheckCursorBoundsAllDevices()
        {
            bool flag = false;
            foreach (ADBoard adBoard in EventAggregatorPhys.boardList)
            {
                if (adBoard != null && !this.CheckCursorBounds(adBoard))
                    flag = true;
            }
            return !flag;
        }

        /// <summary>
        /// Checks each mapped virtual channel of the board's device against the board's pre-spike
        /// and spike waveform sample counts. The loop does not stop at the first failure, so every
        /// channel's check runs.
        /// </summary>
        public bool CheckCursorBounds(ADBoard b)
        {
            bool isOutOfRange = false;
            int preSpikeSamples = b.bufferConfig.PreSpikeSamples;
            int spikeWaveNumSamples = b.bufferConfig.SpikeWaveNumSamples;
            PhysicalUnitInfo[] physicalInfoArray = this.PhysicalChannelInfoArray[b.deviceInstance];
            for (int index = 0; index < physicalInfoArray.Length; ++index)
            {
                VirtualUnitInfo virtualFromPhysical = this.GetVirtualFromPhysical(physicalInfoArray[index]);
                if (virtualFromPhysical != null && !virtualFromPhysical.CheckCursorBounds(preSpikeSamples, spikeWaveNumSamples))
                    isOutOfRange = true;
            }
            return !isOutOfRange;
        }

        /// <summary>
        /// Null for negative or too-large box or channel indexes instead of throwing.
        /// </summary>
        public VirtualUnitInfo GetVirtualFromBoxIndex(int boxIndex, int virtualChannelIndex)
        {
            if (boxIndex < 0 || boxIndex >= this.VirtualUnitInfoArray.Length || (virtualChannelIndex < 0 || virtualChannelIndex >= this.VirtualUnitInfoArray[boxIndex].Length))
                return (VirtualUnitInfo)null;
            return this.VirtualUnitInfoArray[boxIndex][virtualChannelIndex];
        }

        /// <summary>
        /// Null input gives null; otherwise the reverse table at the channel's BoardNum and
        /// ChanNum.
        /// </summary>
        public VirtualUnitInfo GetVirtualFromPhysical(PhysicalUnitInfo pui) =>
            pui == null ? (VirtualUnitInfo)null : this.VirtualFromPhysicalArray[(int)pui.BoardNum, pui.ChanNum];

        /// <summary>
        /// Direct table read with no null or range handling.
        /// </summary>
        public VirtualUnitInfo GetVirtualFromPhysical(int deviceIndex, int channel) =>
            this.VirtualFromPhysicalArray[deviceIndex, channel];

        /// <summary>
        /// Null input gives null; otherwise the forward table at the channel's BoxIndex and
        /// VirtualChannelIndex.
        /// </summary>
        public PhysicalUnitInfo GetPhysicalFromVirtual(VirtualUnitInfo vui) =>
            vui == null ? (PhysicalUnitInfo)null : this.PhysicalFromVirtualArray[vui.BoxIndex, vui.VirtualChannelIndex];

        /// <summary>
        /// Finds the board for a device index through its first physical channel: physical to
        /// virtual, then the virtual channel's box into DaqInstancesInUse. Null when the device row
        /// is missing or that first channel is unmapped.
        /// </summary>
        public ADBoard GetBoardFromAvailableBoardIndex(int deviceIndex)
        {
            if (this.PhysicalChannelInfoArray.Length <= deviceIndex || this.PhysicalChannelInfoArray[deviceIndex] == null)
                return (ADBoard)null;
            VirtualUnitInfo virtualFromPhysical = this.GetVirtualFromPhysical(this.PhysicalChannelInfoArray[deviceIndex][0]);
            return virtualFromPhysical == null ? (ADBoard)null : EventAggregatorPhys.daqManager.DaqInstancesInUse[virtualFromPhysical.BoxIndex];
        }

        /// <summary>
        /// Box index to device: BoardNum of the physical channel mapped to virtual slot 0, or -1
        /// when the box is outside the board list or slot 0 is unmapped.
        /// </summary>
        public int EphysBoxIndexToDaqDeviceIndex(int ephysBoxIndex)
        {
            if (ephysBoxIndex < 0 || ephysBoxIndex >= EventAggregatorPhys.boardList.Length)
                return -1;
            PhysicalUnitInfo physicalUnitInfo = this.PhysicalFromVirtualArray[ephysBoxIndex, 0];
            return physicalUnitInfo == null ? -1 : (int)physicalUnitInfo.BoardNum;
        }

        /// <summary>
        /// True when any non-excluded channel in the same box resolves its spike reference,
        /// software or crosspoint, to this channel's virtual index. Each call walks the whole box
        /// row.
        /// </summary>
        public bool IsSpikeReference(VirtualUnitInfo vui)
        {
            if (vui == null)
                return false;
            int boxIndex = vui.BoxIndex;
            for (int virtualChannelIndex = 0; virtualChannelIndex < this.VirtualUnitInfoArray[boxIndex].Length; ++virtualChannelIndex)
            {
                VirtualUnitInfo virtualUnitInfo = this.VirtualUnitInfoArray[boxIndex][virtualChannelIndex];
                if (virtualUnitInfo != null && !virtualUnitInfo.Exclude && this.GetVirtualRefChannelSpike(boxIndex, virtualChannelIndex) == vui.VirtualChannelIndex)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Gives false for a missing array or any out-of-range index, then checks the entry.
        /// </summary>
        public bool IsReference(int ephysBoxIndex, int virtualChannelIndex)
        {
            return this.VirtualUnitInfoArray == null || ephysBoxIndex < 0 || ephysBoxIndex >= this.VirtualUnitInfoArray.Length || (virtualChannelIndex < 0 || virtualChannelIndex >= this.VirtualUnitInfoArray[ephysBoxIndex].Length) ? false : this.IsSpikeReference(this.VirtualUnitInfoArray[ephysBoxIndex][virtualChannelIndex]);
        }

        /// <summary>
        /// Group bounds from trodalness: e.g. trodalness 4 and channel 10 give first 8 and last 11;
        /// trodalness 1 gives the channel itself. A null channel yields 0 and -1, an empty range,
        /// so callers' loops run zero times.
        /// </summary>
        public void GetFirstLastChannelInTrodalGroup(VirtualUnitInfo vui, out int firstInGroup, out int lastIndex)
        {
            firstInGroup = 0;
            lastIndex = -1;
            if (vui == null)
                return;
            firstInGroup = vui.VirtualChannelIndex - vui.VirtualChannelIndex % (int)this.Trodalness[vui.BoxIndex];
            lastIndex = firstInGroup + (int)this.Trodalness[vui.BoxIndex] - 1;
        }

        /// <summary>
        /// A single-channel trode needs the channel to record spikes and not be a spike reference;
        /// a group needs every member to record and none to be a reference.
        /// </summary>
        public bool IsRecordingSpikesForCurrentTrode(VirtualUnitInfo vui)
        {
            if (vui == null)
                return false;
            if (this.Trodalness[vui.BoxIndex] == (short)1)
                return vui.RecordSpikes && !this.IsSpikeReference(vui);
            int firstInGroup;
            int lastIndex;
            this.GetFirstLastChannelInTrodalGroup(vui, out firstInGroup, out lastIndex);
            for (int index = firstInGroup; index <= lastIndex; ++index)
            {
                VirtualUnitInfo virtualUnitInfo = this.VirtualUnitInfoArray[vui.BoxIndex][index];
                if (!virtualUnitInfo.RecordSpikes || this.IsSpikeReference(virtualUnitInfo))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// True when the channel, or any member of its trode group, is used as a spike reference.
        /// </summary>
        public bool TrodalGroupContainsReference(VirtualUnitInfo vui)
        {
            if (vui == null)
                return false;
            if (this.Trodalness[vui.BoxIndex] == (short)1)
                return this.IsSpikeReference(vui);
            int firstInGroup;
            int lastIndex;
            this.GetFirstLastChannelInTrodalGroup(vui, out firstInGroup, out lastIndex);
            for (int index = firstInGroup; index <= lastIndex; ++index)
            {
                if (this.IsSpikeReference(this.VirtualUnitInfoArray[vui.BoxIndex][index]))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Triggers a spike and scatter plot refresh for each member of the channel's trode group.
        /// </summary>
        public void RefreshSpikeClusterPlotsAllChannelsInTrodalGroup(VirtualUnitInfo vui)
        {
            if (vui == null)
                return;
            int firstInGroup;
            int lastIndex;
            this.GetFirstLastChannelInTrodalGroup(vui, out firstInGroup, out lastIndex);
            for (int index = firstInGroup; index <= lastIndex; ++index)
                EventAggregatorPhys.TriggerRefreshSpikeAndScatterplots(vui.BoxIndex, index);
        }

        /// <summary>
        /// Applies the recording flag to every member of the trode group and refreshes each
        /// member's plots.
        /// </summary>
        public void SetRecordingStateForAllChannelsInTrodalGroup(
          VirtualUnitInfo vui,
          bool state)
        {
            if (vui == null)
                return;
            int firstInGroup;
            int lastIndex;
            this.GetFirstLastChannelInTrodalGroup(vui, out firstInGroup, out lastIndex);
            for (int index = firstInGroup; index <= lastIndex; ++index)
            {
                this.VirtualUnitInfoArray[vui.BoxIndex][index].RecordSpikes = state;
                EventAggregatorPhys.TriggerRefreshSpikeAndScatterplots(vui.BoxIndex, index);
            }
        }

        /// <summary>
        /// Loads a whole-system file into the existing objects rather than replacing them:
        /// reference slots are copied where both grids overlap, and virtual entries are copied with
        /// CopyFrom only where both sides are non-null. A file without a reference array returns
        /// right after copying, skipping validation and update events. Exceptions are shown in a
        /// message box and give false; the finally block resets both FormChannelManager flags on
        /// every exit.
        /// </summary>
        public bool ReadChannelConfigXml(string filename)
        {
            try
            {
                // Cell changes are ignored while settings are copied in and turned back on before
                // the update events fire.
                FormChannelManager.IgnoreCellChanges = true;
                ContainerXml result;
                if (!Library.Xml.ReadXml<ContainerXml>(out result, filename))
                    return false;
                VirtualUnitInfo[][] vuiArray = result.VuiArray;
                PhysicalUnitInfo[][][] referenceArray = result.ReferenceArray;
                if (this.ReferenceElectrodeArray != null && referenceArray != null)
                {
                    for (int ephysBoxIndex = 0; ephysBoxIndex < this.ReferenceElectrodeArray.array.Length && ephysBoxIndex < referenceArray.Length; ++ephysBoxIndex)
                    {
                        for (int index = 0; index < this.ReferenceElectrodeArray.array[ephysBoxIndex].Length && index < referenceArray[ephysBoxIndex].Length; ++index)
                        {
                            for (int refIndex = 0; refIndex < this.ReferenceElectrodeArray.array[ephysBoxIndex][index].Length && refIndex < referenceArray[ephysBoxIndex][index].Length; ++refIndex)
                            {
                                PhysicalUnitInfo p = referenceArray[ephysBoxIndex][index][refIndex];
                                this.ReferenceElectrodeArray.SetRef(ephysBoxIndex, (short)index, (ReferenceID)refIndex, p);
                            }
                        }
                    }
                }
                bool usvMode = Preferences.Get(Preferences.PreferenceBoolean.USVmode);
                for (int ephysBoxIndex = 0; ephysBoxIndex < this.VirtualUnitInfoArray.Length && ephysBoxIndex < vuiArray.Length; ++ephysBoxIndex)
                {
                    if (vuiArray[ephysBoxIndex] != null && this.VirtualUnitInfoArray[ephysBoxIndex] != null)
                    {
                        for (int index = 0; index < this.VirtualUnitInfoArray[ephysBoxIndex].Length && index < vuiArray[ephysBoxIndex].Length; ++index)
                        {
                            if (this.VirtualUnitInfoArray[ephysBoxIndex][index] != null && vuiArray[ephysBoxIndex][index] != null)
                            {
                                this.VirtualUnitInfoArray[ephysBoxIndex][index].CopyFrom(vuiArray[ephysBoxIndex][index]);
                                // In USV mode every loaded channel is forced back to animal ground
                                // after the copy.
                                if (usvMode)
                                    this.VirtualUnitInfoArray[ephysBoxIndex][index].CrosspointReference = ReferenceID.AnimalGround;
                            }
                        }
                    }
                }
                if (referenceArray == null)
                    return true;
                this.ValidateReferencesForAllBoxes();
                FormChannelManager.IgnoreCellChanges = false;
                // Reference validation is suppressed while per-channel update events fire, and
                // cleared again in finally.
                FormChannelManager.DontValidateReferences = true;
                for (int ephysBoxIndex = 0; ephysBoxIndex < this.VirtualUnitInfoArray.Length; ++ephysBoxIndex)
                {
                    if (this.VirtualUnitInfoArray[ephysBoxIndex] != null)
                    {
                        for (int virtualChanneltIndex = 0; virtualChanneltIndex < this.VirtualUnitInfoArray[ephysBoxIndex].Length; ++virtualChanneltIndex)
                        {
                            if (this.VirtualUnitInfoArray[ephysBoxIndex][virtualChanneltIndex] != null)
                                EventAggregatorPhys.OnUpdatedChannelConfiguration(ephysBoxIndex, virtualChanneltIndex);
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error reading configuration file: \"" + ex.Message + "\"");
                return false;
            }
            finally
            {
                FormChannelManager.IgnoreCellChanges = false;
                FormChannelManager.DontValidateReferences = false;
            }
        }

        /// <summary>
        /// Loads one station's file into boxIndex; a channel count mismatch only raises a modeless
        /// warning, and the overlap is copied. Saved references are rebound to this box: each saved
        /// ChanNum is used as a virtual index into this box's forward table, folded modulo 16 when
        /// the box has at most 16 channels, e.g. ChanNum 21 becomes slot 5. Validation then covers
        /// all boxes, but update events fire only for this box.
        /// </summary>
        public bool ReadChannelConfigOneStation(string filename, int boxIndex)
        {
            try
            {
                FormChannelManager.IgnoreCellChanges = true;
                ContainerXmlOneStation result;
                if (!Library.Xml.ReadXml<ContainerXmlOneStation>(out result, filename))
                    return false;
                VirtualUnitInfo[] vuiArray = result.VuiArray;
                int length1 = vuiArray.Length;
                int length2 = this.VirtualUnitInfoArray[boxIndex].Length;
                if (length1 != length2)
                    Program.ModelessWarnings("Warning: loaded a configuration file with " + length1.ToString() + " channels, but this chamber has " + length2.ToString() + " channels");
                PhysicalUnitInfo[][] referenceArray = result.ReferenceArray;
                if (this.ReferenceElectrodeArray != null && referenceArray != null)
                {
                    ADBoard boardFromBoxIndex = EventAggregatorPhys.daqManager.GetBoardFromBoxIndex(boxIndex);
                    int num = (int)boardFromBoxIndex.StartingBoxIndex;
                    for (int index1 = 0; index1 < this.ReferenceElectrodeArray.array[boxIndex].Length && index1 < referenceArray.Length; ++index1)
                    {
                        for (int index2 = 0; index2 < this.ReferenceElectrodeArray.array[boxIndex][index1].Length && index2 < referenceArray[index1].Length; ++index2)
                        {
                            if (!(referenceArray[index1][index2] == (PhysicalUnitInfo)null))
                            {
                                int index3 = (int)referenceArray[index1][index2].ChanNum;
                                if (length2 <= 16)
                                    index3 %= 16;
                                PhysicalUnitInfo physicalUnitInfo = this.PhysicalFromVirtualArray[boxIndex, index3];
                                this.ReferenceElectrodeArray.SetRef(boxIndex, (short)index1, (ReferenceID)index2, physicalUnitInfo);
                            }
                        }
                    }
                }
                bool usvMode = Preferences.Get(Preferences.PreferenceBoolean.USVmode);
                if (vuiArray != null && this.VirtualUnitInfoArray[boxIndex] != null)
                {
                    for (int index = 0; index < this.VirtualUnitInfoArray[boxIndex].Length && index < vuiArray.Length; ++index)
                    {
                        if (this.VirtualUnitInfoArray[boxIndex][index] != null && vuiArray[index] != null)
                        {
                            this.VirtualUnitInfoArray[boxIndex][index].CopyFrom(vuiArray[index]);
                            // USV mode overrides the loaded crosspoint reference with animal
                            // ground, as in the full reader.
                            if (usvMode)
                                this.VirtualUnitInfoArray[boxIndex][index].CrosspointReference = ReferenceID.AnimalGround;
                        }
                    }
                }
                if (referenceArray == null)
                    return true;
                this.ValidateReferencesForAllBoxes();
                FormChannelManager.IgnoreCellChanges = false;
                FormChannelManager.DontValidateReferences = true;
                if (this.VirtualUnitInfoArray[boxIndex] != null)
                {
                    for (int virtualChanneltIndex = 0; virtualChanneltIndex < this.VirtualUnitInfoArray[boxIndex].Length; ++virtualChanneltIndex)
                    {
                        if (this.VirtualUnitInfoArray[boxIndex][virtualChanneltIndex] != null)
                            EventAggregatorPhys.OnUpdatedChannelConfiguration(boxIndex, virtualChanneltIndex);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error reading configuration file: \"" + ex.Message + "\"");
                return false;
            }
            finally
            {
                FormChannelManager.IgnoreCellChanges = false;
                FormChannelManager.DontValidateReferences = false;
            }
        }

        /// <summary>
        /// Serializes all virtual rows, the reference grid and trodalness; on failure reports only
        /// when showErrors is set and returns false.
        /// </summary>
        public bool WriteChannelConfigXml(string filePath, bool showErrors)
        {
            try
            {
                return Library.Xml.WriteXml<ContainerXml>(new ContainerXml(this.VirtualUnitInfoArray, this.ReferenceElectrodeArray.array, this.Trodalness), filePath);
            }
            catch (Exception ex)
            {
                if (showErrors)
                    Program.ModelessError("Error: " + ex.Message + "\r\n\r\nwhile writing XML file: " + filePath);
                return false;
            }
        }

        /// <summary>
        /// Serializes one box's row, its reference banks, its trodalness and the board's device
        /// short name; a failure, such as no board for the box, is caught and gives false.
        /// </summary>
        public bool WriteChannelConfigOneStation(string filePath, int boxIndex, bool showErrors)
        {
            try
            {
                ADBoard boardFromBoxIndex = EventAggregatorPhys.daqManager.GetBoardFromBoxIndex(boxIndex);
                return Library.Xml.WriteXml<ContainerXmlOneStation>(new ContainerXmlOneStation(this.VirtualUnitInfoArray[boxIndex], this.ReferenceElectrodeArray.array[boxIndex], this.Trodalness[boxIndex], boardFromBoxIndex.DevInfo.DeviceShortName), filePath);
            }
            catch (Exception ex)
            {
                if (showErrors)
                    Program.ModelessError("Error: " + ex.Message + "\r\n\r\nwhile writing XML file: " + filePath);
                return false;
            }
        }

        /// <summary>
        /// Reference slots as [box][bank][reference ID], with two banks of eight slots per box.
        /// </summary>
        public class ReferenceArray
        {
            public readonly PhysicalUnitInfo[][][] array;
            /// <summary>
            /// Starts true. The four-argument SetRef overwrites it with whether that call changed
            /// the slot, so an unchanged store clears it; the five-argument SetRef and Deassign
            /// only ever set it.
            /// </summary>
            public bool haveChanges = true;

            public ReferenceArray(int numBoxes)
            {
                this.array = new PhysicalUnitInfo[numBoxes][][];
                for (int index = 0; index < numBoxes; ++index)
                {
                    this.array[index] = new PhysicalUnitInfo[2][];
                    this.array[index][0] = new PhysicalUnitInfo[8];
                    this.array[index][1] = new PhysicalUnitInfo[8];
                }
            }

            /// <summary>
            /// No range checks: bank must be below 2 and the ID's value below 8.
            /// </summary>
            public PhysicalUnitInfo GetRef(int ephysBoxIndex, short bankWithinBox, ReferenceID refID) =>
                this.array[ephysBoxIndex][(int)bankWithinBox][(int)refID];

            /// <summary>
            /// Uses the channel's own box and bank to pick the slot.
            /// </summary>
            public PhysicalUnitInfo GetRef(VirtualUnitInfo vui, ReferenceID refID)
            {
                int boxIndex = vui.BoxIndex;
                short bankWithinBox = vui.BankWithinBox;
                return this.GetRef(boxIndex, bankWithinBox, refID);
            }

            public void SetRef(int ephysBoxIndex, short bankWithinBox, ReferenceID refID, PhysicalUnitInfo p)
            {
                PhysicalUnitInfo physicalUnitInfo = this.array[ephysBoxIndex][(int)bankWithinBox][(int)refID];
                this.array[ephysBoxIndex][(int)bankWithinBox][(int)refID] = p;
                this.haveChanges = p != physicalUnitInfo;
            }

            /// <summary>
            /// Stores the slot and, when it changes, refreshes plots for the channel that lost the
            /// reference role and for the one that gained it. The new channel's virtual entry is
            /// looked up before the store. Returns true in every completed call.
            /// </summary>
            public bool SetRef(int ephysBoxIndex, short bankWithinBox, ReferenceID refID, PhysicalUnitInfo p, EphysChannelConfig configRef)
            {
                PhysicalUnitInfo physicalUnitInfo = this.array[ephysBoxIndex][(int)bankWithinBox][(int)refID];
                VirtualUnitInfo virtualFromPhysical1 = configRef.GetVirtualFromPhysical(p);
                this.array[ephysBoxIndex][(int)bankWithinBox][(int)refID] = p;
                if (physicalUnitInfo != p)
                {
                    this.haveChanges = true;
                    if (physicalUnitInfo != null)
                    {
                        VirtualUnitInfo virtualFromPhysical2 = configRef.GetVirtualFromPhysical(physicalUnitInfo);
                        if (virtualFromPhysical2 != null)
                            EventAggregatorPhys.TriggerRefreshAllPlotsForOneChannelOrBox(ephysBoxIndex, virtualFromPhysical2.VirtualChannelIndex);
                    }
                    if (p != null)
                        EventAggregatorPhys.TriggerRefreshAllPlotsForOneChannelOrBox(ephysBoxIndex, virtualFromPhysical1.VirtualChannelIndex);
                }
                return true;
            }

            /// <summary>
            /// Empties a slot and marks a change only when it was filled, so clearing an empty slot
            /// leaves haveChanges as is.
            /// </summary>
            public void Deassign(int ephysBoxIndex, short bank, ReferenceID refID)
            {
                if (this.array[ephysBoxIndex][(int)bank][(int)refID] == null)
                    return;
                this.array[ephysBoxIndex][(int)bank][(int)refID] = (PhysicalUnitInfo)null;
                this.haveChanges = true;
            }
        }

        public delegate void WriteDecoderDelegate(VirtualUnitInfo vui);
    }
}
