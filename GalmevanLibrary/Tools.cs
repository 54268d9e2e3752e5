using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using NAudio.Wave;

namespace GalmevanLibrary
{
    /// <summary>
    /// The maker's helper library: the members this program calls, written portably.
    /// </summary>
    public static class Tools
    {
        /// <summary>
        /// Bytes of memory the program can still take: available RAM plus free swap where the
        /// system reports them (/proc/meminfo), otherwise the free address space of the process.
        /// </summary>
        public static ulong GetAvailableVirtualMemory()
        {
            const string meminfo = "/proc/meminfo";
            if (File.Exists(meminfo))
            {
                ulong kB = 0;
                foreach (string line in File.ReadAllLines(meminfo))
                {
                    string[] parts = line.Split(new[] { ' ', ':' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length >= 2 && (parts[0] == "MemAvailable" || parts[0] == "SwapFree"))
                        kB += ulong.Parse(parts[1]);
                }
                return kB * 1024;
            }
            ulong addressSpace = Environment.Is64BitProcess ? 1UL << 47 : 1UL << 31;
            return addressSpace - (ulong)Process.GetCurrentProcess().VirtualMemorySize64;
        }

        private static readonly ConditionalWeakTable<TreeNode, object> nodesWithoutCheckBox = new ConditionalWeakTable<TreeNode, object>();
        private static readonly ConditionalWeakTable<TreeView, object> treesWatched = new ConditionalWeakTable<TreeView, object>();

        /// <summary>
        /// Takes the check box of a node out of the user's hands: clicks no longer change it.
        /// </summary>
        public static void HideCheckBox(TreeView tree, TreeNode node)
        {
            nodesWithoutCheckBox.GetValue(node, n => tree);
            if (treesWatched.TryGetValue(tree, out _))
                return;
            treesWatched.Add(tree, tree);
            tree.BeforeCheck += (sender, e) => e.Cancel = e.Action != TreeViewAction.Unknown && nodesWithoutCheckBox.TryGetValue(e.Node, out _);
        }

        /// <summary>
        /// Windows versions in release order; anything else (e.g. Linux) is Unknown.
        /// </summary>
        public enum OperatingSystem { Unknown, Windows7, Windows8, Windows10 }

        public static OperatingSystem GetOS()
        {
            Version v = Environment.OSVersion.Version;
            if (Environment.OSVersion.Platform != PlatformID.Win32NT || v.Major < 6 || (v.Major == 6 && v.Minor < 1))
                return OperatingSystem.Unknown;
            if (v.Major == 6 && v.Minor == 1)
                return OperatingSystem.Windows7;
            return v.Major == 6 ? OperatingSystem.Windows8 : OperatingSystem.Windows10;
        }

        public static int GetNumberCpuCores() => Environment.ProcessorCount;

        /// <summary>
        /// The path as the file system spells it (each part matched without regard to case).
        /// </summary>
        public static string GetProperFilePathCapitalization(string path)
        {
            string full = Path.GetFullPath(path);
            string proper = Path.GetPathRoot(full);
            foreach (string part in full.Substring(proper.Length).Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
            {
                if (part.Length == 0)
                    continue;
                string exact = Path.Combine(proper, part);
                if (!File.Exists(exact) && !Directory.Exists(exact) && Directory.Exists(proper))
                    foreach (string entry in Directory.GetFileSystemEntries(proper))
                        if (string.Equals(Path.GetFileName(entry), part, StringComparison.OrdinalIgnoreCase))
                            exact = entry;
                proper = exact;
            }
            return proper;
        }

        /// <summary>
        /// Reads a WAV file as samples of -volume..volume; a mono file gives the same samples on
        /// both sides. False if the file can't be read.
        /// </summary>
        public static bool openWav(string filename, out int sampleRate, out double[] left, out double[] right, double volume)
        {
            sampleRate = 0;
            left = right = null;
            try
            {
                using (var reader = new WaveFileReader(filename))
                {
                    int channels = reader.WaveFormat.Channels;
                    var l = new System.Collections.Generic.List<double>();
                    var r = new System.Collections.Generic.List<double>();
                    float[] frame;
                    while ((frame = reader.ReadNextSampleFrame()) != null)
                    {
                        l.Add(frame[0] * volume);
                        r.Add(frame[channels > 1 ? 1 : 0] * volume);
                    }
                    sampleRate = reader.WaveFormat.SampleRate;
                    left = l.ToArray();
                    right = r.ToArray();
                    return left.Length > 0;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static WaveOut speakers;

        /// <summary>
        /// Plays 16-bit samples (given as doubles) on the sound card, over and over when loop is set;
        /// done(isError) follows the end of playback. False if there is no sound output.
        /// </summary>
        public static bool PlayBufferToSpeakers(double[] samples, int sampleRate, bool loop, Action<bool> done)
        {
            StopWave();
            try
            {
                speakers = new WaveOut();
                speakers.Init(new SampleLoop(samples, sampleRate, loop));
                speakers.PlaybackStopped += (sender, e) => done?.Invoke(e.Exception != null);
                speakers.Play();
                return true;
            }
            catch (Exception)
            {
                speakers = null;
                return false;
            }
        }

        public static void StopWave()
        {
            WaveOut w = speakers;
            speakers = null;
            if (w == null)
                return;
            w.Stop();
            w.Dispose();
        }

        private class SampleLoop : WaveProvider16
        {
            private readonly double[] samples;
            private readonly bool loop;
            private int position;

            public SampleLoop(double[] samples, int sampleRate, bool loop) : base(sampleRate, 1)
            {
                this.samples = samples;
                this.loop = loop;
            }

            public override int Read(short[] buffer, int offset, int sampleCount)
            {
                int n = 0;
                for (; n < sampleCount && (loop || position < samples.Length); n++, position = (position + 1) % samples.Length)
                    buffer[offset + n] = (short)Math.Max(short.MinValue, Math.Min(short.MaxValue, samples[position]));
                return n;
            }
        }

        /// <summary>
        /// A message box above every other window.
        /// </summary>
        public static DialogResult MessageBoxTopMost(string text, string caption = "", MessageBoxButtons buttons = MessageBoxButtons.OK)
        {
            using (var owner = new Form { TopMost = true })
                return MessageBox.Show(owner, text, caption, buttons);
        }

        /// <summary>
        /// A notice that does not stop the program; it closes by itself after timeoutMilliseconds
        /// (0: when the user closes it). Shown on the thread of the first open window.
        /// </summary>
        public static void ModelessMessageBox(string text, int timeoutMilliseconds = 0, string caption = "")
        {
            Form main = Application.OpenForms.Count > 0 ? Application.OpenForms[0] : null;
            if (main != null && main.InvokeRequired)
            {
                main.BeginInvoke((MethodInvoker)(() => ModelessMessageBox(text, timeoutMilliseconds, caption)));
                return;
            }

            var notice = new Form
            {
                Text = caption,
                TopMost = true,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterScreen,
                Padding = new Padding(12),
            };
            var label = new Label { Text = text, AutoSize = true, MaximumSize = new Size(500, 0), Dock = DockStyle.Top };
            var ok = new Button { Text = "OK", Dock = DockStyle.Bottom, DialogResult = DialogResult.OK };
            ok.Click += (sender, e) => notice.Close();
            notice.Controls.Add(label);
            notice.Controls.Add(ok);
            if (timeoutMilliseconds > 0)
            {
                var timer = new Timer { Interval = timeoutMilliseconds };
                timer.Tick += (sender, e) => notice.Close();
                notice.FormClosed += (sender, e) => timer.Dispose();
                timer.Start();
            }
            notice.Show();
        }

        public static void ScrollToBottom(RichTextBox box)
        {
            if (box.InvokeRequired)
            {
                box.BeginInvoke((MethodInvoker)(() => ScrollToBottom(box)));
                return;
            }
            box.SelectionStart = box.TextLength;
            box.ScrollToCaret();
        }
    }
}
