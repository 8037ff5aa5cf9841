/*
 * Runs all CUDA work for one GPU on a single dedicated worker thread. Each operation is packaged
 * as a ParamsForCudaThread subclass whose ExeFunction makes the native calls; command() hands that
 * object to the worker, signals it, blocks until it finishes, and then returns its result or
 * rethrows its exception on the caller's thread. Initialize must run before any command, because
 * it builds the wait-handle array and starts the worker, and Uninitialize signals that worker to
 * stop. Allocate, Release and the copy methods wrap a storage's CCudaMemObject in a parameter
 * object and send it through command, so every device call for the card runs on one thread.
 */
using System;

using System.Runtime.ExceptionServices;
using System.Threading;

using BraroTec.Peldarel.Imaging.Art;
using BraroTec.PeldarelCpp.Cuda;
using BraroTec.Peldarel.CommonImaging;

namespace BraroTec.Peldarel.Imaging.ImageProcessing.Cuda
{
    /// <summary>
    /// Each instance is tied to one card through gpuIndex, and it serves one command at a time.
    /// </summary>
    public class ImageProcessingLibrary
    {
        /// <summary>
        /// Base unit of work: ExeFunction runs on the worker thread and its return value becomes
        /// command()'s result. Callers such as Allocate treat 0 as success.
        /// </summary>
        public class ParamsForCudaThread
        {
            public ParamsForCudaThread()
            {
            }

            public virtual int ExeFunction()
            {
                return 0;
            }
        }

        /// <summary>
        /// Reserves device memory in the given memory object. It returns 0 when MemAlloc succeeds
        /// and -1 when it fails, and Allocate turns that -1 into an OutOfMemoryException.
        /// </summary>
        public class ParamsAllocator : ParamsForCudaThread
        {
            private CCudaMemObject cudaMemObject;
            private long _size;

            public ParamsAllocator()
            {
            }

            public ParamsAllocator(CCudaMemObject memObject, long size)
            {
                cudaMemObject = memObject;
                _size = size;
            }

            public override int ExeFunction()
            {
                bool res = cudaMemObject.MemAlloc((int)_size);
                if (res)
                    return 0;
                return -1;
            }
        }

        /// <summary>
        /// Frees the device memory held by the memory object, always reporting 0.
        /// </summary>
        public class ParamsRelease : ParamsForCudaThread
        {
            private CCudaMemObject cudaMemObject;

            public ParamsRelease()
            {
            }

            public ParamsRelease(CCudaMemObject memObject)
            {
                cudaMemObject = memObject;
            }

            public override int ExeFunction()
            {
                cudaMemObject.Release();
                return 0;
            }
        }

        /// <summary>
        /// Copies from a host address into the memory object's device buffer. The host memory must
        /// stay valid until command returns, and it does because command blocks the caller for the
        /// whole copy.
        /// </summary>
        public class ParamsCopyMemCuda : ParamsForCudaThread
        {
            IntPtr intptr;
            private CCudaMemObject cudaMemObject;

            public ParamsCopyMemCuda()
            {
            }
            public ParamsCopyMemCuda(IntPtr intptr, CCudaMemObject memObject)
            {
                this.intptr = intptr;
                cudaMemObject = memObject;
            }

            public override unsafe int ExeFunction()
            {
                void* src = intptr.ToPointer();
                cudaMemObject.CopyHost2Cuda(src);
                GC.KeepAlive(intptr);
                return 0;
            }
        }

        /// <summary>
        /// Mirror of ParamsCopyMemCuda: copies the device buffer out to the host address held in
        /// intptr.
        /// </summary>
        public class ParamsCopyCudaMem : ParamsForCudaThread
        {
            IntPtr intptr;
            private CCudaMemObject cudaMemObject;

            public ParamsCopyCudaMem()
            {
            }
            public ParamsCopyCudaMem(CCudaMemObject memObject, IntPtr intptr)
            {
                this.intptr = intptr;
                cudaMemObject = memObject;
            }

            public override unsafe int ExeFunction()
            {
                void* dst = intptr.ToPointer();
                cudaMemObject.CopyCuda2Host(dst);
                GC.KeepAlive(intptr);

                return 0;
            }
        }

        /// <summary>
        /// Device-to-device copy between two memory objects. IPLclass only routes a copy here when
        /// both storages report the same allocating library, so both buffers sit on this card.
        /// </summary>
        public class ParamsCopyCudaCuda : ParamsForCudaThread
        {
            CCudaMemObject _srcObject;
            CCudaMemObject _dstObject;

            public ParamsCopyCudaCuda()
            {
            }
            public ParamsCopyCudaCuda(CCudaMemObject srcObject, CCudaMemObject dstObject)
            {
                _srcObject = srcObject;
                _dstObject = dstObject;
            }

            public override int ExeFunction()
            {
                _srcObject.CopyCuda2Cuda(_dstObject);
                return 0;
            }
        }

        /// <summary>
        /// Fills a 256 by 4 host array from the device image through
        /// CCudaFilterSimple.BasicHistogram, passing the width, height and byte depth of src.
        /// </summary>
        public class ParamsHistogram : ParamsForCudaThread
        {
            ArtImage src;
            int[,] histogram;

            public ParamsHistogram()
            {
            }

            public ParamsHistogram(ArtImage src, int[,] histogram)
            {
                this.src = src;
                this.histogram = histogram;
            }

            public override unsafe int ExeFunction()
            {
                //clear the histogram
                for (int i = 0; i < 256; i++)
                    for (int j = 0; j < 4; j++)
                        histogram[i, j] = 0;

                ArtDataStorageCUDAMemory storageCuda = src.Storage as ArtDataStorageCUDAMemory;
                // fixed pins the array so the garbage collector cannot move it while native code
                // writes through adr. A rectangular array is stored row by row, so with a 256 by 4
                // array entry [10,2] lies at element 10*4+2 = 42 from adr.
                fixed (void* adr = &histogram[0, 0])
                {
                    CCudaFilterSimple cudaFilter = new CCudaFilterSimple();
                    cudaFilter.BasicHistogram(storageCuda.MemObject, adr, src.Width, src.Height, src.ByteDepth);
                    GC.KeepAlive(histogram);
                }

                return 0;
            }
        }

        /// <summary>
        /// Applies a lookup table held in unmanaged memory to src and writes dst. The table pointer
        /// is only stored, so its memory must stay valid until command returns.
        /// </summary>
        public class ParamsLUT : ParamsForCudaThread
        {
            ArtImage _src;
            ArtImage _dst;
            unsafe void* _lut;

            public ParamsLUT()
            {
            }
            public unsafe ParamsLUT(ArtImage src, ArtImage dst, void *lutMem, ProcessDescriptor var)
            {
                _src = src;
                _dst = dst;
                _lut = lutMem;
            }

            public override unsafe int ExeFunction()
            {
                ArtDataStorageCUDAMemory storageSrc = _src.Storage as ArtDataStorageCUDAMemory;
                ArtDataStorageCUDAMemory storageDst = _dst.Storage as ArtDataStorageCUDAMemory;
                CCudaFilterSimple cudaFilter = new CCudaFilterSimple();
                cudaFilter.Lut(storageSrc.MemObject, storageDst.MemObject, _lut,
                    _src.Width, _src.Height, _src.ByteDepth);
                return 0;
            }
        }

        /// <summary>
        /// Gaussian filter on the device. Width, height and byte depth come from src, so dst and
        /// any tmp image are expected to match those dimensions.
        /// </summary>
        public class ParamsGauss : ParamsForCudaThread
        {
            ArtImage src;
            ArtImage dst;
            ArtImage tmp;

            float sigma;
            int order;

            public ParamsGauss()
            {
            }

            public ParamsGauss(ArtImage src, ArtImage dst, float sigma, int order, ArtImage tmp)
            {
                this.src = src;
                this.dst = dst;
                this.tmp = tmp;
                this.sigma = sigma;
                this.order = order;
            }

            public override int ExeFunction()
            {
                ArtDataStorageCUDAMemory storageCudaSrc = src.Storage as ArtDataStorageCUDAMemory;
                ArtDataStorageCUDAMemory storageCudaDst = dst.Storage as ArtDataStorageCUDAMemory;
                // With no scratch image the plain Gauss call is used; otherwise GaussEx also
                // receives tmp's device buffer.
                if (tmp == null)
                {
                    CCudaFilterSimple cudaFilter = new CCudaFilterSimple();
                    cudaFilter.Gauss(storageCudaSrc.MemObject, storageCudaDst.MemObject, sigma, order,
                        src.Width, src.Height, src.ByteDepth);
                }
                else
                {
                    ArtDataStorageCUDAMemory storageCudaTmp = tmp.Storage as ArtDataStorageCUDAMemory;
                    CCudaFilterSimple cudaFilter = new CCudaFilterSimple();
                    cudaFilter.GaussEx(storageCudaSrc.MemObject, storageCudaDst.MemObject, storageCudaTmp.MemObject, sigma, order,
                        src.Width, src.Height, src.ByteDepth);
                }

                return 0;
            }
        }

        /// <summary>
        /// Light compensation on the device, using the same scratch-image pattern as ParamsGauss.
        /// The size and depth come from src.
        /// </summary>
        public class ParamsLightCompensation : ParamsForCudaThread
        {
            ArtImage src;
            ArtImage dst;
            ArtImage tmp;

            float sigma;
            int order;
            int blackCompensation;
            float expectedAveragedValue;
            float strength;

            public ParamsLightCompensation()
            {
            }

            public ParamsLightCompensation(ArtImage src, ArtImage dst, float sigma, int order, 
                ArtImage tmp, int blackCompensation, float expectedAveragedValue, float strength)
            {
                this.src = src;
                this.dst = dst;
                this.tmp = tmp;
                this.sigma = sigma;
                this.order = order;
                this.blackCompensation = blackCompensation;
                this.strength = strength;
                this.expectedAveragedValue = expectedAveragedValue;
            }

            public override int ExeFunction()
            {
                ArtDataStorageCUDAMemory storageCudaSrc = src.Storage as ArtDataStorageCUDAMemory;
                ArtDataStorageCUDAMemory storageCudaDst = dst.Storage as ArtDataStorageCUDAMemory;
                // When tmp is null, null is passed in place of a scratch memory object.
                if (tmp == null)
                {
                    CCudaFilterSimple cudaFilter = new CCudaFilterSimple();
                    cudaFilter.LightCompensation(storageCudaSrc.MemObject, storageCudaDst.MemObject, null,
                        sigma, order, blackCompensation, expectedAveragedValue, strength, src.Width, src.Height, src.ByteDepth);
                }
                else
                {
                    ArtDataStorageCUDAMemory storageCudaTmp = tmp.Storage as ArtDataStorageCUDAMemory;
                    CCudaFilterSimple cudaFilter = new CCudaFilterSimple();
                    cudaFilter.LightCompensation(storageCudaSrc.MemObject, storageCudaDst.MemObject, storageCudaTmp.MemObject,
                        sigma, order, blackCompensation, expectedAveragedValue, strength, src.Width, src.Height, src.ByteDepth);
                }

                return 0;
            }
        }
        /// <summary>
        /// Unsharp mask on the device with the given strength and sigma. The image size and depth
        /// come from src.
        /// </summary>
        public class ParamsUsm : ParamsForCudaThread
        {
            ArtImage src;
            ArtImage dst;
            ArtImage tmp;

            float sigma;
            float strength;

            public ParamsUsm()
            {
            }

            public ParamsUsm(ArtImage src, ArtImage dst, float strength, float sigma, ArtImage tmp)
            {
                this.src = src;
                this.dst = dst;
                this.tmp = tmp;
                this.sigma = sigma;
                this.strength = strength;
            }

            public override int ExeFunction()
            {
                ArtDataStorageCUDAMemory storageCudaSrc = src.Storage as ArtDataStorageCUDAMemory;
                ArtDataStorageCUDAMemory storageCudaDst = dst.Storage as ArtDataStorageCUDAMemory;
                if (tmp == null)
                {
                    CCudaFilterSimple cudaFilter = new CCudaFilterSimple();
                    cudaFilter.Usm(storageCudaSrc.MemObject, storageCudaDst.MemObject, 
                        strength, sigma, src.Width, src.Height, src.ByteDepth);
                }
                else
                {
                    CCudaFilterSimple cudaFilter = new CCudaFilterSimple();
                    cudaFilter.Usm(storageCudaSrc.MemObject, storageCudaDst.MemObject,
                        strength, sigma, src.Width, src.Height, src.ByteDepth);
                }

                return 0;

            }
        }
        /// <summary>
        /// Deconvolution with a kernel image read straight from host memory: DataPointer is cast to
        /// float*, so the kernel must be host-resident float data.
        /// </summary>
        public class ParamsDirectDeconvolution : ParamsForCudaThread
        {
            ArtImage src;
            ArtImage dst;
            ArtImage kernel;
            float visibility;

            public ParamsDirectDeconvolution()
            {
            }

            public ParamsDirectDeconvolution(ArtImage src, ArtImage dst, ArtImage kernel, float visibility)
            {
                this.src = src;
                this.dst = dst;
                this.kernel = kernel;
                this.visibility = visibility;
            }

            public override unsafe int ExeFunction()
            {
                ArtDataStorageCUDAMemory storageCudaSrc = src.Storage as ArtDataStorageCUDAMemory;
                ArtDataStorageCUDAMemory storageCudaDst = dst.Storage as ArtDataStorageCUDAMemory;

                float* kernelPtr = (float*)kernel.DataPointer;
                CCudaFilterDeconvolution cudaFilter = new CCudaFilterDeconvolution();
                cudaFilter.Direct(storageCudaSrc.MemObject, storageCudaDst.MemObject, kernelPtr, visibility, src.Width, src.Height, src.ByteDepth);
                // Keeps the kernel image reachable until after the native call, so it cannot be
                // collected and its buffer freed while kernelPtr is still in use.
                GC.KeepAlive(kernel);

                return 0;
            }
        }


        Thread WorkerThread;
        /// <summary>
        /// Tells the worker to exit. It stays set after Uninitialize until Initialize resets it.
        /// </summary>
        ManualResetEvent stopThreadEvent = new ManualResetEvent(false);
        /// <summary>
        /// Set by the worker after each command; command() waits on it.
        /// </summary>
        ManualResetEvent commandStoppedEvent = new ManualResetEvent(false);
        /// <summary>
        /// Set by command() to wake the worker for the object in globalParams.
        /// </summary>
        ManualResetEvent commandStartEvent = new ManualResetEvent(false);
        /// <summary>
        /// Index 0 is stop and index 1 is start. WaitAny reports the lowest index when both are
        /// set, so a stop request wins over a pending command.
        /// </summary>
        ManualResetEvent[] waitHandles;
        /// <summary>
        /// Serializes command() calls. globalParams, returnValue and commandException are single
        /// slots shared with the worker, so only one command may be in flight.
        /// </summary>
        Object _lock = new Object();

        int gpuIndex;
        ParamsForCudaThread globalParams;
        int returnValue;
        ExceptionDispatchInfo commandException;

        /// <summary>
        /// Starts no worker. Initialize(index) must be called before command, or command waits with
        /// no thread to set commandStoppedEvent.
        /// </summary>
        public ImageProcessingLibrary()
        {
        }
        public ImageProcessingLibrary(int index)
        {
            Initialize(index);
        }

        /// <summary>
        /// Resets all three events so a reused instance starts clean, then creates and starts a new
        /// worker bound to the given card.
        /// </summary>
        public void Initialize(int index)
        {
            gpuIndex = index;
            stopThreadEvent.Reset();
            commandStartEvent.Reset();
            commandStoppedEvent.Reset();
            waitHandles = new ManualResetEvent[2] { stopThreadEvent, commandStartEvent };
            WorkerThread = new Thread(WorkerThreadMainFunction);
            WorkerThread.Name = "Cuda Worker Thread";
            WorkerThread.Priority = ThreadPriority.Highest;
            WorkerThread.Start();
        }

        /// <summary>
        /// Sets the stop event. The worker returns at its next wait, after it finishes any command
        /// that is already running.
        /// </summary>
        public void Uninitialize()
        {
            if (WorkerThread != null)
            {
                if (WorkerThread.IsAlive)
                {
                    stopThreadEvent.Set();
                    while (WorkerThread.IsAlive)
                    {
                        if (WaitHandle.WaitAny(waitHandles) != 0) break;
                    }
                }
            }
        }

        /// <summary>
        /// Worker loop: it waits for stop or start and runs each command on this thread, because
        /// the card must be selected on the thread that makes the device calls.
        /// </summary>
        void WorkerThreadMainFunction()
        {
            CCudaDevice device = new CCudaDevice();

            while (true)
            {
                int WaitResult;
                WaitResult = WaitHandle.WaitAny(waitHandles);
                switch (WaitResult)
                {
                    case 0: // stopThreadEvent
                        return;
                    case 1: // commandStartEvent
                        // Runs on every command because a CUDA context is bound to the calling
                        // thread. All device work for this card is routed to this one thread, so
                        // the card selection always applies to the code below.
                        // An exception is handed to the caller in command(), so the worker lives on
                        // and completion is still signalled.
                        try
                        {
                            device.SetDevice(gpuIndex); //CUDA context bound to a Thread
                            returnValue = globalParams.ExeFunction();
                        }
                        catch (Exception e)
                        {
                            commandException = ExceptionDispatchInfo.Capture(e);
                        }
                        break;
                }
                // Start is cleared before completion is signalled, so the next WaitAny does not
                // see the old start and run the same params again. Only the caller's next command
                // sets it anew.
                commandStartEvent.Reset();
                commandStoppedEvent.Set();
            }
        }

        /// <summary>
        /// Blocks the caller until the worker finishes pars. It returns the value from ExeFunction,
        /// or rethrows the exception it raised with the worker's stack trace kept.
        /// </summary>
        public int command(ParamsForCudaThread pars)
        {
            lock (_lock)
            {
                globalParams = pars;
                // Clears any earlier failure so an exception from a previous command is not
                // rethrown for this one.
                commandException = null;
                // Completion is cleared before start is raised. Otherwise the wait below could
                // return at once on the previous command's signal.
                commandStoppedEvent.Reset();
                commandStartEvent.Set();
                WaitHandle.WaitAny(new ManualResetEvent[] { commandStoppedEvent });
                // The command's exception is rethrown here, on the caller's thread.
                if (commandException != null)
                    commandException.Throw();
                return returnValue;
            }
        }
        
        /// <summary>
        /// Clones the image into the given storage, passing this library as the one that handles
        /// the clone.
        /// </summary>
        public ArtImage CloneImage(ArtImage source, DataStorage storage)
        {
            return source.CloneImage(storage, this);
        }

        /// <summary>
        /// The storage must be an ArtDataStorageCUDAMemory, or storageCuda is null and reading
        /// MemObject throws. Any nonzero result from the worker throws OutOfMemoryException, so the
        /// only value returned is Noerr.
        /// </summary>
        public ReturnConsts Allocate(ArtDataStorage storage, long bytesize)
        {
            ArtDataStorageCUDAMemory storageCuda = storage as ArtDataStorageCUDAMemory;
            CCudaMemObject cudaMemObject = storageCuda.MemObject;
            ParamsAllocator par1 = new ParamsAllocator(cudaMemObject, bytesize);
            if (this.command(par1) == 0)
                return ReturnConsts.Noerr;
            throw new OutOfMemoryException();
        }

        /// <summary>
        /// Frees the storage's device memory on the worker thread. The storage must be CUDA
        /// storage, as in Allocate.
        /// </summary>
        public void Release(ArtDataStorage storage)
        {
            ArtDataStorageCUDAMemory storageCuda = storage as ArtDataStorageCUDAMemory;
            CCudaMemObject cudaMemObject = storageCuda.MemObject;
            ParamsRelease par1 = new ParamsRelease(cudaMemObject);
            this.command(par1);
        }

        /// <summary>
        /// Host-to-device copy. When the formats differ it logs an assertion and returns without
        /// copying; src must use host storage and dst CUDA storage.
        /// </summary>
        public void CopyDataFromMem2Cuda(ArtData src, ArtData dst)
        {
            if (src.Format != dst.Format)
            {
                Logging.Assert("CopyDataFromMem2Cuda() data format is not supported");
                return;
            }

            ArtDataStorageMemory storageSrc = src.Storage as ArtDataStorageMemory;
            // The raw host address is passed to the worker, which is fine only because command
            // blocks until the copy finishes.
            IntPtr intPtr = storageSrc.GetPtr();

            ArtDataStorageCUDAMemory storageCuda = dst.Storage as ArtDataStorageCUDAMemory;
            CCudaMemObject memObject = storageCuda.MemObject;

            ParamsCopyMemCuda par = new ParamsCopyMemCuda(intPtr, memObject);
            this.command(par);
        }

        /// <summary>
        /// Device-to-host copy with the same format check. Here src is CUDA storage and dst host
        /// storage.
        /// </summary>
        public void CopyDataFromCuda2Mem(ArtData src, ArtData dst)
        {
            if (src.Format != dst.Format)
            {
                Logging.Assert("CopyDataFromCuda2Mem() data format is not supported");
                return;
            }

            ArtDataStorageCUDAMemory storageCuda = src.Storage as ArtDataStorageCUDAMemory;
            CCudaMemObject memObject = storageCuda.MemObject;

            ArtDataStorageMemory storageDst = dst.Storage as ArtDataStorageMemory;
            IntPtr intPtr = storageDst.GetPtr();

            ParamsCopyCudaMem par = new ParamsCopyCudaMem(memObject, intPtr);
            this.command(par);
        }


        public static CUDA_VAR GetCudaFormat(ArtPixelFormat format)
        {
            return default(CUDA_VAR);
        }
        /// <summary>
        /// Writes pixel length and format onto both memory objects on the calling thread, then runs
        /// the device copy on the worker. Both storages must be CUDA storage.
        /// </summary>
        public void CopyDataFromCuda2Cuda(ArtData src, ArtData dst)
        {
            ArtDataStorageCUDAMemory storageCudaSrc = src.Storage as ArtDataStorageCUDAMemory;
            CCudaMemObject memObjectSrc = storageCudaSrc.MemObject;
            memObjectSrc.PixelLength = src.PixelLength;
            memObjectSrc.PixelFormat = GetCudaFormat(src.Format);

            ArtDataStorageCUDAMemory storageCudaDst = dst.Storage as ArtDataStorageCUDAMemory;
            CCudaMemObject memObjectDst = storageCudaDst.MemObject;
            memObjectDst.PixelLength = dst.PixelLength;
            memObjectDst.PixelFormat = GetCudaFormat(dst.Format);

            ParamsCopyCudaCuda par = new ParamsCopyCudaCuda(memObjectSrc, memObjectDst);
            this.command(par);
        }
    }
}
