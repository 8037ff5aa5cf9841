/*
 * Gives virtual noise-filter methods that each write an Error-level trace under the "IPL" category
 * naming the filter and return the image argument they received. No pixel data is read or written
 * and the inPlace target is left as it was, so a subclass overrides the methods it needs and the
 * others keep this behavior.
 */
using System;
using BraroTec.Peldarel.Imaging.Art;
using BraroTec.Peldarel.CommonImaging;

namespace BraroTec.Peldarel.Imaging
{
    /// <summary>
    /// A call to a method that is not overridden still returns a usable reference, the input
    /// itself, so a processing chain keeps running with the image untouched.
    /// </summary>
    public class NoisingIPLBase : NoisingIPL
    {
        /// <summary>
        /// Because the returned object is the input, a caller that writes to the result changes its
        /// source image, and one that expects the output in inPlace finds it unchanged.
        /// </summary>
        public virtual ArtImage Average(ArtImage image, ArtImage inPlace, int radius)
        {
            Logging.Trace(Logging.Type.Error, "IPL", "Filter Average is not yet implemented");
            return image;
        }

        /// <summary>
        /// radius and strength are not checked, so zero, negative or out-of-range values give the
        /// same result as valid ones.
        /// </summary>
        public virtual ArtImage Median(ArtImage image, ArtImage inPlace, int radius, double strength)
        {
            Logging.Trace(Logging.Type.Error, "IPL", "Filter Median is not yet implemented");
            return image;
        }

        public virtual ArtImage MedianAfterBilateral(ArtImage image, ArtImage inPlace, int radius,
            double grayDistance, double strength, double WeightCountThreshold, double WeightThreshold)
        {
            Logging.Trace(Logging.Type.Error, "IPL", "Filter MedianAfterBilateral is not yet implemented");
            return image;
        }

        public virtual ArtImage Bilateral(ArtImage image, ArtImage inPlace, int radius, 
            double grayDistance, double strength, double WeightCountThreshold, double WeightThreshold)
        {
            Logging.Trace(Logging.Type.Error, "IPL", "Filter Bilateral is not yet implemented");
            return image;
        }

        public virtual ArtImage Bilateral2(ArtImage image, ArtImage inPlace, int radius,
                                            double grayDistance, double strength, double WeightCountThreshold, double WeightThreshold, double PreFilterSigma)
        {
            Logging.Trace(Logging.Type.Error, "IPL", "Filter Bilateral2 is not yet implemented");
            return image;
        }

        public virtual ArtImage AdaptiveBilateral(ArtImage image, ArtImage inPlace, int radius,
                                                   double grayDistance, double strength, double WeightCountThreshold, double WeightThreshold, double PreFilterSigma)
        {
            Logging.Trace(Logging.Type.Error, "IPL", "Filter AdaptiveBilateral is not yet implemented");
            return image;
        }

        public virtual ArtImage BilateralWithMedian(ArtImage image, ArtImage inPlace, int radius,
            double grayDistance, double strength, double WeightCountThreshold, double WeightThreshold)
        {
            Logging.Trace(Logging.Type.Error, "IPL", "Filter BilateralWithMedian is not yet implemented");
            return image;
        }

        /// <summary>
        /// NLM and NLM2 take the same parameter list and behave the same here: no block or window
        /// is visited, whatever the radii.
        /// </summary>
        public virtual ArtImage NLM(ArtImage image, ArtImage inPlace, double strength, int blockRadius, int windowRadius,
            double grayDistance, double WeightCountThreshold, double WeightThreshold)
        {
            Logging.Trace(Logging.Type.Error, "IPL", "Filter NLM is not yet implemented");
            return image;
        }

        public virtual ArtImage NLM2(ArtImage image, ArtImage inPlace, double strength, int blockRadius, int windowRadius,
            double grayDistance, double WeightCountThreshold, double WeightThreshold)
        {
            Logging.Trace(Logging.Type.Error, "IPL", "Filter NLM2 is not yet implemented");
            return image;
        }

        /// <summary>
        /// Returns image, not initialStepImage, and MaxIterations is not read, so no iteration
        /// happens even for a positive count.
        /// </summary>
        public virtual ArtImage PoissonNoiseRemoval(ArtImage image, ArtImage initialStepImage, ArtImage inPlace,
            double strength, double Alpha, double Beta, int MaxIterations)
        {
            Logging.Trace(Logging.Type.Error, "IPL", "Filter PoissonNoiseRemoval is not yet implemented");
            return image;
        }

        public virtual ArtImage SaltAndPepper(
            ArtImage image, ArtImage inPlace,
            double Strength, int WindowRadius, double SigmaBrigthness, double SigmaBlackDeltaBrightness)
        {
            Logging.Trace(Logging.Type.Error, "IPL", "Filter SaltAndPepper is not yet implemented");
            return image;
        }

        public virtual ArtImage AdaptiveMedian(
            ArtImage image, ArtImage inPlace,
            double Strength, int WindowRadius, double SigmaBrigthness)
        {
            Logging.Trace(Logging.Type.Error, "IPL", "Filter AdaptiveMedian is not yet implemented");
            return image;
        }

        /// <summary>
        /// None of the arguments after inPlace are read, so ThresholdFlat and ThresholdEdge need no
        /// particular order and the sizes no particular range here.
        /// </summary>
        public virtual ArtImage LocallyCombined(
            ArtImage image, ArtImage inPlace,
            double Strength,
            int PreMedianSize, double PreGaussSigma,
            double ThresholdFlat,    double ThresholdEdge,
            int    MedianSize,  int KernelSize, int WindowRadius,
            double SigmaBrigthness,
        double WeightCountThreshold, double WeightThreshold)
        {
            Logging.Trace(Logging.Type.Error, "IPL", "Filter LocallyCombined is not yet implemented");
            return image;
        }

        /// <summary>
        /// The four arrays are not indexed, so null arrays or lengths that differ from bandCount
        /// pass without an exception.
        /// </summary>
        public virtual ArtImage MedianMultiband(
            ArtImage image, ArtImage inPlace,
            double Strength, int bandCount,
            int[] KernelSize, double[] GaussianBlurs, double[] Thresholds, double[] Sigmas)
        {
            Logging.Trace(Logging.Type.Error, "IPL", "Filter MedianMultiband is not yet implemented");
            // The trace is written on every call, so repeated calls leave one error entry each.
            return image;
        }

    }
}
