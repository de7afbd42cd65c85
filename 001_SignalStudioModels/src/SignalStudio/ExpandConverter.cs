/*
 * Lets a property grid expand a ModelBase into properties built from its SortedSettings; any other
 * value keeps the standard expandable-object behaviour.
 */
using System;
using System.ComponentModel;

namespace SignalStudio
{
  public class ExpandConverter : ExpandableObjectConverter
  {
    public override PropertyDescriptorCollection GetProperties(ITypeDescriptorContext context, object value, Attribute[] attributes)
    {
      ModelBase model = value as ModelBase;
      if (model != null)
      {
        var dict = model.SortedSettings();
        var descriptor = new CustomTypeDescriptor(dict);
        return ((ICustomTypeDescriptor)descriptor).GetProperties();
      }
      else
      {
        return base.GetProperties(context, value, attributes);
      }
    }
  }
}
