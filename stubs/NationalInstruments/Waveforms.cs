// Stand-in for the waveform types of NI-DAQmx .NET (namespace NationalInstruments), which no
// registry here serves: analog waveforms of settable samples, digital waveforms of line states.
using System.Collections.Generic;

namespace NationalInstruments
{
    public enum DigitalState { ForceDown, ForceUp }

    /// <summary>
    /// One channel's samples; the stand-in readers fill it and the writers take it.
    /// </summary>
    public class AnalogWaveform<T>
    {
        public AnalogWaveform(int sampleCount)
        {
            SampleCount = sampleCount;
        }

        public AnalogWaveformSampleCollection<T> Samples { get; } = new AnalogWaveformSampleCollection<T>();

        /// <summary>
        /// Setting it grows or shrinks Samples; kept samples stay as they are.
        /// </summary>
        public int SampleCount
        {
            get { return Samples.Items.Count; }
            set
            {
                List<AnalogWaveformSample<T>> items = Samples.Items;
                if (value < items.Count)
                    items.RemoveRange(value, items.Count - value);
                while (items.Count < value)
                    items.Add(new AnalogWaveformSample<T>());
            }
        }
    }

    public class AnalogWaveformSampleCollection<T>
    {
        internal readonly List<AnalogWaveformSample<T>> Items = new List<AnalogWaveformSample<T>>();

        public int Count { get { return Items.Count; } }

        public AnalogWaveformSample<T> this[int index] { get { return Items[index]; } }
    }

    public class AnalogWaveformSample<T>
    {
        public T Value { get; set; }
    }

    /// <summary>
    /// samples × signals line states, all ForceDown at first.
    /// </summary>
    public class DigitalWaveform
    {
        public DigitalWaveform(int sampleCount, int signalCount)
        {
            Samples = new DigitalWaveformSample[sampleCount];
            for (int i = 0; i < sampleCount; i++)
                Samples[i] = new DigitalWaveformSample { States = new DigitalState[signalCount] };
        }

        public DigitalWaveformSample[] Samples { get; }
    }

    public class DigitalWaveformSample
    {
        public DigitalState[] States { get; internal set; }
    }
}
