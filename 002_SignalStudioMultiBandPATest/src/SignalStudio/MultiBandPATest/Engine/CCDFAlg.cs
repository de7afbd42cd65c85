/*
 * Turns an interleaved I/Q waveform into CCDF curves and a seven-value summary per curve, using
 * CCDFCal for the statistics and TDFDWave for display caches. After a successful CalculateCCDF,
 * CcdfTrace holds the dB curves and CcdfList holds the matching summaries. The overload without
 * markers marks every IQ pair.
 */
namespace SignalStudio.MultiBandPATest.Engine
{
    public class CCDFAlg
    {
        private TDFDWave m_Waveform;
        private CCDFCal m_Ccdf;
        private double[][] m_CcdfTrace;
        private double[][] m_CcdfList;

        public CCDFAlg() 
        {
            m_Waveform = new TDFDWave();
            m_Ccdf = new CCDFCal();
        }

        public double[][] CcdfTrace
        {
            set
            {
                this.m_CcdfTrace = value;
            }
            get
            {
                return this.m_CcdfTrace;
            }
        }

        public double[][] CcdfList
        {
            set
            {
                this.m_CcdfList = value;
            }
            get
            {
                return this.m_CcdfList;
            }
        }

        public void CalculateCCDF(double[] waveform, byte[] mkrs)
        {
            // 포인트 개수가 너무 적으면 보류
            if (waveform == null || waveform.Length < 10)
                return;

            double maxpoint = 0;

            // Skips the waveform when the maximum reported through maxpoint is below 1E-7. Like
            // the length check, this returns without touching CcdfTrace or CcdfList, so earlier
            // results stay.
            PATestStaticMethods.FindStretchFactor(waveform, ref maxpoint);
            if (maxpoint < 0.0000001)
                return;

            m_Waveform.calculatePowerCash(waveform);
            m_Waveform.calculateIQCash(waveform);
            // Resolution 20 gives curves of 20 × 20 + 1 = 401 points, one per 0.05 dB. Curve 0
            // uses all points and curve 1 uses only the marked ones.
            m_Ccdf.calculateCCDF(waveform, mkrs, 20);
            if (m_Ccdf.RMS[1] == 0)
            {
                m_CcdfTrace = null;
                m_CcdfList = null;
                return;
            }
            m_CcdfTrace = m_Ccdf.CurveData;
            m_CcdfList = new double[m_CcdfTrace.Length][];
            
            if (m_CcdfTrace[0] != null)
            {
                for (int i = 0; i < m_CcdfTrace.Length; i++)
                {
                    m_CcdfList[i] = new double[7];
                    int Mx = m_CcdfTrace[i].Length;

                    for (int j = 0; j < 6; j++)
                    {
                        double RealCCDF = m_Ccdf.Result[i][j];
                        // Result holds, for each threshold, the last bin whose CCDF reaches it.
                        // Here that bin is scaled to 0..20 dB, so with 401 points, index 80
                        // becomes 20 × 80 / 400 = 4 dB.
                        if (RealCCDF == 0)
                            m_CcdfList[i][j] = 0;
                        else if (RealCCDF == Mx - 1)
                            m_CcdfList[i][j] = 20;
                        else if (RealCCDF >= 0)
                            m_CcdfList[i][j] = 20 * RealCCDF / (Mx - 1);
                        else
                            m_CcdfList[i][j] = -1;
                    }

                    m_CcdfList[i][6] = m_Ccdf.PeakRatio[i];
                }
            }
        }

        public void CalculateCCDF(double[] waveform)
        {
            byte[] mkr = new byte[waveform.Length / 2]; //IQ 개수 만큼 마커 배열 만든뒤 전체 선택처리
            for (int i = 0; i < mkr.Length; i++)
            {
                mkr[i] = 1;
            }
            CalculateCCDF(waveform, mkr);
        }
    }
}
