/*
 * Resizes a grey image by nearest-neighbour sampling with the scale factor coef. The output is
 * Gray16 when the input has two bytes per pixel and Gray8 otherwise, and its width and height are
 * the input's multiplied by coef and truncated. Each output pixel copies the one source pixel at
 * its position divided by coef.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using BraroTec.Peldarel.Imaging.Art;

namespace BraroTec.Peldarel.Imaging.ImageProcessing.Cpu
{
	public static class ImageSample
	{
		public static unsafe ArtImage Sample(ArtImage image, float coef)
		{
			ArtImage imagenew;
			int count = image.Height * image.Width;
			if (image.ByteDepth == 2)
			{
				ushort* dataold = image.DataUshortPointer;
				int newwidth = (int)(image.Width * coef);
				int newheight = (int)(image.Height * coef);
				imagenew = new ArtImage(new Size(newwidth, newheight), ArtPixelFormats.Gray16);
				ushort* datanew = imagenew.DataUshortPointer;
				for (int xx = 0; xx < newwidth; xx++)
				{
					for (int yy = 0; yy < newheight; yy++)
					{
						// The source column is truncated and clamped to the image. For example,
						// with coef 0.5, output column 7 reads source column 14.
						int ix = Math.Max(Math.Min((int)(xx / coef), image.Width - 1), 0);
						int iy = Math.Max(Math.Min((int)(yy / coef), image.Height - 1), 0);
						int id = yy * newwidth + xx;
						int io = iy * image.Width + ix;
						datanew[id] = dataold[io];
					}
				}
			}
			else
			{
				byte* dataold = image.DataBytePointer;
				int newwidth = (int)(image.Width * coef);
				int newheight = (int)(image.Height * coef);
				imagenew = new ArtImage(new Size(newwidth, newheight), ArtPixelFormats.Gray8);
				byte* datanew = imagenew.DataBytePointer;
				for (int xx = 0; xx < newwidth; xx++)
				{
					for (int yy = 0; yy < newheight; yy++)
					{
						int ix = Math.Max(Math.Min((int)(xx / coef), image.Width - 1), 0);
						int iy = Math.Max(Math.Min((int)(yy / coef), image.Height - 1), 0);
						int id = yy * newwidth + xx;
						int io = iy * image.Width + ix;
						datanew[id] = dataold[io];
					}
				}

			}
			return imagenew;
		}

	}
}
