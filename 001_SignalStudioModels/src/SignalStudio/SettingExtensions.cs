/*
 * Provides chainable extension methods that configure a setting right after it is constructed.
 * Each one sets one or a few members and returns the same object typed as the caller's concrete
 * setting, so later calls in the chain still see that type. Init stores the default and the stored
 * value, and the numeric overloads fix Min, Max and Step before that. Register appends model
 * actions to the setting's action list. Exclude and SameValue take the changed setting as their
 * first argument and keep a pair of settings consistent.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace SignalStudio
{
    /// <summary>
    /// The fluent declaration of settings: <c>new DoubleSetting("Name").Init(0, -1, 1).Text("Name", category).DisplayIndex(10)</c>.
    /// </summary>
    public static class SettingExtensions
    {
        /// <summary>
        /// Both Init forms end here, so every chained Init leaves the default and the stored value
        /// equal.
        /// </summary>
        public static TSetting Init<TSetting, TValue>(this TSetting setting, TValue value) where TSetting : Setting<TValue>
        {
            setting.DefaultValue = value;
            // Writing the m_value field rather than Value bypasses the Value setter, so nothing
            // that setter does runs while a setting is being declared.
            setting.m_value = value;
            return setting;
        }

        /// <summary>
        /// Forwards to the generic Init with both type arguments spelled out, so the chain keeps
        /// returning EnumSetting&lt;T&gt;.
        /// </summary>
        public static EnumSetting<T> Init<T>(this EnumSetting<T> setting, T value) where T : struct
        {
            return setting.Init<EnumSetting<T>, T>(value);
        }

        /// <summary>
        /// Min, Max and Step are set before the default is stored, and resolution falls back to
        /// default(T), which is 0 for the numeric types. No check is made here that the default
        /// lies between the limits.
        /// </summary>
        public static TSetting Init<TSetting, T>(this TSetting setting, T defaultValue, T minimum, T maximum, T resolution = default(T))
            where TSetting : NumericSetting<T>
            where T : struct
        {
            setting.Min = minimum;
            setting.Max = maximum;
            setting.Step = resolution;
            return setting.Init<TSetting, T>(defaultValue);
        }

        /// <summary>
        /// The non-generic form lets integer literals such as Init(0, -1, 1) convert to double. The
        /// generic overload would infer T as int from those arguments.
        /// </summary>
        public static DoubleSetting Init(this DoubleSetting setting, double defaultValue, double minimum, double maximum, double resolution = 0)
        {
            return setting.Init<DoubleSetting, double>(defaultValue, minimum, maximum, resolution);
        }

        public static Int64Setting Init(this Int64Setting setting, long defaultValue, long minimum, long maximum, long resolution = 0)
        {
            return setting.Init<Int64Setting, long>(defaultValue, minimum, maximum, resolution);
        }

        /// <summary>
        /// All three members are always assigned, so omitted arguments set Category and Description
        /// to null, even if an earlier Text call had set them.
        /// </summary>
        public static T Text<T>(this T setting, string displayName, string category = null, string description = null) where T : Setting
        {
            setting.DisplayName = displayName;
            setting.Category = category;
            setting.Description = description;
            return setting;
        }

        public static T DisplayIndex<T>(this T setting, int displayIndex) where T : Setting
        {
            setting.DisplayIndex = displayIndex;
            return setting;
        }

        public static T Converter<T>(this T setting, TypeConverter converter) where T : Setting
        {
            setting.Converter = converter;
            return setting;
        }

        public static T Editor<T>(this T setting, object editor) where T : Setting
        {
            setting.Editor = editor;
            return setting;
        }

        public static T Visible<T>(this T setting, bool visible) where T : Setting
        {
            setting.Visible = visible;
            return setting;
        }

        /// <summary>
        /// Shorthand for Visible(false). It keeps the concrete type.
        /// </summary>
        public static T Hidden<T>(this T setting) where T : Setting
        {
            return setting.Visible(false);
        }

        public static T ReadOnly<T>(this T setting, bool readOnly = true) where T : Setting
        {
            setting.ReadOnly = readOnly;
            return setting;
        }

        public static T Gray<T>(this T setting, bool gray = true) where T : Setting
        {
            setting.Gray = gray;
            return setting;
        }

        public static T Resettable<T>(this T setting, bool resettable = true) where T : Setting
        {
            setting.Resettable = resettable;
            return setting;
        }

        public static T Serializable<T>(this T setting, bool serializable = true) where T : Setting
        {
            setting.Serializable = serializable;
            return setting;
        }

        public static T Copyable<T>(this T setting, bool copyable = true) where T : Setting
        {
            setting.Copyable = copyable;
            return setting;
        }

        public static StringSetting MaxLength(this StringSetting setting, int maxLength)
        {
            setting.MaxLength = maxLength;
            return setting;
        }

        /// <summary>
        /// Registers an action that runs on the nearest <typeparamref name="TModel"/> above the setting after the setting has changed and the models are coupled.
        /// </summary>
        public static TSetting Register<TSetting, TModel>(this TSetting setting, Action<TModel> action)
            where TSetting : Setting
            where TModel : class, IModel
        {
            // The list is created on the first registration only, so settings with no actions keep
            // a null ActionList.
            if (setting.ActionList == null)
            {
                setting.ActionList = new LinkedList<ActionNode>();
            }

            // Each registration appends, so actions keep their registration order, and registering
            // the same action twice adds it twice.
            setting.ActionList.AddLast(new TryCatchActionNode(new ActionNode<TModel>(action)));
            return setting;
        }

        /// <summary>
        /// Lets a DoubleSetting chain call Register&lt;TModel&gt;(action) with one type argument.
        /// C# cannot infer TModel from an untyped lambda and does not accept partial type arguments
        /// for the two-parameter form.
        /// </summary>
        public static DoubleSetting Register<TModel>(this DoubleSetting setting, Action<TModel> action) where TModel : class, IModel
        {
            return setting.Register<DoubleSetting, TModel>(action);
        }

        /// <summary>
        /// The action receives both the model and the setting. This overload returns Setting, so
        /// any step after it in a chain sees only the base type.
        /// </summary>
        public static Setting Register<TModel>(this Setting setting, Action<TModel, Setting> action) where TModel : class, IModel
        {
            if (setting.ActionList == null)
            {
                setting.ActionList = new LinkedList<ActionNode>();
            }

            setting.ActionList.AddLast(new TryCatchActionNode(new ActionNode<TModel, Setting>(action)));
            return setting;
        }

        /// <summary>
        /// Keeps two switches from being on together: when the changed one is on, the other goes off.
        /// </summary>
        public static void Exclude(this Setting currentSetting, BoolSetting first, BoolSetting second)
        {
            // Example: if first has just been switched on, second becomes false. If currentSetting
            // is neither switch, or it is the one switched off, nothing changes.
            if (currentSetting == first && first.Value)
            {
                second.Value = false;
            }
            else if (currentSetting == second && second.Value)
            {
                first.Value = false;
            }
        }

        /// <summary>
        /// Keeps two settings that stand for one value equal: when one of them is the changed setting, the other takes its value.
        /// </summary>
        public static void SameValue(this Setting currentSetting, Setting first, Setting second)
        {
            // The copy runs from the changed setting to the other one. When currentSetting is
            // neither of them, both values stay as they are.
            if (currentSetting == first)
            {
                second.CommonValue = first.CommonValue;
            }
            else if (currentSetting == second)
            {
                first.CommonValue = second.CommonValue;
            }
        }
    }
}
