/*
 * Connects a vector signal analyzer driver to the PAE workflow. It is exported as a
 * PAEAnalyzerModel and keeps its instrument state in a PAE model setting and a connection setting.
 * The usual order is Couple, then Connect, then Setup, then run, and both Setup and run branch on
 * MeasurementChannel2. When that value is ChannelQ they take the single-ended path; otherwise they
 * take the "2" driver calls and the differential calculation, so the value must not change between
 * the two calls. run scales the output capture for cable loss and then hands it to PAECalculation,
 * which produces the Results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using SignalStudio;
using System.ComponentModel.Composition;
using SignalStudio.Hardware;
using SignalStudio.Hardware.MultiChannelAnalyzer;
using System.Diagnostics;
using PAEAnalyzer.HardWare;
using SignalStudio.PAE;

namespace SignalStudio.HardWare
{
    /// <summary>
    /// Exported through MEF, so the host can discover this class as a PAEAnalyzerModel.
    /// </summary>
    [Export(typeof(PAEAnalyzerModel))]
    public class Vsa_SA_PAEAnalyzerModel : PAEAnalyzerModel
    {
        /// <summary>
        /// Setting wrappers that hold the instrument and wiring models; the PAEModel and
        /// ConnectionModel properties read and write their Value.
        /// </summary>
        public Setting<Vsa_BBA_SA_PAEModel> PAEModelSetting;
        public Setting<ConnectionModel> ConnectionModelSetting;


        public List<Measurement> VsaMeasurements;
        public Vsa_BBA_SA_PAEModel PAEModel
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
            get
            {
                return PAEModel.DebuggingEnabled;
            }
        }

        public ConnectionModel ConnectionModel
        {
            get { return ConnectionModelSetting.Value; }
            set { ConnectionModelSetting.Value = value; }
        }

        public override bool IsConnected
        {
            get { return PAEModel.IsConnected; }
        }

        public override bool IsScpi
        {
            get
            {
                return false;
            }
        }

        public Log Log { get; set; }

        private double powerSupplyMeasurentSampleRate;
        /// <summary>
        /// Both requested rates are remembered, but the model gets only the larger one, and both
        /// getters return that shared value. For example, RF at 100e6 and power supply at 10e6
        /// leave the model rate at 100e6.
        /// </summary>
        public override double PowerSupplyMeasurentSampleRate
        {
            get
            {
                return PAEModel.SampleRate;
            }
            set
            {
                powerSupplyMeasurentSampleRate = value;
                PAEModel.SampleRate = Math.Max(value, rFMeasurentSampleRate);
            }
        }

        private double rFMeasurentSampleRate;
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

        PAECalculation pAECalculation;

        /// <summary>
        /// Creates default sub-models and a PAECalculation instance that run reuses across calls.
        /// </summary>
        public Vsa_SA_PAEAnalyzerModel()
        {
            this.PAEModelSetting = ModelBase.CreateModelSetting((Vsa_SA_PAEAnalyzerModel x) => x.PAEModel).Init(new Vsa_BBA_SA_PAEModel());
            this.ConnectionModelSetting = ModelBase.CreateModelSetting((Vsa_Scope_SA_PAEAnalyzerModel x) => x.ConnectionModel).Init(new ConnectionModel());


            this.VsaMeasurements = new List<Measurement>();

            this.DisplayName = "89600 VSA+SA";
            this.Name = "89600 VSA+SA";
            this.Sequence = 0;
            // Connect later replaces this driver with a new VsaSaBbaDriver, so the address in
            // effect at connect time is the one used.
            this.PAEModel.Driver = new VsaSaBbaDriver(PAEModel.Address);
            this.Results.Clear();

            pAECalculation = new PAECalculation();
        }

        public override IEnumerable<InstrumentModel> SubModels()
        {
            yield return PAEModel;
        }

        public override bool Enabled
        {
            get { return PAEModel.IsEnabled; }
            set { PAEModel.IsEnabled = value; }
        }

        /// <summary>
        /// Shows the gain and offset settings for both voltage channels and hides the
        /// current-scaling settings. It then fixes the probing mode to direct V1/V2 and makes it
        /// read-only, so the user cannot switch away from that wiring.
        /// </summary>
        public override void Couple(Setting currentSetting)
        {
            PAEModel.Couple(currentSetting);
            ConnectionModel.Couple(currentSetting);

            this.ConnectionModel.Gain1Setting.Visible(true);
            this.ConnectionModel.Offset1Setting.Visible(true);
            this.ConnectionModel.Gain2Setting.Visible(true);
            this.ConnectionModel.Offset2Setting.Visible(true);
            this.ConnectionModel.CurrentMultiplierSetting.Visible(false);
            this.ConnectionModel.CurrentOffsetSetting.Visible(false);

            this.ConnectionModel.CurrentProbling = CurrentProblingEnum.DirectV1V2Connection;
            this.ConnectionModel.CurrentProblingSetting.ReadOnly(true);
        }


        /// <summary>
        /// Runs inside an edit transaction. It builds a fresh driver from the current address and
        /// attaches the application log to both the driver and this model.
        /// </summary>
        public override bool Connect(Connection connection = null)
        {
            using (var transaction = BeginEdit(MethodBase.GetCurrentMethod(), new object[] { connection }))
            {
                PAEModel.VsaSaBbaDriver = new VsaSaBbaDriver(PAEModel.Address);

                this.PAEModel.VsaSaBbaDriver.Log = PAEModel.Ancestor<ApplicationBase>().Log;
                this.log = PAEModel.Ancestor<ApplicationBase>().Log;


                this.PAEModel.VsaSaBbaDriver.Connect();
                this.PAEModel.NewIdentity = this.PAEModel.VsaSaBbaDriver.GetModel();
                PAEModel.IsConnected = this.PAEModel.VsaSaBbaDriver.IsConnected();
                // Driver options are queried only after a successful connection; the return value
                // is the driver's reported connection state.
                if (PAEModel.IsConnected)
                {
                    this.PAEModel.VsaSaBbaDriver.GetOptions();
                }

                return PAEModel.IsConnected;
            }
        }

        /// <summary>
        /// Marks the model disconnected after the driver call, inside its own edit transaction.
        /// </summary>
        public override void Disconnect(Connection connection = null)
        {
            using (var transaction = BeginEdit(MethodBase.GetCurrentMethod(), new object[] { connection }))
            {
                PAEModel.VsaSaBbaDriver.Disconnect();
                PAEModel.IsConnected = false;
            }
        }

        /// <summary>
        /// Creates a Connection when none is passed and registers this model's Driver as a service
        /// on it.
        /// </summary>
        public override Connection Build(Connection connection)
        {
            if (connection == null)
            {
                connection = new Connection();
            }

            //Add Drivers to connection
            connection.AddService(typeof(VsaScopeSaDriver), this.Driver);
            return connection;
        }

        public override object CreateViewModel()
        {
            return new Vsa_SA_PAEAnalyzerViewModel(this);
        }

        /// <summary>
        /// The ChannelQ branch here must match the branch run takes, because run reads the data
        /// these setup calls configure.
        /// </summary>
        public override void Setup(List<Measurement> measurements)
        {
            if (PAEModel.MeasurementChannel2 == BBAChannelEnum.ChannelQ)
            {
                PAEModel.BuildMeasurements(measurements, ConnectionModel);
                PAEModel.VsaSaBbaDriver.Setup(measurements);
            }
            else
            {
                PAEModel.BuildMeasurements2(measurements, ConnectionModel);
                PAEModel.VsaSaBbaDriver.Setup2(measurements);
            }

            //Get actual sample rate
            PAEModel.SampleRate = PAEModel.VsaSaBbaDriver.maxmialSpan() * 1.28;
            // The rate just set replaces any earlier value: a maxmialSpan of 40e6 gives 51.2e6,
            // logged as 51.2 MHz.
            log.WriteLine(System.Diagnostics.TraceLevel.Info, "Acturally sample rate of PAE measurement is clipped to: " + (PAEModel.SampleRate / (1e6)).ToString() + "MHz");
        }


        /// <summary>
        /// Any failure is logged through the Log property and rethrown as
        /// InvalidOperationException; only the message is carried over, not the original exception.
        /// </summary>
        public override void run(List<Measurement> measurements)
        {
            try
            {
                pAECalculation.log = this.log;
                pAECalculation.ShuntResistor = ConnectionModel.ShuntResistor;

                // Both branches use the same sequence (capture, output-loss compensation, input
                // power, sample rate, calculate) and differ only in the driver call and the
                // calculation used.
                if (PAEModel.MeasurementChannel2 == BBAChannelEnum.ChannelQ)
                {
                    PAEModel.VsaSaBbaDriver.run(measurements);

                    //Compensate output power loss
                    CompensateLossData(measurements);

                    //Get PAIn cable loss corrected power
                    pAECalculation.PAInAmplitude = Amplitude - LossIn;

                    //Set the second channel data sample rate
                    pAECalculation.UpdatedSampleRate = PAEModel.SampleRate;

                    // PAEInAmplitude is Amplitude minus LossIn: Amplitude -10 and LossIn 2 give
                    // -12.
                    Results = pAECalculation.Calculate_SingleEndedConnection(measurements);

                    var resultsList = Results.ToList();

                    // First throws if a key is missing from Results, and the catch below converts
                    // that into InvalidOperationException.
                    var v2RmsValue = resultsList.Where(x => x.Key == "V2RmsValue").First();
                    var MaxVrValue = resultsList.Where(x => x.Key == "MaxV1V2Delta").First();
                    var MinVrValue = resultsList.Where(x => x.Key == "MinV1V2Delta").First();
                    var AveragedVrValue = resultsList.Where(x => x.Key == "Averagedv1V2Delta").First();
                    var AveragedPAE = resultsList.Where(x => x.Key == "AveragedPAE").First();

                    log.WriteLine(System.Diagnostics.TraceLevel.Info, "V2 Rms Value: " + v2RmsValue.Value[0].ToString());
                    log.WriteLine(System.Diagnostics.TraceLevel.Info, "Max voltage on sensoring resistor: " + MaxVrValue.Value[0].ToString());
                    log.WriteLine(System.Diagnostics.TraceLevel.Info, "Min voltage on sensoring resistor: " + MinVrValue.Value[0].ToString());
                    log.WriteLine(System.Diagnostics.TraceLevel.Info, "Averaged voltage on sensoring resistor: " + AveragedVrValue.Value[0].ToString());
                    log.WriteLine(System.Diagnostics.TraceLevel.Info, "Averaged PAE: " + AveragedPAE.Value[0].ToString());

                   
                }
                else
                {
                    PAEModel.VsaSaBbaDriver.run2(measurements);

                    //Compensate output power loss
                    CompensateLossData(measurements);

                    //Get PAIn cable loss corrected power
                    pAECalculation.PAInAmplitude = Amplitude - LossIn;

                    //Set the second channel data sample rate
                    pAECalculation.UpdatedSampleRate = PAEModel.SampleRate;

                    Results = pAECalculation.CalculateDifferentialConnection(measurements);

                    var resultsList = Results.ToList();

                    var v2RmsValue = resultsList.Where(x => x.Key == "V2RmsValue").First();
                    var MaxVrValue = resultsList.Where(x => x.Key == "MaxV1V2Delta").First();
                    var MinVrValue = resultsList.Where(x => x.Key == "MinV1V2Delta").First();
                    var AveragedVrValue = resultsList.Where(x => x.Key == "Averagedv1V2Delta").First();
                    var AveragedPAE = resultsList.Where(x => x.Key == "AveragedPAE").First();

                    log.WriteLine(System.Diagnostics.TraceLevel.Info, "V2 Rms Value: " + v2RmsValue.Value[0].ToString());
                    log.WriteLine(System.Diagnostics.TraceLevel.Info, "Max voltage on sensoring resistor: " + MaxVrValue.Value[0].ToString());
                    log.WriteLine(System.Diagnostics.TraceLevel.Info, "Min voltage on sensoring resistor: " + MinVrValue.Value[0].ToString());
                    log.WriteLine(System.Diagnostics.TraceLevel.Info, "Averaged voltage on sensoring resistor: " + AveragedVrValue.Value[0].ToString());
                    log.WriteLine(System.Diagnostics.TraceLevel.Info, "Averaged PAE: " + AveragedPAE.Value[0].ToString());
                }
            }
            catch (Exception ex)
            {
                Log.WriteLine(TraceLevel.Error, ex.Message);
                throw new InvalidOperationException(ex.Message);
            }
        }
        /// <summary>
        /// Scales the second measurement's first channel in place, so it needs at least two
        /// measurements. Calling it twice on the same data would apply the gain twice.
        /// </summary>
        private void CompensateLossData(List<Measurement> measurements)
        {
            // sqrt(10^(dB/10)) equals 10^(dB/20), the amplitude ratio for a power loss. For
            // example, LossOut 3 gives about 1.413 and LossOut 0 gives 1.
            double linearGain = Math.Sqrt(Math.Pow(10, LossOut / 10));
            //Compensate output data
            long index = measurements[1].Channels[0].rawIQData.Length;
            for (int i = 0; i < index; i++)
            {
                measurements[1].Channels[0].rawIQData[i] = measurements[1].Channels[0].rawIQData[i] * linearGain;
                
            }
        }

        /// <summary>
        /// Returns a normalized copy of the second measurement's first channel, scaled by the
        /// input-power magnitude, without changing the measurement itself.
        /// </summary>
        private double[] GetPAIn(List<Measurement> measurements)
        {
            double[] syncedData = new double[measurements[1].Channels[0].rawIQData.Length];

            //Normalize data
            syncedData = StaticMethods.Normalize(measurements[1].Channels[0].rawIQData);
            // Math.Abs makes -12 and +12 give the same factor, 10^(12/20), about 3.98.
            double linearGain = Math.Sqrt(Math.Pow(10, Math.Abs(Amplitude - LossIn) / 10));
            //Compensate output data
            long index = measurements[1].Channels[0].rawIQData.Length;
            for (int i = 0; i < index; i++)
            {
                syncedData[i] = syncedData[i] * linearGain;
            }

            return syncedData;
        }
    }
}
