/*
 * Exposes a single emission mask settings object, created along with the model; Couple does
 * nothing, so setting changes trigger no coupling here.
 */
namespace SignalStudio.PATest.Measurement.SEM
{
    public class SemMeasurementModel : ModelBase
    {
        SemMeasurmentSetting settings = new SemMeasurmentSetting();
        public SemMeasurementModel()
        {
        }

        public SemMeasurmentSetting Settings
        {
            get { return settings; }
        }

        public override void Couple(Setting currentSetting)
        {

        }
    }
   
}
