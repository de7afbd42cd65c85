/*
 * Wraps a MethodInfo so it can be called repeatedly with object or text arguments. The first call
 * builds an InvokerBase through CreateInvoker and caches it for later calls. CreateInvoker closes
 * a delegate-backed generic invoker over the declaring type, the parameter types and the return
 * type for methods with up to five parameters, and uses plain reflection otherwise. TextInvoke
 * also builds one ValueConverter per parameter and turns each string into a typed argument. It
 * reports parse failures through an unsuccessful InvokerResult rather than throwing.
 */
using System;
using System.Reflection;

namespace SignalStudio
{
  public class MethodItem
  {
    public MethodInfo Method { get; private set; }
    public InvokerBase Invoker { get; internal set; }
    public ValueConverter[] Converters { get; private set; }
    internal MethodItem Next { get; set; }

    internal MethodItem(MethodInfo method)
    {
      this.Method = method;
    }

    /// <summary>
    /// Before an invoker exists, this goes through the array overload, which creates it; later
    /// calls use the invoker's no-argument overload directly.
    /// </summary>
    public object Invoke(object target)
    {
      if (this.Invoker == null)
      {
        return this.Invoke(target, TypeItem.emptyObjects);
      }
      return this.Invoker.Invoke(target);
    }

    public object Invoke(object target, object arg)
    {
      if (this.Invoker == null)
      {
        return this.Invoke(target, new object[] { arg });
      }
      return this.Invoker.Invoke(target, arg);
    }

    public object Invoke(object target, object arg0, object arg1)
    {
      if (this.Invoker == null)
      {
        return this.Invoke(target, new object[] { arg0, arg1 });
      }
      return this.Invoker.Invoke(target, arg0, arg1);
    }

    public object Invoke(object target, object[] args)
    {
      if (this.Invoker == null)
      {
        // The argument count is checked only while the invoker is being created, and a null args
        // skips the check.
        if (args != null && args.Length != this.Method.GetParameters().Length)
        {
          throw new System.ArgumentOutOfRangeException("args");
        }
        // Built once here and reused by every later call.
        this.Invoker = CreateInvoker(this.Method);
      }

      return this.Invoker.Invoke(target, args);
    }

    public InvokerResult TextInvoke(object target, string[] textArgs)
    {
      if (this.Invoker == null)
      {
        if (textArgs != null && textArgs.Length != this.Method.GetParameters().Length)
        {
          throw new System.ArgumentOutOfRangeException("textArgs");
        }
        this.Invoker = CreateInvoker(this.Method);
      }

      // Converters depend only on the parameter types, so they are built once, whatever text was
      // passed.
      if (this.Converters == null)
      {
        var parameters = this.Method.GetParameters();
        var ts = new ValueConverter[parameters.Length];
        for (int i = 0; i < ts.Length; i++)
        {
          ts[i] = CreateConverter(parameters[i]);
        }
        this.Converters = ts;
      }

      // Null text is treated as no arguments, so it can succeed only for a parameterless method.
      if(textArgs == null)
      {
        textArgs = new string[0];
      }
      var result = new InvokerResult();

      // Mismatched counts reach this point only when textArgs was null or the invoker already
      // existed, because a first call with a mismatch throws above. Here the mismatch yields an
      // unsuccessful result instead.
      if(Converters.Length != textArgs.Length)
      {
        return result;
      }
      var args = new object[textArgs.Length];

      for(int i = 0; i < args.Length; i++)
      {
        args[i] = Converters[i].ConvertBack(textArgs[i]);
        // A null from a converter marks text that did not parse. It aborts only for value-type
        // parameters: "abc" for an int parameter stops here, while reference-type parameters
        // receive the null.
        if (args[i] == null && this.Method.GetParameters()[i].ParameterType.IsValueType)
        {
          return result;
        }
      }

      var value = this.Invoker.Invoke(target, args);
      // A null from a method declared with a value-type return type is reported as a failure.
      if(this.Method.ReturnType.IsValueType)
      {
        if (value == null)
        {
          return result;
        }
      }
      result.Sucess = true;
      result.ReturnValue =value;
      if(value != null)
      {
        result.ReturnText = value.ToString();
      }
      return result;
    }

    #region ValueConverter

    class TextConverter : ValueConverter
    {
      public override string ConvertTo(object value)
      {
        if (value != null)
        {
          return value.ToString();
        }
        return "";
      }

      public override object ConvertBack(string text)
      {
        return text;
      }
    }

    class BoolConverter : ValueConverter
    {
      public override string ConvertTo(object value)
      {
        var b = (bool)value;
        if (b)
        {
          return "true";
        }
        else
        {
          return "false";
        }
      }

      public override object ConvertBack(string text)
      {
        // Case-insensitive match against "true". Any other text, including null or "1", gives
        // false rather than null, so a bool parameter never aborts the call.
        return string.Compare(text, "true", true) == 0;
      }
    }

    class EnumConverter : ValueConverter
    {
      public Type EnumType { get; private set; }

      public EnumConverter(Type enumType)
      {
        this.EnumType = enumType;
      }

      public override string ConvertTo(object value)
      {
        return value.ToString();
      }

      public override object ConvertBack(string text)
      {
        object result = null;
        try
        {
          // Enum.Parse accepts names or numeric text such as "2". Unknown or null text raises an
          // ArgumentException, which is caught, so the method returns null.
          result = Enum.Parse(this.EnumType, text);
        }
        catch (ArgumentException)
        {

        }
        return result;
      }
    }

    class Int32Converter : TextConverter
    {
      public override object ConvertBack(string text)
      {
        int result;
        if (int.TryParse(text, out result))
        {
          return result;
        }
        return null;
      }
    }

    class Int64Converter : TextConverter
    {
      public override object ConvertBack(string text)
      {
        long result;
        if (long.TryParse(text, out result))
        {
          return result;
        }
        return null;
      }
    }

    class DoubleConverter : TextConverter
    {
      public override object ConvertBack(string text)
      {
        // Parsing uses the current culture, so the decimal separator follows the thread's
        // settings.
        double result;
        if (double.TryParse(text, out result))
        {
          return result;
        }
        return null;
      }
    }
    #endregion

    /// <summary>
    /// Parameter types not matched below, such as float or a class, get the text converter and
    /// receive the raw string.
    /// </summary>
    static ValueConverter CreateConverter(ParameterInfo info)
    {
      if (info.ParameterType == typeof(string))
      {
        return new TextConverter();
      }
      else if (info.ParameterType == typeof(bool))
      {
        return new BoolConverter();
      }
      else if (info.ParameterType.IsEnum)
      {
        return new EnumConverter(info.ParameterType);
      }
      else if (info.ParameterType == typeof(int))
      {
        return new Int32Converter();
      }
      else if (info.ParameterType == typeof(long))
      {
        return new Int64Converter();
      }
      else if (info.ParameterType == typeof(double))
      {
        return new DoubleConverter();
      }
      else
      {
        return new TextConverter();
      }
    }

    #region MethodItem

    /// <summary>
    /// Constructor signature shared by every generic invoker: a single MethodInfo.
    /// </summary>
    static Type[] miTypeArray = new Type[] { typeof(MethodInfo) };
    /// <summary>
    /// Picks the generic invoker by parameter count and by whether the method returns a value. The
    /// type arguments are the declaring type, then the parameter types, then the return type if
    /// there is one. For example, string Foo.Bar(int) becomes MethodInvokerEx1&lt;Foo, int,
    /// string&gt;, and void Foo.Reset() becomes MethodInvoker0&lt;Foo&gt;.
    /// </summary>
    public static InvokerBase CreateInvoker(MethodInfo method)
    {
      if (method == null)
      {
        throw new ArgumentNullException("method");
      }
      Type genericType = null;
      var parameters = method.GetParameters();
      int parameterCount = parameters.Length;
      Type classType = null;
      if (method.ReturnType == typeof(void))
      {
        // void
        if (parameterCount == 0)
        {
          genericType = typeof(MethodInvoker0<>);
        }
        else if (parameterCount == 1)
        {
          genericType = typeof(MethodInvoker1<,>);
        }
        else if (parameterCount == 2)
        {
          genericType = typeof(MethodInvoker2<,,>);
        }
        else if (parameterCount == 3)
        {
          genericType = typeof(MethodInvoker3<,,,>);
        }
        else if (parameterCount == 4)
        {
          genericType = typeof(MethodInvoker4<,,,,>);
        }
        else if (parameterCount == 5)
        {
          genericType = typeof(MethodInvoker5<,,,,,>);
        }
        // Six or more parameters leave genericType null, so the method falls through to the
        // reflection invoker.
        if (genericType != null)
        {
          var typeArguments = new Type[parameterCount + 1];
          typeArguments[0] = method.DeclaringType;
          for (int i = 0; i < parameterCount; i++)
          {
            typeArguments[i + 1] = parameters[i].ParameterType;
          }
          classType = genericType.MakeGenericType(typeArguments);
        }
      }
      else
      {
        // 有返回值的方法
        if (parameterCount == 0)
        {
          genericType = typeof(MethodInvokerEx0<,>);
        }
        else if (parameterCount == 1)
        {
          genericType = typeof(MethodInvokerEx1<,,>);
        }
        else if (parameterCount == 2)
        {
          genericType = typeof(MethodInvokerEx2<,,,>);
        }
        else if (parameterCount == 3)
        {
          genericType = typeof(MethodInvokerEx3<,,,,>);
        }
        else if (parameterCount == 4)
        {
          genericType = typeof(MethodInvokerEx4<,,,,,>);
        }
        else if (parameterCount == 5)
        {
          genericType = typeof(MethodInvokerEx5<,,,,,,>);
        }
        if (genericType != null)
        {
          var typeArguments = new Type[parameterCount + 2];
          typeArguments[0] = method.DeclaringType;
          for (int i = 0; i < parameterCount; i++)
          {
            typeArguments[i + 1] = parameters[i].ParameterType;
          }
          typeArguments[typeArguments.Length - 1] = method.ReturnType;
          classType = genericType.MakeGenericType(typeArguments);
        }
      }

      InvokerBase result;
      if(classType != null)
      {
        // The closed generic type is constructed through reflection once; its delegate then makes
        // the per-call invocations.
        var constructor = classType.GetConstructor(miTypeArray);
        result = constructor.Invoke(new object[] { method }) as InvokerBase;
      }
      else
      {
        result = new ReflectionMethodInvoker(method);
      }

      return result;
    }

    #endregion
  }
}
