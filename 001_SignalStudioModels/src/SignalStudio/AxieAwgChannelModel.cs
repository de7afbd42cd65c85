/*
 * Describes one AxieAwg channel as a set of typed setting objects. The constructor builds each one
 * with a key, display text, category, display order, default and, for some, a unit converter. Each
 * editable setting registers a pair of delegates that copy the model's current value onto an
 * axieAwg object: the first writes the channel-1 members and the second the channel-2 members. The
 * hidden, read-only settings register nothing here and only hold their initial values. The
 * properties are thin pass-throughs to each setting's Value, and the Register delegates read the
 * model through them.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;

namespace SignalStudio
{
    /// <summary>
    /// The settings are public fields, so outside code can reach each setting object itself, not
    /// only its value. The properties further down expose just the values.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class AxieAwgChannelModel : ModelBase
    {
        #region Constants

        /// <summary>
        /// Category strings passed as the second argument of Text. The numeric prefix is part of
        /// the string itself, and catClock and catOutput both begin with "1.".
        /// </summary>
        protected const string catClock = "1. Clock";
        protected const string catOutput = "1. Output";
        protected const string catStatus = "3. Status / Control";
        protected const string catAux = "2. Aux";

        #endregion


        #region Settings

        /// <summary>
        /// Hidden, read-only and not resettable, with no Text or category. Code changes it only
        /// through the ChannelIndex property.
        /// </summary>
        public Int32Setting ChannelIndexSetting;
        /// <summary>
        /// Fixed at Internal by the constructor. It is hidden, read-only and has no Register
        /// delegates, so nothing here sends it to the axieAwg object.
        /// </summary>
        public EnumSetting<AxieAwgChannelClockSource> ClockSourceSetting;

        //Output
        public BoolSetting OutputStateSetting;
        /// <summary>
        /// Like OutputModeSetting and the three status/control settings, it holds a fixed initial
        /// value and registers no delegates.
        /// </summary>
        public EnumSetting<AxieAwgOutputRoute> OutputRouteSetting;
        public EnumSetting<AxieAwgOutputMode> OutputModeSetting;
        /// <summary>
        /// The only registered setting whose delegates do not use Assign. Its enum value is
        /// converted to a DAC width before it is written.
        /// </summary>
        public EnumSetting<AxieAwgOutputDirectMode> OutputDirectModeSetting;
        public EnumSetting<AxieAwgDacFormat> OutputDacFormatSetting;
        public DoubleSetting OutputAmplitudeSetting;
        public DoubleSetting OutputOffsetSetting;
        /// <summary>
        /// The field name is spelled differently from both its setting key
        /// "OutputDifferencialOffset" and the OutputDifferencialOffset property. Search for all
        /// three when renaming.
        /// </summary>
        public DoubleSetting OutputDiffrencialOffsetSetting;
        public BoolSetting ReducedNoiseFloorSetting;
        /// <summary>
        /// Fine and coarse delay are separate settings, written to separate ArmDelay and
        /// ArmCoarseDelay members on the axieAwg object.
        /// </summary>
        public DoubleSetting OutputFineDelaySetting;
        public DoubleSetting OutputCoarseDelaySetting;

        //Status / Control
        public EnumSetting<AxieAwgSequenceMode> StatusControlSequenceModeSetting;
        /// <summary>
        /// Fixed at Self. It shares DisplayIndex 20 with the other two status/control settings.
        /// </summary>
        public EnumSetting<AxieAwgArmMode> StatusControlArmModeSetting;
        public EnumSetting<AxieAwgTriggerMode> StatusControlTriggerModeSetting;

        //Aux
        public DoubleSetting AuxSyncMarkerAmplitudeSetting;
        /// <summary>
        /// The four marker settings share DisplayIndex 20 within the aux category.
        /// </summary>
        public DoubleSetting AuxSyncMarkerOffsetSetting;
        public DoubleSetting AuxSampleMarkerAmplitudeSetting;
        public DoubleSetting AuxSampleMarkerOffsetSetting;

        #endregion


        #region Constructor

        /// <summary>
        /// Each setting is configured by one fluent chain, so every builder call returns the
        /// setting. Chains for device-backed settings end in Register with two delegates, and fixed
        /// settings end in ReadOnly, Visible or Resettable instead.
        /// </summary>
        public AxieAwgChannelModel()
        {
            // No Init call, so its starting value is whatever Int32Setting provides by default.
            ChannelIndexSetting = new Int32Setting("ChannelIndex").Visible(false).ReadOnly(readOnly: true).Resettable(false);
            ClockSourceSetting = new EnumSetting<AxieAwgChannelClockSource>("ClockSource").Text("Clock Source", catClock).DisplayIndex(10).Init(AxieAwgChannelClockSource.Internal).ReadOnly(readOnly: true).Visible(false);

            // Assign pairs a model property with an axieAwg member by expression. The first
            // delegate targets Output1Enabled and the second Output2Enabled, and the default is
            // true.
            OutputStateSetting = new BoolSetting("OutputState").Text("State", catOutput).DisplayIndex(10).Init(true).Register(
                (model, axieAwg) => model.Assign(x => x.OutputState, axieAwg, x => x.Output1Enabled),
                (model, axieAwg) => model.Assign(x => x.OutputState, axieAwg, x => x.Output2Enabled));

            // Route and mode are pinned to Direct, which keeps OutputDirectModeSetting below as
            // the setting that decides the DAC width.
            OutputRouteSetting = new EnumSetting<AxieAwgOutputRoute>("OutputRoute").Text("Route", catOutput).DisplayIndex(15).Init(AxieAwgOutputRoute.Direct).ReadOnly(readOnly: true).Visible(false);
            OutputModeSetting = new EnumSetting<AxieAwgOutputMode>("OutputMode").Text("Mode", catOutput).DisplayIndex(20).Init(AxieAwgOutputMode.Direct).ReadOnly(readOnly: true).Visible(false);

            // The delegates do not copy the enum. They pass model.OutputDirectMode through
            // AxieAwg.OutputDirectModeToOutputDacWidth and store the result in Trace1DWidth or
            // Trace2DWidth. The default is Bits14.
            OutputDirectModeSetting = new EnumSetting<AxieAwgOutputDirectMode>("OutputDirectMode").Text("Direct Mode", catOutput).DisplayIndex(30).Init(AxieAwgOutputDirectMode.Bits14).Register(
                (model, axieAwg) => axieAwg.Trace1DWidth = AxieAwg.OutputDirectModeToOutputDacWidth(model.OutputDirectMode),
                (model, axieAwg) => axieAwg.Trace2DWidth = AxieAwg.OutputDirectModeToOutputDacWidth(model.OutputDirectMode));

            // DNRZ is the default format. It is copied unchanged to Dac1Format or Dac2Format.
            OutputDacFormatSetting = new EnumSetting<AxieAwgDacFormat>("OutputDacFormat").Text("Format", catOutput).DisplayIndex(40).Init(AxieAwgDacFormat.DNRZ).Register(
                (model, axieAwg) => model.Assign(x => x.OutputDacFormat, axieAwg, x => x.Dac1Format),
                (model, axieAwg) => model.Assign(x => x.OutputDacFormat, axieAwg, x => x.Dac2Format));

            // The default 0.675 lies between the next two Init arguments, 0.1 and 0.7. The
            // Voltage<Digit.D3> converter is attached only to voltage-valued settings, not to the
            // differential offset.
            OutputAmplitudeSetting = new DoubleSetting("OutputAmplitude").Text("Amplitude", catOutput).DisplayIndex(50).Init(0.675, 0.1, 0.7, 0.00001).Converter(new Voltage<Digit.D3>()).Register(
                (model, axieAwg) => model.Assign(x => x.OutputAmplitude, axieAwg, x => x.Dac1Voltage),
                (model, axieAwg) => model.Assign(x => x.OutputAmplitude, axieAwg, x => x.Dac2Voltage));

            // Symmetric around zero: the default is 0.0, between -0.02 and 0.02, with the same
            // step and converter as the amplitude.
            OutputOffsetSetting = new DoubleSetting("OutputOffset").Text("Offset", catOutput).DisplayIndex(60).Init(0.0, -0.02, 0.02, 0.00001).Converter(new Voltage<Digit.D3>()).Register(
                (model, axieAwg) => model.Assign(x => x.OutputOffset, axieAwg, x => x.Dac1VoltageOffset),
                (model, axieAwg) => model.Assign(x => x.OutputOffset, axieAwg, x => x.Dac2VoltageOffset));

            // Unlike the voltage settings, it has no converter and an Init step of 1.0. The values
            // between -8192.0 and 8191.0 are whole numbers stored in a double.
            OutputDiffrencialOffsetSetting = new DoubleSetting("OutputDifferencialOffset").Text("Differential Offset", catOutput).DisplayIndex(70).Init(0.0, -8192.0, 8191.0, 1.0).Register(
                (model, axieAwg) => model.Assign(x => x.OutputDifferencialOffset, axieAwg, x => x.Output1DiffOffset),
                (model, axieAwg) => model.Assign(x => x.OutputDifferencialOffset, axieAwg, x => x.Output2DiffOffset));

            // Off by default. The value goes to Arm1ReducedNoiseFloor or Arm2ReducedNoiseFloor.
            ReducedNoiseFloorSetting = new BoolSetting("ReducedNoiseFloor").Text("Reduced Noise Floor", catOutput).DisplayIndex(80).Init(false).Register(
                (model, axieAwg) => model.Assign(x => x.ReducedNoiseFloor, axieAwg, x => x.Arm1ReducedNoiseFloor),
                (model, axieAwg) => model.Assign(x => x.ReducedNoiseFloor, axieAwg, x => x.Arm2ReducedNoiseFloor));

            // Its Init values run from 0.0 to 1.5e-10 in steps of 1e-14. It uses a parameterised
            // ShortTime converter, where the coarse delay uses a plain ShortTime.
            OutputFineDelaySetting = new DoubleSetting("OutputFineDelay").Text("Fine Delay", catOutput).DisplayIndex(90).Init(0.0, 0.0, 1.5000e-010, 1.0000e-014).Converter(new ShortTime<IntegerProvider<Digit.D1, Digit.D4>>()).Register(
                (model, axieAwg) => model.Assign(x => x.OutputFineDelay, axieAwg, x => x.ArmDelay1),
                (model, axieAwg) => model.Assign(x => x.OutputFineDelay, axieAwg, x => x.ArmDelay2));

            // Its Init values run from 0.0 to 1e-8 in steps of 1e-12, written to ArmCoarseDelay1
            // or ArmCoarseDelay2.
            OutputCoarseDelaySetting = new DoubleSetting("OutputCoarseDelay").Text("Coarse Delay", catOutput).DisplayIndex(100).Init(0.0, 0.0, 1.000e-008, 1.0000e-012).Converter(new ShortTime()).Register(
                (model, axieAwg) => model.Assign(x => x.OutputCoarseDelay, axieAwg, x => x.ArmCoarseDelay1),
                (model, axieAwg) => model.Assign(x => x.OutputCoarseDelay, axieAwg, x => x.ArmCoarseDelay2));

            // These three status/control settings hold Arbitrary, Self and Continuous as fixed,
            // hidden values with no delegates.
            StatusControlSequenceModeSetting = new EnumSetting<AxieAwgSequenceMode>("StatusControlSequenceMode").Text("Sequence Mode", catStatus).DisplayIndex(20).Init(AxieAwgSequenceMode.Arbitrary).ReadOnly(readOnly: true).Visible(false);
            StatusControlArmModeSetting = new EnumSetting<AxieAwgArmMode>("StatusControlArmMode").Text("Arm Mode", catStatus).DisplayIndex(20).Init(AxieAwgArmMode.Self).ReadOnly(readOnly: true).Visible(false);
            StatusControlTriggerModeSetting = new EnumSetting<AxieAwgTriggerMode>("StatusControlTriggerMode").Text("Trigger Mode", catStatus).DisplayIndex(20).Init(AxieAwgTriggerMode.Continuous).ReadOnly(readOnly: true).Visible(false);
            
            // The sync and sample markers use matching parameters: an amplitude of 1.2 between 0.0
            // and 1.5, and an offset of 0.25 between -0.5 and 1.75, all in steps of 0.01.
            AuxSyncMarkerAmplitudeSetting = new DoubleSetting("AuxSyncMarkerAmplitude").Text("Sync Marker AMPL", catAux).DisplayIndex(20).Init(1.2, 0.0, 1.5, 0.01).Converter(new Voltage<Digit.D3>()).Register(
                (model, axieAwg) => model.Assign(x => x.AuxSyncMarkerAmplitude, axieAwg, x => x.Marker1SyncVoltageAmplitude),
                (model, axieAwg) => model.Assign(x => x.AuxSyncMarkerAmplitude, axieAwg, x => x.Marker2SyncVoltageAmplitude));

            AuxSyncMarkerOffsetSetting = new DoubleSetting("AuxSyncMarkerOffset").Text("Sync Marker Offset", catAux).DisplayIndex(20).Init(0.25, -0.5, 1.75, 0.01).Converter(new Voltage<Digit.D3>()).Register(
                (model, axieAwg) => model.Assign(x => x.AuxSyncMarkerOffset, axieAwg, x => x.Marker1SyncVoltageOffset),
                (model, axieAwg) => model.Assign(x => x.AuxSyncMarkerOffset, axieAwg, x => x.Marker2SyncVoltageOffset));

            // Same shape as the sync marker pair, but it targets the Marker1Sample and
            // Marker2Sample members.
            AuxSampleMarkerAmplitudeSetting = new DoubleSetting("AuxSampleMarkerAmplitude").Text("Sample Marker AMPL", catAux).DisplayIndex(20).Init(1.2, 0.0, 1.5, 0.01).Converter(new Voltage<Digit.D3>()).Register(
                (model, axieAwg) => model.Assign(x => x.AuxSampleMarkerAmplitude, axieAwg, x => x.Marker1SampleVoltageAmplitude),
                (model, axieAwg) => model.Assign(x => x.AuxSampleMarkerAmplitude, axieAwg, x => x.Marker2SampleVoltageAmplitude));

            AuxSampleMarkerOffsetSetting = new DoubleSetting("AuxSampleMarkerOffset").Text("Sample Marker Offset", catAux).DisplayIndex(20).Init(0.25, -0.5, 1.75, 0.01).Converter(new Voltage<Digit.D3>()).Register(
                (model, axieAwg) => model.Assign(x => x.AuxSampleMarkerOffset, axieAwg, x => x.Marker1SampleVoltageOffset),
                (model, axieAwg) => model.Assign(x => x.AuxSampleMarkerOffset, axieAwg, x => x.Marker2SampleVoltageOffset));
        }
        #endregion


        #region Properties

        /// <summary>
        /// The setter stores into the setting. Because the setting is read-only, whether an
        /// assignment takes effect depends on the setting class.
        /// </summary>
        public int ChannelIndex
        {
            get
            {
                return ChannelIndexSetting.Value;
            }
            set
            {
                ChannelIndexSetting.Value = value;
            }
        }

        public AxieAwgChannelClockSource ClockSource
        {
            get
            {
                return ClockSourceSetting.Value;
            }
            set
            {
                ClockSourceSetting.Value = value;
            }
        }


        //Output

        public bool OutputState
        {
            get
            {
                return OutputStateSetting.Value;
            }
            set
            {
                OutputStateSetting.Value = value;
            }
        }

        public AxieAwgOutputRoute OutputRoute
        {
            get
            {
                return OutputRouteSetting.Value;
            }
            set
            {
                OutputRouteSetting.Value = value;
            }
        }

        public AxieAwgOutputMode OutputMode
        {
            get
            {
                return OutputModeSetting.Value;
            }
            set
            {
                OutputModeSetting.Value = value;
            }
        }

        public AxieAwgOutputDirectMode OutputDirectMode
        {
            get
            {
                return OutputDirectModeSetting.Value;
            }
            set
            {
                OutputDirectModeSetting.Value = value;
            }
        }

        public AxieAwgDacFormat OutputDacFormat
        {
            get
            {
                return OutputDacFormatSetting.Value;
            }
            set
            {
                OutputDacFormatSetting.Value = value;
            }
        }

        public double OutputAmplitude
        {
            get
            {
                return OutputAmplitudeSetting.Value;
            }
            set
            {
                OutputAmplitudeSetting.Value = value;
            }
        }

        public double OutputOffset
        {
            get
            {
                return OutputOffsetSetting.Value;
            }
            set
            {
                OutputOffsetSetting.Value = value;
            }
        }

        /// <summary>
        /// The getter and setter use OutputDiffrencialOffsetSetting, while the property name
        /// matches the setting key string.
        /// </summary>
        public double OutputDifferencialOffset
        {
            get
            {
                return OutputDiffrencialOffsetSetting.Value;
            }
            set
            {
                OutputDiffrencialOffsetSetting.Value = value;
            }
        }

        public bool ReducedNoiseFloor
        {
            get
            {
                return ReducedNoiseFloorSetting.Value;
            }
            set
            {
                ReducedNoiseFloorSetting.Value = value;
            }
        }

        public double OutputFineDelay
        {
            get
            {
                return OutputFineDelaySetting.Value;
            }
            set
            {
                OutputFineDelaySetting.Value = value;
            }
        }

        public double OutputCoarseDelay
        {
            get
            {
                return OutputCoarseDelaySetting.Value;
            }
            set
            {
                OutputCoarseDelaySetting.Value = value;
            }
        }

        // Status / Control

        public AxieAwgSequenceMode StatusControlSequenceMode
        {
            get
            {
                return StatusControlSequenceModeSetting.Value;
            }
            set
            {
                StatusControlSequenceModeSetting.Value = value;
            }
        }


        public AxieAwgArmMode StatusControlArmMode
        {
            get
            {
                return StatusControlArmModeSetting.Value;
            }
            set
            {
                StatusControlArmModeSetting.Value = value;
            }
        }


        public AxieAwgTriggerMode StatusControlTriggerMode
        {
            get
            {
                return StatusControlTriggerModeSetting.Value;
            }
            set
            {
                StatusControlTriggerModeSetting.Value = value;
            }
        }

        // Aux

        public double AuxSyncMarkerAmplitude
        {
            get
            {
                return AuxSyncMarkerAmplitudeSetting.Value;
            }
            set
            {
                AuxSyncMarkerAmplitudeSetting.Value = value;
            }
        }

        public double AuxSyncMarkerOffset
        {
            get
            {
                return AuxSyncMarkerOffsetSetting.Value;
            }
            set
            {
                AuxSyncMarkerOffsetSetting.Value = value;
            }
        }

        public double AuxSampleMarkerAmplitude
        {
            get
            {
                return AuxSampleMarkerAmplitudeSetting.Value;
            }
            set
            {
                AuxSampleMarkerAmplitudeSetting.Value = value;
            }
        }

        public double AuxSampleMarkerOffset
        {
            get
            {
                return AuxSampleMarkerOffsetSetting.Value;
            }
            set
            {
                AuxSampleMarkerOffsetSetting.Value = value;
            }
        }

        #endregion
    }
}
