using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.ComponentModel;
using System.Reflection;
using System.Drawing.Design;
using System.ComponentModel.Design;
using Newtonsoft.Json;

namespace SignalStudio
{
    /// <summary>
    /// Custom type descriptor.
    /// </summary>
    public sealed class CustomTypeDescriptor : ICustomTypeDescriptor
    {
        /// <summary>
        /// Gets or sets the target.
        /// </summary>
        public IEnumerable<Setting> Target { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to display the official name automatically.
        /// </summary>
        public bool AutoDisplayName { get; set; }

        /// <summary>
        /// The default prop desc.
        /// </summary>
        PropertyDescriptor defaultPropertyDesc;

        /// <summary>
        /// Initializes a new instance of the <see cref="SignalStudio.CustomTypeDescriptor"/> class.
        /// </summary>
        /// <param name="target">The setting source.</param>
        public CustomTypeDescriptor(IEnumerable<Setting> target)
        {
            // A null source is treated as an empty set, so every member can enumerate Target
            // without checking for null.
            if (target == null)
            {
                target = Enumerable.Empty<Setting>();
            }

            Target = target;
            AutoDisplayName = true;
            defaultPropertyDesc = null;
        }

        /// <summary>
        /// A row built here is owned by its setting's model. Any other descriptor is attributed to
        /// the settings sequence itself.
        /// </summary>
        object ICustomTypeDescriptor.GetPropertyOwner(PropertyDescriptor pd)
        {
            var spd = pd as SettingPropertyDescriptor;

            if (spd != null)
            {
                return spd.Setting.Owner;
            }

            return Target;
        }

        object ICustomTypeDescriptor.GetEditor(Type editorBaseType)
        {
            return TypeDescriptor.GetEditor(Target, editorBaseType, true);
        }

        PropertyDescriptor ICustomTypeDescriptor.GetDefaultProperty()
        {
            // This is cached by GetProperties. Before the first GetProperties call, the lookup
            // goes to the sequence object.
            if (defaultPropertyDesc != null)
            {
                return defaultPropertyDesc;
            }

            return TypeDescriptor.GetDefaultProperty(Target, true);
        }

        AttributeCollection ICustomTypeDescriptor.GetAttributes()
        {
            return TypeDescriptor.GetAttributes(Target, true);
        }

        string ICustomTypeDescriptor.GetClassName()
        {
            return Target.GetType().Name;
        }

        string ICustomTypeDescriptor.GetComponentName()
        {
            return Target.GetType().Name;
        }

        /// <summary>
        /// The converter of the first setting's owner stands for the whole set. An empty set gives
        /// null.
        /// </summary>
        TypeConverter ICustomTypeDescriptor.GetConverter()
        {
            var first = Target.FirstOrDefault();

            if (first == null)
            {
                return null;
            }

            return TypeDescriptor.GetConverter(first.Owner, true);
        }

        EventDescriptor ICustomTypeDescriptor.GetDefaultEvent()
        {
            return TypeDescriptor.GetDefaultEvent(Target, true);
        }

        EventDescriptorCollection ICustomTypeDescriptor.GetEvents(Attribute[] attributes)
        {
            return TypeDescriptor.GetEvents(Target, attributes, true);
        }

        EventDescriptorCollection ICustomTypeDescriptor.GetEvents()
        {
            return TypeDescriptor.GetEvents(Target, true);
        }

        PropertyDescriptorCollection ICustomTypeDescriptor.GetProperties()
        {
            return ((ICustomTypeDescriptor)this).GetProperties(null);
        }

        public override string ToString()
        {
            var first = Target.FirstOrDefault();

            if (first != null && first.Owner != null)
            {
                return first.Owner.ToString();
            }

            return Target.ToString();
        }

        PropertyDescriptorCollection ICustomTypeDescriptor.GetProperties(Attribute[] attributes)
        {
            // Descriptors are rebuilt on every call, so changes to a setting's visibility, name or
            // editor show on the next refresh.
            var list = CreateList();
            var ret = new PropertyDescriptorCollection(list.ToArray());

            // The default row comes from a DefaultPropertyAttribute on the first row's owner type.
            // A name that matches no listed row indexes to null, and the first row is used
            // instead. When the type has no such attribute, a row picked by an earlier call is
            // kept.
            if (list.Count > 0)
            {
                var type = list[0].ComponentType;

                if (type != null)
                {
                    var attrs = type.GetCustomAttributes(typeof(DefaultPropertyAttribute), true) as DefaultPropertyAttribute[];

                    if (attrs.Length > 0)
                    {
                        defaultPropertyDesc = ret[attrs[0].Name];
                    }
                }

                if (defaultPropertyDesc == null)
                {
                    defaultPropertyDesc = ret[0];
                }
            }

            return ret;
        }

        /// <summary>
        /// Only settings with InternalVisible set are listed, in Target order. Each gets a display
        /// name that is unique within this list.
        /// </summary>
        private List<PropertyDescriptor> CreateList()
        {
            var list = new List<PropertyDescriptor>();
            var nameDict = new Dictionary<string, string>();
            string displayName = string.Empty;
            SettingPropertyDescriptor nameDesc;

            foreach (var setting in Target)
            {
                if (!setting.InternalVisible)
                {
                    continue;
                }

                displayName = setting.Name;

                if (!string.IsNullOrEmpty(setting.InternalDisplayName))
                {
                    displayName = setting.InternalDisplayName;
                }
                else
                {
                    displayName = AutoCreateDisplayName(setting.Name);
                }

                // AppendSpaces may overwrite this name with a version that has trailing spaces.
                nameDesc = new SettingPropertyDescriptor(setting);
                nameDesc.UserDisplayName = displayName;

                AppendSpaces(nameDict, displayName, nameDesc);
                UpdateEditor(nameDesc);

                list.Add(nameDesc);
            }

            return list;
        }

        /// <summary>
        /// A read-only reference-type row gets the shared empty editor, so the grid offers no edit
        /// button. A string row is only switched when it already resolves to some editor.
        /// Expandable converters are wrapped for the same rows.
        /// </summary>
        static void UpdateEditor(SettingPropertyDescriptor nameDesc)
        {
            if (nameDesc.PropertyType.IsClass && nameDesc.IsReadOnly)
            {
                if (nameDesc.PropertyType == typeof(string))
                {
                    if (nameDesc.GetEditor(emptyEditor.GetType()) != null)
                    {
                        nameDesc.UserEditor = emptyEditor;
                    }
                }
                else
                {
                    nameDesc.UserEditor = emptyEditor;
                }

                nameDesc.UserConverter = GetReadOnlyConverter(nameDesc.Converter);
            }
        }

        /// <summary>
        /// A space is inserted before an uppercase letter at index 2 or later, unless the previous
        /// character is uppercase. For example, "CenterFrequency" gives "Center Frequency", while
        /// "IQRate" and "ACLRMode" stay unchanged because each capital follows a capital. An empty
        /// name gives an empty string.
        /// </summary>
        static string AutoCreateDisplayName(string propertyName)
        {
            var builder = new StringBuilder();

            for (int i = 0; i < propertyName.Length; i++)
            {
                if (i > 1 && char.IsUpper(propertyName[i]) &&
                    !char.IsUpper(builder[builder.Length - 1]))
                {
                    builder.Append(' ');
                }

                builder.Append(propertyName[i]);
            }

            var ret = builder.ToString();

            return ret;
        }

        /// <summary>
        /// nameDict maps each name already used to the next candidate, which has one more trailing
        /// space. Three rows called "Gain" therefore become "Gain", "Gain " and "Gain  ". The grid
        /// shows them alike but keeps them distinct. The Add call never collides, because the loop
        /// stops on a name that is not yet a key.
        /// </summary>
        static void AppendSpaces(Dictionary<string, string> nameDict, string displayName, SettingPropertyDescriptor nameDesc)
        {
            string tmpName = displayName;

            while (nameDict.ContainsKey(tmpName))
            {
                tmpName = nameDict[tmpName];
            }

            nameDesc.UserDisplayName = tmpName;
            nameDict.Add(tmpName, tmpName + " ");
        }

        /// <summary>
        /// Gets a read-only variant of the converter.
        /// </summary>
        /// <returns>The read-only converter.</returns>
        /// <param name="converter">The original converter.</param>
        public static TypeConverter GetReadOnlyConverter(TypeConverter converter)
        {
            // Only an ExpandableObjectConverter that is not already wrapped gets wrapped. Anything
            // else, including null, is returned unchanged.
            TypeConverter ret = converter;
            var expandable = converter as ExpandableObjectConverter;
            var readOnly = converter as ReadOnlyExpandableObjectConverter;

            if (expandable != null && readOnly == null)
            {
                ret = new ReadOnlyExpandableObjectConverter(expandable);
            }

            return ret;
        }

        /// <summary>
        /// Every member forwards to the wrapped converter except CanConvertFrom, which always
        /// reports true. Two wrappers are equal when their wrapped converters are equal, and the
        /// hash follows the same rule.
        /// </summary>
        class ReadOnlyExpandableObjectConverter : ExpandableObjectConverter
        {
            private ExpandableObjectConverter originalConverter;

            public ReadOnlyExpandableObjectConverter(ExpandableObjectConverter originalConverter)
            {
                // Every member dereferences the wrapped converter, so a null one is refused at
                // construction.
                if (originalConverter == null)
                {
                    throw new ArgumentNullException("originalConverter");
                }

                this.originalConverter = originalConverter;
            }

            public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
            {
                return true;
            }

            public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
            {
                return originalConverter.CanConvertTo(context, destinationType);
            }

            public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
            {
                return originalConverter.ConvertFrom(context, culture, value);
            }

            public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
            {
                return originalConverter.ConvertTo(context, culture, value, destinationType);
            }

            public override object CreateInstance(ITypeDescriptorContext context, System.Collections.IDictionary propertyValues)
            {
                return originalConverter.CreateInstance(context, propertyValues);
            }

            public override bool Equals(object obj)
            {
                bool ret = false;
                ReadOnlyExpandableObjectConverter other = obj as ReadOnlyExpandableObjectConverter;

                if (other != null)
                {
                    ret = originalConverter.Equals(other.originalConverter);
                }

                return ret;
            }

            public override int GetHashCode()
            {
                return originalConverter.GetHashCode();
            }

            public override bool GetCreateInstanceSupported(ITypeDescriptorContext context)
            {
                return originalConverter.GetCreateInstanceSupported(context);
            }

            public override PropertyDescriptorCollection GetProperties(ITypeDescriptorContext context, object value, Attribute[] attributes)
            {
                return originalConverter.GetProperties(context, value, attributes);
            }

            public override bool GetPropertiesSupported(ITypeDescriptorContext context)
            {
                return originalConverter.GetPropertiesSupported(context);
            }

            public override TypeConverter.StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
            {
                return originalConverter.GetStandardValues(context);
            }

            public override bool GetStandardValuesExclusive(ITypeDescriptorContext context)
            {
                return originalConverter.GetStandardValuesExclusive(context);
            }

            public override bool GetStandardValuesSupported(ITypeDescriptorContext context)
            {
                return originalConverter.GetStandardValuesSupported(context);
            }

            public override bool IsValid(ITypeDescriptorContext context, object value)
            {
                return originalConverter.IsValid(context, value);
            }

            public override string ToString()
            {
                return originalConverter.ToString();
            }
        }

        /// <summary>
        /// This is the base UITypeEditor, whose edit style is None. Assigning it to a row therefore
        /// removes any drop-down or dialog button.
        /// </summary>
        static UITypeEditor emptyEditor = new UITypeEditor();
    }

    /// <summary>
    /// Read only converter.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class ReadOnlyConverter : TypeConverter
    {
        /// <summary>
        /// The instance.
        /// </summary>
        public static readonly ReadOnlyConverter Instance = new ReadOnlyConverter();

        /// <summary>
        /// The display text.
        /// </summary>
        private string name;

        /// <summary>
        /// Initializes a new instance of the <see cref="SignalStudio.ReadOnlyConverter"/> class.
        /// </summary>
        public ReadOnlyConverter()
            : this("N/A")
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SignalStudio.ReadOnlyConverter"/> class.
        /// </summary>
        /// <param name="text">Text.</param>
        /// <exception cref="ArgumentNullException">Argument null exception.</exception>
        public ReadOnlyConverter(string text)
        {
            // Refusing null here means ConvertTo never returns null. The parameterless constructor
            // and Instance show "N/A".
            if (text == null)
            {
                throw new ArgumentNullException("text");
            }

            name = text;
        }

        /// <summary>
        /// Reporting no source type keeps the grid from accepting typed input for the row.
        /// ConvertFrom returns null for anything.
        /// </summary>
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return false;
        }

        public override bool CanConvertTo(ITypeDescriptorContext context, Type destinationType)
        {
            return true;
        }

        public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
        {
            return name;
        }

        public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
        {
            return null;
        }
    }

    /// <summary>
    /// Setting property descriptor.
    /// </summary>
    public class SettingPropertyDescriptor : PropertyDescriptor
    {
        /// <summary>
        /// The setting.
        /// </summary>
        internal Setting Setting { get; private set; }

        /// <summary>
        /// Gets or sets the display name.
        /// </summary>
        internal string UserDisplayName { get; set; }

        /// <summary>
        /// Gets or sets the type of the user editor.
        /// </summary>
        internal object UserEditor { get; set; }

        /// <summary>
        /// This is set by UpdateEditor for read-only rows. It outranks the setting's own converter,
        /// but not the fixed text used for unavailable settings.
        /// </summary>
        internal TypeConverter UserConverter { get; set; } 

        /// <summary>
        /// Initializes a new instance of the <see cref="SignalStudio.SettingPropertyDescriptor"/> class.
        /// </summary>
        /// <param name="setting">Model.</param>
        public SettingPropertyDescriptor(Setting setting)
            : base(setting.Name, null)
        {
            Setting = setting;
        }

        /// <summary>
        /// Gets the name of the member.
        /// </summary>
        /// <returns>The name of the member.</returns>
        public override string Name
        {
            get { return Setting.Name; }
        }

        /// <summary>
        /// When overridden in a derived class, gets the name that can be displayed in a window, such as a Properties window.
        /// </summary>
        /// <returns>The name to display for the member.</returns>
        public override string DisplayName
        {
            // UserDisplayName comes first and may carry the trailing spaces used to keep
            // duplicates apart. After it come the setting's display name and then its Name.
            get 
            {
                if (string.IsNullOrEmpty(UserDisplayName))
                {
                    if (!string.IsNullOrEmpty(Setting.InternalDisplayName))
                    {
                        return Setting.InternalDisplayName;
                    }

                    return Setting.Name;
                }

                return UserDisplayName;
            }
        }

        /// <summary>
        /// When overridden in a derived class, gets the name of the category to which the member belongs, as specified in the
        /// <see cref="System.ComponentModel.CategoryAttribute"/>.
        /// </summary>
        /// <returns>The name of the category to which the member belongs. If there is no
        /// <see cref="System.ComponentModel.CategoryAttribute"/>, the category name is set to the default category.</returns>
        public override string Category
        {
            get { return Setting.InternalCategory; }
        }

        /// <summary>
        /// When overridden in a derived class, gets the description of the member, as specified in the
        /// <see cref="System.ComponentModel.DescriptionAttribute"/>.
        /// </summary>
        /// <returns>The description of the member. If there is no <see cref="System.ComponentModel.DescriptionAttribute"/>,
        /// the property value is set to the default, which is an empty string ("").</returns>
        public override string Description
        {
            get { return Setting.InternalDescription; }
        }

        /// <summary>
        /// When overridden in a derived class, gets a value indicating whether this property is read-only.
        /// </summary>
        /// <returns><c>true</c> if the property is read-only; otherwise, <c>false</c>.</returns>
        /// <seealso cref="System.ComponentModel.ReadOnlyAttribute"/>
        public override bool IsReadOnly
        {
            // A row is read-only if the setting is read-only, grayed, or unavailable.
            get { return Setting.InternalReadOnly || Setting.InternalGray || !Setting.Available; }
        }

        /// <summary>
        /// When overridden in a derived class, sets the value of the component to a different value.
        /// </summary>
        /// <param name="component">The component with the property value that is to be set.</param>
        /// <param name="value">The new value.</param>
        public override void SetValue(object component, object value)
        {
            Setting.CommonValue = value;
        }

        /// <summary>
        /// When overridden in a derived class, gets the current value of the property on a component.
        /// </summary>
        /// <returns>
        /// The value of a property for a given component.
        /// </returns>
        /// <param name="component">The component with the property for which to retrieve the value.</param>
        public override object GetValue(object component)
        {
            return Setting.CommonValue;
        }

        #region object

        /// <summary>
        /// Descriptors are equal when they wrap settings that compare equal with ==. Display name
        /// and editor overrides are ignored. The hash follows the setting, so the two stay
        /// consistent.
        /// </summary>
        public override bool Equals(object obj)
        {
            var spd = obj as SettingPropertyDescriptor;

            if (spd == null)
            {
                return false;
            }

            return this.Setting == spd.Setting;
        }

        public override int GetHashCode()
        {
            return Setting.GetHashCode();
        }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents the current <see cref="System.Object"/>.
        /// </summary>
        /// <returns>A <see cref="System.String"/> that represents the current <see cref="System.Object"/>.</returns>
        public override string ToString()
        {
            return Setting.ToString();
        }
        #endregion

        /// <summary>
        /// Gets the type of the component this property is bound to.
        /// </summary>
        /// <value>The type of the component.</value>
        public override Type ComponentType
        {
            // This returns null for an ownerless setting. GetProperties then skips the
            // DefaultProperty lookup.
            get
            {
                if (Setting.Owner != null)
                {
                    return Setting.Owner.GetType();
                }

                return null;
            }
        }

        /// <summary>
        /// Gets the type of the property.
        /// </summary>
        /// <value>The type of the property.</value>
        public override Type PropertyType
        {
            get
            {
                return Setting.SettingType;
            }
        }

        /// <summary>
        /// Returns whether resetting an object changes its value.
        /// </summary>
        /// <returns>true if resetting the component changes its value; otherwise, false.</returns>
        /// <param name="component">The component to test for reset capability.</param>
        public override bool CanResetValue(object component)
        {
            // Only leaf settings offer a reset.
            return Setting.IsLeaf;
        }

        /// <summary>
        /// Resets the value for this property of the component.
        /// </summary>
        /// <param name="component">The component with the property value that is to be reset to the default value.</param>
        public override void ResetValue(object component)
        {
            Setting.Reset();
        }

        /// <summary>
        /// Determines a value indicating whether the value of this property needs to be persisted.
        /// </summary>
        /// <returns>
        /// <c>true</c> if the property should be persisted; otherwise, <c>false</c>.
        /// </returns>
        /// <param name="component">The component with the property to be examined for persistence.</param>
        public override bool ShouldSerializeValue(object component)
        {
            // A null value always counts as changed. A non-leaf setting whose property carries
            // DefaultStringAttribute is compared against that text. Every other setting defers to
            // IsDefaultValue.
            if (Setting.CommonValue == null)
            {
                return true;
            }

            if (Setting.Owner != null && !Setting.IsLeaf)
            {
                var typeItem = TypeCache.GetItem(Setting.Owner.TypeIndex);
                var propertyItem = typeItem.GetPropertyItem(Setting.Name);

                if (propertyItem != null)
                {
                    var defaultString = propertyItem.CustomAttribute<DefaultStringAttribute>();

                    if (defaultString != null)
                    {
                        string value = defaultString.Value ?? string.Empty;
                        object setting = Setting.CommonValue;
                        // The ToString comparison is a fallback. When a converter exists, its
                        // invariant-culture text replaces it, and a FormatException keeps the
                        // fallback. Other exceptions propagate.
                        bool result = setting.ToString() != value;

                        if (Converter != null)
                        {
                            try
                            {
                                // This gives converters that read Instance or PropertyDescriptor
                                // from the context the component and this row.
                                var context = new TypeDescriptorContext(component, this);
                                var val = Converter.ConvertTo(context, System.Globalization.CultureInfo.InvariantCulture, setting, typeof(string)) as string;
                                result = value.Equals(val) == false;
                            }
                            catch (FormatException)
                            {
                            }
                        }

                        return result;
                    }
                }
            }

            return !Setting.IsDefaultValue();
        }

        /// <summary>
        /// A ModelBase value gets child rows from its sorted settings through a new descriptor, so
        /// nested rows follow the same naming and read-only rules. Any other value has no children.
        /// </summary>
        public override PropertyDescriptorCollection GetChildProperties(object instance, Attribute[] filter)
        {
            var target = instance as ModelBase;

            if (target == null)
            {
                return new PropertyDescriptorCollection(new PropertyDescriptor[] { });
            }

            ICustomTypeDescriptor ictd = new CustomTypeDescriptor(target.SortedSettings());

            return ictd.GetProperties();
        }

        /// <summary>
        /// This is a minimal context: it has no container and no services, OnComponentChanging
        /// returns false, and OnComponentChanged does nothing.
        /// </summary>
        class TypeDescriptorContext : ITypeDescriptorContext, IServiceProvider
        {
            object instance;
            PropertyDescriptor pd;

            public TypeDescriptorContext(object instance, PropertyDescriptor pd)
            {
                this.instance = instance;
                this.pd = pd;
            }

            #region ITypeDescriptorContext Members

            public IContainer Container
            {
                get { return null; }
            }

            public object Instance
            {
                get { return instance; }
            }

            public void OnComponentChanged()
            {
            }

            public bool OnComponentChanging()
            {
                return false;
            }

            public PropertyDescriptor PropertyDescriptor
            {
                get { return pd; }
            }

            #endregion

            #region IServiceProvider Members

            public object GetService(Type serviceType)
            {
                return null;
            }

            #endregion
        }

        /// <summary>
        /// Gets the type converter.
        /// </summary>
        /// <value>The type converter.</value>
        public override TypeConverter Converter
        {
            // The order of precedence matters. An unavailable setting always shows the fixed "N/A"
            // text. Enum and numeric converters are new instances on each get, so a Clip
            // converter's last-value fallback only holds while a caller keeps the same instance.
            // Numeric types other than int, long, double and float use the base converter.
            get
            {
                if (!Setting.Available)
                {
                    return ReadOnlyConverter.Instance;
                }

                if (UserConverter != null)
                {
                    return UserConverter;
                }

                if (Setting.InternalConverter != null)
                {
                    return Setting.InternalConverter;
                }

                if (Setting.IsBoolean)
                {
                    return BoolOnOffConverter.Instance;
                }

                if (Setting.IsEnum)
                {
                    return new EnumSettingConverter(Setting);
                }

                if (Setting.IsNumber)
                {
                    if (Setting.SettingType == typeof(int))
                    {
                        return new ClipInt32Converter();
                    }

                    if (Setting.SettingType == typeof(long))
                    {
                        return new ClipInt64Converter();
                    }

                    if (Setting.SettingType == typeof(double))
                    {
                        return new ClipDoubleConverter();
                    }

                    if (Setting.SettingType == typeof(float))
                    {
                        return new ClipSingleConverter();
                    }
                }

                return base.Converter;
            }
        }

        /// <summary>
        /// Gets the editor.
        /// </summary>
        /// <returns>The editor.</returns>
        /// <param name="editorBaseType">Editor base type.</param>
        public override object GetEditor(Type editorBaseType)
        {
            // The empty editor set for read-only rows outranks the setting's own editor.
            if (UserEditor != null)
            {
                return UserEditor;
            }

            if (Setting.InternalEditor != null)
            {
                return Setting.InternalEditor;
            }

            return base.GetEditor(editorBaseType);
        }

        /// <summary>
        /// When overridden in a derived class, gets a value indicating whether this <see cref="System.ComponentModel.PropertyDescriptor"/>
        /// can be localized.
        /// </summary>
        /// <returns><c>true</c> if localization is enabled; otherwise, <c>false</c>.</returns>
        public override bool IsLocalizable
        {
            get { return false; }
        }
    }
}
