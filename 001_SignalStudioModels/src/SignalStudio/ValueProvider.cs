namespace SignalStudio
{
    using System;
    using System.Reflection;

    /// <summary>
    /// An value provider to provide an object instance..
    /// </summary>
    /// <typeparam name="T">Type of the object.</typeparam>
    [Obfuscation(Exclude = true)]
    public class ObjectProvider<T> : IValueProvider<T>
    {
        /// <summary>
        ///  Gets a new instance of the object instance.
        /// </summary>
        public virtual T Value
        {
            get
            {
                // Stays default(T) when no matching constructor exists, so value types and
                // unmatched classes give their default.
                T result = default(T);
                var type = typeof(T);
                // Only a non-public parameterless instance constructor matches, so a class with
                // just a public parameterless constructor gives null.
                var constructor = type.GetConstructor(BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[0], null);
                if ((constructor != null) && type.IsClass)
                {
                    // Every read of Value builds a fresh instance; nothing is cached.
                    result = (T)constructor.Invoke(null);
                }

                return result;
            }
        }
    }

    /// <summary>
    /// An value provider to provide integer.
    /// </summary>
    public class IntegerProvider : IValueProvider<int>
    {
        /// <summary>
        /// Gets the default value for the provider.
        /// </summary>
        public virtual int Value
        {
            get
            {
                // Digit inherits this, so a bare Digit used as a type argument reads as 0.
                return default(int);
            }
        }
    }

    /// <summary>
    /// Value provider for bool type.
    /// </summary>
    public class BoolState : IValueProvider<bool>
    {
        /// <summary>
        /// Gets the value false.
        /// </summary>
        public virtual bool Value
        {
            get
            {
                // The base value equals StateOff, so BoolState itself reads as false.
                return false;
            }
        }

        /// <summary>
        /// The bool type true value.
        /// </summary>
        public class StateOn : BoolState
        {
            /// <summary>
            /// Gets the value true.
            /// </summary>
            public override bool Value
            {
                get
                {
                    // StateOn and StateOff are nested types so they can be passed as generic
                    // arguments wherever a bool literal is needed.
                    return true;
                }
            }
        }

        /// <summary>
        /// The bool type false value.
        /// </summary>
        public class StateOff : BoolState
        {
            /// <summary>
            /// Gets the value false.
            /// </summary>
            public override bool Value
            {
                get
                {
                    return false;
                }
            }
        }
    }

    /// <summary>
    /// String value provider.
    /// </summary>
    public class StringProvider : IValueProvider<string>
    {
        /// <summary>
        /// Gets the default string value.
        /// </summary>
        public virtual string Value
        {
            get
            {
                // An empty string is returned, never null.
                return string.Empty;
            }
        }
    }

    /// <summary>
    /// Helper class to support literals for integer generic type.
    /// </summary>
    public class Digit : IntegerProvider
    {
        /// <summary>
        /// Digit 1.
        /// </summary>
        public class D1 : Digit
        {
            /// <summary>
            /// Gets the value 1.
            /// </summary>
            public override int Value
            {
                get
                {
                    return 1;
                }
            }
        }

        /// <summary>
        /// Digit 2.
        /// </summary>
        public class D2 : Digit
        {
            /// <summary>
            /// Gets the value 2.
            /// </summary>
            public override int Value
            {
                get
                {
                    return 2;
                }
            }
        }

        /// <summary>
        /// Digit 3.
        /// </summary>
        public class D3 : Digit
        {
            /// <summary>
            /// Gets the value 3.
            /// </summary>
            public override int Value
            {
                get
                {
                    return 3;
                }
            }
        }

        /// <summary>
        /// Digit 4.
        /// </summary>
        public class D4 : Digit
        {
            /// <summary>
            /// Gets the value 4.
            /// </summary>
            public override int Value
            {
                get
                {
                    return 4;
                }
            }
        }

        /// <summary>
        /// Digit 5.
        /// </summary>
        public class D5 : Digit
        {
            /// <summary>
            /// Gets the value 5.
            /// </summary>
            public override int Value
            {
                get
                {
                    return 5;
                }
            }
        }

        /// <summary>
        /// Digit 6.
        /// </summary>
        public class D6 : Digit
        {
            /// <summary>
            /// Gets the value 6.
            /// </summary>
            public override int Value
            {
                get
                {
                    return 6;
                }
            }
        }

        /// <summary>
        /// Digit 7.
        /// </summary>
        public class D7 : Digit
        {
            /// <summary>
            /// Gets the value 7.
            /// </summary>
            public override int Value
            {
                get
                {
                    return 7;
                }
            }
        }

        /// <summary>
        /// Digit 8.
        /// </summary>
        public class D8 : Digit
        {
            /// <summary>
            /// Gets the value 8.
            /// </summary>
            public override int Value
            {
                get
                {
                    return 8;
                }
            }
        }

        /// <summary>
        /// Digit 9.
        /// </summary>
        public class D9 : Digit
        {
            /// <summary>
            /// Gets the value 9.
            /// </summary>
            public override int Value
            {
                get
                {
                    return 9;
                }
            }
        }

        /// <summary>
        /// Digit 10.
        /// </summary>
        public class D10 : Digit
        {
            /// <summary>
            /// Gets the value 10.
            /// </summary>
            public override int Value
            {
                get
                {
                    return 10;
                }
            }
        }

        /// <summary>
        /// Digit 11.
        /// </summary>
        public class D11 : Digit
        {
            /// <summary>
            /// Gets the value 11.
            /// </summary>
            public override int Value
            {
                get
                {
                    return 11;
                }
            }
        }

        /// <summary>
        /// Digit 12.
        /// </summary>
        public class D12 : Digit
        {
            /// <summary>
            /// Gets the value 12.
            /// </summary>
            public override int Value
            {
                get
                {
                    return 12;
                }
            }
        }

        /// <summary>
        /// Digit 13.
        /// </summary>
        public class D13 : Digit
        {
            /// <summary>
            /// Gets the value 13.
            /// </summary>
            public override int Value
            {
                get
                {
                    return 13;
                }
            }
        }

        /// <summary>
        /// Digit 14.
        /// </summary>
        public class D14 : Digit
        {
            /// <summary>
            /// Gets the value 14.
            /// </summary>
            public override int Value
            {
                get
                {
                    return 14;
                }
            }
        }

        /// <summary>
        /// Digit 15.
        /// </summary>
        public class D15 : Digit
        {
            /// <summary>
            /// Gets the value 15.
            /// </summary>
            public override int Value
            {
                get
                {
                    return 15;
                }
            }
        }

        /// <summary>
        /// Digit 16.
        /// </summary>
        public class D16 : Digit
        {
            /// <summary>
            /// Gets the value 16.
            /// </summary>
            public override int Value
            {
                get
                {
                    return 16;
                }
            }
        }

        /// <summary>
        /// Digit 0.
        /// </summary>
        public class D0 : Digit
        {
            /// <summary>
            /// Gets the value 0.
            /// </summary>
            public override int Value
            {
                get
                {
                    return 0;
                }
            }
        }

        /// <summary>
        ///  Negative notation
        /// </summary>
        public class Negative : Digit
        {
            /// <summary>
            /// Gets the value -1.
            /// </summary>
            public override int Value
            {
                get
                {
                    // Negative is only a sign marker in the multi-digit providers; read directly,
                    // or through the one-argument provider, it gives -1.
                    return -1;
                }
            }
        }
    }

    /// <summary>
    ///  Represents the integer provider for speicfied integer digit.
    /// </summary>
    /// <typeparam name="T1">Integer digit. The digit is 0-9 evaluating the integer value.</typeparam>
    public class IntegerProvider<T1> : IntegerProvider
        where T1 : Digit, new()
    {
        /// <summary>
        /// Gets the integer value for the digit.
        /// </summary>
        public override int Value
        {
            get
            {
                // A new digit instance is built on every read, which the new() constraint on T1
                // allows.
                T1 p1 = new T1();
                return p1.Value;
            }
        }
    }

    /// <summary>
    /// Represents the integer provider for speicfied integer digit.
    /// </summary>
    /// <typeparam name="T2">Integer digit. The digit is 0-digit.value.</typeparam>
    /// <typeparam name="T1">Integer digit. The digit is 0-9 evaluating the integer valu.e</typeparam>
    public class IntegerProvider<T2, T1> : IntegerProvider
        where T2 : Digit, new()
        where T1 : Digit, new()
    {
        /// <summary>
        /// Gets the integer value for the provider.
        /// </summary>
        public override int Value
        {
            get
            {
                // A sign is allowed only in the leading position, so a trailing Negative is
                // rejected before any digit is built.
                if (typeof(T1) == typeof(Digit.Negative))
                {
                    throw new NotSupportedException("T1 should not be Digit.Negative");
                }

                // A leading Negative negates the last digit, e.g. <Negative, D5> gives -5.
                if (typeof(T2) == typeof(Digit.Negative))
                {
                    var p1 = new T1();
                    return -p1.Value;
                }
                else
                {
                    var p2 = new T2();
                    var p1 = new T1();
                    // Digit values are not range-checked, so D10 to D16 carry into the next place,
                    // e.g. <D4, D2> gives 42 but <D1, D12> gives 22.
                    return (p2.Value * 10) + p1.Value;
                }
            }
        }
    }

    /// <summary>
    /// Represents the integer provider for speicfied integer digit.
    /// </summary>
    /// <typeparam name="T3">Integer digit. The digit is negative sign or 0-digit.value</typeparam>
    /// <typeparam name="T2">Integer digit. The digit is 0-digit.value.</typeparam>
    /// <typeparam name="T1">Integer digit. The digit is 0-9 evaluating the integer value.</typeparam>
    public class IntegerProvider<T3, T2, T1> : IntegerProvider
        where T3 : Digit, new()
        where T2 : Digit, new()
        where T1 : Digit, new()
    {
        /// <summary>
        /// Gets the integer value for the provider.
        /// </summary>
        public override int Value
        {
            get
            {
                // These checks must run before the two-argument provider is used, because that
                // provider would read a Negative in T2 as a sign and yield a sign in the middle of
                // the number.
                if (typeof(T1) == typeof(Digit.Negative))
                {
                    throw new NotSupportedException("T1 should not be Digit.Negative");
                }

                if (typeof(T2) == typeof(Digit.Negative))
                {
                    throw new NotSupportedException("T2 should not be Digit.Negative");
                }

                // A leading Negative negates the two lower digits, e.g. <Negative, D4, D2> gives
                // -42.
                if (typeof(T3) == typeof(Digit.Negative))
                {
                    return -new IntegerProvider<T2, T1>().Value;
                }
                else
                {
                    var p1 = new T1();
                    // Built by recursion on the higher two digits, e.g. <D1, D2, D3> gives (12 *
                    // 10) + 3 = 123.
                    return (new IntegerProvider<T3, T2>().Value * 10) + p1.Value;
                }
            }
        }
    }

    /// <summary>
    /// Represents the integer provider for speicfied integer digit.
    /// </summary>
    /// <typeparam name="T4">Integer digit. The digit is negative sign or 0-9 evaluating the integer value.</typeparam>
    /// <typeparam name="T3">Integer digit. The digit is 0-9 evaluating the integer value</typeparam>
    /// <typeparam name="T2">Integer digit. The digit is 0-9 evaluating the integer value.</typeparam>
    /// <typeparam name="T1">Integer digit. The digit is 0-9 evaluating the integer value.</typeparam>
    public class IntegerProvider<T4, T3, T2, T1> : IntegerProvider
        where T4 : Digit, new()
        where T3 : Digit, new()
        where T2 : Digit, new()
        where T1 : Digit, new()
    {
        /// <summary>
        /// Gets the integer value for the provider.
        /// </summary>
        public override int Value
        {
            get
            {
                // Only T4 may be Negative; with plain digits 0 to 9 the range is -999 to 9999.
                if (typeof(T1) == typeof(Digit.Negative))
                {
                    throw new NotSupportedException("T1 should not be Digit.Negative");
                }

                if (typeof(T2) == typeof(Digit.Negative))
                {
                    throw new NotSupportedException("T2 should not be Digit.Negative");
                }

                if (typeof(T3) == typeof(Digit.Negative))
                {
                    throw new NotSupportedException("T3 should not be Digit.Negative");
                }

                // A leading Negative negates the three lower digits, e.g. <Negative, D9, D9, D9>
                // gives -999.
                if (typeof(T4) == typeof(Digit.Negative))
                {
                    return -new IntegerProvider<T3, T2, T1>().Value;
                }
                else
                {
                    var p1 = new T1();
                    // Built by recursion on the higher three digits, e.g. <D1, D2, D3, D4> gives
                    // (123 * 10) + 4 = 1234.
                    return (new IntegerProvider<T4, T3, T2>().Value * 10) + p1.Value;
                }
            }
        }
    }
}
