namespace ClassLibraryShared
{
    /// <summary>
    /// Sorting settings of a single channel during acquisition.
    /// </summary>
    public class SortInformationChannel : SortInformationGeneric
    {
        /// <summary>
        /// The two time cursors, in samples after the threshold crossing (negative: before it).
        /// </summary>
        public int[] TimeCursor = new int[2];

        /// <summary>
        /// Moves any cursor outside the spike waveform back onto its nearest end; returns false if
        /// one had to be moved.
        /// </summary>
        public bool CheckCursorBounds(int preSpikeSamples, int spikeWaveNumSamples)
        {
            bool inBounds = true;
            for (int i = 0; i < TimeCursor.Length; i++)
            {
                if (TimeCursor[i] < -preSpikeSamples)
                {
                    TimeCursor[i] = -preSpikeSamples;
                    inBounds = false;
                }
                else if (TimeCursor[i] > spikeWaveNumSamples - preSpikeSamples - 1)
                {
                    TimeCursor[i] = spikeWaveNumSamples - preSpikeSamples - 1;
                    inBounds = false;
                }
            }
            return inBounds;
        }
    }
}
