/*
 * Forwards forward and inverse FFT to the library GetIPL picks for the input image, creating the
 * output image when the caller passes none.
 */
using BraroTec.Peldarel.CommonImaging;
using BraroTec.Peldarel.Imaging.Art;

namespace BraroTec.Peldarel.Imaging.ImageProcessing.InterfaceImplementation
{
    internal class FftIPLclass : FftIPL
    {
        private IPLClass _ipl;

        public FftIPLclass(IPLClass ipl)
        {
            _ipl = ipl;
        }

        public ArtImage FFT(ArtImage image, ArtImage inPlaceSpectrum)
        {
            // With no spectrum given, the output comes from image.CloneDefinition with
            // ComplexFloat pixels.
            if (inPlaceSpectrum == null)
                inPlaceSpectrum = image.CloneDefinition(ArtPixelFormats.ComplexFloat);
            return _ipl.GetIPL(image).FFT.FFT(image, inPlaceSpectrum);
        }

        public ArtImage IFFT(ArtImage spectrum, ArtImage inPlaceImage)
        {
            // With no target given, the output comes from spectrum.CloneDefinition with Float
            // pixels.
            if (inPlaceImage == null)
                inPlaceImage = spectrum.CloneDefinition(ArtPixelFormats.Float);
            return _ipl.GetIPL(spectrum).FFT.IFFT(spectrum, inPlaceImage);
        }
    }
}
