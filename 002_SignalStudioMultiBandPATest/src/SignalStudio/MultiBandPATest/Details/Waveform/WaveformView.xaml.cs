/*
 * Shows one filter's output waveform. The view model is built for an application and a filter
 * index, shows that waveform model's sorted settings in a property grid, and redraws the plot from
 * the engine's filter output. Redraws are posted to the UI thread when the view attaches and
 * whenever the application raises DataChanged. That event is subscribed only while the screen is
 * active.
 */
using System.Windows;
using System.Windows.Controls;
using System.ComponentModel.Composition;
using Caliburn.Micro;
using SignalStudio.MultiBandPATest.Models;
using SignalStudio.Engine;

namespace SignalStudio.MultiBandPATest.Details.Waveform
{
    /// <summary>
    /// Interaction logic for WaveformView.xaml
    /// </summary>
    public partial class WaveformView 
      : UserControl
    {
        public WaveformView()
        {
            InitializeComponent();
        }
    }

    [Export]
    public class WaveformViewModel
        : Screen
    {
        WaveformView m_view;
        int m_ID;
        MultiBandPATestApplication m_Application;

        public Controls.PropertyGridViewModel PropertyGridViewModel { get; private set; }
        public MultiBandPATestApplication PATestApplication { get; private set; }
        public WaveformModel WaveformModel { get; private set; }

        [ImportingConstructor]
        public WaveformViewModel(MultiBandPATestApplication app, int id)
        {
            PATestApplication = app;
            m_ID = id;
            // The same id also indexes Engine.Filter in UpdateGui, so it must be valid for both
            // collections.
            WaveformModel = app.WaveformModels[id];
            m_Application = app;

            PropertyGridViewModel = new Controls.PropertyGridViewModel(WaveformModel.SortedSettings());
        }

        protected override void OnActivate()
        {
            base.OnActivate();

            PropertyGridViewModel.ConductWith(this);
            // Subscribed on activation and removed again in OnDeactivate, so an inactive screen
            // does not redraw on data changes.
            m_Application.DataChanged += m_Application_DataChanged;
        }

        protected override void OnDeactivate(bool close)
        {
            base.OnDeactivate(close);

            m_Application.DataChanged -= m_Application_DataChanged;
        }

        void m_Application_DataChanged(object sender, DataChangedEventArgs e)
        {
            // The redraw is posted to the UI thread rather than run on the thread that raised the
            // event.
            Execute.OnUIThreadAsync(() => UpdateGui());
        }

        protected override void OnViewAttached(object view, object context)
        {
            base.OnViewAttached(view, context);

            // m_view stays null if the attached view is not a WaveformView.
            m_view = view as WaveformView;
            Execute.OnUIThreadAsync(() => UpdateGui());
        }

        public bool PlotVisible
        {
            get
            {
                return false;
            }
        }

        void UpdateGui()
        {
            // With no engine, or with a filter result not marked valid, the plot is cleared
            // instead of drawn.
            if ((m_Application.Engine == null) || (!m_Application.Engine.Filter[m_ID].Valid))
            {
                m_view.Waveplot.TDFDWave = null;
                m_view.Waveplot.Refresh();
            }
            else
            {
                double[] data = null;
                SmallWaveform64 swf64 = m_Application.Engine.Filter[m_ID].Output;

                Complex[] iqArray = swf64.IQArray();
                double sampleClock = swf64.SampleRate;


                // Two doubles per complex sample; e.g. 1024 IQ samples give an array of 2048
                // values.
                data = new double[iqArray.Length * 2];
                StaticMethods.ComplexToDouble(iqArray, 0, data, 0, (uint)iqArray.Length);

                if (iqArray != null)
                {
                    if (m_view == null)
                    {
                        return;
                    }


                    SignalStudio.MultiBandPATest.Models.TDFDWave tempWave = new TDFDWave();
                    // All three cache calculations read the same converted data array.
                    tempWave.calculateFDCash(data);
                    tempWave.calculateIQCash(data);
                    tempWave.calculatePowerCash(data);

                    // Span label in MHz from the sample rate; e.g. 61440000 gives "61.44MHz",
                    // while the centre label is fixed at 0 Hz.
                    m_view.Waveplot.FreqSpan= (sampleClock/1e6).ToString()+"MHz";
                    m_view.Waveplot.CentralFrequency= "0Hz";
                    m_view.Waveplot.SampleClock = sampleClock;
                    m_view.Waveplot.TDFDWave = tempWave;
                    m_view.Waveplot.Refresh();
                }
            }
            NotifyOfPropertyChange(() => PlotVisible);
        }
    }
}
