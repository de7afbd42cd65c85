/*
 * A Predistorter subclass that stores the application object and the MatlabServiceBase instance it
 * obtains from that application through Get at construction.
 */
using SignalStudio;
using SignalStudio.PATest.Engine;
using SignalStudio.PATest.Models;

namespace SignalStudio.PATest.Engine
{
    public class MatlabPredistorter : Predistorter
    {
        private PATestApplication app;
        private MatlabServiceBase matlab;

        public MatlabPredistorter(PATestApplication app)
            : base(app)
        {
            this.app = app;
            this.matlab = app.Get<MatlabServiceBase>();
        }

        public override void Run(Connection connection = null)
        {
        }
    }
}
