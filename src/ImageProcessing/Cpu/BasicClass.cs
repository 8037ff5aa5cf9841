/*
 * Exposes arithmetic, blending, blur, gradient and resize operations on ArtImage objects by
 * forwarding raw data pointers to native routines in CBasic and CMixing. Each method first builds
 * a ProcessDescriptor from its first source image with IPLClass.MakeProcessDescriptor and passes
 * that one descriptor for every buffer, so second sources and destinations must share that layout.
 * Most methods write into a caller-supplied dst and return it. InvertEx, Gradient with a null dst,
 * and Interpolate allocate their result from the source image instead.
 */
using System;

using System.Drawing;

using BraroTec.Peldarel.Imaging.Art;
using BraroTec.Peldarel.Imaging.ImageProcessing.InterfaceImplementation;
using BraroTec.PeldarelCpp.CpuProcessing;
using BraroTec.Peldarel.CommonImaging;


namespace BraroTec.Peldarel.Imaging.ImageProcessing.Cpu
{
    /// <summary>
    /// Basic arithmetic and filtering operations on images
    /// </summary>
    public class BasicClass : BasicIPL
    {
        /// <summary>
        /// IPL
        /// </summary>
        private IPLclass _ipl;

        /// <summary>
        /// Setup the basic operations object
        /// </summary>
        /// <param name="ipl"></param>
        public BasicClass(IPLclass ipl)
        {
            _ipl = ipl;
        }

        /// <summary>
        /// Inverts the image in place
        /// </summary>
        /// <param name="src"></param>
        public void Invert(ArtImage src)
        {
            ProcessDescriptor descriptor = IPLClass.MakeProcessDescriptor(src);
            // Passing the same pointer as source and destination makes the native call write over
            // src's own pixels.
            CBasic.Invert(src.DatastorageIntPtr, src.DatastorageIntPtr, descriptor);
        }

        /// <summary>
        /// Returns an inverted copy of the image
        /// </summary>
        /// <param name="src"></param>
        /// <returns></returns>
        public ArtImage InvertEx(ArtImage src)
        {
            ProcessDescriptor descriptor = IPLClass.MakeProcessDescriptor(src);
            // The new image's buffer receives the result, while src is passed only as the input
            // pointer.
            ArtImage dst = src.CloneFormat();
            CBasic.Invert(src.DatastorageIntPtr, dst.DatastorageIntPtr, descriptor);
            return dst;
        }

        public ArtImage Add(ArtImage src1, ArtImage src2, ArtImage dst, OperationClipping clip)
        {
            // The descriptor comes from src1 alone, so src2 and dst must match its size and
            // format.
            ProcessDescriptor descriptor = IPLClass.MakeProcessDescriptor(src1);
            // Every clip value other than NoClipping selects the clipping routine.
            if (clip != OperationClipping.NoClipping)
            {
                CBasic.Add(src1.DatastorageIntPtr, src2.DatastorageIntPtr, dst.DatastorageIntPtr, descriptor);
            }
            else
            {
                CBasic.AddNoClip(src1.DatastorageIntPtr, src2.DatastorageIntPtr, dst.DatastorageIntPtr, descriptor);
            }
            return dst;
        }

        public ArtImage Substract(ArtImage src1, ArtImage src2, ArtImage dst, OperationClipping clip)
        {
            // As in Add, the descriptor comes from src1, and any clip value except NoClipping
            // picks the clipping routine.
            ProcessDescriptor descriptor = IPLClass.MakeProcessDescriptor(src1);
            if (clip != OperationClipping.NoClipping)
            {
                CBasic.Substract(src1.DatastorageIntPtr, src2.DatastorageIntPtr, dst.DatastorageIntPtr, descriptor);
            }
            else
            {
                CBasic.SubstractNoClip(src1.DatastorageIntPtr, src2.DatastorageIntPtr, dst.DatastorageIntPtr, descriptor);
            }
            return dst;
        }

        public ArtImage SubstractWithOffset(ArtImage src1, ArtImage src2, ArtImage dst, double offset)
        {
            ProcessDescriptor descriptor = IPLClass.MakeProcessDescriptor(src1);
            // There is no clipping choice here; offset is handed through as a double.
            CBasic.SubstractWithOffset(src1.DatastorageIntPtr, src2.DatastorageIntPtr, dst.DatastorageIntPtr,
                descriptor, offset);
            return dst;
        }

        public ArtImage SubstractWithOffsetAndGain(ArtImage src1, ArtImage src2, ArtImage dst, double offset, double gain)
        {
            ProcessDescriptor descriptor = IPLClass.MakeProcessDescriptor(src1);
            CBasic.SubstractWithOffsetAndGain(src1.DatastorageIntPtr, src2.DatastorageIntPtr, dst.DatastorageIntPtr,
                descriptor, offset, gain);
            return dst;
        }

        public ArtImage WeightedSum(ArtImage src1, ArtImage src2, ArtImage dst, double weight1, double weight2)
        {
            ProcessDescriptor descriptor = IPLClass.MakeProcessDescriptor(src1);
            // Both weights are narrowed to float for the native mixing routine.
            CMixing.MixWeightedMultiply(src1.DatastorageIntPtr, src2.DatastorageIntPtr, dst.DatastorageIntPtr,
                descriptor, (float)weight1, (float)weight2);
            return dst;
        }

        public ArtImage AddScalar(ArtImage src, double scalar, ArtImage dst)
        {
            ProcessDescriptor descriptor = IPLClass.MakeProcessDescriptor(src);
            CBasic.AddScalar(src.DatastorageIntPtr, scalar, dst.DatastorageIntPtr, descriptor);
            return dst;
        }

        public ArtImage MultiplyByScalar(ArtImage src, double scalar, ArtImage dst, OperationClipping clip)
        {
            ProcessDescriptor descriptor = IPLClass.MakeProcessDescriptor(src);
            // As in Add, only NoClipping chooses the unclipped routine.
            if (clip != OperationClipping.NoClipping)
            {
                CBasic.MultiplyByScalar(src.DatastorageIntPtr, scalar, dst.DatastorageIntPtr, descriptor);
            }
            else
            {
                CBasic.MultiplyByScalarNoClip(src.DatastorageIntPtr, scalar, dst.DatastorageIntPtr, descriptor);
            }
            return dst;
        }

        public ArtImage LinearOffsetGain(ArtImage src, double gain, double offset, ArtImage dst, OperationClipping clip)
        {
            ProcessDescriptor descriptor = IPLClass.MakeProcessDescriptor(src);
            if (clip != OperationClipping.NoClipping)
            {
                // Both branches take gain before offset, matching this method's parameter order.
                CBasic.LinearMultiplyByScalarWithOffset(src.DatastorageIntPtr, gain, offset, dst.DatastorageIntPtr,
                    descriptor);
            }
            else
            {
                CBasic.LinearMultiplyByScalarWithOffsetNoClip(src.DatastorageIntPtr, gain, offset,
                    dst.DatastorageIntPtr, descriptor);
            }
            return dst;
        }

        public ArtImage Multiply(ArtImage src, ArtImage multiplier, ArtImage dst, OperationClipping clip)
        {
            ProcessDescriptor descriptor = IPLClass.MakeProcessDescriptor(src);
            CBasic.Multiply(src.DatastorageIntPtr, multiplier.DatastorageIntPtr, dst.DatastorageIntPtr, descriptor);
            return dst;
        }

        public ArtImage Divide(ArtImage src, ArtImage divisor, ArtImage dst, OperationClipping clip)
        {
            ProcessDescriptor descriptor = IPLClass.MakeProcessDescriptor(src);
            CBasic.Divide(src.DatastorageIntPtr, divisor.DatastorageIntPtr, dst.DatastorageIntPtr, descriptor);
            return dst;
        }

        public ArtImage Gauss(ArtImage src, ArtImage dst, double sigma, int order, ArtImage tmp)
        {
            ProcessDescriptor descriptor = IPLClass.MakeProcessDescriptor(src);
            // Sigma is narrowed to float for the native blur.
            CBasic.GaussBlur(src.DatastorageIntPtr, dst.DatastorageIntPtr, descriptor, (float)sigma);
            return dst;
        }

        public ArtImage Gradient(ArtImage src, ArtImage dst)
        {
            ProcessDescriptor descriptor = IPLClass.MakeProcessDescriptor(src);
            ArtImage result = dst;
            // A null dst makes the method allocate a same-format image from src and return that
            // instead.
            if (result == null)
            {
                result = src.CloneFormat();
            }
            CBasic.Gradient(src.DatastorageIntPtr, result.DatastorageIntPtr, descriptor);
            return result;
        }

        /// <summary>
        /// Resizes the image by a factor of 1, 2 or 4 up, or 2, 4 or 8 down
        /// </summary>
        /// <param name="src"></param>
        /// <param name="dst"></param>
        /// <param name="scale"></param>
        /// <param name="method"></param>
        /// <returns>The resized image, or null for an unsupported scale</returns>
        public ArtImage Interpolate(ArtImage src, ArtImage dst, double scale, InterpolateMethod method)
        {
            // Math.Round rounds halves to even, so scale 1.5 and scale 2.5 both give 2. Scale 1.4
            // gives 1, which produces a same-size image.
            int factor = (int)Math.Round(scale);
            if (factor == 1 || factor == 2 || factor == 4)
            {
                Size size = src.size;
                size.Width *= factor;
                size.Height *= factor;
                // The result keeps src's definition at the new size; for example, 640x480 at
                // factor 2 becomes 1280x960.
                ArtImage scaled = src.CloneDefinition(size);
                // The descriptor is built from src, not from the scaled image, and is passed on
                // unchanged to the interpolation pass.
                ProcessDescriptor descriptor = IPLClass.MakeProcessDescriptor(src);
                // The pair of integer arguments is (1, factor) when enlarging and (factor, 1) when
                // shrinking.
                CBasic.InitializeScaledImage(src.DatastorageIntPtr, scaled.DatastorageIntPtr, descriptor, 1, factor);
                ApplyInterpolation(scaled, descriptor, factor, method);
                return scaled;
            }

            // Scale 0.5 rounds to 0 above, and 1/0.5 = 2 selects halving. Scale 0.26 gives 1/0.26
            // ≈ 3.85, rounded to 4. Scale 0.3 gives 3 and scale 3 gives 0, so both end in null.
            factor = (int)Math.Round(1.0 / scale);
            if (factor == 1 || factor == 2 || factor == 4 || factor == 8)
            {
                Size size = src.size;
                // Integer division drops remainders, so a 101x75 image halved becomes 50x37.
                size.Width /= factor;
                size.Height /= factor;
                ArtImage scaled = src.CloneDefinition(size);
                ProcessDescriptor descriptor = IPLClass.MakeProcessDescriptor(src);
                // The down-scaled result is complete here; the interpolation pass refines only
                // up-scaled images.
                CBasic.InitializeScaledImage(src.DatastorageIntPtr, scaled.DatastorageIntPtr, descriptor, factor, 1);
                return scaled;
            }

            // Any other scale, such as 3 or 0.3, returns null without allocating an image.
            return null;
        }

        /// <summary>
        /// Runs the selected interpolation over an initialized scaled image
        /// </summary>
        private static void ApplyInterpolation(ArtImage scaled, ProcessDescriptor descriptor, int factor,
            InterpolateMethod method)
        {
            // NearestNeighbor and any method not listed add no pass, leaving the values that
            // InitializeScaledImage wrote.
            switch (method)
            {
                case InterpolateMethod.Bilinear:
                    CBasic.InterpolateBilinear(scaled.DatastorageIntPtr, descriptor, factor);
                    break;
                case InterpolateMethod.Bicubic:
                    CBasic.InterpolateBicubic(scaled.DatastorageIntPtr, descriptor, factor);
                    break;
                case InterpolateMethod.ICBI:
                    CBasic.InterpolateIcbi(scaled.DatastorageIntPtr, descriptor, factor);
                    break;
                case InterpolateMethod.NearestNeighbor:
                    break;
            }
        }
    }
}
