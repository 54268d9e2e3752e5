// Stand-in for Accord.NET's IndependentComponentAnalysis (Accord.Statistics), which no registry
// here serves: symmetric FastICA (log-cosh contrast) on the whitened data, with MathNet.Numerics.
using System;
using MathNet.Numerics.LinearAlgebra;

namespace Accord.Statistics.Analysis
{
    public class IndependentComponentAnalysis
    {
        private const int MAX_ITERATIONS = 200;
        private const double TOLERANCE = 1e-6;

        private readonly double[,] data;

        /// <summary>
        /// p×p; row k, applied to an observation, gives independent component k.
        /// </summary>
        public double[,] DemixingMatrix { get; private set; }

        /// <param name="data">One observation per row.</param>
        public IndependentComponentAnalysis(double[,] data)
        {
            this.data = data;
        }

        public void Compute()
        {
            Matrix<double> x = PrincipalComponentAnalysis.Centered(data);
            int n = x.RowCount, p = x.ColumnCount;

            // Whitening: K = D^-1/2 E'; directions without variance are kept with a tiny floor.
            var evd = (x.TransposeThisAndMultiply(x) / (n - 1)).Evd(Symmetricity.Symmetric);
            double largest = 0;
            for (int k = 0; k < p; k++)
                largest = Math.Max(largest, evd.EigenValues[k].Real);
            Vector<double> scale = Vector<double>.Build.Dense(p, k => 1 / Math.Sqrt(Math.Max(evd.EigenValues[k].Real, largest * 1e-12 + 1e-300)));
            Matrix<double> whitening = Matrix<double>.Build.DiagonalOfDiagonalVector(scale) * evd.EigenVectors.Transpose();
            Matrix<double> z = whitening * x.Transpose();   // p×n

            Matrix<double> w = Orthonormalize(Matrix<double>.Build.DenseIdentity(p));
            for (int iteration = 0; iteration < MAX_ITERATIONS; iteration++)
            {
                Matrix<double> wz = w * z;
                Matrix<double> g = wz.Map(Math.Tanh);
                Vector<double> gPrimeMean = Vector<double>.Build.Dense(p, i => wz.Row(i).Map(v => 1 - Math.Tanh(v) * Math.Tanh(v)).Sum() / n);
                Matrix<double> next = Orthonormalize(g * z.Transpose() / n - Matrix<double>.Build.DiagonalOfDiagonalVector(gPrimeMean) * w);

                double change = 0;
                for (int i = 0; i < p; i++)
                    change = Math.Max(change, Math.Abs(Math.Abs(next.Row(i).DotProduct(w.Row(i))) - 1));
                w = next;
                if (change < TOLERANCE)
                    break;
            }

            DemixingMatrix = (w * whitening).ToArray();
        }

        /// <summary>
        /// (W W')^-1/2 W, which keeps the rows uncorrelated.
        /// </summary>
        private static Matrix<double> Orthonormalize(Matrix<double> w)
        {
            var evd = (w * w.Transpose()).Evd(Symmetricity.Symmetric);
            Vector<double> inverseRoot = Vector<double>.Build.Dense(w.RowCount, k => 1 / Math.Sqrt(Math.Max(evd.EigenValues[k].Real, 1e-300)));
            return evd.EigenVectors * Matrix<double>.Build.DiagonalOfDiagonalVector(inverseRoot) * evd.EigenVectors.Transpose() * w;
        }
    }
}
