using System;
using BraroTec.Peldarel.CommonImaging;
using BraroTec.PeldarelCpp.CpuProcessing;
using Xunit;

namespace BraroTec.Peldarel.Imaging.Tests
{
    public unsafe class CMixingTests
    {
        [Fact]
        public void WeightedSumClipsAndCrossPowerUsesTheConjugate()
        {
            byte[] a = { 100, 200 }, b = { 50, 200 }, mix = new byte[2];
            complex[] s1 = { new complex { x = 1, y = 2 } }, s2 = { new complex { x = 3, y = 4 } }, cc = new complex[1];
            fixed (byte* pa = a, pb = b, pm = mix)
            fixed (complex* p1 = s1, p2 = s2, pc = cc)
            {
                CMixing.MixWeightedMultiply((IntPtr)pa, (IntPtr)pb, (IntPtr)pm, CpuProcessingTests.Desc(2, 1, VariableType.Byte), 0.5f, 1f);
                CMixing.MixCCMultiply((IntPtr)p1, (IntPtr)p2, (IntPtr)pc, 1, 1, VariableType.Complex64);
            }
            Assert.Equal(new byte[] { 100, 255 }, mix);
            // (1 + 2i) * (3 - 4i) = 11 + 2i
            Assert.Equal(11f, cc[0].x);
            Assert.Equal(2f, cc[0].y);
        }
    }
}
