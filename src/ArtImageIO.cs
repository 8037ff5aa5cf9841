/*
 * Reads image files into WPF BitmapSource objects, GDI+ bitmaps and ArtImage pixel buffers, and
 * writes them back out. It also manages a raw file made of a header followed by pixel data, which
 * is used to assemble tiles. Decoding chooses a WPF decoder by file extension, and if that fails
 * or the extension is unknown it tries each decoder in turn from the start of the stream.
 * ReadImageFromFile copies the decoded pixels into an ArtImage, can drop the bottom rows for some
 * widths, and fills the image's memento from metadata, including the sectioned text of TIFF tag
 * 34682 that WriteImageToStream stores when it writes TIFF. Most members take the one static lock,
 * and because .NET monitors are reentrant the nested calls between these methods do not block one
 * another. CreateTmpStream, WriteRawSubFile and ReadRawSubFile share one raw layout: a header,
 * then one byte per pixel in rows FileWidth bytes long.
 */
namespace BraroTec.Peldarel.Imaging
{
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    using BraroTec.ProcessingService.Common.IO;

    using ArtImage = Art.ArtImage;
    using ArtMemento = Art.ArtMemento;
    using Point = System.Drawing.Point;

    /// <summary>
    /// static class for IO with ArtImage.
    /// </summary>
    public class ArtImageIO
    {
        /// <summary>
        /// Image Objects are not thread safe , so if you call the functions incorrectly or simultaneously on sintance than the app can crash.
        /// To avoid the crashes this lock is needed all static members where bitmapSource or Stream is created on memory.
        /// </summary>
        static object _ReadLock = new object();

        private static int[] olympusID = new int[20] { 256, 257, 258, 259, 262, 271, 272, 274, 277, 278, 279, 282, 283, 284, 296, 306, 315, 33560, 34665, 34853 };

        private static int[] olympusSubID = new int[11] { 33434, 36864, 36868, 37378, 37282, 37283, 40960, 40961, 40962, 40963, 41986 };

        /// <summary>
        /// returns the image size if exists. otherwise returns 0 size
        /// </summary>
        /// <param name="FileName">filename</param>
        /// <returns>file size</returns>
        public static System.Drawing.Point FileImageSize(string FileName)
        {
            lock (_ReadLock)
            {
                // The whole image is decoded with OnLoad through GetBitmapSource only to read its
                // pixel size, so the cost is a full decode. A missing or undecodable file gives
                // (0, 0) rather than an exception.
                BitmapSource bitm = GetBitmapSource(FileName);
                if (bitm == null)
                    return new Point(0, 0);
                else
                {
                    return new Point(bitm.PixelWidth, bitm.PixelHeight);
                }
            }
        }

        /// <summary>
        /// return the first Frame of the Image and returns the ImageStream too
        /// </summary>
        /// <param name="FileName">filename</param>
        /// <param name="imageStream">out parameter imageStream</param>
        /// <returns>the first Frame</returns>
        public static BitmapFrame GetFrame(string FileName, out Stream imageStream)
        {
            lock (_ReadLock)
            {
                // imageStream is set to null first, so a missing file leaves the out parameter
                // null. Once it is non-null the caller owns the open stream and must dispose it,
                // whether or not a frame comes back.
                imageStream = null;


                if (FileSafetyUtils.Exists(FileName) == false) return null;

                // FileShare.ReadWrite lets the file be read while another process still holds it
                // open for writing.
                imageStream = new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

                string extension = Path.GetExtension(FileName);
                // BitmapCacheOption.Default is used here, so the returned frame may read pixels
                // from imageStream later. That is why the stream is handed back instead of being
                // closed. Unlike GetBitmapSource, this method tries no fallback decoder and does
                // not accept .pgm.
                switch (extension.ToLower())
                {
                    case ".gif":
                        GifBitmapDecoder bgif = new GifBitmapDecoder(imageStream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default);
                        return bgif.Frames[0];
                    case ".png":
                        PngBitmapDecoder bpng = new PngBitmapDecoder(imageStream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default);
                        return bpng.Frames[0];
                    case ".tif":
                        TiffBitmapDecoder btif = new TiffBitmapDecoder(imageStream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default);
                        return btif.Frames[0];
                    case ".jpg":
                        JpegBitmapDecoder bjpg = new JpegBitmapDecoder(imageStream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default);
                        return bjpg.Frames[0];
                    case ".bmp":
                        BmpBitmapDecoder bbmp = new BmpBitmapDecoder(imageStream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default);
                        return bbmp.Frames[0];
                    case ".wdp":
                        WmpBitmapDecoder bwdp = new WmpBitmapDecoder(imageStream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default);
                        return bwdp.Frames[0];
                    default:
                        break;
                }
                // An extension not in the list gives null even though imageStream is already open
                // and belongs to the caller.
                return null;
            }
        }

        /// <summary>
        /// all supported decoders loaded one after another until it decoded successfully.
        /// </summary>
        /// <param name="FileName">filename</param>
        /// <returns>BitmapSource or NULL</returns>
        private static BitmapSource TryToGetBitmapSource(string FileName)
        {
            lock (_ReadLock)
            {
                // Closing the stream at the end of the using block is fine because the stream
                // overload decodes with OnLoad, so the result no longer needs the stream.
                using (Stream imageStreamSource = new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    return TryToGetBitmapSource(imageStreamSource);
            }
        }

        /// <summary>
        /// internal function for get bitmap in different formats.
        /// </summary>
        /// <param name="imageStreamSource">stream</param>
        /// <returns>BitmapSource or NULL</returns>
        private static BitmapSource TryToGetBitmapSource(Stream imageStreamSource)
        {
            lock (_ReadLock)
            {
                // The decoders are tried in turn, each from the start of the stream, and the first
                // that accepts it gives the result. OnLoad decodes at once, so the result does not
                // read from the stream after it is closed.
                try
                {
                    // Position is reset before each decoder because a decoder that rejected the
                    // data may already have read part of it. The stream must therefore be
                    // seekable.
                    imageStreamSource.Position = 0;
                    GifBitmapDecoder bgif = new GifBitmapDecoder(imageStreamSource, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                    return bgif.Frames[0];
                }
                catch (Exception) { }
                try
                {
                    imageStreamSource.Position = 0;
                    PngBitmapDecoder bpng = new PngBitmapDecoder(imageStreamSource, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                    return bpng.Frames[0];
                }
                catch (Exception) { }
                try
                {
                    imageStreamSource.Position = 0;
                    TiffBitmapDecoder btif = new TiffBitmapDecoder(imageStreamSource, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                    return btif.Frames[0];
                }
                catch (Exception) { }
                try
                {
                    imageStreamSource.Position = 0;
                    JpegBitmapDecoder bjpg = new JpegBitmapDecoder(imageStreamSource, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                    return bjpg.Frames[0];
                }
                catch (Exception) { }
                try
                {
                    imageStreamSource.Position = 0;
                    BmpBitmapDecoder bbmp = new BmpBitmapDecoder(imageStreamSource, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                    return bbmp.Frames[0];
                }
                catch (Exception) { }
                try
                {
                    imageStreamSource.Position = 0;
                    WmpBitmapDecoder bwdp = new WmpBitmapDecoder(imageStreamSource, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                    return bwdp.Frames[0];
                }
                catch (Exception) { }
                // Null is returned when none of the six decoders accepts the data, and the
                // exceptions they threw are discarded without logging.
                return null;
            }
        }

        /// <summary>
        /// main function that creates BitmapSource from file path
        /// </summary>
        /// <param name="FileName">path</param>
        /// <returns>BitmapSource or NULL</returns>
        public static BitmapSource GetBitmapSource(string FileName)
        {
            lock (_ReadLock)
            {
                // A missing file gives null without a log entry.
                if (FileSafetyUtils.Exists(FileName) == false) return null;

                Stream imageStreamSource = null;
                try
                {
                    imageStreamSource = new FileStream(FileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    return GetBitmapSource(imageStreamSource, FileName);
                }
                catch (Exception Error)
                {
                    // This handler is reached when the file cannot be opened or when the stream
                    // overload rethrows, because that overload handles its own decode failures.
                    // The probing path then opens the file a second time.
                    CommonImaging.Logging.Trace(CommonImaging.Logging.Type.Debug, "GetBitmapSource", "Error:" + Error.Message + " for file:" + FileName);
                    return TryToGetBitmapSource(FileName);
                }
                finally
                {
                    // Disposing here, after the result has been built, is fine because every
                    // decoder in the stream overload uses OnLoad.
                    imageStreamSource?.Dispose();
                }
            }
        }

        /// <summary>
        /// main function that creates BitmapSource with selected decoder and returns BitmapSource
        /// </summary>
        /// <param name="imageStreamSource">stream</param>
        /// <param name="FileName">path</param>
        /// <returns>BitmapSource or NULL</returns>
        public static BitmapSource GetBitmapSource(Stream imageStreamSource, string FileName)
        {
            lock (_ReadLock)
            {
                try
                {
                    // OnLoad decodes at once, so the result does not read from the stream after
                    // the caller closes it.
                    BitmapSource source = null;
                    // The stream is decoded from its current position; only the fallback probe
                    // resets Position to 0. Matching is not case sensitive, so .TIF and .tif are
                    // handled alike.
                    string extension = Path.GetExtension(FileName);
                    switch (extension.ToLower())
                    {
                        case ".gif":
                            GifBitmapDecoder bgif = new GifBitmapDecoder(imageStreamSource, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                            source = bgif.Frames[0];
                            break;
                        // .pgm files are given to the PNG decoder.
                        case ".pgm":
                        case ".png":
                            PngBitmapDecoder bpng = new PngBitmapDecoder(imageStreamSource, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                            source = bpng.Frames[0];
                            break;
                        case ".tif":
                            TiffBitmapDecoder btif = new TiffBitmapDecoder(imageStreamSource, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                            source = btif.Frames[0];
                            break;
                        case ".jpg":
                            JpegBitmapDecoder bjpg = new JpegBitmapDecoder(imageStreamSource, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                            source = bjpg.Frames[0];
                            break;
                        case ".bmp":
                            BmpBitmapDecoder bbmp = new BmpBitmapDecoder(imageStreamSource, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                            source = bbmp.Frames[0];
                            break;
                        case ".wdp":
                            WmpBitmapDecoder bwdp = new WmpBitmapDecoder(imageStreamSource, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
                            source = bwdp.Frames[0];
                            break;
                        default:
                            // An unknown extension, or no extension at all, goes straight to the
                            // decoder probe.
                            return TryToGetBitmapSource(imageStreamSource);
                    }

                    return source;
                }
                catch (Win32Exception Error)
                {
                    // A Win32Exception whose message contains this text is rethrown to the caller.
                    // Any other Win32Exception falls back to probing every decoder.
                    if (Error.Message.Contains("The operation completed successfully"))
                        throw;
                    else
                        return TryToGetBitmapSource(imageStreamSource);
                }
                catch (Exception Error)
                {
                    // Any other decode failure is logged at debug level and the probe's result,
                    // which may be null, is returned.
                    CommonImaging.Logging.Trace(CommonImaging.Logging.Type.Debug, "GetBitmapSource", "Error:" + Error.Message + " for file:" + FileName);
                    return TryToGetBitmapSource(imageStreamSource);
                }
            }
        }

        /// <summary>
        /// resize a bitmap to the specified size
        /// </summary>
        /// <param name="imgToResize">input bitmap </param>
        /// <param name="size">size </param>
        /// <returns>resized bitmap</returns>
        public static System.Drawing.Bitmap ResizeBitmap(System.Drawing.Bitmap imgToResize, System.Drawing.Size size)
        {
            lock (_ReadLock)
            {
                int sourceWidth = imgToResize.Width;
                int sourceHeight = imgToResize.Height;

                float nPercent = 0;
                float nPercentW = 0;
                float nPercentH = 0;

                // The smaller of the two scale factors is used, so the aspect ratio is kept and
                // the result fits inside size. Example: 400x200 into 100x100 gives factors 0.25
                // and 0.5, so 0.25 is used and the result is 100x50.
                nPercentW = ((float)size.Width / sourceWidth);
                nPercentH = ((float)size.Height / sourceHeight);

                if (nPercentH < nPercentW)
                    nPercent = nPercentH;
                else
                    nPercent = nPercentW;

                int destWidth = (int)(sourceWidth * nPercent);
                int destHeight = (int)(sourceHeight * nPercent);

                // The new bitmap keeps the source pixel format and is owned by the caller. The
                // Graphics object is disposed here; the input bitmap is not.
                System.Drawing.Bitmap b = new System.Drawing.Bitmap(destWidth, destHeight, imgToResize.PixelFormat);
                Graphics g = Graphics.FromImage(b);
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;

                g.DrawImage(imgToResize, 0, 0, destWidth, destHeight);
                g.Dispose();

                return b;
            }
        }

        /// <summary>
        /// create a thumbnail Bitmap from the file, scaled so that its longer side matches the given width.
        /// </summary>
        /// <param name="FileName">file path</param>
        /// <param name="size">size</param>
        /// <returns>Bitmap</returns>
        public static Bitmap GetBitmapIconFromFile(string FileName, Size size)
        {
            lock (_ReadLock)
            {
                try
                {
                    // The BitmapSource is saved as an in-memory BMP so that GDI+ can load it as a
                    // System.Drawing.Bitmap.
                    BitmapSource bms = GetBitmapSource(FileName);
                    using (MemoryStream s = new MemoryStream())
                    {
                        BmpBitmapEncoder bbmp = new BmpBitmapEncoder();
                        bbmp.Frames.Add(BitmapFrame.Create(bms));
                        bbmp.Save(s);
                        System.Drawing.Bitmap dotnetBmp = new System.Drawing.Bitmap(s);
                        int max = Math.Max(dotnetBmp.Width, dotnetBmp.Height);
                        // Only size.Width is used. Example: an 800x600 image with size.Width 200
                        // gives Ratio 4 and a 200x150 thumbnail, while a 100x50 image gives Ratio
                        // 0.5 and is enlarged to 200x100.
                        float Ratio = max / (float)size.Width;
                        Size thumbnailSize = new Size((int)(dotnetBmp.Width / Ratio), (int)(dotnetBmp.Height / Ratio));
                        System.Drawing.Bitmap thumbnail = (System.Drawing.Bitmap)dotnetBmp.GetThumbnailImage(thumbnailSize.Width, thumbnailSize.Height, null, IntPtr.Zero);
                        // GetThumbnailImage returns a separate image, so the intermediate bitmap
                        // and the MemoryStream can both be disposed before it is returned.
                        dotnetBmp.Dispose();
                        return thumbnail;
                    }
                }
                catch (Exception Error)
                {
                    CommonImaging.Logging.Trace(CommonImaging.Logging.Type.Error, "Read file", FileName + ":" + Error.Message);
                    // Any failure is logged and gives null, including an undecodable file, because
                    // a null BitmapSource makes BitmapFrame.Create throw.
                    return null;
                }
            }
        }

        /// <summary>
        /// use GetBitmapSource and convert to Bitmap.
        /// </summary>
        /// <param name="FileName">path</param>
        /// <returns>Bitmap or NULL</returns>
        public static Bitmap GetBitmapFromFile(string FileName)
        {
            lock (_ReadLock)
            {
                try
                {
                    // This is the same BMP round trip as GetBitmapIconFromFile but at full size. A
                    // null BitmapSource makes BitmapFrame.Create throw, so the handler logs it and
                    // null is returned.
                    BitmapSource bms = GetBitmapSource(FileName);
                    // The stream is left open: the bitmap reads from it for as long as it lives.
                    MemoryStream s = new MemoryStream();
                    {
                        BmpBitmapEncoder bbmp = new BmpBitmapEncoder();
                        bbmp.Frames.Add(BitmapFrame.Create(bms));
                        bbmp.Save(s);
                        System.Drawing.Bitmap dotnetBmp = new System.Drawing.Bitmap(s);
                        return dotnetBmp;
                    }
                }
                catch (Exception Error)
                {
                    CommonImaging.Logging.Trace(CommonImaging.Logging.Type.Error, "GetBitmapFromFile()", FileName + ":" + Error.Message);
                }

                return null;
            }
        }

        /// <summary>
        /// save bitmap as file with 8bit colour depth
        /// </summary>
        /// <param name="filename">path</param>
        /// <param name="bmp">bitmap</param>
        public static void SaveBitmapToFile(string filename, System.Drawing.Bitmap bmp)
        {
            SaveBitmapToFile(filename, bmp, 8);
        }

        /// <summary>
        /// save bitmap as file
        /// </summary>
        /// <param name="filename">path</param>
        /// <param name="bmp">bitmap</param>
        /// <param name="bitDepth">colour depth</param>
        public static void SaveBitmapToFile(string filename, System.Drawing.Bitmap bmp, int bitDepth)
        {
            lock (_ReadLock)
            {
                // Null arguments return without writing or logging.
                if ((filename == null) || (bmp == null))
                    return;

                // The target folder is created first, so Save does not fail on a missing
                // directory.
                string foldername = Path.GetDirectoryName(filename);
                DirSafetyUtils.CreateIfNotExists(foldername);

                string extension = Path.GetExtension(filename);
                // Substring(1) drops the leading dot, so ".PNG" becomes "png" once lowercased.
                extension = extension.Substring(1);
                extension = extension.ToLower();
                // The TIFF and JPEG encoders' MIME types are image/tiff and image/jpeg, so the
                // short extensions are widened before the lookup.
                if (extension == "tif") extension = "tiff";
                if (extension == "jpg") extension = "jpeg";
                ImageCodecInfo myImageCodecInfo = null;

                ImageCodecInfo[] codecs;
                // Get image codecs for all image formats.

                codecs = ImageCodecInfo.GetImageEncoders();

                // Find the correct image codec

                foreach (ImageCodecInfo codec in codecs)
                {
                    // Every encoder is scanned and the last match wins. For example, "png" matches
                    // the encoder whose MimeType is image/png.
                    if (codec.MimeType == "image/" + extension)
                        myImageCodecInfo = codec;
                }

                // When no encoder matches, an error is logged and nothing is written, and the
                // caller is not told.
                if (myImageCodecInfo == null)
                {
                    CommonImaging.Logging.Trace(CommonImaging.Logging.Type.Error, "Save image", "Codec does not exists for:" + extension);
                    return;
                }

                // Create an EncoderParameters object.

                // An EncoderParameters object has an array of EncoderParameter

                // objects.

                EncoderParameters myEncoderParameters = new EncoderParameters(2);

                // Both the colour depth and quality 100 are passed to whichever encoder was found,
                // not only JPEG. This method has no try block, so exceptions from Save reach the
                // caller.
                myEncoderParameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.ColorDepth, bitDepth);


                // Save the bitmap with quality level 100.

                myEncoderParameters.Param[1] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 100L);
                bmp.Save(filename, myImageCodecInfo, myEncoderParameters);
            }
        }

        /// <summary>
        /// save image file with 8bit colour depth
        /// </summary>
        /// <param name="filename">path</param>
        /// <param name="bmp">bitmap</param>
        public static void SaveImageToFile(string filename, System.Drawing.Image bmp)
        {
            SaveImageToFile(filename, bmp, 8);
        }
        /// <summary>
        /// save image file
        /// </summary>
        /// <param name="filename">path</param>
        /// <param name="bmp">bitmap</param>
        /// <param name="bitDepth">colour depth</param>
        public static void SaveImageToFile(string filename, System.Drawing.Image bmp, int bitDepth)
        {
            lock (_ReadLock)
            {
                // Unlike SaveBitmapToFile, every failure here, including errors from Save, is
                // logged and swallowed.
                try
                {
                    if ((filename == null) || (bmp == null))
                        return;

                    string foldername = Path.GetDirectoryName(filename);
                    DirSafetyUtils.CreateIfNotExists(foldername);

                    string extension = Path.GetExtension(filename);
                    extension = extension.Substring(1);
                    extension = extension.ToLower();
                    // The TIFF and JPEG encoders' MIME types are image/tiff and image/jpeg, so
                    // the short extensions are widened before the lookup.
                    if (extension == "tif") extension = "tiff";
                    if (extension == "jpg") extension = "jpeg";

                    ImageCodecInfo myImageCodecInfo = null;

                    ImageCodecInfo[] codecs;
                    // Get image codecs for all image formats.

                    codecs = ImageCodecInfo.GetImageEncoders();

                    // Find the correct image codec

                    foreach (ImageCodecInfo codec in codecs)
                    {
                        if (codec.MimeType == "image/" + extension)
                            myImageCodecInfo = codec;
                    }

                    if (myImageCodecInfo == null)
                    {
                        CommonImaging.Logging.Trace(CommonImaging.Logging.Type.Error, "Save image", "Codec does not exists for:" + extension);
                        return;
                    }

                    // An existing file is deleted before Save runs, so if Save then throws, the
                    // target path may end up with no file.
                    FileSafetyUtils.DeleteIfExists(filename);

                    // Only JPEG gets the colour depth and quality parameters. TIFF is written
                    // through ImageFormat.Tiff with GDI+ defaults, and other formats with a null
                    // parameter set.
                    if (extension == "jpeg")
                    {
                        EncoderParameters myEncoderParameters = new EncoderParameters(2);
                        myEncoderParameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.ColorDepth, bitDepth);
                        myEncoderParameters.Param[1] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 100L);
                        bmp.Save(filename, myImageCodecInfo, myEncoderParameters);
                    }
                    else if (extension == "tiff")
                    {
                        bmp.Save(filename, ImageFormat.Tiff);
                    }
                    else bmp.Save(filename, myImageCodecInfo, null);
                }
                catch (Exception Error)
                {
                    CommonImaging.Logging.Trace(CommonImaging.Logging.Type.Error, "SaveImageToFile()", "Exception for:" + filename + ";" + Error.Message);
                }
            }
        }

        /// <summary>
        /// read an image from existing file
        /// </summary>
        /// <param name="filename">filename</param>
        /// <returns>ArtImage</returns>
        public static ArtImage ReadImageFromFile(string filename)
        {
            // Trimming is the inverse of the LoadXtImageDatabar setting: when that setting is
            // false, removeRendarioDatabar is true.
            return
                ReadImageFromFile(
                    filename,
                    !Config.ArtImagingSettings
                        .@global.LoadXtImageDatabar);
        }

        /// <summary>
        /// read an image from existing file
        /// </summary>
        /// <param name="filename">filename</param>
        /// <param name="removeRendarioDatabar">iif true then the databar is removed</param>
        /// <returns></returns>
        public static ArtImage ReadImageFromFile(string filename, bool removeRendarioDatabar)
        {
            // Existence is checked before the lock is taken; a missing file gives null.
            if (FileSafetyUtils.Exists(filename) == false) return null;

            lock (_ReadLock)
            {
                // The lambdas below capture img. They fill it, or set it to null, and that decides
                // the method's result on the non-raw path.
                ArtImage img = new ArtImage();

                if (filename.HasExtension(".raw"))
                {
                    try
                    {
                        // Whatever FileSafetyUtils.Read returns for this lambda is returned
                        // directly, so every early return inside the lambda yields null.
                        return FileSafetyUtils.Read(filename, (stream) =>
                            {
                                CommonImaging.ArtRawHeader h = new CommonImaging.ArtRawHeader();
                                unsafe
                                {
                                    // The header struct is filled byte by byte, HeaderSize bytes
                                    // in memory order from the start of the stream, so the file's
                                    // header bytes map field for field onto the struct.
                                    byte* p = (byte*)&h;
                                    for (int i = 0; i < CommonImaging.ArtRawFile.HeaderSize; i++) { *p = (byte)stream.ReadByte(); p++; }
                                }

                                // available is the number of bytes after the header. Example: a
                                // header saying 1000x1000 with only 500000 bytes after it fails
                                // the check and gives null.
                                long available = stream.Length - CommonImaging.ArtRawFile.HeaderSize;
                                // The product is computed in long, so a large width times height
                                // cannot overflow int and pass the size check.
                                if (h.Width <= 0 || h.Height <= 0 || (long)h.Width * (long)h.Height > available)
                                {
                                    CommonImaging.Logging.Trace(CommonImaging.Logging.Type.Error, "", filename + " raw header size does not match file length");
                                    return null;
                                }

                                // SetSize with the header's bitDepth sets ByteLength, which is
                                // checked against the file again because it may differ from width
                                // times height.
                                if (img.SetSize(new Size(h.Width, h.Height), h.bitDepth) == Peldarel.CommonImaging.ReturnConsts.Success)
                                {
                                    if (img.ByteLength < 0 || img.ByteLength > available)
                                    {
                                        CommonImaging.Logging.Trace(CommonImaging.Logging.Type.Error, "", filename + " raw header size does not match file length");
                                        return null;
                                    }
                                    byte[] ba = new byte[img.ByteLength];
                                    // The stream is moved to just after the header before the
                                    // pixel bytes are read, and they are then copied into the
                                    // image's own storage.
                                    stream.Seek(CommonImaging.ArtRawFile.HeaderSize, SeekOrigin.Begin);
                                    stream.Read(ba, 0, img.ByteLength);
                                    Marshal.Copy(ba, 0, img.DatastorageIntPtr, img.ByteLength);
                                    stream.Close();
                                    return img;
                                }
                                else
                                    return null;
                            }
                        );
                    }
                    catch (Exception e)
                    {
                        // Exceptions from the raw path are logged and give null.
                        CommonImaging.Logging.Trace(CommonImaging.Logging.Type.Error, "", filename + " file Error:" + e.Message);
                    }

                    return null;
                }
                {
                    // filenameonly appears only in log messages.
                    var filenameonly = Path.GetFileNameWithoutExtension(filename);
                    try
                    {
                        FileSafetyUtils.OpenRead(filename, (imageStreamSource) =>
                        {
                            System.Windows.Media.Imaging.BitmapSource bms = null;
                            try
                            {
                                bms = GetBitmapSource(imageStreamSource, filename);
                                // A null decode closes the stream, logs the failure and sets img
                                // to null, so the method returns null.
                                if (bms == null) { imageStreamSource.Close(); CommonImaging.Logging.Trace(CommonImaging.Logging.Type.Error, "", $"GetBitmapSource({filenameonly}) return NULL"); img = null; return; }
                            }
                            catch (Win32Exception Error)
                            {
                                // A Win32Exception whose message contains this text is rethrown to
                                // the outer handler, which rethrows it again to the caller. Other
                                // exceptions here are only logged.
                                if (Error.Message.Contains("The operation completed successfully"))
                                    throw;
                            }
                            catch (Exception Error)
                            {
                                CommonImaging.Logging.Trace(CommonImaging.Logging.Type.Error, "", $"GetBitmapSource({filenameonly}) file Error:{Error.Message}");
                            }

                            int width = bms.PixelWidth;
                            int height = bms.PixelHeight;

                            if (removeRendarioDatabar == true)
                            {
                                // Square images are never trimmed. For non-square ones, a listed
                                // width fixes the row count: width 1024 keeps the top 884 rows,
                                // and width 1536 keeps 1024. An unlisted width keeps the decoded
                                // height.
                                if (width != height)
                                {
                                    //it is eucentric image
                                    if (width == 128) height = 111;
                                    if (width == 256) height = 221;
                                    if (width == 512) height = 442;
                                    if (width == 1024) height = 884;
                                    if (width == 2048) height = 1768;
                                    if (width == 4096) height = 3536;
                                    if (width == 8192) height = 7072;

                                    if (width == 192) height = 128;
                                    if (width == 384) height = 256;
                                    if (width == 768) height = 512;
                                    if (width == 1536) height = 1024;
                                    if (width == 3072) height = 2048;
                                    if (width == 6144) height = 4096;

                                    // Math.Min stops a listed height from going past the decoded
                                    // height. For example, a 1024x700 image stays at 700 rows.
                                    height = Math.Min(height, bms.PixelHeight);
                                }


                            }

                            // The pixel format is taken from the decoded image before SetSize
                            // allocates storage for it.
                            img.Format = new BraroTec.Peldarel.Imaging.Art.ArtPixelFormat(bms.Format);

                            try
                            {
                                if (img.SetSize(new Size(width, height), img.Format) == CommonImaging.ReturnConsts.Success)
                                {
                                    // stride counts whole bytes per pixel with no row padding, so
                                    // Gray16 at width 1024 gives 2048. The copy rectangle is
                                    // height rows high, so only the top rows are copied when rows
                                    // are dropped.
                                    int stride = width * (bms.Format.BitsPerPixel / 8);
                                    System.Windows.Int32Rect rect = new System.Windows.Int32Rect(0, 0, width, height);
                                    bms.CopyPixels(rect, img.DatastorageIntPtr, img.ByteLength, stride);
                                }
                            }
                            catch (Exception Error)
                            {
                                // An allocation or copy error is logged and rethrown. The outer
                                // handler then logs it again and returns null.
                                CommonImaging.Logging.Trace(CommonImaging.Logging.Type.Error, "", $"Memory error:{filenameonly} Error:{Error.Message}");
                                bms = null;
                                throw;
                            }

                            try
                            {
                                // Metadata is read only when the matching setting is on. A
                                // metadata failure is logged and the pixels are still returned.
                                if (Config.ArtImagingSettings.@global.ReadAllMetadata)
                                    ReadAllMementos(img.Memento, bms);

                                if (Config.ArtImagingSettings.@global.ReadFeiMetadata)
                                    ReadRendarioMementos(img.Memento, bms);
                            }
                            catch (Exception Error)
                            {
                                CommonImaging.Logging.Trace(CommonImaging.Logging.Type.Error, "", $"ReadMementos({filenameonly}) {Error.Message}");
                            }

                        });
                    }
                    catch (Win32Exception Error)
                    {
                        if (Error.Message.Contains("The operation completed successfully"))
                            throw;
                        return null;
                    }
                    catch (Exception Error)
                    {
                        // A failure to open the file, or any exception rethrown from the lambda,
                        // ends up here and gives null.
                        CommonImaging.Logging.Trace(CommonImaging.Logging.Type.Error, "", $"Get FileStream({filenameonly}) returns NULL, {Error.Message}");
                        return null;
                    }
                }

                // img is null here when decoding returned null; otherwise it holds the pixels and
                // any metadata that was read.
                return img;
            }
        }

        /// <summary>
        /// read a memento from existing file
        /// </summary>
        /// <param name="filename">filename</param>
        /// <returns>ArtMemento</returns>
        public static ArtMemento ReadMementoFromFile(string filename)
        {
            if (FileSafetyUtils.Exists(filename) == false) return null;

            lock (_ReadLock)
            {
                if (filename.HasExtension(".raw"))
                {
                    // Raw files give null; only decodable image files are read here.
                    return null;
                }
                else
                {
                    BitmapSource bms = null;
                    try
                    {
                        bms = GetBitmapSource(filename);
                        if (bms == null) { CommonImaging.Logging.Trace(CommonImaging.Logging.Type.Error, "", "GetBitmapSource(" + filename + ") Error"); return null; }
                    }
                    catch (Exception Error)
                    {
                        CommonImaging.Logging.Trace(CommonImaging.Logging.Type.Error, "", "GetBitmapSource(" + filename + ") file Error:" + Error.Message);
                        return null;
                    }

                    ArtMemento memento = new ArtMemento();
                    // All metadata is collected whatever the ReadAllMetadata setting says, and the
                    // text of tag 34682 is not split into sections here.
                    ReadAllMementos(memento, bms);

                    return memento;
                }
            }
        }

        /// <summary>
        /// log all nonzero information from the tif file.
        /// </summary>
        /// <param name="filename">filename</param>
        private static void TryToReadOlympusMetadata_All(string filename)
        {
            int numberToRead = 35000;
            System.IO.FileStream stream = null;
            try
            {
                stream = new System.IO.FileStream(filename, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                if (stream != null)
                {
                    long length = stream.Length;
                    // numberToRead is replaced by the file length, so the whole file is loaded
                    // into memory.
                    numberToRead = (int)length;

                    byte[] ba = new byte[numberToRead];
                    stream.Read(ba, 0, numberToRead);

                    stream.Close();

                    // The dump is written beside the input as <name>_full.txt.
                    var memfilename = System.IO.Path.GetDirectoryName(filename) + "\\" + System.IO.Path.GetFileNameWithoutExtension(filename) + "_full.txt";

                    System.IO.StreamWriter writer = new System.IO.StreamWriter(memfilename);

                    int ind = 0;
                    bool oneLine = false;
                    for (int i = 0; i < numberToRead; i++)
                    {
                        // Zero bytes are skipped but still counted, so ind always equals i. Bytes
                        // 1 to 31 get their own line as index and hex value; byte 10 at index 120
                        // gives "120: A". Larger bytes are written as characters, so runs of text
                        // stay on one line.
                        if (ba[i] != 0)
                        {
                            if (ba[i] <= 31)
                            {
                                if (oneLine == true)
                                {
                                    writer.WriteLine("");
                                }
                                oneLine = false;
                                writer.WriteLine($"{ind}: {ba[i]:X}");
                            }
                            else
                            {
                                oneLine = true;
                                writer.Write(System.Convert.ToChar(ba[i]));
                            }

                            ind++;
                        }
                        else
                        {
                            ind++;
                        }
                    }
                    writer.Close();
                }
            }
            catch (Exception Err)
            {
                CommonImaging.Logging.Trace(CommonImaging.Logging.Type.Error, "", "Olympus metadata missing:" + System.IO.Path.GetFileName(filename) + " Error:" + Err.Message);
            }
            finally
            {
                stream?.Dispose();
            }
        }

        /// <summary>
        /// log some information from the tif file.
        /// </summary>
        /// <param name="filename">filename</param>
        private static void TryToReadOlympusMetadata_End(string filename)
        {
            int numberToRead = 35000;
            System.IO.FileStream stream = null;
            try
            {
                stream = new System.IO.FileStream(filename, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                if (stream != null)
                {
                    long length = stream.Length;

                    // Only the last 35000 bytes are read. A shorter file makes the seek offset
                    // negative, which throws and is logged by the handler below.
                    byte[] ba = new byte[numberToRead];
                    stream.Seek(length - numberToRead, System.IO.SeekOrigin.Begin);
                    stream.Read(ba, 0, numberToRead);


                    stream.Close();

                    // The dump goes beside the input as <name>.txt.
                    var memfilename = System.IO.Path.GetDirectoryName(filename) + "\\" + System.IO.Path.GetFileNameWithoutExtension(filename) + ".txt";

                    System.IO.StreamWriter writer = new System.IO.StreamWriter(memfilename);

                    int ind = 0;
                    bool startFound = false;
                    string headerText = "Solutions";
                    bool oneLine = false;
                    // Nothing is written until the literal text "Solutions" is found. After that,
                    // ind counts bytes after the match's first character, and the dump stops once
                    // ind reaches 6000.
                    for (int i = 0; (i < numberToRead) && (ind < 6000); i++)
                    {
                        if (startFound == true)
                        {
                            // At these six offsets, 14 bytes are written as two-digit hex on one
                            // line instead of as text, and i and ind both move forward by 14.
                            if ((ind == 1112) ||
                               (ind == 3673) ||
                               (ind == 4165) ||
                               (ind == 4885) ||
                               (ind == 4985) ||
                               (ind == 5405)
                               )
                            {
                                if (oneLine == true)
                                {
                                    writer.WriteLine("");
                                }
                                oneLine = false;
                                var ij = i;
                                writer.Write($"{ind}==: ");
                                for (int j = 0; j < 14; j++)
                                {
                                    writer.Write(ba[i].ToString("X2") + " ");
                                    ind++;
                                    i++;
                                }

                                // After the block that starts at 4885, ind is 4899, so this runs
                                // only for that block. It prints the block's first four bytes as
                                // two values: first with the first byte of each pair as the high
                                // part, then as the low part, each weighted by 255.
                                if(ind == 4899)
                                {
                                    var va_16 = (ushort)((ba[ij] * 255) + (ba[ij + 1]));
                                    var va_17 = (ushort)((ba[ij + 2] * 255) + (ba[ij + 3]));
                                    writer.Write($"  {va_16}, {va_17}   ");

                                    va_16 = (ushort)((ba[ij]) + (255 * ba[ij + 1]));
                                    va_17 = (ushort)((ba[ij + 2]) + (255 * ba[ij + 3]));
                                    writer.Write($" ( {va_16}, {va_17} )  ");
                                }
                              
                                writer.WriteLine("");
                                continue;


                            }

                            if (ba[i] != 0)
                            {
                                if (ba[i] <= 31)
                                {
                                    if (oneLine == true)
                                    {
                                        writer.WriteLine("");
                                    }
                                    oneLine = false;
                                    writer.WriteLine($"{ind}: {ba[i]:X}");
                                }
                                else
                                {
                                    oneLine = true;
                                    writer.Write(System.Convert.ToChar(ba[i]));
                                }
                                ind++;
                            }
                            else
                            {
                                ind++;
                            }

                        }
                        else
                        {
                            bool isStart = true;
                            for (int j = 0; j < headerText.Length; j++)
                            {
                                if (ba[i + j] != headerText[j]) isStart = false;
                            }
                            startFound = isStart;
                            if (isStart == true)
                            {
                                // On a match the marker's first character is written, and the rest
                                // of the marker is then dumped as ordinary text.
                                writer.WriteLine("START at " + i.ToString());
                                oneLine = true;
                                writer.Write(System.Convert.ToChar(ba[i]));
                            }
                        }
                    }
                    writer.Close();
                }
            }
            catch (Exception Err)
            {
                CommonImaging.Logging.Trace(CommonImaging.Logging.Type.Error, "", "Olympus metadata missing:" + System.IO.Path.GetFileName(filename) + " Error:" + Err.Message);
            }
            finally
            {
                stream?.Dispose();
            }
        }

        /// <summary>
        /// store the text of TIFF tag 34682 under "RENDARIO": one item set per [section], holding
        /// its "key = value" lines as trimmed strings, e.g. Rendario["Image"]["ahaha"] is "47".
        /// </summary>
        /// <param name="memento">save here</param>
        /// <param name="source">from here</param>
        private static void ReadRendarioMementos(ArtMemento memento, System.Windows.Media.Imaging.BitmapSource source)
        {
            lock (_ReadLock)
            {
                BitmapMetadata metaInfo = source.Metadata as BitmapMetadata;
                // With no metadata, or no tag 34682, the memento is left unchanged.
                string text = metaInfo == null ? null : GetMetaInfo(metaInfo, "/ifd/{ushort=34682}") as string;
                if (text == null)
                    return;

                Art.ArtMementoItems rendario = new Art.ArtMementoItems();
                Art.ArtMementoItems section = null;
                // Splitting on both CR and LF, with empty entries removed, handles either line
                // ending.
                foreach (string rawLine in text.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string line = rawLine.Trim(' ', '\t', '\0');
                    // The name between the brackets becomes the key, so "[Image]" gives "Image".
                    // The lines that follow go into that section until the next header.
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = new Art.ArtMementoItems();
                        rendario[line.Substring(1, line.Length - 2)] = section;
                    }
                    else
                    {
                        // Lines before the first section and lines without '=' carry no value.
                        int equals = line.IndexOf('=');
                        if (section != null && equals > 0)
                            section[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                    }
                }
                // The RENDARIO set is added even when the text held no section.
                memento.Add("RENDARIO", rendario);
            }
        }

        /// <summary>
        /// copy general metadata information to the memento structure system.
        /// </summary>
        /// <param name="memento">save here</param>
        /// <param name="source">from here</param>
        private static void ReadAllMementos(ArtMemento memento, System.Windows.Media.Imaging.BitmapSource source)
        {
            lock (_ReadLock)
            {
                // Width, Height and BitsPerPixel are stored before the metadata cast, so they are
                // present even when the metadata is missing or of another type.
                memento.Add("Width", source.PixelWidth);
                memento.Add("Height", source.PixelHeight);
                memento.Add("BitsPerPixel", source.Format.BitsPerPixel);

                try
                {
                    // The direct cast throws when Metadata is not BitmapMetadata, and null
                    // metadata fails on the first query. Both cases are logged at debug level by
                    // the handler below.
                    System.Windows.Media.Imaging.BitmapMetadata metaInfo = (BitmapMetadata)source.Metadata;

                    // Four root blocks are scanned: the TIFF IFD, the JPEG APP1 and APP0 segments,
                    // and unknown. A block the format lacks is skipped by the ContainsQuery check.
                    TryToGetAllMetadata(memento, metaInfo, "/ifd");
                    TryToGetAllMetadata(memento, metaInfo, "/app1");
                    TryToGetAllMetadata(memento, metaInfo, "/app0");
                    TryToGetAllMetadata(memento, metaInfo, "/unknown");
                }
                catch (Exception Err)
                {
                    CommonImaging.Logging.Trace(CommonImaging.Logging.Type.Debug, "", "Metadata missing: Error:" + Err.Message);
                }

                }
        }

        /// <summary>
        /// Looks up one numbered tag, such as "/ifd/{ushort=5}", and stores any value in the
        /// memento under the query text. A value that is itself a BitmapMetadata block is walked in
        /// turn by scanning refKey + "/" + its Format from the root metadata.
        /// </summary>
        private static void TryToGetMetadata(ArtMemento memento, System.Windows.Media.Imaging.BitmapMetadata metaInfo, string refKey, int index)
        {
            lock (_ReadLock)
            {
                string infoQuery = refKey + "/{ushort=" + index.ToString() + "}";
                object info = GetMetaInfo(memento, metaInfo, infoQuery);
                if (info != null)
                    if (typeof(System.Windows.Media.Imaging.BitmapMetadata) == info.GetType())
                    {
                        System.Windows.Media.Imaging.BitmapMetadata bitmapMeta = info as System.Windows.Media.Imaging.BitmapMetadata;
                        TryToGetAllMetadata(memento, metaInfo, refKey + "/" + bitmapMeta.Format);
                    }
            }
        }

        /// <summary>
        /// For a block that exists, every tag number from 0 to 64999 is probed with its own query,
        /// so each such block costs 65000 lookups; numbers 65000 to 65535 are never probed. An
        /// absent block is skipped at once.
        /// </summary>
        private static void TryToGetAllMetadata(ArtMemento memento, System.Windows.Media.Imaging.BitmapMetadata metaInfo, string refKey)
        {
            lock (_ReadLock)
            {
                if (metaInfo.ContainsQuery(refKey) == true)
                {
                    for (int i = 0; i < 65000; i++)
                    {
                        TryToGetMetadata(memento, metaInfo, refKey, i);
                    }
                }
            }
        }

        /// <summary>
        /// Looks up the query and, when there is a value, also records it in the memento under the
        /// query string itself.
        /// </summary>
        private static object GetMetaInfo(ArtMemento memento, System.Windows.Media.Imaging.BitmapMetadata metaInfo, string infoQuery)
        {
            var result = GetMetaInfo(metaInfo, infoQuery);
            if (result != null)
                memento.Add(infoQuery, result);
            return result;
        }

        /// <summary>
        /// Gives null for a query the metadata does not contain, so GetQuery is called only for
        /// queries that exist.
        /// </summary>
        private static object GetMetaInfo(System.Windows.Media.Imaging.BitmapMetadata metaInfo, string infoQuery)
        {
            if (metaInfo.ContainsQuery(infoQuery))
            {
                return metaInfo.GetQuery(infoQuery);
            }
            return null;
        }

        /// <summary>
        /// check if given filename's file can be created or we need to create folder structure.
        /// </summary>
        /// <param name="filename">path</param>
        /// <returns>true succesfully checked or created</returns>
        public static bool CheckAndTryToCreateDirectory(string filename)
        {
            // A null or empty name fails at once, without logging.
            if (filename == null) return false;
            if (filename == "") return false;
            string foldername = "";
            try
            {
                // An exception from GetDirectoryName is logged and reported as false.
                foldername = System.IO.Path.GetDirectoryName(filename);
            }
            catch (Exception Err)
            {
                CommonImaging.Logging.Trace(CommonImaging.Logging.Type.Error, "WriteImageToFile", "Wrong filename:" + filename + ".:" + Err.Message);
                return false;
            }

            try
            {
                // The result is true when the folder already existed as well as when it was just
                // created.
                DirSafetyUtils.CreateIfNotExists(foldername);
            }
            catch (Exception Err)
            {
                CommonImaging.Logging.Trace(CommonImaging.Logging.Type.Error, "WriteImageToFile", "Not possible to create the directory:" + foldername + ".:" + Err.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// write ArtImage to a given file
        /// </summary>
        /// <param name="filename">filename</param>
        /// <param name="image">can overload ArtImage</param>
        /// <returns></returns>
        public static bool WriteImageToFile(string filename, ArtImage image)
        {
            // keepMetadata defaults to true. As with the three-argument form, true means failure.
            return WriteImageToFile(filename, image, true);
        }

        /// <summary>
        /// write ArtImage as tif to a given file
        /// </summary>
        /// <param name="filename">filename</param>
        /// <param name="image">image</param>
        /// <param name="keepMetadata">keepMetadata</param>
        /// <returns>true on failure, false on success</returns>
        public static bool WriteImageToFile(string filename, ArtImage image, bool keepMetadata)
        {
            // This trace is written before the lock is taken, so it appears even while another
            // thread holds the lock.
            Peldarel.CommonImaging.Logging.Trace(CommonImaging.Logging.Type.Debug, "", "Start WriteImageToFile " + filename);

            lock (_ReadLock)
            {
                // Null input counts as failure and returns true.
                if ((filename == null) || (image == null))
                {
                    CommonImaging.Logging.Trace(CommonImaging.Logging.Type.Warning, "", "WriteImageToFile null for:" + filename);
                    return true;
                }


                if (CheckAndTryToCreateDirectory(filename) == false)
                {
                    CommonImaging.Logging.Trace(CommonImaging.Logging.Type.Error, "", "WriteImageToFile cannot create directory for:" + filename);
                    return true;
                }

                bool failed = false;
                try
                {
                    // The image is always encoded as TIFF, whatever the file's extension, because
                    // ".tif" is passed to WriteImageToStream.
                    FileSafetyUtils.CreateOrOverwrite(filename, (stream) =>
                    {
                        failed = WriteImageToStream(stream, image, ".tif", keepMetadata);
                        // Flush and Close run inside the lambda even when WriteImageToStream
                        // reported failure, so whatever bytes were written stay in the file.
                        stream.Flush();
                        stream.Close();
                        CommonImaging.Logging.Trace(CommonImaging.Logging.Type.Debug, "", "WriteImageToFile finished");

                    });
                }
                catch (Exception e)
                {
                    CommonImaging.Logging.Trace(CommonImaging.Logging.Type.Error, "WriteImageToFile", "ERROR:" + e.Message);
                    return true;
                }

                // failed was set inside the lambda; false means the encoder saved without error.
                return failed;

            }
        }

        /// <summary>
        /// Encodes an ArtImage into the stream in the format named by extension and returns false
        /// on success, true on failure. The pixel format follows ByteDepth: 1 is Gray8, 2 is
        /// Gray16, 3 is Rgb24, 4 is Gray32Float and 6 is Rgb48; any other depth keeps Gray8. Rows
        /// are read with stride Width * ByteDepth, so 1024 pixels at depth 2 gives 2048 bytes. An
        /// unknown extension returns true before anything is written.
        /// </summary>
        public static bool WriteImageToStream(System.IO.Stream stream, BraroTec.Peldarel.Imaging.Art.ArtImage image, string extension, bool keepMetadata)
        {
            try
            {
                double dpix = 96;
                double dpiy = 96;
                System.Windows.Media.PixelFormat pixelFormat = System.Windows.Media.PixelFormats.Gray8;

                switch (image.ByteDepth)
                {
                    case 1:
                        pixelFormat = System.Windows.Media.PixelFormats.Gray8;
                        break;
                    case 2:
                        pixelFormat = System.Windows.Media.PixelFormats.Gray16;
                        break;
                    case 3:
                        pixelFormat = System.Windows.Media.PixelFormats.Rgb24;
                        break;
                    case 4:
                        pixelFormat = System.Windows.Media.PixelFormats.Gray32Float;
                        break;
                    case 6:
                        pixelFormat = System.Windows.Media.PixelFormats.Rgb48;
                        break;
                }

                // BitmapSource.Create copies ByteLength bytes from the image's storage at 96 dpi,
                // with no palette.
                var bitmap = BitmapSource.Create(image.Width, image.Height, dpix, dpiy, pixelFormat, null, image.DatastorageIntPtr, image.ByteLength, image.Width * image.ByteDepth);

                BitmapEncoder enc = null;
                BitmapFrame bframe = null;

                string format = "tiff";
                bool istiff = false;
                // Matching is not case sensitive. .jpeg and .jpg both map to JPEG at quality 100,
                // and TIFF is stored uncompressed.
                switch (extension.ToLower())
                {
                    case ".gif":
                        enc = new GifBitmapEncoder();
                        format = "gif";
                        break;
                    case ".png":
                        enc = new PngBitmapEncoder();
                        format = "png";
                        break;
                    case ".tif":
                        TiffBitmapEncoder tenc = new TiffBitmapEncoder();
                        tenc.Compression = TiffCompressOption.None;
                        enc = tenc;
                        format = "tiff";
                        istiff = true;
                        break;
                    case ".jpeg":
                    case ".jpg":
                        JpegBitmapEncoder jenc = new JpegBitmapEncoder();
                        jenc.QualityLevel = 100;
                        enc = jenc;
                        format = "jpg";
                        break;
                    case ".bmp":
                        enc = new BmpBitmapEncoder();
                        // BMP holds no metadata, so it gets no metadata block.
                        format = null;
                        break;
                    case ".wdp":
                        enc = new WmpBitmapEncoder();
                        format = "wmphoto";
                        break;
                    default:
                        return true;
                }

                BitmapMetadata meta = format == null ? null : new BitmapMetadata(format);

                // Tag 34682 is written only for TIFF. If the image has no text of its own, a fixed
                // default comment is stored instead. Other formats but BMP get an empty metadata
                // block.
                if ((keepMetadata == true) && (meta != null))
                {
                    if (istiff == true)
                    {
                        if (image.textmetadata != null)
                            meta.SetQuery("/ifd/{ushort=34682}", image.textmetadata);
                        else
                            meta.SetQuery("/ifd/{ushort=34682}", "(c)ArtDesktop processing");
                    }

                    // The two null arguments are the thumbnail and the colour contexts; only the
                    // metadata block is attached to the frame.
                    bframe = BitmapFrame.Create(bitmap, null, meta, null);
                }
                else
                {
                    bframe = BitmapFrame.Create(bitmap);
                }

                enc.Frames.Add(bframe);
                enc.Save(stream);

                return false;
            }
            catch (Exception e)
            {
                // Exceptions from creating or encoding the image are logged and give true.
                CommonImaging.Logging.Trace(CommonImaging.Logging.Type.Error, "", "WriteImageToStream exception:" + e.Message);
            }

            return true;
        }

        /// <summary>
        /// Write heights to a file in comma separated values
        /// </summary>
        /// <param name="filename">filename</param>
        /// <param name="image">image</param>
        public static unsafe void WriteHeightsToFile(string filename, ArtImage image)
        {
            // Null input returns without writing or logging.
            if ((filename == null) || (image == null))
                return;

            string foldername = System.IO.Path.GetDirectoryName(filename);
            if (CheckAndTryToCreateDirectory(filename) == false)
                return;

            // Each image row becomes one text line, with values separated by ", ".
            using (System.IO.TextWriter tw = new System.IO.StreamWriter(filename))
            {
                void* ptr = (void*)image.DataPointer;

                for (int y = 0; y < image.Height; y++)
                {
                    int yIndex = y * image.Width;
                    for (int x = 0; x < image.Width; x++)
                    {
                        int Index = x + yIndex;
                        // Only 4-byte images get values, read as float at the row-major index x +
                        // y * Width; x 3, y 2 at width 10 gives index 23. For other depths only
                        // the separators are written.
                        if (image.ByteDepth == 4)
                        {
                            float v = ((float*)ptr)[Index];
                            tw.Write(v.ToString());
                        }
                        if (x < image.Width - 1)
                            tw.Write(", ");
                    }
                    tw.WriteLine("");
                }
                tw.Close();
            }
        }

        /// <summary>
        /// create a tmp file that is used for stitching.
        /// </summary>
        /// <param name="name">filename</param>
        /// <param name="xsize">file width</param>
        /// <param name="ysize">file height</param>
        /// <returns>FileStream</returns>
        public static unsafe System.IO.FileStream CreateTmpStream(string name, int xsize, int ysize)
        {
            lock (_ReadLock)
            {
                // When the directory cannot be created, null is returned and no file is opened.
                if (CheckAndTryToCreateDirectory(name) == false)
                    return null;

                // The stream is returned open; the caller disposes it.
                System.IO.FileStream stream = new System.IO.FileStream(name, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite);
                {
                    // size is the header plus one byte per pixel. The long arithmetic keeps large
                    // tiles from overflowing: 50000 by 50000 gives 2.5 billion bytes plus the
                    // header.
                    long size = CommonImaging.ArtRawFile.HeaderSize + (long)xsize * (long)ysize;
                    stream.SetLength(size);

                    CommonImaging.ArtRawHeader h = new CommonImaging.ArtRawHeader();
                    // Id1 packs 'A', 'R', 'T' and 'B' with 'A' in the lowest byte, and Id2 packs
                    // 'R', 'D', 'V' and 'C' the same way.
                    h.Id1 = ('A' << 0) + ('R' << 8) + ('T' << 16) + ('B' << 24);
                    h.Id2 = ('R' << 0) + ('D' << 8) + ('V' << 16) + ('C' << 24);
                    h.Width = xsize;
                    h.Height = ysize;
                    h.ImageFormatEnumeration = 50;

                    // The header struct is written byte by byte in memory order from position 0,
                    // the same way the .raw reader in ReadImageFromFile fills it.
                    byte* p = (byte*)&h;
                    for (int i = 0; i < CommonImaging.ArtRawFile.HeaderSize; i++) { stream.WriteByte(*p); p++; }
                    GC.KeepAlive(h);

                    // Zeros are then written right after the header: full 10000-byte blocks, then
                    // the remainder byte by byte, size bytes in all. For example, size 25000 gives
                    // two blocks and 5000 single bytes.
                    int byteCountToWrite = 10000;
                    byte[] buffer = new byte[byteCountToWrite];
                    for (int i = 0; i < byteCountToWrite; i++) buffer[i] = 0;
                    {
                        long repeatCount = size / byteCountToWrite;
                        for (long i = 0; i < repeatCount; i++)
                        {
                            stream.Write(buffer, 0, byteCountToWrite);
                        }
                    }
                    for (int i = 0; i < size % byteCountToWrite; i++)
                        stream.WriteByte(0);
                    stream.Flush();

                    return stream;
                }
            }
        }

        /// <summary>
        /// write a subimage into tmp file
        /// </summary>
        /// <param name="filestream">tmp file</param>
        /// <param name="xx">x possition</param>
        /// <param name="yy">y possiton</param>
        /// <param name="FileWidth">tmp file width</param>
        /// <param name="image">subimage</param>
        public static unsafe void WriteRawSubFile(System.IO.FileStream filestream, int xx, int yy, int FileWidth, ArtImage image)
        {
            lock (_ReadLock)
            {
                // Pixel (xx, yy) sits at HeaderSize + xx + FileWidth * yy. Example: FileWidth
                // 1000, xx 10 and yy 2 give HeaderSize + 2010.
                long startOfRaw = CommonImaging.ArtRawFile.HeaderSize + xx + (long)FileWidth * yy;

                int w = image.Width;
                byte[] ba = new byte[w];
                // The image is read as one byte per pixel. Each row of Width bytes is copied out
                // and written at its own file offset, one FileWidth further on per row.
                byte* ptr = (byte*)image.DataPointer;
                for (int i = 0; i < image.Height; i++)//for each row
                {
                    //move pointer to draw
                    long start = startOfRaw + (i * (long)FileWidth);
                    filestream.Seek(start, System.IO.SeekOrigin.Begin);
                    int p = i * w;
                    for (int j = 0; j < w; j++) ba[j] = ptr[p + j];
                    filestream.Write(ba, 0, w);
                }
                // GC.KeepAlive keeps image reachable until the copy through its raw pointer has
                // finished.
                GC.KeepAlive(image);
                filestream.Flush();
            }
        }

        /// <summary>
        /// read subfile from sperior img
        /// </summary>
        /// <param name="filestream">img file</param>
        /// <param name="rect">rectangle</param>
        /// <param name="FileWidth"> width of img</param>
        /// <returns>sub image</returns>
        public static unsafe ArtImage ReadRawSubFile(System.IO.FileStream filestream, Rectangle rect, int FileWidth)
        {
            lock (_ReadLock)
            {
                int xsize = rect.Width;
                int ysize = rect.Height;

                // This uses the same offset rule as WriteRawSubFile: row i of rect starts at
                // HeaderSize + rect.X + FileWidth * (rect.Y + i).
                long startOfRaw = CommonImaging.ArtRawFile.HeaderSize + rect.X + (long)FileWidth * rect.Y;

                ArtImage image = new ArtImage();
                // The new image has one byte per pixel, matching the raw file layout.
                image.SetSize(new Size(xsize, ysize), 1);
                byte* ptr = (byte*)image.DataPointer;

                byte[] buffer = new byte[xsize];
                for (int i = 0; i < ysize; i++)//for each row
                {
                    long start = startOfRaw + (i * (long)FileWidth);

                    //move pointer to draw
                    filestream.Seek(start, System.IO.SeekOrigin.Begin);

                    // Each file row of rect.Width bytes goes to offset i * xsize in the image, so
                    // the image rows are packed with no padding.
                    int p = i * xsize;

                    //read all data from current row
                    filestream.Read(buffer, 0, xsize);

                    //copy it to image
                    for (int j = 0; j < xsize; j++) ptr[p + j] = buffer[j];

                }
                return image;
            }
        }
    }
}
