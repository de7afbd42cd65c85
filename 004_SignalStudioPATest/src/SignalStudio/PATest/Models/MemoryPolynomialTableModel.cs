/*
 * Holds a memory polynomial PA model: order settings, a scale and a list of coefficients. The Text
 * property is the exchange format between these settings and plain text. Reading Text writes six
 * "key,value" header lines followed by one line per coefficient. Writing Text runs Parse, which
 * copies the header values into the order and scale settings as a side effect, and then replaces
 * Items with the parsed coefficients. Reset feeds Text a single "0", which has no header, so Items
 * ends up empty.
 */
namespace SignalStudio.PATest.Models
{
	using System;
	using System.Collections.Generic;
	using System.Drawing.Design;
	using System.Globalization;
	using System.Linq;
	using System.Windows.Forms;
	using System.Xml.Serialization;
	using Newtonsoft.Json;

	public class MemoryPolynomialTableModel : ModelBase
	{
		#region Privates
		/// <summary>
		/// A lone "0" line fails the header check in Parse, so assigning it clears the coefficient
		/// list.
		/// </summary>
		private const string EmptyCoefficient = "0";
		private const string catModel = "Model";
		#endregion

		public StringSetting NameSetting = new StringSetting("Name")
			.Init("Untitled")
			.Text("Name", string.Empty).DisplayIndex(10).Visible(false);
		public EnumSetting<DpdPAModelEnum> PAModelTypeSetting = new EnumSetting<DpdPAModelEnum>("PAModelType", DpdPAModelEnum.MemoryPolynomial)
			.Text("PA Model Type", catModel).DisplayIndex(50).Visible(false);
		public Int32Setting MemoryOrderSetting = new Int32Setting("MemoryOrder", 1, 0, 1000, 0)
			.Text("Memory Order", catModel).DisplayIndex(70);
		public Int32Setting NonlinearOrderSetting = new Int32Setting("NonlinearOrder", 5, 1, 1000, 0)
			.Text("Nonlinear Order", catModel).DisplayIndex(80);
		public Int32Setting CrossTermOrderSetting = new Int32Setting("CrossTermOrder", 0, 0, 100, 0)
		.Text("Cross Term Order ", catModel).DisplayIndex(90);
		public BoolSetting OddOrdersOnlySetting = new BoolSetting("OddOrdersOnly", false)
			.Text("Odd Orders Only", catModel).DisplayIndex(100);
		/// <summary>
		/// Hidden; set only when Parse reads the DPD_Scale line.
		/// </summary>
		public DoubleSetting ScaleSetting = new DoubleSetting("Scale", 0) { IgnoreDefault = true }
			.Text("Scale", catModel).DisplayIndex(100).Visible(false);
		public StringSetting TextSetting = new StringSetting("Text", EmptyCoefficient)
			.Text("Coefficient Table", string.Empty).DisplayIndex(10).Visible(false);
		
		/// <summary>
		/// Backing store for Items; starts as an empty collection.
		/// </summary>
		private Setting<ModelCollection<CoefficientModel>> ItemsSetting = CreateModelSetting<VolterraSeriesTableModel, ModelCollection<CoefficientModel>>(model => model.Items).Init(new ModelCollection<CoefficientModel>());

		public string Name
		{
			get { return this.NameSetting.Value; }
			set { this.NameSetting.Value = value; }
		}

		public DpdPAModelEnum PAModelType
		{
			get { return this.PAModelTypeSetting.Value; }
			set { this.PAModelTypeSetting.Value = value; }
		}
		public int MemoryOrder
		{
			get { return this.MemoryOrderSetting.Value; }
			set { this.MemoryOrderSetting.Value = value; }
		}
		public int NonlinearOrder
		{
			get { return this.NonlinearOrderSetting.Value; }
			set { this.NonlinearOrderSetting.Value = value; }
		}
		public int CrossTermOrder
		{
			get { return this.CrossTermOrderSetting.Value; }
			set { this.CrossTermOrderSetting.Value = value; }
		}
		public bool OddOrdersOnly
		{
			get { return this.OddOrdersOnlySetting.Value; }
			set { this.OddOrdersOnlySetting.Value = value; }
		}
		public double Scale
		{
			get { return this.ScaleSetting.Value; }
			set { this.ScaleSetting.Value = value; }
		}
		public string Text
		{
			get
			{
				// With no coefficients the text is empty, not a header-only block.
				if (this.Items.Count == 0)
					return string.Empty;
				// The model type line is always written as MemoryPolynomial, whatever PAModelType
				// holds. "R" with the invariant culture lets Parse read the scale back exactly.
				// bool.ToString gives "True" or "False", which bool.Parse accepts.
				return string.Join(Environment.NewLine, new string[] {
					key_DPD_ModelType + "," + nameof(DpdPAModelEnum.MemoryPolynomial),
					key_DPD_Scale + "," + this.Scale.ToString("R", CultureInfo.InvariantCulture),
					key_DPD_MemoryOrder + "," + this.MemoryOrder.ToString(CultureInfo.InvariantCulture),
					key_DPD_NonlinearOrder + "," + this.NonlinearOrder.ToString(CultureInfo.InvariantCulture),
					key_DPD_CrossTermOrder + "," + this.CrossTermOrder.ToString(CultureInfo.InvariantCulture),
					key_DPD_OddOrderOnly + "," + this.OddOrdersOnly.ToString(),
					this.Items.Join(Environment.NewLine) });
			}
			set
			{
				// Parse runs before Clear, and any text it rejects yields an empty array, which
				// leaves Items empty.
				var items = Parse(value);
				this.Items.Clear();
				for (int i = 0; i < items.Length; i++)
					this.Items.Add(items[i]);
			}
		}

		/// <summary>
		/// Newtonsoft.Json leaves Items out of serialized output.
		/// </summary>
		[JsonIgnore]
		public ModelCollection<CoefficientModel> Items
		{
			get { return this.ItemsSetting.Value; }
			set { this.ItemsSetting.Value = value; }
		}

		public override void Reset()
		{
			base.Reset();
			this.Text = EmptyCoefficient;
		}

		/// <summary>
		/// Deliberately empty and does not call base.Couple, so no coupling logic runs for this
		/// model.
		/// </summary>
		public override void Couple(Setting currentSetting)
		{
		}
		#region Private methods
		/// <summary>
		/// Every key begins with "DPD", and Parse relies on that prefix to tell header lines from
		/// coefficient lines.
		/// </summary>
		static string key_DPD_ModelType = "DPD_ModelType";
		static string key_DPD_Scale = "DPD_Scale";
		static string key_DPD_MemoryOrder = "DPD_MemoryOrder";
		static string key_DPD_NonlinearOrder = "DPD_NonlinearOrder";
		static string key_DPD_CrossTermOrder = "DPD_CrossTermOrder";
		static string key_DPD_OddOrderOnly = "DPD_OddOrderOnly";


		/// <summary>Parses the text</summary>
		/// <param name="value">value(text to parse) </param>
		/// <returns>An array of coefficient models extracted from the given text</returns>
		private CoefficientModel[] Parse(string value)
		{
			if (string.IsNullOrEmpty(value))
				return new CoefficientModel[0];
			// The text is split only on Environment.NewLine, so text with any other line ending is
			// treated as one line and fails the header check.
			var lines = value.Split(new string[] { System.Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

			// Each key must appear on exactly one line. A missing or repeated header line makes
			// the whole text yield no coefficients.
			var paramline_modeltype = lines.Where(x => x.StartsWith(key_DPD_ModelType)).ToArray();
			var paramline_scale = lines.Where(x => x.StartsWith(key_DPD_Scale)).ToArray();
			var paramline_memoryorder = lines.Where(x => x.StartsWith(key_DPD_MemoryOrder)).ToArray();
			var paramline_nonlinearorder = lines.Where(x => x.StartsWith(key_DPD_NonlinearOrder)).ToArray();
			var paramline_crosstermorder = lines.Where(x => x.StartsWith(key_DPD_CrossTermOrder)).ToArray();
			var paramline_oddorderonly = lines.Where(x => x.StartsWith(key_DPD_OddOrderOnly)).ToArray();

			if (paramline_modeltype == null || paramline_modeltype.Length != 1
				|| paramline_scale == null || paramline_scale.Length != 1
				|| paramline_memoryorder == null || paramline_memoryorder.Length != 1
				|| paramline_nonlinearorder == null || paramline_nonlinearorder.Length != 1
				|| paramline_crosstermorder == null || paramline_crosstermorder.Length != 1
				|| paramline_oddorderonly == null || paramline_oddorderonly.Length != 1)
			{
				return new CoefficientModel[0];
			}

			var line0 = paramline_modeltype[0].ToString();
			// Only the presence of "MemoryPolynomial" on the model type line is checked.
			if (line0.IndexOf("MemoryPolynomial") < 0) 
				return new CoefficientModel[0];

			// Each header line must split into exactly a key and a value. For example,
			// "DPD_MemoryOrder,3" gives ["DPD_MemoryOrder","3"], and a line with an extra comma is
			// rejected.
			var paramline_scale2 = paramline_scale[0].ToString().Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
			var paramline_memoryorder2 = paramline_memoryorder[0].ToString().Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
			var paramline_nonlinearorder2 = paramline_nonlinearorder[0].ToString().Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
			var paramline_crosstermorder2 = paramline_crosstermorder[0].ToString().Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
			var paramline_oddorderonly2= paramline_oddorderonly[0].ToString().Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

			if(paramline_scale2==null || paramline_scale2.Length!=2
				|| paramline_memoryorder2 == null || paramline_memoryorder2.Length != 2
				|| paramline_nonlinearorder2 == null || paramline_nonlinearorder2.Length != 2
				|| paramline_crosstermorder2==null || paramline_crosstermorder2.Length!=2
				|| paramline_oddorderonly2 == null || paramline_oddorderonly2.Length != 2)
				return new CoefficientModel[0];
			


			double scale;
			// A scale that fails to parse returns before any setting is changed.
			if (!double.TryParse(paramline_scale2[1], NumberStyles.Float, CultureInfo.InvariantCulture, out scale))
				return new CoefficientModel[0];
			this.Scale = scale;
			// int.Parse and bool.Parse use the current culture and throw on bad text. Scale has
			// already been assigned by then, and Items is not yet cleared.
			this.MemoryOrder =int.Parse( paramline_memoryorder2[1]);
			this.NonlinearOrder = int.Parse( paramline_nonlinearorder2[1]);
			this.CrossTermOrder = int.Parse(paramline_crosstermorder2[1]);
			this.OddOrdersOnly = bool.Parse(paramline_oddorderonly2[1]);
			// Every line not starting with "DPD" is handed to CoefficientModel.Parse. Lines for
			// which it returns null are dropped, so the result can be shorter than the input.
			var coeffs = lines.Where(x => !x.StartsWith("DPD")).ToArray();

			var result = new List<CoefficientModel>(coeffs.Length);
			for (int i = 0; i < coeffs.Length; i++)
			{
				var r = CoefficientModel.Parse(coeffs[i]);
				if (r != null)
					result.Add(r);
			}
			return result.ToArray();
		}


		#endregion
	}
}
