using System;

namespace SignalStudio.Hardware.Calibration.Engine
{
    /// <summary>
    /// Same FIR-then-interpolate scheme with a 49-tap filter, an 11-point interpolator and 128
    /// phases. It runs independently on each of Dim channels.
    /// </summary>
    class ResamplerVector
    {
        const int NTAP = 49;
        const int TLEN = 11;
        const int NSAMP = 128;
        static double[] q = null;
        static double[] dq = null;
        static double[] ddq = null;
        double[,] c = null;
        double[,] s = null;
        int dim = 0;
        internal ResamplerVector(int Dim)
        {
            dim = Dim;
            // Delay lines are indexed [position, channel].
            c = new double[NTAP, dim];
            s = new double[TLEN, dim];

            if (q == null)
            {
                double[] taps = { 1, 1.599556258949100, 0.804957977599177, 0.240957757259377, 0.0378679179448809, 0.00233286340017477, 2.0984064598584E-05 };

                // Tables hold 128 * 11 = 1408 entries over one period starting at -π, built once
                // and shared by all instances.
                q = new double[NSAMP * TLEN];
                dq = new double[NSAMP * TLEN];
                ddq = new double[NSAMP * TLEN];

                double tho = 2 * Math.PI / TLEN / NSAMP;
                int i, j;
                double vq, vdq;

                for (i = 0, vq = 0; i < taps.Length; ++i)
                    vq += (i & 1) == 0 ? taps[i] : -taps[i];
                for (i = 0; i < NSAMP * TLEN; ++i)
                {
                    q[i] = vq / TLEN;

                    double tho1 = (i + 1) * tho - Math.PI;
                    for (j = 0, vq = 0; j < taps.Length; ++j)
                        vq += taps[j] * Math.Cos(tho1 * j);
                    double tho2 = tho1 - tho / 2;
                    for (j = 0, vdq = 0; j < taps.Length; ++j)
                        vdq += taps[j] * Math.Cos(tho2 * j);

                    dq[i] = vq / TLEN - q[i];
                    ddq[i] = 4 * vdq / TLEN - 2 * (vq / TLEN + q[i]);
                }
            }
        }
        //
        // Resample sequence x at increment t+dt into sequence y.
        // x and y are arrays of length Dim.  If t >= 1 (the "turn in" condition)
        // then x is read in, otherwise x is held at its present value.  If t < 1
        // (the "turn over" condition) then y is written, otherwise the value of
        // y holds constant.  Consumption of x is signaled by setting xValid to
        // false and production of y by setting yValid to true upon return.
        //
        internal void Resample(
                double[] x,
                double[] y,
                ref bool xValid,
                ref bool yValid,
                ref double t,
                double dt)
        {
            // The channel count is fixed at construction.
            if (x.Length != dim || y.Length != dim) throw new Exception("Dimension mismatch.");
            // Each call consumes at most one x and produces at most one y. To go on, the caller
            // must set xValid with a new x, and clear yValid after taking y.
            while ((xValid || t < 1) && (!yValid || t >= 1))
            {
                //
                // The FIR
                // Essentially an efficient evaluation of the symmetric FIR filtering
                //
                if (t >= 1 && xValid)
                {
                    for (int i = 0; i < dim; ++i)
                    {
                        //
                        // Shift the sample line
                        //
                        for (int j = NTAP - 2; j >= 0; --j)
                            c[j + 1, i] = c[j, i];
                        c[0, i] = x[i];
                        //
                        // Shift the interpolation line
                        //
                        for (int j = TLEN - 2; j >= 0; --j)
                            s[j + 1, i] = s[j, i];
                        //
                        // Compute the new intermediate sample
                        //
                        double z = 0;
                        int k, k1;
                        // The 49 taps fold into 24 pairs plus the centre tap[24], hence 25 values.
                        for (k = 0, k1 = NTAP - 1; k < k1; ++k, --k1)
                            z += tap[k] * (c[k, i] + c[k1, i]);
                        if (k == k1)
                            z += tap[k] * c[k, i];
                        s[0, i] = z;
                    }
                    xValid = false;
                    --t;
                }
                //
                // The interpolator
                //
                if (t < 1 && !yValid)
                {
                    // Requires 0 <= t < 1; the largest index read is 127 + 10*128 = 1407.
                    int i = (int)Math.Floor(t * NSAMP);
                    double h = t * NSAMP - i;
                    double h1 = h * (1 - h);

                    for (int j = 0; j < dim; ++j)
                    {
                        int k = 0;
                        int j1 = i;
                        double z = 0;
                        while (k < TLEN)
                        {
                            z += (q[j1] + dq[j1] * h + ddq[j1] * h1) * s[k, j];
                            ++k;
                            j1 += NSAMP;
                        }
                        y[j] = z;
                    }
                    yValid = true;
                    t += dt;
                }
            }
        }

        //
        // These are the 25 distinct taps of the 49-tap symmetric FIR filter
        // used by the resampler.
        //
        static double[] tap = new double[] {
      4.26921723723823E-05,
     -0.00034281078675024,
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
