/*
 * Defines the crest factor reduction algorithms and a model of their settings, grouped in four
 * categories. After the base coupling, Couple shows only the settings that belong to the selected
 * algorithm. DrawCcdf signals views by opening and closing an edit scope with an empty body.
 */
using System.Reflection;

namespace SignalStudio
{
    /// <summary>
    /// The crest factor reduction algorithms. Names that different versions gave one algorithm share its value.
    /// </summary>
    public enum CfrAlgorithmEnum
    {
        PeakWindowing,
        ClippingFiltering,
        /// <summary>
        /// An alias takes the value of the member it names, and the next member counts on from
        /// there. PeakWindowing is 0, ClippingFiltering and both its aliases are 1,
        /// PeakCancellation and PeakFreqCancellation are 2, RootRaisedCosine is 3 and Filter is 4.
        /// </summary>
        ClippingFilter = ClippingFiltering,
        ClippingAndFiltering = ClippingFiltering,
        PeakCancellation,
        PeakFreqCancellation = PeakCancellation,
        RootRaisedCosine,
        Filter
    }

    /// <summary>
    /// The crest factor reduction (CFR) settings that the applications share.
    /// </summary>
    public class CrestFactorReductionModel : ModelBase
    {
        private const string catBasic = "1. Basic";
        private const string catPeakWindowing = "2. Peak Windowing";
        private const string catClippingFiltering = "3. Clipping and Filtering";
        private const string catPeakCancellation = "4. Peak Cancellation";

        public BoolSetting EnabledSetting = new BoolSetting("Enabled")
            .Init(false)
            .Text("State", catBasic)
            .DisplayIndex(0);
        /// <summary>
        /// Only three algorithms are offered, leaving out RootRaisedCosine and Filter; an alias
        /// name still maps to a listed value because it shares that value.
        /// </summary>
        public EnumSetting<CfrAlgorithmEnum> CfrAlgorithmSetting = new EnumSetting<CfrAlgorithmEnum>("CfrAlgorithm")
            .Init(CfrAlgorithmEnum.PeakWindowing)
            .ValidValues(CfrAlgorithmEnum.PeakWindowing, CfrAlgorithmEnum.ClippingFiltering, CfrAlgorithmEnum.PeakCancellation)
            .Text("Algorithm", catBasic)
            .DisplayIndex(10);
        /// <summary>
        /// Init's arguments are default, minimum, maximum and resolution: here 8 by default within
        /// 3 to 20, resolution 0.01, shown through the DB converter.
        /// </summary>
        public DoubleSetting TargetPaprSetting = new DoubleSetting("TargetPapr")
            .Init(8.0, 3.0, 20.0, 0.01)
            .Text("Target PAPR", catBasic)
            .DisplayIndex(20)
            .Converter(new DB());
        public Int32Setting MaxIterationSetting = new Int32Setting("MaxIteration")
            .Init(3, 1, 100, 0)
            .Text("Iterations", catBasic)
            .DisplayIndex(30);
        public DoubleSetting BetaSetting = new DoubleSetting("Beta")
            .Init(0.5, 0.0, 20.0, 0.01)
            .Text("Window Beta", catPeakWindowing)
            .DisplayIndex(40);
        public Int32Setting MaxWindowLengthSetting = new Int32Setting("MaxWindowLength")
            .Init(64, 3, 1024, 0)
            .Text("Maximum Window Length", catPeakWindowing)
            .DisplayIndex(50);
        /// <summary>
        /// Field initializers run per instance, so every CrestFactorReductionModel starts with its
        /// own FilterModel, as with the frequency mask below, rather than a shared one. The lambda
        /// picks the property that wraps this setting.
        /// </summary>
        public Setting<FilterModel> FilterModelSetting = ModelBase.CreateModelSetting((CrestFactorReductionModel x) => x.FilterModel)
            .Init(new FilterModel())
            .Text("Filter", catClippingFiltering)
            .DisplayIndex(60)
            .Converter(new ExpandConverter());
        public Setting<FrequencyPointTableModel> FrequencyMaskFilterSetting = ModelBase.CreateModelSetting((CrestFactorReductionModel x) => x.FrequencyMaskFilter)
            .Init(new FrequencyPointTableModel())
            .Text("Frequency Mask", catPeakCancellation)
            .DisplayIndex(70);
        public DoubleSetting CancellingPercentSetting = new DoubleSetting("CancellingPercent")
            .Init(100.0, 1.0, 100.0, 0.1)
            .Text("Cancelling Percent", catPeakCancellation)
            .DisplayIndex(80);
        /// <summary>
        /// Block size runs from 64 to 1048576 (2 to the 20th), with 4096 as default.
        /// </summary>
        public Int32Setting BlockSizeSetting = new Int32Setting("BlockSize")
            .Init(4096, 64, 1048576, 0)
            .Text("Block Size", catPeakCancellation)
            .DisplayIndex(90);

        public bool Enabled { get { return EnabledSetting.Value; } set { EnabledSetting.Value = value; } }
        public CfrAlgorithmEnum CfrAlgorithm { get { return CfrAlgorithmSetting.Value; } set { CfrAlgorithmSetting.Value = value; } }
        public double TargetPapr { get { return TargetPaprSetting.Value; } set { TargetPaprSetting.Value = value; } }
        public int MaxIteration { get { return MaxIterationSetting.Value; } set { MaxIterationSetting.Value = value; } }
        public double Beta { get { return BetaSetting.Value; } set { BetaSetting.Value = value; } }
        public int MaxWindowLength { get { return MaxWindowLengthSetting.Value; } set { MaxWindowLengthSetting.Value = value; } }
        public FilterModel FilterModel { get { return FilterModelSetting.Value; } set { FilterModelSetting.Value = value; } }
        public FrequencyPointTableModel FrequencyMaskFilter { get { return FrequencyMaskFilterSetting.Value; } set { FrequencyMaskFilterSetting.Value = value; } }
        public double CancellingPercent { get { return CancellingPercentSetting.Value; } set { CancellingPercentSetting.Value = value; } }
        public int BlockSize { get { return BlockSizeSetting.Value; } set { BlockSizeSetting.Value = value; } }

        /// <summary>
        /// Visibility is recomputed from CfrAlgorithm on every call, whichever setting changed,
        /// once the base coupling has run. Choosing ClippingFiltering, for example, hides Beta,
        /// MaxWindowLength and the three peak cancellation settings, and shows the filter. The four
        /// basic settings are not touched here.
        /// </summary>
        public override void Couple(Setting currentSetting)
        {
            base.Couple(currentSetting);

            BetaSetting.Visible = CfrAlgorithm == CfrAlgorithmEnum.PeakWindowing;
            MaxWindowLengthSetting.Visible = CfrAlgorithm == CfrAlgorithmEnum.PeakWindowing;
            FilterModelSetting.Visible = CfrAlgorithm == CfrAlgorithmEnum.ClippingFiltering;
            FrequencyMaskFilterSetting.Visible = CfrAlgorithm == CfrAlgorithmEnum.PeakCancellation;
            CancellingPercentSetting.Visible = CfrAlgorithm == CfrAlgorithmEnum.PeakCancellation;
            BlockSizeSetting.Visible = CfrAlgorithm == CfrAlgorithmEnum.PeakCancellation;
        }

        /// <summary>
        /// Tells the views that a new waveform has passed the CFR, so that they draw its CCDF again.
        /// </summary>
        public void DrawCcdf()
        {
            // The block is empty because the call's effect is the edit scope itself: BeginEdit
            // opens it with this method's MethodBase, and the using statement disposes it on
            // leaving.
            using (BeginEdit(MethodBase.GetCurrentMethod()))
            {
            }
        }
    }
}
