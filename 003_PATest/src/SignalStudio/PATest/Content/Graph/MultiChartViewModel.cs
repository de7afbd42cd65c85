/*
 * Hosts four ChartViewModel instances, resolved from the IoC container and started once during
 * initialization. On every activation it ties each chart's lifecycle to this screen, assigns the
 * AM-AM, AM-PM, ACP and Dynamic-EVM catalogs, refreshes their data and clears IsSingle. In
 * Caliburn's Screen, OnInitialize runs before the first OnActivate, so the charts exist by then.
 */
using System.ComponentModel.Composition;
using Caliburn.Micro;

namespace SignalStudio.PATest.Content.Graph
{
    [Export]
    public class MultiChartViewModel : Screen
    {
        public ChartViewModel ChartA { get; private set; }
        public ChartViewModel ChartB { get; private set; }
        public ChartViewModel ChartC { get; private set; }
        public ChartViewModel ChartD { get; private set; }
        [ImportingConstructor]
        public MultiChartViewModel()
        {
        }

        protected override void OnInitialize()
        {
            base.OnInitialize();
            ChartA = IoC.Get<ChartViewModel>().Start();
            ChartB = IoC.Get<ChartViewModel>().Start();
            ChartC = IoC.Get<ChartViewModel>().Start();
            ChartD = IoC.Get<ChartViewModel>().Start();
        }

        protected override void OnActivate()
        {
            // ConductWith makes each chart activate and deactivate along with this screen.
            ChartA.ConductWith(this);
            ChartB.ConductWith(this);
            ChartC.ConductWith(this);
            ChartD.ConductWith(this);
            ChartA.SelectedCatalogName = "AM-AM";
            ChartB.SelectedCatalogName = "AM-PM";
            ChartC.SelectedCatalogName = "ACP";
            ChartD.SelectedCatalogName = "Dynamic-EVM";
            // The refresh follows the catalog assignment, so each update runs with the new catalog
            // name.
            ChartA.UpdateModelData();
            ChartB.UpdateModelData();
            ChartC.UpdateModelData();
            ChartD.UpdateModelData();
            ChartA.IsSingle = false;
            ChartB.IsSingle = false;
            ChartC.IsSingle = false;
            ChartD.IsSingle = false;
            // The base activation runs last, after all four charts are configured.
            base.OnActivate();
        }

        
    }
}
