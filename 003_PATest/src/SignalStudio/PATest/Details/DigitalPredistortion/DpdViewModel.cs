/*
 * Hosts the digital predistortion page: a property grid over the DPD model's sorted settings and a
 * single child screen chosen from the model's mode and PA model type. Navigate picks that child
 * when the view loads and whenever the PAModelType or DpdMode setting changes while the screen is
 * active. Export commands open save dialogs and are gated on model state. Extract runs the model's
 * extraction and then switches the analyzer to SA mode.
 */
using System;
using System.ComponentModel.Composition;
using Microsoft.Win32;
using Caliburn.Micro;
using SignalStudio.Controls;
using SignalStudio.PATest.Models;
using SignalStudio.Hardware;
using SignalStudio.Framework.Results;

namespace SignalStudio.PATest.Details.DigitalPredistortion
{
    /// <summary>
    /// Exported to MEF; the importing constructor receives the PATestApplication from the
    /// container.
    /// </summary>
    [Export]
    public class DpdViewModel : Conductor<Caliburn.Micro.IScreen>
    {
        public PropertyGridViewModel PropertyGridViewModel { get; private set; }

        public ConfigurationModel ConfigurationModel { get; private set; }

        public DigitalPredistortionModel DigitalPredistortionModel { get; private set; }

        public PATestApplication App { get; private set; }

        /// <summary>
        /// True only while a debugger is attached at the moment the property is read.
        /// </summary>
        public bool DebugEnabled
        {
            get { return System.Diagnostics.Debugger.IsAttached; }
        }

        [ImportingConstructor]
        public DpdViewModel(PATestApplication paTestApplication)
        {
            this.App = paTestApplication;
            this.ConfigurationModel = paTestApplication.ConfigurationModel;
            this.DigitalPredistortionModel = paTestApplication.DigitalPredistortionModel;
            // The grid is built once, from the settings as sorted at construction.
            this.PropertyGridViewModel = new PropertyGridViewModel(this.DigitalPredistortionModel.SortedSettings());
        }

        #region Element Lifetime

        protected override void OnActivate()
        {
            // Called before base.OnActivate so the grid is tied into this screen's activation in
            // time to be activated with it.
            this.PropertyGridViewModel.ConductWith(this);

            base.OnActivate();
            this.DigitalPredistortionModel.PropertyChanged += DigitalPredistortionModel_PropertyChanged;
        }

        protected override void OnDeactivate(bool close)
        {
            base.OnDeactivate(close);
            this.DigitalPredistortionModel.PropertyChanged -= DigitalPredistortionModel_PropertyChanged;
        }

        private void DigitalPredistortionModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // The event gives only a property name, so it is compared with the names of the two
            // settings that decide the child screen.
            if (e.PropertyName == this.DigitalPredistortionModel.PAModelTypeSetting.Name || 
                e.PropertyName == this.DigitalPredistortionModel.DpdModeSetting.Name)
            {
                Navigate();
            }
        }

        protected override void OnViewLoaded(object view)
        {
            base.OnViewLoaded(view);
            Navigate();
        }
        #endregion Element Lifetime

        /// <summary>
        /// Hardware mode with IQLut activates a new IQLookUpTableViewModel; UserDefinedCurves or
        /// MathScript activates its own screen in any mode. Each call creates a new instance, which
        /// the single-item conductor swaps in for the previous child. Combinations matching none of
        /// these, such as Natural with IQLut, leave the current child as it is.
        /// </summary>
        public void Navigate()
        {
            if (this.DigitalPredistortionModel.DpdMode == DpdModeEnum.Natural)
            {
            }
            else
            {
                if (this.DigitalPredistortionModel.DpdMode == DpdModeEnum.Hardware)
                {
                    if (this.DigitalPredistortionModel.PAModelType == DpdPAModelEnum.IQLut)
                    {
                        this.ActivateItem(new IQLookUpTableViewModel(this.App));
                    }
                }
            }

            if (this.DigitalPredistortionModel.PAModelType == DpdPAModelEnum.UserDefinedCurves)
            {
                this.ActivateItem(new UserDefinedViewModel(this.DigitalPredistortionModel.UserDefinedModel));
            }
            else if (this.DigitalPredistortionModel.PAModelType == DpdPAModelEnum.MathScript)
            {
                this.ActivateItem(new MathScriptViewModel(this.DigitalPredistortionModel.MathScriptModel));
            }
        }

        public void ExportDpdModel()
        {
            // Export needs the model enabled and in Natural mode; otherwise it returns silently.
            if (!this.DigitalPredistortionModel.Enabled)
            {
                return;
            }

            if (this.DigitalPredistortionModel.DpdMode != DpdModeEnum.Natural)
            {
                return;
            }

            SaveFileDialog dialog = new SaveFileDialog();
            dialog.Filter = "CSV (*.csv)|*.csv";

            bool? result = dialog.ShowDialog();
            // ShowDialog returns a nullable bool; only an explicit true (OK) proceeds, and
            // cancelling does nothing.
            if (result.HasValue && result.Value)
            {
                this.DigitalPredistortionModel.ExportDpdModel(dialog.FileName);
            }
        }

        public void ExportPreDistortedWaveoform()
        {
            // Not offered in Analysis mode or while the model is disabled.
            if (this.ConfigurationModel.Mode == Mode.Analysis)
            {
                return;
            }

            if (!this.DigitalPredistortionModel.Enabled)
            {
                return;
            }

            SaveFileDialog dialog = new SaveFileDialog();
            dialog.Filter = "*.wfm|*.wfm";

            bool? result = dialog.ShowDialog();
            if (result.HasValue && result.Value)
            {
                this.DigitalPredistortionModel.ExportPreDistortedWaveoform(dialog.FileName);
            }
        }

        public void Extract()
        {
            try
            {
                // SelectSA runs only after a successful extraction; an exception from either is
                // logged, not rethrown.
                this.DigitalPredistortionModel.Extract();
                SelectSA();
            }
            catch (Exception exception)
            {
                this.App.Log.Error(exception);
            }
        }

        public virtual void SelectSA()
        {
            // Only the model named "RFSignalAnalyzer" is switched. A connection is built, sent the
            // SCPI command selecting the SA application, and disposed by the using block.
            if (this.App.PlaybackManager.CurrentModel.Name == "RFSignalAnalyzer")
            {
                using (Connection conn = this.App.PlaybackManager.CurrentModel.Build())
                {
                    conn.SA.Send("INST:SEL SA");
                }
            }
        }
    }
}
