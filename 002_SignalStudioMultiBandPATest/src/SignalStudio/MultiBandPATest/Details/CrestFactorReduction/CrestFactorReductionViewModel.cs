/*
 * Backs a details panel with three child screens built once from one injected model: a property
 * grid of the model's sorted settings, a waveform plot, and a filter editor for the model's
 * frequency mask. The children are tied to this screen's lifecycle when it activates.
 */
using System.ComponentModel.Composition;
using Caliburn.Micro;
using SignalStudio.Controls;
using SignalStudio.MultiBandPATest.Models;

namespace SignalStudio.MultiBandPATest.Details.CrestFactorReduction
{
    [Export]
    public class CrestFactorReductionViewModel : Caliburn.Micro.Screen
    {
        public PropertyGridViewModel PropertyGridViewModel { get; private set; }
        public PlotWaveformViewModel PlotWaveformViewModel { get; private set; }
        public FilterViewModel FilterViewModel { get; private set; }

        public CrestFactorReductionModel CrestFactorReductionModel { get; private set; }

        private int m_ID;

        [ImportingConstructor]
        public CrestFactorReductionViewModel(CrestFactorReductionModel model)
        {
            CrestFactorReductionModel = model;
            // The model's own index selects which entry of the engine's Cfr list the waveform plot
            // reads.
            m_ID = model.SelfIndex();
            PropertyGridViewModel = new PropertyGridViewModel(model.SortedSettings());
            PlotWaveformViewModel = new PlotWaveformViewModel(model.Ancestor<MultiBandPATestApplication>(), m_ID);
            FilterViewModel = new FilterViewModel(model.FrequencyMaskFilter);
        }

        #region Caliburn

        protected override void OnActivate()
        {
            // Conducting the children here activates and deactivates them together with this
            // screen.
            PropertyGridViewModel.ConductWith(this);
            PlotWaveformViewModel.ConductWith(this);
            FilterViewModel.ConductWith(this);
            base.OnActivate();
        }

        protected override void OnDeactivate(bool close)
        {
            base.OnDeactivate(close);
        }

        #endregion
    }
}
