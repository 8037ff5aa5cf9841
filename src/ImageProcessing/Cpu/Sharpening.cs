/*
 * CPU implementations of unsharp masking, convolution and deconvolution, point-spread kernel
 * generation, and image statistics. SharpeningClass builds a ProcessDescriptor from the source
 * image and passes raw data pointers to native CpuProcessing routines, or runs an ipDeconvolution
 * session tile by tile. Kernels that callers do not supply are created through _ipl.Sharpening and
 * then normalized. KernelClass fills float kernel buffers from a radial shape function and scales
 * them to unit sum. StatisticsClass gets metrics either from native routines or from managed loops
 * over histogram bins and pixel bytes.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Drawing;
using BraroTec.Peldarel.CommonImaging;
using BraroTec.Peldarel.Imaging.Art;
using BraroTec.Peldarel.Imaging.ImageProcessing.InterfaceImplementation;

namespace BraroTec.Peldarel.Imaging.ImageProcessing.Cpu
{
    /// <summary>
    /// CPU versions of USM and Convolution functions
    /// </summary>
    internal class SharpeningClass : SharpeningIPL
    {
        /// <summary>
        /// Shared processing context; it is used to reach Sharpening for kernel creation and is
        /// handed to every ipDeconvolution.
        /// </summary>
        private IPLclass _ipl;
        public SharpeningClass(IPLclass ipl)
        {
            _ipl = ipl;
        }

        /// <summary>
        /// Public interface
        /// </summary>
        /// <param name="src"></param>
        /// <param name="dst"></param>
        /// <param name="strength"></param>
        /// <param name="sigma"></param>
        /// <param name="tmp"></param>
        /// <returns></returns>
        public ArtImage Usm(ArtImage src, ArtImage dst, double strength, double sigma, ArtImage tmp)
        {
            // The descriptor comes from src alone, so destination and tmp are expected to share
            // src's layout.
            ProcessDescriptor dsc = IPLClass.MakeProcessDescriptor(src);

            ArtImage destination = dst;

            if (dst == null)
            {
                destination = src.CloneFormat();
            }

            // If no destination could be made, the error is logged and src is returned
            // unprocessed.
            if (destination == null)
            {
                Logging.Trace(Logging.Type.Error, "SHARPENING", "USM does not allocate the destination image.");
                return src;
            }

            // The native call takes sigma before strength, the reverse of this method's parameter
            // order; both are narrowed to float.
            BraroTec.PeldarelCpp.CpuProcessing.CAdvanced.Usm(src.DatastorageIntPtr, destination.DatastorageIntPtr, tmp == null ? IntPtr.Zero : tmp.DatastorageIntPtr, (float)sigma, (float)strength, dsc);

            return destination;
        }

        /// <summary>
        /// src[0] must be present and non-null, because the descriptor and the default destination
        /// are both taken from it.
        /// </summary>
        public ArtImage UsmAdvanced(Collection<ArtImage> src, ArtImage dst, double strength, double sigma, ArtImage tmp)
        {
            ProcessDescriptor dsc = IPLClass.MakeProcessDescriptor(src[0]);

            ArtImage destination = dst;
            if (dst == null)
            {
                destination = src[0].CloneFormat();
            }

            int frameCount = src.Count;

            IntPtr[] framePtrArray = new IntPtr[frameCount];
            // Frames are taken up to the first null entry. For example, [a, b, null, d] gives
            // frameCount 2, and d is ignored.
            for (int i = 0; i < frameCount; i++)
            {
                if (src[i] != null)
                {
                    framePtrArray[i] = src[i].DatastorageIntPtr;
                }
                else
                {
                    frameCount = i;
                    break;
                }
            }

            unsafe
            {
                // fixed pins the pointer array so its address stays valid while the native routine
                // reads it.
                fixed (IntPtr* tptrs = framePtrArray)
                {
                    BraroTec.PeldarelCpp.CpuProcessing.CAdvanced.UsmAdvanced(frameCount, tptrs, destination.DatastorageIntPtr, tmp == null ? IntPtr.Zero : tmp.DatastorageIntPtr, (float)sigma, (float)strength, dsc);
                    // Only tmp's raw pointer goes to native code, so KeepAlive holds the managed
                    // object until the call has returned.
                    GC.KeepAlive(tmp);
                }
            }
            return destination;
        }

        /// <summary>
        /// Direct convolution/correlation
        /// 
        /// </summary>
        /// <param name="src"></param>
        /// <param name="dst"></param>
        /// <param name="kernel"></param>
        /// <param name="strength"></param>
        /// <param name="kernelParms"></param>
        /// <returns></returns>
        public ArtImage ConvolutionDirect(ArtImage src, ArtImage dst, ArtImage kernel, double strength, KernelParameters kernelParms)
        {
            // A default kernel takes src's dimensions in float format. It is normalized after
            // generation, so the RelativePeak added during generation is included in the unit sum.
            if (kernel == null)
            {
                kernel = src.CloneDefinition(ArtPixelFormats.Float);

                kernel = _ipl.Sharpening.KernelGeneration(kernel, kernelParms);
                kernel = _ipl.Sharpening.KernelNormalization(kernel);

            }
            ProcessDescriptor dsc = IPLClass.MakeProcessDescriptor(src);

            try
            {
                ipDeconvolution db = new ipDeconvolution(_ipl);

                // dst is not allocated here: the caller's value, even null, is returned on
                // success, and null is returned only when an exception was caught and logged.
                db.Convolution(src, dst, kernel, (float)strength, dsc);
                return dst;
            }
            catch (Exception e)
            {
                Logging.Trace(Logging.Type.Error, "SHARPENING", "Direct convolution error:" + e.Message + "\r\n" + e.StackTrace);
            }
            return null;
        }


        /// <summary>
        /// Direct deconvolution
        /// </summary>
        /// <param name="src"></param>
        /// <param name="dst"></param>
        /// <param name="kernel"></param>
        /// <param name="strength"></param>
        /// <param name="kernelParms"></param>
        /// <returns></returns>
        public ArtImage DeconvolutionDirect(ArtImage src, ArtImage dst, ArtImage kernel, double strength, KernelParameters kernelParms)
        {
            // Same default kernel and the same success and error behaviour as ConvolutionDirect;
            // only the ipDeconvolution operation differs.
            if (kernel == null)
            {
                kernel = src.CloneDefinition(ArtPixelFormats.Float);

                kernel = _ipl.Sharpening.KernelGeneration(kernel, kernelParms);
                kernel = _ipl.Sharpening.KernelNormalization(kernel);

            }
            var nakedkernel = kernel.DatastorageIntPtr;

            ProcessDescriptor dsc = IPLClass.MakeProcessDescriptor(src);
            try
            {
                ipDeconvolution db = new ipDeconvolution(_ipl);

                db.Deconvolution(src, dst, kernel, (float)strength, dsc);
                return dst;
            }
            catch (Exception e)
            {
                Logging.Trace(Logging.Type.Error, "SHARPENING", "Direct deconvolution error:" + e.Message + "\r\n" + e.StackTrace);
            }
            return null;
        }


        /// <summary>
        /// The kernel by default is taken as one time shot with width x height = 64 x 64
        /// </summary>
        /// <param name="kernel"></param>
        /// <param name="parms"></param>
        /// <returns></returns>
        public ArtImage KernelGeneration(ArtImage kernel, KernelParameters parms)
        {
            KernelClass kg = new KernelClass();
            return kg.KernelGeneration(kernel, parms);

        }


        /// <summary>
        /// The kernel is normalized to have the sum of all values  = 1
        /// </summary>
        /// <param name="kernel"></param>
        /// <returns></returns>
        public ArtImage KernelNormalization(ArtImage kernel)
        {
            KernelClass kg = new KernelClass();
            return kg.KernelNormalization(kernel);
        }

        /// <summary>
        /// Iterations are use to improve the final image reconstructed
        /// The kernel can be tuned with KernelParameters to compensate for defocusing 
        /// and/ or spherical aberration
        /// </summary>
        /// <param name="src"></param>
        /// <param name="dst"></param>
        /// <param name="kernel">Kernel is actually PSV= Point Spread Valule or Dispertion function</param>
        /// <param name="strength"></param>
        /// <param name="MaxIterations"></param>
        /// <returns></returns>
        public ArtImage DeconvolutionMLE(ArtImage src, ArtImage dst, ArtImage kernel, double strength, int MaxIterations, KernelParameters kernelParms)
        {
            // When dst is null it starts as a full copy of src, so any area no tile writes keeps
            // the source pixels.
            ProcessDescriptor dsc = IPLClass.MakeProcessDescriptor(src);

            if (dst == null)
            {
                dst = src.CloneImage();
            }
            try
            {
                ipDeconvolution db = new ipDeconvolution(_ipl);

                // Tiles are squares whose side is the shorter image side, so that side always
                // gives exactly one tile and tiling happens only along the longer side. For
                // example, 1000 x 600 gives side 600, width 2 (rounded up) and height 1.
                int fragmentedImageSize = Math.Min(src.Width, src.Height);

                int width = (src.Width % fragmentedImageSize == 0) ? src.Width / fragmentedImageSize : 1 + (src.Width / fragmentedImageSize);
                int height = (src.Height % fragmentedImageSize == 0) ? src.Height / fragmentedImageSize : 1 + (src.Height / fragmentedImageSize);

                if (kernel == null)
                {
                    // The default kernel matches the tile size, not the full image.
                    kernel = new ArtImage(new Size(fragmentedImageSize, fragmentedImageSize), ArtPixelFormats.Float);

                    kernel = _ipl.Sharpening.KernelGeneration(kernel, kernelParms);
                    kernel = _ipl.Sharpening.KernelNormalization(kernel);

                }

                for (int i = 0; i < width; i++)
                    for (int j = 0; j < height; j++)
                    {
                        // Each tile gets its own copy of the kernel, so whatever the iterations do
                        // to kk stays with that tile.
                        ArtImage kk = kernel.CloneImage();
                        // The last tile is clamped flush with the far edge, so it overlaps the
                        // previous tile instead of running past the image. In the 1000 x 600 case,
                        // tile 1 starts at x = 400, not 600.
                        int squareX = Math.Min(i * fragmentedImageSize, src.Width - fragmentedImageSize);
                        int squareY = Math.Min(j * fragmentedImageSize, src.Height - fragmentedImageSize);
                        ArtImage im = src.SubImage(new Rectangle(squareX, squareY, fragmentedImageSize, fragmentedImageSize));

                        // The session is given the tile and the whole dst, and it must be released
                        // before the next tile is initialised.
                        db.InitMLE(im, dst, kk, (float)strength, dsc);


                        ArtImage rdst = null;


                        // rdst holds the result of the last step. With MaxIterations of zero or
                        // less it stays null, the clone below throws, and the method logs the
                        // error and returns null.
                        for (int m = 0; m < MaxIterations; m++)
                        {
                            Logging.Trace(Logging.Type.Debug, "DeconvolutionMLE", string.Format("MLE iteration: {0}", m));
                            rdst = db.SingleStepIterationMLE();
                        }

                        // The result is copied into an image of the source tile's pixel format
                        // before ReleaseMLE closes the session that produced rdst.
                        ArtImage imageToBurn = rdst.CloneImageDefinition(im.Format);
                        imageToBurn.CopyDataFrom(rdst);
                        db.ReleaseMLE();
                        // Every tile except the first in each direction skips a band at its
                        // leading edges when written back: 64 pixels, or its overlap with the
                        // previous tile when that is narrower, so no pixel is left unwritten. The
                        // first tile keeps its whole area, so the image edge is still covered.
                        const int maxBorder = 64;
                        // Worked case for 1000 x 600: tile 1 has i * 600 - 400 = 200 pixels of
                        // overlap, so the offset is 64, and pixels 64..599 of the tile land at x =
                        // 464..999. For 1200 x 600 the tiles do not overlap, and the offset is 0.
                        int borderOffsetX = Math.Min(maxBorder, i * fragmentedImageSize - squareX);
                        int borderOffsetY = Math.Min(maxBorder, j * fragmentedImageSize - squareY);
                        if (i == 0)
                            borderOffsetX = 0;
                        if (j == 0)
                            borderOffsetY = 0;
                        // Tiles are written back in order, i outer and j inner, so a later tile
                        // overwrites the parts it overlaps in the output, except for its skipped
                        // leading band.
                        dst.BurnImage(new Point(squareX + borderOffsetX, squareY + borderOffsetY),
                                            new Rectangle(borderOffsetX, borderOffsetY, fragmentedImageSize - borderOffsetX, fragmentedImageSize - borderOffsetY),
                                            imageToBurn);
                    }

                return dst;
            }
            catch (Exception e)
            {
                Logging.Trace(Logging.Type.Error, "DeconvolutionMLE", "Error:" + e.Message + "\r\n" + e.StackTrace);
            }
            return null;
        }

        /// <summary>
        /// Same tiling, kernel default and write-back as DeconvolutionMLE, but each iteration runs
        /// the blind MLE step.
        /// </summary>
        public ArtImage DeconvolutionBlindMLE(ArtImage src, ArtImage dst, ArtImage kernel, double strength, int MaxIterations, KernelParameters kernelParms)
        {
            ProcessDescriptor dsc = IPLClass.MakeProcessDescriptor(src);

            if (dst == null)
            {
                dst = src.CloneImage();
            }
            try
            {
                ipDeconvolution db = new ipDeconvolution(_ipl);

                int fragmentedImageSize = Math.Min(src.Width, src.Height);

                int width = (src.Width % fragmentedImageSize == 0) ? src.Width / fragmentedImageSize : 1 + (src.Width / fragmentedImageSize);
                int height = (src.Height % fragmentedImageSize == 0) ? src.Height / fragmentedImageSize : 1 + (src.Height / fragmentedImageSize);

                if (kernel == null)
                {
                    kernel = new ArtImage(new Size(fragmentedImageSize, fragmentedImageSize), ArtPixelFormats.Float);

                    kernel = _ipl.Sharpening.KernelGeneration(kernel, kernelParms);
                    kernel = _ipl.Sharpening.KernelNormalization(kernel);

                }

                for (int i = 0; i < width; i++)
                    for (int j = 0; j < height; j++)
                    {
                        ArtImage kk = kernel.CloneImage();
                        int squareX = Math.Min(i * fragmentedImageSize, src.Width - fragmentedImageSize);
                        int squareY = Math.Min(j * fragmentedImageSize, src.Height - fragmentedImageSize);
                        ArtImage im = src.SubImage(new Rectangle(squareX, squareY, fragmentedImageSize, fragmentedImageSize));

                        db.InitMLE(im, dst, kk, (float)strength, dsc);


                        ArtImage rdst = null;


                        for (int m = 0; m < MaxIterations; m++)
                        {
                            Logging.Trace(Logging.Type.Debug, "DeconvolutionBlindMLE",
                                string.Format("MLE iteration: {0}", m));
                            // Only the result of the final step is written back to dst.
                            rdst = db.SingleStepIterationBlindMLE();
                        }

                        ArtImage imageToBurn = rdst.CloneImageDefinition(im.Format);
                        imageToBurn.CopyDataFrom(rdst);
                        db.ReleaseMLE();
                        // As in DeconvolutionMLE, only the first tile in each direction keeps its
                        // leading band.
                        const int maxBorder = 64;
                        int borderOffsetX = Math.Min(maxBorder, i * fragmentedImageSize - squareX);
                        int borderOffsetY = Math.Min(maxBorder, j * fragmentedImageSize - squareY);
                        if (i == 0)
                            borderOffsetX = 0;
                        if (j == 0)
                            borderOffsetY = 0;
                        dst.BurnImage(new Point(squareX + borderOffsetX, squareY + borderOffsetY),
                                            new Rectangle(borderOffsetX, borderOffsetY, fragmentedImageSize - borderOffsetX, fragmentedImageSize - borderOffsetY),
                                            imageToBurn);
                    }

                return dst;
            }
            catch (Exception e)
            {
                Logging.Trace(Logging.Type.Error, "DeconvolutionBlindMLE",
                    "Error:" + e.Message + "\r\n" + e.StackTrace);
            }
            return null;
        }
        /// <summary>
        /// Same tiling and write-back as DeconvolutionMLE. Each tile opens an APEX session with
        /// InitAPEX and closes it with ReleaseAPEX, while the iterations call
        /// SingleStepIterationMLE.
        /// </summary>
        public ArtImage DeconvolutionSECB(ArtImage src, ArtImage dst, ArtImage kernel, double strength, int MaxIterations, KernelParameters kernelParms)
        {
            ProcessDescriptor dsc = IPLClass.MakeProcessDescriptor(src);

            if (dst == null)
            {
                dst = src.CloneImage();
            }
            try
            {
                ipDeconvolution db = new ipDeconvolution(_ipl);

                int fragmentedImageSize = Math.Min(src.Width, src.Height);

                int width = (src.Width % fragmentedImageSize == 0) ? src.Width / fragmentedImageSize : 1 + (src.Width / fragmentedImageSize);
                int height = (src.Height % fragmentedImageSize == 0) ? src.Height / fragmentedImageSize : 1 + (src.Height / fragmentedImageSize);

                if (kernel == null)
                {
                    kernel = new ArtImage(new Size(fragmentedImageSize, fragmentedImageSize), ArtPixelFormats.Float);

                    kernel = _ipl.Sharpening.KernelGeneration(kernel, kernelParms);
                    kernel = _ipl.Sharpening.KernelNormalization(kernel);

                }

                for (int i = 0; i < width; i++)
                    for (int j = 0; j < height; j++)
                    {
                        ArtImage kk = kernel.CloneImage();
                        int squareX = Math.Min(i * fragmentedImageSize, src.Width - fragmentedImageSize);
                        int squareY = Math.Min(j * fragmentedImageSize, src.Height - fragmentedImageSize);
                        ArtImage im = src.SubImage(new Rectangle(squareX, squareY, fragmentedImageSize, fragmentedImageSize));

                        db.InitAPEX(im, dst, kk, (float)strength, dsc);


                        ArtImage rdst = null;


                        for (int m = 0; m < MaxIterations; m++)
                        {
                            Logging.Trace(Logging.Type.Debug, "DeconvolutionSECB",
                                string.Format("MLE iteration: {0}", m));
                            rdst = db.SingleStepIterationMLE();
                        }

                        // Copied out before ReleaseAPEX, as in the MLE variants. A non-positive
                        // MaxIterations again ends in the logged error and a null return.
                        ArtImage imageToBurn = rdst.CloneImageDefinition(im.Format);
                        imageToBurn.CopyDataFrom(rdst);
                        db.ReleaseAPEX();
                        // Border rule identical to DeconvolutionMLE: the first tile in each
                        // direction keeps its full area.
                        const int maxBorder = 64;
                        int borderOffsetX = Math.Min(maxBorder, i * fragmentedImageSize - squareX);
                        int borderOffsetY = Math.Min(maxBorder, j * fragmentedImageSize - squareY);
                        if (i == 0)
                            borderOffsetX = 0;
                        if (j == 0)
                            borderOffsetY = 0;
                        dst.BurnImage(new Point(squareX + borderOffsetX, squareY + borderOffsetY),
                                            new Rectangle(borderOffsetX, borderOffsetY, fragmentedImageSize - borderOffsetX, fragmentedImageSize - borderOffsetY),
                                            imageToBurn);
                    }

                return dst;
            }
            catch (Exception e)
            {
                Logging.Trace(Logging.Type.Error, "DeconvolutionSECB",
                    "Error:" + e.Message + "\r\n" + e.StackTrace);
            }
            return null;
        }


        /// <summary>
        /// Gaussian blur of src into dst (a new image when null). The order is not used. A blur in
        /// place goes through tmp, or a new scratch image, and is copied back.
        /// </summary>
        public ArtImage Gauss(ArtImage src, ArtImage dst, double sigma, int order, ArtImage tmp)
        {
            ProcessDescriptor dsc = IPLClass.MakeProcessDescriptor(src);
            ArtImage destination = dst ?? src.CloneFormat();
            // When the caller blurs in place, the native blur is given a separate output buffer,
            // so input and output are never the same memory.
            ArtImage target = destination == src ? (tmp ?? src.CloneFormat()) : destination;
            BraroTec.PeldarelCpp.CpuProcessing.CBasic.GaussBlur(src.DatastorageIntPtr, target.DatastorageIntPtr, dsc, (float)sigma);
            if (target != destination)
                destination.CopyDataFrom(target);
            return destination;
        }

        /// <summary>
        /// Evens out the illumination by the Gaussian background of the given sigma (kept in tmp
        /// when given): BlackCompensation stays the black level, the background is brought to
        /// ExpectedAveragedValue, and the result is blended with src by strength. The order is not
        /// used.
        /// </summary>
        public ArtImage LightCompensation(ArtImage src, ArtImage dst, double sigma, int order, ArtImage tmp,
                                            int BlackCompensation, double ExpectedAveragedValue, double strength)
        {
            ProcessDescriptor dsc = IPLClass.MakeProcessDescriptor(src);
            ArtImage destination = dst ?? src.CloneFormat();
            // The background must fill tmp, or a fresh image, before LightCompensation runs,
            // because that call reads src and background together.
            ArtImage background = tmp ?? src.CloneFormat();
            BraroTec.PeldarelCpp.CpuProcessing.CBasic.GaussBlur(src.DatastorageIntPtr, background.DatastorageIntPtr, dsc, (float)sigma);
            BraroTec.PeldarelCpp.CpuProcessing.CLocalFilters.LightCompensation(src.DatastorageIntPtr, background.DatastorageIntPtr, destination.DatastorageIntPtr, dsc,
                BlackCompensation, (float)ExpectedAveragedValue, (float)strength);
            return destination;
        }
    }



    /// <summary>
    /// Class to simulate 
    /// </summary>
    internal class KernelClass
    {
        /// <summary>
        /// Shape value at integer offset (x, y), measured from (CenterX, CenterY) and scaled by
        /// SigmaX. Unknown shape types fall through to the Gaussian.
        /// </summary>
        public double psv(int x, int y, KernelParameters parms)
        {
            double sigma = parms.SigmaX;
            // Example: offset (1, 1) from the centre with SigmaX 2 gives radius ≈ 1.414 and arg ≈
            // 0.707.
            double rr = (x - parms.CenterX) * (x - parms.CenterX) + (y - parms.CenterY) * (y - parms.CenterY);
            double radius = Math.Sqrt(rr);
            double arg = radius / sigma;
            double result = 0.0;
            switch (parms.KernelShapeType)
            {
                default: //Gaussian
                    // In that example the Gaussian value is exp(-0.5) ≈ 0.607, and at arg = 1 it
                    // falls to about 0.368.
                    result = Math.Exp(-(arg * arg));
                    break;
                case PsvKernelShapeType.GeneralizedGaussian:
                    // Alpha sets the falloff: Alpha 2 reproduces the Gaussian case, and Alpha 1
                    // gives exp(-arg).
                    result = Math.Exp(-(Math.Pow(arg, parms.Alpha)));
                    break;
                case PsvKernelShapeType.BesselJ0:
                    if (radius == 0.0) radius = 0.000001;
                    result = AdvancedMath.BesselJ0(arg);
                    break;
                case PsvKernelShapeType.BesselJ1:
                    // At the centre, arg is replaced by 0.1 to avoid 0/0 in J1(arg)/arg. The
                    // earlier assignment of 1.0 is overwritten.
                    if (radius == 0.0)
                    {
                        result = 1.0;
                        arg = 0.1;
                        result = AdvancedMath.BesselJ1(arg) / arg;
                    }
                    else
                    {
                        result = AdvancedMath.BesselJ1(arg) / arg;
                    }
                    // Squaring makes the J1 profile non-negative.
                    result *= result;
                    break;
                case PsvKernelShapeType.Sin2:
                    if (radius == 0.0) result = 1.0;
                    else
                    {
                        result = Math.Sin(arg);
                        result *= result;
                        // sin²(arg)/arg²; the centre takes the limit value 1. Example: arg = π/2
                        // gives 1/(π²/4) ≈ 0.405.
                        result /= arg * arg;
                    }

                    break;
                case PsvKernelShapeType.Cylinder:
                    // A flat disc of height 1 whose radius is SigmaX; points farther out are 0.
                    if (arg <= 1.0) result = 1.0;
                    else result = 0.0;
                    break;
            }
            return result;
        }

        /// <summary>
        /// Builds a kernel centred in the buffer at (width/2, height/2), covering offsets -fg..+fg
        /// in each direction, and adds RelativePeak at that centre.
        /// </summary>
        public unsafe ArtImage KernelGeneration_New(ArtImage kernel, KernelParameters parms)
        {
            int width = kernel.Width;
            int height = kernel.Height;
            int totalSize = height * width;
            // The half-extent is capped below half the kernel size, so the centred patch, 2 * fg + 1
            // wide, stays inside the buffer.
            int fgWidth = Math.Min(parms.KernelSize, (width - 1) / 2);
            int fgHeight = Math.Min(parms.KernelSize, (height - 1) / 2);
            int x, k;
            float* dst;

            int i = 0;
            int j;
            dst = (float*)kernel.DataPointer;
            for (i = 0; i < totalSize; i++)
            {
                *dst++ = 0;
            }

            dst = (float*)kernel.DataPointer;
            // For width 64 the centre is column 32, and fgWidth is at most 31, so columns 1..63
            // can be filled.
            x = width / 2;
            k = height / 2;
            int foff;


            i = k - fgHeight;

            for (; i < k + fgHeight + 1; i++)
            {
                foff = i * width;
                for (j = x - fgWidth; j < x + fgWidth + 1; j++)
                {
                    dst[foff + j] = (float)psv(j - x, i - k, parms);
                }
            }

            ///Here we solely adding intensity at the location of the focal spot:
            dst[k * width + x] = dst[k * width + x] + (float)parms.RelativePeak;
            return kernel;
        }
        /// <summary>
        /// Builds the kernel in wrap-around form with the origin at pixel (0, 0). Offset (j, i) is
        /// written at row i, column j, and also mirrored to column width - j and row height - i, so
        /// negative offsets sit at the far edges.
        /// </summary>
        public unsafe ArtImage KernelGeneration(ArtImage kernel, KernelParameters parms)
        {
            int width = kernel.Width;
            int height = kernel.Height;
            int totalSize = height * width;
            // Example: width 64 and KernelSize 3 give fgWidth 3. Row 0 gets columns 0, 1, 2 and
            // the mirrors 63, 62, which is offsets -2..+2, so the patch is 2 * fg - 1 wide.
            int fgWidth = Math.Min(parms.KernelSize, width / 2);
            int fgHeight = Math.Min(parms.KernelSize, height / 2);
            int i, j;
            int start = 0;

            float* dst;
            dst = (float*)kernel.DataPointer;
            for (i = 0; i < totalSize; i++)
            {
                *dst++ = 0;
            }
            dst = (float*)kernel.DataPointer;
            start = 0;
            // The buffer is zeroed first, so everything outside the patch stays 0. Mirrored cells
            // reuse psv of the positive offset, which makes the kernel symmetric about the origin.
            for (i = 0; i < fgHeight; i++)
            {
                for (j = 0; j < fgWidth; j++)
                    dst[start + j] = (float)psv(j, i, parms);

                for (j = 1; j < fgWidth; j++)
                    dst[start + width - j] = (float)psv(j, i, parms);

                start += width;
            }
            // start begins one past the last row, so the first pass writes row height - 1 (offset
            // 1); offset 0 is not repeated because it was written at row 0.
            start = height * width;
            for (i = 1; i < fgHeight; i++)
            {
                start -= width;
                for (j = 0; j < fgWidth; j++)
                    dst[start + j] = (float)psv(j, i, parms);

                for (j = 1; j < fgWidth; j++)
                    dst[start + width - j] = (float)psv(j, i, parms);
            }

            ///Here we solely adding intensity at the location of the focal spot:
            dst[0] = dst[0] + (float)parms.RelativePeak;
            // RelativePeak is added at dst[0], the origin in this layout, after the shape values
            // are filled in.
            return kernel;
        }
        /// <summary>
        /// Treats the buffer as Width * Height contiguous floats. The total is summed in double,
        /// and every value is divided by it, so the kernel then sums to about 1. A zero total gives
        /// non-finite values.
        /// </summary>
        public unsafe ArtImage KernelNormalization(ArtImage kernel)
        {
            int width = kernel.Width;
            int height = kernel.Height;
            int totalSize = height * width;
            byte* dstbuffer = (byte*)kernel.DataPointer;
            float* fdstbuffer = (float*)dstbuffer;
            double sum = 0;

            for (int i = 0; i < totalSize; i++)
                sum += *fdstbuffer++;

            fdstbuffer = (float*)dstbuffer;
            for (int i = 0; i < totalSize; i++)
                *fdstbuffer++ /= (float)sum;

            return kernel;
        }
    }


    /// <summary>
    /// CPU version of image statistics and metrics
    /// </summary>
    internal class StatisticsClass : StatisticsIPL
    {

        /// <summary>
        /// Stored by the constructor; the methods shown do not read it.
        /// </summary>
        private IPLclass _ipl;
        public StatisticsClass(IPLclass ipl)
        {
            _ipl = ipl;
        }

        /// <summary>
        /// The native call yields a summed difference. It is averaged over Width * Height pixels
        /// and then square-rooted, so a total of 400 over 100 pixels gives sqrt(4) = 2.
        /// </summary>
        public double SquareRootDifference(ArtImage src1, ArtImage src2)
        {
            ProcessDescriptor dsc = IPLClass.MakeProcessDescriptor(src1);

            double sumsqrdif = BraroTec.PeldarelCpp.CpuProcessing.CNoiseFilters.SquareRootDifference(src1.DatastorageIntPtr, src2.DatastorageIntPtr, dsc);
            sumsqrdif /= (src1.Width * src1.Height);
            sumsqrdif = Math.Sqrt(sumsqrdif);
            // For 2-byte pixels the result is further divided by 255.
            if (src1.ByteDepth == 2)
            {
                sumsqrdif /= 255;
            }
            return sumsqrdif;
        }

        /// <summary>
        /// Histogram generation and metrics calculation
        /// </summary>
        /// <param name="src"></param>
        /// <param name="refHistogramDescriptor"></param>
        /// <returns></returns>
        public HistogramDescriptor Histogram(ArtImage src, HistogramDescriptor refHistogramDescriptor)
        {
            // The counts go into a fresh descriptor; all statistics below use channel 0 only.
            HistogramDescriptor dsc = new HistogramDescriptor();

            int i, j;
            int binCount = dsc.BinCount;
            int channelCount = dsc.ChannelCount;

            for (i = 0; i < binCount; i++)
                for (j = 0; j < channelCount; j++)
                    dsc.histogram[i, j] = 0;

            cpuHistogram.Histogram(src, dsc.histogram);
            dsc.NonZeroBinCount = 0;
            int psum = 0;
            bool findMinBin = true;
            dsc.MinBinIndex = 0;
            dsc.MaxBinIndex = dsc.BinCount - 1;
            dsc.MaxHistogramValue = 1;
            int sum = 0;
            float mean = 0;

            // A single pass gathers the peak bin count, the total count, the index-weighted sum
            // for the mean, the non-zero bin count and the first occupied bin.
            for (i = 0; i < binCount; i++)
            {
                int val = dsc.histogram[i, 0];
                if (dsc.MaxHistogramValue < val) dsc.MaxHistogramValue = val;
                sum += val;
                mean += (float)val * i;
                if (val != 0)
                {
                    dsc.NonZeroBinCount++;
                    if (findMinBin)
                    {
                        dsc.MinBinIndex = i;
                        findMinBin = false;
                    }
                }
            }

            // Searching down from the top bin finds the last occupied bin. If every bin is empty,
            // MaxBinIndex keeps BinCount - 1 and MinBinIndex keeps 0.
            for (i = binCount - 1; i >= 0; i--)
            {
                if (dsc.histogram[i, 0] != 0)
                {
                    dsc.MaxBinIndex = i;
                    break;
                }
            }


            // The threshold is 2% of the average bin count. For example, 256 bins and 1,280,000
            // samples give 1,280,000 / 12,800 = 100, so an end bin with more than 100 samples
            // marks clipping.
            int mincrop = sum / (binCount * 50); //2%

            dsc.MinClipping = false;
            dsc.MaxClipping = false;
            dsc.MinClipCount = dsc.histogram[0, 0];
            dsc.MaxClipCount = dsc.histogram[binCount - 1, 0];
            dsc.TotalClipCount = dsc.histogram[binCount - 1, 0] + dsc.histogram[0, 0];
            if (dsc.histogram[0, 0] > mincrop) dsc.MinClipping = true;
            if (dsc.histogram[binCount - 1, 0] > mincrop) dsc.MaxClipping = true;

            psum = 0;
            // The median is the first bin where the running count exceeds half the total. Counts
            // [3, 2, 5] with total 10 give running sums 3, 5, 10, so the median is bin 2.
            for (i = 0; i < binCount; i++)
            {
                psum += dsc.histogram[i, 0];
                if (psum > sum / 2)
                {
                    dsc.Median = i;
                    break;
                }
            }

            // An empty histogram returns here, so Median, Mean, the sigmas and SumBins are left as
            // the new descriptor had them.
            if (sum == 0)
            {
                return dsc;
            }

            mean /= sum;
            dsc.Mean = mean;
            float moment2 = 0.0f, moment3 = 0.0f, moment4 = 0.0f;
            for (i = 0; i < binCount; i++)
            {
                float val1 = (i - mean);
                float val2 = val1 * val1;
                float val = val2 * dsc.histogram[i, 0];
                moment2 += val;
                moment3 += val * val1;
                moment4 += val * val2;
            }
            // Sigma2 is the standard deviation of the bin index, weighted by the counts.
            dsc.Sigma2 = (float)Math.Sqrt(moment2 / sum);
            // Sigma3 is the cube root of the magnitude of the third central moment. The sign is
            // restored afterwards, so left skew gives a negative value.
            dsc.Sigma3 = (float)Math.Pow(Math.Abs(moment3) / sum, 1.0 / 3.0);

            if (moment3 < 0) dsc.Sigma3 = -dsc.Sigma3;
            // Sigma4 is the fourth root of the fourth central moment.
            dsc.Sigma4 = (float)Math.Sqrt(Math.Sqrt(moment4 / sum));

            dsc.SumBins = sum;
            return dsc;
        }

        /// <summary>
        /// images[0] must be non-null, since the descriptor comes from it. shifts needs an entry
        /// for every frame up to the first null image, which ends the frame list as in UsmAdvanced.
        /// </summary>
        unsafe public void SimpleStatistics(System.Collections.Generic.List<ArtImage> images, PointF[] shifts, ArtImage dst, ref ExtendedHistogramDescriptor histogramDescriptor, bool isMedian)
        {
            ProcessDescriptor dsc = IPLClass.MakeProcessDescriptor(images[0]);

            int frameCount = images.Count;

            IntPtr[] framePtrArray = new IntPtr[frameCount];
            Point[] pointArray = new Point[frameCount];
            for (int i = 0; i < frameCount; i++)
            {
                if (images[i] != null)
                {
                    framePtrArray[i] = images[i].DatastorageIntPtr;

                    // Shifts are rounded to whole pixels with Math.Round's default to-even rule,
                    // so 2.5 becomes 2 and 3.5 becomes 4.
                    var intPoint = new Point(
                        (int)Math.Round(shifts[i].X),
                        (int)Math.Round(shifts[i].Y));
                    pointArray[i] = intPoint;
                }
                else
                {
                    frameCount = i;
                    break;
                }
            }

            // The descriptor is cleared before the native routine fills it.
            histogramDescriptor.Reset();

            fixed (IntPtr* tptrs = framePtrArray)
            {
                fixed (Point* points = pointArray)
                {
                    // Both arrays stay pinned for the whole native call.
                    BraroTec.PeldarelCpp.CpuProcessing.CStatistics.SimpleStatistics(frameCount, tptrs, points, dst.DatastorageIntPtr, dsc,
                                                                                       histogramDescriptor, isMedian);
                    GC.KeepAlive(dst);
                }
            }
        }

        /// <summary>
        /// Simplest metrics calculation
        /// </summary>
        /// <param name="src"></param>
        /// <returns></returns>
        public double Average(ArtImage src)
        {
            // The average is computed entirely in native code from src's descriptor.
            ProcessDescriptor dsc = IPLClass.MakeProcessDescriptor(src);
            return BraroTec.PeldarelCpp.CpuProcessing.CStatistics.Average(src.DatastorageIntPtr, dsc);
        }


        /// <summary>
        /// Another simple metrics calculation
        /// </summary>
        /// <param name="src"></param>
        /// <returns></returns>
        public PointDouble GravityCenter(ArtImage src)
        {
            try
            {
                Logging.Trace("Gravity:" + src.ByteDepth);
                ProcessDescriptor dsc = IPLClass.MakeProcessDescriptor(src);
                return BraroTec.PeldarelCpp.CpuProcessing.CStatistics.GravityCenter(src.DatastorageIntPtr, dsc);
            }
            catch (Exception e)
            {
                Logging.Trace(Logging.Type.Error, "Gravity", "Exception:" + e.Message);
                // The exception is logged and then rethrown unchanged, so callers still see the
                // failure.
                throw;
            }
        }

        /// <summary>
        /// Reads one byte per pixel with a row step of exactly Width bytes, and sums every column
        /// into xi and every row into yi.
        /// </summary>
        public unsafe PointDouble MaximumCenter(ArtImage image)
        {
            PointDouble maxCross = new PointDouble();
            double[] xi = new double[image.Width];
            double[] yi = new double[image.Height];
            for (int i = 0; i < image.Width; i++)
            {
                xi[i] = 0.0;
            }
            for (int i = 0; i < image.Height; i++)
            {
                yi[i] = 0.0;
            }
            byte* ptr = image.DataBytePointer;
            for (int y = 0; y < image.Height; y++)
            {
                for (int x = 0; x < image.Width; x++)
                {
                    xi[x] += ptr[x];
                    yi[y] += ptr[x];
                }
                ptr += image.Width;
            }
            double maxSum = 0;
            // Each coordinate is the first index with the largest sum, since ties keep the earlier
            // index. An all-zero image leaves the coordinates as new PointDouble() set them.
            for (int i = 0; i < image.Width; i++)
            {
                if (xi[i] > maxSum)
                {
                    maxSum = xi[i];
                    maxCross.x = i;
                }
            }

            maxSum = 0;
            for (int i = 0; i < image.Height; i++)
            {
                if (yi[i] > maxSum)
                {
                    maxSum = yi[i];
                    maxCross.y = i;
                }
            }
            return maxCross;
        }



        /// <summary>
        /// Builds the same column and row profiles as MaximumCenter, then takes a width around each
        /// profile's peak.
        /// </summary>
        public unsafe SpotParameters SpotCrossSections(ArtImage image)
        {
            PointDouble max = new PointDouble();
            PointDouble sigma = new PointDouble();

            double[] xi = new double[image.Width];
            double[] yi = new double[image.Height];
            for (int i = 0; i < image.Width; i++)
            {
                xi[i] = 0.0;
            }
            for (int i = 0; i < image.Height; i++)
            {
                yi[i] = 0.0;
            }
            byte* ptr = image.DataBytePointer;
            for (int y = 0; y < image.Height; y++)
            {
                for (int x = 0; x < image.Width; x++)
                {
                    xi[x] += ptr[x];
                    yi[y] += ptr[x];
                }
                ptr += image.Width;
            }
            double maxSum = 0;
            for (int i = 0; i < image.Width; i++)
            {
                if (xi[i] > maxSum)
                {
                    maxSum = xi[i];
                    max.x = i;
                }
            }

            // The spread is measured around the peak index, not the mean. Profile [1, 2, 1] with
            // its peak at 1 gives (1 + 0 + 1) / 4 = 0.5, so sigma ≈ 0.707.
            double sum = 0.0;
            double total = 0.0;
            for (int i = 0; i < image.Width; i++)
            {
                double offset = (i - max.x);
                double weightedSquare = offset * offset * xi[i];
                sum += weightedSquare;
                total += xi[i];
            }
            // An all-zero profile makes total 0, and sigma becomes NaN.
            sigma.x = Math.Sqrt(sum / total);


            maxSum = 0;
            for (int i = 0; i < image.Height; i++)
            {
                if (yi[i] > maxSum)
                {
                    maxSum = yi[i];
                    max.y = i;
                }
            }
            sum = 0.0;
            total = 0.0;
            for (int i = 0; i < image.Height; i++)
            {
                double offset = (i - max.y);
                double weightedSquare = offset * offset * yi[i];
                sum += weightedSquare;
                total += yi[i];
            }
            sigma.y = Math.Sqrt(sum / total);

            return new SpotParameters(max, sigma);
        }
    }


}
