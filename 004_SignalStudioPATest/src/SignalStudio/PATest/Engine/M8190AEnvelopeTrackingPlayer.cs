/*
 * Drives an envelope tracking run on an M8190A by writing settings into the shared App models and
 * then sequencing the I/Q and envelope instruments. UpdateModels chooses the envelope generator's
 * voltage and offset, forces an external trigger on the signal generator, caps its amplitude at
 * the PA input limit plus input loss and, for generated envelopes, copies the I/Q sample clock.
 * Play stops the RF and ARB outputs and aborts the envelope player, couples the envelope delay,
 * downloads and restarts I/Q playback, waits, then downloads and triggers the envelope. All state
 * is shared through App, so the values written by UpdateModels are what the instruments use.
 */
using System.Linq;
using System.Threading;
using SignalStudio.Hardware;
using SignalStudio.Hardware.EnvelopePlayback;
using SignalStudio.Hardware.Playback;
using SignalStudio.Models;
using SignalStudio.PATest.Models;
using Newtonsoft.Json;

namespace SignalStudio.PATest.Engine
{
    /// <summary>
    /// This class tries to abstract the waveform generation and EnvelopeTracking Output
    /// </summary>
    public class M8190AEnvelopeTrackingPlayer : EnvelopeTrackingPlayer
    {
        #region Constructors

        /// <summary>
        /// Initializes an instance of the M8190AEnvelopeTrackingPlayer class.
        /// </summary>
        /// <param name="app">The application.</param>
        public M8190AEnvelopeTrackingPlayer(PATestApplication app)
            : base(app)
        {            
        }
        #endregion

        #region Methods
        protected override void UpdateModels()
        {
            App.Log.WriteLine("Play the envelope waveform and I/Q waveform.");

            double voltage = 0;

            // set initial voltage offset
            double voltageOffset = 0;

            // set the amplitude offset because the M8190A output is differential output
            if (App.EnvelopeTrackingModel.EnvelopeSource == EnvelopeSource.UserDefined)
            {
                // User-defined envelopes keep the generator's own voltage and offset: they are
                // read here and written back unchanged below.
                App.Log.Warning("Envelope Source is UserDefined. Voltage and voltage offset under Envelope Signal Generator block also need to be set by user.");
                voltage = App.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.Voltage;
                voltageOffset = App.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.VoltageOffset;
            }
            else if (App.EnvelopeTrackingModel.EnvelopeSource != EnvelopeSource.UserDefined)
            {
                // For generated envelopes the amplitude is Swing and the offset is the ETPS Vcm,
                // overwriting whatever the generator block held.
                voltage = Swing;

                #region Vcm Related
                voltageOffset = App.EtpsModel.Vcm;
                #endregion
            }

            App.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.Voltage = voltage;

            // set voltage offset
            App.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.VoltageOffset = voltageOffset;

            // set vccpa trigger mode
            #region VCCPA Usage Related
            App.SignalGeneratorModel.TriggerSource = TriggerSource.External;
            #endregion

            // Amplitude is clamped to PAInputPowerLimit + LossIn; with a limit of 5 and LossIn of
            // 2 the ceiling is 7, so an amplitude of 10 becomes 7 while 6 is left unchanged.
            if (App.SignalGeneratorModel.Amplitude > App.PAModel.PAInputPowerLimit + App.PAModel.LossIn)
            {
                App.SignalGeneratorModel.Amplitude = App.PAModel.PAInputPowerLimit + App.PAModel.LossIn;
                App.Log.Warning("PA Input Power Limit under PA block is used to protect your PA from damage. SG's Amplitude is not allowed to be greater than the sum of this parameter and Loss In. ");
            }

            if (App.EnvelopeTrackingModel.EnvelopeSource != EnvelopeSource.UserDefined)
            {
                // A generated envelope's sample rate follows the I/Q sample clock; a user-defined
                // envelope keeps its own rate.
                App.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.SampleRate = App.PlaybackManager.CurrentModel.SampleClock;
            }
        }

        protected override void Play(Connection connection)
        {
            PATestApplication app = App;
            var Envelope = this.Envelope;

            // Both outputs are disabled and the envelope player aborted first, so delay coupling
            // and the I/Q download happen with nothing playing.
            app.PlaybackManager.CurrentModel.RFOutputEnabled = false;

            app.PlaybackManager.CurrentModel.ArbEnabled = false;

            app.EnvelopePlaybackManager.CurrentModel.Abort();

            // The delay adjuster is given the waveform period, the waveform length divided by its
            // sample rate.
            var aligner = new M8190AEtDelayAdjuster(app) { waveformPeriod = app.WaveformModel.WaveformLength / app.WaveformModel.SampleRate };
            aligner.CoupleDelay();


            IQDownloader.Run(connection);

            app.PlaybackManager.CurrentModel.RFOutputEnabled = true;
            app.PlaybackManager.CurrentModel.ArbEnabled = true;

            // I/Q playback is restarted before any envelope work; the envelope side is set up,
            // downloaded and triggered only afterwards.
            app.PlaybackManager.CurrentModel.Play(connection, 1.0);

            // Fixed two-second pause between starting I/Q playback and configuring the envelope
            // output.
            Thread.Sleep(2000);

            // Setup must precede Download, and Trig comes last so the envelope starts only once
            // its waveform is loaded.
            app.EnvelopePlaybackManager.CurrentModel.SetupForEtOuput();

            app.EnvelopePlaybackManager.CurrentModel.Download(Envelope, "Envelope");

            app.EnvelopePlaybackManager.CurrentModel.Trig();
        }

        #endregion
    }
}
