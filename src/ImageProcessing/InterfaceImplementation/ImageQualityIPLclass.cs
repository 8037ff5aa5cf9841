/*
 * Passes quality and sharpness queries straight to the ImageQuality part of the library that the
 * shared IPLClass selects for each image, without adding checks or defaults.
 */
using BraroTec.Peldarel.CommonImaging;
using BraroTec.Peldarel.Imaging.Art;

namespace BraroTec.Peldarel.Imaging.ImageProcessing.InterfaceImplementation
{
    internal class ImageQualityIPLclass : ImageQualityIPL
    {
        private IPLClass _ipl;

        public ImageQualityIPLclass(IPLClass ipl)
        {
            _ipl = ipl;
        }

        public ImageQualityDescription Quality(ArtImage image, ImageQualityParams pars)
        {
            return _ipl.GetIPL(image).ImageQuality.Quality(image, pars);
        }

        public double SharpnessCriteria(ArtImage image, SharpnessCriteriaType criteria)
        {
            return _ipl.GetIPL(image).ImageQuality.SharpnessCriteria(image, criteria);
        }

        /// <summary>
        /// stepx and stepy are forwarded unchanged, and their meaning is defined by the selected
        /// library.
        /// </summary>
        public double SharpnessCriteria(ArtImage image, SharpnessCriteriaType criteria, int stepx, int stepy)
        {
            return _ipl.GetIPL(image).ImageQuality.SharpnessCriteria(image, criteria, stepx, stepy);
        }

    }
}
