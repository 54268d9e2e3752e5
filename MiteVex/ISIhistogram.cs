namespace MiteVex
{
    /// <summary>
    /// Histogram of the intervals between successive spikes of one unit.
    /// </summary>
    public class ISIhistogram
    {
        private readonly int[] bins;
        private double previousTimestampMilliseconds = double.NaN;

        public int NumBins { get; }
        public double MaxBinMilliseconds { get; }

        /// <summary>
        /// Intervals counted in the bins.
        /// </summary>
        public int TotalElements { get; private set; }
        public int MaxElementsInBin { get; private set; }

        public ISIhistogram(int numBins, double maxBinMilliseconds)
        {
            NumBins = numBins;
            MaxBinMilliseconds = maxBinMilliseconds;
            bins = new int[numBins];
        }

        public int this[int bin] => bins[bin];

        public void Clear()
        {
            System.Array.Clear(bins, 0, bins.Length);
            TotalElements = 0;
            MaxElementsInBin = 0;
            previousTimestampMilliseconds = double.NaN;
        }

        /// <summary>
        /// Bins the interval since the previous timestamp; intervals from MaxBinMilliseconds up
        /// fall outside the histogram.
        /// </summary>
        public void AddTimestampMilliseconds(double t)
        {
            double previous = previousTimestampMilliseconds;
            previousTimestampMilliseconds = t;
            if (!double.IsNaN(previous))
                AddInterval(t - previous);
        }

        public void AddInterval(double milliseconds)
        {
            if (milliseconds < 0 || milliseconds >= MaxBinMilliseconds)
                return;
            int bin = (int)(milliseconds * NumBins / MaxBinMilliseconds);
            TotalElements++;
            if (++bins[bin] > MaxElementsInBin)
                MaxElementsInBin = bins[bin];
        }
    }
}
