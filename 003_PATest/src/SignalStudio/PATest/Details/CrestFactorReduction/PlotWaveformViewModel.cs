/*
 * Drives the CFR waveform plot. Once a view is attached it draws once and subscribes to the root
 * ApplicationManager's ValueChanged and the application's DataChanged, queuing redraws on the UI
 * thread. Deactivation unsubscribes both and disposes the view's Windows Forms host. UpdateGui
 * clears the plot, sets trace 0 to the pre-CFR and trace 1 to the post-CFR waveform with pulse
 * markers, then draws with the delta EVM. Without an engine it reads those values from the
 * application's Storage instead.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Microsoft.Win32;
using Caliburn.Micro;
using System.Windows.Threading;
using Microsoft.Research.DynamicDataDisplay.DataSources;
using Microsoft.Research.DynamicDataDisplay.Charts;
using Microsoft.Research.DynamicDataDisplay.Common;
using SignalStudio.PATest.Models;

namespace SignalStudio.PATest.Details.CrestFactorReduction
{
    public class PlotWaveformViewModel : Screen
    {
        PATestApplication m_Application;
	    /// <summary>
	    /// Null until a view is attached and after deactivation; UpdateGui returns at once while it
	    /// is null, which covers redraws still queued on the UI thread.
	    /// </summary>
	    PlotWaveformView  m_view;

        //-------------------------------------------------------------------------------

        public PlotWaveformViewModel(PATestApplication app)
        {
            m_Application = app;
        }

        protected override void OnActivate()
        {
            base.OnActivate();
        }

        //-------------------------------------------------------------------------------

        protected override void OnViewAttached(object view, object context)
        {
            base.OnViewAttached(view, context);
            m_view = view as PlotWaveformView;
            UpdateGui();

            var root = m_Application.Ancestor<ApplicationManager>();
            root.ValueChanged += root_ValueChanged;
            m_Application.DataChanged += new EventHandler<DataChangedEventArgs>(m_Application_DataChanged);
        }

        protected override void OnDeactivate(bool close)
        {
            var root = m_Application.Ancestor<ApplicationManager>();
            root.ValueChanged -= root_ValueChanged;
            m_Application.DataChanged -= m_Application_DataChanged;

            base.OnDeactivate(close);

            if (null != m_view)
            {
                // The host is removed from its WPF parent before it is disposed.
                m_view.FormHostParent.Children.Remove(m_view.FormHost);
                m_view.FormHost.Dispose();
                m_view = null;
            }
        }

        void m_Application_DataChanged(object sender, DataChangedEventArgs e)
        {
            // Data changes are ignored while there is no engine or its filter is not valid, so the
            // Storage branch of UpdateGui runs only on attach or a "DrawCcdf" value change.
            if (null == m_Application.Engine || m_Application.Engine.Filter.Valid == false)
            {
                return;
            }

            // call Dispatch to enque a task onto main thread
            Execute.OnUIThreadAsync(() =>
            {
                UpdateGui();
            });
        }

        void root_ValueChanged(object sender, ValueChangedEventArgs e)
        {
            if (e.Setting.CurrentMethod == null) return;

            if (e.Setting.CurrentMethod.Name != "DrawCcdf") return;
            Execute.OnUIThreadAsync(() =>
            {
                UpdateGui();
            });
        }

        //-------------------------------------------------------------------------------

        void UpdateGui()
        {
            if (null == m_view) return;

            m_view.control.ClearPlot();

            Complex[] data = null;
            byte[] marker = null;
            
            if(null == m_Application.Engine)
            {
                // A missing DeltaEvm counts as 0 and a missing CfrState as off; a stored value of
                // another type makes the unboxing casts throw.
                double deltaEvm = 0;
                object vdeltaEvm = m_Application.Get<Storage>()["DeltaEvm"];
                object vCfrEnabled = m_Application.Get<Storage>()["CfrState"];
                if (null != vdeltaEvm)
                {
                    deltaEvm = (double)vdeltaEvm;
                }
                bool cfrEnabled = false;
                if(null != vCfrEnabled)
                {
                    cfrEnabled = (bool) vCfrEnabled;
                }
                data = m_Application.Get<Storage>()["TraceBeforeCfr"] as Complex[];
                marker = m_Application.Get<Storage>()["PulseMarker"] as byte[];
                // Trace 0 is drawn only when both arrays exist with equal length, e.g. 4096
                // samples and 4096 marker bytes.
                if (null != data && null != marker && data.Length == marker.Length)
                {
                    m_view.control.SetPlot(data, marker, 0);
                }
                if (cfrEnabled)
                {
                    data = m_Application.Get<Storage>()["TraceAfterCfr"] as Complex[];
                    m_view.control.SetPlot(data, marker, 1);
                }            
                m_view.control.DrawPlot(deltaEvm);
                return;
            }

            var input = m_Application.Engine.Cfr.Input;
            if (null != input)
            {
                m_view.control.SetPlot(input.IQArray(), GetPulseMarker(input), 0);
            }
            var output = m_Application.Engine.Cfr.Output;

            // With an engine, the input is drawn whenever present, but the output only while the
            // CFR model is enabled.
            if (true == m_Application.CrestFactorReductionModel.Enabled && null != output)
            {
                m_view.control.SetPlot(output.IQArray(), GetPulseMarker(output), 1);
            }
            m_view.control.DrawPlot(m_Application.Engine.Cfr.DeltaEvm);
        }

        //-------------------------------------------------------------------------------

        byte[] GetPulseMarker(SmallWaveform64 smallWaveform)
        {
            // MarkerRoutingPulse minus one picks the marker bit index. Only indexes 1 to 4 read
            // GetBit of the marker array per sample, e.g. routing 3 gives index 2. Anything else,
            // such as routing 1 giving index 0, marks every sample with 1.
            int pulIdx = (int)smallWaveform.MarkerRoutingPulse - 1;
            byte[] pulseMarker  = new byte[smallWaveform.Length];
            
            if(pulIdx <= 0 || pulIdx > 4)
            {
                for(int i=0; i < pulseMarker.Length; i++)
                {
                    pulseMarker[i] = 1;
                }
            }
            else
            {
                byte[] allMarkerArray = smallWaveform.MarkerArray();
                for (int i = 0; i < pulseMarker.Length; i++)
                {
                    pulseMarker[i] = (byte)allMarkerArray.GetBit(pulIdx, i);
                }

            }

            return pulseMarker;
        }
    }
}
