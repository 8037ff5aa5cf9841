/*
 * Gives the registration code one object for either a single ArtImage or an ImageStack.
 * Constructors that take an image choose a ByteProcessor for 1-byte pixels and a WordProcessor for
 * 2-byte pixels. For any other depth they log an error and leave the processor null. When a stack
 * is present, GetImage, GetProcessor, GetWidth and GetHeight answer from the stack, using the
 * slice chosen by SetSlice; otherwise they answer from the single image.
 */
namespace BraroTec.Peldarel.Imaging.ImageProcessing.CpuRegistration
{
    using BraroTec.Peldarel.CommonImaging;
    using BraroTec.Peldarel.Imaging.Art;

    using System.Diagnostics;

    [DebuggerDisplay("{DebuggerDisplay,nq}")]
    public class ImagePlus
    {
        /// <summary>
        /// Codes returned by GetPixelType; no code here is ever returned for Gray32.
        /// </summary>
        public const int Gray8 = 0;
        public const int Gray16 = 1;
        public const int Gray32 = 2;

        private readonly ArtImage image;
        /// <summary>
        /// Holds left, right, top, bottom in that order, as written by SetRoi; KillRoi zeroes all
        /// four.
        /// </summary>
        private readonly int[] roi = new int[4];
        private readonly ImageStack imageStack;

        /// <summary>
        /// Slice numbers start at 1: GetImage and GetProcessor read stack entry activeSliceIndex -
        /// 1, so SetSlice(1) selects the first processor.
        /// </summary>
        private int activeSliceIndex;
        private string title = "noName";
        private ImageProcessor processor;

        // ReSharper disable once UnusedMember.Local
        private string DebuggerDisplay => ToString();   // displayed in the inspector window

        #region Constructors


        public ImagePlus()
        {
        }


        /// <summary>
        /// Creates an ImagePlus object from an image file.
        /// </summary>
        public ImagePlus(string filename)
        {
            // The title becomes the file name that was passed in.
            image = ArtImageIO.ReadImageFromFile(filename);
            title = filename;
            if (image.ByteDepth == 1)
            {
                processor = new ByteProcessor(image);
            }
            else if (image.ByteDepth == 2)
            {
                processor = new WordProcessor(image);
            }
            else
            {
                // For any other depth, e.g. a ByteDepth of 4, only an error is logged, so
                // GetProcessor later returns null.
                string msg = string.Format("Unsupported byte depth ({0}) when opening file '{1}'.", image.ByteDepth, filename);
                Logging.Trace(Logging.Type.Error, nameof(ImagePlus) + " ctor", msg);
            }
        }


        public ImagePlus(ArtImage img)
        {
            image = img;
            title = "ArtImage";

            if (image.ByteDepth == 1)
            {
                processor = new ByteProcessor(image);
            }
            else if (image.ByteDepth == 2)
            {
                processor = new WordProcessor(image);
            }
            else
            {
                string msg = string.Format(
                    "Unsupported byte depth ({0}) when creating {1} from {2}.",
                    image.ByteDepth, 
                    nameof(ImagePlus),
                    nameof(ArtImage));
                Logging.Trace(Logging.Type.Error, nameof(ImagePlus) + " ctor", msg);
            }
        }


        public ImagePlus(string title, ImageProcessor processor)
        {
            // Takes the image from the processor, so GetWidth, GetHeight and GetPixelType describe
            // the processor's own image.
            image = processor.GetImage();
            this.processor = processor;
            this.title = title;
        }

        public ImagePlus(ImageStack stack)
        {
            // A stack-backed instance keeps image null, so GetPixelType reports Gray8 and ToString
            // starts with "no image".
            imageStack = stack;
        }

        #endregion
        
        public ArtImage GetImage()
        {
            if (imageStack == null)
            {
                return image;
            }

            // A slice within the stack size is read, e.g. size 3 and slice 2 reads processor 1; a
            // larger slice number gives null.
            if (imageStack.getStackSize() >= activeSliceIndex)
            {
                return imageStack.getProcessor(activeSliceIndex - 1).GetImage();
            }

            return null;
        }


        public void SetProcessor(string imageTitle, ImageProcessor imageProcessor)
        {
            title = imageTitle;
            processor = imageProcessor;
        }

        public ImageProcessor GetProcessor()
        {
            if (imageStack == null)
            {
                return processor;
            }

            if (imageStack.getStackSize() >= activeSliceIndex)
            {
                return imageStack.getProcessor(activeSliceIndex - 1);
            }

            return null;
        }

        public string GetTitle()
        {
            return title;
        }

        public int GetWidth()
        {
            if (imageStack == null)
            {
                // An object built with the default constructor reports width 0 rather than
                // throwing.
                if (image == null)
                {
                    return 0;
                }
                return image.Width;
            }

            return imageStack.GetWidth();
        }


        public int GetHeight()
        {
            if (imageStack == null)
            {
                if (image == null)
                {
                    return 0;
                }

                return image.Height;
            }

            return imageStack.GetHeight();
        }


        public void SetRoi(int l, int r, int t, int b)
        {
            roi[0] = l;
            roi[1] = r;
            roi[2] = t;
            roi[3] = b;
        }

        public void KillRoi()
        {
            roi[0] = 0;
            roi[1] = 0;
            roi[2] = 0;
            roi[3] = 0;
        }

        /// <summary>
        /// Only Gray16 maps to Gray16; any other format, as well as a missing image, reports Gray8.
        /// </summary>
        public int GetPixelType()
        {
            if (image == null)
            {
                return Gray8;
            }

            if (image.Format == ArtPixelFormats.Gray8)
            {
                return Gray8;
            }

            if (image.Format == ArtPixelFormats.Gray16)
            {
                return Gray16;
            }

            return Gray8;
        }

        public void SetSlice(int index)
        {
            activeSliceIndex = index;
        }

        public int GetCurrentSlice()
        {
            return activeSliceIndex;
        }

        public int GetStackSize()
        {
            // A stack reports its own size, a single image counts as 1, and an empty object counts
            // as 0.
            if (imageStack != null)
            {
                return imageStack.getStackSize();
            }

            if (image != null)
            {
                return 1;
            }

            return 0;
        }

        public ImageStack GetStack()
        {
            // Each call returns a new ImageStack without storing it, so changes made to the
            // returned stack do not reach this object.
            if (imageStack == null)
            {
                return new ImageStack();
            }
            return imageStack;
        }

        public override string ToString()
        {
            // An object built with the default constructor prints "no image, noName".
            var imageParamsString = image?.ToString() ?? "no image";
            if (!string.IsNullOrWhiteSpace(title))
            {
                imageParamsString += ", " + title;
            }

            return imageParamsString;
        }
    }
}
