/*
 * Holds the adjustable parameters of a spectral emission mask measurement: one reference-channel
 * block and a per-offset block. Each parameter lives in a typed Setting object built with a key
 * name, an initial value, and a label with a category. A plain property forwards reads and writes
 * to that object's Value. Each Configure method assigns every parameter in one call by going
 * through those properties, so each value lands in its Setting. The exceptions are the video
 * bandwidth and its mode, which are kept in plain fields outside any Setting.
 */
using System;
using System.ComponentModel;


namespace SignalStudio.PATest.Measurement.SEM
{
    /// <summary>
    /// Reference-channel parameters. Each Auto/Manual enum setting is paired with the numeric
    /// setting it governs: sweep time, resolution bandwidth, VBW/RBW ratio and power reference.
    /// Integration bandwidth and span stand alone without a mode.
    /// </summary>
    public class RefChannelSetting:ModelBase
    {
        /// <summary>
        /// Empty category label shared by most settings here; only the power-reference group below
        /// uses the named category.
        /// </summary>
        private const string catEmpty = "";
        private const string catPowerRef = "Power Ref";

        /// <summary>
        /// Video bandwidth mode and value are plain public fields rather than Setting objects, so
        /// they have no key name, label or initial value from Init; Configure writes them directly.
        /// </summary>
        public ParameterAutoManual VideoBWMode;
        public double VideoBW;

        /// <summary>
        /// Integration bandwidth in Hz, starting at 3.84e6 and displayed through a frequency
        /// converter with the Digit.D0 parameter.
        /// </summary>
        public DoubleSetting IntegBWSetting = new DoubleSetting("IntegBW").Init(3.84e+6).Text("Integ BW", catEmpty).Converter(new Frequency<Digit.D0>());

        /// <summary>
        /// Span in Hz, starting at 5e6, uses the same frequency converter as the integration
        /// bandwidth; the other numeric settings here have no converter.
        /// </summary>
        public DoubleSetting SpanSetting = new DoubleSetting("Span").Init(5e+6).Text("Span", catEmpty).Converter(new Frequency<Digit.D0>());

        /// <summary>
        /// Sweep time starts in Auto mode with a numeric value of 1e-3; the mode and the value are
        /// separate objects, so the value keeps whatever was last written whichever mode is active.
        /// </summary>
        public EnumSetting<ParameterAutoManual> SweepTimeModeSetting = new EnumSetting<ParameterAutoManual>("SweepTimeMode").Init(
            ParameterAutoManual.Auto).Text("Sweep Time Mode", catEmpty);
        public DoubleSetting SweepTimeSetting = new DoubleSetting("SweepTime").Init(1e-3).Text("Sweep Time", catEmpty);
        /// <summary>
        /// Resolution bandwidth follows the same mode/value pattern, starting in Auto with a value
        /// of 100e3.
        /// </summary>
        public EnumSetting<ParameterAutoManual> ResBWModeSetting = new EnumSetting<ParameterAutoManual>("ResBWMode").Init(
            ParameterAutoManual.Auto).Text("Res BW Mode", catEmpty);
        public DoubleSetting ResBWSetting = new DoubleSetting("ResBW").Init(100e3).Text("Res BW", catEmpty);

        /// <summary>
        /// The VBW/RBW ratio also follows the mode/value pattern, starting in Auto with a value of
        /// 100e3.
        /// </summary>
        public EnumSetting<ParameterAutoManual> VbwRbwRatioModeSetting = new EnumSetting<ParameterAutoManual>("VbwRbwRatioMode").Init(
            ParameterAutoManual.Auto).Text("VBW/RBW Mode", catEmpty);
        public DoubleSetting VbwRbwRatioSetting = new DoubleSetting("VbwRbwRatio").Init(100e3).Text("VBW/RBW", catEmpty);

        /// <summary>
        /// Power-reference group: a mode setting plus total power, PSD and spectrum peak values,
        /// all four under the "Power Ref" category; the three numeric settings each start at 100e3.
        /// </summary>
        public EnumSetting<ParameterAutoManual> PowerRefModeSetting = new EnumSetting<ParameterAutoManual>("PowerRefMode").Init(
           ParameterAutoManual.Auto).Text("Power Ref Mode", catPowerRef); 
        public DoubleSetting TotalPowerSetting = new DoubleSetting("TotalPower").Init(100e3).Text("Total Power", catPowerRef); 
        public DoubleSetting PSDSetting = new DoubleSetting("PSD").Init(100e3).Text("PSD", catPowerRef);
        public DoubleSetting SpectumPeakSetting = new DoubleSetting("SpectumPeak").Init(100e3).Text("Spectum Peak", catPowerRef);

        /// <summary>
        /// Each property below reads and writes the Value of its Setting field, so code that uses
        /// the field and code that uses the property always see the same value.
        /// </summary>
        public double IntegBW
        {
            get { return IntegBWSetting.Value; }
            set { IntegBWSetting.Value = value; }
        }

        public Double Span
        {
            get { return SpanSetting.Value; }
            set { SpanSetting.Value = value; }
        }

        public ParameterAutoManual SweepTimeMode
        {
            get { return SweepTimeModeSetting.Value; }
            set { SweepTimeModeSetting.Value = value; }
        }

        public Double SweepTime
        {
            get { return SweepTimeSetting.Value; }
            set { SweepTimeSetting.Value = value; }
        }

        public ParameterAutoManual ResBWMode
        {
            get { return ResBWModeSetting.Value; }
            set { ResBWModeSetting.Value = value; }
        }

        public Double ResBW
        {
            get { return ResBWSetting.Value; }
            set { ResBWSetting.Value = value; }
        }

        public ParameterAutoManual VbwRbwRatioMode
        {
            get { return VbwRbwRatioModeSetting.Value; }
            set { VbwRbwRatioModeSetting.Value = value; }
        }

        public Double VbwRbwRatio
        {
            get { return VbwRbwRatioSetting.Value; }
            set { VbwRbwRatioSetting.Value = value; }
        }

        public ParameterAutoManual PowerRefMode
        {
            get { return PowerRefModeSetting.Value; }
            set { PowerRefModeSetting.Value = value; }
        }

        public Double TotalPower
        {
            get { return TotalPowerSetting.Value; }
            set { TotalPowerSetting.Value = value; }
        }

        public Double PSD
        {
            get { return PSDSetting.Value; }
            set { PSDSetting.Value = value; }
        }

        public Double SpectumPeak
        {
            get { return SpectumPeakSetting.Value; }
            set { SpectumPeakSetting.Value = value; }
        }

        /// <summary>
        /// Sets every reference-channel parameter in one call; arguments map to the properties of
        /// the same meaning, and vbw/vbwMode go to the plain fields. The argument order (mode
        /// before value) differs from the assignment order inside.
        /// </summary>
        public void Configure(Double integBW, Double span, ParameterAutoManual sweepTimeMode, Double sweepTime, ParameterAutoManual rbwMode,
            Double rbw, ParameterAutoManual vbwMode, Double vbw, ParameterAutoManual vbwrbwrtMode, Double vbwrbwrt, ParameterAutoManual powerRefMode, Double totalPower, Double psd, Double spectumPeak)
        {
            this.IntegBW = integBW;
            this.Span = span;

            // Here each value is assigned before its mode, the reverse of OffsetSetting.Configure.
            // Keep that in mind if a change ever depends on which of the pair is written first.
            this.SweepTime = sweepTime;
            this.SweepTimeMode = sweepTimeMode;

            this.ResBW = rbw;
            this.ResBWMode = rbwMode;

            // These two bypass the Setting objects and only update the plain fields.
            this.VideoBW = vbw;
            this.VideoBWMode = vbwMode;

            this.VbwRbwRatio = vbwrbwrt;
            this.VbwRbwRatioMode = vbwrbwrtMode;

            // The power-reference mode is written first, then its three values.
            this.PowerRefMode = powerRefMode;
            this.TotalPower = totalPower;
            this.PSD = psd;
            this.SpectumPeak = spectumPeak;
        }
    }

    /// <summary>
    /// Parameters for one mask offset: its name, frequency range, side, measurement bandwidth,
    /// sweep and bandwidth settings, the absolute and relative limit start/stop values, the
    /// fail-mask rule and how the offset frequency is defined.
    /// </summary>
    public class OffsetSetting : ModelBase
    {
        /// <summary>
        /// Every setting in this class uses the empty category label.
        /// </summary>
        private const string catEmpty = "";

        /// <summary>
        /// As in RefChannelSetting, video bandwidth mode and value are plain fields written
        /// directly by Configure rather than Setting objects.
        /// </summary>
        public ParameterAutoManual VideoBWMode;
        public double VideoBW;

        /// <summary>
        /// The offset name starts as "A" and its Setting is flagged read-only, yet the OffsetName
        /// property and Configure still assign it through Value.
        /// </summary>
        public StringSetting OffsetNameSetting = new StringSetting("OffsetName").Init("A").ReadOnly(true);
        /// <summary>
        /// The start-frequency state begins Off.
        /// </summary>
        public EnumSetting<ParameterOnOff> StartFreqStateSetting = new EnumSetting<ParameterOnOff>("StartFreqState").Text("Start Freq State", catEmpty).
                                                            Init(ParameterOnOff.Off);
        /// <summary>
        /// Start and stop frequency use the four-argument Init form with first and last arguments
        /// of 0.0, unlike the other numeric settings here, which take one initial value.
        /// </summary>
        public DoubleSetting StartFreqSetting = new DoubleSetting("StartFreq").Init(0.0, 0.0001, 20, 0.0).Text("Start Freq", catEmpty);
        public DoubleSetting StopFreqSetting = new DoubleSetting("StopFreq").Init(0.0, 0.0001, 20, 0.0).Text("Stop Freq", catEmpty);
        /// <summary>
        /// The offset side begins as Both.
        /// </summary>
        public EnumSetting<OffsetSide> OffsetSideSetting = new EnumSetting<OffsetSide>("OffsetSide").Text("Offset Side", catEmpty).
                                                            Init(OffsetSide.Both);
        /// <summary>
        /// The measurement bandwidth is an integer setting starting at 1, unlike the double-valued
        /// bandwidths.
        /// </summary>
        public Int32Setting MeasBWSetting = new Int32Setting("MeasBW").Init(1).Text("Meas BW", catEmpty);

        public EnumSetting<ParameterAutoManual> SweepTimeModeSetting = new EnumSetting<ParameterAutoManual>("SweepTimeMode").Init(
            ParameterAutoManual.Auto).Text("Sweep Time Mode", catEmpty);
        public DoubleSetting SweepTimeSetting = new DoubleSetting("SweepTime").Init(1e-3).Text("Sweep Time", catEmpty);
        public EnumSetting<ParameterAutoManual> ResBWModeSetting = new EnumSetting<ParameterAutoManual>("ResBWMode").Init(
            ParameterAutoManual.Auto).Text("Res BW Mode", catEmpty);
        public DoubleSetting ResBWSetting = new DoubleSetting("ResBW").Init(100e3).Text("Res BW", catEmpty);

        public EnumSetting<ParameterAutoManual> VbwRbwRatioModeSetting = new EnumSetting<ParameterAutoManual>("VbwRbwRatioMode").Init(
            ParameterAutoManual.Auto).Text("VBW/RBW Mode", catEmpty);
        public DoubleSetting VbwRbwRatioSetting = new DoubleSetting("VbwRbwRatio").Init(100e3).Text("VBW/RBW", catEmpty);

        /// <summary>
        /// Absolute and relative limits: each start is a single numeric setting, while each stop
        /// has its own Auto/Manual mode beside its value; all four values start at 100e3 and both
        /// stop modes start in Auto.
        /// </summary>
        public DoubleSetting AbsStartSetting = new DoubleSetting("AbsStart").Init(100e3).Text("Abs Start", catEmpty);
        public EnumSetting<ParameterAutoManual> AbsStopModeSetting = new EnumSetting<ParameterAutoManual>("AbsStopMode").Init(
            ParameterAutoManual.Auto).Text("Abs Stop Mode", catEmpty);
        public DoubleSetting AbsStopSetting = new DoubleSetting("AbsStop").Init(100e3).Text("Abs Stop", catEmpty);

        public DoubleSetting RelStartSetting = new DoubleSetting("RelStart").Init(100e3).Text("Rel Start", catEmpty);
        public EnumSetting<ParameterAutoManual> RelStopModeSetting = new EnumSetting<ParameterAutoManual>("RelStopMode").Init(
            ParameterAutoManual.Auto).Text("Rel Stop Mode", catEmpty);
        public DoubleSetting RelStopSetting = new DoubleSetting("RelStop").Init(100e3).Text("Rel Stop", catEmpty);

        /// <summary>
        /// The fail-mask rule starts at Absolute and the offset-frequency definition at
        /// CenterToCenter.
        /// </summary>
        public EnumSetting<FailMask> FailMaskSetting = new EnumSetting<FailMask>("FailMask").Init(FailMask.Absolute).Text(
            "Fail Mask", catEmpty);
        public EnumSetting<OffsetFreqDefine> OffsetFreqDefineSetting = new EnumSetting<OffsetFreqDefine>("OffsetFreqDefine").Init(OffsetFreqDefine.CenterToCenter).Text(
            "Offset Freq Define", catEmpty);
        /// <summary>
        /// As in RefChannelSetting, every property from here on forwards to the Value of its
        /// Setting field.
        /// </summary>
        public String OffsetName
        {
            get { return OffsetNameSetting.Value; }
            set { OffsetNameSetting.Value = value; }
        }

        public ParameterOnOff StartFreqState
        {
            get { return StartFreqStateSetting.Value; }
            set { StartFreqStateSetting.Value = value; }
        }

        public Double StartFreq
        {
            get { return StartFreqSetting.Value; }
            set { StartFreqSetting.Value = value; }
        }
        public Double StopFreq
        {
            get { return StopFreqSetting.Value; }
            set { StopFreqSetting.Value = value; }
        }

        public OffsetSide OffsetSide
        {
            get { return OffsetSideSetting.Value;}
            set { OffsetSideSetting.Value = value; }
        }

        public Int32 MeasBW
        {
            get { return MeasBWSetting.Value; }
            set { MeasBWSetting.Value = value; }
        }

        public ParameterAutoManual SweepTimeMode
        {
            get { return SweepTimeModeSetting.Value; }
            set { SweepTimeModeSetting.Value = value; }
        }

        public Double SweepTime
        {
            get { return SweepTimeSetting.Value; }
            set { SweepTimeSetting.Value = value; }
        }

        public ParameterAutoManual ResBWMode
        {
            get { return ResBWModeSetting.Value; }
            set { ResBWModeSetting.Value = value; }
        }

        public Double ResBW
        {
            get { return ResBWSetting.Value; }
            set { ResBWSetting.Value = value; }
        }

        public ParameterAutoManual VbwRbwRatioMode
        {
            get { return VbwRbwRatioModeSetting.Value; }
            set { VbwRbwRatioModeSetting.Value = value; }
        }

        public Double VbwRbwRatio
        {
            get { return VbwRbwRatioSetting.Value; }
            set { VbwRbwRatioSetting.Value = value; }
        }

        public Double AbsStart
        {
            get { return AbsStartSetting.Value; }
            set { AbsStartSetting.Value = value; }
        }
        public ParameterAutoManual AbsStopMode
        {
            get { return AbsStopModeSetting.Value; }
            set { AbsStopModeSetting.Value = value; }
        }
        public Double AbsStop
        {
            get { return AbsStopSetting.Value; }
            set { AbsStopSetting.Value = value; }
        }
        public Double RelStart
        {
            get { return RelStartSetting.Value; }
            set { RelStartSetting.Value = value; }
        }
        public ParameterAutoManual RelStopMode
        {
            get { return RelStopModeSetting.Value; }
            set { RelStopModeSetting.Value = value; }
        }
        public Double RelStop
        {
            get { return RelStopSetting.Value; }
            set { RelStopSetting.Value = value; }
        }

        public FailMask FailMask
        {
            get { return FailMaskSetting.Value; }
            set { FailMaskSetting.Value = value; }
        }

        public OffsetFreqDefine OffsetFreqDefine
        {
            get { return OffsetFreqDefineSetting.Value; }
            set { OffsetFreqDefineSetting.Value = value; }
        }

        /// <summary>
        /// Sets every offset parameter in one call, each through its property into the matching
        /// Setting, except vbw and vbwMode, which go to the plain fields.
        /// </summary>
        public void Configure(String name,ParameterOnOff state, Double startFreq, Double stopFreq, OffsetSide offsetSide,Int32 measBW, ParameterAutoManual stTimeMode, Double stTime, ParameterAutoManual rbwMode,
            Double rbw, ParameterAutoManual vbwMode, Double vbw, ParameterAutoManual vbwrbwrtMode, Double vbwrbwrt,OffsetFreqDefine offsetFreqDefine, Double absStart, ParameterAutoManual absStopMode, Double absStop,  Double relStart, ParameterAutoManual relStopMode, Double relStop,
            FailMask failMask)
        {
            // The name is written through the property even though its Setting was marked
            // read-only at construction.
            this.OffsetName = name;
            StartFreqState = state;
            StartFreq = startFreq;
            StopFreq = stopFreq;
            OffsetSide = offsetSide;
            MeasBW = measBW;
            // Here each mode is assigned before its value, the reverse of
            // RefChannelSetting.Configure.
            this.SweepTimeMode = stTimeMode;
            this.SweepTime = stTime;

            this.ResBWMode = rbwMode;
            this.ResBW = rbw;

            this.VideoBWMode = vbwMode;
            this.VideoBW = vbw;

            this.VbwRbwRatioMode = vbwrbwrtMode;
            this.VbwRbwRatio = vbwrbwrt;

            // The offset-frequency definition is set before the limits, matching its place in the
            // argument list.
            OffsetFreqDefine = offsetFreqDefine;

            this.AbsStart = absStart;

            // For both the absolute and relative limits, the start is written, then the stop mode,
            // then the stop value.
            this.AbsStopMode = absStopMode;

            this.AbsStop = absStop;

            this.RelStart = relStart;

            this.RelStopMode = relStopMode;

            this.RelStop = relStop;
            FailMask = failMask;


            
        }

    }
}
