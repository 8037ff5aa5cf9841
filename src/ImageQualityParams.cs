using BraroTec.Peldarel.Imaging;
using System.ComponentModel;


namespace BraroTec.Peldarel.Imaging
{
	/// <summary>
	/// Summary description for ImageQualityParams.
	/// </summary>
	/// <remarks>http://msdn.microsoft.com/en-us/library/aa302334.aspx</remarks>
	[TypeConverter(typeof(ImageQualityParamsConverter))]
	[Description("Expand to see the spelling options for the application.")]
	public class ImageQualityParams
	{
		/// <summary>
		/// Enable or disable the mean value computation.
		/// </summary>
		public bool EnableMeanValue
		{
			get { return _EnableMeanValue; }
			set { _EnableMeanValue = value; }
		}

		/// <summary>
		/// Enable or disable the variance computation.
		/// </summary>
		public bool EnableVariance
		{
			get { return _EnableVariance; }
			set { _EnableVariance = value; }
		}

		/// <summary>
		/// Enable or disable the symmetry computation.
		/// </summary>
		public bool EnableSymmetry
		{
			get { return _EnableSymmetry; }
			set { _EnableSymmetry = value; }
		}

		/// <summary>
		/// Enable or disable the noise computation.
		/// </summary>
		public bool EnableNoise
		{
			get { return _EnableNoise; }
			set { _EnableNoise = value; }
		}

		/// <summary>
		/// Enable or disable the edge computation.
		/// </summary>
		public bool EnableEdges
		{
			get { return _EnableEdges; }
			set { _EnableEdges = value; }
		}

		/// <summary>
		/// Enable or disable the clipping computation.
		/// </summary>
		public bool EnableClipping
		{
			get { return _EnableClipping; }
			set { _EnableClipping = value; }
		}

		/// <summary>
		/// Reference mean value.
		/// </summary>
		public double RefMeanValue
		{
			get { return _RefMeanValue; }
			set { _RefMeanValue = value; }
		}
		
		/// <summary>
		/// Reference variance.
		/// </summary>
		public double RefVariance
		{
			get { return _RefVariance; }
			set { _RefVariance = value; }
		}
		
		/// <summary>
		/// Reference symmetry.
		/// </summary>
		public double RefSymmetry
		{
			get { return _RefSymmetry; }
			set { _RefSymmetry = value; }
		}

		/// <summary>
		/// Reference noise.
		/// </summary>
		public double RefNoise
		{
			get { return _RefNoise; }
			set { _RefNoise = value; }
		}

		/// <summary>
		/// Reference edges.
		/// </summary>
		public double RefEdges
		{
			get { return _RefEdges; }
			set { _RefEdges = value; }
		}

		/// <summary>
		/// Reference clipping.
		/// </summary>
		public double RefClipping
		{
			get { return _RefClipping; }
			set { _RefClipping = value; }
		}

		/// <summary>
		/// Edge reference offset.
		/// </summary>
		public double RefEdgesOffset
		{
			get { return _RefEdgesOffset; }
			set { _RefEdgesOffset = value; }
		}

		/// <summary>
		/// Every quality starts enabled and every reference starts at 1.0, so a default instance
		/// has Count 6 and no zero divisors.
		/// </summary>
		private bool _EnableMeanValue = true;
		private bool _EnableVariance = true;
		private bool _EnableSymmetry = true;
		private bool _EnableNoise = true;
		private bool _EnableEdges = true;
		private bool _EnableClipping = true;
		private double _RefMeanValue = 1.0;
		private double _RefVariance = 1.0;
		private double _RefSymmetry = 1.0;
		private double _RefNoise = 1.0;
		private double _RefEdges = 1.0;
		private double _RefClipping = 1.0;
		/// <summary>
		/// RefEdgesOffset is stored and set by the constructor but is not read by
		/// ImageQualityDescription.
		/// </summary>
		private double _RefEdgesOffset = 0.5;

		/// <summary>
		/// Default constructor.
		/// </summary>
        public ImageQualityParams() { }

        /// <summary>
        /// Constructor initiating all parameters.
        /// </summary>
        /// <param name="enableMeanValue">Whether to enable the mean value calculation for quality.</param>
        /// <param name="enableVariance">Whether to enable the variance calculation for quality.</param>
        /// <param name="enableSymmetry">Whether to enable the symmetry calculation for quality.</param>
        /// <param name="enableNoise">Whether to enable the noise calculation for quality.</param>
        /// <param name="enableEdges">Whether to enable the edges calculation for quality.</param>
        /// <param name="enableClipping">Whether to enable the clipping calculation for quality.</param>
        /// <param name="refMeanValue">Reference mean value for quality.</param>
        /// <param name="refVariance">Reference variance for quality.</param>
        /// <param name="refSymmetry">Reference symmetry for quality.</param>
        /// <param name="refNoise">Reference noise for quality.</param>
        /// <param name="refEdges">Reference edges for quality.</param>
        /// <param name="refClipping">Reference clipping for quality.</param>
        /// <param name="refEdgesOffset">Reference edge offset for quality.</param>
        public ImageQualityParams(bool enableMeanValue,
                                  bool enableVariance,
                                  bool enableSymmetry,
                                  bool enableNoise,
                                  bool enableEdges,
                                  bool enableClipping,
                                  double refMeanValue,
                                  double refVariance,
                                  double refSymmetry,
                                  double refNoise,
                                  double refEdges,
                                  double refClipping,
                                  double refEdgesOffset)
        {
            EnableMeanValue = enableMeanValue;
            EnableVariance = enableVariance;
            EnableSymmetry = enableSymmetry;
            EnableNoise = enableNoise;
            EnableEdges = enableEdges;
            EnableClipping = enableClipping;
            RefMeanValue = refMeanValue;
            // RefVariance is used as a divisor by ImageQualityDescription.UpdateQuality, so it
            // must not be 0 when that runs.
            RefVariance = refVariance;
            RefSymmetry = refSymmetry;
            RefNoise = refNoise;
            RefEdges = refEdges;
            RefClipping = refClipping;
            RefEdgesOffset = refEdgesOffset;
        }


        /// <summary>
		/// Show the number of enabled qualities (maximal 6).
		/// </summary>
		public int Count
		{
			// This is the exponent root for the geometric mean in ImageQualityDescription.TIQ and
			// lies in 0 to 6. A value of 0 leaves that mean undefined.
			get
			{
				int NoOfEnabled = 0;
				if (EnableMeanValue) NoOfEnabled++;
				if (EnableVariance) NoOfEnabled++;
				if (EnableSymmetry) NoOfEnabled++;
				if (EnableNoise) NoOfEnabled++;
				if (EnableEdges) NoOfEnabled++;
				if (EnableClipping) NoOfEnabled++;
				return NoOfEnabled;
			}
		}
		
	}
}
