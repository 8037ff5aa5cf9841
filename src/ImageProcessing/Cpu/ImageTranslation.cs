/*
 * Shifts a grey image by tx columns and ty rows into a new image of the same size, Gray16 for
 * two-byte input and Gray8 otherwise. Source pixels that land outside the frame are dropped.
 */
using System.Drawing;
using System.Drawing.Imaging;
using BraroTec.Peldarel.Imaging.Art;

namespace BraroTec.Peldarel.Imaging.ImageProcessing.Cpu
{
	public static class ImageTranslation
	{
		public static unsafe ArtImage translation(ArtImage image, int tx, int ty)
		{
			ArtImage imagenew;
			int count = image.Height * image.Width;
			if (image.ByteDepth == 2)
			{
				ushort* dataold = image.DataUshortPointer;
				imagenew = new ArtImage(new Size(image.Width, image.Height), ArtPixelFormats.Gray16);
				ushort* datanew = imagenew.DataUshortPointer;
				for (int x = 0; x < image.Width; x++)
				{
					for (int y = 0; y < image.Height; y++)
					{
						int ix = x + tx;
						int iy = y + ty;
						int id = y * image.Width + x;
						int io = iy * image.Width + ix;
						if (ix >= 0 && ix < image.Width && iy >= 0 && iy < image.Height)
						{
							// This scatters forward: source pixel (x, y) is written to (x+tx,
							// y+ty). Target pixels that no source reaches keep whatever the new
							// ArtImage initially held.
							datanew[io] = dataold[id];
						}
					}
				}
			}
			else
			{
				byte* dataold = image.DataBytePointer;
				imagenew = new ArtImage(new Size(image.Width, image.Height), ArtPixelFormats.Gray8);
				byte* datanew = imagenew.DataBytePointer;
				for (int x = 0; x < image.Width; x++)
				{
					for (int y = 0; y < image.Height; y++)
					{
						int ix = x + tx;
						int iy = y + ty;
						int id = y * image.Width + x;
						int io = iy * image.Width + ix;
						if (ix >= 0 && ix < image.Width && iy >= 0 && iy < image.Height)
						{
							datanew[io] = dataold[id];
						}
					}
				}

			}
			return imagenew;
		}
	}
}
