using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace ClassLibraryShared
{
    /// <summary>
    /// Opens one file for reading (binary or text) and one for writing. Data structures build their
    /// file formats on top of it; on its own it writes raw records (native JAGA .dat files).
    /// </summary>
    public class FileBase
    {
        protected BinaryReader br;
        protected StreamReader sr;
        protected BinaryWriter bw;

        /// <summary>
        /// Offset of the first data block, just after the headers.
        /// </summary>
        protected long dataStart;

        public string CurrentReadFilename;

        /// <summary>
        /// Bytes written so far; the writers add to it as they write.
        /// </summary>
        public long WriteFileSize;

        /// <summary>
        /// Data blocks are refused until the headers have been written (see SignalHeadersFinished).
        /// </summary>
        public bool allowDataWriting;

        private string currentWriteFilename;

        /// <summary>
        /// Which parts of a file are kept in memory when it is read.
        /// </summary>
        public class SelectiveLoadParameters
        {
            public bool MakeSpikeTimestampsAvailable = true;
            public bool MakeSpikeWaveformsAvailable = true;
            public bool MakeEventDataAvailable = true;
            public bool MakeContinuousDataAvailable = true;
        }

        /// <summary>
        /// Which parts of the data in memory are written when a file is saved again.
        /// </summary>
        public class SelectiveSaveParameters
        {
            public bool SaveSelectedTimeRangeOnly;
            public bool UseRelativeTimestampsForSelectedTimeRange;
            public bool SkipUnselectedItems;
            public bool UseSecondsInsteadOfTicks;
            public bool SkipInvalid;
            public bool SkipUnsorted;
            public bool SaveWaveforms = true;
        }

        protected bool OpenForReading(string filename, bool asText = false)
        {
            try
            {
                FileStream stream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                if (asText)
                    sr = new StreamReader(stream);
                else
                    br = new BinaryReader(stream);
                CurrentReadFilename = filename;
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error \"" + ex.Message + "\" while opening file \"" + filename + "\" for reading.");
                return false;
            }
        }

        /// <summary>
        /// Creates the file. With autoGenerateUniqueFilename, an existing file is never overwritten:
        /// "_" is added to the name until it is unused.
        /// </summary>
        public bool OpenForWriting(string filename, bool immediatelyAllowDataWriting, bool autoGenerateUniqueFilename)
        {
            CloseForWriting();
            if (autoGenerateUniqueFilename)
            {
                string name = Path.Combine(Path.GetDirectoryName(filename), Path.GetFileNameWithoutExtension(filename));
                while (File.Exists(filename))
                {
                    name += "_";
                    filename = name + Path.GetExtension(filename);
                }
            }

            try
            {
                bw = new BinaryWriter(new FileStream(filename, FileMode.Create, FileAccess.ReadWrite, FileShare.Read), Encoding.UTF8);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error \"" + ex.Message + "\" while opening file \"" + filename + "\" for writing.");
                bw = null;
                return false;
            }

            currentWriteFilename = filename;
            WriteFileSize = 0;
            allowDataWriting = immediatelyAllowDataWriting;
            return true;
        }

        public bool IsOpenForWriting()
        {
            return bw != null;
        }

        public void SignalHeadersFinished()
        {
            allowDataWriting = true;
        }

        public void CloseForWriting()
        {
            lock (this)
            {
                allowDataWriting = false;
                if (bw == null)
                    return;
                bw.Close();
                bw = null;
            }
        }

        /// <summary>
        /// Closes and removes the file being written.
        /// </summary>
        public void Delete()
        {
            CloseForWriting();
            if (currentWriteFilename != null && File.Exists(currentWriteFilename))
                File.Delete(currentWriteFilename);
            currentWriteFilename = null;
        }

        public void Flush()
        {
            lock (this)
                bw?.Flush();
        }

        /// <summary>
        /// Appends raw bytes. Receive threads call this, so writes are serialized.
        /// </summary>
        public void WriteBinary(byte[] data)
        {
            lock (this)
            {
                if (bw == null || !allowDataWriting)
                    return;
                bw.Write(data);
                WriteFileSize += data.Length;
            }
        }

        public virtual void CloseFile()
        {
            br?.Close();
            br = null;
            sr?.Close();
            sr = null;
            CurrentReadFilename = null;
        }

        public virtual bool ReadDisplayAllHeaders(ListBox availableChannels, RichTextBox rtbHeaderText, string filename, SelectiveLoadParameters selectiveLoad)
        {
            return false;
        }

        /// <summary>
        /// Reads a fixed-width text field and returns the text up to the first NUL.
        /// </summary>
        protected static string ReadString(BinaryReader reader, int nBytes)
        {
            byte[] bytes = reader.ReadBytes(nBytes);
            if (bytes.Length < nBytes)
                throw new EndOfStreamException();
            int end = Array.IndexOf(bytes, (byte)0);
            return Encoding.UTF8.GetString(bytes, 0, end < 0 ? bytes.Length : end);
        }
    }
}
