namespace BraroTec.Peldarel.Imaging.ImageProcessing.CpuRegistration
{
    using System.Drawing;

    /// <summary>
    /// Composes a coefficient grid with a deformation: output index (i, j) is the knot of a
    /// targetWidth x targetHeight grid over a width x height image; the deformation of st sends that
    /// knot to an image point, where the grid model sourceModel (over the same image) is read.
    /// fp receives, for its rectangle alone, the coefficients that interpolate these values, so
    /// the result read as a coefficient grid passes through the composed map at the knots.
    /// </summary>
    public unsafe class UnwarpSplineResultTileMaker : Runable
    {
        private readonly SplineTransformation st;
        private readonly BSplineModel swx;
        private readonly BSplineModel swy;
        private readonly BSplineModel sourceModel;
        private readonly int targetWidth;
        private readonly int targetHeight;
        private readonly Rectangle rect;
        private readonly FloatProcessor fp;
        private readonly double width;
        private readonly double height;

        public UnwarpSplineResultTileMaker(SplineTransformation st, BSplineModel swx, BSplineModel swy, BSplineModel sourceModel, int targetWidth, int targetHeight, Rectangle rect, FloatProcessor fp, double width, double height)
        {
            this.st = st;
            this.swx = swx;
            this.swy = swy;
            this.sourceModel = sourceModel;
            this.targetWidth = targetWidth;
            this.targetHeight = targetHeight;
            this.rect = rect;
            this.fp = fp;
            this.width = width;
            this.height = height;
        }

        public override void Run()
        {
            float* pixels = (float*)fp.GetPixels();
            // Knot spacing of the output grid and grid units per pixel of the deformation and of
            // the model read, all over the same width x height image.
            double knotX = (width - 1) / (targetWidth - 3);
            double knotY = (height - 1) / (targetHeight - 3);
            double deformX = st.intervals / (width - 1);
            double deformY = st.intervals / (height - 1);
            double modelX = (sourceModel.getWidth() - 3) / (width - 1);
            double modelY = (sourceModel.getHeight() - 3) / (height - 1);
            var values = new double[rect.Width * rect.Height];
            for (int j = rect.Top; j < rect.Bottom; j++)
            {
                double v = (j - 1) * knotY * deformY + 1;
                for (int i = rect.Left; i < rect.Right; i++)
                {
                    double u = (i - 1) * knotX * deformX + 1;
                    double xs = swx.Evaluate(u, v);
                    double ys = swy.Evaluate(u, v);
                    values[(j - rect.Top) * rect.Width + i - rect.Left] = sourceModel.Evaluate(xs * modelX + 1, ys * modelY + 1);
                }
            }
            values = BSplineModel.GridInterpolant(values, rect.Width, rect.Height);
            for (int i = 0; i < values.Length; i++)
            {
                pixels[i] = (float)values[i];
            }
        }
    }
}
