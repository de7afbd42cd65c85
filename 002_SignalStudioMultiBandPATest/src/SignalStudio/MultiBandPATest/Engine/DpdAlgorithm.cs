
/*
 * Holds the shared state for fitting a dual-band predistortion model: the captured input and
 * output samples of each band, and the coefficient arrays that a fit fills. Run does nothing here,
 * so subclasses supply the work.
 */
namespace SignalStudio.MultiBandPATest.Engine
{
    public class DpdAlgorithm : EngineBase
    {
        protected Complex[] m_Band1_Coef;
        protected Complex[] m_Band2_Coef;

        public Complex[] Band1Out { get; set; }
        public Complex[] Band2Out { get; set; }

        public Complex[] Band1In { get; set; }
        public Complex[] Band2In { get; set; }

        public Complex[] Band1_Coef { get { return this.m_Band1_Coef; } set { this.m_Band1_Coef = value; } }
        public Complex[] Band2_Coef { get { return this.m_Band2_Coef; } set { this.m_Band2_Coef = value; } }

        public DpdAlgorithm() { }

        public override void Run(Connection connection = null) { }
    }
}
