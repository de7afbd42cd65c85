/*
 * Backs the envelope tracking detail page by exposing the application's envelope tracking model
 * through a property grid, a child shaping screen and pass-through Delay, DelayStep and
 * PreAlignVisible properties. PropertyChanged events from the model's settings are forwarded as
 * view-model notifications so the bound controls refresh. Button and keyboard handlers change the
 * delay and its step, run scaling calibration, or export the envelope to a file the user picks. A
 * shared key filter lets only numeric and editing keys reach the delay text boxes.
 */
namespace SignalStudio.PATest.Details.EnvelopeTracking
{
    #region Using Directives

    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;
    using System.Windows.Input;
    using Caliburn.Micro;
    using SignalStudio.Controls;
    using SignalStudio.Hardware.Playback;
    using SignalStudio.PATest.Models;
    using Microsoft.Win32;

    #endregion

    public class EnvelopeTrackingViewModel : Screen
    {
        #region Properties

        #region Public Properties

        public PropertyGridViewModel PropertyGridViewModel { get; private set; }

        public ShapingViewModel ShapingViewModel { get; private set; }
        #endregion

        public EnvelopeTrackingModel EnvelopeTrackingModel { get; private set; }

        public PATestApplication App { get; private set; }

        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Exposes the alignment criteria setting's valid values as an observable collection for
        /// binding.
        /// </summary>
        public ObservableCollection<AlignmentCriteria> ValidAlignmentCriterias
        {
            get
            {
                return this.EnvelopeTrackingModel.AlignmentCriteriaSetting.ObservableValidValues;
            }
        }

        /// <summary>
        /// Delay and DelayStep setting changes both go to one handler, and the auto-align
        /// capability setting drives PreAlignVisible.
        /// </summary>
        public EnvelopeTrackingViewModel(PATestApplication app)
        {
            base.DisplayName = BlockNames.EnvelopeTracking;
            this.App = app;
            this.EnvelopeTrackingModel = app.EnvelopeTrackingModel;
            this.PropertyGridViewModel = new PropertyGridViewModel(app.EnvelopeTrackingModel.SortedSettings());
            this.ShapingViewModel = new ShapingViewModel(app);
            this.EnvelopeTrackingModel.DelaySetting.PropertyChanged += DelayValuesChanged;
            this.EnvelopeTrackingModel.DelayStepSetting.PropertyChanged += DelayValuesChanged;
            this.EnvelopeTrackingModel.CanSupportAutoAlignSetting.PropertyChanged += SupportAutoAlignChanged;
        }

        /// <summary>
        /// Raises both Delay and DelayStep whichever setting changed, because one handler serves
        /// both settings.
        /// </summary>
        private void DelayValuesChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            this.NotifyOfPropertyChange(() => this.Delay);
            this.NotifyOfPropertyChange(() => this.DelayStep);
        }

        protected override void OnActivate()
        {
            // ConductWith makes each child screen activate and deactivate along with this screen;
            // this runs on every activation.
            this.PropertyGridViewModel.ConductWith(this);
            this.ShapingViewModel.ConductWith(this);
            base.OnActivate();
        }

        private void SupportAutoAlignChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            this.NotifyOfPropertyChange(() => this.PreAlignVisible);
        }

        protected override void OnViewAttached(object view, object context)
        {
            base.OnViewAttached(view, context);
            (this.GetView() as EnvelopeTrackingView).LoadComboBox();
        }

        /// <summary>
        /// Does nothing when tracking is disabled. It logs and stops for a user-defined source, or
        /// for a predistorted source while the application still needs an apply, because the
        /// envelope data is not available then.
        /// </summary>
        public void ExportEnvelope()
        {
            if (!this.EnvelopeTrackingModel.Enabled)
            {
                return;
            }

            if (this.EnvelopeTrackingModel.EnvelopeSource == EnvelopeSource.UserDefined)
            {
                this.App.Log.WriteLine("Cannot export a user-defined envelope waveform.");
                return;
            }

            if (this.EnvelopeTrackingModel.EnvelopeSource == EnvelopeSource.Predistorted &&
                this.App.ApplyNeeded == true)
            {
                this.App.Log.Warning("Envelope data is not available, run application and try again.");
                return;
            }

            // The filter shown is *.*, and the model writes to whatever path the user picks;
            // cancelling the dialog exports nothing.
            var dlg = new SaveFileDialog();
            bool useDefaultExtension = false;
            if (!useDefaultExtension)
            {
                dlg.Filter = "*.*|*.*";
            }
            else
            {
                dlg.Filter = "CSV (*.csv)|*.csv";
            }

            if (dlg.ShowDialog() == true)
            {
                this.EnvelopeTrackingModel.ExportEnvelope(dlg.FileName);
            }
        }

        public void CalibrateScaling()
        {
            EnvelopeTrackingModel.CalibrateScaling();
        }

        /// <summary>
        ///  Increase delay by one DelayStep.
        /// </summary>
        public void IncreaseDelay()
        {
            // Adds one current step to the model's delay; for example a delay of 5e-9 with a step
            // of 1e-9 becomes 6e-9.
            EnvelopeTrackingModel.Delay += EnvelopeTrackingModel.DelayStep;
        }

        /// <summary>
        /// Decrease delay by one DelayStep.
        /// </summary>
        public void DecreaseDelay()
        {
            EnvelopeTrackingModel.Delay -= EnvelopeTrackingModel.DelayStep;
        }

        /// <summary>
        /// Increase delayStep by 1 nanosecond.
        /// </summary>
        public void IncreaseStep()
        {
            // The step is kept in seconds, so 1e-9 is one nanosecond; for example a step of 2e-9
            // becomes 3e-9.
            EnvelopeTrackingModel.DelayStep += 1e-9;
        }

        /// <summary>
        /// Decrease delayStep by 1 nanosecond.
        /// </summary>
        public void DecreaseStep()
        {
            EnvelopeTrackingModel.DelayStep -= 1e-9;
        }

        /// <summary>
        /// Support all mathematics keys when the textBox is focusing.
        /// </summary>
        /// <param name="sender">
        /// The object that cast this key down event.
        /// </param>
        /// <param name="arg">
        /// Info about the key down.
        /// </param>
        public void DelayKeyDown(object sender, KeyEventArgs arg)
        {
            // Up and Down change the delay by one step. The key still goes through FiltKey, which
            // lets arrow keys through to the text box.
            if (arg.Key == Key.Up)
            {
                IncreaseDelay();
            }
            else if (arg.Key == Key.Down)
            {
                DecreaseDelay();
            }
            FiltKey(sender, arg);
        }

        /// <summary>
        /// Support all mathematics keys when the textBox is focusing.
        /// </summary>
        /// <param name="sender">
        /// The object that cast this key down event.
        /// </param>
        /// <param name="arg">
        /// Info about the key down.
        /// </param>
        public void StepKeyDown(object sender, KeyEventArgs arg)
        {
            // Here Up and Down change the step by one nanosecond instead of changing the delay.
            if (arg.Key == Key.Up)
            {
                IncreaseStep();
            }
            else if (arg.Key == Key.Down)
            {
                DecreaseStep();
            }
            FiltKey(sender, arg);
        }

        /// <summary>
        /// Support all mathematics keys when the textBox is focusing.
        /// </summary>
        /// <param name="sender">
        /// The object that cast this key down event.
        /// </param>
        /// <param name="e">
        /// Info about the key down.
        /// </param>
        private static void FiltKey(object sender, KeyEventArgs e)
        {
            // Return pushes the text box's current text into its bound source at once, so the
            // value commits without leaving the box; sender must be a TextBox or the cast throws.
            if (e.Key == Key.Return)
            {
                var textBox = (TextBox)sender;
                DependencyProperty prop = TextBox.TextProperty;

                BindingExpression binding = BindingOperations.GetBindingExpression(textBox, prop);
                if (binding != null)
                {
                    binding.UpdateSource();
                }
            }

            // A key passes when any modifier is held or when it matches one of the four groups
            // below; every other key is marked handled so the text box never receives it.
            bool isNumKey = false;
            // support all mathmetics keys.
            if (e.KeyboardDevice.Modifiers != ModifierKeys.None)
            {
                isNumKey = true;
            }

            // cond1 admits Return, Space, Backspace and both Shift keys; cond2 admits the keypad
            // digits; cond3 admits signs, period, arrows, Home and End.
            bool cond1 = (e.Key == Key.Return
                            || e.Key == Key.Space || e.Key == Key.Back
                            || e.Key == Key.LeftShift || e.Key == Key.RightShift);
            bool cond2 = Key.NumPad0 <= e.Key && e.Key <= Key.NumPad9;
            bool cond3 = (e.Key == Key.OemMinus || e.Key == Key.OemPlus
                            || e.Key == Key.Add || e.Key == Key.Subtract
                            || Key.OemPeriod == e.Key || e.Key == Key.Up
                            || e.Key == Key.Down || e.Key == Key.Left
                            || e.Key == Key.Right || e.Key == Key.Home
                            || e.Key == Key.End);
            // cond4 admits the top-row digits and also any key whose Key enum value is at or below
            // Key.Decimal.
            bool cond4 = (Key.D0 <= e.Key && e.Key <= Key.D9 || e.Key <= Key.Decimal);

            if (cond1 || cond2 || cond3 || cond4)
            {
                isNumKey = true;
            }

            if (!isNumKey)
            {
                e.Handled = true;
            }
        }

        #endregion

        /// <summary>
        /// Pass-through to the model, so DelayKeyDown and the notifications from DelayValuesChanged
        /// refer to one stored value.
        /// </summary>
        public double Delay
        {
            get { return this.EnvelopeTrackingModel.Delay; }
            set { this.EnvelopeTrackingModel.Delay = value; }
        }

        public double DelayStep
        {
            get { return this.EnvelopeTrackingModel.DelayStep; }
            set { this.EnvelopeTrackingModel.DelayStep = value; }
        }

        /// <summary>
        /// Mirrors the model's CanSupportAutoAlign; SupportAutoAlignChanged raises its notification
        /// when that setting changes.
        /// </summary>
        public bool PreAlignVisible
        {
            get
            {
                return this.EnvelopeTrackingModel.CanSupportAutoAlign;
            }
        }
    }

}
