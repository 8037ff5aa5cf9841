namespace BraroTec.Peldarel.Imaging.ImageProcessing.CpuRegistration
{
    using BraroTec.Peldarel.Imaging.Art;
    using BraroTec.PeldarelCpp.CpuProcessing;

    using System;

    /// <summary>
    /// Base of the processors: wraps one gray ArtImage (1, 2 or 4 bytes per pixel, rows without
    /// padding) and reads and writes its pixels as doubles.
    /// </summary>
    public unsafe class ImageProcessor
    {
        private ArtImage image;

        protected double min;
        protected double max;

        public ImageProcessor()
        {
        }

        protected void SetImage(ArtImage image)
        {
            this.image = image;
        }

        public ArtImage GetImage()
        {
            return image;
        }

        public void* GetPixels()
        {
            return image.DataPointer;
        }

        /// <summary>
        /// Recomputes the display range from the pixels.
        /// </summary>
        public virtual void ResetMinAndMax()
        {
            var minMax = image.GetMinMax();
            min = minMax.X;
            max = minMax.Y;
        }

        /// <summary>
        /// Copies ip into this image with its top left corner at (xloc, yloc); what falls outside
        /// is left out.
        /// </summary>
        public void Insert(ImageProcessor ip, int xloc, int yloc)
        {
            var values = ip.GetValues();
            int w = ip.image.Width;
            int h = ip.image.Height;
            for (int y = Math.Max(0, -yloc); y < h && y + yloc < image.Height; y++)
            {
                for (int x = Math.Max(0, -xloc); x < w && x + xloc < image.Width; x++)
                {
                    SetValue((y + yloc) * image.Width + x + xloc, values[y * w + x]);
                }
            }
        }

        /// <summary>
        /// The pixels as an array indexed [x, y].
        /// </summary>
        public double[,] Get2Dimage()
        {
            var values = GetValues();
            int w = image.Width;
            var result = new double[w, image.Height];
            for (int i = 0; i < values.Length; i++)
            {
                result[i % w, i / w] = values[i];
            }
            return result;
        }

        /// <summary>
        /// The pixels row by row.
        /// </summary>
        internal double[] GetValues()
        {
            var values = new double[image.Width * image.Height];
            IntPtr p = (IntPtr)image.DataPointer;
            for (int i = 0; i < values.Length; i++)
            {
                values[i] = PixelBuffer.Read(p, i, image.ByteDepth);
            }
            return values;
        }

        private void SetValue(int index, double value)
        {
            void* p = image.DataPointer;
            switch (image.ByteDepth)
            {
                case 1: ((byte*)p)[index] = (byte)Math.Max(0, Math.Min(255, Math.Round(value))); break;
                case 2: ((ushort*)p)[index] = (ushort)Math.Max(0, Math.Min(65535, Math.Round(value))); break;
                default: ((float*)p)[index] = (float)value; break;
            }
        }
    }
}
