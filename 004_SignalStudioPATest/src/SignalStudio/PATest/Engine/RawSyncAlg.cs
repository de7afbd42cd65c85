/*
 * Coarsely aligns a PA input and output waveform by the offset that WaveformSync.RawSync finds,
 * then trims both to a common length. That length is reduced until its largest prime factor is at
 * most 839, with DecomposePrime supplying the factors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SignalStudio.Engine;

namespace SignalStudio.PATest.Engine
{
    public class RawSyncAlg
    {
        public RawSyncAlg()
        {

        }
        /// <summary>
        /// RUN THE ALGORITHM!
        /// </summary>
        /// <param name="PAinV">Input to PA</param>
        /// <param name="PAoutV">Output of PA</param>
        /// <param name="SyncPAinV">Output of raw sync: Input to PA</param>
        /// <param name="SyncPAoutV">Output of raw sync: Output of PA</param>
        public void Run(Complex[] PAinV, Complex[] PAoutV, 
            out Complex[] SyncPAinV, out Complex[] SyncPAoutV)
        {
            if (PAinV == null || PAinV.Length < 1)
            {
                throw new ArgumentNullException();
            }
            if (PAoutV == null || PAoutV.Length < 1)
            {
                throw new ArgumentNullException();
            }

            int minLength = Math.Min(PAinV.Length , PAoutV.Length);
            // The sign of d selects which waveform is skipped ahead: a positive value skips abs_d
            // samples of PAoutV, and otherwise PAinV is skipped.
            int d = WaveformSync.RawSync(PAoutV, PAinV, 0, false);
            int abs_d = Math.Abs(d);

            int SyncLength = minLength- abs_d;

            int[] decomp = DecomposePrime(SyncLength);
            // Example: 1009 is prime, so its last factor becomes 1008, and 1008 = 2^4*3^2*7 ends
            // the loop; 1706 = 2*853 becomes 2*852 = 1704 = 2^3*3*71. Lowering a factor only
            // shrinks the product, so SyncLength never exceeds minLength - abs_d and the offset
            // copies below stay in range.
            while (decomp[decomp.Length - 1] > 839)
            {
                decomp[decomp.Length - 1] = decomp[decomp.Length - 1] - 1;
                SyncLength = 1;
                for (int i = 0; i < decomp.Length; i++)
                {
                    SyncLength *= decomp[i];
                }
                decomp = DecomposePrime(SyncLength);
            }
            SyncPAinV = new Complex[SyncLength];
            SyncPAoutV = new Complex[SyncLength];
            if (d > 0)
            {
                for (int i = 0; i < SyncLength; i++)
                {
                    SyncPAinV[i].Real = PAinV[i].Real;
                    SyncPAinV[i].Imaginary = PAinV[i].Imaginary;
                }
                for (int i = 0; i < SyncLength; i++)
                {
                    SyncPAoutV[i].Real = PAoutV[abs_d + i].Real;
                    SyncPAoutV[i].Imaginary = PAoutV[abs_d + i].Imaginary;
                }
            }
            else
            {
                for (int i = 0; i < SyncLength; i++)
                {
                    SyncPAoutV[i].Real = PAoutV[i].Real;
                    SyncPAoutV[i].Imaginary = PAoutV[i].Imaginary;
                }
                for (int i = 0; i < SyncLength; i++)
                {
                    SyncPAinV[i].Real = PAinV[abs_d + i].Real;
                    SyncPAinV[i].Imaginary = PAinV[abs_d + i].Imaginary;
                }
            }
               
           
        }
        /// <summary>
        /// Factors n by trial division and returns the prime factors in ascending order, so the
        /// last element is the largest; 12 gives [2,2,3]. Values below 2 give an empty array.
        /// </summary>
        private int[] DecomposePrime(int n)
        {
           
          List<int> lst = new List<int>();

            for (int i = 2; n > i; i++)
            {
                while (n % i == 0)
                {
                    n /= i;
                    lst.Add(i);
                }
            }

            
            if (n > 1)
                lst.Add(n);

                return lst.ToArray();
       }
    }
}
