using System;
using BraroTec.Peldarel.CommonImaging;
using BraroTec.Peldarel.Imaging;
using BraroTec.Peldarel.Imaging.Art;
using BraroTec.Peldarel.Imaging.ImageProcessing.InterfaceImplementation;

namespace ImagingExample
{
    /// <summary>
    /// Reads an image, removes noise with a median, sharpens it with an unsharp mask, prints its
    /// histogram and writes the result as TIFF: ImagingExample in.tif out.tif
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: ImagingExample <input image> <output.tif>");
                return 2;
            }

            // No GPU backend is asked for, so every operation runs on the CPU.
            IPLClass.Initialize(false, false);
            IPLClass ipl = new IPLClass();

            ArtImage image = ArtImageIO.ReadImageFromFile(args[0]);
            if (image == null)
            {
                Console.Error.WriteLine("cannot read " + args[0]);
                return 1;
            }

            ArtImage denoised = ipl.Noising.Median(image, null, 1, 1.0);
            ArtImage sharpened = ipl.Sharpening.Usm(denoised, null, 1.5, 2.0, denoised.CloneFormat());
            HistogramDescriptor histogram = ipl.Statistics.Histogram(sharpened, null);
            Console.WriteLine($"{image.Width} x {image.Height}: mean {histogram.Mean:F1}, median {histogram.Median}, bins {histogram.MinBinIndex}..{histogram.MaxBinIndex}");

            // WriteImageToFile returns true on failure.
            if (ArtImageIO.WriteImageToFile(args[1], sharpened))
            {
                Console.Error.WriteLine("cannot write " + args[1]);
                return 1;
            }
            return 0;
        }
    }
}
