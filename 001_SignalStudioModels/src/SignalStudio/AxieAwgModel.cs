/*
 * Holds the settings for an M8190A arbitrary waveform generator: reference clock, trigger,
 * oversampling, two channel sub-models, and I/Q skew and gain-balance adjustments. Each public
 * property simply reads or writes the Value of its matching setting field. The skew and
 * gain-balance settings register callbacks that, when the model is connected, write to a cloned
 * driver, read back what the instrument accepted, and recompute the setting from that read-back.
 * Couple runs the base coupling and then refreshes visibility, read-only flags and valid trigger
 * choices. Connect runs DoConnect inside a BeginEdit scope, opening its own driver on
 * CurrentResource when no instrument is passed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Windows.Forms;
using System.Collections;
using Newtonsoft.Json;

namespace SignalStudio
{
    [Obfuscation(Exclude = true)]
    public class AxieAwgModel : InstrumentModel
    {
        //--------------------------------------------------------------------------------------------------
        protected const string catBasic = "2. Basic";
        protected const string catChannel1 = "3. Channels";
        protected const string catChannelsAdjust = "3. Channels Adjustment";

        //--------------------------------------------------------------------------------------------------
        public override IEnumerable<string> SupportedInstruments
        {
            get
            {
                // The M8190A is the only instrument listed.
                return new[] { "M8190A" };
            }
        }

        //--------------------------------------------------------------------------------------------------
        public BoolSetting InstrumentCoupleStateSetting = new BoolSetting("InstrumentCoupleState").Init(true).Text("Instrument Couple State", catBasic).DisplayIndex(10).ReadOnly(true);
        public EnumSetting<AxieAwgReferenceSource> ReferenceSourceSetting = new EnumSetting<AxieAwgReferenceSource>("ReferenceSource").Init(AxieAwgReferenceSource.External).Text("Reference Source", catBasic).DisplayIndex(20);
        public DoubleSetting ReferenceFrequencySetting = new DoubleSetting("ReferenceFrequency").Init(10e6, 1e6, 200e6, 1e6).Text("Reference Frequency", catBasic).DisplayIndex(30).Converter(new Frequency<Digit.D0>());
        public EnumSetting<AxieAwgTriggerSource> TriggerSourceSetting = new EnumSetting<AxieAwgTriggerSource>("TriggerSource").Init(AxieAwgTriggerSource.Bus).Text("Trigger Source", catBasic).DisplayIndex(20).ReadOnly(false).Visible(true);
        public Int32Setting OversamplingRatioSetting = new Int32Setting("OversamplingRatio").Init(1, 1, 100).Text("OSR for AWG", catBasic).DisplayIndex(30);
        public DoubleSetting InternalSampleFrequencySetting = new DoubleSetting("InternalSampleFrequency").Init(125e6, 1e6, 8e9, 0).Text("Internal Sample Frequency", catBasic).DisplayIndex(40).Converter(new Frequency<Digit.D0>()).ReadOnly(true);
        /// <summary>
        /// Each channel sub-model is built once, when the field is initialized, with ChannelIndex 0
        /// or 1, and is shown as an expandable read-only node; both channels share DisplayIndex 70.
        /// </summary>
        public Setting<AxieAwgChannelModel> Channel1ModelSetting = new Setting<AxieAwgChannelModel>("Channel1Model").Init(new AxieAwgChannelModel { ChannelIndex = 0 }).Text("   Channel 1", catChannel1).DisplayIndex(70).Converter(new ExpandConverter()).ReadOnly(true).Visible(true);
        public Setting<AxieAwgChannelModel> Channel2ModelSetting = new Setting<AxieAwgChannelModel>("Channel2Model").Init(new AxieAwgChannelModel { ChannelIndex = 1 }).Text("   Channel 2", catChannel1).DisplayIndex(70).Converter(new ExpandConverter()).ReadOnly(true).Visible(true);
        /// <summary>
        /// The callback does nothing while disconnected; the using block disposes only the clone,
        /// so model.Driver stays in place for later calls.
        /// </summary>
        public DoubleSetting ChannelSkewSetting = new DoubleSetting("ChannelSkew").Init(0, -1.015e-8, 1.015e-8, 1e-14).Text("I/Q Skew", catChannelsAdjust).DisplayIndex(20).Converter(new ShortTime<IntegerProvider<Digit.D1, Digit.D4>>()).Register((AxieAwgModel model) =>
        {
            if (model.IsConnected)
            {
                using (AxieAwg awg = model.Driver.Clone() as AxieAwg)
                    model.ApplyChannelSkew(awg);
            }
        });
        /// <summary>
        /// The balance is in dB and sets channel 2's amplitude relative to channel 1, for example
        /// 0.5 dB with channel 1 at 0.5 gives 0.5 × 10^(0.5/20) ≈ 0.5296 for channel 2.
        /// </summary>
        public DoubleSetting ChannelGainBalanceSetting = new DoubleSetting("ChannelGainBalance").Init(0, -1, 1, 0.001).Text("I/Q Gain Balance", catChannelsAdjust).DisplayIndex(20).Converter(new DB()).Register((AxieAwgModel model) =>
        {
            double realOutputAmplitude2 = Math.Pow(10, model.ChannelGainBalance / 20) * model.Channel1Model.OutputAmplitude;
            // Channel 2's setting may store a different value than the one assigned, so the next
            // check compares the stored amplitude with the requested one.
            model.Channel2Model.OutputAmplitude = realOutputAmplitude2;
            // If the two differ by more than 1e-3, the balance is recomputed from the amplitude
            // actually stored before throwing.
            if (Math.Abs(realOutputAmplitude2 - model.Channel2Model.OutputAmplitude) > 1e-3)
            {
                model.ChannelGainBalance = 20 * Math.Log10(model.Channel2Model.OutputAmplitude / model.Channel1Model.OutputAmplitude); // get rid of E-19 error
                // The message reports the recomputed balance, not the value that was requested.
                throw new InvalidSettingException($"I/Q Gain Balance can't be set to {model.ChannelGainBalance}");
            }
            if (model.IsConnected)
            {
                using (AxieAwg awg = model.Driver.Clone() as AxieAwg)
                {
                    // Channel 1 is the reference, so only channel 2's DAC voltage is written; the
                    // value the driver returns then replaces the model's amplitude.
                    awg.Dac2Voltage = model.Channel2Model.OutputAmplitude;
                    model.Channel2Model.OutputAmplitude = awg.Dac2Voltage; // update read-back
                }
                // Recomputing from the read-back keeps the stored balance consistent with what the
                // hardware holds.
                model.ChannelGainBalance = 20 * Math.Log10(model.Channel2Model.OutputAmplitude / model.Channel1Model.OutputAmplitude);
            }
        });
        public BoolSetting MirrorSpectrumEnabledSetting = new BoolSetting("MirrorSpectrumEnabled").Init(false).Text("Mirror Spectrum", catBasic).DisplayIndex(70).Visible(false);

        //--------------------------------------------------------------------------------------------------
        public AxieAwgModel()
        {
            // The default driver is created with no resource; Connect either uses it through
            // DoConnect or is handed another instrument.
            IdentitySetting.Init("Keysight, M8190A");
            Driver = new AxieAwg();
        }

        //--------------------------------------------------------------------------------------------------
        public bool InstrumentCoupleState
        {
            get { return InstrumentCoupleStateSetting.Value; }
            set { InstrumentCoupleStateSetting.Value = value; }
        }

        public AxieAwgReferenceSource ReferenceSource
        {
            get { return ReferenceSourceSetting.Value; }
            set { ReferenceSourceSetting.Value = value; }
        }

        public double ReferenceFrequency
        {
            get { return ReferenceFrequencySetting.Value; }
            set { ReferenceFrequencySetting.Value = value; }
        }

        public AxieAwgTriggerSource TriggerSource
        {
            get { return TriggerSourceSetting.Value; }
            set { TriggerSourceSetting.Value = value; }
        }

        public int OversamplingRatio
        {
            get { return OversamplingRatioSetting.Value; }
            set { OversamplingRatioSetting.Value = value; }
        }

        public double InternalSampleFrequency
        {
            get { return InternalSampleFrequencySetting.Value; }
            set { InternalSampleFrequencySetting.Value = value; }
        }

        [DefaultString("On")]
        public AxieAwgChannelModel Channel1Model
        {
            get { return Channel1ModelSetting.Value; }
            set { Channel1ModelSetting.Value = value; }
        }

        [DefaultString("On")]
        public AxieAwgChannelModel Channel2Model
        {
            get { return Channel2ModelSetting.Value; }
            set { Channel2ModelSetting.Value = value; }
        }

        /// <summary>
        /// Splits the signed skew into a coarse and a fine delay, so that only the lagging channel
        /// carries the coarse part: zero or positive skew delays channel 2, negative skew delays
        /// channel 1. After each write to scpi, the value the driver property returns is copied
        /// into the channel model. This makes the model show what the instrument accepted rather
        /// than what was requested.
        /// </summary>
        internal void ApplyChannelSkew(AxieAwg scpi)
        {
            AxieAwgModel model = this;
            double skewAbs = Math.Abs(model.ChannelSkew);
            if (model.ChannelSkew >= 0) // q skew, 0 is for C2 skew, negative value means lagging
            {
                // The other channel's coarse delay is cleared first, so the two coarse delays
                // never both hold a value.
                scpi.ArmCoarseDelay1 = 0;
                model.Channel1Model.OutputCoarseDelay = 0;
                scpi.ArmCoarseDelay2 = skewAbs;
                model.Channel2Model.OutputCoarseDelay = scpi.ArmCoarseDelay2;
                // The fine delay is whatever the coarse read-back leaves over, for example skew
                // 1.5e-9 with coarse 1.0e-9 leaves 0.5e-9 of fine delay on channel 2.
                double fineDelay = skewAbs - model.Channel2Model.OutputCoarseDelay;
                if (fineDelay >= 0)
                {
                    scpi.ArmDelay1 = 0;
                    model.Channel1Model.OutputFineDelay = 0;
                    scpi.ArmDelay2 = fineDelay;
                    model.Channel2Model.OutputFineDelay = scpi.ArmDelay2;
                }
                else
                {
                    scpi.ArmDelay2 = 0;
                    model.Channel2Model.OutputFineDelay = 0;
                    scpi.ArmDelay1 = -fineDelay;
                    model.Channel1Model.OutputFineDelay = scpi.ArmDelay1;
                }
            }
            else
            {
                // The mirror case for negative skew: channel 1 takes the coarse delay, and any
                // overshoot goes to channel 2's fine delay.
                scpi.ArmCoarseDelay2 = 0;
                model.Channel2Model.OutputCoarseDelay = 0;
                scpi.ArmCoarseDelay1 = skewAbs;
                model.Channel1Model.OutputCoarseDelay = scpi.ArmCoarseDelay1;
                double fineDelay = skewAbs - model.Channel1Model.OutputCoarseDelay;
                if (fineDelay >= 0)
                {
                    scpi.ArmDelay2 = 0;
                    model.Channel2Model.OutputFineDelay = 0;
                    scpi.ArmDelay1 = fineDelay;
                    model.Channel1Model.OutputFineDelay = scpi.ArmDelay1;
                }
                else
                {
                    scpi.ArmDelay1 = 0;
                    model.Channel1Model.OutputFineDelay = 0;
                    scpi.ArmDelay2 = -fineDelay;
                    model.Channel2Model.OutputFineDelay = scpi.ArmDelay2;
                }
            }
            // The skew is recomputed as channel 2's total delay minus channel 1's; both examples
            // above give 1.5e-9 again (2.0e-9 − 0.5e-9), or the nearest value the instrument
            // accepted.
            model.ChannelSkew = model.Channel2Model.OutputCoarseDelay + model.Channel2Model.OutputFineDelay - model.Channel1Model.OutputCoarseDelay - model.Channel1Model.OutputFineDelay;
        }

        public double ChannelSkew
        {
            get { return ChannelSkewSetting.Value; }
            set { ChannelSkewSetting.Value = value; }
        }

        public double ChannelGainBalance
        {
            get { return ChannelGainBalanceSetting.Value; }
            set { ChannelGainBalanceSetting.Value = value; }
        }

        public virtual bool MirrorSpectrumEnabled
        {
            get { return MirrorSpectrumEnabledSetting.Value; }
            set { MirrorSpectrumEnabledSetting.Value = value; }
        }

        // -------------------------------------------------------------------------------------------------
        public override void Couple(Setting currentSetting)
        {
            base.Couple(currentSetting);
            // Reference frequency is only visible when the reference source is External.
            ReferenceFrequencySetting.Visible = ReferenceSource == AxieAwgReferenceSource.External;
            // When a channel's ReducedNoiseFloor is on, its fine and coarse delay settings become
            // read-only.
            Channel1Model.OutputFineDelaySetting.ReadOnly = Channel1Model.ReducedNoiseFloor;
            Channel2Model.OutputFineDelaySetting.ReadOnly = Channel2Model.ReducedNoiseFloor;
            Channel1Model.OutputCoarseDelaySetting.ReadOnly = Channel1Model.ReducedNoiseFloor;
            Channel2Model.OutputCoarseDelaySetting.ReadOnly = Channel2Model.ReducedNoiseFloor;
            // Each coupling pass limits the trigger source to External or Bus.
            TriggerSourceSetting.ValidValues(new AxieAwgTriggerSource[] { AxieAwgTriggerSource.External, AxieAwgTriggerSource.Bus });
        }
    
        //-------------------------------------------------------------------------------------------------
        public override void Connect(Instrument instrument = null)
        {
            // With no instrument given, a new driver is opened on CurrentResource and disposed
            // once DoConnect returns. A passed-in instrument is not disposed here. Both paths run
            // inside a BeginEdit scope built from this method and its argument.
            if (instrument == null)
            {
                using (BeginEdit(MethodBase.GetCurrentMethod(), new object[] { instrument }))
                using (AxieAwg awg = new AxieAwg(CurrentResource))
                {
                    DoConnect(awg);
                }
            }
            else
            {
                using (BeginEdit(MethodBase.GetCurrentMethod(), new object[] { instrument }))
                {
                    DoConnect(instrument);
                }
            }
        }
    }
}
