using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using BraroTec.Peldarel.Imaging;
using Xunit;

namespace BraroTec.Peldarel.Imaging.Tests
{
    public class ArtImageIOTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public void Dispose()
        {
            if (Directory.Exists(_dir))
                Directory.Delete(_dir, true);
        }

        private static Bitmap Filled(int width, int height, Color color)
        {
            Bitmap bmp = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            using (Graphics g = Graphics.FromImage(bmp))
                g.Clear(color);
            return bmp;
        }

        [Fact]
        public void SaveImageToFileWritesATiffForTifIntoANewFolder()
        {
            string name = Path.Combine(_dir, "sub", "a.tif");
            using (Bitmap bmp = Filled(8, 6, Color.Red))
                ArtImageIO.SaveImageToFile(name, bmp);

            using (Image read = Image.FromFile(name))
            {
                Assert.Equal(ImageFormat.Tiff.Guid, read.RawFormat.Guid);
                Assert.Equal(new Size(8, 6), read.Size);
            }
        }

        [Fact]
        public void SaveImageToFileWritesJpgAndBmpInTheFormatTheirExtensionNames()
        {
            string jpg = Path.Combine(_dir, "a.jpg");
            string bmp = Path.Combine(_dir, "a.bmp");
            using (Bitmap image = Filled(8, 6, Color.Red))
            {
                ArtImageIO.SaveImageToFile(jpg, image);
                ArtImageIO.SaveImageToFile(bmp, image);
            }

            using (Image read = Image.FromFile(jpg))
                Assert.Equal(ImageFormat.Jpeg.Guid, read.RawFormat.Guid);
            using (Image read = Image.FromFile(bmp))
                Assert.Equal(ImageFormat.Bmp.Guid, read.RawFormat.Guid);
        }

        [Fact]
        public void SaveImageToFileWithAnUnknownExtensionKeepsTheOldFile()
        {
            Directory.CreateDirectory(_dir);
            string name = Path.Combine(_dir, "a.xyz");
            File.WriteAllText(name, "old");
            using (Bitmap bmp = Filled(4, 4, Color.Red))
                ArtImageIO.SaveImageToFile(name, bmp);
            Assert.Equal("old", File.ReadAllText(name));
        }

        [Fact]
        public void SaveBitmapToFileWritesTheCodecItsExtensionNames()
        {
            string png = Path.Combine(_dir, "a.png");
            string tif = Path.Combine(_dir, "a.tif");
            string jpg = Path.Combine(_dir, "a.jpg");
            using (Bitmap bmp = Filled(5, 3, Color.Blue))
            {
                ArtImageIO.SaveBitmapToFile(png, bmp);
                ArtImageIO.SaveBitmapToFile(tif, bmp);
                ArtImageIO.SaveBitmapToFile(jpg, bmp);
            }

            using (Image read = Image.FromFile(png))
                Assert.Equal(ImageFormat.Png.Guid, read.RawFormat.Guid);
            using (Image read = Image.FromFile(tif))
                Assert.Equal(ImageFormat.Tiff.Guid, read.RawFormat.Guid);
            using (Image read = Image.FromFile(jpg))
                Assert.Equal(ImageFormat.Jpeg.Guid, read.RawFormat.Guid);
        }

        [Fact]
        public void ResizeBitmapFitsInsideTheSizeAndKeepsTheAspectRatio()
        {
            using (Bitmap bmp = Filled(100, 50, Color.Green))
            using (Bitmap small = ArtImageIO.ResizeBitmap(bmp, new Size(20, 20)))
            {
                Assert.Equal(new Size(20, 10), small.Size);
                Assert.Equal(PixelFormat.Format24bppRgb, small.PixelFormat);
                Assert.Equal(Color.Green.ToArgb(), small.GetPixel(10, 5).ToArgb());
            }
        }

        [Fact]
        public void CreateTmpStreamWritesTheRawHeaderAndAcceptsABareFileName()
        {
            // A name with no folder lands in the current folder.
            string name = Path.GetRandomFileName() + ".raw";
            byte[] header = new byte[20];
            try
            {
                using (FileStream stream = ArtImageIO.CreateTmpStream(name, 300, 2))
                {
                    stream.Seek(0, SeekOrigin.Begin);
                    stream.Read(header, 0, header.Length);
                }
            }
            finally
            {
                File.Delete(name);
            }
            Assert.Equal("ARTBRDVC", System.Text.Encoding.ASCII.GetString(header, 0, 8));
            Assert.Equal(300, BitConverter.ToInt32(header, 8));
            Assert.Equal(2, BitConverter.ToInt32(header, 12));
            Assert.Equal(50, BitConverter.ToInt16(header, 16));
        }
    }
}
