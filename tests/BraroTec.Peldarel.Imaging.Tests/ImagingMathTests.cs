using System.Drawing;
using BraroTec.Peldarel.CommonImaging;
using BraroTec.Peldarel.Imaging.ImageProcessing.Cpu;
using Xunit;

namespace BraroTec.Peldarel.Imaging.Tests
{
    public class ImagingMathTests
    {
        private static unsafe PointF PeakOf(complex[] surface, int maxX, int maxY, int width, int height)
        {
            fixed (complex* data = surface)
                return new PeakInterpolator().Interpolate(data, maxX, maxY, width, height, 5);
        }

        [Fact]
        public void PeakInterpolatorGivesTheSubPixelShiftWrappedPastHalfTheSize()
        {
            // A peak spread over x 60..61 (0.75, 0.25) and y 3..4 (0.5, 0.5) on a raised floor:
            // it sits at (60.25, 3.5), which in a 64-wide surface is a shift of -3.75.
            int w = 64, h = 32;
            complex[] surface = new complex[w * h];
            for (int i = 0; i < surface.Length; i++)
                surface[i].x = 10f;
            surface[3 * w + 60].x += 3f;
            surface[3 * w + 61].x += 1f;
            surface[4 * w + 60].x += 3f;
            surface[4 * w + 61].x += 1f;

            PointF peak = PeakOf(surface, 60, 3, w, h);

            Assert.Equal(-3.75, peak.X, 4);
            Assert.Equal(3.5, peak.Y, 4);
        }

        [Fact]
        public void PeakInterpolatorWindowWrapsRoundTheEdge()
        {
            // Equal halves at x 0 and x 15 mark a peak half a pixel left of 0.
            int w = 16, h = 8;
            complex[] surface = new complex[w * h];
            surface[2 * w + 0].x = 1f;
            surface[2 * w + 15].x = 1f;

            PointF peak = PeakOf(surface, 0, 2, w, h);

            Assert.Equal(-0.5, peak.X, 4);
            Assert.Equal(2.0, peak.Y, 4);
        }

        [Fact]
        public void MatrixSolveWithNeedsAPivotForAZeroLeadingEntry()
        {
            Matrix system = new Matrix(3, 3);
            system.mat = new double[,] { { 0, 2, 1 }, { 1, 1, 1 }, { 2, 1, 3 } };
            Matrix rhs = new Matrix(3, 1);
            rhs.mat = new double[,] { { 7 }, { 6 }, { 13 } };

            double[,] x = system.SolveWith(rhs).mat;

            Assert.Equal(1.0, x[0, 0], 10);
            Assert.Equal(2.0, x[1, 0], 10);
            Assert.Equal(3.0, x[2, 0], 10);
            Assert.Equal(0.0, system.mat[0, 0]);
        }

        [Fact]
        public void BesselFunctionsMatchTabulatedValuesOnBothBranches()
        {
            Assert.Equal(1.0, AdvancedMath.BesselJ0(0), 6);
            Assert.Equal(0.7651976866, AdvancedMath.BesselJ0(1), 6);
            Assert.Equal(-0.2459357645, AdvancedMath.BesselJ0(-10), 6);
            Assert.Equal(0.4400505857, AdvancedMath.BesselJ1(1), 6);
            Assert.Equal(0.0434727462, AdvancedMath.BesselJ1(10), 6);
            Assert.Equal(-0.0434727462, AdvancedMath.BesselJ1(-10), 6);
        }
    }
}
