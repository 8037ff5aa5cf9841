/*
 * Answers each StatisticsIPL query in this namespace with a fixed value without reading pixel
 * data. A result depends only on the arguments passed in, never on image contents.
 */
using System.Collections.Generic;
using System.Drawing;
using BraroTec.Peldarel.CommonImaging;
using BraroTec.Peldarel.Imaging.Art;
using BraroTec.Peldarel.Imaging.ImageProcessing.InterfaceImplementation;

namespace BraroTec.Peldarel.Imaging.ImageProcessing.OpenCl
{
	internal class StatisticsClass : StatisticsIPL
	{
		private IPLclass _ipl;

		public StatisticsClass(IPLclass ipl)
		{
			_ipl = ipl;
		}

		public HistogramDescriptor Histogram(ArtImage src, HistogramDescriptor refHistogramDescriptor)
		{
			// The caller's descriptor is returned as passed, so src has no effect on the
			// histogram.
			return refHistogramDescriptor;
		}

		/// <summary>
		/// dst and histogramDescriptor come back exactly as they went in.
		/// </summary>
		public void SimpleStatistics(List<ArtImage> images, PointF[] shifts, ArtImage dst, ref ExtendedHistogramDescriptor histogramDescriptor, bool isMedian)
		{
		}

		public double Average(ArtImage src)
		{
			return 0;
		}

		public PointDouble GravityCenter(ArtImage src)
		{
			return new PointDouble();
		}

        public PointDouble MaximumCenter(ArtImage src)
        {
            return new PointDouble();
        }

		/// <summary>
		/// The default constructor gives a fresh Center and CrossSection, each a new PointDouble.
		/// </summary>
		public SpotParameters SpotCrossSections(ArtImage src)
		{
			return new SpotParameters();
		}

		public double SquareRootDifference(ArtImage src1, ArtImage src2)
		{
			return 0;
		}

	}
}
