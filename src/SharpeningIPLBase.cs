/*
 * Gives virtual sharpening, deconvolution, kernel and light-compensation methods that each write
 * an Error-level trace under the "IPL" category and return one of their arguments unchanged,
 * without touching pixel data. Most return src; UsmAdvanced returns dst and the two kernel methods
 * return kernel, so what a caller receives depends on the method.
 */
using System;
using BraroTec.Peldarel.Imaging.Art;
using BraroTec.Peldarel.CommonImaging;
using System.Collections.ObjectModel;

namespace BraroTec.Peldarel.Imaging
{
    public class SharpeningIPLBase : SharpeningIPL
    {
        #region Sharpening

        /// <summary>
        /// dst and tmp are left as passed; the result is the source image itself, so writing to it
        /// changes src.
        /// </summary>
        public virtual ArtImage Usm(ArtImage src, ArtImage dst, double strength, double sigma, ArtImage tmp)
        {
            Logging.Trace(Logging.Type.Error, "IPL", "Filter LightCompensation is not yet implemented");
            return src;
        }

        /// <summary>
        /// The source collection is not read, and the caller receives its own dst back, which is
        /// null if null was passed.
        /// </summary>
        public virtual ArtImage UsmAdvanced(Collection<ArtImage> src, ArtImage dst, 
                                            double strength,  double sigma, ArtImage tmp)
        {
            Logging.Trace(Logging.Type.Error, "IPL", "Filter LightCompensation is not yet implemented");
            return dst;
        }
        #endregion Sharpening

        public virtual ArtImage ConvolutionDirect(
           ArtImage src, ArtImage dst, ArtImage kernel,
           Double strength, KernelParameters kernelParms)
        {
            Logging.Trace(Logging.Type.Error, "IPL", "Filter LightCompensation is not yet implemented");
            return src;
        }

        /// <summary>
        /// kernel and kernelParms are not read, so a kernel of any size, or a KernelSize that does
        /// not match it, passes without an exception.
        /// </summary>
        public virtual ArtImage DeconvolutionDirect(
           ArtImage src, ArtImage dst, ArtImage kernel,
           Double strength, KernelParameters kernelParms)
        {
            Logging.Trace(Logging.Type.Error, "IPL", "Filter LightCompensation is not yet implemented");
            return src;
        }
    
        /// <summary>
        /// MaxIterations is not read, so zero or negative counts behave like any other.
        /// </summary>
        public virtual ArtImage DeconvolutionMLE(
           ArtImage src, ArtImage dst, ArtImage kernel,
           double strength, int MaxIterations, KernelParameters kernelParms)
        {
            Logging.Trace(Logging.Type.Error, "IPL", "Filter LightCompensation is not yet implemented");
            return src;
        }

        public virtual ArtImage DeconvolutionBlindMLE(
        ArtImage src, ArtImage dst, ArtImage kernel,
        double strength, int MaxIterations, KernelParameters kernelParms)
        {
            Logging.Trace(Logging.Type.Error, "IPL", "Filter LightCompensation is not yet implemented");
            return src;
        }

        public virtual ArtImage DeconvolutionSECB(
            ArtImage src, ArtImage dst, ArtImage kernel,
            double strength, int MaxIterations, KernelParameters kernelParms)
        {
            Logging.Trace(Logging.Type.Error, "IPL", "Filter LightCompensation is not yet implemented");
            return src;
        }

        /// <summary>
        /// parms is not read, so the kernel comes back with whatever contents it had and no shape
        /// from KernelParameters is applied.
        /// </summary>
        public virtual ArtImage KernelGeneration(ArtImage kernel, KernelParameters parms)
        {
            Logging.Trace(Logging.Type.Error, "IPL", "Filter LightCompensation is not yet implemented");
            return kernel;
        }

        public virtual ArtImage KernelNormalization(ArtImage kernel)
        {
            Logging.Trace(Logging.Type.Error, "IPL", "Filter LightCompensation is not yet implemented");
            return kernel;
        }

        public virtual ArtImage Gauss(ArtImage src, ArtImage dst, double sigma, int order, ArtImage tmp)
        {
            Logging.Trace(Logging.Type.Error, "IPL", "Filter Gauss is not yet implemented");
            return src;
        }

        /// <summary>
        /// BlackCompensation, ExpectedAveragedValue and strength are not read; the return is src,
        /// with dst left as passed.
        /// </summary>
        public virtual ArtImage LightCompensation(ArtImage src, ArtImage dst,
            double sigma, int order, ArtImage tmp, int BlackCompensation, double ExpectedAveragedValue, double strength)
        {
            Logging.Trace(Logging.Type.Error, "IPL", "Filter LightCompensation is not yet implemented");
            return src;
        }
    }

}
