namespace SignalStudio
{
    /// <summary>
    /// SCPI symbols the drivers use.
    /// </summary>
    public static class Constants
    {
        public const string QUERY_SYMBOL = "?";
        /// <summary>
        /// *OPC? answers only after pending operations complete, so a query waits for them.
        /// </summary>
        public const string OPC_QUERY = "*OPC?";
        public const char DOUBLE_QUOTATION_SYMBOL = '"';
        public const char SINGLE_QUOTATION_SYMBOL = '\'';
    }
}
