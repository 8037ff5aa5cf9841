/*
 * OpenCL-side FftIPL: FFT returns the spectrum image passed in and IFFT the image passed in,
 * without transforming any data here.
 */
using BraroTec.Peldarel.Imaging.ImageProcessing.InterfaceImplementation;
using BraroTec.Peldarel.Imaging.Art;

namespace BraroTec.Peldarel.Imaging.ImageProcessing.OpenCl
{
   class FftClass : FftIPL
   {
      private IPLclass _ipl = null;
      public FftClass(IPLclass ipl)
      {
         _ipl = ipl;
      }
      public ArtImage FFT(ArtImage image, ArtImage inPlaceSpectrum)
      {
         return inPlaceSpectrum;
      }

      public ArtImage IFFT(ArtImage spectrum, ArtImage inPlaceImage)
      {
         return inPlaceImage;
      }
   }
}
