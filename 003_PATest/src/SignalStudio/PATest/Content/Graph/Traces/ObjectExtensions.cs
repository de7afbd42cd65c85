namespace SignalStudio.PATest.Content.Graph.Traces
{
    /// <summary>
    /// Null tests written as calls, as the trace view models use them.
    /// </summary>
    public static class ObjectExtensions
    {
        /// <summary>
        /// Extension methods are static calls, so these work on a null receiver.
        /// </summary>
        public static bool IsNull(this object value)
        {
            return value == null;
        }

        public static bool IsNotNull(this object value)
        {
            return value != null;
        }
    }
}
