/*
 * Adapts one sub-model to the analyzer-model contract. Connection state, enablement, frequency,
 * sample rate and coupling are read from or forwarded to the Vsa_Scope_PAEModel held in
 * PAEModelSetting. The constructor must create that setting before anything touches PAEModel, and
 * then attaches a VsaScopeSaDriver to the sub-model. Build registers a driver in a Connection, and
 * CreateViewModel pairs this model with its view model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SignalStudio.PAE;
using SignalStudio.Hardware.MultiChannelAnalyzer;
using SignalStudio.Hardware;

namespace SignalStudio.HardWare
{
    public class Vsa_Scope_PAEAnalyzerModel : PAEAnalyzerModel
    {
        public Setting<Vsa_Scope_PAEModel> PAEModelSetting;
        public Vsa_Scope_PAEModel PAEModel
        {
            get { return PAEModelSetting.Value; }
            set { PAEModelSetting.Value = value; }
        }
        public override InstrumentModel InstrumentModel
        {
            get { return PAEModelSetting.Value; }
        }

        public override bool DebugingEnabled
        {
            get { return false; }
        }

        public override bool IsConnected
        {
            get { return PAEModel.IsConnected; }
        }

        /// <summary>
        /// These hold the last rates requested for power-supply and RF capture. The sub-model has
        /// only one SampleRate, so each setter keeps its own request here in order to combine it
        /// with the other's.
        /// </summary>
        private double powerSupplyMeasurentSampleRate;
        private double rFMeasurentSampleRate;
        public override bool IsScpi
        {
            get { return false; }
        }

        public override double PowerSupplyMeasurentSampleRate
        {
            get
            {
                return PAEModel.SampleRate;
            }
            set
            {
                powerSupplyMeasurentSampleRate = value;
                // The shared rate must satisfy both measurements, so it takes the larger request.
                // With RF at 5e6, setting 10e6 here gives 10e6, and later setting 2e6 gives 5e6.
                // Both getters return that shared rate, not the value requested.
                PAEModel.SampleRate = Math.Max(value, rFMeasurentSampleRate);
            }
        }

        public override double RFMeasurentSampleRate
        {
            get
            {
                return PAEModel.SampleRate;
            }
            set
            {
                rFMeasurentSampleRate = value;
                PAEModel.SampleRate = Math.Max(value, powerSupplyMeasurentSampleRate);
            }
        }

        public override double rfFrquency
        {
            get
            {
                return PAEModel.Frequency;
            }
            set
            {
                PAEModel.Frequency = value;
            }
        }

        public Vsa_Scope_PAEAnalyzerModel()
        {
            // PAEModelSetting is created first because the PAEModel property reads through it;
            // touching PAEModel before this line would throw a NullReferenceException.
            PAEModelSetting = CreateModelSetting((Vsa_Scope_PAEAnalyzerModel x) => x.PAEModel).Init(new Vsa_Scope_PAEModel());
            DisplayName = "89600 VSA+Scope";
            this.Name = "89600 VSA+Scope";
            Sequence = 2;
            PAEModel.Driver = new VsaScopeSaDriver();
        }

        public override IEnumerable<InstrumentModel> SubModels()
        {
            yield return PAEModel;
        }

        public override void Couple(Setting currentSetting)
        {
            PAEModel.Couple(currentSetting);
        }

        public override bool Enabled
        {
            get
            {
                return this.PAEModel.IsEnabled;
            }
            set
            {
                this.PAEModel.IsEnabled = value;
            }
        }

        public override bool Connect(Connection connection = null)
        {
            // The edit scope is opened and disposed with an empty body, and the method then
            // reports true without consulting the sub-model.
            using (BeginEdit(System.Reflection.MethodBase.GetCurrentMethod(), connection))
            {

            }

            return true;
        }

        public override void Disconnect(Connection connection = null)
        {
            using (BeginEdit(System.Reflection.MethodBase.GetCurrentMethod(), connection))
            {
              
            }
        }

        public override Connection Build(Connection connection)
        {
            if (connection == null)
            {
                connection = new Connection();
            }

            // The driver is keyed by the VsaScopeSaDriver type. A null connection is replaced by a
            // new one, so callers always get a connection back.
            connection.AddService(typeof(VsaScopeSaDriver), this.Driver);

            return connection;
        }

      

        public override object CreateViewModel()
        {
            return new Vsa_Scope_PAEAnalyzerViewModel(this);
        }

        public override void Setup(List<Measurement> measurements)
        {
           
        }

        public override void run(List<Measurement> measurements)
        {
            
        }
    }
}
