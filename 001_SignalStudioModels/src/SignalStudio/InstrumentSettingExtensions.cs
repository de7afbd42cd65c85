/*
 * Gives the effective bounds of a double setting. If the setting belongs to an instrument model
 * whose driver has a range for it, the driver's range is used; otherwise the setting's own Max or
 * Min. A null setting yields the widest double bound.
 */
namespace SignalStudio
{
    public static class InstrumentSettingExtensions
    {

        public static double InstrumentMaxValue(this DoubleSetting setting)
        {
            if (setting == null)
            {
                return double.MaxValue;
            }
            var instrument = setting.Owner as InstrumentModel;
            if (instrument == null)
            {
                return setting.Max;
            }
            // The driver's range is looked up by setting name through the Ranges indexer, which
            // gives null when no range is stored.
            var result = instrument.Driver.Ranges[setting];
            if (result == null)
            {
                return setting.Max;
            }
            return result.Max;
        }

        public static double InstrumentMinValue(this DoubleSetting setting)
        {
            if (setting == null)
            {
                return double.MinValue;
            }
            var instrument = setting.Owner as InstrumentModel;
            if (instrument == null)
            {
                return setting.Min;
            }
            var result = instrument.Driver.Ranges[setting];
            if (result == null)
            {
                return setting.Min;
            }
            return result.Min;
        }
    }
}
