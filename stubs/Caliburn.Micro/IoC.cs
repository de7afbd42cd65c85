// Stand-in for Caliburn.Micro's IoC: the service locator that the shell's bootstrapper sets up with its container.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Caliburn.Micro
{
    /// <summary>
    /// Used by the framework to pull instances from an IoC container.
    /// </summary>
    public static class IoC
    {
        /// <summary>
        /// Gets an instance by type and key; set by the bootstrapper.
        /// </summary>
        public static Func<Type, string, object> GetInstance = (service, key) =>
        {
            throw new InvalidOperationException("IoC is not initialized.");
        };

        /// <summary>
        /// Gets all instances of a particular type; set by the bootstrapper.
        /// </summary>
        public static Func<Type, IEnumerable<object>> GetAllInstances = service =>
        {
            throw new InvalidOperationException("IoC is not initialized.");
        };

        /// <summary>
        /// Gets an instance from the container.
        /// </summary>
        public static T Get<T>(string key = null)
        {
            return (T)GetInstance(typeof(T), key);
        }

        /// <summary>
        /// Gets all instances of a particular type.
        /// </summary>
        public static IEnumerable<T> GetAll<T>()
        {
            return GetAllInstances(typeof(T)).Cast<T>();
        }
    }
}
