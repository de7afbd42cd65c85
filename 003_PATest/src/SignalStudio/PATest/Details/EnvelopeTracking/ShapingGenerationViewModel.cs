/*
 * Dialog that builds an envelope shaping table from a user-entered formula in x and d. It samples
 * the formula at Length evenly spaced normalized inputs from 0 to 1. Unless the conversion input
 * type is Normalized, it rescales the outputs by a factor derived from the current power and the
 * PAPR. The result is stored as a new formula-type shaping on the envelope tracking model. Papr is
 * refreshed from the waveform model on each activation, the setters clip their inputs into fixed
 * ranges, and IDataErrorInfo flags a Length below 10.
 */
namespace SignalStudio.PATest.Details.EnvelopeTracking
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.ComponentModel.Composition;
    using Caliburn.Micro;
    using SignalStudio.PATest.Models;

    #endregion

    [Export]
    public class ShapingGenerationViewModel : Screen, IDataErrorInfo
    {
        #region Constants and Fields

        /// <summary>
        /// Formula in x, the normalized input, and d; CalculateTable renames d to y before
        /// evaluating it.
        /// </summary>
        private const string DefaultExpression = "3.8*(x + d * pow(e, -x/d))";

        private string expression = DefaultExpression;

        private double d = 0.2;

        private int length = 25;

        private double papr = 7.0;

        #endregion

        #region Constructors and Destructors

        [ImportingConstructor]
        public ShapingGenerationViewModel(PATestApplication app)
        {
            this.PATestApplication = app;
            this.DisplayName = "Expression";
        }

        #endregion

        #region Public Properties

        public PATestApplication PATestApplication { get; private set; }

        public string Expression
        {
            get
            {
                return this.expression;
            }

            set
            {
                this.expression = value;
                this.NotifyOfPropertyChange(() => this.Expression);
            }
        }

        public double D
        {
            get
            {
                return this.d;
            }

            set
            {
                // Clipped into 0.01 to 10, so for example 0 becomes 0.01.
                this.d = NumericExtensions.Clip(value, 0.01, 10.0);
                this.NotifyOfPropertyChange(() => this.D);
            }
        }

        public int Length
        {
            get
            {
                return this.length;
            }

            set
            {
                // The setter accepts 1 to 1000, while validation and OK require at least 10.
                this.length = NumericExtensions.Clip(value, 1, 1000);
                this.NotifyOfPropertyChange(() => this.Length);
            }
        }

        public double Papr
        {
            get
            {
                return this.papr;
            }

            set
            {
                // Clipped into 0 to 30 dB; OK converts it to a linear peak factor.
                this.papr = NumericExtensions.Clip(value, 0, 30);
                this.NotifyOfPropertyChange(() => this.Papr);
            }
        }

        #endregion

        #region Explicit Interface Properties

        /// <summary>
        /// Only Length is validated, and values below 10 report an error even though the setter
        /// stores them.
        /// </summary>
        string IDataErrorInfo.this[string propertyName]
        {
            get
            {
                if (propertyName == "Length")
                {
                    if (this.Length < 10 || this.Length > 1000)
                    {
                        return "Length is out of range.";
                    }
                }

                return null;
            }
        }

        string IDataErrorInfo.Error
        {
            get
            {
                if (this.Length < 10 || this.Length > 1000)
                {
                    return "Length is out of range.";
                }

                return null;
            }
        }
        #endregion


        public void Reset()
        {
            this.Expression = DefaultExpression;
            this.Papr = 7.0;
            this.Length = 25;
        }

        protected override void OnActivate()
        {
            base.OnActivate();
            // Each activation replaces any PAPR typed earlier with the current waveform's value.
            this.Papr = this.PATestApplication.WaveformModel.Papr;
        }
        public void OK()
        {
            // Raises a length under 10 to 10 before sampling, which also keeps count in
            // CalculateTable above zero.
            this.Length = NumericExtensions.Clip(this.Length, 10, 1000);

            List<VoltageMapping> shaping = null;
            // An expression that fails to evaluate logs the exception message and leaves the
            // dialog open with no shaping added.
            try
            {
                shaping = this.CalculateTable();
            }
            catch (Exception ex)
            {
                this.PATestApplication.Log.WriteLine(ex.Message);
                return;
            }

            var app = this.PATestApplication;
            var tracking = app.EnvelopeTrackingModel;
            // A new shaping slot is added before the table is written; an index outside the
            // shapings list ends OK without writing or closing.
            int index = tracking.AddShaping(ShapingType.Formular);
            if (index < 0 || index >= tracking.Shapings.Count)
            {
                return;
            }

            // Rescale input to the correct power level based on the ConversionInputType.
            if (tracking.ConversionInputType != ConversionInputType.Normalized)
            {
                double approxOut = 1;
                double overrideRfInputPower = app.PlaybackManager.CurrentModel.Amplitude - app.PAModel.LossIn;

                // We treat the LossIn as part of the combined PA Model, but the generated waveform
                // we are about to create (the ||1|| WFM in Table 1) is desired to be the array in front of the PA model.
                // Because we do *not* attenuate our final drive WFM by the expected path loss, we must apply the power
                // level to be "before" the expected loss in order to deliver the correct power level to the DUT.

                if (tracking.ConversionInputType == ConversionInputType.AbsoluteRfInput)
                {
                    overrideRfInputPower = app.EnvelopeTrackingModel.OverrideAbsoluteRFAmplitude; 
                }

                // Worked example: a power of 0 gives sqrt(10^0 / 1000 * 100) = 0.316, and Papr 7
                // gives 10^(7/20) = 2.239, so every RF value is multiplied by about 0.708.
                double pk = this.Papr;
                double pk_linear = Math.Pow(10, pk / 20);
                approxOut = Math.Sqrt(Math.Pow(10, overrideRfInputPower / 10) / 1000 * 100) * pk_linear;

                for (int i = 0; i < shaping.Count; i++)
                {
                    shaping[i].RF *= approxOut;
                }
            }

            // The mappings are joined with semicolons into the new shaping's text, and that
            // shaping becomes the selected one.
            tracking.Shapings[index].Text = shaping.Join(";");
            tracking.SelectedShapingIndex = index;
            this.TryClose();
        }

        private List<VoltageMapping> CalculateTable()
        {
            string func = this.expression;
            // Every lowercase d in the text becomes y, so the default formula is evaluated as
            // 3.8*(x + y * pow(e, -x/y)).
            func = func.Replace('d', 'y');

            var evaluator = new Evaluator(func);
            // Samples i/count for i from 0 to count; with Length 25, count is 24 and the inputs
            // run 0, 1/24 and so on up to 1, giving 25 rows.
            int count = this.length - 1;
            var shaping = new List<VoltageMapping>();
            for (int i = 0; i <= count; ++i)
            {
                double normalized = (double)i / count;
                // The evaluator receives the normalized input and d as its two arguments.
                double amplitude = evaluator.Evaluate(normalized, this.d);
                shaping.Add(new VoltageMapping(normalized, amplitude));
            }
            return shaping;
        }
    }
}
