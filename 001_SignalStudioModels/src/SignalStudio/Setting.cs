/*
 * Defines the base for a named, observable model parameter. Its boolean traits and value kind live
 * as flags in one ParameterBits field. Changing a trait notifies the owning model under the
 * setting's name, and most traits also raise the setting's own PropertyChanged event. An
 * Interceptor attached by Activate exposes the current transaction's old value, method, parameters
 * and option, and Activate passes the same binding down to a nested model held as the value. Agent
 * is a proxy that copies the metadata when it is created and forwards value operations to its
 * target.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace SignalStudio
{
    /// <summary>
    /// Every named member other than None is a distinct single bit, so traits and value kinds
    /// combine freely in one field.
    /// </summary>
    [Flags]
    internal enum ParameterBits
    {
        None = 0,
        ReadOnly = 0x00000001,
        Gray = 0x00000002,
        Available = 0x00000004,
        Browsable = 0x00000008,
        Serializable = 0x00000010,
        Copyable = 0x00000020,
        Resettable = 0x00000040,
        Supportable = 0x00000080,
        Context = 0x00000100,
        String = 0x00000200,
        Enum = 0x00000400,
        Boolean = 0x00000800,
        Number = 0x00001000,
        Action = 0x00002000,
        Coupling = 0x00008000,
        Hasvalidation = 0x00010000,
        FunctionConfig = 0x00020000,
        Addrtconverter = 0x00040000,
        TableSetting = 0x00080000,
        TreeNode = 0x00200000,
        BuildTree = 0x00400000
    }

    public abstract class Setting : INotifyPropertyChanged
    {
        /// <summary>
        /// Holds all traits and the value kind; Agent copies it from its target.
        /// </summary>
        internal ParameterBits bits;
        /// <summary>
        /// Cached hash of Name, where 0 means it has not been computed yet.
        /// </summary>
        private int hashCode;

        private PropertyChangedEventHandler ph;

        /// <summary>
        /// Add and remove swap the delegate with a compare-and-exchange loop. Each attempt combines
        /// with the handler last read and retries if ph changed in between, so concurrent
        /// subscribers are not lost and no lock is taken.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                PropertyChangedEventHandler handler = ph;
                PropertyChangedEventHandler cur;
                do
                {
                    cur = handler;
                    var update = (PropertyChangedEventHandler)Delegate.Combine(cur, value);
                    handler = Interlocked.CompareExchange(ref ph, update, cur);
                }
                while (handler != cur);
            }
            remove
            {
                PropertyChangedEventHandler handler = ph;
                PropertyChangedEventHandler cur;
                do
                {
                    cur = handler;
                    var update = (PropertyChangedEventHandler)Delegate.Remove(cur, value);
                    handler = Interlocked.CompareExchange(ref ph, update, cur);
                }
                while (handler != cur);
            }
        }

        public string Name { get; private set; }
        public ModelBase Owner { get; set; }
        internal Interceptor Interceptor { get; set; }

        /// <summary>
        /// These three return null when no interceptor is attached.
        /// </summary>
        public object OldValue { get { return Interceptor != null ? Interceptor.Transaction.OldValue : null; } }
        public MethodInfo CurrentMethod { get { return Interceptor != null ? Interceptor.Transaction.CurrentMethod : null; } }
        public object[] Parameters { get { return Interceptor != null ? Interceptor.Transaction.Parameters : null; } }

        public LinkedList<ActionNode> ActionList { get; set; }

        public bool IsContext { get { var b = this.bits; return (b & ParameterBits.Context) != 0; } }
        public bool IsAction { get { var b = this.bits; return (b & ParameterBits.Action) != 0; } }
        public bool IsString { get { var b = this.bits; return (b & ParameterBits.String) != 0; } }
        public bool IsEnum { get { var b = this.bits; return (b & ParameterBits.Enum) != 0; } }
        public bool IsBoolean { get { var b = this.bits; return (b & ParameterBits.Boolean) != 0; } }
        public bool IsNumber { get { var b = this.bits; return (b & ParameterBits.Number) != 0; } }
        /// <summary>
        /// True for number, enum or boolean settings.
        /// </summary>
        public bool IsValueType { get { var b = this.bits; return (b & (ParameterBits.Number | ParameterBits.Enum | ParameterBits.Boolean)) != 0; } }
        /// <summary>
        /// A leaf holds a plain value. Any other setting's value may be a nested model, which
        /// Activate passes its binding on to.
        /// </summary>
        public bool IsLeaf { get { var b = this.bits; return (b & (ParameterBits.Context | ParameterBits.String | ParameterBits.Number | ParameterBits.Enum | ParameterBits.Boolean)) != 0; } }

        /// <summary>
        /// Resettable, Copyable and Serializable go through Update, which notifies only the owner
        /// and raises no event on the setting itself.
        /// </summary>
        public bool Resettable
        {
            get { var b = this.bits; return (b & ParameterBits.Resettable) != 0; }
            set { Update(value ? this.bits | ParameterBits.Resettable : this.bits & ~ParameterBits.Resettable); }
        }
        public bool Copyable
        {
            get { var b = this.bits; return (b & ParameterBits.Copyable) != 0; }
            set { Update(value ? this.bits | ParameterBits.Copyable : this.bits & ~ParameterBits.Copyable); }
        }
        public bool Serializable
        {
            get { var b = this.bits; return (b & ParameterBits.Serializable) != 0; }
            set { Update(value ? this.bits | ParameterBits.Serializable : this.bits & ~ParameterBits.Serializable); }
        }

        /// <summary>
        /// The remaining trait setters raise the setting's own PropertyChanged with the trait name,
        /// after the owner is notified, and only when the bits actually changed.
        /// </summary>
        public bool ReadOnly
        {
            get { var b = this.bits; return (b & ParameterBits.ReadOnly) != 0; }
            set { if (UpdateWithResult(value ? this.bits | ParameterBits.ReadOnly : this.bits & ~ParameterBits.ReadOnly)) { OnPropertyChanged("ReadOnly"); } }
        }
        public bool Gray
        {
            get { var b = this.bits; return (b & ParameterBits.Gray) != 0; }
            set { if(UpdateWithResult(value ? this.bits | ParameterBits.Gray : this.bits & ~ParameterBits.Gray)) { OnPropertyChanged("Gray"); }}
        }
        public bool Available
        {
            get { var b = this.bits; return (b & ParameterBits.Available) != 0; }
            set { if(UpdateWithResult(value ? this.bits | ParameterBits.Available : this.bits & ~ParameterBits.Available)) { OnPropertyChanged("Available"); } }
        }
        /// <summary>
        /// Visible reads and writes the Browsable bit.
        /// </summary>
        public bool Visible
        {
            get { var b = this.bits; return (b & ParameterBits.Browsable) != 0; }
            set { if(UpdateWithResult(value ? this.bits | ParameterBits.Browsable : this.bits & ~ParameterBits.Browsable)) { OnPropertyChanged("Visible"); } }
        }
        public bool Coupling
        {
            get { var b = this.bits; return (b & ParameterBits.Coupling) != 0; }
            set { if(UpdateWithResult(value ? this.bits | ParameterBits.Coupling : this.bits & ~ParameterBits.Coupling)) { OnPropertyChanged("Coupling"); } }
        }
        public bool TreeNode
        {
            get { var b = this.bits; return (b & ParameterBits.TreeNode) != 0; }
            set { if (UpdateWithResult(value ? this.bits | ParameterBits.TreeNode : this.bits & ~ParameterBits.TreeNode)) { OnPropertyChanged("TreeNode"); } }
        }
        public bool  BuildTree
        {
            get { var b = this.bits; return (b & ParameterBits.BuildTree) != 0; }
            set { if (UpdateWithResult(value ? this.bits | ParameterBits.BuildTree : this.bits & ~ParameterBits.BuildTree)) { OnPropertyChanged("BuildTree"); } }
        }

        /// <summary>
        /// Stores the bits and notifies the owner, under this setting's Name, only when they
        /// differ. Setting a trait to its current state does nothing.
        /// </summary>
        private void Update(ParameterBits newBits)
        {
            if (this.bits != newBits)
            {
                this.bits = newBits;
                if (Owner != null)
                {
                    Owner.OnPropertyChanged(Name);
                }
            }
        }

        /// <summary>
        /// Same as Update, but reports whether a change happened, so callers raise their own event
        /// only then.
        /// </summary>
        private bool UpdateWithResult(ParameterBits newBits)
        {
            if (this.bits != newBits)
            {
                this.bits = newBits;
                if (Owner != null)
                {
                    Owner.OnPropertyChanged(Name);
                }
                return true;
            }
            return false;
        }

        public abstract object CommonValue { get; set; }
        internal abstract object CommonInternalValue { get; set; }
        public abstract Type SettingType { get; }
        public abstract ICollection CommonValidValues { get; }

        public virtual bool IsDefaultValue()
        {
            return false;
        }

        /// <summary>
        /// True while the attached interceptor's transaction is deserializing, and false when no
        /// interceptor is attached.
        /// </summary>
        public bool IsRecall
        {
            get
            {
                return this.Interceptor == null ? false : this.Interceptor.Option == TransactionOption.Deserialize;
            }
        }

        public bool IsReset
        {
            get
            {
                return this.Interceptor == null ? false : this.Interceptor.Option == TransactionOption.Reset;
            }
        }

        public string DisplayName { get; set; }

        public string Category { get; set; }

        public string Description { get; set; }

        public int DisplayIndex { get; set; }

        public System.ComponentModel.TypeConverter Converter { get; set; }

        public Object Editor { get; set; }

        /// <summary>
        /// The Internal members supply the values the framework reads. Agent overrides them so that
        /// some come from its own copies and some from the live target.
        /// </summary>
        internal virtual string InternalDisplayName { get { return this.DisplayName; } }
        internal virtual string InternalCategory { get { return this.Category; } }
        internal virtual string InternalDescription { get { return this.Description; } }
        internal virtual int InternalDisplayIndex { get { return this.DisplayIndex; } }
        internal virtual System.ComponentModel.TypeConverter InternalConverter { get { return this.Converter; } }
        internal virtual Object InternalEditor { get { return this.Editor; } }
        internal virtual bool InternalVisible { get { return this.Visible; } }
        internal virtual bool InternalReadOnly { get { return this.ReadOnly; } }
        internal virtual bool InternalGray { get { return this.Gray; } }

        public Setting(string name)
        {
            this.Name = name;
        }

        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (ph != null)
            {
                ph(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Binds the interceptor and owner. For a non-leaf whose value is an IModel, the same pair
        /// is passed to ActivateSettings, so the nested model receives the same binding.
        /// </summary>
        public void Activate(Interceptor interceptor, ModelBase owner)
        {
            this.Interceptor = interceptor;
            this.Owner = owner;
            if (!IsLeaf)
            {
                var model = this.CommonInternalValue as IModel;
                if (model != null)
                {
                    model.ActivateSettings(interceptor, owner);
                }
            }
        }

        public virtual void Reset() { }

        public virtual void CopyFrom(Setting source) { }

        public virtual bool Parse(string text) { return false; }

        /// <summary>
        /// Computed once from Name and cached. A Name whose hash is 0 is rehashed on every call,
        /// with the same result. Name must not be null.
        /// </summary>
        public override int GetHashCode()
        {
            if (hashCode == 0)
            {
                hashCode = this.Name.GetHashCode();
            }
            return hashCode;
        }

        public virtual void Visit(SettingVisitor visitor)
        {
            visitor.Dispatch(this);
        }

        /// <summary>
        /// Returns a proxy over this setting; subclasses may override this to return something
        /// else.
        /// </summary>
        public virtual Setting ToAgent()
        {
            return new Agent(this);
        }

        /// <summary>
        /// Forwards value, validity, reset, copy, parse and text operations to the target. Metadata
        /// and bits are copied once, so later changes to the target's DisplayName, Category,
        /// Description, DisplayIndex or bits are not seen through the agent's own members. Changing
        /// those on the agent leaves the target unchanged.
        /// </summary>
        protected class Agent : Setting
        {
            private Setting target;
            public Agent(Setting target)
                : base(target.Name)
            {
                this.Owner = target.Owner;
                this.Interceptor = target.Interceptor;
                this.target = target;
                this.bits = target.bits;
                this.DisplayName = target.DisplayName;
                this.DisplayIndex = target.DisplayIndex;
                this.Category = target.Category;
                this.Description = target.Description;
                this.Converter = target.Converter;
                this.Editor = target.Editor;
            }
            public override bool IsDefaultValue() { return target.IsDefaultValue(); }
            public override void CopyFrom(Setting source) { target.CopyFrom(source); }
            public override void Reset() { target.Reset(); }
            public override bool Parse(string text) { return target.Parse(text); }
            public override string ToString() { return target.ToString(); }

            public override object  CommonValue
            {
                get
                {
 	                return target.CommonValue;
                }
                set
                {
                    target.CommonValue=value;
                }
            }
            internal override object  CommonInternalValue
            {
                get
                {
 	                return target.CommonInternalValue;
                }
                set
                {
                    target.CommonInternalValue = value;
                }
            }
            public override Type SettingType
            {
                get
                {
                    return target.SettingType;
                }
            }
            public override ICollection CommonValidValues
            {
                get
                {
                    return target.CommonValidValues;
                }
            }
            /// <summary>
            /// Display text, category and index come from the agent's copies, while converter,
            /// editor, visibility, read-only and gray state are read live from the target.
            /// </summary>
            internal override string InternalDisplayName { get { return this.DisplayName; } }
            internal override string InternalCategory { get { return this.Category; } }
            internal override string InternalDescription { get { return this.Description; } }
            internal override int InternalDisplayIndex { get { return this.DisplayIndex; } }
            internal override System.ComponentModel.TypeConverter InternalConverter { get { return this.target.Converter; } }
            internal override Object InternalEditor { get { return this.target.Editor; } }
            internal override bool InternalVisible { get { return target.Visible; } }
            internal override bool InternalReadOnly { get { return target.ReadOnly; } }
            internal override bool InternalGray { get { return target.Gray; } }
        }
    }
}
