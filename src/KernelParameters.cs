namespace BraroTec.Peldarel.Imaging
{
	/// <summary>
	/// Summary description for KernelParameters.
	/// </summary>
	public class KernelParameters
	{
		/// <summary>
		/// Defaults: a sigma of 2.0 on each axis, alpha 1.7, and a kernel size of 64. The shape,
		/// the center and the peak take their type defaults.
		/// </summary>
		public PsvKernelShapeType	KernelShapeType;
		public double	SigmaX = 2.0;
		public double	SigmaY = 2.0;
		public double	Alpha  = 1.7;		// Lommel shape parameter
		public double	CenterX;
		public double	CenterY;
		public double	RelativePeak;		// usable for kernel shapes with a peak at center, but normalized out by old code
		public int		KernelSize = 64; // Kernel size for convolution and deconvolution

		public KernelParameters()
		{
		}

		public KernelParameters(PsvKernelShapeType	kernelShapeType,
			double	sigmax,
			double	sigmay,
			double	alpha,
			double	centerX,
			double	centerY,			
			double	relativePeak,
		    int     kernelSize)
		{
			KernelShapeType	= kernelShapeType;
			SigmaX = sigmax;
			SigmaY = sigmay;
			Alpha = alpha;
			CenterX = centerX;
			CenterY = centerY;
			RelativePeak = relativePeak;
			KernelSize = kernelSize;
		}
	}
}
