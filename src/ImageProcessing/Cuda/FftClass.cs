/*
 * Implements FftIPL with a kept IPLclass reference; FFT returns the inPlaceSpectrum argument and
 * IFFT returns the inPlaceImage argument, without any CUDA call.
 */
using BraroTec.Peldarel.CommonImaging;
using BraroTec.Peldarel.Imaging.Art;
using BraroTec.PeldarelCpp.Cuda;
using BraroTec.Peldarel.Imaging.ImageProcessing.InterfaceImplementation;



namespace BraroTec.Peldarel.Imaging.ImageProcessing.Cuda
{
	class FftClass : FftIPL
	{
		public FftClass( IPLclass ipl )
		{
			_ipl = ipl;
		}

		#region IFFT implementation
		public ArtImage FFT( ArtImage image, ArtImage inPlaceSpectrum )
		{
			return inPlaceSpectrum;
		}

		public ArtImage IFFT( ArtImage spectrum, ArtImage inPlaceImage )
		{
			return inPlaceImage;
		}

		#endregion

		private IPLclass _ipl;
	}
}
