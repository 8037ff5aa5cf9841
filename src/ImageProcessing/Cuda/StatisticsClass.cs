/*
 * Exposes the statistics interface for the Cuda storage path. Histogram and Average clone their
 * source into memory storage and delegate to the memory implementation. SimpleStatistics delegates
 * with the caller's original dst. The remaining methods return 0 or default-constructed results.
 */
using System;
using System.Collections.Generic;
using BraroTec.Peldarel.Imaging.Art;
using BraroTec.Peldarel.CommonImaging;
using BraroTec.Peldarel.Imaging.ImageProcessing.InterfaceImplementation;

namespace BraroTec.Peldarel.Imaging.ImageProcessing.Cuda
{
	class StatisticsClass : StatisticsIPL
	{
		IPLclass _ipl;
		public StatisticsClass(IPLclass ipl)
		{
			_ipl = ipl;
		}
		public double SquareRootDifference(ArtImage src1, ArtImage src2)
		{
			return 0;
		}
		public HistogramDescriptor Histogram(ArtImage src, HistogramDescriptor refHistogramDescriptor)
		{
			// temporary code		
			ArtImage toSrc = src.CloneImage(DataStorage.Memory);
			// The delegated result replaces the descriptor passed in and is returned.
			refHistogramDescriptor = _ipl.ipl.GetIPL(DataStorage.Memory).Statistics.Histogram(toSrc, refHistogramDescriptor);
			return refHistogramDescriptor;
		}
		public void SimpleStatistics(List<ArtImage> images, System.Drawing.PointF[] shifts, ArtImage dst,
			ref ExtendedHistogramDescriptor histogramDescriptor, bool isMedian)
		{
			// temporary code
			ArtImage toDst = dst.CloneImage(DataStorage.Memory);
			// The memory implementation receives dst itself, not toDst, so its output goes
			// straight into the caller's image.
			_ipl.ipl.GetIPL(DataStorage.Memory).Statistics.SimpleStatistics(images, shifts, dst, ref histogramDescriptor, isMedian);
		}
		public double Average(ArtImage src)
		{
			// temporary code
			ArtImage toSrc = src.CloneImage(DataStorage.Memory);
			return _ipl.ipl.GetIPL(DataStorage.Memory).Statistics.Average(toSrc);
		}
		public PointDouble GravityCenter(ArtImage src)
		{
			return new PointDouble();
		}
		public PointDouble MaximumCenter(ArtImage src)
		{
			return new PointDouble();
		}
		public SpotParameters SpotCrossSections(ArtImage src)
		{
			return new SpotParameters();
		}
	}
}
