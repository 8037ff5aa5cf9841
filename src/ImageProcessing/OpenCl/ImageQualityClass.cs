/*
 * OpenCL-side ImageQualityIPL whose methods compute nothing here: Quality returns null and both
 * SharpnessCriteria overloads return 0 whatever the image, criteria or step sizes.
 */
using BraroTec.Peldarel.Imaging.ImageProcessing.InterfaceImplementation;
using BraroTec.Peldarel.Imaging.Art;

namespace BraroTec.Peldarel.Imaging.ImageProcessing.OpenCl
{
   class ImageQualityClass : ImageQualityIPL
   {
      private IPLclass _ipl = null;
      public ImageQualityClass(IPLclass ipl)
      {
         _ipl = ipl;
      }
      public ImageQualityDescription Quality(ArtImage image, ImageQualityParams pars)
      {
         // Callers get null rather than a description, so they must check before reading it.
         return null;
      }

      public double SharpnessCriteria(ArtImage image, SharpnessCriteriaType criteria)
      {
         return 0;
      }

      public double SharpnessCriteria(ArtImage image, SharpnessCriteriaType criteria, int stepx, int stepy)
      {
         return 0;
      }
   }
}
