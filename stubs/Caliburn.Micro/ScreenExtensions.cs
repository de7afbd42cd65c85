// Stand-in for Caliburn.Micro's ScreenExtensions: ConductWith ties a child's activation and deactivation to
// its parent's, and the Try* helpers activate or deactivate an object when it supports it.
namespace Caliburn.Micro
{
    /// <summary>
    /// Hosts extension methods for <see cref="IScreen"/> classes.
    /// </summary>
    public static class ScreenExtensions
    {
        /// <summary>
        /// Activates the item if it implements <see cref="IActivate"/>, otherwise does nothing.
        /// </summary>
        public static void TryActivate(object potentialActivatable)
        {
            var activator = potentialActivatable as IActivate;
            if (activator != null)
            {
                activator.Activate();
            }
        }

        /// <summary>
        /// Deactivates the item if it implements <see cref="IDeactivate"/>, otherwise does nothing.
        /// </summary>
        public static void TryDeactivate(object potentialDeactivatable, bool close)
        {
            var deactivator = potentialDeactivatable as IDeactivate;
            if (deactivator != null)
            {
                deactivator.Deactivate(close);
            }
        }

        /// <summary>
        /// Activates and deactivates (or closes) the child whenever the parent is activated or deactivated.
        /// </summary>
        public static void ConductWith<TChild, TParent>(this TChild child, TParent parent)
            where TChild : IActivate, IDeactivate
            where TParent : IActivate, IDeactivate
        {
            parent.Activated += (s, e) => child.Activate();
            parent.Deactivated += (s, e) => child.Deactivate(e.WasClosed);
        }
    }
}
