/*
 * Rescales 8- and 16-bit gray images in place with the linear map p' = (p - m1) * s2 / s1 + m2,
 * rounded and clamped to the pixel range. This moves a measured mean and spread to target values.
 * The map itself is in ImageNormalization2Coef. The other methods only choose the four numbers:
 * from another image's histogram, from fixed targets, or from pixel statistics after clipping the
 * darkest and brightest pixels. Byte depths other than 1 and 2 leave pixels unchanged in every
 * method.
 */
using BraroTec.Peldarel.Imaging.Art;
using System;
using BraroTec.Peldarel.CommonImaging;
using BraroTec.Peldarel.Imaging.ImageProcessing.InterfaceImplementation;

namespace BraroTec.Peldarel.Imaging.ImageProcessing.Cpu
{
  public static class ImageNormalization
  {
    /// <summary>
    /// Matches imSource's mean and spread to imRef's, using each histogram's Mean and Sigma2. Only
    /// imSource's pixels are rewritten.
    /// </summary>
    unsafe public static void AdjsutImageDynamics(ArtImage imSource, ArtImage imRef)
    {
      float mean1 = 0;
      float dynamic1 = 0;
      float mean2 = 0;
      float dynamic2 = 0;
      IPLibrary ipl = new IPLClass();
      HistogramDescriptor histo = ipl.Statistics.Histogram(imSource, null);
      switch (imSource.ByteDepth)
      {
        case 1:
          dynamic1 = histo.Sigma2;
          mean1 = histo.Mean;
          break;
        case 2:
          dynamic1 = histo.Sigma2 * 255f + 128f;
          mean1 = histo.Mean * 255f + 128f;
          break;
      }
      histo = ipl.Statistics.Histogram(imRef, null);
      // The reference statistics are converted according to imSource's byte depth, not imRef's.
      switch (imSource.ByteDepth)
      {
        case 1:
          dynamic2 = histo.Sigma2;
          mean2 = histo.Mean;
          break;
        case 2:
          dynamic2 = histo.Sigma2 * 255f + 128f;
          mean2 = histo.Mean * 255f + 128f;
          break;
      }
      int end = imSource.PixelLength;
      switch (imSource.ByteDepth)
      {
        case 1:
          {
            byte* buffer2 = imSource.DataBytePointer;
            for (int i = 0; i < end; i++)
            {
              // Example: mean1 100, dynamic1 20, mean2 128 and dynamic2 40 give a gain of 2. Pixel
              // 110 becomes (110 - 100) * 2 + 128 = 148, and pixel 10 becomes -52, which is
              // clamped to 0.
              buffer2[i] = (byte)Math.Max(0, Math.Min(255, Math.Round(buffer2[i] * (dynamic2 / dynamic1) - mean1 * (dynamic2 / dynamic1) + mean2)));
            }
            break;
          }
        case 2:
          {
            // cast once to avoid inner cast
            ushort* buffer2 = imSource.DataUshortPointer;
            for (int i = 0; i < end; i++)
            {
              buffer2[i] = (ushort)Math.Max(0, Math.Min(65535, Math.Round(buffer2[i] * (dynamic2 / dynamic1) - mean1 * (dynamic2 / dynamic1) + mean2)));
            }
            break;
          }
      }
      GC.KeepAlive(imSource);
    }

    /// <summary>
    /// Applies the shared linear map over PixelLength elements: pixels at mean1 land on mean2, and
    /// a spread of stddev1 becomes stddev2. Math.Round rounds halves to the nearest even value
    /// before clamping.
    /// </summary>
    unsafe public static void ImageNormalization2Coef(ArtImage image, float mean1, float stddev1, float mean2, float stddev2)
    {
      int end = image.PixelLength;

      switch (image.ByteDepth)
      {
        case 1:
          {
            byte* buffer2 = image.DataBytePointer;
            for (int i = 0; i < end; i++)
            {
              buffer2[i] = (byte)Math.Max(0, Math.Min(255, Math.Round(buffer2[i] * (stddev2 / stddev1) - mean1 * (stddev2 / stddev1) + mean2)));
            }
            break;
          }
        case 2:
          {
            // cast once to avoid inner cast
            ushort* buffer2 = image.DataUshortPointer;
            for (int i = 0; i < end; i++)
            {
              buffer2[i] = (ushort)Math.Max(0, Math.Min(65535, Math.Round(buffer2[i] * (stddev2 / stddev1) - mean1 * (stddev2 / stddev1) + mean2)));
            }
            break;
          }
      }

      GC.KeepAlive(image);
    }

    /// <summary>
    /// Measures the image's own histogram Mean and Sigma2 and maps them onto the requested mean and
    /// stddev.
    /// </summary>
    public static void ImageNormalization1Coef(ArtImage image, float mean, float stddev)
    {
      float currentMean = 0;
      float currentStddev = 0;
      IPLibrary ipl = new IPLClass();
      HistogramDescriptor histo = ipl.Statistics.Histogram(image, null);
      switch (image.ByteDepth)
      {
        case 1:
          currentStddev = histo.Sigma2;
          currentMean = histo.Mean;
          break;
        case 2:
          currentStddev = histo.Sigma2 * 255f + 128f;
          currentMean = histo.Mean * 255f + 128f;
          break;
      }
      ImageNormalization2Coef(image, currentMean, currentStddev, mean, stddev);
    }

    /// <summary>
    /// Targets a mean at half of full range and a spread at 0.15 of it: 127.5 and 38.25 for 8-bit,
    /// 32767.5 and 9830.25 for 16-bit.
    /// </summary>
    public static void DynamicNormalization(ArtImage image)
    {
      float mean = 0;
      float sigma = 0;
      IPLibrary ipl = new IPLClass();
      HistogramDescriptor histo = ipl.Statistics.Histogram(image, null);
      switch (image.ByteDepth)
      {
        case 1:
          sigma = 0.15f * 255f;
          mean = 0.5f * 255f;
          break;
        case 2:
          sigma = 0.15f * 65535f;
          mean = 0.5f * 65535f;
          break;
      }
      ImageNormalization1Coef(image, mean, sigma);
    }

    /// <summary>
    /// Measures mean and spread only over pixels left after dropping about clippingPercentage
    /// percent of the darkest and of the brightest pixels. It then maps them to mean 32767.5 and
    /// spread 0.15 * 65535.
    /// </summary>
    unsafe private static void DynamicNormalizationClip_uShort(ArtImage image, float clippingPercentage)
    {
      float minRange = 0;
      float maxRange = 65535;
      float maxValue = 65535;
      int[] histogram = new int[256];
      for (int i = 0; i < 256; i++) histogram[i] = 0;
      ushort* ptr = image.DataUshortPointer;
      int count = image.Height * image.Width;
      for (int i = 0; i < count; i++)
      {
        // Bins 16-bit values into 256 buckets: 0 goes to bin 0, 32768 to bin 127 and 65535 to bin
        // 255. Min keeps the index at most 255.
        int index = (int)Math.Floor(255f * (*ptr++ - minRange) / maxValue);
        index = Math.Min(255, index);
        histogram[index]++;
      }

      int total = 0;
      for (int i = 0; i < 256; i++)
        total += histogram[i];

      // lower range
      // drop clippingPercentage % of the histogram
      int numberOfPixelToDrop = (int)(clippingPercentage * total * 0.01f);
      // The lower bound is the start of the first bin where the running count from the bottom
      // reaches the drop count. With 1% of 1,000,000 pixels, 10000 must be reached; if bins 0 to 2
      // hold 4000 each, the search stops at i = 2 and minRange becomes 2 * 65535 / 256, about 512.
      // A clippingPercentage of 0 stops at i = 0.
      total = 0;
      for (int i = 0; i < 256; i++)
      {
        total += histogram[i];
        if (total >= numberOfPixelToDrop)
        {
          minRange += i * maxValue / 256f;
          break;
        }
      }

      // upper range
      // drop clippingPercentage % of the histogram
      total = 0;
      // Mirror search from the top bin: maxRange drops by i bin widths, so i = 0 keeps 65535.
      for (int i = 0; i < 256; i++)
      {
        total += histogram[255 - i];
        if (total >= numberOfPixelToDrop)
        {
          maxRange -= i * maxValue / 256f;
          break;
        }
      }

      // count2 is the number of pixels within [minRange, maxRange]. The mean loop divides each
      // in-range pixel by it as it adds.
      int count2 = 0;
      ptr = image.DataUshortPointer;
      for (int i = 0; i < count; i++)
      {
        ushort pixel = *ptr++;
        if (pixel >= minRange && pixel <= maxRange)
          count2++;
      }

      // compute mean
      double mean = 0;
      ptr = image.DataUshortPointer;
      for (int i = 0; i < count; i++)
      {
        ushort pixel = *ptr++;
        if (pixel >= minRange && pixel <= maxRange)
          mean += (double)pixel / count2;
      }

      // The spread is the mean absolute deviation of in-range pixels from that mean; for example,
      // in-range values 10 and 30 give mean 20 and spread 10.
      double standardDeviation = 0;
      ptr = image.DataUshortPointer;
      for (int i = 0; i < count; i++)
      {
        ushort pixel = *ptr++;
        if (pixel >= minRange && pixel <= maxRange)
          standardDeviation += Math.Abs(mean - pixel) / count2;
      }

      float endMean = 32767.5f;
      float endStandardDeviation = 0.15f * 65535f;
      ImageNormalization2Coef(image,
                              (float)mean,
                              (float)standardDeviation,
                              endMean,
                              endStandardDeviation);
    }

    /// <summary>
    /// Byte version of the clipped normalization, with the same steps over 0..255, targeting mean
    /// 128 and spread 38.4.
    /// </summary>
    unsafe private static void DynamicNormalizationClip_byte(ArtImage image, float clippingPercentage)
    {
      float minRange = 0;
      float maxRange = 255;
      float maxValue = 255;
      int[] histogram = new int[256];
      for (int i = 0; i < 256; i++) histogram[i] = 0;
      byte* ptr = image.DataBytePointer;
      int count = image.Height * image.Width;
      for (int i = 0; i < count; i++)
      {
        // With maxValue 255, each byte value falls in its own bin, so the bounds move in steps of
        // 255/256 of a level.
        int index = (int)Math.Floor(255f * (*ptr++ - minRange) / maxValue);
        index = Math.Min(255, index);
        histogram[index]++;
      }

      int total = 0;
      for (int i = 0; i < 256; i++)
        total += histogram[i];

      // lower range
      // drop clippingPercentage % of the histogram
      int numberOfPixelToDrop = (int)(clippingPercentage * total * 0.01f);
      total = 0;
      for (int i = 0; i < 256; i++)
      {
        total += histogram[i];
        if (total >= numberOfPixelToDrop)
        {
          minRange += i * maxValue / 256f;
          break;
        }
      }

      // upper range
      // drop clippingPercentage % of the histogram
      total = 0;
      for (int i = 0; i < 256; i++)
      {
        total += histogram[255 - i];
        if (total >= numberOfPixelToDrop)
        {
          maxRange -= i * maxValue / 256f;
          break;
        }
      }

      int count2 = 0;
      ptr = image.DataBytePointer;
      for (int i = 0; i < count; i++)
      {
        ushort pixel = *ptr++;
        if (pixel >= minRange && pixel <= maxRange)
          count2++;
      }

      // compute mean
      double mean = 0;
      ptr = image.DataBytePointer;
      for (int i = 0; i < count; i++)
      {
        ushort pixel = *ptr++;
        if (pixel >= minRange && pixel <= maxRange)
          mean += (double)pixel / count2;
      }

      double standardDeviation = 0;
      ptr = image.DataBytePointer;
      for (int i = 0; i < count; i++)
      {
        ushort pixel = *ptr++;
        if (pixel >= minRange && pixel <= maxRange)
          standardDeviation += Math.Abs(mean - pixel) / count2;
      }

      float endMean = 128f;
      float endStandardDeviation = 38.4f;
      ImageNormalization2Coef(image,
                              (float)mean,
                              (float)standardDeviation,
                              endMean,
                              endStandardDeviation);
    }

    /// <summary>
    /// Dispatches by byte depth to the 8-bit or 16-bit clipped normalization.
    /// </summary>
    unsafe public static void DynamicNormalizationClip(ArtImage image, float clippingPercentage)
    {
      switch (image.ByteDepth)
      {
        case 1:
          DynamicNormalizationClip_byte(image, clippingPercentage);
          break;
        case 2:
          DynamicNormalizationClip_uShort(image, clippingPercentage);
          break;
      }
    }
  }
}
