/*
 * Measures timing skew offline: it aligns a captured waveform to the generated one, logs delta
 * EVM, saves the magnitude and per-sample gain to .mat files, and correlates low-magnitude samples
 * with below-average gain to estimate the delay in samples and seconds.
 */
using SignalStudio.Engine;
using SignalStudio.PATest.Models;
using System;
using System.Linq;
using SignalStudio.Hardware.EnvelopePlayback;

namespace SignalStudio.PATest.Engine
{
    public class AutoAlignmentTest : EngineBase
    {
        PATestApplication app;
        public AutoAlignmentTest(PATestApplication app)
        {
            this.app = app;
        }
        public override void Initialize()
        {
        }
        public override void Run(Connection connection = null)
        {
            double sampleRate = app.CaptureManager.CurrentModel.SampleRate;
            var generator = new WaveformGenerator(app);
            generator.Generate();
            var w1 = generator.ActiveWaveform;
            var x1 = app.CaptureManager.CurrentModel.Capture();
            var offset = x1.RawSync(w1);
            // Cuts the generated waveform to the capture's length, starting at the sync offset.
            var w1c = w1.Range(-offset, -offset + x1.Length - 1);
            var wmatch = w1c;
            WaveformSync.DelayAdjust(x1.Length, x1, wmatch);
            var coeff = Function.CalculateCoefficient(x1, wmatch);
            var wmatchf = wmatch.Select(x => x * coeff).ToArray();
            var rmsError = StaticMethods.CalculateDeltaEvm(wmatchf, x1);
            app.Log.WriteLine("Detla EVM = " + rmsError);
            // Per-sample gain is the captured magnitude divided by the scaled reference magnitude.
            var rm2 = x1.Zip(wmatchf, (x, y) => x.Magnitude / y.Magnitude).ToArray();
            var w1_r = wmatchf.Select(x => (double)x.Magnitude).ToArray();
            new MatlabDataFile(@"C:\Temp\r.mat", "r").WriteDouble(w1_r);
            new MatlabDataFile(@"C:\Temp\g.mat", "g").WriteDouble(rm2);
            double rms_r2 = Math.Sqrt(w1_r.Sum(x => x * x) / w1_r.Length);
            double relativeThreshold = 0.5;
            // With a threshold of 0.5, reference samples above half the RMS magnitude are zeroed,
            // which keeps only the low-envelope part.
            double r2_max = rms_r2 * (1 - relativeThreshold);
            var x1_r = w1_r.Select(x => x > r2_max ? 0 : x).ToArray();

            double g_mean = rm2.Sum() / rm2.Length;
            var x1_g = rm2.Select(x => x > g_mean ? 0 : x).ToArray();
            var result = WaveformSync.DelayAdjust(x1_r.Length, x1_r, x1_g);
            // The sample offset is converted to seconds; for example, 3 samples at 100 MHz give 30
            // ns.
            var deltaT = result / sampleRate;
            app.Log.WriteLine(string.Format("{0} samples, {1} s", result, deltaT));
        }
    }
}
