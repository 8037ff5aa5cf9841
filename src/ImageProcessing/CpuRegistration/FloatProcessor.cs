/*
 * Wraps single-channel float ArtImages as an ImageProcessor. It either adopts an existing image,
 * allocates a blank width-by-height image, or copies a double array into a new image, and it
 * always hands the image over through SetImage.
 */
namespace BraroTec.Peldarel.Imaging.ImageProcessing.CpuRegistration
{
    using BraroTec.Peldarel.Imaging.Art;
    using BraroTec.Peldarel.CommonImaging;

    using System.Drawing;

    public unsafe class FloatProcessor : ImageProcessor
    {
        public FloatProcessor() : base()
        {
        }

        public FloatProcessor(ArtImage image) : base()
        {
            SetImage(image);
        }

        public FloatProcessor(int width, int height)
        {
            var artImage = new ArtImage(new Size(width, height), ArtPixelFormats.Float);
            SetImage(artImage);
        }

        public FloatProcessor(int width, int height, double[] image)
        {
            var artImage = new ArtImage(new Size(width, height), ArtPixelFormats.Float);
            var floatPixels = artImage.DataFloatPointer;
            int totalLength = artImage.PixelLength;
            // Copies PixelLength values and narrows each double to float, so the array must hold
            // at least that many entries.
            for (int i = 0; i < totalLength; i++)
            {
                floatPixels[i] = (float)image[i];
            }

            SetImage(artImage);
        }
    }
}
