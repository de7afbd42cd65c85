/*
 * Engine for ARB mode that checks the instrument trigger wiring for envelope tracking before
 * running the shared engine setup. The check runs before base.Initialize, so a bad combination
 * throws before any waveform generator or capture is created. When envelope tracking is disabled,
 * the check returns at once and nothing is validated. The rules branch on which generator is
 * trigger master and on the RF generator's model family. Some mismatches throw
 * InvalidSettingException, while others only log a warning because they lead to timeouts rather
 * than hard failures.
 */
using SignalStudio.PATest.Models;
using System.Diagnostics;

namespace SignalStudio.PATest.Engine
{
  public class ArbEngine : PATestEngine
  {
    public ArbEngine(PATestApplication app)
      : base(app)
    {
    }

    public override void Initialize()
    {
      this.CheckInstrumentInterConnectionSettings();
      base.Initialize();
    }

    private void CheckInstrumentInterConnectionSettings()
    {
      if (!this.App.EnvelopeTrackingModel.Enabled)
        return;
      // Rejects generators in the ESG/PSG family that are not ESG, whatever trigger master is
      // chosen.
      if (ModelNumberInfo.IsEsgPsg(this.App.SignalGeneratorModel.ModelNumber) && !ModelNumberInfo.IsEsg(this.App.SignalGeneratorModel.ModelNumber))
        throw new InvalidSettingException(string.Format("Current RF Signal Generator is {0}. Envelope tracking is not supported.", (object) this.App.SignalGeneratorModel.ModelNumber));
      // With the RF generator as master, the envelope generator must wait on an External trigger.
      // The RF generator itself should be on Bus, or the run will time out.
      if (this.App.EnvelopeTrackingModel.TriggerMaster == TriggerMaster.SignalGenerator)
      {
        if (ModelNumberInfo.IsMxgB(this.App.SignalGeneratorModel.ModelNumber))
        {
          string message = string.Format("Current RF Signal Generator is {0}. Trigger Master must be set to Envelope Signal Generator.", (object) this.App.SignalGeneratorModel.ModelNumber);
          // With a debugger attached, this mismatch is only logged, so development can go on.
          // Otherwise it stops initialization.
          if (Debugger.IsAttached)
            this.App.Log.Warning(message);
          else
            throw new InvalidSettingException(message);
        }
        if (ModelNumberInfo.IsEsg(this.App.SignalGeneratorModel.ModelNumber))
          this.App.Log.WriteLine(TraceLevel.Warning, string.Format("Current RF Signal Generator is {0}. Some feature in envelope tracking is limited due to its hardware performance.", (object) this.App.SignalGeneratorModel.ModelNumber));
        if (this.App.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.TriggerSource != AwgTriggerSource.External)
          throw new InvalidSettingException("Envelope Signal Generator's trigger source must be set to \"External\" to make sure current action available.");
        if (this.App.SignalGeneratorModel.TriggerSource != TriggerSource.Bus)
          this.App.Log.WriteLine(TraceLevel.Warning, "RF Signal Generator's trigger source is not \"Bus\". Application will time out if no trigger to RF Signal Generator in a few seconds.");
      }
      // Both trigger-master blocks can run in one call only if TriggerMaster has both values,
      // which cannot happen, so in practice only one branch applies.
      if (this.App.EnvelopeTrackingModel.TriggerMaster != TriggerMaster.EnvelopeSignalGenerator)
        return;
      // This model family gets a warning here instead of an exception, unlike the ESG check that
      // follows.
      if (ModelNumberInfo.IsMxgA(this.App.SignalGeneratorModel.ModelNumber))
        this.App.Log.Warning("Current RF Signal Generator is N5182A. Trigger Master must be set to RF Signal Generator.");
      if (ModelNumberInfo.IsEsg(this.App.SignalGeneratorModel.ModelNumber))
        throw new InvalidSettingException(string.Format("Current RF Signal Generator is {0}. Trigger Master must be set to RF Signal Generator.", (object) this.App.SignalGeneratorModel.ModelNumber));
      // With the envelope generator as master, the roles are swapped: the RF generator must be
      // External and the envelope generator should be Bus.
      if (this.App.SignalGeneratorModel.TriggerSource != TriggerSource.External)
        throw new InvalidSettingException("RF Signal Generator's trigger source must be set to \"External\" to make sure current action available.");
      if (this.App.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.TriggerSource == AwgTriggerSource.Bus)
        return;
      this.App.Log.WriteLine(TraceLevel.Warning, "Envelope Signal Generator's trigger source is not \"Bus\". Application will time out if no trigger to Envelope Signal Generator in a few seconds.");
    }
  }
}
