using SignalStudio.PATest.Measurement.ACP;
using SignalStudio.PATest.Measurement.SEM;
using System;
using System.Linq;

namespace SignalStudio.PATest.Measurement
{
    /// <summary>
    /// Data Item
    /// 
    /// </summary>
    public class MeasurmentResult
    {

        /// <summary>
        /// After each measurement done
        /// if the measurement success, this var is true
        /// if the measurement fail (e.g., invalid capture setting, lough source power, etc), this var is false
        /// </summary>
        public bool IsResultsValid = false;


        public PowerAjustResult PowerAjustResult;
        public SyncAjustResult SyncAjustResult;
        public AmamAmpmDeltaEvmResult AmResult;
        public AcpMeasurmentResult AcpResult;

        public SemMeasurmentResult SemResult;

        /// <summary>
        /// dBm
        /// </summary>
        private double peakPower = Double.MinValue;


        public MeasurmentResult()
        {
            // Only the ACP result is created here. PowerAjustResult, SyncAjustResult, AmResult and
            // SemResult stay null until assigned.
            AcpResult = new AcpMeasurmentResult();
        }

        /// <summary>
        /// Until set, this returns Double.MinValue as the "no peak yet" value, so any measured dBm
        /// reading compares greater.
        /// </summary>
        public Double PeakPower
        {
            get { return peakPower; }
            set { peakPower = value; }
        }
    }

    public class PowerAjustResult
    {
        public bool IsResultsValid;
        public double Proportion;                 //ratio of Signal relative to Ref (linear scale)


        public double[] iPowerAdjuestedSig;
        public double[] qPowerAdjuestedSig;

        /// <summary>
        /// Constructor
        /// </summary>
        public PowerAjustResult()
        {
            IsResultsValid = false;
            Proportion = 0.0;
            iPowerAdjuestedSig = null;
            qPowerAdjuestedSig = null;
        }
    }

    public class SyncAjustResult
    {
        public bool IsResultsValid;
        public bool IsSynced;                //whether signals are synchronized
        public bool IsCausal;                //to determines if the DUT output is causal or not
        public int RawSyncIndex;             //Sync Index in sample
        public double RawSyncPeakCorr;
        public bool IsAdjusted;
        public double[] iSyncSignal;
        public double[] qSyncSignal;
        public double[] iSyncRef;
        public double[] qSyncRef;


        public double DelayAdjustValue; //Adjust the ampmStimulusRefProd next time when the Delay to compare is set to FromSpecification.
        public Complex DelayAdjustCorr;    //the exact from the Delay via Cross-Correlation.
        /// <summary>
        /// Constructor
        /// </summary>
        public SyncAjustResult()
        {
            IsResultsValid = false;
            // IsSynced, IsAdjusted, RawSyncIndex and RawSyncPeakCorr are left at their defaults of
            // false and 0.
            IsCausal = false;
            iSyncSignal = null;
            qSyncSignal = null;
            iSyncRef = null;
            qSyncRef = null;
            // Starts at 1 + 0j rather than zero, so an unmeasured correction is a unit value.
            DelayAdjustCorr = new Complex(1,0);

        }
    }

    public class AmamAmpmDeltaEvmResult
    {
        public bool IsResultsValid;
        public bool IsNew;	//New data are coming, we should redraw the trace and the curve fit
        public double[] PowerSigOverPowerRef;
        public double[] Phase;
        public double[] PowerRef;
        public double[] PowerSig;
        public double DeltaEvm;
        public bool IsCurveAvailable;


        /// <summary>
        /// polynomial order: degree of the polynomial for power sweep a + b x + c x^2 + d x^3 
        /// </summary>
        public double[] AmamPolys;

        /// <summary>
        /// polynomial order: degree of the polynomial for power sweep a + b x + c x^2 + d x^3 
        /// </summary>
        public double[] AmpmPolys;

        public double[] CurvePowerSigOverPowerRef;
        public double[] CurvePhase;
        public double[] CurvePowerRef;
        public double[] CurvePowerSig;

        /// <summary>
        /// Constructor
        /// </summary>
        public AmamAmpmDeltaEvmResult()
        {
            // True from construction, so the first result counts as new data to redraw.
            IsNew = true;
            IsResultsValid = false;
            PowerSigOverPowerRef = null;
            Phase = null;
            PowerRef = null;
            PowerSig = null;
            // Starts at 1.0, not 0, so a result that was never filled does not read as zero error.
            DeltaEvm = 1.0;
            IsCurveAvailable = false;
            CurvePowerSigOverPowerRef = null;
            CurvePhase = null;
            CurvePowerRef = null;
            CurvePowerSig = null;
            AmamPolys = null;
            AmpmPolys = null;
        }

        /// <summary>
        /// Field-by-field copy of src into this instance. A null src leaves every field unchanged.
        /// </summary>
        public void Copy(AmamAmpmDeltaEvmResult src)
        {
            if (src == null)
            {
                return;
            }

            this.IsResultsValid = src.IsResultsValid;
            this.IsNew = src.IsNew;
            this.DeltaEvm = src.DeltaEvm;

            // Arrays are copied by reference, not cloned, so this result and src share the same
            // buffers. Writing into an element of one shows in the other.
            this.PowerSigOverPowerRef = src.PowerSigOverPowerRef;
            this.Phase = src.Phase;
            this.PowerRef = src.PowerRef;
            this.PowerSig = src.PowerSig;
            
            this.IsCurveAvailable = src.IsCurveAvailable;
            this.CurvePowerSigOverPowerRef = src.CurvePowerSigOverPowerRef;
            this.CurvePhase = src.CurvePhase;
            this.CurvePowerRef = src.CurvePowerRef;
            this.CurvePowerSig = src.CurvePowerSig;

            this.AmamPolys = src.AmamPolys;
            this.AmpmPolys = src.AmpmPolys;
        }
    }

    public struct SpectrumPoint
    {
        public Double Value
        {
            get;
            set;
        }

        public override String ToString()
        {
            // Prints Index before Value, for example "3, -42.5".
            return String.Format("{0}, {1}", Index, Value);
        }

        public Double Index
        {
            get;
            set;
        }
    }
    public class AvgOrHoldSetting
    {
        /// <summary>
        /// State : ON or OFF
        /// </summary>
        public ParameterOnOff AvgState;

        /// <summary>
        /// for the Avg number setting in Remote control 
        /// </summary>
        public int AverageNumber = 10;
        /// <summary>
        /// AvgState keeps the default value of ParameterOnOff, and AverageNumber stays 10.
        /// </summary>
        public AvgOrHoldSetting()
        {

        }
        public AvgOrHoldSetting(ParameterOnOff state, Int32 count)
        {
            AvgState = state;
            AverageNumber = count;
        }
        /// <summary>
        /// The count is stored as given. Zero or negative values are not rejected here.
        /// </summary>
        public void Configure(ParameterOnOff state, Int32 num)
        {
            AvgState = state;
            AverageNumber = num;
        }
    }



}
