/*
 * Scores image quality and sharpness on the CPU. Quality reads the image histogram, optionally
 * measures noise and edges from helper images made by the IPLclass passed to the constructor, and
 * then asks the description to update its overall result. SharpnessCriteria converts input that is
 * not 8-bit to Gray8 and passes it to one of several private unsafe measures. Each measure walks
 * the raw pixel buffer row by row and returns either a variance or a total of absolute
 * differences. The measures share no state, and only Quality uses the stored IPLclass.
 */
using System;
using BraroTec.Peldarel.CommonImaging;
using BraroTec.Peldarel.Imaging.Art;

namespace BraroTec.Peldarel.Imaging.ImageProcessing.Cpu
{
	internal class ImageQualityClass : ImageQualityIPL
	{

		/// <summary>
		/// Supplies the statistics, noise and basic image operations that Quality calls; the
		/// sharpness measures never touch it.
		/// </summary>
		IPLclass _ipl;

		public ImageQualityClass(IPLclass ipl)
		{
			_ipl = ipl;
		}

		public ImageQualityDescription Quality(ArtImage image, ImageQualityParams pars)
		{
			ImageQualityDescription quality = new ImageQualityDescription(pars);

			// These are neutral starting values. ValNoise and ValEdges keep 0.5 when their pars
			// flags are off, and the other fields are overwritten below.
			quality.ValMeanValue = 0.5f;
			quality.ValVariance = 0.5f;
			quality.ValSymmetry = 0.5f;
			quality.ValEdges = 0.5f;
			quality.ValNoise = 0.5f;
			quality.ValClipping = 0.5f;

			// The description's current histogram is passed to Histogram and replaced by what it
			// returns.
			quality.histogramOfImage = _ipl.Statistics.Histogram(image, quality.histogramOfImage);

			float oneImageUnit = 255;
			// The mean is scaled by 255 and centred on mid-grey: a mean of 127.5 gives 0, black
			// gives 0.5 and white gives -0.5.
			quality.ValMeanValue = 0.5f - quality.histogramOfImage.Mean / oneImageUnit;
			quality.ValVariance = quality.histogramOfImage.Sigma2 / oneImageUnit;
			// Taking the absolute value makes skew to either side count the same; the normalized
			// form divides it by the variance term.
			quality.ValSymmetry = Math.Abs(quality.histogramOfImage.Sigma3 / oneImageUnit);
			quality.ValSymmetryNormalized = quality.ValSymmetry / quality.ValVariance;

			Logging.Trace("HISTOGRAM", String.Format("H={0:F2}, {1:F2}, {2:F2}", quality.ValMeanValue, quality.ValVariance, quality.ValSymmetry));

			if (image.PixelLength != 0)
			{
				// This is the pixel count each bin would hold if the histogram were flat; for
				// example, 25600 pixels over 256 bins gives 100.
				double len = image.PixelLength / quality.histogramOfImage.BinCount;
				int binfirstandlast = quality.histogramOfImage.histogram[0, 0] + quality.histogramOfImage.histogram[quality.histogramOfImage.BinCount - 1, 0];
				// Clipping compares the combined first and last bins with that flat-bin count.
				// With 50 + 30 = 80 pixels at the ends and len 100, the result is 0.8.
				quality.ValClipping = binfirstandlast / len;
				Logging.Trace("CLIP", String.Format("C={0}, {1:F2}", binfirstandlast, len));
			}
			else
			{
				quality.ValClipping = 0;
			}
			// The value is clamped at zero but has no upper bound: if every pixel sits in the two
			// end bins, the result equals BinCount.
			quality.ValClipping = Math.Max(0, quality.ValClipping);


			if (pars.EnableNoise)
			{
				// The averaged copy has the same format as the input, so the two can be compared
				// pixel by pixel below.
				ArtImage averaged = image.CloneFormat();
				averaged = _ipl.Noising.Average(image, averaged, 1);


				double diff = _ipl.Statistics.SquareRootDifference(image, averaged) / 255.0;
				Logging.Trace("NOISE", String.Format("N={0:F2}", diff));
				// The difference is inverted, so an image that changes less when averaged scores
				// nearer 1.
				quality.ValNoise = 1 - diff; // inverse

				quality.ValNoiseNormalized = 1 - diff / quality.ValVariance;

				// This is half the pixel range for the depth (127 for one byte, 32767 for two),
				// and it is passed as the offset to SubstractWithOffset.
				double signedHalfRange = 127.0;
				if (image.ByteDepth == 2)
				{
					signedHalfRange = 32767.0;
				}

				ArtImage diffImage = image.CloneFormat();

				ArtImage noiseImage = _ipl.Basic.SubstractWithOffset(image, averaged, diffImage, signedHalfRange);

				quality.histogramOfNoise = _ipl.Statistics.Histogram(noiseImage, quality.histogramOfNoise);

			}




			if (pars.EnableEdges)
			{
				ArtImage gradiant = _ipl.Basic.Gradient(image, null);


				quality.histogramOfGradients = _ipl.Statistics.Histogram(gradiant, quality.histogramOfGradients);

				Logging.Trace("GRADS", String.Format("G={0:F2}, {1:F2}, {2:F2}, {3:F2}, {4:F2}", quality.histogramOfGradients.Mean, quality.histogramOfGradients.Median, quality.histogramOfGradients.Sigma2, quality.histogramOfGradients.Sigma3, quality.histogramOfGradients.Sigma4));

				// Edge strength is the mean of the gradient histogram scaled by 255; for example,
				// a mean of 25.5 gives 0.1.
				quality.ValEdges = quality.histogramOfGradients.Mean / 255.0;
				quality.ValEdgesNormalized = quality.ValEdges / quality.ValVariance;
			}

			// This runs last, after every Val field and histogram above has been written.
			quality.UpdateQuality();


			return quality;
		}




		/// <summary>
		/// Non-8-bit images are first cloned to Gray8, because every measure returns 0 unless
		/// ByteDepth is 1. L1NormXY is called here with steps of 1 in both directions.
		/// </summary>
		public double SharpnessCriteria(ArtImage image, SharpnessCriteriaType criteria)
		{
			if (image.ByteDepth != 1)
			{
				image = image.CloneImageDefinition(ArtPixelFormats.Gray8);
			}

			switch (criteria)
			{
				case SharpnessCriteriaType.HorizontalLaplacianVariance:
					return Sharpness_HorizontalLaplacianVariance(image);
				case SharpnessCriteriaType.VerticalLaplacianVariance:
					return Sharpness_VerticalLaplacianVariance(image);
				case SharpnessCriteriaType.LaplacianVariance:
					return Sharpness_LaplacianVariance(image);
				case SharpnessCriteriaType.GrayLevelVariance:
					return Sharpness_GrayLevelVariance(image);
				case SharpnessCriteriaType.GradiantSquareSum:
					return Sharpness_GradiantSquareSum(image);
				case SharpnessCriteriaType.HorizontalGradiantSquareSum:
					return Sharpness_HorizontalGradiantSquareSum(image);
				case SharpnessCriteriaType.VerticalGradiantSquareSum:
					return Sharpness_VerticalGradiantSquareSum(image);
				case SharpnessCriteriaType.L1Norm:
					return Sharpness_L1Norm(image);
				case SharpnessCriteriaType.L1NormXY:
					return Sharpness_L1NormXY(image, 1, 1);
				case SharpnessCriteriaType.L1NormHorizontal:
					return Sharpness_HorizontalL1Norm(image);
				case SharpnessCriteriaType.L1NormVertical:
					return Sharpness_VerticalL1Norm(image);
				case SharpnessCriteriaType.Autocorrelation:
					return Sharpness_Autocorrelation(image);
			}

			// A criteria value with no matching case returns 0.
			return 0.0;

		}

		/// <summary>
		/// This overload matches the one above, except that stepx and stepy reach L1NormXY; every
		/// other criteria value ignores them.
		/// </summary>
		public double SharpnessCriteria(ArtImage image, SharpnessCriteriaType criteria, int stepx, int stepy)
		{
			if (image.ByteDepth != 1)
			{
				image = image.CloneImageDefinition(ArtPixelFormats.Gray8);
			}

			switch (criteria)
			{
				case SharpnessCriteriaType.HorizontalLaplacianVariance:
					return Sharpness_HorizontalLaplacianVariance(image);
				case SharpnessCriteriaType.VerticalLaplacianVariance:
					return Sharpness_VerticalLaplacianVariance(image);
				case SharpnessCriteriaType.LaplacianVariance:
					return Sharpness_LaplacianVariance(image);
				case SharpnessCriteriaType.GrayLevelVariance:
					return Sharpness_GrayLevelVariance(image);
				case SharpnessCriteriaType.GradiantSquareSum:
					return Sharpness_GradiantSquareSum(image);
				case SharpnessCriteriaType.HorizontalGradiantSquareSum:
					return Sharpness_HorizontalGradiantSquareSum(image);
				case SharpnessCriteriaType.VerticalGradiantSquareSum:
					return Sharpness_VerticalGradiantSquareSum(image);
				case SharpnessCriteriaType.L1Norm:
					return Sharpness_L1Norm(image);
				case SharpnessCriteriaType.L1NormXY:
					return Sharpness_L1NormXY(image, stepx, stepy);
				case SharpnessCriteriaType.L1NormHorizontal:
					return Sharpness_HorizontalL1Norm(image);
				case SharpnessCriteriaType.L1NormVertical:
					return Sharpness_VerticalL1Norm(image);
				case SharpnessCriteriaType.Autocorrelation:
					return Sharpness_Autocorrelation(image);
			}

			return 0.0;

		}

		/// <summary>
		/// Applies the 1-D Laplacian kernel [1, -2, 1] along each row, skipping the first and last
		/// columns, and returns the population variance of the results.
		/// </summary>
		private unsafe double Sharpness_HorizontalLaplacianVariance(ArtImage image)
		{
			// image must be 8-bit
			if (image.ByteDepth != 1)
				return 0.0;

			// If anything throws, the exception message is logged and 0 is returned; the other
			// measures that use try follow the same pattern.
			try
			{
				// Rows are assumed to lie exactly Width bytes apart, so the pointer advances by
				// Width after each row.
				byte* data = image.DataBytePointer;
				int imageWidth = image.Width;
				double sum = 0, sumSq = 0;
				//For every pixel, Apply the Laplacian kernel for that point, then sum and sumSq published_results
				//Use the horizontal line to calculate the Laplacion mask 
				for (int Row = 0; Row < image.Height; Row++)
				{
					for (int Col = 1; Col < imageWidth - 1; Col++)
					{
						double value = (data[Col - 1] + data[Col + 1] - 2 * data[Col]);
						sum += value;
						sumSq += value * value;
					}
					data += imageWidth;

				}
				// Keeps the image reachable until the raw-pointer loop has finished.
				GC.KeepAlive(image);
				// The variance is (sumSq - sum²/n) / n. For the values 1 and 3 this gives (10 -
				// 16/2) / 2 = 1.
				double count = image.Height * (imageWidth - 2.0);
				//Set up the variance calc
				sum = sum * sum / count;
				//Return the result 
				return (sumSq - sum) / count;
			}
			catch (Exception exception)
			{
				Logging.Trace(Logging.Type.Error, "Sharpness_HorizontalLaplacianVariance", exception.Message);
			}

			return 0.0;
		}

		/// <summary>
		/// Applies the same kernel down each column, using the rows above and below, so the first
		/// and last rows are skipped.
		/// </summary>
		private unsafe double Sharpness_VerticalLaplacianVariance(ArtImage image)
		{
			// image must be 8-bit
			if (image.ByteDepth != 1)
				return 0.0;

			try
			{
				byte* data = image.DataBytePointer;
				int imageWidth = image.Width;
				double sum = 0, sumSq = 0;
				//For every pixel, Apply the Laplacian kernel for that point, then sum and sumSq published_results
				for (int Row = 1; Row < image.Height - 1; Row++)
				{
					// The pointer moves forward before the inner loop, so on the first pass it
					// already points at row 1 and data[Col - imageWidth] reads row 0.
					data += imageWidth;
					for (int Col = 0; Col < imageWidth; Col++)
					{
						double value = (data[Col - imageWidth] + data[Col + imageWidth] - 2 * data[Col]);
						sum += value;
						sumSq += value * value;
					}


				}
				GC.KeepAlive(image);
				double count = (image.Height - 2.0) * imageWidth;
				//Set up the variance calc
				sum = sum * sum / count;
				//Return the result 
				return (sumSq - sum) / count;
			}
			catch (Exception exception)
			{
				Logging.Trace(Logging.Type.Error, "Sharpness_VerticalLaplacianVariance", exception.Message);
			}

			return 0.0;
		}

		/// <summary>
		/// For each interior pixel, this combines the horizontal and vertical Laplacians into the
		/// magnitude sqrt(H² + V²) and returns the variance of those magnitudes.
		/// </summary>
		private unsafe double Sharpness_LaplacianVariance(ArtImage image)
		{
			// image must be 8-bit
			if (image.ByteDepth != 1)
				return 0.0;

			try
			{
				byte* data = image.DataBytePointer;
				int imageWidth = image.Width;
				double sum = 0, sumSq = 0;
				//For every pixel, Apply the Laplacian kernel for that point, then sum and sumSq published_results
				for (int Row = 1; Row < image.Height - 1; Row++)
				{
					data += imageWidth;
					for (int Col = 1; Col < imageWidth - 1; Col++)
					{
						double H = (data[Col - 1] + data[Col + 1] - 2 * data[Col]);
						double V = (data[Col - imageWidth] + data[Col + imageWidth] - 2 * data[Col]);
						double value = Math.Sqrt(H * H + V * V);
						sum += value;
						sumSq += value * value;
					}


				}
				GC.KeepAlive(image);
				double count = (image.Height - 2.0) * (imageWidth - 2.0);
				//Set up the variance calc
				sum = sum * sum / count;
				//Return the result 
				return (sumSq - sum) / count;
			}
			catch (Exception exception)
			{
				Logging.Trace(Logging.Type.Error, "Sharpness_LaplacianVariance", exception.Message);
			}

			return 0.0;
		}

		/// <summary>
		/// Returns the plain population variance of all pixel values. For example, pixels 10 and 20
		/// give (500 - 900/2) / 2 = 25.
		/// </summary>
		private unsafe double Sharpness_GrayLevelVariance(ArtImage image)
		{
			// image must be 8-bit
			if (image.ByteDepth != 1)
			{
				Logging.Trace(Logging.Type.Error, "Sharpness", "Input image is not 8 bits");
				return 0.0;
			}

			try
			{
				byte* data = image.DataBytePointer;
				int imageWidth = image.Width;
				double sum = 0, sumSq = 0;
				for (int Row = 0; Row < image.Height; Row++)
				{
					for (int Col = 0; Col < imageWidth; Col++)
					{
						double Element = data[Col];
						sum += Element;
						sumSq += Element * Element;
					}
					data += imageWidth;
				}
				GC.KeepAlive(image);
				double count = (double)image.Height * imageWidth;
				sum = sum * sum / count;
				return (sumSq - sum) / count;
			}
			catch (Exception exception)
			{
				Logging.Trace(Logging.Type.Error, "Sharpness_GrayLevelVariance", exception.Message);
			}

			return 0.0;
		}

		/// <summary>
		/// Squares the difference between each pixel and its left neighbour, then returns the
		/// variance of those squares rather than their sum.
		/// </summary>
		private unsafe double Sharpness_HorizontalGradiantSquareSum(ArtImage image)
		{
			// image must be 8-bit
			if (image.ByteDepth != 1)
				return 0.0;

			try
			{
				byte* data = image.DataBytePointer;
				int imageWidth = image.Width;
				double sum = 0, sumSq = 0;
				for (int Row = 0; Row < image.Height; Row++)
				{
					for (int Col = 1; Col < imageWidth; Col++)
					{
						double value = (data[Col - 1] - data[Col]);
						value *= value;
						sum += value;
						sumSq += value * value;
					}
					data += imageWidth;
				}
				GC.KeepAlive(image);
				double count = image.Height * (imageWidth - 1.0);
				//Set up the variance calc
				sum = sum * sum / count;
				//Return the result 
				return (sumSq - sum) / count;
			}
			catch (Exception exception)
			{
				Logging.Trace(Logging.Type.Error, "Sharpness_HorizontalGradiantSquareSum", exception.Message);
			}

			return 0.0;
		}

		/// <summary>
		/// Uses the same scheme with the pixel above. Both the first row and column 0 are skipped,
		/// so the count is (H-1)(W-1).
		/// </summary>
		private unsafe double Sharpness_VerticalGradiantSquareSum(ArtImage image)
		{
			// image must be 8-bit
			if (image.ByteDepth != 1)
				return 0.0;

			try
			{
				byte* data = image.DataBytePointer;
				int imageWidth = image.Width;
				double sum = 0, sumSq = 0;
				for (int Row = 1; Row < image.Height; Row++)
				{
					data += imageWidth;
					for (int Col = 1; Col < imageWidth; Col++)
					{
						double value = (data[Col - imageWidth] - data[Col]);
						value *= value;
						sum += value;
						sumSq += value * value;
					}
				}
				GC.KeepAlive(image);
				double count = (image.Height - 1.0) * (imageWidth - 1.0);
				//Set up the variance calc
				sum = sum * sum / count;
				//Return the result 
				return (sumSq - sum) / count;
			}
			catch (Exception exception)
			{
				Logging.Trace(Logging.Type.Error, "Sharpness_VerticalGradiantSquareSum", exception.Message);
			}

			return 0.0;
		}

		/// <summary>
		/// The square root followed by squaring leaves H² + V² for the left and upper neighbours,
		/// and the method returns the variance of that quantity.
		/// </summary>
		private unsafe double Sharpness_GradiantSquareSum(ArtImage image)
		{
			// image must be 8-bit
			if (image.ByteDepth != 1)
				return 0.0;

			try
			{
				byte* data = image.DataBytePointer;
				int imageWidth = image.Width;
				double sum = 0, sumSq = 0;
				for (int Row = 1; Row < image.Height; Row++)
				{
					data += imageWidth;
					for (int Col = 1; Col < imageWidth; Col++)
					{
						double H = (data[Col - 1] - data[Col]);
						double V = (data[Col - imageWidth] - data[Col]);
						double value = Math.Sqrt(H * H + V * V);
						value *= value; ;
						sum += value;
						sumSq += value * value;
					}


				}
				GC.KeepAlive(image);
				double count = (image.Height - 1.0) * (imageWidth - 1.0);
				//Set up the variance calc
				sum = sum * sum / count;
				//Return the result 
				return (sumSq - sum) / count;
			}
			catch (Exception exception)
			{
				Logging.Trace(Logging.Type.Error, "Sharpness_GradiantSquareSum", exception.Message);
			}

			return 0.0;
		}
		/// <summary>
		/// Returns the raw total of absolute left-neighbour differences, so the result grows with
		/// image size. For example, a row 10, 12, 9 adds 2 + 3 = 5.
		/// </summary>
		private unsafe double Sharpness_HorizontalL1Norm(ArtImage image)
		{
			// image must be 8-bit
			if (image.ByteDepth != 1)
				return 0.0;

			try
			{
				byte* data = image.DataBytePointer;
				int imageWidth = image.Width;
				double total = 0, totalSq = 0;
				for (int Row = 0; Row < image.Height; Row++)
				{
					for (int Col = 1; Col < imageWidth; Col++)
					{
						double value = Math.Abs(data[Col - 1] - data[Col]);
						total += value;
					}
					data += imageWidth;
				}
				GC.KeepAlive(image);
				//Return the result 
				return total;
			}
			catch (Exception exception)
			{
				Logging.Trace(Logging.Type.Error, "Sharpness_HorizontalL1Norm", exception.Message);
			}

			return 0.0;
		}

		/// <summary>
		/// This is the vertical counterpart: it starts at row 1 and, like the loop below, skips
		/// column 0.
		/// </summary>
		private unsafe double Sharpness_VerticalL1Norm(ArtImage image)
		{
			// image must be 8-bit
			if (image.ByteDepth != 1)
				return 0.0;

			try
			{
				byte* data = image.DataBytePointer;
				int imageWidth = image.Width;
				double total = 0, totalSq = 0;
				for (int Row = 1; Row < image.Height; Row++)
				{
					data += imageWidth;
					for (int Col = 1; Col < imageWidth; Col++)
					{
						double value = Math.Abs(data[Col - imageWidth] - data[Col]);
						total += value;
					}
				}
				GC.KeepAlive(image);
				//Return the result 
				return total;
			}
			catch (Exception exception)
			{
				Logging.Trace(Logging.Type.Error, "Sharpness_VerticalL1Norm", exception.Message);
			}

			return 0.0;
		}

		/// <summary>
		/// Totals the absolute differences to the pixel stepx to the left and the pixel stepy rows
		/// above. Both steps must be at least 1 for every read to stay inside the buffer.
		/// </summary>
		private unsafe double Sharpness_L1NormXY(ArtImage image, int stepx, int stepy)
		{
			// image must be 8-bit
			if (image.ByteDepth != 1)
				return 0.0;

			try
			{
				byte* data = image.DataBytePointer;
				int imageWidth = image.Width;
				double total = 0;
				int stepyby = stepy * imageWidth;

				// The pre-offset plus the first in-loop advance puts data at row stepy. With stepy
				// 1 the offset is 0 and the first pass reads row 1.
				data += (stepy - 1) * imageWidth;
				for (int Row = stepy; Row < image.Height; Row++)
				{
					data += imageWidth;
					for (int Col = stepx; Col < imageWidth; Col++)
					{
						// X
						double value = Math.Abs(data[Col - stepx] - data[Col]);
						total += value;
						// Y
						double value2 = Math.Abs(data[Col - stepyby] - data[Col]);
						total += value2;
					}
				}
				GC.KeepAlive(image);
				//Return the result 
				return total;
			}
			catch (Exception exception)
			{
				Logging.Trace(Logging.Type.Error, "Sharpness_L1NormXY", exception.Message);
			}

			return 0.0;
		}

		/// <summary>
		/// For each pixel in rows 1 and beyond and columns 1 to W-2, this adds the absolute
		/// differences to its left, upper, upper-left and upper-right neighbours.
		/// </summary>
		private unsafe double Sharpness_L1Norm(ArtImage image)
		{
			// image must be 8-bit
			if (image.ByteDepth != 1)
				return 0.0;

			try
			{
				byte* data = image.DataBytePointer;
				int imageWidth = image.Width;
				int imageWidth1 = image.Width - 1;

				double sum = 0, total = 0;
				for (int Row = 1; Row < image.Height; Row++)
				{
					data += imageWidth;
					for (int Col = 1; Col < imageWidth1; Col++)
					{
						double value1 = Math.Abs(data[Col - 1] - data[Col]);
						double value2 = Math.Abs(data[Col - imageWidth] - data[Col]);
						double value3 = Math.Abs(data[Col - 1 - imageWidth] - data[Col]);
						double value4 = Math.Abs(data[Col - imageWidth + 1] - data[Col]);
						// sum holds only the current pixel's four terms; total carries the running
						// result.
						sum = value1 + value2 + value3 + value4;
						total += sum;
					}


				}
				GC.KeepAlive(image);
				//Return the result 
				return total;
			}
			catch (Exception exception)
			{
				Logging.Trace(Logging.Type.Error, "Sharpness_L1Norm", exception.Message);
			}

			return 0.0;
		}
		/// <summary>
		/// Computes the same horizontal Laplacian variance as Sharpness_HorizontalLaplacianVariance
		/// but has no try block, so exceptions reach the caller.
		/// </summary>
		private unsafe double Sharpness_Autocorrelation(ArtImage image)
		{
			// image must be 8-bit
			if (image.ByteDepth != 1)
				return 0.0;

			byte* data = image.DataBytePointer;
			int imageWidth = image.Width;
			double sum = 0, sumSq = 0;
			//For every pixel, Apply the Laplacian kernel for that point, then sum and sumSq published_results
			//Use the horizontal line to calculate the Laplacion mask 
			for (int Row = 0; Row < image.Height; Row++)
			{
				for (int Col = 1; Col < imageWidth - 1; Col++)
				{
					double value = (data[Col - 1] + data[Col + 1] - 2 * data[Col]);
					sum += value;
					sumSq += value * value;
				}
				data += imageWidth;

			}
			GC.KeepAlive(image);
			double count = image.Height * (imageWidth - 2.0);
			//Set up the variance calc
			sum = sum * sum / count;
			//Return the result 
			return (sumSq - sum) / count;
		}


	}

}
