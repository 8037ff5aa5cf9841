/*
 * Routes each sharpening operation to a backend and returns that backend's result. The backend
 * comes from the shared IPLClass through GetIPL, keyed on one input image, and its Sharpening
 * member does the work. The convolution and deconvolution calls first swap a null dst for a new
 * image derived from src. All other calls pass every argument through as given.
 */
using System.Collections.ObjectModel;
using BraroTec.Peldarel.Imaging.Art;

namespace BraroTec.Peldarel.Imaging.ImageProcessing.InterfaceImplementation;

internal class SharpeningIPLclass : SharpeningIPL
{
  /// <summary>
  /// Shared dispatcher whose GetIPL picks, from an input image, the backend each method forwards
  /// to.
  /// </summary>
  private IPLClass _ipl;

  public SharpeningIPLclass(IPLClass ipl)
  {
    _ipl = ipl;
  }

  public ArtImage Usm(ArtImage src, ArtImage dst, double strength, double sigma, ArtImage tmp)
  {
    // src selects the backend, and dst and tmp are forwarded even when null.
    return _ipl.GetIPL(src).Sharpening
      .Usm(src, dst, strength, sigma, tmp);
  }

  public ArtImage UsmAdvanced(
    Collection<ArtImage> src,
    ArtImage dst, 
    double strength, 
    double sigma,
    ArtImage tmp)
  {
    // Only src[0] selects the backend, so an empty collection throws ArgumentOutOfRangeException
    // before any work starts, and every image goes to the backend chosen for the first.
    return _ipl.GetIPL(src[0]).Sharpening
      .UsmAdvanced(src, dst, strength, sigma, tmp);
  }

  public ArtImage ConvolutionDirect(
    ArtImage src, 
    ArtImage dst,
    ArtImage kernel, 
    double strength,
    KernelParameters kernelParms)
  {
    ArtImage destination = dst;

    // When dst is null the backend writes into a fresh image from src.CloneFormat(), and that
    // image is what the caller gets back; a non-null dst is passed through as the target.
    if (dst == null)
      destination = src.CloneFormat();

    var ipl = _ipl.GetIPL(src);

    return ipl.Sharpening.ConvolutionDirect(src, destination, kernel, strength, kernelParms);
  }

  public ArtImage DeconvolutionDirect(
    ArtImage src, 
    ArtImage dst, 
    ArtImage kernel,
    double strength, 
    KernelParameters kernelParms)
  {
  ArtImage destination = dst;

    if (dst == null)
      destination = src.CloneFormat();

    var srcData = src.DatastorageIntPtr;

    var ipl = _ipl.GetIPL(src);

    return ipl.Sharpening.DeconvolutionDirect(src, destination, kernel, strength, kernelParms);
  }

  /// <summary>
  /// Unlike Usm and Gauss, the deconvolution and convolution calls never pass a null destination to
  /// the backend. The MLE calls hand it a copy of src, as the CPU backend itself does when dst is
  /// null.
  /// </summary>
  public ArtImage DeconvolutionMLE(
    ArtImage src, 
    ArtImage dst, 
    ArtImage kernel,
    double strength, 
    int MaxIterations, 
    KernelParameters kernelParms)
  {
    ArtImage destination = dst;

    if (dst == null)
      destination = src.CloneImage();

    var ipl = _ipl.GetIPL(src);

    return ipl.Sharpening.DeconvolutionMLE(src, destination, kernel, strength, MaxIterations, kernelParms);
  }

  public ArtImage DeconvolutionBlindMLE(
    ArtImage src,
    ArtImage dst,
    ArtImage kernel,
    double strength,
    int MaxIterations, 
    KernelParameters kernelParms)
  {
    ArtImage destination = dst;

    if (dst == null)
      destination = src.CloneImage();

    var ipl = _ipl.GetIPL(src);

    return ipl.Sharpening.DeconvolutionBlindMLE(src, destination, kernel, strength, MaxIterations, kernelParms);
  }

  public ArtImage DeconvolutionSECB(
    ArtImage src, 
    ArtImage dst, 
    ArtImage kernel,
    double strength, 
    int MaxIterations, 
    KernelParameters kernelParms)
  {
    ArtImage destination = dst;

    // Unlike the two MLE calls, which start from a CloneImage copy, a null dst here is replaced by
    // src.CloneFormat(), even though this call also takes MaxIterations.
    if (dst == null)
      destination = src.CloneFormat();

    var ipl = _ipl.GetIPL(src);

    return ipl.Sharpening.DeconvolutionSECB(src, destination, kernel, strength, MaxIterations, kernelParms);
  }

  public ArtImage KernelGeneration(ArtImage kernel, KernelParameters parms)
  {
    // With no source image involved, the kernel itself picks the backend.
    var ipl = _ipl.GetIPL(kernel);

    return ipl.Sharpening.KernelGeneration(kernel, parms);
  }

  public ArtImage KernelNormalization(ArtImage kernel)
  {
    var ipl = _ipl.GetIPL(kernel);

    return ipl.Sharpening.KernelNormalization(kernel);
  }

  public ArtImage Gauss(ArtImage src,  ArtImage dst, double sigma, int order, ArtImage tmp)
  {
    // A null dst or tmp reaches the backend as is, so handling of a missing destination or scratch
    // image rests with the backend.
    var ipl = _ipl.GetIPL(src);

    return ipl.Sharpening.Gauss(src, dst, sigma, order, tmp);
  }

  public ArtImage LightCompensation(
    ArtImage src, 
    ArtImage dst, 
    double sigma, 
    int order, 
    ArtImage tmp,
    int BlackCompensation, 
    double ExpectedAveragedValue, 
    double strength)
  {
    var ipl = _ipl.GetIPL(src);

    return ipl.Sharpening
      .LightCompensation(src, dst, sigma, order, tmp, BlackCompensation, ExpectedAveragedValue, strength);
  }
}
