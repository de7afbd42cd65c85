using System;
using System.IO;

namespace SignalStudio.Hardware.Calibration.Engine
{
    /// <summary>
    /// Resamples a stream by a fractional step. Each input sample passes a 49-tap symmetric FIR,
    /// and each output is interpolated from the last 11 filtered samples with a quadratic-in-phase
    /// kernel from the static tables.
    /// </summary>
    class Resampler
    {
        private const int NTAP = 49;
        private const int TLEN = 11;
        private const int NSAMP = 128;
        /// <summary>
        /// Static tables shared by all instances and built by the first constructor call. Each
        /// holds 11 * 128 = 1408 entries, one per sub-sample phase across the 11-tap interpolation
        /// span.
        /// </summary>
        private static double[] s_q = null;
        private static double[] s_dq = null;
        private static double[] s_ddq = null;
        /// <summary>
        /// Per-instance delay lines. c and s serve the real overloads and ci and si the complex
        /// one, so the two kinds of call keep separate filter history.
        /// </summary>
        private double[] c = null;
        private double[] s = null;
        private Complex[] ci = null;
        private Complex[] si = null;
        public Resampler()
        {
            c = new double[NTAP];
            s = new double[TLEN];
            ci = new Complex[NTAP];
            si = new Complex[TLEN];

            if (s_q == null)
            {
                double[] taps = { 1, 1.599556258949100, 0.804957977599177, 0.240957757259377, 0.0378679179448809,
                                0.00233286340017477, 2.0984064598584E-05 };

                s_q = new double[NSAMP * TLEN];
                s_dq = new double[NSAMP * TLEN];
                s_ddq = new double[NSAMP * TLEN];

                // Angle step per table entry: 2*pi / (11 * 128). The 1408 entries span exactly one
                // 2*pi turn, from -pi to pi.
                double tho = 2 * Math.PI / TLEN / NSAMP;
                int i, j;
                double q, dq;

                // Value of the cosine series at -pi, since cos(-pi*j) = (-1)^j. It seeds s_q[0].
                for (i = 0, q = 0; i < taps.Length; ++i)
                    q += (i & 1) == 0 ? taps[i] : -taps[i];
                for (i = 0; i < NSAMP * TLEN; ++i)
                {
                    // q still holds the previous iteration's value, so s_q[i] is the series at
                    // i*tho - pi, divided by TLEN.
                    s_q[i] = q / TLEN;

                    double tho1 = (i + 1) * tho - Math.PI;
                    for (j = 0, q = 0; j < taps.Length; ++j)
                        q += taps[j] * Math.Cos(tho1 * j);
                    double tho2 = tho1 - tho / 2;
                    for (j = 0, dq = 0; j < taps.Length; ++j)
                        dq += taps[j] * Math.Cos(tho2 * j);

                    // The three tables give a quadratic through the start, midpoint and end of
                    // each step. f(h) = s_q + s_dq*h + s_ddq*h*(1-h) matches start at h=0 and end
                    // at h=1. At h=0.5 it gives s_q + s_dq/2 + s_ddq/4, which equals the midpoint
                    // value dq/TLEN.
                    s_dq[i] = q / TLEN - s_q[i];
                    s_ddq[i] = 4 * dq / TLEN - 2 * (q / TLEN + s_q[i]);
                }
            }
        }
        //
        // Resample sequence x at increment t+dt into sequence y.
        // x and y are arrays of length nx and ny, respectively.
        // At the time of call, x[ix] is the next sample in x to be
        // processed and y[iy] is where the next sample in y
        // will be stored.  t is 1 when we are sitting right on
        // top of the sample represented by x[ix]. dt must
        // be less than 1.
        //
        internal void Resample(double[] x, int nx, double[] y, int ny,
                ref int ix, ref int iy, ref double t, double dt, bool rst)
        {
            //Initialize
            if (rst)
            {
                for (int j = 0; j < Resampler.NTAP; ++j)
                    c[j] = 0;
                for (int j = 0; j < Resampler.TLEN; ++j)
                    s[j] = 0;
            }

            // Stops when y is full, or when x is used up while t >= 1. The state left in ix, iy, t
            // and the delay lines lets the next call resume the same stream.
            while ((ix < nx || t < 1) && iy < ny)
            {

                while (t >= 1 && ix < nx)
                {
                    //
                    //the FIR
                    //essentially an efficient DP implementation
                    //of the symmetric FIR filtering
                    //
                    //shift the sample line
                    //
                    for (int j = Resampler.NTAP - 2; j >= 0; --j)
                        c[j + 1] = c[j];
                    c[0] = x[ix++];
                    //
                    //shift the interpolation line
                    //
                    for (int j = Resampler.TLEN - 2; j >= 0; --j)
                        s[j + 1] = s[j];
                    //
                    //compute the new intermediate sample
                    //
                    double z = 0;
                    int k, k1;
                    // With 49 taps, k pairs with 48-k for k = 0..23. The loop leaves k == k1 ==
                    // 24, so the center tap s_tap[24] is applied once.
                    for (k = 0, k1 = Resampler.NTAP - 1; k < k1; ++k, --k1)
                        z += Resampler.s_tap[k] * (c[k] + c[k1]);
                    if (k == k1)
                        z += Resampler.s_tap[k] * c[k];
                    s[0] = z;
                    --t;
                }

                if (t < 1)
                {
                    // t must lie in [0, 1). The first index is then 0..127, and after ten steps of
                    // 128 the last is at most 1407, the final table entry. Example: t = 0.3 gives
                    // t*128 = 38.4, i = 38, h = 0.4, h1 = 0.24.
                    int i = (int)Math.Floor(t * Resampler.NSAMP);
                    double h = t * Resampler.NSAMP - i;
                    double h1 = h * (1 - h);
                    int j = 0;

                    double z = 0;
                    while (j < Resampler.TLEN)
                    {
                        z += (s_q[i] + s_dq[i] * h + s_ddq[i] * h1) * s[j];
                        ++j;
                        i += Resampler.NSAMP;
                    }
                    y[iy++] = z;
                    // Each output advances t by dt, and each input consumed lowers it by 1, so
                    // about 1/dt outputs come per input sample. Example: dt = 0.5 gives two
                    // outputs per input.
                    t += dt;
                }
            }
        }
        //
        // Resample an entire file
        //
        // Resamples the contents of the file opened in binary mode (reader) 
        // and writes the result to the channel opened in binary mode (writer).
        // The reader is rewound to the beginning when it starts and whenever
        // nx samples (given in samples) have been read from it, so the input
        // is processed cyclically. The resampling goes on until ny (given in
        // samples) have been written to the writer.
        //
        // At the time of call, ix is the number of samples already read from
        // the reader and iy is the number of samples already written to
        // the writer.  t is 1 when we are sitting right on top of the sample
        // represented by the last read sample. dt must be less than 1.
        //
        internal void Resample(BinaryReader reader, long nx, 
            BinaryWriter writer, long ny, ref long ix, ref long iy, 
            ref double t, double dt, bool rst)
        {
            //Initialize
            if (rst)
            {
                for (int j = 0; j < Resampler.NTAP; ++j)
                    c[j] = 0;
                for (int j = 0; j < Resampler.TLEN; ++j)
                    s[j] = 0;
            }

            bool refill = true;
            reader.BaseStream.Position = 0;

            // Ends only when iy reaches ny. The stream must hold at least one double, or
            // ReadDouble throws EndOfStreamException.
            while (iy < ny)//main loop
            {
                while (t >= 1)
                {
                    //
                    //the FIR
                    //essentially an efficient DP implementation
                    //of the symmetric FIR filtering
                    //
                    //shift the sample line
                    //
                    for (int j = Resampler.NTAP - 2; j >= 0; --j)
                        c[j + 1] = c[j];
                    // Each double is 8 bytes, so nx*8 is the byte length of nx samples. Reaching
                    // it wraps the reader to the start. ix keeps counting total reads and is not
                    // reduced.
                    if (reader.BaseStream.Position >= nx * 8)
                    {
                        reader.BaseStream.Position = 0;
                        refill = true;
                    }
                    c[0] = reader.ReadDouble();
                    ++ix;
                    //
                    //shift the interpolation line
                    //
                    for (int j = Resampler.TLEN - 2; j >= 0; --j)
                        s[j + 1] = s[j];
                    //
                    //compute the new intermediate sample
                    //
                    double z = 0;
                    int k, k1;
                    for (k = 0, k1 = Resampler.NTAP - 1; k < k1; ++k, --k1)
                        z += Resampler.s_tap[k] * (c[k] + c[k1]);
                    if (k == k1)
                        z += Resampler.s_tap[k] * c[k];
                    s[0] = z;
                    --t;
                }

                if (t < 1)
                {
                    int i = (int)Math.Floor(t * Resampler.NSAMP);
                    double h = t * Resampler.NSAMP - i;
                    double h1 = h * (1 - h);
                    int j = 0;

                    double z = 0;
                    while (j < Resampler.TLEN)
                    {
                        z += (s_q[i] + s_dq[i] * h + s_ddq[i] * h1) * s[j];
                        ++j;
                        i += Resampler.NSAMP;
                    }
                    if (refill)
                    {
                        writer.Write(z);
                        ++iy;
                    }
                    t += dt;
                }
            }
        }
        /// <summary>
        /// Complex version. x is read cyclically, from index ix, until y is filled from iy to its
        /// end. x must not be empty, or x[0] is out of range.
        /// </summary>
        public void Resample(Complex[] x, Complex[] y, ref int ix, ref int iy,
                ref double t, double dt, bool rst)
        {
            int nx = x.Length;
            int ny = y.Length;
            //Initialize
            if (rst)
            {
                for (int j = 0; j < NTAP; ++j)
                    ci[j] = Complex.Zero;
                for (int j = 0; j < TLEN; ++j)
                    si[j] = Complex.Zero;
            }

            // cycle counts samples taken since the last wrap, starting from ix. When it reaches
            // x.Length, both cycle and ix restart at 0, so the input repeats.
            int cycle = ix;
            while (iy < ny)
            {

                while (t >= 1)
                {
                    //
                    //the FIR
                    //essentially an efficient DP implementation
                    //of the symmetric FIR filtering
                    //
                    //shift the sample line
                    //
                    for (int j = Resampler.NTAP - 2; j >= 0; --j)
                        ci[j + 1] = ci[j];
                    if (cycle >= nx)
                    {
                        cycle = 0;
                        ix = 0;
                    }
                    ++cycle;
                    ci[0] = x[ix++];
                    //
                    //shift the interpolation line
                    //
                    for (int j = Resampler.TLEN - 2; j >= 0; --j)
                        si[j + 1] = si[j];
                    //
                    //compute the new intermediate sample
                    //
                    Complex z = Complex.Zero;
                    int k, k1;
                    for (k = 0, k1 = Resampler.NTAP - 1; k < k1; ++k, --k1)
                        z = z + Resampler.s_tap[k] * (ci[k] + ci[k1]);
                    if (k == k1)
                        z = z + Resampler.s_tap[k] * ci[k];
                    si[0] = z;
                    --t;
                }

                if (t < 1)
                {
                    int i = (int)Math.Floor(t * Resampler.NSAMP);
                    double h = t * Resampler.NSAMP - i;
                    double h1 = h * (1 - h);
                    int j = 0;

                    Complex z = Complex.Zero;
                    while (j < Resampler.TLEN)
                    {
                        z = z + (s_q[i] + s_dq[i] * h + s_ddq[i] * h1) * si[j];
                        ++j;
                        i += Resampler.NSAMP;
                    }
                    y[iy++] = z;
                    t += dt;
                }
            }
        }

        //
        // These are the 25 distinct taps of the 49-tap symmetric FIR filter
        // used by the resampler.
        //
        private static double[] s_tap = new double[] {
     4.26921723723823E-05,
    -0.000342810786750240,
     0.00159244492569578,
    -0.0055781926557396,
     0.0162895246973494,
    -0.041741209705054,
     0.0967531077494434,
    -0.206928159240231,
     0.414022574108088,
    -0.782815824192671,
      1.40944840635463,
     -2.43101247874431,
      4.03593688532314,
     -6.47438551016563,
      10.067393293606,
     -15.212612166914,
      22.3828994447659,
     -32.1107131716679,
      44.9447211456817,
     -61.3521572089391,
      81.5163056432602,
     -104.937751739841,
      129.69905873083,
     -151.290671361774,
      161.524491884456
        };
    }
}
