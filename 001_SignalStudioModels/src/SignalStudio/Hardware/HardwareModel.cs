/*
 * Supplies the base for hardware models. It holds identity and channel settings, a Selected flag
 * used for multi-source exclusivity, and per-type local settings that keep a recent-address
 * history for each sub-instrument. Reset creates and recalls those local settings and hooks the
 * address history into SCPI address editors. UpdateLocalSettings later pushes the addresses now
 * connected to the front of each history and saves it. The model also keeps a lazily filled engine
 * cache keyed by type, which subclasses populate through InitializeEngines or AddEngine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Configuration;
using System.IO;
using System.Reflection;
using SignalStudio;
using Newtonsoft.Json;

namespace SignalStudio.Hardware
{
    // Hardware Abstraction Layer Desing.
    public abstract class HardwareModel : ModelBase
    {
        // Model Setting must Reset before use these setting name in uI.
        public StringSetting NameSetting = new StringSetting("Name")
                                            .Resettable(false);

        /// <summary>
        /// Read-only label that copies along with the model but survives Reset, like the other
        /// identity settings below.
        /// </summary>
        public StringSetting DisplayNameSetting = new StringSetting("DisplayName")
                                            .ReadOnly()
                                            .Resettable(false)
                                            .Copyable();

        public Int32Setting SequenceSetting = new Int32Setting("Sequence")
                                            .ReadOnly()
                                            .Resettable(false)
                                            .Copyable();

        /// <summary>
        /// Starts at one channel; MultiChannelEnabled turns true only when this holds a value above
        /// one.
        /// </summary>
        public Int32Setting NumberOfChannelsSetting = new Int32Setting("NumberOfChannels")
                                            .ReadOnly()
                                            .Init(1)
                                            .Resettable(false)
                                            .Copyable();

        /// <summary>
        /// Zero-based channel index, which is also part of the local settings file name that Reset
        /// builds.
        /// </summary>
        public Int32Setting ChannelIndexSetting = new Int32Setting("ChannelIndex")
                                            .ReadOnly()
                                            .Init(0)
                                            .Resettable(false)
                                            .Copyable();
        // MultiSourceMode
        public BoolSetting SelectedSetting = new BoolSetting("Selected")
                                            .Init(false)
                                            .Visible(false)
                                            .Serializable()
                                            .Resettable();

        [JsonIgnore]
        public string Name
        {
            get { return NameSetting.Value; }
            set { NameSetting.Value = value; }
        }

        [JsonIgnore]
        public string DisplayName
        {
            get { return DisplayNameSetting.Value; }
            set { DisplayNameSetting.Value = value; }
        }

        [JsonIgnore]
        public int Sequence
        {
            get { return SequenceSetting.Value; }
            set { SequenceSetting.Value = value; }
        }

        public int NumberOfChannels
        {
            get { return NumberOfChannelsSetting.Value; }
            set { NumberOfChannelsSetting.Value = value; }
        }

        public int ChannelIndex
        {
            get { return ChannelIndexSetting.Value; }
            set { ChannelIndexSetting.Value = value; }
        }

        /// <summary>
        /// Derived from the channel count: 1 gives false, and 2 or more gives true.
        /// </summary>
        public virtual bool MultiChannelEnabled
        {
            get { return NumberOfChannels > 1; }
        }

        public bool Selected
        {
            get { return SelectedSetting.Value; }
            set { SelectedSetting.Value = value; }
        }

        [JsonIgnore]
        public HardwareLocalSettings LocalSettings { get; private set; }

        public virtual bool RealtimeEnabled { get; set; }

        /// <summary>
        /// Resolves to the driver of the first sub model, so a model whose SubModels yields nothing
        /// makes First throw; assignments are ignored.
        /// </summary>
        public virtual Instrument Driver
        {
            get { return this.SubModels().First().Driver; }
            set { }
        }

        public abstract bool IsConnected { get; }

        public abstract bool IsScpi { get; }

        // If it is not connected, we build a connection.
        public abstract Connection Build(Connection connection = null); // f"IO Builder" (TCP/IP socket, RF cable loss/Path, Network credentials, ...)

        // Build and Open
        public abstract bool Connect(Connection connection = null);

        public abstract void Disconnect(Connection connection = null);

        public abstract IEnumerable<InstrumentModel> SubModels();

        public abstract object CreateViewModel();

        protected virtual HardwareLocalSettings CreateLocalSettings()
        {
            return new HardwareLocalSettings();
        }

        // For new Localsettings(address history table) which support multi instrument. 
        public override void Reset()
        {
            base.Reset();

            // Local settings are created only on the first Reset, so the channel index and type
            // name in effect at that moment fix the file used from then on.
            if (LocalSettings == null)
            {
                // Load a different Local Settings for different hardware options.
                LocalSettings = CreateLocalSettings();
                // The app-config key ModelNumber chooses the folder; a fixed default is used when
                // the key is absent.
                string modelNumber = ConfigurationManager.AppSettings["ModelNumber"] ?? "N7614B";
                // Example: a model of type FooModel with ChannelIndex 1 gets a file named
                // FooModel1.txt under the model-number folder in local application data, so each
                // type and channel keeps its own history.
                LocalSettings.FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), $@"Keysight\Signal Studio\{modelNumber}\{this.GetType().Name}{ChannelIndex}.txt");
            }
            
            // Recall runs on every Reset, not only the first, so stored addresses are reloaded
            // each time.
            LocalSettings.Recall();

            InstrumentModel[] list = this.SubModels().ToArray();
            // The address table is sized to the sub-model count so that entry i always belongs to
            // sub model i in the loop below and in UpdateLocalSettings.
            LocalSettings.AddressTable.Resize(list.Length);
            for (int i = 0; i < list.Length; i++)
            {
                // Only SCPI hardware gets the recent-address editor; other sub models keep
                // whatever editor they already have.
                if (this.IsScpi)
                {
                    list[i].AddressSetting.Editor = new AddressEditor()
                    {
                        RecentAddresses = LocalSettings.AddressTable[i].Items
                    };
                }
            }
        }

        public virtual void UpdateLocalSettings()
        {
            // Groups the history edits under one transaction named after this method; the finally
            // block disposes it even when Save throws.
            Transaction transaction = BeginEdit(MethodInfo.GetCurrentMethod());
            try
            {
                InstrumentModel[] list = this.SubModels().ToArray();
                // The table is resized again here because the sub-model count can change between
                // Reset and this call.
                LocalSettings.AddressTable.Resize(list.Length);
                for (int i = 0; i < list.Length; i++)
                {
                    InsertAddress(LocalSettings.AddressTable[i].Items, list[i]);
                }
                LocalSettings.Save();
            }
            finally
            {
                if (transaction != null) transaction.Dispose();
            }
        }

        /// <summary>
        /// Keeps a most-recent-first address list. An empty address or a disconnected instrument
        /// leaves the list unchanged. A new address goes to the front and the list is cut to 10
        /// entries. A known address moves to the front. Example: with [A, B, C], connecting to C
        /// gives [C, A, B], and then connecting to D gives [D, C, A, B].
        /// </summary>
        public virtual void InsertAddress(ModelCollection<TextModel> models, InstrumentModel instrumentModel)
        {
            if (string.IsNullOrEmpty(instrumentModel.Address)) return;
            if (!instrumentModel.IsConnected) return;
            // Matching uses string Equals, so addresses that differ only in letter case count as
            // distinct entries.
            TextModel model = models.FirstOrDefault(x => x.Text.Equals(instrumentModel.Address));
            if (model == null)
            {
                models.Insert(0, new TextModel() { Text = instrumentModel.Address });
                models.ClipEnd(10);
            }
            else
            {
                int index = models.IndexOf(model);
                models.Move(index, 0);
            }
        }

        public virtual IEnumerable<Setting> DetailSettings()
        {
            // SubModels is enumerated once for the null check and again for the loop. Settings
            // come out grouped by sub model, in sub-model order, each group in its SortedSettings
            // order.
            if (SubModels() == null) yield break;
            foreach (var instrument in SubModels())
            {
                foreach (Setting setting in instrument.SortedSettings())
                {
                    yield return setting;
                }
            }
        }

        //parent model should override if it uses the setting defined by the child model.
        public override void Couple(Setting currentSetting)
        {
        }

        // Since the SubModel only return instrumentModel(ex.[SignalGeneratorModel, SourceGeneratorModel]) 
        // and the hardwareModel is based on the NR SDK model(PlaybackModel), use "the pattern"(GetSubModel) to get it.
        public T GetSubModel<T>() where T : ModelBase
        {
            // Returns the first sub model assignable to T in SubModels order, or null when none
            // matches.
            return this.SubModels().OfType<T>().FirstOrDefault();
        }

        // In "upmodel" we consider user instrument information. 
        public virtual void UpdateToModel(InstrumentModel dest)
        {
        }

        // Before use this, The instrument should be connected.
        public virtual void UpdateModelToInstrument(Connection connection)
        {
        }

        // If use this, System will to use Subodel's address to create connection.
        public virtual void UpdateModelToInstrument()
        {
            // Builds the connection from the sub models' own settings before sending; the
            // connection-taking overload assumes the instrument is already connected.
            Connection connection = this.Build();            
            UpdateModelToInstrument(connection);
        }

        public virtual void UpdateInstrumentToModel(Connection connection)
        {
        }

     
        public virtual void UpdateInstrumentToModel()
        {
            Connection connection = this.Build();
            UpdateInstrumentToModel(connection);
        }

        // Engine
        private Lazy<Dictionary<Type, object>> engineCache = new Lazy<Dictionary<Type, object>>();     

        public virtual void AddEngine(Type serviceType, EngineBase engineInstance)
        {
            // Registering the same type again replaces the earlier instance.
            engineCache.Value[serviceType] = engineInstance;
        }

        public virtual T GetEngine<T>() where T : EngineBase
        {
            // InitializeEngines runs only while the cache is empty. An AddEngine call made before
            // the first GetEngine therefore stops the subclass's engines from loading, and an
            // override that adds nothing is re-run on every call.
            if (engineCache.Value.Count == 0)
            {
                InitializeEngines();
            }
            object engine;
            // The lookup needs the exact type T as key; an engine registered under a base or
            // derived type is not found, and a missing entry yields null.
            engineCache.Value.TryGetValue(typeof(T), out engine);
            return engine as T;
        }

        protected virtual void InitializeEngines()
        {
        }

        public virtual bool CanSupportPowerServo()
        {
            return true;
        }

        public Log log { get; set; }
    }
}
