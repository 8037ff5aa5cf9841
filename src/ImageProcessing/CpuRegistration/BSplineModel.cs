namespace BraroTec.Peldarel.Imaging.ImageProcessing.CpuRegistration
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// A cubic B-spline model: f(x, y) = sum over k, l of c[k, l] * b(x - k) * b(y - l), with b the
    /// cubic B-spline and indexes outside the grid mirrored back into it. Built from an image, the
    /// coefficients interpolate the pixels and startPyramids also builds the coarser levels used
    /// by the registration. Built from a double[,] indexed [x, y], the values are the coefficients
    /// themselves, such as the deformation grids of a SplineTransformation.
    /// </summary>
    public unsafe class BSplineModel : Runable
    {
        /// <summary>
        /// One level of the pyramid. Level pixel i lies at full-resolution coordinate
        /// i * Scale + (Scale - 1) / 2. Samples are kept for target models only.
        /// </summary>
        internal class Level
        {
            public int Width;
            public int Height;
            public double Scale;
            public double[] Samples;
            public double[] Coefficients;
        }

        private static readonly double Pole = Math.Sqrt(3.0) - 2.0;

        private readonly int width;
        private readonly int height;
        private readonly double[] image;
        private readonly double[,] coefficients2D;
        private readonly bool isTarget;
        private readonly int subFactor = 1;
        private double[] coefficients;
        private double[] subImage;
        private int subWidth;
        private int subHeight;
        private int pyramidDepth = 1;
        private Level[] levels;
        private RunThread thread;

        /// <summary>
        /// Model of the image of ip. A target model keeps the samples of every level, which the
        /// registration compares with. With maxImageSubsamplingFactor above 1 the registration
        /// works on the image reduced by that factor, which is also the sub-output.
        /// </summary>
        public BSplineModel(ImageProcessor ip, bool isTarget, int maxImageSubsamplingFactor)
        {
            width = ip.GetImage().Width;
            height = ip.GetImage().Height;
            image = ip.GetValues();
            this.isTarget = isTarget;
            subFactor = Math.Max(1, maxImageSubsamplingFactor);
        }

        /// <summary>
        /// Single-level model over values indexed [x, y]. With fromSamples the values are pixels
        /// to interpolate, otherwise they are the coefficients; isTarget keeps them as samples.
        /// </summary>
        public BSplineModel(double[,] values, bool isTarget, bool fromSamples)
        {
            width = values.GetLength(0);
            height = values.GetLength(1);
            image = new double[width * height];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    image[y * width + x] = values[x, y];
                }
            }
            this.isTarget = isTarget;
            coefficients = fromSamples ? Interpolant(image, width, height) : image;
            coefficients2D = fromSamples ? null : values;
            levels = new[] { new Level { Width = width, Height = height, Scale = 1, Samples = isTarget ? image : null, Coefficients = coefficients } };
        }

        public void setPyramidDepth(int depth)
        {
            pyramidDepth = Math.Max(1, depth);
        }

        /// <summary>
        /// Builds the coefficients and the pyramid on a new RunThread; getThread().join() waits for it.
        /// </summary>
        public void startPyramids()
        {
            thread = new RunThread(this);
            thread.start();
        }

        public RunThread getThread()
        {
            return thread;
        }

        public override void Run()
        {
            coefficients = Interpolant(image, width, height);
            var first = new Level { Width = width, Height = height, Scale = 1, Samples = image, Coefficients = coefficients };
            if (subFactor > 1)
            {
                first = Reduce(first, subFactor);
                subImage = first.Samples;
                subWidth = first.Width;
                subHeight = first.Height;
            }
            var list = new List<Level> { first };
            while (list.Count < pyramidDepth && list[list.Count - 1].Width >= 2 && list[list.Count - 1].Height >= 2)
            {
                list.Add(Reduce(list[list.Count - 1], 2));
            }
            if (!isTarget)
            {
                foreach (var level in list)
                {
                    level.Samples = null;
                }
            }
            levels = list.ToArray();
        }

        public int getWidth()
        {
            return width;
        }

        public int getHeight()
        {
            return height;
        }

        public double[] getImage()
        {
            return image;
        }

        public bool isSubOutput()
        {
            return subFactor > 1;
        }

        public double[] getSubImage()
        {
            return subImage;
        }

        public int getSubWidth()
        {
            return subWidth;
        }

        public int getSubHeight()
        {
            return subHeight;
        }

        public double[,] Get2Dcoefficients()
        {
            if (coefficients2D != null)
            {
                return coefficients2D;
            }
            var result = new double[width, height];
            for (int i = 0; i < coefficients.Length; i++)
            {
                result[i % width, i / width] = coefficients[i];
            }
            return result;
        }

        /// <summary>
        /// The model at (x, y), in pixels of the image or in indexes of the coefficient grid. An
        /// image is mirrored at its edges; a grid given as double[,] is extended point-symmetrically
        /// about its edge coefficients, which continues a linear field beyond the grid.
        /// </summary>
        public double Evaluate(double x, double y)
        {
            if (coefficients2D == null)
            {
                return Evaluate(coefficients, width, height, x, y, out _, out _);
            }
            double* wx = stackalloc double[4];
            double* wy = stackalloc double[4];
            int ix = Weights(x, wx, null, null);
            int iy = Weights(y, wy, null, null);
            double value = 0;
            for (int l = 0; l < 4; l++)
            {
                for (int k = 0; k < 4; k++)
                {
                    value += Extended(ix + k, iy + l) * wx[k] * wy[l];
                }
            }
            return value;
        }

        private double Extended(int i, int j)
        {
            if (i < 0)
            {
                return 2 * Extended(0, j) - Extended(Math.Min(-i, width - 1), j);
            }
            if (i >= width)
            {
                return 2 * Extended(width - 1, j) - Extended(Math.Max(2 * width - 2 - i, 0), j);
            }
            if (j < 0)
            {
                return 2 * Extended(i, 0) - Extended(i, Math.Min(-j, height - 1));
            }
            if (j >= height)
            {
                return 2 * Extended(i, height - 1) - Extended(i, Math.Max(2 * height - 2 - j, 0));
            }
            return coefficients2D[i, j];
        }

        /// <summary>
        /// The pyramid level, or the coarsest one when the pyramid is not that deep.
        /// </summary>
        internal Level GetLevel(int level)
        {
            return levels[Math.Max(0, Math.Min(level, levels.Length - 1))];
        }

        /// <summary>
        /// Value and gradient of the spline with coefficients c (w x h, row by row) at (x, y).
        /// </summary>
        internal static double Evaluate(double[] c, int w, int h, double x, double y, out double dx, out double dy)
        {
            double* wx = stackalloc double[4];
            double* dwx = stackalloc double[4];
            double* wy = stackalloc double[4];
            double* dwy = stackalloc double[4];
            int ix = Weights(x, wx, dwx, null);
            int iy = Weights(y, wy, dwy, null);
            double value = 0;
            dx = 0;
            dy = 0;
            for (int l = 0; l < 4; l++)
            {
                int row = Mirror(iy + l, h) * w;
                double sum = 0;
                double dsum = 0;
                for (int k = 0; k < 4; k++)
                {
                    double ck = c[row + Mirror(ix + k, w)];
                    sum += ck * wx[k];
                    dsum += ck * dwx[k];
                }
                value += sum * wy[l];
                dx += dsum * wy[l];
                dy += sum * dwy[l];
            }
            return value;
        }

        /// <summary>
        /// Fills the four weights of b(x - k) for k = first .. first + 3 and, where the pointers
        /// are not null, their first and second derivatives; returns first.
        /// </summary>
        internal static int Weights(double x, double* w, double* d, double* s)
        {
            int i = (int)Math.Floor(x);
            double t = x - i;
            double t2 = t * t;
            double t3 = t2 * t;
            double o = 1.0 - t;
            w[0] = o * o * o / 6.0;
            w[1] = (3.0 * t3 - 6.0 * t2 + 4.0) / 6.0;
            w[2] = (-3.0 * t3 + 3.0 * t2 + 3.0 * t + 1.0) / 6.0;
            w[3] = t3 / 6.0;
            if (d != null)
            {
                d[0] = -0.5 * o * o;
                d[1] = 1.5 * t2 - 2.0 * t;
                d[2] = -1.5 * t2 + t + 0.5;
                d[3] = 0.5 * t2;
            }
            if (s != null)
            {
                s[0] = o;
                s[1] = 3.0 * t - 2.0;
                s[2] = 1.0 - 3.0 * t;
                s[3] = t;
            }
            return i - 1;
        }

        internal static int Mirror(int i, int n)
        {
            if (n == 1)
            {
                return 0;
            }
            int period = 2 * n - 2;
            i = Math.Abs(i) % period;
            return i < n ? i : period - i;
        }

        /// <summary>
        /// Coefficients whose spline passes through the samples (w x h, row by row), found by the
        /// recursive cubic B-spline filter along the rows and then the columns.
        /// </summary>
        private static double[] Interpolant(double[] samples, int w, int h)
        {
            var c = (double[])samples.Clone();
            for (int y = 0; y < h; y++)
            {
                Prefilter(c, y * w, w, 1);
            }
            for (int x = 0; x < w; x++)
            {
                Prefilter(c, x, h, w);
            }
            return c;
        }

        /// <summary>
        /// Coefficients of a grid model (extended point-symmetrically) that pass through the
        /// values at the knots: the edge coefficients equal the edge values and the inner ones
        /// solve (c[k - 1] + 4 c[k] + c[k + 1]) / 6 = v[k], along the rows and then the columns.
        /// </summary>
        internal static double[] GridInterpolant(double[] values, int w, int h)
        {
            var c = (double[])values.Clone();
            for (int y = 0; y < h; y++)
            {
                SolveInner(c, y * w, w, 1);
            }
            for (int x = 0; x < w; x++)
            {
                SolveInner(c, x, h, w);
            }
            return c;
        }

        private static void SolveInner(double[] c, int start, int count, int stride)
        {
            if (count < 3)
            {
                return;
            }
            var upper = new double[count];
            var rhs = new double[count];
            for (int k = 1; k < count - 1; k++)
            {
                double r = 6 * c[start + k * stride] - (k == 1 ? c[start] : 0) - (k == count - 2 ? c[start + (count - 1) * stride] : 0);
                double pivot = 4 - (k == 1 ? 0 : upper[k - 1]);
                upper[k] = 1 / pivot;
                rhs[k] = (r - (k == 1 ? 0 : rhs[k - 1])) / pivot;
            }
            for (int k = count - 2; k >= 1; k--)
            {
                c[start + k * stride] = rhs[k] - (k == count - 2 ? 0 : upper[k] * c[start + (k + 1) * stride]);
            }
        }

        private static void Prefilter(double[] c, int start, int count, int stride)
        {
            if (count == 1)
            {
                return;
            }
            double z = Pole;
            double sum = 0;
            double zk = 1;
            for (int k = 0; k < 30; k++)
            {
                sum += zk * c[start + Mirror(k, count) * stride];
                zk *= z;
            }
            c[start] = sum;
            for (int k = 1; k < count; k++)
            {
                c[start + k * stride] += z * c[start + (k - 1) * stride];
            }
            int last = start + (count - 1) * stride;
            c[last] = z / (z * z - 1.0) * (c[last] + z * c[last - stride]);
            for (int k = count - 2; k >= 0; k--)
            {
                c[start + k * stride] = z * (c[start + (k + 1) * stride] - c[start + k * stride]);
            }
            for (int k = 0; k < count; k++)
            {
                c[start + k * stride] *= 6.0;
            }
        }

        /// <summary>
        /// The level reduced by factor: each new pixel is the mean of a factor x factor block.
        /// </summary>
        private static Level Reduce(Level level, int factor)
        {
            int w = Math.Max(1, level.Width / factor);
            int h = Math.Max(1, level.Height / factor);
            var samples = new double[w * h];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    double sum = 0;
                    int n = 0;
                    for (int j = y * factor; j < Math.Min(level.Height, (y + 1) * factor); j++)
                    {
                        for (int i = x * factor; i < Math.Min(level.Width, (x + 1) * factor); i++)
                        {
                            sum += level.Samples[j * level.Width + i];
                            n++;
                        }
                    }
                    samples[y * w + x] = sum / n;
                }
            }
            return new Level { Width = w, Height = h, Scale = level.Scale * factor, Samples = samples, Coefficients = Interpolant(samples, w, h) };
        }
    }
}
