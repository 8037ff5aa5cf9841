/*
 * Forwards image registration and dual-exposure filtering to whichever library the shared IPLClass
 * returns from GetIPL for the first image argument. The library is looked up again on every call,
 * so each image chooses its own backend. Only the filtered registration is run under a lock.
 */
using System.Drawing;
using BraroTec.Peldarel.CommonImaging;
using BraroTec.Peldarel.Imaging.Art;

namespace BraroTec.Peldarel.Imaging.ImageProcessing.InterfaceImplementation
{
    internal class AdvancedIPLclass : AdvancedIPL
    {
        private IPLClass _ipl;
        /// <summary>
        /// Held only by RegistrationWithFilter, so that call is serialized per instance while the
        /// other methods run concurrently.
        /// </summary>
        private object _locker = new object();

        public AdvancedIPLclass(IPLClass ipl)
        {
            _ipl = ipl;
        }

        public PointF Registration(ArtImage img1, ArtImage img2, RegisteringMethod method)
        {
            // The backend is chosen from img1 alone, and img2 is handed to it unchanged.
            return _ipl.GetIPL(img1).Advanced.Registration(img1, img2, method);
        }

        public PointF RegistrationRectangles(ArtImage img1, ArtImage img2, Rectangle rect1, Rectangle rect2, RegisteringMethod method)
        {
            return _ipl.GetIPL(img1).Advanced.RegistrationRectangles(img1, img2, rect1, rect2, method);
        }

        public PointF RegistrationWithFilter(ArtImage img1, ArtImage img2, Rectangle rect1, Rectangle rect2, RegisteringMethod method, RegisteringFilter filter, double strength, double size)
        {
            lock (_locker)
            {
                return _ipl.GetIPL(img1).Advanced.RegistrationWithFilter(img1, img2, rect1, rect2, method, filter, strength, size);
            }
        }

        public void DualExposureFilter(ArtImage srcLR, ArtImage srcHR, ArtImage dst, double GraySigma)
        {
           _ipl.GetIPL(srcLR).Advanced.DualExposureFilter(srcLR, srcHR, dst, GraySigma);
        }
    }
}
