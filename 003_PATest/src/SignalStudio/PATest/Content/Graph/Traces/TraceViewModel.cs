using Caliburn.Micro;
using SignalStudio.PATest.Details;
using SignalStudio.PATest.Measurement;
using SignalStudio.PATest.Models;
using System.Windows.Media;

namespace SignalStudio.PATest.Content.Graph.Traces
{
    /// <summary>
    /// Base for chart traces. The measurement accessors return null while PATestApp is unset.
    /// </summary>
    public class TraceViewModel : Screen
    {
        /// <summary>
        /// IsNotAvailable
        /// </summary>
        public bool IsNotAvailable { get; set; }

        /// <summary>
        /// detailsViewModel.
        /// </summary>
        private DetailsViewModel detailsViewModel;

        /// <summary>
        /// Set detail view.
        /// </summary>
        /// <param name="s"></param>
        public void GridMouseUp(string s)
        {
            // A new measurement view replaces the details item on every call. Without a details
            // view model nothing is shown.
            var result = new MeasurementViewModel(this.PATestApp);
            if (this.detailsViewModel != null)
            {
                this.detailsViewModel.ActivateItem(result);
            }
        }

        /// <summary>
        /// PATestApp
        /// </summary>
        public PATestApplication PATestApp { get; set; }

        /// <summary>
        /// MeasurmentModel
        /// </summary>
        public MeasurementModel MeasurmentModel
        {
            get
            {
                return this.PATestApp == null ? null : this.PATestApp.MeasurementModel;
            }
        }

        /// <summary>
        /// NoneDpdMeasureResult
        /// </summary>
        public MeasurmentResult NoneDpdMeasureResult
        {
            get
            {
                return this.PATestApp == null ? null : this.PATestApp.NoneDpdMeasureResult;
            }
        }

        /// <summary>
        /// FinalDpdMeasureResult
        /// </summary>
        public MeasurmentResult FinalDpdMeasureResult
        {
            get
            {
                return this.PATestApp == null ? null : this.PATestApp.FinalDpdMeasureResult;
            }
        }

        /// <summary>
        /// The brush of reading trace when not in measurement.
        /// </summary>
        public SolidColorBrush NoneDpdColor
        {
            get
            {
                // System brushes are frozen and shared, so callers cannot change these colors.
                return Brushes.Red;
            }
        }

        /// <summary>
        /// The brush of reading trace when it is in measurement.
        /// </summary>
        public SolidColorBrush FinalDpdColor
        {
            get
            {
                return Brushes.Green;
            }
        }

        public TraceViewModel(DetailsViewModel detailsvm)
        {
            // Traces start available, so a chart can enter single view until IsNotAvailable is
            // set.
            this.IsNotAvailable = false;
            this.detailsViewModel = detailsvm;
        }

        /// <summary>
        /// Empty here. PAEChartViewModel calls it with an empty name and forceAll true right after
        /// activating a selected trace.
        /// </summary>
        public virtual void UpdateGuiInfo(string pName, bool forceAll)
        {
        }

        /// <summary>
        /// IsSingle
        /// </summary>
        public bool IsSingle { get; set; }
    }
}
