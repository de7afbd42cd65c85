/*
 * Describes envelope playback hardware in abstract terms, built around one
 * EnvelopeSignalGeneratorModel kept in a model setting. That generator is the only item SubModels
 * yields, so the inherited Driver property resolves to its driver, and Couple forwards every
 * setting change to it. Subclasses must implement Play and SelectWaveform; the other hooks are
 * virtual and by default do nothing or return a fixed result.
 */
using SignalStudio.Hardware.Playback;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace SignalStudio.Hardware.EnvelopePlayback
{
    public abstract class EnvelopePlaybackModel : HardwareModel
    {
        /// <summary>
        /// Backing setting for the generator sub model, given an initial value so that a freshly
        /// built playback model already has a generator.
        /// </summary>
        public Setting<EnvelopeSignalGeneratorModel> EnvelopeSignalGeneratorModelSetting = CreateModelSetting((EnvelopePlaybackModel model) => model.EnvelopeSignalGeneratorModel)
                                                    .Init(new EnvelopeSignalGeneratorModel());

        public EnvelopeSignalGeneratorModel EnvelopeSignalGeneratorModel
        {
            get { return EnvelopeSignalGeneratorModelSetting.Value; }
            set { EnvelopeSignalGeneratorModelSetting.Value = value; }
        }
        
        // Check if envelope playback model can support realtime chipset
        public virtual bool CanSupportRealtime()
        {
            return false;
        }

        public override void Couple(Setting currentSetting)
        {
            this.EnvelopeSignalGeneratorModel.Couple(currentSetting);
        }

        public override IEnumerable<InstrumentModel> SubModels()
        {
            yield return EnvelopeSignalGeneratorModel;
        }

        public virtual bool Download(byte[] array, string instrumentFileName) // = default waveform file name
        {                    
            // The result of Connect is ignored; IsConnected alone decides the outcome. When
            // connected, the bytes go to the generator's driver, viewed as an
            // ArbitraryWaveformGenerator, with true as the final argument, and the method reports
            // true.
            Connect();
            if (IsConnected)
            {
                var driver = this.EnvelopeSignalGeneratorModel.Driver as ArbitraryWaveformGenerator;
                driver.Download(array, instrumentFileName, true);
                return true;
            }
            return false;
        }

        public virtual void Abort()
        {
        }

        public virtual void Trig()
        {
        }

        public abstract void Play(Connection connection);

        public abstract void SelectWaveform(Connection connection, string waveformName);

        public virtual bool Download(float[] array, string instrumentFileName) // = default waveform file name
        {                    
            return true;
        }

        public virtual void SetupForEtOuput()
        {
        }
    }
}
