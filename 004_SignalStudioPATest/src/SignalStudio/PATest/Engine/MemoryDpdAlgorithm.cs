/*
 * Runs memory-polynomial predistortion for one iteration. The extractor fits coefficients from the
 * normalized PA input and the captured output, and the fit is checked by logging an NMSE. The
 * input is power-aligned and then passed through a predistorter carrying those coefficients to
 * produce Output. The coefficients and model settings are stored under DPD_ keys.
 */
using System;
using System.Linq;
using SignalStudio;
using SignalStudio.Engine;
using SignalStudio.PATest.Models;

namespace SignalStudio.PATest.Engine
{
    public class MemoryDpdAlgorithm: DpdAlgorithm
    {
        public MemoryExtractor Extractor { get; private set; }
        public MemoryPredistorter Predistorter { get; private set; }
        private int _memoryOrder;
        private int _nonlinearOrder;
        private int _crossTermOrder;
        private int _nonlinearOrderSelection;
        private DpdPAModelEnum _modelType;

        public bool PowerBackoff { get; private set; }

        public MemoryDpdAlgorithm(IServiceProvider provider, DpdPAModelEnum modelType, ModelIdentificationAlgorithmEnum  modelIdentificationAlgorithm, int memoryOrder, int nonlinearOrder, int crossTermOrder, int nonlinearOrderSelection, bool powerBackoff, double threshold) : base(provider)
        {
            PowerBackoff = powerBackoff;
            Extractor = new MemoryExtractor(provider, modelType, modelIdentificationAlgorithm, memoryOrder, nonlinearOrder, crossTermOrder ,nonlinearOrderSelection,false, threshold);
            Predistorter = new MemoryPredistorter(provider, modelType,  memoryOrder, nonlinearOrder, crossTermOrder, nonlinearOrderSelection);
            // The provider must also be a ModelBase, since Run reaches Storage through it.
            app = (ModelBase)provider;
            _modelType = modelType;
            _memoryOrder = memoryOrder;
            _nonlinearOrder = nonlinearOrder;
            _crossTermOrder = crossTermOrder;
            _nonlinearOrderSelection = nonlinearOrderSelection;
        }

        public override void Run(Connection connection = null)
        {
            Extractor.Reference = NormalizedPAInput;
            Extractor.Captured = Captured;
            Extractor.Run();
            VerifyDPDExtract(Extractor);
            Predistorter.Coefficients = Extractor.DPD_Coeficients;
            // The scale aligns the input's level with the extractor's amplitude-adjusted signal,
            // honouring the power-backoff flag and the extractor's threshold.
            var scale = StaticMethods.PowerAlignment(this.Input.IQArray(), Extractor.AmplitudeAjustedSigV, PowerBackoff, Extractor.Threshold);
            // The amplified samples are wrapped with the input's original markers and header, so
            // only the IQ data changes.
            SmallWaveform64 tempWf = new SmallWaveform64(StaticMethods.Amplify(this.Input.IQArray(), scale, this.Input.IQArray().Length), this.Input.MarkerArray());

            tempWf.CopyHeaderFrom(this.Input);
            Predistorter.Input = tempWf;
            Predistorter.Run();
            Output = Predistorter.Output;
            app.Get<Storage>()["DPD MemoryPolynomial"] = Predistorter.Coefficients;
            app.Get<Storage>()["DPD_ModelType"] = _modelType;
            // DPD_Scale stores the average of the amplitude-adjusted signal, not the alignment
            // scale computed above.
            app.Get<Storage>()["DPD_Scale"] = StaticMethods.Average(Extractor.AmplitudeAjustedSigV);
            app.Get<Storage>()["DPD_MemoryOrder"] = _memoryOrder;
            app.Get<Storage>()["DPD_NonlinearOrder"] = _nonlinearOrder;
            // A nonlinear-order selection of 0 is recorded as odd-order-only.
            app.Get<Storage>()["DPD_OddOrderOnly"] = _nonlinearOrderSelection == 0;
            app.Get<Storage>()["DPD_CrossTermOrder"] = _crossTermOrder;
        }

        /// <summary>
        /// Runs a separate predistorter with the extracted coefficients on the extractor's
        /// amplitude-adjusted signal, then logs the NMSE of its output against the timing-adjusted
        /// reference; Output is not affected.
        /// </summary>
        private void VerifyDPDExtract(MemoryExtractor extractor)
        {
            var pd = new MemoryPredistorter(base.ServiceProvider, extractor.ModelType, extractor.MemoryOrder, extractor.NonlinearOrder, extractor.CrossTermOrder, extractor.NonlinearOrderSelection);
            var mod = new byte[extractor.AmplitudeAjustedSigV.Length];
            pd.Coefficients = extractor.DPD_Coeficients;
            // The signal has no markers of its own, so a zero byte array of matching length is
            // supplied.
            pd.Input = new SmallWaveform64(extractor.AmplitudeAjustedSigV, mod);
            pd.Run();

            var x = pd.Output.IQArray();
            var cm = new CalNMSEAlg();
            cm.Initialize(x.Length - 100, 50);
            var nmse = cm.Run(x, extractor.TimingAjustedRefV);

            Log.Info("NMSE of iteration {0} is {1:F3} dB.", Iteration, nmse);
        }

    
    }
}
