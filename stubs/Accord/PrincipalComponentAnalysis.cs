// Stand-in for Accord.NET's PrincipalComponentAnalysis (Accord.Statistics), which no registry
// here serves: the members this program calls, computed with MathNet.Numerics.
using MathNet.Numerics.LinearAlgebra;

namespace Accord.Statistics.Analysis
{
    public class PrincipalComponentAnalysis
    {
        private readonly double[,] data;

        /// <summary>
        /// p×p; column k is the unit eigenvector of the covariance of the centred rows for the k-th
        /// largest eigenvalue.
        /// </summary>
        public double[,] ComponentMatrix { get; private set; }

        /// <summary>
        /// Eigenvalues of the covariance, largest first.
        /// </summary>
        public double[] Eigenvalues { get; private set; }

        /// <param name="data">One observation per row.</param>
        public PrincipalComponentAnalysis(double[,] data)
        {
            this.data = data;
        }

        public void Compute()
        {
            Matrix<double> x = Centered(data);
            Matrix<double> covariance = x.TransposeThisAndMultiply(x) / (x.RowCount - 1);
            var evd = covariance.Evd(Symmetricity.Symmetric);
            int p = covariance.RowCount;
            // Eigenvalues come in ascending order: reverse them.
            ComponentMatrix = new double[p, p];
            Eigenvalues = new double[p];
            for (int k = 0; k < p; k++)
            {
                int source = p - 1 - k;
                Eigenvalues[k] = evd.EigenValues[source].Real;
                for (int j = 0; j < p; j++)
                    ComponentMatrix[j, k] = evd.EigenVectors[j, source];
            }
        }

        internal static Matrix<double> Centered(double[,] data)
        {
            Matrix<double> x = Matrix<double>.Build.DenseOfArray(data);
            for (int j = 0; j < x.ColumnCount; j++)
            {
                double mean = x.Column(j).Sum() / x.RowCount;
                for (int i = 0; i < x.RowCount; i++)
                    x[i, j] -= mean;
            }
            return x;
        }
    }
}
