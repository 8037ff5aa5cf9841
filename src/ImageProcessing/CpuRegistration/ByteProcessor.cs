using System.Collections.Generic;
namespace BraroTec.Peldarel.Imaging.ImageProcessing.CpuRegistration
{
    using BraroTec.Peldarel.Imaging.Art;
    using BraroTec.Peldarel.CommonImaging;

    using System.Drawing;

    /// <summary>
    /// A fixed-capacity ring buffer over the list's own slots, with a running sum of its contents.
    /// The length constructor fills every slot with 0 so that indexing works.
    /// </summary>
    public class CumulativeQueue : List<double>
    {
        private int ridx, widx, currentLength;

        private double sum;

        public CumulativeQueue()
            : base() { }

        /** Contructor with the capacity */
        public CumulativeQueue(int length)
        {
            currentLength = ridx = widx = 0;
            this.Capacity = length;
            for (int i = 0; i < length; ++i)
            {
                this.Add(0);
            }
        }

        /** returns the queue current size */
        public int currentSize()
        {
            return currentLength;
        }

        /** get the sum */
        public double getSum()
        {
            return sum;
        }

        /** remove the first element and return it */
        public double pop_front()
        {
            // An empty queue returns 0 and leaves the sum and the indexes unchanged.
            if (currentLength == 0)
            { // empty
                return 0;
            }
            double ret = this[ridx];
            currentLength--;
            sum -= ret;
            ridx++;
            if (ridx == Capacity)
                ridx = 0;

            return ret;
        }

        public void push_back(double x)
        {
            // When full, the oldest value is dropped first. With capacity 3, pushing 1, 2, 3, 4
            // leaves 2, 3, 4 with a sum of 9. A queue without slots keeps nothing.
            if (Capacity == 0)
                return;
            if (currentLength == Capacity)
                // the queue is full and the element is removed before inserting a new one.
                pop_front();
            this[widx] = x;
            currentLength++;
            sum += x;
            widx++;
            if (widx == Capacity)
                widx = 0;
        }

        private static long serialVersionUID = -1862591645420274411L;
    }

    /// <summary>
    /// Processor over an 8-bit gray ArtImage. The width and height constructor allocates a new
    /// Gray8 image.
    /// </summary>
    public class ByteProcessor : ImageProcessor
    {
        public ByteProcessor()
        {
        }


        public ByteProcessor(ArtImage image)
        {
            SetImage(image);
        }


        public ByteProcessor(int width, int height)
        {
            ArtImage image = new ArtImage(new Size(width, height), ArtPixelFormats.Gray8);
            SetImage(image);
        }

        public ByteProcessor(int width, int height, double[] image)
        {
            Logging.Trace("Unsupported ByteProcessor");
        }
    }
}
