/*
 * Removes a constant phase offset between a measured signal and its reference. Do averages the
 * wrapped phase difference over mid-level samples and rotates every sample of SigV in place by the
 * negative of that average.
 */
using System;
using SignalStudio;

namespace SignalStudio.PATest.Engine
{
    public class PhaseErrorCompensation
    {
        public PhaseErrorCompensation()
        {
        }

        public void Do(Complex[] RefV, ref Complex[] SigV)
        {
            // Both arrays must be non-null and equal in length, else ArgumentNullException; the
            // array reference is kept and only its elements change.
            if (SigV == null || RefV == null || SigV.Length != RefV.Length)
            {
                throw new ArgumentNullException();
            }
            int numOfInputSamples = SigV.Length;
            double[] x = new double[numOfInputSamples];
            double[] ypm = new double[numOfInputSamples];
            double r = 0;
            for (int i = 0; i < numOfInputSamples; i++)
            {
                x[i] = RefV[i].Magnitude;
                ypm[i] = (double)Function.WrapPhase(SigV[i].PhaseInDegree - RefV[i].PhaseInDegree);
                r = r + x[i];
            }
            r = r / numOfInputSamples;
            double sum1;
            double erroffsetph;
            double erroffsetr;
            sum1 = 0;
            // Samples count only when the reference magnitude lies strictly between 0.3 and 0.7
            // times its mean; if none do, the offset is 0 and SigV is left as it is.
            erroffsetph = 0.3 * r;
            erroffsetr = 0.7 * r;

            int sum2 = 0;
            for (int i = 0; i < numOfInputSamples; i++)
            {
                {
                    if (x[i] > erroffsetph && x[i] < erroffsetr)
                    {
                        sum1 = sum1 + ypm[i];
                        sum2++;
                    }
                }

            }
            sum1 = sum2 > 0 ? sum1 / sum2 : 0;



            // Converts the mean offset from degrees to radians and rotates by its negative; for
            // example, an average of 10 degrees turns each sample by -10 degrees.
            double temp1 = sum1 / 180 * Math.PI;
            double cos1 = Math.Cos(-temp1);
            double sin1 = Math.Sin(-temp1);
            for (int i = 0; i < numOfInputSamples; ++i)
            {
                double tempReal = SigV[i].Real * cos1 - SigV[i].Imaginary * sin1;
                double tempImag = SigV[i].Real * sin1 + SigV[i].Imaginary * cos1;
                SigV[i].Real = tempReal;
                SigV[i].Imaginary = tempImag;
            }

            return;
        }


    }
}
