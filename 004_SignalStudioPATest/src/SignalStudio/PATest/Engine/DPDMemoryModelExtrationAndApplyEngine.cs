using System;
using SignalStudio.PATest.Models;

namespace SignalStudio.PATest.Engine
{
    /// <summary>
    /// One iteration of the memory polynomial (or Volterra series) DPD by indirect learning:
    /// step 2 lines the captured PA output up with the PA input (<see cref="Synchronization"/>),
    /// step 3 extracts the post-inverse of the PA, the model from the PA output (scaled by the PA gain)
    /// to the PA input (<see cref="MemoryExtractor"/>), and checks it (NMSE),
    /// step 4 applies the model as predistorter to the waveform (<see cref="MemoryPredistorter"/>).
    /// The engine lasts over the iterations: it keeps the power that the last predistorted waveform is played at.
    /// </summary>
    public class DPDMemoryModelExtrationAndApplyEngine
    {
        /// <summary>
        /// The samples left out at either end when the NMSE of the model is calculated.
        /// </summary>
        private const int NmseOffset = 50;

        private readonly double m_PaInputPower;
        private readonly MemoryExtractor m_Extractor;
        private readonly MemoryPredistorter m_Predistorter;
        private double m_PlayedPower;

        /// <summary>
        /// Initializes an instance of the DPDMemoryModelExtrationAndApplyEngine class.
        /// </summary>
        /// <param name="model">The DPD settings (model type, orders, identification algorithm, threshold).</param>
        /// <param name="paInputPower">The power at the PA input of the waveform without DPD, in dBm.</param>
        public DPDMemoryModelExtrationAndApplyEngine(DigitalPredistortionModel model, double paInputPower)
        {
            m_PaInputPower = paInputPower;
            // The first iteration plays the waveform without DPD, so its played power is the PA
            // input power.
            m_PlayedPower = paInputPower;

            // 0 is passed when only odd orders are to be used, 1 otherwise, to both the extractor
            // and the predistorter.
            int nonlinearOrderSelection = model.OddOrdersOnly ? 0 : 1;
            Sync = new Synchronization(model.PowerBackOff, model.Threshold);
            m_Extractor = new MemoryExtractor(null, model.PAModelType, model.ModelIdentificationAlgorithm,
                                              model.MemoryOrder, model.NonlinearOrder, model.CrossTermOrder,
                                              nonlinearOrderSelection, false, model.Threshold);
            m_Predistorter = new MemoryPredistorter(null, model.PAModelType, model.MemoryOrder,
                                                    model.NonlinearOrder, model.CrossTermOrder, nonlinearOrderSelection);
        }

        /// <summary>
        /// Gets the synchronization of the PA output to the PA input (its amplitude gain is the PA gain).
        /// </summary>
        public Synchronization Sync { get; private set; }

        /// <summary>
        /// Gets the PA input lined up with the PA output.
        /// </summary>
        public Complex[] Step2PAInputV { get; private set; }

        /// <summary>
        /// Gets the PA output lined up with the PA input and scaled to its power.
        /// </summary>
        public Complex[] Step2PAOutputV { get; private set; }

        /// <summary>
        /// Gets the coefficients of the extracted model.
        /// </summary>
        public Complex[] Coefficients { get; private set; }

        /// <summary>
        /// Gets the PA input as the extraction lined it up.
        /// </summary>
        public Complex[] Step3PAInV { get; private set; }

        /// <summary>
        /// Gets the PA output as the extraction scaled it (the input of the model).
        /// </summary>
        public Complex[] Step3PAOut { get; private set; }

        /// <summary>
        /// Gets the model applied to the PA output: the PA input as the model gives it back.
        /// </summary>
        public Complex[] Step3Verify_PAInV { get; private set; }

        /// <summary>
        /// Gets the normalized mean square error of the model in dB.
        /// </summary>
        public double NMSE { get; private set; }

        /// <summary>
        /// Gets the waveform without DPD, at the PA input power.
        /// </summary>
        public Complex[] Step4SignalSourceWoDPD { get; private set; }

        /// <summary>
        /// Gets the predistorted waveform.
        /// </summary>
        public Complex[] Step4SignalSourceWDPD { get; private set; }

        /// <summary>
        /// Gets the change of the source amplitude in dB for the predistorted waveform: the source amplitude
        /// is lowered by it so that the PA input has the power that the model was extracted for.
        /// </summary>
        public double Gain2 { get; private set; }

        /// <summary>
        /// Gets the average amplitude that the model takes its input at (stored with the coefficients).
        /// </summary>
        public double Scalefactor { get; private set; }

        /// <summary>
        /// Runs one iteration: synchronization, extraction and predistortion.
        /// </summary>
        /// <param name="activeWaveform">The waveform to be predistorted (without DPD).</param>
        /// <param name="sourceSignal">The part of the played waveform that the capture is of (the PA input).</param>
        /// <param name="capturedSignal">The captured PA output.</param>
        public void Run(Complex[] activeWaveform, Complex[] sourceSignal, Complex[] capturedSignal)
        {
            // Step 2: the PA output lined up with the PA input, at the power the source signal is played at.
            Complex[] paInput;
            Complex[] paOutput;
            // The last played power is used instead of m_PaInputPower, so the PA input is taken at
            // the level that was really played.
            Sync.Initialize(sourceSignal.Length, 0, m_PlayedPower);
            Sync.Run(sourceSignal, capturedSignal, out paInput, out paOutput);
            Step2PAInputV = paInput;
            Step2PAOutputV = paOutput;

            // Step 3: the post-inverse of the PA.
            m_Extractor.Reference = paInput;
            m_Extractor.Captured = paOutput;
            m_Extractor.Run();

            // Copies are kept so that later runs of the extractor do not change this iteration's
            // results.
            Coefficients = (Complex[])m_Extractor.DPD_Coeficients.Clone();
            Step3PAInV = (Complex[])m_Extractor.TimingAjustedRefV.Clone();
            Step3PAOut = (Complex[])m_Extractor.AmplitudeAjustedSigV.Clone();

            // The predistorter shares the Coefficients array itself, not a copy.
            m_Predistorter.Coefficients = Coefficients;
            m_Predistorter.ScaleFactor = 0;
            // Applied to the scaled PA output, the post-inverse should give back the PA input. The
            // NMSE compares the two.
            Step3Verify_PAInV = Apply(Step3PAOut);

            var nmse = new CalNMSEAlg();
            // 50 samples are left out at each end. For example, 10000 samples give 9900 compared,
            // starting at sample 50. The PA input must therefore be longer than 100 samples.
            nmse.Initialize(Step3PAInV.Length - 2 * NmseOffset, NmseOffset);
            NMSE = nmse.Run(Step3Verify_PAInV, Step3PAInV);

            // Step 4: the predistorted waveform, and the source amplitude that plays it at the right power.
            Step4SignalSourceWoDPD = StaticMethods.AdjustPower(activeWaveform, m_PaInputPower);
            Step4SignalSourceWDPD = Apply(Step4SignalSourceWoDPD);
            Scalefactor = StaticMethods.Average(Step4SignalSourceWoDPD);

            // The power of the predistorted waveform follows from its power ratio to the waveform
            // without DPD. For example, at -10 dBm and a ratio of 1.26, it is -9 dBm.
            double predistortedPower = m_PaInputPower +
                                       10 * Math.Log10(Step4SignalSourceWDPD.Power() / Step4SignalSourceWoDPD.Power());
            // For example, with -10 dBm played and -9 dBm predistorted, Gain2 is -1 dB.
            Gain2 = m_PlayedPower - predistortedPower;
            // Kept so that the next Run synchronizes at the power this predistorted waveform is
            // played at.
            m_PlayedPower = predistortedPower;
        }

        private Complex[] Apply(Complex[] waveform)
        {
            Complex[] input = new Complex[waveform.Length];
            // The copy leaves the caller's array (Step3PAOut or Step4SignalSourceWoDPD) as it was.
            Array.Copy(waveform, input, waveform.Length);
            // A zero byte is given for each sample.
            m_Predistorter.Input = new SmallWaveform64(input, new byte[input.Length]);
            m_Predistorter.Run();
            return m_Predistorter.Output.IQArray();
        }
    }
}
