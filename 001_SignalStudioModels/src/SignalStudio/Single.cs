using System;

namespace SignalStudio
{
    /// <summary>
    /// A singleton.
    /// </summary>
    public class Single<T> where T : class, new()
    {
        protected Single()
        {
        }

        /// <summary>
        /// The instance.
        /// </summary>
        private static T instance = default(T);

        /// <summary>
        /// The lock helper.
        /// </summary>
        private static readonly object lockHelper = new object();

        /// <summary>
        /// Gets the instance.
        /// </summary>
        /// <value>The instance.</value>
        public static T Instance
        {
            // This does not lock. Racing threads may each construct a T, but CompareExchange
            // stores only the first one, and every caller returns the stored instance.
            get
            {
                if (instance != null)
                {
                    return instance;
                }

                var next = new T();

                System.Threading.Interlocked.CompareExchange(ref instance, next, null);

                return instance;
            }
        }
    }
}
