/*
 * Base engine for a PA test. Initialize validates the waveform source and creates the waveform
 * generator and IQ capture. Run then either does a power sweep or drives a DPD object with that
 * generator and capture. Because Run's DPD path uses the WaveformGenerator and WaveformCapture
 * properties, Initialize must be called first. The power-sweep path builds its own capture and
 * generator instead. The factory methods are virtual so derived engines can substitute their own
 * DPD, sweep or generator.
 */
using SignalStudio.Hardware;
using SignalStudio.PATest.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace SignalStudio.PATest.Engine
{
  public class PATestEngine : EngineBase
  {
    private PATestApplication m_Application;

    public PATestApplication App
    {
      get
      {
        return this.m_Application;
      }
    }

    public WaveformGenerator WaveformGenerator { get; private set; }

    public WaveformCapture WaveformCapture { get; private set; }

    public PATestEngine(PATestApplication app)
    {
      this.m_Application = app;
    }

    public override void Initialize()
    {
      // With WaveformType.None, all file checks are skipped and only the generator and capture are
      // created.
      if (this.m_Application.WaveformModel.WaveformType != WaveformType.None)
      {
        // True only when the waveform is a file stored on the RF signal generator and the current
        // playback model is named "RFSignalGenerator". In that case the file is looked up in the
        // instrument's catalog instead of on disk.
        bool flag = this.m_Application.WaveformModel.WaveformType == WaveformType.File && this.m_Application.WaveformModel.WaveformLocation == WaveformLocation.RFSignalGenerator && (this.m_Application.PlaybackManager.CurrentModel as HardwareModel).Name == "RFSignalGenerator";
        if (flag)
        {
          if (string.IsNullOrWhiteSpace(this.m_Application.WaveformModel.InstrumentFileName))
            throw new InvalidOperationException("The waveform name is empty. Please select a waveform file from SG.");
        }
        else if (this.m_Application.WaveformModel.WaveformType != WaveformType.FileGroup && string.IsNullOrEmpty(this.m_Application.WaveformModel.FileName))
          throw new InvalidOperationException("The waveform file name is empty. Please select a waveform file.");
        if (flag)
        {
          IDictionary<string, long> catalog;
          // The instrument connection is disposed right after its "WFM1" catalog is read, before
          // the lookup.
          using (SignalGenerator signalGenerator = new SignalGenerator(this.m_Application.SignalGeneratorModel.Address))
            catalog = signalGenerator.GetCatalog("WFM1");
          // Only the first name from SplitByComma is checked, compared after upper-casing.
          string upper = this.m_Application.WaveformModel.InstrumentFileName.SplitByComma()[0].ToUpper();
          if (!catalog.ContainsKey(upper))
            throw new InvalidOperationException("The waveform file is not found on the SG.");
        }
        else if (this.m_Application.WaveformModel.WaveformType != WaveformType.FileGroup)
        {
          // FileName may list several paths separated by ',' or ';', and only the first must
          // exist. For example, "a.wfm;b.wfm" checks only "a.wfm".
          string[] strArray = this.m_Application.WaveformModel.FileName.Return("").Split(new char[2]
          {
            ',',
            ';'
          });
          if (!File.Exists(strArray[0]))
            throw new FileNotFoundException("The waveform file is not found. Please select a waveform file.");
        }
      }
      // Generator and capture are created after validation, so a bad waveform setup throws before
      // any hardware objects exist.
      this.WaveformGenerator = this.CreateWaveformGenerator(this.m_Application);
      this.WaveformCapture = this.m_Application.CaptureManager.CurrentModel.CreateIQCapture();
    }

    public override void Run(Connection connection = null)
    {
      if (this.m_Application.PAModel.PowerSweepState)
      {
        this.RunPowerSweep(connection);
      }
      else
      {
        // The four branches cover every combination of envelope tracking and DPD being on or off,
        // so exactly one start message is logged.
        if (this.m_Application.EnvelopeTrackingModel.Enabled && !this.m_Application.DigitalPredistortionModel.Enabled)
          this.m_Application.Log.WriteLine(TraceLevel.Verbose, "Start envelope tracking.");
        else if (!this.m_Application.EnvelopeTrackingModel.Enabled && this.m_Application.DigitalPredistortionModel.Enabled)
          this.m_Application.Log.WriteLine(TraceLevel.Verbose, "Start digital predistortion.");
        else if (this.m_Application.EnvelopeTrackingModel.Enabled && this.m_Application.DigitalPredistortionModel.Enabled)
          this.m_Application.Log.WriteLine(TraceLevel.Verbose, "Start envelope tracking and digital predistortion.");
        else if (!this.m_Application.EnvelopeTrackingModel.Enabled && !this.m_Application.DigitalPredistortionModel.Enabled)
          this.m_Application.Log.WriteLine(TraceLevel.Verbose, "Start playing the waveform.");
        DPD dpd = this.CreateDpd();
        dpd.Run(connection);
      }
    }

    protected virtual DPD CreateDpd()
    {
      return new DPD(this.m_Application, this.WaveformGenerator, this.WaveformCapture);
    }

    /// <summary>
    /// Creates a new capture and a new generator instead of reusing those from Initialize. The new
    /// generator also replaces the one in Storage.
    /// </summary>
    protected virtual void RunPowerSweep(Connection connection = null)
    {
      WaveformCapture capture = this.m_Application.CaptureManager.CurrentModel.CreateIQCapture();
      new PowerSweep(this.m_Application, capture, this.CreateWaveformGenerator(this.m_Application)).Run(connection);
    }

    /// <summary>
    /// Chooses ETWaveformGenerator when envelope tracking is enabled. Each call stores the new
    /// generator in the application's Storage under "Waveform Generator", overwriting the earlier
    /// one.
    /// </summary>
    protected virtual WaveformGenerator CreateWaveformGenerator(PATestApplication app)
    {
      WaveformGenerator waveformGenerator;
      if (app.EnvelopeTrackingModel.Enabled)
        waveformGenerator = (WaveformGenerator) new ETWaveformGenerator(app);
      else
        waveformGenerator = new WaveformGenerator(app);
      app.Get<Storage>()["Waveform Generator"] = (object) waveformGenerator;
      return waveformGenerator;
    }
  }
}
