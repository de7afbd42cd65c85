// Stand-in for the instrument bench (stubs/InstrumentSimulator): one simulated instrument keeps every setting it is
// sent under a normalized SCPI key and answers queries from that state; it reports its identity and hardware options
// and no licence option. Generators and the AWG keep the waveform files downloaded to them (a secure waveform package,
// SWFM1:<name> by SCPI or by FTP, Ftp.cs, unpacked into its I/Q and markers); a generator takes the ARB sample clock
// from the header of the waveform selected when it came with one.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Agilent.BasebandStudio.AgtWfmPkgLib2;

namespace InstrumentSimulator
{
    class Bench
    {
        public readonly Amplifier Amplifier;
        public readonly List<Instrument> Generators = new List<Instrument>();
        public Instrument Awg, Psg; // the M8190A + PSG playback: the PSG upconverts what the AWG plays

        public Bench(Amplifier amplifier) { Amplifier = amplifier; }

        public Instrument Add(string kind, int serial, IPAddress address)
        {
            var instrument = kind == "sa" ? new Analyzer(this, serial) : new Instrument(kind, serial);
            instrument.Address = address;
            if (kind == "sg")
                lock (Generators) Generators.Add(instrument);
            else if (kind == "awg")
                Awg = instrument;
            else if (kind == "psg")
                Psg = instrument;
            return instrument;
        }
    }

    class Instrument
    {
        const long Memory = 1L << 30;
        public readonly string Kind, Identity, Options;
        public readonly object Sync = new object();
        public IPAddress Address = IPAddress.Loopback;
        readonly Dictionary<string, string> state = new Dictionary<string, string>();
        readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, double> clocks = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase); // sample rate of a waveform's header
        readonly string[] preset;
        readonly Dictionary<string, double[]> limits = new Dictionary<string, double[]>();

        // identity, options (no licence option: none of N7614*), power-on settings and MIN/MAX limits of each kind
        static readonly Dictionary<string, string[]> Models = new Dictionary<string, string[]>
        {
            { "sg", new[] { "Keysight Technologies,N5182B,MY{0:D8},B.01.80", "506,1EA,656,657,UNT,UNW",
                ":FREQ 1e9|:POW -144|:OUTP OFF|:OUTP:MOD ON|:RAD:ARB OFF|:RAD:ARB:WAV \"\"|:RAD:ARB:CLOC:SRAT 100e6|:RAD:ARB:TRIG:TYPE CONT|:POW:ALC:STAT ON",
                "FREQ 9e3 6e9|POW -144 19|RAD:ARB:CLOC:SRAT 1e3 200e6" } },
            { "awg", new[] { "Agilent Technologies,M8190A,MY{0:D8},5.3.0.0", "002,12G,14B,AMP,SEQ",
                ":MMEM:CDIR \"C:\\Users\\Public\\Documents\"|:TRAC1:DWID WSP|:TRAC2:DWID WSP|:ROSC:SOUR INT|:FREQ:RAST 7.2e9|:FUNC1:MODE ARB|:FUNC2:MODE ARB|:INIT:CONT1:ENAB SELF|:INIT:CONT2:ENAB SELF",
                "FREQ:RAST 125e6 12e9|ARM:DEL 0 30e-12|ARM:DEL2 0 30e-12|ARM:CDEL 0 10e-9|ARM:CDEL2 0 10e-9" } },
            { "sa", new[] { "Keysight Technologies,N9030B,MY{0:D8},A.33.03", "526,B1X,BBA,EA3,P26",
                ":INST:SEL SA|:CONF:SAN|:FREQ:CENT 1e9|:FORM:DATA ASC,8|:FORM:BORD NORM|:CAL:AUTO ON|:INIT:CONT ON|:IFP:AUTO ON|:POW:ATT 10|:POW:ATT:STEP 10|:POW:EATT 0" +
                "|:WAV:SRAT 15e6|:WAV:SWE:TIME 2e-3|:WAV:DIF:BAND 10e6|:FCAP:LENG 1e6|:FCAP:BLOC 4096|:CHP:BAND:INT 2e6" +
                "|:ACP:CARR:COUN 1|:ACP:CARR:LIST:BAND 3.84e6|:ACP:CARR:LIST:WIDT 5e6|:ACP:OFFS:LIST 5e6,10e6,15e6,20e6,25e6,30e6" +
                "|:ACP:OFFS:LIST:BAND 3.84e6,3.84e6,3.84e6,3.84e6,3.84e6,3.84e6|:ACP:OFFS:LIST:STAT 1,1,0,0,0,0|:ACP:OFFS:LIST:SIDE BOTH,BOTH,BOTH,BOTH,BOTH,BOTH" +
                "|:ACP:OFFS:TYPE CTOC|:ACP:BAND 30e3|:ACP:BAND:VID 300e3|:ACP:SWE:TIME 10e-3|:ACP:FREQ:SPAN 25e6",
                "FREQ:CENT -79999995 26.5e9|WAV:SRAT 1 1.25e9|POW:ATT 0 70|POW:EATT 0 24|FCAP:LENG 1 536870912" } },
            { "scope", new[] { "Keysight Technologies,DSOS404A,MY{0:D8},06.40.00000", "", "", "" } },
            { "psg", new[] { "Agilent Technologies,E8267D,MY{0:D8},C.06.20", "016,1EA,520,UNT",
                ":FREQ 1e9|:POW -135|:OUTP OFF|:OUTP:MOD ON|:DM:STAT OFF|:POW:ALC:STAT ON", "FREQ 250e3 20e9|POW -135 25" } },
        };

        public Instrument(string kind, int serial)
        {
            var model = Models[kind];
            Kind = kind;
            Identity = string.Format(CultureInfo.InvariantCulture, model[0], serial);
            Options = model[1];
            preset = model[2].Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var item in model[3].Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = item.Split(' ');
                limits[parts[0]] = new[] { Scpi.Number(parts[1]).Value, Scpi.Number(parts[2]).Value };
            }
            Reset();
        }

        void Reset()
        {
            state.Clear();
            foreach (var line in preset)
                Handle(line, null);
        }

        // one command or query, with the block that came with it; answers null, a line or block bytes
        public object Handle(string text, byte[] block)
        {
            text = text.Trim();
            int space = text.IndexOf(' ');
            string header = space < 0 ? text : text.Substring(0, space);
            string args = space < 0 ? string.Empty : text.Substring(space + 1).Trim().TrimEnd(',').Trim();
            bool query = header.EndsWith("?", StringComparison.Ordinal);
            string key = Scpi.Normalize(header.TrimEnd('?'));
            lock (Sync)
            {
                if (query)
                    return Query(key, args);
                Command(key, args, block);
                return null;
            }
        }

        protected virtual void Command(string key, string args, byte[] block)
        {
            switch (key)
            {
                case "*RST":
                case "SYST:PRES":
                    Reset();
                    return;
                case "MEM:DATA":
                case "MMEM:DATA":
                    if (Scpi.FirstQuoted(args).StartsWith("SWFM1:", StringComparison.OrdinalIgnoreCase))
                    {
                        Unpack(Scpi.FirstQuoted(args).Substring(6), block ?? new byte[0]);
                        return;
                    }
                    files[FileKey(Scpi.FirstQuoted(args))] = block ?? new byte[0];
                    clocks.Remove(FileKey(Scpi.FirstQuoted(args)));
                    return;
                case "MEM:DATA:APP":
                case "MMEM:DATA:APP":
                    byte[] old;
                    var name = FileKey(Scpi.FirstQuoted(args));
                    files[name] = files.TryGetValue(name, out old) ? old.Concat(block ?? new byte[0]).ToArray() : block ?? new byte[0];
                    return;
                case "MEM:DEL":
                case "MMEM:DEL":
                    var target = FileKey(Scpi.FirstQuoted(args));
                    foreach (var k in files.Keys.Where(k => string.Equals(k, target, StringComparison.OrdinalIgnoreCase) || string.Equals(NamePart(k), target, StringComparison.OrdinalIgnoreCase)).ToList())
                        files.Remove(k);
                    return;
                case "RAD:ARB:WAV":
                    state[key] = Scpi.Value(args, false);
                    double clock;
                    if (clocks.TryGetValue(FileKey(Scpi.FirstQuoted(args)), out clock))
                        state["RAD:ARB:CLOC:SRAT"] = clock.ToString("R", CultureInfo.InvariantCulture);
                    return;
                case "MEM:COPY":
                case "MMEM:COPY":
                    var names = Scpi.Split(args, ',').Select(x => FileKey(x)).ToArray();
                    byte[] source;
                    if (names.Length == 2 && files.TryGetValue(names[0], out source))
                        files[names[1]] = source;
                    return;
            }
            // Any command with parameters is stored under its key, whether or not the instrument
            // has such a setting, while an SCPI instrument rejects an undefined header and puts an
            // error in its error queue.
            if (args.Length > 0)
                state[key] = Scpi.Value(args, key == "CAL:AUTO");
            else if (key.StartsWith("CONF:", StringComparison.Ordinal))
                state["CONF"] = key.Substring(5);
        }

        protected virtual object Query(string key, string args)
        {
            switch (key)
            {
                case "*IDN": return Identity;
                case "*OPT": return Options.Length == 0 ? "0" : Options;
                case "DIAG:INFO:OPT": return "\"" + Options + "\"";
                case "*OPC": return "1";
                // The error queue always reads empty in this stub, whereas an SCPI instrument
                // answers this query with its queued errors, one per query, until none are left.
                case "SYST:ERR": return "+0,\"No error\"";
                case "SYST:LIC:EXT:LIST": return "\"\"";
                case "SYST:LKEY:LIST": return new byte[0];
                case "MEM:DATA":
                case "MMEM:DATA":
                    byte[] data;
                    return files.TryGetValue(FileKey(Scpi.FirstQuoted(args)), out data) ? data : new byte[0];
                case "MEM:CAT":
                case "MMEM:CAT":
                    return Catalog(Scpi.FirstQuoted(args));
                case "MEM:FREE":
                    return (Memory - Used()).ToString(CultureInfo.InvariantCulture);
                case "DATA:VOL:FREE": // free points of the volatile waveform memory, two bytes each
                    return ((Memory - Used()) / 2).ToString(CultureInfo.InvariantCulture);
            }
            var word = args.ToUpperInvariant();
            if (word == "MIN" || word == "MAX" || word == "MINIMUM" || word == "MAXIMUM")
            {
                double[] range;
                var limit = limits.TryGetValue(key, out range) ? range : new[] { -1e9, 1e9 };
                return limit[word.StartsWith("MIN", StringComparison.Ordinal) ? 0 : 1].ToString("R", CultureInfo.InvariantCulture);
            }
            string value;
            // A query of any key not held in the state answers "0" here, while an SCPI instrument
            // answers with its actual setting, or, for an undefined header, sends no value and
            // queues an error.
            return state.TryGetValue(key, out value) ? value : "0";
        }

        public string Get(string key)
        {
            string value;
            return state.TryGetValue(key, out value) ? value : string.Empty;
        }

        public void Set(string key, string value) { state[key] = value; }

        public double Number(string key, double otherwise = 0)
        {
            return Scpi.Number(Get(key)) ?? otherwise;
        }

        public double[] Numbers(string key)
        {
            return Get(key).Split(',').Select(x => Scpi.Number(x) ?? 0).ToArray();
        }

        public byte[] File(string name)
        {
            byte[] data;
            return files.TryGetValue(FileKey(name), out data) ? data : null;
        }

        // a file as it comes from outside SCPI; a waveform with a header sample rate (clock > 0) sets the clock when selected
        public void Store(string name, byte[] data, double clock = 0)
        {
            lock (Sync)
            {
                files[FileKey(name)] = data;
                if (clock > 0)
                    clocks[FileKey(name)] = clock;
                else
                    clocks.Remove(FileKey(name));
            }
        }

        // a secure waveform as the instrument unpacks it: a waveform package (stubs/AgtWfmPkgLib2) becomes WFM1:<name> and
        // MKR1:<name>, its header's sample rate the clock when selected; any other file is kept as WFM1:<name> as it came.
        // waveform package: "AGWFPKG2", version, header length H, header, scale, sample count N, marker flag, 4*N I/Q bytes, N marker bytes
        public void Unpack(string name, byte[] file)
        {
            if (file.Length < 29 || Encoding.ASCII.GetString(file, 0, 8) != "AGWFPKG2")
            {
                Store("WFM1:" + name, file);
                return;
            }
            int start = 29 + BitConverter.ToInt32(file, 12);
            var header = new WaveformHeader { Header = file.Skip(16).Take(start - 29).ToArray() };
            long samples = BitConverter.ToInt64(file, start - 9);
            var iq = new byte[4 * samples];
            Buffer.BlockCopy(file, start, iq, 0, iq.Length);
            var markers = new byte[Math.Min(samples, file.Length - start - iq.Length)];
            Buffer.BlockCopy(file, start + iq.Length, markers, 0, markers.Length);
            Store("WFM1:" + name, iq, header.Platform_SampleRate);
            Store("MKR1:" + name, markers);
        }

        long Used() { return files.Values.Sum(x => (long)x.Length); }

        // "used,free,"NAME,TYPE,SIZE",..." of the files under a memory name (WFM1, MKR1, a folder) or of all files
        string Catalog(string directory)
        {
            var text = new StringBuilder();
            text.Append(Used()).Append(',').Append(Memory - Used());
            foreach (var file in files)
            {
                int cut = file.Key.LastIndexOfAny(new[] { ':', '\\', '/' });
                var folder = cut < 0 ? string.Empty : file.Key.Substring(0, cut);
                if (directory.Length > 0 && !string.Equals(folder, directory.TrimEnd('\\', '/', ':'), StringComparison.OrdinalIgnoreCase))
                    continue;
                var type = file.Key.IndexOf(':') == cut && cut > 0 ? folder.ToUpperInvariant() : "BIN";
                text.Append(",\"").Append(NamePart(file.Key)).Append(',').Append(type).Append(',').Append(file.Value.Length).Append('"');
            }
            return text.ToString();
        }

        static string NamePart(string name)
        {
            return name.Substring(name.LastIndexOfAny(new[] { ':', '\\', '/' }) + 1);
        }

        static string FileKey(string name)
        {
            name = name.Trim().Trim('"', '\'').Trim();
            return name.StartsWith("SWFM1:", StringComparison.OrdinalIgnoreCase) ? "WFM1:" + name.Substring(6) : name;
        }
    }

    // SCPI text: normalized keys, stored values, numbers
    static class Scpi
    {
        static readonly HashSet<string> Implied = new HashSet<string> { "RF", "INCR", "IMM", "SEQ" };
        static readonly HashSet<string> StateDefault = new HashSet<string> { "OUTP", "MOD", "ARB", "NOIS", "IQAD", "AVER", "EGAT", "GAIN" };
        static readonly Dictionary<string, string> Aliases = new Dictionary<string, string>
        {
            { "RAD:ARB:SCL:RATE", "RAD:ARB:CLOC:SRAT" }, { "POW:LEV:AMPL", "POW" }, { "POW:AMPL", "POW" }, { "POW:LEV", "POW" },
            { "FREQ:CW", "FREQ" }, { "FREQ:FIX", "FREQ" }, { "FORM", "FORM:DATA" },
        };
        static readonly Dictionary<string, double> Units = new Dictionary<string, double>
        {
            { "", 1 }, { "HZ", 1 }, { "KHZ", 1e3 }, { "MHZ", 1e6 }, { "GHZ", 1e9 }, { "S", 1 }, { "MS", 1e-3 }, { "US", 1e-6 }, { "NS", 1e-9 },
            { "PS", 1e-12 }, { "DBM", 1 }, { "DB", 1 }, { "V", 1 }, { "MV", 1e-3 }, { "DEG", 1 }, { "PCT", 1 },
        };

        // upper case short form, optional [:SENSe]/[:SOURce] and implied nodes removed: ":SOURce:FREQuency" and ":FREQ" are "FREQ"
        public static string Normalize(string header)
        {
            if (header.StartsWith("*", StringComparison.Ordinal))
                return header.ToUpperInvariant();
            var nodes = header.Replace("[", "").Replace("]", "").Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => ShortForm(x, true)).ToList();
            if (nodes.Count > 1 && (nodes[0] == "SOUR" || nodes[0] == "SENS"))
                nodes.RemoveAt(0);
            for (int i = nodes.Count - 1; i >= 0; i--)
            {
                var before = i > 0 ? nodes[i - 1] : string.Empty;
                if (Implied.Contains(nodes[i]) && nodes.Count > 1 || nodes[i] == "RES" && before == "BAND" || nodes[i] == "SEL" && before == "INST"
                    || i == nodes.Count - 1 && (nodes[i] == "STAT" && StateDefault.Contains(before) || nodes[i] == "FREQ" && before == "LIST"))
                    nodes.RemoveAt(i);
            }
            var key = string.Join(":", nodes);
            string alias;
            return Aliases.TryGetValue(key, out alias) ? alias : key;
        }

        // "SOURce" -> "SOUR", "FREQUENCY" -> "FREQ", "External1" -> "EXT1"; a header's numeric suffix 1 is the default one
        public static string ShortForm(string token, bool header)
        {
            var m = Regex.Match(token, @"^([A-Za-z_]+?)(\d*)$");
            if (!m.Success)
                return token.ToUpperInvariant();
            string letters = m.Groups[1].Value, digits = m.Groups[2].Value, result;
            var keyword = Regex.Match(letters, @"^([A-Z]{3,})[a-z]+$");
            if (keyword.Success)
                result = keyword.Groups[1].Value;
            else if (!header && letters == letters.ToUpperInvariant())
                result = letters;
            else
            {
                var upper = letters.ToUpperInvariant();
                result = upper.Length <= 4 ? upper : "AEIOU".IndexOf(upper[3]) >= 0 ? upper.Substring(0, 3) : upper.Substring(0, 4);
            }
            return result + (header && digits == "1" ? string.Empty : digits);
        }

        // the stored form of parameters: numbers plain, ON/OFF as 1/0, strings in double quotes, mnemonics in short form
        public static string Value(string args, bool keepWords)
        {
            return string.Join(",", Split(args, ',').Select(part =>
            {
                var number = Number(part);
                if (number.HasValue)
                    return number.Value.ToString("R", CultureInfo.InvariantCulture);
                if (part.StartsWith("\"", StringComparison.Ordinal) || part.StartsWith("'", StringComparison.Ordinal))
                    return "\"" + part.Trim('"', '\'') + "\"";
                var upper = part.ToUpperInvariant();
                if (!keepWords && (upper == "ON" || upper == "OFF"))
                    return upper == "ON" ? "1" : "0";
                return Regex.IsMatch(part, @"^[A-Za-z][A-Za-z0-9_]*$") ? ShortForm(part, false) : part;
            }));
        }

        public static double? Number(string text)
        {
            var m = Regex.Match(text.Trim(), @"^([-+]?(\d+\.?\d*|\.\d+)([eE][-+]?\d+)?)\s*([A-Za-z]*)$");
            double value, scale;
            if (!m.Success || !Units.TryGetValue(m.Groups[4].Value.ToUpperInvariant(), out scale)
                || !double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                return null;
            return scale == 1 ? value : double.Parse((value * scale).ToString("G15", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        }

        public static string FirstQuoted(string args)
        {
            var m = Regex.Match(args, "\"([^\"]*)\"|'([^']*)'");
            return m.Success ? m.Groups[1].Value + m.Groups[2].Value : Split(args, ',').FirstOrDefault() ?? string.Empty;
        }

        // splits at a separator outside quotes; parts are trimmed
        public static List<string> Split(string text, char separator)
        {
            var parts = new List<string>();
            var current = new StringBuilder();
            char quote = '\0';
            foreach (var c in text)
            {
                if (c == '"' || c == '\'')
                    quote = quote == '\0' ? c : quote == c ? '\0' : quote;
                if (c == separator && quote == '\0')
                {
                    parts.Add(current.ToString().Trim());
                    current.Clear();
                }
                else
                    current.Append(c);
            }
            parts.Add(current.ToString().Trim());
            return parts;
        }
    }
}
