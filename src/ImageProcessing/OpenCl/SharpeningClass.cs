using BraroTec.Peldarel.CommonImaging;
using BraroTec.Peldarel.Imaging.Art;
using BraroTec.Peldarel.Imaging.ImageProcessing.InterfaceImplementation;

namespace BraroTec.Peldarel.Imaging.ImageProcessing.OpenCl
{
	/// <summary>
	/// Adds no members of its own, so sharpening behaviour comes only from SharpeningIPLBase.
	/// </summary>
	internal class SharpeningClass : SharpeningIPLBase
	{
		private IPLclass _ipl;

		public SharpeningClass(IPLclass ipl)
		{
			_ipl = ipl;
		}

	}
}
