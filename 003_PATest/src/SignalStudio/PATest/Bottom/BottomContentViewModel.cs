/*
 * Gathers every exported IInformation screen through MEF and, on each activation, refills this
 * conductor's items with them sorted by Sequence, with one item active at a time.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using Caliburn.Micro;

namespace SignalStudio.PATest.Bottom
{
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
            // Clearing first means a repeated activation re-adds the same instances instead of
            // duplicating them.
            Items.Clear();
            Items.AddRange(infoViewModels.OrderBy(x=>x.Sequence));
        }
    }
}
