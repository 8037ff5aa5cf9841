using System;
using BraroTec.Peldarel.CommonImaging;
using BraroTec.PeldarelCpp.CpuProcessing;
using Xunit;

namespace BraroTec.Peldarel.Imaging.Tests
{
    public unsafe class CpuProcessingTests
    {
        /// <summary>
        /// A single-channel descriptor as IPLClass.MakeProcessDescriptor builds it.
        /// </summary>
        internal static ProcessDescriptor Desc(int width, int height, VariableType type)
        {
            int bytes = type == VariableType.Byte ? 1 : (type == VariableType.UInt16 ? 2 : 4);
            return new ProcessDescriptor { width = width, height = height, depth = 1, variableByteSize = bytes, variablePitch = 1, type = type };
        }

        [Fact]
        public void ClippingFormsSaturateAndNoClipFormsOverflow()
        {
            byte[] a = { 200, 10, 0 };
            byte[] b = { 100, 20, 0 };
            byte[] clip = new byte[3], wrap = new byte[3], diff = new byte[3];
            ushort[] u = { 40000 }, uClip = new ushort[1], uWrap = new ushort[1];
            fixed (byte* pa = a, pb = b, pc = clip, pw = wrap, pd = diff)
            fixed (ushort* pu = u, puc = uClip, puw = uWrap)
            {
                CBasic.Add((IntPtr)pa, (IntPtr)pb, (IntPtr)pc, Desc(3, 1, VariableType.Byte));
                CBasic.AddNoClip((IntPtr)pa, (IntPtr)pb, (IntPtr)pw, Desc(3, 1, VariableType.Byte));
                CBasic.SubstractNoClip((IntPtr)pa, (IntPtr)pb, (IntPtr)pd, Desc(3, 1, VariableType.Byte));
                CBasic.MultiplyByScalar((IntPtr)pu, 2, (IntPtr)puc, Desc(1, 1, VariableType.UInt16));
                CBasic.MultiplyByScalarNoClip((IntPtr)pu, 2, (IntPtr)puw, Desc(1, 1, VariableType.UInt16));
            }
            Assert.Equal(new byte[] { 255, 30, 0 }, clip);
            Assert.Equal(new byte[] { 44, 30, 0 }, wrap);
            Assert.Equal(new byte[] { 100, 246, 0 }, diff);
            Assert.Equal(65535, uClip[0]);
            Assert.Equal(80000 - 65536, uWrap[0]);
        }

        [Fact]
        public void OffsetGainInvertAndDivideFollowTheirFormulas()
        {
            byte[] a = { 50, 10, 7 };
            byte[] b = { 60, 0, 0 };
            byte[] offset = new byte[3], gain = new byte[3], inverted = new byte[3], quotient = new byte[3];
            float[] f = { 0.25f }, fInv = new float[1];
            fixed (byte* pa = a, pb = b, po = offset, pg = gain, pi = inverted, pq = quotient)
            fixed (float* pf = f, pfi = fInv)
            {
                ProcessDescriptor d = Desc(3, 1, VariableType.Byte);
                CBasic.SubstractWithOffset((IntPtr)pa, (IntPtr)pb, (IntPtr)po, d, 20);
                CBasic.SubstractWithOffsetAndGain((IntPtr)pa, (IntPtr)pb, (IntPtr)pg, d, 20, 3);
                CBasic.Invert((IntPtr)pa, (IntPtr)pi, d);
                CBasic.Divide((IntPtr)pa, (IntPtr)pb, (IntPtr)pq, d);
                CBasic.Invert((IntPtr)pf, (IntPtr)pfi, Desc(1, 1, VariableType.Float));
            }
            Assert.Equal(new byte[] { 10, 30, 27 }, offset);
            Assert.Equal(new byte[] { 30, 90, 81 }, gain);
            Assert.Equal(new byte[] { 205, 245, 248 }, inverted);
            Assert.Equal(new byte[] { 1, 255, 255 }, quotient);
            Assert.Equal(0.75f, fInv[0]);
        }

        [Fact]
        public void TransposedCopyTurnsRowsIntoColumns()
        {
            ushort[] src = { 1, 2, 3, 4, 5, 6 };
            ushort[] from = new ushort[6];
            fixed (ushort* ps = src, pf = from)
            {
                CBasic.CopyDataSymmetricallyFrom((IntPtr)ps, (IntPtr)pf, Desc(3, 2, VariableType.UInt16), Desc(2, 3, VariableType.UInt16));
            }
            Assert.Equal(new ushort[] { 1, 4, 2, 5, 3, 6 }, from);
        }

        [Fact]
        public void GaussBlurSpreadsAnImpulseByTheNormalisedKernel()
        {
            float[] src = new float[49];
            src[24] = 1;
            float[] dst = new float[49];
            fixed (float* ps = src, pd = dst)
            {
                CBasic.GaussBlur((IntPtr)ps, (IntPtr)pd, Desc(7, 7, VariableType.Float), 1);
            }
            double sum = 0;
            for (int i = -3; i <= 3; i++)
            {
                sum += Math.Exp(-i * i / 2.0);
            }
            Assert.Equal(1 / (sum * sum), dst[24], 5);
            Assert.Equal(Math.Exp(-0.5) / (sum * sum), dst[25], 5);
            Assert.Equal(dst[23], dst[31], 6);
        }

        [Fact]
        public void GaussBlurOfSigmaZeroLeavesThePlane()
        {
            byte[] src = { 10, 200, 30, 40 };
            byte[] dst = new byte[4];
            fixed (byte* ps = src, pd = dst)
            {
                CBasic.GaussBlur((IntPtr)ps, (IntPtr)pd, Desc(2, 2, VariableType.Byte), 0);
            }
            Assert.Equal(src, dst);
        }

        [Fact]
        public void Rgb24ChannelsAreFilteredApart()
        {
            byte[] src = { 10, 20, 30, 10, 20, 30, 10, 20, 30, 10, 20, 30 };
            byte[] dst = new byte[12];
            ProcessDescriptor d = new ProcessDescriptor { width = 2, height = 2, depth = 1, variableByteSize = 3, variablePitch = 3, type = VariableType.RGB24 };
            fixed (byte* ps = src, pd = dst)
            {
                CBasic.GaussBlur((IntPtr)ps, (IntPtr)pd, d, 1);
            }
            Assert.Equal(src, dst);
        }

        [Fact]
        public void GradientIsTheSlopeMagnitude()
        {
            float[] src = { 0, 2, 4, 0, 2, 4 };
            float[] dst = new float[6];
            fixed (float* ps = src, pd = dst)
            {
                CBasic.Gradient((IntPtr)ps, (IntPtr)pd, Desc(3, 2, VariableType.Float));
            }
            Assert.Equal(new float[] { 2, 2, 2, 2, 2, 2 }, dst);
        }

        [Fact]
        public void ScalingDownAveragesBlocksAndUpRefinesBetweenSamples()
        {
            byte[] src = { 0, 100, 40, 40, 0, 100, 40, 40 };
            byte[] down = new byte[2];
            byte[] linear = new byte[32], cubic = new byte[32], icbi = new byte[32], nearest = new byte[32];
            ProcessDescriptor d = Desc(4, 2, VariableType.Byte);
            fixed (byte* ps = src, pd = down, pl = linear, pc = cubic, pi = icbi, pn = nearest)
            {
                CBasic.InitializeScaledImage((IntPtr)ps, (IntPtr)pd, d, 2, 1);
                CBasic.InitializeScaledImage((IntPtr)ps, (IntPtr)pn, d, 1, 2);
                foreach (IntPtr p in new[] { (IntPtr)pl, (IntPtr)pc, (IntPtr)pi })
                {
                    CBasic.InitializeScaledImage((IntPtr)ps, p, d, 1, 2);
                }
                CBasic.InterpolateBilinear((IntPtr)pl, d, 2);
                CBasic.InterpolateBicubic((IntPtr)pc, d, 2);
                CBasic.InterpolateIcbi((IntPtr)pi, d, 2);
            }
            Assert.Equal(new byte[] { 50, 40 }, down);
            Assert.Equal(new byte[] { 0, 0, 100, 100, 40, 40, 40, 40 }, new ArraySegment<byte>(nearest, 0, 8));
            Assert.Equal(new byte[] { 0, 50, 100, 70, 40, 40, 40, 40 }, new ArraySegment<byte>(linear, 0, 8));
            Assert.Equal(new byte[] { 0, 50, 100, 70, 40, 40, 40, 40 }, new ArraySegment<byte>(linear, 8, 8));
            // Catmull-Rom overshoots between 0 and 100 next to the drop to 40: (-0.0625*0 + 0.5625*0 + 0.5625*100 - 0.0625*40).
            Assert.Equal(54, cubic[1]);
            Assert.Equal(new byte[] { 0, 100, 40, 40 }, new[] { icbi[0], icbi[2], icbi[4], icbi[6] });
            Assert.Equal(50, icbi[1]);
        }
    }
}
