namespace BraroTec.Peldarel.Imaging.ImageProcessing.CpuRegistration
{
    using System;
    using System.Drawing;

    /// <summary>
    /// Fills one rectangle of a warped image: each output pixel is the source model sampled where
    /// the deformation (swx, swy over the grid of st) sends it, or 0 when that is outside the source.
    /// fp holds the rectangle alone, its pixel (0, 0) being the rectangle's top left corner.
    /// </summary>
    public unsafe class UnwarpGrayscaleResultTileMaker : Runable
    {
        private readonly SplineTransformation st;
        private readonly BSplineModel swx;
        private readonly BSplineModel swy;
        private readonly BSplineModel sourceModel;
        private readonly int targetWidth;
        private readonly int targetHeight;
        private readonly Rectangle rect;
        private readonly FloatProcessor fp;

        public UnwarpGrayscaleResultTileMaker(SplineTransformation st, BSplineModel swx, BSplineModel swy, BSplineModel sourceModel, int targetWidth, int targetHeight, Rectangle rect, FloatProcessor fp)
        {
            this.st = st;
            this.swx = swx;
            this.swy = swy;
            this.sourceModel = sourceModel;
            this.targetWidth = targetWidth;
            this.targetHeight = targetHeight;
            this.rect = rect;
            this.fp = fp;
        }

        public override void Run()
        {
            float* pixels = (float*)fp.GetPixels();
            double xScale = st.intervals / (double)Math.Max(1, targetWidth - 1);
            double yScale = st.intervals / (double)Math.Max(1, targetHeight - 1);
            int w = sourceModel.getWidth();
            int h = sourceModel.getHeight();
            for (int y = rect.Top; y < rect.Bottom; y++)
            {
                double v = y * yScale + 1;
                for (int x = rect.Left; x < rect.Right; x++)
                {
                    double u = x * xScale + 1;
                    double xs = swx.Evaluate(u, v);
                    double ys = swy.Evaluate(u, v);
                    bool inside = xs >= -0.5 && xs <= w - 0.5 && ys >= -0.5 && ys <= h - 0.5;
                    pixels[(y - rect.Top) * rect.Width + x - rect.Left] = inside ? (float)sourceModel.Evaluate(xs, ys) : 0f;
                }
            }
        }
    }
}
