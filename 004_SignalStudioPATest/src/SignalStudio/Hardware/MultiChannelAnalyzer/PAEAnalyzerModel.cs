/*
 * Abstract base for power-added-efficiency analyzer models owned by a PAEAnalyzerManager.
 * Selecting one model clears the others. It keeps a name-keyed results dictionary and two events
 * that derived classes raise through OnChanged and OnRuningStatusChanged. Derived classes supply
 * sample rates, the RF frequency, the instrument, and the Setup and run steps, both of which take
 * the same measurement list. Subscribing to and unsubscribing from the events use lock-free
 * compare-and-swap loops.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;

namespace SignalStudio.Hardware.MultiChannelAnalyzer
{
  public abstract class PAEAnalyzerModel : HardwareModel
  {
    /// <summary>
    /// Starts as an empty dictionary; the setter swaps in a new instance rather than copying
    /// entries.
    /// </summary>
    private Dictionary<string, double[]> results = new Dictionary<string, double[]>();
    private PropertyChangedEventHandler propertyChanged;
    private PropertyChangedEventHandler runingstatusChanged;

    public Log log { get; set; }

    public Dictionary<string, double[]> Results
    {
      get
      {
        return this.results;
      }
      set
      {
        this.results = value;
      }
    }

    public double LossIn { get; set; }

    public double LossOut { get; set; }

    public double Amplitude { get; set; }

    /// <summary>
    /// Keeps at most one selected model per manager. It acts only when the model has a
    /// PAEAnalyzerManager ancestor, the changed setting is this model's SelectedSetting, and the
    /// model is now selected. For example, selecting B while A is selected sets A.Selected to
    /// false, and B stays selected.
    /// </summary>
    public override void Couple(Setting currentSetting)
    {
      PAEAnalyzerManager paeAnalyzerManager = this.Ancestor<PAEAnalyzerManager>();
      if (paeAnalyzerManager == null || currentSetting != this.SelectedSetting || !this.Selected)
        return;
      // Setting Selected on a sibling may trigger that sibling's own Couple, but the sibling
      // returns early because it is no longer selected.
      foreach (PAEAnalyzerModel paeAnalyzerModel in paeAnalyzerManager.Items)
      {
        if (paeAnalyzerModel != this)
          paeAnalyzerModel.Selected = false;
      }
    }

    /// <summary>
    /// Builds a new combined delegate and publishes it with Interlocked.CompareExchange. If another
    /// thread changed the field between the read and the swap, the returned value differs from the
    /// snapshot and the loop retries with the fresh value, so no concurrent subscription is lost.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged
    {
      add
      {
        PropertyChangedEventHandler propertyChangedEventHandler1 = this.propertyChanged;
        PropertyChangedEventHandler propertyChangedEventHandler2;
        do
        {
          propertyChangedEventHandler2 = propertyChangedEventHandler1;
          PropertyChangedEventHandler changedEventHandler = (PropertyChangedEventHandler) System.Delegate.Combine((System.Delegate) propertyChangedEventHandler2, (System.Delegate) value);
          propertyChangedEventHandler1 = Interlocked.CompareExchange<PropertyChangedEventHandler>(ref this.propertyChanged, changedEventHandler, propertyChangedEventHandler2);
        }
        while (propertyChangedEventHandler1 != propertyChangedEventHandler2);
      }
      remove
      {
        PropertyChangedEventHandler propertyChangedEventHandler1 = this.propertyChanged;
        PropertyChangedEventHandler propertyChangedEventHandler2;
        do
        {
          propertyChangedEventHandler2 = propertyChangedEventHandler1;
          PropertyChangedEventHandler changedEventHandler = (PropertyChangedEventHandler) System.Delegate.Remove((System.Delegate) propertyChangedEventHandler2, (System.Delegate) value);
          propertyChangedEventHandler1 = Interlocked.CompareExchange<PropertyChangedEventHandler>(ref this.propertyChanged, changedEventHandler, propertyChangedEventHandler2);
        }
        while (propertyChangedEventHandler1 != propertyChangedEventHandler2);
      }
    }

    /// <summary>
    /// Uses the same compare-and-swap retry pattern as PropertyChanged, applied to the
    /// running-status handler field.
    /// </summary>
    public event PropertyChangedEventHandler RuningStatusChanged
    {
      add
      {
        PropertyChangedEventHandler propertyChangedEventHandler1 = this.runingstatusChanged;
        PropertyChangedEventHandler runingstatusChanged;
        do
        {
          runingstatusChanged = propertyChangedEventHandler1;
          PropertyChangedEventHandler changedEventHandler = (PropertyChangedEventHandler) System.Delegate.Combine((System.Delegate) runingstatusChanged, (System.Delegate) value);
          propertyChangedEventHandler1 = Interlocked.CompareExchange<PropertyChangedEventHandler>(ref this.runingstatusChanged, changedEventHandler, runingstatusChanged);
        }
        while (propertyChangedEventHandler1 != runingstatusChanged);
      }
      remove
      {
        PropertyChangedEventHandler propertyChangedEventHandler1 = this.runingstatusChanged;
        PropertyChangedEventHandler propertyChangedEventHandler2;
        do
        {
          propertyChangedEventHandler2 = propertyChangedEventHandler1;
          PropertyChangedEventHandler changedEventHandler = (PropertyChangedEventHandler) System.Delegate.Remove((System.Delegate) propertyChangedEventHandler2, (System.Delegate) value);
          propertyChangedEventHandler1 = Interlocked.CompareExchange<PropertyChangedEventHandler>(ref this.runingstatusChanged, changedEventHandler, propertyChangedEventHandler2);
        }
        while (propertyChangedEventHandler1 != propertyChangedEventHandler2);
      }
    }

    public abstract double PowerSupplyMeasurentSampleRate { get; set; }

    public abstract double RFMeasurentSampleRate { get; set; }

    public abstract double rfFrquency { get; set; }

    public abstract InstrumentModel InstrumentModel { get; }

    public abstract bool DebugingEnabled { get; }

    /// <summary>
    /// The name argument is ignored. Every notification reports the property name "PAE" whatever
    /// the caller passes.
    /// </summary>
    public void OnChanged(string name)
    {
      if (this.propertyChanged == null)
        return;
      this.propertyChanged((object) this, new PropertyChangedEventArgs("PAE"));
    }

    /// <summary>
    /// The status text travels as PropertyChangedEventArgs.PropertyName, so subscribers read the
    /// status from that field.
    /// </summary>
    public void OnRuningStatusChanged(string status)
    {
      if (this.runingstatusChanged == null)
        return;
      this.runingstatusChanged((object) this, new PropertyChangedEventArgs(status));
    }

    public abstract void Setup(List<Measurement> measurements);

    public abstract void run(List<Measurement> measurements);

    public abstract bool Enabled { get; set; }
  }
}
