namespace SignalStudio
{
    /// <summary>
    /// It describes which average type to be used in averaging
    /// </summary>
    public enum AverageType
    {
        /// <summary>
        /// Log  The equation to calculate log average in dbm is 10log(sum(10^P/10/N)); where P is the power in dBm per sample; N is the number of samples in the averaging measurement.
        /// </summary>
        Log,

        /// <summary>
        /// Maximum Maximum average - the scalar over the averaged packet
        /// </summary>
        Maximum,

        /// <summary>
        /// Minimum  Minimum average - the scalar over the averaged packet
        /// </summary>
        Minimum,

        /// <summary>
        /// Rms  Rms average - per equation  V=sqrt(E(V^2)); where E indicates the expected value
        /// </summary>
        Rms,

        /// <summary>
        /// Scalar Scalar average per equation  P=E(P);  where E indicates the expected value
        /// </summary>
        Scalar
    }
}
