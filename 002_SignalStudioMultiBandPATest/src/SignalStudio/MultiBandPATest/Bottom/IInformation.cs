/*
 * Caliburn.Micro screen contract that adds a readable, writable integer Sequence.
 */
using System.CodeDom;
using Caliburn.Micro;

namespace SignalStudio.MultiBandPATest.Bottom
{
    public interface IInformation : IScreen
    {
        int Sequence { get; set; }
    }
}
