/*
 * A screen that shows ProcessingModel in a property grid and reseeds it from the application's
 * current waveform on each activation. It forwards the Resample and GenerateBurst actions to the
 * model. After a burst is built, it pushes the resulting marker strings back into the
 * application's WaveformModel.
 */
using System.ComponentModel.Composition;
using Caliburn.Micro;
using SignalStudio.Controls;
using Screen = Caliburn.Micro.Screen;

namespace SignalStudio.PATest.Details.Processing
{
    [Export]
    public class ProcessingViewModel : Screen
    {
        public SignalStudio.Controls.PropertyGridViewModel PropertyGridViewModel { get; set; }
        public ProcessingModel ProcessingModel { get; set; }

        public SignalStudio.PATest.Models.PATestApplication PATestApplication { get; private set; }

        [ImportingConstructor]
        public ProcessingViewModel(SignalStudio.PATest.Models.PATestApplication app)
        {
            PATestApplication = app;
            this.ProcessingModel = new ProcessingModel().ToRoot<ProcessingModel>();
            PropertyGridViewModel = new PropertyGridViewModel(this.ProcessingModel.SortedSettings());
            DisplayName = "Waveform Processing";
        }

        /// <summary>
        /// The values are reloaded from WaveformModel every time the screen is activated, so edits
        /// to these fields are replaced by the waveform's current values whenever the page is shown
        /// again.
        /// </summary>
        protected override void OnActivate()
        {
            PropertyGridViewModel.ConductWith(this);
            base.OnActivate();

            var waveformModel = PATestApplication.WaveformModel;
            this.ProcessingModel.InputFileName = waveformModel.FileName;
            this.ProcessingModel.WaveformLength = waveformModel.WaveformLength;
            this.ProcessingModel.SampleRate = waveformModel.SampleRate;
            this.ProcessingModel.RFDutyCycle = waveformModel.RFDutyCycle;
            this.ProcessingModel.T1LeadInterval = waveformModel.T1LeadInterval;
            this.ProcessingModel.T2WaveformInterval = waveformModel.T2WaveformInterval;
            this.ProcessingModel.T3LagInterval = waveformModel.T3LagInterval;
            this.ProcessingModel.T4IdleInterval = waveformModel.T4IdleInterval;
        }

        public void Resample()
        {
            this.ProcessingModel.Resample();
        }

        /// <summary>
        /// If the model throws, no marker is touched. Marker 1 always receives WaveformStart.
        /// Marker 2 receives MarkerPattern only when MarkerIndex is 2; any other index leaves the
        /// waveform's marker 2 settings as they were.
        /// </summary>
        public void GenerateBurst()
        {
            this.ProcessingModel.GenerateBurst();
            PATestApplication.WaveformModel.Marker1Bits = this.ProcessingModel.WaveformStart;
            PATestApplication.WaveformModel.Marker1Mapping = MarkerMappingEnum.WaveformLength;

            if (this.ProcessingModel.MarkerIndex == 2)
            {
                PATestApplication.WaveformModel.Marker2Bits = this.ProcessingModel.MarkerPattern;
                PATestApplication.WaveformModel.Marker2Mapping = MarkerMappingEnum.WaveformLength;
            }
        }
    }
}
