/*
 * Backs the scope analyzer panel. The constructor puts the connection settings into a property
 * grid and listens to the current-probing setting; each change of that setting reruns UpdateGui on
 * the UI thread. UpdateGui shows DirectV1V2Probe only for DirectV1V2Connection and DifferentProbe
 * only for DifferentialConnection, so any other probing value hides both. CheckConnection tries
 * one connect when needed and waits half a second before reporting the state. The constructor
 * needs a Vsa_Scope_SA_PAEAnalyzerModel, because any other model makes the cast null.
 */
using Caliburn.Micro;
using SignalStudio.Controls;
using SignalStudio.Hardware;
using System.ComponentModel;
using SignalStudio.Hardware.MultiChannelAnalyzer;

namespace SignalStudio.HardWare
{
	public class Vsa_Scope_SA_PAEAnalyzerViewModel : HardwareViewModel
	{
		public PropertyGridViewModel ConnectionModelPropertyGridViewModel { get; protected set; }
		public Vsa_Scope_SA_PAEAnalyzerModel vsa_Scope_SA_PAEAnalyzerModel { get; protected set; }

		public Vsa_Scope_SA_PAEAnalyzerViewModel(PAEAnalyzerModel model)
			: base(model)
		{
			this.vsa_Scope_SA_PAEAnalyzerModel = model as Vsa_Scope_SA_PAEAnalyzerModel;
			ConnectionModelPropertyGridViewModel = new PropertyGridViewModel(vsa_Scope_SA_PAEAnalyzerModel.ConnectionModel.SettingList);
			vsa_Scope_SA_PAEAnalyzerModel.ConnectionModel.CurrentProblingSetting.PropertyChanged += CurrentProblingSetting_PropertyChanged;
		}

        public override bool CheckConnection()
        {
            if (!Model.IsConnected)
            {
                DoConnect();
                System.Threading.Thread.Sleep(500);
            }

            return Model.IsConnected;
        }

        private void CurrentProblingSetting_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            Execute.OnUIThreadAsync(() =>
            {
                UpdateGui();
            });
        }

        public override void UpdateGui()
        {
            // Nothing changes until a view is attached.
            if (this.GetView() != null)
            {
                (this.GetView() as Vsa_Scope_SA_PAEAnalyzerView).DirectV1V2Probe.Visibility = vsa_Scope_SA_PAEAnalyzerModel.ConnectionModel.CurrentProbling == CurrentProblingEnum.DirectV1V2Connection ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
                (this.GetView() as Vsa_Scope_SA_PAEAnalyzerView).DifferentProbe.Visibility = vsa_Scope_SA_PAEAnalyzerModel.ConnectionModel.CurrentProbling == CurrentProblingEnum.DifferentialConnection ? System.Windows.Visibility.Visible : System.Windows.Visibility.Hidden;
            }
        }
    }
}
