// Stand-in for the Baseband Studio waveform header (Agilent.BasebandStudio.AgtWfmPkgLib2: IWaveformHeader,
// WaveformHeader). Not the Agilent library: the header fields that Signal Studio writes and reads, and their binary
// form (Header), which the waveform package file carries and Importer.dll's stand-in hands back.
//
// Header blob (all integers little-endian):
//   4 bytes   magic, ASCII "WFH2"
//   uint16    format version = 1
//   uint16    number of fields that follow
//   per field: uint8 name length, the name (ASCII, e.g. "Platform_SampleRate"), uint8 type code, the value:
//     1 = uint8, 2 = uint16, 3 = int32, 4 = uint32, 5 = float32, 6 = float64,
//     7 = string: int32 byte count (-1 for null) followed by that many UTF-8 bytes.
//   A reader takes the fields it knows by name and type and skips the others; fields that are absent keep their defaults.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Agilent.BasebandStudio.AgtWfmPkgLib2
{
    /// <summary>The header of a waveform package.</summary>
    public interface IWaveformHeader
    {
        /// <summary>Gets or sets the whole header in its binary form.</summary>
        byte[] Header { get; set; }

        double Platform_SampleRate { get; set; }
        double Platform_RMS { get; set; }
        double Platform_PeakPower { get; set; }
        double Platform_FrequencyOffset { get; set; }
        double Platform_CarrierBandwidth { get; set; }
        double Platform_NoiseBandwidth { get; set; }
        float Platform_NoiseCnRatio { get; set; }
        byte Platform_RealtimeNoiseState { get; set; }
        float Platform_RuntimeScaling { get; set; }
        string Platform_Description { get; set; }
        ushort Platform_MarkerPolarity { get; set; }
        byte Platform_AlcHoldRouting { get; set; }
        byte Platform_AltPowerRouting { get; set; }
        byte Platform_PulseRouting { get; set; }
        byte Platform_Event1Routing { get; set; }
        byte Platform_Event2Routing { get; set; }
        byte Platform_Event3Routing { get; set; }
        byte Platform_Event4Routing { get; set; }
        string License_Specification { get; set; }
        byte License_Specification_Version { get; set; }
        string ADS_RequiredOption { get; set; }
        double ADS_ClockRate { get; set; }
        uint AUS_GeneratingSoftwareReleaseDate { get; set; }
        float EsgPsg_IqModFilter { get; set; }
        float EsgPsg_IqOutputFilter { get; set; }
        byte Esg_HighCrestMode { get; set; }
        float Esg_ModAttenuation { get; set; }
        float Galleon_ModAttenuation { get; set; }
        float Psg_ModAttenuation { get; set; }
        ushort Psg_HwOptTableRow { get; set; }
        float ModulationFilter_Factor { get; set; }
        int ModulationFilter_Type { get; set; }
        double MultiChannelGen_RelativePower { get; set; }
    }

    /// <summary>The header of a waveform package; <see cref="Header"/> converts it to and from its binary form.</summary>
    public class WaveformHeader : IWaveformHeader
    {
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("WFH2");
        private const ushort FormatVersion = 1;

        private const byte TypeByte = 1, TypeUInt16 = 2, TypeInt32 = 3, TypeUInt32 = 4, TypeSingle = 5, TypeDouble = 6, TypeString = 7;

        // Every field with its default value; the order is the order in the binary form.
        private static readonly KeyValuePair<string, object>[] Fields =
        {
            Field("Platform_SampleRate", 0.0),
            Field("Platform_RMS", 0.0),
            Field("Platform_PeakPower", 0.0),
            Field("Platform_FrequencyOffset", 0.0),
            Field("Platform_CarrierBandwidth", 0.0),
            Field("Platform_NoiseBandwidth", 0.0),
            Field("Platform_NoiseCnRatio", 0.0f),
            Field("Platform_RealtimeNoiseState", (byte)0),
            Field("Platform_RuntimeScaling", 0.0f),
            Field("Platform_Description", string.Empty),
            Field("Platform_MarkerPolarity", (ushort)0),
            Field("Platform_AlcHoldRouting", (byte)0),
            Field("Platform_AltPowerRouting", (byte)0),
            Field("Platform_PulseRouting", (byte)0),
            Field("Platform_Event1Routing", (byte)0),
            Field("Platform_Event2Routing", (byte)0),
            Field("Platform_Event3Routing", (byte)0),
            Field("Platform_Event4Routing", (byte)0),
            Field("License_Specification", string.Empty),
            Field("License_Specification_Version", (byte)0),
            Field("ADS_RequiredOption", string.Empty),
            Field("ADS_ClockRate", 0.0),
            Field("AUS_GeneratingSoftwareReleaseDate", 0u),
            Field("EsgPsg_IqModFilter", 0.0f),
            Field("EsgPsg_IqOutputFilter", 0.0f),
            Field("Esg_HighCrestMode", (byte)0),
            Field("Esg_ModAttenuation", 0.0f),
            Field("Galleon_ModAttenuation", 0.0f),
            Field("Psg_ModAttenuation", 0.0f),
            Field("Psg_HwOptTableRow", (ushort)0),
            Field("ModulationFilter_Factor", 0.0f),
            Field("ModulationFilter_Type", 0),
            Field("MultiChannelGen_RelativePower", 0.0),
        };

        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        /// <summary>Creates a header whose fields hold their defaults (zero, empty strings).</summary>
        public WaveformHeader()
        {
            foreach (var entry in Fields)
            {
                values[entry.Key] = entry.Value;
            }
        }

        public double Platform_SampleRate { get { return Get<double>("Platform_SampleRate"); } set { values["Platform_SampleRate"] = value; } }
        public double Platform_RMS { get { return Get<double>("Platform_RMS"); } set { values["Platform_RMS"] = value; } }
        public double Platform_PeakPower { get { return Get<double>("Platform_PeakPower"); } set { values["Platform_PeakPower"] = value; } }
        public double Platform_FrequencyOffset { get { return Get<double>("Platform_FrequencyOffset"); } set { values["Platform_FrequencyOffset"] = value; } }
        public double Platform_CarrierBandwidth { get { return Get<double>("Platform_CarrierBandwidth"); } set { values["Platform_CarrierBandwidth"] = value; } }
        public double Platform_NoiseBandwidth { get { return Get<double>("Platform_NoiseBandwidth"); } set { values["Platform_NoiseBandwidth"] = value; } }
        public float Platform_NoiseCnRatio { get { return Get<float>("Platform_NoiseCnRatio"); } set { values["Platform_NoiseCnRatio"] = value; } }
        public byte Platform_RealtimeNoiseState { get { return Get<byte>("Platform_RealtimeNoiseState"); } set { values["Platform_RealtimeNoiseState"] = value; } }
        public float Platform_RuntimeScaling { get { return Get<float>("Platform_RuntimeScaling"); } set { values["Platform_RuntimeScaling"] = value; } }
        public string Platform_Description { get { return Get<string>("Platform_Description"); } set { values["Platform_Description"] = value; } }
        public ushort Platform_MarkerPolarity { get { return Get<ushort>("Platform_MarkerPolarity"); } set { values["Platform_MarkerPolarity"] = value; } }
        public byte Platform_AlcHoldRouting { get { return Get<byte>("Platform_AlcHoldRouting"); } set { values["Platform_AlcHoldRouting"] = value; } }
        public byte Platform_AltPowerRouting { get { return Get<byte>("Platform_AltPowerRouting"); } set { values["Platform_AltPowerRouting"] = value; } }
        public byte Platform_PulseRouting { get { return Get<byte>("Platform_PulseRouting"); } set { values["Platform_PulseRouting"] = value; } }
        public byte Platform_Event1Routing { get { return Get<byte>("Platform_Event1Routing"); } set { values["Platform_Event1Routing"] = value; } }
        public byte Platform_Event2Routing { get { return Get<byte>("Platform_Event2Routing"); } set { values["Platform_Event2Routing"] = value; } }
        public byte Platform_Event3Routing { get { return Get<byte>("Platform_Event3Routing"); } set { values["Platform_Event3Routing"] = value; } }
        public byte Platform_Event4Routing { get { return Get<byte>("Platform_Event4Routing"); } set { values["Platform_Event4Routing"] = value; } }
        public string License_Specification { get { return Get<string>("License_Specification"); } set { values["License_Specification"] = value; } }
        public byte License_Specification_Version { get { return Get<byte>("License_Specification_Version"); } set { values["License_Specification_Version"] = value; } }
        public string ADS_RequiredOption { get { return Get<string>("ADS_RequiredOption"); } set { values["ADS_RequiredOption"] = value; } }
        public double ADS_ClockRate { get { return Get<double>("ADS_ClockRate"); } set { values["ADS_ClockRate"] = value; } }
        public uint AUS_GeneratingSoftwareReleaseDate { get { return Get<uint>("AUS_GeneratingSoftwareReleaseDate"); } set { values["AUS_GeneratingSoftwareReleaseDate"] = value; } }
        public float EsgPsg_IqModFilter { get { return Get<float>("EsgPsg_IqModFilter"); } set { values["EsgPsg_IqModFilter"] = value; } }
        public float EsgPsg_IqOutputFilter { get { return Get<float>("EsgPsg_IqOutputFilter"); } set { values["EsgPsg_IqOutputFilter"] = value; } }
        public byte Esg_HighCrestMode { get { return Get<byte>("Esg_HighCrestMode"); } set { values["Esg_HighCrestMode"] = value; } }
        public float Esg_ModAttenuation { get { return Get<float>("Esg_ModAttenuation"); } set { values["Esg_ModAttenuation"] = value; } }
        public float Galleon_ModAttenuation { get { return Get<float>("Galleon_ModAttenuation"); } set { values["Galleon_ModAttenuation"] = value; } }
        public float Psg_ModAttenuation { get { return Get<float>("Psg_ModAttenuation"); } set { values["Psg_ModAttenuation"] = value; } }
        public ushort Psg_HwOptTableRow { get { return Get<ushort>("Psg_HwOptTableRow"); } set { values["Psg_HwOptTableRow"] = value; } }
        public float ModulationFilter_Factor { get { return Get<float>("ModulationFilter_Factor"); } set { values["ModulationFilter_Factor"] = value; } }
        public int ModulationFilter_Type { get { return Get<int>("ModulationFilter_Type"); } set { values["ModulationFilter_Type"] = value; } }
        public double MultiChannelGen_RelativePower { get { return Get<double>("MultiChannelGen_RelativePower"); } set { values["MultiChannelGen_RelativePower"] = value; } }

        /// <summary>
        /// Gets the header in its binary form, or sets every field from a binary form written by this class
        /// (fields absent from it go back to their defaults).
        /// </summary>
        public byte[] Header
        {
            get
            {
                using (var memory = new MemoryStream())
                using (var writer = new BinaryWriter(memory, Encoding.UTF8))
                {
                    writer.Write(Magic);
                    writer.Write(FormatVersion);
                    writer.Write((ushort)Fields.Length);
                    foreach (var entry in Fields)
                    {
                        byte[] name = Encoding.ASCII.GetBytes(entry.Key);
                        writer.Write((byte)name.Length);
                        writer.Write(name);
                        WriteValue(writer, entry.Value, values[entry.Key]);
                    }
                    writer.Flush();
                    return memory.ToArray();
                }
            }
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }
                var read = new Dictionary<string, object>();
                try
                {
                    using (var reader = new BinaryReader(new MemoryStream(value, false), Encoding.UTF8))
                    {
                        byte[] magic = reader.ReadBytes(Magic.Length);
                        if (magic.Length != Magic.Length || Encoding.ASCII.GetString(magic) != Encoding.ASCII.GetString(Magic))
                        {
                            throw new InvalidDataException("This is not a waveform header.");
                        }
                        ushort version = reader.ReadUInt16();
                        if (version != FormatVersion)
                        {
                            throw new InvalidDataException(string.Format("Waveform header version {0} is not supported.", version));
                        }
                        int count = reader.ReadUInt16();
                        for (int i = 0; i < count; i++)
                        {
                            string name = Encoding.ASCII.GetString(reader.ReadBytes(reader.ReadByte()));
                            read[name] = ReadValue(reader, reader.ReadByte());
                        }
                    }
                }
                catch (EndOfStreamException ex)
                {
                    throw new InvalidDataException("The waveform header is truncated.", ex);
                }
                foreach (var entry in Fields)
                {
                    object item;
                    bool known = read.TryGetValue(entry.Key, out item)
                                 && (item == null ? entry.Value is string : item.GetType() == entry.Value.GetType());
                    values[entry.Key] = known ? item : entry.Value;
                }
            }
        }

        private T Get<T>(string name)
        {
            return (T)values[name];
        }

        private static KeyValuePair<string, object> Field(string name, object defaultValue)
        {
            return new KeyValuePair<string, object>(name, defaultValue);
        }

        private static void WriteValue(BinaryWriter writer, object defaultValue, object value)
        {
            if (defaultValue is byte) { writer.Write(TypeByte); writer.Write((byte)value); }
            else if (defaultValue is ushort) { writer.Write(TypeUInt16); writer.Write((ushort)value); }
            else if (defaultValue is int) { writer.Write(TypeInt32); writer.Write((int)value); }
            else if (defaultValue is uint) { writer.Write(TypeUInt32); writer.Write((uint)value); }
            else if (defaultValue is float) { writer.Write(TypeSingle); writer.Write((float)value); }
            else if (defaultValue is double) { writer.Write(TypeDouble); writer.Write((double)value); }
            else
            {
                writer.Write(TypeString);
                if (value == null)
                {
                    writer.Write(-1);
                }
                else
                {
                    byte[] text = Encoding.UTF8.GetBytes((string)value);
                    writer.Write(text.Length);
                    writer.Write(text);
                }
            }
        }

        private static object ReadValue(BinaryReader reader, byte type)
        {
            switch (type)
            {
                case TypeByte: return reader.ReadByte();
                case TypeUInt16: return reader.ReadUInt16();
                case TypeInt32: return reader.ReadInt32();
                case TypeUInt32: return reader.ReadUInt32();
                case TypeSingle: return reader.ReadSingle();
                case TypeDouble: return reader.ReadDouble();
                case TypeString:
                    int length = reader.ReadInt32();
                    if (length < 0)
                    {
                        return null;
                    }
                    byte[] text = reader.ReadBytes(length);
                    if (text.Length != length)
                    {
                        throw new EndOfStreamException();
                    }
                    return Encoding.UTF8.GetString(text);
                default:
                    throw new InvalidDataException(string.Format("Unknown field type {0} in the waveform header.", type));
            }
        }
    }
}
