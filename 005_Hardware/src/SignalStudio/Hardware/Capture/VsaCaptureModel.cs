/*
 * Exposes a capture instrument whose settings all live in one inner VsaModel: each overridden
 * capture property except IsScpi reads or writes that model. The constructor gives the model a Vsa
 * driver. Connect passes the address to that driver and caches the state the driver reports. Build
 * registers Driver as the Vsa service on a Connection, which VsaIQCapture and VsaRanger fetch with
 * connection.Get<Vsa>(). CreateIQCapture copies the inner model's current values into a new
 * VsaIQCapture, and UpdateToModel copies the inner setting list and driver onto another analyzer
 * model.
 */
namespace SignalStudio.Hardware.Capture
{
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.ComponentModel.Composition;

	[Export(typeof(CaptureModel))]
	public class VsaCaptureModel : CaptureModel
	{
		/// <summary>
		/// Starts with a fresh VsaModel, so the delegating properties below have a target from
		/// construction on.
		/// </summary>
		public Setting<VsaModel> SignalAnalyzerModelSetting = CreateModelSetting<VsaCaptureModel, VsaModel>(x => x.SignalAnalyzerModel)
			.Init(new VsaModel());

		public override string Address
		{
			get { return SignalAnalyzerModel.Address; }
			set { SignalAnalyzerModel.Address = value; }
		}

		public override double Frequency
		{
			get { return SignalAnalyzerModel.Frequency; }
			set { SignalAnalyzerModel.Frequency = value; }
		}

		public override long CaptureLength
		{
			get { return SignalAnalyzerModel.CaptureLength; }
			// The inner model stores an int, so the cast narrows the long value.
			set { SignalAnalyzerModel.CaptureLength = (int)value; }
		}

		public override double SampleRate
		{
			get { return SignalAnalyzerModel.SampleRate; }
			set { SignalAnalyzerModel.SampleRate = value; }
		}

		public override SATriggerSource TriggerSource
		{
			get { return SignalAnalyzerModel.TriggerSource; }
			set { SignalAnalyzerModel.TriggerSource = value; }
		}

		public override double TriggerDelay
		{
			get { return SignalAnalyzerModel.TriggerDelay; }
			set { SignalAnalyzerModel.TriggerDelay = value; }
		}

		public override int RefPower
		{
			get { return SignalAnalyzerModel.RefPower; }
			set { SignalAnalyzerModel.RefPower = value; }
		}

		public override AutoManual RefPowerMode
		{
			get { return SignalAnalyzerModel.RefPowerMode; }
			set { SignalAnalyzerModel.RefPowerMode = value; }
		}

		public override bool MirrorSpectrumEnabled
		{
			get { return SignalAnalyzerModel.MirrorSpectrumEnabled; }
			set { SignalAnalyzerModel.MirrorSpectrumEnabled = value; }
		}

		public VsaModel SignalAnalyzerModel
		{
			get { return SignalAnalyzerModelSetting.Value; }
			set { SignalAnalyzerModelSetting.Value = value; }
		}

		public override bool IsConnected
		{
			get { return SignalAnalyzerModel.IsConnected; }
		}

		public override bool IsScpi
		{
			get { return false; }
		}

		public VsaCaptureModel()
			: base()
		{
			DisplayName = "89600 VSA";
			Name = "89600Vsa";
			this.Sequence = 3;

			// Connect, Disconnect and the driver-sharing code in UpdateToModel all use this
			// driver, so it must be set here before any of them runs.
			SignalAnalyzerModel.Driver = new Vsa();
		}

		public override System.Collections.Generic.IEnumerable<InstrumentModel> SubModels()
		{
			yield return SignalAnalyzerModel;
		}

		public override void Couple(SignalStudio.Setting currentSetting)
		{
			SignalAnalyzerModel.Couple(currentSetting);
		}

		public override bool Connect(Connection connection = null)
		{

			using (var log = BeginEdit(System.Reflection.MethodBase.GetCurrentMethod(), new object[] { connection }))
			{
				// Address reads the inner model, so the driver gets the model's address before it
				// connects.
				SignalAnalyzerModel.Driver.Address = Address;

				SignalAnalyzerModel.Driver.Connect();

				// The flag comes from the driver's own report, so a failed connect returns false.
				SignalAnalyzerModel.IsConnected = SignalAnalyzerModel.Driver.IsConnected();

				return SignalAnalyzerModel.IsConnected;
			}
		}

		public override void Disconnect(Connection connection = null)
		{
			using (var log = BeginEdit(System.Reflection.MethodBase.GetCurrentMethod(), new object[] { connection }))
			{
				SignalAnalyzerModel.Driver.Disconnect();

				// Cleared after the driver call without checking the driver's state.
				SignalAnalyzerModel.IsConnected = false;
			}
		}

		protected override void InitializeEngines()
		{
			// Engines are registered under their base types, so a lookup for Ranger or Acp finds
			// these variants.
			AddEngine(typeof(Ranger), new VsaRanger(this));

			AddEngine(typeof(Acp), new VsaAcp(this.Ancestor<ApplicationBase>()));
		}
        

		public override WaveformCapture CreateIQCapture()
		{
			// The values are copied now, so later changes to the model do not alter this capture.
			return new VsaIQCapture(
				this.Ancestor<ApplicationBase>(),
				SignalAnalyzerModel.Frequency,
				SignalAnalyzerModel.TriggerSource,
				SignalAnalyzerModel.TriggerDelay,
				SignalAnalyzerModel.SampleRate,
				SignalAnalyzerModel.RefPowerMode,
				SignalAnalyzerModel.RefPower,
				(int)SignalAnalyzerModel.CaptureLength,
				SignalAnalyzerModel.MirrorSpectrumEnabled,
				SignalAnalyzerModel.FastCaptureEnabled);
		}

		public override Connection Build(Connection connection)
		{
			if (connection == null)
				connection = new Connection();

			// The Vsa type is the key that VsaIQCapture and VsaRanger use to fetch the service.
			connection.AddService(typeof(Vsa), Driver);

			return connection;
		}

		public override object CreateViewModel()
		{
			return new VsaCaptureViewModel(this, this.Ancestor<ApplicationBase>().MatlabModel);
		}

		public override void UpdateToModel(InstrumentModel dest)
		{
			var sa = dest as SignalAnalyzerModel;

			if (sa != null)
			{
				// This is a reference comparison, so copying is skipped when both models already
				// share one list.
				if (sa.SettingList != SignalAnalyzerModel.SettingList)
				{
					sa.UpdateSettingList(SignalAnalyzerModel.SettingList);

					var typeItem = TypeCache.GetItem(sa.GetType());

					foreach (var setting in SignalAnalyzerModel.SettingList)
					{
						// Each setting is written to the field on dest with the same name; fields
						// whose accessor has no setter are skipped.
						var acc = typeItem.GetFieldAccessor(setting.Name);
						if (acc.SetValue != null)
							acc.SetValue(sa, setting);
					}
				}

				// The driver is shared even when the setting lists were already the same.
				sa.Driver = SignalAnalyzerModel.Driver;
			}
		}
	}
}
