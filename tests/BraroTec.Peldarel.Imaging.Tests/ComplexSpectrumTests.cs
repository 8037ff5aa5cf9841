using System;
using BraroTec.Peldarel.CommonImaging;
using BraroTec.PeldarelCpp.CpuProcessing;
using Xunit;

namespace BraroTec.Peldarel.Imaging.Tests
{
    public unsafe class ComplexSpectrumTests
    {
        /// <summary>
        /// Spectra (two floats a pixel, as MakeProcessDescriptor describes ComplexFloat) multiply and
        /// divide as complex numbers, which the FFT convolution and deconvolution rely on.
        /// </summary>
        [Fact]
        public void ComplexPixelsMultiplyAndDivideAsComplexNumbers()
        {
            var desc = new ProcessDescriptor { width = 1, height = 1, depth = 1, variableByteSize = 8, variablePitch = 2, type = VariableType.Complex };
            float[] a = { 1, 2 }, b = { 3, 4 }, product = new float[2], quotient = new float[2];
            fixed (float* pa = a, pb = b, pp = product, pq = quotient)
            {
                CBasic.Multiply((IntPtr)pa, (IntPtr)pb, (IntPtr)pp, desc);
                CBasic.Divide((IntPtr)pp, (IntPtr)pb, (IntPtr)pq, desc);
            }
            Assert.Equal(new float[] { -5, 10 }, product);
            Assert.Equal(1, quotient[0], 5);
            Assert.Equal(2, quotient[1], 5);
        }
    }
}
