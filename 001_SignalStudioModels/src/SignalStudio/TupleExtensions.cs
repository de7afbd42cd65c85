/*
 * Reads an int pair as the fraction Item1 / Item2, so (3, 4) gives 0.75.
 */
using System;

namespace SignalStudio
{
    public static class TupleExtensions
    {
        public static double DecimalValue(this Tuple<int,int> tuple)
        {
            return ((double)tuple.Item1) / tuple.Item2;
        }
    }
}
