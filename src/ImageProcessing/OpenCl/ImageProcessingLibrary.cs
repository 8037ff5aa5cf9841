using System;
using System.Linq;
using BraroTec.Peldarel.Imaging.Art;
using BraroTec.PeldarelCpp.OpenCl;

namespace BraroTec.Peldarel.Imaging.ImageProcessing.OpenCl
{
   /*
    * OpenCL data transfer
    * 
    * ART BCL		Disposition
    * ------------------------------------------
    * Host main memory -> 
    *           GetDataResizableToX/Allocate()	Allocation of BCL memory
    *           GetMemoryHandle()						Locking bcl main memory (zero copy, no lifetime control)
    *           NEW MEMORY MODE:						COpenClMemAlloc (lifetime, own memory)
    *           NEW MEMORY MODE:						COpenClMemBind (lifetime, own memory)
    *           
    * PRO:
    * 1. No copy to host local memory (read/write)
    * CON:	
    * 1. Memory is locked denying bcl memory control (fragmentation).
    * 2. Slow speed since calculation on gpu is read/write from host memory
    * Solution:
    * 1. Pin memory using 'NEW MEMORY MODE'
    * 
    * HOST SIDE MEMORY -> OPENCL COPY MEMORY
    * GetDataResizableToX/Allocate()	Allocation of BCL memory, called but ignored
    * GetMemoryHandle()						Locking bcl main memory (zero copy, no lifetime control)
    * PRO:
    * 1. Easy 'method' switching / debugging
    * CON:
    * 1. Copy to host local memory (read/write)
    * 
    * PINNED HOST SIDE -> OPENCL COPY MEMORY
    * NEW MEMORY MODE							CreateHostLocalMemory
    * GetMemoryHandle()						Locking bcl main memory (zero copy, no lifetime control)
    * 
    * GPU Side
    * NEW MEMORY MODE							CreateLocalDeviceMemory
    */

   public class ImageProcessingLibrary
   {
      #region constructor
      public ImageProcessingLibrary()
      {
      }
      #endregion constructor

      /// <summary>
      /// Sets up the OpenCL object before compiling the three filter groups; returns false when
      /// the setup or a compile throws, so IPLclass.Initialize reports the failure.
      /// </summary>
      public bool Initialize()
      {
         try
         {
            COpenClObject.Initialize();
            COpenClFilterSimple.Compile();
            COpenClFilterNoise.Compile();
            COpenClFilterDeconvolution.Compile();
            return true;
         }
         catch (Exception) { return false; }
      }

      /// <summary>
      /// Releases in the reverse order of Initialize, the shared OpenCL object last; errors are
      /// swallowed.
      /// </summary>
      public void Uninitialize()
      {
         try
         {
            COpenClFilterDeconvolution.Release();
            COpenClFilterNoise.Release();
            COpenClFilterSimple.Release();
            COpenClObject.Release();
         }
         catch (Exception) { }
      }

      /// <summary>
      /// Computes a histogram of an image
      /// </summary>
      /// <param name="src">Input image</param>
      /// <param name="histogram">histogram[channels,bins]</param>
      public void Histogram(ArtImage src, Int32[,] histogram)
      {
         // not implemented
      }

      /// <summary>
      /// Applies a lookup table to an image.
      /// </summary>
      /// <param name="src">Input image</param>
      /// <param name="dst">Output image</param>
      /// <param name="lutMem">Lookup table</param>
      public void LUT(ArtImage src, ArtImage dst, Byte[] lutMem)
      {
         unsafe
         {
            // Pins the managed table so the native call gets a stable pointer while the GPU reads
            // it.
            fixed (void* lut = lutMem)
            {
               // Both images must use OpenCL storage; any other storage gives null here and the
               // MemObject access throws.
               ArtDataStorageOpenClMemory srcData = src.Storage as ArtDataStorageOpenClMemory;
               ArtDataStorageOpenClMemory dstData = dst.Storage as ArtDataStorageOpenClMemory;
               COpenClFilterSimple.Lut(srcData.MemObject, dstData.MemObject, lut, src.Width, src.Height, src.ByteDepth);
               // Keep alive (safe handler free)
               System.GC.KeepAlive(lutMem);
            }
         }
      }
      /// <summary>
      /// Gauss filter for image with optional sharpening
      /// </summary>
      /// <param name="src"></param>
      /// <param name="dst"></param>
      /// <param name="sigma"></param>
      public void Gauss(ArtImage src, ArtImage dst, float sigma, int order, ArtImage tmp)
      {
         ArtDataStorageOpenClMemory srcData = src.Storage as ArtDataStorageOpenClMemory;
         ArtDataStorageOpenClMemory dstData = dst.Storage as ArtDataStorageOpenClMemory;
         // Without tmp the simple kernel runs; with tmp GaussEx gets it as an intermediate buffer.
         if (tmp == null)
         {
            COpenClFilterSimple.Gauss(srcData.MemObject, dstData.MemObject, sigma, order, src.Width, src.Height, src.ByteDepth);
         }
         else
         {
            ArtDataStorageOpenClMemory tmpData = tmp.Storage as ArtDataStorageOpenClMemory;
            COpenClFilterSimple.GaussEx(srcData.MemObject, dstData.MemObject, tmpData.MemObject, sigma, order, src.Width, src.Height, src.ByteDepth);
         }
      }

      /// <summary>
      /// Unsharp mask filter for image
      /// </summary>
      /// <param name="src"></param>
      /// <param name="dst"></param>
      /// <param name="sigma"></param>
      public void Usm(ArtImage src, ArtImage dst, float strength, float sigma, ArtImage tmp)
      {
         ArtDataStorageOpenClMemory srcData = src.Storage as ArtDataStorageOpenClMemory;
         ArtDataStorageOpenClMemory dstData = dst.Storage as ArtDataStorageOpenClMemory;
         // Both branches make the same call, so tmp has no effect.
         if (tmp == null)
         {
         COpenClFilterSimple.Usm(srcData.MemObject, dstData.MemObject, strength, sigma, src.Width, src.Height, src.ByteDepth);
         }
         else
         {
            COpenClFilterSimple.Usm(srcData.MemObject, dstData.MemObject, strength, sigma, src.Width, src.Height, src.ByteDepth);
         }
      }

      /// <summary>
      /// Direct deconvolution
      /// </summary>
      /// <param name="src"></param>
      /// <param name="dst"></param>
      /// <param name="kernel"></param>
      public void DirectDeconvolution(ArtImage src, ArtImage dst, ArtImage kernel, float visibility)
      {
         unsafe
         {
            // Source and destination are both OpenCL Buffers/Memories
            ArtDataStorageOpenClMemory srcData = src.Storage as ArtDataStorageOpenClMemory;
            ArtDataStorageOpenClMemory dstData = dst.Storage as ArtDataStorageOpenClMemory;

            // Kernel is host based - and a BCL image
            // The kernel image data is read as 32-bit floats, so it must hold float pixels.
            float* psf = (float*)kernel.DataPointer;

            COpenClFilterDeconvolution.Direct(srcData.MemObject, dstData.MemObject, psf, visibility, src.Width, src.Height, src.ByteDepth);

            // Keep alive (safe handler free)
            System.GC.KeepAlive(kernel);
         }
      }

      public void Bilateral(ArtImage src, ArtImage dst, float Strength, int KernelSize, float SigmaBrigthness, float WeightCountThreshold, float WeightThreshold)
      {
         // Source and destination are both OpenCL Buffers/Memories
         ArtDataStorageOpenClMemory srcData = src.Storage as ArtDataStorageOpenClMemory;
         ArtDataStorageOpenClMemory dstData = dst.Storage as ArtDataStorageOpenClMemory;

         // src fixes width, height and byte depth, so dst has to match src.
         COpenClFilterNoise.Bilateral(srcData.MemObject, dstData.MemObject, Strength, KernelSize, SigmaBrigthness, WeightCountThreshold, WeightThreshold, src.Width, src.Height, src.ByteDepth);
      }
   }
}
