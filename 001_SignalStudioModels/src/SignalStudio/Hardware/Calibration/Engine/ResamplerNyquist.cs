/*
 * Converts a stream of real or complex samples to a new rate in two stages. Each input sample goes
 * through a 127-tap symmetric FIR whose result enters a 17-entry interpolation line. Each output
 * sample is a weighted sum of that line, with weights looked up by the fractional phase t. The
 * weight tables are static and built once by the first constructor, while each instance keeps its
 * own delay lines. Callers pass ix, iy and t by reference so one stream can run across successive
 * calls, with rst set only on the first.
 */
using System;

namespace SignalStudio.Hardware.Calibration.Engine
{
    class ResamplerNyquist
    {
        /// <summary>
        /// Odd filter length, so the symmetric sum uses 63 tap pairs plus one centre tap, matching
        /// the 64 entries of tap.
        /// </summary>
        const int NTAP = 127;
        /// <summary>
        /// Number of intermediate samples combined into each output.
        /// </summary>
        const int TLEN = 17;
        /// <summary>
        /// Table slots per unit of phase: t in [0,1) picks one of 128 slots, and the quadratic
        /// correction covers the remainder within a slot.
        /// </summary>
        const int NSAMP = 128;
        /// <summary>
        /// Shared by every instance, each NSAMP*TLEN = 2176 long; entry i + NSAMP*j weights s[j] at
        /// phase slot i, with q the slot start value, dq the rise to the next slot and ddq the
        /// curvature term.
        /// </summary>
        static double[] q = null;
        static double[] dq = null;
        static double[] ddq = null;
        /// <summary>
        /// c holds the last NTAP real inputs with c[0] newest and s the last TLEN filter outputs;
        /// ci and si do the same for complex input, so real and complex calls never share history.
        /// </summary>
        double[] c = null;
        double[] s = null;
        Complex[] ci = null;
        Complex[] si = null;
        internal ResamplerNyquist()
        {
            c = new double[NTAP];
            s = new double[TLEN];
            ci = new Complex[NTAP];
            si = new Complex[TLEN]; 

            // Filled only while still null, so later instances reuse the first instance's tables.
            if (q == null)
            {
                double[] taps = { 
                                    1, 
                                    5.356624763945300, 
                                    9.847978139955130, 
                                    8.717656361689180, 
                                    4.158040633882450,
                                    1.043891707457700, 
                                    0.116873745357982, 
                                    0.00593331506415812,
                                    0.00133442398338187, 
                                    0.000120029168063763, 
                                    1.95347045213335E-07, 
                                    1.87468832243929E-08, 
                                    -1.43201462768287E-07, 
                                    7.99253255205914E-07 
                                };

                q = new double[NSAMP * TLEN];
                dq = new double[NSAMP * TLEN];
                ddq = new double[NSAMP * TLEN];

                // Angle step chosen so the 2176 entries span one full period starting at -pi.
                double tho = 2 * Math.PI / TLEN / NSAMP;
                int i, j;
                double vq, vdq;

                // Value of the cosine series at -pi, where cos(pi*j) is +1 for even j and -1 for
                // odd j; this seeds slot 0.
                for (i = 0, vq = 0; i < taps.Length; ++i)
                    vq += (i & 1) == 0 ? taps[i] : -taps[i];
                // Each pass stores the current slot value, then evaluates the series at the next
                // slot (tho1) and at the midpoint (tho2); vq carries over as the next pass's start
                // value.
                for (i = 0; i < NSAMP * TLEN; ++i)
                {
                    q[i] = vq / TLEN;

                    double tho1 = (i + 1) * tho - Math.PI;
                    for (j = 0, vq = 0; j < taps.Length; ++j)
                        vq += taps[j] * Math.Cos(tho1*j);
                    double tho2 = tho1 - tho / 2;
                    for (j = 0, vdq = 0; j < taps.Length; ++j)
                        vdq += taps[j] * Math.Cos(tho2 * j);

                    // With a = q[i], b = dq[i] and c = ddq[i], a + b*h + c*h*(1-h) gives the start
                    // value at h = 0, the next value at h = 1 and the midpoint at h = 0.5, because
                    // c = 4*mid - 2*(next + start).
                    dq[i] = vq / TLEN - q[i];
                    ddq[i] = 4 * vdq / TLEN - 2 * (vq / TLEN + q[i]);
                }
            }
        }
        /// <summary>
        /// While t &gt;= 1 one input is consumed and t drops by 1; while t &lt; 1 one output is
        /// made and t grows by dt, so dt is input samples per output (dt = 0.5 gives two outputs
        /// per input). The method returns when input is used up with t &gt;= 1 or y is full, and
        /// the ref values resume the stream on the next call. A negative t would give a negative
        /// table index.
        /// </summary>
        internal void Resample(double[] x, int nx, double[] y, int ny,
                ref int ix, ref int iy, ref double t, double dt, bool rst)
        {
            //Initialize
            if (rst) {
                for (int j = 0; j < NTAP; ++j)
                    c[j] = 0;
                for (int j = 0; j < TLEN; ++j) 
                    s[j] = 0;
            }

            // Runs while input remains or an output is pending, and y still has room.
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
                        for (int j = NTAP-2; j >= 0; --j) 
                            c[j+1] = c[j];
                        // The whole line has moved up one place, dropping the oldest sample,
                        // before the newest enters at index 0.
                        c[0] = x[ix++];
                        //
                        //shift the interpolation line
                        //
                        for (int j = TLEN-2; j >= 0; --j) 
                            s[j+1] = s[j];
                        //
                        //compute the new intermediate sample
                        //
                        double z = 0; 
                        int k, k1;
                        // Pairs c[k] with c[NTAP-1-k] so each pair costs one multiply; the loop
                        // stops with k = k1 = 63, the centre tap.
                        for (k = 0, k1 = NTAP-1; k < k1; ++k, --k1)
                            z += tap[k] * (c[k] + c[k1]);
                        if (k == k1) 
                            z += tap[k] * c[k];
                        s[0] = z;
                        --t;
                    }

                    if (t < 1)
                    {
                        // Slot 0..127 for t in [0,1). Each of the 17 steps adds NSAMP, so the
                        // largest index is 127 + 16*128 = 2175, the last entry. Example: t = 0.3
                        // gives i = 38 and h = 0.4.
                        int i = (int)Math.Floor(t * NSAMP);
                        double h = t * NSAMP - i;
                        double h1 = h * (1 - h);
                        int j = 0;

                        double z = 0;
                        while (j < TLEN)
                        {
                            z += (q[i] + dq[i] * h + ddq[i] * h1) * s[j];
                            ++j;
                            i += NSAMP;
                        }
                        y[iy++] = z;
                        t += dt;
                    }
                }
        }
        /// <summary>
        /// Same algorithm on complex data, with counts taken from the array lengths and the ci/si
        /// delay lines.
        /// </summary>
        internal void Resample(Complex[] x, Complex[] y, 
                ref int ix, ref int iy, ref double t, double dt, bool rst)
        {
            int nx = x.Length;
            int ny =  y.Length;
            //Initialize
            if (rst) {
                for (int j = 0; j < NTAP; ++j)
                    ci[j] = Complex.Zero;
                for (int j = 0; j < TLEN; ++j) 
                    si[j] = Complex.Zero;
            }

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
                        for (int j = NTAP-2; j >= 0; --j) 
                            ci[j+1] = ci[j];
                        ci[0] = x[ix++];
                        //
                        //shift the interpolation line
                        //
                        for (int j = TLEN-2; j >= 0; --j) 
                            si[j+1] = si[j];
                        //
                        //compute the new intermediate sample
                        //
                        Complex z = Complex.Zero; 
                        int k, k1;
                        for (k = 0, k1 = NTAP-1; k < k1; ++k, --k1)
                            z += tap[k] * (ci[k] + ci[k1]);
                        if (k == k1) 
                            z += tap[k] * ci[k];
                        si[0] = z;
                        --t;
                    }

                    if (t < 1)
                    {
                        int i = (int)Math.Floor(t * NSAMP);
                        double h = t * NSAMP - i;
                        double h1 = h * (1 - h);
                        int j = 0;

                        Complex z = Complex.Zero;
                        while (j < TLEN)
                        {
                            z += (q[i] + dq[i] * h + ddq[i] * h1) * si[j];
                            ++j;
                            i += NSAMP;
                        }
                        y[iy++] = z;
                        t += dt;
                    }
                }
        }
        /// <summary>
        /// Each input is one double read at the reader's current position, and each output is one
        /// double written. ix counts doubles read, not a byte position. The reader is never
        /// repositioned, so reading past the end of the stream throws.
        /// </summary>
        internal void Resample(System.IO.BinaryReader x, int nx, 
                System.IO.BinaryWriter y, int ny,
                ref int ix, ref int iy, ref double t, double dt, bool rst)
        {
            //Initialize
            if (rst) {
                for (int j = 0; j < NTAP; ++j)
                    c[j] = 0;
                for (int j = 0; j < TLEN; ++j) 
                    s[j] = 0;
            }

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
                        for (int j = NTAP-2; j >= 0; --j) 
                            c[j+1] = c[j];
                        c[0] = x.ReadDouble();
                        ++ix;
                        //
                        //shift the interpolation line
                        //
                        for (int j = TLEN-2; j >= 0; --j) 
                            s[j+1] = s[j];
                        //
                        //compute the new intermediate sample
                        //
                        double z = 0; 
                        int k, k1;
                        for (k = 0, k1 = NTAP-1; k < k1; ++k, --k1)
                            z += tap[k] * (c[k] + c[k1]);
                        if (k == k1) 
                            z += tap[k] * c[k];
                        s[0] = z;
                        --t;
                    }

                    if (t < 1)
                    {
                        int i = (int)Math.Floor(t * NSAMP);
                        double h = t * NSAMP - i;
                        double h1 = h * (1 - h);
                        int j = 0;

                        double z = 0;
                        while (j < TLEN)
                        {
                            z += (q[i] + dq[i] * h + ddq[i] * h1) * s[j];
                            ++j;
                            i += NSAMP;
                        }
                        y.Write(z);
                        ++iy;
                        t += dt;
                    }
                }
        }
        //
        // These are the 64 distinct taps of the 127-tap symmetric FIR filter
        // used by the resampler.
        //
        static double[] tap = new double[] {
      1.5389459852803E-07,
     -6.56941051104712E-07,
      1.19522693179708E-06,
      9.29640099440602E-08,
     -6.72858571571561E-06,
      2.47329258140469E-05,
     -6.06190016242867E-05,
      0.000121032180163483,
     -0.000207991161644048,
      0.000318599780896113,
     -0.000439643809276298,
      0.000552338164068437,
     -0.000630867864909944,
      0.000658499383760695,
     -0.000631431651616071,
      0.000585886302465837,
     -0.000595243058486449,
      0.000793201430747239,
      -0.00133571148667137,
       0.00239976487916736,
      -0.00408671215135875,
       0.00640935571222917,
      -0.00916351389751525,
        0.0119953064706835,
       -0.0143368479087538,
        0.0157043518464633,
       -0.0157684369212193,
        0.0149357785735037,
       -0.0143737252972808,
        0.0166182563719633,
       -0.0249694628445065,
         0.043626910428734,
       -0.0757974611051955,
         0.123344768299257,
        -0.183843804939347,
         0.251362462639355,
        -0.314358549894319,
         0.360955784070472,
        -0.379872542423909,
         0.372484251400699,
        -0.354603475923026,
         0.371447671207687,
        -0.488970022442609,
         0.800655023325122,
          -1.39193979093456,
           2.33324053540937,
          -3.61524095413177,
           5.15418815189693,
          -6.73259228493103,
           8.08761698620946,
          -8.91370312542238,
           9.10385561079347,
          -8.80202498449757,
           8.75287405971805,
          -10.1982101877878,
           15.1077143664599,
          -25.5388394731327,
           43.5355034645634,
          -69.7560637120192,
           103.393561056475,
          -140.616694087594,
           175.872526218784,
          -201.3254429069,
           211.077458177745};
    }
}
