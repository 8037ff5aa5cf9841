/*
 * Acts as a facade over several image-processing backends. The constructor builds the feature
 * groups (basic, advanced, noising and so on), each handed this object, and also builds the CPU,
 * CUDA and OpenCL backends. The GetIPL overloads then pick a backend from an image's storage type
 * or from a requested hardware kind. Feature groups such as NoisingIPLclass call back through
 * GetIPL, so each operation runs on the backend that matches where the image's data lives. Static
 * helpers describe pixel layouts, start and stop the GPU runtimes, allocate and release storage,
 * and copy or place image data, dispatching on storage type and doing nothing or asserting for
 * pairs they do not handle.
 */
using System;
using System.Drawing;
using BraroTec.Peldarel.CommonImaging;
using BraroTec.Peldarel.Imaging.Art;
using BraroTec.Peldarel.Imaging.ImageProcessing.Cpu;

namespace BraroTec.Peldarel.Imaging.ImageProcessing.InterfaceImplementation
{
    public class IPLClass : IPLibrary
    {
        /// <summary>
        /// Feature groups exposed through the Basic, Advanced, Noising, Sharpening, Statistics,
        /// ImageQuality and FFT properties; each is built with a reference back to this facade so
        /// its methods can reach GetIPL.
        /// </summary>
        private BasicIPLclass _BasicIPLclass = null;
        private AdvancedIPLclass _AdvancedIPLclass = null;
        private NoisingIPLclass _NoisingIPLclass = null;
        private SharpeningIPLclass _SharpeningIPLclass = null;
        private StatisticsIPLclass _StatisticsIPLclass = null;
        private ImageQualityIPLclass _ImageQualityIPLclass = null;
        private FftIPLclass _FftIPLclass = null;
        /// <summary>
        /// Per-storage backends returned by the GetIPL overloads; each is also constructed with
        /// this facade.
        /// </summary>
        private BraroTec.Peldarel.Imaging.ImageProcessing.Cpu.IPLclass _ipCPU = null;
        private Cuda.IPLclass _ipCUDA = null;
        private OpenCl.IPLclass _ipOpenClLib = null;

        public IPLClass()
        {
            // The seven feature groups share one try block, so an exception from any constructor
            // leaves that group and every later group in the block null, and the matching property
            // then returns null; the error is only logged.
            try
            {
                _BasicIPLclass = new BasicIPLclass(this);
                _AdvancedIPLclass = new AdvancedIPLclass(this);
                _NoisingIPLclass = new NoisingIPLclass(this);
                _SharpeningIPLclass = new SharpeningIPLclass(this);
                _StatisticsIPLclass = new StatisticsIPLclass(this);
                _ImageQualityIPLclass = new ImageQualityIPLclass(this);
                _FftIPLclass = new FftIPLclass(this);
            }
            catch (Exception e)
            {
                Peldarel.CommonImaging.Logging.Trace(Logging.Type.Error, "IPL", "Error:" + e.Message);
            }

            // Each backend has its own try block, so a failing CUDA or OpenCL backend does not
            // stop the others from being built; the failed field stays null and GetIPL returns
            // null for that storage or hardware.
            try
            {
                _ipCPU = new BraroTec.Peldarel.Imaging.ImageProcessing.Cpu.IPLclass(this);
            }
            catch (Exception e)
            {
                Peldarel.CommonImaging.Logging.Trace(Logging.Type.Error, "IPL CPU", "Error:" + e.Message);
            }
            try
            {
                _ipCUDA = new Cuda.IPLclass(this);
            }
            catch (Exception e)
            {
                Peldarel.CommonImaging.Logging.Trace(Logging.Type.Error, "IPL CUDA", "Error:" + e.Message);
            }
            try
            {
                _ipOpenClLib = new OpenCl.IPLclass(this);
            }
            catch (Exception e)
            {
                Peldarel.CommonImaging.Logging.Trace(Logging.Type.Error, "IPL OPENCL", "Error:" + e.Message);
            }
        }


        /// <summary>
        /// Chooses the backend from the image's storage type: CUDA and OpenCl storage get their GPU
        /// backends, while Memory, SharedMemory and any other value fall through to the CPU
        /// backend.
        /// </summary>
        public IPLibrary GetIPL(ArtImage img)
        {
            switch (img.Storage.storageType)
            {
                case DataStorage.CUDA:
                    return _ipCUDA;
                case DataStorage.OpenCl:
                    return _ipOpenClLib;
                case DataStorage.Memory:
                case DataStorage.SharedMemory:
                default:
                    return _ipCPU;
            }
        }

        /// <summary>
        /// Same mapping as the image overload, taking the storage type directly.
        /// </summary>
        public IPLibrary GetIPL(DataStorage storage)
        {
            switch (storage)
            {
                case DataStorage.CUDA:
                    return _ipCUDA;
                case DataStorage.OpenCl:
                    return _ipOpenClLib;
                case DataStorage.Memory:
                case DataStorage.SharedMemory:
                default:
                    return _ipCPU;
            }
        }

        /// <summary>
        /// Maps a requested hardware kind; any value other than CUDA or OpenCl yields the CPU
        /// backend.
        /// </summary>
        public  IPLibrary GetIPL(ProcessingHardware hardware)
        {
            switch (hardware)
            {
                case ProcessingHardware.CUDA:
                    return _ipCUDA;
                case ProcessingHardware.OpenCl:
                    return _ipOpenClLib;
                default:
                    return _ipCPU;
            }
        }

        public BasicIPL Basic
        {
            get { return _BasicIPLclass; }
        }

        public AdvancedIPL Advanced
        {
            get { return _AdvancedIPLclass; }
        }

        public NoisingIPL Noising
        {
            get { return _NoisingIPLclass; }
        }

        public SharpeningIPL Sharpening
        {
            get { return _SharpeningIPLclass; }
        }

        public StatisticsIPL Statistics
        {
            get { return _StatisticsIPLclass; }
        }

        public ImageQualityIPL ImageQuality
        {
            get { return _ImageQualityIPLclass; }
        }

        public FftIPL FFT
        {
            get { return _FftIPLclass;}
        }


        /// <summary>
        /// Builds a layout description for a single 2-D image; depth is fixed at 1 and the element
        /// type is chosen only from the byte pitch.
        /// </summary>
        static public ProcessDescriptor MakeProcessDescriptor(ArtImage src)
        {
            ProcessDescriptor proc = new ProcessDescriptor();
            proc.width = src.Width;
            proc.height = src.Height;
            proc.depth = 1;
            // variableByteSize keeps the raw pitch even when the switch below falls to its default
            // case, so a pitch of 5 gives Byte type with variableByteSize 5.
            proc.variableByteSize = src.BytePitch;

            switch(src.BytePitch)
            {
                case 1:
                    proc.type = VariableType.Byte;
                    proc.minValue = 0;
                    proc.maxValue = 255;
                    proc.variablePitch = 1;
                    // 1/1 is integer division and yields 1, the same value as the RGB24 case.
                    proc.scaleToByte = 1/1;
                    break;

                case 2:
                    proc.type = VariableType.UInt16;
                    proc.minValue = 0;
                    proc.maxValue = 65535;
                    proc.variablePitch = 1;
                    proc.scaleToByte = 255;
                    break;

                // Pitch 3 is read as three channels of one byte each, hence variablePitch 3 with
                // the same 0 to 255 range as pitch 1.
                case 3:
                    proc.type = VariableType.RGB24;
                    proc.minValue = 0;
                    proc.maxValue = 255;
                    proc.variablePitch = 3;
                    proc.scaleToByte = 1;
                    break;

                case 4:
                    proc.type = VariableType.Float;
                    proc.minValue = 0;
                    proc.maxValue = 1.0f;
                    proc.variablePitch = 1;
                    proc.scaleToByte = 1/255.0f;
                    break;
                
                // Pitch 6 splits into 3 channels of 2 bytes each (6 / 3), so the range matches
                // UInt16 at 0 to 65535.
                case 6:
                    proc.type = VariableType.RGB48;
                    proc.minValue = 0;
                    proc.maxValue = 65535;
                    proc.variablePitch = 3;
                    proc.scaleToByte = 255;
                    break;

                // Pitch 8 is treated as two components (variablePitch 2) of 4 bytes each, with the
                // same 0 to 1 range as Float.
                case 8:
                    proc.type = VariableType.Complex;
                    proc.minValue = 0;
                    proc.maxValue = 1.0f;
                    proc.variablePitch = 2;
                    proc.scaleToByte = 1/255.0f;
                    break;

                // Any pitch not listed above is described as single-channel Byte.
                default:
                    proc.type = VariableType.Byte;
                    proc.minValue = 0;
                    proc.maxValue = 255;
                    proc.variablePitch = 1;
                    proc.scaleToByte = 1/1;
                    break;
            }
            return proc;
        }


        /// <summary>
        /// Volume version of the same mapping; width, height and depth come from the volume size,
        /// and the byte-pitch switch is identical to the image overload, so a change to one needs
        /// the same change in the other.
        /// </summary>
        static public ProcessDescriptor MakeProcessDescriptor(ArtVolume src)
        {
            ProcessDescriptor proc = new ProcessDescriptor();
            proc.width = src.size.Width;
            proc.height = src.size.Height;
            proc.depth = src.size.Depth;     
            proc.variableByteSize = src.BytePitch;

            switch(src.BytePitch)
            {
                case 1:
                    proc.type = VariableType.Byte;
                    proc.minValue = 0;
                    proc.maxValue = 255;
                    proc.variablePitch = 1;
                    proc.scaleToByte = 1 / 1;
                    break;
                    
                case 2:
                    proc.type = VariableType.UInt16;
                    proc.minValue = 0;
                    proc.maxValue = 65535;
                    proc.variablePitch = 1;
                    proc.scaleToByte = 255;
                    break;

                case 3:
                    proc.type = VariableType.RGB24;
                    proc.minValue = 0;
                    proc.maxValue = 255;
                    proc.variablePitch = 3;
                    proc.scaleToByte = 1;
                    break;

                case 4:
                    proc.type = VariableType.Float;
                    proc.minValue = 0;
                    proc.maxValue = 1.0f;
                    proc.variablePitch = 1;
                    proc.scaleToByte = 1 / 255.0f;
                    break;

                case 6:
                    proc.type = VariableType.RGB48;
                    proc.minValue = 0;
                    proc.maxValue = 65535;
                    proc.variablePitch = 3;
                    proc.scaleToByte = 255;
                    break;

                case 8:
                    proc.type = VariableType.Complex;
                    proc.minValue = 0;
                    proc.maxValue = 1.0f;
                    proc.variablePitch = 2;
                    proc.scaleToByte = 1 / 255.0f;
                    break;

                default:
                    proc.type = VariableType.Byte;
                    proc.minValue = 0;
                    proc.maxValue = 255;
                    proc.variablePitch = 1;
                    proc.scaleToByte = 1 / 1;
                    break;
            }

            return proc;
        }

		/// <summary>
		/// Starts each enabled GPU runtime. Both checks run even when the first fails, and the
		/// result is true only if every enabled runtime started; with both flags false nothing
		/// happens and true is returned.
		/// </summary>
		static public Boolean Initialize( bool isCudaEnabled, bool isOpenClEnabled)
		{
		    var result = true;
            if(isCudaEnabled && !Initialize(DataStorage.CUDA))
		    {
                result = false;
		    }

            if(isOpenClEnabled && !Initialize(DataStorage.OpenCl))
            {
                result = false;
            }

            return result;
		}

		/// <summary>
		/// Shuts down enabled runtimes with the same rules as Initialize: both are attempted, and
		/// any single failure makes the result false.
		/// </summary>
		static public Boolean Uninitialize(bool isCudaEnabled, bool isOpenClEnabled)
		{
			var result = true;
            if(isCudaEnabled && !Uninitialize(DataStorage.CUDA))
			{
                result = false;
			}

            if (isOpenClEnabled && !Uninitialize(DataStorage.OpenCl))
            {
                result = false;
            }
		
            return result;
		}

	    /// <summary>
	    /// Only CUDA and OpenCl have a runtime to start; Memory, SharedMemory and any other value
	    /// return true without doing anything.
	    /// </summary>
	    static public Boolean Initialize(DataStorage storage)
	    {
		    switch(storage)
		    {
			    case DataStorage.CUDA:
				    return Cuda.IPLclass.Initialize();
			    case DataStorage.OpenCl:
				    return OpenCl.IPLclass.Initialize();
		    }
		    return true;
	    }
		/// <summary>
		/// Mirrors Initialize: only the two GPU runtimes are shut down, and any other storage type
		/// reports success.
		/// </summary>
		static public Boolean Uninitialize(DataStorage storage)
		{
			switch(storage)
			{
				case DataStorage.CUDA:
					return	Cuda.IPLclass.Uninitialize();
				case DataStorage.OpenCl:
					return	OpenCl.IPLclass.Uninitialize();
			}
			return true;
		}
        /// <summary>
        /// Only CUDA storage is allocated by a backend; Memory and every other type, OpenCl
        /// included, return Success without allocating anything here.
        /// </summary>
        static public ReturnConsts Allocate(ArtDataStorage storage, Int64 bytesize)
        {
            switch(storage.storageType)
            {
                case DataStorage.CUDA:
                    return Cuda.IPLclass.Allocate(storage, bytesize);
                case DataStorage.Memory:
                    return ReturnConsts.Success;
            }
            return ReturnConsts.Success;
        }

        /// <summary>
        /// Only CUDA storage is released; every other storage type is left untouched.
        /// </summary>
        static public void Release(ArtDataStorage storage)
        {
            switch (storage.storageType)
            {
                case DataStorage.CUDA:
                    Cuda.IPLclass.Release(storage);
                    break;
                case DataStorage.Memory:
                    break;
            }
        }

        /// <summary>
        /// Cuts rect out of sourceImage on the CPU into destination; for any storage other than
        /// Memory, SharedMemory included, the result is null and nothing is copied.
        /// </summary>
        static public ArtImage SubImage(Rectangle rect, ArtImage sourceImage, ArtImage destination)
        {
            switch (sourceImage.Storage.storageType)
            {
                case DataStorage.Memory:
                    return Cpu.IPLclass.SubImage(rect, sourceImage, destination);
                case DataStorage.OpenCl:
                default:
                    return null;
            }
        }

        /// <summary>
        /// Pastes sourceImage into destImage at point; only Memory-backed sources are handled, and
        /// every other storage type returns with no change.
        /// </summary>
        static public void BurnImage(Point point, ArtImage sourceImage, ArtImage destImage)
        {
            switch (sourceImage.Storage.storageType)
            {
                case DataStorage.Memory:
                    Cpu.IPLclass.BurnImage(point, sourceImage, destImage);
                    break;
                case DataStorage.SharedMemory:
                case DataStorage.CUDA:
                case DataStorage.OpenCl:
                default:
                    break;
            }
        }

        /// <summary>
        /// As the overload above, but only the srcRectangle part of the source is pasted.
        /// </summary>
        static public void BurnImage(Point point, Rectangle srcRectangle, ArtImage sourceImage, ArtImage destImage)
        {
            switch (sourceImage.Storage.storageType)
            {
                case DataStorage.Memory:
                    Cpu.IPLclass.BurnImage(point, srcRectangle, sourceImage, destImage);
                    break;
                case DataStorage.SharedMemory:
                case DataStorage.CUDA:
                case DataStorage.OpenCl:
                default:
                    break;
            }
        }

        /// <summary>
        /// Dispatches on the source storage and then on the destination storage. Memory and CUDA
        /// sources are handled, a source of any other type does nothing, and within each source a
        /// SharedMemory destination also does nothing.
        /// </summary>
        static public void Copy(ArtData src, ArtData dst)
        {
            switch (src.Storage.storageType)
            {
                case DataStorage.Memory:
                    switch (dst.Storage.storageType)
                    {
                        case DataStorage.CUDA:
                            Cuda.IPLclass.CopyDataFromMem2Cuda(src, dst);
                            break;
                        case DataStorage.Memory:
                            Cpu.IPLclass.CopyDataFromMem2Mem(src, dst);
                            break;
                        case DataStorage.OpenCl:
                            // Trace.Assert with false raises an assertion failure carrying this
                            // message, and no data is copied.
                            System.Diagnostics.Trace.Assert(false, "OpenCl Copy() not supported");
                            break;
                    }
                    break;
                case DataStorage.CUDA:
                    switch (dst.Storage.storageType)
                    {
                        case DataStorage.CUDA:
                            Cuda.IPLclass.CopyDataFromCuda2Cuda(src, dst);
                            break;
                        case DataStorage.Memory:
                            Cuda.IPLclass.CopyDataFromCuda2Mem(src, dst);
                            break;
                        case DataStorage.OpenCl:
                            System.Diagnostics.Trace.Assert(false, "OpenCl Copy() not supported");
                            break;
                    }
                    break;
            }
        }

        /// <summary>
        /// Volume overload with the same routing as Copy(ArtData), except that unsupported pairs go
        /// through Logging.Assert and an OpenCl source is reported as well.
        /// </summary>
        static public void Copy(ArtVolume src, ArtVolume dst)
        {
            switch (src.Storage.storageType)
            {
                case DataStorage.Memory:
                    switch (dst.Storage.storageType)
                    {
                        case DataStorage.CUDA:
                            Cuda.IPLclass.CopyDataFromMem2Cuda(src, dst);
                            break;
                        case DataStorage.Memory:
                            Cpu.IPLclass.CopyDataFromMem2Mem(src, dst);
                            break;
                        case DataStorage.OpenCl:
                            Logging.Assert("Mem->OpenCl Copy() not supported");
                            break;
                    }
                    break;
                case DataStorage.CUDA:
                    switch (dst.Storage.storageType)
                    {
                        case DataStorage.CUDA:
                            Cuda.IPLclass.CopyDataFromCuda2Cuda(src, dst);
                            break;
                        case DataStorage.Memory:
                            Cuda.IPLclass.CopyDataFromCuda2Mem(src, dst);
                            break;
                        case DataStorage.OpenCl:
                            Logging.Assert("Cuda->OpenCl Copy() not supported");
                            break;
                    }
                    break;
                case DataStorage.OpenCl:
                    Logging.Assert("From OpenCl Copy() not supported");
                    break;
            }
        }

        /// <summary>
        /// Writes a 2-D image into a volume at slice index. Only a Memory image going into a Memory
        /// volume is copied, GPU pairs are reported through Logging.Assert, and SharedMemory on
        /// either side is skipped without any report.
        /// </summary>
        static public void WriteImageAtIndex(ArtVolume dst, ArtImage src, int index)
        {
            switch (src.Storage.storageType)
            {
                case DataStorage.Memory:
                    switch (dst.Storage.storageType)
                    {
                        case DataStorage.CUDA:
                            Logging.Assert("WriteImageAtIndex() does not support GPU");
                            break;
                        case DataStorage.Memory:
                            Cpu.IPLclass.CopyDataFromMem2Mem(src, dst, index);
                            break;
                        case DataStorage.OpenCl:
                            Logging.Assert("WriteImageAtIndex() does not support GPU");
                            break;
                    }
                    break;
                case DataStorage.CUDA:
                case DataStorage.OpenCl:
                    Logging.Assert("WriteImageAtIndex() does not support GPU");
                    break;
                default:
                    break;

            }
        }

    }
}
