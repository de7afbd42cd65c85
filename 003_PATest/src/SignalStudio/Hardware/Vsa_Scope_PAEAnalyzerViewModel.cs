/*
 * Checks the model's connection, tries one connect followed by a half-second pause when it is
 * down, then reports the state read afterwards.
 */
using SignalStudio.Hardware;
using SignalStudio.Hardware.MultiChannelAnalyzer;
using System.Threading;

namespace SignalStudio.HardWare
{
    public class Vsa_Scope_PAEAnalyzerViewModel : HardwareViewModel
    {
        public Vsa_Scope_PAEAnalyzerViewModel(PAEAnalyzerModel model) : base(model) { }

        public override bool CheckConnection()
        {
            if (!Model.IsConnected)
            {
                DoConnect();
                Thread.Sleep(500);
            }

            return Model.IsConnected;
        }
    }
}
