/*
 * Holds the power amplifier test settings (path losses, PA gain, input power limit, power control
 * targets and a power sweep range), each stored in a typed setting object and exposed through a
 * matching property. Couple receives a setting and clamps the power targets and sweep range
 * against limits derived from LossIn, PAInputPowerLimit and PAGain. It then sets which settings
 * are visible from the power mode, servo state, sweep state and the DigitalPredistortionModel of
 * the ancestor PATestApplication. Each clamp in Couple assigns through a property, so the PowerMin
 * and PowerMax setters also take part in the ordering.
 */
using SignalStudio.Hardware.Playback;
using SignalStudio.Models;
using System;

namespace SignalStudio.PATest.Models
{
    public class PAModel : ModelBase
    {
        #region Constructors

        public PAModel()
        {
        }

        #endregion

        #region Settings

        private const string catGeneral = "1. General";
        public double PAInputPowerLimit
        {
            get { return PAInputPowerLimitSetting.Value; }
            set { PAInputPowerLimitSetting.Value = value; }
        }
        public double LossIn
        {
            get { return LossInSetting.Value; }
            set { LossInSetting.Value = value; }
        }
        public double LossOut
        {
            get { return LossOutSetting.Value; }
            set { LossOutSetting.Value = value; }
        }
        public double PAGain
        {
            get { return PAGainSetting.Value; }
            set { PAGainSetting.Value = value; }
        }
        public DoubleSetting PAInputPowerLimitSetting = new DoubleSetting("PAInputPowerLimit")
            .Init(0d, -100d, 250d, 0d)
            .Text("PA Input Power Limit", catGeneral).DisplayIndex(5).Converter(new DBm());
        public DoubleSetting LossInSetting = new DoubleSetting("LossIn")
            .Init(0d, -100d, 100d, 0d)
            .Text("Loss In", catGeneral).DisplayIndex(10).Converter(new DB());
        public DoubleSetting LossOutSetting = new DoubleSetting("LossOut")
            .Init(0d, -100d, 100d, 0d)
            .Text("Loss Out", catGeneral).DisplayIndex(20).Converter(new DB());
        public DoubleSetting PAGainSetting = new DoubleSetting("PAGain")
            .Init(20d, 0d, 100d, 0d)
            .Text("PA Gain", catGeneral).DisplayIndex(30).Converter(new DB());

        private const string catPC = "2. Power Control";
        public PowerModeEnum PowerMode
        {
            get { return PowerModeSetting.Value; }
            set { PowerModeSetting.Value = value; }
        }
        public double InputPower
        {
            get { return InputPowerSetting.Value; }
            set { InputPowerSetting.Value = value; }
        }
        public double OutputPower
        {
            get { return OutputPowerSetting.Value; }
            set { OutputPowerSetting.Value = value; }
        }
        public bool PowerServoState
        {
            get { return PowerServoStateSetting.Value; }
            set { PowerServoStateSetting.Value = value; }
        }
        public double PowerTolerance
        {
            get { return PowerToleranceSetting.Value; }
            set { PowerToleranceSetting.Value = value; }
        }
        public bool FastPower
        {
            get { return FastPowerSetting.Value; }
            set { FastPowerSetting.Value = value; }
        }
        public EnumSetting<PowerModeEnum> PowerModeSetting = new EnumSetting<PowerModeEnum>("PowerMode")
            .Text("Power Mode", catPC)
            .Init(PowerModeEnum.PAInput)
            .DisplayIndex(10);
        public DoubleSetting InputPowerSetting = new DoubleSetting("InputPower")
            .Init(-10d, -100d, 250d, 0d)
            .Text("Input Power", catPC).DisplayIndex(20).Converter(new DBm());
        public DoubleSetting OutputPowerSetting = new DoubleSetting("OutputPower")
            .Init(-10d, -100d, 250d, 0d)
            .Text("Output Power", catPC).DisplayIndex(30).Converter(new DBm());
        public BoolSetting PowerServoStateSetting = new BoolSetting("PowerServoState")
            .Text("Power Servo", catPC)
            .Init(false)
            .DisplayIndex(40).Converter(BoolOnOffConverter.Instance);
        public DoubleSetting PowerToleranceSetting = new DoubleSetting("PowerTolerance")
            .Init(1d, 0.01, 3d, 0d)
            .Text("Power Tolerance", catPC).DisplayIndex(40).Converter(new DB());
        public BoolSetting FastPowerSetting = new BoolSetting("FastPower")
            .Init(false)
            .DisplayIndex(50).Text("Fast Power", catPC);

        private const string catPS = "3. Power Sweep";
        public bool PowerSweepState
        {
            get { return PowerSweepStateSetting.Value; }
            set { PowerSweepStateSetting.Value = value; }
        }
        /// <summary>
        /// The setter never stores a value below PowerMin: with PowerMin at -20, assigning -30
        /// stores -20.
        /// </summary>
        public double PowerMax
        {
            get { return PowerMaxSetting.Value; }
            set
            {
                if (value < PowerMin)
                {
                    PowerMaxSetting.Value = PowerMin;
                }
                else
                {
                    PowerMaxSetting.Value = value;
                }
            }
        }
        /// <summary>
        /// Mirrors PowerMax: with PowerMax at 0, assigning 5 stores 0, so through these properties
        /// PowerMin never exceeds PowerMax.
        /// </summary>
        public double PowerMin
        {
            get { return PowerMinSetting.Value; }
            set
            {
                if (value > PowerMax)
                {
                    PowerMinSetting.Value = PowerMax;
                }
                else
                {
                    PowerMinSetting.Value = value;
                }
            }
        }
        public double PowerStep
        {
            get { return PowerStepSetting.Value; }
            set { PowerStepSetting.Value = value; }
        }
        public double MinPowerWithDpd
        {
            get { return MinPowerWithDpdSetting.Value; }
            set { MinPowerWithDpdSetting.Value = value; }
        }
        public bool ExtractDpdOnce
        {
            get { return ExtractDpdOnceSetting.Value; }
            set { ExtractDpdOnceSetting.Value = value; }
        }
        public BoolSetting PowerSweepStateSetting = new BoolSetting("PowerSweepState")
            .Text("Power Sweep State", catPS)
            .Init(false)
            .DisplayIndex(0).Converter(BoolOnOffConverter.Instance);
        public DoubleSetting PowerMaxSetting = new DoubleSetting("PowerMax")
            .Init(0d, -100d, 250d, 0d)
            .Text("Power Max", catPS).DisplayIndex(30).Converter(new DBm());
        public DoubleSetting PowerMinSetting = new DoubleSetting("PowerMin")
            .Init(-20d, -100d, 250d, 0d)
            .Text("Power Min", catPS).DisplayIndex(40).Converter(new DBm());
        public DoubleSetting PowerStepSetting = new DoubleSetting("PowerStep")
            .Init(1d, -50d, 50d, 0d)
            .Text("Power Step", catPS).DisplayIndex(50).Converter(new DB());
        public DoubleSetting MinPowerWithDpdSetting = new DoubleSetting("MinPowerWithDpd")
            .Init(-20d, -100d, 250d, 0d)
            .Text("Min Power with DPD", catPS).DisplayIndex(70).Converter(new DBm());
        public BoolSetting ExtractDpdOnceSetting = new BoolSetting("ExtractDpdOnce")
            .Text("Extract DPD Once", catPS)
            .Init(false)
            .DisplayIndex(80).Converter(BoolOnOffConverter.Instance);

        #endregion

        /// <summary>
        /// Clamps power values, then sets visibility. The parameter decides which sweep bound gives
        /// way when the two cross. The method needs a PATestApplication ancestor whose
        /// DigitalPredistortionModel and PlaybackManager.CurrentModel are set.
        /// </summary>
        public override void Couple(Setting currentSetting)
        {
            PATestApplication application = this.Ancestor<PATestApplication>();
            bool powerSweepState = this.PowerSweepState;
            bool dpdEnabled = application.DigitalPredistortionModel.Enabled;
            bool dpdExtractAndApply = application.DigitalPredistortionModel.DpdMode == DpdModeEnum.ExtractAndApply;
            bool poweModePAOutput = this.PowerMode == PowerModeEnum.PAOutput;
            bool powerServoState = this.PowerServoState;
            // The input-side ceiling is the lower of 30 minus LossIn and PAInputPowerLimit, and
            // the output ceiling adds PAGain to it. For example, LossIn 2, PAInputPowerLimit 0 and
            // PAGain 20 give min(28, 0) = 0 for input and 20 for output.
            double minimumPowerLimit = Math.Min(30 - this.LossIn, this.PAInputPowerLimit);
            double maximumPowerLimit = minimumPowerLimit + this.PAGain;
            // Only values above a ceiling are changed; lower values are left as they are.
            if (InputPower > minimumPowerLimit) InputPower = minimumPowerLimit;
            if (OutputPower > maximumPowerLimit) OutputPower = maximumPowerLimit;
            // The sweep runs in the units of the current mode. The PAInput mode uses the input
            // ceiling, and any other mode uses the output ceiling.
            double powerModeLimit = PowerMode == PowerModeEnum.PAInput ? minimumPowerLimit : maximumPowerLimit;
            // PowerMin is lowered first, so the PowerMax setter on the next line compares against
            // the new minimum. With a limit of 10, PowerMin 15 and PowerMax 20, both end at 10.
            if (PowerMin > powerModeLimit) PowerMin = powerModeLimit;
            if (PowerMax > powerModeLimit) PowerMax = powerModeLimit;
            // When the two bounds cross, the one being edited gives way. Editing PowerMax pulls it
            // up to PowerMin, and editing PowerMin pulls it down to PowerMax. During a recall both
            // checks run, with PowerMax first.
            if (ReferenceEquals(currentSetting, PowerMaxSetting) || application.IsRecall)
            {
                if (PowerMax < PowerMin) PowerMax = PowerMin;
            }
            if (ReferenceEquals(currentSetting, PowerMinSetting) || application.IsRecall)
            {
                if (PowerMin > PowerMax) PowerMin = PowerMax;
            }
            // Keeps MinPowerWithDpd inside the sweep range. With a range of -20 to 0, a value of 5
            // becomes 0 and -30 becomes -20. The lower bound is applied last, so it wins if the
            // range is inverted.
            if (MinPowerWithDpd > PowerMax) MinPowerWithDpd = PowerMax;
            if (MinPowerWithDpd < PowerMin) MinPowerWithDpd = PowerMin;
            // Input power is a fixed target only outside a sweep and in PAInput mode. It also
            // needs the current playback model to support amplitude.
            InputPowerSetting.Visible = !(powerSweepState) && (PowerMode == PowerModeEnum.PAInput) && application.PlaybackManager.CurrentModel.CanSupportAmplitude();
            OutputPowerSetting.Visible = !(powerSweepState) && (PowerMode == PowerModeEnum.PAOutput);
            // The three sweep range settings appear and disappear together with the sweep state.
            PowerMaxSetting.Visible = powerSweepState;
            PowerMinSetting.Visible = powerSweepState;
            PowerStepSetting.Visible = powerSweepState;
            // Extract DPD Once needs a sweep, DPD enabled and the ExtractAndApply mode. Min Power
            // with DPD needs only a sweep and DPD enabled.
            ExtractDpdOnceSetting.Visible = powerSweepState && dpdEnabled && dpdExtractAndApply;
            MinPowerWithDpdSetting.Visible = powerSweepState && dpdEnabled;
            // Power tolerance and fast power apply only while the servo is on in PAOutput mode.
            // The servo toggle itself appears in PAOutput mode whatever its state.
            PowerToleranceSetting.Visible = poweModePAOutput && powerServoState;
            PowerServoStateSetting.Visible = poweModePAOutput;
            FastPowerSetting.Visible = powerServoState && poweModePAOutput;
        }
    }
}
