/*
 * Builds a lookup-table predistortion from a single capture. Run passes the input waveform, the
 * captured PA output and the aligned reference to LutExtract. It loads the resulting AM/AM and
 * AM/PM table into the predistorter, runs it to produce Output, and publishes both tables to
 * Storage. LutExtract keeps the usable samples and fits an inverse AM/AM polynomial, adjusting its
 * gain until the predistorted RMS matches the reference RMS. It then fits an AM/PM polynomial,
 * samples both into lutSize points, reshapes the AM/PM tail in Smooth and rescales the table for
 * baseband or absolute-voltage use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SignalStudio;
using SignalStudio.Engine;
using SignalStudio.PATest.Models;

namespace SignalStudio.PATest.Engine
{
    public class LutDpdAlgorithm : DpdAlgorithm
    {
        /// <summary>
        /// Input power, dBm
        /// </summary>
        public double PAInputPowerDB { get; set; }

        /// <summary>
        /// Predistortion LUT type
        /// </summary>
        public LutTypeEnum LutType { get; private set; }

        /// <summary>
        /// Total length of AMAM LUT
        /// </summary>
        public int LutSize { get; private set; }

        /// <summary>
        /// Polynomial order for AMAM LUT
        /// </summary>
        public int AmamOrder { get; private set; }

        /// <summary>
        /// Polynomial order for AMPM LUT
        /// </summary>
        public int AmpmOrder { get; private set; }

        public LutPredistorter Predistorter{ get; private set; }

        /// <summary>
        /// DPD AMAM/AMPM LUT result
        /// </summary>
        public IQLookUpTableModel IQLookUpTableModel { get; private set; }

        public LutDpdAlgorithm(IServiceProvider provider, LutTypeEnum lutType, int lutSize, int amamOrder, int ampmOrder, double paInputPowerDB)
            : base(provider)
        {
            LutType = lutType;
            LutSize = lutSize;
            AmamOrder = amamOrder;
            AmpmOrder = ampmOrder;
            PAInputPowerDB = paInputPowerDB;
            // The predistorter starts with an empty table and applies AM/AM before AM/PM; Run
            // replaces the table with the extracted one before running it.
            Predistorter = new ArbLutPredistorter(provider, LutType, LutApplyModeEnum.AmamThenAmpm, new IQLookUpTableModel(), PAInputPowerDB);
            // The provider must also be a ModelBase, since Run reaches Storage through it; any
            // other provider makes this cast throw.
            app = (ModelBase)provider;
        }

        public override void Run(Connection connection = null)
        {
            //since LUT extraction/algorithm does not require a measurement/evm per iteration,
            //check to make sure only one iteration is being performed for LUT DPD.
            //a user can/may increase the number of iterations, but the algorithm will only be 
            //performed once.
            if (Iteration > 0) return;

            // Input supplies the processed waveform, Captured the PA output and NormalizedPAInput
            // the time-aligned reference used for sample selection and phase.
            var lut = LutExtract(Input.IQArray(), Captured, NormalizedPAInput, LutType, LutSize, AmamOrder, AmpmOrder, PAInputPowerDB);
            IQLookUpTableModel = lut;
            Predistorter.Table = lut;
            Predistorter.PAInputPower = PAInputPowerDB;
            Predistorter.Input = Input;
            Predistorter.Run();
            Output = Predistorter.Output;

            // Because later iterations return early, these entries always hold the tables from the
            // first iteration.
            app.Get<Storage>()["DPD AM LUT"] = lut.AmAm;
            app.Get<Storage>()["DPD PM LUT"] = lut.AmPm;
        }


        public IQLookUpTableModel LutExtract(Complex[] processedWaveform, Complex[] paOutput, Complex[] syncedReferenceWaveform, LutTypeEnum lutType, int lutSize, int amamOrder, int ampmOrder, double paInputPowerDB)
        {
            float[] validPAOutputMagnitude, validAMOut, validPMOut;
            int validCount;
            GetValidData(paOutput, syncedReferenceWaveform, out validPAOutputMagnitude, out validAMOut, out validPMOut, out validCount);

            bool useActualRef = false;
            // With useActualRef fixed to false, the RMS target and the trial predistortion use the
            // processed input magnitudes, not the aligned reference.
            double[] refMag = useActualRef ? syncedReferenceWaveform.Select(x => x.Magnitude).ToArray() : processedWaveform.Select(x => x.Magnitude).ToArray();
            double refRms = Math.Sqrt(refMag.Power());
            double paRms = Math.Sqrt(paOutput.Power());
            // Starting gain is the RMS ratio of PA output to input, e.g. paRms 2.0 over refRms 0.5
            // gives 4; PA magnitudes are divided by it before fitting.
            double gain = paRms / refRms;
            var c = CalculateAmamLutCoeffs(validPAOutputMagnitude, validAMOut, validCount, amamOrder, gain);
            double rmsAterDPD = InternalApply(c, refMag, refRms);
            List<double> scales = new List<double>();
            // Refits at most 10 times, stopping once the predistorted RMS is within 0.0001 of
            // refRms; if that never happens, the last fit is used anyway.
            for (int i = 0; i < 10; i++)
            {
                if (Math.Abs(rmsAterDPD-refRms)<0.0001)
                {
                    break;
                }
                var scale = rmsAterDPD / refRms;
                if (i>0)
                {
                    // A sign change of scale - 1 means the correction overshot, e.g. 1.04 after
                    // 0.97, so the step is damped to their mean, 1.005.
                    if ((scale - 1) * (scales[i - 1] - 1) < 0) //Over compensate
                    {
                        scale = (scale + scales[i - 1]) / 2;
                    }
                }
                scales.Add(scale);
                gain = gain / scale;
                c = CalculateAmamLutCoeffs(validPAOutputMagnitude, validAMOut, validCount, amamOrder, gain);
                rmsAterDPD = InternalApply(c, refMag, refRms);
            }
            var ampmCoeffs = CacluateAmpmLutCoeffs(validAMOut, validPMOut, validCount, ampmOrder);
            Log.Info(c.Join(","));
            Log.Info(ampmCoeffs.Join(","));
            var result = new IQLookUpTableModel();
            result.AmAm.Clear();
            result.AmPm.Clear();
            // Peak predistorted amplitude for full-scale input, which sets the range of the AM/PM
            // input axis.
            double peakAmOut = Polyval(c, 1);
            // With lutSize 5 the step is 0.25, giving inputs 0, 0.25, 0.5, 0.75 and 1.
            double step = 1.0 / (lutSize - 1);

            for (int i = 0; i < lutSize; i++)
            {
                var am = i * step;
                var amam = Polyval(c, am);
                // Negative polynomial output at low amplitude is clamped to zero.
                if (amam < 0) amam = 0;
                result.AmAm.Add(new AmamMapping(am, amam));

                // AM/PM is indexed by predistorted amplitude, so its inputs span 0 to peakAmOut
                // instead of 0 to 1.
                double ampmAmIn = am * peakAmOut;
                result.AmPm.Add(new AmpmMapping() { AMIn = ampmAmIn, PMOut = Polyval(ampmCoeffs, ampmAmIn) });
            }
            Smooth(result, ampmCoeffs, peakAmOut);
            // Baseband tables normalise the AM/PM axis back to 0..1; otherwise both axes are
            // converted to absolute amplitude.
            if (lutType == LutTypeEnum.Baseband)
            {
                foreach (var ampm in result.AmPm)
                {
                    ampm.AMIn /= peakAmOut;
                }
            }
            else
            {
                double ratio = 1/refRms;
                // Converts dBm to watts and then to peak voltage across 50 ohms, V = sqrt(2PR); 0
                // dBm gives sqrt(0.001*100) ≈ 0.316.
                double maxOutput = Math.Sqrt(Math.Pow(10,paInputPowerDB/10)/1000*50*2);
                double factor = maxOutput*ratio;
                for (int i = 0; i < result.AmAm.Count; i++)
                {
                    result.AmAm[i].AMIn *= factor;
                    result.AmAm[i].AMOut *= factor;
                }
                for (int i = 0; i < result.AmPm.Count; i++)
                {
                    result.AmPm[i].AMIn *= factor;
                }
            }
            return result;
        }

        public static double GetAbsolutePeakVoltage(PATestApplication app, double papr)
        {
            var powerLevelDBM = app.SignalGeneratorModel.Amplitude - app.PAModel.LossIn;

            // Uses the same dBm to 50-ohm peak-voltage conversion as LutExtract, with generator
            // amplitude minus PA input loss as the power, then multiplies by papr.
            var v = Math.Sqrt(Math.Pow(10, powerLevelDBM / 10) / 1000 * 50 * 2);
            var peakVoltage = v * papr;
            return peakVoltage;

        }

        /// <summary>
        /// Smooth runs before any rescaling, so it sees AMIn in predistorted-amplitude units; it
        /// rewrites PMOut in place and leaves AMIn unchanged.
        /// </summary>
        private static void Smooth(IQLookUpTableModel result, double[] ampmCoeffs, double peakAmOut)
        {
            int index = 0;
            double maxPMOut = 0;
            // Finds the largest absolute phase among entries whose AMIn lies in (0.8, 1.1); index
            // stays 0 if none qualify, which skips the first branch.
            for (int i = 0; i < result.AmPm.Count; i++)
            {
                if (result.AmPm[i].AMIn > 0.8 && result.AmPm[i].AMIn < 1.1)
                {
                    if (Math.Abs(result.AmPm[i].PMOut) > maxPMOut)
                    {
                        index = i;
                        maxPMOut = Math.Abs(result.AmPm[i].PMOut);
                    }
                }
            }

            if (index >= 1 && index <= result.AmPm.Count - 2)
            {
                double pre = (result.AmPm[index].PMOut - result.AmPm[index - 1].PMOut);
                double next = (result.AmPm[index + 1].PMOut - result.AmPm[index].PMOut);
                
                // A sign change between the two neighbouring differences marks a local peak. From
                // there on, each PMOut becomes the previous value plus a step that shrinks
                // linearly to zero at the last entry, so the curve levels off. The second pass is
                // then skipped.
                if (pre * next < 0 && result.AmPm[index].AMIn > 0.8 && result.AmPm[index].AMIn <= 1)
                {
                    for (int i = index; i < result.AmPm.Count; i++)
                    {
                        var current = result.AmPm[i];
                        var t = current.AMIn;
                        var ratio = Math.Min(1, (t - result.AmPm[index].AMIn) / (result.AmPm[result.AmPm.Count - 1].AMIn - result.AmPm[index].AMIn));
                        current.PMOut = (t - result.AmPm[i - 1].AMIn) * pre * (1 - ratio) + result.AmPm[i - 1].PMOut;
                    }
                    return;
                }
            }


            double pm = Polyval(ampmCoeffs, 1d);
            double lastpm = Polyval(ampmCoeffs,peakAmOut);
            double minOutPM = 0;
            double maxOutPM = 0;
            double preMinOutPM = 0;
            double preMaxOutPM = 0;
            // Tracks the phase range (starting at zero) reached up to AMIn 1 and, separately, the
            // range after also including the entries beyond 1.
            for (int i = 0; i < result.AmPm.Count; i++)
            {
                if (result.AmPm[i].AMIn <= 1)
                {
                    if (result.AmPm[i].PMOut < minOutPM)
                    {
                        minOutPM = result.AmPm[i].PMOut;
                    }
                    if (result.AmPm[i].PMOut > maxOutPM)
                    {
                        maxOutPM = result.AmPm[i].PMOut;
                    }
                    preMinOutPM = minOutPM;
                    preMaxOutPM = maxOutPM;
                }
                else
                {
                    if (result.AmPm[i].PMOut < preMinOutPM)
                    {
                        preMinOutPM = result.AmPm[i].PMOut;
                    }
                    if (result.AmPm[i].PMOut > preMaxOutPM)
                    {
                        preMaxOutPM = result.AmPm[i].PMOut;
                    }                    
                }
            }
            // When the entries beyond AMIn 1 widen that range by more than 3 degrees, the tail is
            // replaced by a tangent at AMIn 1 that flattens out.
            if (Math.Abs(preMinOutPM - minOutPM) > 3 || Math.Abs(preMaxOutPM - maxOutPM) > 3)
            {
                double e = 0.000000001;
                // Forward-difference slope of the AM/PM polynomial at AMIn 1.
                double slope = (Polyval(ampmCoeffs, 1 + e) - pm) / e;
                double targetPM = slope > 0 ? pm + 2 : pm - 2;
                double nomalizedAM = 1;
                double nomalizedPM = Polyval(ampmCoeffs, nomalizedAM);
                double nomalizedInterceptionPM = targetPM;
                double interAM = nomalizedAM + (nomalizedInterceptionPM - nomalizedPM) / slope;
                // The tangent reaches a phase 2 degrees from pm at interAM, and the flattening
                // ends up to 0.3 further. With slope 10, interAM is 1.2, the distance is about
                // 2.01, so am = 1.5.
                double am = interAM + Math.Min(0.3, Math.Sqrt((interAM - nomalizedAM) * (interAM - nomalizedAM) + (nomalizedInterceptionPM - nomalizedPM) * (nomalizedInterceptionPM - nomalizedPM)));
                for (int i = 0; i < result.AmPm.Count; i++)
                {
                    var current = result.AmPm[i];
                    var t = current.AMIn;
                    if (t > 1 && i>1)
                    {
                        
                        // ratio grows from 0 at AMIn 1 to 1 at am, so each step follows the
                        // tangent slope less and less, and the phase stays constant beyond am.
                        var ratio = Math.Min(1, (t - nomalizedAM) / (am - nomalizedAM));
                        current.PMOut = (t - result.AmPm[i - 1].AMIn) * slope * (1 - ratio) + result.AmPm[i - 1].PMOut;
                    }
                }
            }
        }

        /// <summary>
        /// Only the first validCount entries of the output arrays are filled. paOutput is read at
        /// the reference's indices, so it needs at least as many samples.
        /// </summary>
        private static void GetValidData(Complex[] paOutput, Complex[] syncedReferenceWaveform, out float[] validPAOutputMagnitude, out float[] validAMOut, out float[] validPMOut, out int validCount)
        {
            //get rid of the first 10 points and the last 10 points.
            validPAOutputMagnitude = new float[paOutput.Length];
            validAMOut = new float[paOutput.Length];
            validPMOut = new float[paOutput.Length];


            double[] refMag = syncedReferenceWaveform.Select(x => x.Magnitude).ToArray();
            // Samples whose reference magnitude is at most a tenth of its peak are dropped, and
            // the loop also skips 10 samples at each end.
            double maxRefMag = refMag.Max() / 10;
            double refRms = Math.Sqrt(refMag.Power(0, refMag.Length, true));

            int i = 0;

            for (int j = 10; j < refMag.Length - 10; j++)
            {
                if (refMag[j] > maxRefMag)
                {
                    validPAOutputMagnitude[i] = (float)paOutput[j].Magnitude;
                    validAMOut[i] = (float)refMag[j];
                    // Phase error is reference phase minus PA phase in degrees, wrapped by
                    // Function.WrapPhase.
                    validPMOut[i] = (float)Function.WrapPhase(syncedReferenceWaveform[j].PhaseInDegree - paOutput[j].PhaseInDegree);
                    i++;
                }
            }

            validCount = i;
        }

        private static double[] CalculateAmamLutCoeffs(float[] validPAOutputMagnitude, float[] validAMOut, int validCount, int amamPolynomialOrder, double gain)
        {
            // The fit is inverse: PA output magnitude divided by gain is the x value and reference
            // magnitude is the target, giving the input needed for a desired output.
            var x = validPAOutputMagnitude.Select(y => (float)(y / gain)).ToArray();
            double[] lutAmamCoeffs;
            Numerics.PolyDataFit(out lutAmamCoeffs, amamPolynomialOrder, x, validAMOut, Math.Min(validPAOutputMagnitude.Length, validCount + 10));
            return lutAmamCoeffs;
        }

        private static double[] CacluateAmpmLutCoeffs(float[] validAMOut, float[] validPMOut, int validCount, int ampmOrder)
        {
            double[] lutAmpmCoeffs;
            // AM/PM is fitted as phase error against reference magnitude over the valid samples.
            Numerics.PolyDataFit(out lutAmpmCoeffs, ampmOrder, validAMOut, validPMOut, Math.Min(validAMOut.Length, validCount));
            return lutAmpmCoeffs;
        }

        /// <summary>
        /// Applies the AM/AM polynomial to the reference magnitudes and logs RMS before and after,
        /// plus the output at full-scale input 1.
        /// </summary>
        private double InternalApply(double[] polyCoeffs, double[] magBeforeDpd, double rmsBeforeDpd)
        {
            var rmsAfterDPD = CalculateRmsAfterDpd(polyCoeffs, magBeforeDpd, rmsBeforeDpd);
            var peak = Polyval(polyCoeffs, 1);
            Log.Info("RMS before dpd = {0}, RMS after dpd = {1}, Peak = {2}", rmsBeforeDpd, rmsAfterDPD, peak);
            return rmsAfterDPD; //return rms after PD
        }

        private static double CalculateRmsAfterDpd(double[] polyCoeffs, double[] magBeforeDpd, double rmsBeforeDpd)
        {
            var magAfterDpd = magBeforeDpd.Select(x => Polyval(polyCoeffs, x)).ToArray();
            var rmsAfterDpd = Math.Sqrt(magAfterDpd.Power());
            return rmsAfterDpd;
        }

        /// <summary>
        /// Coefficients are in ascending order, coef[i] multiplying x to the power i; an empty
        /// array evaluates to 0.
        /// </summary>
        private static double Polyval(double[] coef, double x)
        {
            double y = 0;
            for (int i = 0; i < coef.Length; i++)
            {
                y += coef[i] * MyPow(x, i);

            }
            return y;
        }

        /// <summary>
        /// Exponentiation by squaring; exp 5 (binary 101) multiplies in num and num^4, and exp 0
        /// returns 1.
        /// </summary>
        private static double MyPow(double num, int exp)
        {
            double result = 1;
            while (exp > 0)
            {
                if (exp % 2 == 1)
                    result *= num;
                exp >>= 1;
                num *= num;
            }
            return result;
        }
    }


}
