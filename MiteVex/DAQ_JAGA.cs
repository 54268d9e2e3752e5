/*
 * Receives neural sample datagrams over UDP from one or two wireless subdevices and feeds them
 * into the ADBoard acquisition pipeline. Connecting first probes both UDP ports with
 * GetOneDatagram, whose callbacks parse a first DataGramHeader per port into static fields.
 * FinalizeConnection then sizes buffers and metabuffers from those headers and opens long-lived
 * acquisition sockets. Each later datagram goes through UDP_AcquireCallback, which validates it,
 * optionally records it, stores it in that subdevice's JagaMetaBufferArray, updates loss and skew
 * diagnostics, re-arms the receive and dispatches one asynchronous JAGA_BufferDone per completed
 * metabuffer. The overrides GetData, GetCurrentBufferVirtualTimestamp and DemuxAndFilterData hand
 * the latest metabuffer and its timestamp to the base class.
 */
using System.Diagnostics;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace MiteVex
{
    class DAQ_JAGA : ADBoard
    {
        /// <summary>
        /// Expected transport delay; JAGA_BufferDone converts it to virtual samples and passes it
        /// negated to BufferCallback, e.g. about -57.5 samples at 14035 virtual samples per second.
        /// </summary>
        public const double WIFI_DELAY_SECONDS = 4.1e-3;
        /// <summary>
        /// Values of header byte 0. Formats 0, 1 and 2 keep the channel count in byte 2, format 3
        /// (tested as a literal elsewhere) moves it to byte 1, and only format 2 has a 14-byte
        /// header with a diagnostic word at byte 12.
        /// </summary>
        public const int JAGA_FORMAT_STANDARD = 0;
        public const int JAGA_FORMAT_CRC = 1;
        public const int JAGA_FORMAT_CRC_EXTENDED = 2;
        /// <summary>
        /// Base UDP ports for subdevice 0 and 1; when the UsePort55002 preference is on, both are
        /// shifted by 2, giving 55002 and 55003.
        /// </summary>
        public const int JAGA_PORT1 = 55000;
        public const int JAGA_PORT2 = 55001;

        /// <summary>
        /// Registry description of the device: up to 32 analog inputs, several instances allowed,
        /// and AdjustSkewDuringCallback off because UDP_AcquireCallback calls AdjustClockSkew
        /// itself, only for subdevice 0.
        /// </summary>
        public class DeviceInfoJingaHi : ADBoardCollection.DeviceInfo
        {
            public const string JAGA_ID = "JAGA16";

            public DeviceInfoJingaHi(bool enabled) : base("JAGA16 wireless device", "Device from Jinga-Hi Inc., transmits neural data via high-bandwidth WiFi networks", "", enabled)
            {
                NumMaxAvailableAnalogInputChannels = 32;
                AllowMultipleInstances = true;
                // Also shown in ExtraInfo; the rate used for buffer configuration comes from
                // samples_per_second in the first datagram, read in FinalizeConnection.
                GuessSampleRate = 14035; 

                ExtraInfo = "Possible sample rate (per channel). Specific hardware may vary.\t: " + GuessSampleRate.ToString();
                AdjustSkewDuringCallback = false;  //For dual JAGA, each device has its own clock. One computer half   
            }
            /// <summary>
            /// The constructor multiplies this gain into the voltage range of every channel.
            /// </summary>
            public override double DefaultPreampGain { get { return 1000; } }

            public override string DeviceIdentifier { get { return JAGA_ID; } }

            /// <summary>
            /// Returns true unconditionally, so this device always opts in to the collection's
            /// auto-retry behaviour.
            /// </summary>
            public override bool AllowAutoRetry
            {
                get
                {
                    return true;
                }
            }
        }
        /// <summary>
        /// Headers of the first non-CRC datagram seen on each port while probing; B stays null when
        /// only one subdevice answered. They are static, so every instance and the static
        /// channel-count properties read the same pair, and ConnectDAQ clears both before probing.
        /// </summary>
        static DataGramHeader firstDataGramA;
        static DataGramHeader firstDataGramB;
        /// <summary>
        /// One metabuffer per subdevice, indexed by UdpState.ID; FinalizeConnection fills the first
        /// NumSubDevices entries, at most two.
        /// </summary>
        readonly JagaMetaBufferArray[] jagaMetaBuffer = new JagaMetaBufferArray[4];
        /// <summary>
        /// Acquisition sockets for the two ports; the second is created only when subdevice B
        /// answered the probe.
        /// </summary>
        UdpState acquisitionUdpState1;
        UdpState acquisitionUdpState2;
        /// <summary>
        /// Taken around the disconnect check, EndReceive and re-arming in UDP_AcquireCallback and
        /// around socket closing in DisposeAnalogInputTasks, so those steps cannot interleave with
        /// a close.
        /// </summary>
        readonly Object quitLock = new Object();
        /// <summary>
        /// Lets only one callback at a time run the paced metabuffer dispatch, so the sleeps of the
        /// two subdevices do not overlap.
        /// </summary>
        private readonly Object callbackDistributeMetabufferLock = new Object();
        /// <summary>
        /// Delay in milliseconds computed during one dispatch and slept before the first metabuffer
        /// of the next dispatch; GetOneDatagram zeroes it on each connection.
        /// </summary>
        private int nextDelayAmount;

        /// <summary>
        /// Samples per channel per packet for small channel counts, where packets are padded to a
        /// fixed size; for example 1, 2 and 4 channels all give 500 values per packet.
        /// </summary>
        public static readonly Dictionary<ushort, ushort> NSAMPLES_PER_CHAN_LUT = new Dictionary<ushort, ushort> { { 1, 500 }, { 2, 250 }, { 4, 125 }, { 8, 86 }, { 16, 43 } };
        // Data is padded with zeros to make things nicer

        private readonly long[] timestampInSamples = new long[4];

        //RAWDATA stuff
        private double[] latestBuffer;
        /// <summary>
        /// Virtual-sample offset for subdevice 0, set by ResetTimestampOffset from the header
        /// timestamp that GetData stored in timestampInSamples; -1 until then.
        /// </summary>
        private long offsetVirtualTimestamp = -1;

        public DAQ_JAGA(MiteVex.DataStructures.EphysRawData rawData, ADBoardCollection.DeviceInfo devInfo, int deviceInstance, int startEphysBoxIndex) :
            base(devInfo, rawData, deviceInstance, startEphysBoxIndex, true, false) 
        {
            // Sets every channel's range to 0.0135 times the default gain, which is 13.5 with the
            // gain of 1000.
            SetVoltageRangeAll(0.0135 * DevInfo.DefaultPreampGain);
        }

        /// <summary>
        /// Adds a fresh device description to the caller's dictionary under the key JAGA_ID.
        /// </summary>
        public static void AppendBoardInfo(ref DaqDict availableDevices, bool enabled)
        {
            ADBoardCollection.DeviceInfo devInfoJingaHi = new DeviceInfoJingaHi(enabled);
            availableDevices.Add(DeviceInfoJingaHi.JAGA_ID, devInfoJingaHi);
        }


        /// <summary>
        /// Runs under lockObject: probes the ports, then finalises. Any exception, including the
        /// channel-mismatch exception SubdeviceChannelCount throws inside FinalizeConnection,
        /// becomes a warning, marks input disconnected and returns false.
        /// </summary>
        public override bool ConnectDAQ()
        {
            lock (lockObject)
            {
                try
                {
                    firstDataGramA = null;
                    firstDataGramB = null;

                    // With 50 ms polling and a first timeout of 0.025 s, subdevice A must have
                    // answered by the second poll; once it has, B gets until the first poll more
                    // than 0.1 s later.
                    if (!GetOneDatagram(0.025, 0.1))
                    {
                        return false;
                    }

                    return FinalizeConnection();
                }
                catch (Exception ex)
                {
                    Program.ModelessWarnings("Error while connecting to JAGA device(s): " + ex.Message);
                    SetInputconnectedStatus(false); 
                    return false;
                }
            }
        }

        /// <summary>
        /// Builds buffers and sockets from the probed headers. Differing sample rates only warn;
        /// differing channel counts warn here and then make SubdeviceChannelCount throw while the
        /// metabuffers are built, which aborts the connection through ConnectDAQ's catch. Rate and
        /// packet size are taken from subdevice A for both subdevices.
        /// </summary>
        private bool FinalizeConnection()
        {
            if (firstDataGramB != null  &&  firstDataGramA.samples_per_second != firstDataGramB.samples_per_second) 
            {
                Program.ModelessWarnings("Warning: you appear to have two subdevices with different sampling rates: " + firstDataGramA.samples_per_second + ", and " + firstDataGramB.samples_per_second + " Hz");
            }
            if (firstDataGramB != null && firstDataGramA.channels != firstDataGramB.channels)
            {
                Program.ModelessWarnings("Warning: you appear to have two subdevices with different channel counts: " + firstDataGramA.channels + ", and " + firstDataGramB.channels);
            }

            // Two samples per channel per buffer above 2000 Hz, one otherwise; e.g. a header rate
            // of 14035 gives 2.
            int numSamplesPerChannelPerBuffer = 1;
            if (firstDataGramA.samples_per_second > 2000)
            {
                numSamplesPerChannelPerBuffer = 2;
            }

            // Uses the total over both subdevices, e.g. 16 + 16 = 32, while each metabuffer below
            // gets the per-subdevice count.
            bufferConfig.ConfigureNewConnection(deviceInstance,  OverallChannelCount, firstDataGramA.samples_per_second, numSamplesPerChannelPerBuffer);
            ephysData.AllocateOneDevice(this);

            // Tell the channel manager that the channel locations (and number) has changed, so that the label grid will have the right entries.
            EventAggregatorPhys.daqManager.channelManager.UpdateOneStation(StartingBoxIndex);
            // Tell the channel manager to re-draw its gridview
            EventAggregatorPhys.mainFormRef.BeginInvoke(new Action(() => { EventAggregatorPhys.daqManager.channelManager.RefreshGrids(); })); //delay until after onEnable for the display

            //Create a new metabuffer for the data
            for (int i = 0; i < NumSubDevices; i++)
            {
                jagaMetaBuffer[i] = new JagaMetaBufferArray(bufferConfig.CurrentReadBufferRawSamples, SubdeviceChannelCount, firstDataGramA.NumSamplesPerPacket, i);
            }


            int udpPortOffset = 0;
            if (Preferences.Get(Preferences.PreferenceBoolean.UsePort55002))
            {
                udpPortOffset = 2;
            }

            // Called before any acquisition socket exists, so no datagram can be stored before the
            // reset.
            ResetAcquisition();
            // The probe sockets on these ports were closed in GetOneDatagram's finally block,
            // which lets the same ports be bound again here.
            acquisitionUdpState1 = SetupUDP(0, JAGA_PORT1 + udpPortOffset);
            if (firstDataGramB != null)
            {
                acquisitionUdpState2 = SetupUDP(1, JAGA_PORT2 + udpPortOffset);
            }

            OnConnectionStarted();
            return true;
        }
        

        /// <summary>
        /// Binds a UdpClient on all local addresses at the given port and starts the first
        /// asynchronous receive; each UDP_AcquireCallback starts the next one, so the chain runs
        /// until a disconnect, an error or a closed socket ends it.
        /// </summary>
        private UdpState SetupUDP(int id, int port)
        {
            UdpState state = new UdpState(id)
            {
                endPoint = new IPEndPoint(IPAddress.Any, port)
            };

            state.client = new UdpClient(state.endPoint);
            state.client.Client.ReceiveTimeout = 1000;
            state.client.BeginReceive(new AsyncCallback(UDP_AcquireCallback), state);
            return state;
        }

        /// <summary>
        /// Sum of both subdevices' channel counts, or one count when only one header exists, or 0
        /// before any header is read.
        /// </summary>
        private static int OverallChannelCount
        {
            get
            {
                if (firstDataGramB == null)
                {
                    return (firstDataGramA == null) ? 0 : firstDataGramA.channels;
                }
                else if (firstDataGramA == null)
                {
                    return firstDataGramB.channels;
                }

                return firstDataGramA.channels + firstDataGramB.channels;
            }
        }

        /// <summary>
        /// Channels on one subdevice; with two subdevices both must report the same count, so 16
        /// and 16 give 16 while 16 and 8 throw.
        /// </summary>
        private static int SubdeviceChannelCount
        {
            get
            {
                if (firstDataGramB == null)
                {
                    return (firstDataGramA == null) ? 0 : firstDataGramA.channels;
                }
                else if (firstDataGramA == null)
                {
                    return firstDataGramB.channels;
                }
                else if (firstDataGramA.channels == firstDataGramB.channels)
                {
                    return firstDataGramA.channels;
                }
                else
                {
                    throw new Exception("You appear to be running two devices with different numbers of channels: " + firstDataGramA.channels + ", and " + firstDataGramB.channels);
                }
            }
        }

        /// <summary>
        /// 0, 1 or 2 depending on which probe headers exist; a header for B without one for A
        /// throws.
        /// </summary>
        public override int NumSubDevices
        {
            get
            {
                if (firstDataGramB == null)
                {
                    return (firstDataGramA == null) ? 0 : 1;
                }
                if (firstDataGramA == null)
                {
                    throw new Exception("You appear to have an Echelon device, but only device 2 (and not device 1) was detected.");
                }
                else
                {
                    return 2;
                }
            }
        }

        //checks for communication from both JAGAs, or just one JAGA, if JAGA B is not being used.
        public bool GetOneDatagram(double timeoutSeconds, double timeoutSeconds2)
        {
            // Probes both ports with temporary sockets, polling every 50 ms. It returns false when
            // A has not answered once timeoutSeconds has passed (a value of zero or less disables
            // that limit), and true once both answered or timeoutSeconds2 has passed since A
            // answered. The finally block closes both probe sockets on every path, including the
            // SocketException raised when another program already holds a port.
            UdpState stateA = new UdpState(0);
            UdpState stateB = new UdpState(1);
            firstDataGramA = null;
            firstDataGramB = null;
            bool returnResult;
            try
            {
                int udpPortOffset = 0;
                if (Preferences.Get(Preferences.PreferenceBoolean.UsePort55002))
                {
                    udpPortOffset = 2;
                }

                stateA.endPoint = new IPEndPoint(IPAddress.Any, JAGA_PORT1 + udpPortOffset);
                stateA.client = new UdpClient(stateA.endPoint);
                stateA.client.BeginReceive(new AsyncCallback(UDP_InitCallback), stateA);

                stateB.endPoint = new IPEndPoint(IPAddress.Any, JAGA_PORT2 + udpPortOffset);
                stateB.client = new UdpClient(stateB.endPoint);
                stateB.client.BeginReceive(new AsyncCallback(UDP_InitCallback), stateB);
                // Zeroed so the first dispatch after connecting does not sleep for a delay left
                // from an earlier connection.
                nextDelayAmount = 0;
                // Records when A answered; it is only read once firstDataGramA is set.
                double start = -1;
                double timeElapsed = 0;
                while (true)
                {
                    // Socket A is closed as soon as its header is copied; udpClientIsClosing is
                    // set first so the callback completed by the close returns without touching
                    // the disposed client.
                    if (!stateA.udpClientIsClosing && stateA.MessageReceived)
                    {
                        firstDataGramA = stateA.FirstDataGram;
                        start = timeElapsed;
                        stateA.udpClientIsClosing = true;
                        stateA.client.Close();  //We need to close it here because UDP_InitCallback does not close the client
                    }

                    //Case 1: FirstDataGramA has timed out, so we give up
                    if (firstDataGramA == null && timeoutSeconds > 0 && timeElapsed > timeoutSeconds)
                    {
                        returnResult = false;
                        break; //out of while
                    }

                    //Case 1b: FirstDataGramA has initialized, and it has been enough time so we accept it, whether or not B has initialized.
                    //If device B has initialized as well, it will be added in FinalizeConnection();
                    if (firstDataGramA != null && timeElapsed > start + timeoutSeconds2)
                    {
                        returnResult = true;
                        break; //out of while
                    }

                    //Case 2: We may have acquired the second JAGA device
                    if (firstDataGramB == null && stateB.MessageReceived)
                    {
                        firstDataGramB = stateB.FirstDataGram;
                    }

                    if (firstDataGramA != null && firstDataGramB != null)
                    {
                        returnResult = true;
                        break; //out of while
                    }

                    // timeElapsed counts poll intervals rather than wall-clock time, so time spent
                    // outside the sleep is not included.
                    System.Threading.Thread.Sleep(50);
                    timeElapsed += 0.050;
                }
            }
            catch (SocketException ex)
            {
                Program.ModelessError("Error connecting. Make sure you don't have another program also trying to read JAGA data:\n" + ex.Message);
                returnResult = false;
            }
            finally
            {
                stateA.CloseClient();
                stateB.CloseClient();
            }

            return returnResult;
        }


        /// <summary>
        /// Probe-phase receive handler, static because it writes only into the UdpState. Malformed
        /// and CRC packets re-arm the receive; the first valid non-CRC packet leaves its header in
        /// FirstDataGram and sets MessageReceived without re-arming, so later packets cannot
        /// overwrite it. After an exception the error is shown and no receive is started, so that
        /// port simply times out in GetOneDatagram.
        /// </summary>
        private static void UDP_InitCallback(IAsyncResult result)
        {
            UdpState state = (UdpState)result.AsyncState;
            if (state.udpClientIsClosing)
            {
                return;
            }

            UdpClient client = state.client;

            if (client.Client == null)
            {
                return;
            }

            try
            {
                var received = client.EndReceive(result, ref state.endPoint);
                if (!IsWellFormedDatagram(received))
                {
                    //Ignore packets whose header cannot be read and keep listening
                    state.client.BeginReceive(new AsyncCallback(UDP_InitCallback), state);
                    return;
                }
                state.FirstDataGram.ReadDataGramHeader(received);
                if (state.FirstDataGram.IsCRCpacket)
                {
                    //Try again. Eventually, this will time out because MessageReceived won't be set
                    state.client.BeginReceive(new AsyncCallback(UDP_InitCallback), state);
                }
                else
                {
                    state.MessageReceived = true;
                }
            }
            catch (Exception ex)
            {
                Program.ModelessError("Error: " + ex.Message + " while attempting to read JAGA data packet");
            }
        }

        /// <summary>
        /// Checks what ReadDataGramHeader needs to avoid index and lookup failures: at least 12
        /// bytes, 14 for format 2, and a channel count of at least 8 or one found in
        /// NSAMPLES_PER_CHAN_LUT. A 12-byte format-2 packet, or one declaring 0 or 3 channels, is
        /// rejected.
        /// </summary>
        private static bool IsWellFormedDatagram(byte[] buf)
        {
            if (buf == null || buf.Length < 12)
            {
                return false;
            }
            byte format = buf[0];
            if (format == JAGA_FORMAT_CRC_EXTENDED && buf.Length < 14)
            {
                return false;
            }
            // Formats below 3 carry the channel count in byte 2, later formats in byte 1, matching
            // ReadDataGramHeader.
            byte channels = (format < 3) ? buf[2] : buf[1];
            return channels >= 8 || NSAMPLES_PER_CHAN_LUT.ContainsKey(channels);
        }


        /// <summary>
        /// Signature used to run JAGA_BufferDone asynchronously from the dispatch loop.
        /// </summary>
        public delegate void JagaBufferHandler(int deviceSubunit);


        /// <summary>
        /// Acquisition handler, run once per datagram per subdevice. Socket and metabuffer work
        /// happens under quitLock; the end-of-stream reset, skew and diagnostics run outside it;
        /// and the next receive is started before metabuffers are dispatched, so the socket keeps
        /// reading while this thread sleeps. An exception logs, disposes the sockets and warns, and
        /// since no receive is re-armed, acquisition stops.
        /// </summary>
        private void UDP_AcquireCallback(IAsyncResult result)
        {
            // Returning here starts no new receive, so the chain for this socket ends.
            if (!connectionState.isInputConnected) { return; }

            UdpState state = (UdpState)result.AsyncState;

            if (state.udpClientIsClosing)
            {
                return;
            }

            // Marks the watchdog alive for every datagram, including ones later rejected as
            // malformed.
            watchDogTimer.ConfirmAlive = true;

            UdpClient client = state.client;
            int state_ID = state.ID;
            bool disconnectRequested = false;
            try
            {
                int numNewMetabuffers = 0; //To be returned by StoreSingleDatagram()
                bool stopped = false;
                
                if (callbackState != null && callbackState[state_ID] != null)
                {
                    // Virtual DAQ ticks are captured at entry, before waiting on quitLock.
                    callbackState[state_ID].CallbackEntryVirtualTicks = MasterClock.GetVirtualDaqTicks(deviceInstance);
                }

                lock (quitLock)
                {
                    // Checked under the same lock DisposeAnalogInputTasks takes, so the check and
                    // the EndReceive below cannot interleave with a socket close.
                    if (connectionState.FlagRequestDisconnectInput)
                    {
                        // When a disconnect is requested, disconnectRequested makes the finally
                        // block close the diagnostic file and dispose the sockets.
                        disconnectRequested = true;
                        return;
                    }
                    var received = client.EndReceive(result, ref state.endPoint);

                    if (!IsWellFormedDatagram(received))
                    {
                        //Skip packets whose header cannot be read and wait for the next one
                        state.client.BeginReceive(new AsyncCallback(UDP_AcquireCallback), state);
                        return;
                    }

                    //GENERIC SCRIPT CALLBACK
                    var theScript = EventAggregatorPhys.ScriptsRef[StartingBoxIndex];

                    // When native recording exists and is enabled for this subdevice, each
                    // datagram is written as an 8-byte double of seconds since the Unix epoch in
                    // UTC, in machine byte order, followed by the raw datagram bytes.
                    if (theScript.RunEnvironment.binaryFileNative != null)
                    {
                        TimeSpan t = DateTime.UtcNow - new DateTime(1970, 1, 1);

                        if (theScript.RunEnvironment.binaryFileNative[state_ID].allowDataWriting)
                        {
                            theScript.RunEnvironment.binaryFileNative[state_ID].WriteBinary(BitConverter.GetBytes(t.TotalSeconds));
                            theScript.RunEnvironment.binaryFileNative[state_ID].WriteBinary(received);
                        }
                    }


                    JagaMetaBufferArray jmb = jagaMetaBuffer[state.ID];
                    // Returns how many metabuffers this datagram completed and reports through
                    // stopped whether the device stream ended.
                    numNewMetabuffers = jmb.StoreSingleDatagram(received, StartingBoxIndex, this, bufferConfig.OversampleRatio, out stopped);

                    // Every 30 seconds' worth of raw samples per channel, e.g. 421050 samples at
                    // 14035 Hz, the samples lost in that window move to
                    // totalCorrectedSamplesLostPreviousMinute and the counter restarts; the clock
                    // advances by exactly one window, so window boundaries do not drift.
                    if (bufferConfig.RawAcquisitionSampleRate > 0 &&
                        jmb.TotalRawSamplesAcquiredPerChannel - rawSampleClockAtLastInstantaneousTally >= bufferConfig.RawAcquisitionSampleRate * 30)
                    {
                        //Just crossed threshold        
                        totalCorrectedSamplesLostPreviousMinute[state.ID] = jmb.cumulativeSamplesLostCurrentMinute;
                        jmb.cumulativeSamplesLostCurrentMinute = 0;
                        rawSampleClockAtLastInstantaneousTally += (long)(30 * bufferConfig.RawAcquisitionSampleRate);


                        //If using diagnostic information
                        if (ADBoard.USE_JINGA_HI_DIAGNOSTIC_FILE)
                        {

                            // Tab-separated line: fraction of samples lost in the window, packets
                            // discarded by the device, and reconstructed samples expressed in
                            // datagrams.
                            ADBoard.WriteDiagnostics(totalCorrectedSamplesLostPreviousMinute[state.ID] / (30 * bufferConfig.RawAcquisitionSampleRate) + "\t"
                                + jmb.totalPacketsDiscardedByDevice + "\t" + (int)(jmb.totalSamplesReconstructed / jmb.samplesPerChannelPerDatagram));
                        }
                    }
                }

                //outside Lock
                if (stopped) //We've disconnected
                {
                    // Done outside quitLock, after the datagram is stored, and reports the input
                    // as stopped for this board's box range.
                    ResetAcquisition();
                    EventAggregatorPhys.OnStartedStoppedDaqInput(true, StartingBoxIndex, EndBoxIndex);
                }

                //Data loss diagnostics
                Preferences.DiagnosticType diagType = (Preferences.DiagnosticType)Preferences.Get(Preferences.PreferenceInteger.DiagnosticType);

                // Skew is handled only for subdevice 0, accumulating each datagram's duration,
                // e.g. 43 samples at 14035 Hz adds about 3.06 ms. Adjustment is skipped while the
                // headstage backlog reports 65535 samples or more.
                if (callbackState != null && callbackState[state_ID] != null && state_ID == 0) //Only subdevice 0
                {
                    callbackState[state_ID].SecondsSinceLastSkewCalculation += jagaMetaBuffer[state_ID].SamplesPerDatagram / (double)firstDataGramA.samples_per_second;


                    //Adjust clock skew only on device 0. When using two JAGAs we 
                    //still have a single computer.
                    if (callbackState[state_ID].SecondsSinceLastSkewCalculation > 0 && jagaMetaBuffer[state_ID].numBackloggedSamplesOnHeadstage < 65535)
                    {
                        CPU_LagMilliseconds = AdjustClockSkew(bufferConfig.OversampleRatio);

                        if (diagType == Preferences.DiagnosticType.CPU_lag)
                        {
                            ephysData.StoreDiagnosticBoard(deviceInstance, CPU_LagMilliseconds, false);
                        }
                    }
                    CalculateClockSkewDiagnostics();
                }

                // Only the two per-device queue diagnostics are stored here; CPU lag is stored in
                // the skew block above.
                switch (diagType)
                {
                    case Preferences.DiagnosticType.JAGA_MillisecondsQueued:
                        ephysData.StoreDiagnosticBoard(deviceInstance, jagaMetaBuffer[state_ID].numBackloggedMillisecondsOnHeadstage, false);
                        break;
                    case Preferences.DiagnosticType.JAGA_PacketsDiscarded:
                        ephysData.StoreDiagnosticBoard(deviceInstance, jagaMetaBuffer[state_ID].totalPacketsDiscardedByDevice, false);
                        break;
                }

                // Set before re-arming so that any code polling this state sees the subdevice as
                // alive.
                state.MessageReceived = true;
                // Schedule next call
                lock (quitLock)
                {
                    // Re-checked after the unlocked work; the check and BeginReceive share
                    // quitLock, so the socket cannot be closed between them.
                    if (connectionState.FlagRequestDisconnectInput)
                    {
                        disconnectRequested = true;
                        return;
                    }
                    state.client.BeginReceive(new AsyncCallback(UDP_AcquireCallback), state);
                }

                //Process metabuffer if necessary.
                if (numNewMetabuffers == 0)
                {
                    return;
                }
                
                // Paces delivery: when at most ceil(CRC_period_in_metabuffers + 2) metabuffers
                // arrived and CPU lag is under 10 ms, it sleeps before the first and one
                // metabuffer period between the rest; larger bursts, or a lagging CPU, are
                // delivered without sleeping.
                lock (callbackDistributeMetabufferLock)
                {
                    //When the number of new metabuffers is small, this is more consistent with a data pipeline where the data arrives more smoothly. Because of the mechanics of the threading, however, it doesn't seem to matter too much.
                    bool doDelay = numNewMetabuffers <= Math.Ceiling(jagaMetaBuffer[state_ID].CRC_period_in_metabuffers + 2);
                    // Metabuffer duration in milliseconds, e.g. 140 samples per channel at 14000
                    // Hz gives 10 ms.
                    double metabufferPeriodMilliseconds = jagaMetaBuffer[state_ID].MetabufferNumSamplesPerChannel * 1000 / firstDataGramA.samples_per_second;


                    int thisDelayAmount = this.nextDelayAmount;
                    // The next pre-dispatch delay is the unfilled fraction of one period, e.g. a
                    // backlog of 0.25 with a 10 ms period gives 7 ms after truncation; this
                    // dispatch sleeps for the value saved by the previous one.
                    this.nextDelayAmount = (int)( (1-jagaMetaBuffer[state_ID].metabufferBacklog) * metabufferPeriodMilliseconds );

                    //We delay X milliseconds before the first call back and the others if X is set
                    if (doDelay && CPU_LagMilliseconds < 10)
                    {
                        System.Threading.Thread.Sleep(thisDelayAmount);
                    }


                    for (int n = 0; n < numNewMetabuffers; n++)
                    {
                        lock (quitLock)
                        {
                            // A disconnect request leaves the remaining metabuffers of this burst
                            // undelivered.
                            if (connectionState.FlagRequestDisconnectInput)
                            {
                                return;
                            }
                        }
                        if (doDelay && n > 0 && CPU_LagMilliseconds < 10 && !connectionState.FlagRequestDisconnectInput)
                        {
                            System.Threading.Thread.Sleep((int)(metabufferPeriodMilliseconds));
                            thisDelayAmount = (int)(metabufferPeriodMilliseconds);
                        }
                        else
                        {
                            thisDelayAmount = 0;
                        }

                        // BeginInvoke runs JAGA_BufferDone on a thread-pool thread, so the loop
                        // does not fix the order in which deliveries run; JAGA_BufferDone
                        // serialises them with lockObject.
                        new JagaBufferHandler(JAGA_BufferDone).BeginInvoke(state_ID, null, null);
                    }
                }

            }
            catch (Exception ex)
            {
                // The error is logged before the sockets are disposed and the user is warned.
                Program.AppendDiagnosticLogTextTimestamp("JAGA error: " + ex.Message + ". Acquisition stopped.", 0);
                DisposeAnalogInputTasks();
                Program.ModelessWarnings("Error: " + ex.Message + ". Acquisition from JAGA device has stopped.");
            }
            finally
            {
                // Only the disconnect paths that set disconnectRequested close the diagnostic file
                // and the sockets here.
                if (disconnectRequested)
                {
                    ADBoard.CloseDiagnosticFile();
                    DisposeAnalogInputTasks();
                }
            }
        }


        /// <summary>
        /// Bases subdevice 0's virtual timestamps on the header timestamp of its latest buffer,
        /// e.g. a header timestamp of 5000 with oversample ratio 2 gives an offset of 10000.
        /// </summary>
        protected override void ResetTimestampOffset()
        {
            offsetVirtualTimestamp = timestampInSamples[0] * bufferConfig.OversampleRatio;
        }

        /// <summary>
        /// Subdevice 0 counts processed virtual samples from offsetVirtualTimestamp; other
        /// subdevices use their own latest header timestamp times the oversample ratio. Both add
        /// subdevice 0's connection tick count, so both share one time base.
        /// </summary>
        protected override long GetCurrentBufferVirtualTimestamp(int deviceSubunit)
        {
            long virtualTimestamp;
            if (deviceSubunit == 0)
            {
                virtualTimestamp = callbackState[deviceSubunit].VirtualSamplesProcessedSinceConnecting + offsetVirtualTimestamp + (long)callbackState[0].VirtualTicksAtLastDaqConnection;
            }
            else
            {
                virtualTimestamp = (timestampInSamples[deviceSubunit] * bufferConfig.OversampleRatio) + (long)callbackState[0].VirtualTicksAtLastDaqConnection;
            }
            return virtualTimestamp;
        }

        /// <summary>
        /// Takes the next completed metabuffer for the subdevice, stores its header timestamp in
        /// timestampInSamples, and returns samples per channel, e.g. 688 values over 16 channels
        /// gives 43; 0 when none is ready. latestBuffer is one field for both subdevices, so
        /// DemuxAndFilterData must follow GetData for the same subdevice.
        /// </summary>
        public override int GetData(int deviceSubunit)
        {
            latestBuffer = jagaMetaBuffer[deviceSubunit].GetBuffer(out timestampInSamples[deviceSubunit]);
            if (latestBuffer == null)
            {
                return 0;
            }
            return latestBuffer.Length / SubdeviceChannelCount;
        }

        /// <summary>
        /// With two subdevices, subdevice 0 maps to ChannelRange(0, 16) and subdevice 1 to
        /// ChannelRange(16, 32), regardless of the channel count reported in the headers.
        /// </summary>
        protected override ChannelRange GetChannelList(int deviceSubunit)
        {
            if (NumSubDevices <= 1)
            {
                return base.GetChannelList(deviceSubunit);
            }
            return new ChannelRange((deviceSubunit * 16), (deviceSubunit * 16) + 16);
        }

        /// <summary>
        /// Reads latestBuffer from offset 0 and scales raw counts by the headstage voltage range
        /// split into 65536 steps.
        /// </summary>
        public override bool DemuxAndFilterData(int numRawSamples, ChannelRange destinationChannelList, long bufferStartTimeVirtualTicks)
        {
            return ephysData.DemuxAndFilterData(latestBuffer, 0, numRawSamples, deviceInstance, destinationChannelList, bufferStartTimeVirtualTicks, true, GetVoltageRangeAtHeadstageExcludingChannelSpecificGain(StartingBoxIndex) / 65536.0);
        }

        /// <summary>
        /// Raw samples per channel since connecting, as counted by the subdevice's metabuffer.
        /// </summary>
        public override long GetEstimatedHardwareSamplesSinceLastConnection(int deviceSubunit)
        {
            return jagaMetaBuffer[deviceSubunit].TotalRawSamplesAcquiredPerChannel;
        }

        /// <summary>
        /// Runs on a thread-pool thread; lockObject serialises it with other deliveries and with
        /// ConnectDAQ, and the negative offset shifts the buffer earlier by WIFI_DELAY_SECONDS.
        /// </summary>
        private void JAGA_BufferDone(int deviceSubunit)
        {
            lock (lockObject)
            {
                BufferCallback(0, deviceSubunit, -VirtualAcquisitionSampleRate * WIFI_DELAY_SECONDS);
            }
        }

        /// <summary>
        /// Closes both acquisition sockets under quitLock, so a running callback finishes its
        /// EndReceive or re-arm first; CloseClient sets udpClientIsClosing, so later callbacks
        /// return early, and a second call does nothing.
        /// </summary>
        public override void DisposeAnalogInputTasks()
        {
            lock (quitLock)
            {
                if (acquisitionUdpState1 != null)
                {
                    acquisitionUdpState1.CloseClient();
                }
                if (acquisitionUdpState2 != null)
                {
                    acquisitionUdpState2.CloseClient();
                }
            }
            base.DisposeAnalogInputTasks();
        }

        /// <summary>
        /// Returns 0 when disconnected. The instantaneous rate is samples lost in the last
        /// 30-second window over samples expected in that window, or -1 when the stored tally is
        /// negative or the rate is not positive; otherwise it is total lost over total acquired.
        /// </summary>
        public override double GetDataLossRate(int devSubunit, bool instantaneous)
        {
            if (!connectionState.isInputConnected) { return 0; }
            if (instantaneous)
            {
                if (totalCorrectedSamplesLostPreviousMinute[devSubunit] >= 0 && bufferConfig.RawAcquisitionSampleRate > 0)
                {
                    return totalCorrectedSamplesLostPreviousMinute[devSubunit] / bufferConfig.RawAcquisitionSampleRate / 30;
                }
                return -1;
            }
            return (jagaMetaBuffer == null) ? 0 : jagaMetaBuffer[devSubunit].totalCorrectedSamplesLost / (double)jagaMetaBuffer[devSubunit].totalCorrectedSamplesAcquired;
        }
    } //End of class

    /// <summary>
    /// Per-socket state handed to each asynchronous callback: EndReceive writes the sender into
    /// endPoint, the probe handler fills FirstDataGram, and the flags coordinate closing with
    /// pending receives.
    /// </summary>
    class UdpState
    {
        public IPEndPoint endPoint;
        public UdpClient client;
        public DataGramHeader FirstDataGram = new DataGramHeader();
        public bool MessageReceived;
        public bool udpClientIsClosing = false;
        /// <summary>
        /// Indexes jagaMetaBuffer, callbackState and the native recording files.
        /// </summary>
        public readonly int ID; // ID = 0 or 1 normally

        public UdpState(int _ID)
        {
            this.ID = _ID;
        }

        /// <summary>
        /// The flag is set before Close so a callback completed by the close sees it and returns
        /// without calling EndReceive on a disposed client; repeated calls do nothing.
        /// </summary>
        public void CloseClient()
        {
            //udpClientIsClosing lets us know if the client has already been closed. If true, don't
            //call UDP_AcquireCallback() because it will cause an error.
            if (client != null && !udpClientIsClosing)
            {
                udpClientIsClosing = true;
                client.Close();
            }
        }
    }

    /// <summary>
    /// Decodes one little-endian packet header: byte 0 format, channel count in byte 2 or 1, mode
    /// word at 4, rate at 6, elapsed seconds at 8, sequence at 10, and a diagnostic word at 12
    /// (format 2) or 2 (format 3). It also keeps rollover state across successive reads on the same
    /// instance.
    /// </summary>
    class DataGramHeader
    {
        public byte format;
        public byte channels; // Note this is channels on THIS subdevice. Beware of DeviceInfo.MaxChannelCount
        ushort diagnostic;
        public ushort mode_word;
        public ushort samples_per_second;
        ushort elapsed_seconds;
        ushort sequence_number;

        /// <summary>
        /// 12 bytes, or 14 for format 2; reset on each read and used to size the payload.
        /// </summary>
        public int HEADER_SIZE = 12;
        public ushort NumSamplesPerPacket;

        /// <summary>
        /// Carried between ReadDataGramHeader calls; ResetState clears both.
        /// </summary>
        long previousTimestamp = -1;
        long timestampOffset = 0;

        /// <summary>
        /// Bits 15 to 12 of the mode word are flags; the low byte is read as bits per sample,
        /// backlog packets or discarded packets depending on format and flags.
        /// </summary>
        public bool AcquiringTTL
        {
            get
            {
                return (mode_word & (ushort)(1 << 15)) > 0;
            }
        }

        public bool IsCRCpacket
        {
            get
            {
                return (mode_word & (ushort)(1 << 14)) > 0;
            }
        }

        public bool HaveBacklogCount
        {
            get
            {
                return (mode_word & (ushort)(1 << 13)) > 0;
            }
        }

        public bool HaveDiscardedCounter
        {
            get
            {
                return (mode_word & (ushort)(1 << 12)) > 0;
            }
        }

        public bool RolledOver
        {
            get;
            private set;
        }

        /// <summary>
        /// Valid only for format 0; any other format throws.
        /// </summary>
        public ushort BitsPerSample
        {
            get
            {
                if (format == DAQ_JAGA.JAGA_FORMAT_STANDARD)
                {
                    return (ushort)(mode_word & 255);
                }
                else
                {
                    throw new Exception("Packet does not have info about bits per sample");
                }
            }
        }

        /// <summary>
        /// Format 1 multiplies the mode word's low byte by samples per packet, e.g. 5 packets of 43
        /// samples gives 215; format 2 uses the diagnostic word as a packet count; format 3 takes
        /// it directly as samples; other formats give 0. Throws when the backlog flag is clear.
        /// </summary>
        public int NumBackloggedSamples
        {
            get
            {
                if (HaveBacklogCount)
                {
                    switch (format)
                    {
                        case DAQ_JAGA.JAGA_FORMAT_CRC:
                            return (mode_word & 255) * NumSamplesPerPacket;
                        case DAQ_JAGA.JAGA_FORMAT_CRC_EXTENDED:
                            return (diagnostic) * NumSamplesPerPacket;
                        case 3:
                            return diagnostic;
                        default:
                            return 0;
                    }
                }
                else
                {
                    throw new Exception("Packet does not have info about queued packets");
                }
            }
        }

        /// <summary>
        /// Low byte of the mode word; throws when the discarded-counter flag is clear.
        /// </summary>
        public ushort NumDiscardedPackets
        {
            get
            {
                if (HaveDiscardedCounter)
                {
                    return (ushort)(mode_word & 255);
                }
                else
                {
                    throw new Exception("Packet does not have info about discarded packets");
                }
            }
        }

        public bool UnpluggedDetected
        {
            get;
            private set;
        }

        public void ResetState()
        {
            previousTimestamp = -1;
            // ResetState also clears UnpluggedDetected, and the cleared previousTimestamp stops
            // the next read from reporting rollover or unplugging.
            timestampOffset = 0; //This means that the new samples have timestamps that start with 0, including _after_ subtracting the virtual offset. This behavior is needed.
            UnpluggedDetected = false;
        }

        /// <summary>
        /// Formats below 3 use elapsed seconds times rate plus sequence, e.g. 3 s at 1000 Hz with
        /// sequence 250 gives 3250; later formats join two 16-bit halves with sequence high, e.g.
        /// sequence 2 and elapsed 5 give 131077. The setter splits the value back but ignores
        /// timestampOffset, so a value set and read back gains the current offset.
        /// </summary>
        public long TimeStampSamples
        {
            get
            {
                long time_samples;
                if (format < 3) // v2.2 or earlier
                {
                    time_samples = elapsed_seconds * this.samples_per_second + sequence_number;
                }
                else
                {
                    time_samples = elapsed_seconds + ((long)sequence_number << 16);
                }
                return time_samples + timestampOffset;
            }
            set
            {
                if (format < 3)
                {
                    elapsed_seconds = (ushort)(value / samples_per_second);
                    sequence_number = (ushort)(value % samples_per_second);
                }
                else
                {
                    elapsed_seconds = (ushort)(value & 65535);
                    sequence_number = (ushort)(value >> 16);
                }
            }
        }

        //This isn't from the device spec, it is just a convenience for the code.
        //It means that the timestamps go from 0->65535 in steady rate where the clock
        //speed is equal to the US clock. For fast JAGA devices, the maximum value is
        //65535 * (number of samples/second)
        public long MaxTimestamp
        {
            get
            {
                // For formats below 3 the raw timestamp wraps with the 16-bit seconds field, e.g.
                // 65535999 at 1000 Hz.
                if (format < 3)
                {
                    return 65536 * this.samples_per_second - 1;
                }
                else
                {
                    return 0xFFFFFFFF; //theoretical 32 bit max for V5.
                }
            }
        }

        /// <summary>
        /// CRC packets reuse the channel-count byte to carry the CRC period.
        /// </summary>
        public int CRC_Period
        {
            get
            {
                if (IsCRCpacket)
                {
                    return channels;
                }
                else
                {
                    throw new Exception("Attempted to read CRC Period from a non-CRC packet");
                }
            }
        }

        /// <summary>
        /// Bit positions in the mode word; GetModeWord turns one into a mask.
        /// </summary>
        public enum ModeBit
        {
            TTL_RECORDING = 15,
            WIRELESS_UNPLUGGED_NEEDS_SERVICE = 14,
            HAS_BACKLOG_COUNT = 13,
            HAS_DISCARDED_COUNT = 12,
            CONNECTED_TO_INFRASTRUCTURE_WIFI = 0,
            FC_ERROR = 1 // { The 'flow-control' bit1 will be set during normal operation on (only) the first packet following a command acceptance/completion, to account for inactivity during the period DAQ itself is flash-storing the new setup parameters. Observance of the bit1 will inform LFA that the CMDACK packet is being unfairly delayed. }
        }

        //This assumes a valid packet
        public void ReadDataGramHeader(byte[] buf)
        {
            // Callers must pass a packet accepted by IsWellFormedDatagram; otherwise a short
            // buffer or a channel count missing from NSAMPLES_PER_CHAN_LUT throws.
            format = buf[0]; // v2.2 and earlier will have a 1 in this position (can also have 2 - CRC packets).
            if (format < 3)
            {
                //Don't read byte 1. It's either reserved (v2.2 or earlier) or defined (v3.0 -> 'v4.1) to be 00h because LSB-first.
                channels = buf[2];
            }
            else
            {
                channels = buf[1];
            }

            mode_word = GetUShort(buf, 4);//Flag1 and NumBits
            samples_per_second = GetUShort(buf, 6); //Bs/Sec (from the devices perspective)
            elapsed_seconds = GetUShort(buf, 8); // Secs
            sequence_number = GetUShort(buf, 10); //BsInChunk


            if (format == DAQ_JAGA.JAGA_FORMAT_CRC_EXTENDED)
            {
                diagnostic = GetUShort(buf, 12); //Dknw variable
                HEADER_SIZE = 14;
            }
            else if (format == 3) //bit swapped! based on Length 12, without the 0 offset reserved bits
            {
                diagnostic = GetUShort(buf, 2);
                HEADER_SIZE = 12;
            }
            else
            {
                diagnostic = 0;
                HEADER_SIZE = 12;
            }

            int numBytesInPacket = buf.Length;
            // Below 8 channels the table gives samples per channel; otherwise payload bytes are
            // divided by 2 bytes per sample and by channels, e.g. (1388 - 12) / 2 / 16 = 43.
            if (channels < 8)
            {
                NumSamplesPerPacket = DAQ_JAGA.NSAMPLES_PER_CHAN_LUT[channels]; //Padded with zeros
            }
            else if (channels != 0)
            {
                NumSamplesPerPacket = (ushort)((numBytesInPacket - HEADER_SIZE) / 2 / channels); //No padding
            }
            else
            {
                NumSamplesPerPacket = 0;
            }

            //Detect rollover
            CheckTimestamp();
        }

        /// <summary>
        /// E.g. HAS_BACKLOG_COUNT (13) gives 0x2000.
        /// </summary>
        public static ushort GetModeWord(ModeBit bit)
        {
            return (ushort)(1 << (int)bit);
        }

        /// <summary>
        /// Inverse of ReadDataGramHeader. Formats other than 3 write format and channels as 16-bit
        /// words at 0 and 2 and the diagnostic word at 12, so the buffer needs at least 14 bytes;
        /// format 3 writes single bytes and the diagnostic word at 2, fitting in 12.
        /// </summary>
        public static void WriteDataGramHeader(byte[] buf, byte format, byte channels, ushort mode_word, ushort samples_per_second, ushort elapsed_seconds, ushort sequence_number, ushort diagnostic)
        {
            if (format == 3)
            {
                buf[0] = format;
                buf[1] = channels;
                PutUShort(buf, 2, diagnostic);
            }
            else
            {
                PutUShort(buf, 0, format);
                PutUShort(buf, 2, channels);
                PutUShort(buf, 12, diagnostic);
            }

            PutUShort(buf, 4, mode_word);
            PutUShort(buf, 6, samples_per_second);
            PutUShort(buf, 8, elapsed_seconds);
            PutUShort(buf, 10, sequence_number);
        }

        public static void CopyDataGramHeader(byte[] buf, DataGramHeader dgSource)
        {
            // Writes the header fields of an already parsed header back into a byte buffer in the
            // layout WriteDataGramHeader uses.
            WriteDataGramHeader(buf, dgSource.format, dgSource.channels, dgSource.mode_word, dgSource.samples_per_second, dgSource.elapsed_seconds, dgSource.sequence_number, dgSource.diagnostic);
        }

        /// <summary>
        /// Little-endian: bytes 0x34, 0x12 give 0x1234.
        /// </summary>
        private ushort GetUShort(byte[] buf, int index)
        {
            return (ushort)(buf[index] + (buf[index + 1] << 8));
        }


        /// <summary>
        /// Writes the low byte first, matching GetUShort.
        /// </summary>
        private static void PutUShort(byte[] buf, int index, ushort value)
        {
            buf[index++] = (byte)((value << 0) & 0xFF);
            buf[index] = (byte)(value >> 8);
        }

        /// <summary>
        /// Every field is a value type, so the shallow MemberwiseClone yields an independent copy,
        /// including rollover state.
        /// </summary>
        public DataGramHeader MakeCopy()
        {
            return (DataGramHeader)MemberwiseClone();
        }

        //If RolledOver == false and elapsed_seconds == 0 and sequence_number == 0, the next call by 
        //UDP_AcquireCallback needs to delay the start of the buffer. Clearing this flag is up to the caller.
        //It could also occur if JAGA freezes for 32.5 seconds and we have one sample. This appears to
        //not occur in practice. 
        private void CheckTimestamp() //needs to know TimeStampSamples and MaxTimestamp
        {
            // The raw timestamp is rebuilt here without timestampOffset, so comparisons use the
            // device's wrapping value.
            long timestamp_value;
            if (format < 3)
            {
                timestamp_value = elapsed_seconds * samples_per_second + sequence_number;
            }
            else //3.0 or later
            {
                timestamp_value = elapsed_seconds + ((long)sequence_number << 16);
            }

            // Rollover when the new value is in the bottom tenth of the range and the previous in
            // the top tenth, e.g. at 1000 Hz a value under 6553599 after one over 58982399; the
            // offset then grows by MaxTimestamp.
            RolledOver = timestamp_value < (MaxTimestamp / 10) && previousTimestamp > (MaxTimestamp * 9 / 10);
            if (RolledOver)
            {
                timestampOffset += MaxTimestamp;
            }

            // Flags a restart when the value falls below 10000 and is lower than the previous one,
            // e.g. 120 after 50000; on the first read previousTimestamp is -1, so neither flag can
            // be set.
            UnpluggedDetected = (timestamp_value < 10000) && (timestamp_value < previousTimestamp);
            previousTimestamp = timestamp_value;
        }
    } //end of class
}
