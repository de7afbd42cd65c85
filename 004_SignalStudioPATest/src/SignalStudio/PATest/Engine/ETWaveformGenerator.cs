/*
 * Extends WaveformGenerator for envelope tracking: besides the I/Q waveform it produces a float
 * envelope waveform through an ET helper and plays both on the instruments. EnvelopeSource decides
 * which I/Q data the envelope comes from. Generate uses the unpredistorted waveform, a
 * user-defined envelope is calculated with no I/Q input, and the predistorted case waits until
 * WaveformDownload, when the waveform being played is known. A download also sets the trigger
 * mode, caps the generator amplitude, sends the ET settings and then plays.
 */
using System;
using System.Linq;
using SignalStudio.PATest.Models;

namespace SignalStudio.PATest.Engine
{
    public class ETWaveformGenerator : WaveformGenerator
    {
        private ET et;
        /// <summary>
        /// Shared by Generate, WaveformDownload and SelectWaveformWoDPD, and exposed through
        /// ETWaveform. It stays null until one of them calculates it.
        /// </summary>
        private float[] etWaveform;

        public ETWaveformGenerator(PATestApplication app)
            : base(app)
        {
            et = new ET(app);
        }

        public float[] ETWaveform
        {
            get { return etWaveform; }
        }

        public override bool Generate()
        {
            App.Log.WriteLine("Prepare the I/Q waveform.");

            // The base call prepares ActiveWaveform, which the envelope is calculated from. Its
            // return value is ignored, and this method always returns true.
            base.Generate();

            App.Log.WriteLine("Calculate the envelope waveform.");

            if (App.EnvelopeTrackingModel.EnvelopeSource == SignalStudio.PATest.Models.EnvelopeSource.Unpredistorted)
            {
                etWaveform = et.Calculate(ActiveWaveform.ToComplexFArray());
            }
            else if (App.EnvelopeTrackingModel.EnvelopeSource == SignalStudio.PATest.Models.EnvelopeSource.UserDefined)
            {
                etWaveform = et.Calculate(null);
            }
            else
            {
                // For the predistorted source the envelope is left null here and calculated in
                // WaveformDownload.
                etWaveform = null;
            }

            return true;
        }

        public override bool WaveformDownload(Connection connection, string waveformName, Complex[] activeWaveform)
        {
            // Stored first so that PlayedWaveform, read below for the predistorted envelope,
            // refers to this waveform.
            m_PlayedWaveform = activeWaveform;

            AlignPower(activeWaveform);

            if (App.EnvelopeTrackingModel.EnvelopeSource == SignalStudio.PATest.Models.EnvelopeSource.Predistorted)
            {
                etWaveform = et.Calculate(PlayedWaveform.ToComplexFArray());
            }

            App.Log.WriteLine("Play the envelope waveform and I/Q waveform.");

            // If EET, use external trigger; If regular ET, only use internal trigger.
            if (App.EnvelopeTrackingModel.Enabled && App.EnvelopeTrackingModel.TriggerMaster == TriggerMaster.EnvelopeSignalGenerator)
            {                
                // Both branches use single-shot continuous triggering. When the envelope generator
                // is master, the I/Q generator waits for an external positive trigger; otherwise
                // it triggers internally.
                App.SignalGeneratorModel.TriggerType = SignalStudio.TriggerType.Continuous;
                App.SignalGeneratorModel.Continuous = SignalStudio.Continuous.Single;
                App.SignalGeneratorModel.TriggerSource = SignalStudio.TriggerSource.External;

                App.SignalGeneratorModel.ExternalSource = SignalStudio.ExternalSource.Between;
                App.SignalGeneratorModel.ExternalPolarity = SignalStudio.Polarity.Positive;
            }
            else
            {
                App.SignalGeneratorModel.TriggerType = SignalStudio.TriggerType.Continuous;
                App.SignalGeneratorModel.Continuous = SignalStudio.Continuous.Single;
                App.SignalGeneratorModel.TriggerSource = SignalStudio.TriggerSource.Internal;
            }

            // The amplitude is capped at PAInputPowerLimit + LossIn. For example, a limit of 10
            // dBm with 2 dB LossIn allows at most 12 dBm; a higher value is lowered and a warning
            // is logged.
            if (App.SignalGeneratorModel.Amplitude > (App.PAModel.PAInputPowerLimit + App.PAModel.LossIn))
            {
                App.SignalGeneratorModel.Amplitude = App.PAModel.PAInputPowerLimit + App.PAModel.LossIn;
                App.Log.Warning("PA Input Power Limit under PA block is used to protect your PA from damage. SG's Amplitude is not allowed to be greater than the sum of this parameter and Loss In. ");
            }

            // ET instrument settings are sent before playback starts.
            et.UpdateToInstruments(connection, false);

            // Build SW Package and play it.
            SmallWaveform32 basebandWaveform = new SmallWaveform32(activeWaveform.ToComplexFArray());
            // Markers from ActiveMarker are written starting at sample 0.
            basebandWaveform.WriteMarkers(0, ActiveMarker);
            et.PlayInstruments(connection, basebandWaveform, etWaveform);

            PlayedFile = basebandWaveform.OutputFileName;

            App.Log.WriteLine("Play complete.");

            return true;
        }

        /// <summary>
        /// Plays ActiveWaveform without predistortion. The envelope is recalculated from
        /// ActiveWaveform whatever EnvelopeSource is set to. Unlike WaveformDownload, this path
        /// does no trigger setup, amplitude cap or UpdateToInstruments before playing. The played
        /// name and statistics are then copied from the active waveform.
        /// </summary>
        public override bool SelectWaveformWoDPD(Connection connection)
        {
            string wfmName = WaveformName;

            etWaveform = et.Calculate(ActiveWaveform.ToComplexFArray());

            SmallWaveform32 basebandWaveform32 = new SmallWaveform32(ActiveWaveform.ToComplexFArray());
            basebandWaveform32.WriteMarkers(0, ActiveMarker);
            et.PlayInstruments(connection, basebandWaveform32, etWaveform);

            PlayedWaveform = ActiveWaveform;
                        
            PlayedWaveformAverage = ActiveWaveformAverage;
            PlayedWaveformPAPR = ActiveWaveformPAPR;

            App.UpdateSARefPower(m_PlayedWaveformPAPR);

            PlayedWaveformName = WaveformName;

            return true;
        }
    }
}
