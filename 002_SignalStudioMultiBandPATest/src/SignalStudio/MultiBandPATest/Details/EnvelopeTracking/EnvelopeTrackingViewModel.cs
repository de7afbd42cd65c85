using Caliburn.Micro;
using SignalStudio.Controls;
using SignalStudio.MultiBandPATest.Models;

namespace SignalStudio.MultiBandPATest.Details.EnvelopeTracking
{
    /// <summary>
    /// The details of the envelope tracking block: the envelope tracking settings, and the manual delay of the
    /// envelope against the RF signals of the two bands (setting it aligns the instruments at once).
    /// </summary>
    public class EnvelopeTrackingViewModel : Screen
    {
        public EnvelopeTrackingViewModel(MultiBandPATestApplication app)
        {
            App = app;
            EnvelopeTrackingModel = app.EnvelopeTrackingModel;
            PropertyGridViewModel = new PropertyGridViewModel(EnvelopeTrackingModel.SortedSettings());
        }

        public MultiBandPATestApplication App { get; private set; }

        public EnvelopeTrackingModel EnvelopeTrackingModel { get; private set; }

        public PropertyGridViewModel PropertyGridViewModel { get; private set; }

        /// <summary>
        /// Gets or sets the delay of the envelope against the RF signal of band 1 (s).
        /// </summary>
        public double Delay
        {
            // The value lives in the model setting, and this property only forwards it. The Delay
            // change is raised only from this setter, after the setting has taken the new value.
            get { return EnvelopeTrackingModel.DelaySetting.Value; }
            set
            {
                EnvelopeTrackingModel.DelaySetting.Value = value;
                NotifyOfPropertyChange(() => Delay);
            }
        }

        /// <summary>
        /// Gets or sets the delay of the RF signal of band 2 against that of band 1 (s).
        /// </summary>
        public double DeltaDelay
        {
            // Forwards to the model setting in the same way as Delay.
            get { return EnvelopeTrackingModel.DeltaDelaySetting.Value; }
            set
            {
                EnvelopeTrackingModel.DeltaDelaySetting.Value = value;
                NotifyOfPropertyChange(() => DeltaDelay);
            }
        }

        protected override void OnActivate()
        {
            // Conducting the grid before base.OnActivate makes it activate together with this
            // screen.
            PropertyGridViewModel.ConductWith(this);
            base.OnActivate();
        }
    }
}
