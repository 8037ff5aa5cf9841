using System;
using System.Runtime.InteropServices;
using System.Drawing;
using BraroTec.Peldarel.CommonImaging;
using BraroTec.Peldarel.Imaging.Art;
using BraroTec.Peldarel.Imaging.ImageProcessing.InterfaceImplementation;

namespace BraroTec.Peldarel.Imaging.ImageProcessing.Cpu
{
    public class IPLclass : IPLibrary
    {
        private BasicClass _BasicClass;
        private AdvancedClass _AdvancedClass;
        private NoisingClass _NoisingClass;
        private SharpeningClass _SharpeningClass;
        private StatisticsClass _StatisticsClass;
        private ImageQualityClass _ImageQualityClass;
        private FftClass _FftClass;
        private IPLClass _ipl;

        #region memory procedures
        [DllImport("kernel32.dll", EntryPoint = "RtlMoveMemory")]
        private static extern void CopyMemory(IntPtr Destination, IntPtr Source, uint Length);
        #endregion memory procedures

        /// <summary>
        /// Return IPL class
        /// </summary>
        public IPLClass ipl
        {
            get { return _ipl; }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public IPLclass(IPLClass ipl)
        {
            _ipl = ipl;
            // Every sub-component receives this instance, so the IPLClass must be assigned before
            // they are constructed.
            _BasicClass = new BasicClass(this);
            _AdvancedClass = new AdvancedClass(this);
            _NoisingClass = new NoisingClass(this);
            _SharpeningClass = new SharpeningClass(this);
            _StatisticsClass = new StatisticsClass(this);
            _ImageQualityClass = new ImageQualityClass(this);
            _FftClass = new FftClass(this);
        }

        /// <summary>
        /// Return pointer to BasicIPL class
        /// </summary>
        public BasicIPL Basic
        {
            get { return _BasicClass; }
        }

        /// <summary>
        /// Return pointer to AdvancedIPL class
        /// </summary>
        public AdvancedIPL Advanced
        {
            get { return _AdvancedClass; }
        }

        /// <summary>
        /// Return pointer to NoisingIPL class
        /// </summary>
        public NoisingIPL Noising
        {
            get { return _NoisingClass; }
        }

        /// <summary>
        /// Return pointer to SharpeningIPL class
        /// </summary>
        public SharpeningIPL Sharpening
        {
            get { return _SharpeningClass; }
        }

        /// <summary>
        /// Return pointer to StatisticsIPL class
        /// </summary>
        public StatisticsIPL Statistics
        {
            get { return _StatisticsClass; }
        }

        /// <summary>
        /// Return pointer to ImageQualityIPL class
        /// </summary>
        public ImageQualityIPL ImageQuality
        {
            get { return _ImageQualityClass; }
        }

        /// <summary>
        /// Return the pointer to FFTIPL class
        /// </summary>
        public FftIPL FFT
        {
            get { return _FftClass; }
        }

        /// <summary>
        /// Copy raw data from one ArtData to another (Data memory should be allocated)
        /// </summary>
        /// <param name="src">Source ArtData</param>
        /// <param name="dst">Destination ArtData</param>
        public static void CopyDataFromMem2Mem(ArtData src, ArtData dst)
        {
            unsafe
            {
                // The copy length comes from the source only, so the destination must be allocated
                // for at least src.PixelLength pixels in its own format.
                internalCopyDataFromMem2Mem(src.DataPointer, src.Format, dst.DataPointer, dst.Format, src.PixelLength);
            }
            // The objects are kept alive until the raw pointer copy has finished, so the garbage
            // collector cannot reclaim the memory behind the pointers while they are in use.
            GC.KeepAlive(src);
            GC.KeepAlive(dst);
        }

        /// <summary>
        /// Copy raw data from one ArtVolume to another (volume memory should be allocated)
        /// </summary>
        /// <param name="src">Source ArtVolume</param>
        /// <param name="dst">Destination ArtVolume</param>
        public static void CopyDataFromMem2Mem(ArtVolume src, ArtVolume dst)
        {
            unsafe
            {
                internalCopyDataFromMem2Mem(src.DataPointer, src.Format, dst.DataPointer, dst.Format, src.PixelLength);
            }
            GC.KeepAlive(src);
            GC.KeepAlive(dst);
        }

        /// <summary>
        /// Copy raw data from one ArtImage to another Image in ArtVolume (volume memory should be allocated)
        /// </summary>
        /// <param name="src">Source ArtImage</param>
        /// <param name="dst">Destination ArtVolume</param>
        /// <param name="index">Index in ArtVolume</param>
        public static void CopyDataFromMem2Mem(ArtImage src, ArtVolume dst, int index)
        {
            // Check compatible format
            if (src.Format != dst.Format)
            {
                Logging.Assert("Incompatible formats");
                return;
            }

            // Check compatible size
            if (src.Width != dst.size.Width)
            {
                Logging.Assert("Incompatible width");
                return;
            }
            if (src.Height != dst.size.Height)
            {
                Logging.Assert("Incompatible height");
                return;
            }
            // The index must address an existing slice; Depth slices are laid out back to back,
            // each the size of one source image.
            if ((index < 0) || (index >= dst.size.Depth))
            {
                Logging.Assert("Incompatible height");
                return;
            }

            unsafe
            {
                byte* dstPtr = dst.DataBytePointer;
                // The offset relies on the format, width and height checks above, since slice
                // stride equals the source image byte length; e.g. a 512x512 Gray16 image steps
                // 524288 bytes per slice.
                dstPtr += index * src.ByteLength;

                internalCopyDataFromMem2Mem(src.DataPointer, src.Format, dstPtr, dst.Format, src.PixelLength);
            }
            GC.KeepAlive(src);
            GC.KeepAlive(dst);
        }

        /// <summary>
        /// Copy pixel data from source to destination memory. Until now the following formats are supported: Memory Gray8 To 
        /// Gray16, Gray16 To Gray8 and RGB data To Gray8. 
        /// </summary>
        /// <param name="srcPtr">Source data memory pointer</param>
        /// <param name="srcFormat">Source Format</param>
        /// <param name="dstPtr">Destination data memory pointer</param>
        /// <param name="dstFormat">Destination Format</param>
        /// <param name="pixelLength">Count of the pixel</param>
        public static unsafe void internalCopyDataFromMem2Mem(void* srcPtr, ArtPixelFormat srcFormat, void* dstPtr, ArtPixelFormat dstFormat, int pixelLength)
        {
            // Same format: do simple byte copy
            if (srcFormat == dstFormat)
            {
                // Same-format copies are byte-for-byte, so the count is pixels times bytes per
                // pixel; e.g. 100 Gray16 pixels copy 200 bytes. Both buffers must hold at least
                // that many bytes.
                int byteCount = pixelLength * srcFormat.BytesPerPixel;
                byte* src = (byte*) srcPtr;
                byte* dst = (byte*) dstPtr;
                for (int i = 0; i < byteCount; i++)
                {
                    *dst++ = *src++;
                }
            }
                // Destination Gray8
            else if (dstFormat == ArtPixelFormats.Gray8)
            {
                // Source is Grey16
                if (srcFormat == ArtPixelFormats.Gray16)
                {
                    byte* src = (byte*) srcPtr;
                    byte* dst = (byte*) dstPtr;
                    // Gray16 is read as two bytes per pixel with the high byte second
                    // (little-endian), so starting one byte in and stepping by 2 keeps only the
                    // upper 8 bits; e.g. 0x1234 becomes 0x12.
                    src++; // Take the most significant byte
                    for (int i = 0; i < pixelLength; i++)
                    {
                        *dst++ = *src;
                        src += 2;
                    }
                }
                    // Source is Float
                else if (srcFormat == ArtPixelFormats.Float)
                {
                    // Values are clamped to 0..255 before the cast, so out-of-range floats
                    // saturate instead of wrapping; fractions are truncated toward zero, e.g. 12.9
                    // becomes 12 and -3.0 becomes 0.
                    float* src = (float*) srcPtr;
                    byte* dst = (byte*) dstPtr;
                    for (int i = 0; i < pixelLength; i++)
                    {
                        *dst++ = (byte) Math.Max(0, Math.Min(255, *src++));
                    }
                }
                    // Source is Double
                else if (srcFormat == ArtPixelFormats.Double)
                {
                    double* src = (double*) srcPtr;
                    byte* dst = (byte*) dstPtr;
                    for (int i = 0; i < pixelLength; i++)
                    {
                        *dst++ = (byte) Math.Max(0, Math.Min(255, *src++));
                    }
                }
                    // Source is RGB
                else if (srcFormat == ArtPixelFormats.Bgr || srcFormat == ArtPixelFormats.Rgb ||
                         srcFormat.BytesPerPixel == 3)
                {
                    // Only the first byte of each 3-byte pixel is kept, with no channel averaging.
                    // For Bgr that is blue and for Rgb that is red, so the gray result depends on
                    // the channel order.
                    byte* src = (byte*) srcPtr;
                    byte* dst = (byte*) dstPtr;
                    for (int i = 0; i < pixelLength; i++)
                    {
                        *dst++ = *src;
                        src += 3;
                    }
                }
            }
                // Destination Gray16
            else if (dstFormat == ArtPixelFormats.Gray16)
            {
                // Source is Grey8
                if (srcFormat == ArtPixelFormats.Gray8)
                {
                    byte* src = (byte*) srcPtr;
                    ushort* dst = (ushort*) dstPtr;
                    for (int i = 0; i < pixelLength; i++)
                    {
                        *dst++ = (ushort) (255*(*src++));
                    }
                }
                    // Source is Float
                else if (srcFormat == ArtPixelFormats.Float)
                {
                    // Floats are clamped to 0..65535 and then truncated, so no rescaling happens;
                    // a float image in 0..1 ends up almost entirely 0 or 1.
                    float* src = (float*) srcPtr;
                    ushort* dst = (ushort*) dstPtr;
                    for (int i = 0; i < pixelLength; i++)
                    {
                        *dst++ = (ushort) Math.Max(0, Math.Min(65535, *src++));
                    }
                }
                    // Source is Double
                else if (srcFormat == ArtPixelFormats.Double)
                {
                    double* src = (double*) srcPtr;
                    ushort* dst = (ushort*) dstPtr;
                    for (int i = 0; i < pixelLength; i++)
                    {
                        *dst++ = (ushort) Math.Max(0, Math.Min(65535, *src++));
                    }
                }
                    // Source is RGB
                else if (srcFormat == ArtPixelFormats.Bgr || srcFormat == ArtPixelFormats.Rgb ||
                         srcFormat.BytesPerPixel == 3)
                {
                    byte* src = (byte*) srcPtr;
                    ushort* dst = (ushort*) dstPtr;
                    for (int i = 0; i < pixelLength; i++)
                    {
                        *dst++ = (ushort) (255*(*src));
                        src += 3;
                    }
                }
            }
                // Destination Float
            else if (dstFormat == ArtPixelFormats.Float)
            {
                // Source is Grey8
                if (srcFormat == ArtPixelFormats.Gray8)
                {
                    // Widening to Float or Double keeps the raw level with no normalisation, e.g.
                    // Gray8 200 becomes 200.0.
                    byte* src = (byte*) srcPtr;
                    float* dst = (float*) dstPtr;
                    for (int i = 0; i < pixelLength; i++)
                    {
                        *dst++ = *src++;
                    }
                }
                    // Source is Grey16
                else if (srcFormat == ArtPixelFormats.Gray16)
                {
                    ushort* src = (ushort*) srcPtr;
                    float* dst = (float*) dstPtr;
                    for (int i = 0; i < pixelLength; i++)
                    {
                        *dst++ = *src++; // simple conversion: no gamma atm
                    }
                }
            }
                // Destination Double
            else if (dstFormat == ArtPixelFormats.Double)
            {
                // Source is Grey8
                if (srcFormat == ArtPixelFormats.Gray8)
                {
                    byte* src = (byte*) srcPtr;
                    double* dst = (double*) dstPtr;
                    for (int i = 0; i < pixelLength; i++)
                    {
                        *dst++ = *src++;
                    }
                }
                    // Source is Grey16
                else if (srcFormat == ArtPixelFormats.Gray16)
                {
                    ushort* src = (ushort*) srcPtr;
                    double* dst = (double*) dstPtr;
                    for (int i = 0; i < pixelLength; i++)
                    {
                        *dst++ = *src++; // simple conversion: no gamma atm
                    }
                }
            }
        }

        /// <summary>
        /// Return image with rectangle bound. Source image is not changed. Allocates new data
        /// </summary>
        /// <param name="rect">Rectangle to crop</param>
        /// <param name="sourceImage">Source image</param>
        /// <param name="destination">Destination image</param>
        /// <returns>Destination if not null, new image otherwise</returns>
        public static ArtImage SubImage(Rectangle rect, ArtImage sourceImage, ArtImage destination)
        {
            ArtImage retImage = destination;
            if (destination == null)
            {
                // Create new destination image
                retImage = new ArtImage();
                // A supplied destination is used as-is, so it must already have the source byte
                // depth and room for the cropped rectangle.
                retImage.SetSize(new Size(rect.Width, rect.Height), sourceImage.ByteDepth);
            }
            // Main cycle
            int srcSizeX = sourceImage.Width;
            // The rectangle is clipped only at its right and bottom edges against the source; Left
            // and Top are used as given and must be non-negative.
            int xLast = Math.Min(rect.Right, srcSizeX);
            int yLast = Math.Min(rect.Bottom, sourceImage.Height);

            unsafe
            {
                // Only 1- and 2-byte depths are copied. Any other depth returns the destination
                // without writing pixel data into it.
                switch (sourceImage.ByteDepth)
                {
                        // 8 bit images
                    case 1:
                        {
                            byte* srcPtr = sourceImage.DataBytePointer;
                            byte* dstPtrBegin = retImage.DataBytePointer;
                            // Each row is written at its own destination row. When the
                            // rectangle is clipped, the clipped part of each row keeps its
                            // initial contents.
                            for (int y = rect.Top; y < yLast; y++)
                            {
                                byte* dstPtr = dstPtrBegin + (y - rect.Top)*retImage.Width;
                                byte* srcRowPtr = srcPtr + rect.Left + y*srcSizeX;
                                for (int x = rect.Left; x < xLast; x++)
                                {
                                    *dstPtr++ = *srcRowPtr++;
                                }
                            }
                        }
                        break;
                        // 16 bit images
                    case 2:
                        {
                            ushort* srcPtr = sourceImage.DataUshortPointer;
                            ushort* dstPtrBegin = retImage.DataUshortPointer;
                            for (int y = rect.Top; y < yLast; y++)
                            {
                                ushort* dstPtr = dstPtrBegin + (y - rect.Top)*retImage.Width;
                                ushort* srcRowPtr = srcPtr + rect.Left + y*srcSizeX;
                                for (int x = rect.Left; x < xLast; x++)
                                {
                                    *dstPtr++ = *srcRowPtr++;
                                }
                            }
                        }
                        break;
                }
            }
            GC.KeepAlive(sourceImage);
            return retImage;
        }

        /// <summary>
        /// Paste one image to another image: source image will be cropped, if it is out
        /// of the destintion image
        /// </summary>
        /// <param name="point">Image location point</param>
        /// <param name="sourceImage">Source image</param>
        /// <param name="destImage">Destination image</param>
        public static void BurnImage(Point point, ArtImage sourceImage, ArtImage destImage)
        {
            if (sourceImage == null)
            {
                Logging.Trace(Logging.Type.Debug, "ArtImage.BurnImage", "Source image is null (not enough memory?)");
                return;
            }
            // Main cycle
            int dstSizeX = destImage.Width;
            // Width and height are clipped only where the source runs past the destination's right
            // or bottom edge, so point.X and point.Y must be non-negative. If the point lies
            // beyond the destination, the sizes become zero or negative and nothing is copied.
            int width = Math.Min(sourceImage.Width, dstSizeX - point.X);
            int height = Math.Min(sourceImage.Height, destImage.Height - point.Y);

            unsafe
            {
                // The switch is on the destination depth only, so the source must have the same
                // byte depth; other depths copy nothing.
                switch (destImage.ByteDepth)
                {
                    case 1:
                        {
                            byte* dstPtrBegin = destImage.DataBytePointer;
                            byte* srcPtr = sourceImage.DataBytePointer;
                            for (int y = 0; y < height; y++)
                            {
                                byte* srcRowPtr = srcPtr + y*sourceImage.Width;
                                byte* dstRowPtr = dstPtrBegin + point.X + (point.Y + y)*dstSizeX;
                                for (int x = 0; x < width; x++)
                                {
                                    *dstRowPtr++ = *srcRowPtr++;
                                }
                            }
                        }
                        break;
                    case 2:
                        {
                            ushort* dstPtrBegin = destImage.DataUshortPointer;
                            ushort* srcPtr = sourceImage.DataUshortPointer;
                            for (int y = 0; y < height; y++)
                            {
                                ushort* srcRowPtr = srcPtr + y*sourceImage.Width;
                                ushort* dstRowPtr = dstPtrBegin + point.X + (point.Y + y)*dstSizeX;
                                for (int x = 0; x < width; x++)
                                {
                                    *dstRowPtr++ = *srcRowPtr++;
                                }
                            }
                        }
                        break;
                }
            }
            GC.KeepAlive(destImage);
            GC.KeepAlive(sourceImage);
        }

        /// <summary>
        /// Paste one image to another image: source image will be cropped, if it is out
        /// of the destintion image
        /// </summary>
        /// <param name="point">Source image location point</param>
        /// <param name="srcRectangle">Source rect</param>
        /// <param name="sourceImage">Source image</param>
        /// <param name="destImage">Destination image</param>
        public static void BurnImage(Point point, Rectangle srcRectangle, ArtImage sourceImage, ArtImage destImage)
        {
            if (sourceImage == null)
            {
                Logging.Trace(Logging.Type.Debug, "ArtImage.BurnImage", "Source image is null (not enough memory?)");
                return;
            }
            // Main cycle
            int dstSizeX = destImage.Width;
            // The copied size is the smallest of the room left in the source right of and below the
            // rectangle's top-left, the rectangle size and the room left in the destination, so a
            // rectangle running past the source's right or bottom edge is clipped there.
            int width = Math.Min(Math.Min(sourceImage.Width - srcRectangle.Left, srcRectangle.Width), dstSizeX - point.X);
            int height = Math.Min(Math.Min(sourceImage.Height - srcRectangle.Top, srcRectangle.Height), destImage.Height - point.Y);

            unsafe
            {
                switch (destImage.ByteDepth)
                {
                    case 1:
                        {
                            byte* dstPtrBegin = destImage.DataBytePointer;
                            byte* srcPtr = sourceImage.DataBytePointer;

                            for (int y = 0; y < height; y++)
                            {
                                // Each row is addressed from the rectangle's top-left in the
                                // source, so the rows stay aligned even when the width is clipped.
                                byte* srcRowPtr = srcPtr + srcRectangle.Left + (srcRectangle.Top + y)*sourceImage.Width;
                                byte* dstRowPtr = dstPtrBegin + point.X + (point.Y + y)*dstSizeX;
                                for (int x = 0; x < width; x++)
                                {
                                    *dstRowPtr++ = *srcRowPtr++;
                                }
                            }
                        }
                        break;
                    case 2:
                        {
                            ushort* dstPtrBegin = destImage.DataUshortPointer;
                            ushort* srcPtr = sourceImage.DataUshortPointer;
                            for (int y = 0; y < height; y++)
                            {
                                ushort* srcRowPtr = srcPtr + srcRectangle.Left +
                                                    (srcRectangle.Top + y)*sourceImage.Width;
                                ushort* dstRowPtr = dstPtrBegin + point.X + (point.Y + y)*dstSizeX;
                                for (int x = 0; x < width; x++)
                                {
                                    *dstRowPtr++ = *srcRowPtr++;
                                }
                            }
                        }
                        break;
                }
            }
            GC.KeepAlive(destImage);
            GC.KeepAlive(sourceImage);
        }
    }
}
