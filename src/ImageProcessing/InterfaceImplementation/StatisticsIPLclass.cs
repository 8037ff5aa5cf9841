/*
 * Forwards each statistics query to the backend that the shared IPLClass's GetIPL picks for the
 * first or only input image. It returns that backend's answer unchanged. No method checks its
 * arguments before the lookup.
 */
using System.Collections.Generic;
using System.Drawing;
using BraroTec.Peldarel.CommonImaging;
using BraroTec.Peldarel.Imaging.Art;

namespace BraroTec.Peldarel.Imaging.ImageProcessing.InterfaceImplementation;

internal class StatisticsIPLclass : StatisticsIPL
{
  private IPLClass _ipl;

  public StatisticsIPLclass(IPLClass ipl)
  {
    _ipl = ipl;
  }

  public double SquareRootDifference (ArtImage src1, ArtImage src2)
  {
    // Only src1 picks the backend, and src2 is handed to that same backend.
    var ipl = _ipl.GetIPL(src1);

    return ipl.Statistics.SquareRootDifference(src1, src2);
  }


  public HistogramDescriptor Histogram(ArtImage src, HistogramDescriptor refHistogramDescriptor)
  {
    var ipl = _ipl.GetIPL(src);

    return ipl.Statistics.Histogram(src, refHistogramDescriptor);
  }

  public void SimpleStatistics(
  List<ArtImage> images,
  PointF[] shifts,
  ArtImage dst,
  ref ExtendedHistogramDescriptor histogramDescriptor,
  bool isMedian)
  {
    // Only images[0] selects the backend, so an empty list throws ArgumentOutOfRangeException.
    // Because histogramDescriptor is passed by ref, a descriptor the backend assigns reaches the
    // caller.
    var ipl = _ipl.GetIPL(images[0]);

    ipl.Statistics.SimpleStatistics(images, shifts, dst, ref histogramDescriptor, isMedian);
  }

  public double Average(ArtImage src)
  {
    var ipl = _ipl.GetIPL(src);

    return ipl.Statistics.Average(src);
  }

  public PointDouble GravityCenter(ArtImage src)
  {
    var ipl = _ipl.GetIPL(src);

    return ipl.Statistics.GravityCenter(src);
  }

  public PointDouble MaximumCenter(ArtImage src)
  {
    var ipl = _ipl.GetIPL(src);

    return ipl.Statistics.MaximumCenter(src);
  }

  public SpotParameters SpotCrossSections(ArtImage src)
  {
    var ipl = _ipl.GetIPL(src);

    return ipl.Statistics.SpotCrossSections(src);
  }
}
