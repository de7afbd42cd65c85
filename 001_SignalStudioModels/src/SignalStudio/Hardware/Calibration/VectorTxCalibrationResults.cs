/*
 * Holds calibration outputs as settable properties and exports the gImp and hImp arrays to a
 * comma-separated text file headed by a sample rate.
 */
using System;
using System.Globalization;
using System.IO;

namespace SignalStudio.Hardware.Calibration
{
    public class VectorTxCalibrationResults
    {
        public bool Ok { get; set; }

        public bool Warning { get; set; }

        public bool OverloadDuringCal { get; set; }

        public string PostCalAssessment { get; set; }

        public string HardwareDescription { get; set; }

        public Complex[] UnsortedMainCorr { get; set; }

        public Complex[] Xm { get; set; }

        public Complex[][] Xa { get; set; }

        public Complex[][] Xb { get; set; }

        public Complex[][] X1 { get; set; }

        public Complex[][] X2 { get; set; }

        public Complex[] Gnum { get; set; }

        public Complex[] Gdem { get; set; }

        public Complex[] Gest { get; set; }

        public Complex[] Hest2mean { get; set; }

        public double[] H2 { get; set; }

        public Complex[] GComp { get; set; }

        public Complex[] Gest1 { get; set; }

        public Complex[] Gest2 { get; set; }

        public Complex[] GestAvg { get; set; }

        public double FrequencyError { get; set; }

        public double QuadratureError { get; set; }

        public Complex[] gImp { get; set; }

        public Complex[] hImp { get; set; }

        public string TmpCoeffsFile { get; set; }

        public bool TmpCalFilesSaved { get; set; }

        public double CalibrationSampleRate { get; set; }

        public double CenterFrequency { get; set; }

        public Complex[] HComp { get; set; }

        public void Export(string fileName, double sampleRate)
        {
            // Null or empty names are rejected before any directory is created.
            if (string.IsNullOrEmpty(fileName))
            {
                throw new System.InvalidOperationException("The file name is empty.");
            }
            VectorTxCalibrationResults calResult = this;
            string fullPath = System.IO.Path.GetFullPath(fileName);
            StaticMethods.CreateDirectory(System.IO.Path.GetDirectoryName(fullPath));
            // A StreamWriter opened on a path replaces any existing file, and the using block
            // closes it even if a write throws.
            using (System.IO.StreamWriter streamWriter = new System.IO.StreamWriter(fullPath))
            {
                streamWriter.WriteLine(sampleRate.ToString(CultureInfo.InvariantCulture));
                for (int i = 0; i < calResult.hImp.Length; i++)
                {
                    streamWriter.WriteLine(calResult.gImp[i].Real.ToString(CultureInfo.InvariantCulture) + "," + calResult.gImp[i].Imaginary.ToString(CultureInfo.InvariantCulture) + ", " + calResult.hImp[i].Real.ToString(CultureInfo.InvariantCulture) + "," + calResult.hImp[i].Imaginary.ToString(CultureInfo.InvariantCulture));
                }
            }
        }
    }
}
