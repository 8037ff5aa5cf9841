/*
 * OpenCL-side AdvancedIPL whose methods do no image work here: each of the three registration
 * methods returns a zero offset whatever images, rectangles, method or filter settings are passed,
 * and DualExposureFilter returns without touching any image.
 */
using System.Drawing;
using BraroTec.Peldarel.Imaging.ImageProcessing.InterfaceImplementation;
using BraroTec.Peldarel.Imaging.Art;
using BraroTec.PeldarelCpp.OpenCl;

namespace BraroTec.Peldarel.Imaging.ImageProcessing.OpenCl
{
   class AdvancedClass : AdvancedIPL
   {
      private IPLclass _ipl = null;
      public AdvancedClass(IPLclass ipl)
      {
         _ipl = ipl;
      }

      /// <summary>
      /// A (0, 0) result tells callers the two images need no shift.
      /// </summary>
      public PointF Registration(ArtImage img1, ArtImage img2, RegisteringMethod method)
      {
         return new PointF(0, 0);
      }

      public PointF RegistrationRectangles(ArtImage img1, ArtImage img2, Rectangle rect1, Rectangle rect2, RegisteringMethod method)
      {
         return new PointF(0, 0);
      }

      public PointF RegistrationWithFilter(ArtImage img1, ArtImage img2, Rectangle rect1, Rectangle rect2, RegisteringMethod method, RegisteringFilter filter, double strength, double size)
      {
         return new PointF(0, 0);
      }

      /// <summary>
      /// Returns with dst as it was passed in.
      /// </summary>
      public void DualExposureFilter(ArtImage srcLR, ArtImage srcHR, ArtImage dst, double GraySigma)
      {
      }
   }
}
