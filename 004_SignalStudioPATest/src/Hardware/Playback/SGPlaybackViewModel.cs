namespace SignalStudio.Hardware.Playback
{
    using System.Threading.Tasks;

    /// <summary>
    /// View model of an RF signal generator playback (the view of <see cref="SGPlaybackModel"/>): connects the
    /// playback model in the background.
    /// </summary>
    public class SGPlaybackViewModel
    {
        public PlaybackModel Model { get; private set; }

        public bool IsConnecting { get; private set; }

        public SGPlaybackViewModel(PlaybackModel playbackModel)
        {
            Model = playbackModel;
        }

        /// <summary>
        /// Starts connecting when the playback model is not connected; returns whether it is connected.
        /// </summary>
        public virtual bool CheckConnection()
        {
            if (Model.IsConnected == false)
            {
                DoConnect();
            }
            return Model.IsConnected;
        }

        /// <summary>
        /// Connects the playback model in the background; its application's log tells a failure.
        /// </summary>
        protected virtual void DoConnect()
        {
            if (IsConnecting)
                return;

            IsConnecting = true;

            Task.Factory.StartNew(() =>
            {
                StaticMethods.UpdateCulture();

                if (Model.Connect())
                {
                    Model.UpdateLocalSettings();
                }
            }).ContinueWith(task =>
            {
                if (task.Exception != null)
                {
                    var application = Model.Ancestor<ApplicationBase>();
                    if (application != null)
                    {
                        application.Log.Error(task.Exception.GetBaseException());
                    }
                }

                IsConnecting = false;
            });
        }
    }
}
