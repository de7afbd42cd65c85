/*
 * Pairs a getter and a setter delegate for one member of type TMember on an instance of T, so
 * callers can read or write it through plain delegates.
 */
using System;

namespace SignalStudio
{
    public struct Accessor<T, TMember>
    {
        public Action<T, TMember> SetValue;

        public Func<T, TMember> GetValue;

        public Accessor(Func<T, TMember> getAccessor, Action<T, TMember> setAccessor)
        {
            this.GetValue = getAccessor;
            this.SetValue = setAccessor;
        }

    }
}
