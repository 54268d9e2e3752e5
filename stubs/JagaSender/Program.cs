// Stands in for a JAGA16 WiFi device (Jinga-Hi): sends the UDP datagrams that MiteVex's DAQ_JAGA
// reads to 127.0.0.1, in real time. Datagram: 12-byte header of little-endian 16-bit words
// (format 0, channel count, mode word = 16 bits per sample, samples per second, elapsed seconds,
// sample within the second), then the samples, channels interleaved, 16-bit little-endian offset
// binary. Signal: a sine per channel, a little noise, occasional spike-like deflections.
// Usage: JagaSender [channels=16] [samplesPerSecond=14035] [firstPort=55000] [devices=1]
// A second device (an Echelon pair) sends to firstPort + 1.
using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.Threading;

namespace JagaSender
{
    internal static class Program
    {
        private const int HEADER_SIZE = 12;
        private const int SPIKE_ODDS = 1500; // one spike onset per 1500 samples per channel on average
        private const int SPIKE_LENGTH = 16;

        private static int Main(string[] args)
        {
            int channels = args.Length > 0 ? int.Parse(args[0]) : 16;
            int samplesPerSecond = args.Length > 1 ? int.Parse(args[1]) : 14035;
            int firstPort = args.Length > 2 ? int.Parse(args[2]) : 55000;
            int devices = args.Length > 3 ? int.Parse(args[3]) : 1;
            // Small channel counts are padded to a fixed packet, as DAQ_JAGA's table expects.
            int samplesPerPacket = channels < 8 ? 500 / channels : 688 / channels;
            if (channels < 1 || channels > 255 || samplesPerSecond < 1 || samplesPerSecond > 65535 || devices < 1 || devices > 2)
            {
                Console.Error.WriteLine("Usage: JagaSender [channels=16] [samplesPerSecond=14035] [firstPort=55000] [devices=1 or 2]");
                return 1;
            }

            Console.WriteLine("Sending " + devices + " JAGA16 stream(s) of " + channels + " channels at " + samplesPerSecond + " Hz, "
                + samplesPerPacket + " samples per packet, to 127.0.0.1:" + firstPort + (devices > 1 ? " and " + (firstPort + 1) : "") + ". Ctrl+C stops.");
            var client = new UdpClient();
            var packet = new byte[HEADER_SIZE + samplesPerPacket * channels * 2];
            var clock = Stopwatch.StartNew();
            for (long t = 0; ; t += samplesPerPacket)
            {
                long due = (t + samplesPerPacket) * 1000 / samplesPerSecond;
                long wait = due - clock.ElapsedMilliseconds;
                if (wait > 0)
                    Thread.Sleep((int)wait);
                for (int device = 0; device < devices; device++)
                {
                    PutUShort(packet, 0, 0);
                    PutUShort(packet, 2, channels);
                    PutUShort(packet, 4, 16);
                    PutUShort(packet, 6, samplesPerSecond);
                    PutUShort(packet, 8, (int)(t / samplesPerSecond));
                    PutUShort(packet, 10, (int)(t % samplesPerSecond));
                    int pos = HEADER_SIZE;
                    for (int s = 0; s < samplesPerPacket; s++)
                    {
                        for (int ch = 0; ch < channels; ch++, pos += 2)
                            PutUShort(packet, pos, 32768 + Signal(t + s, device * 32 + ch, samplesPerSecond));
                    }
                    client.Send(packet, packet.Length, "127.0.0.1", firstPort + device);
                }
            }
        }

        private static int Signal(long t, int channel, int samplesPerSecond)
        {
            double value = 300 * Math.Sin(2 * Math.PI * (4 + channel) * t / samplesPerSecond) + Hash(t, channel) % 81 - 40;
            for (int d = 0; d < SPIKE_LENGTH; d++)
            {
                if (Hash(t - d, channel + 64) % SPIKE_ODDS == 0)
                    value += d < SPIKE_LENGTH / 2 ? -1500 * Math.Sin(Math.PI * d * 2 / SPIKE_LENGTH) : 500 * Math.Sin(Math.PI * (d * 2 - SPIKE_LENGTH) / SPIKE_LENGTH);
            }
            return (int)value;
        }

        private static uint Hash(long t, int salt)
        {
            unchecked
            {
                uint h = (uint)t * 2654435761u ^ (uint)salt * 40503u;
                h ^= h >> 15;
                h *= 2246822519u;
                return h ^ (h >> 13);
            }
        }

        private static void PutUShort(byte[] buf, int index, int value)
        {
            buf[index] = (byte)value;
            buf[index + 1] = (byte)(value >> 8);
        }
    }
}
