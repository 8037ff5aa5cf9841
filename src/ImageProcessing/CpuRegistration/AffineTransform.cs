/*
 * Holds a 2×3 affine matrix as six doubles, with get/set properties, copying, translation and
 * read-out as an array or text. The six-argument constructor takes values column by column (m00,
 * m10, m01, m11, m02, m12). GetMatrix and ToString give them row by row (m00, m01, m02 / m10, m11,
 * m12).
 */
using System;

namespace BraroTec.Peldarel.Imaging.ImageProcessing.CpuRegistration
{
    public class AffineTransform
    {
        private double _m00;
        private double _m10;
        private double _m01;
        private double _m11;
        private double _m02;
        private double _m12;

        /// <summary>
        /// Starts as the identity: a unit diagonal, with zero shear and zero translation.
        /// </summary>
        public AffineTransform()
        {
            m00 = 1.0;
            m10 = 0.0;
            m01 = 0.0;
            m11 = 1.0;
            m02 = 0.0;
            m12 = 0.0;
        }

        public AffineTransform(double m00, double m10, double m01, double m11, double m02, double m12)
        {
            this.m00 = m00;
            this.m10 = m10;
            this.m01 = m01;
            this.m11 = m11;
            this.m02 = m02;
            this.m12 = m12;
        }

        /// <summary>
        /// Copies the six values, so later changes to transf do not affect this instance.
        /// </summary>
        public void setTransform(AffineTransform transf)
        {
            m00 = transf.m00;
            m10 = transf.m10;
            m01 = transf.m01;
            m11 = transf.m11;
            m02 = transf.m02;
            m12 = transf.m12;
        }

        public double m00
        {
            get
            {
                return _m00;
            }

            set
            {
                _m00 = value;
            }
        }

        public double m10
        {
            get
            {
                return _m10;
            }

            set
            {
                _m10 = value;
            }
        }

        public double m01
        {
            get
            {
                return _m01;
            }

            set
            {
                _m01 = value;
            }
        }

        public double m11
        {
            get
            {
                return _m11;
            }

            set
            {
                _m11 = value;
            }
        }

        public double m02
        {
            get
            {
                return _m02;
            }

            set
            {
                _m02 = value;
            }
        }

        public double m12
        {
            get
            {
                return _m12;
            }

            set
            {
                _m12 = value;
            }
        }

        /// <summary>
        /// Returns a new 2×3 array on each call, with row 0 = m00, m01, m02 and row 1 = m10, m11,
        /// m12, so editing it leaves the transform unchanged.
        /// </summary>
        public double[,] GetMatrix()
        {
            double[,] m = { { m00, m01, m02}, { m10, m11, m12 } };
            return m;
        }

        /// <summary>
        /// Replaces the translation rather than adding to it, and leaves the other four entries
        /// alone: translate(5, 3) on the identity gives [1, 0, 5] [0, 1, 3], and a later
        /// translate(2, 2) makes m02 = 2, not 7.
        /// </summary>
        public void translate(double x, double y)
        {
            m02 = x;
            m12 = y;
        }

        public double getTranslateX()
        {
            return m02;
        }

        public double getTranslateY()
        {
            return m12;
        }

        public double getScaleX()
        {
            return m00;
        }

        public double getScaleY()
        {
            return m11;
        }

        public double getShearX()
        {
            return m01;
        }

        public double getShearY()
        {
            return m10;
        }

        public override string ToString()
        {
            return String.Format("[{0}, {1}, {2}] [{3}, {4}, {5}]", m00, m01, m02, m10, m11, m12);
        }
    }
}
