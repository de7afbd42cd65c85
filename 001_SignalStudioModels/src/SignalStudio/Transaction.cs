/*
 * Models transactions on an Interceptor. A SyncTransaction takes the interceptor's monitor,
 * records the current thread and registers itself as the active transaction. Disposing it notifies
 * the setting's owner and then restores the idle state and releases the lock. Subclasses set the
 * option to Reset or store the method and arguments being applied.
 */
using System.Reflection;

namespace SignalStudio
{
    public class Transaction : System.IDisposable
    {
        public TransactionOption Option { get; set; }
        public object OldValue { get; set; }
        public MethodInfo CurrentMethod { get; internal set; }
        public object[] Parameters { get; set; }

        /// <summary>
        /// Shared idle instance that SyncTransaction.Dispose restores as the interceptor's
        /// transaction.
        /// </summary>
        public static Transaction Empty = new Transaction();

        public Transaction()
        { }

        public virtual void Dispose()
        { }
    }

    public class SyncTransaction : Transaction
    {
        public Interceptor Interceptor { get; private set; }
        public Setting Setting { get; private set; }

        public SyncTransaction(Interceptor interceptor, Setting setting)
        {
            Interceptor = interceptor;
            Setting = setting;
            // Blocks until no other thread holds the interceptor; Dispose must run on this same
            // thread, since Monitor.Exit from another thread throws.
            System.Threading.Monitor.Enter(interceptor);
            interceptor.threadId = System.Threading.Thread.CurrentThread.ManagedThreadId;
            Option = TransactionOption.Edit;
            Interceptor.Transaction = this;
        }

        public override void Dispose()
        {
            // The finally block releases the lock and resets state even if CompleteTransaction
            // throws.
            try
            {
                if (Setting.Owner != null)
                {
                    Setting.Owner.CompleteTransaction(Setting);
                }
            }
            finally
            {
                Option = TransactionOption.Empty;
                Interceptor.Transaction = Transaction.Empty;
                Interceptor.threadId = -1;
                System.Threading.Monitor.Exit(Interceptor);
            }
        }
    }

    public class ResetTransaction : SyncTransaction
    {
        public ResetTransaction(Interceptor interceptor, Setting setting)
            : base(interceptor, setting)
        {
            // Runs after the base constructor, replacing its Edit option with Reset.
            Option = TransactionOption.Reset;
        }

        public override void Dispose()
        {
            base.Dispose();
        }
    }

    public class MethodTransaction : SyncTransaction
    {
        public MethodTransaction(Interceptor interceptor, Setting setting, MethodInfo currentMethod, object[] arguments)
            : base(interceptor, setting)
        {
            Option = TransactionOption.Edit;
            CurrentMethod = currentMethod;
            Parameters = arguments;
        }

        public override void Dispose()
        {
            base.Dispose();
            // Cleared only after base.Dispose, so CompleteTransaction can still read the method
            // and arguments.
            CurrentMethod = null;
            Parameters = null;
        }
    }
}
