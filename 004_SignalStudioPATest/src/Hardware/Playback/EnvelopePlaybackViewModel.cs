namespace SignalStudio.Hardware.Playback
{
    using System.Threading.Tasks;
    using SignalStudio.Hardware.EnvelopePlayback;

    /// <summary>
    /// View model of an envelope playback (the view of <see cref="AwgEnvelopePlaybackModel"/> and
    /// <see cref="SGEnvelopePlaybackModel"/>): connects the envelope playback model in the background.
    /// </summary>
    public class EnvelopePlaybackViewModel
    {
        public EnvelopePlaybackModel Model { get; private set; }

        public bool IsConnecting { get; private set; }

        public EnvelopePlaybackViewModel(EnvelopePlaybackModel envelopePlaybackModel)
        {
            Model = envelopePlaybackModel;
        }

        /// <summary>
        /// Starts connecting when the envelope playback model is not connected; returns whether it is connected.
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
        /// Connects the envelope playback model in the background; its application's log tells a failure.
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
