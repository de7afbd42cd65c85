/*
 * Complex least-mean-squares adaptive filter with M taps and step size mu, run on Input against
 * the desired signal D one block at a time. The taps W and the delay line X persist across Run
 * calls, so successive blocks continue one adaptation.
 */
using System;
using System.Windows;


namespace SignalStudio.Engine
{
    public class LmsFilter : EngineBase
    {
        int M;
        double mu;
        public Complex[] D { get; set; }

        public Complex[] Input { get; set; }
        public Complex[] Output { get; set; }
        public Complex[] E { get; set; }
        public Complex[] W { get; set; }
        public Complex[] X { get; set; }

        bool firstBlock = true;

        public LmsFilter(int numberOfTaps, double mu)
        {
            this.M = numberOfTaps;
            this.mu = mu;

            this.W = new Complex[M];
            this.X = new Complex[M];
        }

        /// <summary>
        /// D and Input must be the same length. Only the first block prefills X with Input[0..M-2]
        /// in reverse and starts at index M-1, so Output and E stay zero before that index. E.g. M
        /// = 3 sets X[1]=Input[0] and X[0]=Input[1], then i=2 shifts X to {Input[2], Input[1],
        /// Input[0]}.
        /// </summary>
        public override void Run(Connection connection = null)
        {
            if (D.Length != Input.Length)
                throw new InvalidOperationException();

            if (Output == null || Output.Length != Input.Length)
            {
                Output = new Complex[Input.Length];
                E = new Complex[Input.Length];
            }

            int start = 0;
            if (firstBlock)
            {
                start = M - 1;
                for (int j = 0; j <= M - 2; j++)
                    X[M - j - 2] = Input[j];

                firstBlock = false;
            }

            for (int i = start; i < Input.Length; i++)
            {
                for (int j = X.Length - 1; j >= 1; j--)
                    X[j] = X[j - 1];

                X[0] = Input[i];

                var y = W.Multiply(X);
                E[i] = D[i] - y;

                // Tap update: W += 2·mu·e·conj(x).
                for (int j = 0; j < W.Length; j++)
                    W[j] = W[j] + 2 * mu * E[i] * X[j].Conjugate;

                Output[i] = y;
            }
        }
    }
}
