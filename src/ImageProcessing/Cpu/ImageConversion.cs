/*
 * Converts between float images and 8- or 16-bit grayscale ArtImages by walking both raw buffers
 * with pointers, one pixel per step. Float-to-integer conversions clamp each value into the target
 * range, then truncate it in the cast. Integer-to-float conversion copies values unchanged. Each
 * method ends with GC.KeepAlive on the source so the managed image stays alive until its pointer
 * loop is done.
 */
using System;
using System.Drawing;
// Art
using BraroTec.Peldarel.Imaging.Art;
// common Imaging
using BraroTec.Peldarel.CommonImaging;
using BraroTec.Peldarel.Imaging.ImageProcessing.CpuRegistration;
namespace BraroTec.Peldarel.Imaging.ImageProcessing.Cpu
{
  public static class ImageConversion
  {
    // input must be float
    public unsafe static ImagePlus ToInteger(ImagePlus imFloat, int byteDepth, int offset, int coef, int sizeInvert)
    {
      ArtImage floatImage = imFloat.GetImage();
      ArtImage integerImage;
      int count = floatImage.Height * floatImage.Width;

      // A nonzero sizeInvert swaps the output's width and height, but pixels are still copied in
      // the same linear order.
      if (sizeInvert == 0)
      {

        integerImage = new ArtImage(new Size(floatImage.Width, floatImage.Height), ArtPixelFormats.Gray8);
        if (byteDepth == 2)
        {
          integerImage = new ArtImage(new Size(floatImage.Width, floatImage.Height), ArtPixelFormats.Gray16);
        }


      }
      else
      {
        integerImage = new ArtImage(new Size(floatImage.Height, floatImage.Width), ArtPixelFormats.Gray8);

        if (byteDepth == 2)
        {
          integerImage = new ArtImage(new Size(floatImage.Height, floatImage.Width), ArtPixelFormats.Gray16);
        }

      }



      float* pfloatImage = floatImage.DataFloatPointer;

      // Each value becomes (v - offset) * coef, is clamped to [0, 65535] for 16-bit or [0, 255]
      // otherwise, and is truncated by the cast. For example, v = 1100 with offset 100 and coef 2
      // gives 2000 in 16-bit but 255 in 8-bit, and v = 100.7 with offset 0 and coef 1 gives 100.
      if (byteDepth == 2)
      {
        ushort cut = 65535;
        ushort* pintegerImage = integerImage.DataUshortPointer;
        for (int i = 0; i < count; i++)
        {
          *pintegerImage++ = (ushort)Math.Min(Math.Max((*pfloatImage++ - offset) * coef, 0), cut);
        }
      }
      else
      {
        byte* pintegerImage = integerImage.DataBytePointer;
        for (int i = 0; i < count; i++)
        {
          *pintegerImage++ = (byte)Math.Min(Math.Max((*pfloatImage++ - offset) * coef, 0), 255);
        }
      }


      GC.KeepAlive(floatImage);
      return new ImagePlus(integerImage);
    }

      // input must be float
      public unsafe static ArtImage ToInteger(ArtImage imFloat, int byteDepth)
      {
          // Clamps like the overload above but with no offset or scale: -3.5 becomes 0, and 300.2
          // becomes 255 in 8-bit and 300 in 16-bit. Any byteDepth other than 2 produces Gray8.
          ArtImage integerImage;
          int count = imFloat.Height * imFloat.Width;
          float* pfloatImage = imFloat.DataFloatPointer;
          if (byteDepth == 2)
          {
              integerImage = new ArtImage(new Size(imFloat.Width, imFloat.Height), ArtPixelFormats.Gray16);
              ushort* pintegerImage = integerImage.DataUshortPointer;
              for (int i = 0; i < count; i++)
              {
                  *pintegerImage++ = (ushort) Math.Min(Math.Max(*pfloatImage++, 0), 65535);
              }
          }
          else
          {
              integerImage = new ArtImage(new Size(imFloat.Width, imFloat.Height), ArtPixelFormats.Gray8);
              byte* pintegerImage = integerImage.DataBytePointer;
              for (int i = 0; i < count; i++)
              {
                  *pintegerImage++ = (byte) Math.Min(Math.Max(*pfloatImage++, 0), 255);
              }
          }


          GC.KeepAlive(imFloat);
          return integerImage;
      }

      // converts an integer into float image
    public unsafe static ArtImage ToFloat(ArtImage image)
    {
        ArtImage floatImage = new ArtImage(new Size(image.Width, image.Height), ArtPixelFormats.Float);
      int count = image.Height * image.Width;
      float* pfloatImage = floatImage.DataFloatPointer;
      // Only ByteDepth 2 is read as 16-bit; any other depth is read as one byte per pixel.
      if (image.ByteDepth == 2)
      {
        ushort* pimage = image.DataUshortPointer;
        for (int i = 0; i < count; i++)
            *pfloatImage++ = *pimage++;
      }
      else
      {
        byte* pimage = image.DataBytePointer;
        for (int i = 0; i < count; i++)
            *pfloatImage++ = *pimage++;
      }


      GC.KeepAlive(image);
      return floatImage;
    }
  }
}
