/*
 * Draws one engine entry's input waveform on the view's plot control, and its output as well when
 * that differs. The index given at construction selects the entry in the engine's Cfr list.
 * Redraws are queued to the UI thread when the view attaches and whenever the application raises
 * DataChanged. The screen listens for DataChanged only while active. Each redraw clears the plot,
 * adds the traces with per-sample marker bytes, then draws with the entry's DeltaEvm value.
 */
using Caliburn.Micro;
using SignalStudio.MultiBandPATest.Models;

namespace SignalStudio.MultiBandPATest.Details.CrestFactorReduction
{
    public class PlotWaveformViewModel : Screen
    {
        private MultiBandPATestApplication m_Application;
        private int m_ID;
        private PlotWaveformView m_view;

        public PlotWaveformViewModel(MultiBandPATestApplication app, int index)
        {
            m_Application = app;
            m_ID = index;            
        }

        protected override void OnActivate()
        {
            base.OnActivate();
            m_Application.DataChanged += m_Application_DataChanged;
        }

        protected override void OnDeactivate(bool close)
        {
            base.OnDeactivate(close);
            m_Application.DataChanged -= m_Application_DataChanged;
        }

        private void m_Application_DataChanged(object sender, DataChangedEventArgs e)
        {
            Caliburn.Micro.Execute.OnUIThreadAsync(() =>
            {
                UpdateGui();
            });
        }

        public override object GetView(object context = null)
        {
            return base.GetView(context);
        }

        protected override void OnViewAttached(object view, object context)
        {
            base.OnViewAttached(view, context);
            m_view = view as PlotWaveformView;
            Caliburn.Micro.Execute.OnUIThreadAsync(() =>
            {
                UpdateGui();
            });
        }

        private void UpdateGui()
        {
            if (m_view == null)
                return;

            var application = m_Application;

            // Until an engine exists and the entry is valid, nothing is redrawn and the previous
            // plot stays in place.
            if (application.Engine == null || !application.Engine.Cfr[m_ID].Valid)
                return;

            var original = m_Application.Engine.Cfr[m_ID].Input;
            var cfrOutput = m_Application.Engine.Cfr[m_ID].Output;
            // The output is plotted as a second trace only when it is a different object from the
            // input.
            var plotCFROutput = !ReferenceEquals(original, cfrOutput);
            double[] waveData = null;
            var deltaEvm = m_Application.Engine.Cfr[m_ID].DeltaEvm;
            m_view.control.ClearPlot();
            Complex[] iqArray = null;
            byte[] markerData = null;
            iqArray = original.IQArray();

            // A routing pulse of 0 gives -1 and selects the fallback below. A value of 2 gives
            // index 1 in the input's MarkerBits.
            var markerRoutinPulse = (int)original.MarkerRoutingPulse - 1;
            markerData = new byte[iqArray.Length];

            if (markerRoutinPulse >= 0)
            {
                var markerPulse = original.MarkerBits[markerRoutinPulse];
                for (int i = 0; i < iqArray.Length; i++)
                {
                    markerData[i] = (byte)markerPulse[i];
                }
            }
            else
            {
                for (int i = 0; i < iqArray.Length; i++)
                {
                    // Without a routed pulse, a sample is marked 1 unless both of its parts are
                    // zero, so samples (0,0) and (0.5,0) give markers 0 and 1.
                    markerData[i] = iqArray[i].Real == 0.0 && iqArray[i].Imaginary == 0.0 ? (byte)0 : (byte)1;
                }
            }
            if (iqArray != null && markerData != null && iqArray.Length == markerData.Length)
            {
                waveData = new double[iqArray.Length * 2];
                StaticMethods.ComplexToDouble(iqArray, 0, waveData, 0, (uint)iqArray.Length);

                m_view.control.SetPlot(iqArray, markerData, 0);
            }

            if (plotCFROutput)
            {
                iqArray = cfrOutput.IQArray();
                StaticMethods.ComplexToDouble(iqArray, 0, waveData, 0, (uint)iqArray.Length);
                // The output trace reuses the input's marker bytes as trace 1.
                m_view.control.SetPlot(iqArray, markerData, 1);
            }

            m_view.control.DrawPlot(deltaEvm);
        }
    }
}
