/*
 * Fits a smooth background surface to an 8- or 16-bit grayscale image by linear least squares, as
 * either a plane or a paraboloid in the pixel coordinates, and can divide the image by it in
 * place. GenerateMatrix_33 or GenerateMatrix_66 builds the normal-equation matrix from pixel
 * coordinates alone. An Accumulate helper sums each pixel value times each basis term, and
 * Normalize scales that column exactly as the matrix was scaled. Matrix.SolveWith then yields the
 * coefficients, which an Evaluate helper renders into a new clamped image of the same format.
 * FlatFieldCorrection maps image/background so that a pixel equal to its background lands near
 * half of full scale.
 */
using System;

using System.Drawing;

using BraroTec.Peldarel.Imaging.Art;


namespace BraroTec.Peldarel.Imaging.ImageProcessing.Cpu
{
    /// <summary>
    /// Background estimation by least squares fitting of a plane or a paraboloid, and flat field correction
    /// </summary>
    public static class BackgroundCorrection
    {
        /// <summary>
        /// Builds the normal equations matrix for the paraboloid a*x^2 + b*y^2 + c*xy + d*x + e*y + f
        /// </summary>
        /// <param name="image"></param>
        /// <param name="M"></param>
        private static void GenerateMatrix_66(ArtImage image, ref Matrix M)
        {
            // Fresh zeroed storage, so the sums below start from 0 on every call. The basis order
            // is x², y², xy, x, y, 1, and entry [i, j] becomes the sum over all pixels of basis i
            // times basis j; only the upper triangle is summed in the loop.
            M.mat = new double[6, 6];
            for (int x = 0; x < image.Width; x++)
            {
                // Powers of x are computed once per column and reused for every y, and the casts
                // to double keep x*x and the higher powers from int overflow on large images.
                double x2 = (double)x * x;
                double x3 = x2 * x;
                double x4 = x3 * x;
                for (int y = 0; y < image.Height; y++)
                {
                    double y2 = (double)y * y;
                    double y3 = y2 * y;
                    double y4 = y3 * y;

                    M.mat[0, 0] += x4;
                    // Entries [0,1] (x²·y²) and [2,2] (xy·xy) are the same sum, accumulated
                    // separately.
                    M.mat[0, 1] += x2 * y2;
                    M.mat[0, 2] += x3 * y;
                    M.mat[0, 3] += x3;
                    M.mat[0, 4] += x2 * y;
                    M.mat[0, 5] += x2;
                    M.mat[1, 1] += y4;
                    M.mat[1, 2] += y3 * x;
                    M.mat[1, 3] += y2 * x;
                    M.mat[1, 4] += y3;
                    M.mat[1, 5] += y2;
                    M.mat[2, 2] += x2 * y2;
                    M.mat[2, 3] += x2 * y;
                    M.mat[2, 4] += y2 * x;
                    M.mat[2, 5] += (double)x * y;
                    M.mat[3, 3] += x2;
                    M.mat[3, 4] += (double)x * y;
                    M.mat[3, 5] += x;
                    M.mat[4, 4] += y2;
                    M.mat[4, 5] += y;
                    M.mat[5, 5] += 1.0;
                }
            }

            // Mirrors the upper triangle into the lower one, since the normal matrix is symmetric;
            // rows 1..5 with col < row cover exactly the 15 entries below the diagonal.
            for (int row = 1; row <= 5; row++)
            {
                for (int col = 0; col < row; col++)
                {
                    M.mat[row, col] = M.mat[col, row];
                }
            }

            // Dividing every entry by the pixel count turns sums into means; Normalize applies the
            // same divisor to the right-hand side, so the solution is unchanged. With zero width
            // or height the loops add nothing and every entry becomes 0/0, which is NaN.
            for (int row = 0; row <= 5; row++)
            {
                for (int col = 0; col <= 5; col++)
                {
                    M.mat[row, col] = M.mat[row, col] / (image.Height * image.Width);
                }
            }
        }

        /// <summary>
        /// Builds the normal equations matrix for the plane a*x + b*y + c
        /// </summary>
        /// <param name="image"></param>
        /// <param name="M"></param>
        private static void GenerateMatrix_33(ArtImage image, ref Matrix M)
        {
            // Basis order is x, y, 1. For a 2x2 image with pixels (0,0), (1,0), (0,1) and (1,1),
            // the sums are x²=2, xy=1, x=2, y²=2, y=2 and count=4. After division by 4 these give
            // rows [0.5, 0.25, 0.5], [0.25, 0.5, 0.5] and [0.5, 0.5, 1].
            M.mat = new double[3, 3];
            for (int x = 0; x < image.Width; x++)
            {
                double x2 = (double)x * x;
                for (int y = 0; y < image.Height; y++)
                {
                    double y2 = (double)y * y;
                    M.mat[0, 0] += x2;
                    M.mat[0, 1] += (double)x * y;
                    M.mat[0, 2] += x;
                    // The lower-triangle entries are re-copied from the running upper sums on
                    // every pixel, so they hold the final sums once the last pixel has been
                    // processed.
                    M.mat[1, 0] = M.mat[0, 1];
                    M.mat[1, 1] += y2;
                    M.mat[1, 2] += y;
                    M.mat[2, 0] = M.mat[0, 2];
                    M.mat[2, 1] = M.mat[1, 2];
                    M.mat[2, 2] += 1.0;
                }
            }

            for (int row = 0; row <= 2; row++)
            {
                for (int col = 0; col <= 2; col++)
                {
                    M.mat[row, col] = M.mat[row, col] / (image.Height * image.Width);
                }
            }
        }

        /// <summary>
        /// Accumulates the right hand side of the paraboloid normal equations for one pixel
        /// </summary>
        private static void AccumulateParaboloid(Matrix rhs, double value, int x, int y)
        {
            // Row order matches the basis order of GenerateMatrix_66 (x², y², xy, x, y, 1); each
            // row collects the sum of value times that basis term.
            rhs.mat[0, 0] += value * ((double)x * x);
            rhs.mat[1, 0] += value * ((double)y * y);
            rhs.mat[2, 0] += value * x * y;
            rhs.mat[3, 0] += value * x;
            rhs.mat[4, 0] += value * y;
            rhs.mat[5, 0] += value;
        }

        /// <summary>
        /// Accumulates the right hand side of the plane normal equations for one pixel
        /// </summary>
        private static void AccumulatePlan(Matrix rhs, double value, int x, int y)
        {
            // Rows follow the x, y, 1 basis order of GenerateMatrix_33.
            rhs.mat[0, 0] += value * x;
            rhs.mat[1, 0] += value * y;
            rhs.mat[2, 0] += value;
        }

        /// <summary>
        /// Evaluates the fitted paraboloid at the given pixel
        /// </summary>
        private static double EvaluateParaboloid(double[,] coefficients, int x, int y)
        {
            // Coefficient rows are read in the same basis order used to build the system, so the
            // column returned by SolveWith maps directly onto the terms.
            return coefficients[0, 0] * ((double)x * x) + coefficients[1, 0] * ((double)y * y) +
                   coefficients[2, 0] * x * y + coefficients[3, 0] * x + coefficients[4, 0] * y + coefficients[5, 0];
        }

        /// <summary>
        /// Evaluates the fitted plane at the given pixel
        /// </summary>
        private static double EvaluatePlan(double[,] coefficients, int x, int y)
        {
            return coefficients[0, 0] * x + coefficients[1, 0] * y + coefficients[2, 0];
        }

        /// <summary>
        /// Divides the accumulated right hand side by the pixel count
        /// </summary>
        private static void Normalize(Matrix rhs, int rows, ArtImage image)
        {
            for (int row = 0; row < rows; row++)
            {
                // Uses the same divisor as the system matrix; rows is how many entries of the
                // column to scale, 6 for the paraboloid and 3 for the plane.
                rhs.mat[row, 0] = rhs.mat[row, 0] / (image.Width * image.Height);
            }
        }

        private static unsafe ArtImage BackgroundEstimationParaboloid_uShort(ArtImage image)
        {
            // Pixels are addressed as x + y * Width, so the buffer is read as rows of exactly
            // Width values with no padding between them.
            ushort* data = image.DataUshortPointer;
            Matrix system = new Matrix(6, 6);
            Matrix rhs = new Matrix(6, 1);
            // The right-hand side gets fresh zeroed storage because the Accumulate helpers only
            // add into it.
            rhs.mat = new double[6, 1];
            // Fills system.mat through the ref parameter, replacing the storage with a new 6x6
            // array.
            GenerateMatrix_66(image, ref system);

            for (int x = 0; x < image.Width; x++)
            {
                for (int y = 0; y < image.Height; y++)
                {
                    AccumulateParaboloid(rhs, data[x + y * image.Width], x, y);
                }
            }
            Normalize(rhs, 6, image);

            // coefficients is a 6x1 column in the basis order x², y², xy, x, y, 1.
            double[,] coefficients = system.SolveWith(rhs).mat;

            // The background is a new Gray16 image the size of the input, and the local data
            // pointer is switched to its buffer.
            ArtImage background = new ArtImage(new Size(image.Width, image.Height), ArtPixelFormats.Gray16);
            data = background.DataUshortPointer;
            for (int x = 0; x < image.Width; x++)
            {
                for (int y = 0; y < image.Height; y++)
                {
                    // The fitted value is clamped to 0..65535 and then truncated by the cast:
                    // 70000 becomes 65535, -12.3 becomes 0 and 100.7 becomes 100.
                    data[x + y * image.Width] =
                        (ushort)Math.Max(Math.Min(EvaluateParaboloid(coefficients, x, y), 65535.0), 0.0);
                }
            }
            return background;
        }

        private static unsafe ArtImage BackgroundEstimationParaboloid_byte(ArtImage image)
        {
            byte* data = image.DataBytePointer;
            Matrix system = new Matrix(6, 6);
            Matrix rhs = new Matrix(6, 1);
            rhs.mat = new double[6, 1];
            GenerateMatrix_66(image, ref system);

            for (int x = 0; x < image.Width; x++)
            {
                for (int y = 0; y < image.Height; y++)
                {
                    AccumulateParaboloid(rhs, data[x + y * image.Width], x, y);
                }
            }
            Normalize(rhs, 6, image);

            double[,] coefficients = system.SolveWith(rhs).mat;

            ArtImage background = new ArtImage(new Size(image.Width, image.Height), ArtPixelFormats.Gray8);
            data = background.DataBytePointer;
            for (int x = 0; x < image.Width; x++)
            {
                for (int y = 0; y < image.Height; y++)
                {
                    // The 8-bit clamp works the same way: 300.2 becomes 255 and 41.9 becomes 41.
                    data[x + y * image.Width] =
                        (byte)Math.Max(Math.Min(EvaluateParaboloid(coefficients, x, y), 255.0), 0.0);
                }
            }
            return background;
        }

        /// <summary>
        /// Estimates the background of the image with a least squares paraboloid
        /// </summary>
        /// <param name="image">8 or 16 bit image</param>
        /// <returns></returns>
        public static ArtImage BackgroundEstimationParaboloid(ArtImage image)
        {
            // Returned unchanged for any ByteDepth other than 1 or 2, so callers then get a
            // default-constructed image rather than a fitted background.
            ArtImage background = new ArtImage();
            switch (image.ByteDepth)
            {
                case 1:
                    background = BackgroundEstimationParaboloid_byte(image);
                    break;
                case 2:
                    background = BackgroundEstimationParaboloid_uShort(image);
                    break;
            }
            return background;
        }

        private static unsafe ArtImage BackgroundEstimationPlan_uShort(ArtImage image)
        {
            ushort* data = image.DataUshortPointer;
            Matrix system = new Matrix(3, 3);
            Matrix rhs = new Matrix(3, 1);
            rhs.mat = new double[3, 1];
            GenerateMatrix_33(image, ref system);

            for (int x = 0; x < image.Width; x++)
            {
                for (int y = 0; y < image.Height; y++)
                {
                    AccumulatePlan(rhs, data[x + y * image.Width], x, y);
                }
            }
            Normalize(rhs, 3, image);

            // Three coefficients, in rows 0, 1 and 2, for x, y and the constant term.
            double[,] coefficients = system.SolveWith(rhs).mat;

            ArtImage background = new ArtImage(new Size(image.Width, image.Height), ArtPixelFormats.Gray16);
            data = background.DataUshortPointer;
            for (int x = 0; x < image.Width; x++)
            {
                for (int y = 0; y < image.Height; y++)
                {
                    // Same 0..65535 clamp and truncation as the paraboloid path.
                    data[x + y * image.Width] =
                        (ushort)Math.Max(Math.Min(EvaluatePlan(coefficients, x, y), 65535.0), 0.0);
                }
            }
            return background;
        }

        private static unsafe ArtImage BackgroundEstimationPlan_byte(ArtImage image)
        {
            byte* data = image.DataBytePointer;
            Matrix system = new Matrix(3, 3);
            Matrix rhs = new Matrix(3, 1);
            rhs.mat = new double[3, 1];
            GenerateMatrix_33(image, ref system);

            for (int x = 0; x < image.Width; x++)
            {
                for (int y = 0; y < image.Height; y++)
                {
                    AccumulatePlan(rhs, data[x + y * image.Width], x, y);
                }
            }
            Normalize(rhs, 3, image);

            double[,] coefficients = system.SolveWith(rhs).mat;

            ArtImage background = new ArtImage(new Size(image.Width, image.Height), ArtPixelFormats.Gray8);
            data = background.DataBytePointer;
            for (int x = 0; x < image.Width; x++)
            {
                for (int y = 0; y < image.Height; y++)
                {
                    data[x + y * image.Width] =
                        (byte)Math.Max(Math.Min(EvaluatePlan(coefficients, x, y), 255.0), 0.0);
                }
            }
            return background;
        }

        /// <summary>
        /// Estimates the background of the image with a least squares plane
        /// </summary>
        /// <param name="image">8 or 16 bit image</param>
        /// <returns></returns>
        public static ArtImage BackgroundEstimationPlan(ArtImage image)
        {
            // As with the paraboloid, depths other than 1 or 2 yield the default-constructed
            // image.
            ArtImage background = new ArtImage();
            switch (image.ByteDepth)
            {
                case 1:
                    background = BackgroundEstimationPlan_byte(image);
                    break;
                case 2:
                    background = BackgroundEstimationPlan_uShort(image);
                    break;
            }
            return background;
        }

        private static unsafe void FlatFieldCorrection_uShort(ArtImage image, ArtImage background)
        {
            ushort* data = image.DataUshortPointer;
            ushort* backgroundData = background.DataUshortPointer;
            for (int x = 0; x < image.Width; x++)
            {
                for (int y = 0; y < image.Height; y++)
                {
                    int index = x + y * image.Width;
                    // Pixels whose background is 0 are left unchanged, which keeps the division
                    // below from dividing by zero.
                    if (backgroundData[index] != 0)
                    {
                        // The ratio image/background is scaled to half of full range. Equal values
                        // give 32767.5, truncated to 32767. 1000 over 500 gives 65535, and 300
                        // over 1200 gives 8191.875, truncated to 8191. Ratios above 2 clip to
                        // 65535.
                        data[index] = (ushort)Math.Min(
                            Math.Max((float)data[index] / backgroundData[index] * 65535f / 2f, 0f), 65535f);
                    }
                }
            }
            // Keeps the background object reachable until the loop is done, because its buffer is
            // reached only through a raw pointer that the garbage collector does not track.
            GC.KeepAlive(background);
        }

        private static unsafe void FlatFieldCorrection_byte(ArtImage image, ArtImage background)
        {
            byte* data = image.DataBytePointer;
            byte* backgroundData = background.DataBytePointer;
            for (int x = 0; x < image.Width; x++)
            {
                for (int y = 0; y < image.Height; y++)
                {
                    int index = x + y * image.Width;
                    if (backgroundData[index] != 0)
                    {
                        // In the 8-bit version, equal values give 127.5, truncated to 127, and a
                        // ratio of 2 or more gives 255.
                        data[index] = (byte)Math.Min(
                            Math.Max((float)data[index] / backgroundData[index] * 255f / 2f, 0f), 255f);
                    }
                }
            }
            GC.KeepAlive(background);
        }

        /// <summary>
        /// Divides the image by the background, in place
        /// </summary>
        /// <param name="image"></param>
        /// <param name="background"></param>
        public static void FlatFieldCorrection(ArtImage image, ArtImage background)
        {
            // Only image.ByteDepth is checked. The background must therefore have the same depth
            // and size, since its buffer is read with the same pointer type and x + y * Width
            // indexing. Other depths leave the image untouched.
            switch (image.ByteDepth)
            {
                case 1:
                    FlatFieldCorrection_byte(image, background);
                    return;
                case 2:
                    FlatFieldCorrection_uShort(image, background);
                    return;
            }
        }

        /// <summary>
        /// Corrects the background with a fitted plane
        /// </summary>
        /// <param name="image"></param>
        public static void CorrectBagroundWithPlan(ArtImage image)
        {
            // A new background image is built on each call and then used as the divisor, so the
            // input pixels end up as scaled ratios to the fitted plane.
            ArtImage background = BackgroundEstimationPlan(image);
            FlatFieldCorrection(image, background);
        }

        /// <summary>
        /// Corrects the background with a fitted paraboloid
        /// </summary>
        /// <param name="image"></param>
        public static void CorrectBagroundWithParaboloid(ArtImage image)
        {
            // Same two steps with the six-term paraboloid, whose x², y² and xy terms let the
            // surface curve where a plane cannot.
            ArtImage background = BackgroundEstimationParaboloid(image);
            FlatFieldCorrection(image, background);
        }
    }
}
