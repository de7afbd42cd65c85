using System.Threading.Tasks;
using SignalStudio.PATest.Models;

namespace SignalStudio.PATest.Engine;

/// <summary>
/// Represents the waveform generation processor for the real-time waveform for ET.
/// </summary>
public class RealtimeETWaveformGenerator : RealtimeWaveformGenerator
{
    /// <summary>
    /// Initializes a new instance of the <see cref="RealtimeETWaveformGenerator"/> class.
    /// </summary>
    /// <param name="app">The PA test application model.</param>
    public RealtimeETWaveformGenerator(PATestApplication app)
		: base(app)
	{
	}

	/// <summary>
	/// Generates the FIR filter waveform.
	/// </summary>
	/// <returns><c>true</c> if succeeded otherwise <c>false</c>.</returns>
	public override bool Generate()
	{
		return base.Generate();
	}

	/// <summary>
	/// Downloads and plays the waveform.
	/// </summary>
	/// <param name="connection">A test measurement connection.</param>
	/// <param name="waveformName">The waveform file name.</param>
	/// <param name="playedWaveform">The played waveform data.</param>
	/// <param name="byPassDpd">If <c>true</c> always turns off DPD otherwise follows the DPD settings.</param>
	/// <returns>A value that indicates whether the process was successful.</returns>
	public override bool DownloadAndPlay(Connection connection, string waveformName, Complex[] playedWaveform, bool byPassDpd)
	{
		this.PlayedWaveform = playedWaveform;
        // CalculatePAPR fills both fields. The PAPR is then logged, passed to UpdateSARefPower
        // and, in Auto mode, copied into the model before any instrument is configured.
        StaticMethods.CalculatePAPR(playedWaveform, out this.m_PlayedWaveformPAPR, out this.m_PlayedWaveformAverage);
        App.Log.WriteLine($"PAPR of the I/Q signal is {this.m_PlayedWaveformPAPR:F3} dB.");
        App.Log.WriteLine($"Average power of the I/Q signal is {this.m_PlayedWaveformAverage:F3} dB.");
        App.UpdateSARefPower(this.m_PlayedWaveformPAPR);

        // fix 20170613M: if automatically calculated.
        if (App.WaveformModel.PaprCalculation == AutoManual.Auto)
        {
            // In Auto mode the measured PAPR replaces the model value, so every later SendScpis
            // call sends it. In Manual mode the user's value is kept.
            App.WaveformModel.Papr = m_PlayedWaveformPAPR;
        }

        ClipPaMaxInputPowr();

        // platform variables
        SignalGeneratorModel sgModel = App.SignalGeneratorModel;

        // The envelope AWG's sample rate follows the waveform only when the source is not
        // UserDefined. The cast throws InvalidCastException if the envelope model is not an
        // ArbitraryWaveformGeneratorModel.
        sgModel.SampleClock = this.App.WaveformModel.SampleRate;
        if (App.EnvelopeTrackingModel.EnvelopeSource != EnvelopeSource.UserDefined)
        {
            ((ArbitraryWaveformGeneratorModel)this.App.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel).SampleRate = this.App.WaveformModel.SampleRate;
        }

        // Reset IQ Polarity
        sgModel.ExternalPolarity = Polarity.Normal;

        // Create a MXG Mxg Delay Adjuster
        var mxgDelayAjr =  new MxgMxgDelayAdjuster(App);

        // Couple
        mxgDelayAjr.CoupleDelay();
        // This check runs before any instrument is touched, so an empty envelope address aborts
        // without partially configuring either generator.
        if (string.IsNullOrEmpty(this.App.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.Address))
        {
            throw new InstrumentConnectionException("The instrument address is empty.");
        }

        // Get connected instruments
        SignalGenerator sg = connection.SG;
        // If connection.Awg is not an EnvelopeSignalGenerator, `as` yields null and the next line
        // throws NullReferenceException.
        EnvelopeSignalGenerator awg = connection.Awg as EnvelopeSignalGenerator;
        SignalGenerator envelopeSG = awg.SignalGenerator;

        bool isMultithread = true;
        if (isMultithread)
        {
            // Each lambda configures a different instrument. Parallel.Invoke returns only after
            // both finish and rethrows any failure as an AggregateException.
            Parallel.Invoke(
                () =>
                {
                    this.UpdateEnvelopeSignalGenerator(waveformName, playedWaveform, byPassDpd, awg, envelopeSG);
                },
                () =>
                {
                    UpdateRFSignalGenerator(waveformName, playedWaveform, byPassDpd, sg);
                });
        }
        else
        {
            UpdateEnvelopeSignalGenerator(waveformName, playedWaveform, byPassDpd, awg, envelopeSG);
            UpdateRFSignalGenerator(waveformName, playedWaveform, byPassDpd, sg);
        }

        // Synchronize and trigger only after both generators hold the waveform and settings.
        mxgDelayAjr.Synchronize(envelopeSG, sg);

        // Trigger ETPS MXG/MXGs
        // 9 of [:SOURce]:IQ:TRIGger
        mxgDelayAjr.Trig(envelopeSG, sg);

        // 12. [:SOURce]:RADio:PATest:DPD ON | OFF | 1 | 0.
        if (!byPassDpd && App.DigitalPredistortionModel.Enabled && !App.DigitalPredistortionModel.Reference)
        {
            // Outside Reference mode the RF generator was left with DPD OFF during setup. Here it
            // is switched ON after triggering. The envelope generator is switched ON only for a
            // Predistorted source.
            if (App.EnvelopeTrackingModel.EnvelopeSource == EnvelopeSource.Predistorted)
            {
                envelopeSG.Send("RAD:PATest:DPD:STATe ON");
            }

            sg.Send("RAD:PATest:DPD:STATe ON");
        }

        // This clears the 40 dB attenuation that UpdateEnvelopeSignalGenerator applied. It is
        // cleared only after sync, trigger and DPD state are done.
        envelopeSG.IQModulationAttenuation = 0;

        // Restore the RF output state.
        sg.RFOutputEnabled = this.App.SignalGeneratorModel.RFOutputEnabled;

        // With ALC off, one power search runs after the RF output state is restored.
        if (!this.App.SignalGeneratorModel.AlcEnabled)
        {
            sg.DoPowerSearchOnce();
        }

        if (this.App.SignalGeneratorModel.DCCalibrationEnabled)
        {
            sg.ExecuteDCCalibration();
        }

        // Always true; failures surface as exceptions.
        return true;
    }

    /// <summary>
    /// Output is forced off and attenuation is set to 40 dB first, so nothing is driven while the
    /// settings change. The envelope RF output is left off on return.
    /// </summary>
    private void UpdateEnvelopeSignalGenerator(string waveformName, Complex[] playedWaveform, bool byPassDpd, EnvelopeSignalGenerator awg, SignalGenerator envelopeSG)
    {
        // Remove error
        envelopeSG.Send("*CLS");

        // fix 20170531M
        envelopeSG.IQModulationAttenuationMode = ModulationAttenuationMode.Manual;
        envelopeSG.IQModulationAttenuation = 40;
        envelopeSG.RFOutputEnabled = false;

        envelopeSG.ArbEnabled = false;
        envelopeSG.SendIfDifferent("[:SOURce]:IQ:DIGital:CONNectivity[:TYPE] PXB");
        envelopeSG.Send(":RADio:PATest OFF");

        // 3 of [:SOURce]:RADio:PATest REAL | NORM [:SOURce]:RADio:PATest:ET REALtime
        //               $RAD:PATest REAL, FW 3.65
        // Not necessary for ET (MIPI driver treat RAD:PATest as a optional SCPI) but necessary for DPD
        envelopeSG.RealtimeApplicationEnabled = true;

        // 4 of [:SOURce]:RADio:PATest:SAMPle:RATE. Add in 3.30.
        envelopeSG.SendNumber(
            "RADio:PATest:SAMPle:RATE",
            App.SignalGeneratorModel.SampleClock);

        // Download waveform
        var markerData = this.ActiveMarker.Duplicate().SetBits(2, 0, -1, 0).SetBit(2, 0, 1);
        // The envelope uses the adjusted marker built above, while the RF generator receives
        // ActiveMarker unchanged.
        this.TransferSmallWaveform64(
                    waveformName,
                    playedWaveform,
                    markerData,
                    envelopeSG);

        // 5 of [:SOURce]:RADio:PATest:PREPeak -1.0 - 0.0
        //               $RAD:PATest:PREPeak -1.0, FW 3.32
        if (App.WaveformModel.PaprCalculation == AutoManual.Auto)
        {
            // AUTO mode.
            envelopeSG.Send($"RADio:PATest:PREPeak -1.0");
        }

        // 6 of [:SOURce]:RADio:PATest:FILE. This becomes a required setting in FW 3.30, but it is not necessary for IQ Out or ET PA.
        //               $RAD:PATest:FILE, FW 3.30
        envelopeSG.Send(string.Format(":RADio:PATest:FILE '{0}'", waveformName));

        // 9 of [:SOURce]:IQ:TRIGger
        envelopeSG.Continuous = Continuous.Continuous;

        // 12 of [:SOURce]:RADio:PATest:DPD ON | OFF | 1 | 0.
        if (byPassDpd || !App.DigitalPredistortionModel.Enabled)
        {
            // Disable DPD.
            envelopeSG.Send("RAD:PATest:DPD:STATe OFF");
        }
        else
        {
            // Only a Predistorted envelope source gets the DPD LUT. Every other source runs with
            // DPD OFF on the envelope generator.
            if (App.EnvelopeTrackingModel.EnvelopeSource == EnvelopeSource.Predistorted)
            {
                if (App.DigitalPredistortionModel.Enabled)
                {
                    envelopeSG.Send("RAD:PATest:DPD:STATe ON");
                }
                else
                {
                    envelopeSG.Send("RAD:PATest:DPD:STATe OFF");
                }

                this.UpdateDpdLut(envelopeSG, App.DigitalPredistortionModel.GetSelectedLutModel());
            }
            else
            {
                envelopeSG.Send("RAD:PATest:DPD:STATe OFF");
            }
        }

        // The VCM SCPI is fixed at 0. The model's Vcm is applied as the AWG voltage offset further
        // down.
        envelopeSG.Send("RAD:PATest:ET:VCM 0");
        envelopeSG.SendNumber(
            "RAD:PATest:ET:VOFFset",
            App.EtpsModel.VccOffset);
        envelopeSG.SendNumber(
            "RAD:PATest:ET:PSGain",
            App.EtpsModel.EtpsGain);

        // fx 2.11 : Scaling
        envelopeSG.SendNumber(
            "RAD:PATest:ET:SCALing",
            App.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.Scaling);

        // [:SOURce]:RADio:PATest:ET ON | OFF | 1 | 0. Add in 3.29.
        // FW 3.85 rename
        envelopeSG.Send("RAD:PATest:ET:STATe ON");

        // Apply the VCM as the voltage offset.
        awg.VoltageOffset = App.EtpsModel.Vcm;
        var paprdB = this.App.WaveformModel.Papr;
        // PA input in dBm. With OverrideAbsoluteRF it is the override amplitude. Otherwise it is
        // generator amplitude minus input loss, e.g. 0 dBm − 1.5 dB = −1.5 dBm.
        var paInput = (this.App.EnvelopeTrackingModel.ConversionInputType == ConversionInputType.OverrideAbsoluteRF)
            ? this.App.EnvelopeTrackingModel.OverrideAbsoluteRFAmplitude
            : this.App.SignalGeneratorModel.Amplitude - this.App.PAModel.LossIn;
        this.SendScpis(envelopeSG, paprdB, paInput);

        // 9.  [:SOURce]:RADio:PATest:ET:CONVersion ABSolute | NORMalized . Add in 3.29.
        //               $RAD:PATest:ET:CONVersion ABSolute, FW 3.85
        if (App.EnvelopeTrackingModel.ConversionInputType == ConversionInputType.NormalizedToPaPlusLoss)
        {
            // Both branches upload the same shaping table and differ only in the conversion
            // keyword. GetETShapingTableText throws InvalidOperationException when the selected
            // index is out of range.
            envelopeSG.Send($"RAD:PATest:ET:CONVersion NORMalized");
            this.UpdateETShapingTable(envelopeSG, GetETShapingTableText());
        }
        else
        {
            envelopeSG.Send("RAD:PATest:ET:CONVersion ABSolute");
            this.UpdateETShapingTable(envelopeSG, this.GetETShapingTableText());
        }

        // 8 of [:SOURce]:RADio:PATest ON | OFF | 1 | 0.
        envelopeSG.Send(":RADio:PATest ON");

        // Disable the output, keeping the settings as before wavefile download.
        envelopeSG.RFOutputEnabled = false;


        // Check for errors.
        string errorMessage = envelopeSG.CheckErrorQueue();
        // Instrument errors are logged as warnings only; playback setup continues.
        if (errorMessage.Length > 0)
        {
            App.Log.Warning(errorMessage);
        }
    }

    /// <summary>
    /// The RF generator keeps ET OFF and leaves its RF output as set here. DownloadAndPlay restores
    /// the output state after triggering.
    /// </summary>
    private void UpdateRFSignalGenerator(string waveformName, Complex[] playedWaveform, bool byPassDpd, SignalGenerator sg)
    {
        // Remove error
        sg.Send("*CLS");

        sg.RFOutputEnabled = false;

        sg.ArbEnabled = false;
        sg.SendIfDifferent("[:SOURce]:IQ:DIGital:CONNectivity[:TYPE] PXB");
        sg.Send(":RADio:PATest OFF");

        // 3 of [:SOURce]:RADio:PATest REAL | NORM [:SOURce]:RADio:PATest:ET REALtime
        //               $RAD:PATest REAL, FW 3.65
        // Not necessary for ET (MIPI driver treat RAD:PATest as a optional SCPI) but necessary for DPD
        sg.RealtimeApplicationEnabled = true;

        sg.UpdateModelToInstrument(this.App.SignalGeneratorModel);

        // With ALC off, a power search runs and completes (*OPC?) before the waveform download.
        if (!this.App.SignalGeneratorModel.AlcEnabled)
        {
            sg.Send(":SOURce:POWer:ALC:SEARch 1");
            sg.Query("*OPC?");
        }

        // 4 of [:SOURce]:RADio:PATest:SAMPle:RATE. Add in 3.30.
        sg.SendNumber(
            "RADio:PATest:SAMPle:RATE",
            App.SignalGeneratorModel.SampleClock);

        // Download waveform
        this.TransferSmallWaveform64(
            waveformName,
            playedWaveform,
            this.ActiveMarker,
            sg);

        // 5 of [:SOURce]:RADio:PATest:PREPeak -1.0 - 0.0
        //               $RAD:PATest:PREPeak -1.0, FW 3.32
        if (App.WaveformModel.PaprCalculation == AutoManual.Auto)
        {
            // AUTO mode.
            sg.Send($"RADio:PATest:PREPeak -1.0");
        }

        // 6 of [:SOURce]:RADio:PATest:FILE. This becomes a required setting in FW 3.30, but it is not necessary for IQ Out or ET PA.
        //               $RAD:PATest:FILE, FW 3.30
        sg.Send(string.Format(":RADio:PATest:FILE '{0}'", waveformName));

        // 10 of [:SOURce]:IQ:CONTinuous
        sg.IQContinuous = Continuous.Continuous;

        // The RF generator always gets amplitude minus input loss, never the override amplitude
        // used for the envelope.
        SendScpis(
            sg,
            App.WaveformModel.Papr,
            App.SignalGeneratorModel.Amplitude - App.PAModel.LossIn);

        // 12 of [:SOURce]:RADio:PATest:DPD ON | OFF | 1 | 0.
        if (byPassDpd || !App.DigitalPredistortionModel.Enabled)
        {
            // Disable DPD.
            sg.Send("RAD:PATest:DPD:STATe OFF");
        }
        else
        {
            // With DPD enabled, the state is ON here only in Reference mode. Otherwise
            // DownloadAndPlay switches it ON after triggering. The LUT is uploaded in both cases.
            if (App.DigitalPredistortionModel.Reference)
            {
                sg.Send("RAD:PATest:DPD:STATe ON");
            }
            else
            {
                sg.Send("RAD:PATest:DPD:STATe OFF");
            }

            this.UpdateDpdLut(
                sg,
                this.App.DigitalPredistortionModel.GetSelectedLutModel());
        }

        sg.Send("RAD:PATest:ET:STATe OFF");
        sg.Send(":RADio:PATest ON");

        // Check for errors.
        string errorMessage = sg.CheckErrorQueue();
        if (errorMessage.Length > 0)
        {
            this.App.Log.Warning(errorMessage);
        }
    }

    /// <summary>
    /// Turns on the DPD by writing the specified LUT.
    /// </summary>
    /// <param name="connection">The connection to the measurement system.</param>
    /// <param name="lut">The IQ LUT.</param>
    public override void TurnOnDpd(Connection connection, IQLookUpTableModel? lut)
    {
        // The envelope generator uses the model's selected LUT, while the RF generator uses the
        // lut argument. Unlike the base method, no SendScpis call precedes the RF LUT.
        var sg = connection.SG;
        var awg = connection.Awg;
        if (this.App.EnvelopeTrackingModel.EnvelopeSource == EnvelopeSource.Predistorted)
        {
            awg.Send("RAD:PATest:DPD:STATe ON");
            this.UpdateDpdLut(awg, this.App.DigitalPredistortionModel.GetSelectedLutModel());
        }
        else
        {
            awg.Send("RAD:PATest:DPD:STATe OFF");
        }

        this.SetDpdState(sg, true, lut);
    }

    /// <summary>
    /// Applies the current config without downloading the waveform.
    /// </summary>
    public void Apply()
    {
        this.Apply(this.App.DigitalPredistortionModel.GetSelectedLutModel());
    }

    /// <summary>
    /// Applies the current config without downloading the waveform.
    /// </summary>
    /// <param name="lut">The IQ LUT.</param>
    public override void Apply(IQLookUpTableModel? lut)
    {
        // If either address is empty, the method returns without error and sends nothing.
        bool emptyGuard = string.IsNullOrEmpty(this.App.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.Address) || string.IsNullOrEmpty(this.App.SignalGeneratorModel.Address);
        if (emptyGuard)
        {
            return;
        }

        // Fresh sessions are opened on every call and closed in finally, including on the early
        // return below.
        var sg = new SignalGenerator(this.App.SignalGeneratorModel.CurrentResource);
        var envelopeSg = new SignalGenerator(this.App.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.CurrentResource);
        try
        {
            sg.HardwareResource.UpdateConnection(sg);
            // Only an MXG-B with the PATest application is configured; otherwise nothing is sent.
            bool valid = ModelNumberInfo.IsMxgB(sg.HardwareResource.ModelNumber)
            && sg.IsAppAvailable("PATest");
            if (!valid)
            {
                return;
            }

            var paprdB = this.App.WaveformModel.Papr;

            var paInput = (this.App.EnvelopeTrackingModel.ConversionInputType == ConversionInputType.OverrideAbsoluteRF)
            ? this.App.EnvelopeTrackingModel.OverrideAbsoluteRFAmplitude
            : this.App.SignalGeneratorModel.Amplitude - this.App.PAModel.LossIn;
            if (this.App.DigitalPredistortionModel.Enabled)
            {
                if (this.App.EnvelopeTrackingModel.EnvelopeSource == EnvelopeSource.Predistorted)
                {
                    // Attenuation is held at 40 dB while the LUT loads and DPD turns on, then
                    // cleared to 0.
                    envelopeSg.IQModulationAttenuation = 40d;
                    this.SendScpis(envelopeSg, paprdB, paInput);
                    this.UpdateDpdLut(envelopeSg, lut);
                    envelopeSg.SendIfDifferent(":RADio:PATest:DPD:STATe 1");
                    envelopeSg.IQModulationAttenuation = 0d;
                }
                else
                {
                    envelopeSg.SendIfDifferent(":RADio:PATest:DPD:STATe 0");
                }

                this.SendScpis(sg, paprdB, paInput);
                this.UpdateDpdLut(sg, lut);
                sg.SendIfDifferent(":RADio:PATest:DPD:STATe 1");
            }
            else
            {
                // With DPD disabled, both generators are set to state 0 and no LUT is sent.
                envelopeSg.SendIfDifferent(":RADio:PATest:DPD:STATe 0");
                sg.SendIfDifferent(":RADio:PATest:DPD:STATe 0");
            }

            if (App.EnvelopeTrackingModel.ConversionInputType == ConversionInputType.NormalizedToPaPlusLoss)
            {
                envelopeSg.SendIfDifferent("RAD:PATest:ET:CONVersion NORMalized");
                this.UpdateETShapingTable(envelopeSg, this.GetETShapingTableText());
            }
            else
            {
                this.SendScpis(envelopeSg, paprdB, paInput);
                envelopeSg.SendIfDifferent("RAD:PATest:ET:CONVersion ABSolute");
                this.UpdateETShapingTable(envelopeSg, this.GetETShapingTableText());
            }
        }
        finally
        {
            sg.Close();
            envelopeSg.Close();
        }
    }
}
