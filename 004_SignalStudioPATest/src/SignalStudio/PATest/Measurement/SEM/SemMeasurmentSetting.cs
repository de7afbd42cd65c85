/*
 * Holds the parameters of a measurement: plain center frequency, span and reference power fields,
 * named Setting objects that carry display text and wrap averaging, measurement type, reference
 * channel, offset selection, method and filter alpha, and an array of six offset entries. Typed
 * properties read and write those settings' Value so callers can skip the wrappers. The
 * constructor fills the offset array with live objects, and ConfigureDefaultGPSA depends on that
 * when it writes a full preset into every slot. ConfigureDefaultSAPPS sets only the frequency and
 * power and leaves every other value as it is.
 */
using System;

namespace SignalStudio.PATest.Measurement.SEM
{
    public class SemMeasurmentSetting
    {
        /// <summary>
        /// The field initializer for Offsets runs before this body and leaves six null slots. This
        /// body replaces that array with six real instances so that indexing and Configure calls on
        /// Offsets[0] through Offsets[5] do not throw NullReferenceException.
        /// </summary>
        public SemMeasurmentSetting()
        {
            var ofstSettings = new OffsetSetting[] {
                new OffsetSetting(),
                new OffsetSetting(),
                new OffsetSetting(),
                new OffsetSetting(),
                new OffsetSetting(),
                new OffsetSetting()
            };

            Offsets = ofstSettings;
        }

        /// <summary>
        /// Every Text call in this class passes this single space as its category argument, so all
        /// the labelled settings share one category.
        /// </summary>
        private const string catEmpty = " ";

        /// <summary>
        /// The string given to the constructor differs from the label passed to Text
        /// ("AvgOrHoldNum" versus "Avg/Hold Num"), so renaming either one changes a different
        /// thing.
        /// </summary>
        public Setting<AvgOrHoldSetting> AvgOrHoldNumSetting = new Setting<AvgOrHoldSetting>("AvgOrHoldNum").Text("Avg/Hold Num", catEmpty, "").Init<Setting<AvgOrHoldSetting>, AvgOrHoldSetting>(new AvgOrHoldSetting());

        private double centerFreq;
        /// <summary>
        /// CenterFreq, XSpan and RefPower are plain backing fields and not Setting objects, so they
        /// get no display text and no Init default. Neither configure method ever writes XSpan.
        /// </summary>
        public double CenterFreq
        {
            get { return centerFreq; }
            set { centerFreq = value; }
        }

        private double xSpan;
        public double XSpan
        {
            get { return xSpan; }
            set { xSpan = value; }
        }



        private double refPower;

        public double RefPower
        {
            get { return refPower; }
            set { refPower = value; ; }
        }

        public EnumSetting<MeasType> MeasTypeSetting = new EnumSetting<MeasType>("MeasType").Text("Meas Type", catEmpty, "").Init<EnumSetting<MeasType>, MeasType>(MeasType.TotalPowerRef);

        public Setting<RefChannelSetting> RefChannelSetting = new Setting<RefChannelSetting>("RefChannel").Init<Setting<RefChannelSetting>, RefChannelSetting>(new RefChannelSetting());

        /// <summary>
        /// This initializer allocates only null slots, and the constructor always overwrites it.
        /// Keep the length at six, because ConfigureDefaultGPSA indexes up to 5.
        /// </summary>
        public OffsetSetting[] Offsets = new OffsetSetting[6];

        public EnumSetting<OffsetName> SelectOffsetNameSetting = new EnumSetting<OffsetName>("SelectOffsetName").Text("Select Offset", catEmpty, "").Init<EnumSetting<OffsetName>, OffsetName>(OffsetName.OffsetA);

        /// <summary>
        /// This is a standalone OffsetSetting with its own Init instance. Nothing here ties it to
        /// an entry of Offsets or to SelectOffsetName.
        /// </summary>
        public Setting<OffsetSetting> SeletecOffsetSetting = new Setting<OffsetSetting>("SeletecOffset").Init<Setting<OffsetSetting>, OffsetSetting>(new OffsetSetting());

        public AvgOrHoldSetting AvgOrHoldNum
        {
            get { return AvgOrHoldNumSetting.Value; }
            set { AvgOrHoldNumSetting.Value = value; }
        }

        /// <summary>
        /// EnumSetting&lt;T&gt; is cast to Setting&lt;T&gt; to reach Value. SelectOffsetName,
        /// MeasurementMethod and FilterAlpha use the same cast on their backing settings.
        /// </summary>
        public MeasType MeasType
        {
            get { return ((Setting<MeasType>)MeasTypeSetting).Value; }
            set { ((Setting<MeasType>)MeasTypeSetting).Value = value; }
        }

        public RefChannelSetting RefChannel
        {
            get { return RefChannelSetting.Value; }
            set { RefChannelSetting.Value = value; }
        }

        public OffsetName SelectOffsetName
        {
            get { return ((Setting<OffsetName>)SelectOffsetNameSetting).Value; }
            set { ((Setting<OffsetName>)SelectOffsetNameSetting).Value = value; }
        }

        public OffsetSetting SeletecOffset
        {
            get { return SeletecOffsetSetting.Value; }
            set { SeletecOffsetSetting.Value = value; }
        }

        /// <summary>
        /// This property reads MeasurementMethodSetting, which is declared below it. Field
        /// initializers all run at construction, so the order of declaration does not matter here.
        /// </summary>
        public MeasurementMethod MeasurementMethod
        {
            get { return ((Setting<MeasurementMethod>)MeasurementMethodSetting).Value; }
            set { ((Setting<MeasurementMethod>)MeasurementMethodSetting).Value = value; }
        }

        public EnumSetting<MeasurementMethod> MeasurementMethodSetting = new EnumSetting<MeasurementMethod>("MeasurementMethod").Text("Method", catEmpty, "").Init<EnumSetting<MeasurementMethod>, MeasurementMethod>(MeasurementMethod.IntegBW);

        /// <summary>
        /// This is the one private backing setting, so FilterAlpha is its only access path. The
        /// Init arguments are 0.22, 0.01, 1 and 0.
        /// </summary>
        private DoubleSetting FilterAlphaSetting = new DoubleSetting("FilterAlpha").Init<DoubleSetting, double>(0.22, 0.01, 1, 0).Text("Filter Alpha", catEmpty, "");
        public double FilterAlpha
        {
            get { return ((Setting<double>)FilterAlphaSetting).Value; }
            set { ((Setting<double>)FilterAlphaSetting).Value = value; }
        }

        /// <summary>
        /// This sets the center frequency and reference power, turns averaging or hold off with a
        /// count of 10, configures the reference channel, and then writes offsets A through F in
        /// array order. The Offsets slots must be non-null, which the constructor ensures.
        /// </summary>
        public void ConfigureDefaultGPSA(double centerfreq, double refpower)
        {
            this.CenterFreq = centerfreq;
            this.RefPower = refpower;

            #region Average/Hold Setting

            AvgOrHoldNum.Configure(ParameterOnOff.Off, 10);
            #endregion

            #region Ref Channel Setting

            RefChannel.Configure(
                3.84E6, 3E6,
                ParameterAutoManual.Auto, 0.001,
                ParameterAutoManual.Auto, 100e3,
                ParameterAutoManual.Auto, 100e3,
                ParameterAutoManual.Auto, 1.0,
                ParameterAutoManual.Auto, 0,
                0, 0);

            #endregion

            #region Offset Setting

            // The offset frequency ranges chain end to end: A runs from 2.515 to 2.715 MHz, B to
            // 3.515, C to 4, D to 8, E to 12.5 and F to 15. Each start equals the previous stop.
            // Every offset uses both sides, CenterToCenter and an absolute fail mask.
            Offsets[0].Configure("A",
                ParameterOnOff.On, 2.515E6, 2.715E6, OffsetSide.Both,
                    1,
                    ParameterAutoManual.Auto, 0.001,
                    ParameterAutoManual.Manual, 30e3,
                    ParameterAutoManual.Auto, 1e3,
                    ParameterAutoManual.Manual, 0.010,
                    OffsetFreqDefine.CenterToCenter,
                    -14.0, ParameterAutoManual.Auto, -14.0,
                    -30.0, ParameterAutoManual.Auto, -30.0,
                    FailMask.Absolute);

            // B is the only offset that pairs a first limit of -14.0 with a Manual -26.0. Every
            // other offset repeats its first limit under Auto, and -26.0 is the value that C
            // starts with.
            Offsets[1].Configure("B",
                ParameterOnOff.On, 2.715E6, 3.515E6, OffsetSide.Both,
                    1,
                    ParameterAutoManual.Auto, 0.001,
                    ParameterAutoManual.Manual, 30e3,
                    ParameterAutoManual.Auto, 1e3,
                    ParameterAutoManual.Manual, 0.010,
                    OffsetFreqDefine.CenterToCenter,
                    -14.0, ParameterAutoManual.Manual, -26.0,
                    -30.0, ParameterAutoManual.Auto, -30.0,
                    FailMask.Absolute);

            Offsets[2].Configure("C",
                ParameterOnOff.On, 3.515E6, 4E6, OffsetSide.Both,
                    1,
                    ParameterAutoManual.Auto, 0.001,
                    ParameterAutoManual.Manual, 30e3,
                    ParameterAutoManual.Auto, 1e3,
                    ParameterAutoManual.Manual, 0.010,
                    OffsetFreqDefine.CenterToCenter,
                    -26.0, ParameterAutoManual.Auto, -26.0,
                    -30.0, ParameterAutoManual.Auto, -30.0,
                    FailMask.Absolute);

            // From D onward, the manual 30e3 value in the third pair becomes 1e6.
            Offsets[3].Configure("D",
                ParameterOnOff.On, 4E6, 8E6, OffsetSide.Both,
                    1,
                    ParameterAutoManual.Auto, 0.001,
                    ParameterAutoManual.Manual, 1e6,
                    ParameterAutoManual.Auto, 1e3,
                    ParameterAutoManual.Manual, 0.010,
                    OffsetFreqDefine.CenterToCenter,
                    -13.0, ParameterAutoManual.Auto, -13.0,
                    -30.0, ParameterAutoManual.Auto, -30.0,
                    FailMask.Absolute);

            Offsets[4].Configure("E",
                ParameterOnOff.On, 8E6, 12.5E6, OffsetSide.Both,
                    1,
                    ParameterAutoManual.Auto, 0.001,
                    ParameterAutoManual.Manual, 1e6,
                    ParameterAutoManual.Auto, 1e3,
                    ParameterAutoManual.Manual, 0.010,
                    OffsetFreqDefine.CenterToCenter,
                    -13.0, ParameterAutoManual.Auto, -13.0,
                    -30.0, ParameterAutoManual.Auto, -30.0,
                    FailMask.Absolute);

            // F is the only offset passed ParameterOnOff.Off, while its other values match D and
            // E.
            Offsets[5].Configure("F",
                ParameterOnOff.Off, 12.5E6, 15E6, OffsetSide.Both,
                    1,
                    ParameterAutoManual.Auto, 0.001,
                    ParameterAutoManual.Manual, 1e6,
                    ParameterAutoManual.Auto, 1e3,
                    ParameterAutoManual.Manual, 0.010,
                    OffsetFreqDefine.CenterToCenter,
                    -13.0, ParameterAutoManual.Auto, -13.0,
                    -30.0, ParameterAutoManual.Auto, -30.0,
                    FailMask.Absolute);

            #endregion
        }

        /// <summary>
        /// Only CenterFreq and RefPower are assigned here. Averaging, the reference channel, the
        /// offsets and the enum settings keep whatever values they already hold.
        /// </summary>
        public void ConfigureDefaultSAPPS(double centerfreq, double refpower, SAppType sappsType, object subtype)
        {
            this.CenterFreq = centerfreq;
            this.RefPower = refpower;

        }

    }
}
