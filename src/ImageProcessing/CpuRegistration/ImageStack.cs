namespace BraroTec.Peldarel.Imaging.ImageProcessing.CpuRegistration
{
    using System.Collections.Generic;

    /// <summary>
    /// Slices of equal size; the index of getProcessor is 0-based. An empty stack has size 0x0.
    /// </summary>
    public class ImageStack
    {
        private readonly List<ImageProcessor> slices = new List<ImageProcessor>();

        public ImageStack()
        {
        }

        public int getStackSize()
        {
            return slices.Count;
        }

        public ImageProcessor getProcessor(int index)
        {
            return slices[index];
        }

        public int GetWidth()
        {
            return slices.Count == 0 ? 0 : slices[0].GetImage().Width;
        }

        public int GetHeight()
        {
            return slices.Count == 0 ? 0 : slices[0].GetImage().Height;
        }
    }
}
