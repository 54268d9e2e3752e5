/*
 * Simulates an acquisition device. It builds one test waveform when it connects, then a periodic
 * multimedia timer fires about once per read buffer. Each tick adds to the sample count and calls
 * BufferCallback, and DemuxAndFilterData copies the next window of that waveform starting at
 * dummyWaveOffset, moving forward and wrapping to the start. A disconnect or stop request, seen on
 * the next tick, stops the timer, and the timer's Stopped event marks the input as disconnected.
 * The nested descriptor lets the device appear in the device list.
 */
using System;
using System.Windows.Forms;
using MiteVex.DataStructures;

namespace MiteVex
{
    class DAQ_Simulated : ADBoard
    {
        /// <summary>
        /// Describes the simulated device: it allows several instances, assumes 44100 Hz per
        /// channel, has no hardware-selectable reference and never auto-retries.
        /// </summary>
        public class DeviceInfoSimulated : ADBoardCollection.DeviceInfo
        {
            public const string SIMULATED_ID_STRING = "Simulated";
            public DeviceInfoSimulated() : base(SIMULATED_ID_STRING + " device", @"Generates demonstration waveforms in software", "", true)
            {
                NumMaxAvailableAnalogInputChannels = Preferences.MAX_SIMULATED_CHANS;
                AllowMultipleInstances = true;
                GuessSampleRate = 44100.0;
                // This produces "Max sample rate (per channel)", a tab, then ": 44100".
                ExtraInfo = @"Max sample rate (per channel)" + '\t' + ": " + GuessSampleRate.ToString();

                HardwareSelectableReference = false;
            }

            public override string DeviceIdentifier
            {
                get
                {
                    return SIMULATED_ID_STRING;
                }
            }
            public override bool AllowAutoRetry
            {
                get
                {
                    return false;
                }
            }
            public override double DefaultPreampGain
            {
                get
                {
                    return 1000;
                }
            }
        }
        protected Multimedia.Timer demoBoardTimer;
        /// <summary>
        /// A factor of 1 makes the timer period equal to the time one read buffer spans.
        /// </summary>
        const double BUFFER_RATE_AS_FRACTION_OF_SPIKE_DISPLAY_BUFFER = 1;
        /// <summary>
        /// Position in testWaveformLeft where the next buffer begins; it always stays below the
        /// waveform length.
        /// </summary>
        int dummyWaveOffset = 0;
        /// <summary>
        /// Raw samples counted by timer ticks since the last ConnectDAQ, which resets it.
        /// </summary>
        long totalAudioSamplesGenerated = 0;
        public DAQ_Simulated(EphysRawData rawData, ADBoardCollection.DeviceInfo devInfo, int deviceInstance, int startEphysBoxIndex) :
            base(devInfo, rawData, deviceInstance, startEphysBoxIndex, false, false)
        {
            // With the simulated descriptor's gain of 1000 this sets every range to 0.02 × 1000 =
            // 20.
            SetVoltageRangeAll(0.02 * devInfo.DefaultPreampGain);
        }
        public static void AppendBoardInfo(ref DaqDict availableDevices)
        {
            ADBoardCollection.DeviceInfo di = new DeviceInfoSimulated();
            availableDevices.Add(DeviceInfoSimulated.SIMULATED_ID_STRING, di);
        }

        public override void StartTestWaveformImmediately(EventAggregatorPhys.TestWaveform waveformType, int ephysBoxIndex, bool inverted, double msDuration = -1.0, double volume = 1.0)
        {
            // Only shows a message, because ConnectDAQ already builds the waveform.
            MessageBox.Show("Test waveform is already being generated for simulated device. There is no need to generate it again.");
        }

        public override void RequestStopAnalogOutput()
        {
            //don't
        }

        public override bool ConnectDAQ()
        {
            int sampleRateArg = DEFAULT_AUDIO_RATE;
            // The rate is passed by ref so the generated waveform can set the rate the buffers are
            // then configured with; the amplitude is limited to 1/32 of the first box's range.
            GenerateTestWaveformSamples(EventAggregatorPhys.TestWaveformType, ref sampleRateArg, false, MaxDigitizationVoltageRangeAssumingUnityDaqGain[StartingBoxIndex] / 32); //arbitrary amplitude limit
            // The last argument is 2 when the Oversample preference is on, otherwise 1.
            bufferConfig.ConfigureNewConnection(deviceInstance, Preferences.GetSimulatedChanCount(), sampleRateArg, Preferences.Get(Preferences.PreferenceBoolean.Oversample) ? 2 : 1);

            // Data storage is allocated for this device before its station's channels are updated.
            ephysData.AllocateOneDevice(this);

            EventAggregatorPhys.daqManager.channelManager.UpdateOneStation(StartingBoxIndex);

            demoBoardTimer = new Multimedia.Timer()
            {
                Mode = Multimedia.TimerMode.Periodic,
                Period = (int)Math.Round(1000.0 * BUFFER_RATE_AS_FRACTION_OF_SPIKE_DISPLAY_BUFFER * bufferConfig.CurrentReadBufferVirtualSamples / VirtualAcquisitionSampleRate * 1.0), // In milliseconds
                Resolution = 1 // In milliseconds
            };
            demoBoardTimer.Tick += new EventHandler(dummyBoard_Callback);
            demoBoardTimer.Stopped += demoBoardStopped;

            // The acquisition and the sample counter are reset before the timer starts, so the
            // first tick counts from zero.
            ResetAcquisition();
            totalAudioSamplesGenerated = 0;
            demoBoardTimer.Start();
            OnConnectionStarted();
            return true;
        }

        private void demoBoardStopped(object sender, EventArgs e)
        {
            SetInputconnectedStatus(false);
        }

        public override int GetData(int deviceSubunit)
        {
            // Always reports one full read buffer as ready.
            return (int)Math.Round(1.0 * bufferConfig.CurrentReadBufferRawSamples);
        }

        public override bool DemuxAndFilterData(int numRawSamples, ChannelRange destinationChannelList, long bufferStartTimeVirtualTicks)
        {
            // The last factor scales the waveform by 1 / gain / 10; for example, a gain of 1000
            // gives 0.0001.
            bool rval = ephysData.DemuxAndFilterData(testWaveformLeft, dummyWaveOffset, numRawSamples, deviceInstance, destinationChannelList, bufferStartTimeVirtualTicks, false, 1.0 / PreampGain[StartingBoxIndex] / 10);
            dummyWaveOffset += bufferConfig.CurrentReadBufferRawSamples; //this needs to update every time, not only when the board is polled
            if (dummyWaveOffset >= testWaveformLeft.Length)
            {
                // Wrap around to the initial position when the end of the buffer was reached
                dummyWaveOffset %= testWaveformLeft.Length;
            }
            return rval;
        }
        public override long GetEstimatedHardwareSamplesSinceLastConnection(int deviceSubunit)
        {
            return totalAudioSamplesGenerated;
        }


        public override void DisposeAnalogInputTasks()
        {
            // The timer exists only after ConnectDAQ, hence the null check.
            if (demoBoardTimer != null)
                demoBoardTimer.Stop();
            SetInputconnectedStatus(false);
        }

        /// <summary>
        /// Timer callback that counts the generated samples and hands a new buffer
        /// to the acquisition pipeline.
        /// </summary>
        private void dummyBoard_Callback(object sender, EventArgs e)
        {
            // A pending request stops the timer and skips this buffer, so no further data is
            // delivered.
            if (connectionState.FlagRequestDisconnectInput || connectionState.FlagRequestStopOutput)
            {
                DisposeAnalogInputTasks();
                return;
            }
            // Counts one read buffer of raw samples per tick; this total is what
            // GetEstimatedHardwareSamplesSinceLastConnection returns.
            totalAudioSamplesGenerated += (int)Math.Round(1.0 * bufferConfig.CurrentReadBufferRawSamples);

            BufferCallback(100, 0, 0);
        }
    }
}
