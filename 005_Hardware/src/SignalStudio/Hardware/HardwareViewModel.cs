using System.Threading.Tasks;
using Caliburn.Micro;

namespace SignalStudio.Hardware
{
    /// <summary>
    /// View model of a hardware model: connects it in the background and keeps its view up to date.
    /// </summary>
    public class HardwareViewModel : Screen
    {
        public HardwareViewModel(HardwareModel model)
        {
            Model = model;
        }

        public HardwareModel Model { get; private set; }

        public bool IsConnecting { get; private set; }

        /// <summary>
        /// Starts connecting when the model is not connected; returns whether it is connected.
        /// </summary>
        public virtual bool CheckConnection()
        {
            // This only starts a background connect, so the first call on a disconnected model
            // usually returns false.
            if (!Model.IsConnected)
            {
                DoConnect();
            }

            return Model.IsConnected;
        }

        /// <summary>
        /// Updates the view from the model.
        /// </summary>
        public virtual void UpdateGui()
        {
        }

        /// <summary>
        /// Connects the model in the background; its application's log tells a failure.
        /// </summary>
        protected virtual void DoConnect()
        {
            // Blocks a second connect while one is running, and only the continuation clears the
            // flag.
            if (IsConnecting)
            {
                return;
            }

            IsConnecting = true;
            Task.Factory.StartNew(() =>
            {
                // Runs on a pool thread, so this is set there before any model call.
                StaticMethods.UpdateCulture();
                if (Model.Connect())
                {
                    Model.UpdateLocalSettings();
                }
            }).ContinueWith(task =>
            {
                var application = Model.Ancestor<ApplicationBase>();
                if (task.Exception != null && application != null)
                {
                    application.Log.Error(task.Exception.GetBaseException());
                }

                // Reached whether Connect threw or not, so IsConnecting never stays set.
                IsConnecting = false;
                // The continuation may run off the UI thread, so the view update is marshalled.
                Execute.OnUIThread(UpdateGui);
            });
        }
    }
}
