/*
 * Adds each pixel value of an 8- or 16-bit image to column 0 of a caller's histogram through raw
 * pointers; counts accumulate, and other byte depths add nothing.
 */
using System;
using BraroTec.Peldarel.Imaging.Art;

namespace BraroTec.Peldarel.Imaging.ImageProcessing.Cpu
{
    class cpuHistogram
    {
        public static unsafe void Histogram(ArtImage src, int[,] histogram)
        {
            if (src.ByteDepth == 1)
            {
                byte* imgPtr = (byte*)src.DataPointer;
                Histogram8(imgPtr, histogram, src.Width * src.Height);
            }
            if (src.ByteDepth == 2)
            {
                // Offset 1 then stride 2 counts one byte per sample, which is the high byte on
                // little-endian machines.
                byte* imgPtr = ((byte*)src.DataUshortPointer) + 1;
                Histogram16(imgPtr, histogram, src.Width * src.Height);
            }
            // Keeps src alive while its buffer is read.
            GC.KeepAlive(src);
        }

        private static unsafe void Histogram8(byte* src, int[,] histogram, int length)
        {
            for (int i = 0; i < length; i++)
            {
                histogram[*src++,0]++;
            }
        }

        private static unsafe void Histogram16(byte* src, int[,] histogram, int length)
        {
            for (int i = 0; i < length; i++)
            {
                histogram[*src, 0]++;
                src += 2;
            }
        }
    }
}
