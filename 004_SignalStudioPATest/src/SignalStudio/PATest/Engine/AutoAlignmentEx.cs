/*
 * Tunes the envelope-tracking delay so that the ACP read by the measurement rule is as low and as
 * balanced as it can find. Initialize must run first: it picks one of four static tables from the
 * main and envelope generator model numbers, then copies or interpolates a start delay and three
 * step sizes for the current sample clock. Run then chooses a starting delay (by an ACP
 * comparison, or by an AMAM wide scan through EnhanceRule), scans outward from it in CoarseStep
 * increments, and fits polynomials to the upper and lower ACP curves. Finally it balances upper
 * against lower ACP in AcpBalanceStep increments. Each measurement writes
 * app.EnvelopeTrackingModel.Delay, waits, then reads a rule, so the application's delay is the
 * state every method shares. A second group of helpers sweeps a given list of delays and fits the
 * lowest points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SignalStudio.Models;
using SignalStudio.Engine;
using SignalStudio.PATest.Models;
using SignalStudio.Hardware;
using System.Xml.Serialization;
using SignalStudio.Hardware.EnvelopePlayback;
using Newtonsoft.Json;

namespace SignalStudio.PATest.Engine
{
    /// <summary>
    /// Alignment engine; the step sizes and PreknowStartTime it uses are left at their defaults
    /// (zero) until Initialize has looked them up.
    /// </summary>
    public class AutoAlignmentEx : EngineBase
    {

        /// <summary>
        /// Lookup tables keyed by exact sample clock, one per instrument pairing. They are static,
        /// so the first constructor that finds one null fills it and every later instance shares
        /// it.
        /// </summary>
        static Dictionary<double, AlignEmpiricalConfig> AlignEmpiricalAwg2MxgB = null;
        static Dictionary<double, AlignEmpiricalConfig> AlignEmpiricalMxgA2Awg622 = null;
        static Dictionary<double, AlignEmpiricalConfig> AlignEmpiricalMxgA2Awg522 = null;
        static Dictionary<double, AlignEmpiricalConfig> AlignEmpiricalMxgB2MxgB = null;


        /// <summary>
        /// The same rows ordered by SampleClock, used when the sample clock has no exact key and
        /// must be interpolated. OrderBy is deferred, so each enumeration sorts the captured array
        /// again.
        /// </summary>
        static IOrderedEnumerable<AlignEmpiricalConfig> AlignEmpiricalAwg2MxgBSortedBySampleClock = null;
        static IOrderedEnumerable<AlignEmpiricalConfig> AlignEmpiricalMxgA2Awg622SortedBySampleClock = null;
        static IOrderedEnumerable<AlignEmpiricalConfig> AlignEmpiricalMxgA2Awg522SortedBySampleClock = null;
        static IOrderedEnumerable<AlignEmpiricalConfig> AlignEmpiricalMxgB2MxgBSortedBySampleClock = null;


        /// <summary>
        /// Application context; its EnvelopeTrackingModel.Delay is written before every measurement
        /// and its Log receives progress messages.
        /// </summary>
        private PATestApplication app;

        /// <summary>
        /// Step between the delays WideScan probes on either side of PreknowStartTime.
        /// </summary>
        public double WideStep { get; set; }

        /// <summary>
        /// Step of the outward coarse scan in Run; minXpos also samples at one thousandth of it.
        /// </summary>
        public double CoarseStep { get; set; }

        /// <summary>
        /// Step of the balance probes in AcpBalanceTune and DeltaEvmEnhanceTune.
        /// </summary>
        public double AcpBalanceStep { get; set; }

        /// <summary>
        /// Delay where WideScan starts and which the ACP branch of Run tests against the current
        /// delay.
        /// </summary>
        public double PreknowStartTime { get; set; }

        /// <summary>
        /// Milliseconds FetchAlignResult sleeps after changing the delay; Initialize sets it to
        /// 300, and it stays 0 until then.
        /// </summary>
        public int SGSyncTime { get; set; }

        /// <summary>
        /// ACP rule for every coarse, fit and balance measurement; the constructor always sets it.
        /// </summary>
        public MeasurementRule Rule { get; private set; }

        /// <summary>
        /// AMAM rule used by WideScan; it is only created when the alignment criteria is
        /// DeltaEvmamAm and is null otherwise.
        /// </summary>
        public MeasurementRule EnhanceRule { get; private set; }

        /// <summary>
        /// Builds both lookup forms from one table. Dictionary.Add throws ArgumentException if two
        /// rows share a SampleClock, so every table needs distinct clocks.
        /// </summary>
        void RegisterAlignEmpirical(AlignEmpiricalConfig[] alignEmpiricalConfigs, out Dictionary<double, AlignEmpiricalConfig> dictionary,
            out IOrderedEnumerable<AlignEmpiricalConfig> orderedEnumerable)
        {
            // Sorting matters: the Awg2MxgB table lists its 40e6, 80e6 and 160e6 rows after
            // 1.2288e8, and interpolation expects ascending clocks.
            orderedEnumerable = alignEmpiricalConfigs.OrderBy(x => x.SampleClock);

            dictionary = new Dictionary<double, AlignEmpiricalConfig>();
            foreach (var item in orderedEnumerable)
            {
                // Keys are exact doubles, so a later lookup only hits when the sample clock equals
                // a table value bit for bit.
                dictionary.Add(item.SampleClock, item);
            }
        }

        /// <summary>
        /// Fills any static table that is still null, then creates the rules. The rules receive app
        /// directly, so this.app being assigned last does not affect them.
        /// </summary>
        public AutoAlignmentEx(PATestApplication app)
        {
            // Row order in these literals does not matter because RegisterAlignEmpirical sorts
            // them.
            if (AlignEmpiricalAwg2MxgB == null || AlignEmpiricalAwg2MxgBSortedBySampleClock == null)
            {
                AlignEmpiricalConfig[] alignEmpiricalConfigs =
                    {
    new AlignEmpiricalConfig{SampleClock= 3.84e6,StartTime= -5.72e-7,CoarseStep= 50e-9,WideStep= 100e-9, AcpBalanceStep= 3e-9},
    new AlignEmpiricalConfig{SampleClock= 7.68e6,StartTime= -4.78e-7,CoarseStep= 20e-9,WideStep= 100e-9, AcpBalanceStep= 1e-9},
    new AlignEmpiricalConfig{SampleClock= 1.536e7,StartTime= -4.25e-7,CoarseStep= 10e-9,WideStep= 50e-9, AcpBalanceStep= 500e-12},
    new AlignEmpiricalConfig{SampleClock= 2.304e7,StartTime= -4.06e-7,CoarseStep= 7.5e-9,WideStep= 30e-9, AcpBalanceStep= 3e-10},
    new AlignEmpiricalConfig{SampleClock= 3.072e7,StartTime= -3.98e-7,CoarseStep= 5e-9,WideStep= 30e-9, AcpBalanceStep= 1e-10},
    new AlignEmpiricalConfig{SampleClock= 4.608e7,StartTime= -3.92e-7,CoarseStep= 7.5e-9,WideStep= 30e-9, AcpBalanceStep= 3e-10},
    new AlignEmpiricalConfig{SampleClock= 6.172e7,StartTime= -3.845e-7,CoarseStep= 5e-9,WideStep= 30e-9, AcpBalanceStep= 1e-10},
    new AlignEmpiricalConfig{SampleClock= 6.912e7,StartTime= -3.845e-7,CoarseStep= 7.5e-9,WideStep= 30e-9, AcpBalanceStep= 3e-10},
    new AlignEmpiricalConfig{SampleClock= 9.216e7,StartTime= -3.79e-7,CoarseStep= 5e-9,WideStep= 30e-9, AcpBalanceStep= 1e-10},
    new AlignEmpiricalConfig{SampleClock= 9.984e7,StartTime= -3.79e-7,CoarseStep= 5e-9,WideStep= 30e-9, AcpBalanceStep= 1e-10},
    new AlignEmpiricalConfig{SampleClock= 1.2288e8,StartTime= -3.79e-7,CoarseStep= 5e-9,WideStep= 30e-9, AcpBalanceStep= 1e-10},
    new AlignEmpiricalConfig{SampleClock= 40e6,StartTime= -3.91e-7,CoarseStep= 5e-9,WideStep= 5e-9, AcpBalanceStep= 1e-10},
    new AlignEmpiricalConfig{SampleClock= 80e6,StartTime= -3.84e-7,CoarseStep= 3e-9,WideStep= 5e-9, AcpBalanceStep= 1e-10},
    new AlignEmpiricalConfig{SampleClock= 160e6,StartTime= -3.84e-7,CoarseStep= 1e-9,WideStep= 5e-9, AcpBalanceStep= 20e-12}
                    };
                    RegisterAlignEmpirical(alignEmpiricalConfigs, out AlignEmpiricalAwg2MxgB, out AlignEmpiricalAwg2MxgBSortedBySampleClock);
                }
            if (AlignEmpiricalMxgA2Awg622 == null || AlignEmpiricalMxgA2Awg622SortedBySampleClock == null)
            {
                AlignEmpiricalConfig[] alignEmpiricalConfigs =
                {
    new AlignEmpiricalConfig{SampleClock= 11.52e6,StartTime= -1.15e-6,CoarseStep= 80e-9,WideStep= 400e-9, AcpBalanceStep= 8e-9},
    new AlignEmpiricalConfig{SampleClock= 15.36e6,StartTime= -910e-9,CoarseStep= 80e-9,WideStep= 400e-9, AcpBalanceStep= 8e-9},
    new AlignEmpiricalConfig{SampleClock= 19.2e6,StartTime= -750e-9,CoarseStep= 40e-9,WideStep= 200e-9, AcpBalanceStep= 4e-9},
    new AlignEmpiricalConfig{SampleClock= 23.04e6,StartTime= -650e-9,CoarseStep= 20e-9,WideStep= 100e-9, AcpBalanceStep= 2e-9},
    new AlignEmpiricalConfig{SampleClock= 30.72e6,StartTime= -520e-9,CoarseStep= 20e-9,WideStep= 100e-9, AcpBalanceStep= 2e-9},
    new AlignEmpiricalConfig{SampleClock= 46.08e6,StartTime= -395e-9,CoarseStep= 8e-9,WideStep= 40e-9, AcpBalanceStep= 700e-12},
    new AlignEmpiricalConfig{SampleClock= 61.44e6,StartTime= -325e-9,CoarseStep= 8e-9,WideStep= 40e-9, AcpBalanceStep= 700e-12},
    new AlignEmpiricalConfig{SampleClock= 92.16e6,StartTime= -265e-9,CoarseStep= 4e-9,WideStep= 40e-9, AcpBalanceStep= 500e-12},
    new AlignEmpiricalConfig{SampleClock= 122.88e6,StartTime= -230e-9,CoarseStep= 4e-9,WideStep= 40e-9, AcpBalanceStep= 500e-12},
    new AlignEmpiricalConfig{SampleClock= 153.6e6,StartTime= -210e-9,CoarseStep= 2e-9,WideStep= 20e-9, AcpBalanceStep= 300e-12},
    new AlignEmpiricalConfig{SampleClock= 230.4e6,StartTime= -185e-9,CoarseStep= 2e-9,WideStep= 20e-9, AcpBalanceStep= 300e-12},
    new AlignEmpiricalConfig{SampleClock= 245.76e6,StartTime= -175e-9,CoarseStep= 1e-9,WideStep= 10e-9, AcpBalanceStep= 200e-12},
    new AlignEmpiricalConfig{SampleClock= 276.48e6,StartTime= -170e-9,CoarseStep= 1e-9,WideStep= 10e-9, AcpBalanceStep= 200e-12},
    new AlignEmpiricalConfig{SampleClock= 368.64e6,StartTime= -165e-9,CoarseStep= 1e-9,WideStep= 10e-9, AcpBalanceStep= 200e-12},
    new AlignEmpiricalConfig{SampleClock= 480.4e6,StartTime= -153e-9,CoarseStep= 1e-9,WideStep= 10e-9, AcpBalanceStep= 100e-12},
    new AlignEmpiricalConfig{SampleClock= 614.4e6,StartTime= -150e-9,CoarseStep= 1e-9,WideStep= 10e-9, AcpBalanceStep= 100e-12},
    new AlignEmpiricalConfig{SampleClock= 798.72e6,StartTime= -145e-9,CoarseStep= 1e-9,WideStep= 10e-9, AcpBalanceStep= 100e-12},
    new AlignEmpiricalConfig{SampleClock= 938.04e6,StartTime= -145e-9,CoarseStep= 1e-9,WideStep= 10e-9, AcpBalanceStep= 100e-12}
                };
                RegisterAlignEmpirical(alignEmpiricalConfigs, out AlignEmpiricalMxgA2Awg622, out AlignEmpiricalMxgA2Awg622SortedBySampleClock);
            }
            if (AlignEmpiricalMxgA2Awg522 == null || AlignEmpiricalMxgA2Awg522SortedBySampleClock == null)
            {
                AlignEmpiricalConfig[] alignEmpiricalConfigs =
                {
    new AlignEmpiricalConfig{SampleClock= 11.52e6,StartTime= -380e-9,CoarseStep= 20e-9,WideStep= 100e-9, AcpBalanceStep= 4e-9},
    new AlignEmpiricalConfig{SampleClock= 15.36e6,StartTime= -300e-9,CoarseStep= 10e-9,WideStep= 50e-9, AcpBalanceStep= 2e-9},
    new AlignEmpiricalConfig{SampleClock= 19.2e6,StartTime= -255e-9,CoarseStep= 4e-9,WideStep= 40e-9, AcpBalanceStep= 800e-12},
    new AlignEmpiricalConfig{SampleClock= 23.04e6,StartTime= -255e-9,CoarseStep= 4e-9,WideStep= 40e-9, AcpBalanceStep= 800e-12},
    new AlignEmpiricalConfig{SampleClock= 30.72e6,StartTime= -230e-9,CoarseStep= 4e-9,WideStep= 40e-9, AcpBalanceStep= 800e-12},
    new AlignEmpiricalConfig{SampleClock= 46.08e6,StartTime= -210e-9,CoarseStep= 4e-9,WideStep= 40e-9, AcpBalanceStep= 800e-12},
    new AlignEmpiricalConfig{SampleClock= 61.44e6,StartTime= -200e-9,CoarseStep= 2e-9,WideStep= 20e-9, AcpBalanceStep= 400e-12},
    new AlignEmpiricalConfig{SampleClock= 92.16e6,StartTime= -180e-9,CoarseStep= 2e-9,WideStep= 20e-9, AcpBalanceStep= 400e-12},
    new AlignEmpiricalConfig{SampleClock= 122.88e6,StartTime= -175e-9,CoarseStep= 2e-9,WideStep= 20e-9, AcpBalanceStep= 400e-12},
    new AlignEmpiricalConfig{SampleClock= 153.6e6,StartTime= -170e-9,CoarseStep= 1e-9,WideStep= 10e-9, AcpBalanceStep= 200e-12},
    new AlignEmpiricalConfig{SampleClock= 230.4e6,StartTime= -165e-9,CoarseStep= 1e-9,WideStep= 10e-9, AcpBalanceStep= 200e-12},
    new AlignEmpiricalConfig{SampleClock= 245.76e6,StartTime= -162e-9,CoarseStep= 1e-9,WideStep= 10e-9, AcpBalanceStep= 200e-12}
                };
                RegisterAlignEmpirical(alignEmpiricalConfigs, out AlignEmpiricalMxgA2Awg522, out AlignEmpiricalMxgA2Awg522SortedBySampleClock);
            }
            // In this table StartTime is the same for every row, so interpolation always returns
            // -15e-9 for it, while the steps still vary with the clock.
            if (AlignEmpiricalMxgB2MxgB == null || AlignEmpiricalMxgB2MxgBSortedBySampleClock == null)
            {
                AlignEmpiricalConfig[] alignEmpiricalConfigs =
                {
    new AlignEmpiricalConfig{SampleClock= 7.68e6,StartTime= -15e-9,CoarseStep= 20e-9,WideStep= 100e-9, AcpBalanceStep= 4e-9},
    new AlignEmpiricalConfig{SampleClock= 15.36e6,StartTime= -15e-9,CoarseStep= 10e-9,WideStep= 50e-9, AcpBalanceStep= 2e-9},
    new AlignEmpiricalConfig{SampleClock= 19.2e6,StartTime= -15e-9,CoarseStep= 4e-9,WideStep= 40e-9, AcpBalanceStep= 800e-12},
    new AlignEmpiricalConfig{SampleClock= 23.04e6,StartTime= -15e-9,CoarseStep= 4e-9,WideStep= 40e-9, AcpBalanceStep= 800e-12},
    new AlignEmpiricalConfig{SampleClock= 30.72e6,StartTime= -15e-9,CoarseStep= 4e-9,WideStep= 40e-9, AcpBalanceStep= 800e-12},
    new AlignEmpiricalConfig{SampleClock= 46.08e6,StartTime= -15e-9,CoarseStep= 4e-9,WideStep= 40e-9, AcpBalanceStep= 800e-12},
    new AlignEmpiricalConfig{SampleClock= 61.44e6,StartTime= -15e-9,CoarseStep= 2e-9,WideStep= 20e-9, AcpBalanceStep= 400e-12},
    new AlignEmpiricalConfig{SampleClock= 92.16e6,StartTime= -15e-9,CoarseStep= 2e-9,WideStep= 20e-9, AcpBalanceStep= 400e-12},
    new AlignEmpiricalConfig{SampleClock= 122.88e6,StartTime= -15e-9,CoarseStep= 2e-9,WideStep= 20e-9, AcpBalanceStep= 400e-12}
                };
                RegisterAlignEmpirical(alignEmpiricalConfigs, out AlignEmpiricalMxgB2MxgB, out AlignEmpiricalMxgB2MxgBSortedBySampleClock);
            }
            // Rule is always an AcpRule; Run casts it back with 'as' for every FetchAlignResult
            // call.
            this.Rule = new AcpRule(app);
            // Any other criteria leaves EnhanceRule null, and WideScan reads from it, so only ACP
            // or DeltaEvmamAm can take a full path through Run.
            if (app.EnvelopeTrackingModel.AlignmentCriteria == SignalStudio.PATest.Models.AlignmentCriteria.DeltaEvmamAm)
                this.EnhanceRule = new DeltaEvmRule(app);
            this.app = app;
        }

        /// <summary>
        /// Sets CoarseStep, WideStep, AcpBalanceStep, PreknowStartTime and SGSyncTime from the
        /// table row for sampleRate, or interpolates each column when no row matches exactly.
        /// </summary>
        private void AcquireAlignEmpiricalValue(Dictionary<double, AlignEmpiricalConfig> dictionary,
            IOrderedEnumerable<AlignEmpiricalConfig> orderedEnumerable, double sampleRate)
        {
            AlignEmpiricalConfig lookUpAlignEmpiricalConfigValue = null;
            // An exact match copies the row as it is; for example 3.072e7 in the Awg2MxgB table
            // gives CoarseStep 5e-9, WideStep 30e-9, AcpBalanceStep 1e-10 and StartTime -3.98e-7.
            if (dictionary.TryGetValue(sampleRate, out lookUpAlignEmpiricalConfigValue))
            {
                CoarseStep = lookUpAlignEmpiricalConfigValue.CoarseStep;
                WideStep = lookUpAlignEmpiricalConfigValue.WideStep;
                AcpBalanceStep = lookUpAlignEmpiricalConfigValue.AcpBalanceStep;
                PreknowStartTime = lookUpAlignEmpiricalConfigValue.StartTime;
                // The settle time is 300 ms on both paths, whatever the table.
                SGSyncTime = 300;
                return;
            }
            //没有直接匹配的项，通过线性插值方式填入
            double[] SampleClocks = Enumerable.Range(0, orderedEnumerable.Count()).Select(j => orderedEnumerable.ElementAt(j).SampleClock).ToArray();
            double[] CoarseSteps = Enumerable.Range(0, orderedEnumerable.Count()).Select(j => orderedEnumerable.ElementAt(j).CoarseStep).ToArray();
            double[] WideSteps = Enumerable.Range(0, orderedEnumerable.Count()).Select(j => orderedEnumerable.ElementAt(j).WideStep).ToArray();
            double[] ProbeSteps = Enumerable.Range(0, orderedEnumerable.Count()).Select(j => orderedEnumerable.ElementAt(j).AcpBalanceStep).ToArray();
            double[] MaxDelays = Enumerable.Range(0, orderedEnumerable.Count()).Select(j => orderedEnumerable.ElementAt(j).StartTime).ToArray();

            // Each value is interpolated on its own. For example, 1.92e7 lies halfway between
            // 1.536e7 and 2.304e7 in the Awg2MxgB table, so CoarseStep comes out halfway between
            // 10e-9 and 7.5e-9, i.e. 8.75e-9.
            CoarseStep = Function.LinearInterpolate(SampleClocks, CoarseSteps, sampleRate);
            WideStep = Function.LinearInterpolate(SampleClocks, WideSteps, sampleRate);
            AcpBalanceStep = Function.LinearInterpolate(SampleClocks, ProbeSteps, sampleRate);
            PreknowStartTime = Function.LinearInterpolate(SampleClocks, MaxDelays, sampleRate);
            SGSyncTime = 300;
        }

        /// <summary>
        /// Resets the rules, then picks the table for this hardware pairing and loads its values.
        /// An unsupported pairing throws InvalidOperationException, and the step properties keep
        /// their previous values.
        /// </summary>
        public override void Initialize()
        {
            // EnhanceRule is only initialized if it exists; WideScan initializes it again each
            // time it runs.
            Rule.Initialize();
            if (this.EnhanceRule != null)
            {
                EnhanceRule.Initialize();
            }
            // The first two tables are looked up with the main generator's clock and the last two
            // with the envelope generator's sample rate.
            double sampleRate = app.SignalGeneratorModel.SampleClock;
            double envSampleRate = app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.SampleRate;
            bool triggerByEnv = app.EnvelopeTrackingModel.TriggerMaster == TriggerMaster.EnvelopeSignalGenerator;
            bool isMainMxg = ModelNumberInfo.IsMxgB(app.SignalGeneratorModel.ModelNumber);
            bool isSlaveMxg = ModelNumberInfo.IsMxgA(app.SignalGeneratorModel.ModelNumber);
            bool isEnvMxgB = ModelNumberInfo.IsMxgB(app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.ModelNumber);
            // This pairing is checked first, so an envelope-side MxgB together with a main MxgB
            // uses the MxgB2MxgB table whatever the trigger master is.
            if (isEnvMxgB && isMainMxg)
            {
                AcquireAlignEmpiricalValue(AlignEmpiricalMxgB2MxgB, AlignEmpiricalMxgB2MxgBSortedBySampleClock, sampleRate);
            }
            else if (triggerByEnv && isMainMxg)
            {
                // Envelope generator is trigger master and the main generator is MxgB.
                AcquireAlignEmpiricalValue(AlignEmpiricalAwg2MxgB, AlignEmpiricalAwg2MxgBSortedBySampleClock, sampleRate);
            }
            else if (!triggerByEnv && isSlaveMxg)
            {
                // When the main generator is MxgA and the envelope generator is not trigger
                // master, the envelope model number chooses between the 522 and 622 tables; any
                // other envelope model throws.
                bool isAwg522 = ModelNumberInfo.IsAwg33522(app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.ModelNumber);
                bool isAwg622 = ModelNumberInfo.IsAwg33622(app.EnvelopePlaybackManager.CurrentModel.EnvelopeSignalGeneratorModel.ModelNumber);
                if (isAwg522)
                {
                    AcquireAlignEmpiricalValue(AlignEmpiricalMxgA2Awg522, AlignEmpiricalMxgA2Awg522SortedBySampleClock, envSampleRate);
                }
                else if (isAwg622)
                {
                    AcquireAlignEmpiricalValue(AlignEmpiricalMxgA2Awg622, AlignEmpiricalMxgA2Awg622SortedBySampleClock, envSampleRate);
                }
                else
                    throw new InvalidOperationException("Auto Align Not supported.");
            }
            else
            {
                // Reached for every remaining combination, including a main MxgB that is not
                // trigger-paired with an envelope MxgB or envelope master.
                throw new InvalidOperationException("Auto Align Not supported.");
            }
        }

        /// <summary>
        /// 执行对齐
        /// </summary>
        public override void Run(Connection connection = null)
        {
            // Every measurement taken from the start point through the coarse scan is kept here;
            // the polynomial fit uses all of them.
            List<AcpAlignResult> results = new List<AcpAlignResult>();
            // 寻找acp或AMAM最优点
            double bestDelay = double.MinValue;//找到的最优点Delay位置

            // Start point for ACP criteria: the lower ACP of the current delay and
            // PreknowStartTime. On a tie PreknowStartTime wins, because the comparison is strict.
            if (app.EnvelopeTrackingModel.AlignmentCriteria == AlignmentCriteria.ACP)
            {
                double midAlignment1Delay = app.EnvelopeTrackingModel.Delay;
                // The current delay is read before any measurement, since each FetchAlignResult
                // call overwrites it.
                var forwardAcpAlignResult = FetchAlignResult(Rule as AcpRule, midAlignment1Delay);
                var preKnowAcpAlignResult = FetchAlignResult(Rule as AcpRule, PreknowStartTime);
                //比对出Acp小的
                if (preKnowAcpAlignResult.MeasureResult > forwardAcpAlignResult.MeasureResult)
                {
                    // After both reads the application's delay is left at PreknowStartTime even if
                    // this branch is chosen; later scans set it again.
                    bestDelay = midAlignment1Delay;
                    results.Add(forwardAcpAlignResult);
                }
                else
                {
                    bestDelay = PreknowStartTime;
                    results.Add(preKnowAcpAlignResult);
                }
            }
            else
            {
                // Start point for other criteria: the first delay whose AMAM reading is below 0.80
                // * 0.1 = 0.08. A null result means none was found within the wide scan, and Run
                // stops with a warning.
                AmamAlignResult amamAlignResult = WideScan(0.80 * 0.1);//通过AMAM最优点决定Delay的搜索起始点
                if (amamAlignResult == null)
                {
                    app.Log.Warning("Auto Align failed.");
                    return;
                }
                else
                {
                    // Averaging is turned off on the ACP rule before the scans.
                    Rule.SetAverage(false);
                    bestDelay = amamAlignResult.Delay;
                    AcpAlignResult res = FetchAlignResult(Rule as AcpRule, amamAlignResult.Delay);
                    results.Add(res);
                }
            }
            //从最优点出发进行粗扫描Delay
            int CoarseScanTimes = 7;//粗扫描步数
            // scanned starts at 1, so the first probes sit one CoarseStep either side of
            // bestDelay.
            int scanned = 1;//已扫描步数
            bool findMin = false;
            bool isKeeped2 = false;
            int repeatTime = 0;//从最优点起向上扫描的失败连续次数
            int inverseRepeatTime = 0;//向下扫描的失败次数
            // The start point is the first entry in results and the running best. If both its
            // Upper and Lower are -2 or higher, Run stops without scanning.
            AcpAlignResult validMinResult = results[0];
            if (validMinResult.Upper >= -2 && validMinResult.Lower >= -2)
            {
                app.Log.Warning("Auto Align failed.");
                return;
            }
            else
            {
                //沿着最优点向两边扫描,如果某一侧已经连续超过3个点Acp无法进一步减小，退出
                while (scanned <= CoarseScanTimes)
                {
                    // Cancellation is checked once per scan step and surfaces as
                    // OperationCanceledException.
                    if (app.CancellationPending)
                    {
                        throw new OperationCanceledException();
                    }
                    // Upward side. Each probe that fails to beat the overall best so far adds one
                    // to repeatTime, and improvements never reset it. Once it reaches 3 this side
                    // stops probing.
                    if (repeatTime < 3)
                    {
                        // Example: bestDelay -3.98e-7 and CoarseStep 5e-9 probe -3.93e-7 here and
                        // -4.03e-7 on the other side when scanned is 1.
                        AcpAlignResult cacpAlignResult2 = FetchAlignResult(Rule as AcpRule, bestDelay + CoarseStep * scanned);
                        // Each probe is compared with the best from either side, not just its own
                        // side's previous value.
                        if (cacpAlignResult2.MeasureResult < validMinResult.MeasureResult)
                            validMinResult = cacpAlignResult2;
                        else
                        {
                            // The first failure sets the count to 1 and later ones add 1, so this
                            // counts failures from zero just as the other side does.
                            if (!findMin)
                            {
                                repeatTime = 1;
                                findMin = true;
                            }
                            else
                                repeatTime++;
                        }
                        results.Add(cacpAlignResult2);
                    }
                    //查找另一侧信息
                    if (inverseRepeatTime < 3)
                    {
                        // Downward side, handled with the same three-failure rule through
                        // inverseRepeatTime.
                        AcpAlignResult cacpAlignResult2 = FetchAlignResult(Rule as AcpRule, bestDelay - CoarseStep * scanned);
                        if (cacpAlignResult2.MeasureResult < validMinResult.MeasureResult)
                            validMinResult = cacpAlignResult2;
                        else if (isKeeped2)
                            inverseRepeatTime++;
                        else
                        {
                            inverseRepeatTime = 1;
                            isKeeped2 = true;
                        }
                        results.Add(cacpAlignResult2);
                    }

                    // The loop ends early only when both sides have had three failures. Otherwise
                    // it runs at most 7 steps, so at most 14 probes plus the start point.
                    if (!(inverseRepeatTime >= 3 && repeatTime >= 3))
                        scanned++;
                    else
                        break;
                }

                //得到最优解
                if ((inverseRepeatTime >= 3 && repeatTime >= 3))
                {
                    app.Log.Info(string.Format("Coarse scan find a minimal point. Current best result is {0}.", validMinResult.ToString()));
                }
                else
                {
                    // If either side is still improving after 7 steps, Run measures once more at
                    // the best delay with a GUI update, leaves the delay there and returns without
                    // fitting.
                    AcpAlignResult result = FetchAlignResult(Rule as AcpRule, validMinResult.Delay, true); ;
                    app.Log.Warning(string.Format("Coarse scan can't find a minimal point. Current best result is {0}.", result.ToString()));
                    return;//can't find a minimal.
                }
            }
            //扫描多项式多条曲线
            double[] t_limitAcpLowerTimeCoefs = null, t_limitAcpUpperTimeCoefs = null;
            // Degree-5 fits of Upper and Lower against delay over every point collected. Delays
            // are narrowed to float for the fit routine.
            int degree = 5;
            float[] xArray = Enumerable.Range(0, results.Count).Select(j => (float)results[j].Delay).ToArray();
            float[] yArrayLimitAcpUpper = Enumerable.Range(0, results.Count).Select(j => (float)results[j].Upper).ToArray();
            float[] yArrayLimitAcpLower = Enumerable.Range(0, results.Count).Select(j => (float)results[j].Lower).ToArray();
            // Both fits must succeed. poly reads coefficient i as the weight of x^i, so the
            // coefficients are taken in ascending power.
            bool isFitSuccessLimitAcpUpper = Numerics.PolyDataFit(out t_limitAcpUpperTimeCoefs, degree, xArray, yArrayLimitAcpUpper, results.Count);
            bool isFitSuccessLimitAcpLower = Numerics.PolyDataFit(out t_limitAcpLowerTimeCoefs, degree, xArray, yArrayLimitAcpLower, results.Count);
            if (isFitSuccessLimitAcpUpper && isFitSuccessLimitAcpLower)
            {
                // Each curve is searched on a grid from the smallest to the largest measured delay
                // at CoarseStep / 1000. The candidate is the midpoint of the two minima, e.g.
                // -4.00e-7 and -3.96e-7 give -3.98e-7.
                double timeOfMinYLimitAcpLower = minXpos(t_limitAcpLowerTimeCoefs, xArray.Min(), xArray.Max(), CoarseStep / 1000);
                double timeOfMinYLimitAcpUpper = minXpos(t_limitAcpUpperTimeCoefs, xArray.Min(), xArray.Max(), CoarseStep / 1000);
                // The candidate is measured for real; the fit alone does not decide.
                var finalResult = FetchAlignResult(Rule as AcpRule, (timeOfMinYLimitAcpLower + timeOfMinYLimitAcpUpper) / 2);
                // A worse measurement restores the coarse best delay. Either way, balance tuning
                // below starts from validMinResult.
                if (finalResult.MeasureResult > validMinResult.MeasureResult)
                {
                    app.Log.Info(string.Format("Can't find a better point. Roll back to previous best result is {0}.", validMinResult.ToString()));
                    app.EnvelopeTrackingModel.Delay = validMinResult.Delay;
                }
                else
                {
                    validMinResult = finalResult;
                    app.Log.Info(string.Format("Find a better point. Current best result is {0}.", validMinResult.ToString()));
                }

            }
            else
            {
                AcpAlignResult result = FetchAlignResult(Rule as AcpRule, validMinResult.Delay, true); ;
                app.Log.Warning(string.Format("Can't find an optimum point. Current best result is {0}.", result.ToString()));
                return;//can't find a minimal.
            }


            // AcpBalanceTune returns an absolute delay. It is measured once more with a GUI
            // update, and the application's delay stays there.
            double finalDelay = AcpBalanceTune(Rule as AcpRule, validMinResult);
            var bestResult = FetchAlignResult(Rule as AcpRule, finalDelay, true);
            app.Log.Info(string.Format("Auto align finished. Current best result is {0}.", bestResult.ToString()));
        }

        /// <summary>
        /// Sets the delay, waits SGSyncTime ms, then reads the rule. Upper, Lower and ChannelPower
        /// are copied after Read, so they belong to this same measurement.
        /// </summary>
        private AcpAlignResult FetchAlignResult(AcpRule rule, double delay, bool guiUpdate = false)
        {
            app.EnvelopeTrackingModel.Delay = delay;
            AcpAlignResult bestResult = new AcpAlignResult(delay);
            // Before Initialize SGSyncTime is 0, so there is no wait.
            Thread.Sleep(SGSyncTime);
            bestResult.MeasureResult = rule.Read(guiUpdate);
            bestResult.Upper = rule.Upper;
            bestResult.Lower = rule.Lower;
            bestResult.ChannelPower = rule.ChannelPower;
            return bestResult;
        }

        /// <summary>
        /// Like FetchAlignResult, but stores Read's return value in Offset and keeps no channel
        /// power.
        /// </summary>
        private AcpBalanceResult FetchAcpBalanceResult(AcpRule rule, double delay, bool guiUpdate = false)
        {
            app.EnvelopeTrackingModel.Delay = delay;
            AcpBalanceResult bestResult = new AcpBalanceResult(delay);
            Thread.Sleep(SGSyncTime);
            bestResult.Offset = rule.Read(guiUpdate);
            bestResult.Upper = rule.Upper;
            bestResult.Lower = rule.Lower;
            return bestResult;
        }

        /// <summary>
        /// Probes PreknowStartTime, then -1 and +1 WideStep from it, then -2 and +2, and returns
        /// the first reading below limit, so there are at most five reads. It returns null if none
        /// qualifies.
        /// </summary>
        private AmamAlignResult WideScan(double limit)
        {
            // EnhanceRule must be non-null here, which the constructor only ensures for
            // DeltaEvmamAm criteria.
            EnhanceRule.Initialize();
            // The settle time here is a fixed 200 ms rather than SGSyncTime.
            AmamAlignResult bestResult = new AmamAlignResult(PreknowStartTime);
            app.EnvelopeTrackingModel.Delay = PreknowStartTime;
            System.Threading.Thread.Sleep(200);
            bestResult.MeasureResult = EnhanceRule.Read(false);
            if (bestResult.MeasureResult < limit)
            {
                return bestResult;
            }
            // The loop runs for flag 1 and 2. With table values such as P = -3.98e-7 and WideStep
            // 30e-9, both bound tests in the while condition hold, so the flag < 3 count is what
            // ends it.
            int flag = 1;
            do
            {
                if (app.CancellationPending)
                {
                    throw new OperationCanceledException();
                }
                // The lower side is tried first at each distance, so it wins if both sides would
                // pass.
                AmamAlignResult result = new AmamAlignResult(PreknowStartTime - flag * WideStep);
                app.EnvelopeTrackingModel.Delay = result.Delay;
                System.Threading.Thread.Sleep(200);
                result.MeasureResult = EnhanceRule.Read(false);
                if (result.MeasureResult < limit)
                {
                    return result;
                }
                result = new AmamAlignResult(PreknowStartTime + flag * WideStep);
                app.EnvelopeTrackingModel.Delay = result.Delay;
                System.Threading.Thread.Sleep(200);
                result.MeasureResult = EnhanceRule.Read(false);
                if (result.MeasureResult < limit)
                {
                    return result;
                }
                flag++;
            } while (flag < 3 && ((PreknowStartTime + flag * WideStep) > -1e-6 || (PreknowStartTime - flag * WideStep) < 1e-6));
            // No probe was under the limit.
            return null;
        }

        /// <summary>
        /// Reads the rule at the current delay, probes bestDelay ± 1 and ± 2 AcpBalanceStep, fits
        /// the five readings and keeps the fitted minimum only if its real reading beats the best
        /// probe.
        /// </summary>
        private double DeltaEvmEnhanceTune(DeltaEvmRule rule, double bestDelay)
        {
            List<AmamAlignResult> EnhanceResults = new List<AmamAlignResult>();
            rule.Initialize();
            // This first reading uses whatever delay the application holds when the method is
            // entered.
            AmamAlignResult bestResult = new AmamAlignResult(bestDelay);
            bestResult.MeasureResult = rule.Read(false);
            EnhanceResults.Add(bestResult);
            double bestAM = bestResult.MeasureResult;
            // i = 0 is skipped because the reading above already covers the centre.
            for (int i = -2; i <= 2; i++)
            {
                if (i != 0)
                {
                    bestResult = new AmamAlignResult(bestDelay + i * AcpBalanceStep);
                    app.EnvelopeTrackingModel.Delay = (bestDelay + i * AcpBalanceStep);
                    System.Threading.Thread.Sleep(200);
                    bestResult.MeasureResult = rule.Read(false);
                    EnhanceResults.Add(bestResult);
                    if (bestAM > bestResult.MeasureResult)
                    {
                        bestAM = bestResult.MeasureResult;
                    }
                }

            }
            //多项式拟合
            double[] t_limitAcpUpperTimeCoefs = null;
            // Degree 5 is asked of five points. The minimum is searched at AcpBalanceStep / 1000,
            // about 4000 grid points across the four-step span.
            int degree = 5;
            float[] xArray = Enumerable.Range(0, EnhanceResults.Count).Select(j => (float)EnhanceResults[j].Delay).ToArray();
            float[] yArrayLimitAcpUpper = Enumerable.Range(0, EnhanceResults.Count).Select(j => (float)EnhanceResults[j].MeasureResult).ToArray();
            bool isFitSuccessLimitAcpUpper = Numerics.PolyDataFit(out t_limitAcpUpperTimeCoefs, degree, xArray, yArrayLimitAcpUpper, EnhanceResults.Count);
            if (isFitSuccessLimitAcpUpper)
            {
                // minXpos returns a grid position, so the result may fall between probed delays.
                double timeOfMinYLimitAcpUpper = minXpos(t_limitAcpUpperTimeCoefs, xArray.Min(), xArray.Max(), AcpBalanceStep / 1000);
                var finalResult = new AmamAlignResult(timeOfMinYLimitAcpUpper);
                app.EnvelopeTrackingModel.Delay = timeOfMinYLimitAcpUpper;
                System.Threading.Thread.Sleep(200);
                finalResult.MeasureResult = rule.Read(false);
                // Comparison is against the best probe reading, not the centre reading. A worse
                // result puts the delay back at bestDelay.
                if (finalResult.MeasureResult > bestAM)
                {
                    app.Log.Info(string.Format("Can't find a better point. Roll back to previous best result is {0:F3}%, at Delay {1:F3} ns.", (bestAM * 100), bestDelay * 1e9));
                    app.EnvelopeTrackingModel.Delay = bestDelay;
                }
                else
                {
                    bestDelay = timeOfMinYLimitAcpUpper;
                    bestAM = finalResult.MeasureResult;
                    app.Log.Info(string.Format("Find a better point. Current best result is {0:F3}%, at Delay {1:F3} ns.", (bestAM), bestDelay * 1e9));
                }

            }
            else
            {
                app.EnvelopeTrackingModel.Delay = bestDelay;
                app.Log.Warning(string.Format("Can't find an optimum point. Current best result is {0:F3}%, at Delay {1:F3} ns.", (bestAM), bestDelay * 1e9));
                return bestDelay;//can't find a minimal.
            }

            return bestDelay;
        }

        /// <summary>
        /// 执行ACP平衡处理
        /// </summary>
        private double AcpBalanceTune(AcpRule rule, AcpAlignResult bestResult)
        {
            // Balances upper against lower ACP around the coarse best delay and returns the
            // absolute delay to use. Every probe result holds an offset from that delay, which the
            // fit and the final delay read back through Offset.
            List<AcpBalanceResult> results = new List<AcpBalanceResult>();
            // 得到最优ACP时的平衡性
            AcpBalanceResult minDiffResult = new AcpBalanceResult(0);
            // The starting imbalance is Upper minus Lower times 10; probe imbalances come from
            // rule.Diff.
            minDiffResult.AcpDiff = (bestResult.Upper - bestResult.Lower) * 10;
            minDiffResult.Lower = bestResult.Lower;
            minDiffResult.Upper = bestResult.Upper;
            results.Add(minDiffResult);
            // Already balanced to within 0.01: no probing, and the coarse best delay is returned
            // unchanged.
            if (Math.Abs(minDiffResult.AcpDiff) < 0.01)
            {
                return bestResult.Delay;
            }
            // +1 正相关  -1 反相关
            double corelation = (minDiffResult.AcpDiff > 0) ? 1 : -1;

            // 进行补偿扫描
            int compSteps = 5; //测试补偿扫描步数
            int flag = 1;
            AcpBalanceResult probeResult = null;
            AcpBalanceResult rightResult1 = minDiffResult;
            // The step's sign follows the sign of the starting imbalance, e.g. AcpBalanceStep
            // 1e-10 with a negative imbalance gives step -1e-10.
            double step = corelation * AcpBalanceStep; //单次补偿大小
            double bestDelayy = bestResult.Delay;
            // flag runs 1 to 4, probing +flag*step then -flag*step, so there are eight probes plus
            // the start. rightResult1 tracks the smallest |AcpDiff| among them.
            while (flag < compSteps)
            {
                // The constructor receives the offset from bestDelayy, not the absolute delay
                // written on the next line.
                var forwardAcpDiffResult = new AcpBalanceResult(flag * step);
                app.EnvelopeTrackingModel.Delay = bestDelayy + flag * step;
                System.Threading.Thread.Sleep(200);
                rule.Read(false);
                forwardAcpDiffResult.AcpDiff = rule.Diff;
                forwardAcpDiffResult.Lower = rule.Lower;
                forwardAcpDiffResult.Upper = rule.Upper;
                results.Add(forwardAcpDiffResult);
                // Strict comparison: on a tie the earlier result stays.
                if (Math.Abs(rightResult1.AcpDiff) > Math.Abs(forwardAcpDiffResult.AcpDiff))
                {
                    rightResult1 = forwardAcpDiffResult;
                }
                probeResult = new AcpBalanceResult(flag * step * -1);
                app.EnvelopeTrackingModel.Delay = bestDelayy - flag * step;
                System.Threading.Thread.Sleep(200);
                rule.Read(false);
                probeResult.AcpDiff = rule.Diff;
                probeResult.Lower = rule.Lower;
                probeResult.Upper = rule.Upper;
                results.Add(probeResult);
                if (Math.Abs(rightResult1.AcpDiff) > Math.Abs(probeResult.AcpDiff))
                {
                    rightResult1 = probeResult;
                }
                probeResult = null;
                flag++;
            }

            // Deferred query; Count and ElementAt below re-sort it. Sorting by |AcpDiff| puts the
            // best-balanced points first.
            var tempResults = from item in results orderby Math.Abs(item.AcpDiff) select item;
            //多项式拟合
            double[] t_limitAcpLowerTimeCoefs = null;
            int degree = 2;
            // Only the four best-balanced points are fitted (nine are available here), so the
            // search range is limited to their offsets.
            float[] xArray = new float[Math.Min(4, tempResults.Count())];
            float[] yArrayAcpDiff = new float[Math.Min(4, tempResults.Count())];
            for (int j = 0; j < xArray.Length; j++)
            {
                xArray[j] = (float)tempResults.ElementAt(j).Offset;
                yArrayAcpDiff[j] = (float)tempResults.ElementAt(j).AcpDiff;
            }
            // A quadratic of AcpDiff against offset; its zero crossing is where minAbsXpos finds
            // the smallest |value|.
            bool isFitSuccessLimitAcpUpper = Numerics.PolyDataFit(out t_limitAcpLowerTimeCoefs, degree, xArray, yArrayAcpDiff, Math.Min(4, tempResults.Count()));
            if (isFitSuccessLimitAcpUpper)
            {

                // Grid step is AcpBalanceStep / 100.
                double timeOfMinYLimitAcpLower = minAbsXpos(t_limitAcpLowerTimeCoefs, xArray.Min(), xArray.Max(), AcpBalanceStep/100);
                // A fitted offset of 5 AcpBalanceStep or more is not tried, and the scanned best
                // is used instead.
                if (Math.Abs(timeOfMinYLimitAcpLower) < 5 * AcpBalanceStep)
                {
                    probeResult = new AcpBalanceResult(timeOfMinYLimitAcpLower);
                    app.EnvelopeTrackingModel.Delay = bestResult.Delay + timeOfMinYLimitAcpLower;
                    probeResult.Offset = timeOfMinYLimitAcpLower;
                    System.Threading.Thread.Sleep(200);
                    rule.Read(false);
                    probeResult.AcpDiff = rule.Diff;
                    // Accepted only if the measured |Diff| beats the best scanned point; the
                    // application's delay then stays at the fitted point.
                    if (Math.Abs(rightResult1.AcpDiff) > Math.Abs(probeResult.AcpDiff))
                    {
                        rightResult1 = probeResult;
                        app.Log.Info(string.Format("ACP balance Polynomial Fit find a best point."));
                        return bestResult.Delay + probeResult.Offset;
                    }
                }
                //直接多项式拟合出的最优点不好，则回归到扫描的最优点
            }
            // Fallback for a failed fit, an out-of-range fit or a fitted point that measured
            // worse. It returns the best scanned offset, which is 0 if no probe improved on the
            // start.
            app.Log.Info(string.Format("ACP balance can't find a best point. Roll back to previous best point."));
            app.EnvelopeTrackingModel.Delay = bestResult.Delay + rightResult1.Offset;
            return bestResult.Delay + rightResult1.Offset;
        }

        /// <summary>
        /// Returns the x of the row with the smallest y. Because of &lt;=, ties pick the last such
        /// row. An empty list gives 0, but both grid builders add at least two rows.
        /// </summary>
        private double minYtime(List<double[]> xy)
        {
            double time = 0;
            for (int i = 0; i < xy.Count; i++)
            {
                // The minimum is computed again for every row, and only exact equality with it
                // updates time.
                if (xy[i][1] <= xy.Min(x => x[1])) time = xy[i][0];
            }
            return time;
        }

        /// <summary>
        /// Evaluates |poly| on a grid from startX upward and returns the x where it is smallest.
        /// step must be positive, or the loop never reaches stopX.
        /// </summary>
        private double minAbsXpos(double[] coef, double startX, double stopX, double step)
        {
            List<double[]> arr = new List<double[]>();
            arr.Add(new double[] { startX, Math.Abs(poly(coef, startX)) });
            // Each x is computed as startX + step * i rather than by adding step repeatedly, so no
            // rounding builds up. The last point may pass stopX by less than one step.
            int i = 1;
            do
            {
                arr.Add(new double[] { startX + step * i, Math.Abs(poly(coef, startX + step * i)) });
                i++;
            }
            while (arr.Last()[0] < stopX);

            return minYtime(arr);
        }

        /// <summary>
        /// Same grid as minAbsXpos, but minimises the signed polynomial value.
        /// </summary>
        private double minXpos(double[] coef, double startX, double stopX, double step)
        {
            List<double[]> arr = new List<double[]>();
            arr.Add(new double[] { startX, poly(coef, startX) });
            int i = 1;
            do
            {
                arr.Add(new double[] { startX + step * i, poly(coef, startX + step * i) });
                i++;
            }
            while (arr.Last()[0] < stopX);

            return minYtime(arr);
        }

        /// <summary>
        /// Sums coef[i] * x^i, so coef[0] is the constant term; an empty array gives 0.
        /// </summary>
        private double poly(double[] coef, double x)
        {
            double sum = 0;
            for (int i = 0; i < coef.Length; i++)
            {
                sum = sum + coef[i] * Math.Pow(x, i);
            }
            return sum;
        }

        // 内部方法
        private double SweepAndFind(double[] x, int degree = 6, double gridStep = 2e-9)
        {

            // Measures each delay in x with Rule. x needs at least two evenly spaced points,
            // because the spacing comes from its first two entries.
            double[] y = this.Sweep(x);

            List<double[]> samples = new List<double[]>();
            for (int i = 0; i < x.Length; i++)
            {
                samples.Add(new double[] { x[i], y[i] });
            }

            var orderbyXasc = samples.OrderBy(item => item[0]);
            var orderbyYasc = samples.OrderBy(item => item[1]);
            double xOfLowestY = orderbyYasc.First()[0];
            double lowestY = orderbyYasc.First()[1];
            double[] extraX = null;
            // Example: x = -4.0e-7, -3.9e-7, … gives step 1e-8.
            double step = Math.Abs(x[0] - x[1]);
            // If the lowest reading is at the smallest delay, four more delays below it are added,
            // from 4 steps down to 1 step down.
            if (xOfLowestY == orderbyXasc.First()[0])
            {

                extraX = Range(xOfLowestY - step * 4, xOfLowestY - step, step);
            }

            // If the lowest reading is at the largest delay, four more above it are added. When x
            // has one distinct delay both tests match, and the upper range replaces the lower.
            if (xOfLowestY == orderbyXasc.Last()[0])
            {
                extraX = Range(xOfLowestY + step, xOfLowestY + step * 4, step);
            }

            // The extra points are measured and merged, and the fit runs on everything sorted by
            // delay.
            if (extraX != null && extraX.Length > 0)
            {
                double[] extraY = this.Sweep(extraX);
                for (int i = 0; i < extraX.Length; i++)
                {
                    samples.Add(new double[] { extraX[i], extraY[i] });
                }

                var sorted = samples.OrderBy(item => item[0]).ToArray();
                double[] d = sorted.Select(item => item[0]).ToArray();
                double[] r = sorted.Select(item => item[1]).ToArray();

                return Find(d, r, degree, gridStep);

            }

            // With no extension, x is passed as given. FitAndCalculate grids from its first to its
            // last entry, so x should be ascending.
            return Find(x, y, degree, gridStep);


        }

        /// <summary>
        /// Fits up to five points around the lowest reading and returns the delay of the fitted
        /// minimum, or the raw lowest delay if fewer than three points qualify.
        /// </summary>
        private double Find(double[] x, double[] y, int degree, double gridStep)
        {
            int indexOfMin = y.IndexOfMin();

            // A point qualifies if it is within two indices of the minimum and its reading is
            // within Rule.Limit of the minimum reading; the minimum itself always qualifies.
            var lowest = Enumerable.Range(0, x.Length)
                .Where(i => Math.Abs(i - indexOfMin) <= 2
                    && Math.Abs(y[indexOfMin] - y[i]) < this.Rule.Limit).ToArray();

            double delay = x[indexOfMin];

            // Three or more qualifying points are needed for the fit; otherwise the measured
            // minimum is kept.
            if (lowest.Length >= 3)
            {
                double[] xx = lowest.Select(i => x[i]).ToArray();
                double[] yy = lowest.Select(i => y[i]).ToArray();

                delay = FitAndCalculate(xx, yy, degree, gridStep);
            }

            this.app.Log.WriteLine("[Alignment] Delay = " + delay);

            return delay;

        }

        /// <summary>
        /// Fits yy against xx and returns the grid point between xx[0] and the last xx where the
        /// fitted curve is lowest, so xx must be ascending.
        /// </summary>
        private static double FitAndCalculate(double[] xx, double[] yy, int degree = 5, double step = 2e-9)
        {
            // The degree is capped at point count minus one, so three points give a quadratic even
            // when degree is 5.
            double[] coefs = Numerics.Polyfit(xx, yy, Math.Min(xx.Length - 1, degree));
            // The grid resolution is step, which defaults to 2e-9.
            double[] t = Range(xx[0], xx[xx.Length - 1], step);
            double[] yHat = t.Select(t1 => Numerics.Polyval(coefs, t1)).ToArray();

            int indexOfMin = yHat.IndexOfMin();

            return t[indexOfMin];
        }

        /// <summary>
        /// Builds an odd-length grid of delays centred on currentDelay and makes sure preknownDelay
        /// is either on it or within 3e-9 of one of its points.
        /// </summary>
        internal static double[] GetSearchSpace(double currentDelay, double preknownDelay, int count, double step)
        {
            double[] x = RangeFromCenter(currentDelay, count, step);


            // A current delay of exactly 0 is taken as unset, and the grid is centred on
            // preknownDelay instead.
            if (currentDelay == 0)
            {
                x = RangeFromCenter(preknownDelay, count, step);
            }
            else
            {
                // Example: current -4e-7, count 4 (raised to 5), step 1e-8 gives -4.2e-7 …
                // -3.8e-7. A preknown -3.85e-7 is 5e-9 from its nearest point, so it is inserted.
                if (x.All(xi => Math.Abs(xi - preknownDelay) > 3e-9))
                {
                    if (preknownDelay < x[0])
                    {
                        x = new double[] { preknownDelay }.Concat(x).ToArray();
                    }
                    else
                    {

                        if (preknownDelay > x[x.Length - 1])
                        {
                            x = x.Concat(new double[] { preknownDelay }).ToArray();
                        }
                        else
                        {
                            // Index of the first grid point above preknownDelay: index 4 (-3.8e-7)
                            // in the example, so the insertion keeps the grid ascending.
                            var index = Enumerable.Range(0, x.Length)
                                .FirstOrDefault(i => preknownDelay < x[i]);

                            var tmp = x.ToList().Do(item =>
                            {
                                item.Insert(index, preknownDelay);
                            });


                            x = tmp.ToArray();
                        }




                    }
                }
            }

            return x;
        }

        /// <summary>
        /// An even count is raised by one so the centre sits exactly on currentDelay; count 5 gives
        /// offsets -2 to +2 steps.
        /// </summary>
        private static double[] RangeFromCenter(double currentDelay, int count, double step)
        {
            // The integer division in -count / 2 relies on count being odd.
            count = ((count % 2) == 0) ? (count + 1) : count;

            double[] x = Enumerable.Range(-count / 2, count)
                .Select(i => currentDelay + i * step).ToArray();
            return x;
        }

        /// <summary>
        /// Ascending list from start that includes end when rounding allows. Adding step repeatedly
        /// can let rounding add or drop the last point. step must be positive or the loop never
        /// ends.
        /// </summary>
        private static double[] Range(double start, double end, double step)
        {
            List<double> list = new List<double>();
            // The bound end + step, rather than end, is what lets end itself be included.
            for (double d = start; d < (end + step); d += step)
            {
                list.Add(d);
            }

            return list.ToArray();
        }


        /// <summary>
        /// Sets each delay in turn, waits 200 ms and records Rule's reading. Both arrays are logged
        /// in E5 format, in input order.
        /// </summary>
        public double[] Sweep(double[] x)
        {
            double[] y = new double[x.Length];
            for (int i = 0; i < x.Length; i++)
            {
                app.EnvelopeTrackingModel.Delay = x[i];
                System.Threading.Thread.Sleep(200);
                y[i] = Rule.Read(false);
            }
            this.app.Log.WriteLine(x.Join(",", "E5"));
            this.app.Log.WriteLine(y.Join(",", "E5"));
            return y;
        }
        /// <summary>
        /// Like Sweep, but runs the ACP rule at each delay and collects Lower and Upper separately;
        /// the tuple holds (lower, upper).
        /// </summary>
        public Tuple<double[], double[]> SweepAcp(double[] x, AcpRule acpRule)
        {
            double[] lowerX = new double[x.Length];
            double[] upperX = new double[x.Length];
            for (int i = 0; i < x.Length; i++)
            {
                app.EnvelopeTrackingModel.Delay = x[i];
                System.Threading.Thread.Sleep(200);
                // Run is called here instead of Read, so the Lower and Upper values come from the
                // rule's full run.
                acpRule.Run();
                lowerX[i] = acpRule.Lower;
                upperX[i] = acpRule.Upper;
            }
            return new Tuple<double[], double[]>(lowerX, upperX);
        }
        // 使用零点和主通道采样率，得到一个预知位置
        public virtual double PreknownDelay()
        {
            // Returned unchanged unless the signal analyzer is trigger master and the main
            // generator is MxgB; MxgA and all other cases get this same value.
            double anchor = -4.9e-7;

            double sampleRate = app.SignalGeneratorModel.SampleClock;
            if (app.EnvelopeTrackingModel.TriggerMaster == TriggerMaster.SignalAnalyzer)
            {
                if (ModelNumberInfo.IsMxgB(app.SignalGeneratorModel.ModelNumber))
                {
                    double[] sampleRates = { 7.68e6, 15.36e6, 38.4e6, 46.08e6, 76.8e6, 153.6e6 };
                    double[] xCorrelationTimes = { -4.9e-7, -4.25e-7, -3.84e-7, -3.82e-7, -3.75e-7, -3.70e-7 };
                    // Example: 11.52e6 lies halfway between 7.68e6 and 15.36e6, so linear
                    // interpolation gives -4.575e-7.
                    anchor = Function.LinearInterpolate(sampleRates, xCorrelationTimes, sampleRate);
                }
                else if (ModelNumberInfo.IsMxgA(app.SignalGeneratorModel.ModelNumber))
                {
                    anchor = -4.9e-7;
                }
            }
            return anchor;
        }

        /// <summary>
        /// The base class is disposed first; then, only on an explicit dispose, both rules are
        /// disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);

            if (disposing)
            {
                if (this.Rule != null)
                {
                    this.Rule.Dispose();
                    // Nulling each rule after disposing it makes a second Dispose call skip it.
                    this.Rule = null;
                }

                if (this.EnhanceRule != null)
                {
                    this.EnhanceRule.Dispose();
                    this.EnhanceRule = null;
                }
            }
        }
    }
}
