/*
 * Holds the settings of a filter stage: an on/off switch, a maximum order, pass and stop edge
 * frequencies, and pass and stop ripple. Each one is a setting object with a starting value,
 * limits, a label, a display position and, for the numeric ones, a unit converter. The typed
 * properties read and write those settings' values directly. Couple keeps the stop edge at or
 * above the pass edge after the base coupling has run, and ToString gives a short status summary.
 */
using System;

namespace SignalStudio
{
    public class FilterModel : ModelBase
    {
        internal const string PM = "Parks-McClellan filter";
        public BoolSetting EnabledSetting = new BoolSetting("Enabled")
            .Init(false)
            .DisplayIndex(0)
            .Text("State", "", "");
        public Int32Setting MaximumOrderSetting = new Int32Setting("MaximumOrder")
            .Init(300, 1, 2048, 0)
            .Text("Maximum Order", "", "")
            .DisplayIndex(10);
        public DoubleSetting PassFrequencySetting = new DoubleSetting("PassFrequency")
            .Init(1.25e6, 1, 1e9, 0)
            .Text("Pass Frequency", "", "")
            .DisplayIndex(20)
            .Converter(new Frequency());
        public DoubleSetting StopFrequencySetting = new DoubleSetting("StopFrequency")
            .Init(1.5625e6, 2, 1e9, 0)
            .Text("Stop Frequency", "", "")
            .DisplayIndex(30)
            .Converter(new Frequency());

        public DoubleSetting PassRippleSetting = new DoubleSetting("PassRipple")
            .Init(0.01, 0.0001, 5.0, 0)
            .Text("Pass Ripple", "", "")
            .DisplayIndex(40)
            .Converter(new DB<Digit.D4>());
        public DoubleSetting StopRippleSetting = new DoubleSetting("StopRipple")
            .Init(50.0, 6.0, 200.0, 0)
            .Text("Stop Ripple", "", "")
            .DisplayIndex(50)
            .Converter(new DB());

        /// <summary>
        /// Each property passes straight through to its setting's Value, so every read and write
        /// goes through the setting object.
        /// </summary>
        public bool Enabled { get { return EnabledSetting.Value; } set { EnabledSetting.Value = value; } }
        public int MaximumOrder { get { return MaximumOrderSetting.Value; } set { MaximumOrderSetting.Value = value; } }
        public double PassFrequency { get { return PassFrequencySetting.Value; } set { PassFrequencySetting.Value = value; } }
        public double StopFrequency { get { return StopFrequencySetting.Value; } set { StopFrequencySetting.Value = value; } }
        public double PassRipple { get { return PassRippleSetting.Value; } set { PassRippleSetting.Value = value; } }
        public double StopRipple { get { return StopRippleSetting.Value; } set { StopRippleSetting.Value = value; } }

        public override void Couple(Setting currentSetting)
        {
            base.Couple(currentSetting);

            // This check runs after the base coupling, so the pass edge is compared as the base
            // left it. Only the stop edge moves, never the pass edge. For example, a pass edge of
            // 2e6 with a stop edge of 1.5625e6 sets the stop edge to 2e6.
            if (StopFrequency < PassFrequency)
            {
                StopFrequency = PassFrequency;
            }
        }

        public override string ToString()
        {
            // The bandwidth is twice the pass frequency, in MHz. The default 1.25e6 Hz gives 2.5
            // and the text "On, BW : 2.500MHz". The value is computed before the enabled check but
            // is used only when enabled.
            var pm = this.PassFrequency * 2 / 1e6;
            if (!Enabled)
            {
                return "Off";
            }
            return "On, BW : " + pm.ToString("0.000") + "MHz";
        }
    }
}
