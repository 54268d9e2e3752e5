// Stand-in for the NI-DAQmx .NET driver (namespace NationalInstruments.DAQmx), which no registry
// here serves: a plain driver that is always installed and holds one device, "Dev1", an
// X-series-like board (32 analog inputs, 4 analog outputs, 48 digital lines). Tasks take
// channels on it and run on the wall clock; the readers in Readers.cs hand back generated signals.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace NationalInstruments.DAQmx
{
    public enum TaskAction { Verify, Abort, Unreserve }
    public enum AITerminalConfiguration { Rse }
    public enum AIVoltageUnits { Volts }
    public enum AOVoltageUnits { Volts }
    public enum ChannelLineGrouping { OneChannelForAllLines }
    public enum SampleClockActiveEdge { Rising }
    public enum SampleQuantityMode { FiniteSamples, ContinuousSamples }
    public enum ProductCategory { MSeriesDaq, XSeriesDaq }

    public class DaqException : Exception
    {
        public DaqException(string message, int error) : base(message)
        {
            Error = error;
        }

        public int Error { get; }
    }

    public sealed class DaqSystem
    {
        public static DaqSystem Local { get; } = new DaqSystem();

        public string[] Devices { get { return new[] { Device.Name }; } }

        public int DriverMajorVersion { get { return 21; } }

        public int DriverMinorVersion { get { return 8; } }

        public Device LoadDevice(string deviceName)
        {
            if (deviceName != Device.Name)
                throw new DaqException("Device \"" + deviceName + "\" is not present.", -1);
            return new Device();
        }
    }

    /// <summary>
    /// The one stand-in board. Digital lines are numbered port0 line0..31, then port1 and port2
    /// with 8 lines each ("Dev1/lineN" counts across ports). Lines keep the state last written to
    /// them; lines no output has driven read high.
    /// </summary>
    public class Device : IDisposable
    {
        internal const string Name = "Dev1";
        internal const int AICount = 32, AOCount = 4, LineCount = 48;
        static readonly int[] portStart = { 0, 32, 40, LineCount };
        static long lineStates = -1;
        static readonly object lineLock = new object();

        internal Device() { }

        public string DeviceID { get { return Name; } }
        public string ProductType { get { return "PCIe-6353"; } }
        public ProductCategory ProductCategory { get { return ProductCategory.XSeriesDaq; } }
        public double AIMaximumMultiChannelRate { get { return 1000000; } }
        public double[] AIVoltageRanges { get { return new[] { -0.1, 0.1, -0.2, 0.2, -0.5, 0.5, -1, 1, -2, 2, -5, 5, -10.0, 10 }; } }
        public string[] AIPhysicalChannels { get { return Names("ai", AICount); } }
        public string[] AOPhysicalChannels { get { return Names("ao", AOCount); } }

        public string[] DOLines
        {
            get
            {
                string[] names = new string[LineCount];
                for (int i = 0; i < LineCount; i++)
                {
                    int port = PortOf(i);
                    names[i] = Name + "/port" + port + "/line" + (i - portStart[port]);
                }
                return names;
            }
        }

        public void Dispose() { }

        static string[] Names(string kind, int count)
        {
            string[] names = new string[count];
            for (int i = 0; i < count; i++)
                names[i] = Name + "/" + kind + i;
            return names;
        }

        static int PortOf(int line)
        {
            int port = 0;
            while (line >= portStart[port + 1])
                port++;
            return port;
        }

        /// <summary>
        /// Numbers in a physical channel list such as "Dev1/ai3", "Dev1/line16:26" or
        /// "Dev1/port1/line0:7, Dev1/port2/line0:2"; kind is "ai", "ao" or "line".
        /// </summary>
        internal static List<int> Parse(string physicalChannels, string kind, int count)
        {
            List<int> result = new List<int>();
            foreach (string part in physicalChannels.Split(','))
            {
                string[] path = part.Trim().Split('/');
                int first = 0, limit = count, port = 0;
                bool ported = path.Length == 3 && kind == "line" && path[1].StartsWith("port")
                    && int.TryParse(path[1].Substring(4), out port) && port >= 0 && port < portStart.Length - 1;
                if (ported)
                {
                    first = portStart[port];
                    limit = portStart[port + 1] - first;
                }
                string[] range = path[path.Length - 1].StartsWith(kind) ? path[path.Length - 1].Substring(kind.Length).Split(':') : new string[0];
                if (path[0] != Name || path.Length != (ported ? 3 : 2) || range.Length < 1 || range.Length > 2
                    || !int.TryParse(range[0], out int a) || !int.TryParse(range[range.Length - 1], out int b)
                    || a < 0 || b < 0 || a >= limit || b >= limit)
                    throw new DaqException("Physical channel \"" + part.Trim() + "\" does not exist on this device.", -2);
                for (int i = a; ; i += Math.Sign(b - a))
                {
                    result.Add(first + i);
                    if (i == b)
                        break;
                }
            }
            return result;
        }

        /// <summary>
        /// A channel's port value: bit n is line (start of the channel's first port + n).
        /// </summary>
        internal static void WritePort(List<int> lines, int value)
        {
            int start = portStart[PortOf(lines[0])];
            lock (lineLock)
                foreach (int line in lines)
                    lineStates = ((value >> (line - start)) & 1) != 0 ? lineStates | (1L << line) : lineStates & ~(1L << line);
        }

        internal static int ReadPort(List<int> lines)
        {
            int start = portStart[PortOf(lines[0])], value = 0;
            lock (lineLock)
                foreach (int line in lines)
                    if ((lineStates & (1L << line)) != 0)
                        value |= 1 << (line - start);
            return value;
        }

        internal static void WriteLine(int line, bool high)
        {
            lock (lineLock)
                lineStates = high ? lineStates | (1L << line) : lineStates & ~(1L << line);
        }
    }

    public class AIChannel
    {
        internal int Index;

        public double Minimum { get; internal set; }
        public double Maximum { get; internal set; }
        public double Resolution { get { return 16; } }
    }

    public class AIChannelCollection
    {
        readonly List<AIChannel> channels = new List<AIChannel>();

        public int Count { get { return channels.Count; } }

        public AIChannel this[int index] { get { return channels[index]; } }

        /// <summary>
        /// Takes the smallest of the board's input ranges that holds minimum..maximum.
        /// </summary>
        public AIChannel CreateVoltageChannel(string physicalChannelName, string nameToAssignChannel,
            AITerminalConfiguration terminalConfiguration, double minimumValue, double maximumValue, AIVoltageUnits units)
        {
            // The channel name, terminal configuration and units are ignored here, whereas in
            // NI-DAQmx the name becomes the virtual channel's name and the terminal configuration
            // sets how the input is wired.
            double needed = Math.Max(Math.Abs(minimumValue), Math.Abs(maximumValue)) * (1 - 1e-9);
            double[] ranges = new Device().AIVoltageRanges;
            int r = 1;
            while (r < ranges.Length && ranges[r] < needed)
                r += 2;
            if (r >= ranges.Length)
                throw new DaqException("Requested input range " + minimumValue + " to " + maximumValue + " V exceeds the board's ranges.", -3);
            AIChannel last = null;
            foreach (int index in Device.Parse(physicalChannelName, "ai", Device.AICount))
                channels.Add(last = new AIChannel { Index = index, Minimum = ranges[r - 1], Maximum = ranges[r] });
            return last;
        }
    }

    public class AOChannelCollection
    {
        internal int Count;

        public void CreateVoltageChannel(string physicalChannelName, string nameToAssignChannel,
            double minimumValue, double maximumValue, AOVoltageUnits units)
        {
            // The channel name and units are ignored; only the number of parsed channels is kept.
            if (Math.Min(minimumValue, maximumValue) < -10 || Math.Max(minimumValue, maximumValue) > 10)
                throw new DaqException("Requested output range exceeds ±10 V.", -3);
            Count += Device.Parse(physicalChannelName, "ao", Device.AOCount).Count;
        }
    }

    /// <summary>
    /// DI or DO channels; each channel is the list of its lines.
    /// </summary>
    public class DigitalChannelCollection
    {
        internal readonly List<List<int>> Channels = new List<List<int>>();

        public void CreateChannel(string lines, string nameToAssignChannel, ChannelLineGrouping grouping)
        {
            // The name and grouping are ignored, and every call makes one channel of all its
            // lines, which NI-DAQmx does only for OneChannelForAllLines.
            Channels.Add(Device.Parse(lines, "line", Device.LineCount));
        }
    }

    public class Timing
    {
        internal bool Finite;
        internal long SamplesPerChannel;

        public double SampleClockRate { get; private set; }

        public void ConfigureSampleClock(string signalSource, double rate, SampleClockActiveEdge activeEdge,
            SampleQuantityMode sampleMode, int samplesPerChannel)
        {
            // The signal source and active edge are ignored and samples are counted from the wall
            // clock at this rate, whereas NI-DAQmx takes the clock from the named terminal on the
            // given edge.
            if (!(rate > 0))
                throw new DaqException("Sample clock rate must be positive.", -4);
            SampleClockRate = rate;
            Finite = sampleMode == SampleQuantityMode.FiniteSamples;
            SamplesPerChannel = samplesPerChannel;
        }
    }

    public class DaqStream
    {
        internal readonly Task Task;

        internal DaqStream(Task task)
        {
            Task = task;
        }

        public long TotalSamplesAcquiredPerChannel { get { return Task.SamplesElapsed; } }
    }

    /// <summary>
    /// Runs from Start until Stop on the wall clock; with a sample clock it counts samples at the
    /// configured rate, and a finite task is done once its samples are through.
    /// </summary>
    public class Task : IDisposable
    {
        readonly Stopwatch clock = new Stopwatch();
        bool disposed;
        internal int Runs;
        internal DigitalWaveform PendingWaveform;

        public Task()
        {
            Stream = new DaqStream(this);
        }

        public AIChannelCollection AIChannels { get; } = new AIChannelCollection();
        public AOChannelCollection AOChannels { get; } = new AOChannelCollection();
        public DigitalChannelCollection DIChannels { get; } = new DigitalChannelCollection();
        public DigitalChannelCollection DOChannels { get; } = new DigitalChannelCollection();
        public DaqStream Stream { get; }
        public Timing Timing { get; } = new Timing();

        internal bool IsRunning { get { return clock.IsRunning; } }

        internal long SamplesElapsed
        {
            get
            {
                long n = (long)(clock.Elapsed.TotalSeconds * Timing.SampleClockRate);
                return Timing.Finite ? Math.Min(n, Timing.SamplesPerChannel) : n;
            }
        }

        public bool IsDone { get { return !clock.IsRunning || (Timing.Finite && SamplesElapsed >= Timing.SamplesPerChannel); } }

        public void Control(TaskAction action)
        {
            CheckNotDisposed();
            if (action != TaskAction.Verify)
                Stop();
            else if (AIChannels.Count + AOChannels.Count + DIChannels.Channels.Count + DOChannels.Channels.Count == 0)
                throw new DaqException("Task contains no channels.", -5);
            else if (AIChannels.Count * Timing.SampleClockRate > new Device().AIMaximumMultiChannelRate)
                throw new DaqException("Sample clock rate exceeds the board's maximum for " + AIChannels.Count + " channels.", -6);
        }

        /// <summary>
        /// A digital waveform written before Start leaves its lines in its last sample's states.
        /// </summary>
        public void Start()
        {
            CheckNotDisposed();
            if (clock.IsRunning)
                return;
            Runs++;
            clock.Restart();
            DigitalWaveform w = PendingWaveform;
            if (w != null && w.Samples.Length > 0 && DOChannels.Channels.Count > 0)
                for (int j = 0; j < w.Samples[0].States.Length && j < DOChannels.Channels[0].Count; j++)
                    Device.WriteLine(DOChannels.Channels[0][j], w.Samples[w.Samples.Length - 1].States[j] == DigitalState.ForceUp);
        }

        public void Stop()
        {
            clock.Stop();
        }

        public void WaitUntilDone()
        {
            while (!IsDone)
                Thread.Sleep(1);
        }

        public void Dispose()
        {
            Stop();
            disposed = true;
        }

        internal void CheckNotDisposed()
        {
            if (disposed)
                throw new DaqException("The task has been disposed.", -7);
        }
    }
}
