/*
 * Holds the calibration settings (average count, sample rate, bandwidth, correction filter switch
 * and file) and turns them into calibration work. Generate builds the calibration waveform, and
 * CreateCalibrationDownloader wraps it into a downloader for a playback model, first setting that
 * model's sample clock to the calibration rate. Measure runs the calibration on captured data and
 * exports the results to FileName. Couple keeps Bandwidth no higher than SampleRate whenever a
 * setting changes, and Generate and Measure read their parameters through GetCalibrationSettings.
 */
namespace SignalStudio.Hardware.Calibration
{
    using SignalStudio.Hardware.Calibration.Engine;
    using SignalStudio.Hardware.Playback;
    using System;

    public class CalibrationModel : ModelBase
    {
        const string cat = "1. Settings";
        const string catFilter = "2. Processing";

        #region Settings
        public Int32Setting AverageCountSetting = new Int32Setting("AverageCount")
            .Init(3, 1, 20)
            .Text("Average Count", cat);
        public int AverageCount
        {
            get { return AverageCountSetting.Value; }
            set { AverageCountSetting.Value = value; }
        }

        public DoubleSetting SampleRateSetting = new DoubleSetting("SampleRate")
            .Init(1e9, 5e6, 100e9)
            .Text("Sample Rate", cat)
            .Converter(new SampleRate());
        public double SampleRate
        {
            get { return SampleRateSetting.Value; }
            set { SampleRateSetting.Value = value; }
        }

        public DoubleSetting BandwidthSetting = new DoubleSetting("Bandwidth")
            .Init(800e6, 2e6, 100e9)
            .Text("Calibration Bandwidth", cat)
            .Converter(new Frequency());
        public double Bandwidth
        {
            get { return BandwidthSetting.Value; }
            set { BandwidthSetting.Value = value; }
        }
        public BoolSetting CorrectionFilterEnabledSetting = new BoolSetting("CorrectionFilterEnabled")
            .Init(false)
            .Text("Correction Filter", catFilter);
        public bool CorrectionFilterEnabled
        {
            get { return CorrectionFilterEnabledSetting.Value; }
            set { CorrectionFilterEnabledSetting.Value = value; }
        }
        public StringSetting FileNameSetting = new StringSetting("FileName")
            .Init(@"C:\Work\ChanneImpulse.csv")
            .Text("Correction Filter File", catFilter)
            .Editor(new OpenFileEditor() { Filter = "CSV (*.csv)|*.csv" });
        public string FileName
        {
            get { return FileNameSetting.Value; }
            set { FileNameSetting.Value = value; }
        }

        #endregion
        public CalibrationModel()
        {
        }
        /// <summary>
        /// Runs the base coupling first, then clamps Bandwidth to SampleRate; for example, with
        /// Bandwidth 800e6 and SampleRate lowered to 500e6, Bandwidth becomes 500e6.
        /// </summary>
        public override void Couple(Setting currentSetting)
        {
            base.Couple(currentSetting);

            if (this.Bandwidth > this.SampleRate)
                this.Bandwidth = this.SampleRate;
        }

        public static IQDownloader CreateCalibrationDownloader(PlaybackModel playbackModel, string feature)
        {
            var data = playbackModel.CalibrationModel.Generate();
            // This is an exact comparison of doubles: any mismatch logs a warning and overwrites
            // the playback sample clock with the calibration rate before the downloader is
            // created.
            if (playbackModel.SampleClock != playbackModel.CalibrationModel.SampleRate)
            {
                Extensions.Get<Log>(playbackModel).Warning("Please make sure the calibration sample rate is the waveform sample rate after resampling.");
                playbackModel.SampleClock = playbackModel.CalibrationModel.SampleRate;
            }

            var downloader = playbackModel.CreateDownloader();
            var bytes = new byte[data.Length];
            // The array has one entry per generated sample; each entry is set to 12, and the first
            // 100 are then raised by 3 to 15.
            for (var i = 0; i < bytes.Length; i++)
                bytes[i] = 12;

            for (var i = 0; i < 100; i++)
                bytes[i] += 3;
            downloader.Waveform = new SmallWaveform64(data, bytes);
            downloader.Waveform.SampleRate = playbackModel.CalibrationModel.SampleRate;
            downloader.Waveform.Feature = FeatureMethods.CreateFeatureString(feature);
            return downloader;
        }

        /// <summary>
        /// Only ShapingFactor reaches the builder, and GetCalibrationSettings does not assign it,
        /// so bandwidth, rate and averages do not shape the waveform here.
        /// </summary>
        public Complex[] Generate()
        {
            var calSettings = GetCalibrationSettings(this);
            var cal = new VectorCalSignalBuilder();
            var cdata = cal.BuildWaveform(calSettings.ShapingFactor);
            return cdata;
        }
        /// <summary>
        /// Calibrates the captured data and writes the results to FileName at SampleRate on every
        /// call, whether or not CorrectionFilterEnabled is set.
        /// </summary>
        public VectorTxCalibrationResults Measure(Complex[] data)
        {
            var calSettings = GetCalibrationSettings(this);
            var cal = new VectorTxCalibrationMeas();
            var calResults = cal.Calibrate(calSettings, data);
            calResults.Export(FileName, SampleRate);
            return calResults;
        }
        /// <summary>
        /// Copies Bandwidth, SampleRate and AverageCount from the given model; every caller in this
        /// class passes this.
        /// </summary>
        TxCalAlgorithmSettings GetCalibrationSettings(CalibrationModel model)
        {
            return new TxCalAlgorithmSettings
            {
                BandWidth = model.Bandwidth,
                CalSignalSampleRate = model.SampleRate,
                NumAverages = model.AverageCount
            };
        }
        /// <summary>
        /// The summary text reflects only the correction filter switch.
        /// </summary>
        public override string ToString()
        {
            if (CorrectionFilterEnabled)
                return "On";
            return "Off";
        }
    }
}
