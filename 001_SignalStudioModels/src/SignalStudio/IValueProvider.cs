namespace SignalStudio
{
    /// <summary>
    /// Represents an instance of value provider.
    /// </summary>
    /// <typeparam name="T">type of the instance.</typeparam>
    public interface IValueProvider<T>
    {
        /// <summary>
        /// Gets the instance of the value type.
        /// </summary>
        T Value
        {
            // Implementations here compute the value on every read instead of storing it.
            get;
        }
    }
}
