namespace SignalStudio
{
	using System;
	using System.Globalization;


	/// <summary>
	/// A complex number (an I/Q sample) with double precision parts.
	/// The parts are fields in this order, so that the samples of an array can be set in place
	/// and an array can be read as interleaved I/Q pairs (16 bytes a sample).
	/// </summary>
	public struct Complex
	{
		/// <summary>
		/// The real part (I).
		/// </summary>
		public double Real;

		/// <summary>
		/// The imaginary part (Q).
		/// </summary>
		public double Imaginary;

		/// <summary>
		/// The value 0 + 0i.
		/// </summary>
		public static readonly Complex Zero = new Complex(0.0, 0.0);

		/// <summary>
		/// The imaginary unit 0 + 1i.
		/// </summary>
		public static readonly Complex I = new Complex(0.0, 1.0);

		public Complex(double real, double imaginary)
		{
			this.Real = real;
			this.Imaginary = imaginary;
		}

		/// <summary>
		/// The absolute value |z|, without overflow or underflow of the squares.
		/// </summary>
		public double Magnitude
		{
			get
			{
				double x = Math.Abs(this.Real);
				double y = Math.Abs(this.Imaginary);
				double large = Math.Max(x, y);
				double small = Math.Min(x, y);
				// Returns zero as is, which avoids 0/0. Returns infinity as is, which avoids
				// infinity/infinity.
				if (large == 0.0 || double.IsInfinity(large))
				{
					return large;
				}

				// For 3 + 4i: ratio = 0.75 and 4 * sqrt(1.5625) = 5.
				double ratio = small / large;
				return large * Math.Sqrt(1.0 + ratio * ratio);
			}
		}

		/// <summary>
		/// The squared absolute value |z|^2 (the power of the sample).
		/// </summary>
		public double MagnitudeSquared
		{
			get { return this.Real * this.Real + this.Imaginary * this.Imaginary; }
		}

		/// <summary>
		/// The argument in radians, in (-pi, pi].
		/// </summary>
		public double Phase
		{
			get { return Math.Atan2(this.Imaginary, this.Real); }
		}

		/// <summary>
		/// The argument in degrees, in (-180, 180].
		/// </summary>
		public double PhaseInDegree
		{
			get { return this.Phase * 180.0 / Math.PI; }
		}

		/// <summary>
		/// The complex conjugate.
		/// </summary>
		public Complex Conjugate
		{
			get { return new Complex(this.Real, -this.Imaginary); }
		}

		/// <summary>
		/// The integer power z^n: the magnitude to the n-th power at n times the phase.
		/// </summary>
		public Complex Pow(int power)
		{
			// Works in polar form, so negative powers work. Results carry rounding error: i^2
			// gives -1 with an imaginary part near 1E-16, not exactly 0.
			double magnitude = Math.Pow(this.Magnitude, power);
			double phase = this.Phase * power;
			return new Complex(magnitude * Math.Cos(phase), magnitude * Math.Sin(phase));
		}

		public ComplexF ToComplexF()
		{
			ComplexF result;
			// Values outside the float range become infinity.
			result.Real = (float)this.Real;
			result.Imaginary = (float)this.Imaginary;
			return result;
		}

		/// <summary>
		/// Parses "re + imi" (i or j, either sign, white space allowed), "re, im",
		/// a real number alone or an imaginary number alone. Numbers are read in the invariant culture.
		/// </summary>
		public static Complex Parse(string text)
		{
			// Removes all white space first, and "+-" becomes "-", so "1 + -2i" reads as 1 - 2i.
			string value = string.Concat(text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)).Replace("+-", "-");
			int comma = value.IndexOf(',');
			if (comma >= 0)
			{
				return new Complex(ParseDouble(value.Substring(0, comma)), ParseDouble(value.Substring(comma + 1)));
			}

			// Empty text gets '\0' and reaches ParseDouble(""), which throws FormatException.
			char unit = value.Length > 0 ? char.ToLowerInvariant(value[value.Length - 1]) : '\0';
			if (unit != 'i' && unit != 'j')
			{
				return new Complex(ParseDouble(value), 0.0);
			}

			// the imaginary part starts at the last sign that is not an exponent's sign
			value = value.Substring(0, value.Length - 1);
			int split = 0;
			// Stops before index 0, so a leading sign belongs to the imaginary part. Example:
			// "1e-3+2" splits at the '+' into "1e-3" and "+2".
			for (int index = value.Length - 1; index > 0; --index)
			{
				if ((value[index] == '+' || value[index] == '-') && char.ToLowerInvariant(value[index - 1]) != 'e')
				{
					split = index;
					break;
				}
			}

			double real = split > 0 ? ParseDouble(value.Substring(0, split)) : 0.0;
			string imaginary = value.Substring(split);
			// "i" and "+i" mean 1, and "-i" means -1. Example: "3-i" splits at the '-' into 3 and
			// -1.
			if (imaginary == string.Empty || imaginary == "+")
			{
				return new Complex(real, 1.0);
			}

			if (imaginary == "-")
			{
				return new Complex(real, -1.0);
			}

			return new Complex(real, ParseDouble(imaginary));
		}

		public static implicit operator Complex(double value)
		{
			return new Complex(value, 0.0);
		}

		public static Complex operator +(Complex left, Complex right)
		{
			return new Complex(left.Real + right.Real, left.Imaginary + right.Imaginary);
		}

		public static Complex operator -(Complex left, Complex right)
		{
			return new Complex(left.Real - right.Real, left.Imaginary - right.Imaginary);
		}

		public static Complex operator *(Complex left, Complex right)
		{
			return new Complex(left.Real * right.Real - left.Imaginary * right.Imaginary,
				left.Real * right.Imaginary + left.Imaginary * right.Real);
		}

		/// <summary>
		/// Complex division by Smith's method, which does not square the divisor's parts
		/// (no overflow or underflow), and divides both parts exactly by a real divisor.
		/// </summary>
		public static Complex operator /(Complex left, Complex right)
		{
			double a = left.Real;
			double b = left.Imaginary;
			double c = right.Real;
			double d = right.Imaginary;
			// Divides by the larger divisor part. Example: (1 + 2i) / (3 + 4i) gives ratio 0.75,
			// denominator 6.25, result 0.44 + 0.08i. A zero divisor gives NaN parts.
			if (Math.Abs(d) <= Math.Abs(c))
			{
				double ratio = d / c;
				double denominator = c + d * ratio;
				return new Complex((a + b * ratio) / denominator, (b - a * ratio) / denominator);
			}
			else
			{
				double ratio = c / d;
				double denominator = c * ratio + d;
				return new Complex((a * ratio + b) / denominator, (b * ratio - a) / denominator);
			}
		}

		public static bool operator ==(Complex left, Complex right)
		{
			// An exact comparison, so a value with a NaN part never equals itself.
			return left.Real == right.Real && left.Imaginary == right.Imaginary;
		}

		public static bool operator !=(Complex left, Complex right)
		{
			return !(left == right);
		}

		public override bool Equals(object obj)
		{
			return obj is Complex && this == (Complex)obj;
		}

		public override int GetHashCode()
		{
			// The factor 31 keeps a + bi and b + ai from always sharing a hash.
			return this.Real.GetHashCode() ^ (this.Imaginary.GetHashCode() * 31);
		}

		private static double ParseDouble(string text)
		{
			// NumberStyles.Float allows a sign, a decimal point, an exponent and white space, but
			// no thousands separators.
			return double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
		}
	}


	/// <summary>
	/// A complex number (an I/Q sample) with single precision parts.
	/// The parts are fields in this order (8 bytes a sample), as in <see cref="Complex"/>.
	/// </summary>
	public struct ComplexF
	{
		/// <summary>
		/// The real part (I).
		/// </summary>
		public float Real;

		/// <summary>
		/// The imaginary part (Q).
		/// </summary>
		public float Imaginary;

		/// <summary>
		/// The value 0 + 0i.
		/// </summary>
		public static readonly ComplexF Zero = new ComplexF();

		/// <summary>
		/// The squared absolute value |z|^2 (the power of the sample).
		/// </summary>
		public float MagnitudeSquared
		{
			get { return this.Real * this.Real + this.Imaginary * this.Imaginary; }
		}

		public Complex ToComplex()
		{
			return new Complex(this.Real, this.Imaginary);
		}

		public static ComplexF operator +(ComplexF left, ComplexF right)
		{
			ComplexF result;
			result.Real = left.Real + right.Real;
			result.Imaginary = left.Imaginary + right.Imaginary;
			return result;
		}

		public static ComplexF operator *(ComplexF left, ComplexF right)
		{
			ComplexF result;
			result.Real = left.Real * right.Real - left.Imaginary * right.Imaginary;
			result.Imaginary = left.Real * right.Imaginary + left.Imaginary * right.Real;
			return result;
		}

		public static ComplexF operator *(ComplexF left, float right)
		{
			ComplexF result;
			result.Real = left.Real * right;
			result.Imaginary = left.Imaginary * right;
			return result;
		}

		public static bool operator ==(ComplexF left, ComplexF right)
		{
			return left.Real == right.Real && left.Imaginary == right.Imaginary;
		}

		public static bool operator !=(ComplexF left, ComplexF right)
		{
			return !(left == right);
		}

		public override bool Equals(object obj)
		{
			return obj is ComplexF && this == (ComplexF)obj;
		}

		public override int GetHashCode()
		{
			return this.Real.GetHashCode() ^ (this.Imaginary.GetHashCode() * 31);
		}
	}
}
