using System.Diagnostics;
using BraroTec.Peldarel.CommonImaging;
using BraroTec.Peldarel.Imaging.Art;

namespace BraroTec.Peldarel.Imaging.ImageProcessing.InterfaceImplementation
{
    /// <summary>
    /// CPU-level functions wrappers. Trying to unify CpuClass/GpuClass/OpenCLClass
    /// </summary>
    internal class BasicIPLclass : BasicIPL
    {
        /// <summary>
        /// Engines are picked per call from the first source image, so mixed inputs follow the
        /// engine of src1 or src.
        /// </summary>
        private IPLClass _ipl;

        public BasicIPLclass(IPLClass ipl)
        {
            _ipl = ipl;
        }

        /// <summary>
        /// Inverting the image
        /// </summary>
        /// <param name="src"></param>
        public void Invert(ArtImage src)
        {
            // A null source is silently ignored, with no log entry and no exception.
            if (src == null) return;
            _ipl.GetIPL(src).Basic.Invert(src);
        }

        public ArtImage InvertEx(ArtImage src)
        {
            if (src == null) return null;
            return _ipl.GetIPL(src).Basic.InvertEx(src);
        }

        /// <summary>
        /// Summing images.
        /// </summary>
        /// <param name="src1">Source image.</param>
        /// <param name="src2">Source image.</param>
        /// <param name="dst">Destination image, a new image of src1's format will be used if dst is null.</param>
        /// <param name="clip">true in case of clipping, false in case of overflowing</param>
        /// <returns></returns>
        public ArtImage Add(ArtImage src1, ArtImage src2, ArtImage dst, OperationClipping clip)
        {
            // A missing dst gets src1's format, so the result type follows src1 even when src2
            // differs. A null src1 throws here before any engine is reached.
            if (dst == null) dst = src1.CloneFormat();
            return _ipl.GetIPL(src1).Basic.Add(src1, src2, dst, clip);
        }

        /// <summary>
        /// Substract image2 from image1, saving result in dst
        /// </summary>
        /// <param name="src1"></param>
        /// <param name="src2"></param>
        /// <param name="dst">Destination image, a new image of src1's format will be used if dst is null.</param>
        /// <param name="clip">true in case of clipping, false in case of overflowing </param>
        public ArtImage Substract(ArtImage src1, ArtImage src2, ArtImage dst, OperationClipping clip)
        {
            if (dst == null) dst = src1.CloneFormat();
            return _ipl.GetIPL(src1).Basic.Substract(src1, src2, dst, clip);
        }

        /// <summary>
        /// Substract with taking into account evaluating image offset: dst[x,y] = src1[x,y] - (src2[x,y]-offset)
        /// </summary>
        /// <param name="src1">source image</param>
        /// <param name="src2">will be substracted from src1</param>
        /// <param name="dst">destination image</param>
        /// <param name="offset">offset for src2</param>
        /// <returns></returns>
        public ArtImage SubstractWithOffset(ArtImage src1, ArtImage src2, ArtImage dst, double offset)
        {
            if (dst == null) dst = src1.CloneFormat();
            return _ipl.GetIPL(src1).Basic.SubstractWithOffset(src1, src2, dst, offset);
        }

        public ArtImage SubstractWithOffsetAndGain(ArtImage src1, ArtImage src2, ArtImage dst, double offset, double gain)
        {
            if (dst == null) dst = src1.CloneFormat();
            return _ipl.GetIPL(src1).Basic.SubstractWithOffsetAndGain(src1, src2, dst, offset, gain);
        }

        public ArtImage WeightedSum(ArtImage src1, ArtImage src2, ArtImage dst, double weight1, double weight2)
        {
            if (dst == null) dst = src1.CloneFormat();
            return _ipl.GetIPL(src1).Basic.WeightedSum(src1, src2, dst, weight1, weight2);
        }

        public ArtImage AddScalar(ArtImage src, double scalar, ArtImage dst)
        {
            if (dst == null) dst = src.CloneFormat();
            return _ipl.GetIPL(src).Basic.AddScalar(src, scalar, dst);
        }

        public ArtImage MultiplyByScalar(ArtImage src, double scalar, ArtImage dst, OperationClipping clip)
        {
            if (dst == null) dst = src.CloneFormat();
            return _ipl.GetIPL(src).Basic.MultiplyByScalar(src, scalar, dst, clip);
        }

        public ArtImage LinearOffsetGain(ArtImage src, double gain, double offset, ArtImage dst, OperationClipping clip)
        {
            if (dst == null) dst = src.CloneFormat();
            return _ipl.GetIPL(src).Basic.LinearOffsetGain(src, gain, offset, dst, clip);
        }

        /// <summary>
        /// Multiplies the source image element-wise by a given multiplier, saving result in dst: dst = multiplier * image
        /// </summary>
        /// <param name="src"></param>
        /// <param name="multiplier"></param>
        /// <param name="dst"></param>
        /// <param name="clip"></param>
        public ArtImage Multiply(ArtImage src, ArtImage multiplier, ArtImage dst, OperationClipping clip)
        {
            if (dst == null) dst = src.CloneFormat();

            return _ipl.GetIPL(src).Basic.Multiply(src, multiplier, dst, clip);
        }

        /// <summary>
        /// Divides the source image element-wise by a given divisor image, saving result in dst: dst = image/divisor
        /// </summary>
        /// <param name="src"></param>
        /// <param name="divisor"></param>
        /// <param name="dst"></param>
        /// <returns></returns>
        public ArtImage Divide(ArtImage src, ArtImage divisor, ArtImage dst, OperationClipping clip)
        {
            // CloneFormat runs only when no destination was supplied.
            if (dst == null)
                dst = src.CloneFormat();
            // If CloneFormat itself yields null, the error is logged and the untouched source is
            // returned instead of the quotient.
            if (dst == null)
            {
                Logging.Trace(Logging.Type.Error, "IPL", "No destination image allocated for the image division");
                return src;
            }
            return _ipl.GetIPL(src).Basic.Divide(src, divisor, dst, clip);
        }

        /// <summary>
        /// Gauss
        /// </summary>
        /// <param name="src"></param>
        /// <returns></returns>
        public ArtImage Gauss(ArtImage src, ArtImage dst, double sigma, int order, ArtImage tmp)
        {
            // Same allocation rule as Divide. tmp is passed through as given and may be null.
            if (dst == null)
                dst = src.CloneFormat();
            // On a failed allocation the caller gets the unfiltered source back.
            if (dst == null)
            {
                Logging.Trace(Logging.Type.Error, "IPL", "No destination image allocated for the image division");
                return src;
            }

            return _ipl.GetIPL(src).Basic.Gauss(src, dst, sigma, order, tmp);
        }

        /// <summary>
        /// Gradient
        /// </summary>
        /// <param name="src"></param>
        /// <param name="dst"></param>
        /// <returns></returns>
        public ArtImage Gradient(ArtImage src, ArtImage dst)
        {
            // No destination is allocated here. dst goes to the engine as given, unlike the
            // arithmetic methods.
            return _ipl.GetIPL(src).Basic.Gradient(src, dst);
        }

        /// <summary>
        /// dst is not allocated here, so sizing for the scale factor is left to the engine.
        /// </summary>
        public ArtImage Interpolate(ArtImage src, ArtImage dst, double scale, InterpolateMethod method)
        {
            return _ipl.GetIPL(src).Basic.Interpolate(src, dst, scale, method);
        }
    
}
}
