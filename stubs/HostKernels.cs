// Stand-in helper shared by stubs/Cuda.cs and stubs/OpenCl.cs, the stand-ins for the GPU device
// layers BraroTec.PeldarelCpp.Cuda and BraroTec.PeldarelCpp.OpenCl: the host buffer that plays
// their device memory, and the kernels that no routine of BraroTec.PeldarelCpp.CpuProcessing
// does (lookup table, histogram, direct deconvolution), computed on the host
// (the deconvolution transforms through the FFTW binding, stubs/fftwlib.cs).
using System;
using System.Runtime.InteropServices;
using BraroTec.Peldarel.CommonImaging;
using BraroTec.PeldarelCpp.CpuProcessing;
using fftwlib;

namespace BraroTec.PeldarelCpp
{
    /// <summary>
    /// Unmanaged host memory standing in for a device buffer.
    /// </summary>
    internal class HostBuffer
    {
        public IntPtr Ptr = IntPtr.Zero;
        public int Size;

        public bool Alloc(int size)
        {
            Free();
            try
            {
                Ptr = Marshal.AllocHGlobal(size);
            }
            catch (OutOfMemoryException)
            {
                return false;
            }
            Size = size;
            return true;
        }

        public void Free()
        {
            Marshal.FreeHGlobal(Ptr);
            Ptr = IntPtr.Zero;
            Size = 0;
        }

        /// <summary>
        /// Copies as many bytes as both buffers hold.
        /// </summary>
        public unsafe void CopyTo(HostBuffer dst)
        {
            int count = Math.Min(Size, dst.Size);
            Buffer.MemoryCopy(Ptr.ToPointer(), dst.Ptr.ToPointer(), count, count);
        }
    }

    /// <summary>
    /// Kernels on raw pixel buffers of width x height pixels of byteDepth bytes, laid out as
    /// IPLClass.MakeProcessDescriptor describes them: 1 byte, 2 UInt16, 3 RGB24, 4 float,
    /// 6 RGB48, 8 complex float.
    /// </summary>
    internal static class HostKernels
    {
        /// <summary>
        /// The descriptor IPLClass.MakeProcessDescriptor builds for an image of this byte depth.
        /// </summary>
        public static ProcessDescriptor Describe(int width, int height, int byteDepth)
        {
            ProcessDescriptor proc = new ProcessDescriptor();
            proc.width = width;
            proc.height = height;
            proc.depth = 1;
            proc.variableByteSize = byteDepth;
            proc.minValue = 0;
            switch (byteDepth)
            {
                case 2:
                    Set(proc, VariableType.UInt16, 65535, 1, 255);
                    break;
                case 3:
                    Set(proc, VariableType.RGB24, 255, 3, 1);
                    break;
                case 4:
                    Set(proc, VariableType.Float, 1.0f, 1, 1 / 255.0f);
                    break;
                case 6:
                    Set(proc, VariableType.RGB48, 65535, 3, 255);
                    break;
                case 8:
                    Set(proc, VariableType.Complex, 1.0f, 2, 1 / 255.0f);
                    break;
                default:
                    Set(proc, VariableType.Byte, 255, 1, 1);
                    break;
            }
            return proc;
        }

        private static void Set(ProcessDescriptor proc, VariableType type, float maxValue, int pitch, float scaleToByte)
        {
            proc.type = type;
            proc.maxValue = maxValue;
            proc.variablePitch = pitch;
            proc.scaleToByte = scaleToByte;
        }

        /// <summary>
        /// dst = lut[src] per sample: byte samples index a table of 256 bytes, 16-bit samples a
        /// table of 65536 UInt16. Float data has no table form and is left as it is.
        /// </summary>
        public static unsafe void Lut(IntPtr src, IntPtr dst, void* lut, int width, int height, int byteDepth)
        {
            ProcessDescriptor desc = Describe(width, height, byteDepth);
            int sampleSize = PixelBuffer.ElementSize(desc);
            int count = PixelBuffer.Count(desc);
            for (int i = 0; i < count; i++)
            {
                if (sampleSize == 1)
                    ((byte*)dst)[i] = ((byte*)lut)[((byte*)src)[i]];
                else if (sampleSize == 2)
                    ((ushort*)dst)[i] = ((ushort*)lut)[((ushort*)src)[i]];
            }
        }

        /// <summary>
        /// Adds the image's counts to a histogram of 256 levels x 4 channels (element
        /// level*4+channel), as the CPU histogram does: gray levels in channel 0, 16-bit samples
        /// by their high byte, floats of 0..1 scaled to 0..255; RGB components in channels 0..2.
        /// </summary>
        public static unsafe void Histogram(IntPtr src, int* histogram, int width, int height, int byteDepth)
        {
            ProcessDescriptor desc = Describe(width, height, byteDepth);
            int channels = PixelBuffer.Channels(desc);
            int sampleSize = PixelBuffer.ElementSize(desc);
            int count = PixelBuffer.Count(desc);
            for (int i = 0; i < count; i++)
            {
                int level;
                if (sampleSize == 1)
                    level = ((byte*)src)[i];
                else if (sampleSize == 2)
                    level = ((ushort*)src)[i] >> 8;
                else
                    level = (int)Math.Min(255.0, Math.Max(0.0, ((float*)src)[i] * 255.0));
                histogram[level * 4 + (channels == 3 ? i % 3 : 0)]++;
            }
        }

        /// <summary>
        /// Evens out the illumination: the Gauss(sigma) blur of src is the local background, and
        /// above the black level each sample is scaled so that its background comes to
        /// expectedAveragedValue; dst blends src and that result by strength (0 keeps src).
        /// tmp receives the background; when it is IntPtr.Zero a buffer is taken for it.
        /// </summary>
        public static void LightCompensation(IntPtr src, IntPtr dst, IntPtr tmp, float sigma, int blackCompensation,
            float expectedAveragedValue, float strength, int width, int height, int byteDepth)
        {
            IntPtr background = tmp != IntPtr.Zero ? tmp : Marshal.AllocHGlobal(width * height * byteDepth);
            try
            {
                ProcessDescriptor desc = Describe(width, height, byteDepth);
                CBasic.GaussBlur(src, background, desc, sigma);
                CLocalFilters.LightCompensation(src, background, dst, desc, blackCompensation, expectedAveragedValue, strength);
            }
            finally
            {
                if (tmp == IntPtr.Zero)
                    Marshal.FreeHGlobal(background);
            }
        }

        /// <summary>
        /// Direct deconvolution by the kernel, a float image of width x height with its peak at
        /// element 0, wrapped around the edges (the layout KernelGeneration writes): each channel
        /// is divided by the kernel in the frequency domain, G*conj(H) / (|H|^2 + e) with e a
        /// ten-thousandth of the largest |H|^2 so that near-zero frequencies do not blow up.
        /// dst blends src and that result by visibility (0 keeps src, 1 is the full deconvolution).
        /// </summary>
        public static unsafe void Deconvolve(IntPtr src, IntPtr dst, float* kernel, float visibility, int width, int height, int byteDepth)
        {
            int n = width * height;
            double[] kre = new double[n], kim = new double[n];
            for (int i = 0; i < n; i++)
                kre[i] = kernel[i];
            Fft2(kre, kim, width, height, false);
            double floor = 0;
            for (int i = 0; i < n; i++)
                floor = Math.Max(floor, kre[i] * kre[i] + kim[i] * kim[i]);
            floor *= 1e-4;

            PixelBuffer.FilterChannels(src, dst, Describe(width, height, byteDepth), visibility, (plane, c) =>
            {
                double[] re = (double[])plane.Clone(), im = new double[n];
                Fft2(re, im, width, height, false);
                for (int i = 0; i < n; i++)
                {
                    double d = kre[i] * kre[i] + kim[i] * kim[i] + floor;
                    double r = (re[i] * kre[i] + im[i] * kim[i]) / d;
                    im[i] = (im[i] * kre[i] - re[i] * kim[i]) / d;
                    re[i] = r;
                }
                Fft2(re, im, width, height, true);
                return re;
            });
        }

        /// <summary>
        /// 2D discrete Fourier transform of row-major data, in place, through FFTW; the inverse is
        /// scaled by 1/n.
        /// </summary>
        private static unsafe void Fft2(double[] re, double[] im, int width, int height, bool inverse)
        {
            int n = width * height;
            IntPtr buffer = fftwf.malloc(n * sizeof(complex));
            complex* c = (complex*)buffer;
            for (int i = 0; i < n; i++)
            {
                c[i].x = (float)re[i];
                c[i].y = (float)im[i];
            }
            IntPtr plan = fftwf.dft_2d(height, width, buffer, buffer, inverse ? fftw_direction.Backward : fftw_direction.Forward, fftw_flags.Estimate);
            fftwf.execute(plan);
            fftwf.destroy_plan(plan);
            double scale = inverse ? 1.0 / n : 1.0;
            for (int i = 0; i < n; i++)
            {
                re[i] = c[i].x * scale;
                im[i] = c[i].y * scale;
            }
            fftwf.free(buffer);
        }
    }
}
