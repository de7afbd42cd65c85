using System.ComponentModel;

namespace SignalStudio.PATest.Measurement.ACP
{
    /// <summary>
    /// Holds lower and upper offset powers and their limit-check results for one offset. Every
    /// setter raises PropertyChanged so bound views refresh.
    /// </summary>
    public class AcpOffsetResult : INotifyPropertyChanged
    {
        //lower offset relative power
        private double lowerOffsetRelativePower;
        // lower offset absolute power
        private double lowerOffsetAbsolutePower;
        //upper offset relative power
        private double upperOffsetRelativePower;
        // upper offset absolute power
        private double upperOffsetAbsolutePower;

        // the relative limit check result of lower offset
        private double lowerOffsetRelativeLimitResult;
        // the absolute limit check result of lower offset
        private double lowerOffsetAbsoluteLimitResult;
        // the relative limit check result of upper offset
        public double upperOffsetRelativeLimitResult;
        // the absolute limit check result of upper offset
        private double upperOffsetAbsoluteLimitResult;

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
            // The event is null until a handler subscribes, so this check avoids a
            // NullReferenceException.
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// default constructor
        /// </summary>
        public AcpOffsetResult()
        {
            // All eight values stay at 999 until ParseResult overwrites them.
            LowerOffsetRelativePower = 999;
            LowerOffsetAbsolutePower = 999;
            UpperOffsetRelativePower = 999;
            UpperOffsetAbsolutePower = 999;
            LowerOffsetRelativeLimitResult = 999;
            LowerOffsetAbsoluteLimitResult = 999;
            UpperOffsetRelativeLimitResult = 999;
            UpperOffsetAbsoluteLimitResult = 999;
        }

        /// <summary>
        /// parse acp trigger and result infomation
        /// </summary>
        /// <param name="ACP_2_result">the measurement result of ACP:Measure? command</param>
        /// <param name="offsetIndex">the index of the offset</param>
        /// <param name="ACP_3_result">the limit check result of ACP:LTEFDd:LCheck? command</param>
        public void ParseResult(double[] ACP_2_result, int offsetIndex, double[] ACP_3_result)
        {
            // Offset data starts at index 24 of ACP_2_result, with four entries per offset: lower
            // relative, lower absolute, upper relative, upper absolute. offsetIndex 1 reads
            // indices 28 to 31. The array needs at least 28 + offsetIndex * 4 entries or
            // IndexOutOfRangeException is thrown.
            LowerOffsetRelativePower = ACP_2_result[24 + offsetIndex * 4];
            LowerOffsetAbsolutePower = ACP_2_result[25 + offsetIndex * 4];
            UpperOffsetRelativePower = ACP_2_result[26 + offsetIndex * 4];
            UpperOffsetAbsolutePower = ACP_2_result[27 + offsetIndex * 4];

            // ACP_3_result has no leading block. It holds four entries per offset in the same
            // order, so offsetIndex 1 reads indices 4 to 7. The int cast truncates toward zero
            // (0.9 becomes 0, -1.5 becomes -1) before the value is stored back as double.
            LowerOffsetRelativeLimitResult = (int)ACP_3_result[offsetIndex * 4];
            LowerOffsetAbsoluteLimitResult = (int)ACP_3_result[offsetIndex * 4 + 1];
            UpperOffsetRelativeLimitResult = (int)ACP_3_result[offsetIndex * 4 + 2];
            UpperOffsetAbsoluteLimitResult = (int)ACP_3_result[offsetIndex * 4 + 3];
        }

        /// <summary>
        /// The relative power of lower offset
        /// </summary>
        public double LowerOffsetRelativePower
        {
            get
            {
                return lowerOffsetRelativePower;
            }

            set 
            { 
                // The field is assigned before notifying; reversing the order would let handlers
                // read the old value.
                lowerOffsetRelativePower = value;  
                OnPropertyChanged("LowerOffsetRelativePower");
            }
        }

        /// <summary>
        /// The absolute power of lower offset
        /// </summary>
        public double LowerOffsetAbsolutePower
        {
            get
            {
                return lowerOffsetAbsolutePower;
            }

            set 
            { 
                lowerOffsetAbsolutePower = value;  
                OnPropertyChanged("LowerOffsetAbsolutePower");
            }
        }

        /// <summary>
        /// The relative power of upper offset
        /// </summary>
        public double UpperOffsetRelativePower
        {
            get
            {
                return upperOffsetRelativePower;
            }

            set 
            { 
                upperOffsetRelativePower = value;  
                OnPropertyChanged("UpperOffsetRelativePower");
            }
        }

        /// <summary>
        /// The absolute power of upper offset
        /// </summary>
         public double UpperOffsetAbsolutePower
        {
            get
            {
                return upperOffsetAbsolutePower;
            }

            set 
            { 
                upperOffsetAbsolutePower = value;  
                OnPropertyChanged("UpperOffsetAbsolutePower");
            }
        }

        /// <summary>
        /// The relative limit check result of lower offset
        /// </summary>
        public double LowerOffsetRelativeLimitResult
        {
            get
            {
                return lowerOffsetRelativeLimitResult;
            }

            set 
            { 
                lowerOffsetRelativeLimitResult = value;  
                OnPropertyChanged("LowerOffsetRelativeLimitResult");
            }
        }

        /// <summary>
        /// The absolute limit check result of lower offset
        /// </summary>
        public double LowerOffsetAbsoluteLimitResult
        {
            get
            {
                return lowerOffsetAbsoluteLimitResult;
            }

            set 
            { 
                lowerOffsetAbsoluteLimitResult = value;  
                OnPropertyChanged("LowerOffsetAbsoluteLimitResult");
            }
        }

        /// <summary>
        /// The relative limit check result of upper offset
        /// </summary>
        public double UpperOffsetRelativeLimitResult
        {
            get
            {
                return upperOffsetRelativeLimitResult;
            }

            set 
            { 
                upperOffsetRelativeLimitResult = value;  
                OnPropertyChanged("UpperOffsetRelativeLimitResult");
            }
        }

        /// <summary>
        /// The absolute limit check result of upper offset
        /// </summary>
        public double UpperOffsetAbsoluteLimitResult
        {
            get
            {
                return upperOffsetAbsoluteLimitResult;
            }

            set 
            { 
                upperOffsetAbsoluteLimitResult = value;  
                OnPropertyChanged("UpperOffsetAbsoluteLimitResult");
            }
        }

    }
}
