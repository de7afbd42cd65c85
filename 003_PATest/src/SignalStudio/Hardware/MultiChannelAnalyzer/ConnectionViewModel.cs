/*
 * Shows a connection model's sorted settings in a property grid and makes one of two probe
 * diagrams in the attached view visible, depending on the model's current probing mode. The grid
 * view model is built once in the constructor and joined to this screen's activation lifecycle
 * when the screen activates. Diagram visibility is refreshed asynchronously on the UI thread.
 */
namespace SignalStudio.Hardware.MultiChannelAnalyzer
{
    using System.Windows;
    using System.Windows.Controls;
    using Caliburn.Micro;
    using System.ComponentModel;
    using SignalStudio.Controls;
    
    public class ConnectionViewModel : Screen
    {
        public ConnectionModel ConnectionModel { get; private set; }

        public PropertyGridViewModel PropertyGridViewModel { get; set; }  

        public ConnectionViewModel(ConnectionModel model)
        {
            this.ConnectionModel = model;
            this.PropertyGridViewModel = new PropertyGridViewModel(model.SortedSettings());
        }

        protected override void OnActivate()
        {
            this.PropertyGridViewModel.ConductWith(this);
            base.OnActivate();
            Execute.OnUIThreadAsync(() =>
            {
                UpdateGui();
            });

        }

        void CurrentProblingSetting_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            Execute.OnUIThreadAsync(() =>
            {
                UpdateGui();
            });
        }

        private void UpdateGui()
        {
            // Does nothing until a view is attached. Hidden, rather than Collapsed, keeps each
            // diagram's layout space. Any other probing mode hides both diagrams.
            if (this.GetView() != null)
            {
                (this.GetView() as ConnectionView).DirectV1V2Probe.Visibility = this.ConnectionModel.CurrentProbling == CurrentProblingEnum.DirectV1V2Connection ? Visibility.Visible : Visibility.Hidden;
                (this.GetView() as ConnectionView).DifferentProbe.Visibility = this.ConnectionModel.CurrentProbling == CurrentProblingEnum.DifferentialConnection ? Visibility.Visible : Visibility.Hidden;
            }
        }

    }
}
