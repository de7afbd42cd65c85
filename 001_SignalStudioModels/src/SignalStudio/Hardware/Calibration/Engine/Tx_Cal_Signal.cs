using System;
using System.Collections.Generic;
using System.Linq;
using SignalStudio.Engine;

namespace SignalStudio.Hardware.Calibration.Engine
{
    /// <summary>
    /// "Generates a GolayE-9 signal used for vector calibration"
    /// </summary>
    internal class VectorCalSignalBuilder
    {
        private enum G { A, B }
        //The golay used in the IQ uplink calibration / IQ analyzer:
        //waveformGolayE-9 = [2, 16,   1,  4,  8, 32, 64], ...
        //                   [1,  1,  -1, -1,  1,  1,  1];
        int [] ga;
        int [] gb;

        /// <summary>
        /// Initializes a new instance of the <see cref="VectorCalSignalBuilder"/> class.
        /// </summary>
        public VectorCalSignalBuilder()
        {
            // There are seven stages and the delays sum to 127. A 2^7 = 128-sample sequence
            // therefore holds every shifted term.
            int [] delays  = new int [] {64, 32, 8, 2, 16, 1, 4}; //to match matlab code, do the whole thing backwards.
            int [] weights = new int [] {-1,  1, 1, 1,  1, 1, 1};
            Dictionary<G, int[]> awaveform = GolaySequence(delays, weights);
            ga = awaveform[G.A];
            gb = awaveform[G.B];
            this.waveform = new Complex[4096];
        }

        public int[] GA
        {
            get { return ga;}
        }

        public int[] GB
        {
            get { return gb; }
        }

        public Complex[] WaveformGolay
        {
            get { return waveform; }
        }

        /// <summary>
        /// This is null until BuildWaveform runs. BuildWaveform then sets it to the full-length
        /// response.
        /// </summary>
        public double[] H { get; private set; }

        /// <summary>
        /// Builds the waveform.
        /// </summary>
        /// <param name="bandwidthFactor">The bandwidth factor.</param>
        /// <returns></returns>
        public Complex[] BuildWaveform(double bandwidthFactor)
        {
            // With 128-sample codes, N = 3072, and it rounds up to 4096 partitions. This must
            // equal the 4096-element waveform array allocated in the constructor.
            int N = 24 * ga.Length;
            int Partitions = (int)Math.Pow(2, Math.Ceiling(Math.Log(N, 2.0)));
            Complex[] x = new Complex[Partitions];

            // This writes ten 128-sample real blocks (indices 0 to 1279) with the fixed sign
            // pattern of A and B codes.
            for (int i = 0; i < ga.Length; i++)
            {
                x[i] = new Complex(-ga[i], 0);
                x[i + ga.Length]   = new Complex(-gb[i], 0);
                x[i + 2 * ga.Length] = new Complex(-ga[i], 0);
                x[i + 3 * ga.Length] = new Complex(gb[i], 0);
                x[i + 4 * ga.Length] = new Complex(-ga[i], 0);
                x[i + 5 * ga.Length] = new Complex(-gb[i], 0);
                x[i + 6 * ga.Length] = new Complex(ga[i], 0);
                x[i + 7 * ga.Length] = new Complex(-gb[i], 0);
                x[i + 8 * ga.Length] = new Complex(-ga[i], 0);
                x[i + 9 * ga.Length] = new Complex(-gb[i], 0);
            }

            for (int i = 0; i < 10 * ga.Length; i++)
            {
                // The same ten blocks are repeated on the imaginary axis, filling indices 1280 to
                // 2559.
                x[10 * ga.Length + i] = new Complex(0, x[i].Real);
            }

            // The remaining 1536 samples take exactly twelve blocks of A scaled by 0.002. The fill
            // only stays in bounds because 4096 - 2560 divides evenly by the code length.
            int ind = 20 * ga.Length;
            while (ind < x.Length)
            {
                for (int i = 0; i < ga.Length; i++)
                {
                    x[ind + i] = new Complex(0.002 * ga[i], 0.0);
                }
                ind += ga.Length;
            }
            
            Dft transform = new Dft();
            int Nx = x.Length;
            // The roll-off width is 256 * 4096 / 3072, which is about 341.3 bins.
            double rolloff = 256 * ((double)Partitions / (double)N); //Roll off of the filter (# bins)                   

            double BW_factor = bandwidthFactor;
            // The bandwidth factor is clamped to the range 0.2 to 0.95. At 0.75 the -3 dB edge
            // lands at bin 0.75 * 4096 / 2 = 1536.
            if (BW_factor > 0.95)
            {
                BW_factor = 0.95;
            }
            if (BW_factor < 0.2)
            {
                BW_factor = 0.2;
            }
            double threeDB = BW_factor * Nx / 2;

            // This is the half-spectrum of 2048 bins. It is 1 up to the edge and 0 beyond it.
            // SetArray truncates fractional bounds to int.
            double[] H = CreateArray<double>(Nx / 2, (int i) => 1);

            SetArray(H, threeDB, H.Length, (int i) => 0);

            // At 0.75, HEFF is 1536 + 170.7 = 1706.7. It is passed through Clip with bounds 0 and
            // H.Length before ending the ramp loop.
            double HEFF = threeDB + rolloff / 2;

            HEFF = NumericExtensions.Clip(HEFF, 0, H.Length, 0);
          
            // The raised-cosine ramp runs from 1 at edge - rolloff/2 (about 1365) down toward 0 at
            // edge + rolloff/2.
            SetArray(H, threeDB - rolloff / 2, HEFF, (int i) => 0.5 + 0.5 * Math.Cos(Math.PI * (i - (threeDB - rolloff / 2)) / rolloff));
            int tShift = 0;
            // The full response is the half-spectrum followed by its mirror, so this.H[i] equals
            // this.H[4095 - i]. With tShift at 0 the wrap branches never fire.
            this.H = new double[H.Length * 2];
            for (int i = 0; i < H.Length; i++)
            {
                int ii = i + tShift;
                if (ii >=  this.H.Length)
                    ii = ii - this.H.Length;
                 this.H[ii] = H[i];
            }


            for (int i = 0; i < H.Length; i++)
            {
                int ii = i + tShift + H.Length;
                if (ii >= this.H.Length)
                    ii = ii - this.H.Length;
                this.H[ii] = H[H.Length - i - 1];
            }
            //end of Hilbert transfor
            Complex[] y = new Complex[x.Length];
            // H is applied between an inverse and a forward DFT of the same length, one weight per
            // bin.
            transform.InverseDFT(x, y, x.Length);

            for (int i = 0; i < x.Length; i++)
            {
                y[i] *= this.H[i];
            }
            //Transform back filtered signal
            transform.ForwardDFT(y, waveform, y.Length);

            return waveform;
        }

        private T[] CreateArray<T>(int n, Func<int,T> init)
        {
            T[] arr = new T[n];
            SetArray(arr, init);
            return arr;
        }

        private void SetArray<T>(T[] array, Func<int,T> setFunc)
        {
            SetArray<T>(array, 0, array.Length, setFunc);
        }

        private void SetArray<T>(T[] array, double start, double stop, Func<int,T> setFunc)
        {
            for (int i = (int)start; i < (int)stop; i++)
                array[i] = setFunc(i);
        }

        private void PrintArray<T>(T[] array)
        {
            for (int i = 0; i < array.Length; ++i)
                Console.WriteLine(i + ", " + array[i]);
        }

        private void PrintComplexArray(Complex[] array)
        {
            for (int i = 0; i < array.Length; ++i)
                Console.WriteLine(i + ", " + array[i].Real + "," + array[i].Imaginary);
        }

        private double sinc(double x)
        {
            // At x = 0 the function returns the limit value 1 instead of 0/0.
            if (x == 0)
                return 1;
            return Math.Sin(Math.PI * x) / (Math.PI * x);
        }

        private Dictionary<G, int []> deltaFunction(int length)
        {
            Dictionary<G, int[]> deltaFunction = new Dictionary<G, int[]>();
            deltaFunction[G.A] = new int[length];
            deltaFunction[G.B] = new int[length];
            for (int i = 0; i < length; i++)
            {
                deltaFunction[G.A][i] = 0;
                deltaFunction[G.B][i] = 0;
            }
            deltaFunction[G.A][0] = 1;
            deltaFunction[G.B][0] = 1;
            return deltaFunction;
        }

        private Dictionary<G, int[]> combineSequences(Dictionary<G, int[]> sequence, int delay, int weight)
        {
            Dictionary<G, int[]> c = new Dictionary<G, int[]>();
            c[G.A] = new int[sequence[G.A].Length];
            c[G.B] = new int[sequence[G.B].Length];
            for (int i = 0; i < sequence[G.A].Length; i++)
            {
                int delaySample = 0;
                if ((i - delay) >= 0)
                {
                    // Samples before the delay read as zero. This is why the sequence length must
                    // exceed the total delay.
                    delaySample = sequence[G.B][i - delay];
                }
                // This is the Golay pair recursion: A' = w*A + delayed B and B' = w*A - delayed B.
                // The length is unchanged at each stage.
                c[G.A][i] = weight * sequence[G.A][i] + delaySample;
                c[G.B][i] = weight * sequence[G.A][i] - delaySample;
            }
            return c;
        }

        /// <summary>
        /// An implementation of a "Golay Sequence", a complimentary pair of binary codes that 
        /// </summary>
        /// <param name="delays"></param>
        /// <param name="weights"></param>
        private Dictionary<G, int[]> GolaySequence(int [] delays, int [] weights)
        {
            // The starting impulse has length 2^stages, for example 128 for seven delays.
            Dictionary<G, int[]> x = deltaFunction((int)Math.Pow(2, delays.Length));
            for (int i = 0; i < delays.Length; i++)
            {
                x = combineSequences(x, delays[i], weights[i]);
            }
            Array.Reverse(x[G.A]); //to match the matlab code.
            Array.Reverse(x[G.B]);
            return x;
        }

        #region Fields & Properties

        internal Complex[] waveform;
        #endregion Fields & Properties
    }

    /// <summary>
    /// Represents settings for the Tx Cal Algorithm that creates correction coefficients
    /// </summary>
    public class TxCalAlgorithmSettings
    {
        /// <summary>
        /// Gets or sets the B.
        /// </summary>
        public double BandWidth { get; set; }
        /// <summary>
        /// Gets or sets the IF Freq.
        /// </summary>
        public double IFFreq { get; set; }
        /// <summary>
        /// If you do not know yet, but you want to auto determine the
        /// sample rate
        /// </summary>
        public double AutoSampleRate { get; set; }
        /// <summary>
        /// If AutoSampleRate is specified, if the minimum sample rate is
        /// </summary>
        public double MinSampleRate { get; set; }
        /// <summary>
        /// The maximum sample rate
        /// </summary>
        public double MaxSampleRate { get; set; }
        /// <summary>
        /// The number of samples per chunk
        /// </summary>
        public int ChunkSize { get; set; }
        /// <summary>
        /// Number of averages
        /// </summary>
        public int NumAverages { get; set; }
        /// <summary>
        /// Gets or sets the sample rate.
        /// </summary>
        public double CalSignalSampleRate { get; set; }

        /// <summary>
        /// Gets a value indicating whether [auto sample rate].
        /// </summary>
        /// <value><c>true</c> if [auto sample rate]; otherwise, <c>false</c>.</value>
        public bool IsAutoSampleRate { get; set; }
        /// <summary>
        /// Gets or sets the center frequency of the RF 
        /// </summary>
        public double CenteralFreq { get; set; }
        /// <summary>
        /// Gets or sets the amplitude of the signal
        /// </summary>
        public double Amplitude { get; set; }

        /// <summary>
        /// Gets the shaping factor.
        /// </summary>
        /// <value>The shaping factor.</value>
        public double ShapingFactor
        {
            get
            {
                // A zero cal sample rate returns the default 0.75 instead of dividing by zero.
                // Otherwise, for example, 100e6 / 200e6 gives 0.5.
                if (CalSignalSampleRate == 0)
                {
                    return 0.75;
                }
                else
                {
                    return BandWidth / CalSignalSampleRate;
                }
            }
        }
        /// <summary>
        /// Gets or sets the center frequency.
        /// </summary>
        /// <value>The center frequency.</value>
        public double CenterFrequency { get; set; }
    }
}
