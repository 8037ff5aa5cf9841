/*
 * Runs an elastic B-spline registration between two images and applies the resulting spline
 * transformations to other images. UnwarpRegister wraps both images in ImagePlus and builds a
 * B-spline model for each. It hands the settings to a RegistrationAction, runs a one-way or
 * two-way registration, and returns the transformation. The apply methods build a depth-1 B-spline
 * model of the source and wait for its pyramid thread. They then resample the source through the
 * cxTargetToSource and cyTargetToSource grids of one transformation, through several
 * transformations chained one after another, or through several transformations first composed
 * into one pair of grids.
 */
namespace BraroTec.Peldarel.Imaging.ImageProcessing.CpuRegistration
{
    using BraroTec.Peldarel.CommonImaging;
    using BraroTec.Peldarel.Imaging.Art;

    using System;
    using System.Collections.Generic;
    using System.Drawing;

    public class bUnwarpRegistrator
    {
        private BUnwarpParameters _params = new BUnwarpParameters();


        public bUnwarpRegistrator()
        {
        }


        public bUnwarpRegistrator(BUnwarpParameters parameters)
        {
            _params = parameters;
        }


        public SplineTransformation UnwarpRegister(ArtImage sourceImage, ArtImage referenceImage, BUnwarpParameters pars, string dstName)
        {
            var sourceImagePlus = new ImagePlus(sourceImage);
            var targetImagePlus = new ImagePlus(referenceImage);

            // Only Mono mode turns useInverse off, and it does so only for the source model; the
            // target model is always built with true.
            bool useInverse = true;
            
            if (pars.AccurateMode == RegistrationMode.Mono)
            {
                useInverse = false;
            }

            // The two names come from dstName passed through GetNameWithoutExtension, with
            // "_transformed" and "_reference" appended.
            var action = new RegistrationAction(new MainDialogParameters(), FormatingHelper.GetNameWithoutExtension(dstName) + "_transformed",
                FormatingHelper.GetNameWithoutExtension(dstName) + "_reference");

            // Set extreme dimensions for computing the B-Spline model

            var sourceModel = new BSplineModel(sourceImagePlus.GetProcessor(), useInverse, (int)Math.Pow(2.0, pars.MaxImageSubsamplingFactor));
            // The subsampling argument is 2 raised to MaxImageSubsamplingFactor for both models,
            // e.g. a factor of 3 passes 8.
            var targetModel = new BSplineModel(targetImagePlus.GetProcessor(), true, (int)Math.Pow(2.0, pars.MaxImageSubsamplingFactor));
            // Both models get the same depth, e.g. deformation scales 0 to 2 with MinScaleImage 0
            // give 3.
            sourceModel.setPyramidDepth(pars.ModelPyramidDepth());
            targetModel.setPyramidDepth(pars.ModelPyramidDepth());

            // The settings go both as single arguments and as the whole pars object; setup comes
            // before prepareToRun.
            action.setup(
                sourceImagePlus,
                targetImagePlus,
                sourceModel,
                targetModel,
                null,
                null,
                null,
                null,
                pars.SourceAffineMatrix.GetMatrix(),
                pars.TargetAffineMatrix.GetMatrix(),
                pars.MinScaleDeformation,
                pars.MaxScaleDeformation,
                pars.MinScaleImage,
                pars.DivWeight,
                pars.CurlWeight,
                pars.LandmarkWeight,
                pars.ImageWeight,
                pars.ConsistencyWeight,
                pars.StopThreshold,
                pars.OutputLevel,
                pars.ShowMarquardtOptim,
                pars.AccurateMode,
                pars);

            action.prepareToRun();

            // warp is read only after setup and prepareToRun have been called on the action.
            var warp = action.warp;
            // Mono runs the one-way registration; Fast and Accurate both run the two-way
            // registration.
            if (pars.AccurateMode == RegistrationMode.Mono)
            {
                Logging.Trace(Logging.Type.Info, "RegistrationAction", "Start MONO...");                
                warp.doUnidirectionalRegistration();
                Logging.Trace(Logging.Type.Info, "RegistrationAction", "FINISH MONO");
            }
            else
            {
                Logging.Trace(Logging.Type.Info, "RegistrationAction", "Start BI...");
                warp.doBidirectionalRegistration();
                Logging.Trace(Logging.Type.Info, "RegistrationAction", "FINISH BI");
            }

            return action.GetTransformation();
        }


        public ArtImage CumulativeTransformation(ArtImage sourceImage, SplineTransformation splineTransformation)
        {
            ImagePlus registrationImagePlus = new ImagePlus(sourceImage);
            // Builds a depth-1 model with subsampling 1; startPyramids works on a thread, and the
            // join waits for it before the model is sampled.
            var model = new BSplineModel(registrationImagePlus.GetProcessor(), true, 1);
            model.setPyramidDepth(1);
            model.startPyramids();
            model.getThread().join();

            // The transformation's grids are wrapped in models, and their 2D coefficients are what
            // gets resampled, whereas SequentialTransformation passes the raw grids.
            var cxtsModel = new BSplineModel(splineTransformation.cxTargetToSource, false, false);
            var cytsModel = new BSplineModel(splineTransformation.cyTargetToSource, false, false);

            var processor = ApplyMatrixTransformation(model, cxtsModel.Get2Dcoefficients(), cytsModel.Get2Dcoefficients(), splineTransformation);

            // Yields null if the processor holds no image; otherwise the result is passed through
            // CloneImageDefinition with Gray8.
            return processor.GetImage()?.CloneImageDefinition(ArtPixelFormats.Gray8);
        }


        public ArtImage SequentialTransformation(ArtImage sourceImage, List<SplineTransformation> transformations)
        {
            ImagePlus imagePlus = new ImagePlus(sourceImage);
            var model = new BSplineModel(imagePlus.GetProcessor(), true, 1);
            model.setPyramidDepth(1);
            model.startPyramids();
            model.getThread().join();

            // With a null or empty list, the wrapped source image is returned unchanged, but only
            // after its model has been built.
            if (transformations == null)
            {
                return imagePlus.GetImage();
            }

            if (transformations.Count == 0)
            {
                return imagePlus.GetImage();
            }

            // Each transformation resamples the previous result, so three transformations mean
            // three resamplings in list order.
            FloatProcessor processor = null;
            foreach (var registrationTransformation in transformations)
            {
                processor = ApplyMatrixTransformation(model, registrationTransformation.cxTargetToSource, registrationTransformation.cyTargetToSource, registrationTransformation);

                // The output is remodelled at depth 1, and the pyramid thread is joined again so
                // the next pass samples a finished model.
                model = new BSplineModel(processor, true, 1);
                model.setPyramidDepth(1);
                model.startPyramids();
                model.getThread().join();
            }

            return processor.GetImage()?.CloneImageDefinition(ArtPixelFormats.Gray8);
        }


        public ArtImage SequentialCumulativeTransformation(ArtImage sourceImage, List<SplineTransformation> transformations)
        {
            ImagePlus imagePlus = new ImagePlus(sourceImage);
            var model = new BSplineModel(imagePlus.GetProcessor(), true, 1);
            model.setPyramidDepth(1);
            model.startPyramids();
            model.getThread().join();

            if (transformations == null)
            {
                return imagePlus.GetImage();
            }

            if (transformations.Count == 0)
            {
                return imagePlus.GetImage();
            }

            // Initialise
            SplineTransformation st = transformations[0];
            // The first transformation's grids seed the composition; its SplineTransformation
            // object is also the one passed to the final resampling.
            var cumxModel = new BSplineModel(st.cxTargetToSource, false, false);
            var cumyModel = new BSplineModel(st.cyTargetToSource, false, false);

            int n = transformations.Count;

            // Compute cumulative transform
            for (var i = 1; i < n; i++)
            {
                var st1 = transformations[i];
                // Each step resamples the current cumulative x and y grids through transformation
                // i at the source image size. For example, three transformations give two
                // composition steps and then one resampling of the source.
                var xProcessor = ApplySplineTransformation(cumxModel, st1.cxTargetToSource, st1.cyTargetToSource, st1, model.getWidth(), model.getHeight());
                var yProcessor = ApplySplineTransformation(cumyModel, st1.cxTargetToSource, st1.cyTargetToSource, st1, model.getWidth(), model.getHeight());

                cumxModel = new BSplineModel(xProcessor.Get2Dimage(), false, false);
                cumyModel = new BSplineModel(yProcessor.Get2Dimage(), false, false);
            }

            // The composed grids are applied once to the source model, together with the first
            // transformation's settings.
            var processor = ApplyMatrixTransformation(model, cumxModel.Get2Dcoefficients(), cumyModel.Get2Dcoefficients(), st);

            return processor.GetImage()?.CloneImageDefinition(ArtPixelFormats.Gray8);
        }


        private FloatProcessor ApplyMatrixTransformation(BSplineModel model, double[,] cx, double[,] cy, SplineTransformation st)
        {
            int w = model.getWidth();
            int h = model.getHeight();

            var cxModel = new BSplineModel(cx, false, false);
            var cyModel = new BSplineModel(cy, false, false);

            var outProcessor = new FloatProcessor(w, h);

            // With a single part the split is trivial: for h = 101, heightParts becomes 102
            // because h is odd, and it is then reset to 101 for the last part, so the tile covers
            // the whole image.
            int n_cpus = 1;

            var heightParts = h / n_cpus;
            if (h % 2 != 0)
            {
                heightParts++;
            }

            var numParts = n_cpus;
            var tileMakers = new RunThread[numParts];
            Rectangle[] tileSizes = new Rectangle[numParts];
            FloatProcessor[] outTiles = new FloatProcessor[numParts];

            for (int ithread = 0; ithread < numParts; ithread++)
            {
                int yStart = ithread * heightParts;

                if (numParts - 1 == ithread)
                {
                    heightParts = h - ithread * heightParts;
                }

                tileSizes[ithread] = new Rectangle(
                    0,
                    yStart,
                    w,
                    heightParts);

                outTiles[ithread] = new FloatProcessor(tileSizes[ithread].Width, tileSizes[ithread].Height);

                // Each tile maker writes into its own tile processor and is started at once; the
                // results are read only after the join loop.
                tileMakers[ithread] = new RunThread(new UnwarpGrayscaleResultTileMaker(st, cxModel, cyModel, model, w, h, tileSizes[ithread], outTiles[ithread]));
                tileMakers[ithread].start();
            }

            for (int ithread = 0; ithread < numParts; ithread++)
            {
                try
                {
                    // Any exception from a join is printed and the loop moves on to the remaining
                    // threads.
                    tileMakers[ithread].join();
                    tileMakers[ithread] = null;
                }
                catch (Exception ie)
                {
                    Console.WriteLine("applyTransformationMultiThread:" + ie.Message);
                }
            }

            for (int ithread = 0; ithread < numParts; ithread++)
            {
                // Tiles are copied into the full-size output at their own X and Y offsets, e.g. a
                // tile starting at Y 0 lands at the top.
                outProcessor.Insert(outTiles[ithread], tileSizes[ithread].X, tileSizes[ithread].Y);
                outTiles[ithread] = null;
            }

            return outProcessor;
        }


        /// <summary>
        /// Runs on the calling thread over one full-size rectangle. The width and height arguments
        /// go to the tile maker, while the output size comes from the model being resampled.
        /// </summary>
        private FloatProcessor ApplySplineTransformation(BSplineModel model, double[,] cx, double[,] cy, SplineTransformation st, double width, double height)
        {
            int w = model.getWidth();
            int h = model.getHeight();

            var cxModel = new BSplineModel(cx, false, false);
            var cyModel = new BSplineModel(cy, false, false);

            var outProcessor = new FloatProcessor(w, h);

            var worker = new UnwarpSplineResultTileMaker(
                st,
                cxModel,
                cyModel,
                model,
                w,
                h,
                new Rectangle(0, 0, w, h),
                outProcessor,
                width,
                height);

            // Run completes before returning, so outProcessor is filled when it is handed back.
            worker.Run();

            return outProcessor;
        }
    }
}
