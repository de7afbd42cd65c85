/*
 * Debug layout that shows six charts at once, each a separate chart instance from the container.
 * The charts are created and started in OnInitialize, which Caliburn runs before the first
 * OnActivate. On every activation they are tied to this screen, given fixed trace names and put
 * back into multi mode.
 */
using System.ComponentModel.Composition;
using Caliburn.Micro;
using SignalStudio.PATest.Details;

namespace SignalStudio.PATest.Content.Graph
{
    /// <summary>
    /// PAEDebugMultiChartViewModel class.
    /// </summary>
    [Export]
    public class PAEDebugMultiChartViewModel : Screen
    {
        public PAEChartViewModel ChartA { get; private set; }

        public PAEChartViewModel ChartB { get; private set; }

        public PAEChartViewModel ChartC { get; private set; }

        public PAEChartViewModel ChartD { get; private set; }

        public PAEChartViewModel ChartE { get; private set; }

        public PAEChartViewModel ChartF { get; private set; }

        [ImportingConstructor]
        public PAEDebugMultiChartViewModel()
        {
        }

        protected override void OnInitialize()
        {
            base.OnInitialize();

            // Each call returns a new chart because the chart part is not shared, so the six
            // selections stay independent.
            this.ChartA = IoC.Get<PAEChartViewModel>().Start();
            this.ChartB = IoC.Get<PAEChartViewModel>().Start();
            this.ChartC = IoC.Get<PAEChartViewModel>().Start();
            this.ChartD = IoC.Get<PAEChartViewModel>().Start();
            this.ChartE = IoC.Get<PAEChartViewModel>().Start();
            this.ChartF = IoC.Get<PAEChartViewModel>().Start();
        }

        protected override void OnActivate()
        {
            // ConductWith makes each chart activate and deactivate together with this screen.
            this.ChartA.ConductWith(this);
            this.ChartB.ConductWith(this);
            this.ChartC.ConductWith(this);
            this.ChartD.ConductWith(this);
            this.ChartE.ConductWith(this);
            this.ChartF.ConductWith(this);

            // These names must match DisplayName values of the imported traces.
            this.ChartA.SelectedCatalogName = "PAEvsTime";
            this.ChartB.SelectedCatalogName = "PAEvsPAOutPower";
            this.ChartC.SelectedCatalogName = "V1-V2";
            this.ChartD.SelectedCatalogName = "V2vsTime";
            this.ChartE.SelectedCatalogName = "PsPowervsTime";
            this.ChartF.SelectedCatalogName = "RfPowervsTime";

            this.ChartA.UpdateModelData();
            this.ChartB.UpdateModelData();
            this.ChartC.UpdateModelData();
            this.ChartD.UpdateModelData();
            this.ChartE.UpdateModelData();
            this.ChartF.UpdateModelData();

            // Reset because a chart may have been shown alone. It is set before base.OnActivate so
            // that the charts, activated along with this screen, copy false into their traces.
            this.ChartA.IsSingle = false;
            this.ChartB.IsSingle = false;
            this.ChartC.IsSingle = false;
            this.ChartD.IsSingle = false;
            this.ChartE.IsSingle = false;
            this.ChartF.IsSingle = false;

            base.OnActivate();
        }
    }
}
