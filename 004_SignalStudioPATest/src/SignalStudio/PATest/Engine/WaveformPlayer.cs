/*
 * Prepares a waveform and puts it on a signal generator. Run first compares the instrument sample
 * clock with the waveform rate times the resampling ratio. For non-RF configurations it also
 * multiplies by the AWG oversampling ratio, and any mismatch or out-of-range value only logs a
 * warning. Run then either selects a waveform already stored on the instrument by name, or builds
 * feature text, lets Process stamp markers and metadata into smallWaveform, and downloads it. Both
 * paths raise the instrument timeout to 20 s and restore it in a finally block. RunEx follows the
 * same flow for an Instrument passed in by the caller.
 */
using System;
using SignalStudio.PATest.Models;

namespace SignalStudio.PATest.Engine
{
    public class WaveformPlayer : EngineBase
    {
        PATestApplication app;
        SignalGenerator sg;
        Instrument sgEx;
        Waveform smallWaveform;

        /// <summary>
        /// Starts true in every constructor and is copied onto each download item that is created.
        /// </summary>
        public bool SelectedAfterDownload
        { get; set; }

        /// <summary>
        /// A non-preload waveform type with no file name is rejected before any field is stored.
        /// </summary>
        public WaveformPlayer(PATestApplication app, SignalGenerator sg, Waveform smallWaveform)
        {
            if (app.WaveformModel.WaveformType != WaveformType.Preload && string.IsNullOrEmpty(app.WaveformModel.FileName))
            { throw new ArgumentOutOfRangeException("app"); }
            this.app = app;
            this.sg = sg;
            this.smallWaveform = smallWaveform;
            this.SelectedAfterDownload = true;
        }

        public WaveformPlayer(PATestApplication app, Instrument sg, Waveform smallWaveform)
        {
            if (app.WaveformModel.WaveformType != WaveformType.Preload && string.IsNullOrEmpty(app.WaveformModel.FileName))
            { throw new ArgumentOutOfRangeException("app"); }
            this.app = app;
            this.sgEx = sg;
            this.smallWaveform = smallWaveform;
            this.SelectedAfterDownload = true;
        }

        /// <summary>
        /// This constructor skips the waveform-type and file-name check the other two perform.
        /// </summary>
        public WaveformPlayer(PATestApplication app, Waveform smallWaveform)
        {
            this.app = app;
            this.smallWaveform = smallWaveform;
            this.SelectedAfterDownload = true;
        }

        public override void Initialize()
        {
        }

        public override void Run(Connection connection = null)
        {
            smallWaveform.UpdateExportService(app.Get<ExportServiceBase>());

            double resRatio = app.WaveformModel.ResamplingRatio;

            // For example, a 100 MHz waveform with a resampling ratio of 1.25 needs 125 MHz. A
            // clock set to 120 MHz, or a maximum below 125 MHz, logs a warning and execution
            // continues.
            if (app.SignalGeneratorModel.ConfigurationType == "RFSignalGenerator")
            {
                if (app.SignalGeneratorModel.SampleClock != (app.WaveformModel.SampleRate * resRatio) || app.SignalGeneratorModel.SampleClockSetting.InstrumentMaxValue() < (app.WaveformModel.SampleRate * resRatio))
                {
                    app.Log.WriteLine(System.Diagnostics.TraceLevel.Warning, string.Format("The signal generator sample clock is clipped to {0}. Please use a signal generator that can support {1} sample clock.", app.SignalGeneratorModel.SampleClock.To<SampleClock>(-1), (app.WaveformModel.SampleRate * resRatio).To<SampleClock>(-1)));
                }
            }

            else
            {
                // For example, 100e6 × 1 × 4 oversampling gives 400e6. A warning is logged if the
                // internal frequency differs from it or if 400e6 lies outside the setting's
                // minimum and maximum.
                double sampleRate = app.WaveformModel.SampleRate * resRatio * app.SignalGeneratorModel.AxieAwgModel.OversamplingRatio;
                if ((app.SignalGeneratorModel.AxieAwgModel.InternalSampleFrequency != sampleRate) || (app.SignalGeneratorModel.AxieAwgModel.InternalSampleFrequencySetting.InstrumentMaxValue() < sampleRate) || (app.SignalGeneratorModel.AxieAwgModel.InternalSampleFrequencySetting.InstrumentMinValue() > sampleRate))
                {
                    app.Log.WriteLine(System.Diagnostics.TraceLevel.Warning, string.Format("The signal generator sample clock is clipped to {0}. Please use a signal generator that can support {1} sample clock.", app.SignalGeneratorModel.AxieAwgModel.InternalSampleFrequency.To<SampleClock>(-1), sampleRate.To<SampleClock>(-1)));
                }
            }

            // This branch selects a waveform the instrument already holds and performs no
            // download.
            if (app.ShouldPlayOriginalWaveform())
            {
                if (app.PlaybackManager.CurrentModel.MirrorSpectrumEnabled)
                {
                    throw new InvalidOperationException(@"Mirror specturm is not supported.");
                }

                FileDownloader fileDownloader = new FileDownloader();
                DownloadItem downloadItem = smallWaveform.CreateDownloadItem(this.sg);
                downloadItem.SelectedAfterDownload = this.SelectedAfterDownload;
                // The previous timeout is saved so the finally block restores it even if selection
                // throws.
                int timeoutInMs = sg.TimeoutInMS;
                try
                {
                    sg.TimeoutInMS = 20000;
                    string[] wfmName = app.WaveformModel.InstrumentFileName.Split(new string[] { ",", }, StringSplitOptions.RemoveEmptyEntries);//Avoid block caused by WSBW0 existance
                    // On this path the name taken from the first comma-separated entry gets the
                    // "SWFM1:" prefix.
                    downloadItem.InstrumentFileName = "SWFM1:" + wfmName[0];
                    fileDownloader.SelectWaveform(this.sg, downloadItem);
                    // The sample clock is set after selection, while the longer timeout is still
                    // in effect.
                    sg.SampleClock = smallWaveform.SampleRate;  
                }
                finally
                {
                    sg.TimeoutInMS = timeoutInMs; 
                }
            }
            else
            {
                string featureText = PATestFeatureMethods.CreateFeatureText(app);

                // The feature text must be shorter than 256 characters.
                if (featureText.Length >= 256)
                { throw new InvalidLicenseException("Waveform has too long license info."); }

                // Process mutates smallWaveform, so the download item created next reflects its
                // markers and metadata.
                Process(featureText);

                //download the modified samllWaveform
                FileDownloader fileDownloader = new FileDownloader();
                DownloadItem downloadItem = smallWaveform.CreateDownloadItem(this.sg);
                downloadItem.SelectedAfterDownload = this.SelectedAfterDownload;
                int timeoutInMs = sg.TimeoutInMS;
                try
                {
                    sg.TimeoutInMS = 20000;
                    fileDownloader.Download(this.sg, downloadItem);
                }
                finally
                {
                    sg.TimeoutInMS = timeoutInMs;
                }
            }
        }

        /// <summary>
        /// RunEx differs from Run in several ways. It checks only the RF sample clock and has no
        /// mirror-spectrum check. It adds no "SWFM1:" prefix and does not set the sample clock
        /// after selection. It talks to the instrument through its ISignalGenerator cast.
        /// </summary>
        public void RunEx(Instrument sg)
        {
            ISignalGenerator sg2 = sg as ISignalGenerator;
            this.smallWaveform.UpdateExportService(this.app.Get<ExportServiceBase>());

            double resRatio = app.WaveformModel.ResamplingRatio;//判断是否需要重取样，如果需要重新取样的话，则会改变下面赋值的采样率

            if (app.SignalGeneratorModel.SampleClock != (app.WaveformModel.SampleRate * resRatio) || app.SignalGeneratorModel.SampleClockSetting.InstrumentMaxValue() < (app.WaveformModel.SampleRate * resRatio))
            {
                app.Log.WriteLine(System.Diagnostics.TraceLevel.Warning, string.Format("The signal generator sample clock is clipped to {0}. Please use a signal generator that can support {1} sample clock.", app.SignalGeneratorModel.SampleClock.To<SampleClock>(-1), (app.WaveformModel.SampleRate * resRatio).To<SampleClock>(-1)));
            }

            if (app.ShouldPlayOriginalWaveform())
            {
                FileDownloader fileDownloader = new FileDownloader();
                DownloadItem downloadItem = this.smallWaveform.CreateDownloadItem();
                downloadItem.SelectedAfterDownload = this.SelectedAfterDownload;
                int timeoutInMs = sg.TimeoutInMS;
                try
                {
                    sg.TimeoutInMS = 20000;
                    string[] wfmName = this.app.WaveformModel.InstrumentFileName.Split(new string[] { ",", }, StringSplitOptions.RemoveEmptyEntries);//Avoid block caused by WSBW0 existance

                    downloadItem.InstrumentFileName = wfmName[0];
                    fileDownloader.SelectWaveform(sg2, downloadItem);
                }
                finally
                {
                    sg.TimeoutInMS = timeoutInMs;
                }
            }
            else
            {
                string featureText = PATestFeatureMethods.CreateFeatureText(app);

                if (featureText.Length >= 256)
                { throw new InvalidLicenseException("Waveform has too long license info."); }

                Process(featureText);

                //download the modified samllWaveform
                FileDownloader fileDownloader = new FileDownloader();
                DownloadItem downloadItem = this.smallWaveform.CreateDownloadItem();
                downloadItem.SelectedAfterDownload = this.SelectedAfterDownload;
                int timeoutInMs = sg.TimeoutInMS;
                try
                {
                    sg.TimeoutInMS = 20000;
                    fileDownloader.Download(sg2, downloadItem);
                }
                finally
                {
                    sg.TimeoutInMS = timeoutInMs;
                }
            }
        }

        /// <summary>
        /// Marker routing values are 1-based. Subtracting 1 gives a bit position, and a value of 0
        /// or less means that marker is not routed.
        /// </summary>
        public void Process(string featureText)
        {
            //Generate marker
            int pulseMarkerPosition = (int)this.app.SignalGeneratorModel.MarkerRoutingPulse - 1;
            int alchMarkerPosition = (int)this.app.SignalGeneratorModel.MarkerRoutingAlcHold - 1;
            if (pulseMarkerPosition >= 0)
            {
                if (!this.smallWaveform.HasMarkers)
                {
                    // For example, pulse routed to 2 gives bit 1 (0x02), and ALC hold routed to 3
                    // adds bit 2, making 0x06.
                    byte kMarker = (byte)(1 << pulseMarkerPosition);
                    if (alchMarkerPosition >= 0)
                        kMarker = (byte)(kMarker | (1 << alchMarkerPosition));
                    SpannedArray<byte> markers = new SpannedArray<byte>((int)this.smallWaveform.Length);
                    // Every point first gets the mask. When a nonzero sample ends a run of more
                    // than 10 zero samples, that run is cleared. For example, zeros at indices
                    // 5..16 followed by a nonzero sample at 17 clear markers 5..16, while a run of
                    // exactly 10 zeros keeps its markers. Zeros at the very end are never cleared,
                    // because clearing only happens when a nonzero sample arrives.
                    int consequentlyZeroCount = 0;
                    for (int pointIndex = 0; pointIndex < markers.Length; pointIndex++)
                    {
                        markers[pointIndex] = kMarker;
                        Complex point = this.smallWaveform[pointIndex];
                        if (point.Real == 0 && point.Imaginary == 0)
                            consequentlyZeroCount++;
                        else
                        {
                            if (consequentlyZeroCount > 10)
                            {
                                for (int zeroIndex = pointIndex - consequentlyZeroCount; zeroIndex < pointIndex; zeroIndex++)
                                    markers[zeroIndex] = 0;
                            }
                            consequentlyZeroCount = 0;
                        }
                    }

                    this.smallWaveform.WriteMarkers(0, markers);
                    // After the markers are written, the first min(length, 30) entries of
                    // MarkerBits[0] are set to 1.
                    for (int markerIndex = 0; markerIndex < System.Math.Min(markers.Length, 30); markerIndex++)
                        this.smallWaveform.MarkerBits[0][markerIndex] = 1;
                }
                // RMS is calculated for the pulse marker position whether or not the waveform
                // already had markers.
                this.smallWaveform.CalculateRms(pulseMarkerPosition);
            }

            this.smallWaveform.IsSecure = true;
            // If the waveform has no name, it takes the file name from the waveform model's path.
            if (string.IsNullOrEmpty(this.smallWaveform.WaveformName))
                this.smallWaveform.WaveformName = System.IO.Path.GetFileName(this.app.WaveformModel.FileName);
            // The assignments after CopyFrom take precedence over anything it copied.
            this.smallWaveform.CopyFrom(this.app.SignalGeneratorModel);
            this.smallWaveform.Description = string.Empty;
            this.smallWaveform.Feature = featureText;
            this.smallWaveform.ModelNumber = "N7614B";   //According to N7614B's manual, some model including N7614B  cannot read N7614A's waveform.
            // The sample rate comes from the same source the Run check uses: the RF clock, or the
            // AWG internal frequency.
            this.smallWaveform.SampleRate = this.app.SignalGeneratorModel.ConfigurationType == "RFSignalGenerator" ? this.app.SignalGeneratorModel.SampleClock : this.app.SignalGeneratorModel.AxieAwgModel.InternalSampleFrequency;
            this.smallWaveform.BasebandFrequencyOffset = 0;
        }

    }
}
