/*
 * InstrumentModel holds an instrument's configurable state as Setting fields wrapped by
 * properties, and ties that state to a driver. Connect opens an edit and, if no instrument is
 * given, builds a temporary Instrument on CurrentResource. DoConnect then picks a matching driver
 * from the InstrumentService list, sets IsConnected and, when the identity changes, queries
 * ranges. ActivateSettings records the first driver as DefaultDriver, the fallback when nothing
 * matches. Identity is split by commas into ModelNumber and SerialNumber, which Couple and
 * IdentityConverter use, and CopyFrom copies settings between related model types by position.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Design;
using System.Linq;
using System.Reflection;

namespace SignalStudio
{
    /// <summary>
    /// Instrument configuration data. It represents the configurable state of an instrument.
    /// </summary>
    [Obfuscation(Exclude = true)]
    public class InstrumentModel : ModelBase
    {
        protected const string catConfiguration = "1. Configuration";

        /// <summary>
        /// Get and set instrument address
        /// </summary>
        public String Address
        {
            get { return AddressSetting.Value; }
            set { AddressSetting.Value = value; }
        }

        /// <summary>
        /// Get and set M9300 reference module address. Reference module reside in separate chassis from its signal analyzer.
        /// </summary>
        public String ReferenceModuleAddress
        {
            get { return ReferenceModuleAddressSetting.Value; }
            set { ReferenceModuleAddressSetting.Value = value; }
        }

        /// <summary>
        /// Get the current instrument hardware resource 
        /// </summary>
        public HardwareResource CurrentResource
        {
            get 
            {
                // Each read writes the current Address into the driver's HardwareResource before
                // returning it, so the resource follows Address changes.
                Driver.HardwareResource.Address = this.Address;
                return Driver.HardwareResource;
            }
        }

        /// <summary>
        /// Get and set instrument identity
        /// </summary>
        public String Identity
        {
            get { return IdentitySetting.Value; }
            set { IdentitySetting.Value = value; }
        }

        /// <summary>
        /// Get product model number
        /// </summary>
        public String ModelNumber
        {
            get
            {
                if (!String.IsNullOrWhiteSpace(Identity))
                {
                    // Identity is treated as comma-separated fields. "A, B, C, D" gives model
                    // number "B", and an identity with fewer than two fields gives an empty
                    // string.
                    var values = Identity.Split(',');
                    if (values.Length >= 2)
                    {
                        return values[1].Trim();
                    }
                }
                return String.Empty;
            }
        }

        /// <summary>
        /// Get serial number
        /// </summary>
        public String SerialNumber
        {
            get
            {
                if (!String.IsNullOrWhiteSpace(Identity))
                {
                    // The serial number is the trimmed third field, so "A, B, C" gives "C" and a
                    // two-field identity gives an empty string.
                    var values = Identity.Split(',');
                    if (values.Length >= 3)
                    {
                        return values[2].Trim();
                    }
                }
                return String.Empty;
            }
        }

        /// <summary>
        /// Get and set flag to indicate if it is enabled for multi-instruments control
        /// </summary>
        public bool IsEnabled
        {
            get { return IsEnabledSetting.Value; }
            set { IsEnabledSetting.Value = value; }
        }

        /// <summary>
        /// Get and set flag to indicate if it is connected
        /// </summary>
        [JsonIgnore]
        public bool IsConnected
        {
            get { return IsConnectedSetting.Value; }
            set { IsConnectedSetting.Value = value; }
        }

        /// <summary>
        /// The manipulating instrument of the current configuration. Note that it might be different from the instrument represented by 
        /// the configuration when it is not connected.
        /// </summary>
        [JsonIgnore]
        public Instrument Driver { get; set; }

        /// <summary>
        /// The default configuration when it is not connected
        /// </summary>
        [JsonIgnore]
        public Instrument DefaultDriver { get; protected set; }

        /// <summary>
        /// Get supported instrument model numbers
        /// </summary>
        public virtual IEnumerable<String> SupportedInstruments
        {
            get { return Enumerable.Empty<String>(); }
        }

        /// <summary>
        /// The registered action copies Address into CurrentResource.Address, which keeps the
        /// hardware resource in step with the setting.
        /// </summary>
        public StringSetting AddressSetting = new StringSetting("Address").Resettable().Init(String.Empty).DisplayIndex(10).Text("Address", catConfiguration).Editor(new AddressEditor()).Converter(new AddressConverter()).Register<StringSetting, SignalGeneratorModel>(model => model.CurrentResource.Address = model.Address);
        public StringSetting ReferenceModuleAddressSetting = new StringSetting("ReferenceModuleAddress").Resettable().Init(String.Empty).DisplayIndex(11).Text("M9300 Address", catConfiguration).Editor(new AddressEditor()).Converter(new AddressConverter()).Visible(false);
        /// <summary>
        /// The displayed text comes from IdentityConverter, not from the raw identity string.
        /// </summary>
        public StringSetting IdentitySetting = new StringSetting("Identity").Resettable().Init(String.Empty).DisplayIndex(20).Text("Instrument", catConfiguration).Gray().Converter(new IdentityConverter());
        public BoolSetting IsEnabledSetting = new BoolSetting("IsEnabled").Init(true).Visible(false);
        /// <summary>
        /// The registered action clears the resource's data whenever the model is not connected.
        /// </summary>
        public BoolSetting IsConnectedSetting = new BoolSetting("IsConnected").Init(false).Visible(false).Register<BoolSetting, SignalGeneratorModel>(model =>
        {
            if (!model.IsConnected)
            {
                model.CurrentResource.ClearData();
            }
        });

        /// <summary>
        /// This plain Instrument becomes DefaultDriver on the first ActivateSettings unless another
        /// is set before then.
        /// </summary>
        public InstrumentModel()
        {
            Driver = new Instrument();
        }

        /// <summary>
        /// Connect an instrument 
        /// </summary>
        public virtual void Connect(Instrument instrument = null)
        {
            // With no instrument given, a temporary Instrument with a 6000 ms timeout is created
            // on CurrentResource and disposed right after DoConnect. A caller-supplied instrument
            // is left open.
            if(instrument == null)
            {
                using (var edit = BeginEdit(MethodBase.GetCurrentMethod(), new object[] { instrument }))
                {
                    using (instrument = new Instrument(CurrentResource) { TimeoutInMS = 6000 })
                        this.DoConnect(instrument);
                }
            }
            else
            {
                using (var edit = BeginEdit(MethodBase.GetCurrentMethod(), new object[] { instrument }))
                {
                    this.DoConnect(instrument);
                }
            }
        }

        /// <summary>
        /// Connect an instrument 
        /// </summary>
        protected virtual void DoConnect(Instrument instrument)
        {
            // An empty address ends the call before any instrument traffic, only clearing
            // IsConnected if it was set.
            if (String.IsNullOrEmpty(Address))
            {
                if (IsConnected)
                {
                    this.IsConnected = false;
                }
                return;
            }
            NullChecks.Do(instrument.CurrentSession(), x => x.Log = this.Ancestor<ApplicationBase>().Get<Log>());
            instrument.HardwareResource.UpdateConnection(instrument);
            // A failed connection clears IsConnected but does not return, so driver matching below
            // can still set it back to true.
            if (!instrument.HardwareResource.Connected)
            {
                IsConnected = false;
            }
            // Without an InstrumentService, Driver and IsConnected are left as the steps above set
            // them.
            var source = this.Get<InstrumentService>();
            if (source != null)
            {
                // The current driver is reused when it matches, so its state survives a reconnect.
                if (Driver.IsMatch(this, instrument))
                {
                    Driver.Connect(instrument.HardwareResource);
                    IsConnected = true;
                }
                else
                {
                    // The first supported instrument that matches is used. It is cloned only when
                    // its type differs from the current driver, so a same-type driver keeps its
                    // object.
                    var supportedInstrument = source.Instruments.FirstOrDefault(x => x.IsMatch(this, instrument));
                    if (supportedInstrument != null)
                    {
                        if (Driver.GetType() != supportedInstrument.GetType())
                        {
                            Driver = supportedInstrument.Clone() as Instrument;
                        }
                        Driver.Connect(instrument.HardwareResource);
                        IsConnected = true;
                    }
                    else
                    {
                        // With no match, the model falls back to DefaultDriver and is marked
                        // disconnected.
                        if (DefaultDriver != null)
                        {
                            Driver = DefaultDriver;
                        }
                        IsConnected = false;
                    }
                }
                // Ranges are queried only when the identity differs from the stored one, so
                // reconnecting the same instrument skips the *CLS and the range query.
                if (IsConnected && Identity != Driver.HardwareResource.Identity)
                {
                    Identity = Driver.HardwareResource.Identity;
                    instrument.Send("*CLS");
                    Driver.QueryRanges(this, instrument);
                }
            }
        }

        /// <summary>
        /// Coupling is delegated to the driver first.
        /// </summary>
        public override void Couple(Setting currentSetting)
        {
            if (Driver != null)
            {
                Driver.Couple(this, currentSetting);
            }
            // During deserialization, an identity that has a serial number is rewritten to a fixed
            // vendor prefix plus the model number. "A, B, C" becomes "<prefix>, B", which leaves
            // SerialNumber empty afterwards.
            if (Interceptor.Transaction.Option == TransactionOption.Deserialize &&
                !String.IsNullOrWhiteSpace(SerialNumber))
            {
                Identity = "Keysight, " + ModelNumber;
            }
        }

        /// <summary>
        /// Only the first activation records DefaultDriver, because later calls see it already set.
        /// </summary>
        public override void ActivateSettings(Interceptor interceptor, IModel owner = null)
        {
            base.ActivateSettings(interceptor, owner);
            if (DefaultDriver == null)
            {
                DefaultDriver = Driver;
            }
        }

        /// <summary>
        /// Send an arbitrary string to an instrument
        /// </summary>
        public bool Send(string command)
        {
            // Returns false for an empty address. Otherwise it opens a SignalGenerator controller
            // on the address, sends the command, issues *IDN?, disposes the controller and returns
            // true.
            using (BeginEdit())
            {
                if (String.IsNullOrEmpty(Address))
                {
                    return false;
                }
                else
                {
                    using (var controller = new SignalGenerator(Address))
                    {
                        controller.Send(command);
                        controller.Query("*IDN?");
                    }
                    return true;
                }
            }
        }

        /// <summary>
        /// Query an arbitrary command from an instrument
        /// </summary>
        public string Query(string command, int timeoutMS)
        {
            // Returns an empty string for an empty address, and otherwise the controller's
            // response to the command within timeoutMS.
            String response;
            using (BeginEdit())
            {
                if (String.IsNullOrEmpty(Address))
                {
                    return String.Empty;
                }
                else
                {
                    response = String.Empty;
                    using (var controller = new SignalGenerator(Address))
                    {
                        response = controller.Query(command, timeoutMS);
                    }
                }
                return response;
            }
        }

        /// <summary>
        /// Copy the model data from another source
        /// </summary>
        public override void CopyFrom(IModel source)
        {
            if (source == null)
                throw new ArgumentNullException("source");

            // Models with the same TypeIndex use the base copy and skip the field-by-field path
            // below.
            if (TypeIndex == source.TypeIndex)
            {
                base.CopyFrom(source);
                return;
            }

            var sourceModel = source as ModelBase;
            var targetModel = this as ModelBase;

            ModelBase cloneSource = null;
            // cloneSource is whichever of the two types is the base of the other; its setting list
            // sets how many settings are copied. Unrelated types copy nothing and raise no error.
            if (this.GetType().IsAssignableFrom(source.GetType()))
            {
                cloneSource = this;
            }
            else if (source.GetType().IsAssignableFrom(this.GetType()))
            {
                cloneSource = sourceModel;
            }

            if (cloneSource != null)
            {
                using (BeginEdit())
                {
                    var sourceItem = TypeCache.GetItem(cloneSource.GetType());
                    // Settings are paired by position i in both lists. The copy therefore depends
                    // on the shared base type's settings sitting at the same positions in the
                    // derived model.
                    for (int i = 0; i < cloneSource.SettingList.Count; ++i)
                    {
                        var accessor = sourceItem.GetFieldAccessor(cloneSource.SettingList[i].Name);
                        if (accessor.GetValue != null)
                        {
                            // The value is always read from the source model through a field
                            // accessor looked up by name on the base type.
                            var value = accessor.GetValue.Invoke(sourceModel);
                            targetModel.SettingList[i].CopyFrom(value);
                        }
                    }
                }
            }
        }

        private class IdentityConverter : StringConverter
        {
            /// <summary>
            /// With a serial number present, a connected model shows "model, serial" and a
            /// disconnected one shows "N/A". Without a serial number, only the model number is
            /// shown.
            /// </summary>
            public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
            {
                var model = context.Model<InstrumentModel>();
                if (model == null)
                {
                    return base.ConvertTo(context, culture, value, destinationType);
                }
                else
                {
                    if (String.IsNullOrEmpty(model.SerialNumber))
                    {
                        return model.ModelNumber;
                    }
                    else
                    {
                        return model.IsConnected ? model.ModelNumber + ", " + model.SerialNumber : "N/A";
                    }
                }
            }

            /// <summary>
            /// Refusing every source type means text cannot be converted back into an identity.
            /// </summary>
            public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
            {
                return false;
            }
        }
    }
}
