/*
 * Compares a measured IQ signal with a reference IQ signal sample by sample, in managed code. For
 * each index, DPD_AM_AM.Run derives output power, input power, their ratio in dB and the phase of
 * output relative to input, and CaculateAPM copies these into caller-provided arrays. At the same
 * time it sums the error energy and the reference energy, and returns their ratio as one relative
 * EVM figure.
 */
using System;

using Microsoft.Win32;

namespace SignalStudio.PATest.Measurement
{
    public class MeasNativeMethods
    {
        #region members

        private const string MeasureMoudleName = "Measurement.dll";

        #endregion

        #region APIs

        /// <summary>
        /// Fills Pout, Pin, PinOverPout and Phase for the first len samples, so all six arrays need
        /// at least len entries; it always returns 0. deltaEVM is sqrt(Σ|sig−ref|² / Σ|ref|²), e.g.
        /// an error energy of 1 over a reference energy of 100 gives 0.1; with len 0 both sums are
        /// 0 and deltaEVM is NaN.
        /// </summary>
        public static int CaculateAPM(int len, Complex[] iqSig, Complex[] iqRef, double[] Pout, double[] Pin, double[] PinOverPout, double[] Phase, ref double deltaEVM)
        {

            System.Console.WriteLine("Pre CaculateAPM, NumOfInputSamples = " + len);
            DPD_AM_AM AM_AM = new DPD_AM_AM();
            double Xout = 0;
            double Xa = 0;
            double Xb = 0;
            for (int i = 0; i < len; i++)
            {
                AM_AM.OutputSig.Real = iqSig[i].Real;
                AM_AM.OutputSig.Imaginary = iqSig[i].Imaginary;

                AM_AM.InputSig.Real = iqRef[i].Real;
                AM_AM.InputSig.Imaginary = iqRef[i].Imaginary;

                AM_AM.Run();

                Pout[i] = AM_AM.Pout;
                Pin[i] = AM_AM.Pin;
                // PinOverPout receives Run's output-over-input ratio in dB.
                PinOverPout[i] = AM_AM.PoutOverPin;
                Phase[i] = AM_AM.Phase;
                Xa += (iqSig[i].Real - iqRef[i].Real) * (iqSig[i].Real - iqRef[i].Real) + (iqSig[i].Imaginary - iqRef[i].Imaginary) * (iqSig[i].Imaginary - iqRef[i].Imaginary);
                Xb += iqRef[i].Real * iqRef[i].Real + iqRef[i].Imaginary * iqRef[i].Imaginary;
            }
            Xout = Xa / Xb;
            deltaEVM = Math.Sqrt(Xout);
            System.Console.WriteLine(string.Format("Post CaculateAPM, SUM_EVM = {0}, AVE_EVM = {1}, DELTA_EVM = {2}.", Xa, Xout, deltaEVM));
            return 0;
        }
        #endregion

        #region inner classes

        /// <summary>
        /// Reusable per-sample calculator: set OutputSig and InputSig, call Run, then read the four
        /// results, which each Run overwrites.
        /// </summary>
        class DPD_AM_AM
        {
            public Complex OutputSig;
            public Complex InputSig;
            public double Pout;
            public double PoutOverPin;
            public double Phase;
            public double Pin;
            public void Run()
            {
                double sqr_output = OutputSig.Real * OutputSig.Real + OutputSig.Imaginary * OutputSig.Imaginary;
                double sqr_input = InputSig.Real * InputSig.Real + InputSig.Imaginary * InputSig.Imaginary;
                double ratio;
                double phase;
                // Adding 1e-30 keeps the division defined when the input sample is zero; the angle
                // of out/in, in degrees, is the phase shift.
                Complex ratio_index = OutputSig / (InputSig + (double)1e-30);
                phase = (Math.Atan2(ratio_index.Imaginary, ratio_index.Real) / Math.PI * 180);
                // Near-zero output returns fixed values: -100 for both powers, 100 for the ratio
                // and 0 for the phase.
                if (sqr_output < 1e-10)
                {
                    Pout = -100;
                    PoutOverPin = (100);
                    Pin = (-100);
                    Phase = 0;
                    return;
                }
                // Negative angles are shifted by 360, so Phase lies in [0, 360).
                if (phase >= 0)
                {
                    Phase = phase;
                }
                else
                    Phase = phase + 360;
                ratio = sqr_output / sqr_input;
                sqr_output = sqr_output / 100;
                if (sqr_output < 1e-10)
                {
                    Pout = (-100);
                }
                else
                {
                    // The squared magnitude is divided by 100 before 30 + 10·log10, e.g. |x|² = 1
                    // gives 30 + 10·log10(0.01) = 10; values below 1e-10 after scaling are set to
                    // -100.
                    Pout = (30 + 10 * Math.Log10(sqr_output));
                }
                sqr_input = sqr_input / 100;
                if (sqr_input < 1e-10)
                {
                    Pin = (-100);
                }
                else
                {
                    Pin = (30 + 10 * Math.Log10(sqr_input));
                }
                if (ratio < 1e-10)
                {
                    PoutOverPin = (-100);
                }
                else
                {
                    // Ratio of squared magnitudes in dB, e.g. an output power four times the input
                    // gives about 6.02; a ratio below 1e-10 gives -100.
                    PoutOverPin = (10 * Math.Log10((ratio)));
                }
            }
        }

        #endregion
    }
}
