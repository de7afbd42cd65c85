using System;
using SignalStudio.PATest.Models;

namespace SignalStudio.PATest.Engine
{
    /// <summary>
    /// This class provides the engine for DPD.
    /// </summary>
    public class DpdAlgorithm : EngineBase
    {
        #region Properties

        /// <summary>
        /// Every waveform property except Output has a public setter; Output can only be produced
        /// by this class or a subclass.
        /// </summary>
        public int Iteration { get; set; }

        /// <summary>
        /// The model that holds the information related with DPD
        /// </summary>
        protected ModelBase app { get; set; }

        /// <summary>
        /// Input waveform. In most case, it is PA input waveform
        /// </summary>
        public SmallWaveform64 Input { get; set; }

        /// <summary>
        /// PA input normalized waveform. In most case, it is the same as Input
        /// </summary>
        public Complex[] NormalizedPAInput { get; set; }

        /// <summary>
        /// PA captured waveform. In most case, it is PA output waveform
        /// </summary>
        public Complex[] Captured { get; set; }

        /// <summary>
        /// Output waveform. In most cases, it is the predistorted waveform for DPD application
        /// </summary>
        public SmallWaveform64 Output { get; protected set; }

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes an instance of the DpdAlgorithm class.
        /// </summary>
        /// <param name="provider">The service provider.</param>
        public DpdAlgorithm(IServiceProvider provider) : base(provider)
        {
        }
        #endregion


        #region Methods

        public override void Run(Connection connection = null)
        {
 
        }

        #endregion
    }
}
