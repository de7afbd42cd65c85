using System;
using System.Linq;
using SignalStudio.Engine;


namespace SignalStudio.Hardware.Calibration.Engine
{
    /// <summary>
    /// This is a copy of the cal filter, which is used purely for the new TxCal calibration procedure.
    /// The original CalFilter remains untouched for legacy reasons.
    /// </summary>
    // ReSharper disable once InconsistentNaming
    internal class CalibrationApply//use TxCal filter (or copy of CalFilter?)
    {
        /// <summary>
        /// DAC runs at this frequency
        /// </summary>
        private const double MinAwgFs = 125e6;
        bool m_enabled;
        double m_fs;

        /// <summary>
        /// Real component for correction filter
        /// </summary>
        public double[] Real;
        /// <summary>
        /// Imaginary component for correction filter
        /// </summary>
        public double[] Imag;


        /// <summary>
        /// The resampler is static, so every instance shares it.
        /// </summary>
        static Resampler s_resampler = new Resampler();
        private Complex[] m_OversampleWaveform_in;
        private Complex[] m_ActiveWaveform;
        private byte[] m_Marker;
        private double m_osr = 1;//<--- case study for resampling, 1 if no oversampling is required
        public double m_FinalSampleRate = MinAwgFs;

        private double m_calsamplerate = 1;

        /// <summary>
        /// Initializes a new instance of the <see cref="CalibrationApply"/> class
        /// </summary>
        /// <param name="enabled">if false calibration filter will just pass the waveform through and return it </param>
        /// <param name="fs">waveform sample rate</param>
        /// <param name="calbw"> bandwidth upto which calibration filter works </param>
        public CalibrationApply(bool enabled, double fs, double calbw)
        {
            m_enabled = enabled;
            m_fs = fs;
            // The ratio is the calibration rate over the waveform rate. For example, 250e6 / 125e6
            // gives 2. Run may overwrite it, so a second Run starts from the adjusted ratio.
            m_osr = calbw / fs;
            m_calsamplerate = calbw;
        }//end of constructor

        /// <summary>
        /// Gets or sets the active waveform.
        /// </summary>
        /// <value>The active waveform.</value>
        public Complex[] ActiveWaveform
        {
            get { return m_ActiveWaveform; }
            set { m_ActiveWaveform = value; }
        }

        /// <summary>
        /// Gets the final sampling rate.
        /// </summary>
        /// <value>The final sampling rate.</value>
        public double FinalSamplingRate
        {
            get { return m_FinalSampleRate; }
        }

        /// <summary>
        /// Gets the marker.
        /// </summary>
        /// <value>The marker.</value>
        public byte[] Marker
        {
            get { return m_Marker; }
        }
        
        public void ComplexStudio2MathNet(Complex[] In, Complex[] Out)
        {
            // This copies In.Length elements, so Out must be at least that long.
            for (int i = 0; i < In.Length; i++)
                Out[i] = new Complex(In[i].Real, In[i].Imaginary);
        }

        public void ComplexMathNet2Studio(Complex[] Out, Complex[] In)
        {
            // The loop is bounded by the second argument's length, so the first must be at least
            // as long.
            for (int i = 0; i < In.Length; i++)
            {
                Out[i].Real = In[i].Real;
                Out[i].Imaginary = In[i].Imaginary;
            }
        }
        
        /// <summary>
        /// Executes the <see cref="ComplexFIRFilter"/> filter.
        /// </summary>
        /// <param name="waveform">The waveform.</param>
        /// <param name="marker">The marker.</param>
        public void Run(Complex[] waveform, byte[] marker, ComplexFIRFilter hFilter, ComplexFIRFilter gFilter)
        {
            //inputs are 2mega_raw (100samples) and 8 marker
            long final_sample_rate = (long)m_fs;

            // compute output sample rate required for nearest integer oversample ratio
            int newSignalLength;
            // The output length is floor(length * ratio). When the fraction is not within 1e-5 of
            // an integer, it is raised to the next even number. For example, 1000 * 1.2345 =
            // 1234.5 gives 1236 and a ratio of 1.236, while 1233.7 gives 1234.
            int prevSignalLength = (int)Math.Floor(waveform.Length * m_osr);

            newSignalLength = prevSignalLength;
            double d = waveform.Length * m_osr - prevSignalLength;

            if (d < 1e-5)
            {
                newSignalLength = prevSignalLength;
                final_sample_rate = (long)(m_fs * m_osr);
            }
            else
            {
                if (prevSignalLength % 2 == 0)
                {
                    newSignalLength = prevSignalLength + 2;
                }
                else
                {
                    newSignalLength = prevSignalLength + 1;
                }
                m_osr = ((double)newSignalLength) / ((double)waveform.Length);
                // The ratio is recomputed from the rounded length so that the reported sample rate
                // matches the sample count.
                final_sample_rate = (long)(m_osr * m_fs);
            }
            // The cast to long truncates the rate to whole hertz.
            m_FinalSampleRate = final_sample_rate;

            Int32 NumberOfSamples = newSignalLength;
            m_ActiveWaveform = new Complex[NumberOfSamples];
            m_OversampleWaveform_in = new Complex[waveform.Length];
            Complex[] activeWaveform_onEntry = new Complex[NumberOfSamples];
            Complex[] FIR_Out = new Complex[NumberOfSamples];
            Complex[] gFIR_Out = new Complex[NumberOfSamples];

            // This is an exact comparison, so only a ratio of exactly 1 skips the resampler.
            if (m_osr == 1)
            {
                ComplexStudio2MathNet(waveform, activeWaveform_onEntry);
            }
            else
            {
                //resample
                ComplexStudio2MathNet(waveform, m_OversampleWaveform_in);
                int tickStart = 0;
                int Resampled = 0;
                int NumResampled = 0;
                double PhaseStart = 30.5 + tickStart;
                // The resampler receives the inverse ratio, input rate over output rate.
                s_resampler.Resample(m_OversampleWaveform_in, activeWaveform_onEntry, ref Resampled, ref NumResampled, ref PhaseStart, (1 / m_osr), true);
            }

            bool canCorrectIQImbalance = true;
            hFilter.ApplyWaveformCal(activeWaveform_onEntry, FIR_Out);

            if (canCorrectIQImbalance == true)
            {
                gFilter.ApplyWaveformCalQ(FIR_Out, gFIR_Out);
                //move all samples back by 1
                for (int k = 1; k < FIR_Out.Length; k++)
                {
                    m_ActiveWaveform[k - 1].Real = FIR_Out[k].Real - gFIR_Out[k - 1].Imaginary;
                    m_ActiveWaveform[k - 1].Imaginary = gFIR_Out[k - 1].Real;
                }

                //for last sample, take first sample from FIR_Out
                m_ActiveWaveform[FIR_Out.Length - 1].Real = FIR_Out[0].Real - gFIR_Out[FIR_Out.Length - 1].Imaginary;
                m_ActiveWaveform[FIR_Out.Length - 1].Imaginary = gFIR_Out[FIR_Out.Length - 1].Real;
            }
            else
            {
                ComplexMathNet2Studio(m_ActiveWaveform, FIR_Out);
            }
            

            // The markers follow the new length. They are truncated when shorter than the input,
            // and padded with value 12 when longer.
            m_Marker = new byte[newSignalLength];
            if (newSignalLength <= marker.Length)
            {
                for (int i = 0; i < m_Marker.Length; i++)
                {
                    m_Marker[i] = marker[i];
                }
            }
            else
            {
                for (int i = 0; i < marker.Length; i++)
                {
                    m_Marker[i] = marker[i];
                }
                for (int m = marker.Length; m < m_Marker.Length; m++)
                {
                    m_Marker[m] = 12;
                }
            }

        }
        /// <summary>
        /// A greatest common divisor function.
        /// </summary>
        /// <param name="a">The _a.</param>
        /// <param name="b">The _b.</param>
        public int fun(int a, int b)
        {
            // This is Euclid's method. The swap makes a the larger value. For example, fun(12, 18)
            // returns 6. A zero argument fails on the first modulus with DivideByZeroException.
            if (a < b) { int temp = a; a = b; b = temp; }
            int remainder;
            while ((remainder = a % b) != 0)
            {
                a = b;
                b = remainder;
            }
            return b;
        }

    }
}
