/*
 * Declares a settings class with no settings yet, only a PropertyChanged event and a helper that
 * raises it when any handler is attached.
 */
namespace SignalStudio.PATest.Measurement.EVM
{
    public class EvmMeasurmentSetting : System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        public void OnPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
