using System;
using System.Reflection;

namespace SignalStudio
{
  /// <summary>
  /// Reflection data of one property of a type: the property, whether it is an indexer or a leaf value,
  /// and fast get/set access.
  /// </summary>
  public class PropertyItem
  {
    public PropertyInfo Property { get; private set; }

    /// <summary>
    /// Gets a value indicating whether the property takes index parameters.
    /// </summary>
    public bool IsIndexer { get; private set; }

    /// <summary>
    /// Gets a value indicating whether the property holds a plain value (a value type or a string)
    /// rather than an object with properties of its own.
    /// </summary>
    public bool IsLeaf { get; private set; }

    private PropertyInvoker invoker;

    internal PropertyItem(PropertyInfo property)
    {
      this.Property = property;
      this.IsIndexer = property.GetIndexParameters().Length > 0;
      var type = property.PropertyType;
      // Enums and nullable types count as leaves too, being value types.
      this.IsLeaf = type.IsValueType || type == typeof(string);
    }

    public object GetValue(object target)
    {
      // The invoker is built on the first get or set and reused afterwards.
      if (this.invoker == null)
      {
        this.invoker = CreateInvoker(this.Property);
      }
      return this.invoker.GetValue(target);
    }

    public void SetValue(object target, object value)
    {
      if (this.invoker == null)
      {
        this.invoker = CreateInvoker(this.Property);
      }
      this.invoker.SetValue(target, value);
    }

    /// <summary>
    /// Gets the attribute of the given type on the property (inherited ones included), or null.
    /// </summary>
    public T CustomAttribute<T>() where T : Attribute
    {
      var attributes = this.Property.GetCustomAttributes(typeof(T), true);
      if (attributes.Length == 0)
      {
        return null;
      }
      // With several matching attributes, only the first one returned is used.
      return attributes[0] as T;
    }

    #region PropertyItem

    /// <summary>
    /// Shared signature for finding the constructor that takes one PropertyInfo.
    /// </summary>
    static Type[] piTypeArray = new Type[] { typeof(PropertyInfo) };
    public static PropertyInvoker CreateInvoker(PropertyInfo property)
    {
      if (property == null)
      {
        throw new ArgumentNullException("property");
      }
      // Closes PropertyInvoker<,> over the declaring type and the property type, so access runs
      // through a type built for this exact pair.
      var classType = typeof(PropertyInvoker<,>).MakeGenericType(property.DeclaringType, property.PropertyType);
      var constructor = classType.GetConstructor(piTypeArray);
      return constructor.Invoke(new object[] { property }) as PropertyInvoker;
    }

    #endregion
  }
}
