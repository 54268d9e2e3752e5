namespace MiteVex
{
    /// <summary>
    /// Represents a histogram (frequency distribution over a range of possible values) where new items keep getting added to the set.
    /// </summary>
    internal class Histogram
    {
        /// <summary>
        /// Counts only items that fell inside a bin; values out of range are dropped and not
        /// counted.
        /// </summary>
        int numItems;
        readonly int[] histogramBins;
        readonly double minVoltageBin;
        readonly double voltageBinSize;
        readonly int numBins;

        public int NumItems
        {
            get { return numItems; }
        }

        public int NumBins
        {
            get { return numBins; }
        }

        public double BinSize
        {
            get { return voltageBinSize; }
        }

        /// <summary>
        /// Create a new histogram to track voltages (volts); the histogram will contain the specified number of bins covering the given voltage range. If a data point lies outside the
        /// specified voltage range, it will be discarded.
        /// </summary>
        public Histogram(double minBin, int _numBins, double binSize)
        {
            minVoltageBin = minBin;
            voltageBinSize = binSize;
            numBins = _numBins;
            histogramBins = new int[_numBins];
        }

        /// <summary>
        /// Bin size is derived from the range, e.g. 0 to 1 V over 100 bins gives 0.01 V per bin.
        /// </summary>
        public Histogram(double _minVoltageBin, double _maxVoltageBin, int _numBins)
        {
            minVoltageBin = _minVoltageBin;
            voltageBinSize = (_maxVoltageBin - _minVoltageBin) / _numBins;
            numBins = _numBins;
            histogramBins = new int[_numBins];
        }

        public void Clear()
        {
            numItems = 0;
            if (histogramBins == null || histogramBins.Length == 0)
                return;
            for (int i = 0; i < histogramBins.Length; i++)
                histogramBins[i] = 0;
        }

        public void Add(double item)
        {
            // The cast truncates toward zero, so values up to one bin below the minimum give -0.x
            // and still land in bin 0.
            int i = (int)((item - minVoltageBin) / voltageBinSize);
            if (i < 0 || i >= numBins)
                return;
            histogramBins[i]++;
            numItems++;
        }

        /// <summary>
        /// Returns the lower edge of the first bin where the running count reaches fraction *
        /// NumItems; fraction 0.5 gives roughly the median bin. With no items t is 0 and the first
        /// bin is returned.
        /// </summary>
        public double GetCumulativeBin(double fraction)
        {
            int t = (int)(numItems * fraction);
            int x = 0;
            for (int i = 0; i < numBins; i++)
            {
                x += histogramBins[i];
                if (x >= t)
                    return minVoltageBin + voltageBinSize * i;
            }
            // Reached only when the total never reaches t, which needs fraction above 1; returns
            // the upper edge of the range.
            return minVoltageBin + numBins * voltageBinSize;
        }
    }
}
