using System;
using System.Collections.Generic;

using BraroTec.PeldarelCpp.Cuda;
using BraroTec.Peldarel.CommonImaging;
using BraroTec.Peldarel.Imaging.Art;
using BraroTec.Peldarel.Imaging.ImageProcessing.Cuda;
using BraroTec.Peldarel.Imaging.ImageProcessing.InterfaceImplementation;

namespace BraroTec.Peldarel.Imaging.ImageProcessing.Cuda
{
    class ImageQualityClass : ImageQualityIPL
    {
        IPLclass _ipl;

        public ImageQualityClass(IPLclass ipl)
        {
            _ipl = ipl;
        }

        public ImageQualityDescription Quality(ArtImage image, ImageQualityParams pars)
        {
            return null;
        }

        public double SharpnessCriteria(ArtImage image, SharpnessCriteriaType criteria)
        {
            return 0;
        }
        public double SharpnessCriteria(ArtImage image, SharpnessCriteriaType criteria, int stepx, int stepy)
        {
            return 0;
        }
    }

#if !PELDAREL_NO_PVM_INTERFACE
    public class IPLclass : IPLibrary
    {
        BasicClass   _BasicClass = null;
        AdvancedClass   _AdvancedClass = null;
        NoisingClass    _NoisingClass = null;
        SharpeningClass _SharpeningClass = null;
        StatisticsClass     _StatisticsClass = null;
        ImageQualityClass _ImageQualityClass = null;
        FftClass   _FftClass = null;

        IPLClass _ipl;
        public IPLClass ipl { get { return _ipl; } }

        public IPLclass(IPLClass ipl)
        {
            _ipl = ipl;
            _BasicClass = new BasicClass(this);
            _AdvancedClass = new AdvancedClass(this);
            _NoisingClass = new NoisingClass(this);
            _SharpeningClass = new SharpeningClass(this);
            _StatisticsClass = new StatisticsClass(this);
            _ImageQualityClass = new ImageQualityClass(this);
            _FftClass = new FftClass(this);
        }
        
        #region IPLibrary Members

        public BasicIPL Basic
        {
            get { return _BasicClass; }
        }

        public AdvancedIPL Advanced
        {
            get { return _AdvancedClass; }
        }

        public NoisingIPL Noising
        {
            get { return _NoisingClass; }
        }

        public SharpeningIPL Sharpening
        {
            get { return _SharpeningClass; }
        }

        public StatisticsIPL Statistics
        {
            get { return _StatisticsClass; }
        }

        public ImageQualityIPL ImageQuality
        {
            get { return _ImageQualityClass; }
        }

        public FftIPL FFT
        {
            get { return _FftClass; }
        }
        #endregion

        #region Cuda

        public static List<ImageProcessingLibrary> cudaLibraries;
        public static ImageProcessingLibrary cudaLibrary
        {
            get
            {
                if (cudaLibraries == null || cudaLibraries.Count == 0)
                    return null;
                return cudaLibraries[0];
            }
        }

        public static bool Initialize()
        {
            try
            {
                CCudaDevice devTest = new CCudaDevice();
                int count = devTest.GetDeviceCount();

                cudaLibraries = new List<ImageProcessingLibrary>();
                for (int i = 0; i < count; i++)
                {
                    ImageProcessingLibrary iplCuda = new ImageProcessingLibrary();
                    if (iplCuda != null)
                    {
                        iplCuda.Initialize(i);
                        cudaLibraries.Add(iplCuda);
                    }
                }
                // With no device there is no library for cudaLibrary to hand out.
                return cudaLibraries.Count > 0;
            }
            catch (Exception)
            {
                // fail to load the Dlls
            }
            return false;
        }

        public static bool Uninitialize()
        {
            if (cudaLibraries != null)
            {
                int count = cudaLibraries.Count;
                for (int i = 0; i < count; i++)
                {
                    ImageProcessingLibrary ipl = cudaLibraries[i];
                    ipl.Uninitialize();
                    ipl = null;
                }
                cudaLibraries = null;
                return true;
            }
            return false;
        }

        public static ReturnConsts Allocate(ArtDataStorage storage, long bytesize)
        {
            return cudaLibrary.Allocate(storage, bytesize);
        }

        public static void Release(ArtDataStorage storage)
        {
            // Before Initialize or after Uninitialize no worker is left to release on; the
            // storage's finalizer still calls this, e.g. at exit.
            if (cudaLibrary != null)
                cudaLibrary.Release(storage);
        }

        public static void CopyDataFromMem2Cuda(ArtData src, ArtData dst)
        {
            ImageProcessingLibrary lib = dst.GetAllocationLibrary() as ImageProcessingLibrary;
            if (lib == null)
                cudaLibrary.CopyDataFromMem2Cuda(src, dst);
            else
                lib.CopyDataFromMem2Cuda(src, dst);
        }

        public static void CopyDataFromCuda2Mem(ArtData src, ArtData dst)
        {
            ImageProcessingLibrary lib = src.GetAllocationLibrary() as ImageProcessingLibrary;
            if (lib == null)
                cudaLibrary.CopyDataFromCuda2Mem(src, dst);
            else
                lib.CopyDataFromCuda2Mem(src, dst);
        }

        public static void CopyDataFromCuda2Cuda(ArtData src, ArtData dst)
        {
            ImageProcessingLibrary lib1 = src.GetAllocationLibrary() as ImageProcessingLibrary;
            ImageProcessingLibrary lib2 = dst.GetAllocationLibrary() as ImageProcessingLibrary;
            if (lib1 != lib2)
                return;
            if (lib1 == null)
                cudaLibrary.CopyDataFromCuda2Cuda(src, dst);
            else
                lib1.CopyDataFromCuda2Cuda(src, dst);
        }
        #endregion
    }

    class NoisingClass : NoisingIPLBase
    {
        IPLclass _ipl;

        public NoisingClass(IPLclass ipl)
        {
            _ipl = ipl;
        }

        #region Bilateral

        /// <summary>
        /// BuilateralParams structure
        /// </summary>
        public class paramsDirectBilateral : ImageProcessingLibrary.ParamsForCudaThread
        {
            ArtImage src;
            ArtImage dst;
            float Strength;
            int KernelSize;
            float SigmaBrigthness;
            float WeightCountThreshold;
            float WeightThreshold;
            ProcessDescriptor var;

            public paramsDirectBilateral()
            {
            }
            /// <summary>
            /// Initialize the Filter Structure with image pointers and all variation.
            /// </summary>
            public paramsDirectBilateral(ArtImage src, ArtImage dst, float Strength,
                int KernelSize, float SigmaBrigthness, float WeightCountThreshold, float WeightThreshold)
            {
                this.src = src;
                this.dst = dst;
                this.Strength = Strength;
                this.SigmaBrigthness = SigmaBrigthness;
                this.WeightCountThreshold = WeightCountThreshold;
                this.WeightThreshold = WeightThreshold;
                this.KernelSize = KernelSize;
                var = IPLClass.MakeProcessDescriptor(src);
            }

            public override int ExeFunction()
            {
                ArtDataStorageCUDAMemory storageCudaSrc = src.Storage as ArtDataStorageCUDAMemory;
                ArtDataStorageCUDAMemory storageCudaDst = dst.Storage as ArtDataStorageCUDAMemory;
                CNoiseFilters noiseFilters = new CNoiseFilters();

                noiseFilters.Bilateral(storageCudaSrc.MemObject, storageCudaDst.MemObject, var,
                    Strength, KernelSize, SigmaBrigthness, WeightCountThreshold, WeightThreshold);
                return 0;

            }
        }
        /// <param name="strength"> a value from 0 to 1 which give a weight of the obtained effect </param>
        public override ArtImage Bilateral(ArtImage image, ArtImage inPlace, int radius,
            double grayDistance, double strength, double WeightCountThreshold, double WeightThreshold)
        {
            paramsDirectBilateral par1 = new paramsDirectBilateral(image, inPlace, (float)strength,
                radius, (float)grayDistance, (float)WeightCountThreshold, (float)WeightThreshold);
            IPLclass.cudaLibrary.command(par1);
            return inPlace;
        }


        #endregion

    }

    class SharpeningClass : SharpeningIPLBase
    {
        IPLclass _ipl;

        public SharpeningClass(IPLclass ipl)
        {
            _ipl = ipl;
            
        }
    }
#endif
}
