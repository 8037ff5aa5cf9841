/*
 * Wraps native CPU noise filters behind the NoisingIPL interface. Every method but
 * PoissonNoiseRemoval builds a process descriptor from the source image, narrows its double
 * parameters to float, and hands raw data pointers to the native filters, which write into
 * inPlace; the method then returns inPlace. Several methods chain filters through scratch images
 * cloned from the source format, such as a Gaussian or median pass whose result becomes the
 * reference for the main filter. Some parameters are first turned from relative gray into gray
 * levels through Grays, and others pass through unchanged. PoissonNoiseRemoval iterates in managed
 * code over float copies.
 */
namespace BraroTec.Peldarel.Imaging.ImageProcessing.Cpu
{
    using BraroTec.Peldarel.Imaging.Art;
    using BraroTec.Peldarel.CommonImaging;
    using System.Runtime;
    using System;
    using BraroTec.PeldarelCpp.CpuProcessing;

    public class NoisingClass : NoisingIPL
    {
        private IPLclass _ipl;

		public NoisingClass(IPLclass ipl)
		{
			_ipl = ipl;
		}

		#region INoisingIPL Members

		/// <summary>
		/// The fixed value 1 sits ahead of the radius, where Median takes its strength, so callers
		/// get no strength control here.
		/// </summary>
		public ArtImage Average(ArtImage image, ArtImage inPlace, int radius)
        {
            var descriptor = InterfaceImplementation.IPLClass.MakeProcessDescriptor(image);

            CNoiseFilters.Average(image.DatastorageIntPtr,
                                  inPlace.DatastorageIntPtr,
                                  descriptor,
                                  1, radius);
            return inPlace;
        }

        public ArtImage Bilateral(ArtImage image, ArtImage inPlace, int radius, double grayDistance, double strength, double WeightCountThreshold, double WeightThreshold)
        {
            // Only the source is checked, and a null source returns null with no work done.
            // inPlace must be non-null, because its data pointer is read without a check.
            if (image == null) return null;

            var descriptor = InterfaceImplementation.IPLClass.MakeProcessDescriptor(image);

            // The native argument order differs from this method's: strength comes before radius,
            // then gray distance and the two weight thresholds, all narrowed from double to float
            // and none converted to gray levels.
            CNoiseFilters.Bilateral(image.DatastorageIntPtr,
                                    inPlace.DatastorageIntPtr,
                                    descriptor,
                                    (float)strength,
                                    radius,
                                    (float)grayDistance,
                                    (float)WeightCountThreshold,
                                    (float)WeightThreshold);
            return inPlace;
        }

        public ArtImage AdaptiveBilateral(ArtImage image, ArtImage inPlace, int radius, double grayDistance, double strength, double WeightCountThreshold, double WeightThreshold, double PreFilterSigma)
        {
            if (image == null) return null;

            var descriptor = InterfaceImplementation.IPLClass.MakeProcessDescriptor(image);

            // As Bilateral2, with the gray distance scaled per pixel by the local noise, the
            // difference between the image and its pre-filtered copy.
            ArtImage tmp = image.CloneFormat();
            CBasic.GaussBlur(image.DatastorageIntPtr, tmp.DatastorageIntPtr, descriptor, (float)PreFilterSigma);
            // The native filter takes three buffers: the original, the blurred copy in tmp and the
            // output. As in Bilateral, strength comes before radius.
            CLocalFilters.AdaptiveBilateral(image.DatastorageIntPtr, tmp.DatastorageIntPtr, inPlace.DatastorageIntPtr, descriptor, (float)strength, radius, (float)grayDistance, (float)WeightCountThreshold, (float)WeightThreshold);
            return inPlace;
        }

        public ArtImage Bilateral2(ArtImage image, ArtImage inPlace, int radius, double grayDistance, double strength, double WeightCountThreshold, double WeightThreshold, double PreFilterSigma)
        {
            if (image == null) return null;

            var descriptor = InterfaceImplementation.IPLClass.MakeProcessDescriptor(image);

            // The range weights measure each pixel against a Gaussian pre-filtered copy, passed in
            // place of the median to the combined native filter.
            ArtImage tmp = image.CloneFormat();
            CBasic.GaussBlur(image.DatastorageIntPtr, tmp.DatastorageIntPtr, descriptor, (float)PreFilterSigma);
            // This native filter receives a Gaussian result here, while BilateralWithMedian below
            // feeds it a radius-1 median.
            CNoiseFilters.BilateralWithMedian(image.DatastorageIntPtr, tmp.DatastorageIntPtr, inPlace.DatastorageIntPtr, descriptor, (float)strength, radius, (float)grayDistance, (float)WeightCountThreshold, (float)WeightThreshold);
            return inPlace;
        }
      
        public ArtImage Median(ArtImage image, ArtImage inPlace, int radius, double strength)
        {
            var descriptor = InterfaceImplementation.IPLClass.MakeProcessDescriptor(image);

            // Strength comes before radius in the native call, which is the reverse of this
            // method's parameter order.
            CNoiseFilters.Median(image.DatastorageIntPtr,
                                 inPlace.DatastorageIntPtr,
                                 descriptor,
                                 (float)strength,
                                 radius);

            return inPlace;
        }

        public ArtImage MedianAfterBilateral(ArtImage image, ArtImage inPlace, int radius, double grayDistance, double strength, double WeightCountThreshold, double WeightThreshold)
        {
            var descriptor = InterfaceImplementation.IPLClass.MakeProcessDescriptor(image);

            ArtImage tmp = image.CloneFormat();
            // The bilateral result goes to a scratch image, and a fixed median pass (strength 1,
            // radius 1) turns it into inPlace. The radius and strength arguments reach only the
            // bilateral step.
            CNoiseFilters.Bilateral(image.DatastorageIntPtr, tmp.DatastorageIntPtr, descriptor, (float)strength, radius, (float)grayDistance, (float)WeightCountThreshold, (float)WeightThreshold);
            CNoiseFilters.Median(tmp.DatastorageIntPtr, inPlace.DatastorageIntPtr, descriptor, 1, 1);

            return inPlace;
        }

        public ArtImage BilateralWithMedian(ArtImage image, ArtImage inPlace, int radius, double grayDistance, double strength, double WeightCountThreshold, double WeightThreshold)
        {
            var descriptor = InterfaceImplementation.IPLClass.MakeProcessDescriptor(image);

            ArtImage tmp = image.CloneFormat();
            // The median reference uses fixed strength 1 and radius 1, whatever the radius
            // argument is; that argument applies only to the bilateral part.
            CNoiseFilters.Median(image.DatastorageIntPtr, tmp.DatastorageIntPtr, descriptor, 1, 1);

            CNoiseFilters.BilateralWithMedian(image.DatastorageIntPtr, tmp.DatastorageIntPtr, inPlace.DatastorageIntPtr, descriptor, (float)strength, radius, (float)grayDistance, (float)WeightCountThreshold, (float)WeightThreshold);

            return inPlace;
        }

        public ArtImage NLM(ArtImage image, ArtImage inPlace, double strength, int blockRadius, int windowRadius, double grayDistance, double WeightCountThreshold, double WeightThreshold)
        {
            var descriptor = InterfaceImplementation.IPLClass.MakeProcessDescriptor(image);

            CNoiseFilters.NLM(image.DatastorageIntPtr,
                              inPlace.DatastorageIntPtr,
                              descriptor,
                              (float)strength,
                              blockRadius,
                              windowRadius,
                              (float)grayDistance,
                              (float)WeightCountThreshold,
                              (float)WeightThreshold);
            return inPlace;
        }

        public ArtImage NLM2(ArtImage image, ArtImage inPlace, double strength, int blockRadius, int windowRadius, double grayDistance, double WeightCountThreshold, double WeightThreshold)
        {
            var descriptor = InterfaceImplementation.IPLClass.MakeProcessDescriptor(image);
 
            // This makes the same native NLM call with the same arguments as NLM, so both give the
            // same result for the same input.
            CNoiseFilters.NLM(image.DatastorageIntPtr,
                              inPlace.DatastorageIntPtr,
                              descriptor,
                              (float)strength,
                              blockRadius,
                              windowRadius,
                              (float)grayDistance,
                              (float)WeightCountThreshold,
                              (float)WeightThreshold);
            return inPlace;
        }

        public unsafe ArtImage PoissonNoiseRemoval(ArtImage image, ArtImage initialStepImage, ArtImage inPlace, double strength, double Alpha, double Beta, int MaxIterations)
        {
            // res holds the evolving estimate and tmp the next one, both shaped like
            // initialStepImage in float. image1 is the float reference for the data term, and
            // gradn stores one unit gradient per pixel as a complex pair.
            ArtImage res = initialStepImage.CloneImageDefinition(ArtPixelFormats.Float);
            ArtImage tmp = initialStepImage.CloneImageDefinition(ArtPixelFormats.Float);
            ArtImage image1 = image.CloneImageDefinition(ArtPixelFormats.Float);
            ArtImage gradn = image.CloneImageDefinition(ArtPixelFormats.ComplexFloat);
            // All four buffers are indexed with the source width and height, so initialStepImage
            // must have the same size as image.
            int wd = image.Width;
            int ht = image.Height;

            float* ptr = (float*)res.DataPointer;
            float* ptmp = (float*)tmp.DataPointer;
            float* p1 = (float*)image1.DataPointer;
            complex* grd = (complex*)gradn.DataPointer;

            // Gradients read neighbours one pixel away, so they cover indices 1 to size-2. The
            // update reads gradients one pixel away again, so it covers only 2 to size-3. In a 5×5
            // image, gradients fill rows and columns 1 to 3, and only the centre pixel (2,2) is
            // updated.
            int per_pixel_begin = 1;
            int per_pixel_end = 2;
            
            for (int iter = 0; iter < MaxIterations; iter++ )
            {
                int i, j, idx;
                float gx, gy, gm;
                double Lap, Src;

                for (i = per_pixel_begin; i < ht - per_pixel_begin; i++)
                {
                    int row = i * wd;
                    for (j = per_pixel_begin; j < wd - per_pixel_begin; j++)
                    {
                        idx = row + j;

                        // Central differences give the gradient, and dividing by its length leaves
                        // a unit normal. For example, gx=3 and gy=4 give gm=5 and the normal (0.6,
                        // 0.8).
                        gx = (ptr[idx + 1] - ptr[idx - 1]) / 2.0f;
                        gy = (ptr[idx + wd] - ptr[idx - wd]) / 2.0f;
                        gm = (float)Math.Sqrt(gx * gx + gy * gy);
                        // Where the gradient is zero, the normal is set to zero instead of
                        // dividing by zero.
                        if (gm != 0)
                        {
                            grd[idx].x = gx / gm;
                            grd[idx].y = gy / gm;
                        }
                        else
                        {
                            grd[idx].x = 0;
                            grd[idx].y = 0;
                        }
                    }
                }
                for (i = per_pixel_end; i < ht - per_pixel_end; i++)
                {
                    int row = i * wd;
                    for (j = per_pixel_end; j < wd - per_pixel_end; j++)
                    {
                        idx = row + j;
                        // This is the central-difference divergence of the unit normal field, a
                        // curvature term.
                        Lap = (grd[idx + 1].x - grd[idx - 1].x + grd[idx + wd].y - grd[idx - wd].y) / 2.0;
                        // Beta weighs the pull back toward image1, and Alpha is the step size.
                        // With Lap=0.1, Beta=0.5, p1-ptr=0.2 and Alpha=0.25, Src is 0.2 and the
                        // pixel moves by 0.05.
                        Src = Lap + (Beta * (p1[idx] - ptr[idx]));
                        ptmp[idx] = (float)(ptr[idx] + (Alpha * Src));
                    }
                }

                // These calls keep the images reachable until after the loops that read their
                // memory through raw pointers, so the collector cannot reclaim them mid-iteration.
                GC.KeepAlive(image1);

                GC.KeepAlive(gradn);

                // Only the updated interior is copied back, so the border pixels of res keep their
                // starting values through every iteration.
                for (i = per_pixel_end; i < ht - per_pixel_end; i++)
                {
                    int row = i * wd;
                    for (j = per_pixel_end; j < wd - per_pixel_end; j++)
                    {
                        idx = row + j;
                        ptr[idx] = ptmp[idx];
                    }
                }
                GC.KeepAlive(res);

            }
            // The result comes from tmp, whose border the loops never write. With MaxIterations 0,
            // no pixel of tmp is written at all.
            inPlace.CopyDataFrom(tmp);          

            return inPlace;            
        }

        public ArtImage SaltAndPepper(ArtImage image, ArtImage inPlace, double Strength, int Radius, double SigmaBrigthness, double SigmaBlackDeltaBrightness)
        {
            var descriptor = InterfaceImplementation.IPLClass.MakeProcessDescriptor(image);

            // Only the pixels that stand out from the local median are replaced.
            ArtImage median = image.CloneFormat();
            // The median uses fixed strength 1 and the given Radius. Both sigmas reach the native
            // replacement unconverted, unlike AdaptiveMedian, which converts its sigma through
            // Grays.
            CNoiseFilters.Median(image.DatastorageIntPtr, median.DatastorageIntPtr, descriptor, 1, Radius);
            CLocalFilters.ReplaceOutliers(image.DatastorageIntPtr, median.DatastorageIntPtr, inPlace.DatastorageIntPtr, descriptor, (float)Strength, (float)SigmaBrigthness, (float)SigmaBlackDeltaBrightness);
            return inPlace;
        }

        public ArtImage AdaptiveMedian(ArtImage image, ArtImage inPlace, double Strength, int WindowRadius, double SigmaBrigthness)
        {
            var descriptor = InterfaceImplementation.IPLClass.MakeProcessDescriptor(image);
 
            // WindowRadius passes unchanged; only the sigma is turned into gray levels.
            CLocalFilters.AdaptiveMedian(image.DatastorageIntPtr, inPlace.DatastorageIntPtr, descriptor, (float)Strength, WindowRadius, (float)Grays(SigmaBrigthness, image));
            return inPlace;
        }

        public ArtImage MedianMultiband(ArtImage image, ArtImage inPlace, double Strength, int bandCount, int[] KernelSize, double[] GaussianBlurs, double[] Thresholds, double[] Sigmas)
        {
            var descriptor = InterfaceImplementation.IPLClass.MakeProcessDescriptor(image);

            // Band k lies between the blurs GaussianBlurs[k-1] and GaussianBlurs[k].
            ArtImage[] blurred = new ArtImage[bandCount];
            // levels holds only raw pointers, so blurred must keep the images reachable until the
            // native call returns. GaussianBlurs needs at least bandCount entries, or the loop
            // throws.
            IntPtr[] levels = new IntPtr[bandCount];
            for (int k = 0; k < bandCount; k++)
            {
                blurred[k] = image.CloneFormat();
                CBasic.GaussBlur(image.DatastorageIntPtr, blurred[k].DatastorageIntPtr, descriptor, (float)GaussianBlurs[k]);
                levels[k] = blurred[k].DatastorageIntPtr;
            }
            // Thresholds and Sigmas are converted element by element from relative gray to gray
            // levels, while KernelSize passes unchanged.
            CLocalFilters.MedianMultiband(image.DatastorageIntPtr, levels, inPlace.DatastorageIntPtr, descriptor, (float)Strength, KernelSize,
                Array.ConvertAll(Thresholds, t => Grays(t, image)), Array.ConvertAll(Sigmas, t => Grays(t, image)));
            GC.KeepAlive(blurred);
            return inPlace;
        }

        public ArtImage LocallyCombined(ArtImage image, ArtImage inPlace, double Strength, int PreMedianSize, double PreGaussSigma, 
            double ThresholdFlat, double ThresholdEdge, int MedianSize, int KernelSize, int WindowRadius, double SigmaBrigthness, 
            double WeightCountThreshold, double WeightThreshold)
        {
            var descriptor = InterfaceImplementation.IPLClass.MakeProcessDescriptor(image);

            // pre starts as the source and is replaced by each enabled pass in turn: the median
            // first, then a Gaussian of that median.
            ArtImage pre = image;
            // Sizes are full widths halved into radii, so 5 gives radius 2 and 4 also gives radius
            // 2. A size of 1 or less skips the median.
            if (PreMedianSize > 1)
            {
                ArtImage preMedian = image.CloneFormat();
                CNoiseFilters.Median(pre.DatastorageIntPtr, preMedian.DatastorageIntPtr, descriptor, 1, PreMedianSize / 2);
                pre = preMedian;
            }
            // A sigma of zero or less skips the blur.
            if (PreGaussSigma > 0)
            {
                ArtImage preGauss = image.CloneFormat();
                CBasic.GaussBlur(pre.DatastorageIntPtr, preGauss.DatastorageIntPtr, descriptor, (float)PreGaussSigma);
                pre = preGauss;
            }
            // Median for flat areas, bilateral for edges, both of the pre-filtered image; the local
            // deviation of that image chooses between them.
            ArtImage median = image.CloneFormat();
            CNoiseFilters.Median(pre.DatastorageIntPtr, median.DatastorageIntPtr, descriptor, 1, MedianSize / 2);
            ArtImage bilateral = image.CloneFormat();
            double grays = Grays(SigmaBrigthness, image);
            // The bilateral receives the squared gray level as its gray distance, so a sigma worth
            // 10 grays passes 100. Its strength is fixed at 1, and KernelSize is halved into a
            // radius like the median sizes.
            CNoiseFilters.Bilateral(pre.DatastorageIntPtr, bilateral.DatastorageIntPtr, descriptor, 1, KernelSize / 2, (float)(grays * grays), (float)WeightCountThreshold, (float)WeightThreshold);
            // The combiner reads the original, the pre-filtered image and both candidates, with
            // the flat and edge thresholds converted to gray levels.
            CLocalFilters.CombineByFlatness(image.DatastorageIntPtr, pre.DatastorageIntPtr, median.DatastorageIntPtr, bilateral.DatastorageIntPtr, inPlace.DatastorageIntPtr, descriptor,
                (float)Strength, WindowRadius, (float)Grays(ThresholdFlat, image), (float)Grays(ThresholdEdge, image));
            return inPlace;
        }

        /// <summary>
        /// A relative gray value (0 to 1) in the image's gray levels, by the facade's rule, for the
        /// values the facade passes on unconverted.
        /// </summary>
        private static double Grays(double relativeGray, ArtImage image)
        {
            // The result depends only on the byte depth, so images of equal depth map a given
            // relative value to the same gray level.
            return InterfaceImplementation.NoisingIPLclass.GetGrays(relativeGray, image.ByteDepth);
        }
        #endregion INoisingIPL Members
    }
}
