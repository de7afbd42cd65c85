// Stand-in for the Signal Studio shell's workspace contract: each plug-in exports one IWorkspace, which the
// shell shows as a tab (the default one first, in Sequence order) with its Content screen.
using Caliburn.Micro;

namespace SignalStudio.Framework
{
    /// <summary>
    /// A workspace of the shell: the screen of one application.
    /// </summary>
    public interface IWorkspace
    {
        bool IsDefault { get; }

        int Sequence { get; }

        IScreen Content { get; }

        ApplicationBase Application { get; }
    }
}
