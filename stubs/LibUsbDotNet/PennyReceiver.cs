// Stands in for the JAGA Penny's USB receiver (a Nordic USB RF adapter, VID 1915 PID 007B) as
// LibUsbDotNet sees it: 4-channel firmware streaming 2000 samples per second per channel in
// real time. Each frame is a 16-byte header (C8 FA 23 F9 twice, frame counter, frame size in
// bytes, sample rate) and then 5 samples of the 4 channels, 16-bit big-endian offset binary.
// The signal is a sine per channel with a little noise and occasional spike-like deflections.
using System;
using System.Diagnostics;
using System.Threading;

namespace LibUsbDotNet
{
    internal class PennyReceiver : UsbDevice, IUsbDevice
    {
        public const int VENDOR_ID = 0x1915;
        public const int PRODUCT_ID = 0x007B;
        public const int SAMPLE_RATE = 2000;
        public const int NUM_CHANNELS = 4;
        public const int SAMPLES_PER_FRAME = 5;
        public const int HEADER_BYTES = 16;
        public const int FRAME_BYTES = HEADER_BYTES + SAMPLES_PER_FRAME * NUM_CHANNELS * 2;
        public const int FRAMES_PER_TRANSFER = 4;
        public const short MAX_PACKET_SIZE = FRAME_BYTES * FRAMES_PER_TRANSFER;
        private const int SPIKE_ODDS = 200; // one spike onset per 200 samples per channel on average
        private static readonly int[] SPIKE_SHAPE = { -1200, -2400, 900, 400 };
        private static readonly byte[] HEADER_PATTERN = { 0xC8, 0xFA, 0x23, 0xF9 };

        private static readonly object openLock = new object();
        private static PennyReceiver openInstance;
        // The receiver streams from the moment it is first looked at, listened to or not.
        private static readonly Stopwatch poweredOn = Stopwatch.StartNew();

        private static long FramesSent => (long)(poweredOn.Elapsed.TotalSeconds * SAMPLE_RATE / SAMPLES_PER_FRAME);

        public static UsbDevice Open(int vid, int pid)
        {
            lock (openLock)
            {
                if (vid != VENDOR_ID || pid != PRODUCT_ID || openInstance != null)
                    return null;
                openInstance = new PennyReceiver();
                return openInstance;
            }
        }

        public override bool Close()
        {
            lock (openLock)
            {
                if (openInstance == this)
                    openInstance = null;
            }
            return base.Close();
        }

        public bool ClaimInterface(int interfaceID) => interfaceID == 0;

        public bool ReleaseInterface(int interfaceID) => interfaceID == 0;

        /// <summary>
        /// Waits until the frames from nextFrame on have been sent and copies as many as the buffer
        /// holds (up to one transfer); returns the bytes written, or -1 on timeout. Frames the host
        /// left uncollected for longer than its outstanding transfers cover are lost.
        /// </summary>
        public int Read(byte[] buf, ref long nextFrame, int maxOutstanding, int timeoutMilliseconds)
        {
            int frames = Math.Min(FRAMES_PER_TRANSFER, buf.Length / FRAME_BYTES);
            if (nextFrame < 0 || FramesSent - nextFrame > (long)maxOutstanding * FRAMES_PER_TRANSFER)
                nextFrame = FramesSent;
            long due = nextFrame + frames;
            var waited = Stopwatch.StartNew();
            while (FramesSent < due)
            {
                if (waited.ElapsedMilliseconds > timeoutMilliseconds || !IsOpen)
                    return -1;
                double waitSeconds = due * (double)SAMPLES_PER_FRAME / SAMPLE_RATE - poweredOn.Elapsed.TotalSeconds;
                Thread.Sleep(Math.Max(1, (int)(waitSeconds * 1000)));
            }
            for (int f = 0; f < frames; f++)
                WriteFrame(buf, f * FRAME_BYTES, nextFrame + f);
            nextFrame = due;
            return frames * FRAME_BYTES;
        }

        private static void WriteFrame(byte[] buf, int offset, long frameIndex)
        {
            Array.Copy(HEADER_PATTERN, 0, buf, offset, 4);
            Array.Copy(HEADER_PATTERN, 0, buf, offset + 4, 4);
            PutBigEndian(buf, offset + 8, (int)(frameIndex & 0xFFFF));
            buf[offset + 10] = (byte)(FRAME_BYTES - HEADER_BYTES);
            PutBigEndian(buf, offset + 11, SAMPLE_RATE);
            buf[offset + 13] = buf[offset + 14] = buf[offset + 15] = 0;
            int pos = offset + HEADER_BYTES;
            for (int s = 0; s < SAMPLES_PER_FRAME; s++)
            {
                for (int ch = 0; ch < NUM_CHANNELS; ch++, pos += 2)
                    PutBigEndian(buf, pos, 32768 + Signal(frameIndex * SAMPLES_PER_FRAME + s, ch));
            }
        }

        private static int Signal(long t, int channel)
        {
            double value = 400 * Math.Sin(2 * Math.PI * (5 + 2 * channel) * t / SAMPLE_RATE) + Hash(t, channel) % 61 - 30;
            for (int d = 0; d < SPIKE_SHAPE.Length; d++)
            {
                if (Hash(t - d, channel + 16) % SPIKE_ODDS == 0)
                    value += SPIKE_SHAPE[d];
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

        private static void PutBigEndian(byte[] buf, int index, int value)
        {
            buf[index] = (byte)(value >> 8);
            buf[index + 1] = (byte)value;
        }
    }
}
