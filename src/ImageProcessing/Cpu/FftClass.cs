/*
 * Wraps FFTW single-precision 2D transforms for ArtImage buffers. FFT turns an image into a
 * complex spectrum, and IFFT turns a spectrum back into a float image. Each call builds a plan
 * over the two images' native storage, runs it once and destroys it, so no plan survives between
 * calls. If the caller passes an output image, that image is written; otherwise one is cloned from
 * the input's definition. If the transform throws, the error is logged and the output image is
 * still returned.
 */
using fftwlib;
using System;
using BraroTec.Peldarel.CommonImaging;
using BraroTec.Peldarel.Imaging.Art;

namespace BraroTec.Peldarel.Imaging.ImageProcessing.Cpu
{
  /// <summary>
  /// FftClass implementation
  /// </summary>
  internal class FftClass : FftIPL
  {
    private IPLclass _ipl;

    public FftClass(IPLclass ipl)
    {
      _ipl = ipl;
    }

    public ArtImage FFT(ArtImage image, ArtImage inPlaceSpectrum)
    {
      ArtImage spectrum = (inPlaceSpectrum != null) ? inPlaceSpectrum : image.CloneDefinition(ArtPixelFormats.ComplexFloat);
      if (spectrum == null)
      {
        Logging.Trace(Logging.Type.Error, "FFT", "Not enough memory");
        return null;
      }

      // Estimate picks a plan by heuristics without timing trial runs, and PreserveInput keeps the
      // float input untouched. FFTW takes Height as rows and Width as columns, which matches
      // row-major storage.
      try
      {
        // the fourier transform requires a Float type
        ArtImage floatImage = image.CloneImageDefinition(ArtPixelFormats.Float);
        // prepares the transform
        IntPtr plan = fftwf.dft_r2c_2d(image.Height, image.Width, floatImage.DatastorageIntPtr, spectrum.DatastorageIntPtr, fftw_flags.Estimate | fftw_flags.PreserveInput);
        // the transform 
        fftwf.execute(plan);
        // releases the plan
        fftwf.destroy_plan(plan);
        plan = IntPtr.Zero;
      }
      catch(Exception e)
      {
        Logging.Trace(Logging.Type.Error, "FFT", "FFT exception:" + e.Message);
      }

      return spectrum;
    }

    public unsafe ArtImage IFFT(ArtImage spectrum, ArtImage inPlaceImage)
    {
      ArtImage image = (inPlaceImage != null) ? inPlaceImage : spectrum.CloneDefinition(ArtPixelFormats.Float);
      if (image == null)
      {
        Logging.Trace(Logging.Type.Error, "IFFT", "Not enough memory");
        return null;
      }

      // No PreserveInput flag is passed, so FFTW's complex-to-real transform may overwrite the
      // spectrum while it runs. FFTW also leaves the output unnormalized, so values come back
      // multiplied by Width times Height.
      try
      {
        Logging.Trace(Logging.Type.Debug, "IFFT", string.Format("Info: {0}, {1}", (long)spectrum.DataPointer, (long)image.DataPointer));
        // prepares the transform
        IntPtr plan = fftwf.dft_c2r_2d(spectrum.Height, spectrum.Width, spectrum.DatastorageIntPtr, image.DatastorageIntPtr, fftw_flags.Estimate);
        Logging.Trace(Logging.Type.Debug, "IFFT", "Plan created");
        // the inverse transform
        fftwf.execute(plan);
        Logging.Trace(Logging.Type.Debug, "IFFT", "Plan executed");
        // releases the plan
        fftwf.destroy_plan(plan);
        Logging.Trace(Logging.Type.Debug, "IFFT", "Plan destroyed");
      }
      catch (Exception e)
      {
        Logging.Trace(Logging.Type.Error, "IFFT", string.Format("Info: {0}, {1}", (long)spectrum.DataPointer, (long)image.DataPointer));
        Logging.Trace(Logging.Type.Error, "IFFT", "IFFT exception:" + e.Message);
      }
      return image;
    }
  }
}
