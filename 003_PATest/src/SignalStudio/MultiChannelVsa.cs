/*
 * Base class for instruments driven through a VSA application object held in one shared field.
 * Derived classes set up and run lists of measurements. The helpers here wait for the selected
 * measurement to finish, reset the trace displays, convert readings to decibels, and disconnect.
 * Connection checks and disconnects go through guard helpers that log any failure and clear the
 * application field, so later guarded calls do nothing.
 */
namespace SignalStudio
{
    using SignalStudio.Hardware.MultiChannelAnalyzer;
    using System;
    using System.Collections.Generic;
    using VsaApi = Agilent.SA.Vsa;
    using System.Threading;
    using System.IO;

    public abstract class MultiChannelVsa : Instrument
    {
        /// <summary>
        /// Becomes null after Disconnect or after any exception inside TryAction or TryFunc. Once
        /// it is null, IsConnected reports false and guarded actions are skipped.
        /// </summary>
        protected VsaApi.Application app;

        /// <summary>
        /// When true, Disconnect also quits the application after disconnecting its hardware.
        /// </summary>
        public bool StartNewCopy { get; set; }

        public MultiChannelVsa(string address)
            : base(address)
        {
        }
        public MultiChannelVsa()
        {
        }

        public abstract void Setup(List<Measurement> vsaMeasuerments);

        public abstract void run(List<Measurement> vsaMeasuerments);

        /// <summary>
        /// Appends the model of the first instrument in the first group of each hardware
        /// configuration, skipping any whose model is "Stream". For example, configurations with
        /// models "A" and "Stream" give "Vsa A".
        /// </summary>
        public override string GetModel()
        {
            string resultModel = "Vsa";

            foreach (var configuration in app.Hardware.Configurations)
            {
                if (configuration.Groups[0].Instruments[0].Model != "Stream")
                {
                    resultModel += " " + configuration.Groups[0].Instruments[0].Model;
                }
            }

            return resultModel;
        }

        /// <summary>
        /// Waits on the selected measurement in repeated calls with a 6000 timeout. Each timeout
        /// inspects the status bits. A timeout while data is still being read is not counted, so
        /// the loop keeps going for as long as reading continues. Any other timeout counts as a
        /// failed attempt.
        /// </summary>
        protected bool WaitForMeasurementDone()
        {
            var measurement = app.Measurements.SelectedItem;

            bool isRunning = false;
            bool measurementSucessful = false;
            int attempts = 0;

            while (!isRunning)
            {
                try
                {
                    measurement.WaitForMeasurementDone(6000);
                }
                catch (TimeoutException)
                {
                    // All three flags are read from the status after the timeout, so more than one
                    // warning can be logged for a single timeout.
                    var isReading = (measurement.Status.Value & VsaApi.VsaMeasurementStatus.Reading) != 0;
                    var isWaitingForTrigger = (measurement.Status.Value & VsaApi.VsaMeasurementStatus.WaitingForTrigger) != 0;
                    var isAdcOverload = (measurement.Status.Value & VsaApi.VsaMeasurementStatus.AdcOverload) != 0;

                    if (isReading)
                    {
                        this.Log.Info("Reading data.");
                    }
                    else
                    {
                        attempts++;

                        if (isWaitingForTrigger)
                        {
                            this.Log.Warning("Waiting for trigger.");
                        }
                        else
                        {
                            this.Log.Warning("Timeout.");
                        }
                    }

                    if (isAdcOverload)
                    {
                        this.Log.Warning("ADC overload.");
                    }
                }

                // Success is re-evaluated on every pass, whether the wait returned or timed out.
                measurementSucessful = (measurement.Status.Value & VsaApi.VsaMeasurementStatus.Done) != 0;

                // The loop ends after the third counted timeout, because attempts > 2.
                if (attempts > 2)
                {
                    isRunning = true;
                }

                if (measurementSucessful)
                {
                    isRunning = true;
                }

                // IsMeasurementDone also counts as success, even when the Done status bit is
                // clear.
                if (measurement.IsMeasurementDone)
                {
                    measurementSucessful = true;
                    isRunning = true;
                }
            }

            if (measurementSucessful)
            {
                this.Log.Info("Capture complete.");
            }
            else
            {
                this.Log.Warning("Failed to measure.");

                // On failure, the measurement's own error text is logged, but only when it is
                // non-empty.
                var error = measurement.Error;
                if (!string.IsNullOrEmpty(error))
                {
                    this.Log.Warning(error);
                }
            }

            return measurementSucessful;
        }

        /// <summary>
        /// First relabels every existing trace as "No Data". It then removes extra traces and
        /// creates three more "No Data" traces.
        /// </summary>
        protected void ResetDisplays()
        {
            foreach (var trace in app.Display.Traces)
            {
                trace.DataName = "No Data";
            }

            app.Display.Traces.RemoveExtra();
            app.Display.Traces.Create("No Data", true, true);
            app.Display.Traces.Create("No Data", true, true);
            app.Display.Traces.Create("No Data", true, true);
        }

        public override void Disconnect()
        {
            // Because it runs through TryAction, this does nothing when already disconnected. A
            // failure midway is logged and still leaves the application field null.
            this.TryAction(() =>
            {
                foreach (var configuration in this.app.Hardware.Configurations)
                {
                    configuration.Disconnect();
                }

                if(StartNewCopy)
                {
                    this.app.Quit();
                }

                this.app = null;
            });
        }

        /// <summary>
        /// Runs the action only while an application is held. Any exception is logged and
        /// swallowed, and the application is dropped.
        /// </summary>
        private void TryAction(Action action)
        {
            if (action == null || this.app == null)
            {
                return;
            }

            try
            {
                action();
            }
            catch (Exception ex)
            {
                this.Log.Error(ex);
                this.app = null;
            }
        }

        /// <summary>
        /// Same guard as TryAction. It returns defaultResult when there is no application or when
        /// the function throws.
        /// </summary>
        private T TryFunc<T>(Func<T> func, T defaultResult)
        {
            if (func == null || this.app == null)
            {
                return defaultResult;
            }

            try
            {
                return func();
            }
            catch (Exception ex)
            {
                this.Log.Error(ex);
                this.app = null;
            }
            return defaultResult;
        }

        public override bool IsConnected()
        {
            return TryFunc(() => !app.IsDisposed, false);
        }

        /// <summary>
        /// Returns the same instance, so a "clone" shares the application field and its connection
        /// state.
        /// </summary>
        public override object Clone()
        {
            return this;
        }

        public override void Close()
        {
        }

        /// <summary>
        /// Divides the value by 50 and converts the result from watts to dBm. For example, 0.05
        /// gives 0.001, and 10·log10(0.001)+30 = 0 dBm. Unparsable strings give -999. Null or zero
        /// gives negative infinity, and a negative value gives NaN.
        /// </summary>
        protected static double ToDBm(object value)
        {
            double result;

            try
            {
                result = 10 * Math.Log10(Convert.ToDouble(value) / 50) + 30;
            }
            catch (FormatException)
            {
                result = -999;
            }

            return result;
        }

        /// <summary>
        /// Converts a power ratio to dB. For example, 100 gives 20. Unparsable strings give -999.
        /// </summary>
        protected static double ToDB(object value)
        {
            double result;

            try
            {
                result = 10 * Math.Log10(Convert.ToDouble(value));
            }
            catch (FormatException)
            {
                result = -999;
            }

            return result;
        }
    }
}
