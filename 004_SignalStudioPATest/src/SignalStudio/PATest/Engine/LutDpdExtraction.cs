/*
 * Builds AM-AM and AM-PM lookup tables for digital predistortion from a pair of time-aligned
 * complex signals: a reference signal and a measured signal. ExtractForApi turns both into
 * magnitudes and a wrapped phase difference. It fits polynomials to them through
 * PolynomialFit1.PolyDataFit, evaluates the fits with poly on an evenly spaced magnitude grid, and
 * writes one entry per grid point into the tables it receives by ref. A new table is filled from
 * the inverse AM-AM fit, while an existing table of matching size is refined by adding the fitted
 * error to its current values. TrimSignal limits the AM-PM fit to a band of reference magnitudes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static SignalStudio.Engine.Numerics;
using DotNumerics.LinearAlgebra.CSLapack;
using SignalStudio;
using SignalStudio.PATest.Measurement;
using SignalStudio.PATest.Models;

namespace SignalStudio.PATest.Engine
{
    public class LutDpdExtraction
    {


        /// <summary>
        /// Working values of the grid loops: normalized grid level, table output magnitude and
        /// table phase.
        /// </summary>
        private double m_AmIn = 0;
        private double m_AmOut = 0;
        private double m_PmOut = 0;
        

        /// <summary>
        /// Set by Initialize; ExtractForApi takes its sizes and orders from its own arguments.
        /// </summary>
        private int m_NumOfInputSamples = 0;
        private int m_LUTSize = 0;

        private int m_AmAmPolyOrder = 0;
        private int m_AmPmPolyOrder = 0;




        public LutDpdExtraction()
        {
        }

        /// <summary>
        /// Records the sizes and polynomial orders in fields and allocates nothing.
        /// </summary>
        public void Initialize(int numberOfInputSamples, int LutSize, int amamPolyOrder, int ampmPolyOrder)
        {
            m_NumOfInputSamples = numberOfInputSamples;
            m_LUTSize = LutSize;

            m_AmAmPolyOrder = amamPolyOrder;
            m_AmPmPolyOrder = ampmPolyOrder;

        }
 
        public void ExtractForApi(Complex[] sigV, Complex[] refV, int lutSize, int amamPolynomialOrder, int ampmPolynomialOrder, LutTypeEnum lutType, ref ModelCollection<AmamMapping> amamlut, ref ModelCollection<SignalStudio.PATest.Models.AmpmMapping> ampmlut, bool bestEffort)
        {
            // Both signals must be non-null and equal in length, else ArgumentNullException; a
            // supplied table whose count differs from lutSize raises ArgumentOutOfRangeException.
            if (sigV == null || refV == null || sigV.Length != refV.Length)
            {
                throw new ArgumentNullException();
            }
            if (amamlut != null && amamlut.Count != lutSize)
            {
                throw new ArgumentOutOfRangeException();
            }
            if (ampmlut != null && ampmlut.Count != lutSize)
            {
                throw new ArgumentOutOfRangeException();
            }
            bool NewDPD = false;
            // If either table is null, both are replaced by lutSize default entries and the run is
            // treated as a new DPD, so the caller's references change.
            if (amamlut == null || ampmlut == null)
            {
                NewDPD = true;
                amamlut = new ModelCollection<AmamMapping>();
                ampmlut = new ModelCollection<SignalStudio.PATest.Models.AmpmMapping>();
                for (int i = 0; i < lutSize; i++)
                {
                    amamlut.Add(new AmamMapping());
                    ampmlut.Add(new SignalStudio.PATest.Models.AmpmMapping());
                }
            }


            int numOfInputSamples = sigV.Length;

            float[] x = new float[numOfInputSamples];
            float[] yam = new float[numOfInputSamples];
            float[] ypm = new float[numOfInputSamples];
            for (int i = 0; i < numOfInputSamples; i++)
            {
                x[i] = refV[i].Magnitude.ToSingle();
                yam[i] = sigV[i].Magnitude.ToSingle();
                // AM-PM samples are the measured phase minus the reference phase in degrees,
                // wrapped by Function.WrapPhase.
                ypm[i] = Function.WrapPhase(sigV[i].PhaseInDegree - refV[i].PhaseInDegree).ToSingle();
                
            }
            // refAmMax scales the normalized grid to the reference's magnitude range and later
            // normalizes Direct tables.
            double refAmMax = x.Max();

            int m = 0;
            int n = 0;
            double i1 = 0;
            double am = 0;
            double[] amamCoe;
            // The x and y arguments are swapped between these two fits. amamCoe maps measured
            // magnitude to reference magnitude, the inverse model used for new tables. amam2Coe
            // maps reference magnitude to measured magnitude, the forward model used to refine
            // existing tables.
            PolynomialFit1.PolyDataFit(out amamCoe, amamPolynomialOrder, yam, x, numOfInputSamples);
            double[] amam2Coe;
            PolynomialFit1.PolyDataFit(out amam2Coe, amamPolynomialOrder, x, yam, numOfInputSamples);

            float[] dx = null;
            float[] dyam = null;
            float[] dypm = null;
            float minimumRange = 0.1f;
            float maximumRange = 1f;
            // Keeps only samples whose reference magnitude lies between 10% and 100% of its peak,
            // so the AM-PM fit leaves out the low-level samples.
            TrimSignal(x, yam, ypm, minimumRange, maximumRange, out dx, out dyam, out dypm);

            double[] ampmCoe = null;
            PolynomialFit1.PolyDataFit(out ampmCoe, ampmPolynomialOrder, dx, dypm, dypm.Length); 

            // bestEffort matters only for a new table; otherwise the else branch handles both new
            // and existing tables.
            if (bestEffort && NewDPD != false)
            {
                for (m = 0; m < lutSize; m++)
                {                  
                    // The grid step is 1/(lutSize-1), giving points from 0 to 1; for example,
                    // lutSize 5 and refAmMax 2 give am = 0, 0.5, 1, 1.5 and 2.
                    m_AmIn = m * (1.0 / (lutSize - 1));
                

                    am = m_AmIn * refAmMax;
                    // The inverse AM-AM fit gives the drive magnitude needed to reach output am;
                    // negative results are clamped to 0.
                    i1 = poly(amamCoe, am);
                    if (i1 > 0)
                    {
                        m_AmOut = i1;                    
                    }
                    else
                    {
                        m_AmOut = 0;
                    }


                    double m_PmOut = 0;
                    // AM-PM is evaluated at the drive level, capped at refAmMax because the fitted
                    // data only reach that peak; the stored phase is the negated fit.
                    if (m_AmOut >= refAmMax)
                        m_PmOut = poly(ampmCoe, refAmMax);
                    else
                        m_PmOut = poly(ampmCoe, m_AmOut);

                    amamlut[m].AMIn = am;
                    amamlut[m].AMOut = m_AmOut;

                    // The AM-PM table's input axis is the AM-AM table's output magnitude, not the
                    // grid point.
                    ampmlut[m].AMIn = m_AmOut;
                    ampmlut[m].PMOut = m_PmOut * -1;


                }
            }
            else
            {
                for (n = 0; n < lutSize; n++)
                {

                    m_AmIn = n * (1.0 / (lutSize - 1));
                      
                    am = m_AmIn * refAmMax;



                    // Here AM-PM is evaluated at the grid point itself rather than at the drive
                    // level as in the bestEffort branch.
                    m_PmOut = poly(ampmCoe, am);
                    if (NewDPD)
                    {
                        m_AmOut = poly(amamCoe, am);
                        if ((double)m_AmOut > 0)
                        {
                            m_AmOut = m_AmOut;                        
                        }
                        else
                        {
                            m_AmOut = 0;
                        }
                        m_PmOut = m_PmOut * -1;
                    }
                    else
                    {                       
                        // i1 is the forward fit's predicted output at am, so am - i1 is the
                        // remaining error, which is added to the current table output. For
                        // example, am 1.0, predicted 0.9 and old AMOut 1.05 give 1.15. The new
                        // phase is the old PMOut minus the newly fitted phase difference.
                        i1 = poly(amam2Coe, am);
                        double de = am - i1 + amamlut[n].AMOut;
                        if ((double)de > 0)
                        {
                            m_AmOut = de;
                        }
                        else
                        {
                            m_AmOut = 0;
                        }
                        
                        m_PmOut = m_PmOut*-1 + ampmlut[n].PMOut;

                    }



                    amamlut[n].AMIn = am;
                    amamlut[n].AMOut = m_AmOut;

                    ampmlut[n].AMIn = m_AmOut;
                    ampmlut[n].PMOut = m_PmOut;

                }
            }
            // Direct tables are normalized: AMIn and AMOut are divided by refAmMax, and the AM-PM
            // input is divided by the largest AMOut. That AM-PM input must be computed before
            // AMOut is rescaled in the following statement.
            if (lutType == LutTypeEnum.Direct)
            {
                double dMax = amamlut.Max(mapping => mapping.AMOut);
                for (int i = 0; i < lutSize; i++)
                {
                    amamlut[i].AMIn = amamlut[i].AMIn/refAmMax;
                    ampmlut[i].AMIn = amamlut[i].AMOut / dMax;

                    amamlut[i].AMOut = amamlut[i].AMOut / refAmMax;

                }
            }

        }
        /// <summary>
        /// Copies the samples whose xam lies within the given fractions of xam's peak, bounds
        /// inclusive, into new arrays that stay index-aligned. With an upper fraction of 1 the peak
        /// sample is always kept, because magnitudes are nonnegative.
        /// </summary>
        private void TrimSignal(float[] xam, float[] yam, float[] ypm, float trimMinimumRange, float trimMaxmumRange, out float[] xamTrimed, out float[] yamTrimed, out float[] ypmTrimed)
        {
            double maxpower = xam.Max();
            float maxamplitude = yam.Max();

            int numOfSamples = xam.Length;
            List<float> xamTrimedList = new List<float>();
            List<float> yamTrimedList = new List<float>();
            List<float> ypmTrimedList = new List<float>();
            float minlimitation = (float)(trimMinimumRange * maxpower);
            float maxlimitation = (float)(trimMaxmumRange * maxpower);

            for (int i = 0; i < numOfSamples; i++)
            {
                if (xam[i] >= minlimitation && xam[i] <= maxlimitation)
                {
                    xamTrimedList.Add(xam[i]);
                    yamTrimedList.Add(yam[i]);
                    ypmTrimedList.Add(ypm[i]);
                }
            }
            xamTrimed = xamTrimedList.ToArray();
            yamTrimed = yamTrimedList.ToArray();
            ypmTrimed = ypmTrimedList.ToArray();

        }
        /// <summary>
        /// Sums coef[i]*x^i, with coef in ascending power order as PolyDataFit returns them; for
        /// example, {1,2,3} at x=2 gives 1+4+12 = 17.
        /// </summary>
        double poly(double[] coef, double x)
        {
            double y = 0;
            for (int i = 0; i < coef.Length; i++)
            {
                y += coef[i] * Math.Pow(x, i);
            }
            return y;
        }        
    }   
}
