using System;
using SignalStudio.PATest.Models;

namespace SignalStudio.PATest.Engine
{
    /// <summary>
    /// Applies a memory polynomial or Volterra series DPD model from a coefficient file to a waveform
    /// (<see cref="MemoryPredistorter"/>): the waveform is brought to the average amplitude that the model was
    /// extracted at (its scale), then predistorted.
    /// </summary>
    public class DpdMemoryModelApplyEngine
    {
        private MemoryPredistorter m_Predistorter;

        public DpdMemoryModelApplyEngine()
        {
        }

        /// <summary>
        /// Sets the model.
        /// </summary>
        /// <param name="modelType">The type of the model.</param>
        /// <param name="scale">The average amplitude the model takes its input at; 0 to take the waveform as it is.</param>
        /// <param name="memoryOrder">The memory order.</param>
        /// <param name="nonlinearOrder">The nonlinear order.</param>
        /// <param name="crossTermOrder">The cross term order.</param>
        /// <param name="oddOrdersOnly">True if the model has the odd orders only.</param>
        /// <param name="coefficients">The coefficients.</param>
        public void Initialize(DpdPAModelEnum modelType, double scale, int memoryOrder, int nonlinearOrder,
                               int crossTermOrder, bool oddOrdersOnly, Complex[] coefficients)
        {
            // The flag is inverted for the last argument: odd orders only passes 0, otherwise 1.
            m_Predistorter = new MemoryPredistorter(null, modelType, memoryOrder, nonlinearOrder, crossTermOrder,
                                                    oddOrdersOnly ? 0 : 1);
            // A scale of 0 hands the waveform to the model unscaled.
            m_Predistorter.ScaleFactor = scale;
            m_Predistorter.Coefficients = coefficients;
        }

        /// <summary>
        /// Predistorts a waveform.
        /// </summary>
        /// <param name="waveform">The waveform.</param>
        /// <returns>Returns the predistorted waveform.</returns>
        public Complex[] Predistort(Complex[] waveform)
        {
            // Predistort before Initialize always throws here; a null waveform fails at its
            // Length.
            if (m_Predistorter == null)
            {
                throw new InvalidOperationException("No DPD model is set.");
            }

            // The samples are copied into a fresh array, so whatever the predistorter does to its
            // input never reaches the caller's array.
            Complex[] input = new Complex[waveform.Length];
            Array.Copy(waveform, input, waveform.Length);
            // The marker array must match the sample count; it is left all zero.
            m_Predistorter.Input = new SmallWaveform64(input, new byte[input.Length]);
            m_Predistorter.Run();
            return m_Predistorter.Output.IQArray();
        }
    }
}
