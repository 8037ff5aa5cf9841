using BraroTec.Peldarel.CommonImaging;
using BraroTec.Peldarel.Imaging.Art;
using BraroTec.Peldarel.Imaging.ImageProcessing.InterfaceImplementation;

namespace BraroTec.Peldarel.Imaging.ImageProcessing.OpenCl
{
    /// <summary>
    /// Adds no noising members of its own, so callers get only what NoisingIPLBase provides, plus a
    /// stored back-reference.
    /// </summary>
    internal class NoisingClass : NoisingIPLBase
    {
        private IPLclass _ipl;

        public NoisingClass(IPLclass ipl)
        {
            _ipl = ipl;
        }

    }
}
