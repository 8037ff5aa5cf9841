/*
 * Implements AdvancedIPL around the IPLclass given at construction. Each of the three registration
 * methods returns the point (0, 0), whatever images, rectangles, method, filter, strength or size
 * it receives. DualExposureFilter returns without touching srcLR, srcHR or dst.
 */
using System.Drawing;
using BraroTec.Peldarel.Imaging.Art;
using BraroTec.Peldarel.Imaging.ImageProcessing.InterfaceImplementation;

namespace BraroTec.Peldarel.Imaging.ImageProcessing.Cuda;

internal class AdvancedClass : AdvancedIPL
{
  private IPLclass _ipl;

  public AdvancedClass(IPLclass ipl)
  {
    _ipl = ipl;
  }

  public PointF Registration(ArtImage img1, ArtImage img2, RegisteringMethod method)
  {
    return new PointF(0, 0);
  }

  public PointF RegistrationRectangles(
  ArtImage img1,
  ArtImage img2,
  Rectangle rect1,
  Rectangle rect2,
  RegisteringMethod method)
  {
    return new PointF(0, 0);
  }

  public PointF RegistrationWithFilter(
    ArtImage img1,
    ArtImage img2,
    Rectangle rect1,
    Rectangle rect2,
    RegisteringMethod method,
    RegisteringFilter filter,
    double strength,
    double size)
  {
    return new PointF(0, 0);
  }

  public void DualExposureFilter(ArtImage srcLR, ArtImage srcHR, ArtImage dst, double GraySigma)
  {
  }
}
