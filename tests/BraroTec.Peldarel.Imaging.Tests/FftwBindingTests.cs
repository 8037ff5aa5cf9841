using System;
using System.Runtime.InteropServices;
using fftwlib;
using Xunit;

namespace BraroTec.Peldarel.Imaging.Tests
{
    public class FftwBindingTests
    {
        [Fact]
        public void RealTransformAndBackGivesTheInputTimesItsSize()
        {
            float[] image = { 1, 2, 3, 4, 5, 6, 7, 8 };
            float[] back = new float[8];
            float[] spectrum = new float[2 * 2 * 3];
            GCHandle hi = GCHandle.Alloc(image, GCHandleType.Pinned), hs = GCHandle.Alloc(spectrum, GCHandleType.Pinned), hb = GCHandle.Alloc(back, GCHandleType.Pinned);
            IntPtr plan = fftwf.dft_r2c_2d(4, 2, hi.AddrOfPinnedObject(), hs.AddrOfPinnedObject(), fftw_flags.Estimate | fftw_flags.PreserveInput);
            fftwf.execute(plan);
            fftwf.destroy_plan(plan);
            float dc = spectrum[0], rows = spectrum[6];
            plan = fftwf.dft_c2r_2d(4, 2, hs.AddrOfPinnedObject(), hb.AddrOfPinnedObject(), fftw_flags.Estimate);
            fftwf.execute(plan);
            fftwf.destroy_plan(plan);
            hi.Free(); hs.Free(); hb.Free();
            // DC term is the sum; the row difference (ky = 1, kx = 0) is -16, at row 1 of 3 complex values.
            Assert.Equal(36f, dc, 4);
            Assert.Equal(-16f, rows, 4);
            for (int i = 0; i < 8; i++)
            {
                Assert.Equal(image[i] * 8, back[i], 3);
            }
        }

        [Fact]
        public unsafe void ComplexTransformTakesWidthThenHeightOfARowMajorBuffer()
        {
            IntPtr buffer = fftwf.malloc(4 * 2 * 8);
            float* p = (float*)buffer;
            for (int i = 0; i < 8; i++)
            {
                // cos(2 pi x / 4) along each row of width 4
                p[2 * i] = new float[] { 1, 0, -1, 0 }[i % 4];
                p[2 * i + 1] = 0;
            }
            IntPtr plan = fftwf.dft_2d(4, 2, buffer, buffer, fftw_direction.Forward, fftw_flags.Estimate);
            fftwf.execute(plan);
            fftwf.destroy_plan(plan);
            float[] re = new float[8];
            for (int i = 0; i < 8; i++)
            {
                re[i] = (float)Math.Round(p[2 * i], 4);
            }
            fftwf.free(buffer);
            Assert.Equal(new float[] { 0, 4, 0, 4, 0, 0, 0, 0 }, re);
        }
    }
}
