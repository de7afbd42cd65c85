/*
 * Exported through MEF. The importing constructor receives every exported PAEAnalyzerModel and
 * passes the collection to the HardwareManager base.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Reflection;

namespace SignalStudio.Hardware.MultiChannelAnalyzer
{
  [Export(typeof (PAEAnalyzerManager))]
  [Obfuscation(Exclude = true)]
  public class PAEAnalyzerManager : HardwareManager<PAEAnalyzerModel>
  {
    public PAEAnalyzerManager()
    {
    }

    [ImportingConstructor]
    public PAEAnalyzerManager([ImportMany] IEnumerable<PAEAnalyzerModel> models)
      : base(models)
    {
    }

    public bool Enabled { get; set; }
  }
}
