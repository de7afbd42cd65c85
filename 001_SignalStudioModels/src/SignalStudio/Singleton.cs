using System;

namespace SignalStudio
{
    /// <summary>
    /// A singleton whose type hides its constructor (a private parameterless constructor).
    /// </summary>
    public abstract class Singleton<T> where T : class
    {
        /// <summary>
        /// The instance.
        /// </summary>
        private static T instance = default(T);

        /// <summary>
        /// Gets the instance, created once through the non-public constructor of <typeparamref name="T"/>.
        /// </summary>
        /// <value>The instance.</value>
        public static T Instance
        {
            get
            {
                if (instance != null)
                {
                    return instance;
                }

                // Two threads may both build an instance here. CompareExchange stores only the
                // first one, and the getter returns the stored field rather than its own copy, so
                // every caller sees the same object.
                var next = (T)Activator.CreateInstance(typeof(T), true);

                System.Threading.Interlocked.CompareExchange(ref instance, next, null);

                return instance;
            }
        }
    }
}
