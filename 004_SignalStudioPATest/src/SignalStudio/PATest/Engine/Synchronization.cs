/*
 * Aligns a reference waveform with a measured signal in two stages and reports their amplitude
 * ratio. Initialize must run before Run: it sets the window length and start offset, chooses
 * whether the reference gets rescaled, and sizes a reusable reference buffer. Run copies a window
 * of the reference into that buffer, wrapping around when the reference is short, and optionally
 * scales it to the target power. It then runs raw sync, stores the raw-synced pair and the gain,
 * and passes the pair to fine sync for the final outputs.
 */
using System;

namespace SignalStudio.PATest.Engine
{
    public class Synchronization
    {
        RawSyncAlg m_RawSync;
        FineSyncAlg m_FineSync;
        PhaseErrorCompensation m_PhaseCompenstion;
        int m_ProcessLength;
        int m_SigOffset;
        Complex[] m_AfterRawSyncRefV = null;
        double m_InputRefPowerInDbm;
        bool m_beScale;
        bool m_bPowerBackoff;
        double m_Threshold;
        Complex[] m_AfterRawSyncSigV = null;
        public Complex[] AfterRawSyncRefV
        {
            get { return m_AfterRawSyncRefV; }
            set { m_AfterRawSyncRefV = value; }
        }

       public Complex[] AfterRawSyncSigV
        {
            get { return m_AfterRawSyncSigV; }
            set { m_AfterRawSyncSigV = value; }
        }
        double m_AmplitudeGain;
        public double AmplitudeGain
        {
            get { return m_AmplitudeGain; }
            set { m_AmplitudeGain = value; }
        }

        Complex[] m_InputRefV;

        public Synchronization(bool bPowerBackoff,double threshold)
        {
            m_bPowerBackoff = bPowerBackoff;
            m_Threshold = threshold;
            m_RawSync = new RawSyncAlg();
            m_FineSync = new FineSyncAlg();
            m_PhaseCompenstion = new PhaseErrorCompensation();
        }

        /// <summary>
        /// Using this overload turns scaling on, so Run rescales the reference window to
        /// inRefPowerInDbm before syncing.
        /// </summary>
        public void Initialize(int processLength, int sigOffset,double inRefPowerInDbm)
        {
                m_ProcessLength = processLength;
                m_SigOffset = sigOffset;
                m_InputRefPowerInDbm = inRefPowerInDbm;
                m_beScale = true;

                // The buffer is reallocated only when the length changes, so repeated runs with
                // one length reuse and overwrite the same array.
                if(m_InputRefV==null||m_InputRefV.Length!=m_ProcessLength) //used for create reference array
                {
                     m_InputRefV = new Complex[m_ProcessLength];  
                }
        }

        /// <summary>
        /// Using this overload turns scaling off; any power stored by the other overload stays but
        /// is not applied.
        /// </summary>
        public void Initialize(int processLength, int sigOffset)
        {
            m_ProcessLength = processLength;
            m_SigOffset = sigOffset;

            m_beScale = false;
            if (m_InputRefV==null|| m_InputRefV.Length!=m_ProcessLength)
            {
                m_InputRefV = new Complex[m_ProcessLength];
            }
        }


        public void Run(Complex[] inRefV, Complex[] inSigV, out Complex[] outRefV, out Complex[] outSigV)
        {
            if (inRefV == null || inSigV == null || m_InputRefV == null)
            { throw new ArgumentNullException(); }

            if (m_InputRefV.Length < m_ProcessLength || inSigV.Length < m_ProcessLength)
            { throw new ArgumentOutOfRangeException(); }

           
            int inRefLength = inRefV.Length;
            // When the reference is too short, indices wrap modulo its length. For example, with
            // length 100, process length 80 and offset 40, the copy reads indices 40..99 and then
            // 0..19.
            if (inRefLength < m_ProcessLength + m_SigOffset)
            { // the length of reference signal may not be enough that the reference waveform is not complete

                int tempLength = inRefV.Length;
                for (int i = 0; i < m_ProcessLength; i++)
                {
                    m_InputRefV[i].Real = inRefV[(m_SigOffset + i) % tempLength].Real;
                    m_InputRefV[i].Imaginary = inRefV[(m_SigOffset + i) % tempLength].Imaginary;
                }
            }
            else //reference signal has enough length
            {
                // Array.Copy is valid here because this branch guarantees that offset plus process
                // length fits inside inRefV.
                Array.Copy(inRefV, m_SigOffset, m_InputRefV, 0, m_ProcessLength);
            }
           
            // Scaling happens in place on the reusable buffer, so the caller's inRefV is never
            // modified.
            if (m_beScale)
            { AdjustReferencePower(ref m_InputRefV); }

            m_RawSync.Run(m_InputRefV, inSigV, out m_AfterRawSyncRefV, out m_AfterRawSyncSigV);
            double refPower = m_AfterRawSyncRefV.Power();
            double sigPower = m_AfterRawSyncSigV.Power();
            // The power ratio becomes an amplitude ratio through the square root. For example, a
            // signal power of 4 over a reference power of 1 gives a gain of 2.
            AmplitudeGain = Math.Sqrt(sigPower / refPower);
            FineSync(m_AfterRawSyncRefV, m_AfterRawSyncSigV, out outRefV, out outSigV);
        }

        /// <summary>
        /// Fine sync is reinitialized on every call with the current length, so the two input
        /// arrays must have the same length. Null inputs and unequal lengths both throw before any
        /// work is done.
        /// </summary>
        void FineSync(Complex[] refV, Complex[] sigV, out Complex[] outrefV, out Complex[] outsigV)
        {
            if (sigV == null || refV == null || sigV.Length != refV.Length)
            { throw new ArgumentNullException(); }

            int length = sigV.Length;
            m_FineSync.Initialize(length,m_bPowerBackoff,m_Threshold);
            m_FineSync.Run(sigV, refV);

            outrefV = m_FineSync.SychronizedRefSignal;
            outsigV = m_FineSync.AjustedSignalV;
        }


        /// <summary>
        /// CalculatePAPR's mean power is treated as a dB value. The gap to the target is turned
        /// into a linear amplitude factor with 10^(Δ/20). For example, a target of -10 and a mean
        /// of -16 give Δ = 6 dB and a factor of about 1.995. Run ignores the returned length.
        /// </summary>
        int AdjustReferencePower(ref Complex[] inputV)
        {
            double max, meanPower;

            StaticMethods.CalculatePAPR(inputV, out max, out meanPower);
            double amplitudeRatio = Math.Pow(10, (m_InputRefPowerInDbm - meanPower) / 20.0);
            int length = inputV.Length;
            for (int i = 0; i < length; ++i)
            {
                inputV[i].Real = inputV[i].Real * amplitudeRatio;
                inputV[i].Imaginary = inputV[i].Imaginary * amplitudeRatio;
            }

            return length;
        }
    }
}
