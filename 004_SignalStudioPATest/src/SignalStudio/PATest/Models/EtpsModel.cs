/*
 * Holds the ETPS settings: a gain in dB, a Vcc offset voltage, a Vcm voltage, and an optional Vcc
 * clipping window bounded by VccMax and VccMin. Each value lives in a Setting built fluently with
 * its start value, limits, converter, label and category. The properties simply read and write
 * those settings. Couple re-applies the rules that link them. It keeps VccMin at least minVpp
 * below VccMax, and it shows the window limits only while clipping is enabled.
 */
using System;

namespace SignalStudio.PATest.Models
{
    /// <summary>
    /// The model for ETPS.
    /// </summary>
    [System.Reflection.Obfuscation(Exclude = true)]
    public class EtpsModel : ModelBase
    {
        // Category 1
        private const string catEtps = "1. ETPS";
        // Category 2
        private const string catInputOutput = "2. ETPS Input and Output";
        /// <summary>
        /// The smallest gap, in volts, that Couple keeps between VccMin and VccMax. With VccMax at
        /// its lower limit of 0.1, the clamp lands on 0, which is VccMin's own lower limit.
        /// </summary>
        private const double minVpp = 0.1;

        #region Settings

        /// <summary>
        /// Init(7, -20, 20) sets 7 dB inside the -20 to 20 span. The two category constants split
        /// the settings into the two labelled groups.
        /// </summary>
        public DoubleSetting EtpsGainSetting = new DoubleSetting("EtpsGain")
                                                   .Init(7, -20, 20)
                                                   .Converter(new DB())
                                                   .Text("ETPS Gain", catEtps);

        public DoubleSetting VccOffsetSetting = new DoubleSetting("VccOffset")
                                                   .Init(2.75, 0, 5)
                                                   .Converter(new Voltage<Digit.D3>())
                                                   .Text("Vcc Offset", catEtps);

        public DoubleSetting VcmSetting = new DoubleSetting("Vcm")
                                                   .Init(0.45, 0, 2)
                                                   .Converter(new Voltage<Digit.D3>())
                                                   .Text("Vcm", catInputOutput);

        /// <summary>
        /// This flag decides whether VccMax and VccMin are visible and editable. Couple reads it on
        /// every call.
        /// </summary>
        public BoolSetting VccClippingEnabledSetting = new BoolSetting("VccClippingEnabled")
                                                   .Init(false)
                                                   .Text("Vcc Clipping", catInputOutput)
                                                   .DisplayIndex(50);

        /// <summary>
        /// The 0.1 lower limit means VccMax - minVpp is never below 0.
        /// </summary>
        public DoubleSetting VccMaxSetting = new DoubleSetting("VccMax")
                                                   .Init(3.8, 0.1, 5)
                                                   .Converter(new VccConverter())
                                                   .Text("Vcc Max", catInputOutput)
                                                   .DisplayIndex(60);

        public DoubleSetting VccMinSetting = new DoubleSetting("VccMin")
                                                   .Init(0.6, 0, 5)
                                                   .Converter(new VccConverter())
                                                   .Text("Vcc Min", catInputOutput)
                                                   .DisplayIndex(70);
        #endregion
        #region Setting Properties
        /// <summary>
        /// ETPS gain (db)
        /// </summary>
        public double EtpsGain { get { return EtpsGainSetting.Value; } set { EtpsGainSetting.Value = value; } }

        /// <summary>
        /// Vcc offset value (V)
        /// </summary>
        public double VccOffset { get { return VccOffsetSetting.Value; } set { VccOffsetSetting.Value = value; } }

        /// <summary>
        /// Vcm value (V)
        /// </summary>
        public double Vcm { get { return VcmSetting.Value; } set { VcmSetting.Value = value; } }

        public bool VccClippingEnabled { get { return VccClippingEnabledSetting.Value; } set { VccClippingEnabledSetting.Value = value; } }

        public double VccMax { get { return VccMaxSetting.Value; } set { VccMaxSetting.Value = value; } }

        public double VccMin { get { return VccMinSetting.Value; } set { VccMinSetting.Value = value; } }

        /// <summary>
        /// Initializes a new instance of the <see cref="EtpsModel" /> class.
        /// </summary>
        public EtpsModel()
        {
        }

        #endregion

        #region Methods

        /// <summary>
        /// Ignores which setting changed and re-applies both rules on every call. For example, with
        /// VccMax 3.8 and VccMin 3.75, the test 3.75 &gt;= 3.7 holds, so VccMin becomes 3.7. The
        /// default VccMin of 0.6 is left alone.
        /// </summary>
        public override void Couple(Setting currentSetting)
        {
            if (this.VccMin >= this.VccMax - minVpp)
            {
                this.VccMin = this.VccMax - minVpp;
            }

            // While clipping is off, both limits are grayed and hidden together. They become
            // editable and visible when it is on. The clamp above runs in either case.
            this.VccMaxSetting.Gray = this.VccMinSetting.Gray = !this.VccClippingEnabled;
            this.VccMaxSetting.Visible = this.VccMinSetting.Visible = this.VccClippingEnabled;
        }

        #endregion

        /// <summary>
        /// Adds nothing to Voltage&lt;Digit.D3&gt;, so VccMax and VccMin format just like the other
        /// voltages, but through a separate converter type.
        /// </summary>
        private class VccConverter : Voltage<Digit.D3>
        {
        }
    }
}
