// Stand-in for the readers and writers of NI-DAQmx .NET (namespace NationalInstruments.DAQmx),
// which no registry here serves. The analog reader hands back generated signals (a slow sine,
// noise and occasional spike-shaped deflections on each channel) once their samples' time has
// passed on the task's clock; the analog writer takes its samples at the task's rate; the digital
// ones write and read the stand-in board's line states.
using System;
using System.Threading;

namespace NationalInstruments.DAQmx
{
    public class AnalogMultiChannelReader
    {
        const double SpikeMilliseconds = 1.5, SpikesPerSecond = 4, SpikeVolts = 0.15, SineVolts = 0.03, NoiseVolts = 0.01;
        readonly Task task;
        readonly Random random = new Random(1);
        long readPosition;
        long[] spikeStart;

        public AnalogMultiChannelReader(DaqStream stream)
        {
            task = stream.Task;
        }

        /// <summary>
        /// When true, callbacks run through the SynchronizationContext of the thread that began
        /// the read (if it has one); otherwise on the stand-in's worker thread.
        /// </summary>
        public bool SynchronizeCallbacks { get; set; }

        public IAsyncResult BeginReadWaveform(int samplesPerChannel, AsyncCallback callback, object state)
        {
            return BeginMemoryOptimizedReadWaveform(samplesPerChannel, callback, state, null);
        }

        /// <summary>
        /// As BeginReadWaveform, filling data again when it fits the task's channels.
        /// </summary>
        public IAsyncResult BeginMemoryOptimizedReadWaveform(int samplesPerChannel, AsyncCallback callback, object state,
            AnalogWaveform<double>[] data)
        {
            task.CheckNotDisposed();
            if (task.AIChannels.Count == 0 || task.Timing.SampleClockRate <= 0)
                throw new DaqException("The task has no analog input channels or no sample clock.", -8);
            if (!task.IsRunning)
                task.Start();
            long first = readPosition;
            readPosition += samplesPerChannel;
            return DaqAsyncResult.Run(task, readPosition, state, callback, SynchronizeCallbacks,
                () => Generate(data, first, samplesPerChannel));
        }

        public AnalogWaveform<double>[] EndReadWaveform(IAsyncResult asyncResult)
        {
            return (AnalogWaveform<double>[])((DaqAsyncResult)asyncResult).End();
        }

        AnalogWaveform<double>[] Generate(AnalogWaveform<double>[] data, long first, int n)
        {
            int channels = task.AIChannels.Count;
            double rate = task.Timing.SampleClockRate;
            int spikeSamples = (int)(SpikeMilliseconds * rate / 1000);
            if (data == null || data.Length != channels)
                data = new AnalogWaveform<double>[channels];
            if (spikeStart == null)
            {
                spikeStart = new long[channels];
                for (int c = 0; c < channels; c++)
                    spikeStart[c] = long.MinValue / 2;
            }
            for (int c = 0; c < channels; c++)
            {
                AIChannel ch = task.AIChannels[c];
                if (data[c] == null)
                    data[c] = new AnalogWaveform<double>(n);
                data[c].SampleCount = n;
                double hz = 4 + 0.5 * ch.Index;
                for (int i = 0; i < n; i++)
                {
                    long k = first + i;
                    if (k - spikeStart[c] >= spikeSamples && random.NextDouble() < SpikesPerSecond / rate)
                        spikeStart[c] = k;
                    double v = SineVolts * Math.Sin(2 * Math.PI * hz * k / rate) + NoiseVolts * (2 * random.NextDouble() - 1);
                    double ms = (k - spikeStart[c]) * 1000 / rate;
                    if (ms < SpikeMilliseconds)
                        v += SpikeVolts * (0.35 * Math.Exp(-Math.Pow((ms - 0.7) / 0.25, 2)) - Math.Exp(-Math.Pow((ms - 0.3) / 0.12, 2)));
                    data[c].Samples[i].Value = Math.Max(ch.Minimum, Math.Min(ch.Maximum, v));
                }
            }
            return data;
        }
    }

    public class AnalogMultiChannelWriter
    {
        readonly Task task;
        long writePosition;

        public AnalogMultiChannelWriter(DaqStream stream)
        {
            task = stream.Task;
        }

        public bool SynchronizeCallbacks { get; set; }

        /// <summary>
        /// Takes the samples; the callback comes once the task's clock has passed them.
        /// </summary>
        public IAsyncResult BeginWriteWaveform(bool autoStart, AnalogWaveform<double>[] waveforms, AsyncCallback callback, object state)
        {
            task.CheckNotDisposed();
            if (waveforms.Length != task.AOChannels.Count || task.Timing.SampleClockRate <= 0)
                throw new DaqException("The data's channel count does not match the task's output channels, or the task has no sample clock.", -9);
            if (autoStart && !task.IsRunning)
                task.Start();
            // The sample values are never used, and only the first waveform's count moves the
            // write position; NI-DAQmx outputs each waveform's samples as voltages on its channel.
            writePosition += waveforms[0].SampleCount;
            return DaqAsyncResult.Run(task, writePosition, state, callback, SynchronizeCallbacks, () => null);
        }
    }

    public class DigitalSingleChannelWriter
    {
        readonly Task task;

        public DigitalSingleChannelWriter(DaqStream stream)
        {
            task = stream.Task;
        }

        public void WriteSingleSamplePort(bool autoStart, int value)
        {
            task.CheckNotDisposed();
            if (task.DOChannels.Channels.Count == 0)
                throw new DaqException("The task has no digital output channel.", -10);
            if (autoStart)
                task.Start();
            Device.WritePort(task.DOChannels.Channels[0], value);
        }

        public void WriteWaveform(bool autoStart, DigitalWaveform waveform)
        {
            task.CheckNotDisposed();
            // Only the last sample's line states reach the lines, and only when Start runs,
            // whereas NI-DAQmx plays out every sample in turn at the sample clock.
            task.PendingWaveform = waveform;
            if (autoStart)
                task.Start();
        }
    }

    public class DigitalMultiChannelReader
    {
        readonly Task task;

        public DigitalMultiChannelReader(DaqStream stream)
        {
            task = stream.Task;
        }

        /// <summary>
        /// One port value per channel of the task.
        /// </summary>
        public int[] ReadSingleSamplePortInt32()
        {
            task.CheckNotDisposed();
            if (!task.IsRunning)
                task.Start();
            int[] values = new int[task.DIChannels.Channels.Count];
            for (int i = 0; i < values.Length; i++)
                values[i] = Device.ReadPort(task.DIChannels.Channels[i]);
            return values;
        }
    }

    /// <summary>
    /// A read or write that completes on its own worker thread once the task's clock reaches
    /// endSample. If the task stops first it ends with an error and no callback.
    /// </summary>
    sealed class DaqAsyncResult : IAsyncResult
    {
        readonly ManualResetEvent done = new ManualResetEvent(false);
        object result;
        Exception error;

        DaqAsyncResult(object state)
        {
            AsyncState = state;
        }

        public object AsyncState { get; }
        public WaitHandle AsyncWaitHandle { get { return done; } }
        public bool CompletedSynchronously { get { return false; } }
        public bool IsCompleted { get; private set; }

        internal static DaqAsyncResult Run(Task task, long endSample, object state, AsyncCallback callback, bool synchronize, Func<object> work)
        {
            DaqAsyncResult ar = new DaqAsyncResult(state);
            SynchronizationContext context = synchronize ? SynchronizationContext.Current : null;
            int run = task.Runs;
            new Thread(() =>
            {
                long missing;
                while ((missing = endSample - task.SamplesElapsed) > 0)
                {
                    if (task.IsDone || task.Runs != run)
                    {
                        ar.Complete(null, new DaqException("The task stopped before the requested samples were through.", -11));
                        return;
                    }
                    Thread.Sleep((int)Math.Max(1, Math.Min(50, missing * 1000 / task.Timing.SampleClockRate)));
                }
                try { ar.Complete(work(), null); }
                catch (Exception e) { ar.Complete(null, e); }
                if (callback == null)
                    return;
                if (context != null)
                    context.Post(_ => callback(ar), null);
                else
                    callback(ar);
            }) { IsBackground = true, Name = "DAQmx stand-in" }.Start();
            return ar;
        }

        void Complete(object value, Exception e)
        {
            result = value;
            error = e;
            IsCompleted = true;
            done.Set();
        }

        internal object End()
        {
            done.WaitOne();
            if (error != null)
                throw error;
            return result;
        }
    }
}
