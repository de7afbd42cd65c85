/*
 * A MEF-exported Caliburn conductor that keeps one active screen at a time and only holds the
 * application manager taken from the injected provider.
 */
using System.ComponentModel.Composition;
using Caliburn.Micro;
using SignalStudio.MultiBandPATest.Bottom;

namespace SignalStudio.MultiBandPATest.Details
{
    [Export]
    public class DetailsViewModel : Conductor<IScreen>
    {
        public ApplicationManager ApplicationManager { get; private set; }

        [ImportingConstructor]
        public DetailsViewModel(IApplicationProvider p)
        {
            this.ApplicationManager = p.ApplicationManager;
        }
    }
}
