/*
 * Creates an instance of a type with a parameterless constructor behind an untyped base, whose own
 * version returns null.
 */
namespace SignalStudio
{
  internal abstract class ConstructorInvoker
  {
    public virtual object CreateInstance()
    {
      return null;
    }
  }

  internal class ConstructorInvoker<T> : ConstructorInvoker where T : new()
  {
    public override object CreateInstance()
    {
      return new T();
    }
  }
}
