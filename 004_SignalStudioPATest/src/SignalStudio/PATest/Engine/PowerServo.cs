/*
 * Adjusts the signal generator in a closed loop so that the PA output power reaches a target. Go
 * repeatedly measures channel power at the analyzer and converts it to PA output and input levels
 * using the PA model's losses. It then shifts the generator amplitude by the remaining difference
 * until that difference falls within the power tolerance or the iteration limit is reached.
 * Measurements go through a ChannelPowerMeasurement created once in the constructor.
 */
using SignalStudio.PATest.Models;
using SignalStudio.PATest.Measurement;
using SignalStudio.PATest.Measurement.ChannelPower;
using SignalStudio.Hardware;

namespace SignalStudio.PATest.Engine
{
    public class PowerServo
    {
        private PATestApplication m_Application = null;

        private WaveformGenerator m_WaveformGenerator = null;

        private double m_PowerTolerance = 0;
        private int m_MaxIterationNumber;

        private ChannelPowerMeasurement m_ChpMeas = null;

        public PowerServo(PATestApplication app, WaveformGenerator wg, int maxIterNum)
        {
            m_Application = app;
            m_WaveformGenerator = wg;

            // Read once at construction, so a later change to PowerTolerance does not affect this
            // instance.
            m_PowerTolerance = m_Application.PAModel.PowerTolerance;

            m_MaxIterationNumber = maxIterNum;

            m_ChpMeas = new ChannelPowerMeasurement(m_Application);


        }

        /// <summary>
        /// Returns true whenever it does not throw. resultPower gets the PA output measured in the
        /// last iteration, taken before that iteration's amplitude change; with a limit of 0 no
        /// measurement runs and resultPower becomes 0.
        /// </summary>
        public bool Go(Connection connection, double targetPower, ref double resultPower)
        {
            double origMagnitude = 0;
            
            double deltaPower = 0;

            double iniSgAmp = 0;

            double paOutputPower = 0;

            double paGain = 0;

            m_Application.Log.WriteLine(System.Diagnostics.TraceLevel.Info, "--- --- --- Power Servo Start --- --- --- ");

            // Iterative for 1 to N
            for (int i = 0; i < m_MaxIterationNumber; i++)
            {
                // PA input = generator amplitude - LossIn, PA output = measured + LossOut, gain =
                // output - input, and correction = target - output. For example, generator 0 dBm,
                // LossIn 1, measured 28, LossOut 1 and target 30 give input -1, output 29, gain 30
                // and a correction of +1 dB.
                iniSgAmp = (m_Application.PlaybackManager.CurrentModel.Amplitude - m_Application.PAModel.LossIn);
                // Get a measurement for setting power to PA input.
                origMagnitude = MeasurePower(connection);

                paOutputPower = origMagnitude + m_Application.PAModel.LossOut;
                paGain = paOutputPower - iniSgAmp;

                deltaPower = targetPower - paOutputPower;
                // A gain of zero or less means no amplified signal reached the analyzer, so the
                // servo stops with an exception.
                if (paGain <= 0)
                {
                    m_Application.Log.WriteLine(System.Diagnostics.TraceLevel.Error, "No amplified signal is received by signal analyzer. The possible reasons but not limited to are as below. The instruments and PA are not connected. The frequency is incorrect.");
                    throw new System.InvalidOperationException();
                }

                // Only upward corrections above 10 dB abort; large downward corrections are
                // applied.
                if(deltaPower>10)
                {

                    m_Application.Log.WriteLine(System.Diagnostics.TraceLevel.Error, "The power adjustment is greater than 10dB. In case to burn out the PA, the measurement is stopped. Please properly set Loss In, Loss Out and PA Gain.");
                    throw new System.InvalidOperationException();
                
                }

                m_Application.Log.WriteLine(System.Diagnostics.TraceLevel.Info, "PA gain : " + paGain + "dB");
                double sgAmplitude = m_Application.PlaybackManager.CurrentModel.Amplitude;
                m_Application.Log.WriteLine(System.Diagnostics.TraceLevel.Info, "SG's output power is " + sgAmplitude + " dBm");
                m_Application.Log.WriteLine(System.Diagnostics.TraceLevel.Info, "PA input power is " + iniSgAmp + " dBm");
                m_Application.Log.WriteLine(System.Diagnostics.TraceLevel.Info, "The measured power is " + origMagnitude + " dBm");
                m_Application.Log.WriteLine(System.Diagnostics.TraceLevel.Info, "PA output power is " + paOutputPower + " dBm");
                m_Application.Log.WriteLine(System.Diagnostics.TraceLevel.Info, "The adjusted power is " + deltaPower + " dB");


                // The loop stops once the correction is below the tolerance; otherwise the
                // generator amplitude moves by the correction and is sent to the instrument before
                // measuring again.
                if (System.Math.Abs(deltaPower) < m_PowerTolerance)
                {
                    break;
                }

               
                m_Application.PlaybackManager.CurrentModel.Amplitude = m_Application.PlaybackManager.CurrentModel.Amplitude + deltaPower;

                m_WaveformGenerator.SetPower(connection);
            }

            // The comparison is strict, so a final difference exactly equal to the tolerance gives
            // no warning.
            if (System.Math.Abs(deltaPower) > m_PowerTolerance)
            {
                m_Application.Log.WriteLine(System.Diagnostics.TraceLevel.Warning, "The output power of PA fails to be converged into the range defined by Power Tolerance. " + "The final difference between PA output power and the target power is " + deltaPower + "dB");
            }

            m_Application.Log.WriteLine(System.Diagnostics.TraceLevel.Info, "--- --- --- Power Servo End --- --- --- ");




            resultPower = paOutputPower;

            return true;
        
        }



        private double MeasurePower(Connection connection)
        {
            m_ChpMeas.Run(connection);

            return m_ChpMeas.Result;
        }

    }
}
