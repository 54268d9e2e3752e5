/*
 * Tracks a running mean and standard deviation of a sample stream and turns them into a threshold
 * of mean plus k standard deviations. It averages exactly over the first 1000 samples and decays
 * exponentially after that.
 */
using System;


namespace MiteVex
{
    class AutoThresholdCalculator
    {
        double decayFactor = 0.999;
        double runningAverage;
        double runningAverageDeviationSquared;
        int numItems;

        double oneMinusDecayFactor;
        double decayFactorSquared;


        public AutoThresholdCalculator(double decayFactor)
        {
            this.decayFactor = decayFactor; Reset();
        }

        /// <summary>
        /// Also recomputes the two decay-derived factors that Add uses.
        /// </summary>
        public void Reset()
        {
            numItems = 0; runningAverage = 0.0; runningAverageDeviationSquared = 0.0;
            oneMinusDecayFactor = 1.0 - decayFactor;
            decayFactorSquared = decayFactor * decayFactor;
        }

        /// <summary>
        /// Each of the first 1000 items gets weight 1/n: after 0 then 2, the mean is 1 and the
        /// squared deviation 0.5. The deviation is measured from the already-updated mean.
        /// </summary>
        public void Add(double item)
        {
            numItems++;
            if (numItems <= 1000)
            {
                double oldWeight = (double)(numItems - 1) / (double)numItems;
                double itemWeight = 1.0 / (double)numItems;
                runningAverage = runningAverage * oldWeight + item * itemWeight;
                double diff = item - runningAverage;
                double diffSquared = diff * diff;
                runningAverageDeviationSquared =
                    runningAverageDeviationSquared * oldWeight + diffSquared * itemWeight;
            }
            else
            {
                // Later items get weight 1 - decayFactor, while the squared deviation decays by
                // decayFactor squared.
                runningAverage = runningAverage * decayFactor
                    + item * oneMinusDecayFactor;
                double diff = item - runningAverage;
                double diffSquared = diff * diff;
                runningAverageDeviationSquared =
                    runningAverageDeviationSquared * decayFactorSquared
                    + diffSquared * (1.0 - decayFactorSquared);
            }
        }
        public double StandardDeviation
        {
            get { return Math.Sqrt(runningAverageDeviationSquared); }
        }

        public double GetThreshold(double numStandardDeviations)
        {
            return runningAverage + numStandardDeviations * StandardDeviation;
        }
    }


}
