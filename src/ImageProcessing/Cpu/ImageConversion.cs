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
      ArtImage gray8imageIn = imFloat.GetImage();
      ArtImage gray8image;
      int count = gray8imageIn.Height * gray8imageIn.Width;

      // A non-zero sizeInvert swaps width and height of the output, but pixels are still copied in
      // the same linear order, not transposed.
      if (sizeInvert == 0)
      {

        // Any byteDepth other than 2 yields Gray8.
        gray8image = new ArtImage(new Size(gray8imageIn.Width, gray8imageIn.Height), ArtPixelFormats.Gray8);
        if (byteDepth == 2)
        {
          gray8image = new ArtImage(new Size(gray8imageIn.Width, gray8imageIn.Height), ArtPixelFormats.Gray16);
        }


      }
      else
      {
        gray8image = new ArtImage(new Size(gray8imageIn.Height, gray8imageIn.Width), ArtPixelFormats.Gray8);

        if (byteDepth == 2)
        {
          gray8image = new ArtImage(new Size(gray8imageIn.Height, gray8imageIn.Width), ArtPixelFormats.Gray16);
        }

      }



      float* pgray8imageIn = gray8imageIn.DataFloatPointer;

      if (byteDepth == 2)
      {
        ushort cut = 65535;
        ushort* pgray8imageOut = gray8image.DataUshortPointer;
        for (int i = 0; i < count; i++)
        {
          *pgray8imageOut++ = (ushort)Math.Min(Math.Max((*pgray8imageIn++ - offset) * coef, 0), cut);
        }
      }
      else
      {
        byte* pgray8imageOut = gray8image.DataBytePointer;
        for (int i = 0; i < count; i++)
        {
          *pgray8imageOut++ = (byte)Math.Min(Math.Max((*pgray8imageIn++ - offset) * coef, 0), 255);
        }
      }


      // Keeps the source image alive until the raw pointer loop has finished, so its buffer cannot
      // be finalised mid-copy.
      GC.KeepAlive(gray8imageIn);
      return new ImagePlus(gray8image);
    }

      // input must be float
      public unsafe static ArtImage ToInteger(ArtImage imFloat, int byteDepth)
      {
          ArtImage gray8image;
          int count = imFloat.Height * imFloat.Width;
          float* pgray8imageIn = imFloat.DataFloatPointer;
          if (byteDepth == 2)
          {
              gray8image = new ArtImage(new Size(imFloat.Width, imFloat.Height), ArtPixelFormats.Gray16);
              ushort* pgray8imageOut = gray8image.DataUshortPointer;
              for (int i = 0; i < count; i++)
              {
                  *pgray8imageOut++ = (ushort) Math.Min(Math.Max(*pgray8imageIn++, 0), 65535);
              }
          }
          else
          {
              gray8image = new ArtImage(new Size(imFloat.Width, imFloat.Height), ArtPixelFormats.Gray8);
              byte* pgray8imageOut = gray8image.DataBytePointer;
              for (int i = 0; i < count; i++)
              {
                  *pgray8imageOut++ = (byte) Math.Min(Math.Max(*pgray8imageIn++, 0), 255);
              }
          }


          // Keeps the source alive while its unmanaged pointer is in use.
          GC.KeepAlive(imFloat);
          return gray8image;
      }

      // converts an integer into float image
    public unsafe static ArtImage ToFloat(ArtImage image)
    {
        ArtImage floatImage = new ArtImage(new Size(image.Width, image.Height), ArtPixelFormats.Float);
      int count = image.Height * image.Width;
      float* pfloatImage = floatImage.DataFloatPointer;
      if (image.ByteDepth == 2)
      {
        ushort* pgray8image = image.DataUshortPointer;
        for (int i = 0; i < count; i++)
            *pfloatImage++ = *pgray8image++;
      }
      else
      {
        byte* pgray8image = image.DataBytePointer;
        for (int i = 0; i < count; i++)
            *pfloatImage++ = *pgray8image++;
      }


      GC.KeepAlive(image);
      return floatImage;
    }
  }
}
