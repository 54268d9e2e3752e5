/*
 * Connects to a wireless recording device through a USB receiver and streams its samples into the
 * program's acquisition pipeline. ConnectDAQ first probes the device once with GetSingleHeader,
 * which fills the shared JagaPennyDescriptor with version, channel count, sample rate and samples
 * per frame. It then sizes the buffers from that descriptor and starts a thread running
 * StartIsochronous. That thread pulls transfers from a LibUsbDotNet transfer queue, reopening the
 * device after failed transfers, and passes each non-empty transfer to ProcessOneTransfer.
 * ProcessOneTransfer stores samples in JagaPennyMetaBufferArray and fires one asynchronous
 * JAGA_BufferDone per completed buffer; GetData and DemuxAndFilterData then read that buffer
 * through latestBuffer. A disconnect is requested through
 * connectionState.FlagRequestDisconnectInput, which is checked under quitLock, and
 * DisposeAnalogInputTasks also takes quitLock.
 */
using System;
using System.Threading;
using System.Diagnostics;
using MiteVex.DataStructures;

namespace MiteVex
{
    class DAQ_JAGA_Penny : ADBoard
    {
        /// <summary>
        /// Created anew on each ConnectDAQ and null before the first one, which is why
        /// GetDataLossRate checks it. The USB thread writes to it under quitLock, and GetData reads
        /// from it.
        /// </summary>
        private JagaPennyMetaBufferArray jagaPennyMetaBufferArray;
        /// <summary>
        /// Set by GetData and consumed by DemuxAndFilterData, so the two must be called in that
        /// order for the same buffer.
        /// </summary>
        private double[] latestBuffer;
        /// <summary>
        /// Used in JAGA_BufferDone as a negative offset in samples: at a virtual rate of 1000 Hz it
        /// gives -4.1 samples.
        /// </summary>
        public const double WIFI_DELAY_SECONDS = 0.0041;
        /// <summary>
        /// Copied into DeviceInfoJingaHiPenny.AdjustSkewDuringCallback.
        /// </summary>
        public const bool ADJUST_SKEW_DURING_CALLBACK = false;
        public const int PENNY_VENDOR_ID = 0x1915; // Nordic USB RF adapter, as in Program.SetupLibUsb
        /// <summary>
        /// Paired with the vendor ID in the UsbDeviceFinder that GetReader uses to open the
        /// receiver.
        /// </summary>
        public const int PENNY_PRODUCT_ID = 0x007B;

        public delegate void JagaBufferHandler();

        /// <summary>
        /// Held by ProcessOneTransfer while it checks for disconnect, writes the binary file,
        /// stores samples and tallies losses; DisposeAnalogInputTasks takes it briefly so that it
        /// waits for that work to finish.
        /// </summary>
        private readonly object quitLock = new object();
        /// <summary>
        /// Taken only around the loop that dispatches buffer-done callbacks.
        /// </summary>
        private readonly object callbackDistributeMetabufferLock = new object();

        /// <summary>
        /// Filled by GetSingleHeader and read by ConnectDAQ for buffer sizes, by NewQueue for queue
        /// depth, and by ProcessOneTransfer to choose the parsing routine. The reference is
        /// readonly but its fields are rewritten on each probe.
        /// </summary>
        private readonly JagaPennyDescriptor jagaPennyDescriptor = new JagaPennyDescriptor();

        /// <summary>
        /// With DeviceInfoJingaHiPenny's default preamp gain of 1000, the voltage range set below
        /// is 13.5 on all channels.
        /// </summary>
        public DAQ_JAGA_Penny(EphysRawData rawData, ADBoardCollection.DeviceInfo devInfo, int deviceInstance, int startEphysBoxIndex)
            : base(devInfo, rawData, deviceInstance, startEphysBoxIndex, true, false)
        {
            // Override sensible voltage range 
            SetVoltageRangeAll(0.0135 * DevInfo.DefaultPreampGain);
        }

        /// <summary>
        /// Holds lockObject for the whole setup, the same lock JAGA_BufferDone takes, so buffer
        /// callbacks wait until connecting finishes. Returns false when the probe fails, or when
        /// any step throws; in that case the input is also marked disconnected.
        /// </summary>
        public override bool ConnectDAQ()
        {
            lock (lockObject)
            {
                if (Preferences.Get(Preferences.PreferenceBoolean.ActivateJagaPennyDebuggingMessages))
                {
                    Program.ModelessWarnings("DEBUG MESSAGE: Entered StartAcquisitionImmediately().");
                }

                try
                {
                    // GetSingleHeader opens the device and closes it again before returning; the
                    // reading thread later opens it a second time.
                    if (!GetSingleHeader(true))
                    {
                        return false; // user is informed about error details inside GetSingleHeader
                    }

                    if (Preferences.Get(Preferences.PreferenceBoolean.ActivateJagaPennyDebuggingMessages))
                    {
                        Program.ModelessWarnings("DEBUG MESSAGE: Received single buffer from JAGA Penny.");
                    }

                    // Configure acquisition buffers based on descriptor
                    var oversampleRatio = 1;
                    // Example: a rate of 4000 gives ratio 2, while exactly 2000, or the fixed 1000
                    // of the EEG version, keeps ratio 1.
                    if ((jagaPennyDescriptor.SampleRate > 2000d))
                        oversampleRatio = 2;

                    bufferConfig.ConfigureNewConnection(deviceInstance, jagaPennyDescriptor.NumChannels, jagaPennyDescriptor.SampleRate, oversampleRatio);

                    // Make sure all essential EphysRawData data variables are allocated. These persist after connections are closed (which clears device.activelyRecording).
                    ephysData.AllocateOneDevice(this);

                    // Reset Channel Manager display in case user switched head-stage
                    EventAggregatorPhys.daqManager.channelManager.RefreshGrids();

                    // Sized from bufferConfig.CurrentReadBufferRawSamples, so it must come after
                    // ConfigureNewConnection has set that value.
                    jagaPennyMetaBufferArray = new JagaPennyMetaBufferArray(bufferConfig.CurrentReadBufferRawSamples, jagaPennyDescriptor.NumChannels, jagaPennyDescriptor);

                    // Acquisition state is reset before ReadDataThreaded starts the thread that
                    // begins feeding transfers.
                    ResetAcquisition();
                    ReadDataThreaded();

                    OnConnectionStarted();

                    return true;
                }
                catch (Exception ex)
                {
                    Program.ModelessWarnings("Error while attempting to start JAGA device(s): " + ex.Message);
                    // Only exceptions reach this path; a false result from GetSingleHeader returns
                    // earlier without changing the connected status.
                    SetInputconnectedStatus(false);
                    return false;
                }
            }
        }

        /// <summary>
        /// Returns true once the descriptor is filled. The EEG version is recognised by packet size
        /// alone and needs no read. The other version needs a transfer in which a header is
        /// followed by a second header 4 bytes later, with at least 16 bytes from the match to the
        /// end of the data. The 5 second limit is measured with a Stopwatch, and the finally block
        /// closes the device on every return.
        /// </summary>
        private bool GetSingleHeader(bool suppressWarnings)
        {
            LibUsbDotNet.Main.ErrorCode error = LibUsbDotNet.Main.ErrorCode.None;
            LibUsbDotNet.UsbDevice usbDevice = null;
            int interfaceID = 0;
            try
            {
                // Determine packetsize & sample rate by matching "c8 fa" pattern.
                // If device power gets turned off while software running, Usbtransfers fail.
                // LibUsbDotNet really needs to establish global connection context and pass it around for proper top level USB open/close by
                // outermost program loop. We can't do that in BONSAI, so we do it in every connect/disconnect here.

                // Do the timeout ourselves as LibUsbDotNet does not work as advertised.
                Stopwatch timer = new Stopwatch();
                // The timer starts before GetReader, so the time spent opening the device counts
                // toward the 5 second limit.
                timer.Reset();
                timer.Start();

                LibUsbDotNet.UsbEndpointReader reader = GetReader(out usbDevice, out interfaceID, suppressWarnings);
                if (reader == null)
                {
                    return false; // User is informed about error details posted by FindPennyUSB().
                }

                if (Preferences.Get(Preferences.PreferenceBoolean.ActivateJagaPennyDebuggingMessages))
                {
                    Program.ModelessWarnings("DEBUG MESSAGE: Connected to JAGA Penny device (GetReader() succeeded).");
                }

                // A maximum packet size of 160 bytes selects the EEG version; StartIsochronous
                // compares against the same 160.
                jagaPennyDescriptor.IsEEG_version = reader.EndpointInfo.Descriptor.MaxPacketSize == 16 * 2 * 5; // Find out which version from the packet size
                if (jagaPennyDescriptor.IsEEG_version)
                { 
                    jagaPennyDescriptor.SampleRate = 1000d;
                    jagaPennyDescriptor.SamplesPerFrame = 1;
                    jagaPennyDescriptor.NumChannels = 16;
                    // Returning here still runs the finally block, so the device is closed.
                    return true;
                }

                int count = 0;
                LibUsbDotNet.Main.UsbTransferQueue qt = NewQueue(reader);
                LibUsbDotNet.Main.UsbTransferQueue.Handle result;
                int n;

                do
                {
                    // The limit is checked only at the top of each pass, so a Transfer call that
                    // blocks can run past 5 seconds.
                    if (timer.ElapsedMilliseconds > 5000)
                    {
                        Program.ModelessError("No header obtained from JAGA Penny device. Make sure battery is connected, and device is in range.\r\n");
                        qt.Free();
                        return false;
                    }

                    error = qt.Transfer(out result);
                    ++count;

                    // Here a zero-length transfer counts as a failure, while the streaming loop
                    // only logs it and continues.
                    if (error != LibUsbDotNet.Main.ErrorCode.None || result.Transferred == 0)
                    {
                        Program.ModelessError("No data obtained from JAGA Penny device. Make sure battery is connected, and device is in range.\r\n");
                        qt.Free();
                        return false;
                    }

                    // Hunt for header pattern
                    for (n = 0; n < result.Data.Length; ++n)
                    {
                        // The scan stops at the first match. If nothing matches, n ends equal to
                        // Length and the loop condition fetches another transfer without testing
                        // the second header. A match with n above Length - 16 is also rejected,
                        // e.g. n = 50 in a 64-byte transfer, so the reads at n + 10 to n + 12 stay
                        // inside the array.
                        if (JagaPennyMetaBufferArray.MatchHeader2(result.Data, n))
                            break;
                    }
                } while ((n == result.Data.Length) ||
                         !JagaPennyMetaBufferArray.MatchHeader2(result.Data, n + 4) || // 2 samples * 2 bytes: (0: C8 FA), (1: 23 F9)
                         (n > result.Data.Length - 16));

                // Setup header pattern found. Initialize descriptor values
                jagaPennyDescriptor.SampleRate = (result.Data[n + 11] << 8) + result.Data[n + 12]; // 16-bit value following the header pattern
                // The sample rate just read is big-endian, high byte at n + 11 and low byte at n +
                // 12, so 0x07 then 0xD0 gives 2000. The channel count on this path is fixed at 4.
                jagaPennyDescriptor.NumChannels = 4;
                // Integer division: a value of 32 at n + 10 gives 32 / 4 / 2 = 4 samples per
                // frame, and any value below 8 gives 0.
                jagaPennyDescriptor.SamplesPerFrame = result.Data[n + 10] / jagaPennyDescriptor.NumChannels / sizeof(ushort);
                // The queue is freed here on success, and before each early return inside the
                // loop.
                qt.Free();
            }
            catch (System.Exception ex)
            {
                // may throw name-not-found error on last USB device when there are many
                Program.ModelessWarnings("\r\n" + ((error != LibUsbDotNet.Main.ErrorCode.None) ? (error.ToString() + ":") : string.Empty) + ex.Message);
                // The message is prefixed with the last transfer error code when one was recorded.
                return false;
            }
            finally
            {
                try
                {
                    // This runs on every exit and also calls UsbDevice.Exit; its exceptions are
                    // swallowed so they cannot replace the result.
                    CloseDevice(ref usbDevice, interfaceID);
                    usbDevice = null;
                }
                catch
                {
                }
            }

            return true;
        }

        public static void AppendBoardInfo(ref DaqDict availableDevices, bool enabled)
        {
            var jagaEphysHead = new DeviceInfoJingaHiPenny(enabled);
            // The key is the same constant that DeviceIdentifier returns.
            availableDevices.Add(DAQ_JAGA_Penny.DeviceInfoJingaHiPenny.JAGA_PENNY_ID, jagaEphysHead);
        }

        /// <summary>
        /// Returns false to make StartIsochronous leave its loop (disconnect request, storage
        /// failure or exception) and true to keep reading. The parsing routine is chosen from the
        /// descriptor, not from the isEEG_Version argument.
        /// </summary>
        private bool ProcessOneTransfer(byte[] pennyTransfer, int transferred, bool isEEG_Version)
        {
            bool quit = false;
            if (transferred == 0)
            {
                return true; // Empty transfers must not raise the acquisition-error flag.
            }

            try
            {
                int bufferCount = 0;

                if (callbackState != null)
                {
                    // Entry time is stamped in virtual DAQ ticks before quitLock is taken.
                    callbackState[0].CallbackEntryVirtualTicks = MasterClock.GetVirtualDaqTicks(deviceInstance);
                }

                lock (quitLock)
                {
                    // On a disconnect request, quit makes the finally block stop acquisition and
                    // dispose tasks after quitLock has been released.
                    if (connectionState.FlagRequestDisconnectInput)
                    {
                        jagaPennyMetaBufferArray.StopAcquisition();
                        quit = true;
                        return false;
                    }
                    var theScript = EventAggregatorPhys.ScriptsRef[StartingBoxIndex];
                    if (theScript.RunEnvironment.binaryFileNative != null)
                    {
                        // Seconds since the Unix epoch as a double. Each record written is 8 bytes
                        // of timestamp followed by the whole pennyTransfer array, not just the
                        // transferred bytes.
                        TimeSpan t = DateTime.UtcNow - new DateTime(1970, 1, 1);

                        // Warning - this is called on LibUsb thread.
                        if ((theScript.RunEnvironment.binaryFileNative[0].allowDataWriting))
                        {
                            // Hacked on extra stamp.
                            theScript.RunEnvironment.binaryFileNative[0].WriteBinary(BitConverter.GetBytes(t.TotalSeconds));
                            theScript.RunEnvironment.binaryFileNative[0].WriteBinary(pennyTransfer);
                        }
                    }

                    if (jagaPennyDescriptor.IsEEG_version)
                    {
                        // The return value is the number of completed buffers; a negative value is
                        // handled below as a failure that stops acquisition.
                        bufferCount = jagaPennyMetaBufferArray.StoreSingleTransferEEG_version(pennyTransfer, StartingBoxIndex, this, bufferConfig.OversampleRatio, transferred);
                        watchDogTimer.ConfirmAlive = true;
                    }
                    else // New Firmware, 4 channels
                    {
                        // Process the transfer, appending to internal data buffers
                        bufferCount = jagaPennyMetaBufferArray.StoreSingleTransferNewPennyVersion(pennyTransfer,
                            StartingBoxIndex, this, bufferConfig.OversampleRatio,
                            jagaPennyDescriptor.SamplesPerFrame, transferred, out int header2pos);
                        // On this path the watchdog is fed only when a second header was found at
                        // a positive position.
                        if (header2pos > 0)
                        {
                            watchDogTimer.ConfirmAlive = true;
                        }
                    }

                    // Publish dropped samples count every 30 seconds.
                    if (jagaPennyMetaBufferArray.TotalRawSamplesAcquiredPerChannel - rawSampleClockAtLastInstantaneousTally >= (30 * bufferConfig.RawAcquisitionSampleRate))
                    {
                        // This runs once per 30 seconds of raw samples: at a raw rate of 2000 the
                        // threshold is 60000. The lost count is moved into slot 0 for
                        // GetDataLossRate and then reset. The tally clock is advanced by exactly
                        // 60000, not set to the current count, so the windows stay on 30 second
                        // boundaries.
                        totalCorrectedSamplesLostPreviousMinute[0] = jagaPennyMetaBufferArray.cumulativeSamplesLostInstantaneous;
                        jagaPennyMetaBufferArray.cumulativeSamplesLostInstantaneous = 0;
                        // we have to calculate the targets using the raw sample rate since the targets are raw sample rates
                        rawSampleClockAtLastInstantaneousTally += (long)(30.0 * bufferConfig.RawAcquisitionSampleRate);
                    }
                }

                // A negative buffer count disposes the tasks and returns false, which stops the
                // reading loop.
                if (bufferCount < 0)
                {
                    DisposeAnalogInputTasks();
                    return false;
                }

                Preferences.DiagnosticType diaginfo = (Preferences.DiagnosticType)Preferences.Get(Preferences.PreferenceInteger.DiagnosticType);

                if (callbackState != null) // this gets set null after App quit, but DAQ sometimes keeps buffering a bit.
                {
                    // Clock skew is adjusted only after the first buffer following a connect or
                    // restart; until then CPU_LagMilliseconds keeps its earlier value.
                    if (!connectionState.awaitingFirstBufferAfterConnecting)
                    {
                        CPU_LagMilliseconds = AdjustClockSkew(bufferConfig.OversampleRatio);
                        if (diaginfo == Preferences.DiagnosticType.CPU_lag)
                        {
                            ephysData.StoreDiagnosticBoard(deviceInstance, CPU_LagMilliseconds, false);
                        }
                    } //else, just keeps updating initial variable value (0)
                    CalculateClockSkewDiagnostics();
                }

                // No buffer completed in this transfer, so there is nothing to dispatch.
                if (bufferCount == 0)
                {
                    return true;
                }

                lock (callbackDistributeMetabufferLock)
                {
                    // Each completed buffer gets its own BeginInvoke on a thread-pool thread, and
                    // the order of buffers is kept by JAGA_BufferDone taking lockObject.
                    for (int i = 0; i < bufferCount; i++)
                    { // BG thread allows keeping BONSAI's gui thread away from GetData()andDemux()filter.
                        new JagaBufferHandler(JAGA_BufferDone).BeginInvoke(null, null);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                // The error is logged, acquisition is stopped and tasks are disposed.
                // MessageBox.Show then blocks this USB thread until the user dismisses it, after
                // which false ends the loop.
                Program.AppendDiagnosticLogTextTimestamp("JAGA error: " + ex.Message + ". Acquisition stopped.");
                if (jagaPennyMetaBufferArray != null)
                {
                    jagaPennyMetaBufferArray.StopAcquisition();
                }
                DisposeAnalogInputTasks();
                System.Windows.Forms.MessageBox.Show("Error: " + ex.Message + ". Acquisition from JAGA device has stopped.");
                return false;
            }
            finally
            {
                // quit is set only by the disconnect branch, so this repeats its StopAcquisition
                // and then disposes the tasks.
                if (quit)
                {
                    jagaPennyMetaBufferArray.StopAcquisition();
                    DisposeAnalogInputTasks();
                }
            }
        }

        private void ReadDataThreaded()
        {
            try
            {
                // The thread is not a background thread, so it keeps running until
                // StartIsochronous returns. If creating it throws, the exception is swallowed and
                // ConnectDAQ still reports success.
                new Thread(() => StartIsochronous()).Start();
            }
            catch
            {
            }
        }

        private LibUsbDotNet.Main.UsbTransferQueue NewQueue(LibUsbDotNet.UsbEndpointReader reader)
        {
            // Queue depth comes from the descriptor (64). The endpoint's maximum packet size is
            // used both as buffer size and as iso packet size, with a 100 ms timeout;
            // StartIsochronous later compares IsoPacketSize with 160.
            return new LibUsbDotNet.Main.UsbTransferQueue(reader, jagaPennyDescriptor.PENNY_MAX_OUTSTANDING_TRANSFER, (int)reader.EndpointInfo.Descriptor.MaxPacketSize, 100, (int)reader.EndpointInfo.Descriptor.MaxPacketSize);
        }

        /// <summary>
        /// Opens the Penny's USB receiver, claims its interface and returns its data endpoint, or
        /// null after a warning (only logged when suppressWarnings) when no receiver is found.
        /// </summary>
        private LibUsbDotNet.UsbEndpointReader GetReader(out LibUsbDotNet.UsbDevice usbDevice, out int interfaceID, bool suppressWarnings)
        {
            // Interface 0 is always the one claimed here and released again in CloseDevice.
            interfaceID = 0;
            usbDevice = LibUsbDotNet.UsbDevice.OpenUsbDevice(new LibUsbDotNet.Main.UsbDeviceFinder(PENNY_VENDOR_ID, PENNY_PRODUCT_ID));
            if (usbDevice == null)
            {
                string msg = "No JAGA Penny USB receiver found (or it is in use). Make sure it is plugged in and its driver is installed.";
                if (suppressWarnings)
                    Program.AppendDiagnosticLogTextTimestamp("Warning: " + msg);
                else
                    Program.ModelessWarnings(msg);
                return null;
            }
            // The interface is claimed only when the opened device exposes IUsbDevice; the same
            // test is made before releasing it.
            if (usbDevice is LibUsbDotNet.IUsbDevice wholeUsbDevice)
            {
                wholeUsbDevice.ClaimInterface(interfaceID);
            }
            // Data is read from endpoint 1.
            return usbDevice.OpenEndpointReader(LibUsbDotNet.Main.ReadEndpointID.Ep01);
        }

        /// <summary>
        /// Releases the interface, closes the device and clears the caller's reference through ref.
        /// UsbDevice.Exit is called even when the device was already null, and every exception is
        /// swallowed.
        /// </summary>
        private void CloseDevice(ref LibUsbDotNet.UsbDevice MyUsbDevice, int interfaceID)
        {
            try
            {
                if (MyUsbDevice != null)
                {
                    if (MyUsbDevice.IsOpen)
                    {
                        // Winusb appears to require this interface release
                        // to cleanly shutdown, and keep other device instances from failing when opening a new connection.
                        if (MyUsbDevice is LibUsbDotNet.IUsbDevice wholeUsbDevice)
                        {
                            // Release interface.
                            wholeUsbDevice.ReleaseInterface(interfaceID);
                        }
                        MyUsbDevice.Close();
                    }
                    MyUsbDevice = null;
                }
                // This also runs for each reconnect inside StartIsochronous, not only at final
                // shutdown.
                LibUsbDotNet.UsbDevice.Exit();
            }
            catch
            {
            }
        }

        /// <summary>
        /// The loop ends when ProcessOneTransfer returns false, when a failed transfer finds a
        /// disconnect request, when reopening the device fails, or when an exception is thrown. A
        /// disconnect during successful transfers is detected inside ProcessOneTransfer.
        /// </summary>
        private void StartIsochronous()
        {
            LibUsbDotNet.Main.ErrorCode error = LibUsbDotNet.Main.ErrorCode.None;
            LibUsbDotNet.UsbDevice usbDevice = null;
            LibUsbDotNet.Main.UsbTransferQueue qt = null;
            int interfaceID = 0;

            try
            {
                Stopwatch timer = new Stopwatch();
                timer.Reset();
                // hungCount counts consecutive failed transfers, and the timer measures time since
                // the first failure in the current run.
                int hungCount = 0;

                // A failure before any successful transfer throws at once, without retrying.
                bool first = true;
                LibUsbDotNet.UsbEndpointReader reader = GetReader(out usbDevice, out interfaceID, false);
                if (reader == null)
                {
                    return;
                }

                qt = NewQueue(reader);

                int count = 0;

                while (true)
                {
                    error = qt.Transfer(out LibUsbDotNet.Main.UsbTransferQueue.Handle result);
                    ++count;
                    if (error == LibUsbDotNet.Main.ErrorCode.None)
                    {
                        // A successful transfer ends any run of failures.
                        hungCount = 0;
                        timer.Stop();
                        first = false;
                    }
                    else
                    {
                        if (first)
                        {
                            // This is caught below, shown as a warning, and the finally block
                            // closes the device.
                            throw new System.Exception("No data arriving from JAGA Penny device. Is device powered up and within range?");
                        }

                        if (connectionState.FlagRequestDisconnectInput)
                        {
                            break;
                        }

                        if (hungCount == 0)
                        {
                            timer.Reset();
                            timer.Start();
                        }

                        ++hungCount;
                        // Example: if transfers keep failing and each reconnect attempt fails
                        // again, the exception is thrown once 5 seconds have passed since the
                        // first failure in the run.
                        if (timer.ElapsedMilliseconds > 5000)
                        {
                            throw new System.Exception("No data received from JAGA Penny device for over 5 seconds.\r\n");
                        }

                        // On each failed transfer the old queue is freed, and the device is closed and
                        // opened again with a new queue.
                        qt.Free();
                        qt = null;
                        CloseDevice(ref usbDevice, interfaceID);
                        // If reopening fails, qt is already null, so the finally block only closes
                        // the device and disposes tasks.
                        reader = GetReader(out usbDevice, out interfaceID, false);
                        if (reader == null)
                        {
                            return;
                        }

                        qt = NewQueue(reader);
                        Program.AppendDiagnosticLogTextTimestamp("Restarting Penny acquisition");

                        continue;
                    }

                    // Zero-length transfers are logged and never passed to ProcessOneTransfer.
                    if (result.Transferred == 0)
                    {
                        // transfer before hardware begins accessing the USB (until we see the magic header pattern)
                        Program.AppendDiagnosticLogTextTimestamp("empty transfer");
                    }
                    else
                    {
                        // The version flag is computed from an iso packet size of 160, the same
                        // size GetSingleHeader uses for the EEG version.
                        if (!ProcessOneTransfer(result.Data, result.Transferred, result.Context.IsoPacketSize == 160))
                        {
                            break;
                        }

                        // Zero out the buffer
                        for (int i = 0; i < result.Data.Length; i++)
                        {
                            // The array is cleared after processing so that bytes from this
                            // transfer do not remain in it.
                            result.Data[i] = 0;
                        }
                    }
                }

                // We have to free here, or the queue will go out of scope before the USB buffers all return, and hang the program.
                qt.Free();
                // Setting qt to null stops the finally block from freeing the queue a second time.
                qt = null;
            }
            catch (System.Exception ex)
            {
                // may throw name-not-found error on last USB device when there are many
                Program.ModelessWarnings("\r\n" + ((error != LibUsbDotNet.Main.ErrorCode.None) ? (error.ToString() + ":") : string.Empty) + ex.Message);
            }
            finally
            {
                try
                {
                    // qt is still set here only when an exception skipped the free after the loop.
                    if (qt != null)
                    {
                        qt.Free();
                    }
                }
                catch (System.Exception ex)
                {
                    Program.ModelessWarnings("Error \"" + ex.Message + "\" while freeing TransferQueue");
                }

                try
                {
                    CloseDevice(ref usbDevice, interfaceID);
                    usbDevice = null;
                    // Tasks are disposed on every exit from the reading thread.
                    DisposeAnalogInputTasks();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Returns samples per channel in the next completed buffer, or 0 when none is ready. For
        /// example, 400 values across 4 channels give 100. The timestamp and flag returned with the
        /// buffer are discarded.
        /// </summary>
        public override int GetData(int deviceSubunit)
        {
            // Dummy variables for the out arguments
            long timestamp;
            bool ignoreThis;

            latestBuffer = jagaPennyMetaBufferArray.GetBuffer(out timestamp, out ignoreThis);

            if (latestBuffer == null)
            {
                return 0;
            }

            return latestBuffer.Length / jagaPennyMetaBufferArray.numChannels;
        }

        /// <summary>
        /// Each raw count is scaled by the headstage voltage range divided by 65536, the span of a
        /// 16-bit value; with a range of 13.5 that is about 0.000206 per count.
        /// </summary>
        public override bool DemuxAndFilterData(int numRawSamples, ADBoard.ChannelRange destinationChannelList, long bufferStartTimeVirtualTicks)
        {
            return ephysData.DemuxAndFilterData(latestBuffer, 0, numRawSamples, deviceInstance,
                                                destinationChannelList, bufferStartTimeVirtualTicks, true,
                                                GetVoltageRangeAtHeadstageExcludingChannelSpecificGain(StartingBoxIndex) / 65536.0
                                                );
        }
                
        /// <summary>
        /// Reports the corrected sample count kept by the meta buffer array.
        /// </summary>
        public override long GetEstimatedHardwareSamplesSinceLastConnection(int deviceSubunit)
        {
            return jagaPennyMetaBufferArray.totalCorrectedSamplesAcquiredPerChannel;
        }

        /// <summary>
        /// When the next buffer is a restart buffer, the awaiting flag is set so that
        /// ProcessOneTransfer skips the skew adjustment. The offset passed on is the wireless delay
        /// in samples, made negative.
        /// </summary>
        private void JAGA_BufferDone() // has to block to keep data in proper order!
        {
            lock (lockObject)
            {
                if (jagaPennyMetaBufferArray.IsNextBufferRestartBuffer())
                {
                    connectionState.awaitingFirstBufferAfterConnecting = true;
                }

                BufferCallback(0, 0, -VirtualAcquisitionSampleRate * WIFI_DELAY_SECONDS);
            }
        }

        /// <summary>
        /// The empty lock only waits for any ProcessOneTransfer currently inside quitLock; it does
        /// not hold quitLock while the base class disposes.
        /// </summary>
        public override void DisposeAnalogInputTasks()
        {
            // provide stubbed lock so we can't dispose in the middle of USB transfer
            lock (quitLock) { }

            base.DisposeAnalogInputTasks();
        }
        
        /// <summary>
        /// Returns 0 when disconnected, for subunits above 0, or before the buffer array exists.
        /// The instantaneous rate is the loss from the last 30 second window over the samples
        /// expected in it: 120 lost at 2000 Hz gives 120 / 60000 = 0.002. It returns -1 when the
        /// stored count is negative or the rate is not positive. The cumulative rate comes from the
        /// meta buffer array.
        /// </summary>
        public override double GetDataLossRate(int deviceSubunit, bool instantaneous)
        {
            if (!connectionState.isInputConnected)
            {
                return 0;
            }

            if (deviceSubunit > 0)
            {
                // maintain ADBoard policy of reporting loss for any subunit that is in active use by recorder, but
                // unimplemented otherwise
                return 0;
            }

            if (jagaPennyMetaBufferArray == null)
            {
                return 0;
            }

            if (instantaneous)
            {
                if (totalCorrectedSamplesLostPreviousMinute[0] >= 0 && bufferConfig.RawAcquisitionSampleRate > 0)
                {
                    return (double)totalCorrectedSamplesLostPreviousMinute[0] / (bufferConfig.RawAcquisitionSampleRate * 30);
                }
                else
                {
                    return -1;
                }
            }

            return jagaPennyMetaBufferArray.GetDataLossRate(false);
        }

        #region subclasses
        public class DeviceInfoJingaHiPenny : ADBoardCollection.DeviceInfo
        {
            public const string JAGA_PENNY_ID = "JAGAPenny";
            
            public DeviceInfoJingaHiPenny(bool enabled)
                : base("JAGA Penny device",
                       "Mouse-sized wireless brain recording device from Jinga-Hi Inc",
                       "", enabled)
            {
                // Allows up to 16 analog input channels, the channel count of the EEG version.
                NumMaxAvailableAnalogInputChannels = 16;
                ExtraInfo = "Possible sample rate (per channel). Specific hardware may vary.\t: " + GuessSampleRate;
                AllowMultipleInstances = true;
                // Skew adjustment during callbacks follows the class constant, which is false.
                AdjustSkewDuringCallback = ADJUST_SKEW_DURING_CALLBACK;
            }

            public override string DeviceIdentifier
            {
                get
                {
                    return DeviceInfoJingaHiPenny.JAGA_PENNY_ID;
                }
            }

            /// <summary>
            /// Always allows automatic retry.
            /// </summary>
            public override bool AllowAutoRetry
            {
                get
                {
                    return true;
                }
            }

            /// <summary>
            /// This gain is what the DAQ_JAGA_Penny constructor multiplies by 0.0135 to set the
            /// voltage range.
            /// </summary>
            public override double DefaultPreampGain
            {
                get
                {
                    return 1000d;
                }
            }
        }
        #endregion
    }

    /// <summary>
    /// Holds plain mutable fields shared by the probe, buffer setup and parsing. SampleRate is 1000
    /// until GetSingleHeader overwrites it.
    /// </summary>
    class JagaPennyDescriptor
    {
        public int SamplesPerFrame;
        public bool IsEEG_version;
        public double SampleRate = 1000;
        public int NumChannels;
        /// <summary>
        /// Read by NewQueue as the transfer queue's maximum number of outstanding transfers.
        /// </summary>
        public int PENNY_MAX_OUTSTANDING_TRANSFER = 64;
        public int PENNY_BYTES_PER_SAMPLE = 2;
    }
}
