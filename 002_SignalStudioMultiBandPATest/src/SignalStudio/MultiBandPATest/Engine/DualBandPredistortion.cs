/*
 * Applies a fitted dual-band model to one band: it builds a basis matrix from MainBandSig and
 * NeighberBandSig and multiplies it by DpdModel to fill Output. RunOnce does this in a single pass
 * over the whole waveform. Run works in blocks of up to 5000 samples and prefixes each block with
 * the MemoryOrder + 1 samples before it, so the memory terms see real history. Run also treats the
 * waveform as periodic by wrapping from its end back to its start. Both methods return quietly if
 * any input is null, and both throw if the two bands differ in length or if DpdModel's length does
 * not match the orders.
 */
using System;

namespace SignalStudio.MultiBandPATest.Engine
{
    public class DualBandPredistortion : Predistorter
    {
        private int m_MemoryOrder;
        private int m_NonlinearOrder;

        public DualBandPredistortion(int MemoryOrder, int NonlinearOrder)
        {
            m_MemoryOrder = MemoryOrder;
            m_NonlinearOrder= NonlinearOrder;
        }

        private int getCoefLen(int MemoryOrder, int NonlinearOrder)
        {
            // For nonlinear order K and memory order M, the length is (K-1)(K+2)(M+1)/2 + M + 1;
            // for example, K=3 and M=2 give 2*5*3/2 + 3 = 18. (K-1)(K+2) is always even, so the
            // division never truncates.
            int coef_len = (NonlinearOrder - 1) * (NonlinearOrder + 2) * (MemoryOrder + 1) / 2 + MemoryOrder + 1;
            return coef_len;
        }

        public void RunOnce(SignalStudio.Connection connection = null)
        {
            if ((MainBandSig == null) || (NeighberBandSig == null) || (DpdModel == null))
                return;

            if (MainBandSig.Length != NeighberBandSig.Length)
                throw new Exception("The waveforms of Band1 and Band2 should have the same length!");
            
            int modelCoefLen = getCoefLen(m_MemoryOrder, m_NonlinearOrder);

            if (modelCoefLen != DpdModel.Length)
                throw new InvalidSettingException("Input a wrong Dual-Band DPD model.");

            int sampleLen = MainBandSig.Length;
            // A fresh Output is allocated on every call, whereas Run reuses the buffer when its
            // length matches.
            m_Output = new Complex[sampleLen];

            Complex[] basisFunc = new Complex[sampleLen * modelCoefLen];
            // The basis matrix spans the whole waveform, with sampleLen * modelCoefLen entries, so
            // its memory grows with the signal length; Run bounds this by working in blocks.
            MemoryPolynomial.DualBand_MP(basisFunc, MainBandSig, NeighberBandSig, m_NonlinearOrder, m_MemoryOrder, sampleLen);
            MatrixOperation.MultiplyMatrix(basisFunc, DpdModel, ref m_Output, sampleLen, modelCoefLen);
        }

        public override void Run(SignalStudio.Connection connection = null)
        {
            if ((MainBandSig == null) || (NeighberBandSig == null) || (DpdModel == null))
                return;

            if(MainBandSig.Length != NeighberBandSig.Length)
                throw new Exception("The waveforms of Band1 and Band2 should have the same length!");
            Complex[] mainBandSig_temp;
            Complex[] neighberBandSig_temp;
            Complex[] resp_temp;
            Complex[] basisFunc;

            int modelCoefLen = getCoefLen(m_MemoryOrder, m_NonlinearOrder);

            if (modelCoefLen != DpdModel.Length)
                throw new InvalidSettingException("Input a wrong Dual-Band DPD model.");

            int sampleLen = MainBandSig.Length;
            if ((m_Output == null) || (m_Output.Length != sampleLen))
                m_Output = new Complex[sampleLen];

            // The block size is 5000 samples, or the whole signal when the signal is shorter, in
            // which case there is one block and no remainder.
            int runSampleLen = 5000;
            if (sampleLen < runSampleLen)
                runSampleLen = sampleLen;

            // nruns counts the full blocks and lenLast the remainder; for example, 12000 samples
            // give nruns 2 and lenLast 2000.
            int nruns = (int)Math.Floor((double)sampleLen / runSampleLen);
            int lenLast = sampleLen - nruns * runSampleLen;

            // Signals shorter than MemoryOrder + 1 samples are rejected, because the history
            // prefix is copied from the signal itself.
            if (runSampleLen < m_MemoryOrder + 1)
            {
                throw new System.ArgumentException();
            }

            // The working buffers hold one block plus MemoryOrder + 1 history samples and are
            // reused by every block.
            int runSampleLen_temp = runSampleLen + m_MemoryOrder + 1;
            mainBandSig_temp = new Complex[runSampleLen_temp];
            neighberBandSig_temp = new Complex[runSampleLen_temp];
            resp_temp = new Complex[runSampleLen_temp];
            basisFunc = new Complex[runSampleLen_temp * modelCoefLen];

            int memIndex = m_MemoryOrder + 1;

            // For the first block, the history is the last memIndex samples of the waveform,
            // followed by the block itself.
            Array.Copy(MainBandSig, sampleLen - memIndex, mainBandSig_temp, 0, memIndex);
            Array.Copy(MainBandSig, 0, mainBandSig_temp, memIndex, runSampleLen);

            Array.Copy(NeighberBandSig, sampleLen - memIndex, neighberBandSig_temp, 0, memIndex);
            Array.Copy(NeighberBandSig, 0, neighberBandSig_temp, memIndex, runSampleLen);

            MemoryPolynomial.DualBand_MP(basisFunc, mainBandSig_temp, neighberBandSig_temp, m_NonlinearOrder, m_MemoryOrder, runSampleLen_temp);
            MatrixOperation.MultiplyMatrix(basisFunc, DpdModel, ref resp_temp, runSampleLen_temp, modelCoefLen);
            // The first memIndex result rows belong to the history samples and are dropped.
            Array.Copy(resp_temp, memIndex, m_Output, 0, runSampleLen);

            int startPos = 0;
            int lastEndPos = 0;
            for (int num = 1; num < nruns; num++)
            {
                // Later full blocks take their history from the samples just before them; for
                // example, with memIndex 3, block 1 reads samples 4997 to 9999 and writes Output
                // from index 5000.
                startPos = num * runSampleLen - memIndex;
                lastEndPos = num * runSampleLen;
                Array.Copy(MainBandSig, startPos, mainBandSig_temp, 0, runSampleLen_temp);
                Array.Copy(NeighberBandSig, startPos, neighberBandSig_temp, 0, runSampleLen_temp);
                MemoryPolynomial.DualBand_MP(basisFunc, mainBandSig_temp, neighberBandSig_temp, m_NonlinearOrder, m_MemoryOrder, runSampleLen_temp);
                MatrixOperation.MultiplyMatrix(basisFunc, DpdModel, ref resp_temp, runSampleLen_temp, modelCoefLen);
                Array.Copy(resp_temp, memIndex, m_Output, lastEndPos, runSampleLen);
            }

            // For the partial last block, the history and the lenLast remaining samples are
            // followed by samples from the waveform's start, so the buffer keeps its full length.
            // For example, 12000 samples with memIndex 3 read 9997 to 11999, then 0 to 2999, and
            // write Output 10000 to 11999.
            if (lenLast != 0)
            {
                startPos = nruns * runSampleLen - memIndex;
                lastEndPos = nruns * runSampleLen;

                Array.Copy(MainBandSig, startPos, mainBandSig_temp, 0, memIndex + lenLast);
                Array.Copy(NeighberBandSig, startPos, neighberBandSig_temp, 0, memIndex + lenLast);

                Array.Copy(MainBandSig, 0, mainBandSig_temp, memIndex + lenLast, runSampleLen - lenLast);
                Array.Copy(NeighberBandSig, 0, neighberBandSig_temp, memIndex + lenLast, runSampleLen - lenLast);

                MemoryPolynomial.DualBand_MP(basisFunc, mainBandSig_temp, neighberBandSig_temp, m_NonlinearOrder, m_MemoryOrder, runSampleLen_temp);
                MatrixOperation.MultiplyMatrix(basisFunc, DpdModel, ref resp_temp, runSampleLen_temp, modelCoefLen);
                Array.Copy(resp_temp, memIndex, m_Output, lastEndPos, lenLast);
            }
        }
    }
}
