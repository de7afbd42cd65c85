/*
 * Lays out six charts for two bands: AM-AM, AM-PM and ACP spectrum for band indexes 0 and 1, each
 * chart wrapping its own trace view model. The charts are created when the screen is initialized.
 * On every activation they are conducted with this screen, given their catalog names and reset to
 * grid mode before they are activated.
 */
using Caliburn.Micro;
using System.ComponentModel.Composition;
using SignalStudio.MultiBandPATest.Models; 
using SignalStudio.MultiBandPATest.Content.Graph.Traces; 

namespace SignalStudio.MultiBandPATest.Content.Graph
{
    [Export]
    public class MultiChartViewModel : Screen
    {
        #region Properties

        public ChartViewModel ChartA { get; private set; }

        public ChartViewModel ChartB { get; private set; }

        public ChartViewModel ChartC { get; private set; }

        public ChartViewModel ChartD { get; private set; }

        public ChartViewModel ChartE { get; private set; }

        public ChartViewModel ChartF { get; private set; }

        private MultiBandPATestApplication PATestApplication;

        #endregion Properties

        [ImportingConstructor]
        public MultiChartViewModel(MultiBandPATestApplication app)
        {
            PATestApplication = app;
        }

        protected override void OnInitialize()
        {
            base.OnInitialize();

            // The charts are built here rather than in the constructor, so they stay null until
            // Caliburn initializes the screen; its first activation runs this before OnActivate,
            // which depends on the charts existing.
            ChartA = new ChartViewModel(PATestApplication, new AmAmViewModel(PATestApplication, 0));
            ChartB = new ChartViewModel(PATestApplication, new AmAmViewModel(PATestApplication, 1));
            ChartC = new ChartViewModel(PATestApplication, new AmPmViewModel(PATestApplication, 0));
            ChartD = new ChartViewModel(PATestApplication, new AmPmViewModel(PATestApplication, 1));
            ChartE = new ChartViewModel(PATestApplication, new AcpSpectrumViewModel(PATestApplication, 0));
            ChartF = new ChartViewModel(PATestApplication, new AcpSpectrumViewModel(PATestApplication, 1));
        }

        protected override void OnActivate()
        {
            // Each chart is then activated and deactivated along with this screen.
            ChartA.ConductWith(this);
            ChartB.ConductWith(this);
            ChartC.ConductWith(this);
            ChartD.ConductWith(this);
            ChartE.ConductWith(this);
            ChartF.ConductWith(this);

            // Each assignment at once activates that chart's trace in grid mode and refreshes it,
            // so this repeats on every activation.
            ChartA.SelectedCatalogName = "Band1 AM-AM";
            ChartB.SelectedCatalogName = "Band2 AM-AM";
            ChartC.SelectedCatalogName = "Band1 AM-PM";
            ChartD.SelectedCatalogName = "Band2 AM-PM";
            ChartE.SelectedCatalogName = "Band1 ACP";
            ChartF.SelectedCatalogName = "Band2 ACP";

            // This reset is needed because GraphViewModel sets IsSingle to true on the chart it
            // enlarges. The charts are activated in base.OnActivate after this line, so each
            // chart's OnActivate puts its trace back into grid mode.
            ChartA.IsSingle = false;
            ChartB.IsSingle = false;
            ChartC.IsSingle = false;
            ChartD.IsSingle = false;
            ChartE.IsSingle = false;
            ChartF.IsSingle = false;
            base.OnActivate();
        }
    }
}
