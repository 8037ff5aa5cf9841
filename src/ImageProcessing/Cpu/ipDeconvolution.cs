/*
 * Performs frequency-domain convolution and deconvolution of float images with a kernel, and holds
 * state for two iterative routines. InitAPEX fits lines to the log magnitude of the image spectrum
 * along its first row and first column. GenerateSpotData then turns those fits into a symmetric
 * kernel spectrum, a normalized kernel and its spectrum. InitMLE stores the source, the kernel and
 * their spectra. Each later iteration call multiplicatively updates the image estimate, and in the
 * blind variant the kernel too, so an Init call must come first and its matching Release clears
 * the fields.
 */
namespace BraroTec.Peldarel.Imaging.ImageProcessing.Cpu
{
	using System;
	using BraroTec.Peldarel.CommonImaging;
	using BraroTec.Peldarel.Imaging.Art;

	internal class ipDeconvolution
	{
		#region members
		/// <summary>
		/// For segment k, entries 2k and 2k+1 of the alpha arrays hold the fitted value at the
		/// segment's start and end, and the beta arrays hold the slope at both ends. The X arrays
		/// come from the first spectrum row, and the Y arrays from the first column.
		/// </summary>
		public float[] m_alphaX = null, m_betaX = null, m_alphaY = null, m_betaY = null; // array of splines parameters along directions OX and OY
		public float m_AlphaX = 0.5f, m_AlphaY = 0.5f, m_BetaX = 0.5f, m_BetaY = 0.5f, m_ConstX = 0.5f, m_ConstY = 0.5f;// spots parameters - kernel
		/// <summary>
		/// Multiplies the log magnitude before fitting. Since GenerateKernelSpectrum exponentiates
		/// the fit, 1.5 raises the modelled magnitude to the power 1.5, so a magnitude of 4 becomes
		/// 8.
		/// </summary>
		public float m_scaleGraphY = 1.5f; // scale parameter for the magnitude spectrum graph along the correspondent Y axis 

		private IPLclass _ipl;                      // iplibrary 
		/// <summary>
		/// The current estimate. Both Init methods point it at the same object as _SrcImage, and
		/// the MLE steps replace it with each new product.
		/// </summary>
		private ArtImage _Image;                    // current image
		private ArtImage _SrcImage;                 // source noisy image 
		private ArtImage _Kernel;                   // spot
		private ArtImage _KernelSpectrum;           // a spectrum of the spot
		private ArtImage _ImageSpectrum;            // spectrum of the noisy image
		private ArtImage _tmpSpectrum, _tmpImage;   // spectrum and image buffers for the temporary storage
		#endregion

		#region constructors
		public ipDeconvolution(IPLclass ipl)
		{
			_ipl = ipl;
		}
		#endregion

		#region public methods
		public void Convolution(ArtImage src, ArtImage dst, ArtImage kernel, float visibility, ProcessDescriptor descriptor){
			
			ArtImage initialImage = src.CloneImageDefinition(ArtPixelFormats.Float);
			ArtImage initialSpectrum = src.CloneDefinition(ArtPixelFormats.ComplexFloat);
			initialSpectrum = _ipl.FFT.FFT(initialImage, initialSpectrum);

			ArtImage kernelSpectrum = kernel.CloneDefinition(ArtPixelFormats.ComplexFloat);
			kernelSpectrum = _ipl.FFT.FFT(kernel, kernelSpectrum);

			// The pointwise product of the two spectra gives the circular convolution of image and
			// kernel.
			initialSpectrum = initialSpectrum * kernelSpectrum;

			initialImage = _ipl.FFT.IFFT(initialSpectrum, initialImage);
			// The inverse transform is divided by the pixel count, for example 262144 for a
			// 512×512 image, before the copy into dst.
			initialImage /= (float)initialImage.PixelLength;
			dst.CopyDataFrom(initialImage);
		}

		public void Deconvolution(ArtImage src, ArtImage dst, ArtImage kernel, float visibility, ProcessDescriptor descriptor)
		{
			try
			{
                Logging.Trace(Logging.Type.Debug, "Deconvolution", "enter");
				ArtImage initialImage = src.CloneImageDefinition(ArtPixelFormats.Float);
                Logging.Trace(Logging.Type.Debug, "Deconvolution 1", "enter");
                ArtImage initialSpectrum = src.CloneDefinition(ArtPixelFormats.ComplexFloat);
                Logging.Trace(Logging.Type.Debug, "Deconvolution 2", "enter");
                initialSpectrum = _ipl.FFT.FFT(initialImage, initialSpectrum);
                Logging.Trace(Logging.Type.Debug, "Deconvolution 3", "enter");
                ArtImage kernelSpectrum = kernel.CloneDefinition(ArtPixelFormats.ComplexFloat);
                Logging.Trace(Logging.Type.Debug, "Deconvolution 4", "enter");
                kernelSpectrum = _ipl.FFT.FFT(kernel, kernelSpectrum);
                Logging.Trace(Logging.Type.Debug, "Deconvolution 5", "enter");
                // Pointwise division reverses the product used in Convolution, and the same
                // pixel-count scaling follows.
                initialSpectrum /= kernelSpectrum;
                Logging.Trace(Logging.Type.Debug, "Deconvolution 6", "enter");
                initialImage = _ipl.FFT.IFFT(initialSpectrum, initialImage);
                Logging.Trace(Logging.Type.Debug, "Deconvolution 7", "enter");
                // The using block disposes of the scaled temporary once its data has been copied
                // into dst.
                using (var t = initialImage / (float)initialImage.PixelLength)
                {
                    Logging.Trace(Logging.Type.Debug, "Deconvolution 8", "enter");
                    dst.CopyDataFrom(t);
                    Logging.Trace(Logging.Type.Debug, "Deconvolution 9", "enter");
                }

                
            }
			catch (Exception ex)
			{
                Logging.Trace(Logging.Type.Error, "Deconvolution", "Deconvolution error:" + ex.Message + "\r\n" + ex.StackTrace);
                // After logging, throw; rethrows the same exception with its original stack.
                throw;
			
			}
		}
		#endregion

		#region functions
		/// <summary>
		/// Returns the natural log of the complex magnitude, so a zero value gives negative
		/// infinity.
		/// </summary>
		private float logAbs(complex val){
			double module = Math.Sqrt(val.x*val.x + val.y*val.y);
			return (float) Math.Log(module);
		}

		#endregion

		#region APEX algorithm
		public void InitAPEX(ArtImage src, ArtImage dst, ArtImage kernel, float visibility, ProcessDescriptor descriptor)
		{
			// _Image and _SrcImage start as the same object. allocateInternalVariables reads
			// _Image.Width, so it must follow this assignment.
			_SrcImage = src.CloneImageDefinition(ArtPixelFormats.Float);
			_Image = _SrcImage;
			_ImageSpectrum = src.CloneDefinition(ArtPixelFormats.ComplexFloat);
			_ImageSpectrum = _ipl.FFT.FFT(_SrcImage, _ImageSpectrum);
			allocateInternalVariables();

			_Kernel = kernel.CloneImage();
			_KernelSpectrum = kernel.CloneDefinition(ArtPixelFormats.ComplexFloat);
			// The regression needs _ImageSpectrum and the allocated arrays, and GenerateSpotData
			// needs the fitted arrays, so these two calls must keep this order.
			GenerateRegressionSections();
			GenerateSpotData();

			_tmpSpectrum = _ImageSpectrum.CloneFormat();
			_tmpImage = _Image.CloneFormat();
		}

		public void ReleaseAPEX()
		{
			_SrcImage = null;
			_Image = null;
			_ImageSpectrum = null;
			_Kernel = null;
			_KernelSpectrum = null;
			_tmpSpectrum = null;
			_tmpImage = null;

			releaseInternalVariables();
		}

		public ArtImage SingleStepAPEX()
		{
			return null;
		}

		public void allocateInternalVariables()
		{
			// Each segment takes two entries, its start and its end, so a 512-wide image gets 8
			// segments and arrays of 16.
			int size = 2 * GetSplineSteps(_Image.Width);
			m_alphaX = new float[size];
			m_alphaY = new float[size];
			m_betaX = new float[size];
			m_betaY = new float[size];
		}

		public void releaseInternalVariables()
		{
			m_alphaX = null;
			m_alphaY = null;
			m_betaX = null;
			m_betaY = null;
		}

		public int GetSplineSteps(int imgWidth)
		{
			// The thresholds sit two above powers of two, so widths 512 and 513 get 8 knots and
			// 514 gets 16.
			if (imgWidth < 514)
				return 8;
			if (imgWidth < 1026)
				return 16;
			if (imgWidth < 2050)
				return 32;
			return 64;
		}

		/// <summary>
		/// Fits the least-squares line y = alpha + beta·x and returns the Pearson correlation. For
		/// xx {0,1,2} and yy {1,3,5}, beta is 2, alpha is 1 and correlation is 1. A count of 0 or a
		/// constant xx leaves zero denominators, which give NaN or infinity in float.
		/// </summary>
		public void LinearRegression(int count, float[] xx, float[] yy, ref float alpha, ref float beta, ref float correlation)
		{
			float s_xx = 0, s_yy = 0, s_xx2 = 0, s_yy2 = 0, s_xxyy = 0;
			int i;

			for (i = 0; i < count; i++)
			{
				s_xx += xx[i];
				s_yy += yy[i];
				s_xx2 += xx[i] * xx[i];
				s_yy2 += yy[i] * yy[i];
				s_xxyy += yy[i] * xx[i];
			}

			float a = (count * s_xxyy - s_xx * s_yy);
			beta = a / (count * s_xx2 - s_xx * s_xx);
			alpha = (s_yy - beta * s_xx) / count;

			double b = Math.Sqrt((count * s_xx2 - s_xx * s_xx) * (count * s_yy2 - s_yy * s_yy));
			correlation = (float)(a / b);
		}

		public unsafe void GenerateRegressionSections()
		{
			int imgHeight = _ImageSpectrum.Height;
			int imgWidth = _ImageSpectrum.Width;

			// Segments span the full width in X but only half the height in Y, so a 512×512
			// spectrum gives 8 segments of 64 columns and 8 of 32 rows.
			int knotsCount = GetSplineSteps(imgWidth);
			int halfImage = imgHeight / 2;
			float vl;
			float[] t = new float[halfImage], vs = new float[halfImage];
			float alpha = 0, beta = 0, reg = 0;
			int knotIndex;

			complex* sptr = (complex*)_ImageSpectrum.DataPointer;
			int knotLength = imgWidth / knotsCount;
			//////////////////////////////
			//    Generate per line X axis
			//////////////////////////////

			for (int knotIdx = 0; knotIdx < knotsCount; knotIdx++)
			{
				int knotRow = knotIdx * knotLength;

				// X samples run along the first spectrum row, whose index 0 is the DC term. The x
				// values are absolute columns, so alpha is the intercept at column 0.
				for (int i = 0; i < knotLength; i++)
				{
					int row = i + knotRow;
					vl = m_scaleGraphY * logAbs(sptr[row]);
					t[i] = i + knotRow;
					vs[i] = vl;
				}
				LinearRegression(knotLength, t, vs, ref alpha, ref beta, ref reg);

				knotIndex = 2 * knotIdx;
				// The line is evaluated at both ends of its own segment, so neighbouring pieces
				// need not meet at a knot.
				m_alphaX[knotIndex] = alpha + beta * knotRow;
				m_betaX[knotIndex] = beta;
				m_alphaX[knotIndex + 1] = alpha + beta * (knotRow + knotLength);
				m_betaX[knotIndex + 1] = beta;
			}

			//////////////////////////////
			//    Generate per columns Y axis
			//////////////////////////////

			halfImage = imgHeight / 2;
			knotLength = halfImage / knotsCount;

			for (int knotIdx = 0; knotIdx < knotsCount; knotIdx++)
			{
				int knotRow = knotIdx * knotLength;
				for (int i = 0; i < knotLength; i++)
				{
					// Stepping by imgWidth walks down the first column.
					int row = imgWidth * (i + knotRow);
					vl = m_scaleGraphY * logAbs(sptr[row]);
					t[i] = i + knotRow;
					vs[i] = vl;
				}
				LinearRegression(knotLength, t, vs, ref alpha, ref beta, ref reg);

				knotIndex = 2 * knotIdx;
				m_alphaY[knotIndex] = alpha + beta * knotRow;
				m_betaY[knotIndex] = beta;
				m_alphaY[knotIndex + 1] = alpha + beta * (knotRow + knotLength);
				m_betaY[knotIndex + 1] = beta;
			}
			///////////////////////

			GC.KeepAlive(_ImageSpectrum);
		}

		/// <summary>
		/// Computes the cubic a + b·t + c·t² + d·t³ on [0, deltax] that passes through y1 and y2
		/// with slopes k1 and k2. With the equal slopes and collinear ends that
		/// GenerateRegressionSections stores, c and d are 0; for example, deltax 2, y from 0 to 2
		/// and slopes 1 give c = d = 0.
		/// </summary>
		public void GetSplineCoef(float deltax, float y1, float k1, float y2, float k2, ref float a, ref float b, ref float c, ref float d){
			a = y1;
			b = k1;
			d = (k2 + k1 - 2 * (y2 - y1) / deltax) / (deltax * deltax);
			c = (y2 - y1) / (deltax * deltax) - k1 / deltax - d * deltax;
		}

		unsafe private void GenerateKernelSpectrum(ArtImage kernelSpectrum)
		{
			int imgHeight = kernelSpectrum.Height;
			int imgWidth = kernelSpectrum.Width;

			int knotsCount = GetSplineSteps(imgWidth);

			int halfImage = imgHeight;
			halfImage = halfImage / 2;
			int srcWidth = imgWidth,
				wd = imgWidth / knotsCount,
				ht = halfImage / knotsCount;

			float a_x = 0, b_x = 0, c_x = 0, d_x = 0;
			float a_y = 0, b_y = 0, c_y = 0, d_y = 0;
			float xval = 0, yval = 0;
			float dx;

			complex* sptr = (complex*)kernelSpectrum.DataPointer;
			//////// Spline for Y ////////
			//////////////////////////////
			for (int ht1 = 0; ht1 <= halfImage; ht1++)
			{
				int _row = ht1 * imgWidth;
				// The segment index is clamped so that row halfImage itself stays in the last
				// segment. For 512 rows and segments of 32, row 256 gives 8, clamped to 7, and dx
				// then reaches 32, that segment's end.
				int knot_y = ht1 / ht;
				if (knot_y >= knotsCount) knot_y = knotsCount - 1;

				knot_y = 2 * knot_y;
				GetSplineCoef(ht, m_alphaY[knot_y], m_betaY[knot_y], m_alphaY[knot_y + 1],
					m_betaY[knot_y + 1], ref a_y, ref b_y, ref c_y, ref d_y);

				// knot_y has already been doubled here, so the segment start is taken from half of it.
				dx = ht1 - knot_y / 2 * ht;
				xval = a_y + dx * (b_y + dx * (c_y + d_y * dx));
				// Undoes the log scale of the fit, giving the modelled magnitude for this row.
				xval = (float)(Math.Exp(xval));
				for (int wd1 = 0; wd1 < srcWidth; wd1++)
				{
					// The DC sample is skipped because len would be zero there; DC is set after
					// the loop.
					if (ht1 == 0 && wd1 == 0)
						wd1 = 1;

					int knot = wd1 / wd;
					if (knot >= knotsCount) knot = knotsCount - 1;
					knot = 2 * knot;
					GetSplineCoef(wd, m_alphaX[knot], m_betaX[knot], m_alphaX[knot + 1],
						m_betaX[knot + 1], ref a_x, ref b_x, ref c_x, ref d_x);

					float lineX = wd1 - knot / 2 * wd;
					yval = a_x + lineX * (b_x + lineX * (c_x + d_x * lineX));
					yval = (float)Math.Exp(yval);

					double len = Math.Sqrt(wd1 * wd1 + ht1 * ht1);

					// Blends the column and row models by direction. At wd1=3 and ht1=4, len is 5
					// and the value is (3·yval + 4·xval)/5, so row 0 takes the X model and column
					// 0 the Y model.
					sptr[wd1 + _row].x = (float)((wd1 * yval + ht1 * xval) / len);
					sptr[wd1 + _row].y = 0;

				}
			}

			/////////////////////////////////////////
			//            Spline for X
			/////////////////////////////////////////
			GetSplineCoef(wd, m_alphaX[0], m_betaX[0], m_alphaX[1], m_betaX[1], ref a_x, ref b_x, ref c_x, ref d_x);
			// DC takes the constant term of the first X segment, taken out of log scale like every
			// other sample.
			sptr->x = (float)Math.Exp(a_x);
			sptr->y = 0;

			// With an even height, the last pass maps row halfImage onto itself, for example row
			// 256 of 512.
			for (int ht1 = 1; ht1 <= halfImage; ht1++)
			{
				int _row = ht1 * imgWidth;
				// Mirrors the top half into the bottom rows so the generated magnitude is
				// symmetric in the vertical direction: row r goes to row height - r, as in the
				// spectrum of a real kernel, and row 0 stays alone.
				int _row1 = (imgHeight - ht1) * imgWidth;
				for (int wd1 = 0; wd1 < srcWidth; wd1++)
				{
					sptr[wd1 + _row1].x = sptr[wd1 + _row].x;
					sptr[wd1 + _row1].y = sptr[wd1 + _row].y;
				}
			}
			GC.KeepAlive(kernelSpectrum);
		}

		/**
			\brief Generate Spectra - approximates the iterated layer by splines, forms spectrum magnitude, fills a half of the original spectrum by the generated spectrum
		*/
		
		unsafe public void GenerateSpotData()
		{
			// The spectrum is built, taken back to the image domain and normalized, then
			// transformed again so that _KernelSpectrum matches the normalized kernel.
			GenerateKernelSpectrum(_KernelSpectrum);
			_Kernel = _ipl.FFT.IFFT(_KernelSpectrum, _Kernel);
			_Kernel = _ipl.Sharpening.KernelNormalization(_Kernel);
			_KernelSpectrum = _ipl.FFT.FFT(_Kernel, _KernelSpectrum);
		}
		#endregion

		#region Blind MLE algorithm
		public void InitMLE(ArtImage src, ArtImage dst, ArtImage kernel, float visibility, ProcessDescriptor descriptor)
		{
			_SrcImage = src.CloneImageDefinition(ArtPixelFormats.Float);
			_Image = _SrcImage;
			_ImageSpectrum = src.CloneDefinition(ArtPixelFormats.ComplexFloat);
			_ImageSpectrum = _ipl.FFT.FFT(_SrcImage, _ImageSpectrum);

			_Kernel = kernel.CloneImage();
			// Unlike InitAPEX, this takes the kernel spectrum straight from the given kernel and
			// allocates no spline arrays.
			_KernelSpectrum = kernel.CloneDefinition(ArtPixelFormats.ComplexFloat);

			_KernelSpectrum = _ipl.FFT.FFT(_Kernel, _KernelSpectrum);
			_tmpSpectrum = _ImageSpectrum.CloneFormat();
			_tmpImage = _Image.CloneFormat();
		}

		/// <summary>
		/// This leaves the spline arrays alone, whereas ReleaseAPEX also clears them.
		/// </summary>
		public void ReleaseMLE()
		{
			_SrcImage = null;
			_Image = null;
			_ImageSpectrum = null;
			_Kernel = null;
			_KernelSpectrum = null;
			_tmpSpectrum = null;
			_tmpImage = null;
		}

		public ArtImage SingleStepIterationBlindMLE()
		{
			ArtImage estimate = _Image.CloneImage();

			// Reblurs the estimate by multiplying its spectrum by the kernel spectrum and scaling
			// the inverse transform by the pixel count.
			_tmpSpectrum = _ipl.FFT.FFT(estimate, _tmpSpectrum);
			ArtImage saveTransform = _tmpSpectrum;
			_tmpSpectrum *= _KernelSpectrum;
			_tmpImage = _ipl.FFT.IFFT(_tmpSpectrum, _tmpImage);
			_tmpImage /= (float)_tmpImage.PixelLength;

			// The pixelwise ratio of observed to reblurred image is 1 wherever the estimate
			// already explains the data.
			_tmpImage = _SrcImage / _tmpImage;

			_tmpSpectrum = _ipl.FFT.FFT(_tmpImage, _tmpSpectrum);
			ArtImage saveRatio = _tmpSpectrum;
			// The ratio is passed through the kernel and multiplies the estimate, so pixels whose
			// ratio exceeds 1 grow.
			_tmpSpectrum = saveRatio * _KernelSpectrum;
			_tmpImage = _ipl.FFT.IFFT(_tmpSpectrum, _tmpImage);
			_tmpImage /= (float)_tmpImage.PixelLength;
			_Image = _tmpImage * _Image;

			// kernel update
			_tmpSpectrum = saveRatio * saveTransform;
			_tmpImage = _ipl.FFT.IFFT(_tmpSpectrum, _tmpImage);
			_tmpImage /= (float)_tmpImage.PixelLength;
			_Kernel = _tmpImage * _Kernel;
			_KernelSpectrum = _ipl.FFT.FFT(_Kernel, _KernelSpectrum);
			return _Image;
		}


		/// <summary>
		/// Performs the same update as the blind step but leaves the kernel unchanged. Each call
		/// works from the _Image left by the previous one.
		/// </summary>
		public ArtImage SingleStepIterationMLE()
		{
			ArtImage estimate = _Image.CloneImage();

			_tmpSpectrum = _ipl.FFT.FFT(estimate, _tmpSpectrum);
			_tmpSpectrum *= _KernelSpectrum;
			_tmpImage = _ipl.FFT.IFFT(_tmpSpectrum, _tmpImage);
			_tmpImage /= (float)_tmpImage.PixelLength;

			_tmpImage = _SrcImage / _tmpImage; 

			_tmpSpectrum = _ipl.FFT.FFT(_tmpImage, _tmpSpectrum);
			_tmpSpectrum *= _KernelSpectrum;
			_tmpImage = _ipl.FFT.IFFT(_tmpSpectrum, _tmpImage);
			_tmpImage /= (float)_tmpImage.PixelLength;

			_Image = _tmpImage * _Image;
			return _Image;
		}

		#endregion
	}
}
