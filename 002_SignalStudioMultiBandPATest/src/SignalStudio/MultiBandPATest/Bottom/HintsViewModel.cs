using System.ComponentModel.Composition;
using Caliburn.Micro;

namespace SignalStudio.MultiBandPATest.Bottom
{
    /// <summary>
    /// The hints of the MultiBand PA Test workspace: it shows the hint of the block or page the user is on.
    /// </summary>
    [Export(typeof(HintsViewModel))]
    [Export(typeof(IInformation))]
    public class HintsViewModel : Conductor<IScreen>, IInformation
    {
        public HintsViewModel()
        {
            DisplayName = "Hints";
            // This sets the screen's place in the bottom area, which orders screens by ascending
            // Sequence.
            Sequence = 10;
        }

        public int Sequence { get; set; }
    }
}
