namespace SignalStudio
{
    /// <summary>
    /// The value that a <see cref="Validator{T}"/> takes when a value is not one of the valid values.
    /// </summary>
    public enum ValidatorFailureOption
    {
        /// <summary>
        /// Appending members keeps the numeric values of existing ones; reordering changes them.
        /// </summary>
        FirstValue,
        OldValue,
        DefaultValue
    }
}
