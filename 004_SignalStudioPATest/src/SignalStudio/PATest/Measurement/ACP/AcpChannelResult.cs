namespace SignalStudio.PATest.Measurement.ACP
{
    using System.ComponentModel;
    /// <summary>
    /// Holds relative and absolute power for one channel. Each property setter raises
    /// PropertyChanged; assigning the public fields directly raises nothing.
    /// </summary>
    public class AcpChannelResult : INotifyPropertyChanged
    {
        /// <summary>
        /// channel relative power
        /// </summary>
        public double channelRelativePower;
        /// <summary>
        /// channel absolute power
        /// </summary>
        public double channelAbsolutePower;

        /// <summary>
        /// Implements INotifyPropertyChanged interface
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Property Changed
        /// </summary>
        /// <param name="propertyName">the name of the changed property</param>
        public void OnPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// default constructor
        /// </summary>
        public AcpChannelResult()
        {
            // 999 is the value held until ParseResult runs. No handler can be attached yet during
            // construction.
            ChannelRelativePower = 999;
            ChannelAbsolutePower = 999;
        }

        /// <summary>
        /// parse acp trigger and result infomation
        /// </summary>
        /// <param name="ACP_2_result">the measurement result of ACP:Measure? command</param>
        /// <param name="channelIndex">the index of channel</param>
        public void ParseResult(double[] ACP_2_result, int channelIndex)
        {
            // Two entries per channel, relative then absolute, so channelIndex 2 reads indices 4
            // and 5. A shorter array throws IndexOutOfRangeException.
            ChannelRelativePower = ACP_2_result[channelIndex * 2];
            ChannelAbsolutePower = ACP_2_result[1 + channelIndex * 2];

        }


        /// <summary>
        /// channel relative power
        /// </summary>
        public double ChannelRelativePower
        {
            get
            {
                return channelRelativePower;
            }

            set
            {
                // Assign before notifying, so handlers that read the property get the new value.
                channelRelativePower = value;
                OnPropertyChanged("ChannelRelativePower");
            }
        }

        /// <summary>
        /// channel absolute power
        /// </summary>
        public double ChannelAbsolutePower
        {
            get
            {
                return channelAbsolutePower;
            }

            set
            {
                channelAbsolutePower = value;
                OnPropertyChanged("ChannelAbsolutePower");
            }
        }

    }
}
