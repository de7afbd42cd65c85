// Stand-in for the Signal Studio shell's application provider: it hands the plug-ins the application manager
// (with its applications) that the shell composed, and the shell's instrument service.
using System.ComponentModel.Composition;

namespace SignalStudio
{
    /// <summary>
    /// Provides the application manager to the view models.
    /// </summary>
    public interface IApplicationProvider
    {
        ApplicationManager ApplicationManager { get; }
    }

    /// <summary>
    /// The shell's application provider.
    /// </summary>
    [Export(typeof(IApplicationProvider))]
    public class ApplicationProvider : IApplicationProvider
    {
        [ImportingConstructor]
        public ApplicationProvider(ApplicationManager applicationManager, [Import(AllowDefault = true)] InstrumentService instrumentService)
        {
            this.ApplicationManager = applicationManager;
            this.InstrumentService = instrumentService;
        }

        public ApplicationManager ApplicationManager { get; private set; }

        public InstrumentService InstrumentService { get; private set; }
    }
}
