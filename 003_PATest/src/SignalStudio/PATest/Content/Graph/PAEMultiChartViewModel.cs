/*
 * Normal layout with two charts, PAE over time and PAE versus output power. It follows the same
 * life cycle as the debug layout: the charts are created and started in OnInitialize, then on each
 * activation conducted with this screen, given their trace names and reset to multi mode.
 */
using System.ComponentModel.Composition;
using Caliburn.Micro;
using SignalStudio.PATest.Details;

namespace SignalStudio.PATest.Content.Graph
{
    /// <summary>
    /// PAEMultiChartViewModel class.
    /// </summary>
    [Export]
    public class PAEMultiChartViewModel : Screen
    {
        public PAEChartViewModel ChartA { get; private set; }

        public PAEChartViewModel ChartB { get; private set; }

        [ImportingConstructor]
        public PAEMultiChartViewModel()
        {
        }

        protected override void OnInitialize()
        {
            base.OnInitialize();

            this.ChartA = IoC.Get<PAEChartViewModel>().Start();
            this.ChartB = IoC.Get<PAEChartViewModel>().Start();
        }

        protected override void OnActivate()
        {
            this.ChartA.ConductWith(this);
            this.ChartB.ConductWith(this);

            // These names must match DisplayName values of the imported traces.
            this.ChartA.SelectedCatalogName = "PAEvsTime";
            this.ChartB.SelectedCatalogName = "PAEvsPAOutPower";

            this.ChartA.UpdateModelData();
            this.ChartB.UpdateModelData();

            this.ChartA.IsSingle = false;
            this.ChartB.IsSingle = false;

            base.OnActivate();
        }
    }
}
