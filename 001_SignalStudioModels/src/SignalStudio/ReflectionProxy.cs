/*
 * Provides invokers that call a reflected method or property through strongly typed delegates.
 * CreateDelegate with a null target binds an open-instance delegate whose first parameter is the
 * object to call on. Each Invoke override casts the target and the arguments to the generic types
 * and calls the delegate. Void variants return null, and value-returning variants box the result.
 * Method shapes without a generic class go through ReflectionMethodInvoker and MethodInfo.Invoke,
 * and PropertyInvoker binds a property's getter and setter the same way.
 */
using System;
using System.Reflection;

namespace SignalStudio
{
  /// <summary>
  /// Every overload returns null unless a subclass overrides it. Subclasses override only the
  /// overloads that match their parameter count, so a caller must use an overload the concrete
  /// invoker implements.
  /// </summary>
  public abstract class InvokerBase
  {
    public MethodInfo Method { get; private set; }

    protected InvokerBase(MethodInfo method)
    {
      this.Method = method;
    }

    public virtual object Invoke(object target, object[] args)
    {
      return null;
    }

    public virtual object Invoke(object target)
    {
      return null;
    }

    public virtual object Invoke(object target, object arg)
    {
      return null;
    }

    public virtual object Invoke(object target, object arg0, object arg1)
    {
      return null;
    }
  }

  internal class ReflectionMethodInvoker : InvokerBase
  {
    public ReflectionMethodInvoker(MethodInfo method) : base(method)
    {
      
    }

    /// <summary>
    /// Argument counting and boxing are left to MethodInfo.Invoke, which wraps exceptions thrown by
    /// the method in TargetInvocationException.
    /// </summary>
    public override object Invoke(object target, object[] args)
    {
      return this.Method.Invoke(target, args);
    }
  }

  #region MethodInvokers

  #region  void
  internal class MethodInvoker0<T> : InvokerBase
  {
    private Action<T> action;
    public MethodInvoker0(MethodInfo method) : base(method)
    {
      // A null target with an instance method yields an open delegate; for Foo.Reset() this is an
      // Action<Foo> that is called as action(foo).
      this.action = Delegate.CreateDelegate(typeof(Action<T>), null, method) as Action<T>;
    }

    public override object Invoke(object target, object[] args)
    {
      // A target that is not a T throws InvalidCastException at this cast.
      this.action(((T)target));
      return null;
    }

    public override object Invoke(object target)
    {
      this.action(((T)target));
      return null;
    }
  }

  internal class MethodInvokerEx0<T, TResult> : InvokerBase
  {
    private Func<T, TResult> func;
    public MethodInvokerEx0(MethodInfo method) : base(method)
    {
      this.func = Delegate.CreateDelegate(typeof(Func<T, TResult>), null, method) as Func<T, TResult>;
    }

    public override object Invoke(object target, object[] args)
    {
      // The TResult value is boxed to object, so a value-type result never comes back as null.
      return this.func(((T)target));
    }

    public override object Invoke(object target)
    {
      return this.func(((T)target));
    }
  }

  internal class MethodInvoker1<T, T0> : InvokerBase
  {
    private Action<T, T0> action;
    public MethodInvoker1(MethodInfo method) : base(method)
    {
      this.action = Delegate.CreateDelegate(typeof(Action<T, T0>), null, method) as Action<T, T0>;
    }

    public override object Invoke(object target, object[] args)
    {
      // args must hold at least one element. A wrong element type throws InvalidCastException, and
      // a null for a value-type T0 throws NullReferenceException when it is unboxed.
      this.action(((T)target), ((T0)args[0]));
      return null;
    }

    /// <summary>
    /// The single-argument overload avoids allocating an args array.
    /// </summary>
    public override object Invoke(object target, object arg)
    {
      this.action(((T)target), ((T0)arg));
      return null;
    }
  }

  internal class MethodInvokerEx1<T, T0, TResult> : InvokerBase
  {
    private Func<T, T0, TResult> func;
    public MethodInvokerEx1(MethodInfo method) : base(method)
    {
      this.func = Delegate.CreateDelegate(typeof(Func<T, T0, TResult>), null, method) as Func<T, T0, TResult>;
    }

    public override object Invoke(object target, object[] args)
    {
      return this.func(((T)target), ((T0)args[0]));
    }

    public override object Invoke(object target, object arg)
    {
      return this.func(((T)target), ((T0)arg));
    }
  }

  internal class MethodInvoker2<T, T0, T1> : InvokerBase
  {
    private Action<T, T0, T1> action;
    public MethodInvoker2(MethodInfo method) : base(method)
    {
      this.action = Delegate.CreateDelegate(typeof(Action<T, T0, T1>), null, method) as Action<T, T0, T1>;
    }

    public override object Invoke(object target, object[] args)
    {
      this.action(((T)target), ((T0)args[0]), ((T1)args[1]));
      return null;
    }

    public override object Invoke(object target, object arg0, object arg1)
    {
      this.action(((T)target), ((T0)arg0), ((T1)arg1));
      return null;
    }
  }

  internal class MethodInvokerEx2<T, T0, T1, TResult> : InvokerBase
  {
    private Func<T, T0, T1, TResult> func;
    public MethodInvokerEx2(MethodInfo method) : base(method)
    {
      this.func = Delegate.CreateDelegate(typeof(Func<T, T0, T1, TResult>), null, method) as Func<T, T0, T1, TResult>;
    }

    public override object Invoke(object target, object[] args)
    {
      return this.func(((T)target), ((T0)args[0]), ((T1)args[1]));
    }

    public override object Invoke(object target, object arg0, object arg1)
    {
      return this.func(((T)target), ((T0)arg0), ((T1)arg1));
    }
  }

  internal class MethodInvoker3<T, T0, T1, T2> : InvokerBase
  {
    private Action<T, T0, T1, T2> action;
    public MethodInvoker3(MethodInfo method) : base(method)
    {
      this.action = Delegate.CreateDelegate(typeof(Action<T, T0, T1, T2>), null, method) as Action<T, T0, T1, T2>;
    }

    /// <summary>
    /// From three parameters on, only the array overload is implemented.
    /// </summary>
    public override object Invoke(object target, object[] args)
    {
      this.action(((T)target), ((T0)args[0]), ((T1)args[1]), ((T2)args[2]));
      return null;
    }
  }

  internal class MethodInvokerEx3<T, T0, T1, T2, TResult> : InvokerBase
  {
    private Func<T, T0, T1, T2, TResult> func;
    public MethodInvokerEx3(MethodInfo method) : base(method)
    {
      this.func = Delegate.CreateDelegate(typeof(Func<T, T0, T1, T2, TResult>), null, method) as Func<T, T0, T1, T2, TResult>;
    }

    public override object Invoke(object target, object[] args)
    {
      return this.func(((T)target), ((T0)args[0]), ((T1)args[1]), ((T2)args[2]));
    }
  }

  internal class MethodInvoker4<T, T0, T1, T2, T3> : InvokerBase
  {
    private Action<T, T0, T1, T2, T3> action;
    public MethodInvoker4(MethodInfo method) : base(method)
    {
      this.action = Delegate.CreateDelegate(typeof(Action<T, T0, T1, T2, T3>), null, method) as Action<T, T0, T1, T2, T3>;
    }

    public override object Invoke(object target, object[] args)
    {
      this.action(((T)target), ((T0)args[0]), ((T1)args[1]), ((T2)args[2]), ((T3)args[3]));
      return null;
    }
  }

  internal class MethodInvokerEx4<T, T0, T1, T2, T3, TResult> : InvokerBase
  {
    private Func<T, T0, T1, T2, T3, TResult> func;
    public MethodInvokerEx4(MethodInfo method) : base(method)
    {
      this.func = Delegate.CreateDelegate(typeof(Func<T, T0, T1, T2, T3, TResult>), null, method) as Func<T, T0, T1, T2, T3, TResult>;
    }

    public override object Invoke(object target, object[] args)
    {
      return this.func(((T)target), ((T0)args[0]), ((T1)args[1]), ((T2)args[2]), ((T3)args[3]));
    }
  }

  internal class MethodInvoker5<T, T0, T1, T2, T3, T4> : InvokerBase
  {
    private Action<T, T0, T1, T2, T3, T4> action;
    public MethodInvoker5(MethodInfo method) : base(method)
    {
      this.action = Delegate.CreateDelegate(typeof(Action<T, T0, T1, T2, T3, T4>), null, method) as Action<T, T0, T1, T2, T3, T4>;
    }

    public override object Invoke(object target, object[] args)
    {
      this.action(((T)target), ((T0)args[0]), ((T1)args[1]), ((T2)args[2]), ((T3)args[3]), ((T4)args[4]));
      return null;
    }
  }

  internal class MethodInvokerEx5<T, T0, T1, T2, T3, T4, TResult> : InvokerBase
  {
    private Func<T, T0, T1, T2, T3, T4, TResult> func;
    public MethodInvokerEx5(MethodInfo method) : base(method)
    {
      this.func = Delegate.CreateDelegate(typeof(Func<T, T0, T1, T2, T3, T4, TResult>), null, method) as Func<T, T0, T1, T2, T3, T4, TResult>;
    }

    public override object Invoke(object target, object[] args)
    {
      // Five parameters is the largest count with a typed invoker; CreateInvoker sends longer
      // parameter lists to the reflection invoker.
      return this.func(((T)target), ((T0)args[0]), ((T1)args[1]), ((T2)args[2]), ((T3)args[3]), ((T4)args[4]));
    }
  }

  #endregion

  #endregion

  /// <summary>
  /// Untyped base class, so callers can get or set a value without knowing T or TProperty.
  /// </summary>
  public abstract class PropertyInvoker
  {
    public abstract void SetValue(object target, object value);
    public abstract object GetValue(object target);
  }

  internal class PropertyInvoker<T, TProperty> : PropertyInvoker
  {
    /// <summary>
    /// Custom delegate types with the same shapes as Func and Action over the target and the
    /// property value.
    /// </summary>
    internal delegate TProperty FuncDelegate(T target);
    internal delegate void ActionDelegate(T target, TProperty value);
    protected FuncDelegate getDelegate;
    protected ActionDelegate setDelegate;
    public PropertyInvoker(PropertyInfo propertyInfo)
    {
      // Passing true includes non-public accessors, so private getters and setters are bound as
      // well.
      var getMethodInfo = propertyInfo.GetGetMethod(true);
      if (getMethodInfo != null)
      {
        // The getter delegate stays null for a write-only property, and GetValue then throws
        // NullReferenceException.
        this.getDelegate = Delegate.CreateDelegate(typeof(FuncDelegate), null, getMethodInfo) as FuncDelegate;
      }
      var setMethodInfo = propertyInfo.GetSetMethod(true);
      if (setMethodInfo != null)
      {
        // The setter delegate stays null for a read-only property, so SetValue on it throws.
        this.setDelegate = Delegate.CreateDelegate(typeof(ActionDelegate), null, setMethodInfo) as ActionDelegate;
      }
    }

    public override void SetValue(object target, object value)
    {
      // Unboxing must match exactly; a boxed int passed for a long property throws
      // InvalidCastException.
      this.setDelegate((T)target, (TProperty)value);
    }

    public override object GetValue(object target)
    {
      return this.getDelegate((T)target);
    }
  }
}
