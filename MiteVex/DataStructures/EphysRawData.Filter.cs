using System;

namespace MiteVex.DataStructures {
    internal partial class EphysRawData {
        /// <summary>
        /// Copies one buffer into WaveformCopy of every mapped channel, in volts at the headstage, after the
        /// SpikeWaveNumSamples carried over from the previous buffer. An interleaved source is read at
        /// waveOffset + sample * span + (channel - ch.Min); a mono source (multiChannelSource false) feeds every channel
        /// and its index wraps modulo wave.Length. With an oversample ratio above 1 each raw sample gives that many
        /// virtual samples from a 4-tap windowed-sinc interpolator, which delays the data by 2 * ratio - 1 virtual samples.
        /// </summary>
        public void DemuxAndOversample(double[] wave, int waveOffset, int devInstance, ADBoard.ChannelRange ch, int nRawPerChan, long startTicks, bool multiChannelSource, double voltsPerUnit) {
            BufferConfig HSconfig = globalConfigRef.GetBoardFromAvailableBoardIndex(devInstance).bufferConfig;
            int ratio = HSconfig.OversampleRatio;
            int off = HSconfig.SpikeWaveNumSamples;
            int span = ch.GetSpan();
            InitInterpolator(devInstance, ch.Max, ratio);
            OversampleDelayVirtualSamples = ratio > 1 ? 2 * ratio - 1 : 0;
            double[] s = { 1, sinc025, sinc050, sinc075, 0, sinc125, sinc150, sinc175, 0 };  // kernel at 0, 0.25 ... 2 samples
            for (int c = ch.Min; c < ch.Max; c++) {
                ChannelRawData chan = GetChannel(devInstance, c, out _);
                if (chan == null) {
                    continue;
                }
                chan.BufferStartTimeInVirtualBoardTicks = startTicks;
                double[] dst = chan.WaveformCopy;
                for (int i = 0; i < nRawPerChan; i++) {
                    double x = voltsPerUnit * (multiChannelSource ? wave[waveOffset + i * span + c - ch.Min] : wave[(waveOffset + i) % wave.Length]);
                    if (ratio == 1) {
                        dst[off + i] = x;
                        continue;
                    }
                    // Virtual sample r lies q quarter samples after x2, between x2 and x1; x3 and x are the outer taps.
                    double x1 = prevLastSample[devInstance][c], x2 = prevLastSample2[devInstance][c], x3 = prevLastSample3[devInstance][c];
                    for (int r = 0; r < ratio; r++) {
                        int q = (r + 1) * 4 / ratio;
                        dst[off + i * ratio + r] = s[q] * x2 + s[4 - q] * x1 + s[4 + q] * x3 + s[8 - q] * x;
                    }
                    prevLastSample3[devInstance][c] = x2;
                    prevLastSample2[devInstance][c] = x1;
                    prevLastSample[devInstance][c] = x;
                }
            }
        }

        /// <summary>
        /// Filters the buffer that DemuxAndOversample left in WaveformCopy. The raw signal first loses its periodic
        /// (mains) noise when the station asks for it, then its software reference (a channel, or the station's average
        /// with -2); the spike band goes to Filtered and the LFP band to LfpFiltered, each through a 2nd-order Butterworth
        /// low cut and high cut as the channel enables them. The spike band feeds the plot buffers, the .plx staging
        /// buffers, RecentFilteredSamples and the auto threshold; the LFP band is averaged over LfpDecimationFactor
        /// samples into LfpPlotBuffer and blocks of LfpSize. Returns true when the plot buffers have just rolled over.
        /// </summary>
        public bool FilterData(int devInstance, ADBoard.ChannelRange ch, int nRawPerChan) {
            double timeStamp1 = MasterClock.MillisecondsSinceLaunch();
            ADBoard adb = globalConfigRef.GetBoardFromAvailableBoardIndex(devInstance);
            int n = nRawPerChan * adb.bufferConfig.OversampleRatio;
            int off = adb.bufferConfig.SpikeWaveNumSamples;
            double fs = adb.VirtualAcquisitionSampleRate;
            double period = adb.GetPeriodicBufferDurationInDaqSampleUnits();
            int decimation = adb.LfpDecimationFactor;
            bool usv = Preferences.Get(Preferences.PreferenceBoolean.USVmode);
            bool rolledOver = false;
            VirtualUnitInfo vui;

            for (int c = ch.Min; c < ch.Max; c++) {
                if (GetChannel(devInstance, c, out vui) != null) {
                    NumChannelsInAverage[vui.BoxIndex] = 0;
                }
            }
            // Clipping, periodic noise and the average reference, from the raw data of every channel.
            for (int c = ch.Min; c < ch.Max; c++) {
                ChannelRawData chan = GetChannel(devInstance, c, out vui);
                if (chan == null) {
                    continue;
                }
                double[] w = chan.WaveformCopy;
                double clipLimit = vui.VoltageRangeAtHeadstage / 2;
                chan.Clipped = false;
                for (int i = off; i < off + n; i++) {
                    chan.Clipped |= w[i] <= -clipLimit || w[i] >= clipLimit;
                }
                if (Preferences.SubtractPeriodic[vui.BoxIndex] && period >= 1) {
                    SubtractPeriodicNoise(chan, w, off, n, period);
                }
                ChannelRawData avg = ChanRawAverageReference[vui.BoxIndex];
                if (adb.UseSoftwareReference && vui.UseForAverageReference && !vui.Exclude && avg != null) {
                    if (NumChannelsInAverage[vui.BoxIndex]++ == 0) {
                        Array.Copy(w, off, avg.WaveformCopy, 0, n);
                    } else {
                        for (int i = 0; i < n; i++) {
                            avg.WaveformCopy[i] += w[off + i];
                        }
                    }
                }
            }

            for (int c = ch.Min; c < ch.Max; c++) {
                ChannelRawData chan = GetChannel(devInstance, c, out vui);
                if (chan == null) {
                    continue;
                }
                lock (this) {
                    int box = vui.BoxIndex;
                    long startTicks = chan.BufferStartTimeInVirtualBoardTicks;
                    // A hardware reference switch (ReportTransient) restarts the filters with the first buffer after it.
                    if (transientTimeLimit[box] != 0 && MasterClock.GetBoxTicksFromVirtualElapsedTicks(box, startTicks) >= transientTimeLimit[box]) {
                        ResetFilter(box);
                    }
                    double[] w = chan.WaveformCopy, f = chan.Filtered, lfp = chan.LfpFiltered;
                    GetSoftwareReference(adb, vui, vui.SoftwareReferenceVirtualChannelIndexSpike, off, out double[] refSpike, out int refSpikeOffset, out double refSpikeScale);
                    GetSoftwareReference(adb, vui, vui.SoftwareReferenceVirtualChannelIndexEEG, off, out double[] refLfp, out int refLfpOffset, out double refLfpScale);
                    for (int i = 0; i < n; i++) {
                        f[off + i] = w[off + i] - (refSpike == null ? 0 : refSpikeScale * refSpike[refSpikeOffset + i]);
                        lfp[off + i] = w[off + i] - (refLfp == null ? 0 : refLfpScale * refLfp[refLfpOffset + i]);
                    }
                    if (vui.UseLowCutFilter) Biquad(_zL, devInstance, c, true, vui.LowCutFreq, fs, f, off, n);
                    if (vui.UseHighCutFilter) Biquad(_zH, devInstance, c, false, vui.HighCutFreq, fs, f, off, n);
                    if (vui.UseLowCutFilterLfp) Biquad(_zLFP_L, devInstance, c, true, vui.LowCutFreqLfp, fs, lfp, off, n);
                    if (vui.UseHighCutFilterLfp) Biquad(_zLFP_H, devInstance, c, false, vui.HighCutFreqLfp, fs, lfp, off, n);

                    double th = vui.ThresholdVoltage;
                    double clipLimit = vui.VoltageRangeAtHeadstage / 2;
                    bool doLfp = decimation > 0 && chan.LfpPlotBuffer.MaxCapacity > 0;
                    for (int i = 0; i < n; i++) {
                        double y = f[off + i];
                        chan.SpikePlotBuffer.AddDouble(y);
                        chan.RecentFilteredSamples.Add(y);
                        chan.AutoThresholdCalculator.Add(y);

                        chan.PlotBufferTemporary[chan.PlotBufferIndex++] = y;
                        if (chan.PlotBufferIndex >= chan.PlotBufferTemporary.Length) {
                            Array.Copy(chan.PlotBufferTemporary, chan.PlotBufferStable, chan.PlotBufferStable.Length);
                            chan.PlotBufferIndex = 0;
                            chan.PlotBufferCount++;
                            chan.HaveNewUnplottedBuffer = true;
                            rolledOver = true;
                        }

                        // The .plx block is complete, and written by WriteDatafile, when its index is back at 0.
                        if (chan.PlxBufferIndex == 0) {
                            chan.PlxBufferStartTimeInBoardTicks = startTicks + i;
                            chan.PlxHitThreshold = false;
                        }
                        chan.PlxFilteredValues[chan.PlxBufferIndex] = y;
                        chan.PlxUnfilteredValues[chan.PlxBufferIndex] = w[off + i];
                        chan.PlxHitThreshold |= usv ? Math.Abs(y) > Math.Abs(th) : (th > 0 ? y > th : y < th);
                        if (++chan.PlxBufferIndex >= chan.PlxFilteredValues.Length) {
                            chan.PlxBufferIndex = 0;
                        }

                        if (!doLfp) {
                            continue;
                        }
                        if (chan.LfpDownsampleCount == 0 && chan.LfpBufferIndex == 0) {
                            chan.LfpBufferStartTimeInBoardTicks = startTicks + i;
                        }
                        chan.LfpCumSum += lfp[off + i];
                        chan.LfpCumSumClipped |= w[off + i] <= -clipLimit || w[off + i] >= clipLimit;
                        if (++chan.LfpDownsampleCount < decimation) {
                            continue;
                        }
                        double v = chan.LfpCumSum / decimation;
                        chan.LfpPlotBuffer.Add(new ChannelRawData.LfpSample(v, chan.LfpCumSumClipped));
                        chan.LfpDownSampledTmp[chan.LfpBufferIndex++] = v;
                        chan.LfpCumSum = 0;
                        chan.LfpCumSumClipped = false;
                        chan.LfpDownsampleCount = 0;
                        if (chan.LfpBufferIndex >= ChannelRawData.LfpSize) {
                            Array.Copy(chan.LfpDownSampledTmp, chan.LfpDownSampledStableValues, ChannelRawData.LfpSize);
                            chan.LfpBufferEndTimeInBoardTicks = startTicks + i;
                            chan.CachedLfpDownsampleFactor = decimation;
                            chan.LfpBufferIndex = 0;
                            chan.LfpBufferFilled = true;
                        }
                    }
                    chan.RecentFilteredSamplesTimestamp = startTicks + n;
                }
            }

            if (Preferences.Get(Preferences.PreferenceInteger.DiagnosticType) == (int)Preferences.DiagnosticType.FilterDuration) {
                StoreDiagnosticBoard(devInstance, MasterClock.MillisecondsSinceLaunch() - timeStamp1, false);
            }
            return rolledOver;
        }

        /// <summary>
        /// Moves the last SpikeWaveNumSamples of this buffer's Filtered and WaveformCopy to their front, so the next
        /// buffer's spike detection can look back across the boundary.
        /// </summary>
        public void CopyWraparound(int totalSamples, ADBoard.ChannelRange ch, int devInstance) {
            int off = globalConfigRef.GetBoardFromAvailableBoardIndex(devInstance).bufferConfig.SpikeWaveNumSamples;
            for (int c = ch.Min; c < ch.Max; c++) {
                ChannelRawData chan = GetChannel(devInstance, c, out _);
                if (chan == null) {
                    continue;
                }
                Array.Copy(chan.Filtered, totalSamples, chan.Filtered, 0, off);
                Array.Copy(chan.WaveformCopy, totalSamples, chan.WaveformCopy, 0, off);
            }
        }

        /// <summary>
        /// NI-DAQmx hands one waveform per channel in volts at the DAQ input; they are interleaved, divided by the
        /// station's preamp gain, and go through the same demux and filtering as the other devices.
        /// </summary>
        public bool DemuxAndFilterNIData(NationalInstruments.AnalogWaveform<double>[] d, int devInstance, ADBoard.ChannelRange ch, long ticks) {
            ADBoard adb = globalConfigRef.GetBoardFromAvailableBoardIndex(devInstance);
            if (adb == null || d == null || d.Length == 0) {
                return false;
            }
            int span = ch.GetSpan();
            int n = d[0].SampleCount;
            double[] wave = new double[n * span];
            for (int c = 0; c < span && c < d.Length; c++) {
                VirtualUnitInfo vui = globalConfigRef.VirtualFromPhysicalArray[devInstance, ch.Min + c];
                double gain = vui == null ? 0 : adb.GetPreampGain(vui.BoxIndex);
                double scale = gain > 0 ? 1.0 / gain : 1.0;
                for (int i = 0; i < n; i++) {
                    wave[i * span + c] = d[c].Samples[i].Value * scale;
                }
            }
            return DemuxAndFilterData(wave, 0, n, devInstance, ch, ticks, true, 1.0);
        }

        private ChannelRawData GetChannel(int devInstance, int physicalChannel, out VirtualUnitInfo vui) {
            vui = globalConfigRef.VirtualFromPhysicalArray[devInstance, physicalChannel];
            return vui == null ? null : this[vui.BoxIndex, vui.VirtualChannelIndex];
        }

        /// <summary>
        /// The software reference of a channel: another channel of the station (raw data at the same offset), or with
        /// ReferenceConstants.AVERAGE the station's average reference; null when the board references in hardware or
        /// the channel has no software reference.
        /// </summary>
        private void GetSoftwareReference(ADBoard adb, VirtualUnitInfo vui, int refIndex, int off, out double[] data, out int offset, out double scale) {
            data = null;
            offset = off;
            scale = 1;
            if (!adb.UseSoftwareReference || refIndex == vui.VirtualChannelIndex) {
                return;
            }
            if (refIndex == ReferenceConstants.AVERAGE && NumChannelsInAverage[vui.BoxIndex] > 0) {
                data = ChanRawAverageReference[vui.BoxIndex].WaveformCopy;
                offset = 0;
                scale = 1.0 / NumChannelsInAverage[vui.BoxIndex];
            } else if (refIndex >= 0 && this[vui.BoxIndex, refIndex] != null) {
                data = this[vui.BoxIndex, refIndex].WaveformCopy;
            }
        }

        /// <summary>
        /// Subtracts a running average of the signal over the mains period (PeriodicNoiseMilliseconds), kept in
        /// PeriodicNoiseBuffer at a fractional index; each period weighs 1 / PeriodicFilterMovingAverage once that many
        /// periods have been seen.
        /// </summary>
        private static void SubtractPeriodicNoise(ChannelRawData chan, double[] w, int off, int n, double period) {
            double[] noise = chan.PeriodicNoiseBuffer;
            int periodsAveraged = Math.Max(Preferences.PeriodicFilterMovingAverage, 1);
            for (int i = off; i < off + n; i++) {
                int k = (int)chan.PeriodicNoiseBufferIndex;
                if (k >= noise.Length) {
                    chan.PeriodicNoiseBufferIndex = k = 0;
                }
                double estimate = noise[k];
                noise[k] += (w[i] - estimate) / Math.Min(chan.LineNoisePeriodsAveraged + 1, periodsAveraged);
                w[i] -= estimate;
                if (++chan.PeriodicNoiseBufferIndex >= period) {
                    chan.PeriodicNoiseBufferIndex -= period;
                    chan.LineNoisePeriodsAveraged++;
                }
            }
        }

        /// <summary>
        /// One 2nd-order Butterworth section (bilinear transform, Q = 1/sqrt(2)), run in place on data[offset, offset + n)
        /// in direct form I; z[dev, chan, 0..3] keeps x[n-1], x[n-2], y[n-1], y[n-2] between buffers. A cleared state
        /// (ResetFilter) starts at the steady state of the first sample, so there is no step at the start. Cut-offs at or
        /// above 0.45 of the sample rate leave the data as it is.
        /// </summary>
        private static void Biquad(double[,,] z, int dev, int chan, bool highPass, double cutHz, double fs, double[] data, int offset, int n) {
            if (n <= 0 || cutHz >= 0.45 * fs) {
                return;
            }
            double w0 = 2 * Math.PI * cutHz / fs, cos = Math.Cos(w0), alpha = Math.Sin(w0) / Math.Sqrt(2), a0 = 1 + alpha;
            double b0 = (highPass ? 1 + cos : 1 - cos) / 2 / a0, b1 = (highPass ? -2 : 2) * b0, a1 = -2 * cos / a0, a2 = (1 - alpha) / a0;
            double x1 = z[dev, chan, 0], x2 = z[dev, chan, 1], y1 = z[dev, chan, 2], y2 = z[dev, chan, 3];
            if (x1 == 0 && x2 == 0 && y1 == 0 && y2 == 0) {
                x1 = x2 = data[offset];
                y1 = y2 = highPass ? 0 : x1;
            }
            for (int i = offset; i < offset + n; i++) {
                double x = data[i];
                double y = b0 * (x + x2) + b1 * x1 - a1 * y1 - a2 * y2;
                x2 = x1;
                x1 = x;
                y2 = y1;
                y1 = y;
                data[i] = y;
            }
            z[dev, chan, 0] = x1;
            z[dev, chan, 1] = x2;
            z[dev, chan, 2] = y1;
            z[dev, chan, 3] = y2;
        }
    }
}
