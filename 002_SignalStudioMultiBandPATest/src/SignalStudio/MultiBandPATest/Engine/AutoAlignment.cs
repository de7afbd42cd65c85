/*
 * Estimates a fixed delay when the first playback signal generator is an MXG, using the envelope
 * generator's sample rate. For each of two AWG families, a table of sample rates and delays goes
 * to PolyfitVal with the argument 5, and the result is evaluated at the current rate. Any other
 * combination returns 0.
 */
using Agilent.BasebandStudio.AgtWfmPkgLib2;
using SignalStudio.MultiBandPATest.Models;
using SignalStudio.Engine;
using SignalStudio.Hardware.Playback;

namespace SignalStudio.MultiBandPATest.Engine
{
    public class AutoAlignment
    {
        public static double PreknownDelay(MultiBandPATestApplication app)
        {
            double delayValue = 0;

            // Only the first playback manager decides whether a delay applies.
            SGPlaybackModel model = app.PlaybackManagers[0].CurrentModel as SGPlaybackModel;

            if (ModelNumberInfo.IsMxg(model.SignalGeneratorModel.ModelNumber))
            {
                double SR = app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.SampleRate;

                if (ModelNumberInfo.IsAwg33522(app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.ModelNumber))
                {
                    // fss[k] pairs with delays[k]; delays run from -380 ns at the lowest rate to
                    // -162 ns at the highest.
                    double[] fss = new double[10] { 11520000, 15360000, 19200000, 23040000, 30720000, 46080000, 61440000, 92160000, 153600000, 245800000 };
                    double[] delays = new double[10] { -380.0e-9, -300.0e-9, -255.0e-9, -250.0e-9, -230.0e-9, -210.0e-9, -200.0e-9, -180.0e-9, -170.0e-9, -162.0e-9 };
                    delayValue = SignalStudio.Engine.Numerics.PolyfitVal(fss, delays, 5, SR);
                }
                else if (ModelNumberInfo.IsAwg33622(app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.ModelNumber))
                {
                    // Twelve points reach higher rates; delays run from -1150 ns to -145 ns.
                    double[] fss = new double[12] { 11520000, 15360000, 19200000, 23040000, 30720000, 46080000, 61440000, 92160000, 153600000, 245800000, 368700000, 938000000 };
                    double[] delays = new double[12] { -1150e-9, -910e-9, -750e-9, -650e-9, -520e-9, -395e-9, -325e-9, -265e-9, -210e-9, -175e-9, -165e-9, -145e-9 };
                    delayValue = SignalStudio.Engine.Numerics.PolyfitVal(fss, delays, 5, SR);
                }

            }
            // Stays 0 when the playback generator is not an MXG or the envelope generator matches
            // neither AWG family.
            return delayValue;
        }
    }
}
