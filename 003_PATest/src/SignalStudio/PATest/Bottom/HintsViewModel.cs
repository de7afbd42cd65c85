/*
 * Conductor exported through MEF both as its own type and as an IInformation panel. Its
 * constructor fixes the title to Hints and the Sequence to 10.
 */
using System.ComponentModel.Composition;
using SignalStudio.Framework;
using Caliburn.Micro;

namespace SignalStudio.PATest.Bottom
{
  [Export(typeof(HintsViewModel))]
  [Export(typeof(IInformation))]
  public class HintsViewModel : Conductor<IScreen>, IInformation
  {
    public HintsViewModel()
    {
      this.DisplayName = "Hints";
      this.Sequence = 10;
    }

    public int Sequence
    {
      get;
      set;
    }

    protected override void OnDeactivate(bool close)
    {
      base.OnDeactivate(close);
    }
  }
}
