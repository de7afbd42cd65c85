/*
 * Parses the expression once, in the constructor, by recursive descent into a tree of delegates;
 * Evaluate then only calls that tree for each x and y. The parse methods go from lowest to highest
 * precedence (sum, product, unary sign, power, primary), each calling the next, and they share one
 * read position in the text. A syntax error, unknown name, wrong argument count or leftover text
 * throws a FormatException with a 1-based position. Evaluation follows double arithmetic, so x/0
 * gives infinity and log of a negative number gives NaN.
 */
namespace SignalStudio.PATest.Details.EnvelopeTracking
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.Globalization;

    #endregion

    /// <summary>
    /// Evaluates the shaping expression of the shaping generation dialog, a function of x (the normalized RF
    /// amplitude) and y: numbers, + - * / ^, parentheses, the constants e and pi and the functions pow, exp, log,
    /// log10, sqrt, abs, sin, cos, tan, min and max.
    /// </summary>
    public class Evaluator
    {
        #region Constants and Fields

        private readonly string text;

        private readonly Func<double, double, double> function;

        /// <summary>
        /// Index of the next unread character; only the parse methods move it, and only forward.
        /// </summary>
        private int position;

        #endregion

        #region Constructors and Destructors

        public Evaluator(string expression)
        {
            // A null expression is read as empty, which fails with "unexpected end".
            this.text = expression ?? string.Empty;
            this.function = this.ParseSum();
            this.SkipSpaces();
            // Anything left after a full sum is an error, such as the ")" in "1)" or the "x" in
            // "2x". There is no implied multiplication.
            if (this.position < this.text.Length)
            {
                throw this.Error("unexpected '" + this.text[this.position] + "'");
            }
        }

        #endregion

        #region Public Methods

        public double Evaluate(double x, double y)
        {
            return this.function(x, y);
        }

        #endregion

        #region Methods

        private Func<double, double, double> ParseSum()
        {
            var left = this.ParseProduct();
            while (true)
            {
                if (this.Accept('+'))
                {
                    // Copying left into a before reassigning left is required. A lambda capturing
                    // left itself would call the new delegate and recurse without end. Building in
                    // a loop keeps the operators left-associative: 8-3-2 is (8-3)-2 = 3.
                    var a = left;
                    var b = this.ParseProduct();
                    left = (x, y) => a(x, y) + b(x, y);
                }
                else if (this.Accept('-'))
                {
                    var a = left;
                    var b = this.ParseProduct();
                    left = (x, y) => a(x, y) - b(x, y);
                }
                else
                {
                    return left;
                }
            }
        }

        private Func<double, double, double> ParseProduct()
        {
            var left = this.ParseUnary();
            while (true)
            {
                if (this.Accept('*'))
                {
                    var a = left;
                    var b = this.ParseUnary();
                    left = (x, y) => a(x, y) * b(x, y);
                }
                else if (this.Accept('/'))
                {
                    var a = left;
                    var b = this.ParseUnary();
                    left = (x, y) => a(x, y) / b(x, y);
                }
                else
                {
                    return left;
                }
            }
        }

        private Func<double, double, double> ParseUnary()
        {
            // Unary minus binds looser than ^, so -2^2 parses as -(2^2) = -4. The sign may repeat,
            // as in --x.
            if (this.Accept('-'))
            {
                var a = this.ParseUnary();
                return (x, y) => -a(x, y);
            }

            if (this.Accept('+'))
            {
                return this.ParseUnary();
            }

            return this.ParsePower();
        }

        private Func<double, double, double> ParsePower()
        {
            var a = this.ParsePrimary();
            if (this.Accept('^'))
            {
                // The exponent is parsed by ParseUnary, which comes back here. That makes ^
                // right-associative and lets the exponent carry a sign: 2^3^2 = 2^9 = 512 and 2^-1
                // = 0.5.
                var b = this.ParseUnary();
                return (x, y) => Math.Pow(a(x, y), b(x, y));
            }

            return a;
        }

        private Func<double, double, double> ParsePrimary()
        {
            // This skip is needed because the digit and letter tests below look at the raw
            // character instead of going through Accept.
            this.SkipSpaces();
            if (this.Accept('('))
            {
                var inner = this.ParseSum();
                this.Expect(')');
                return inner;
            }

            if (this.position < this.text.Length &&
                (char.IsDigit(this.text[this.position]) || this.text[this.position] == '.'))
            {
                double value = this.ParseNumber();
                return (x, y) => value;
            }

            if (this.position < this.text.Length && char.IsLetter(this.text[this.position]))
            {
                string name = this.ParseName();
                // A name followed by "(" is always a function call, so "x(2)" fails as an unknown
                // function rather than being read as x.
                if (this.Accept('('))
                {
                    var arguments = new List<Func<double, double, double>> { this.ParseSum() };
                    while (this.Accept(','))
                    {
                        arguments.Add(this.ParseSum());
                    }

                    this.Expect(')');
                    return this.Function(name, arguments);
                }

                // Names match case-insensitively, so X and PI work too.
                switch (name.ToLowerInvariant())
                {
                    case "x":
                        return (x, y) => x;
                    case "y":
                        return (x, y) => y;
                    case "e":
                        return (x, y) => Math.E;
                    case "pi":
                        return (x, y) => Math.PI;
                }

                throw this.Error("unknown name '" + name + "'");
            }

            throw this.Error(this.position < this.text.Length ? "unexpected '" + this.text[this.position] + "'" : "unexpected end");
        }

        private Func<double, double, double> Function(string name, List<Func<double, double, double>> arguments)
        {
            // The list always holds at least one argument, because the call syntax parses one
            // before any comma. "sin()" already fails in ParsePrimary at ")".
            var a = arguments[0];
            if (arguments.Count == 1)
            {
                switch (name.ToLowerInvariant())
                {
                    case "exp":
                        return (x, y) => Math.Exp(a(x, y));
                    case "log":
                        return (x, y) => Math.Log(a(x, y));
                    case "log10":
                        return (x, y) => Math.Log10(a(x, y));
                    case "sqrt":
                        return (x, y) => Math.Sqrt(a(x, y));
                    case "abs":
                        return (x, y) => Math.Abs(a(x, y));
                    case "sin":
                        return (x, y) => Math.Sin(a(x, y));
                    case "cos":
                        return (x, y) => Math.Cos(a(x, y));
                    case "tan":
                        return (x, y) => Math.Tan(a(x, y));
                }
            }
            else if (arguments.Count == 2)
            {
                var b = arguments[1];
                switch (name.ToLowerInvariant())
                {
                    case "pow":
                        return (x, y) => Math.Pow(a(x, y), b(x, y));
                    case "min":
                        return (x, y) => Math.Min(a(x, y), b(x, y));
                    case "max":
                        return (x, y) => Math.Max(a(x, y), b(x, y));
                }
            }

            // A known name with the wrong number of arguments, such as "pow(x)", also ends here.
            throw this.Error("unknown function '" + name + "' of " + arguments.Count + " argument(s)");
        }

        private double ParseNumber()
        {
            int start = this.position;
            while (this.position < this.text.Length &&
                   (char.IsDigit(this.text[this.position]) || this.text[this.position] == '.'))
            {
                this.position++;
            }

            // An exponent is taken only when digits follow e, optionally after a sign, so "1e-3"
            // reads as 0.001. In "2e" the position goes back to the "e", which is then rejected as
            // leftover text.
            if (this.position < this.text.Length && (this.text[this.position] == 'e' || this.text[this.position] == 'E'))
            {
                int mark = this.position;
                this.position++;
                if (this.position < this.text.Length && (this.text[this.position] == '+' || this.text[this.position] == '-'))
                {
                    this.position++;
                }

                if (this.position < this.text.Length && char.IsDigit(this.text[this.position]))
                {
                    while (this.position < this.text.Length && char.IsDigit(this.text[this.position]))
                    {
                        this.position++;
                    }
                }
                else
                {
                    this.position = mark;
                }
            }

            double value;
            // Digits and dots are collected without checking their order, so "1.2.3" or a lone "."
            // fails only here. Invariant culture makes "." the decimal point whatever the system
            // locale.
            if (!double.TryParse(this.text.Substring(start, this.position - start), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                throw this.Error("invalid number");
            }

            return value;
        }

        private string ParseName()
        {
            int start = this.position;
            // The caller has checked that the first character is a letter, so a name cannot start
            // with a digit or underscore.
            while (this.position < this.text.Length &&
                   (char.IsLetterOrDigit(this.text[this.position]) || this.text[this.position] == '_'))
            {
                this.position++;
            }

            return this.text.Substring(start, this.position - start);
        }

        private bool Accept(char c)
        {
            this.SkipSpaces();
            if (this.position < this.text.Length && this.text[this.position] == c)
            {
                this.position++;
                return true;
            }

            return false;
        }

        private void Expect(char c)
        {
            if (!this.Accept(c))
            {
                throw this.Error("'" + c + "' expected");
            }
        }

        private void SkipSpaces()
        {
            while (this.position < this.text.Length && char.IsWhiteSpace(this.text[this.position]))
            {
                this.position++;
            }
        }

        private FormatException Error(string message)
        {
            // The message reports position + 1, so the first character is 1. The exception is
            // returned, not thrown, so callers write "throw this.Error(...)".
            return new FormatException(string.Format("Invalid expression \"{0}\" at {1}: {2}.", this.text, this.position + 1, message));
        }

        #endregion
    }
}
