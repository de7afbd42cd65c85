/*
 * Exposes one band's ACP traces to a Caliburn.Micro view: results without and with DPD are looked
 * up by ID in the application's engine and paired with fixed red and green brushes, and a grid
 * mouse-up opens a measurement view in the details screen. PATestApp and ID must be set before the
 * result properties are read.
 */
namespace SignalStudio.MultiBandPATest.Content.Graph.Traces {
    using Caliburn.Micro;
    using SignalStudio.MultiBandPATest.Content.Graph;
    using SignalStudio.MultiBandPATest.Details;
    using SignalStudio.MultiBandPATest.Models;
    using SignalStudio.PATest.Measurement.ACP;
    using System.Windows.Media;

    public class TraceViewModel : Caliburn.Micro.Screen {
        public bool IsNotAvailable { get; set; }

        public TraceViewModel() {
            this.IsNotAvailable = false;
        }

        public MultiBandPATestApplication PATestApp { get; set; }

        public MeasurementModel MeasurmentModel {
            get {
                if(PATestApp != null) {
                    return PATestApp.MeasurementModel;
                }

                return null;
            }
        }

        /// <summary>
        /// Reading this with PATestApp unset throws a NullReferenceException; returns null when no
        /// non-DPD measurement is stored at index ID.
        /// </summary>
        public AcpMeasurmentResult NoneDpdMeasureResult {
            get {
                if(PATestApp.Engine.AcpMeasurePA[ID] == null) {
                    return null;
                }

                return PATestApp.Engine.AcpMeasurePA[ID].Result;
            }
        }

        /// <summary>
        /// Same lookup as NoneDpdMeasureResult, but against the DPD measurement collection.
        /// </summary>
        public AcpMeasurmentResult FinalDpdMeasureResult {
            get {
                if(PATestApp.Engine.AcpMeasureDPD[ID] == null) {
                    return null;
                }

                return PATestApp.Engine.AcpMeasureDPD[ID].Result;
            }
        }

        public SolidColorBrush NoneDpdColor {
            get {
                return Brushes.Red;
            }
        }

        public SolidColorBrush FinalDpdColor {
            get {
                return Brushes.Green;
            }
        }

        /// <summary>
        /// Empty hook for subclasses; the base class ignores pName and forceAll.
        /// </summary>
        public virtual void UpdateGuiInfo(string pName, bool forceAll) {

        }

        public bool IsSingle { get; set; }
        public int ID { get; set; }

        /// <summary>
        /// Each mouse-up builds a new MeasurementViewModel for the whole application and activates
        /// it in the DetailsViewModel resolved from IoC.
        /// </summary>
        public void GridMouseUp() {
            var details = IoC.Get<DetailsViewModel>();
            var content = new MeasurementViewModel(this.PATestApp);
            details.ActivateItem(content);
        }
    }
}
