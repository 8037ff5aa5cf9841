using System;
using BraroTec.Peldarel.CommonImaging;
using BraroTec.PeldarelCpp.CpuProcessing;
using Xunit;

namespace BraroTec.Peldarel.Imaging.Tests
{
    public unsafe class CNoiseFiltersTests
    {
        private static readonly ProcessDescriptor Square = CpuProcessingTests.Desc(3, 3, VariableType.Byte);
        private static readonly ProcessDescriptor Edge = CpuProcessingTests.Desc(4, 3, VariableType.Byte);

        [Fact]
        public void MedianAndRangeWeightedFiltersRemoveAnImpulse()
        {
            byte[] src = { 10, 10, 10, 10, 250, 10, 10, 10, 10 };
            byte[] median = new byte[9], bilateral = new byte[9], withMedian = new byte[9];
            fixed (byte* ps = src, pm = median, pb = bilateral, pw = withMedian)
            {
                CNoiseFilters.Median((IntPtr)ps, (IntPtr)pm, Square, 1, 1);
                CNoiseFilters.Bilateral((IntPtr)ps, (IntPtr)pb, Square, 1, 1, 650, 0.3f, 0.7f);
                CNoiseFilters.BilateralWithMedian((IntPtr)ps, (IntPtr)pm, (IntPtr)pw, Square, 1, 1, 650, 0.3f, 0.7f);
            }
            byte[] flat = { 10, 10, 10, 10, 10, 10, 10, 10, 10 };
            Assert.Equal(flat, median);
            Assert.Equal(flat, bilateral);
            Assert.Equal(flat, withMedian);
        }

        [Fact]
        public void RangeWeightedFiltersKeepAnEdgeTheBoxMeanBlurs()
        {
            byte[] src = { 10, 10, 200, 200, 10, 14, 200, 200, 10, 10, 200, 200 };
            byte[] bilateral = new byte[12], nlm = new byte[12], average = new byte[12];
            fixed (byte* ps = src, pb = bilateral, pn = nlm, pa = average)
            {
                CNoiseFilters.Bilateral((IntPtr)ps, (IntPtr)pb, Edge, 1, 1, 650, 0.3f, 0.7f);
                CNoiseFilters.NLM((IntPtr)ps, (IntPtr)pn, Edge, 1, 1, 1, 650, 0.3f, 0.7f);
                CNoiseFilters.Average((IntPtr)ps, (IntPtr)pa, Edge, 1, 1);
            }
            Assert.Equal(200, bilateral[6]);
            Assert.Equal(10, bilateral[4]);
            Assert.InRange(bilateral[5], 10, 12);
            Assert.Equal(200, nlm[6]);
            Assert.InRange(nlm[5], 10, 12);
            Assert.Equal(74, average[5]);
        }

        [Fact]
        public void SquareRootDifferenceIsTheSumOfSquaredDifferences()
        {
            ushort[] a = { 1, 2, 3 }, b = { 2, 4, 3 };
            fixed (ushort* pa = a, pb = b)
            {
                Assert.Equal(5.0, CNoiseFilters.SquareRootDifference((IntPtr)pa, (IntPtr)pb, CpuProcessingTests.Desc(3, 1, VariableType.UInt16)));
            }
        }
    }
}
