/*
 * A MEF-exported screen that edits I/Q calibration settings in a property grid and runs the
 * calibration through the shared PATestApplication. The settings live in IQCalibrationModel, where
 * each property wraps an EnumSetting. UpdateModel copies six values in from the application's
 * MeasurementModel. DoCalibrate copies the same six into a fresh MeasurementModel and passes it to
 * IQCalibrate. Run wraps DoCalibrate in a progress dialog whose cancel action sets the
 * application's CancellationPending flag. IQCalibrationModel.Couple shows only the LTE or WLAN
 * rows that match the selected waveform format.
 */
using System;
using System.ComponentModel.Composition;
using Caliburn.Micro;
using SignalStudio.Framework;
using SignalStudio.Controls;
using SignalStudio.PATest.Models;
using Screen = Caliburn.Micro.Screen;

namespace SignalStudio.Hardware.Playback
{
    [Export]
    public class IQCalibrationViewModel : Screen
    {
        public SignalStudio.Controls.PropertyGridViewModel PropertyGridViewModel { get; private set; }
        public IQCalibrationModel IQCalibrationModel { get; private set; }

        public SignalStudio.PATest.Models.PATestApplication PATestApplication { get; private set; }

        /// <summary>
        /// MEF supplies the shared PATestApplication here, so this screen reads from and calibrates
        /// through the same application instance as the rest of the program.
        /// </summary>
        [ImportingConstructor]
        public IQCalibrationViewModel(SignalStudio.PATest.Models.PATestApplication app)
        {
            PATestApplication = app;
            // The model is created once and kept for the life of the screen, so values the user
            // picked survive deactivation and reactivation.
            this.IQCalibrationModel = new IQCalibrationModel().ToRoot<IQCalibrationModel>();
            PropertyGridViewModel = new PropertyGridViewModel(this.IQCalibrationModel.SortedSettings());
            DisplayName = "I/Q Correction";
        }

        /// <summary>
        /// Couple(null) runs before ConductWith, so the row visibility matches the current format
        /// each time the screen is shown. This includes values changed by UpdateModel since the
        /// last activation, because UpdateModel does not call Couple itself.
        /// </summary>
        protected override void OnActivate()
        {
            if (this.PropertyGridViewModel != null)
            {
                this.IQCalibrationModel.Couple(null);
                PropertyGridViewModel.ConductWith(this);
            }

            base.OnActivate();
        }

        /// <summary>
        /// Only the format, the three WLAN values and the two LTE values are taken from the
        /// application; the model has no other state to sync.
        /// </summary>
        public void UpdateModel(SignalStudio.PATest.Models.PATestApplication app)
        {
            this.IQCalibrationModel.WaveformFormat = app.MeasurementModel.WaveformFormat;
            this.IQCalibrationModel.WlanRadioStd = app.MeasurementModel.WlanRadioStd;
            this.IQCalibrationModel.WlanGuardInterval = app.MeasurementModel.WlanGuardInterval;
            this.IQCalibrationModel.WlanEqualizerTraining = app.MeasurementModel.WlanEqualizerTraining;

            this.IQCalibrationModel.LteDirection = app.MeasurementModel.LteDirection;
            this.IQCalibrationModel.LtePresetRadioStd = app.MeasurementModel.LtePresetRadioStd;
        }

        /// <summary>
        /// Returns the live model rather than a copy, so a caller that changes it also changes what
        /// the grid shows and what the next Run calibrates.
        /// </summary>
        public IQCalibrationModel GetIQCalSetting()
        {
            return this.IQCalibrationModel;
        }

        /// <summary>
        /// Cancellation is cooperative: CancelAction only sets
        /// PATestApplication.CancellationPending and does not interrupt DoCalibrate itself.
        /// </summary>
        public void Run()
        {
            var vw = new ProgressViewModel
            {
                DisplayName = "I/Q Correction",
                Action = (x) =>
                {
                    DoCalibrate();
                },
                CancelAction = (x) =>
                {
                    PATestApplication.CancellationPending = true;
                }
            };

            vw.Do(x => Framework.Results.Loader.ShowDialog(x));
        }

        void DoCalibrate()
        {
            // A new MeasurementModel is built instead of editing the application's own, so a
            // calibration run leaves the measurement setup untouched. Only the six copied fields
            // differ from a default MeasurementModel.
            var measM = new MeasurementModel();

            measM.WaveformFormat = this.IQCalibrationModel.WaveformFormat;

            measM.WlanRadioStd = this.IQCalibrationModel.WlanRadioStd;
            measM.WlanGuardInterval = this.IQCalibrationModel.WlanGuardInterval;
            measM.WlanEqualizerTraining = this.IQCalibrationModel.WlanEqualizerTraining;

            measM.LteDirection = this.IQCalibrationModel.LteDirection;
            measM.LtePresetRadioStd = this.IQCalibrationModel.LtePresetRadioStd;

            this.PATestApplication.IQCalibrate(measM);
        }
    }

    /// <summary>
    /// Calibration settings for the property grid; each public property reads and writes the Value
    /// of its EnumSetting field, which holds the actual state.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude=true)]
    public class IQCalibrationModel : ModelBase
    {
        /// <summary>
        /// Every row uses this one category, so all settings appear together under "1.
        /// Configuration".
        /// </summary>
        const string catEvm = "1. Configuration";

        EnumSetting<WaveformFormat> WaveformFormatSetting;
        EnumSetting<LteDirection> LteDirectionSetting;
        EnumSetting<LtePresetRadioStd> LtePresetRadioStdSetting;
        EnumSetting<WlanRadioStd> WlanRadioStdSetting;
        EnumSetting<WlanGuardInterval> WlanGuardIntervalSetting;
        EnumSetting<WlanEqualizerTraining> WlanEqualizerTrainingSetting;

        public WaveformFormat WaveformFormat
        {
            get { return WaveformFormatSetting.Value; }
            set { WaveformFormatSetting.Value = value; }
        }

        public LteDirection LteDirection
        {
            get { return LteDirectionSetting.Value; }
            set { LteDirectionSetting.Value = value; }
        }

        public LtePresetRadioStd LtePresetRadioStd
        {
            get { return LtePresetRadioStdSetting.Value; }
            set { LtePresetRadioStdSetting.Value = value; }
        }

        public WlanRadioStd WlanRadioStd
        {
            get { return WlanRadioStdSetting.Value; }
            set { WlanRadioStdSetting.Value = value; }
        }

        public WlanGuardInterval WlanGuardInterval
        {
            get { return WlanGuardIntervalSetting.Value; }
            set { WlanGuardIntervalSetting.Value = value; }
        }

        public WlanEqualizerTraining WlanEqualizerTraining
        {
            get { return WlanEqualizerTrainingSetting.Value; }
            set { WlanEqualizerTrainingSetting.Value = value; }
        }

        /// <summary>
        /// The argument is ignored; visibility is recomputed from WaveformFormat alone. For
        /// example, with LteFdd, Direction and Preset Radio Std are shown and Radio Std and Guard
        /// Interval are hidden; with Wlan it is the reverse.
        /// </summary>
        public override void Couple(Setting currentSetting)
        {
            LteDirectionSetting.Visible = (WaveformFormat == WaveformFormat.LteFdd);
            LtePresetRadioStdSetting.Visible = (WaveformFormat == WaveformFormat.LteFdd);

            WlanGuardIntervalSetting.Visible = (WaveformFormat == WaveformFormat.Wlan);
            WlanRadioStdSetting.Visible = (WaveformFormat == WaveformFormat.Wlan);
        }

        public IQCalibrationModel()
        {
            // ValidValues limits Format to Wlan and LteFdd, the only two formats Couple
            // distinguishes, and the default is Wlan.
            this.WaveformFormatSetting = new EnumSetting<WaveformFormat>(nameof(WaveformFormat)).Text("Format", catEvm, "").Init(WaveformFormat.Wlan).ValidValues(WaveformFormat.Wlan, WaveformFormat.LteFdd);
            this.LteDirectionSetting = new EnumSetting<LteDirection>(nameof(LteDirection)).Text("Direction", catEvm, "").Init(LteDirection.Downlink);
            this.LtePresetRadioStdSetting = new EnumSetting<LtePresetRadioStd>(nameof(LtePresetRadioStd)).Text("Preset Radio Std", catEvm, "").Init(LtePresetRadioStd.Bandwidth5M);
            this.WlanRadioStdSetting = new EnumSetting<WlanRadioStd>(nameof(WlanRadioStd)).Text("Radio Std", catEvm, "").Init(WlanRadioStd.WLAN_AC_20MHz);
            this.WlanGuardIntervalSetting = new EnumSetting<WlanGuardInterval>(nameof(WlanGuardInterval)).Text("Guard Interval", catEvm, "").Init(WlanGuardInterval.GuardInterval_1_8);
            // Equalizer Training starts hidden and Couple never changes its visibility, so it is
            // never shown, yet its value is still copied in UpdateModel and out in DoCalibrate.
            this.WlanEqualizerTrainingSetting = new EnumSetting<WlanEqualizerTraining>(nameof(WlanEqualizerTraining)) { Visible = false }.Text("Equalizer Training", catEvm, "").Init(WlanEqualizerTraining.PreambleOnly);
        }
    }
}
