using System;
using System.Collections.Generic;
using System.Linq;

namespace SignalStudio
{
    /// <summary>
    /// The connection data of an instrument: its address, whether it answered, its identity and its installed options,
    /// as read from the instrument by the most recent <see cref="UpdateConnection"/>.
    /// </summary>
    [Serializable]
    [System.Reflection.Obfuscation(Exclude = true)]
    public class HardwareResource
    {
        #region Private Fields

        private string address = string.Empty;
        private readonly Dictionary<string, object> data = new Dictionary<string, object>();

        #endregion

        #region Constructors

        /// <summary>
        /// Constructor
        /// </summary>
        public HardwareResource()
        {
            // Starts disconnected, with every identity field set to an empty string rather than
            // null.
            this.ClearData();
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or sets the address of the instrument. A different address clears the data read from the previous one.
        /// </summary>
        public string Address
        {
            get
            {
                return this.address;
            }
            set
            {
                // Null is stored as an empty string. An identical address keeps Data and the
                // identity fields, because the ordinal compare finds no change.
                var newAddress = value ?? string.Empty;
                if (!string.Equals(this.address, newAddress, StringComparison.Ordinal))
                {
                    this.address = newAddress;
                    this.ClearData();
                }
            }
        }

        /// <summary>
        /// Gets whether the instrument answered the most recent <see cref="UpdateConnection"/>.
        /// </summary>
        public bool Connected { get; private set; }

        /// <summary>
        /// Gets the answer of the instrument to "*IDN?".
        /// </summary>
        public string Identity { get; private set; }

        /// <summary>
        /// Gets the model number of the instrument (the second field of its identity).
        /// </summary>
        public string ModelNumber { get; private set; }

        /// <summary>
        /// Gets the serial number of the instrument (the third field of its identity).
        /// </summary>
        public string SerialNumber { get; private set; }

        /// <summary>
        /// Gets the firmware revision of the instrument (the fourth field of its identity).
        /// </summary>
        public string FirmwareRevision { get; private set; }

        /// <summary>
        /// Gets the comma separated internal options of the instrument, for example "002,12G,14B".
        /// </summary>
        public string Options { get; private set; }

        /// <summary>
        /// Gets the comma separated external options (licenses) of the instrument.
        /// </summary>
        public string ExtOptions { get; private set; }

        /// <summary>
        /// Gets or sets the position of the instrument among the instruments used together, for example in a synchronization.
        /// </summary>
        public int Index { get; set; }

        /// <summary>
        /// Gets the data that the applications keep about the connected instrument.
        /// </summary>
        public IDictionary<string, object> Data
        {
            get
            {
                return this.data;
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Reads the identity and the options of the instrument. When the instrument does not answer, the data is cleared
        /// and <see cref="Connected"/> is false.
        /// </summary>
        /// <param name="instrument">The instrument at the address of this resource.</param>
        public virtual void UpdateConnection(Instrument instrument)
        {
            if (instrument == null)
            {
                throw new ArgumentNullException("instrument");
            }

            // Assigned before the query, so a new address clears data read from the previous
            // instrument even when this query then fails.
            this.Address = instrument.Address;

            try
            {
                string identity = instrument.Query("*IDN?");
                // An empty answer counts as not connected.
                if (string.IsNullOrEmpty(identity))
                {
                    this.ClearData();
                    return;
                }

                this.Identity = identity.Trim();

                // The answer is split on commas. For "A,B,C,D", B becomes the model number, C the
                // serial number and D the firmware revision. Missing fields become empty strings.
                string[] elements = this.Identity.Split(new char[] { ',' });
                this.ModelNumber = elements.Length > 1 ? elements[1].Trim() : string.Empty;
                this.SerialNumber = elements.Length > 2 ? elements[2].Trim() : string.Empty;
                this.FirmwareRevision = elements.Length > 3 ? elements[3].Trim() : string.Empty;

                this.Options = instrument.GetOptions() ?? string.Empty;
                this.ExtOptions = instrument.GetExternalOptions() ?? string.Empty;
                // Connected is set last, so it is true only after identity and both option lists
                // have been read.
                this.Connected = true;
            }
            catch (InstrumentConnectionException)
            {
                this.ClearData();
            }
        }

        /// <summary>
        /// Clears the data read from the instrument; the resource is no longer connected.
        /// </summary>
        public virtual void ClearData()
        {
            this.Connected = false;
            this.Identity = string.Empty;
            this.ModelNumber = string.Empty;
            this.SerialNumber = string.Empty;
            this.FirmwareRevision = string.Empty;
            this.Options = string.Empty;
            this.ExtOptions = string.Empty;
            // Data is cleared too, so values kept for one instrument never survive a disconnect or
            // an address change.
            this.data.Clear();
        }

        /// <summary>
        /// Checks whether an option is installed.
        /// </summary>
        /// <param name="option">The option, for example "UNW".</param>
        public virtual bool Has(string option)
        {
            if (string.IsNullOrEmpty(option))
            {
                return false;
            }

            // Options are compared case-insensitively after trimming, so " unw" matches "UNW".
            return Split(this.Options).Contains(option.Trim(), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Checks whether any of the options is installed. Each item may be a comma separated list, for example "652,654".
        /// </summary>
        public virtual bool HasAny(params string[] options)
        {
            if (options == null)
            {
                return false;
            }

            // Null gives false. Each item is split, so HasAny("652,654") is true when either
            // option is installed.
            return options.SelectMany(x => Split(x)).Any(x => this.Has(x));
        }

        /// <summary>
        /// Checks that at least one of the comma separated options is installed.
        /// </summary>
        /// <param name="options">The comma separated options, for example "12G, 14B".</param>
        /// <param name="throwException">Throw an <see cref="InvalidInstrumentException"/> when none is installed.</param>
        /// <returns>An empty string when one of the options is installed; otherwise the message telling what is missing.</returns>
        public virtual string CheckAny(string options, bool throwException)
        {
            var list = Split(options).ToArray();
            // An empty or null list requires nothing and passes.
            if (list.Length == 0 || list.Any(x => this.Has(x)))
            {
                return string.Empty;
            }

            // ModelNumber is empty when the resource is not connected, so the message then starts
            // with " needs".
            string message = list.Length == 1
                ? string.Format("{0} needs option {1}.", this.ModelNumber, list[0])
                : string.Format("{0} needs one of the options {1}.", this.ModelNumber, string.Join(", ", list));

            if (throwException)
            {
                throw new InvalidInstrumentException(message);
            }

            return message;
        }

        /// <summary>
        /// Checks that all the comma separated options are installed.
        /// </summary>
        /// <param name="options">The comma separated options, for example "OCXO,MEM".</param>
        /// <param name="throwException">Throw an <see cref="InvalidInstrumentException"/> when one is missing.</param>
        /// <returns>An empty string when all the options are installed; otherwise the message telling what is missing.</returns>
        public virtual string CheckAll(string options, bool throwException)
        {
            // Every missing option is listed, not only the first. An empty or null list passes.
            var missing = Split(options).Where(x => !this.Has(x)).ToArray();
            if (missing.Length == 0)
            {
                return string.Empty;
            }

            string message = missing.Length == 1
                ? string.Format("{0} needs option {1}.", this.ModelNumber, missing[0])
                : string.Format("{0} needs the options {1}.", this.ModelNumber, string.Join(", ", missing));

            if (throwException)
            {
                throw new InvalidInstrumentException(message);
            }

            return message;
        }

        #endregion

        #region Static Methods

        /// <summary>
        /// Splits on commas and trims spaces and double quotes. Empty items are dropped, so "\"002,
        /// 12G,,14B\"" gives 002, 12G and 14B.
        /// </summary>
        private static IEnumerable<string> Split(string options)
        {
            if (string.IsNullOrEmpty(options))
            {
                return Enumerable.Empty<string>();
            }

            return options.Split(new char[] { ',' })
                          .Select(x => x.Trim(new char[] { ' ', '"' }))
                          .Where(x => x.Length != 0);
        }

        #endregion
    }
}
