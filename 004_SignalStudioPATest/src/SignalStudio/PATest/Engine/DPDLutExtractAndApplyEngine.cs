using System;
using System.Linq;
using SignalStudio.PATest.Models;

namespace SignalStudio.PATest.Engine
{
    /// <summary>
    /// One iteration of the LUT DPD: the captured PA output is lined up with the PA input
    /// (<see cref="Synchronization"/>), the AM/AM and AM/PM predistortion tables are extracted from them
    /// (<see cref="LutDpdExtraction"/>; from the second iteration on they are corrected by the remaining error),
    /// the selected LUT of the DPD settings takes them, and they are applied to the waveform
    /// (<see cref="DpdIQLutApplicationAlg"/>).
    /// </summary>
    public class DPDLutExtractAndApplyEngine
    {
        /// <summary>
        /// The settings are read at each run, so changes to the LUT size, orders, LUT type or apply
        /// mode between iterations take effect on the next Run.
        /// </summary>
        private readonly DigitalPredistortionModel m_Model;
        private readonly double m_PaInputPower;
        private readonly LutDpdExtraction m_Extraction;

        /// <summary>
        /// Initializes an instance of the DPDLutExtractAndApplyEngine class.
        /// </summary>
        /// <param name="model">The DPD settings (LUT size and type, polynomial orders, apply mode).</param>
        /// <param name="paInputPower">The power at the PA input in dBm.</param>
        public DPDLutExtractAndApplyEngine(DigitalPredistortionModel model, double paInputPower)
        {
            m_Model = model;
            m_PaInputPower = paInputPower;
            m_Extraction = new LutDpdExtraction();
            // One Synchronization serves every call; Synchronize initializes it again each time
            // with the length of the reference.
            Sync = new Synchronization(model.PowerBackOff, model.Threshold);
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
        /// Gets the predistorted waveform.
        /// </summary>
        public Complex[] Step4SignalSourceWDPD { get; private set; }

        /// <summary>
        /// Lines a captured PA output up with a (periodic) waveform, from the sample where the capture was triggered.
        /// </summary>
        /// <param name="waveform">The waveform (one period), e.g. the waveform before CFR.</param>
        /// <param name="captured">The captured PA output.</param>
        /// <param name="triggerDelay">The sample of the waveform where the capture starts.</param>
        public void SyncOnly(Complex[] waveform, Complex[] captured, int triggerDelay)
        {
            int length = captured.Length;
            Complex[] reference = new Complex[length];
            for (int i = 0; i < length; i++)
            {
                // The waveform repeats, so the reference wraps round to its start when the capture
                // runs past the end of one period. For example, with a period of 1000 samples and
                // a trigger delay of 900, capture sample 150 is lined up with waveform sample 50.
                reference[i] = waveform[(triggerDelay + i) % waveform.Length];
            }

            Synchronize(reference, captured);
        }

        /// <summary>
        /// Runs one iteration: synchronization, extraction of the tables and predistortion.
        /// </summary>
        /// <param name="activeWaveform">The waveform to be predistorted (without DPD).</param>
        /// <param name="sourceSignal">The part of the waveform without DPD that the capture is of.</param>
        /// <param name="capturedSignal">The captured PA output.</param>
        /// <param name="amamMappings">The AM/AM table: null for a new extraction, else the table to correct.</param>
        /// <param name="ampmMappings">The AM/PM table: null for a new extraction, else the table to correct.</param>
        /// <param name="bestEffort">True to extract the tables in one go (a single iteration).</param>
        public void Run(Complex[] activeWaveform, Complex[] sourceSignal, Complex[] capturedSignal,
                        ref ModelCollection<AmamMapping> amamMappings, ref ModelCollection<AmpmMapping> ampmMappings,
                        bool bestEffort)
        {
            // Both Step2 arrays are replaced here, before the extraction reads them.
            Synchronize(sourceSignal, capturedSignal);

            // The tables are extracted (and corrected over the iterations) in volts at the PA input.
            m_Extraction.ExtractForApi(Step2PAOutputV, Step2PAInputV, m_Model.LutSize, m_Model.AmAmPolynomialOrder,
                                       m_Model.AmPmPolynomialOrder, LutTypeEnum.Absolute, ref amamMappings,
                                       ref ampmMappings, bestEffort);

            // Tables that are not absolute are normalized: AM/AM to the peak of the PA input,
            // AM/PM to the peak of the AM/AM output.
            var amam = new ModelCollection<AmamMapping>();
            var ampm = new ModelCollection<AmpmMapping>();
            // With both peaks at 1.0, absolute tables pass through unchanged.
            double inputPeak = 1.0;
            double outputPeak = 1.0;
            if (m_Model.LutType != LutTypeEnum.Absolute)
            {
                inputPeak = Step2PAInputV.MaxMagnitude();
                // The output peak is taken from the freshly extracted AM/AM table. Max throws if
                // that table is empty.
                outputPeak = amamMappings.Max(mapping => mapping.AMOut);
            }

            // The AM/PM table is indexed with the AM/AM count, so both tables must hold the same
            // number of entries.
            for (int i = 0; i < amamMappings.Count; i++)
            {
                // Input and output are divided by the same peak, so the gain of each entry is
                // kept. For example, with a peak of 0.5 V, (0.25, 0.3) becomes (0.5, 0.6).
                amam.Add(new AmamMapping(amamMappings[i].AMIn / inputPeak, amamMappings[i].AMOut / inputPeak));
                // Only the amplitude axis is scaled; the phase stays as extracted.
                ampm.Add(new AmpmMapping(ampmMappings[i].AMIn / outputPeak, ampmMappings[i].PMOut));
            }

            // With no LUT selected, the tables are still applied but are not stored in the
            // settings.
            IQLookUpTableModel lut = m_Model.GetSelectedLutModel();
            if (lut != null)
            {
                // Clearing first leaves the LUT holding exactly this iteration's tables. The new
                // entries are separate objects from the ones passed on to Apply.
                lut.AmAm.Clear();
                lut.AmPm.Clear();
                for (int i = 0; i < amam.Count; i++)
                {
                    lut.AmAm.Add(new AmamMapping(amam[i].AMIn, amam[i].AMOut));
                    lut.AmPm.Add(new AmpmMapping(ampm[i].AMIn, ampm[i].PMOut));
                }
            }

            var application = new DpdIQLutApplicationAlg();
            // The normalized copies are applied. The ref tables stay in volts, and the next
            // iteration corrects them.
            Step4SignalSourceWDPD = application.Apply(activeWaveform, amam, ampm, m_Model.LutApplyMode,
                                                      m_Model.LutType, m_PaInputPower);
        }

        private void Synchronize(Complex[] reference, Complex[] captured)
        {
            Complex[] paInput;
            Complex[] paOutput;
            // The PA input power given here is the power the PA output is scaled to.
            Sync.Initialize(reference.Length, 0, m_PaInputPower);
            Sync.Run(reference, captured, out paInput, out paOutput);
            Step2PAInputV = paInput;
            Step2PAOutputV = paOutput;
        }
    }
}
