namespace SignalStudio
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Defines the event data of ValueChanged event of <see cref="Setting"/> class.
    /// </summary>
    public class ValueChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Gets the <see cref="Setting"/> instance.
        /// </summary>
        public Setting Setting { get; private set; }

        /// <summary>
        /// Gets the data collection to pass the extensible data.
        /// </summary>
        public IDictionary<string, object> Data { get; private set; }

        /// <summary>
        /// Initializes a new instance of the ValueChangedEventArgs class.
        /// </summary>
        /// <param name="setting">The <see cref="Setting"/> instance.</param>
        public ValueChangedEventArgs(Setting setting)
        {
            // Setting stays null when the parameterless constructor is used.
            this.Setting = setting;
            // Data is never null, and each instance gets its own dictionary, so handlers can add
            // entries without checking.
            Data = new Dictionary<string, object>();
        }

        /// <summary>
        /// Initializes a new instance of the ValueChangedEventArgs class.
        /// </summary>
        public ValueChangedEventArgs()
        {
            Data = new Dictionary<string, object>();
        }
    }
}
