/*
 * Bundles the basic, advanced, noising, sharpening, statistics, quality and FFT operation sets of
 * this namespace behind one IPLibrary, each holding a back-reference to this object. A static
 * ImageProcessingLibrary, shared by all instances, is created by Initialize and released by
 * Uninitialize, separately from any instance.
 */
using System;
using BraroTec.Peldarel.CommonImaging;
using BraroTec.Peldarel.Imaging.Art;
using BraroTec.Peldarel.Imaging.ImageProcessing.InterfaceImplementation;

namespace BraroTec.Peldarel.Imaging.ImageProcessing.OpenCl
{
    internal class IPLclass : IPLibrary
    {
        private BasicClass _BasicClass;
        private AdvancedClass _AdvancedClass;
        private NoisingClass _NoisingClass;
        private SharpeningClass _SharpeningClass;
        private StatisticsClass _StatisticsClass;
        private ImageQualityClass _ImageQualityClass;
        private FftClass _FftClass;

        /// <summary>
        /// The shared IPLClass given at construction, exposed through ipl so the parts can reach
        /// it.
        /// </summary>
        private IPLClass _ipl;
        public IPLClass ipl { get { return _ipl; } }

        /// <summary>
        /// constructor
        /// </summary>
        /// <param name="ipl"></param>
        public IPLclass(IPLClass ipl)
        {
            _ipl = ipl;
            // Each part is built once here and never reassigned, so every property returns the
            // same object for this instance's lifetime.
            _BasicClass = new BasicClass(this);
            _AdvancedClass = new AdvancedClass(this);
            _NoisingClass = new NoisingClass(this);
            _SharpeningClass = new SharpeningClass(this);
            _StatisticsClass = new StatisticsClass(this);
            _ImageQualityClass = new ImageQualityClass(this);
            _FftClass = new FftClass(this);
        }

        /// <summary>
        /// basic operations
        /// </summary>
        public BasicIPL Basic { get { return _BasicClass; } }

        /// <summary>
        /// advanced operations
        /// </summary>
        public AdvancedIPL Advanced { get { return _AdvancedClass; } }

        /// <summary>
        /// noising operations
        /// </summary>
        public NoisingIPL Noising { get { return _NoisingClass; } }

        /// <summary>
        /// sharpening
        /// </summary>
        public SharpeningIPL Sharpening { get { return _SharpeningClass; } }

        /// <summary>
        /// statistics
        /// </summary>
        public StatisticsIPL Statistics { get { return _StatisticsClass; } }

        /// <summary>
        /// image quality
        /// </summary>
        public ImageQualityIPL ImageQuality { get { return _ImageQualityClass; } }

        /// <summary>
        /// FFT operations
        /// </summary>
        public FftIPL FFT { get { return _FftClass; } }

        /// <summary>
        /// One static instance serves every IPLclass object, and a later Initialize replaces
        /// whatever reference it held.
        /// </summary>
        static ImageProcessingLibrary library;

        /// <summary>
        /// Initialize the library
        /// </summary>
        /// <returns></returns>
        public static bool Initialize()
        {
            // Any exception thrown while constructing or initializing is turned into false, and if
            // library.Initialize threw, the field still holds the new instance.
            try
            {
                library = new ImageProcessingLibrary();
                if (library != null)
                {
                    return library.Initialize();
                }
            }
            catch (Exception)
            {
                return false;
            }
            return false;
        }

        public static bool Uninitialize()
        {
            // Returns false when nothing is set, for example before Initialize or on a second
            // call, and clears the field otherwise so a later Initialize starts over.
            if (library != null)
            {
                library.Uninitialize();
                library = null;
                return true;
            }
            else return false;
        }
    }
}
