using Caliburn.Micro;

namespace SignalStudio.PATest.Bottom
{
    /// <summary>
    /// A page of the bottom panel (hints, log), in the order of its sequence.
    /// </summary>
    public interface IInformation : IScreen
    {
        int Sequence { get; set; }
    }
}
