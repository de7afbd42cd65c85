namespace SignalStudio
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Threading;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;


    /// <summary>
    /// Base model state.
    /// </summary>
    /// <remarks>
    /// This model has been designed so that it can be marshalled across app domain boundaries
    /// either for test or for deployment in a hosting app.
    /// When updating, re-test cross domain interaction.
    /// </remarks>    
    public class ModelBase : MarshalByRefObject, INotifyPropertyChanged, IModel, IServiceProvider
    {
        public event PropertyChangedEventHandler PropertyChanged;

        [JsonIgnore, Browsable(false)]
        public IModel Owner { get; private set; }
        [JsonIgnore, Browsable(false)]
        public Interceptor Interceptor { get; private set; }  // null means uninitialized

        [Browsable(false)]
        [JsonIgnore]
        public List<Setting> SettingList { get; private set; }
        public virtual IEnumerable<Setting> SortedSettings()
        {
            return GetSettings()
                .OrderBy(x => x.DisplayIndex);
        }
        public virtual IDictionary<string, Setting> SettingDictionary()
        {
            // The dictionary is built on the first call and cached, so later changes to
            // SettingList are not reflected. ToDictionary throws if two settings share a Name.
            if (m_settingDict == null)
            {
                m_settingDict = GetSettings()
                    .ToDictionary(x=>x.Name);
            }
            return m_settingDict;
        }
        Dictionary<string, Setting> m_settingDict;
        public virtual int SelfIndex()
        {
            // A position exists only when the owner is an IList. Otherwise, including when there
            // is no owner, the result is -1.
            var list = Owner as System.Collections.IList;
            if(list != null)
            {
                return list.IndexOf(this);
            }
            return -1;
        }
        int m_typeIndex;

        [Browsable(false)]
        [JsonIgnore]
        public int TypeIndex
        {
            get
            {
                // Zero marks an unresolved type index. Reading this property can therefore call
                // Initialize, which may fill SettingList as a side effect.
                if (m_typeIndex == 0)
                {
                    Initialize();
                }
                return m_typeIndex;
            }
        }
        [NonSerialized]
        public ContextSetting ContextSetting = new ContextSetting("Context");

        internal static int s_id;
        readonly int id;

        public ModelBase()
        {
            // Each instance takes the next value of the shared counter as its id, and GetHashCode
            // returns it, so the hash never changes when setting values change. For example, the
            // third model constructed gets id 3.
            id = s_id = s_id + 1;
            m_typeIndex = 0;
        }

        public void UpdateOwner(IModel owner)
        {
            Owner = owner;
        }
        public void UpdateSettingList(List<Setting> settingList)
        {
            SettingList = settingList;
        }
        public virtual void Couple(Setting currentSetting)
        {
        }

        [System.Security.Permissions.SecurityPermission(
        System.Security.Permissions.SecurityAction.LinkDemand,
        Flags = System.Security.Permissions.SecurityPermissionFlag.Infrastructure)]
        public override object InitializeLifetimeService()
        {
            // A null lease keeps the remoting proxy from expiring, so a model marshalled across
            // app domains stays reachable until its domain unloads.
            return null;// Return null to maintain infinite lifetime.
        }
        public override int GetHashCode()
        {
            return id;
        }
        /// <summary>
        /// Make sure the model has a valid m_typeIndex.
        /// It may be already initialized if JsonDeserialized or Duplicated.
        /// Then SettingClone should be ignored.
        /// </summary>
        internal void Initialize()
        {
            // A non-zero index means the settings were already resolved, for example by
            // deserialization or Duplicate, so the field scan is skipped.
            if (m_typeIndex > 0)
                return;
            
            GetSettings();
        }
        public List<Setting> GetSettings()
        {
            // A list supplied through UpdateSettingList is used as it is. Only the type index is
            // filled in, and the setting fields are not read.
            if (SettingList != null)
            {
                if (m_typeIndex == 0)
                    m_typeIndex = TypeCache.GetIndex(GetType());
                return SettingList;
            }

            // evaluate setting fields if not already done
            var typeIndex = TypeCache.GetIndex(GetType());
            var item = TypeCache.GetItem(typeIndex);
            // evaluate every property to instance setting list
            var fields = item.SettingFields;
            var list = new List<Setting>(fields.Length);
            for (int ii = 0; ii < fields.Length; ii++)
            {
                var setting = item.SettingFieldAccessors[ii].GetValue(this);
                // Null fields are left out. The remaining settings keep SettingFields order, and
                // CopyFrom relies on that order because it pairs settings by position.
                if (setting != null)
                {
                    list.Add(setting);
                }
            }
            // save result
            SettingList = list;
            m_typeIndex = typeIndex;
            return list;
        }

        [Conditional("DEBUG")]
        static void CheckPropertyName(TypeItem typeItem, string fieldName, string settingName)
        {
            if (typeItem.PropertyIndexDict.ContainsKey(settingName))
                return;

            if (settingName == "Context")
                return;

            string.Format("Property {0} is not found in {1}, please check field {2}",
                settingName, typeItem.RealType, fieldName);
        }
        /// <summary>
        /// Only the owner may change 'ownerModel'
        /// </summary>
        /// <param name="interceptor"></param>
        /// <param name="owner"></param>
        public virtual void ActivateSettings(Interceptor interceptor, IModel owner = null)
        {
            // A null interceptor leaves the model untouched; Owner is not changed either.
            if (interceptor == null)
                return;

            // initialize if has not
            Initialize();

            Owner = owner;
            Interceptor = interceptor;

            // update setting.Interceptor
            for (int ii = 0; ii < SettingList.Count; ii++)
            {
                SettingList[ii].Activate(interceptor, this);
            }
        }
        /// <summary>
        /// Only the owner may call this method
        /// </summary>
        public virtual void DeactivateSettings()
        {
            // A null Interceptor means the model is not active, so a second call does nothing.
            if (Interceptor == null)
                return;

            // update setting.Interceptor
            for (int ii = 0; ii < SettingList.Count; ii++)
            {
                // the setting is not a leaf, it is attached to a child model
                if (SettingList[ii].IsLeaf == false)
                {
                    var model = SettingList[ii].CommonInternalValue as IModel; ;
                    model.DeactivateSettings();
                }
                SettingList[ii].Interceptor = null;
                SettingList[ii].Owner = null;
            }
            // Owner and Interceptor are cleared only after every setting has been detached.
            Owner = null;
            Interceptor = null;
        }

        /// <summary>
        /// Aspect transaction for outside user. 
        /// The transaction will equal to Transaction.Empty if the current thread is executing at owner thread end.
        /// </summary>
        /// <returns></returns>		
        public Transaction BeginEdit()
        {
            // The field is read once, so a concurrent DeactivateSettings cannot clear it between
            // the check and the use.
            var localInterceptor = Interceptor;
            if (localInterceptor == null)
                return Transaction.Empty;

            // On the interceptor's own thread the edit runs directly under Transaction.Empty. Only
            // other threads get a SyncTransaction.
            if (localInterceptor.threadId == Thread.CurrentThread.ManagedThreadId)
                return Transaction.Empty;//do the work directly

            return new SyncTransaction(localInterceptor, ContextSetting);
        }
        /// <summary>
        /// begin transaction. 
        /// should only be called from the parent model
        /// </summary>
        /// <returns></returns>
        public Transaction BeginRecall()
        {
            var localInterceptor = Interceptor;
            if (localInterceptor == null)
                return Transaction.Empty;

            if (localInterceptor.threadId == Thread.CurrentThread.ManagedThreadId)
                return Transaction.Empty;//do the work directly

            // This is the same as BeginEdit, except the transaction is marked
            // TransactionOption.Deserialize.
            return new SyncTransaction(localInterceptor, ContextSetting)
            { Option = TransactionOption.Deserialize };
        }
        public Transaction BeginEdit(System.Reflection.MethodBase currentMethod, params object[] arguments)
        {
            var interceptor = Interceptor;
            if (interceptor == null)
                return Transaction.Empty;

            if (interceptor.threadId == Thread.CurrentThread.ManagedThreadId)
                return Transaction.Empty;//do the work directly

            // The 'as' cast turns a constructor's MethodBase into null.
            return new MethodTransaction(interceptor, ContextSetting, currentMethod as System.Reflection.MethodInfo, arguments);
        }
        /// <summary>
        /// begin transaction which reset the model. 
        /// Can only be called from the owner the owner thread
        /// </summary>
        /// <returns></returns>
        public Transaction BeginReset()
        {
            var localInterceptor = Interceptor;
            if (localInterceptor == null)
                return Transaction.Empty;

            if (localInterceptor.threadId == Thread.CurrentThread.ManagedThreadId)
                return Transaction.Empty;//do the work directly

            return new ResetTransaction(localInterceptor, ContextSetting);
        }
        /// <summary>
        /// default reset implementation
        /// </summary>
        public virtual void Reset()
        {
            // The null check sits inside the using, so the reset transaction is still disposed
            // when there are no settings.
            using (BeginReset())
            {
                if (SettingList == null)
                    return;

                for (int ii = 0; ii < SettingList.Count; ii++)
                {
                    SettingList[ii].Reset();
                }
            }
        }
        /// <summary>
        /// duplicate a model instance
        /// </summary>
        /// <returns></returns>
        public IModel Duplicate()
        {
            // The copy is created through the type cache for the same type index, so CopyFrom's
            // type check passes.
            var model = TypeCache.GetItem(TypeIndex).CreateInstance() as IModel;
            model.CopyFrom(this);
            return model;
        }
        /// <summary>
        /// default implementation.
        /// when sub type has special property which need adjust in a transaction, the copyfrom method need to be overrided
        /// </summary>
        /// <param name="source"></param>
        public virtual void CopyFrom(IModel source)
        {
            if (source == null)
                throw new ArgumentNullException("source");

            // Copying a model onto itself returns before any transaction is opened.
            if (ReferenceEquals(this, source))
                return;

            // Settings are paired by index, which holds only for the same type. Reading TypeIndex
            // on either side may resolve that side's settings.
            if (this.TypeIndex != source.TypeIndex)
                throw new ArgumentOutOfRangeException("source");

            using (BeginEdit())
            {
                // If either side has no setting list, nothing is copied and no error is raised.
                if (SettingList == null || source.SettingList == null)
                    return;

                for (int ii = 0; ii < SettingList.Count; ii++)
                {
                    SettingList[ii].CopyFrom(source.SettingList[ii]);
                }
            }
        }
        /// <summary>
        /// when the model is updated by the owner directly, 
        /// the interceptor will not be aware of the change made by the owner,
        /// so use this method to notify host.
        /// </summary>
        /// <param name="outterSetting">This is required only by a Linked model.</param>
        public virtual void CompleteTransaction(Setting outterSetting)
        {
            // Without an interceptor there is no host to notify.
            if (Interceptor != null)
                Interceptor.Couple(outterSetting);
        }
        #region IServiceProvider implementation

        public virtual object GetService(Type serviceType)
        {
            // Services are reachable only while the model is activated. Before activation, lookups
            // return null, and AddService and RemoveService do nothing.
            if (Interceptor == null)
                return null;

            return Interceptor.GetService(serviceType);
        }
        public virtual void AddService(Type serviceType, Object serviceInstance)
        {
            if (Interceptor == null)
                return;

            Interceptor.AddService(serviceType, serviceInstance);
        }
        public virtual void RemoveService(Type serviceType)
        {
            if (Interceptor == null)
                return;

            Interceptor.RemoveService(serviceType);
        }
        #endregion
        #region INotifyPropertyChanged members

        public void OnPropertyChanged(string propertyName)
        {
            // The handler is copied first, so an unsubscribe on another thread between the check
            // and the call cannot cause a null reference.
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Raises change notification for the specified property.
        /// </summary>
        /// <typeparam name="TProperty">The type of the property.</typeparam>
        /// <param name="property">A lambda expression representing the property to raise change notification for.</param>
        public void NotifyOfPropertyChange<TProperty>(Expression<Func<TProperty>> property)
        {
            OnPropertyChanged(GetMemberInfo(property).Name);
        }


        /// <summary>
        /// Returns the properties in an expression tree.
        /// </summary>
        /// <param name="expression">The expression tree.</param>
        public static System.Reflection.MemberInfo GetMemberInfo(Expression expression)
        {
            var lambdaExpression = (LambdaExpression)expression;

            // A conversion such as boxing wraps the member access in a UnaryExpression, so the
            // operand is unwrapped to reach the member.
            UnaryExpression unaryExpression = lambdaExpression.Body as UnaryExpression;
            if (unaryExpression != null)
            {
                MemberExpression memberExpression = unaryExpression.Operand as MemberExpression;
                return memberExpression.Member;
            }

            MemberExpression memberExp = lambdaExpression.Body as MemberExpression;
            if (memberExp != null)
            {
                return memberExp.Member;
            }

            MethodCallExpression methodCallExpression = lambdaExpression.Body as MethodCallExpression;
            if (methodCallExpression != null)
            {
                return methodCallExpression.Method;
            }

            // Any other body shape yields null.
            return null;
        }
        #endregion
        /// <summary>
        /// Test is a method is executing in a ReadCommand
        /// If so the synchronous invocation will execute
        /// without become involved in the infrastructure
        /// being a standard method call.
        /// </summary>
        public void NotifyOfMethodInvocation(Expression<Action> expression)
        {
            var methodInfo = GetMethodInfo(expression);
            if (methodInfo == null)
                return;

            // The block is empty on purpose: only creating and disposing the transaction has an
            // effect. On the interceptor's thread that transaction is Empty.
            using (BeginEdit(methodInfo))
            {
            }
        }
        /// <summary>
        /// Returns the method in an expression tree.
        /// </summary>
        /// <param name="expression">The expression tree.</param>
        public static System.Reflection.MethodInfo GetMethodInfo(Expression expression)
        {
            var lambdaExpression = (LambdaExpression)expression;

            MethodCallExpression methodCallExpression = lambdaExpression.Body as MethodCallExpression;
            if (methodCallExpression != null)
            {
                return methodCallExpression.Method;
            }

            return null;
        }
        #region Create Setting

        public static Int32Setting CreateSetting<T>(Expression<Func<T, int>> propertyExpression)
           where T : ModelBase
        {
            // The body must be a direct member access such as x => x.Count. The member's name
            // becomes the setting name and should match a property of the model.
            var xMember = propertyExpression.Body as MemberExpression;
            return new Int32Setting(xMember.Member.Name);
        }
        public static Int64Setting CreateSetting<T>(Expression<Func<T, long>> propertyExpression)
            where T : ModelBase
        {
            var xMember = propertyExpression.Body as MemberExpression;
            return new Int64Setting(xMember.Member.Name);
        }
        public static DoubleSetting CreateSetting<T>(Expression<Func<T, double>> propertyExpression)
            where T : ModelBase
        {
            var xMember = propertyExpression.Body as MemberExpression;
            return new DoubleSetting(xMember.Member.Name);
        }
        public static BoolSetting CreateSetting<T>(Expression<Func<T, bool>> propertyExpression)
            where T : ModelBase
        {
            var xMember = propertyExpression.Body as MemberExpression;
            return new BoolSetting(xMember.Member.Name);
        }
        public static StringSetting CreateSetting<T>(Expression<Func<T, string>> propertyExpression)
            where T : ModelBase
        {
            var xMember = propertyExpression.Body as MemberExpression;
            return new StringSetting(xMember.Member.Name);
        }
        public static EnumSetting<TEnum> CreateSetting<T, TEnum>(Expression<Func<T, TEnum>> propertyExpression)
            where T : ModelBase
            where TEnum : struct
        {
            var member = propertyExpression.Body as MemberExpression;
            return new EnumSetting<TEnum>(member.Member.Name);
        }
        public static Setting<TSubModel> CreateModelSetting<T, TSubModel>(Expression<Func<T, TSubModel>> propertyExpression)
            where T : IModel
            where TSubModel : IModel
        {
            var xMember = propertyExpression.Body as MemberExpression;
            return new Setting<TSubModel>(xMember.Member.Name);
        }

        #endregion
        public virtual void Close()
        {

        }
    }
}
