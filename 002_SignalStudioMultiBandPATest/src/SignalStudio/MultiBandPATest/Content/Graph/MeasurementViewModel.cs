/*
 * Shows the application's measurement settings in a property grid and exports measurement traces
 * to a CSV file. The constructor gathers the general settings and each ACP band's settings into
 * one list, with numbered categories so they sort in order, then wires Play to the export handler.
 * Export runs only when an owning application manager exists and is not busy, and when at least
 * one checked engine result is valid. Problems are written to the application log rather than
 * thrown.
 */
using System;
using System.Collections.Generic;
using SignalStudio.Controls;
using Caliburn.Micro;
using System.ComponentModel;
using Microsoft.Win32;
using SignalStudio.MultiBandPATest.Models;
using System.Windows;
using System.Diagnostics;

namespace SignalStudio.MultiBandPATest.Content.Graph
{
    public class MeasurementViewModel : Screen
    {
        #region Properties

        public PropertyGridViewModel PropertyGridViewModel { get; private set; }

        public MeasurementModel MeasurementModel { get; private set; }

        public MultiBandPATestApplication PATestApp { get; set; }

        #endregion Properties

        #region Constructor

        public MeasurementViewModel(MultiBandPATestApplication paTestApp)
        {
            PATestApp = paTestApp;
            MeasurementModel = PATestApp.MeasurementModel;
            DisplayName = string.Empty;

            var settings = new List<Setting>();

            // The category is written onto the model's own Setting objects, so the label stays on
            // them after this view model is gone.
            foreach (Setting setting in PATestApp.MeasurementModel.SettingList)
            {
                setting.Category = "1. General";

                settings.Add(setting);
            }

            for (int i = 0; i < PATestApp.MeasurementModel.AcpMeasurementModels.Count; i++)
            {
                foreach (Setting setting in PATestApp.MeasurementModel.AcpMeasurementModels[i].SettingList)
                {
                    // Numbered prefixes keep the order: index 0 gives "2. Band 1" and index 1
                    // gives "3. Band 2", after "1. General".
                    setting.Category = (2 + i) + ". Band " + (1 + i);

                    settings.Add(setting);
                }
            }

            this.PropertyGridViewModel = new PropertyGridViewModel(settings);

            DisplayName = "Measurements";

            PlayText = "Export Trace";

            // Play is the "Export Trace" action, and the constructor subscribes only the export
            // handler.
            PlayExecuted += vm_PlayExecuted;
        }

        #endregion Constructor

        #region Methods

        void vm_PlayExecuted(object sender, EventArgs e)
        {
            // Without an owning ApplicationManager, or while its GUI is busy, the export is
            // skipped and nothing is logged.
            var app = PATestApp.Ancestor<ApplicationManager>();

            if (app == null || app.IsGuiBusy)
            {
                return;
            }


            // Export needs an engine and at least one valid entry among indexes 0 and 1 of the two
            // result arrays; otherwise it logs a warning.
            if (PATestApp.Engine == null ||
                (!PATestApp.Engine.AmampmPA[0].Valid &&
                 !PATestApp.Engine.AmampmPA[1].Valid &&
                 !PATestApp.Engine.AcpMeasurePA[0].Valid &&
                 !PATestApp.Engine.AcpMeasurePA[1].Valid))
            {
                PATestApp.Log.WriteLine(System.Diagnostics.TraceLevel.Warning, "Can't export measurement results while it is empty.");
                return;
            }
            else
            {
                var saveFileDialog = new Microsoft.Win32.SaveFileDialog();
                saveFileDialog.Filter = "CSV (*.csv)|*.csv";

                // ShowDialog returns a nullable bool, so a cancelled or closed dialog gives false
                // or null and ends with no export and no log entry.
                if (saveFileDialog.ShowDialog() == true)
                {
                    try
                    {
                        // A false result is logged as a warning, and any exception is caught and
                        // logged in full as an error, so export failures do not reach the UI.
                        bool isResOK = PATestApp.MeasurementModel.ExportMeasurementTrace(saveFileDialog.FileName);
                        if (!isResOK)
                        {
                            PATestApp.Log.WriteLine(System.Diagnostics.TraceLevel.Warning, "Measurement results export error.");
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        PATestApp.Log.WriteLine(System.Diagnostics.TraceLevel.Error, ex.ToString());
                        return;
                    }
                }
            }
        }

        protected override void OnActivate()
        {
            // The property grid is activated and deactivated together with this screen.
            PropertyGridViewModel.ConductWith(this);

            base.OnActivate();
        }

        #endregion Methods

        #region Measurements

        public MeasurementDisplayOption Traces
        {
            get { return MeasurementModel.Traces; }
            // Writes straight through to the shared MeasurementModel; change notice is raised only
            // for changes made through this property.
            set
            {
                MeasurementModel.Traces = value;
                NotifyOfPropertyChange(() => Traces);
            }
        }

        #endregion Measurements

        #region Play

        public string PlayText { get; set; }

        public event EventHandler PlayExecuted;

        /// <summary>
        /// Raises PlayExecuted only when it has subscribers; with none, the call does nothing.
        /// </summary>
        public void Play()
        {
            if (PlayExecuted != null)
            {
                PlayExecuted(this, new EventArgs());
            }
        }

        #endregion Play

        public string Play2Text { get; set; }

        public event EventHandler Play2Executed;

        /// <summary>
        /// Raises Play2Executed only when it has subscribers; with none, the call does nothing.
        /// </summary>
        public void Play2()
        {
            if (Play2Executed != null)
            {
                Play2Executed(this, new EventArgs());
            }
        }
    }
}
