// Stand-in for the hardware object model of the Keysight 89600 VSA .NET API (Agilent.SA.Vsa.Hardware,
// HardwareConfiguration, HardwareGroup, HardwareInstrument, InstrumentId and their collections): named hardware
// configurations, each a group of instruments given by VISA address. Applying a group connects its instruments;
// an instrument on a VISA address is reached through the project's SignalAnalyzer driver (the instrument simulator
// here) and must identify as an analyzer or oscilloscope; a user-defined "USR::" source has no instrument behind it.
// The VSA starts with one simulated configuration.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using SignalStudio;

namespace Agilent.SA.Vsa
{
    public class Hardware
    {
        internal const string SimulatedName = "Simulated Hardware";

        internal Hardware()
        {
            Configurations = new HardwareConfigurationCollection();
            Simulated = new HardwareConfiguration(SimulatedName, true);
            Configurations.Add(Simulated);
        }

        public HardwareConfigurationCollection Configurations { get; private set; }

        internal HardwareConfiguration Simulated { get; private set; }

        /// <summary>
        /// Looks again for the instruments of the configurations: each applied instrument that is not connected is
        /// connected when it answers; one that does not answer stays disconnected.
        /// </summary>
        public void Discover()
        {
            foreach (var configuration in Configurations)
            {
                foreach (var group in configuration.Groups)
                {
                    foreach (var instrument in group.Instruments)
                    {
                        try
                        {
                            instrument.Connect();
                        }
                        catch (Exception)
                        {
                            instrument.Disconnect();
                        }
                    }
                }
            }
        }
    }

    public class HardwareConfigurationCollection : IEnumerable<HardwareConfiguration>
    {
        private readonly List<HardwareConfiguration> items = new List<HardwareConfiguration>();

        internal HardwareConfigurationCollection()
        {
        }

        internal event Action<HardwareConfiguration> Removed;

        /// <summary>Gets the configuration of a name; null when there is none.</summary>
        public HardwareConfiguration this[string name]
        {
            get { return items.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.Ordinal)); }
        }

        public HardwareConfiguration Create(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("A hardware configuration needs a name.", "name");
            }

            if (this[name] != null)
            {
                throw new ArgumentException("The hardware configuration " + name + " exists.", "name");
            }

            var configuration = new HardwareConfiguration(name, false);
            Add(configuration);
            return configuration;
        }

        public void Remove(string name)
        {
            var configuration = this[name];
            if (configuration == null)
            {
                throw new ArgumentException("There is no hardware configuration " + name + ".", "name");
            }

            Remove(configuration);
        }

        public void Remove(HardwareConfiguration configuration)
        {
            if (configuration == null)
            {
                throw new ArgumentNullException("configuration");
            }

            if (configuration.IsSimulated)
            {
                throw new InvalidOperationException("The simulated hardware configuration cannot be removed.");
            }

            if (items.Remove(configuration))
            {
                configuration.Disconnect();
                if (Removed != null)
                {
                    Removed(configuration);
                }
            }
        }

        internal void Add(HardwareConfiguration configuration)
        {
            items.Add(configuration);
        }

        // enumerates a copy, so that configurations may be removed while enumerating
        public IEnumerator<HardwareConfiguration> GetEnumerator()
        {
            return items.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class HardwareConfiguration
    {
        internal HardwareConfiguration(string name, bool isSimulated)
        {
            Name = name;
            IsSimulated = isSimulated;
            Groups = new HardwareGroupCollection();

            if (isSimulated)
            {
                Groups.Create(new[] { new InstrumentId(InstrumentType.UserDefined, "USR::Simulated") });
                Groups.ApplyChanges();
            }
        }

        public string Name { get; private set; }

        /// <summary>Gets whether this is the VSA's simulated hardware, which has no instrument to take data from.</summary>
        public bool IsSimulated { get; private set; }

        public HardwareGroupCollection Groups { get; private set; }

        /// <summary>Closes the connections to the instruments of this configuration; the next acquisition connects again.</summary>
        public void Disconnect()
        {
            foreach (var group in Groups)
            {
                foreach (var instrument in group.Instruments)
                {
                    instrument.Disconnect();
                }
            }
        }

        // the instrument that acquires the measurement data: the first of the first group
        internal HardwareInstrument Acquirer
        {
            get
            {
                var group = Groups.FirstOrDefault();
                return group == null ? null : group.Instruments.FirstOrDefault();
            }
        }
    }

    public class HardwareGroupCollection : IEnumerable<HardwareGroup>
    {
        private readonly List<HardwareGroup> items = new List<HardwareGroup>();

        internal HardwareGroupCollection()
        {
        }

        public int Count
        {
            get { return items.Count; }
        }

        public HardwareGroup this[int index]
        {
            get { return items[index]; }
        }

        /// <summary>
        /// Adds a group of instruments; they are connected by <see cref="ApplyChanges"/>.
        /// </summary>
        public HardwareGroup Create(InstrumentId[] instruments)
        {
            if (instruments == null || instruments.Length == 0)
            {
                throw new ArgumentException("A hardware group needs instruments.", "instruments");
            }

            var group = new HardwareGroup(instruments);
            items.Add(group);
            return group;
        }

        /// <summary>
        /// Connects the instruments of the groups; fails when an instrument does not answer.
        /// </summary>
        public void ApplyChanges()
        {
            foreach (var group in items)
            {
                foreach (var instrument in group.Instruments)
                {
                    instrument.Connect();
                }
            }
        }

        public IEnumerator<HardwareGroup> GetEnumerator()
        {
            return items.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class HardwareGroup
    {
        internal HardwareGroup(IEnumerable<InstrumentId> ids)
        {
            Instruments = new HardwareInstrumentCollection(ids.Select(x => new HardwareInstrument(x)));
        }

        public HardwareInstrumentCollection Instruments { get; private set; }
    }

    public class HardwareInstrumentCollection : IEnumerable<HardwareInstrument>
    {
        private readonly List<HardwareInstrument> items;

        internal HardwareInstrumentCollection(IEnumerable<HardwareInstrument> instruments)
        {
            items = instruments.ToList();
        }

        public int Count
        {
            get { return items.Count; }
        }

        public HardwareInstrument this[int index]
        {
            get { return items[index]; }
        }

        public IEnumerator<HardwareInstrument> GetEnumerator()
        {
            return items.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// One instrument of a hardware group. An instrument on a VISA address is reached through the SignalAnalyzer driver
    /// of SignalStudio.Models; a user-defined source ("USR::name") has no instrument and gives no data here.
    /// </summary>
    public class HardwareInstrument
    {
        private const string UserDefinedPrefix = "USR::";

        // model numbers of the X-Series and PSA analyzers, PXI analyzers and Infiniium oscilloscopes
        private static readonly string[] SupportedModels = { "N90", "E444", "E445", "M939", "DSO", "MSO", "DSA", "UXR", "EXR", "MXR" };
        private static readonly string[] InfiniiumModels = { "DSO", "MSO", "DSA", "UXR", "EXR", "MXR" };
        private SignalAnalyzer driver;

        internal HardwareInstrument(InstrumentId id)
        {
            Id = id;
            Model = string.Empty;
        }

        public InstrumentId Id { get; private set; }

        /// <summary>Gets the model number that the instrument reported (its identity's second field), or the name of a user-defined source.</summary>
        public string Model { get; private set; }

        internal bool IsUserDefined
        {
            get { return Id.Address.StartsWith(UserDefinedPrefix, StringComparison.OrdinalIgnoreCase); }
        }

        // an Infiniium oscilloscope rather than an analyzer, by its model number
        internal bool IsInfiniium
        {
            get
            {
                return InfiniiumModels.Any(x => Model.StartsWith(x, StringComparison.OrdinalIgnoreCase));
            }
        }

        internal void Connect()
        {
            if (IsUserDefined)
            {
                Model = Id.Address.Substring(UserDefinedPrefix.Length);
                return;
            }

            if (driver == null)
            {
                driver = new SignalAnalyzer(Id.Address);
            }

            var identity = driver.Query("*IDN?");
            var fields = identity.Split(',');
            if (fields.Length < 2)
            {
                driver.Close();
                driver = null;
                throw new InvalidOperationException("The instrument at " + Id.Address + " did not identify itself.");
            }

            var model = fields[1].Trim();
            if (!SupportedModels.Any(x => model.StartsWith(x, StringComparison.OrdinalIgnoreCase)))
            {
                driver.Close();
                driver = null;
                throw new InvalidOperationException("The instrument at " + Id.Address + " is a " + model + ", not a signal analyzer or oscilloscope that the 89600 VSA acquires from.");
            }

            Model = model;
        }

        internal void Disconnect()
        {
            if (driver != null)
            {
                driver.Close();
                driver = null;
            }
        }

        /// <summary>
        /// Gets the driver of the connected instrument, connecting first when needed.
        /// </summary>
        internal SignalAnalyzer Driver()
        {
            if (IsUserDefined)
            {
                throw new InvalidOperationException("The source " + Id.Address + " is user-defined: there is no instrument to take data from.");
            }

            if (driver == null)
            {
                Connect();
            }

            return driver;
        }
    }

    public class InstrumentId
    {
        public InstrumentId(InstrumentType type, string address)
        {
            Type = type;
            Address = address ?? string.Empty;
        }

        internal InstrumentType Type { get; private set; }

        public string Address { get; private set; }

        public static bool operator ==(InstrumentId left, InstrumentId right)
        {
            if (ReferenceEquals(left, right))
            {
                return true;
            }

            if (ReferenceEquals(left, null) || ReferenceEquals(right, null))
            {
                return false;
            }

            return left.Type == right.Type && string.Equals(left.Address, right.Address, StringComparison.OrdinalIgnoreCase);
        }

        public static bool operator !=(InstrumentId left, InstrumentId right)
        {
            return !(left == right);
        }

        public override bool Equals(object obj)
        {
            return this == obj as InstrumentId;
        }

        public override int GetHashCode()
        {
            return Type.GetHashCode() ^ StringComparer.OrdinalIgnoreCase.GetHashCode(Address);
        }
    }
}
