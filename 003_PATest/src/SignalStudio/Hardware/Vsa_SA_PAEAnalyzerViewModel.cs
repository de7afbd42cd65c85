/*
 * Drives a VSA, scope and SA to acquire measurements and turn them into PAE results, and backs the
 * matching analyzer panel. Each analyzer model keeps PAE and connection sub-models in Settings,
 * and forwards connection state, the enable flag, sample rates and frequency to the PAE sub-model.
 * Connect creates and connects a fresh driver. Setup builds the measurement list and configures
 * that driver with it. run then acquires data, scales one measurement by LossOut and passes the
 * list to PAECalculation, which produces Results, so run needs the other two first.
 */
using System;
using System.Collections.Generic;
using Caliburn.Micro;
using SignalStudio.Controls;
using SignalStudio.Hardware;
using SignalStudio.PATest.Models;
using SignalStudio.PAE;
using System.ComponentModel;
using SignalStudio.Hardware.MultiChannelAnalyzer;

namespace SignalStudio.HardWare
{
	/// <summary>
	/// Panel view model for a Vsa_SA_PAEAnalyzerModel. The probe diagram it shows follows the PAE
	/// sub-model's channel-2 selection, and MeasurePAE is its measurement action.
	/// </summary>
	public class Vsa_SA_PAEAnalyzerViewModel : HardwareViewModel
	{
		public PropertyGridViewModel ConnectionModelPropertyGridViewModel { get; protected set; }
		public Vsa_SA_PAEAnalyzerModel Vsa_SA_PAEAnalyzerModel { get; protected set; }
        public Vsa_BBA_SA_PAEModel Vsa_BBA_SA_PAEModel { get; set; }

        public Vsa_SA_PAEAnalyzerViewModel(PAEAnalyzerModel model)
            : base(model)
        {
            // The as-cast gives null for any other PAEAnalyzerModel, and the next line would then
            // throw, so callers must pass a Vsa_SA_PAEAnalyzerModel.
            this.Vsa_SA_PAEAnalyzerModel = model as Vsa_SA_PAEAnalyzerModel;
            Vsa_BBA_SA_PAEModel = Vsa_SA_PAEAnalyzerModel.PAEModel;
            ConnectionModelPropertyGridViewModel = new PropertyGridViewModel(Vsa_SA_PAEAnalyzerModel.ConnectionModel.SettingList);

            // Any property change on the channel-2 setting re-evaluates which probe diagram is
            // visible.
            Vsa_BBA_SA_PAEModel.MeasurementChannel2Setting.PropertyChanged += CurrentProblingSetting_PropertyChanged;
            // Queued on the UI thread, so it runs after the constructor returns; if no view is
            // attached by then, UpdateGui changes nothing.
            Execute.OnUIThreadAsync(() => { UpdateGui(); });
        }

        /// <summary>
        /// Makes one connection attempt when disconnected and then reports the state. It does not
        /// retry, so a failed attempt returns false.
        /// </summary>
        public override bool CheckConnection()
        {
            if (!Model.IsConnected)
            {
                DoConnect();
                // Blocks the calling thread for 500 ms so the connection state can settle before
                // IsConnected is read again.
                System.Threading.Thread.Sleep(500);
            }

            return Model.IsConnected;
        }

        /// <summary>
        /// Ignores which property changed. The work is sent to the UI thread because the view's
        /// controls may only be touched there.
        /// </summary>
        private void CurrentProblingSetting_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            Execute.OnUIThreadAsync(() =>
            {
                UpdateGui();
            });
        }

        public override void UpdateGui()
        {
            // With no view attached nothing happens. When channel 2 is ChannelI_Bar, only
            // DifferentProbe is shown; any other channel shows only DirectV1V2Probe, so exactly
            // one diagram is visible. Hidden keeps the element's layout space.
            if (this.GetView() != null)
                if (Vsa_BBA_SA_PAEModel.MeasurementChannel2 == BBAChannelEnum.ChannelI_Bar)
                {
                    (this.GetView() as Vsa_SA_PAEAnalyzerView).DirectV1V2Probe.Visibility = System.Windows.Visibility.Hidden;                  
                    (this.GetView() as Vsa_SA_PAEAnalyzerView).DifferentProbe.Visibility = System.Windows.Visibility.Visible;
                }
                else
                {
                    (this.GetView() as Vsa_SA_PAEAnalyzerView).DirectV1V2Probe.Visibility = System.Windows.Visibility.Visible;
                    (this.GetView() as Vsa_SA_PAEAnalyzerView).DifferentProbe.Visibility = System.Windows.Visibility.Hidden;
                }
        }

        /// <summary>
        /// Caliburn.Micro coroutine: each yielded IResult runs in turn, and the action ends when
        /// the enumerator ends. When the guard fails, nothing is yielded and the call completes at
        /// once without measuring.
        /// </summary>
        public IEnumerable<IResult> MeasurePAE()
        {
            // Walks up the model tree. An ancestor that is not a PATestApplication gives null
            // here, and the next line would then throw.
            var pATestApp = Vsa_SA_PAEAnalyzerModel.Ancestor<ApplicationBase>() as PATestApplication;
            var manager = pATestApp.Ancestor<ApplicationManager>();

			// The run is skipped while the application manager is busy or while envelope tracking
			// is disabled.
			if (!manager.IsBusy && pATestApp.EnvelopeTrackingModel.Enabled)
			{
				// PaeMeasure is wrapped in a BackgroundResult, and the coroutine moves on when
				// that result raises Completed.
				var result = new BackgroundResult(() => pATestApp.PaeMeasure());
				// On completion an empty line is written to the application log at TraceLevel.Off.
				result.Completed += (sender, e) => { pATestApp.Log.WriteLine(System.Diagnostics.TraceLevel.Off, ""); };
				yield return result;
			}
        }
    }
}
namespace SignalStudio.HardWare
{
    /// <summary>
    /// Analyzer model that pairs a Vsa_Scope_SA_PAEModel with a connection model. It works through
    /// a VsaScopeSaDriver and always calculates PAE with differential probing.
    /// </summary>
    public class Vsa_Scope_SA_PAEAnalyzerModel : SignalStudio.Hardware.MultiChannelAnalyzer.PAEAnalyzerModel
    {
        /// <summary>
        /// Initialized with a new Vsa_Scope_SA_PAEModel, so PAEModel is non-null when the
        /// constructor assigns its Driver.
        /// </summary>
        public Setting<SignalStudio.PAE.Vsa_Scope_SA_PAEModel> PAEModelSetting = ModelBase.CreateModelSetting((Vsa_Scope_SA_PAEAnalyzerModel x) => x.PAEModel).Init(new SignalStudio.PAE.Vsa_Scope_SA_PAEModel());
        public Setting<SignalStudio.Hardware.MultiChannelAnalyzer.ConnectionModel> ConnectionModelSetting = ModelBase.CreateModelSetting((Vsa_Scope_SA_PAEAnalyzerModel x) => x.ConnectionModel).Init(new SignalStudio.Hardware.MultiChannelAnalyzer.ConnectionModel());//必须要初始化。不然的话，PAEAnalyserView界面的属性窗口就不会显示里面的内容

        public List<SignalStudio.Hardware.MultiChannelAnalyzer.Measurement> VsaMeasurements = new List<SignalStudio.Hardware.MultiChannelAnalyzer.Measurement>();

        public SignalStudio.PAE.Vsa_Scope_SA_PAEModel PAEModel
        {
            get
            {
                return PAEModelSetting.Value;
            }
            set
            {
                PAEModelSetting.Value = value;
            }
        }
        public override InstrumentModel InstrumentModel
        {
            get { return PAEModelSetting.Value; }
        }
        public SignalStudio.Hardware.MultiChannelAnalyzer.ConnectionModel ConnectionModel
        {
            get
            {
                return ConnectionModelSetting.Value;
            }
            set
            {
                ConnectionModelSetting.Value = value;
            }
        }
        public override bool DebugingEnabled
        {
            get
            {
                return false;
            }
        }

        public override bool IsConnected
        {
            get
            {
                return this.PAEModel.IsConnected;
            }
        }
        public override bool IsScpi
        {
            get
            {
                return false;
            }
        }
        /// <summary>
        /// The base class's power-supply rate maps onto the scope sample rate, and its RF rate onto
        /// the SA rate. Reads and writes go straight to PAEModel, so no second copy is kept.
        /// </summary>
        public override double PowerSupplyMeasurentSampleRate
        {
            get { return PAEModel.ScopeSampleRate; }
            set { PAEModel.ScopeSampleRate = value; }
        }

        public override double RFMeasurentSampleRate
        {
            get { return PAEModel.SaSampleRate; }
            set { PAEModel.SaSampleRate = value; }
        }

        public override double rfFrquency
        {
            get { return PAEModel.Frequency; }
            set { PAEModel.Frequency = value; }
        }
        /// <summary>
        /// Created once in the constructor and reused by every run, which refreshes its log and
        /// shunt resistor each time.
        /// </summary>
        PAEAnalyzer.HardWare.PAECalculation pAECalculation;//PAECalculation类中的方法的使用

        /// <summary>
        /// Results is emptied so no entries exist before the first run replaces the collection. The
        /// Driver set on PAEModel here is separate from the VsaScopeSaDriver that Connect creates
        /// and that Setup, run and Disconnect use.
        /// </summary>
        public Vsa_Scope_SA_PAEAnalyzerModel()
            : base()
        {
            VsaMeasurements.Clear();
            this.DisplayName = "89600 VSA+Scope+SA";
            this.Name = "89600 VSA+Scope+SA";
            this.Sequence = 1;
            PAEModel.Driver = new VsaScopeSaDriver();
            this.Results.Clear();//清空PAE measurement ，Results 集合                            
            pAECalculation = new PAEAnalyzer.HardWare.PAECalculation();
        }

        /// <summary>
        /// Only the PAE sub-model is reported; the connection model is not listed.
        /// </summary>
        public override IEnumerable<InstrumentModel> SubModels()
        {
            yield return PAEModel;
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

        /// <summary>
        /// The setting is passed to both sub-models first. The connection model's gain, offset and
        /// current-scaling settings are then hidden.
        /// </summary>
        public override void Couple(Setting currentSetting)
        {
            PAEModel.Couple(currentSetting);
            ConnectionModel.Couple(currentSetting);

            ConnectionModel.Gain1Setting.Visible(false);
            ConnectionModel.Offset1Setting.Visible(false);
            ConnectionModel.Gain2Setting.Visible(false);
            ConnectionModel.Offset2Setting.Visible(false);
            ConnectionModel.CurrentMultiplierSetting.Visible(false);
            ConnectionModel.CurrentOffsetSetting.Visible(false);
        }


        /// <summary>
        /// Each call builds a new driver from the current ScopeAddress and SaAddress, so address
        /// edits take effect on the next connect. The return value comes from the driver's own
        /// IsConnected check.
        /// </summary>
        public override bool Connect(Connection connection = null)
        {
            using (var trans = this.BeginEdit(System.Reflection.MethodBase.GetCurrentMethod(), connection))
            {
                PAEModel.VsaScopeSaDriver = new VsaScopeSaDriver();//利用VsaScopeSaDriver 类                                 
                PAEModel.VsaScopeSaDriver.ScopeAddress = PAEModel.ScopeAddress;
                PAEModel.VsaScopeSaDriver.SaAddress = PAEModel.SaAddress;
                // The driver logs to the log of the PAE sub-model's nearest ApplicationBase
                // ancestor.
                PAEModel.VsaScopeSaDriver.Log =PAEModel.Ancestor<ApplicationBase>().Log;

                PAEModel.VsaScopeSaDriver.Connect();
                PAEModel.NewIdentity = PAEModel.VsaScopeSaDriver.GetModel();
                PAEModel.IsConnected = PAEModel.VsaScopeSaDriver.IsConnected();                
                return PAEModel.IsConnected;
            }
        }

        /// <summary>
        /// Relies on the driver that Connect created. IsConnected is cleared only after the driver
        /// has disconnected.
        /// </summary>
        public override void Disconnect(Connection connection = null)
        {
            using (this.BeginEdit(System.Reflection.MethodBase.GetCurrentMethod(), connection))
            {
                PAEModel.VsaScopeSaDriver.Disconnect();
                PAEModel.IsConnected = false;
            }
        }

        /// <summary>
        /// A null connection is replaced by a new one before Driver is registered under the
        /// VsaScopeSaDriver type.
        /// </summary>
        public override Connection Build(Connection connection)
        {
            if (connection == null)
            {
                connection = new Connection();
            }
            connection.AddService(typeof(VsaScopeSaDriver), this.Driver);
            return connection;
        }

        public override object CreateViewModel()
        {
            return new Vsa_Scope_SA_PAEAnalyzerViewModel(this);
        }

        /// <summary>
        /// The PAE sub-model fills the list before the driver is configured, so the driver sees the
        /// built measurements.
        /// </summary>
        public override void Setup(List<SignalStudio.Hardware.MultiChannelAnalyzer.Measurement> measurements)
        {
            
            PAEModel.BuildMeasurements(measurements);
            PAEModel.VsaScopeSaDriver.Setup(measurements);
        }

        /// <summary>
        /// The order matters: the driver fills the measurements, loss compensation then scales the
        /// captured data, and only then is PAE calculated, so the results include the compensation.
        /// </summary>
        public override void run(List<SignalStudio.Hardware.MultiChannelAnalyzer.Measurement> measurements)
        {
            //计算PAE的类
            pAECalculation.log = this.log;
            // Read on every run, so a shunt-resistor edit applies to the next measurement without
            // reconnecting.
            pAECalculation.ShuntResistor = ConnectionModel.ShuntResistor;

            this.PAEModel.VsaScopeSaDriver.run(measurements);//SaDriver的运行结果
            CompensateLossData(measurements);//衰减补偿
            // Results is replaced by the calculation's output. Probing is fixed to
            // DifferentialConnection here, whatever ConnectionModel.CurrentProbling holds.
            this.Results = pAECalculation.Calculate3(measurements, CurrentProblingEnum.DifferentialConnection);//计算PAE,Results
        }

        /// <summary>
        /// Treats LossOut as decibels and turns it into an amplitude factor, sqrt(10^(LossOut/10))
        /// = 10^(LossOut/20). For example, LossOut 20 gives sqrt(100) = 10, so every sample is
        /// multiplied by 10, while LossOut 0 gives 1 and leaves the data unchanged.
        /// </summary>
        private void CompensateLossData(List<Measurement> measurements)
        {
            double lossMultiplier = Math.Sqrt(Math.Pow(10, LossOut / 10));
            // Only the first channel of the second measurement is scaled. The list needs at least
            // two measurements, each with a channel holding IQ data, or the indexing throws.
            var length = measurements[1].Channels[0].rawIQData.Length;
            for (int j = 0; j < length; j++)
            {
                measurements[1].Channels[0].rawIQData[j] *= lossMultiplier;
            }
        }
    }
}
namespace SignalStudio.HardWare
{
    /// <summary>
    /// Variant that uses VsaScopeSaDriver2 and BuildMeasurements2. Its run filters with a low-pass
    /// kernel and calculates with the probing mode chosen in the connection settings.
    /// </summary>
    public class Vsa_Scope_SA_PAEAnalyzerModel2 : SignalStudio.Hardware.MultiChannelAnalyzer.PAEAnalyzerModel
    {
        public Setting<SignalStudio.PAE.Vsa_Scope_SA_PAEModel> PAEModelSetting = ModelBase.CreateModelSetting((Vsa_Scope_SA_PAEAnalyzerModel x) => x.PAEModel).Init(new SignalStudio.PAE.Vsa_Scope_SA_PAEModel());
        public Setting<SignalStudio.Hardware.MultiChannelAnalyzer.ConnectionModel> ConnectionModelSetting = ModelBase.CreateModelSetting((Vsa_Scope_SA_PAEAnalyzerModel x) => x.ConnectionModel).Init(new SignalStudio.Hardware.MultiChannelAnalyzer.ConnectionModel());//必须要初始化。不然的话，PAEAnalyserView界面的属性窗口就不会显示里面的内容
        /// <summary>
        /// Rebuilt on every run from the current scope sample rate, then handed to the calculation
        /// object.
        /// </summary>
        private SignalStudio.Engine.ComplexFilter filter;
        public List<SignalStudio.Hardware.MultiChannelAnalyzer.Measurement> VsaMeasurements = new List<SignalStudio.Hardware.MultiChannelAnalyzer.Measurement>();

        public SignalStudio.PAE.Vsa_Scope_SA_PAEModel PAEModel
        {
            get
            {
                return PAEModelSetting.Value;
            }
            set
            {
                PAEModelSetting.Value = value;
            }
        }
        public override InstrumentModel InstrumentModel
        {
            get { return PAEModelSetting.Value; }
        }
        public override bool DebugingEnabled
        {
            get
            {
                return false;
            }
        }
        public SignalStudio.Hardware.MultiChannelAnalyzer.ConnectionModel ConnectionModel
        {
            get { return ConnectionModelSetting.Value; }
            set { ConnectionModelSetting.Value = value; }
        }
        public override bool IsConnected
        {
            get
            {
                return this.PAEModel.IsConnected;
            }
        }
        public override bool IsScpi
        {
            get
            {
                return false;
            }
        }
        public override double PowerSupplyMeasurentSampleRate
        {
            get { return PAEModel.ScopeSampleRate; }
            set { PAEModel.ScopeSampleRate = value; }
        }

        public override double RFMeasurentSampleRate
        {
            get { return PAEModel.SaSampleRate; }
            set { PAEModel.SaSampleRate = value; }
        }

        public override double rfFrquency
        {
            get { return PAEModel.Frequency; }
            set { PAEModel.Frequency = value; }
        }
        PAEAnalyzer.HardWare.PAECalculation pAECalculation;//PAECalculation类中的方法的使用

        public Vsa_Scope_SA_PAEAnalyzerModel2()
            : base()
        {
            VsaMeasurements.Clear();
            this.DisplayName = "89600 VSA+Scope+SA";
            this.Name = "89600 VSA+Scope+SA";
            this.Sequence = 0;
            // This driver gets the ScopeAddress known at construction. Connect later builds a new
            // VsaScopeSaDriver2 with the address current at that time.
            PAEModel.Driver = new VsaScopeSaDriver2(PAEModel.ScopeAddress);
            this.Results.Clear();//清空PAE measurement ，Results 集合                            
            pAECalculation = new PAEAnalyzer.HardWare.PAECalculation();
        }

        public override IEnumerable<InstrumentModel> SubModels()
        {
            yield return PAEModel;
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

        public override void Couple(Setting currentSetting)
        {
            PAEModel.Couple(currentSetting);
            ConnectionModel.Couple(currentSetting);
            
            ConnectionModel.Gain1Setting.Visible(false);
            ConnectionModel.Offset1Setting.Visible(false);
            ConnectionModel.Gain2Setting.Visible(false);
            ConnectionModel.Offset2Setting.Visible(false);
            ConnectionModel.CurrentMultiplierSetting.Visible(false);
            ConnectionModel.CurrentOffsetSetting.Visible(false);
        }


        /// <summary>
        /// Follows the same sequence as the first model, building a fresh VsaScopeSaDriver2 from
        /// the current addresses on every call.
        /// </summary>
        public override bool Connect(Connection connection = null)
        {
            using (var trans = this.BeginEdit(System.Reflection.MethodBase.GetCurrentMethod(), connection))
            {
                PAEModel.VsaScopeSaDriver2 = new VsaScopeSaDriver2(PAEModel.ScopeAddress);//利用VsaScopeSaDriver 类                                 
                PAEModel.VsaScopeSaDriver2.ScopeAddress = PAEModel.ScopeAddress;
                PAEModel.VsaScopeSaDriver2.SaAddress = PAEModel.SaAddress;
                PAEModel.VsaScopeSaDriver2.Log = PAEModel.Ancestor<ApplicationBase>().Log;

                PAEModel.VsaScopeSaDriver2.Connect();
                PAEModel.NewIdentity = PAEModel.VsaScopeSaDriver2.GetModel();
                PAEModel.IsConnected = PAEModel.VsaScopeSaDriver2.IsConnected();
                return PAEModel.IsConnected;
            }
        }

        public override void Disconnect(Connection connection = null)
        {
            using (this.BeginEdit(System.Reflection.MethodBase.GetCurrentMethod(), connection))
            {
                PAEModel.VsaScopeSaDriver2.Disconnect();
                PAEModel.IsConnected = false;
            }
        }

        public override Connection Build(Connection connection)
        {
            if (connection == null)
            {
                connection = new Connection();
            }
            connection.AddService(typeof(VsaScopeSaDriver), this.Driver);
            return connection;
        }

        public override object CreateViewModel()
        {
            return new Vsa_Scope_SA_PAEAnalyzerViewModel(this);
        }

        public override void Setup(List<SignalStudio.Hardware.MultiChannelAnalyzer.Measurement> measurements)
        {
            
            PAEModel.BuildMeasurements2(measurements);//添加测量只有一次VSA
            // The driver is configured only after BuildMeasurements2 has filled the list.
            PAEModel.VsaScopeSaDriver2.Setup(measurements);
        }

        public override void run(List<SignalStudio.Hardware.MultiChannelAnalyzer.Measurement> measurements)
        {
            //计算PAE的类
            pAECalculation.log = this.log;

            // The {1} kernel is replaced at once by the Parks–McClellan design. That design is
            // recomputed on each run from ScopeSampleRate, so a change of sample rate reshapes the
            // filter.
            double[] ladderFilterKernel = { 1 };
            ladderFilterKernel = SignalStudio.Engine.ParksMcClellanLowPassFilterDesigner.Generate(10e6, 15e6, 0.01, 70d, this.PAEModel.ScopeSampleRate, 500);
            filter = new SignalStudio.Engine.WrappedFilter(ladderFilterKernel);
            pAECalculation.Filter = filter;

            pAECalculation.ShuntResistor = ConnectionModel.ShuntResistor;

            this.PAEModel.VsaScopeSaDriver2.run(measurements);//SaDriver的运行结果
            CompensateLossData(measurements);//衰减补偿
            // Unlike the first model, the probing mode comes from ConnectionModel.CurrentProbling.
            // The calculation object also carries the filter set above.
            this.Results = pAECalculation.Calculate2(measurements, ConnectionModel.CurrentProbling);//计算PAE,Results
        }

        private void CompensateLossData(List<Measurement> measurements)
        {
            double lossMultiplier = Math.Sqrt(Math.Pow(10, LossOut / 10));
            // Here the third measurement is scaled, by the same LossOut factor as in the first
            // model, so the list needs at least three entries.
            var length = measurements[2].Channels[0].rawIQData.Length;
            for (int j = 0; j < length; j++)
            {
                measurements[2].Channels[0].rawIQData[j] *= lossMultiplier;
            }
        }        
    }
}
