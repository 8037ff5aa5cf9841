/*
 * Holds the settings for one elastic B-spline registration as get/set properties over backing
 * fields, with defaults set by field initializers. It also derives the pyramid depths from the
 * deformation range and MinScaleImage. bUnwarpRegistrator reads most of these properties, passes
 * them one by one to the registration setup, and also passes the whole object. A companion
 * ExpandableObjectConverter subclass widens which types component-model tooling reports it can
 * convert to and from.
 */
namespace BraroTec.Peldarel.Imaging.ImageProcessing.CpuRegistration
{
    using System;
    using System.ComponentModel;

    public class BUnwarpParameters
    {
        // Registration mode
        [DescriptionAttribute("'0=Fast', '1=Accurate', '2=Mono'; default=1")]
        public RegistrationMode AccurateMode
        {
            get { return accurate_mode; }
            set { accurate_mode = value; }
        }


        // Initial deformation
        [DescriptionAttribute("values '0=Very Coarse', '1=Coarse', '2=Fine', '3=Very Fine', '4=Super Fine'; default=0")]
        public int MinScaleDeformation
        {
            get { return min_scale_deformation; }
            set { min_scale_deformation = value; }
        }
        private int min_scale_deformation;


        // Final deformation
        [DescriptionAttribute("values '0=Very Coarse', '1=Coarse', '2=Fine', '3=Very Fine', '4=Super Fine'; default=2")]
        public int MaxScaleDeformation
        {
            get { return max_scale_deformation; }
            set { max_scale_deformation = value; }
        }
        private int max_scale_deformation = 2;


        /// <summary>
        /// Used as an exponent by bUnwarpRegistrator: a value of 2 gives a subsampling factor of
        /// 2^2 = 4, and 0 gives 1.
        /// </summary>
        public int MaxImageSubsamplingFactor
        {
            get { return maxImageSubsamplingFactor; }
            set { maxImageSubsamplingFactor = value; }
        }
        private int maxImageSubsamplingFactor;


        // Affine Transformation Parameters
        [TypeConverter(typeof(AffineTransformConverter))]
        public AffineTransform SourceAffineMatrix
        {
            get { return sourceAffineMatrix; }
            set { sourceAffineMatrix = value; }
        }

        /// <summary>
        /// Each parameters object starts with its own AffineTransform instance for the source and
        /// for the target.
        /// </summary>
        private AffineTransform sourceAffineMatrix = new AffineTransform();


        [TypeConverter(typeof(AffineTransformConverter))]
        public AffineTransform TargetAffineMatrix
        {
            get { return targetAffineMatrix; }
            set { targetAffineMatrix = value; }
        }
        private AffineTransform targetAffineMatrix = new AffineTransform();


        // Weight Parameters
        public int MinScaleImage
        {
            get { return min_scale_image; }
            set { min_scale_image = value; }
        }
        private int min_scale_image;


        public double DivWeight
        {
            get { return divWeight; }
            set { divWeight = value; }
        }
        private double divWeight;


        public double CurlWeight
        {
            get { return curlWeight; }
            set { curlWeight = value; }
        }
        private double curlWeight;


        public double LandmarkWeight
        {
            get { return landmarkWeight; }
            set { landmarkWeight = value; }
        }
        private double landmarkWeight;


        public double ImageWeight
        {
            get { return imageWeight; }
            set { imageWeight = value; }
        }
        /// <summary>
        /// Defaults that differ from zero: image weight 1, consistency weight 10, stop threshold
        /// 0.01, output level 8, Marquardt display on.
        /// </summary>
        private double imageWeight = 1;


        public double ConsistencyWeight
        {
            get { return consistencyWeight; }
            set { consistencyWeight = value; }
        }
        private double consistencyWeight = 10;


        public double StopThreshold
        {
            get { return stopThreshold; }
            set { stopThreshold = value; }
        }
        private double stopThreshold = 0.01;


        public int OutputLevel
        {
            get { return outputLevel; }
            set { outputLevel = value; }
        }
        private int outputLevel = 8;


        public bool ShowMarquardtOptim
        {
            get { return showMarquardtOptim; }
            set { showMarquardtOptim = value; }
        }
        private bool showMarquardtOptim = true;


        public bool DetailedOutput
        {
            get { return detailedOutput; }
            set { detailedOutput = value; }
        }
        private bool detailedOutput;

        public override string ToString()
        {
            // Enum values print by name, so the defaults give "bUnwarpJ (Mono) 0-2".
            return "bUnwarpJ (" + AccurateMode + ") " + MinScaleDeformation + "-" + MaxScaleDeformation;
        }

        public int ImagePyramidDepth()
        {
            // Counts the deformation levels inclusively: min 0 and max 2 give 3, and min 2 and max
            // 2 give 1.
            return MaxScaleDeformation - MinScaleDeformation + 1;
        }

        public int ModelPyramidDepth()
        {
            // Adds MinScaleImage extra levels to the image depth, e.g. an image depth of 3 with
            // MinScaleImage 1 gives 4.
            return ImagePyramidDepth() + MinScaleImage;
        }

        /// <summary>
        /// Defaults to Mono, which bUnwarpRegistrator runs as a one-way registration.
        /// </summary>
        private RegistrationMode accurate_mode = RegistrationMode.Mono;
    }

    /// <summary>
    /// Reports BUnwarpParameters as an accepted destination type and string as an accepted source
    /// type. Every other query goes to ExpandableObjectConverter.
    /// </summary>
    public class BUnwarpParametersConverter : ExpandableObjectConverter
    {
        public override bool CanConvertTo(System.ComponentModel.ITypeDescriptorContext context, Type destinationType)
        {
            if (destinationType == typeof(BUnwarpParameters))
            {
                return true;
            }

            return base.CanConvertTo(context, destinationType);
        }

        public override bool CanConvertFrom(System.ComponentModel.ITypeDescriptorContext context, Type sourceType)
        {
            if (sourceType == typeof(string))
            {
                return true;
            }
            return base.CanConvertFrom(context, sourceType);
        }
    }
}
