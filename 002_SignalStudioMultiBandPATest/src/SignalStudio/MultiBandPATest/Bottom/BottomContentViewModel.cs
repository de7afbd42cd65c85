using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using Caliburn.Micro;

namespace SignalStudio.MultiBandPATest.Bottom
{
    /// <summary>
    /// The bottom area of the MultiBand PA Test workspace: it conducts the information screens (hints, log, ...)
    /// that the application exports, in their order.
    /// </summary>
    [Export]
    public class BottomContentViewModel : Conductor<IScreen>.Collection.OneActive
    {
        private readonly IEnumerable<IInformation> infoViewModels;

        [ImportingConstructor]
        public BottomContentViewModel([ImportMany] IEnumerable<IInformation> infoViewModels)
        {
            this.infoViewModels = infoViewModels;
        }

        protected override void OnActivate()
        {
            base.OnActivate();
            // The list is cleared first so that repeated activations don't add the screens twice.
            Items.Clear();
            // Screens are sorted by ascending Sequence, read at activation time, and equal values
            // keep their import order.
            Items.AddRange(infoViewModels.OrderBy(x => x.Sequence));
        }
    }
}
