/*
 * Holds one image's raw measurements in the Val* properties, turns them into similarity scores
 * against the reference values and switches of an ImageQualityParams, and combines six of those
 * scores into the total quality TIQ. UpdateQuality with six arguments stores the raw values and
 * then calls the parameterless UpdateQuality, which passes each value through one of the
 * Similarity* functions and stores the result in the matching score property. TIQ only reads the
 * stored scores and Pars.Count, so the scores go stale after a Val* value or Pars changes, until
 * UpdateQuality runs again. The three normalized scores are computed alongside but do not enter
 * TIQ.
 */
using System;
using BraroTec.Peldarel.CommonImaging;
using System.Drawing;

namespace BraroTec.Peldarel.Imaging
{
    /// <summary>
    /// Image quality description.
    /// </summary>
    public class ImageQualityDescription
    {
        /// <summary>
        /// The filename of the image.
        /// </summary>
       public string filename = "";

        /// <summary>
        /// Image size.
        /// </summary>
        public Size imageSize = new Size(0, 0);

        /// <summary>
        /// Bitdepth of the image.
        /// </summary>
        public int BitDepth = 8;

        /// <summary>
        /// Total image quality.
        /// </summary>
        public double TIQ
        {
            // All six scores enter the product, but after UpdateQuality a disabled measure holds 1
            // (Variance as 1 minus 0), so it leaves the product unchanged and only the Pars.Count
            // enabled scores shape the mean.
            get
            {
                // Geometric mean of the enabled qualities
                double dTIQ = MeanValue * Variance * Symmetry * Noise * Edges * Clipping;
                // Taking the log, dividing by the count and exponentiating gives the Count-th root
                // of the product. Example: only MeanValue 0.25 and Clipping 1.0 enabled, product
                // 0.25, ln gives -1.386, divided by 2 gives -0.693, exp gives 0.5. A zero score
                // makes Log return negative infinity and the result 0; with nothing enabled the
                // division is 0/0 and the result is NaN.
                double invMetric = Math.Log(dTIQ);
                invMetric /= (Pars.Count);
                invMetric = Math.Exp(invMetric);

                return invMetric;
            }
        }

        /// <summary>
        /// Similarity regarding the mean value.
        /// </summary>
        public double MeanValue
        {
            get { return _MeanValue; }
            set { _MeanValue = value; }
        }

        /// <summary>
        /// Similarity regarding the variance.
        /// </summary>
        public double Variance
        {
            get { return _Variance; }
            set { _Variance = value; }
        }

        /// <summary>
        /// Similarity regarding the symmetry.
        /// </summary>
        public double Symmetry
        {
            get { return _Symmetry; }
            set { _Symmetry = value; }
        }

        /// <summary>
        /// Similarity regarding the normalized symmetry.
        /// </summary>
        public double SymmetryNormalized
        {
            get { return _SymmetryNormalized; }
            set { _SymmetryNormalized = value; }
        }

        /// <summary>
        /// Similarity regarding the noise.
        /// </summary>
        public double Noise
        {
            get { return _Noise; }
            set { _Noise = value; }
        }

        /// <summary>
        /// Similarity regarding the normalized noise.
        /// </summary>
        public double NoiseNormalized
        {
            get { return _NoiseNormalized; }
            set { _NoiseNormalized = value; }
        }

        /// <summary>
        /// Similarity regarding the edges.
        /// </summary>
        public double Edges
        {
            get { return _Edges; }
            set { _Edges = value; }
        }

        /// <summary>
        /// Similarity regarding the normalized edges.
        /// </summary>
        public double EdgesNormalized
        {
            get { return _EdgesNormalized; }
            set { _EdgesNormalized = value; }
        }

        /// <summary>
        /// Similarity regarding the clipping.
        /// </summary>
        public double Clipping
        {
            get { return _Clipping; }
            set { _Clipping = value; }
        }

        /// <summary>
        /// Setting of the parameters.
        /// </summary>
        public ImageQualityParams Pars
        {
            // UpdateQuality and TIQ read this on every call, so replacing it or changing its
            // switches affects the next call; a null value makes both throw.
            get { return _Pars; }
            set { _Pars = value; }
        }

        /// <summary>
        /// Mean value.
        /// </summary>
        public double ValMeanValue
        {
            get { return _ValMeanValue; }
            set { _ValMeanValue = value; }
        }

        /// <summary>
        /// Variance.
        /// </summary>
        public double ValVariance
        {
            get { return _ValVariance; }
            set { _ValVariance = value; }
        }

        /// <summary>
        /// Symmetry.
        /// </summary>
        public double ValSymmetry
        {
            get { return _ValSymmetry; }
            set { _ValSymmetry = value; }
        }

        /// <summary>
        /// Noise.
        /// </summary>
        public double ValNoise
        {
            get { return _ValNoise; }
            set { _ValNoise = value; }
        }

        /// <summary>
        /// Edges.
        /// </summary>
        public double ValEdges
        {
            get { return _ValEdges; }
            set { _ValEdges = value; }
        }

        /// <summary>
        /// Clipping.
        /// </summary>
        public double ValClipping
        {
            get { return _ValClipping; }
            set { _ValClipping = value; }
        }

        /// <summary>
        /// Normalized symmetry.
        /// </summary>
        public double ValSymmetryNormalized
        {
            get { return _ValSymmetryNormalized; }
            set { _ValSymmetryNormalized = value; }
        }

        /// <summary>
        /// Normalized noise.
        /// </summary>
        public double ValNoiseNormalized
        {
            get { return _ValNoiseNormalized; }
            set { _ValNoiseNormalized = value; }
        }

        /// <summary>
        /// Normalized edges.
        /// </summary>
        public double ValEdgesNormalized
        {
            get { return _ValEdgesNormalized; }
            set { _ValEdgesNormalized = value; }
        }

        /// <summary>
        /// Total image quality histogram.
        /// </summary>
        public HistogramDescriptor histogramOfImage
        {
            get
            {
                return _histogramOfImage;
            }
            set
            {
                _histogramOfImage = value;
            }
        }

        /// <summary>
        /// Total image quality histogram of gradients.
        /// </summary>
        public HistogramDescriptor histogramOfGradients
        {
            get
            {
                return _histogramOfGradients;
            }
            set
            {
                _histogramOfGradients = value;
            }
        }

        /// <summary>
        /// Total image quality histogram of noise.
        /// </summary>
        public HistogramDescriptor histogramOfNoise
        {
            get
            {
                return _histogramOfNoise;
            }
            set
            {
                _histogramOfNoise = value;
            }
        }

        /// <summary>
        /// Scores start at 1, so TIQ before any UpdateQuality is exp(0) = 1 when at least one
        /// measure is enabled.
        /// </summary>
        private double _MeanValue = 1.0;
        private double _Variance = 1.0;
        private double _Symmetry = 1.0;
        private double _SymmetryNormalized = 1.0;
        private double _Noise = 1.0;
        private double _NoiseNormalized = 1.0;
        private double _Edges = 1.0;
        private double _EdgesNormalized = 1.0;
        private double _Clipping = 1.0;
        private ImageQualityParams _Pars = new ImageQualityParams();

        private double _ValMeanValue = 1.0;
        private double _ValVariance = 1.0;
        private double _ValSymmetry = 1.0;
        private double _ValNoise = 1.0;
        private double _ValEdges = 1.0;
        /// <summary>
        /// _ValClipping starts at 10 while the other raw values start at 1; calling the
        /// parameterless UpdateQuality before setting it scores exp(-10/RefClipping), about
        /// 0.0000454 with the default reference 1.
        /// </summary>
        private double _ValClipping = 10;
        private double _ValSymmetryNormalized = 1.0;
        private double _ValNoiseNormalized = 1.0;
        private double _ValEdgesNormalized = 1.0;

        /// <summary>
        /// The histograms start as new instances, so the getters return non-null until a caller
        /// sets null.
        /// </summary>
        private HistogramDescriptor _histogramOfImage = new HistogramDescriptor();
        private HistogramDescriptor _histogramOfGradients = new HistogramDescriptor();
        private HistogramDescriptor _histogramOfNoise = new HistogramDescriptor();




        /// <summary>
        /// Default constructor.
        /// </summary>
        public ImageQualityDescription() {}

        /// <summary>
        /// Constructor initiating the parameters.
        /// </summary>
        /// <param name="pars">Input parameters.</param>
        public ImageQualityDescription(ImageQualityParams pars)
        {
            // Keeps the caller's instance, not a copy, so later changes to it are seen by
            // UpdateQuality and TIQ.
            Pars = pars;
        }

        /// <summary>
        /// Updates the quality assessment using the passed values.
        /// </summary>
        /// <param name="valMeanValue">Mean value.</param>
        /// <param name="valVariance">Variance value.</param>
        /// <param name="valSymmetry">Symmetry value.</param>
        /// <param name="valNoise">Noise value.</param>
        /// <param name="valEdges">Edges value.</param>
        /// <param name="valClipping">Clipping value.</param>
        public void UpdateQuality(double valMeanValue,
                                  double valVariance,
                                  double valSymmetry,
                                  double valNoise,
                                  double valEdges,
                                  double valClipping)
        {
            // The normalized raw values are not among the arguments; ValSymmetryNormalized and
            // ValEdgesNormalized keep whatever a caller set through their properties.
            ValMeanValue = valMeanValue;
            ValVariance = valVariance;
            ValSymmetry = valSymmetry;
            ValNoise = valNoise;
            ValEdges = valEdges;
            ValClipping = valClipping;

            // Scoring runs right after storing, so the scores match the new values before TIQ is
            // read.
            UpdateQuality();
        }

        /// <summary>
        /// Updates the quality assessment.
        /// </summary>
        public void UpdateQuality() {
           // MeanValue and Symmetry pass 1 as the disabled result; enabled, a value of 0 scores 1
           // and a value equal to the reference scores exp(-1), about 0.368.
           MeanValue = SimilarityExp2(ValMeanValue, Pars.RefMeanValue, Pars.EnableMeanValue,1);
            
           // Variance is 1 minus a cubic decay, so it rises with the value: 0 scores 0,
           // RefVariance scores 1 - exp(-1), about 0.632, and twice it about 0.9997. Disabled,
           // SimilarityExp3 returns 0 and the score becomes 1.
           Variance = 1-SimilarityExp3(ValVariance, Pars.RefVariance, Pars.EnableVariance,0);

            Symmetry = SimilarityExp2(ValSymmetry, Pars.RefSymmetry, Pars.EnableSymmetry,1);

            // Noise does not depend on RefNoise: SimilarityLin returns the raw value when
            // positive, else 0, with no upper bound.
            Noise = SimilarityLin(ValNoise, Pars.RefNoise, Pars.EnableNoise);

            // The reference is divided by RefVariance; with RefVariance 0 and a positive
            // RefSymmetry the reference becomes infinite and any finite value scores 1.
            SymmetryNormalized = SimilarityExp2(ValSymmetryNormalized, Pars.RefSymmetry/Pars.RefVariance, Pars.EnableSymmetry,1);

            // With ValNoise 0.8 and ValVariance 0.5 the ratio is 0.4 and the score 1 - 0.4 = 0.6.
            // If ValVariance is 0 the ratio is infinite or NaN, and SimilarityLin returns 0
            // because neither 1 minus infinity nor NaN is greater than 0.
            double measuredNormalized = (1-ValNoise) / ValVariance;
            double referenceNormalized = (1 - Pars.RefNoise) / Pars.RefVariance;
            NoiseNormalized = SimilarityLin(1-measuredNormalized, 1-referenceNormalized, Pars.EnableNoise);

            EdgesNormalized = SimilaritySin(ValEdgesNormalized, Pars.RefEdges / Pars.RefVariance, Pars.EnableEdges);
            Edges = SimilaritySin(ValEdges, Pars.RefEdges, Pars.EnableEdges);

            // Clipping decays linearly in the exponent: 0 scores 1, RefClipping scores exp(-1),
            // about 0.368, and the sign of the value is dropped.
            Clipping = SimilarityExp(ValClipping, Pars.RefClipping, Pars.EnableClipping);
        }

        /// <summary>
        /// When enabled, clamps the value below at 0 and returns it; when disabled, returns 1. The
        /// result depends on the value alone.
        /// </summary>
        public double SimilarityLin(double value, double reference, bool enabled)
        {
            if (enabled)
            {
                if (value > 0)
                {
                    return value;
                }
                else
                {
                    return 0;
                }
            }
            else
            {
                return 1;
            }
        }

        public double SimilaritySin(double value, double reference, bool enabled)
        {
            if (enabled)
            {
                // The ratio is scaled before the sine, so value equal to reference scores
                // sin(0.534), about 0.509; the score peaks at 1 when value/reference is about
                // 2.94, where the argument reaches pi/2.
                double diff = 0.5340550000000001 * value/reference;
                double Sim = Math.Sin(diff);
                // Max holds the negative half of the sine wave at 0, from a ratio of about 5.88
                // on, and from about 11.77 the wave turns positive again, so a ratio of 12 scores
                // sin(6.41), about 0.125; a value whose sign differs from the reference scores 0.
                Sim = Math.Max(Sim, 0);

                return Sim;
            }
            else
            {
                return 1;
            }

        }

        public double SimilarityExp(double value, double reference, bool enabled)
        {
            if (enabled)
            {
                // A reference of 0 makes any nonzero value score exp(-infinity) = 0, while a value
                // of 0 gives 0/0 and NaN.
                return Math.Exp(-Math.Abs(value) / reference);
            }
            else
            {
                return 1;
            }
        }


        /// <summary>
        /// Returns exp(-(|value|/reference)²), 1 at value 0 and falling faster than SimilarityExp
        /// once past the reference; refValue is what the caller wants a disabled measure to count
        /// as.
        /// </summary>
        public double SimilarityExp2(double value, double reference, bool enabled, double refValue)
        {
            if (enabled)
            {
                double Diff = Math.Abs(value) / reference;
                return Math.Exp(-Diff * Diff);
            }
            else
            {
                return refValue;
            }
        }


        /// <summary>
        /// Like SimilarityExp2 but with a cube, which keeps the result near 1 for values well below
        /// the reference: half the reference gives exp(-0.125), about 0.882.
        /// </summary>
        public double SimilarityExp3(double value, double reference, bool enabled, double refValue)
        {
            if (enabled)
            {
                double Diff = Math.Abs(value) / reference;
                return Math.Exp(-Diff * Diff*Diff);
            }
            else
            {
                return refValue;
            }
        }


        /// <summary>
        /// Calculate the similarity ratio between input and reference.
        /// </summary>
        /// <param name="value">Input value.</param>
        /// <param name="reference">Reference value.</param>
        /// <param name="enabled">Enable or disable similarity calculation</param>
        /// <returns></returns>
        public double Similarity(double value, double reference, bool enabled)
        {
            if (enabled)
            {
                // Computes 2·v·r/(v²+r²), which is 1 when value equals reference and below 1
                // otherwise, since v²+r² is at least 2vr; value 2 and reference 1 give 4/5 = 0.8.
                double a = 2.0*value*reference;
                if (a > 0)
                {
                    double b = value * value + reference * reference;
                    return a / b;
                }
                else
                {
                    // A zero or sign-mismatched pair makes a non-positive and returns 0, which
                    // also avoids dividing by 0 when both are 0.
                    return 0.0;
                }
            }
            else
            {
                return 1;
            }
        }
    }
}
