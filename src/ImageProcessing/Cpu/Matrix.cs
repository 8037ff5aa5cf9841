using System;

namespace BraroTec.Peldarel.Imaging.ImageProcessing.Cpu
{
    /// <summary>
    /// A dense matrix of doubles, used for the normal equations of the background fits.
    /// </summary>
    public class Matrix
    {
        public double[,] mat;

        public Matrix(int rows, int cols)
        {
            mat = new double[rows, cols];
        }

        /// <summary>
        /// Solves this * X = rhs for X by Gaussian elimination with partial pivoting; this must be
        /// square and rhs must have as many rows. Neither matrix is changed.
        /// </summary>
        public Matrix SolveWith(Matrix rhs)
        {
            int n = mat.GetLength(0);
            int m = rhs.mat.GetLength(1);
            double[,] a = (double[,])mat.Clone();
            Matrix result = new Matrix(n, m);
            double[,] x = result.mat;
            Array.Copy(rhs.mat, x, n * m);

            for (int col = 0; col < n; col++)
            {
                // The row with the largest entry in this column becomes the pivot row.
                int pivot = col;
                for (int row = col + 1; row < n; row++)
                {
                    if (Math.Abs(a[row, col]) > Math.Abs(a[pivot, col]))
                    {
                        pivot = row;
                    }
                }
                if (a[pivot, col] == 0.0)
                {
                    throw new InvalidOperationException("Matrix is singular");
                }
                if (pivot != col)
                {
                    SwapRows(a, pivot, col);
                    SwapRows(x, pivot, col);
                }
                for (int row = col + 1; row < n; row++)
                {
                    double factor = a[row, col] / a[col, col];
                    for (int k = col; k < n; k++)
                    {
                        a[row, k] -= factor * a[col, k];
                    }
                    for (int k = 0; k < m; k++)
                    {
                        x[row, k] -= factor * x[col, k];
                    }
                }
            }

            for (int row = n - 1; row >= 0; row--)
            {
                for (int k = 0; k < m; k++)
                {
                    double sum = x[row, k];
                    for (int j = row + 1; j < n; j++)
                    {
                        sum -= a[row, j] * x[j, k];
                    }
                    x[row, k] = sum / a[row, row];
                }
            }
            return result;
        }

        private static void SwapRows(double[,] data, int row1, int row2)
        {
            for (int k = 0; k < data.GetLength(1); k++)
            {
                double tmp = data[row1, k];
                data[row1, k] = data[row2, k];
                data[row2, k] = tmp;
            }
        }
    }
}
