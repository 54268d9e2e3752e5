/*
 * Drives one National Instruments board through the DAQmx library for acquisition. DeviceInfoNI
 * describes a detected board (channel counts, gain list, ADC resolution) and owns its analog and
 * digital tasks, while DAQ_NI uses those tasks to stream analog input, play test waveforms on
 * analog outputs, fire clocked digital stimulation pulses and program a crosspoint reference
 * switch over bit-banged digital lines. AppendBoardInfo builds a DeviceInfoNI per board; the
 * DAQ_NI constructor opens the digital lines and drives the pulse lines low; ConnectDAQ then
 * builds the input task and starts the first asynchronous read. Each finished read goes through
 * AnalogInCallback, GetData and SetupNextRead. The per-bank digital task array is shared and
 * guarded by digitalLock, and stimulation follows the digitalIOState state machine.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using NationalInstruments;
using NationalInstruments.DAQmx;
using System.Threading;
using System.IO;
using System.Collections.Concurrent;
using MiteVex.DataStructures;
using ClassLibraryShared;
using BoxIndex = System.Int32;

namespace MiteVex
{
    /// <summary>
    /// Acquisition board for one NI device. Its tasks and readers live on the DeviceInfoNI held in
    /// DevInfo, so disposal methods and reference writers reach them through that object. The
    /// fields below hold pulse generation, stimulation timing and digital line state.
    /// </summary>
    class DAQ_NI : ADBoard
    {
        /// <summary>
        /// Some NI cards allow each line of digital I/O to be assigned flexibly to 
        /// either digital input or output.  Other cards have predefined dedicated digital
        /// input, and output lines.  
        /// 
        /// This property allows us to avoid messy error messages for (non-laser) users 
        /// who have cards that, by default, don't work with the laser control section.  It's better to 
        /// allow the users to have superficially all the laser control features available to them,
        /// but fail without errors.
        /// </summary>
        private bool disableDigitalIO = false;

        /// <summary>
        /// Reset to zero when antidromic stimulation is selected. Incremented and reported to the
        /// raster control for each antidromic pulse delivered.
        /// </summary>
        public int NumAntidromicStimsGiven = 0;
        /// <summary>
        /// Box-tick time of the last antidromic pulse. GenerateStimulation waits half a second
        /// after it before it will fire again.
        /// </summary>
        public double MostRecentAntidromicStimTicks = 0;
        /// <summary>
        /// Updated from any non-negative latency passed to EventAggregatorPhys_SetStimulationType.
        /// It is the starting value of the descending antidromic delay and the value that delay
        /// wraps back to.
        /// </summary>
        public double MaxDelaySeconds;

        /// <summary>
        /// The single clocked digital output task for stimulation pulses. SetupDigitalPulseTask
        /// rebuilds it for one bank at a time, so only one bank's pulse can be armed at once.
        /// </summary>
        NationalInstruments.DAQmx.Task pulseTask;
        private NationalInstruments.DAQmx.DigitalSingleChannelWriter pulseChannelWriter;

        /// <summary>
        /// oldTime and newTime are used only by ReportTime, to log the tick difference between
        /// calls.
        /// </summary>
        double oldTime = 0;
        double newTime = 0;
        /// <summary>
        /// prevPulseDuration, prevPulseDelay and prevPairedInterval are the cache keys that let
        /// CreateDigitalPulseIfNeeded skip rebuilding an unchanged waveform.
        /// </summary>
        double prevPulseDuration = 0;
        double prevPulseDelay = 0;
        double prevPairedInterval = 0;
        /// <summary>
        /// Integer form of the pulse. Its Length is also the finite sample count that
        /// SetupDigitalPulseTask gives the pulse task, so it must be built before that task is set
        /// up.
        /// </summary>
        int[] pulseValues = null;
        /// <summary>
        /// The per-line waveform the pulse writer actually sends. It is rebuilt together with
        /// pulseValues.
        /// </summary>
        DigitalWaveform digitalWaveform = null;
        /// <summary>
        /// Minimum gap between antidromic pulses, in ticks. It is recomputed as half a second on
        /// each armed antidromic call.
        /// </summary>
        double antidromicIntervalTicks = 0;
        /// <summary>
        /// Stimulation state machine. StartDigitalPulse does nothing while it is NotSetUp, and
        /// GenerateStimulation moves it between the prepared states and PulseStarted.
        /// </summary>
        DigitalIOState digitalIOState = DigitalIOState.NotSetUp;

        /// <summary>
        /// Description of one detected NI board. It also holds the analog and digital tasks that
        /// DAQ_NI creates for that board, so the tasks can be found again for disposal.
        /// </summary>
        public class DeviceInfoNI : ADBoardCollection.DeviceInfo
        {
            /// <summary>
            /// Aggregate sample rate across all input channels. The per-channel rate is this value
            /// divided by the number of channels in use.
            /// </summary>
            public readonly double MaxMultiChannelSampleRate;
            private readonly string niDeviceID;
            /// <summary>
            /// AItask, AOtask, Reader and Writer are created by ConnectDAQ and
            /// StartTestWaveformImmediately, and are cleared by the matching Dispose methods.
            /// </summary>
            public Task AItask;
            public Task AOtask;
            public AnalogMultiChannelReader Reader;
            public AnalogMultiChannelWriter Writer;
            public bool IsUsb;
            /// <summary>
            /// One entry per bank, holding the reference output task and the amplifier-status input
            /// task. OpenDigitalOutputs allocates it with two slots.
            /// </summary>
            public DigitalTasksPerBank[] DIO_TaskArray;
            public override string DeviceIdentifier { get { return niDeviceID; } }
            public override bool AllowAutoRetry { get { return true; } }
            /// <summary>
            /// Boards reporting 32 or 16 analog inputs are treated as 16 channels per bank, so a
            /// 32-channel board forms two banks of 16. Any other count forms a single bank of all
            /// its channels; for example, an 8-channel board gives 8.
            /// </summary>
            public override int MaxChannelsPerBank
            {
                get
                {
                    if ((NumMaxAvailableAnalogInputChannels == 32) || (NumMaxAvailableAnalogInputChannels == 16))
                        return 16;
                    else
                        return NumMaxAvailableAnalogInputChannels;
                }
            }

            /// <summary>
            /// Set from the product category prefix; anything other than M or X leaves it unknown.
            /// </summary>
            public NI_DeviceType NI_DevType { get; protected set; }
            /// <summary>
            /// A value of -1 means no user gain has been set. DefaultPreampGain uses this field
            /// only once it is positive.
            /// </summary>
            double preampGainUser = -1;

            // First option
            public DeviceInfoNI()
                : base("National Instruments Device", "National Instruments DAQ board (NOT AVAILABLE)", "N/A", false)
            {
                this.NI_DevType = NI_DeviceType.unknown;
                this.niDeviceID = "NI_not_present";
            }

            // Second option
            public DeviceInfoNI(Device devNI, string productType, string uniqueIdentifier, bool enabled) :
                base("National Instruments Device", "National Instruments DAQ board", productType, enabled)
            {
                this.niDeviceID = uniqueIdentifier;

                if (devNI == null)
                {
                    // The diagnostic entry gets fixed capabilities. With 100000 Hz aggregate over
                    // 8 channels, GuessSampleRate is 12500 Hz per channel.
                    if (productType == "diagnostic")
                    {
                        NI_DevType = NI_DeviceType.NI_X_series;
                        NumMaxAvailableAnalogInputChannels = 8;
                        NumAvailableDigitalChannels = 24;
                        MaxMultiChannelSampleRate = 100000;
                        GuessSampleRate = MaxMultiChannelSampleRate / NumMaxAvailableAnalogInputChannels;
                        ResolutionBits = 16;
                        HardwareSelectableReference = true;
                        GainList = new double[] { 1 };
                        return;
                    }
                    else
                    {
                        // Returns early, leaving channel counts at their base defaults and
                        // GainList null.
                        this.NI_DevType = NI_DeviceType.unknown;
                        return;
                    }
                }

                // Appends the device identifier to the short name so that several boards of the
                // same type can be told apart.
                this.DeviceShortName += " (" + DeviceIdentifier + ")";
                this.HardwareSelectableReference = true;
                // A case-insensitive "USB" in the sub-type name marks the board as USB. This later
                // adds a zero write in ConnectDAQ and a message pump after every latch in
                // LatchBits.
                if (DevSubTypeName.ToUpper().Contains("USB"))
                    IsUsb = true;

                // The product category's text prefix picks the series. X-series boards later clock
                // the pulse task internally, while other boards borrow the analog input sample
                // clock.
                if (devNI.ProductCategory.ToString().StartsWith("M"))
                {
                    this.NI_DevType = NI_DeviceType.NI_M_series;
                }
                if (devNI.ProductCategory.ToString().StartsWith("X"))
                {
                    this.NI_DevType = NI_DeviceType.NI_X_series;
                }

                Program.AppendDiagnosticLogTextTimestamp("Found device ID: " + devNI.DeviceID + ", name: " + this.DeviceIdentifier
                    + ", type: " + devNI.ProductType + ", with " + devNI.AIPhysicalChannels.Length + " AI lines, and "
                    + devNI.DOLines.Length + " DO lines, and max multisample rate " + devNI.AIMaximumMultiChannelRate + "Hz\n");

                // Capabilities come straight from the driver's line and channel lists.
                this.NumAvailableDigitalChannels = devNI.DOLines.Length;
                this.NumMaxAvailableAnalogInputChannels = devNI.AIPhysicalChannels.Length;
                this.NumAvailableAnalogOutputChannels = devNI.AOPhysicalChannels.Length;
                this.MaxMultiChannelSampleRate = devNI.AIMaximumMultiChannelRate;

                // Per-channel rate estimate: for example, 1250000 Hz aggregate over 16 inputs
                // gives 78125 Hz. AppendBoardInfo only builds this description for devices with at
                // least one analog input.
                this.GuessSampleRate = this.MaxMultiChannelSampleRate / this.NumMaxAvailableAnalogInputChannels;
                this.ExtraInfo = "Max sample rate (per channel)\t: " + this.GuessSampleRate.ToString("F2") +
                    "\r\nMax sample rate (multichannel)\t: " + devNI.AIMaximumMultiChannelRate;

                var driverMajorVersion = NationalInstruments.DAQmx.DaqSystem.Local.DriverMajorVersion;
                var driverMinorVersion = NationalInstruments.DAQmx.DaqSystem.Local.DriverMinorVersion;
                bool weAre64bit = System.Environment.Is64BitProcess;

                // Shows a warning box when the driver major version is at or above the threshold
                // and the process is 32-bit. It does not stop construction.
                if (driverMajorVersion >= 23 && !weAre64bit)
                    MessageBox.Show("Warning: you are using a new version of NI-DAQ (23 or higher) with a 32-bit program.\n\n" +
                        "Recommend switching to 64-bit program, or downgrading to older NI-DAQ such as version 21.8");

                // A temporary task on ai0 exists only to learn the ADC resolution; the using block
                // disposes it immediately.
                using (Task dac = new Task())
                {
                    dac.AIChannels.CreateVoltageChannel(this.DeviceIdentifier + "/ai" + 0,
                        "",
                        AITerminalConfiguration.Rse,
                        -10.0,
                        10.0,
                        AIVoltageUnits.Volts);
                    // Verify makes the driver commit the channel settings so that Resolution can
                    // be read back.
                    dac.Control(TaskAction.Verify);
                    if (dac.AIChannels != null && dac.AIChannels.Count > 0)
                    {
                        ResolutionBits = (int)dac.AIChannels[0].Resolution;
                        // Bits beyond 16 are recorded as overvoltage bits for saving; for example,
                        // an 18-bit board gives 2.
                        if (ResolutionBits > 16)
                            SaveFileOvervoltageBits = ResolutionBits - 16;
                    }
                }
               
                // AIVoltageRanges is a flat list of minimum and maximum pairs. Each gain is 10 V
                // over the pair's maximum, so ranges {-10,10,-5,5,-1,1} give GainList {1,2,10}, in
                // the driver's order.
                double[] gains = devNI.AIVoltageRanges;
                {
                    int gainsLength = gains.Length;

                    GainList = new double[gainsLength / 2];
                    for (int i = 0; i < gainsLength; i += 2)
                    {
                        GainList[i / 2] = 10 / gains[i + 1];
                    }
                }
                

            }
            public double[] GainList = null;
            /// <summary>
            /// Scans from the last entry backwards and returns the first gain that is at least
            /// desiredGain. With GainList {10,5,2,1} and a desired gain of 3, it skips 1 and 2 and
            /// returns 5. If no entry qualifies, it returns GainList[0]; for a desired gain of 20
            /// that is 10. It needs a non-null, non-empty GainList.
            /// </summary>
            public double ClosestGain(double desiredGain)
            {
                for (int i = GainList.Length - 1; i >= 0; i--)
                {
                    if (GainList[i] >= desiredGain)
                        return GainList[i];
                }
                return GainList[0];
            }

            /// <summary>
            /// A positive user-set gain wins. Otherwise the order of checks is: USV mode gives 100,
            /// 16-bit with 32 inputs gives 1000, 18-bit gives 250, 16-bit with 16 inputs gives 1000
            /// (or 250 when the license customer name starts with the fixed prefix), and anything
            /// else gives 249. Setting zero or a negative value returns to the automatic choice.
            /// </summary>
            public override double DefaultPreampGain
            {
                get
                {
                    if (preampGainUser > 0)
                        return preampGainUser;
                    else
                    {
                        if (Preferences.Get(Preferences.PreferenceBoolean.USVmode))
                            return 100;
                        if ((ResolutionBits == 16) && (NumMaxAvailableAnalogInputChannels == 32))
                            return 1000;
                        if (ResolutionBits == 18)
                            return 250;
                        if ((ResolutionBits == 16) && (NumMaxAvailableAnalogInputChannels == 16))
                        {
                            if (Program.AWSLicenseForm.CustomerName.StartsWith("Marlowe"))
                                return 250;
                            return 1000;
                        }
                        return 249;
                    }
                }
                set
                {
                    preampGainUser = value;
                }
            }
            
            /// <summary>
            /// Digital tasks for one bank: the output lines that drive the crosspoint chips and the
            /// input lines that report amplifier status. The bit shifts let callers use
            /// bank-relative bit numbers.
            /// </summary>
            public class DigitalTasksPerBank
            {
                public Task DItask;
                public Task DOtaskReferenceLines;
                public DigitalSingleChannelWriter DigitalReferenceWriter;
                /// <summary>
                /// 0 for bank 0 and 16 for bank 1, so bits given to WriteLines land on that bank's
                /// lines.
                /// </summary>
                public int BitShiftForOutputs;
                /// <summary>
                /// 3 for bank 0 and 27 for bank 1. GetPreamplifierStatus shifts the port read right
                /// by this much so the bank's first status line becomes bit 0.
                /// </summary>
                public int BitShiftForInputs;
                public DigitalMultiChannelReader DigitalInputReader;

                /// <summary>
                /// Does nothing when the bank has no writer, which lets callers skip unopened
                /// banks. Otherwise it writes one auto-started sample; for example, bank 1 with
                /// Strobe (0x400) writes 0x4000000.
                /// </summary>
                public void WriteLines(int bits)
                {
                    if (DigitalReferenceWriter == null)
                        return;
                    DigitalReferenceWriter.WriteSingleSamplePort(true, bits << BitShiftForOutputs);
                }
            }
            public enum NI_DeviceType { unknown = 0, NI_M_series = 1, NI_X_series = 2 };
        }

        /// <summary>
        /// Amplifier state decoded from the status input lines by GetPreamplifierStatus. The
        /// constructor only sets IsPoweredUp; hasCrosspoint is not stored, and the other flags
        /// start false.
        /// </summary>
        public class AmplifierStatus
        {
            public bool IsPoweredUp;
            public bool DC_coupled;

            public bool Port2_4;
            public bool Port2_5;
            public bool Port2_6;
            public bool Port2_7;


            public AmplifierStatus(bool isPowered, bool hasCrosspoint)
            {
                this.IsPoweredUp = isPowered;
            }
        }

        /// <summary>
        /// Guards creation, disposal and reads of the DIO_TaskArray tasks across threads.
        /// </summary>
        readonly object digitalLock = new object();
        /// <summary>
        /// One cached status per box offset on this device, created lazily by GetPreamplifierStatus
        /// and updated in place on each read.
        /// </summary>
        readonly AmplifierStatus[] ampStatusArray = new AmplifierStatus[] { null, null };

        /// <summary>
        /// WriteHardwareReference only tries to take this lock, so an overlapping reference rewrite
        /// is skipped instead of waiting.
        /// </summary>
        object lockObjectDIO = new object();
        /// <summary>
        /// For each bank, it releases any old tasks, then opens the reference output lines and the
        /// status input lines. It returns false at the first failure, which leaves later banks
        /// unopened, and returns true only after every bank opens both tasks.
        /// </summary>
        public bool OpenDigitalOutputs()
        {
            try
            {
                lock (digitalLock)
                {
                    DeviceInfoNI DevInfoNI = (DeviceInfoNI)this.DevInfo;

                    // Allocated with two slots whatever BanksPerDevice is; DisposeDigitalTasks
                    // walks the same two slots.
                    if (DevInfoNI.DIO_TaskArray == null)
                        DevInfoNI.DIO_TaskArray = new DeviceInfoNI.DigitalTasksPerBank[2];

                    for (int bankIndex = 0; bankIndex < DevInfoNI.BanksPerDevice; bankIndex++)
                    {
                        try
                        {
                            DeviceInfoNI.DigitalTasksPerBank dtpb = DevInfoNI.DIO_TaskArray[bankIndex];
                            if (dtpb != null)
                            {
                                // Old tasks are stopped, ignoring errors, and disposed so that the
                                // new tasks created below can claim the same lines.
                                if (dtpb.DOtaskReferenceLines != null)
                                {
                                    try
                                    {
                                        if (!dtpb.DOtaskReferenceLines.IsDone)
                                            dtpb.DOtaskReferenceLines.Stop();
                                    }
                                    catch (Exception ex) { }
                                    dtpb.DOtaskReferenceLines.Dispose();
                                    dtpb.DOtaskReferenceLines = null;
                                }
                                if (dtpb.DItask != null)
                                {
                                    try
                                    {
                                        if (!dtpb.DItask.IsDone)
                                            dtpb.DItask.Stop();
                                    }
                                    catch (Exception ex) { }
                                    dtpb.DItask.Dispose();
                                    dtpb.DItask = null;
                                }
                            }
                            if (dtpb == null)
                                DevInfoNI.DIO_TaskArray[bankIndex] = new DeviceInfoNI.DigitalTasksPerBank();

                            // This check sits after the cleanup, so the old tasks are still
                            // released when digital IO has been disabled.
                            if (disableDigitalIO)
                                return false;

                            // Warns once, disables digital IO for later calls and nulls the slot.
                            // Callers then see a null bank and skip reference writes.
                            if (DevInfoNI.NumAvailableDigitalChannels < 24)
                            {
                                disableDigitalIO = true;
                                GalmevanLibrary.Tools.MessageBoxTopMost("Station  " + (Preferences.FirstBoxID.AddOffset(StartingBoxIndex).Value) + " uses NI board " + DevInfo.DevSubTypeName + " which only has " + DevInfoNI.NumAvailableDigitalChannels + " digital lines instead of 24. Hardware referencing may not work properly.", "");
                                DevInfoNI.DIO_TaskArray[bankIndex] = null;
                                return false;
                            }

                            DevInfoNI.DIO_TaskArray[bankIndex].DOtaskReferenceLines = new Task();

                            DevInfoNI.DIO_TaskArray[bankIndex].DOtaskReferenceLines.DOChannels.CreateChannel(DevInfoNI.DeviceIdentifier +
                              ((bankIndex == 0) ? "/port1/line0:7, " + DevInfoNI.DeviceIdentifier + "/port2/line0:2" : "/line16:26"),
                            "",
                                ChannelLineGrouping.OneChannelForAllLines);

                            // The writer is bound to the task stream before Verify and Start.
                            // WriteLines uses it, with auto-start, for each sample.
                            DevInfoNI.DIO_TaskArray[bankIndex].DigitalReferenceWriter = new DigitalSingleChannelWriter(DevInfoNI.DIO_TaskArray[bankIndex].DOtaskReferenceLines.Stream);

                            DevInfoNI.DIO_TaskArray[bankIndex].DOtaskReferenceLines.Control(TaskAction.Verify);
                            DevInfoNI.DIO_TaskArray[bankIndex].DOtaskReferenceLines.Start();
                        }
                        catch (Exception ex)
                        {
                            // Clearing the writer and task makes every reference method treat this
                            // bank as unavailable. The warning is suppressed once a hardware fault
                            // has been recorded, to avoid repeated boxes.
                            DevInfoNI.DIO_TaskArray[bankIndex].DigitalReferenceWriter = null;
                            DevInfoNI.DIO_TaskArray[bankIndex].DOtaskReferenceLines = null;
                            if (!connectionState.hardwareFault)
                            {
                                Program.ModelessWarnings("Error opening digital outputs: " + ex.Message);
                            }
                            return false;
                        }

                        try
                        {
                            DevInfoNI.DIO_TaskArray[bankIndex].BitShiftForOutputs = (bankIndex == 0) ? 0 : 16;
                            DevInfoNI.DIO_TaskArray[bankIndex].DItask = new Task();
                            DevInfoNI.DIO_TaskArray[bankIndex].DItask.DIChannels.CreateChannel(DevInfoNI.DeviceIdentifier +
                                ((bankIndex == 0) ? "/port2/line3:5" : "/line27:29"), // x-series 6353
                                       "", ChannelLineGrouping.OneChannelForAllLines);
                            DevInfoNI.DIO_TaskArray[bankIndex].BitShiftForInputs = (bankIndex == 0) ? 3 : 27;

                                                        DevInfoNI.DIO_TaskArray[bankIndex].DigitalInputReader = new DigitalMultiChannelReader(DevInfoNI.DIO_TaskArray[bankIndex].DItask.Stream);
                            DevInfoNI.DIO_TaskArray[bankIndex].DItask.Control(TaskAction.Verify);
                            DevInfoNI.DIO_TaskArray[bankIndex].DItask.Start();
                        }
                        catch (Exception ex)
                        {
                            // Only the input task is cleared. The output lines opened above stay
                            // running, so references can still be written without status reads.
                            DevInfoNI.DIO_TaskArray[bankIndex].DItask = null;
                            if (!connectionState.hardwareFault)
                            {
                                Program.ModelessWarnings("Error opening digital inputs: " + ex.Message);
                            }
                            return false;
                        }
                    }
                }
                return true;
            }
            catch (DaqException ex)
            {
                Program.ModelessWarnings("Error opening digital IO: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Time accumulated per bank since the last periodic pulse, in seconds. GenerateStimulation
        /// adds one buffer's duration per call and resets it when the interval is reached.
        /// </summary>
        readonly double[] syncIntervalSeconds = new double[] { 0, 0 };
        readonly NationalInstruments.DigitalWaveform refGridDigitalWaveform = new DigitalWaveform(1024, 3);
        /// <summary>
        /// A value of -1 means no antidromic run has begun. The first antidromic setup copies
        /// MaxDelaySeconds into it, and each delivered pulse then lowers it.
        /// </summary>
        private double currentStimDelaySeconds = -1;

        /// <summary>
        /// Shows a one-time warning when the board has no analog inputs, sets the default voltage
        /// range, and for real hardware opens the digital lines and drives the pulse lines low.
        /// </summary>
        public DAQ_NI(ControlRasters controlRastersRef, EphysRawData rawData, DeviceInfoNI devInfo, int deviceInstance,
            int startEphysBoxIndex, bool bankMode) : 
            base(devInfo, rawData, deviceInstance, startEphysBoxIndex, false, bankMode)
        {
            this.controlRastersRef = controlRastersRef;

            if ((devInfo.NumMaxAvailableAnalogInputChannels == 0) && !NoNIDevicesErrorShown)
            {
                MessageBox.Show("Warning: could not detect any National Instruments DAQ boards. Please select a different acquisition device under the \"Tools\" menu.");
                NoNIDevicesErrorShown = true;
            }

            SKEW_UPDATE = 20;
            SetVoltageRangeAll(20);
            IsStatic = true;

            // The diagnostic entry has no physical lines, so all digital setup is skipped for it.
            if (devInfo.DevSubTypeName != "diagnostic")
            {
                this.OpenDigitalOutputs();
                this.ClearDigitalLaserControlOutputs();
            }
        }
        /// <summary>
        /// Static, so the missing-board warning appears only once per process even with several
        /// instances.
        /// </summary>
        private static bool NoNIDevicesErrorShown = false;

        public override int NoDataWarningTimeoutMilliseconds
        {
            get
            {
                return 1000;
            }
        }

        /// <summary>
        /// Logs the text followed by the virtual tick difference since the previous call, divided
        /// by the fixed divisor, then makes the current reading the new baseline.
        /// </summary>
        public void ReportTime(string text)
        {
            this.newTime = MasterClock.GetVirtualDaqTicks(this.deviceInstance);
            Program.AppendDiagnosticLogTextTimestamp(text + ((this.newTime - this.oldTime) / 40000).ToString());
            this.oldTime = this.newTime;
        }
        #region Digital Pulse functions
        /// <summary>
        /// Bit masks for the reference output lines. AX0-AX3 carry a 4-bit column address, AY0-AY2
        /// a 3-bit row address, DATA the latched value, CS0 and CS1 select a chip, and Strobe
        /// latches. LatchBits combines them into one port word.
        /// </summary>
        public enum DualCrossPointLine
        {
            AX0 = 0x1,
            AX1 = 0x2,
            AX2 = 0x4,
            AX3 = 0x8,
            AY0 = 0x10,
            AY1 = 0x20,
            AY2 = 0x40,
            DATA = 0x80,
            CS0 = 0x100,
            CS1 = 0x200,
            Strobe = 0x400,
            Reset = 0x800
        }

        /// <summary>
        /// Rebuilds the finite pulse task on four lines of the given bank, sized to
        /// pulseValues.Length and clocked at the virtual acquisition rate. pulseValues must already
        /// exist, so CreateDigitalPulseIfNeeded has to run first. It returns false and clears the
        /// task and writer on any DAQmx error.
        /// </summary>
        public bool SetupDigitalPulseTask(int bank)
        {
            DeviceInfoNI devInfoNI = (DeviceInfoNI)this.DevInfo;
            try
            {
                if (pulseTask != null) // in case it is still open
                {
                    // Stop and wait before Dispose, so the previous task releases its lines before
                    // the new task claims them.
                    pulseTask.Stop();
                    pulseTask.WaitUntilDone();
                    pulseTask.Dispose();
                    pulseTask = null;
                }
                pulseTask = new Task();
                pulseTask.DOChannels.CreateChannel(devInfoNI.DeviceIdentifier + ((bank == 0) ? "/line0:3" : "/line8:11"),
                      "", ChannelLineGrouping.OneChannelForAllLines);

                // X-series boards use the task's own clock. Other boards take "ai/SampleClock", so
                // their pulse samples are timed by the analog input clock.
                if (devInfoNI.NI_DevType == DeviceInfoNI.NI_DeviceType.NI_X_series)
                    pulseTask.Timing.ConfigureSampleClock("",
                        this.VirtualAcquisitionSampleRate,
                        SampleClockActiveEdge.Rising, SampleQuantityMode.FiniteSamples, pulseValues.Length);
                else
                    pulseTask.Timing.ConfigureSampleClock("ai/SampleClock",
                        this.VirtualAcquisitionSampleRate,
                        SampleClockActiveEdge.Rising, SampleQuantityMode.FiniteSamples, pulseValues.Length);

                pulseChannelWriter = new DigitalSingleChannelWriter(pulseTask.Stream);

                pulseTask.Control(TaskAction.Verify);
                return true;
            }
            catch (DaqException ex)
            {
                string boardLabel = "Board " + devInfoNI.DevSubTypeName + " for station " + (Preferences.FirstBoxID.AddOffset(StartingBoxIndex).Value.ToString());
                // The two recognised error codes get explanations that stimulation is unavailable
                // on this board; any other error gets a generic message naming the board and
                // station.
                if (ex.Error == -200303)
                {
                    Program.ModelessWarnings("Error opening pulse task: " + ex.Message
                        + "\r\n\r\n" + boardLabel + " does not support internally clocked DIO lines, "
                        + "so stimulation pulses will not be available. " +
                        "Recommend M-series (e.g. 6259) or X-series (e.g. 6353) boards");
                }
                else if (ex.Error == -200077)
                {
                    Program.ModelessWarnings("Error opening pulse task: " + ex.Message
                        + "\r\n\r\n" + boardLabel + " does not support clocking both AI and DIO lines, "
                        + "so stimulation pulses will not be available. " +
                        "Recommend M-series (e.g. 6259) or X-series (e.g. 6353) boards");
                }
                else
                    Program.ModelessWarnings("Error opening pulse task: " + ex.Message	+ "\r\n\r\n... for " + boardLabel);

                // Leaving both null makes StartDigitalPulse return at once and SetupDigitalPulse
                // report failure.
                pulseTask = null;
                pulseChannelWriter = null;
                return false;
            }
        }

        /// <summary>
        /// Drives every bank's pulse lines low. With zero delay, duration and interval, the
        /// waveform is just the ten trailing samples, all ForceDown. Each bank gets its own task,
        /// written with auto-start and then torn down.
        /// </summary>
        private void ClearDigitalLaserControlOutputs()
        {
            CreateDigitalPulseIfNeeded(0, 0, 0, 4);

            try
            {
                // Have to spin up each line uniquely, otherwise performance suffers

                for (int bank = 0; bank < DevInfo.BanksPerDevice; bank++)
                {
                    SetupDigitalPulseTask(bank);

                    if (pulseChannelWriter != null)
                    {
                        pulseChannelWriter.WriteWaveform(true,
                            digitalWaveform);
                        // The task is unreserved and given a 15 ms pause before it is stopped and
                        // disposed.
                        pulseTask.Control(TaskAction.Unreserve);
                        System.Threading.Thread.Sleep(15);
                        pulseTask.Stop();
                        pulseTask.WaitUntilDone();
                        pulseTask.Dispose();
                        pulseTask = null;
                    }
                }
            }
            catch (DaqException ex)
            {
                // Errors are only logged. The task is disposed so the next setup starts from
                // scratch.
                Program.AppendDiagnosticLogTextTimestamp(ex.Message);
                if (pulseTask != null)
                {
                    pulseTask.Dispose();
                    pulseTask = null;
                }
            }
        }

        /// <summary>
        /// Builds or reuses the waveform, creates the task and writes the waveform with auto-start
        /// off, so the pulse is armed but waits for StartDigitalPulse. A false return makes
        /// GenerateStimulation switch stimulation off.
        /// </summary>
        private bool SetupDigitalPulse(int bank, double delaySeconds, double durationSeconds, double pairedIntervalSeconds)
        {
            this.CreateDigitalPulseIfNeeded(delaySeconds, durationSeconds, pairedIntervalSeconds, 4);
            try
            {
                // Have to spin up each line uniquely, otherwise performance suffers
                if (!this.SetupDigitalPulseTask(bank))
                    return false;

                if (pulseChannelWriter == null)
                    return false;

                pulseChannelWriter.WriteWaveform(false,
                    digitalWaveform);

                return true;
            }
            catch (DaqException ex)
            {
                Program.AppendDiagnosticLogTextTimestamp(ex.Message);
                if (pulseTask != null)
                {
                    pulseTask.Dispose();
                    pulseTask = null;
                }
                return false;
            }
        }

        /// <summary>
        /// Starts the armed pulse task and writes the matching event markers to the box's script
        /// output. It does nothing without a task or while the state is NotSetUp.
        /// </summary>
        private void StartDigitalPulse(EventAggregatorPhys.RasterEventTypeEnum stimType, int bank, double referenceTimestamp, double antidromicStimDelay)
        {
            if (pulseTask == null)
                return;

            if (this.digitalIOState == DigitalIOState.NotSetUp)
                return;

            int boxIndex = this.StartingBoxIndex + bank;

            // Opening a vertical green bar on the raster record
            long ticksPulseStart = (long)MasterClock.GetBoxTicks(boxIndex);

            pulseTask.Start();

            ScriptParseAndRun[] scriptsRef = EventAggregatorPhys.ScriptsRef;
            scriptsRef[boxIndex].RunEnvironment.PlxWriteEvent((short)EventNameListClass.DefaultEvents.PRESTIM, ticksPulseStart);

            // A second box-tick reading, taken after Start, is the pulse time that all later
            // markers and the stimulation record use.
            laserPulseTimeInOperantBoxTicks = MasterClock.GetBoxTicks(boxIndex);
            // Pulse length in ticks. For example, 500 µs at 30000 Hz is 15 ticks.
            double pulseDurationTicks = (double)(Preferences.Get(Preferences.PreferenceInteger.AntidromicPulseDurationMicroseconds))
                * this.VirtualAcquisitionSampleRate / 1000000.0;
            // With a non-negative delay, onset is the pulse time plus the delay in ticks; 0.005 s
            // at 30000 Hz adds 150. A negative delay, as used by periodic stimulation, gives -1,
            // which suppresses the onset marker below.
            double laserOnsetTimeRecordedScriptTicks = (antidromicStimDelay >= 0) ?
                (laserPulseTimeInOperantBoxTicks + antidromicStimDelay * this.VirtualAcquisitionSampleRate) : -1;

            // The reference time is the triggering spike when one is given; otherwise it is the
            // PRESTIM tick.
            this.ephysData.AddStimulationToAllChannels(laserPulseTimeInOperantBoxTicks, (referenceTimestamp >= 0) ? referenceTimestamp : ticksPulseStart, laserOnsetTimeRecordedScriptTicks);

            // Stimulation types outside the three cases below keep event id 0.
            short eventId = 0;
            switch (stimType)
            {
                case EventAggregatorPhys.RasterEventTypeEnum.PeriodicStimulation:
                    eventId = (short)EventNameListClass.DefaultEvents.STIM_ONSET;
                    break;
                case EventAggregatorPhys.RasterEventTypeEnum.PeriodicPairedPulse:
                    eventId = (short)EventNameListClass.DefaultEvents.FIRST_STIM_OF_PAIR;
                    break;
                case EventAggregatorPhys.RasterEventTypeEnum.AntidromicStimulation:
                    eventId = (short)EventNameListClass.DefaultEvents.ANTIDROMIC_DELAY_ONSET;
                    break;
            }
            scriptsRef[boxIndex].RunEnvironment.PlxWriteEvent(eventId, (long)laserPulseTimeInOperantBoxTicks);

            scriptsRef[boxIndex].RunEnvironment.PlxWriteEvent((short)EventNameListClass.DefaultEvents.STIM_OFFSET, (long)(laserPulseTimeInOperantBoxTicks + pulseDurationTicks));

            // The paired second pulse's markers sit one paired interval after the first. For
            // example, 50 ms at 30000 Hz is 1500 ticks later, and its offset follows after
            // pulseDurationTicks.
            if (stimType == EventAggregatorPhys.RasterEventTypeEnum.PeriodicPairedPulse)
            {
                double pulse2Onset = laserPulseTimeInOperantBoxTicks
                    + Preferences.Get(Preferences.PreferenceInteger.AntidromicPairedPulseIntervalMilliseconds)
                    * this.VirtualAcquisitionSampleRate / 1000.0;
                scriptsRef[boxIndex].RunEnvironment.PlxWriteEvent((short)EventNameListClass.DefaultEvents.SECOND_STIM_OF_PAIR,
                    (long)pulse2Onset);
                scriptsRef[boxIndex].RunEnvironment.PlxWriteEvent((short)EventNameListClass.DefaultEvents.STIM_OFFSET,
                    (long)(pulse2Onset + pulseDurationTicks));
            }

            if (laserOnsetTimeRecordedScriptTicks >= 0)
                scriptsRef[boxIndex].RunEnvironment.PlxWriteEvent((short)EventNameListClass.DefaultEvents.ANTIDROMIC_STIM_ONSET,
                    (long)laserOnsetTimeRecordedScriptTicks);
        }

        /// <summary>
        /// Lays out the waveform as delay samples low, duration samples high, then for a pair a low
        /// gap and a second high run, and finally ten low samples. It returns early when the delay,
        /// duration, interval and length all match the previous build.
        /// </summary>
        private void CreateDigitalPulseIfNeeded(double delaySeconds, double durationSeconds, double pairedIntervalSeconds, int signals)
        {
            bool paired = (pairedIntervalSeconds > 0);
            // Caps the duration at 80% of the pair interval. For example, an interval of 0.01 s
            // with a duration of 0.02 s becomes 0.008 s, which keeps a low gap between the two
            // pulses.
            if (paired && (durationSeconds >= pairedIntervalSeconds))
                durationSeconds = pairedIntervalSeconds * 0.8;

            // Conversions truncate. At 30000 Hz, a delay of 0.002 s gives 60 samples and a
            // duration of 0.0005 s gives 15.
            int samplesBefore = (int)(delaySeconds * VirtualAcquisitionSampleRate);
            int samplesDuring = (int)(durationSeconds * VirtualAcquisitionSampleRate);

            // The second pulse is measured from the start, including the delay. With delay 0,
            // interval 0.05 s and duration 0.0005 s at 30000 Hz, it spans samples 1500 to 1515,
            // for a total length of 1525.
            int pair2Begin = (int)((delaySeconds + pairedIntervalSeconds) * VirtualAcquisitionSampleRate);
            int pair2End = (int)((delaySeconds + pairedIntervalSeconds + durationSeconds) * VirtualAcquisitionSampleRate);

            int samplesSingle = samplesBefore + samplesDuring;
            int numSamplesThis;

            // The ten extra low samples return the lines low at the end of the finite generation.
            if (paired)
                numSamplesThis = pair2End + 10;
            else
                numSamplesThis = samplesSingle + 10;

            // Bits 4 and 12 mark the high state in pulseValues only; digitalWaveform uses ForceUp
            // on every signal instead.
            int ttlhigh = 1 << 4 | 1 << 12;

            // The duration compared here is the capped one, which is also what gets stored. A
            // repeat call with the same uncapped arguments is capped the same way and still hits
            // the cache.
            if ((delaySeconds == this.prevPulseDelay)
                && (durationSeconds == this.prevPulseDuration)
                && pairedIntervalSeconds == this.prevPairedInterval
                && pulseValues != null
                && numSamplesThis == pulseValues.Length)
                return;

            
            int i;
            // The buffers are reallocated whenever their length differs from numSamplesThis.
            // In the reuse branch only the lead-in samples are cleared,
            // and the later loops overwrite the rest.
            if (pulseValues == null
                || pulseValues.Length != numSamplesThis)
            {
                pulseValues = new int[numSamplesThis];
                digitalWaveform = new DigitalWaveform(numSamplesThis, signals);
            }
            else
            {
                for (i = 0; i < samplesBefore; i++)
                {
                    pulseValues[i] = 0;
                    for (int j = 0; j < signals; j++)
                        digitalWaveform.Samples[i].States[j] = NationalInstruments.DigitalState.ForceDown;
                }
            }

            // Turn on laser after "delay" samples
            for (i = samplesBefore; i < samplesSingle; i++)
            {
                pulseValues[i] = ttlhigh;
                for (int j = 0; j < signals; j++)
                    digitalWaveform.Samples[i].States[j] = NationalInstruments.DigitalState.ForceUp;
            }

            // The index i carries over from the first pulse, so the gap starts where that pulse
            // ended, and these two loops write only digitalWaveform states.
            if (paired)
            {
                for (; i < pair2Begin; i++)
                    for (int j = 0; j < signals; j++)
                        digitalWaveform.Samples[i].States[j] = NationalInstruments.DigitalState.ForceDown;

                for (; i < pair2End; i++)
                    for (int j = 0; j < signals; j++)
                        digitalWaveform.Samples[i].States[j] = NationalInstruments.DigitalState.ForceUp;

            }

            // Turn off laser after "duration" samples
            for (; i < numSamplesThis; i++)
            {
                pulseValues[i] = 0;
                for (int j = 0; j < signals; j++)
                    digitalWaveform.Samples[i].States[j] = NationalInstruments.DigitalState.ForceDown;
            }

            // The keys are stored only after a full build, so a cache hit always refers to a
            // completed waveform.
            this.prevPulseDelay = delaySeconds;
            this.prevPulseDuration = durationSeconds;
            this.prevPairedInterval = pairedIntervalSeconds;


        }
        #endregion

        /// <summary>
        /// In USV mode, or when auto-detection is off, it reports the box as powered without
        /// touching hardware. Otherwise it reads the bank's status port under digitalLock, decodes
        /// the bits, updates the gain and returns the cached status object. When a read fails, it
        /// sets hardwareFault and returns the previous status.
        /// </summary>
        public DAQ_NI.AmplifierStatus GetPreamplifierStatus(int ephysBoxIndex)
        {
            int box = ephysBoxIndex - StartingBoxIndex;
            if (ampStatusArray[0] == null)
            {
                for (int k = 0; k < ampStatusArray.Length; k++)
                    ampStatusArray[k] = new AmplifierStatus(true, false);
            }

            if (Preferences.Get(Preferences.PreferenceBoolean.USVmode))
            {
                ampStatusArray[box].IsPoweredUp = true;
                return ampStatusArray[box];
            }

            if (!Preferences.Get(Preferences.PreferenceBoolean.AutodetectAmpPoweredOn))
            {
                ampStatusArray[box].IsPoweredUp = true;
                return ampStatusArray[box];
            }
            // In bank mode each box offset is its own bank; otherwise every box reads bank 0.
            int bank = (BankMode) ? ephysBoxIndex - StartingBoxIndex : 0;

            DeviceInfoNI DevInfoNI = (DeviceInfoNI)this.DevInfo;
            int[] reads = new int[10];

            DeviceInfoNI.DigitalTasksPerBank dtpb;
            lock (digitalLock)
            {
                if (DevInfoNI.DIO_TaskArray == null)
                {
                    return ampStatusArray[box];
                }

                // A bank beyond the array is treated as having no reader, so the cached status is
                // returned.
                if (bank < DevInfoNI.DIO_TaskArray.Length)
                    dtpb = DevInfoNI.DIO_TaskArray[bank];
                else
                    dtpb = null;

                if ((dtpb == null) || (dtpb.DigitalInputReader == null))
                {
                    return ampStatusArray[box];
                }
                try
                {
                    reads = dtpb.DigitalInputReader.ReadSingleSamplePortInt32();
                }
                catch (Exception ex)
                {
                    Program.ModelessWarnings("Error reading preamplifier status:\r\n" + ex.Message);
                    connectionState.hardwareFault = true;
                    return ampStatusArray[box];
                }
            }
            // After the shift, bit 0 is power and bits 1-4 are the four port flags. For example, a
            // bank 0 read of 72 shifts to 9, giving powered, Port2_6 set and Port2_4 clear, and
            // therefore DC coupled.
            reads[0] >>= dtpb.BitShiftForInputs;
            bool ampOn = ((reads[0] & 1) != 0);

            ampStatusArray[box].Port2_4 = ((reads[0] & 2) != 0);
            ampStatusArray[box].Port2_5 = ((reads[0] & 4) > 0);
            ampStatusArray[box].Port2_6 = ((reads[0] & 8) > 0);
            ampStatusArray[box].Port2_7 = ((reads[0] & 16) > 0);
            ampStatusArray[box].IsPoweredUp = ampOn;
            // Coupling is updated only while powered; when power is off the previous DC_coupled
            // value is kept.
            if (ampStatusArray[box].IsPoweredUp)
            {
                ampStatusArray[box].DC_coupled = !ampStatusArray[box].Port2_4;
            }
            UpdatePreampGain(ephysBoxIndex, ampStatusArray[box]);

            return ampStatusArray[box];
        }

        /// <summary>
        /// Runs only when automatic gains are enabled. DC coupling gives 250, a 16-bit board gives
        /// 1000 (or 250 for 16 inputs with the licence prefix check), and any other resolution
        /// gives 250. Only an actual change resets the voltage range and notifies listeners.
        /// </summary>
        private void UpdatePreampGain(int boxIndex, DAQ_NI.AmplifierStatus ampStatus)
        {
            double oldGain = PreampGain[boxIndex], newGain = oldGain;
            if (Preferences.Get(Preferences.PreferenceBoolean.AutomaticallySetGains) == false)
            {
                return;
            }

            if (ampStatus.DC_coupled)
            {
                newGain = 250;
            }
            else if (DevInfo.ResolutionBits == 16)
            {
                // the newest AWS license has allowed gain of 250 on 16-bit boards, but other gains are set to 1000
                if ((DevInfo.NumMaxAvailableAnalogInputChannels == 16) && Program.AWSLicenseForm.CustomerName.StartsWith("Marlowe"))
                {
                    newGain = 250;
                }
                else
                {
                    newGain = 1000;
                }
            }
            else
            {
                newGain = 250;
            }
            if (newGain != oldGain)
            {
                PreampGain[boxIndex] = newGain;
                SetVoltageRange(boxIndex, 0);

                EventAggregatorPhys.OnUpdatedSupportedGainList(boxIndex);
            }

        }


        #region Initialization
        /// <summary>
        /// Returns the number of device names. Banks are counted as two for a 32-input device and
        /// one otherwise. A device that fails to load still counts in the return value but adds no
        /// banks.
        /// </summary>
        public static int CountNIBoards(out int numBanks)
        {
            string[] deviceList = NationalInstruments.DAQmx.DaqSystem.Local.Devices;
            int count = deviceList.Length;
            numBanks = 0;
            if (count > 0)
            {
                foreach (string devName in deviceList)
                {
                    try
                    {
                        Device dev = NationalInstruments.DAQmx.DaqSystem.Local.LoadDevice(devName);
                        switch (dev.AIPhysicalChannels.Length)
                        {
                            case 16:
                                numBanks += 1;
                                break;
                            case 32:
                                numBanks += 2;
                                break;
                            default:
                                numBanks += 1;
                                break;
                        }
                        dev.Dispose();
                    }
                    catch { }
                }

            }
            return count;
        }

        /// <summary>
        /// Device names in the order they were added to the dictionary, including the diagnostic
        /// entry and the placeholder. It is cleared at the start of each AppendBoardInfo call.
        /// </summary>
        public static List<string> backCompatibilityMap = new List<string>();
        /// <summary>
        /// Adds a DeviceInfoNI for every device that loads and has analog inputs. If none
        /// qualifies, it adds a single placeholder under "niDev", so the dictionary always gains at
        /// least one NI entry.
        /// </summary>
        public static void AppendBoardInfo(ref DaqDict availableDevices, bool enabled)
        {
            string[] deviceList = NationalInstruments.DAQmx.DaqSystem.Local.Devices;
            backCompatibilityMap.Clear();
            int count = 0;

            foreach (string devName in deviceList)
            {
                string pt = "";

                // The diagnostic name bypasses the driver and is built from a null device.
                if (devName == "DiagnosticDAQ (DEBUG only)")
                {
                    ADBoardCollection.DeviceInfo devInfoX = new DeviceInfoNI(null, "diagnostic", devName, enabled);
                    availableDevices.Add(devName, devInfoX);
                    ++count;
                    backCompatibilityMap.Add(devName);
                    continue;
                }

                Device dev;
                try
                {
                    // A device that cannot be loaded is skipped silently.
                    dev = NationalInstruments.DAQmx.DaqSystem.Local.LoadDevice(devName);
                    pt = dev.ProductType;
                }
                catch (DaqException)
                {
                    continue;
                }

                try
                {
                    // Devices without analog inputs are not offered for acquisition.
                    if (dev.AIPhysicalChannels.Length > 0)
                    {
                        ADBoardCollection.DeviceInfo devInfo = new DeviceInfoNI(dev, dev.ProductType, devName, enabled);
                        availableDevices.Add(devName, devInfo);
                        ++count;
                        backCompatibilityMap.Add(devName);
                    }
                    dev.Dispose();
                }
                catch (DaqException ex)
                {
                    // Errors while reading capabilities show a box naming the device and product
                    // type; the device is then skipped.
                    MessageBox.Show(ex.Message + "\r\n\r\nThis could be due to hardware defect in NI device: " + devName + ", product type: " + pt);
                    continue;
                }

            }
            if (count == 0)
            {
                availableDevices.Add("niDev", new DAQ_NI_placeholder.DeviceInfoNIplaceholder(true));
                backCompatibilityMap.Add("niDev");
            }
        }


        #endregion

        #region Connection Addendum

        /// <summary>
        /// Checks every box on this device in turn. While a box's amplifier reads as unpowered, it
        /// offers Retry or Cancel. Cancel returns false at once; true means every box read as
        /// powered.
        /// </summary>
        private bool CheckAmpPower()
        {
            for (int boxIndex = this.StartingBoxIndex; boxIndex <= this.EndBoxIndex; boxIndex++)
            {
                DAQ_NI.AmplifierStatus ampStatus = this.GetPreamplifierStatus(boxIndex);

                while (!ampStatus.IsPoweredUp)
                {
                    if (MessageBox.Show("Preamplifier for station " + (Preferences.FirstBoxID.AddOffset(boxIndex).Value).ToString() + " is not powered up. Please switch on amplifier now and click RETRY; otherwise click cancel.",
                        "Warning", MessageBoxButtons.RetryCancel) == DialogResult.Cancel)
                    {
                        return false;
                    }
                    ampStatus = this.GetPreamplifierStatus(boxIndex);
                }

            }
            return true;
        }

        /// <summary>
        /// Created in ConnectDAQ and reused for every analog read, so each completion re-enters
        /// AnalogInCallback.
        /// </summary>
        System.AsyncCallback analogCallback;
        /// <summary>
        /// Waveforms from the last completed read. SetupNextRead passes this array back in, so the
        /// memory-optimized read refills it instead of allocating.
        /// </summary>
        NationalInstruments.AnalogWaveform<double>[] data;

        // NI boards with with more than 16 channels (e.g. 32 channels)
        // are actually running two banks in USB mode - so we don't
        // have to operate with 32 channels (although more would be better)
        private readonly bool ignoreLastAIChannel = false;
        /// <summary>
        /// One analog output buffer per output channel, 2000 samples each. They are refilled in
        /// place by CopyNextSamplesToOutputWave.
        /// </summary>
        NationalInstruments.AnalogWaveform<double>[] outputWaveform;

        /// <summary>
        /// The last offset, in samples, that was added to the hardware count. A change triggers a
        /// skew-history reset.
        /// </summary>
        double prevOffset = 0;

        /// <summary>
        /// Reopens the digital lines if needed, then builds one input channel per mapped physical
        /// channel with a gain-dependent range. It picks and verifies the sample rate, sizes or
        /// clears the buffers, writes hardware references and starts the first read. Any
        /// DaqException disposes the input task, records a hardware fault and returns false.
        /// </summary>
        public override bool ConnectDAQ()
        {
            DeviceInfoNI DevInfoNI = (DeviceInfoNI)this.DevInfo;
            this.analogCallback = new System.AsyncCallback(AnalogInCallback);

            if (DevInfo.DevSubTypeName == "diagnostic")
            {
                return false;
            }

            // Opening digital IO lines if they're not yet open.  
            try
            {
                // If DIO_TaskArray itself is null, this indexing throws, and the catch below
                // records a hardware fault.
                if (
                    (DevInfoNI.DIO_TaskArray[1] == null)
                    || (DevInfoNI.DIO_TaskArray[1].DOtaskReferenceLines == null)
                    || (DevInfoNI.DIO_TaskArray[0] == null)
                    || (DevInfoNI.DIO_TaskArray[0].DOtaskReferenceLines == null))
                {
                    if (!OpenDigitalOutputs())
                    {
                        connectionState.hardwareFault = true;
                        return false;
                    }
                }
                
                // to make analog lines deterministic with digital inputs disabled
                if (((DeviceInfoNI)this.DevInfo).IsUsb)
                    DevInfoNI.DIO_TaskArray[0].WriteLines(0);
            }
            catch (Exception)
            {
                connectionState.hardwareFault = true;
                return false;
            }

            try
            {
                // Stored on DevInfo so that DisposeAnalogInputTasks and
                // GetEstimatedHardwareSamplesSinceLastConnection can reach it.
                DevInfoNI.AItask = new NationalInstruments.DAQmx.Task();
                NationalInstruments.DAQmx.Task dac = DevInfoNI.AItask;

                // Starts at 1 and is reassigned only at the first channel of a new box when gains
                // are automatic, so every channel of one box shares the same value.
                double engineeringGain = 1;
                int prevBoxIndex = -1;
                bool isUSVmode = Preferences.Get(Preferences.PreferenceBoolean.USVmode);
                for (int i = 0; i < DevInfoNI.NumMaxAvailableAnalogInputChannels; i++)
                {
                    // USV mode acquires only the first four physical inputs.
                    if (isUSVmode && (i >= 4))
                        break;
                    if (this.ignoreLastAIChannel && (i > 30))
                    {
                        Program.AppendDiagnosticLogTextTimestamp("Restarting acquisition with only 31 channels instead of 32");
                        break;
                    }
                    // Physical inputs without a virtual unit get no channel, so AIChannels.Count
                    // can be smaller than the physical input count.
                    MiteVex.DataStructures.VirtualUnitInfo thisVUI = this.configRef.GetVirtualFromPhysical(this.deviceInstance, i);
                    if (thisVUI != null)
                    {
                        if (thisVUI.BoxIndex != prevBoxIndex)
                        {
                            prevBoxIndex = thisVUI.BoxIndex;
                            if (Preferences.Get(Preferences.PreferenceBoolean.AutomaticallySetGains))
                            {
                                if (PreampGain[thisVUI.BoxIndex] == 100)
                                {
                                    if (DevInfo.ResolutionBits == 18)
                                    {
                                        engineeringGain = 5;	// 20x total
                                    }
                                    if (DevInfo.ResolutionBits == 16)
                                    {
                                        engineeringGain = 10;	// 20x total
                                    }
                                }
                                else if (PreampGain[thisVUI.BoxIndex] == 250)
                                {
                                    if (DevInfo.ResolutionBits == 16)
                                    {
                                        // When the board has no gain of exactly 5, ClosestGain(5)
                                        // returns something larger, and the software gain of 2 is
                                        // chosen instead.
                                        if (DevInfoNI.ClosestGain(5) > 5) // boards not supporting a gain of 5 should use software gain OF 2
                                        {
                                            engineeringGain = 2;	// 20x total
                                        }
                                        else
                                        {
                                            engineeringGain = 5;	// 20x total
                                        }
                                    }
                                }
                                // Snaps the chosen gain to one the board supports, using
                                // ClosestGain.
                                if (engineeringGain > 1)
                                {
                                    engineeringGain = DevInfoNI.ClosestGain(engineeringGain);
                                }
                            }
                        }
                        // With automatic gains off, the unit keeps its configured DaqGain, which
                        // still sets the channel range below.
                        if (Preferences.Get(Preferences.PreferenceBoolean.AutomaticallySetGains))
                        {
                            thisVUI.DaqGain = engineeringGain;
                        }

                        // The input range is plus or minus half the full range, divided by
                        // DaqGain. For example, a 20 V full range with DaqGain 2 gives ±5 V.
                        dac.AIChannels.CreateVoltageChannel(DevInfoNI.DeviceIdentifier + "/ai" + i.ToString(),
                            "",
                            AITerminalConfiguration.Rse,
                            -MaxDigitizationVoltageRangeAssumingUnityDaqGain[thisVUI.BoxIndex] / 2
                            / (thisVUI.DaqGain),
                            MaxDigitizationVoltageRangeAssumingUnityDaqGain[thisVUI.BoxIndex] / 2
                            / (thisVUI.DaqGain),
                            AIVoltageUnits.Volts);
                    }
                }

                double virtualAcquisitionSampleRate = Preferences.Get(Preferences.PreferenceInteger.SampleRateTargetSpikes);

                //Now if the boards support it, we sample them at the max available rate, 
                //even if the bandwidth is excessive for LFPs. 
                double virtualRawAcquisitionSampleRate = (DevInfoNI.MaxMultiChannelSampleRate
                    / (double)dac.AIChannels.Count);

                virtualRawAcquisitionSampleRate = Math.Min(virtualRawAcquisitionSampleRate, virtualAcquisitionSampleRate);

                // Outside USV mode, the rate is halved until it is at or below 31250 Hz. For
                // example, 100000 Hz becomes 50000 and then 25000.
                while ((virtualRawAcquisitionSampleRate > 31250)
                    && !isUSVmode)
                    virtualRawAcquisitionSampleRate /= 2;

                dac.Timing.ConfigureSampleClock("", virtualRawAcquisitionSampleRate,
                    SampleClockActiveEdge.Rising, SampleQuantityMode.ContinuousSamples, 0
                    );

                // Verify commits the settings, so the coerced clock rate and channel limits can be
                // read back afterwards.
                dac.Control(TaskAction.Verify);

                // Compares only the first mapped channel's actual span with the expected one, and
                // warns on a mismatch without stopping the connection.
                for (int i = 0; i < dac.AIChannels.Count; i++)
                {
                    MiteVex.DataStructures.VirtualUnitInfo thisVUI = this.configRef.GetVirtualFromPhysical(this.deviceInstance, i);
                    if (thisVUI != null)
                    {
                        double daqRange = dac.AIChannels[i].Maximum - dac.AIChannels[i].Minimum;
                        if (daqRange != MaxDigitizationVoltageRangeAssumingUnityDaqGain[thisVUI.BoxIndex] / thisVUI.DaqGain)
                        {
                            Program.ModelessWarnings("NI DAQ channel amplitude for station " + Preferences.FirstBoxID.AddOffset(this.StartingBoxIndex) +
                                " is " + daqRange + ", instead of the expected " + (MaxDigitizationVoltageRangeAssumingUnityDaqGain[thisVUI.BoxIndex] / thisVUI.DaqGain) + "\r\n\r\nPlease contact software developer.");
                        }
                        // only check the first available channel
                        break;
                    }
                }

                // The previous rate and oversample ratio decide below whether the buffers need
                // reallocating or only clearing.
                double oldActual = bufferConfig.RawAcquisitionSampleRate;
                int oldOversamp = bufferConfig.OversampleRatio;

                // When the driver coerced the clock by more than 0.001 Hz, the achieved rate is
                // logged and used from here on.
                if (Math.Abs(virtualRawAcquisitionSampleRate - dac.Timing.SampleClockRate) > 0.001)
                {
                    Program.AppendDiagnosticLogTextTimestamp("Input sample rate has been adjusted from "
                        + virtualRawAcquisitionSampleRate.ToString() + " Hz to nearest achievable rate: "
                        + dac.Timing.SampleClockRate.ToString() + " Hz");
                    virtualRawAcquisitionSampleRate = dac.Timing.SampleClockRate;
                }

                int lfpDecimationFactor = this.LfpDecimationFactor;

                bufferConfig.OversampleRatio = (Preferences.Get(Preferences.PreferenceBoolean.Oversample)) ? 2 : 1;
                bufferConfig.ConfigureNewConnection(this.deviceInstance, dac.AIChannels.Count, virtualRawAcquisitionSampleRate,
                    0);


                // A change in rate or oversampling reallocates this device's buffers; otherwise
                // the existing buffers are only emptied for its boxes.
                if ((bufferConfig.RawAcquisitionSampleRate != oldActual)
                    || (bufferConfig.OversampleRatio != oldOversamp))
                {
                    ephysData.AllocateOneDevice(this);
                }
                else
                {
                    ephysData.ResetBufferContentsAllChannelsInDAQ(StartingBoxIndex, EndBoxIndex);
                }


                // With SynchronizeCallbacks off, read completions run on driver threads instead of
                // being marshalled to the UI thread.
                DevInfoNI.Reader = new AnalogMultiChannelReader(dac.Stream);
                DevInfoNI.Reader.SynchronizeCallbacks = false;
                // Writes references for each chamber, stepping the box index by BanksPerChamber. A
                // failed write returns false before the read starts.
                for (int i = 0; i < this.ChambersPerDaqDevice; i++)
                    if (!WriteHardwareReference(StartingBoxIndex + i * this.BanksPerChamber, false))
                        return false;

                // Counters are reset and the input is marked connected before the first read is
                // queued, so the first callback sees a fresh state.
                ResetAcquisition();

                connectionState.isInputConnected = true;
                ((DeviceInfoNI)this.DevInfo).Reader.BeginReadWaveform(bufferConfig.CurrentReadBufferRawSamples, this.analogCallback, null);

                OnConnectionStarted();
                return true;

            }
            catch (DaqException ex)
            {
                // USB boards fail without the warning box; the fault is still recorded.
                if (!((DeviceInfoNI)this.DevInfo).IsUsb)
                    Program.ModelessWarnings("Error connecting to NI device(s): " + ex.Message);
                try
                {
                    ((DeviceInfoNI)this.DevInfo).AItask.Dispose();
                }
                catch { }
                connectionState.isInputConnected = false;
                connectionState.hardwareFault = true;
                return false;
            }
        }

        /// <summary>
        /// Fills every output channel with the same test sample, scaled by maxVoltage, starting at
        /// pos wrapped to the waveform length; for example, pos 2500 in a 1000-sample waveform
        /// starts at 500. analogOutputSamplesRemaining of -1 runs without limit, a positive value
        /// counts down, and 0 writes zeros. Nothing is written while no test waveform exists.
        /// </summary>
        private void CopyNextSamplesToOutputWave(NationalInstruments.AnalogWaveform<double>[] outputWaveform, long pos, double maxVoltage)
        {

            lock (lockObjTestWaveform)
            {
                if (testWaveformLeft != null)
                {
                    pos = pos % this.testWaveformLeft.Length;
                    int numOutputWaves = outputWaveform.Length;
                    for (int i = 0; i < outputWaveform[0].SampleCount; i++)
                    {
                        if (this.analogOutputSamplesRemaining == 0)
                        {
                            for (int chan = 0; chan < numOutputWaves; chan++)
                            {
                                outputWaveform[chan].Samples[i].Value = 0;
                            }
                            continue;
                        }
                        else if (this.analogOutputSamplesRemaining > 0)
                            this.analogOutputSamplesRemaining--;

                        double nextEntry = this.testWaveformLeft[pos++] * maxVoltage;

                        for (int chan = 0; chan < numOutputWaves; chan++)
                        {
                            outputWaveform[chan].Samples[i].Value = nextEntry;
                        }

                        if (pos >= this.testWaveformLeft.Length)
                            pos = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Handles only boxes of this device and only when no output is already running. A board
        /// without analog outputs falls back to the base audio output, unless the audio monitor is
        /// on. Otherwise it creates a continuous task on all outputs at ±10 V, primes one buffer
        /// and starts chained asynchronous writes.
        /// </summary>
        public override void StartTestWaveformImmediately(EventAggregatorPhys.TestWaveform waveformType, int ephysBoxIndex,
            bool inverted, double msDuration = -1, double volume = 1)
        {
            if ((ephysBoxIndex < this.StartingBoxIndex)
                || (ephysBoxIndex >= (this.StartingBoxIndex + this.ChambersPerDaqDevice)))
                return;
            if (connectionState.isOutputConnected || (this.DevInfo == null))
                return;

            DeviceInfoNI devInfoNI = (DeviceInfoNI)this.DevInfo;
            if (devInfoNI.NumAvailableAnalogOutputChannels == 0)
            {
                if (this.IsAudioMonitorRunning)
                {
                    MessageBox.Show("Can't generate test waveform on audio out, because the audio monitor is currently on.");
                    return;
                }
                MessageBox.Show("This NI DAQ board does not have analog output channels. Will send test waveform to computer's headphone jack instead.");
                base.StartTestWaveformImmediately(waveformType, ephysBoxIndex, inverted, -1, volume);
                return;
            }

            int localSampleRate = DEFAULT_AUDIO_RATE;

            // A negative duration means run until stopped. Otherwise the duration is converted to
            // samples at DEFAULT_AUDIO_RATE; for example, 250 ms at 48000 Hz is 12000 samples.
            if (msDuration < 0)
                this.analogOutputSamplesRemaining = -1;
            else
                this.analogOutputSamplesRemaining = (int)(msDuration / 1000.0 * localSampleRate);

            // localSampleRate is passed by reference, so the waveform generator may change the
            // rate the output clock is configured with.
            this.GenerateTestWaveformSamples(waveformType, ref localSampleRate, inverted, volume);

            try
            {
                devInfoNI.AOtask = new NationalInstruments.DAQmx.Task();
                NationalInstruments.DAQmx.Task dac = devInfoNI.AOtask;

                int nc = 0;

                for (int cc = 0; cc < devInfoNI.NumAvailableAnalogOutputChannels; cc++)
                {
                    dac.AOChannels.CreateVoltageChannel(devInfoNI.DeviceIdentifier + "/ao" + cc.ToString(), "", -10, 10, AOVoltageUnits.Volts);
                    nc++;
                }

                this.bufferConfig.OutputSampleRate = localSampleRate;

                dac.Timing.ConfigureSampleClock("", bufferConfig.OutputSampleRate,
                    SampleClockActiveEdge.Rising, SampleQuantityMode.ContinuousSamples, 0);

                dac.Control(TaskAction.Verify);

                // A coerced output rate more than 1 Hz away from the request is logged and
                // adopted.
                if (Math.Abs(bufferConfig.OutputSampleRate - dac.Timing.SampleClockRate) > 1)
                {
                    Program.AppendDiagnosticLogTextTimestamp("Analog output sample rate has been adjusted from "
                        + this.bufferConfig.OutputSampleRate.ToString() + " Hz to nearest achievable rate: "
                        + dac.Timing.SampleClockRate.ToString() + " Hz");
                    this.bufferConfig.OutputSampleRate = dac.Timing.SampleClockRate;
                }

                this.outputWaveform = new AnalogWaveform<double>[nc];
                for (int i = 0; i < this.outputWaveform.Length; i++)
                    this.outputWaveform[i] = new AnalogWaveform<double>(2000);


                // The first buffer starts at waveform position 0 at full 10 V scale.
                // AnalogOutCallback continues from the running sample count.
                this.CopyNextSamplesToOutputWave(this.outputWaveform, 0, 10);
                devInfoNI.Writer = new AnalogMultiChannelWriter(dac.Stream);
                devInfoNI.Writer.SynchronizeCallbacks = false;
                devInfoNI.Writer.BeginWriteWaveform(true, this.outputWaveform, new AsyncCallback(AnalogOutCallback), 0);

                Program.AppendDiagnosticLogTextTimestamp("Started NI output task with sample rate " + this.bufferConfig.OutputSampleRate.ToString() + " Hz");
                connectionState.isOutputConnected = true;
                EventAggregatorPhys.OnStartedStoppedDaqOutput(true);
                // The placement tip is shown only while shownTestWaveformTip is false, and then
                // suppressed.
                if (!shownTestWaveformTip)
                {
                    GalmevanLibrary.Tools.ModelessMessageBox("Generating test waveform signal at rear jack of preamplifier for box " + (ephysBoxIndex + Preferences.FirstBoxID.Value).ToString(), 2000, "");
                    shownTestWaveformTip = true;
                }
            }
            catch (DaqException ex)
            {
                // On failure, the output is marked disconnected, listeners are told, and the task
                // is disposed.
                Program.ModelessWarnings("Error attempting to start NI output task:\r\n" + ex.Message);
                connectionState.isOutputConnected = false;
                EventAggregatorPhys.OnStartedStoppedDaqOutput(false);
                devInfoNI.AOtask.Dispose();
                devInfoNI.AOtask = null;
            }
        }

        // Advance one buffer ahead, to estimate total number of data samples at possible
        // NEXT callback.  Used for skew estimate (in multi-DAQ situation (DataAcqType.STANDARD)).
        public override long GetEstimatedHardwareSamplesSinceLastConnection(int deviceSubunit)
        {
            Task at = ((DeviceInfoNI)this.DevInfo).AItask;
            if ((at != null) && !at.IsDone)
            {
                double offsetSamples = Preferences.Get(Preferences.PreferenceInteger.DAQoffsetMilliseconds)
                    * bufferConfig.RawAcquisitionSampleRate / 1000.0;
                if (offsetSamples != prevOffset)
                {
                    prevOffset = offsetSamples;
                    MasterClock.ResetSkewHistoryInCurrentBlock(this.deviceInstance);
                }
                return at.Stream.TotalSamplesAcquiredPerChannel
                    + (long)offsetSamples;
            }
            return -1;
        }

        /// <summary>
        /// Set by AnalogInCallback and consumed by GetData to end that read.
        /// </summary>
        IAsyncResult niDaqAr;

        /// <summary>
        /// Ends the pending read into data and returns the sample count of the first channel, which
        /// is taken as the count for every channel.
        /// </summary>
        public override int GetData(int deviceSubunit)
        {
            DeviceInfoNI devInfoNI = (DeviceInfoNI)this.DevInfo;
            this.data = devInfoNI.Reader.EndReadWaveform(niDaqAr);
            return data[0].Samples.Count;
        }

        /// <summary>
        /// Queues the next read at the current buffer size, refilling the existing data array.
        /// </summary>
        public override void SetupNextRead()
        {
            DeviceInfoNI devInfoNI = (DeviceInfoNI)this.DevInfo;
            int pointsThisRead = this.bufferConfig.CurrentReadBufferRawSamples;
            devInfoNI.Reader.BeginMemoryOptimizedReadWaveform(pointsThisRead, this.analogCallback, null, this.data);
        }

        /// <summary>
        /// The raw sample count is ignored; the waveforms themselves carry their length.
        /// </summary>
        public override bool DemuxAndFilterData(int numRawSamples_NOT_USED, ChannelRange channelList, long bufferStartTimeVirtualTicks)
        {
            return ephysData.DemuxAndFilterNIData(this.data, this.deviceInstance, channelList, bufferStartTimeVirtualTicks);
        }

        /// <summary>
        /// Stores the completed read handle, then hands control to the base buffer handling with
        /// the skew-calculation interval.
        /// </summary>
        private void AnalogInCallback(IAsyncResult ar)
        {
            this.niDaqAr = ar;
            BufferCallback(Preferences.Get(Preferences.PreferenceInteger.SkewCalculateMilliseconds), 0);
        }

        /// <summary>
        /// Records entry time and ticks for the output callback. It stops the output when a stop is
        /// requested or the duration has run out; otherwise it advances the position, refills the
        /// buffers and queues the next write.
        /// </summary>
        private void AnalogOutCallback(IAsyncResult ar)
        {
            if (this.callbackState[0] == null)
            {
                this.callbackState[0] = new CallbackState();
            }
            this.callbackState[0].AnalogOutputCallbackEntryTime = MasterClock.MillisecondsSinceLaunch();
            this.callbackState[0].AnalogOutputCallbackEntryTicks = MasterClock.GetVirtualDaqTicks(this.deviceInstance);

            if (connectionState.FlagRequestStopOutput || (analogOutputSamplesRemaining == 0))
            {
                this.DisposeAnalogOutputTasks();
                return;
            }

            // The count grows before the refill, so each buffer continues where the previous 2000
            // samples ended. After the first callback, copying starts at position 2000.
            this.callbackState[0].OutputSamplesProcessedSinceRestart += this.outputWaveform[0].Samples.Count;
            CopyNextSamplesToOutputWave(this.outputWaveform, this.callbackState[0].OutputSamplesProcessedSinceRestart, 10);

            try
            {
                ((DeviceInfoNI)this.DevInfo).Writer.BeginWriteWaveform(true, this.outputWaveform, new AsyncCallback(AnalogOutCallback), 0);
            }
            catch (DaqException ex)
            {
                // A write error disposes the output task, which ends the callback chain.
                Program.ModelessWarnings("Error writing test waveforms to NI device:\r\n" + this.DevInfo.DeviceIdentifier + ": " + ex.Message);

                this.DisposeAnalogOutputTasks();
            }
        }
        #endregion

        #region Finalization
        /// <summary>
        /// Abort, Stop and Dispose run inside one try that ignores errors. The task reference is
        /// cleared in every case before the base cleanup.
        /// </summary>
        public override void DisposeAnalogInputTasks()
        {
            DeviceInfoNI DevInfoNI = (DeviceInfoNI)this.DevInfo;
            if (DevInfoNI.AItask != null)
            {
                try
                {
                    DevInfoNI.AItask.Control(TaskAction.Abort);
                    DevInfoNI.AItask.Stop();
                    DevInfoNI.AItask.Dispose();
                }
                catch { }
                DevInfoNI.AItask = null;
            }
            base.DisposeAnalogInputTasks();
        }

        /// <summary>
        /// Serializes output disposal, which can be reached from the output callback thread as well
        /// as from other callers.
        /// </summary>
        readonly object lockDispose = new object();

        /// <summary>
        /// Uses the same error-ignoring teardown as input disposal, but inside lockDispose, then
        /// runs the base cleanup.
        /// </summary>
        public override void DisposeAnalogOutputTasks()
        {
            DeviceInfoNI DevInfoNI = (DeviceInfoNI)this.DevInfo;
            lock (lockDispose)
            {

                if (DevInfoNI.AOtask != null)
                {
                    try
                    {
                        DevInfoNI.AOtask.Control(TaskAction.Abort);
                        DevInfoNI.AOtask.Stop();
                        DevInfoNI.AOtask.Dispose();
                    }
                    catch { }
                    DevInfoNI.AOtask = null;
                }
            }
            base.DisposeAnalogOutputTasks();
        }

        /// <summary>
        /// Only unreserves the pulse task. Under digitalLock it then disposes both banks' output
        /// and input tasks and empties both slots, so the next ConnectDAQ reopens them.
        /// </summary>
        public override void DisposeDigitalTasks()
        {
            DeviceInfoNI DevInfoNI = (DeviceInfoNI)this.DevInfo;
            if (pulseTask != null)
                pulseTask.Control(TaskAction.Unreserve);

            if (DevInfoNI.DIO_TaskArray == null)
                return;

            lock (digitalLock)
            {
                for (int taskIndex = 0; taskIndex < 2; taskIndex++)
                {
                    if (DevInfoNI.DIO_TaskArray[taskIndex] != null)
                    {
                        if (DevInfoNI.DIO_TaskArray[taskIndex].DOtaskReferenceLines != null)
                        {
                            DevInfoNI.DIO_TaskArray[taskIndex].DOtaskReferenceLines.Dispose();
                            DevInfoNI.DIO_TaskArray[taskIndex].DOtaskReferenceLines = null;
                        }
                        if (DevInfoNI.DIO_TaskArray[taskIndex].DItask != null)
                        {
                            DevInfoNI.DIO_TaskArray[taskIndex].DItask.Stop();
                            DevInfoNI.DIO_TaskArray[taskIndex].DItask.Dispose();
                            DevInfoNI.DIO_TaskArray[taskIndex].DItask = null;
                        }
                        DevInfoNI.DIO_TaskArray[taskIndex] = null;
                    }
                }
            }
        }

        #endregion

        #region Digital IO

        /// <summary>
        /// NotSetUp means no pulse is armed. The two prepared states hold an armed periodic or
        /// antidromic pulse, and PulseStarted means a pulse was fired and the task must finish
        /// before re-arming.
        /// </summary>
        private enum DigitalIOState
        {
            NotSetUp = 0,
            SyncPulsePrepared,
            AntidromicPulsePrepared,
            PulseStarted
        }

        /// <summary>
        /// A non-negative latency becomes the maximum delay. None returns immediately. Antidromic
        /// mode resets its counters. Any stimulation type selects a stimulation channel when none
        /// is chosen yet.
        /// </summary>
        protected override void EventAggregatorPhys_SetStimulationType(EventAggregatorPhys.RasterEventTypeEnum stimType, double latency)
        {
            if (latency >= 0)
                this.MaxDelaySeconds = latency;
            switch (stimType)
            {
                case EventAggregatorPhys.RasterEventTypeEnum.None:
                    return;
                case EventAggregatorPhys.RasterEventTypeEnum.AntidromicStimulation:
                    this.NumAntidromicStimsGiven = 0;
                    this.MostRecentAntidromicStimTicks = 0;
                    break;
            }
            if ((stimType == EventAggregatorPhys.RasterEventTypeEnum.PeriodicStimulation)
                || (stimType == EventAggregatorPhys.RasterEventTypeEnum.PeriodicPairedPulse)
                || (stimType == EventAggregatorPhys.RasterEventTypeEnum.AntidromicStimulation))
            {
                if (ephysData.VuiStimulationChannel == null)
                    ephysData.SelectChannelForStimulation(EventAggregatorPhys.SelectedEphysChamberIndex,
                        EventAggregatorPhys.SelectedChannel[EventAggregatorPhys.SelectedEphysChamberIndex], 0);
            }
        }

        /// <summary>
        /// Runs one step of stimulation for the given channel. It falls back to the selected
        /// channel when the given one is unusable, finds its bank, then runs either the periodic
        /// interval logic or the spike-triggered antidromic logic.
        /// </summary>
        public override void GenerateStimulation(VirtualUnitInfo vuiStim)
        {
            int ephysBoxIndex;

            // The fallback uses the currently selected chamber and channel, and warns on the UI
            // thread only if the raster control's handle exists.
            if ((vuiStim == null) || (vuiStim.BoxIndex >= EventAggregatorPhys.boardList.Length) || (EventAggregatorPhys.boardList[vuiStim.BoxIndex] == null))
            {
                this.ephysData.SelectChannelForStimulation(EventAggregatorPhys.SelectedEphysChamberIndex,
                    EventAggregatorPhys.SelectedChannel[EventAggregatorPhys.SelectedEphysChamberIndex], 0);
                vuiStim = this.ephysData.VuiStimulationChannel;
                ephysBoxIndex = ephysData.VuiStimulationChannel.BoxIndex;
                if (controlRastersRef.IsHandleCreated)
                {
                    controlRastersRef.BeginInvoke(new Action(() => controlRastersRef.ReportText("Warning: no channel selected, will default to selected channel station")));
                }

            }
            ephysBoxIndex = vuiStim.BoxIndex;
            int bank = EventAggregatorPhys.daqManager.DaqMapObject.DaqBoxDescriptorArray[ephysBoxIndex].Bank;
            int virtualChannelNumber = vuiStim.VirtualChannelIndex;

            // The range check applies only while a raster type is active, so with None a box
            // outside this device still accumulates interval time.
            if (EventAggregatorPhys.CurrentRasterType != EventAggregatorPhys.RasterEventTypeEnum.None)
            {
                if ((ephysBoxIndex < StartingBoxIndex) || (ephysBoxIndex > EndBoxIndex))
                    return;
            }

            EventAggregatorPhys.RasterEventTypeEnum currentRasterType = EventAggregatorPhys.CurrentRasterType;
            switch (currentRasterType)
            {
                case EventAggregatorPhys.RasterEventTypeEnum.None:
                case EventAggregatorPhys.RasterEventTypeEnum.PeriodicStimulation:
                case EventAggregatorPhys.RasterEventTypeEnum.PeriodicPairedPulse:
                    if (currentRasterType == EventAggregatorPhys.RasterEventTypeEnum.None)
                        bufferConfig.ChooseBufferSize(BufferConfig.RequestLargeBufferFlag.Standard);
                    else
                        bufferConfig.ChooseBufferSize(BufferConfig.RequestLargeBufferFlag.Medium); // allow slow jitter if stim events occur in second half of buffer

                    // Adds one buffer's duration to the bank's total. For example, 600 virtual
                    // samples at 30000 Hz is 0.02 s, so a 1000 ms interval fires every 50 calls.
                    this.syncIntervalSeconds[bank] += bufferConfig.CurrentReadBufferVirtualSamples / this.VirtualAcquisitionSampleRate;
                    if ((this.syncIntervalSeconds[bank] * 1000)
                        >= Preferences.Get(Preferences.PreferenceInteger.AntidromicPulseIntervalMilliseconds))
                    {
                        this.syncIntervalSeconds[bank] = 0;

                        // send raster events to plexon
                        if ((vuiStim != null)
                            && EventAggregatorPhys.UsingStimulation())
                        {
                            int boardIndex = MasterClock.OperantBoxIndexToDaqDeviceIndex(ephysBoxIndex);
                            this.StartDigitalPulse(EventAggregatorPhys.CurrentRasterType, bank, -1, -1);

                            // Set whether or not StartDigitalPulse found an armed task. From
                            // NotSetUp, the first interval therefore produces markers only, and
                            // the next call arms the task.
                            digitalIOState = DigitalIOState.PulseStarted;

                            double virtualBoardTicks = MasterClock.GetVirtualDaqTicks(boardIndex);
                            long operantBoxTicks = (long)MasterClock.GetBoxTicksFromVirtualElapsedTicks(ephysBoxIndex, virtualBoardTicks);

                            if (EventAggregatorPhys.CurrentRasterType == EventAggregatorPhys.RasterEventTypeEnum.PeriodicPairedPulse)
                            {
                                double delay = Preferences.Get(Preferences.PreferenceInteger.AntidromicPairedPulseIntervalMilliseconds);
                                // The second timestamp is the first plus the pair interval in
                                // ticks; for example, 50 ms at 30000 Hz adds 1500.
                                ephysData.BeginWriteStimulationWaveformText(vuiStim, EventAggregatorPhys.ScriptsRef,
                                    "Paired pulse timestamps\t" + operantBoxTicks.ToString() + "\t"
                                    + (operantBoxTicks + delay * this.VirtualAcquisitionSampleRate / 1000.0).ToString(),
                                    (long)MasterClock.GetVirtualDaqTicks(boardIndex),
                                    (int)(this.VirtualAcquisitionSampleRate * 0.01),
                                    (int)(((delay / 1000) + 0.02) * this.VirtualAcquisitionSampleRate));
                            }
                            else
                            {
                                ephysData.BeginWriteStimulationWaveformText(vuiStim, EventAggregatorPhys.ScriptsRef, "Laser pulse timestamp\t"
                                    + operantBoxTicks.ToString() + "\t",
                                    (long)MasterClock.GetVirtualDaqTicks(boardIndex),
                                    (int)(this.VirtualAcquisitionSampleRate * 0.01),
                                    (int)(this.VirtualAcquisitionSampleRate * 0.02));
                            }
                        }
                        else
                        {
                            this.ephysData.AddStimulationToAllChannels(MasterClock.GetBoxTicks(ephysBoxIndex), -1, -1);
                        }

                        // Refreshes the raster plots unless the screen is paused, and returns so
                        // that arming waits for a later call.
                        if (!EventAggregatorPhys.ScreenPaused)
                            EventAggregatorPhys.TriggerRefreshRasterPlots(ephysBoxIndex);
                        return;
                    }

                    // Re-arms only after a fired pulse's task has finished, with zero delay. A
                    // failed setup switches stimulation off and resets the state.
                    if (digitalIOState == DigitalIOState.PulseStarted)
                    {
                        if ((pulseTask != null) && !pulseTask.IsDone)
                            return;
                        if (vuiStim == null)
                            return;

                        double pairedIntervalSeconds = (EventAggregatorPhys.CurrentRasterType == EventAggregatorPhys.RasterEventTypeEnum.PeriodicPairedPulse)
                            ? Preferences.Get(Preferences.PreferenceInteger.AntidromicPairedPulseIntervalMilliseconds) / 1000.0
                            : 0;
                        if (SetupDigitalPulse(bank, 0, Preferences.Get(Preferences.PreferenceInteger.AntidromicPulseDurationMicroseconds) / 1000000.0, pairedIntervalSeconds))
                            digitalIOState = DigitalIOState.SyncPulsePrepared;
                        else
                        {
                            EventAggregatorPhys.TriggerSetStimulationType(EventAggregatorPhys.RasterEventTypeEnum.None);
                            digitalIOState = DigitalIOState.NotSetUp;
                        }
                    }
                    break;

                case EventAggregatorPhys.RasterEventTypeEnum.AntidromicStimulation:
                    if (vuiStim == null)
                        return;
                    // Antidromic mode uses the smallest read buffer, so each call covers the least
                    // time.
                    bufferConfig.ChooseBufferSize(BufferConfig.RequestLargeBufferFlag.Smallest);

                    // A periodic pulse armed earlier is discarded before antidromic arming.
                    if (digitalIOState == DigitalIOState.SyncPulsePrepared)
                    {
                        this.pulseTask.Dispose();
                        this.pulseTask = null;
                        digitalIOState = DigitalIOState.NotSetUp;
                    }
                    if (digitalIOState == DigitalIOState.PulseStarted)
                    {
                        if ((pulseTask != null) && !pulseTask.IsDone)
                            return;
                        digitalIOState = DigitalIOState.NotSetUp;
                    }

                    // Arms with the current descending delay. The first run starts from
                    // MaxDelaySeconds, and a failed setup switches stimulation off.
                    if (digitalIOState == DigitalIOState.NotSetUp)
                    {
                        if (this.currentStimDelaySeconds < 0)
                        {
                            this.currentStimDelaySeconds = MaxDelaySeconds;
                        }

                        if (SetupDigitalPulse(bank, this.currentStimDelaySeconds, Preferences.Get(Preferences.PreferenceInteger.AntidromicPulseDurationMicroseconds) / 1000000.0, 0))
                            digitalIOState = DigitalIOState.AntidromicPulsePrepared;
                        else
                        {
                            EventAggregatorPhys.TriggerSetStimulationType(EventAggregatorPhys.RasterEventTypeEnum.None);
                            digitalIOState = DigitalIOState.NotSetUp;
                        }

                    }
                    else
                    {
                        // Half a second in ticks; for example, 15000 at 30000 Hz.
                        this.antidromicIntervalTicks = 0.5 * this.VirtualAcquisitionSampleRate;

                        // Do Nothing for 500 ms after most recent stim
                        if (((long)MasterClock.GetBoxTicks(ephysBoxIndex) - MostRecentAntidromicStimTicks) < antidromicIntervalTicks)
                            return;

                        ChannelRawData rdo = ephysData.ChanRawArray[ephysBoxIndex][virtualChannelNumber];
                        // Waits until the channel has new spikes and a valid sorted timestamp.
                        if (rdo.NumNewTmpSpikes == 0)
                            return;
                        if (rdo.MostRecentSortedTimestamp < 0)
                            return;

                        double timeNowTicks = MasterClock.GetBoxTicks(ephysBoxIndex);
                        double earliestMomentSpikeTicks = -1;
                        int timeIndex;

                        // For a sorted unit, it walks recent spikes from index 0 and uses the
                        // first one whose sort id matches. It gives up when it runs out of spikes
                        // or reaches one more than 10 ms old.
                        if (ephysData.StimulationSortBoxIndexOneBased > 0)
                        {
                            // if triggering off sorted unit, take the most recent from the ring buffer
                            // but ignore spikes with more than 0.01 second latency (in case the program is paused, for example)
                            timeIndex = 0;
                            while (true)
                            {
                                RasterData.SpikeInfo si = rdo.RasterDataForChannel.PeekRecentSpike(timeIndex);

                                if (si == null)
                                    return;

                                if ((timeNowTicks - si.TimeInBoxTicks) / this.VirtualAcquisitionSampleRate > 0.01)
                                    return;

                                if (si.SortIdOneBased == ephysData.StimulationSortBoxIndexOneBased)
                                {
                                    earliestMomentSpikeTicks = si.TimeInBoxTicks;
                                    break;
                                }
                                timeIndex++;
                            }
                        }
                        else // if triggerred off unsorted data, just use the most recent spike
                        {
                            earliestMomentSpikeTicks = rdo.MostRecentSortedTimestamp;
                        }

                        // Time from the spike to now. For example, a spike 60 ticks old at 30000
                        // Hz is 0.002 s, and it passes a 5000 µs limit.
                        double streamLatencySeconds = (timeNowTicks - earliestMomentSpikeTicks) / this.VirtualAcquisitionSampleRate;

                        // if stream latency exceeds the maximum allowed detection latency ... don't trigger stimulation
                        if ((streamLatencySeconds) > Preferences.Get(Preferences.PreferenceInteger.AntidromicMaxExcessLatencyDetectionMicroseconds) / 1000000.0)
                        {
                            this.controlRastersRef.ReportText("Excess latency: " + Program.FormatValue(streamLatencySeconds, 2, false, false) + "s");
                            return;
                        }

                        // Fires the armed pulse with the spike as reference, so the onset marker
                        // lands one delay after the pulse time.
                        StartDigitalPulse(EventAggregatorPhys.CurrentRasterType, bank, earliestMomentSpikeTicks, this.currentStimDelaySeconds);
                        double virtualBoardTicks = MasterClock.GetVirtualDaqTicks(MasterClock.OperantBoxIndexToDaqDeviceIndex(ephysBoxIndex));
                        MostRecentAntidromicStimTicks = MasterClock.GetBoxTicksFromVirtualElapsedTicks(ephysBoxIndex, virtualBoardTicks);

                        // The achieved latency is the delay plus the spike-to-pulse gap. For
                        // example, a 0.01 s delay with the pulse 90 ticks after the spike at 30000
                        // Hz gives 0.013 s.
                        double stimOnsetLatencySeconds = this.currentStimDelaySeconds
                            + ((MostRecentAntidromicStimTicks - earliestMomentSpikeTicks) / this.VirtualAcquisitionSampleRate);
                        this.controlRastersRef.ReportStimulationLatency(stimOnsetLatencySeconds);

                        EventAggregatorPhys.ScriptsRef[ephysBoxIndex].RunEnvironment.SendTextToScreenAndBehFileBuffers(
                            "Spontaneous Spike timestamp (seconds)\t" + (earliestMomentSpikeTicks / (this.VirtualAcquisitionSampleRate)).ToString("F6") + "\t", false);
                        EventAggregatorPhys.ScriptsRef[ephysBoxIndex].RunEnvironment.SendTextToScreenAndBehFileBuffers(
                            "Laser stimulation delivered\t" + (MasterClock.GetBoxSecondsFromTicks(ephysBoxIndex)).ToString("F6") + "\t", false);
                        EventAggregatorPhys.ScriptsRef[ephysBoxIndex].RunEnvironment.SendTextToScreenAndBehFileBuffers(
                            "Target latency\t" + this.currentStimDelaySeconds.ToString("F6") + "\t", false);
                        EventAggregatorPhys.ScriptsRef[ephysBoxIndex].RunEnvironment.SendTextToScreenAndBehFileBuffers(
                            "Actual spike-to-laser latency\t" + stimOnsetLatencySeconds.ToString("F6") + "\n", false);

                        // The laser onset written here is the stimulation time plus the delay in
                        // ticks, and the waveform window spans the delay plus 10 ms.
                        ephysData.BeginWriteStimulationWaveformText(vuiStim, EventAggregatorPhys.ScriptsRef, "Spontaneous spike timestamp\t"
                            + earliestMomentSpikeTicks.ToString()
                            + "\tLaser onset timestamp\t"
                            + ((long)(MostRecentAntidromicStimTicks + this.currentStimDelaySeconds * this.VirtualAcquisitionSampleRate)).ToString() + "\t",
                            (long)virtualBoardTicks,
                            (int)(this.VirtualAcquisitionSampleRate * 0.01),
                            (int)(this.VirtualAcquisitionSampleRate * (this.currentStimDelaySeconds + 0.01)));

                        digitalIOState = DigitalIOState.PulseStarted;
                        controlRastersRef.ReportNumStimulations(++this.NumAntidromicStimsGiven);

                        // Each delivered pulse shortens the next delay by the increment. For
                        // example, a maximum of 0.01 s with 2000 µs steps gives roughly 0.01,
                        // 0.008, 0.006, 0.004, 0.002, 0, and then wraps back to 0.01 once the
                        // value drops below zero.
                        this.currentStimDelaySeconds -= Preferences.Get(Preferences.PreferenceInteger.AntidromicDescendingIncrementMicroseconds) / 1000000.0;
                        if ((this.currentStimDelaySeconds * 1000) < 0)
                        {
                            this.currentStimDelaySeconds = MaxDelaySeconds;
                        }

                        EventAggregatorPhys.TriggerRefreshRasterPlots(ephysBoxIndex);
                    }
                    break;
            }
        }
        #endregion


        #region Preamplifier Interface

        /// <summary>
        /// A negative box index resets every box of this device by recursion. Otherwise it
        /// deassigns every reference of each bank and rewrites that bank's encoder row.
        /// </summary>
        public override void ResetAllHardwareReferences(int ephysBoxIndex)
        {
            base.ResetAllHardwareReferences(ephysBoxIndex);
            if (ephysBoxIndex < 0)
            {
                for (int boxIndex = 0; boxIndex < EventAggregatorPhys.daqManager.MaxAvailableBoxIndexOneBased; boxIndex++)
                {
                    if (boxIndex < StartingBoxIndex)
                        continue;
                    if (boxIndex > EndBoxIndex)
                        break;

                    ResetAllHardwareReferences(boxIndex);
                }
                return;
            }
            for (short bank = 0; bank < this.BanksPerChamber; bank++)
            {
                for (int y = 0; y < configRef.ReferenceElectrodeArray.array[ephysBoxIndex][bank].Length; y++)
                {
                    configRef.ReferenceElectrodeArray.Deassign(ephysBoxIndex, bank, (MiteVex.DataStructures.ReferenceID)y);
                    WriteEncoder(ephysBoxIndex, bank, (MiteVex.DataStructures.ReferenceID)y);
                }
            }
        }

        /// <summary>
        /// The input is grounded while the decoder is rewritten, then released; the decoder write's
        /// result is returned.
        /// </summary>
        public override bool SetHardwareReferenceForChannel(MiteVex.DataStructures.VirtualUnitInfo vui)
        {
            GroundInput(vui, true);
            bool result = WriteDecoder(vui);
            GroundInput(vui, false);
            return result;
        }

        /// <summary>
        /// Changing a channel's reference rewrites its decoder under grounding and refreshes its
        /// plots. Assigning a reference rewrites the encoder only when SetRef accepts it. All other
        /// updates go to the base class.
        /// </summary>
        public override bool UserUpdateFromChannelManager(ChannelManagerPage.UpdateInfo updateInfo)
        {
            if (this.bufferConfig == null
                || configRef.VirtualUnitInfoArray == null)
                return false;

            MiteVex.DataStructures.VirtualUnitInfo vui;
            if (updateInfo.ChannelIndex < 0)
                vui = null;
            else
                vui = configRef.VirtualUnitInfoArray[updateInfo.BoxIndex][updateInfo.ChannelIndex];

            if (vui == null && updateInfo.ChannelIndex >= 0)
                return false;

            switch (updateInfo.UpdateType)
            {
                case ChannelManagerPage.UpdateInfo.UpdateTypes.VirtualReferenceID:
                    vui.CrosspointReference = updateInfo.RefID;
                    GroundInput(vui, true);
                    WriteDecoder(vui);
                    GroundInput(vui, false);
                    EventAggregatorPhys.TriggerRefreshAllPlotsForOneChannelOrBox(updateInfo.BoxIndex, updateInfo.ChannelIndex);
                    return true;
                case ChannelManagerPage.UpdateInfo.UpdateTypes.ReferenceAssignment:
                    if (((configRef.ReferenceElectrodeArray.SetRef(updateInfo.BoxIndex, updateInfo.BankWithinBox,
                        updateInfo.RefID,
                        configRef.GetPhysicalFromVirtual(vui), this.configRef))))
                    {
                        WriteEncoder(updateInfo.BoxIndex, updateInfo.BankWithinBox, updateInfo.RefID);

                        return true;
                    }
                    return false;
                default:
                    return base.UserUpdateFromChannelManager(updateInfo);
            }
        }

        public override bool AssignSoftwareReferenceSpike(BoxIndex ephysBoxIndex, int virtualChannel, int reference)
        {
            return base.AssignSoftwareReferenceSpike(ephysBoxIndex, virtualChannel, reference);
        }

        /// <summary>
        /// Sets the virtualChannelIndex (a[0-15]) to be treated as a reference channel, with ID refID
        /// For NI devices this means encoding the encoder, and setting the decoder
        /// </summary>
        /// <param name="ephysBoxIndex">0 to (n-1) with n total boxes</param>
        /// <param name="virtualChannelIndex">0 to 15 - designates a-p column in software</param>
        /// <param name="refID"></param>
        public override bool AssignChannelAsHardwareReference(BoxIndex ephysBoxIndex, int virtualChannelIndex, MiteVex.DataStructures.ReferenceID refID)
        {
            // The bank is the channel index divided by the channels per bank; for example, channel
            // 20 with 16 per bank is bank 1.
            if (!base.AssignChannelAsHardwareReference(ephysBoxIndex,
                virtualChannelIndex, refID))
                return false;
            short bankWithinBox = (short)(virtualChannelIndex / ((DeviceInfoNI)this.DevInfo).MaxChannelsPerBank);

            WriteEncoder(ephysBoxIndex, bankWithinBox, refID);

            return true;
        }

        /// <summary>
        /// Clears all 16 columns of row refID on the encoder chip (CS1), then idles the lines. It
        /// returns quietly when the bank's tasks are missing.
        /// </summary>
        public void DeassignRefID(BoxIndex ephysBoxIndex, short bankWithinBox, MiteVex.DataStructures.ReferenceID refID)
        {
            DeviceInfoNI DevInfoNI = (DeviceInfoNI)this.DevInfo;
            if (DevInfoNI.DIO_TaskArray == null)
                return;
            // The slot is the chamber offset within this device times banks per chamber, plus the
            // bank. For example, box 5 with StartingBoxIndex 4, one bank per chamber and bank 0
            // gives slot 1.
            int bankIndex = (ephysBoxIndex - StartingBoxIndex) * this.BanksPerChamber + bankWithinBox;
            DeviceInfoNI.DigitalTasksPerBank taskBank = DevInfoNI.DIO_TaskArray[bankIndex];
            int ChipSelectBits = (int)DualCrossPointLine.CS1; //512

            if ((taskBank == null) || (taskBank.DigitalReferenceWriter == null))
            {
                return;
            }
            int y = (int)refID;
            try
            {
                for (int x = 0; x < 16; x++)
                {
                    LatchBits(taskBank, ChipSelectBits, x, y, 0);
                }
                taskBank.WriteLines(0);
            }
            catch (DaqException ex)
            {
                Program.ModelessWarnings("Error writing digital lines to deassign reference:\r\n" + ex.Message);
            }

        }

        /// <summary>
        /// Latches row 7 on the encoder chip at this channel's column: 1 to ground the input, 0 to
        /// release it.
        /// </summary>
        public void GroundInput(MiteVex.DataStructures.VirtualUnitInfo vui, bool isGround)
        {
            int ephysChamberIndex = vui.BoxIndex;
            short bankWithinBox = vui.BankWithinBox;

            DeviceInfoNI DevInfoNI = (DeviceInfoNI)this.DevInfo;
            if (DevInfoNI.DIO_TaskArray == null)
                return;
            int bankIndex = (ephysChamberIndex - StartingBoxIndex) * this.BanksPerChamber + bankWithinBox;
            DeviceInfoNI.DigitalTasksPerBank taskBank = DevInfoNI.DIO_TaskArray[bankIndex];
            int ChipSelectBits = (int)DualCrossPointLine.CS1; //512

            if ((taskBank == null) || (taskBank.DigitalReferenceWriter == null))
            {
                return;
            }
            int y = 7;
            try
            {
                int x = vui.VirtualChannelIndex % 16;
                LatchBits(taskBank, ChipSelectBits, x, y, isGround ? 1 : 0);
                taskBank.WriteLines(0);
            }
            catch (DaqException ex)
            {
                Program.ModelessWarnings("Error writing digital lines to change reference channel (WriteEncoder):\r\n" + ex.Message);
            }
        }
        /// <summary>
        /// Same as GroundInput, but for all 16 columns of the bank.
        /// </summary>
        public void GroundInputs(int ephysBoxIndex, short bankWithinBox, bool isGround)
        {
            // bit mask for DualCrossPointLine.CS1
            DeviceInfoNI DevInfoNI = (DeviceInfoNI)this.DevInfo;
            if (DevInfoNI.DIO_TaskArray == null)
                return;
            int bankIndex = (ephysBoxIndex - StartingBoxIndex) * this.BanksPerChamber + bankWithinBox;
            DeviceInfoNI.DigitalTasksPerBank taskBank = DevInfoNI.DIO_TaskArray[bankIndex];
            int ChipSelectBits = (int)DualCrossPointLine.CS1; //512

            if ((taskBank == null) || (taskBank.DigitalReferenceWriter == null))
            {
                return;
            }
            int y = 7;
            try
            {
                for (int x = 0; x < 16; x++)
                {
                    LatchBits(taskBank, ChipSelectBits, x, y, isGround ? 1 : 0);
                }
                taskBank.WriteLines(0);
            }
            catch (DaqException ex)
            {
                Program.ModelessWarnings("Error writing digital lines to change reference channel (WriteEncoder):\r\n" + ex.Message);
            }
        }

        /// <summary>
        /// Rewrites one encoder row for the bank and idles the lines. It returns quietly when the
        /// bank's tasks are missing.
        /// </summary>
        public void WriteEncoder(int ephysBoxIndex, short bankWithinBox, MiteVex.DataStructures.ReferenceID refID)
        {
            DeviceInfoNI DevInfoNI = (DeviceInfoNI)this.DevInfo;

            if (DevInfoNI.DIO_TaskArray == null)
                return;

            int bankIndex = (ephysBoxIndex - StartingBoxIndex) * this.BanksPerChamber + bankWithinBox;
            DeviceInfoNI.DigitalTasksPerBank taskBank = DevInfoNI.DIO_TaskArray[bankIndex];

            if ((taskBank == null) || (taskBank.DigitalReferenceWriter == null))
            {
                return;
            }

            int yIndex = (int)refID;

            try
            {
                SetEncoder(taskBank, ephysBoxIndex, bankWithinBox, yIndex);
                taskBank.WriteLines(0);
            }
            catch (DaqException ex)
            {
                Program.ModelessWarnings("Error writing digital lines to change reference channel (WriteEncoder):\r\n" + ex.Message);
            }
        }

        /// <summary>
        /// Writes one encoder row. Exactly one column, the low four bits of the reference's
        /// physical channel, is set; for example, channel 19 sets column 3. Rows past the reference
        /// array, a missing reference or software referencing clear every column.
        /// </summary>
        private void SetEncoder(DAQ_NI.DeviceInfoNI.DigitalTasksPerBank d,
            int ephysBoxIndex, short bankWithinBox, int yIndex)
        {
            bool groundOut = yIndex >= configRef.ReferenceElectrodeArray.array[ephysBoxIndex][bankWithinBox].Length;
            var physChan = configRef.ReferenceElectrodeArray.GetRef(ephysBoxIndex, bankWithinBox, (DataStructures.ReferenceID)yIndex);

            for (int xIndex = 0; xIndex < 16; xIndex++)
            {
                int bit;

                if (groundOut)
                    bit = 0;
                else if (physChan == null || UseSoftwareReference)
                    bit = 0;
                else
                    bit = ((physChan.ChanNum & 0x0F) == xIndex) ? 1 : 0;
                LatchBits(d, (int)DualCrossPointLine.CS1, xIndex, yIndex, bit);
            }
        }

        /// <summary>
        /// Remaps column positions to chip addresses: 6-11 become 8-13, 12 and 13 become 6 and 7,
        /// and all other values pass through unchanged.
        /// </summary>
        private int GetChipChannel(int dataSheetChannel)
        {
            switch (dataSheetChannel)
            {
                case 6:
                    return 8;
                case 7:
                    return 9;
                case 8:
                    return 10;
                case 9:
                    return 11;
                case 10:
                    return 12;
                case 11:
                    return 13;
                case 12:
                    return 6;
                case 13:
                    return 7;
                default:
                    return dataSheetChannel;
            }
        }

        /// <summary>
        /// Raises CS0, writes all eight decoder rows at the channel's column, then idles the lines.
        /// It returns false when the channel has no physical mapping, when the bank's slot is
        /// empty, or on a DAQmx error.
        /// </summary>
        public bool WriteDecoder(MiteVex.DataStructures.VirtualUnitInfo vui)
        {
            MiteVex.DataStructures.PhysicalUnitInfo pui = configRef.GetPhysicalFromVirtual(vui);
            if (pui == null)
                return false;

            short bankWithinBox = pui.BankNum;	// in fact bankNum is always same as bankWithinBox in current scheme

            DeviceInfoNI DevInfoNI = (DeviceInfoNI)this.DevInfo;
            if (DevInfoNI.DIO_TaskArray == null)
                return false;

            // The DIO task slot is the chamber offset within this device times banks per chamber
            // plus the bank, as in the encoder paths.
            DeviceInfoNI.DigitalTasksPerBank d = DevInfoNI.DIO_TaskArray[(vui.BoxIndex - StartingBoxIndex) * this.BanksPerChamber + bankWithinBox];

            if (d == null)
            {
                return false;
            }

            try
            {

                int ChipSelectBits = (int)DualCrossPointLine.CS0;
                d.WriteLines(ChipSelectBits);
                int xIndex = pui.ChanNum % 16;

                SetDecoder(d, vui, xIndex, this.UseSoftwareReference);

                d.WriteLines(0);

                return true;
            }
            catch (DaqException ex)
            {
                Program.ModelessWarnings("Error writing digital lines to change reference channel (WriteDecoder):\r\n" + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// One-hot across the eight rows. The AnimalGround row is set when grounding or when there
        /// is no unit; otherwise the row of the unit's crosspoint reference is set.
        /// </summary>
        private void SetDecoder(DAQ_NI.DeviceInfoNI.DigitalTasksPerBank d,
            MiteVex.DataStructures.VirtualUnitInfo vui, int xIndex,
            bool isGround)
        {
            for (int yIndex = 0; yIndex < 8; yIndex++)
            {
                int bit;
                if (isGround || vui == null)
                    bit = (yIndex == (int)DataStructures.ReferenceID.AnimalGround) ? 1 : 0;
                else
                    bit = ((int)vui.CrosspointReference == yIndex) ? 1 : 0;
                LatchBits(d, (int)DualCrossPointLine.CS0, xIndex, yIndex, bit);
            }
        }


        /// <summary>
        /// Puts the word on the lines, raises Strobe and drops it again, so the chip latches one
        /// bit. For example, CS1 with bit 1, column 7 (chip 9) and row 3 gives 0x2B9, then 0x6B9,
        /// then 0x2B9. The modulo operations keep the column within four bits and the row within
        /// three.
        /// </summary>
        private void LatchBits(DeviceInfoNI.DigitalTasksPerBank tb, int chipSelectBits, int xIndex, int yIndex, int bit)
        {
            xIndex %= 16;
            yIndex %= 8;

            int txBit = chipSelectBits
                | (bit * (int)DualCrossPointLine.DATA)
                | GetChipChannel(xIndex)
                | (yIndex << 4);
            tb.WriteLines(txBit);
            tb.WriteLines(txBit | (int)DualCrossPointLine.Strobe);
            tb.WriteLines(txBit);

            // On USB boards, pending window messages are processed after every latch.
            if (((DeviceInfoNI)this.DevInfo).IsUsb)
                System.Windows.Forms.Application.DoEvents();
        }

        /// <summary>
        /// For each bank of the box, it grounds the inputs, rewrites the encoder rows when there
        /// are changes or on a forced update, raises CS0, rewrites the decoder columns that need
        /// it, releases the inputs and reports a transient. A box beyond the reference array, or a
        /// busy lock, returns true without writing.
        /// </summary>
        public override bool WriteHardwareReference(int ephysBoxIndex, bool forceUpdate = false)
        {
            if (ephysBoxIndex < StartingBoxIndex || ephysBoxIndex > EndBoxIndex)
                return false;

            if (ephysBoxIndex >= configRef.ReferenceElectrodeArray.array.Length)
                return true;

            bool isUSVmode = Preferences.Get(Preferences.PreferenceBoolean.USVmode);

            // Find daqBoardIndex from first entry into virtual channels array
            PhysicalUnitInfo pui = configRef.GetFirstPhysicalChanInBox(StartingBoxIndex);
            if (pui == null)
                return false;

            int boardIndex = pui.BoardNum;

            DeviceInfoNI DevInfoNI = (DeviceInfoNI)this.DevInfo;
            if (DevInfoNI.DIO_TaskArray == null)
                return false;

            // If another reference write holds the lock, it returns true at once instead of
            // waiting.
            if (!System.Threading.Monitor.TryEnter(lockObjectDIO))
                return true;

            try
            {
                int banksInChamber = this.BanksPerChamber;
                int boardBankIndexBase = (ephysBoxIndex - StartingBoxIndex) * banksInChamber;

                for (short bankWithinChamber = 0; bankWithinChamber < banksInChamber; bankWithinChamber++)
                {
                    DeviceInfoNI.DigitalTasksPerBank taskBank;
                    int y;

                    if ((pui.BankNum + bankWithinChamber) >= DevInfoNI.DIO_TaskArray.Length)
                        return false;
    
                    taskBank = DevInfoNI.DIO_TaskArray[boardBankIndexBase + bankWithinChamber];
  
                    if ((taskBank == null) || (taskBank.DigitalReferenceWriter == null))
                    {
                        return false;
                    }

                    try
                    {
                        GroundInputs(ephysBoxIndex, bankWithinChamber, true);

                        // haveChanges is cleared after the first bank's encoder write, so later
                        // banks in the same call rewrite their encoders only when forced.
                        if (configRef.ReferenceElectrodeArray.haveChanges | forceUpdate)
                        {
                            for (y = 0; y < 8; y++)
                            {
                                SetEncoder(taskBank, ephysBoxIndex, bankWithinChamber, y);
                            }
                            configRef.ReferenceElectrodeArray.haveChanges = false;
                        }

                        taskBank.WriteLines(0);

                        // Raises CS0 on the port before the decoder latches.
                        taskBank.WriteLines((int)DualCrossPointLine.CS0);

                        MiteVex.DataStructures.VirtualUnitInfo vui = null;

                        // In USV mode or with software referencing, every decoder column is set to
                        // ground and no virtual unit is looked up.
                        bool forceGround = isUSVmode || UseSoftwareReference;

                        for (int xIndex = 0; xIndex < 16; xIndex++)
                        {
                            if (!forceGround)
                                vui = configRef.GetVirtualFromPhysical(boardIndex, xIndex + (boardBankIndexBase + bankWithinChamber) * DevInfo.MaxChannelsPerBank);
                            // Only columns with no unit, a flagged crosspoint change, or a forced
                            // update are rewritten.
                            if (((vui == null) || vui.CheckCrosspointChangeFlag()) || forceUpdate)
                            {
                                SetDecoder(taskBank, vui, xIndex, forceGround);
                            }
                        }
                        GroundInputs(ephysBoxIndex, bankWithinChamber, false);
                        taskBank.WriteLines(0);

                        // Reports the switching transient while holding the ephysData lock.
                        lock (ephysData)
                        {
                            ephysData.ReportTransient(ephysBoxIndex);
                        }
                    }
                    catch (DaqException ex)
                    {
                        Program.ModelessWarnings("Error writing digital lines to change reference channel (WriteHardwareReference):\r\n" + ex.Message);
                        return false;
                    }
                }
                return true;
            }
            finally
            {
                System.Threading.Monitor.Exit(lockObjectDIO);
            }
        }

        /// <summary>
        /// Forces a full reference write for each chamber, stepping the box index by
        /// BanksPerChamber. For example, StartingBoxIndex 2 with two chambers and one bank each
        /// writes boxes 2 and 3.
        /// </summary>
        public override void WriteHardwareReferenceAllBoxesInBoard()
        {
            int banksInChamber = this.BanksPerChamber;
            for (int i = 0; i < this.ChambersPerDaqDevice; i++)
            {
                WriteHardwareReference(StartingBoxIndex + i * banksInChamber, true);
            }
        }

        #endregion


    }
}
