/*
 * Restricts a setting to a list of valid values; a null or empty list accepts any value.
 */
namespace SignalStudio
{
    public class Validator<T>
    {
        internal T[] ValidValues { get; set; }
        public ValidatorFailureOption Option { get; set; }

        public Validator()
        {
            this.Option = ValidatorFailureOption.OldValue;
        }

        public virtual T Validate(Setting<T> setting, T value)
        {
            // An invalid value falls back to the first entry unless the option's preferred value
            // is valid. With {1, 2, 3}, a current value of 2 and OldValue, setting 5 keeps 2,
            // while a current value of 7 gives 1. Any other option uses the first entry.
            if (this.ValidValues != null && this.ValidValues.Length > 0 && System.Array.IndexOf(this.ValidValues, value) < 0)
            {
                value = ValidValues[0];
                if (Option == ValidatorFailureOption.OldValue)
                {
                    if (System.Array.IndexOf(this.ValidValues, setting.Value) >= 0)
                    {
                        value = setting.Value;
                    }
                }
                else if (Option == ValidatorFailureOption.DefaultValue)
                {
                    if (System.Array.IndexOf(this.ValidValues, setting.DefaultValue) >= 0)
                    {
                        value = setting.DefaultValue;
                    }
                }
            }

            return value;
        }
    }
}
