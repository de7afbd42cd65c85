/*
 * Orders complex values by magnitude alone, so values of equal magnitude but different phase
 * compare equal.
 */
using System.Collections.Generic;

namespace SignalStudio.Hardware.Calibration.Engine {
    /// <summary>
    /// Compares two complex numbers by magnitude.
    /// </summary>
    class ComplexComparer : IComparer<Complex> {
        public int Compare(Complex x, Complex y) {
            // Squared magnitudes give the same order without a square root.
            var xMag2 = x.MagnitudeSquared;
            var yMag2 = y.MagnitudeSquared;
            if (xMag2 > yMag2) return 1;
            return (xMag2 == yMag2) ? 0 : -1;
        }
    }
}
