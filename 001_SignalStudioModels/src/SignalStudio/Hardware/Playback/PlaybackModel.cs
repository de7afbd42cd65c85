/*
 * Describes playback (signal source) hardware in abstract terms. It holds output and waveform
 * parameters, a calibration sub model shown as an expandable correction setting, and capability
 * queries that tell callers which features a subclass supports. Couple keeps selection exclusive
 * among the PlaybackManager's models and then forwards every change to the calibration model.
 * Subclasses supply the downloader, waveform selection, preparation, download and play steps.
 */
using SignalStudio.Hardware.Calibration;
using SignalStudio.Hardware.Capture;
using System.Reflection;

namespace SignalStudio.Hardware.Playback
{
    public abstract class PlaybackModel : HardwareModel
    {
        public enum ErrorLevel
        {
            Exception,
            Warning
        }

        /// <summary>
        /// Backing setting for the calibration model: it starts with a new instance and is shown in
        /// the processing group through an expanding converter.
        /// </summary>
        public Setting<CalibrationModel> CalibrationModelSetting = CreateModelSetting((PlaybackModel model) => model.CalibrationModel)
                                                                       .Init(new CalibrationModel())
                                                                       .Text("Correction", "2. Processing", "")
                                                                       .Visible(true)
                                                                       .Converter(new ExpandConverter());

        public PlaybackModel()
        {
            // The download button starts visible for every playback model; subclasses can override
            // the property to change that.
            DownloadButtonVisible = true;
        }

        public virtual double Frequency { get; set; }

        public virtual double Amplitude { get; set; }

        public virtual double Voltage { get; set; }

        public virtual double SampleClock { get; set; }

        public virtual long WaveformLength { get; set; }

        public virtual double WaveformBandwidth { get; set; }

        public virtual bool RFOutputEnabled { get; set; }

        public virtual bool AlcEnabled { get; set; }

        public virtual bool DCCalibrationEnabled { get; set; }

        public virtual bool MirrorSpectrumEnabled { get; set; }

        public virtual bool DownloadButtonVisible { get; set; }

        public virtual bool BurstShappingMasking { get; set; }

        public virtual double PAEnableSignalDutyCycle { get; set; }
        
        public virtual IQDownloader iqDownloader { get; set; }

        public CalibrationModel CalibrationModel
        {
            get { return CalibrationModelSetting.Value; }
            set { CalibrationModelSetting.Value = value; }
        }

        /// <summary>
        /// Capability defaults: frequency, amplitude and power sweep report true, while voltage,
        /// envelope tracking, realtime and burst-shape masking report false until a subclass
        /// overrides them.
        /// </summary>
        public virtual bool CanSupportFrequency()
        {
            return true;
        }

        public virtual DoubleSetting GetFrequencySetting()
        {
            return null;
        }

        public virtual bool CanSupportAmplitude()
        {
            return true;
        }

        public virtual bool CanSupportVoltage()
        {
            return false;
        }

        public virtual bool CanSupportPowerSweep()
        {
            return true;
        }

        public virtual bool CanSupportEnvelopeTracking()
        {
            return false;
        }

        public virtual bool CanSupportRealtime()
        {
            return false;
        }

        // Check if playback model can support burst shape masking chipset, RTM
        public virtual bool CanSupportBurstShapeMasking()
        {
            return false;
        }

        public override void Couple(Setting currentSetting)
        {
            PlaybackManager playbackManager = this.Ancestor<PlaybackManager>();
            // Setting Selected to true on this model clears Selected on every other model in the
            // manager; other setting changes skip this loop.
            if (playbackManager != null && currentSetting == SelectedSetting && Selected)
            {
                foreach (PlaybackModel item in playbackManager.Items)
                {
                    if (item != this)
                    {
                        item.Selected = false;
                    }
                }
            }
            // Runs for every setting change, whether or not the selection loop ran, so calibration
            // can react to playback settings.
            CalibrationModel.Couple(currentSetting);
        }

        public abstract IQDownloader CreateDownloader();

        public abstract void SelectWaveform(Connection connection, string waveformName);

        public abstract void Prepare(Connection connection);

        public abstract bool Download(Complex[] iqWaveform, string instrumentFileName);

        public abstract bool Download(string pcFileName, string instrumentFileName);

        public abstract bool Play(Connection connection, double rms);

        public virtual void SendAmplitude(Connection connection)
        {
            if (CanSupportAmplitude())
            {
                throw new System.NotImplementedException();
            }
        }

        public virtual void SendVoltage(Connection connection)
        {
            if (CanSupportVoltage())
            {
                throw new System.NotImplementedException();
            }
        }

        public virtual void UpdateSampleRate(double sampleRate)
        {
            // The sample-rate change is recorded as a transaction carrying the new rate; the
            // finally block disposes the transaction even if the assignment throws.
            Transaction transaction = BeginEdit(MethodInfo.GetCurrentMethod(), sampleRate);
            try
            {
                SampleClock = sampleRate;
            }
            finally
            {
                if (transaction != null) transaction.Dispose();
            }
        }

        public virtual bool ArbEnabled { get; set; }

        public virtual void SetupForEt()
        {
        }

        public virtual void Trig()
        {
        }

        public virtual string Address { get; set; }

        public virtual string GetExtOptions()
        {
            return string.Empty;
        }

        public virtual string CheckError(CaptureModel capture)
        {
            return string.Empty;
        }
    }
}
