/*
 * Builds a test waveform by reading a file and passing it through marker building, resampling,
 * optional burst-shape masking, filtering, an optional circular shift and crest factor reduction,
 * then plays it to a power amplifier and captures what comes back. Run starts that chain and an
 * optional carrier frequency offset measurement in parallel, then takes one of three paths: plain
 * play and measure, predistortion from a stored coefficient table, or iterative extraction and
 * predistortion. All paths share one PulseSync, whose synced pair is overwritten on each Run, and
 * the frequencyOffset field, which every capture step reads to undo the measured offset.
 * PlayWaveform always resets ReferenceDownloader.Waveform to Cfr.Output before playing, so the
 * reference waveform tracks the last CFR result. Measurement calls drop OFFSET samples from each
 * end of the synced arrays before analysis.
 */
using SignalStudio.Engine;
using SignalStudio.Hardware.Calibration;
using SignalStudio.Hardware.Capture;
using SignalStudio.Hardware.Playback;
using SignalStudio.PATest.Models;
using System;
using System.Threading.Tasks;

namespace SignalStudio.PATest.Engine
{
    public class BasicEngine : EngineBase
    {
        /// <summary>
        /// Samples dropped from each end of a synced array before measuring: for a 4096-sample
        /// array, analysis starts at index 30 and covers 4096 - 60 = 4036 samples.
        /// </summary>
        private const int OFFSET = 30;
        /// <summary>
        /// Carrier frequency offset found by GetCarrierFrequencyOffset in the current Run; zero
        /// means captures are left unshifted.
        /// </summary>
        private double frequencyOffset = 0;

        public PATestApplication App { get; private set; }

        public SignalStudio.Engine.WaveformReader WaveformReader { get; private set; }

        public SignalStudio.Engine.MarkerBuilder MarkerBuilder { get; private set; }

        public SignalStudio.Engine.Resampler Resampler { get; private set; }

        public SignalStudio.Engine.Filter Filter { get; private set; }

        public SignalStudio.Engine.Cfr Cfr { get; private set; }

        /// <summary>
        /// Plays the non-predistorted waveform; PlayWaveform fills its Waveform from Cfr.Output on
        /// each call.
        /// </summary>
        public IQDownloader ReferenceDownloader { get; private set; }

        public WaveformCapture ReferenceCapture { get; private set; }

        public DpdAlgorithm DpdAlgorithm { get; private set; }

        /// <summary>
        /// Shared between the reference and predistorted captures; each Run replaces
        /// SyncedReference and SyncedCaptured, and ExtractAndApply relies on the last result to
        /// feed the next DPD iteration.
        /// </summary>
        public PulseSync PulseSync { get; private set; }

        public Predistorter Predistorter { get; private set; }

        public WaveformCapture DpdCapture { get; private set; }

        /// <summary>
        /// Plays the predistorted waveform; its Waveform stays null until a predistorter or DPD
        /// algorithm output is assigned, which PlayWaveform checks for.
        /// </summary>
        public IQDownloader DpdDownloader { get; private set; }

        public EnvelopeGenerator EnvelopeGenerator { get; private set; }

        public EnvelopeTrackingPlayer EnvelopeTrackingPlayer { get; private set; }

        public SignalStudio.Engine.BurstShapeMasking BurstShapeMasking { get; private set; }

        /// <summary>
        /// Creates every processing block through the factory and registers it with the base
        /// engine, using separate downloader and capture instances so reference and predistorted
        /// results are held apart.
        /// </summary>
        public BasicEngine(PATestApplication app)
            : base(app)
        {
            this.App = app;

            this.Handler = app.RaiseDataChanged;

            this.WaveformReader = this.Register(Factory.CreateFileReader(app));
            this.MarkerBuilder = this.Register(Factory.CreateMarkerBuilder(app));
            this.Resampler = this.Register(Factory.CreateResampler(app));
            this.Filter = this.Register(Factory.CreateFilter(app));
            // The CFR block is given the product of the resampling ratio and the source sample
            // rate, read once here: a ratio of 2 at 100 MHz gives 200 MHz.
            this.Cfr = this.Register(Factory.CreateCfr(app, app.WaveformModel.ResamplingRatio * app.WaveformModel.SampleRate));
            this.ReferenceDownloader = this.Register(Factory.CreateDownloader(app));
            this.ReferenceCapture = this.Register(Factory.CreateWaveformCapture(app));
            this.PulseSync = this.Register(Factory.CreatePulseSync(app));
            this.DpdAlgorithm = this.Register(Factory.CreateDpdAlgorithm(app));
            this.Predistorter = this.Register(Factory.CreatePredistorter(app));
            this.DpdDownloader = this.Register(Factory.CreateDownloader(app));
            this.DpdCapture = this.Register(Factory.CreateWaveformCapture(app));
            this.EnvelopeGenerator = this.Register(Factory.CreateEnvelopeGenerator(app));
            this.EnvelopeTrackingPlayer = this.Register(Factory.CreateEnvelopeTrackingPlayer(app));
            this.BurstShapeMasking = this.Register(Factory.CreateBurstShapeMasking(app));
        }

        /// <summary>
        /// DPD mode decides the path; if DPD is enabled with a mode other than ApplyOnly or
        /// ExtractAndApply, the waveform is generated but nothing is played.
        /// </summary>
        public override void Run(Connection connection = null)
        {
            // Parallel.Invoke returns only after both delegates finish, so Cfr.Output and
            // frequencyOffset are both set before any play path starts.
            Parallel.Invoke(
                () => GenerateCfrOutput(),
                () => GetCarrierFrequencyOffset(connection));

            if (App.DigitalPredistortionModel.Enabled)
            {
                if (App.DigitalPredistortionModel.DpdMode == DpdModeEnum.ApplyOnly)
                {
                    ApplyLut(connection);
                }
                else if (App.DigitalPredistortionModel.DpdMode == DpdModeEnum.ExtractAndApply)
                {
                    ExtractAndApply(connection);
                }
            }
            else
            {
                PlayAndMeasure(connection);
            }
        }

        /// <summary>
        /// Runs the processing chain in a fixed order, each block's Output becoming the next
        /// block's Input, and leaves the normalized result in Cfr.Output for the play paths.
        /// </summary>
        public void GenerateCfrOutput()
        {
            this.Progress("Read the waveform.");
            this.WaveformReader.Run();
            // The reader's sample rate is replaced by the model's value before later blocks use
            // it.
            this.WaveformReader.Output.SampleRate = this.App.WaveformModel.SampleRate;

            this.MarkerBuilder.Input = this.WaveformReader.Output;
            this.MarkerBuilder.Run();

            this.Resampler.Input = this.MarkerBuilder.Output;
            this.Resampler.Run();

            // With masking on, the masking block sits between the resampler and the filter, and
            // the PA enable duty cycle is passed to the playback model.
            if (App.WaveformModel.BurstShapeMask)
            {
                App.PlaybackManager.CurrentModel.BurstShappingMasking = true;
                // Duty cycle is the lead, waveform and lag time divided by the whole frame
                // including the idle interval T4.
                double mFrameEnabled = (App.WaveformModel.T1LeadInterval + App.WaveformModel.T2WaveformInterval + App.WaveformModel.T3LagInterval) / (App.WaveformModel.T1LeadInterval + App.WaveformModel.T2WaveformInterval + App.WaveformModel.T3LagInterval + App.WaveformModel.T4IdleInterval);
                App.PlaybackManager.CurrentModel.PAEnableSignalDutyCycle = mFrameEnabled;
                BurstShapeMasking.Input = Resampler.Output;
                BurstShapeMasking.Run();
                this.Filter.Input = BurstShapeMasking.Output;
                this.Filter.Run();
            }
            else
            {
                App.PlaybackManager.CurrentModel.BurstShappingMasking = false;
                // Without masking the PA enable signal is treated as on for the whole frame.
                App.PlaybackManager.CurrentModel.PAEnableSignalDutyCycle = 1.0;
                this.Filter.Input = this.Resampler.Output;
                this.Filter.Run();
            }

            // IQ and marker arrays are rotated by the same amount so the markers stay aligned with
            // the samples; the shift is truncated to an integer sample count.
            if (this.App.WaveformModel.CircularShift != 0)
            {
                this.Filter.Output.IQArray().Rotate((int)this.App.WaveformModel.CircularShift);
                this.Filter.Output.MarkerArray().Rotate((int)this.App.WaveformModel.CircularShift);

                // After rotation the marker is cleared over the whole array and set again at the
                // start, so the trigger sits at the new first sample instead of moving with the
                // data.
                var array = this.Filter.Output.MarkerArray();
                array.SetBits(0, 0, array.Length, 0);

                // Marker 0 lasts 10 samples.
                array.SetBits(0, 0, 10, 1);
            }

            this.Notify(this.Filter);

            this.Cfr.Input = this.Filter.Output;
            this.Cfr.Run();
            // Scales the CFR output in place so its largest sample magnitude becomes 1 before it
            // is played or predistorted.
            Normalize(this.Cfr.Output.IQArray());

            this.Notify(this.Cfr);
        }

        /// <summary>
        /// Repeats the first stages of GenerateCfrOutput but stops at the filter, with no burst
        /// masking, circular shift, CFR, normalization or Notify.
        /// </summary>
        public void GenerateFilterOutput()
        {
            this.Progress("Read the waveform.");
            this.WaveformReader.Run();
            this.WaveformReader.Output.SampleRate = this.App.WaveformModel.SampleRate;

            this.MarkerBuilder.Input = this.WaveformReader.Output;
            this.MarkerBuilder.Run();

            this.Resampler.Input = this.MarkerBuilder.Output;
            this.Resampler.Run();

            this.Filter.Input = this.Resampler.Output;
            this.Filter.Run();
        }

        /// <summary>
        /// Divides every sample by the largest magnitude, so the peak becomes 1: with a peak of 4,
        /// the ratio is 0.25 and (2, 1) becomes (0.5, 0.25). An all-zero array is returned
        /// unchanged, which avoids a division by zero.
        /// </summary>
        public static void Normalize(Complex[] array)
        {
            var max = array.MaxMagnitude();

            if (max == 0.0)
            {
                return;
            }

            var ratio = 1.0 / max;

            for (int i = 0; i < array.Length; i++)
            {
                array[i].Real *= ratio;
                array[i].Imaginary *= ratio;
            }
        }

        /// <summary>
        /// Plays a calibration waveform, captures it and estimates the offset between the sent and
        /// received IQ at the sample clock rate.
        /// </summary>
        private void GetCarrierFrequencyOffset(Connection connection)
        {
            // Reset first so that, with compensation disabled, a value from an earlier run is not
            // applied to this run's captures.
            this.frequencyOffset = 0;

            if (App.DigitalPredistortionModel.FrequencyOffsetCompensationEnabled)
            {
                var model = App.PlaybackManager.CurrentModel;

                // The calibration sample rate is set to the sample clock before the calibration
                // downloader is created from the model.
                model.CalibrationModel.SampleRate = model.SampleClock;

                var iqDownloader = CalibrationModel.CreateCalibrationDownloader(model, "N7614B-F");
                iqDownloader.Run(connection);
                model.Play(connection, iqDownloader.Waveform.Rms);

                var captureModel = App.CaptureManager.CurrentModel;
                var capture = captureModel.CreateIQCapture();
                // Capture length is 4096 samples per average plus five extra blocks: an average
                // count of 3 gives 4096 * 8 = 32768 samples.
                capture.NumberOfSamples = 4096 * (model.CalibrationModel.AverageCount + 5);
                capture.Run(connection);

                Complex[] iqArray = capture.Output;

                this.frequencyOffset = DspMethods.GetFrequencyOffset(iqDownloader.Waveform.IQArray(), iqArray, model.SampleClock);
                Log.Info("Frequency Offset = {0}", this.frequencyOffset.To<Frequency<Digit.D3>>());
            }
        }

        /// <summary>
        /// Plays the reference waveform and, when measurement is enabled, reports non-DPD results;
        /// then predistorts the CFR output with stored coefficients, plays it and reports final DPD
        /// results. The Volterra model is rejected before anything is played.
        /// </summary>
        private void ApplyLut(Connection connection)
        {
            if (App.DigitalPredistortionModel.PAModelType == DpdPAModelEnum.Volterra)
            {
                throw new InvalidOperationException("Feature not supported!");
            }

            this.Progress("Play the waveform.");

            // PlayWaveform also copies Cfr.Output into ReferenceDownloader, so the downloader
            // holds the current waveform by the time it is read below.
            this.PlayWaveform(connection, this.ReferenceDownloader);

            if (App.MeasurementModel.Enabled)
            {
                // With an SA connection the analyzer is set to IQ capture, given the capture model
                // settings and auto-ranged for the waveform's sample rate and capture length; with
                // a signal analyzer only the frequency is set.
                if (connection.SA != null)
                {
                    connection.SA.ConfigIQWaveform();
                    App.CaptureManager.CurrentModel.UpdateModelToInstrument(connection);
                    connection.SA.AutoRange(ReferenceDownloader.Waveform.SampleRate,
                        (int)App.CaptureManager.CurrentModel.CaptureLength);
                }
                else if (connection.SignalAnalyzer != null)
                {
                    connection.SignalAnalyzer.Frequency = App.CaptureManager.CurrentModel.Frequency;
                }

                this.ReferenceCapture.RangeWithRefPower = false;
                this.ReferenceCapture.Run(connection);

                // The measured offset is removed by shifting the capture by its negative, at the
                // reference waveform's sample rate.
                if (this.frequencyOffset != 0)
                {
                    this.ReferenceCapture.Output.ApplyFrequencyOffset(
                        this.ReferenceDownloader.Waveform.SampleRate, -this.frequencyOffset);
                }

                this.PulseSync.InputWaveform = this.ReferenceDownloader.Waveform;
                this.PulseSync.InputCaptured = this.ReferenceCapture.Output;
                this.PulseSync.Run();

                var gainOfPAPlusSAPath = GetGainOfPAPlusSAPath(this.PulseSync.SyncedReference, this.PulseSync.SyncedCaptured);

                NoneDPDMeasureAndReport(connection, this.PulseSync.SyncedReference, this.PulseSync.SyncedCaptured, gainOfPAPlusSAPath);
                // With CFR enabled the same capture is also synced against Cfr.Input, the filter
                // output before CFR; a new PulseSync is used so the shared one keeps its reference
                // sync.
                if (App.CrestFactorReductionModel.Enabled)
                {
                    var NoneDpdCFRPulseSync = Factory.CreatePulseSync(App);
                    NoneDpdCFRPulseSync.InputWaveform = this.Cfr.Input;
                    NoneDpdCFRPulseSync.InputCaptured = this.ReferenceCapture.Output;
                    NoneDpdCFRPulseSync.Run();

                    var gainOfPAPlusSAPathWithoutCFR = GetGainOfPAPlusSAPath(NoneDpdCFRPulseSync.SyncedReference, NoneDpdCFRPulseSync.SyncedCaptured);
                    NoneDPDMeasureCFRAndReport(NoneDpdCFRPulseSync.SyncedReference, NoneDpdCFRPulseSync.SyncedCaptured, gainOfPAPlusSAPathWithoutCFR);

                }
            }

            // Both actions are defined and then invoked at once; the progress call also acts as a
            // cancellation point before predistortion.
            Action progress = () => this.Progress("Pre-distort the waveform.");

            Action update = () =>
            {
                // Only the memory model takes coefficients from the table; one complex coefficient
                // is copied for each table row. Other model types run the predistorter with
                // whatever coefficients it already holds.
                if (App.DigitalPredistortionModel.PAModelType == DpdPAModelEnum.Memory)
                {
                    var x = this.Predistorter as MemoryPredistorter;

                    // Update the coeficients.
                    x.Coefficients = new Complex[App.DigitalPredistortionModel.MemoryPolynomialTableModel.Items.Count];

                    for (int i = 0;
                        i < App.DigitalPredistortionModel.MemoryPolynomialTableModel.Items.Count;
                        i++)
                    {
                        x.Coefficients[i].Real = App.DigitalPredistortionModel.MemoryPolynomialTableModel.Items[i].Real;
                        x.Coefficients[i].Imaginary = App.DigitalPredistortionModel.MemoryPolynomialTableModel.Items[i].Imaginary;
                    }
                }
            };

            progress();
            update();

            // The predistorter works on the normalized CFR output, and its result becomes the
            // waveform of the DPD downloader.
            this.Predistorter.Input = this.Cfr.Output;
            this.Predistorter.Run();

            this.DpdDownloader.Waveform = this.Predistorter.Output;

            this.Progress("Play the pre-distorted waveform.");

            this.PlayWaveform(connection, this.DpdDownloader);

            // The analyzer is not configured again here, so the predistorted capture uses the
            // settings left by the reference capture above.
            if (App.MeasurementModel.Enabled)
            {
                this.DpdCapture.RangeWithRefPower = false;
                this.DpdCapture.Run(connection);

                if (this.frequencyOffset != 0)
                {
                    // The offset is removed using the reference waveform's sample rate, as the
                    // predistorted waveform was built from the same CFR output.
                    this.DpdCapture.Output.ApplyFrequencyOffset(
                        this.ReferenceDownloader.Waveform.SampleRate, -this.frequencyOffset);
                }

                // The shared PulseSync is re-aligned to the predistorted output against its
                // capture.
                this.PulseSync.InputWaveform = this.Predistorter.Output;
                this.PulseSync.InputCaptured = this.DpdCapture.Output;
                this.PulseSync.Run();

                if (App.MeasurementModel.Enabled)
                {
                    // The final report aligns the capture to the played predistorted waveform,
                    // using its own PulseSync instance.
                    var finalDPDPulseSync = Factory.CreatePulseSync(App);
                    finalDPDPulseSync.InputWaveform = this.DpdDownloader.Waveform;
                    finalDPDPulseSync.InputCaptured = this.DpdCapture.Output;
                    finalDPDPulseSync.Run();

                    double gainOfPAPlusSAPath = GetGainOfPAPlusSAPath(finalDPDPulseSync.SyncedReference, finalDPDPulseSync.SyncedCaptured);

                    FinalDPDMeasureAndReport(connection, finalDPDPulseSync.SyncedReference, finalDPDPulseSync.SyncedCaptured, gainOfPAPlusSAPath);

                    if (App.CrestFactorReductionModel.Enabled)
                    {
                        // With CFR enabled the DPD capture is also aligned to the pre-CFR filter
                        // output and reported as the result without CFR.
                        var FinalDpdPAPreResampler = Factory.CreatePulseSync(App);
                        FinalDpdPAPreResampler.InputWaveform = this.Cfr.Input;
                        FinalDpdPAPreResampler.InputCaptured = this.DpdCapture.Output;
                        FinalDpdPAPreResampler.Run();

                        gainOfPAPlusSAPath = GetGainOfPAPlusSAPath(FinalDpdPAPreResampler.SyncedReference, FinalDpdPAPreResampler.SyncedCaptured);

                        FinalDPDMeasureCFRAndReport(FinalDpdPAPreResampler.SyncedReference, FinalDpdPAPreResampler.SyncedCaptured, gainOfPAPlusSAPath);
                    }
                }
            }
        }

        /// <summary>
        /// Path used when DPD is disabled: plays the CFR output and, if measurement is enabled and
        /// the capture instrument is connected, captures, aligns and reports non-DPD results.
        /// </summary>
        private void PlayAndMeasure(Connection connection)
        {
            this.Progress("Play the waveform.");
            this.PlayWaveform(connection, this.ReferenceDownloader);

            if (App.MeasurementModel.Enabled && App.CaptureManager.CurrentModel.IsConnected)
            {
                if (connection.SA != null)
                {
                    connection.SA.ConfigIQWaveform();
                    App.CaptureManager.CurrentModel.UpdateModelToInstrument(connection);
                    connection.SA.AutoRange(ReferenceDownloader.Waveform.SampleRate,
                        (int)App.CaptureManager.CurrentModel.CaptureLength);
                }
                else if (connection.SignalAnalyzer != null)
                {
                    connection.SignalAnalyzer.Frequency = App.CaptureManager.CurrentModel.Frequency;
                }

                this.ReferenceCapture.RangeWithRefPower = false;
                this.ReferenceCapture.Run(connection);

                if (this.frequencyOffset != 0)
                {
                    this.ReferenceCapture.Output.ApplyFrequencyOffset(
                        this.ReferenceDownloader.Waveform.SampleRate, -this.frequencyOffset);
                }

                this.PulseSync.InputWaveform = this.ReferenceDownloader.Waveform;
                this.PulseSync.InputCaptured = this.ReferenceCapture.Output;
                this.PulseSync.Run();

                var gainOfPAPlusSAPath = GetGainOfPAPlusSAPath(this.PulseSync.SyncedReference, this.PulseSync.SyncedCaptured);
                // The computed path gain is written to the log before the measurement uses it.
                this.Log.Info(gainOfPAPlusSAPath.ToString());
                NoneDPDMeasureAndReport(connection, this.PulseSync.SyncedReference, this.PulseSync.SyncedCaptured, gainOfPAPlusSAPath);

                if (App.CrestFactorReductionModel.Enabled)
                {
                    var NoneDpdCFRPulseSync = Factory.CreatePulseSync(App);
                    NoneDpdCFRPulseSync.InputWaveform = this.Cfr.Input;
                    NoneDpdCFRPulseSync.InputCaptured = this.ReferenceCapture.Output;
                    NoneDpdCFRPulseSync.Run();

                    gainOfPAPlusSAPath = GetGainOfPAPlusSAPath(this.PulseSync.SyncedReference, this.PulseSync.SyncedCaptured);
                    NoneDPDMeasureCFRAndReport(NoneDpdCFRPulseSync.SyncedReference, NoneDpdCFRPulseSync.SyncedCaptured, gainOfPAPlusSAPath);

                }
            }
        }

        /// <summary>
        /// The reference capture and sync run even with measurement disabled, because the DPD
        /// algorithm needs the synced pair; only the reports depend on MeasurementModel.Enabled.
        /// </summary>
        private void ExtractAndApply(Connection connection)
        {
            this.Progress("Play the waveform.");
            this.PlayWaveform(connection, this.ReferenceDownloader);

            if (connection.SA != null)
            {
                connection.SA.ConfigIQWaveform();
                App.CaptureManager.CurrentModel.UpdateModelToInstrument(connection);
                connection.SA.AutoRange(ReferenceDownloader.Waveform.SampleRate,
                    (int)App.CaptureManager.CurrentModel.CaptureLength);
            }
            else if (connection.SignalAnalyzer != null)
            {
                connection.SignalAnalyzer.Frequency = App.CaptureManager.CurrentModel.Frequency;
            }

            this.ReferenceCapture.RangeWithRefPower = false;
            this.ReferenceCapture.Run(connection);

            if (this.frequencyOffset != 0)
            {
                this.ReferenceCapture.Output.ApplyFrequencyOffset(
                    this.ReferenceDownloader.Waveform.SampleRate, -this.frequencyOffset);
            }

            this.PulseSync.InputWaveform = this.ReferenceDownloader.Waveform;
            this.PulseSync.InputCaptured = this.ReferenceCapture.Output;
            this.PulseSync.Run();

            if (App.MeasurementModel.Enabled)
            {
                var gainOfPAPlusSAPath = GetGainOfPAPlusSAPath(this.PulseSync.SyncedReference, this.PulseSync.SyncedCaptured);
                NoneDPDMeasureAndReport(connection, this.PulseSync.SyncedReference, this.PulseSync.SyncedCaptured, gainOfPAPlusSAPath);
                if (App.CrestFactorReductionModel.Enabled)
                {
                    var NoneDpdCFRPulseSync = Factory.CreatePulseSync(App);
                    NoneDpdCFRPulseSync.InputWaveform = this.Cfr.Input;
                    NoneDpdCFRPulseSync.InputCaptured = this.ReferenceCapture.Output;
                    NoneDpdCFRPulseSync.Run();

                    gainOfPAPlusSAPath = GetGainOfPAPlusSAPath(this.PulseSync.SyncedReference, this.PulseSync.SyncedCaptured);
                    NoneDPDMeasureCFRAndReport(NoneDpdCFRPulseSync.SyncedReference, NoneDpdCFRPulseSync.SyncedCaptured, gainOfPAPlusSAPath);
                }
            }

            // Each pass builds a predistorted waveform from the latest synced pair, plays it,
            // captures it and re-syncs; with zero iterations no predistorted waveform is played.
            for (int i = 0; i < this.App.DigitalPredistortionModel.NumberOfIteration; ++i)
            {
                this.Progress("Extract the DPD model and pre-distort the waveform. Iteration {0}.", i);

                this.DpdAlgorithm.Iteration = i;
                // The algorithm always gets the undistorted reference as Input; the synced pair
                // comes from the reference capture on the first pass and from the previous pass's
                // DPD capture after that.
                this.DpdAlgorithm.Input = this.ReferenceDownloader.Waveform;
                this.DpdAlgorithm.NormalizedPAInput = this.PulseSync.SyncedReference;
                this.DpdAlgorithm.Captured = this.PulseSync.SyncedCaptured;
                this.DpdAlgorithm.Run();

                this.DpdDownloader.Waveform = this.DpdAlgorithm.Output;
                // The algorithm output is given the reference sample rate before it is played and
                // used to undo the frequency offset.
                this.DpdDownloader.Waveform.SampleRate = ReferenceDownloader.Waveform.SampleRate;

                this.Progress("Play the pre-distorted waveform.");

                this.PlayWaveform(connection, this.DpdDownloader);

                this.DpdCapture.RangeWithRefPower = false;
                this.DpdCapture.Run(connection);

                if (this.frequencyOffset != 0)
                {
                    this.DpdCapture.Output.ApplyFrequencyOffset(
                        this.ReferenceDownloader.Waveform.SampleRate, -this.frequencyOffset);
                }

                // Re-syncs the shared PulseSync against this pass's algorithm output so the next
                // iteration extracts from the newest capture.
                this.PulseSync.InputWaveform = this.DpdAlgorithm.Output;
                this.PulseSync.InputCaptured = this.DpdCapture.Output;
                this.PulseSync.Run();

                if (App.MeasurementModel.Enabled)
                {
                    // For reporting, the capture is aligned to the undistorted reference rather
                    // than the predistorted waveform; results are reported after every iteration.
                    var finalDPDPulseSync = Factory.CreatePulseSync(App);
                    finalDPDPulseSync.InputWaveform = this.ReferenceDownloader.Waveform;
                    finalDPDPulseSync.InputCaptured = this.DpdCapture.Output;
                    finalDPDPulseSync.Run();

                    var gainOfPAPlusSAPath = GetGainOfPAPlusSAPath(this.PulseSync.SyncedReference, this.PulseSync.SyncedCaptured);

                    FinalDPDMeasureAndReport(connection, finalDPDPulseSync.SyncedReference, finalDPDPulseSync.SyncedCaptured, gainOfPAPlusSAPath);

                    if (App.CrestFactorReductionModel.Enabled)
                    {
                        var FinalDpdPAPreResampler = Factory.CreatePulseSync(App);
                        FinalDpdPAPreResampler.InputWaveform = this.Cfr.Input;
                        FinalDpdPAPreResampler.InputCaptured = this.DpdCapture.Output;
                        FinalDpdPAPreResampler.Run();

                        gainOfPAPlusSAPath = GetGainOfPAPlusSAPath(this.PulseSync.SyncedReference, this.PulseSync.SyncedCaptured);
                        FinalDPDMeasureCFRAndReport(FinalDpdPAPreResampler.SyncedReference, FinalDpdPAPreResampler.SyncedCaptured, gainOfPAPlusSAPath);
                    }
                }
            }
        }

        /// <summary>
        /// Logs a step and throws OperationCanceledException if the application has a pending
        /// cancellation, so each call marks a point where a run can stop.
        /// </summary>
        private void Progress(string format = "", params object[] args)
        {
            this.Log.Info(format, args);

            if (this.App.CancellationPending)
            {
                throw new OperationCanceledException();
            }
        }

        /// <summary>
        /// Refreshes the reference waveform and the waveform names, attaches feature text built
        /// from the reader's feature and the playback options, then plays the given downloader
        /// either through envelope tracking or through the playback model.
        /// </summary>
        private void PlayWaveform(Connection connection, IQDownloader iqDownloader)
        {
            this.ReferenceDownloader.Waveform = this.Cfr.Output;
            this.ReferenceDownloader.Waveform.WaveformName = "IQWaveform";
            if (null != this.DpdDownloader.Waveform)
            {
                this.DpdDownloader.Waveform.WaveformName = "DPD";
            }

            // The feature text is attached only to the downloader being played.
            iqDownloader.Waveform.Feature = PATestFeatureMethods.CreateFeatureText2(this.App, 
                this.WaveformReader.Output.Feature, this.App.PlaybackManager.CurrentModel.GetExtOptions());

            // When the predistorted waveform is played and the envelope source is NonPredistorted,
            // the envelope is made from the reference waveform; in every other case it comes from
            // the waveform being played.
            if (App.EnvelopeTrackingModel.Enabled)
            {
                var x = iqDownloader;
                if (DpdDownloader == iqDownloader && App.EnvelopeTrackingModel.EnvelopeSource == EnvelopeSource.NonPredistorted)
                {
                    x = ReferenceDownloader;
                }

                EnvelopeGenerator.Input = x.Waveform;
                EnvelopeGenerator.Run();

                EnvelopeTrackingPlayer.Envelope = EnvelopeGenerator.Output;
                EnvelopeTrackingPlayer.IQDownloader = iqDownloader;
                EnvelopeTrackingPlayer.Run(connection);

                // With envelope tracking the envelope player handles the IQ downloader, so the
                // Prepare, download and Play steps below are skipped.
                return;
            }

            // The playback model is prepared before the download, and Play is given the waveform's
            // RMS after the download has run.
            this.App.PlaybackManager.CurrentModel.Prepare(connection);

            iqDownloader.Run(connection);
            this.App.PlaybackManager.CurrentModel.Play(connection, iqDownloader.Waveform.Rms);
        }

        /// <summary>
        /// Reports final DPD results against the pre-CFR waveform; the without-CFR result is marked
        /// valid only when CFR is enabled and marked invalid otherwise.
        /// </summary>
        private void FinalDPDMeasureCFRAndReport(Complex[] PAin, Complex[] PAout, double gainOfPAPlusSAPath)
        {
            if (App.CrestFactorReductionModel.Enabled)
            {
                this.App.MeasurementManager.UpdateBaseBandIQ(PAin, OFFSET, PAin.Length - OFFSET * 2);
                this.App.MeasurementManager.UpdateFinalDpdIQ(PAout, OFFSET, PAout.Length - OFFSET * 2);
                this.App.MeasurementManager.MeasureFinalDpdAMWithoutCFR(gainOfPAPlusSAPath);
                this.App.MeasurementManager.FinalDpdMeasureResultWithoutCFR.IsResultsValid = true;
            }
            else
            {
                this.App.MeasurementManager.FinalDpdMeasureResultWithoutCFR.IsResultsValid = false;
            }
        }

        /// <summary>
        /// Measures final DPD amplitude results on the trimmed arrays; the peak power is the
        /// capture's measured peak plus the PA output loss, and ACP is measured only when
        /// available.
        /// </summary>
        private void FinalDPDMeasureAndReport(Connection connection, Complex[] PAin, Complex[] PAout, double gainOfPAPlusSAPath)
        {
            this.App.MeasurementManager.UpdateBaseBandIQ(PAin, OFFSET, PAin.Length - OFFSET * 2);
            this.App.MeasurementManager.UpdateFinalDpdIQ(PAout, OFFSET, PAout.Length - OFFSET * 2);
            this.App.MeasurementManager.MeasureFinalDpdAM(gainOfPAPlusSAPath, true);
            this.App.MeasurementManager.FinalDpdMeasureResult.PeakPower =
                DpdCapture.IQMeasurePeakPower + App.PAModel.LossOut;
            if (App.MeasurementModel.IsAcpAvailable)
            {
                this.App.MeasurementManager.MeasureFinalDpdACP(connection, false, true);
            }

            // ACP results are logged even when ACP was not measured in this call.
            PrintLogAcpResults(this.App.MeasurementManager.FinalDpdMeasureResult.AcpResult);
        }

        /// <summary>
        /// Measures only if measurement is enabled and either no power sweep is running or
        /// intermediate results are requested.
        /// </summary>
        private void NoneDPDMeasureAndReport(Connection connection, Complex[] PAin, Complex[] PAout, double gainOfPAPlusSAPath)
        {
            bool meaBa = (App.PAModel.PowerSweepState == false || App.MeasurementModel.IntermediateResults) && App.MeasurementModel.Enabled;
            if (meaBa == true)
            {
                this.App.MeasurementManager.UpdateBaseBandIQ(PAin, OFFSET, PAin.Length - OFFSET * 2);
                this.App.MeasurementManager.UpdateNoneDpdIQ(PAout, OFFSET, PAout.Length - OFFSET * 2);
                this.App.MeasurementManager.MeasureNoneDpdAM(gainOfPAPlusSAPath, true);
                // Peak power is the reference capture's measured peak plus the PA output loss.
                this.App.MeasurementManager.NoneDpdMeasureResult.PeakPower = ReferenceCapture.IQMeasurePeakPower + App.PAModel.LossOut;
                if (App.MeasurementModel.IsAcpAvailable)
                {
                    this.App.MeasurementManager.MeasureNoneDpdACP(connection, true);
                }

                PrintLogAcpResults(this.App.MeasurementManager.NoneDpdMeasureResult.AcpResult);
            }
        }

        /// <summary>
        /// Non-DPD counterpart of FinalDPDMeasureCFRAndReport, with the same validity rule based on
        /// CFR being enabled.
        /// </summary>
        private void NoneDPDMeasureCFRAndReport(Complex[] PAin, Complex[] PAout, double gainOfPAPlusSAPath)
        {
            if (App.CrestFactorReductionModel.Enabled)
            {
                this.App.MeasurementManager.UpdateBaseBandIQ(PAin, OFFSET, PAin.Length - OFFSET * 2);
                this.App.MeasurementManager.UpdateNoneDpdIQ(PAout, OFFSET, PAout.Length - OFFSET * 2);
                this.App.MeasurementManager.MeasureNoneDpdAMWithoutCFR(gainOfPAPlusSAPath);
                this.App.MeasurementManager.NoneDpdMeasureResultWithoutCFR.IsResultsValid = true;
            }
            else
            {
                this.App.MeasurementManager.NoneDpdMeasureResultWithoutCFR.IsResultsValid = false;
            }
        }

        /// <summary>
        /// Returns the linear voltage gain of the PA and analyzer path, either measured from the
        /// two signals or taken from the configured gain and loss.
        /// </summary>
        private double GetGainOfPAPlusSAPath(Complex[] referenceSignal, Complex[] capturedSignal)
        {


            if (App.PlaybackManager.CurrentModel.CanSupportAmplitude())
            {
                // The reference is scaled to the playback amplitude minus the PA input loss; the
                // gain is the square root of the power ratio: a captured power 100 times the
                // scaled reference gives 10.
                double targetPowerVRms = App.PlaybackManager.CurrentModel.Amplitude - App.PAModel.LossIn;
                Complex[] adjustedReferenceSignal = StaticMethods.AdjustPower(referenceSignal, targetPowerVRms);
                double d_gainofPAPlusSAPath = Math.Sqrt(capturedSignal.Power() / adjustedReferenceSignal.Power());
                return d_gainofPAPlusSAPath;
            }
            else
            {
                // Converts the PA gain less the output loss from dB to a voltage ratio: 30 dB gain
                // and 2 dB loss give 10^(28/20), about 25.1.
                return Math.Pow(10.0, (App.PAModel.PAGain - App.PAModel.LossOut) / 20.0);

            }

        }

        /// <summary>
        /// Logs the in-channel power and the first offset's lower and upper relative powers; Offset
        /// must hold at least one entry.
        /// </summary>
        private void PrintLogAcpResults(SignalStudio.PATest.Measurement.ACP.AcpMeasurmentResult result)
        {
            App.Log.WriteLine(System.Diagnostics.TraceLevel.Info, "  In-Channel Power is " + result.TotalCarrierPower.ToString() + " dBm");
            App.Log.WriteLine(System.Diagnostics.TraceLevel.Info, "  1st Lower Alt Channel Power is " + result.Offset[0].LowerOffsetRelativePower.ToString() + " dB");
            App.Log.WriteLine(System.Diagnostics.TraceLevel.Info, "  1st Upper Alt Channel Power is " + result.Offset[0].UpperOffsetRelativePower.ToString() + " dB");
        }
    }
}
