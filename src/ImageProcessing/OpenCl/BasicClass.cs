/*
 * OpenCL-side BasicIPL whose methods do no pixel work here. Invert leaves src as it is, InvertEx
 * returns src.CloneFormat(), and each arithmetic, filter and interpolation method returns its
 * first source image without writing dst, so callers reading the result get the input object back.
 */
using BraroTec.Peldarel.Imaging.ImageProcessing.InterfaceImplementation;
using BraroTec.Peldarel.Imaging.Art;

namespace BraroTec.Peldarel.Imaging.ImageProcessing.OpenCl
{
   class BasicClass : BasicIPL
   {
      private IPLclass _ipl = null;
      public BasicClass(IPLclass ipl)
      {
         _ipl = ipl;
      }

      /// <summary>
      /// Returns with src unchanged.
      /// </summary>
      public void Invert(ArtImage src)
      {
      }

      /// <summary>
      /// The result is the new image from src.CloneFormat(); no inversion is applied to it here.
      /// </summary>
      public ArtImage InvertEx(ArtImage src)
      {
         return src.CloneFormat();
      }

      /// <summary>
      /// Returns src1 itself whatever src2, dst and clip hold; the three subtraction variants and
      /// WeightedSum below behave the same way.
      /// </summary>
      public ArtImage Add(ArtImage src1, ArtImage src2, ArtImage dst, OperationClipping clip)
      {
         return src1;
      }

      public ArtImage Substract(ArtImage src1, ArtImage src2, ArtImage dst, OperationClipping clip)
      {
         return src1;
      }

      public ArtImage SubstractWithOffset(ArtImage src1, ArtImage src2, ArtImage dst, double offset)
      {
         return src1;
      }

      public ArtImage SubstractWithOffsetAndGain(ArtImage src1, ArtImage src2, ArtImage dst, double offset, double gain)
      {
         return src1;
      }

      public ArtImage WeightedSum(ArtImage src1, ArtImage src2, ArtImage dst, double weight1, double weight2)
      {
         return src1;
      }

      /// <summary>
      /// The scalar, offset-gain, multiply and divide methods return src itself whatever the other
      /// arguments are.
      /// </summary>
      public ArtImage AddScalar(ArtImage src, double scalar, ArtImage dst)
      {
         return src;
      }

      public ArtImage MultiplyByScalar(ArtImage src, double scalar, ArtImage dst, OperationClipping clip)
      {
         return src;
      }

      public ArtImage LinearOffsetGain(ArtImage src, double gain, double offset, ArtImage dst, OperationClipping clip)
      {
         return src;
      }

      public ArtImage Multiply(ArtImage src, ArtImage multiplier, ArtImage dst, OperationClipping clip)
      {
         return src;
      }

      public ArtImage Divide(ArtImage src, ArtImage divisor, ArtImage dst, OperationClipping clip)
      {
         return src;
      }

      /// <summary>
      /// Gauss and Gradient return src itself, so no smoothed or gradient image comes out of this
      /// class.
      /// </summary>
      public ArtImage Gauss(ArtImage src, ArtImage dst, double sigma, int order, ArtImage tmp)
      {
         return src;
      }

      public ArtImage Gradient(ArtImage src, ArtImage dst)
      {
         return src;
      }

      /// <summary>
      /// Interpolates an image by a scaling factor.
      /// </summary>
      /// <param name="src">Image</param>
      /// <param name="dst">Interpolated image</param>
      /// <param name="scale">Factor for scaling</param>
      /// <param name="method">Interpolation method</param>
      /// <returns></returns>
      public ArtImage Interpolate(ArtImage src, ArtImage dst, double scale, InterpolateMethod method)
      {
         // Returns src itself at its original size, whatever scale and method are.
         return src;
      }
   }
}
