
/*
 * Holds the inputs of a predistortion step (the main and neighbouring band signals and the model
 * coefficients) plus its Output array. Run does nothing here, so subclasses fill Output.
 */
namespace SignalStudio.MultiBandPATest.Engine
{
    public class Predistorter : EngineBase
    {
        protected Complex[] m_Output;
  
        public Complex[] MainBandSig { get; set; }
        public Complex[] NeighberBandSig { get; set; }
        public Complex[] DpdModel { get; set; }
  
        public Complex[] Output { get { return this.m_Output; } set { this.m_Output = value; } }

        public Predistorter() { }

        public override void Run(Connection connection = null) { }       

    }
}
