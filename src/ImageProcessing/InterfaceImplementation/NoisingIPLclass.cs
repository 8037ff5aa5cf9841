/*
 * Routes each denoising request to the backend that matches the input image's storage, after
 * preparing a destination and converting relative gray values. Every method uses the caller's
 * inPlace image as the output when one is given, and otherwise a fresh image with the same format
 * as the input. It then calls GetIPL(image).Noising on the owning IPLClass facade and returns that
 * backend's result. Gray distances for the bilateral, median-combined and NLM filters become
 * squared absolute gray levels, while the salt-and-pepper sigmas are scaled without squaring.
 */
using System;
using System.Linq;
using BraroTec.Peldarel.CommonImaging;
using BraroTec.Peldarel.Imaging.ImageProcessing.InterfaceImplementation;
using BraroTec.Peldarel.Imaging.Art;

namespace BraroTec.Peldarel.Imaging.ImageProcessing.InterfaceImplementation
{
    class NoisingIPLclass : NoisingIPL
    {
        /// <summary>
        /// The owning facade; its GetIPL chooses a backend on every call, so this one instance
        /// serves images held in any storage.
        /// </summary>
        private IPLClass _ipl = null;
        public NoisingIPLclass(IPLClass ipl)
        {
            _ipl = ipl;
        }
        #region [NoisingIPL]

        /// <summary>
        /// Converts a relative gray value in the 0 to 1 range into absolute gray levels. With 2
        /// bytes the value is scaled by 255 and then by 257, so 1.0 gives 65535 rather than 255.
        /// Any other byte depth uses the 8-bit scale.
        /// </summary>
        internal static double GetGrays(double relativeGray, int bytes)
        {
            double res = relativeGray * 255.0;
            if (2 == bytes)
            {
                res *= 257.0;
            }
            return res;
        }

        /// <summary>
        /// Squares the absolute gray level, so distances reach the backend in squared units. For
        /// 0.1 on an 8-bit image: 0.1 × 255 = 25.5, squared 650.25; on a 16-bit image 25.5 × 257 =
        /// 6553.5, squared 42948362.25.
        /// </summary>
        private double GetGrays2(double relativeGray, int bytes)
        {
            double res = GetGrays(relativeGray, bytes);
            return res*res;
        }

        /// <summary>
        /// A null inPlace gets a new image from CloneFormat; a caller-supplied inPlace is passed as
        /// the destination, and whatever the backend returns is handed back.
        /// </summary>
        public ArtImage Average(ArtImage image, ArtImage inPlace, Int32 radius)
        {
            ArtImage result = inPlace;
            if (inPlace == null)
                result = image.CloneFormat();

            return _ipl.GetIPL(image).Noising.Average(image, result, radius);
        }

        /// <summary>
        /// Unlike the plain wrappers, the three bilateral entry points check for a missing input
        /// and a failed clone, log an error and return null instead of calling the backend.
        /// </summary>
        public ArtImage Bilateral(ArtImage image, ArtImage inPlace, Int32 radius, Double grayDistance, Double strength, Double WeightCountThreshold, Double WeightThreshold)
        {
            if (image == null)
            {
                Logging.Trace(Logging.Type.Error, "IP", "Bilateral has no input image");
                return null;
            }
            ArtImage result = inPlace;
            if (inPlace == null)
                result = image.CloneFormat();
            if (result == null)
            {
                Logging.Trace(Logging.Type.Error, "IP", "Bilateral has no cloned image");
                return null;
            }

            // grayDistance is converted with the input's ByteDepth, so one relative value covers
            // the same share of the full range on 8-bit and 16-bit images; other depths use the
            // 8-bit scale.
            return _ipl.GetIPL(image).Noising.Bilateral(image, result, radius, GetGrays2(grayDistance, image.ByteDepth), strength, WeightCountThreshold, WeightThreshold);
        }

        /// <summary>
        /// Same checks and conversion as Bilateral, with PreFilterSigma passed through unchanged.
        /// </summary>
        public ArtImage Bilateral2(ArtImage image, ArtImage inPlace, Int32 radius, Double grayDistance, Double strength, Double WeightCountThreshold, Double WeightThreshold, Double PreFilterSigma)
        {
            if (image == null)
            {
                Logging.Trace(Logging.Type.Error, "IP", "Bilateral has no input image");
                return null;
            }
            ArtImage result = inPlace;
            if (inPlace == null)
                result = image.CloneFormat();
            if (result == null)
            {
                Logging.Trace(Logging.Type.Error, "IP", "Bilateral has no cloned image");
                return null;
            }

            return _ipl.GetIPL(image).Noising.Bilateral2(image, result, radius, GetGrays2(grayDistance, image.ByteDepth), strength, WeightCountThreshold, WeightThreshold, PreFilterSigma);
        }

        /// <summary>
        /// Same checks and squared gray conversion as Bilateral2, handing the adaptive variant the
        /// identical argument list.
        /// </summary>
        public ArtImage AdaptiveBilateral(ArtImage image, ArtImage inPlace, Int32 radius, Double grayDistance, Double strength, Double WeightCountThreshold, Double WeightThreshold, Double PreFilterSigma)
        {
            if (image == null)
            {
                Logging.Trace(Logging.Type.Error, "IP", "Bilateral has no input image");
                return null;
            }
            ArtImage result = inPlace;
            if (inPlace == null)
                result = image.CloneFormat();
            if (result == null)
            {
                Logging.Trace(Logging.Type.Error, "IP", "Bilateral has no cloned image");
                return null;
            }

            return _ipl.GetIPL(image).Noising.AdaptiveBilateral(image, result, radius, GetGrays2(grayDistance, image.ByteDepth), strength, WeightCountThreshold, WeightThreshold, PreFilterSigma);
        }

        public ArtImage Median(ArtImage image, ArtImage inPlace, Int32 radius, Double strength)
        {
            ArtImage result = inPlace;
            if (inPlace == null)
                result = image.CloneFormat();

            return _ipl.GetIPL(image).Noising.Median(image, result, radius, strength);
        }

        /// <summary>
        /// No null checks here; grayDistance gets the same squared conversion before the backend
        /// call.
        /// </summary>
        public ArtImage MedianAfterBilateral(ArtImage image, ArtImage inPlace, Int32 radius, Double grayDistance, Double strength, Double WeightCountThreshold, Double WeightThreshold)
        {
            ArtImage result = inPlace;
            if (inPlace == null)
                result = image.CloneFormat();

            return _ipl.GetIPL(image).Noising.MedianAfterBilateral(image, result, radius, GetGrays2(grayDistance, image.ByteDepth), strength, WeightCountThreshold, WeightThreshold);
        }

        public ArtImage BilateralWithMedian(ArtImage image, ArtImage inPlace, Int32 radius, Double grayDistance, Double strength, Double WeightCountThreshold, Double WeightThreshold)
        {
            ArtImage result = inPlace;
            if (inPlace == null)
                result = image.CloneFormat();

            return _ipl.GetIPL(image).Noising.BilateralWithMedian(image, result, radius, GetGrays2(grayDistance, image.ByteDepth), strength, WeightCountThreshold, WeightThreshold);
        }

        #region [NLM]

        /// <summary>
        /// Both NLM variants convert only grayDistance; strength, the block and window radii and
        /// the weight thresholds reach the backend as given.
        /// </summary>
        public ArtImage NLM(ArtImage image, ArtImage inPlace, Double strength, Int32 blockRadius, Int32 windowRadius, Double grayDistance, Double WeightCountThreshold, Double WeightThreshold)
        {
            ArtImage result = inPlace;
            if (inPlace == null)
                result = image.CloneFormat();

            return _ipl.GetIPL(image).Noising.NLM(image, result, strength, blockRadius, windowRadius, GetGrays2(grayDistance, image.ByteDepth), WeightCountThreshold, WeightThreshold);
        }

        public ArtImage NLM2(ArtImage image, ArtImage inPlace, Double strength, Int32 blockRadius, Int32 windowRadius, Double grayDistance, Double WeightCountThreshold, Double WeightThreshold)
        {
            ArtImage result = inPlace;
            if (inPlace == null)
                result = image.CloneFormat();

            return _ipl.GetIPL(image).Noising.NLM2(image, result, strength, blockRadius, windowRadius, GetGrays2(grayDistance, image.ByteDepth), WeightCountThreshold, WeightThreshold);
        }

        #endregion

        /// <summary>
        /// Without an initial step image the input image itself is returned, so no destination is
        /// cloned and inPlace is left unchanged.
        /// </summary>
        public ArtImage PoissonNoiseRemoval(ArtImage image, ArtImage initialStepImage, ArtImage inPlace, Double strength, Double Alpha, Double Beta, Int32 MaxIterations)
        {
            if (initialStepImage == null)
                return image;

            ArtImage result = inPlace;
            if (inPlace == null)
                result = image.CloneFormat();

            return _ipl.GetIPL(image).Noising.PoissonNoiseRemoval(image, initialStepImage, result, strength, Alpha, Beta, MaxIterations);
        }

        public ArtImage SaltAndPepper(ArtImage image, ArtImage inPlace, Double Strength, Int32 WindowRadius, Double SigmaBrigthness, Double SigmaBlackDeltaBrightness)
        {
            ArtImage result = inPlace;
            if (inPlace == null)
                result = image.CloneFormat();

            // Both sigmas are scaled to absolute gray levels but not squared: 0.2 on a 16-bit
            // image becomes 0.2 × 255 × 257 = 13107.
            return _ipl.GetIPL(image).Noising.SaltAndPepper(image, result, Strength, WindowRadius, GetGrays(SigmaBrigthness, image.ByteDepth), GetGrays(SigmaBlackDeltaBrightness, image.ByteDepth));
        }

        public ArtImage AdaptiveMedian(ArtImage image, ArtImage inPlace, Double Strength, Int32 WindowRadius, Double SigmaBrigthness)
        {
            ArtImage result = inPlace;
            if (inPlace == null)
                result = image.CloneFormat();

            // SigmaBrigthness is passed as given here, without the gray-level scaling that
            // SaltAndPepper applies.
            return _ipl.GetIPL(image).Noising.AdaptiveMedian(image, result, Strength, WindowRadius, SigmaBrigthness);
        }

        public ArtImage MedianMultiband(ArtImage image, ArtImage inPlace, Double Strength, Int32 bandCount, Int32[] KernelSize, Double[] GaussianBlurs, Double[] Thresholds, Double[] Sigmas)
        {
            ArtImage result = inPlace;
            if (inPlace == null)
                result = image.CloneFormat();

            // bandCount and the per-band arrays go to the backend as they are, with no conversion.
            return _ipl.GetIPL(image).Noising.MedianMultiband(image, result, Strength, bandCount, KernelSize, GaussianBlurs, Thresholds, Sigmas);
        }
        
        #region [Locally combined]

        public ArtImage LocallyCombined(ArtImage image, ArtImage inPlace, Double Strength, Int32 PreMedianSize, Double PreGaussSigma, Double ThresholdFlat, Double ThresholdEdge, Int32 MedianSize, Int32 KernelSize, Int32 WindowRadius, Double SigmaBrigthness, Double WeightCountThreshold, Double WeightThreshold)
        {
            ArtImage result = inPlace;
            if (inPlace == null)
                result = image.CloneFormat();

            // All thresholds and SigmaBrigthness are passed through without gray-level conversion,
            // unlike the bilateral wrappers.
            return _ipl.GetIPL(image).Noising.LocallyCombined(image, result, Strength, PreMedianSize, PreGaussSigma, ThresholdFlat, ThresholdEdge, MedianSize, KernelSize, WindowRadius, SigmaBrigthness, WeightCountThreshold, WeightThreshold);
        }

        #endregion

        #endregion

    }
}
