using System;
using System.Linq;
using ClassLibraryShared;

namespace MiteVex.DataStructures
{
    /// <summary>
    /// Class that will be referenced by all ADBoard instances.
    /// If Box 1 is directly connected and Box 2 is over a modem, both will use the same BufferConfig instance.
    /// </summary>
    class BufferConfig
    {
        /// <summary>
        /// One sample block of about 1 ms, or about 10 ms on NI USB devices, counted after
        /// oversampling.
        /// </summary>
        public int AntidromicBufferSamples;

        public double OutputSampleRate;

        public enum RequestLargeBufferFlag { None, Smallest, Medium, Standard };
        private RequestLargeBufferFlag requestLargeBufferFlag = RequestLargeBufferFlag.None;

        private readonly ADBoardCollection.DeviceInfo devInfo;

        public double RawAcquisitionSampleRate;
        public int CurrentReadBufferVirtualSamples;
        public int BufferNumSamples;
        public int SpikeWaveNumSamples;
        public int PreSpikeSamples;
        public int CurrentConnectionHardwareChannelCount;

        public void ChooseBufferSize(RequestLargeBufferFlag bufSize)
        {
            requestLargeBufferFlag = bufSize;
        }

        public void UpdateBufferSize()
        {
            // The request is applied once and then cleared to None, so calling this again does
            // nothing until the next ChooseBufferSize.
            switch (requestLargeBufferFlag)
            {
                case RequestLargeBufferFlag.Smallest:
                    CurrentReadBufferVirtualSamples = AntidromicBufferSamples;
                    break;
                case RequestLargeBufferFlag.Medium:
                    CurrentReadBufferVirtualSamples = AntidromicBufferSamples * 5;
                    break;
                case RequestLargeBufferFlag.Standard:
                    CurrentReadBufferVirtualSamples = BufferNumSamples;
                    break;
            }
            requestLargeBufferFlag = RequestLargeBufferFlag.None;
        }


        /// <summary>
        /// Represents an "oversample ratio," which is value like "4" to represent that we are silently oversampling the input, and
        /// then discarding 3 of the 4 samples, that we acquire.
        /// </summary>
        /// <remarks>This was the original "abstraction" for this concept, until we discovered that DAQmx didn't work, so we temporarily
        /// did a hack to multiple by 2 in the first version of 3.3.4: see <see cref="RawAcquisitionSampleRate"/>. Starting with 3.3.5, we
        /// now have a permanent abstraction with this variable. But, the underlying code is very, very, very messy for that multiplication-by-
        /// 2, still, because of how the requested sample rate mushrooms into multiple, computed, confusingly overloaded sample-rates.
        /// (Please see also our comment there, and throughout this area of code.)
        /// </remarks>
        public int OversampleRatio = 1;

        public BufferConfig(ADBoardCollection.DeviceInfo _devInfo)
        {
            devInfo = _devInfo;
            // Starts from a guessed rate, so the buffer sizes are nonzero before any connection is
            // configured.
            ConfigureAcquisitionSampleRate(devInfo.GuessSampleRate);
        }

        /// <summary>
        /// Gets samples that are in raw units, which may be in terms of hardware channel and not "virtual channel count" (which includes oversampling).
        /// </summary>
        public int CurrentReadBufferRawSamples { get { return CurrentReadBufferVirtualSamples / OversampleRatio; } }

        public void ConfigureNewConnection(int deviceID, int channels, double rawSingleChannelSampleRate,int _overSampleRatio=0)
        {
            // A ratio of zero or less keeps the current OversampleRatio.
            if ( _overSampleRatio > 0)
                OversampleRatio = _overSampleRatio;
            // The rate must be configured first, because ConfigureActiveChannels does not use
            // buffer sizes but the callers expect both to be updated.
            ConfigureAcquisitionSampleRate(rawSingleChannelSampleRate);
            ConfigureActiveChannels(deviceID, channels);
        }
        public void ConfigureAcquisitionSampleRate(double rawSingleChannelSampleRate)
        {
            RawAcquisitionSampleRate = rawSingleChannelSampleRate;
            double rawSampleRateIncludingChannelCount = this.RawAcquisitionSampleRate * OversampleRatio;
            // For USB devices, using samples per next less than 10 would mean the existence of incomplete data packets, which
            // 'should' cause errors, but didn't seem to cause them on Vista/7 on my system with USB devices. Win8 may not be
            // capable of hiding the effect because of different system call behavior.
            double intervalScaling = 1.0;
            if (devInfo.IsNiDAQ() && !devInfo.IsNiDAQ_Placeholder()
              && ((DAQ_NI.DeviceInfoNI)devInfo).IsUsb)
                intervalScaling *= 10;

            // Example: 30 kHz with ratio 1 gives 30 samples per millisecond, or 300 on NI USB
            // devices.
            AntidromicBufferSamples = (int)((rawSampleRateIncludingChannelCount * intervalScaling) / 1000.0);
            if (AntidromicBufferSamples < 5)
                AntidromicBufferSamples = 5;
            // Round up AntidromicBufferSamples to multiples of the oversampleRatio.
            AntidromicBufferSamples = (int)Math.Ceiling((double)AntidromicBufferSamples / OversampleRatio) * OversampleRatio;


            // The interval is recomputed in ms from the rounded block size. BufferNumSamples is
            // then a whole number of blocks spanning about BUFFER_MILLISECONDS.
            intervalScaling = AntidromicBufferSamples * 1000.0 / rawSampleRateIncludingChannelCount;

            BufferNumSamples = AntidromicBufferSamples * (int)(Constants.BUFFER_MILLISECONDS / intervalScaling);
            // Rates below 5000 get a buffer twice as long.
            if (rawSampleRateIncludingChannelCount < 5000) BufferNumSamples *= 2;

            // Safe guard: ensure this class returns a nonzero buffer size for other classes
            if (BufferNumSamples == 0)
              BufferNumSamples = AntidromicBufferSamples;

            CurrentReadBufferVirtualSamples = BufferNumSamples;

            // Spike windows convert microseconds to samples at the oversampled rate, with a floor
            // of 2 samples. For example, 1000 µs at 30 kHz gives 30.
            SpikeWaveNumSamples = Math.Max((int)(Preferences.Get(Preferences.PreferenceInteger.DurationSpikeMicroseconds) /* microsec */ * rawSampleRateIncludingChannelCount / 1000000 /* microsec per sec */), 2);
            PreSpikeSamples = Math.Max((int)(Preferences.Get(Preferences.PreferenceInteger.DurationPreSpikeMicroseconds) /* microsec */ * rawSampleRateIncludingChannelCount / 1000000 /* microsec per sec */), 2);

        }

        public void ConfigureActiveChannels(int deviceInstance, int channelCount)
        {
            int previousChannelCount = CurrentConnectionHardwareChannelCount;
            CurrentConnectionHardwareChannelCount = channelCount;
            // On the first connection the count is zero, so the loop starts at the new count.
            // Channels below it keep their current exclusion.
            if (previousChannelCount == 0) // first user add
                previousChannelCount = channelCount; // need this -OR Application.Exiting == true- in order to initialize Excluded for box 2

            // In case acquiring less than maximum, we need to update the ExcludeChannel configuration for the new channels that were added or removed.
            int maxPossibleChannelCount = EventAggregatorPhys.daqManager.ChannelConfig.VirtualFromPhysicalArray.GetLength(1);

            // Walks every possible physical slot from the lower of the old and new counts upward. Slots at or beyond the
            // new count are excluded, and those below it are included.
            for (int physIndex = Math.Min(previousChannelCount, channelCount); physIndex < maxPossibleChannelCount; physIndex++) // there are parts of code that rely on weird physical index mappings
            {
                VirtualUnitInfo virtChan = EventAggregatorPhys.daqManager.ChannelConfig.GetVirtualFromPhysical(deviceInstance, physIndex);
                if (virtChan == null)
                    continue;

                if (physIndex >= channelCount)
                    virtChan.Exclude = true;
                else
                    virtChan.Exclude = false;
            }
        } // ConfigureActiveChannels()
    } // BufferConfig
}
