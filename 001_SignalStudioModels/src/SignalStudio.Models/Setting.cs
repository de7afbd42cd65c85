/*
 * Holds one typed setting value and sends every write through validation, change notification and,
 * when an interceptor is attached, a locked transaction. Value and CommonValue go to SetValue,
 * which takes the interceptor lock, records the old value and hands off to InternalSetValue. The
 * internal properties, Reset and CopyFrom call InternalSetValue directly, so they skip the lock,
 * the read-only check and CompleteTransaction. InternalSetValue checks ValueEquals, runs the
 * overridable ValidateValue, stores the value and raises notifications on the owner and on itself.
 * Valid values come from an attached Validator or, for enums, from EnumCache, and assigning them
 * revalidates the current value.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;

namespace SignalStudio
{
    public class Setting<T> : Setting
    {
        /// <summary>
        /// The internal value of the setting.
        /// </summary>
        internal T m_value;
        private ObservableCollection<T> observableValidValues;
        /// <summary>
        /// Shared by all settings of the same T; being zero-length, it cannot be altered by
        /// callers.
        /// </summary>
        private static T[] emptyValidValues = new T[0];

        /// <summary>
        /// Gets or sets the value of the setting.
        /// </summary>
        public T Value
        {
            get { return this.m_value; }
            set { this.SetValue(value); }
        }

        public override object CommonValue
        {
            get { return this.m_value; }
            // The cast throws InvalidCastException when the object is not a T, and a null object
            // throws NullReferenceException when T is a value type.
            set { this.SetValue((T)value); }
        }

        internal override object CommonInternalValue
        {
            get { return this.m_value; }
            // Goes straight to InternalSetValue, so no lock, read-only check or transaction
            // completion happens.
            set { this.InternalSetValue((T)value); }
        }

        public override ICollection CommonValidValues
        {
            get { return this.ValidValues; }
        }

        public override Type SettingType
        {
            get { return typeof(T); }
        }

        public T DefaultValue { get; set; }

        /// <summary>
        /// Gets or sets whether the value never counts as the default one.
        /// </summary>
        public bool IgnoreDefault { get; set; }

        public override bool IsDefaultValue()
        {
            // Settings that hold a nested model (not leaf) and settings flagged IgnoreDefault
            // never report the default; leaves compare with DefaultValue through the overridable
            // ValueEquals.
            if (IsLeaf == false || IgnoreDefault)
            {
                return false;
            }
            else
            {
                return ValueEquals(this.DefaultValue);
            }
        }

        public T[] ValidValues
        {
            get
            {
                if (this.Validator == null)
                {
                    // Without a validator, enum settings list every member from EnumCache; all
                    // other types get the shared empty array.
                    if (IsEnum)
                    {
                        return EnumCache.GetValues(typeof(T)) as T[];
                    }
                    else
                    {
                        return emptyValidValues;
                    }
                }
                else
                {
                    return this.Validator.ValidValues;
                }
            }
            set
            {
                // Assigning valid values creates a default validator on demand, whose Option is
                // OldValue, then re-runs it on the current value. For example, a current 7 with a
                // new list {1, 2, 3} becomes 1, because the current value itself is not in the
                // list.
                if (this.Validator == null)
                {
                    this.Validator = new Validator<T>();
                }

                this.Validator.ValidValues = value;
                this.InternalSetValue(this.Validator.Validate(this, this.m_value));
            }
        }

        public Validator<T> Validator { get; set; }

        public ObservableCollection<T> ObservableValidValues
        {
            get
            {
                if (observableValidValues == null)
                {
                    // Built once from ValidValues on first read; later assignments to ValidValues
                    // do not change this collection.
                    observableValidValues = new ObservableCollection<T>(ValidValues);
                }

                return observableValidValues;
            }
        }

        public Setting(string name)
            : base(name)
        {
            // The generic base leaves out Available and Browsable; typed subclasses such as
            // BoolSetting replace the whole bit set.
            bits = ParameterBits.Serializable | ParameterBits.Copyable | ParameterBits.Resettable | ParameterBits.Supportable;
        }

        /// <summary>
        /// Three paths. With no interceptor, the value is stored raw. A write on the thread already
        /// inside this interceptor goes through InternalSetValue without locking again. Any other
        /// write locks the interceptor and runs a full transaction.
        /// </summary>
        internal void SetValue(T value)
        {
            if (this.Interceptor == null)
            {
                // No validation or change notification happens on this path.
                this.m_value = value;
                return;
            }
            else if (this.Interceptor.threadId == Thread.CurrentThread.ManagedThreadId)
            {
                this.InternalSetValue(value);
                return;
            }

            Monitor.Enter(Interceptor);
            try
            {
                // Marking the interceptor with this thread lets the branch above recognize writes
                // made by change handlers during this transaction.
                this.Interceptor.threadId = Thread.CurrentThread.ManagedThreadId;
                // OldValue is captured before the read-only check, and the finally block clears it
                // on every exit, including the read-only return.
                this.Interceptor.Transaction.OldValue = this.CommonInternalValue;
                if (this.ReadOnly)
                {
                    return;
                }

                this.InternalSetValue(value);

                if (this.Owner != null)
                {
                    this.Owner.CompleteTransaction(this);
                }
            }
            finally
            {
                this.Interceptor.Transaction.OldValue = null;
                this.Interceptor.threadId = -1;
                Monitor.Exit(Interceptor);
            }
        }

        internal void InternalSetValue(T value)
        {
            // Nothing happens when ValueEquals reports the value unchanged. Otherwise the value is
            // validated first, so the stored value and the notification both carry the validated
            // form.
            if (this.ValueEquals(value) == false)
            {
                value = this.ValidateValue(value);

                this.OnChanging();

                T oldValue = this.m_value;
                this.m_value = value;

                this.OnChanged(oldValue, value);
            }
        }

        private void OnChanging()
        {
        }

        private void OnChanged(T oldValue, T value)
        {
            if (this.Owner != null)
            {
                // The owner is notified with this setting's Name before the setting raises its own
                // Value change.
                this.Owner.OnPropertyChanged(this.Name);
            }

            this.OnPropertyChanged("Value");
        }

        public virtual T ValidateValue(T value)
        {
            return value;
        }

        public virtual bool ValueEquals(T value)
        {
            // Default equality is by reference; the bool, double and string settings override it
            // with value comparison.
            return object.ReferenceEquals(this.m_value, value);
        }

        public override void Reset()
        {
            // Leaf settings return to DefaultValue through InternalSetValue; settings holding a
            // nested model reset that model instead of replacing it.
            if (this.Resettable)
            {
                if (IsLeaf)
                {
                    this.InternalSetValue(DefaultValue);
                }
                else
                {
                    IModel model = this.m_value as IModel;
                    if (model != null)
                    {
                        model.Reset();
                    }
                }
            }
        }

        public override void CopyFrom(Setting source)
        {
            Setting<T> value = source as Setting<T>;
            if (value != null && value.Copyable)
            {
                // Leaf values are copied as they are. A nested model of the same TypeIndex is
                // deep-copied in place; otherwise the old model is detached and replaced by a
                // duplicate of the source.
                if (IsLeaf)
                {
                    this.InternalSetValue(value.m_value);
                    return;
                }

                IModel target = m_value as IModel;
                IModel source1 = source.CommonInternalValue as IModel;
                if (target != null && source1 != null)
                {
                    if (target.TypeIndex == source1.TypeIndex)
                    {
                        target.CopyFrom(source1);
                    }
                    else
                    {
                        // The old model is detached before it is replaced, and the duplicate is
                        // attached to the owner's interceptor afterwards, so this branch needs
                        // Owner to be set.
                        target.DeactivateSettings();
                        target = source1.Duplicate();
                        CommonInternalValue = target;
                        target.ActivateSettings(Owner.Interceptor, Owner);
                    }
                }
            }
        }

        public override void Visit(SettingVisitor visitor)
        {
            visitor.Dispatch<T>(this);
        }
    }
}
