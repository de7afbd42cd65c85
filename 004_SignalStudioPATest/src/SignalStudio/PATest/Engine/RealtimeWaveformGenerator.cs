using System;
using System.Linq;
using SignalStudio.PATest.Models;

namespace SignalStudio.PATest.Engine;

/// <summary>
/// Represents the waveform generation processor for the real-time waveform.
/// </summary>
public class RealtimeWaveformGenerator : WaveformGenerator
{
    /// <summary>
    /// Initializes a new instance of the <see cref="RealtimeWaveformGenerator"/> class.
    /// </summary>
    /// <param name="app">The PA test application model.</param>
    public RealtimeWaveformGenerator(PATestApplication app)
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
	/// Downloads the waveform to the instrument and plays it.
	/// </summary>
	/// <param name="connection">A test measurement connection.</param>
	/// <param name="waveformName">The waveform file name.</param>
	/// <param name="playedWaveform">
	/// An array containing the waveform played,
	/// which can be different from the input signal.
	/// </param>
	/// <returns><c>true</c> if succeeded otherwise <c>false</c>.</returns>
	public override bool WaveformDownload(Connection connection, string waveformName, Complex[] playedWaveform)
	{
		// Plain waveform download always bypasses DPD.
		return DownloadAndPlay(connection, waveformName, playedWaveform, true);
	}

    /// <summary>
    /// Turns on the DPD by writing the specified LUT.
    /// </summary>
    /// <param name="connection">The connection to the measurement system.</param>
    /// <param name="lut">The IQ LUT.</param>
    public virtual void TurnOnDpd(Connection connection, IQLookUpTableModel? lut)
    {
        // PAPR and PA input are sent before the LUT is loaded and DPD is switched on.
        var sg = connection.SG;
        SendScpis(sg, App.WaveformModel.Papr, App.SignalGeneratorModel.Amplitude - App.PAModel.LossIn);
        SetDpdState(sg, true, lut);
    }

    /// <summary>
    /// Applies the current config without downloading the waveform.
    /// </summary>
    /// <param name="lut">The IQ LUT.</param>
    public virtual void Apply(IQLookUpTableModel? lut)
    {
        // The using declaration closes the session even on the early return.
        using var sg = new SignalGenerator(App.SignalGeneratorModel.CurrentResource);
        sg.HardwareResource.UpdateConnection(sg);
        bool valid = ModelNumberInfo.IsMxgB(sg.HardwareResource.ModelNumber)
            && sg.IsAppAvailable("PATest");
        if (!valid)
        {
            return;
        }

        var paprdB = App.WaveformModel.Papr;
        SendScpis(sg, paprdB, App.SignalGeneratorModel.Amplitude - App.PAModel.LossIn);
        SetDpdState(sg, App.DigitalPredistortionModel.Enabled, lut);
    }

    /// <summary>
    /// Transfers LUT tables and configs.  This method applies directly to the current
    /// setup but does not change DPD states.
    /// </summary>
    /// <param name="sg">The MXG.</param>
    /// <param name="state">DPD on or off.</param>
    /// <param name="lut">The IQ LUT.</param>
    public virtual void SetDpdState(SignalGenerator sg, bool state, IQLookUpTableModel? lut)
    {
        // The lut argument is used only when turning on. When off, a reset empty table is uploaded
        // instead, so no earlier LUT remains active.
        if (state)
        {
            UpdateDpdLut(sg, lut);
            // Waits on *OPC? with the timeout argument 20000, so both LUT blocks are processed
            // before DPD is enabled.
            sg.Query("*OPC?", 20000);
            sg.Send(":RADio:PATest:DPD:STATe 1");
        }
        else
        {
            // Clear DPD LUT.
            var emptyLut = new IQLookUpTableModel();
            emptyLut.Reset();
            UpdateDpdLut(sg, emptyLut);
            sg.Send(":RADio:PATest:DPD:STATe 0");
        }
    }

    /// <summary>
    /// Updates the DPD LUT.
    /// </summary>
    /// <param name="sg">The MXG signal generator.</param>
    /// <param name="lut">The IQ LUT.</param>
    public void UpdateDpdLut(Instrument sg, IQLookUpTableModel? lut)
    {
        // A null lut sends nothing, and the instrument keeps whatever tables it already has.
        if (lut != null)
        {
            // String Query.
            var borderQ = sg.Query($":RADio:PATest:FORMat:BORDer?");
            // Buffer.BlockCopy writes floats in host byte order. When the instrument reports NORM,
            // the buffer goes through Function.SwapBytes.
            bool norm = borderQ == "NORM";

            // Form (float, float) list.
            var amamList = new float[lut.AmAm.Count * 2];
            // Points are interleaved as in0,out0,in1,out1. For example, 3 points become 6 floats
            // and 24 bytes.
            for (int i = 0; i < lut.AmAm.Count; i++)
            {
                amamList[i * 2] = lut.AmAm[i].AMIn.ToSingle();
                amamList[i * 2 + 1] = lut.AmAm[i].AMOut.ToSingle();
            }

            // Convert float list to byte array.
            var buffer = new byte[amamList.Length * 4];
            System.Buffer.BlockCopy(amamList, 0, buffer, 0, buffer.Length);
            if (norm)
            {
                Function.SwapBytes(buffer);
            }

            // Send data to instrument.
            sg.SendBlock($":RADio:PATest:DPD:AMAM", buffer, 0x14000);

            // Form (float, float) list.
            var ampmList = new float[lut.AmPm.Count * 2];
            for (int i = 0; i < lut.AmPm.Count; i++)
            {
                ampmList[i * 2] = lut.AmPm[i].AMIn.ToSingle();
                ampmList[i * 2 + 1] = lut.AmPm[i].PMOut.ToSingle();
            }

            // Convert float list to byte array.
            buffer = new byte[ampmList.Length * 4];
            System.Buffer.BlockCopy(ampmList, 0, buffer, 0, buffer.Length);
            if (norm)
            {
                Function.SwapBytes(buffer);
            }

            // Send data to instrument.
            sg.SendBlock($":RADio:PATest:DPD:AMPM", buffer, 0x14000);
        }
    }

    /// <summary>
    /// Updates the ET shaping_table.
    /// </summary>
    /// <param name="sg">The MXG signal generator.</param>
    /// <param name="shapingTable">The shaping table.</param>
    public void UpdateETShapingTable(SignalGenerator sg, string shapingTable)
    {
        // A null or empty table sends nothing.
        if (!string.IsNullOrEmpty(shapingTable))
        {
            // Form (float, float) list.
            var shapingList = StaticMethods.StringToFloats(shapingTable);

            // Convert float list to byte array.
            var buffer = new byte[shapingList.Length * 4];
            System.Buffer.BlockCopy(shapingList, 0, buffer, 0, buffer.Length);
            // The byte order is queried on every call rather than cached.
            string borderQ = sg.Query($":RADio:PATest:FORMat:BORDer?");
            bool isNormalized = borderQ == "NORM";
            if (isNormalized)
            {
                Function.SwapBytes(buffer);
            }

            // Send data to instrument.
            sg.SendBlock($":RADio:PATest:ET:DATA", buffer, 0x14000);
        }
    }

    /// <summary>
    /// Returns the shaping text for the current ET shaping table.
    /// </summary>
    /// <returns>An instance of <see cref="string"/>.</returns>
    public string GetETShapingTableText()
    {
        var shaping = GetSelectedETShapingTable();
        return shaping.Text;
    }

    /// <summary>
    /// Returns the ET shaping table considering the RV relation.
    /// </summary>
    /// <param name="papr">The PAPR value.</param>
    /// <returns>An instance of <see cref="string"/>.</returns>
    public string GetAbsoluteETShapingTableText(double papr)
    {
        // Sorts by RF, interpolates ET at rv, and keeps the points with RF ≤ rv plus the
        // interpolated point, with RF divided by rv. Example: RF 0.5/1/2, ET 1/2/3, rv 1.5 gives
        // (0.33,1);(0.67,2);(1,2.5). A point with RF equal to rv appears twice. An rv of 0 yields
        // infinite or NaN RF values.
        var rv = ET.GetAbsolutePeakVoltage(App, papr);
        var shaping = GetSelectedETShapingTable();
        VoltageMapping[] sortedETTable = shaping.Items.OrderBy(x => x.RF).ToArray();
        double[] x = sortedETTable.Select(x => x.RF).ToArray();
        double[] y = sortedETTable.Select(x => x.ET).ToArray();
        double interValue = Function.LinearInterpolate(x, y, rv);
        var rvLocation = new VoltageMapping[]{ new(rv, interValue) };
        VoltageMapping[] absoluteETTable = sortedETTable.Where(x => x.RF <= rv).Concat(rvLocation).Select(x => new VoltageMapping(x.RF / rv, x.ET)).ToArray();
        var text = absoluteETTable.Join(";");
        return text;
    }

    private ShapingModel GetSelectedETShapingTable()
    {
        int index = App.EnvelopeTrackingModel.SelectedShapingIndex;
        // An out-of-range index surfaces as InvalidOperationException.
        if (index < 0 || index >= App.EnvelopeTrackingModel.Shapings.Count)
        {
            throw new InvalidOperationException("The shaping table is not found.");
        }

        var shaping = App.EnvelopeTrackingModel.Shapings[index];
        return shaping;
    }

    /// <summary>
    /// Downloads and plays the waveform.
    /// </summary>
    /// <param name="connection">A test measurement connection.</param>
    /// <param name="waveformName">The waveform file name.</param>
    /// <param name="playedWaveform">The played waveform data.</param>
    /// <param name="byPassDpd">If <c>true</c> always turns off DPD otherwise follows the DPD settings.</param>
    /// <returns>A value that indicates whether the process was successful.</returns>
    public virtual bool DownloadAndPlay(Connection connection, string waveformName, Complex[] playedWaveform, bool byPassDpd)
    {
        m_PlayedWaveform = playedWaveform;
        AlignPower(playedWaveform);
        // fix 20170613M: if automatically calculated.
        if (App.WaveformModel.PaprCalculation == AutoManual.Auto)
        {
            // This must precede SendScpis, which reads the model's Papr.
            App.WaveformModel.Papr = m_PlayedWaveformPAPR;
        }

        ClipPaMaxInputPowr();

        SignalGenerator sg = connection.SG;

        // *CLS clears the error queue, so CheckErrorQueue at the end reports only errors from this
        // sequence.
        sg.Send("*CLS");

        sg.RealtimeApplicationEnabled = true;

        // Copy the model's values to the instrument.
        sg.UpdateModelToInstrument(App.SignalGeneratorModel);
        if (!App.SignalGeneratorModel.AlcEnabled)
        {
            sg.Send(":SOURce:POWer:ALC:SEARch 1");
            sg.Query("*OPC?");
        }

        // ARB and PATest are stopped before the file and settings change. PATest is switched back
        // ON only after DPD is set.
        sg.ArbEnabled = false;

        // Set the digital IQ connectivity to PXB.
        sg.SendIfDifferent("[:SOURce]:IQ:DIGital:CONNectivity[:TYPE] PXB");

        sg.Send(":RADio:PATest OFF");

        sg.SendNumber("RADio:PATest:SAMPle:RATE", App.SignalGeneratorModel.SampleClock);

        // FW 3.85
        sg.Send("RADio:PATest:ET:STATe 0");

        TransferSmallWaveform64(waveformName, playedWaveform, this.ActiveMarker, sg);

        if (App.WaveformModel.PaprCalculation == AutoManual.Auto)
        {
            // AUTO mode.
            sg.Send($"RADio:PATest:PREPeak -1.0");
        }

        sg.Send(string.Format(":RADio:PATest:FILE '{0}'", waveformName));

        IQLookUpTableModel? lut = App.DigitalPredistortionModel.GetSelectedLutModel();
        SendScpis(sg, App.WaveformModel.Papr, App.SignalGeneratorModel.Amplitude - App.PAModel.LossIn);
        // On bypass, SetDpdState(false) uploads an empty table and the selected lut is ignored.
        if (byPassDpd || !App.DigitalPredistortionModel.Enabled)
        {
            SetDpdState(sg, false, lut);
        }
        else
        {
            SetDpdState(sg, true, lut);
        }

        sg.Send(":RADio:PATest ON");

        // Restore the output state from the settings.
        sg.RFOutputEnabled = App.SignalGeneratorModel.RFOutputEnabled;
        // With ALC off, a second power search runs after the output state is restored.
        if (!App.SignalGeneratorModel.AlcEnabled)
        {
            sg.DoPowerSearchOnce();
        }

        if (App.SignalGeneratorModel.DCCalibrationEnabled)
        {
            sg.ExecuteDCCalibration();
        }

        // Check for errors.
        string errorMessage = sg.CheckErrorQueue();
        if (errorMessage.Length > 0)
        {
            App.Log.Warning(errorMessage);
        }

        // Always true; errors are only logged.
        return true;
    }

    /// <summary>
    /// Sends the SCPIs.
    /// </summary>
    /// <param name="sg">The MXG signal generator.</param>
    /// <param name="paprDB">The PAPR in dB.</param>
    /// <param name="paInput">The PA input power in dBm.</param>
    protected void SendScpis(SignalGenerator sg, double paprDB, double paInput)
    {
        // Remarks:
        //
        //(1) Absolute/Normalized:
        //This parameter specifies the method of converting between the input envelope to the out amplifier. This is effective
        //only for the DPD and ET. When Absolute is specified as the method of converting, the absolute power level of the
        //envelope is used to calculate the voltage applied to the PA or ETPS using the AM-AM or ET table, where 0 dBFS of the
        //waveform is input as 0 dBm. When Normalized is specified as the method of converting, the level of the 0 dB point of
        //the envelope in the waveform is regarded as the average power level at the PA output, and the voltage applied to the
        //PA or ETPS is calculated from the amplitude at each point of the envelope relative to it using the AM-AM or ET table.
        this.SendAbsoluteNormalized(sg);

        //(2) LUT apply mode:
        //This is a setting of applying a LUT. This parameter is to set that AM-AM and AM-PM conversions are done in what
        //order or whether one of AM-AM or AM-PM conversions is to be done.
        this.SendLutApplyMode(sg);

        //PAPR
        sg.SendNumberIfDifferent("RAD:PATest:PAPR", paprDB, 1e-9);

        // PA input level
        sg.SendNumberIfDifferent("RAD:PATest:PAIN", paInput, 1e-9);
    }

    /// <summary>
    /// Sends the converting method.
    /// </summary>
    /// <param name="sg">The MXG signal generator.</param>
    /// <remarks>
    /// This parameter specifies the method of converting between the input envelope to the out amplifier.
    /// This is effective only for the DPD and ET. When Absolute is specified as the method of converting,
    /// the absolute power level of the envelope is used to calculate the voltage applied to the PA or ETPS
    /// using the AM-AM or ET table, where 0 dBFS of the waveform is input as 0 dBm. When Normalized is
    /// specified as the method of converting, the level of the 0 dB point of the envelope in the waveform
    /// is regarded as the average power level at the PA output, and the voltage applied to the PA or
    /// ETPS is calculated from the amplitude at each point of the envelope relative to it using the AM-AM or ET table.
    /// </remarks>
    protected void SendAbsoluteNormalized(SignalGenerator sg)
    {
        // Any LutType other than Absolute sends NORMalized.
        if (App.DigitalPredistortionModel.LutType == LutTypeEnum.Absolute)
        {
            sg.SendIfDifferent(":RADio:PATest:DPD:CONV ABSolute");
        }
        else
        {
            sg.SendIfDifferent(":RADio:PATest:DPD:CONV NORMalized");
        }
    }

    /// <summary>
    /// Sends the LUT apply mode.
    /// </summary>
    /// <param name="sg">The MXG signal generator.</param>
    protected void SendLutApplyMode(SignalGenerator sg)
    {
        // An unlisted mode sends nothing, so the instrument keeps its previous mode.
        if (App.DigitalPredistortionModel.LutApplyMode == LutApplyModeEnum.AmamThenAmpm)
        {
            sg.SendIfDifferent(":RADio:PATest:DPD:LUT:MODe AMFirst");
        }
        else if (App.DigitalPredistortionModel.LutApplyMode == LutApplyModeEnum.AmpmThenAmam)
        {
            sg.SendIfDifferent(":RADio:PATest:DPD:LUT:MODe PMFirst");
        }
        else if (App.DigitalPredistortionModel.LutApplyMode == LutApplyModeEnum.AmamOnly)
        {
            sg.SendIfDifferent(":RADio:PATest:DPD:LUT:MODe AMOnly");
        }
        else if (App.DigitalPredistortionModel.LutApplyMode == LutApplyModeEnum.AmpmOnly)
        {
            sg.SendIfDifferent(":RADio:PATest:DPD:LUT:MODe PMOnly");
        }
    }

    /// <summary>
    /// Transfers a small waveform through <see cref="SmallWaveform64"/> instance.
    /// </summary>
    protected double TransferSmallWaveform64(
        string waveformName,
        Complex[] activeWaveform,
        byte[] marker,
        SignalGenerator sg)
    {
        Waveform playbackWaveform;
        SmallWaveform64 preparedWaveform = new SmallWaveform64(activeWaveform);
        preparedWaveform.WaveformName = waveformName;
        playbackWaveform = preparedWaveform;
        // Markers are written starting at offset 0.
        playbackWaveform.WriteMarkers(0, marker);

        var download = new WaveformPlayer(App, sg, playbackWaveform) { SelectedAfterDownload = false };
        download.Run();
        // Always returns 1.
        return 1;
    }
}
