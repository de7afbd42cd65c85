/*
 * Stores a Volterra coefficient table together with its orders and scale, and converts the whole
 * set to and from a line-based text form. The Text getter writes six "key,value" header lines
 * followed by one line per coefficient. The setter passes the text to the instance Parse, which
 * checks the headers and, as a side effect, assigns Scale, the three orders and OddOrdersOnly.
 * Parse returns the coefficients, which then replace Items. CoefficientModel is the element type;
 * it parses each coefficient line through Complex.Parse and throws InvalidCastException when that
 * fails.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using c = SignalStudio.Constants;

namespace SignalStudio.PATest.Models
{
    public class VolterraSeriesTableModel : ModelBase
    {
        /// <summary>
        /// Reset assigns this value to Text. "1" contains no header lines, so Parse returns an
        /// empty array, Items ends up empty, and the Text getter then returns an empty string.
        /// </summary>
        private const string EmptyCoefficient = "1";
        #region Settings (Persistent)
        /// <summary>
        /// Each header line has the form "key,value", and Parse finds the header lines by prefix.
        /// Any line starting with "DPD" is therefore never treated as a coefficient.
        /// </summary>
        static string key_DPD_ModelType = "DPD_ModelType";
        static string key_DPD_Scale = "DPD_Scale";
        static string key_DPD_MemoryOrder = "DPD_MemoryOrder";
        static string key_DPD_NonlinearOrder = "DPD_NonlinearOrder";
        static string key_DPD_CrossTermOrder = "DPD_CrossTermOrder";
        static string key_DPD_OddOrderOnly = "DPD_OddOrderOnly";

        const string catModel = "Model";
        public StringSetting NameSetting = new StringSetting("Name").Init("Untitled").Text("Name").DisplayIndex(10).Visible(false);
        public string Name
        {
            get { return NameSetting.Value; }
            set { NameSetting.Value = value; }
        }

        public EnumSetting<DpdPAModelEnum> PAModelTypeSetting = new EnumSetting<DpdPAModelEnum>("PAModelType").Init(DpdPAModelEnum.Volterra).Text("PA Model Type", catModel).DisplayIndex(50).Visible(false);
        public DpdPAModelEnum PAModelType
        {
            get { return PAModelTypeSetting.Value; }
            set { PAModelTypeSetting.Value = value; }
        }

        public Int32Setting MemoryOrderSetting = new Int32Setting("MemoryOrder").Init(1, 0, 1000, 0).Text("Memory Order", catModel).DisplayIndex(70);
        public int MemoryOrder
        {
            get { return MemoryOrderSetting.Value; }
            set { MemoryOrderSetting.Value = value; }
        }

        public Int32Setting NonlinearOrderSetting = new Int32Setting("NonlinearOrder").Init(5, 1, 1000, 0).Text("Nonlinear Order", catModel).DisplayIndex(80);
        public int NonlinearOrder
        {
            get { return NonlinearOrderSetting.Value; }
            set { NonlinearOrderSetting.Value = value; }
        }

        public Int32Setting CrossTermOrderSetting = new Int32Setting("CrossTermOrder").Init(0, 0, 100, 0).Text("Cross Term Order ", catModel).DisplayIndex(90);
        public int CrossTermOrder
        {
            get { return CrossTermOrderSetting.Value; }
            set { CrossTermOrderSetting.Value = value; }
        }

        public BoolSetting OddOrdersOnlySetting = new BoolSetting("OddOrdersOnly").Init(false).Text("Odd Orders Only", catModel).DisplayIndex(100);
        public bool OddOrdersOnly
        {
            get { return OddOrdersOnlySetting.Value; }
            set { OddOrdersOnlySetting.Value = value; }
        }

        public DoubleSetting ScaleSetting = new DoubleSetting("Scale").Init(0.0).Text("Scale", catModel).DisplayIndex(100).Visible(false);
        public double Scale
        {
            get { return ScaleSetting.Value; }
            set { ScaleSetting.Value = value; }
        }

        public StringSetting TextSetting = new StringSetting("Text").Init(EmptyCoefficient).Text("Coefficient Table").DisplayIndex(10).Visible(false);
        public string Text
        {
            get
            {
                // With no coefficients the getter drops the headers as well, so orders set without
                // coefficients are not carried in Text.
                if (Items.Count == 0)
                    return string.Empty;
                var invariant = System.Globalization.CultureInfo.InvariantCulture;
                // The model type is always written as Volterra, which Parse requires. Scale uses
                // the "R" format so the double parses back to the same value, and
                // OddOrdersOnly.ToString gives "True" or "False", which bool.Parse accepts. With
                // default settings the header reads DPD_ModelType,Volterra then DPD_Scale,0,
                // DPD_MemoryOrder,1, DPD_NonlinearOrder,5, DPD_CrossTermOrder,0 and
                // DPD_OddOrderOnly,False.
                return string.Join(System.Environment.NewLine, new string[] {
                    key_DPD_ModelType + "," + nameof(DpdPAModelEnum.Volterra),
                    key_DPD_Scale + "," + Scale.ToString("R", invariant),
                    key_DPD_MemoryOrder + "," + MemoryOrder.ToString(invariant),
                    key_DPD_NonlinearOrder + "," + NonlinearOrder.ToString(invariant),
                    key_DPD_CrossTermOrder + "," + CrossTermOrder.ToString(invariant),
                    key_DPD_OddOrderOnly + "," + OddOrdersOnly.ToString(),
                    Items.Join(System.Environment.NewLine) });
            }
            set
            {
                // Parse may already have changed Scale and the orders before Items is cleared. If
                // Parse throws, Items keeps its old contents, but header values assigned before
                // the failure stay changed.
                CoefficientModel[] items = Parse(value);
                Items.Clear();
                for (int i = 0; i < items.Length; ++i)
                    Items.Add(items[i]);
            }
        }

        Setting<ModelCollection<CoefficientModel>> ItemsSetting =
            ModelBase.CreateModelSetting<VolterraSeriesTableModel, ModelCollection<CoefficientModel>>(model => model.Items)
            .Init(new ModelCollection<CoefficientModel>());
        [JsonIgnore]
        public ModelCollection<CoefficientModel> Items
        {
            get { return ItemsSetting.Value; }
            set { ItemsSetting.Value = value; }
        }

        #endregion

        public override void Reset()
        {
            base.Reset();
            Text = VolterraSeriesTableModel.EmptyCoefficient;
        }

        public override void Couple(Setting currentSetting)
        {
        }

        /// <summary>
        /// This is an instance method because it writes the header values into this model's
        /// settings.
        /// </summary>
        CoefficientModel[] Parse(string value)
        {
            if (string.IsNullOrEmpty(value))
                return new CoefficientModel[0];

            // Lines are split on Environment.NewLine, the same separator the getter writes, and
            // blank lines are discarded.
            var dpddata = value.Split(new[] { System.Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            // Each key must match exactly one line. A missing or repeated header makes the whole
            // text yield no coefficients and leaves the settings untouched.
            var dpdModel_ModelType = dpddata.Where((x) => { return x.StartsWith(key_DPD_ModelType); }).ToArray();
            var dpdModel_Scale = dpddata.Where((x) => { return x.StartsWith(key_DPD_Scale); }).ToArray();
            var dpdModel_MemoryOrder = dpddata.Where((x) => { return x.StartsWith(key_DPD_MemoryOrder); }).ToArray();
            var dpdModel_NonlinearOrder = dpddata.Where((x) => { return x.StartsWith(key_DPD_NonlinearOrder); }).ToArray();
            var dpdModel_CrossTermOrder = dpddata.Where((x) => { return x.StartsWith(key_DPD_CrossTermOrder); }).ToArray();
            var dpdModel_OddOrderOnly = dpddata.Where((x) => { return x.StartsWith(key_DPD_OddOrderOnly); }).ToArray();

            if (dpdModel_ModelType == null || dpdModel_ModelType.Length != 1 ||
                dpdModel_Scale == null || dpdModel_Scale.Length != 1 ||
                dpdModel_MemoryOrder == null || dpdModel_MemoryOrder.Length != 1 ||
                dpdModel_NonlinearOrder == null || dpdModel_NonlinearOrder.Length != 1 ||
                dpdModel_CrossTermOrder == null || dpdModel_CrossTermOrder.Length != 1 ||
                dpdModel_OddOrderOnly == null || dpdModel_OddOrderOnly.Length != 1)
            {
                return new CoefficientModel[0];
            }

            // The model-type line only needs to contain "Volterra" somewhere.
            if (dpdModel_ModelType[0].ToString().IndexOf("Volterra") < 0)
                return new CoefficientModel[0];

            var scale = dpdModel_Scale[0].ToString().Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            var memOrder = dpdModel_MemoryOrder[0].ToString().Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            var nonlinOrder = dpdModel_NonlinearOrder[0].ToString().Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            var CrossTermOrder = dpdModel_CrossTermOrder[0].ToString().Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            var oddorders = dpdModel_OddOrderOnly[0].ToString().Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

            // Each header must split into exactly two non-empty comma fields, so "DPD_Scale,1,000"
            // and "DPD_Scale," are both rejected.
            if (scale == null || scale.Length != 2 ||
                memOrder == null || memOrder.Length != 2 ||
                nonlinOrder == null || nonlinOrder.Length != 2 ||
                CrossTermOrder == null || CrossTermOrder.Length != 2 ||
                oddorders == null || oddorders.Length != 2)
            {
                return new CoefficientModel[0];
            }

            // From here the values are parsed rather than tried: a malformed number or bool throws
            // FormatException, and any earlier assignment in this block has already taken effect.
            // Scale uses invariant culture, while int.Parse uses the current culture.
            Scale = double.Parse(scale[1], System.Globalization.CultureInfo.InvariantCulture);
            MemoryOrder = int.Parse(memOrder[1]);
            NonlinearOrder = int.Parse(nonlinOrder[1]);
            // The "this." qualifier is needed because the local CrossTermOrder holds the split
            // header fields.
            this.CrossTermOrder = int.Parse(CrossTermOrder[1]);
            OddOrdersOnly = bool.Parse(oddorders[1]);

            // Every line not starting with "DPD" is treated as a coefficient. A line that fails to
            // parse makes the whole call throw instead of being skipped.
            string[] modeldata = dpddata.Where(x => !x.StartsWith("DPD")).ToArray();

            List<CoefficientModel> list = new List<CoefficientModel>(modeldata.Length);
            for (int i = 0; i < modeldata.Length; ++i)
            {
                CoefficientModel item = CoefficientModel.Parse(modeldata[i]);
                if (item == null)
                    continue;
                list.Add(item);
            }
            return list.ToArray();
        }
    }

    /// <summary>
    /// One complex coefficient, held as separate real and imaginary DoubleSettings.
    /// </summary>
    public class CoefficientModel : ModelBase
    {
        public DoubleSetting RealSetting = new DoubleSetting("Real").Init(0.0);
        public double Real
        {
            get { return RealSetting.Value; }
            set { RealSetting.Value = value; }
        }

        public DoubleSetting ImaginarySetting = new DoubleSetting("Imaginary").Init(0.0);
        public double Imaginary
        {
            get { return ImaginarySetting.Value; }
            set { ImaginarySetting.Value = value; }
        }

        public CoefficientModel(double real, double imaginary)
        {
            RealSetting.Init(real);
            ImaginarySetting.Init(imaginary);
        }

        public CoefficientModel()
        { }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            CoefficientModel model = obj as CoefficientModel;
            if (model == null)
                return false;
            return Imaginary == model.Imaginary && Real == model.Real;
        }

        public override string ToString()
        {
            // Written as "real + imaginaryi" in invariant culture; for example, 0.5 and -0.25 give
            // "0.5 + -0.25i".
            return Real.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + " + "
                + Imaginary.ToString(System.Globalization.CultureInfo.InvariantCulture) + "i";
        }
        public static CoefficientModel Parse(string text)
        {
            if (string.IsNullOrEmpty(text))
                return null;

            string value = text;
            try
            {
                // Parentheses are removed first, so "(1+2i)" reaches Complex.Parse as "1+2i".
                value = value.Replace("(", "");
                value = value.Replace(")", "");
                var coefficient = Complex.Parse(value);
                return new CoefficientModel() { Real = coefficient.Real, Imaginary = coefficient.Imaginary };
            }
            catch
            {
                // Any failure inside the try surfaces as InvalidCastException quoting the original
                // text, and the Text setter does not catch it.
                throw new InvalidCastException(string.Format("\"{0}\" can't be parsed to a Coefficient setting.", text));
            }
        }
    }
}
