/*
 * Keeps a decimal value in step with a text form that carries a scale suffix, such as a unit
 * prefix, in both directions. Setting Value picks the largest suffix whose multiplier fits and
 * formats the scaled number into Text, in fixed, general or hex form. ValidateText and ProcessText
 * go the other way: they strip spaces, find where a suffix starts, parse the leading number and
 * multiply it back out. They then reformat and raise ValueChanged. m_value, m_suffix and Text are
 * shared state, so each path updates all three.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
namespace SignalStudio.PATest.Models
{
	/// <summary>
	/// Pairs a suffix label with the factor that the displayed number is multiplied by to get the
	/// stored value.
	/// </summary>
	class Suffix
	{
		private string text;
		private decimal multiplier;

		public Suffix(string text, decimal multiplier)
		{
			this.text=text;
			this.multiplier=multiplier;
		}

		public override string ToString()
		{
			return Text;
		}

		public string Text
		{
			get
			{
				return text;
			}
		}

		public decimal Multiplier
		{
			get
			{
				return multiplier;
			}
		}
	}
	public class CustomText
	{
		public virtual string Text
		{
			get;
			set;
		}
	}


	[DefaultEvent("ValueChanged")]
	public abstract class NumericControlBaseEx : CustomText
	{
		private System.ComponentModel.Container components = null;
		private string originalText;

		/// <summary>
		/// Candidate suffixes. The field is internal, so derived types in this assembly fill it;
		/// when it is null or empty, no suffix is ever shown or parsed.
		/// </summary>
		internal Suffix[] m_suffixes;
		/// <summary>
		/// The suffix currently used for display; null means the raw value is shown unscaled.
		/// </summary>
		internal Suffix m_suffix;
        protected decimal m_value;

        protected bool m_hexInput;
        protected int m_precision = 2;
		/// <summary>
		/// When true, a suffix the user typed is kept for display; when false, the suffix is
		/// re-chosen from the parsed value.
		/// </summary>
		protected bool m_preserveSuffix = true;

		/// <summary>
		/// Formats the initial zero value so Text is never left unset after construction.
		/// </summary>
		public NumericControlBaseEx()
		{
            InitializeComponent();
            DisplayNumberAndSuffix();
		}

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
		}

        [Category("Data"), Description("Indicates the number of decimal places to display.  A -1 precision displays value in general format."), DefaultValue(2)]
        public int Precision
        {
            get
            {
                return m_precision;
            }

            set
            {
                // Only values in -1..10 reformat the text at once; out-of-range values are stored
                // clamped, above 10 to 10 and below -1 to 0.
                if (value >= -1 && value <= 10)
                {
                    m_precision = value;
                    DisplayNumberAndSuffix();
                }
                if (value > 10)
                {
                    m_precision = 10;
                }
                if (value < -1)
                {
                    m_precision = 0;
                }
                
            }
        }

        [Category("Data")]
        [Description("The current decimal value of the numeric entry control")]
        [DefaultValue(0)]
        public decimal Value
        {
            get
            {
                return m_value;
            }

            set
            {
                // Choosing the suffix also stores the value, so it must run before formatting.
                FindBestSuffix(value);
                DisplayNumberAndSuffix();
            }
        }

        public int IntValue
        {
            get
            {
                // Clamps to the int range rather than letting the decimal-to-int cast throw on
                // overflow.
                if (m_value > Int32.MaxValue)
                    return Int32.MaxValue;
                else if (m_value < Int32.MinValue)
                    return Int32.MinValue;
                else
                    return (int)m_value;
            }
        }

        /// <summary>
        /// Only the getter is overridden; assignments still go to the base setter.
        /// </summary>
        public override string Text
        {
            get
            {
                return base.Text;
            }
        }

        [Category("Data")]
        [Description("Inputs the Hex number.")]
        [DefaultValue(false)]
        public bool HexInput
        {
            get
            {
                return m_hexInput;
            }

            set
            {
                m_hexInput = value;
                // Hex display has no fraction, so precision is forced to 0; the text is not
                // reformatted here.
                m_precision = 0;
            }
        }

        /// <summary>
        /// Picks the largest multiplier not above |x|, or keeps the first suffix if none fits. With
        /// Hz(1), kHz(1000) and MHz(1e6), x = 2,500,000 picks MHz, while x = 0.5 keeps Hz. It then
        /// stores x.
        /// </summary>
        void FindBestSuffix(decimal x)
        {
            if (m_suffixes != null)
            {
                m_suffix = m_suffixes.Length == 0 ? null : m_suffixes[0];
                foreach (Suffix s in m_suffixes)
                {
                    if (s.Multiplier <= Math.Abs(x))
                    {
                        if (m_suffix == null || s.Multiplier > m_suffix.Multiplier)
                            m_suffix = s;
                    }
                }
            }

            m_value = x;
        }

        void DisplayNumberAndSuffix()
        {
            string format;
            string displayText = null;
            // Derived classes see the value before it is formatted.
            ValueChanging(m_value);

            if (m_precision >= 0)
                format = "F" + m_precision;
            else
                format = "G";

            if (m_suffix != null)
            {
                decimal x = m_value / m_suffix.Multiplier;
                if (m_hexInput)
                {
                    try
                    {
                        // Convert.ToInt64 rounds the scaled decimal. If conversion throws,
                        // displayText stays null and only the suffix is appended.
                        long ulValue = Convert.ToInt64(x);
                        displayText = ulValue.ToString("X");
                    }
                    catch (Exception)
                    {
                    }
                }
                else
                    displayText = FormatValue(x, format);

                displayText += " " + m_suffix.Text;
            }
            else
            {
                if(m_hexInput)
                {
                    try
                    {
                        displayText = Convert.ToInt64(m_value).ToString("X");
                    }
                    catch (Exception)
                    {
                    }
                }
                else
                    displayText = m_value.ToString(format);
            }

            Text = displayText;
        }

        protected virtual void ValueChanging(decimal val)
        {
        }

        protected virtual string FormatValue(decimal val, string format)
        {
            return val.ToString(format);
        }

        public void ValidateText()
        {
            m_processText();
        }

        /// <summary>
        /// Reparses only when Text differs from the text last processed; ValidateText always
        /// reparses.
        /// </summary>
        public void ProcessText()
        {
            if (originalText != Text)
                m_processText();
        }


		/// <summary>
		/// Parse, reformat, then notify. ValueChanged is raised on every call, even when the value
		/// did not change.
		/// </summary>
		void m_processText()
		{
			// Recorded before parsing, because parsing and reformatting both rewrite Text.
			originalText = Text;
			ParseNumberAndSuffix();
			DisplayNumberAndSuffix();
			if (ValueChanged != null)
				ValueChanged(this, new EventArgs());
		}

		void ParseNumberAndSuffix()
		{
            Suffix matchedSuffix = null;

            Text = Text.Replace(" ", "");

            int parseEnd = Text.Length;
            bool parseFailed = true;


            // Starts at index 1 so a leading sign or digit is never taken as a suffix. The scan
            // stops at the first character that is neither a digit nor (in decimal mode) '.' or
            // 'E', nor (in hex mode) A-F.
            for (int i = 1; i < Text.Length; i++)
            {
                char c = Text[i];


                if (m_hexInput)
                {
                    if (Char.IsNumber(c))
                        continue;
                    else if (Char.ToUpper(c) >= 'A' && Char.ToUpper(c) <= 'F')
                        continue;
                }
                else
                {
                    if (Char.IsNumber(c) || Char.ToUpper(c)=='.' || Char.ToUpper(c)=='E')
                        continue;
                }

                if (m_suffixes != null)
                {
                    foreach (Suffix suffix in m_suffixes)
                    {
                        if (Char.ToUpper(c) == Char.ToUpper(suffix.Text[0]))
                        {
                            // Extra text beyond the suffix's length sets parseFailed to false,
                            // which skips parsing. Despite its name, parsing only goes ahead while
                            // parseFailed stays true.
                            if (Text.Length - i > suffix.Text.Length)
                            {
                                parseFailed = false;
                                break;
                            }

                            // A typed prefix of the suffix is accepted. For example, "10kH"
                            // matches "kHz", because only the remaining characters are compared.
                            for (int j = 0; j < Text.Length - i; j++)
                            {
                                if (Char.ToUpper(Text[j + i]) != Char.ToUpper(suffix.Text[j]))
                                {
                                    parseFailed = false;
                                    break;
                                }
                            }

                            // The number ends where the suffix starts. For "10k" with suffix
                            // k(1000), parseEnd = 2, "10" parses to 10, and the stored value
                            // becomes 10000.
                            parseEnd = i;
                            matchedSuffix = suffix;
                            break;
                        }
                    }
                }

                if (matchedSuffix != null)
                    break;
            }

            // Any parse or conversion exception leaves m_value and m_suffix as they were, so the
            // text is redisplayed from the old value.
            if (parseFailed)
            {
                try
                {
                    if (m_hexInput)
                        m_value = (decimal)Convert.ToInt64(Text.Substring(0, parseEnd), 16);
                    else
                        m_value = (decimal)double.Parse(Text.Substring(0, parseEnd));

                    m_suffix = matchedSuffix;
                    if (m_suffix == null)
                    {
                        FindBestSuffix(m_value);
                    }
					else if(!m_preserveSuffix)
					{
						m_value*=m_suffix.Multiplier;
						FindBestSuffix(m_value);
					}
					else
					{
						// The typed suffix is kept, so "10k" displays again as "10.00 k" at
						// precision 2.
						m_value*=m_suffix.Multiplier;
					}
                }
                catch (Exception)
                {
                }
            }
		}

        [Category("Action")]
        [Description("Occurs when the value in the numeric entry control changes.")]
        public event EventHandler ValueChanged;
	}
}
