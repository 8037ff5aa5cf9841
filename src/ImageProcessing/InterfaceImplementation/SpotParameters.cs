using BraroTec.Peldarel.CommonImaging;

namespace BraroTec.Peldarel.Imaging.ImageProcessing.InterfaceImplementation
{
    /// <summary>
    /// Class stores spot parameters
    /// </summary>
    public class SpotParameters
    {
        /// <summary>
        /// center of the spot
        /// </summary>
        public PointDouble Center = new PointDouble();

        /// <summary>
        /// cross section along X and Y
        /// </summary>
        public PointDouble CrossSection = new PointDouble();

        /// <summary>
        /// constructor
        /// </summary>
        public SpotParameters()
        {
        }

        /// <summary>
        /// Fills the object from center and cross section
        /// </summary>
        /// <param name="center"></param>
        /// <param name="xSection"></param>
        public SpotParameters(PointDouble center, PointDouble xSection)
        {
            // Replaces the default points with the supplied objects. A null argument leaves that
            // field null.
            Center = center;
            CrossSection = xSection;
        }

        /// <summary>
        /// Fills the object from 4 elements of center and cross section
        /// </summary>
        /// <param name="xCenter"></param>
        /// <param name="yCenter"></param>
        /// <param name="xRadius"></param>
        /// <param name="yRadius"></param>
        public SpotParameters(double xCenter, double yCenter, double xRadius, double yRadius)
        {
            // Writes into the PointDouble instances created by the field initializers. The radius
            // arguments land in CrossSection, so they are stored in the same slot as a cross
            // section.
            Center.x = xCenter;
            Center.y = yCenter;
            CrossSection.x = xRadius;
            CrossSection.y = yRadius;
        }
    }
}
