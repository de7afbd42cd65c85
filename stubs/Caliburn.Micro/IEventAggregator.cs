// Stand-in for Caliburn.Micro's IEventAggregator: the view models only declare a field of this type.
namespace Caliburn.Micro
{
    /// <summary>
    /// Enables loosely-coupled publication of and subscription to events.
    /// </summary>
    public interface IEventAggregator
    {
    }
}
