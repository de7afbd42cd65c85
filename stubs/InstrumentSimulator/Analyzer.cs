// Stand-in for the instrument bench (stubs/InstrumentSimulator): the signal analyzer. What the generators play (their
// selected waveform, or CW with the ARB off) and what the PSG plays (the M8190A + PSG playback: the AWG's selected
// waveform at the AWG's sample clock, upconverted) is shifted by their frequency offset from the analyzer's center,
// resampled crudely to the analyzer's sample rate, summed, passed through a simple amplifier model (gain, Rapp AM/AM
// compression and AM/PM) and given the analyzer's noise; the I/Q capture, the waveform statistics, channel power and
// ACP come from it, and the EVM of its WLAN application (N9077A, installed; the LTE application, N9080B, is not) from it
// and what is played.
// With its baseband I/Q inputs selected (option BBA, :FEED IQ) the analyzer sees the amplifier's supply instead: the
// supply voltage before the shunt on I and the voltage at the amplifier after it on Q (:FEED:IQ:TYPE IONL / QONL: one alone).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace InstrumentSimulator
{
    class Amplifier
    {
        public double GainDb = 20, PsatDbm = 30, Smoothness = 2, AmPmDeg = 10, NoiseDbmPerHz = -150;

        // its supply: 5 V through a 0.1 ohm shunt; biased in class A, it draws a constant current, twice its saturated power
        public double SupplyV = 5, ShuntOhm = 0.1;

        public double SupplyA { get { return 2 * Math.Pow(10, PsatDbm / 10) / 1000 / SupplyV; } }

        // I/Q in volts as the analyzer gives them: P[W] = |x|^2 / (2 * 50 ohm), so |x|^2 = 0.1 * 10^(dBm / 10)
        public static double Amplitude(double dbm) { return Math.Sqrt(0.1 * Math.Pow(10, dbm / 10)); }

        public static double Dbm(double power) { return 10 * Math.Log10(Math.Max(power, 1e-30) / 0.1); }

        public void Apply(Complex[] x)
        {
            double gain = Math.Pow(10, GainDb / 20), saturation = Amplitude(PsatDbm), p2 = 2 * Smoothness, pm = AmPmDeg * Math.PI / 180;
            for (int i = 0; i < x.Length; i++)
            {
                double r = x[i].Magnitude * gain, u = r / saturation;
                if (r > 0)
                    x[i] = Complex.FromPolarCoordinates(r / Math.Pow(1 + Math.Pow(u, p2), 1 / p2), x[i].Phase + pm * u * u / (1 + u * u));
            }
        }
    }

    class Analyzer : Instrument
    {
        readonly Bench bench;
        readonly Random random = new Random();
        readonly ConditionalWeakTable<byte[], Complex[]> waveforms = new ConditionalWeakTable<byte[], Complex[]>();
        Complex[] fastCapture;
        int fastPosition;
        Dictionary<int, double[]> acp;

        // the measurement applications installed (INST:SEL); selecting another leaves the mode as it is
        static readonly string[] Applications = { "SA", "BASIC", "WLAN" };

        public Analyzer(Bench bench, int serial) : base("sa", serial) { this.bench = bench; }

        protected override void Command(string key, string args, byte[] block)
        {
            if (key == "INST" && !Applications.Any(a => Scpi.ShortForm(a, false) == Scpi.Value(args, false)))
                return;
            base.Command(key, args, block);
            if (!key.StartsWith("INIT", StringComparison.Ordinal))
                acp = null;
            else if (key == "INIT:FCAP")
            {
                fastCapture = Capture((int)Number("FCAP:LENG", 1e6), Number("WAV:SRAT", 15e6));
                fastPosition = 0;
            }
            else if (key == "INIT:ACP" || key == "INIT" && Get("CONF") == "ACP")
                acp = MeasureAcp();
        }

        protected override object Query(string key, string args)
        {
            if (key == "FCAP:POIN")
                return (fastCapture == null ? 0 : fastCapture.Length).ToString(CultureInfo.InvariantCulture);
            var m = Regex.Match(key, @"^(FETC|READ|MEAS):(WAV|ACP|CHP|FCAP|EVM)(\d*)$");
            if (!m.Success)
                return base.Query(key, args);
            int n = m.Groups[3].Value.Length > 0 ? int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture) : 1;
            double offset = Number("DISP:WIND:TRAC:Y:RLEV:OFFS");
            switch (m.Groups[2].Value)
            {
                case "WAV":
                    double rate = Number("WAV:SRAT", 15e6);
                    var x = Capture((int)Math.Max(2, Math.Min(Math.Ceiling(Number("WAV:SWE:TIME", 2e-3) * rate), 1 << 24)), rate);
                    if (n == 0)
                        return EncodeIQ(x);
                    var powers = x.Select(v => v.Real * v.Real + v.Imaginary * v.Imaginary).ToArray();
                    if (n == 2)
                        return Encode(powers.Select(p => Amplifier.Dbm(p) + offset).ToArray());
                    double mean = powers.Average(), peak = powers.Max();
                    return Encode(new[] { 1 / rate, Amplifier.Dbm(mean) + offset, Amplifier.Dbm(mean) + offset, x.Length,
                        10 * Math.Log10(Math.Max(peak, 1e-30) / Math.Max(mean, 1e-30)), Math.Sqrt(peak), Math.Sqrt(powers.Min()) });
                case "FCAP":
                    if (fastCapture == null)
                        Command("INIT:FCAP", string.Empty, null);
                    int size = Math.Max(0, Math.Min((int)Number("FCAP:BLOC", 4096), fastCapture.Length - fastPosition));
                    var part = new Complex[size];
                    Array.Copy(fastCapture, fastPosition, part, 0, size);
                    fastPosition += size;
                    return EncodeIQ(part);
                case "CHP":
                    double width = Number("CHP:BAND:INT", 2e6), bin;
                    var psd = Spectrum(1.5 * width, out bin);
                    double power = Amplifier.Dbm(Band(psd, bin, 0, width)) + offset;
                    return Encode(new[] { power, power - 10 * Math.Log10(width) });
                case "EVM":
                    return Encode(MeasureEvm());
                default:
                    if (acp == null || m.Groups[1].Value != "FETC")
                        acp = MeasureAcp();
                    double[] values;
                    return Encode(acp.TryGetValue(n, out values) ? values : new double[] { 0 });
            }
        }

        // ACP results as the X-series gives them: 1 total/reference carrier power and offsets, 2 the 12 carriers then the
        // 6 offsets (lower relative, lower absolute, upper relative, upper absolute), 3 limit results, 4 the spectrum, 7 carrier powers
        Dictionary<int, double[]> MeasureAcp()
        {
            double carrier = Number("ACP:CARR:LIST:BAND", 3.84e6), offset = Number("DISP:WIND:TRAC:Y:RLEV:OFFS"), reach = carrier / 2, bin;
            double[] offsets = Numbers("ACP:OFFS:LIST"), widths = Numbers("ACP:OFFS:LIST:BAND"), states = Numbers("ACP:OFFS:LIST:STAT");
            Func<int, bool> on = i => i < offsets.Length && i < widths.Length && (i >= states.Length || states[i] == 1);
            for (int i = 0; i < 6; i++)
                if (on(i))
                    reach = Math.Max(reach, offsets[i] + widths[i] / 2);
            double span = 2.2 * reach;
            Set("ACP:FREQ:SPAN", span.ToString("R", CultureInfo.InvariantCulture));
            var psd = Spectrum(span, out bin);
            double reference = Amplifier.Dbm(Band(psd, bin, 0, carrier)) + offset;
            var results = new List<double>();
            for (int i = 0; i < 6; i++)
            {
                if (!on(i)) { results.AddRange(new double[4]); continue; }
                double lower = Amplifier.Dbm(Band(psd, bin, -offsets[i], widths[i])) + offset, upper = Amplifier.Dbm(Band(psd, bin, offsets[i], widths[i])) + offset;
                results.AddRange(new[] { lower - reference, lower, upper - reference, upper });
            }
            double rbw = Number("ACP:BAND", 30e3);
            var trace = Enumerable.Range(0, 1001).Select(j => psd[Math.Max(0, Math.Min(psd.Length - 1, (int)Math.Round((j / 1000.0 - 0.5) * span / bin + psd.Length / 2)))])
                .Select(p => Amplifier.Dbm(p / bin * rbw) + offset).ToArray();
            return new Dictionary<int, double[]>
            {
                { 1, new[] { 0, reference, 0, reference }.Concat(results).ToArray() },
                { 2, new[] { 0, reference }.Concat(new double[22]).Concat(results).ToArray() },
                { 3, new double[24] },
                { 4, trace },
                { 7, new[] { reference } },
            };
        }

        // the WLAN application's results as READ:EVM1? gives them, 42 values: 1 the RMS EVM in dB, 19 the average burst power
        // in dBm (less the external gain, CORR:SA:GAIN), 15, 17 and 31 the I/Q gain imbalance, quadrature error and timing
        // skew (0: the simulated modulator has none). The error is that of what is captured against what the generators
        // and the PSG play, at their sample clock, after the best complex gain: the ideal symbols that the demodulation
        // recovers.
        // With nothing played there is nothing to demodulate: every result is -999.
        double[] MeasureEvm()
        {
            double rate = Generators().Select(g => { lock (Source(g).Sync) return Clock(Source(g)); }).DefaultIfEmpty(15e6).Max();
            Complex[] played;
            var x = Capture(1 << 14, rate, out played);
            Complex dot = 0;
            double reference = 0, error = 0;
            for (int k = 0; k < x.Length; k++)
            {
                dot += x[k] * Complex.Conjugate(played[k]);
                reference += played[k].Real * played[k].Real + played[k].Imaginary * played[k].Imaginary;
            }
            if (reference == 0)
                return Enumerable.Repeat(-999.0, 42).ToArray();
            var gain = dot / reference;
            for (int k = 0; k < x.Length; k++)
                error += Math.Pow((x[k] - gain * played[k]).Magnitude, 2);
            var results = new double[42];
            results[1] = 10 * Math.Log10(error / (reference * gain.Magnitude * gain.Magnitude));
            results[19] = Amplifier.Dbm(x.Average(v => v.Real * v.Real + v.Imaginary * v.Imaginary)) - Number("CORR:SA:GAIN");
            return results;
        }

        static double Band(double[] psd, double bin, double center, double width)
        {
            double sum = 0;
            for (int k = 0; k < psd.Length; k++)
                if (Math.Abs((k - psd.Length / 2) * bin - center) <= width / 2)
                    sum += psd[k];
            return sum;
        }

        // power per bin (|x|^2 units) over the span, DC in the middle: averaged Hann-windowed periodograms
        double[] Spectrum(double span, out double bin)
        {
            const int size = 4096, averages = 8;
            var x = Capture(size * averages, span);
            var psd = new double[size];
            var window = Enumerable.Range(0, size).Select(i => 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / size)).ToArray();
            double norm = size * window.Sum(w => w * w) * averages;
            for (int a = 0; a < averages; a++)
            {
                var segment = Enumerable.Range(0, size).Select(i => x[a * size + i] * window[i]).ToArray();
                Fft(segment);
                for (int k = 0; k < size; k++)
                    psd[(k + size / 2) % size] += (segment[k].Real * segment[k].Real + segment[k].Imaginary * segment[k].Imaginary) / norm;
            }
            bin = span / size;
            return psd;
        }

        static void Fft(Complex[] a)
        {
            int n = a.Length;
            for (int i = 1, j = 0; i < n; i++)
            {
                int bit = n >> 1;
                for (; (j & bit) != 0; bit >>= 1)
                    j ^= bit;
                j ^= bit;
                if (i < j) { var t = a[i]; a[i] = a[j]; a[j] = t; }
            }
            for (int length = 2; length <= n; length <<= 1)
            {
                var step = Complex.FromPolarCoordinates(1, -2 * Math.PI / length);
                for (int i = 0; i < n; i += length)
                {
                    Complex w = 1;
                    for (int k = 0; k < length / 2; k++, w *= step)
                    {
                        var u = a[i + k];
                        var v = a[i + k + length / 2] * w;
                        a[i + k] = u + v;
                        a[i + k + length / 2] = u - v;
                    }
                }
            }
        }

        // what the analyzer sees at its input: free run starts anywhere in the waveform, a trigger at its start plus the delay
        Complex[] Capture(int count, double rate)
        {
            Complex[] played;
            return Capture(count, rate, out played);
        }

        // played: the generators' sum at the analyzer's input, before the amplifier
        Complex[] Capture(int count, double rate, out Complex[] played)
        {
            var x = played = new Complex[Math.Max(0, count)];
            if (bench == null)
                return x;
            if (Get("FEED") == "IQ")
                return Supply(x, rate);
            var conf = Get("CONF");
            var trigger = Get(conf == "SAN" || conf.Length == 0 ? "TRIG:SOUR" : Scpi.Normalize("TRIG:" + conf + ":SOUR"));
            long start = trigger.Length == 0 || trigger == "0" || trigger.StartsWith("IMM", StringComparison.Ordinal)
                ? random.Next(1 << 20) : (long)Math.Round(Number(Scpi.Normalize("TRIG:" + trigger + ":DEL")) * rate);
            foreach (var generator in Generators())
                lock (generator.Sync)
                    lock (Source(generator).Sync)
                        Play(generator, x, rate, Number("FREQ:CENT"), start);
            played = (Complex[])x.Clone();
            bench.Amplifier.Apply(x);
            return AddNoise(x, rate);
        }

        // the baseband I/Q inputs: the amplifier's supply voltage before (I) and after (Q) the shunt
        Complex[] Supply(Complex[] x, double rate)
        {
            var pa = bench.Amplifier;
            double v1 = pa.SupplyV, v2 = v1 - pa.SupplyA * pa.ShuntOhm;
            var type = Get("FEED:IQ:TYPE");
            var level = type == "IONL" ? new Complex(v1, 0) : type == "QONL" ? new Complex(v2, 0) : new Complex(v1, v2);
            for (int k = 0; k < x.Length; k++)
                x[k] = level;
            return AddNoise(x, rate);
        }

        Complex[] AddNoise(Complex[] x, double rate)
        {
            double sigma = Amplifier.Amplitude(bench.Amplifier.NoiseDbmPerHz + 10 * Math.Log10(rate)) / Math.Sqrt(2);
            for (int k = 0; k < x.Length; k++)
            {
                double r = Math.Sqrt(-2 * Math.Log(1 - random.NextDouble())), phase = 2 * Math.PI * random.NextDouble();
                x[k] += Complex.FromPolarCoordinates(sigma * r, phase);
            }
            return x;
        }

        // the generators, and the PSG while its RF output is on within half the AWG's sample clock of the analyzer's center
        // (so that a PSG left on elsewhere does not set the EVM's sample rate)
        List<Instrument> Generators()
        {
            List<Instrument> generators;
            lock (bench.Generators)
                generators = bench.Generators.ToList();
            var psg = bench.Psg;
            if (psg != null && bench.Awg != null)
                lock (psg.Sync)
                    lock (bench.Awg.Sync)
                        if (psg.Number("OUTP") == 1 && Math.Abs(psg.Number("FREQ") - Number("FREQ:CENT")) <= Clock(bench.Awg) / 2)
                            generators.Add(psg);
            return generators;
        }

        // what a generator's carrier is modulated with: its own ARB, or for the PSG what the AWG plays at its I/Q inputs
        Instrument Source(Instrument generator) { return generator.Kind == "psg" ? bench.Awg : generator; }

        // the sample clock of what it plays: a generator's ARB clock, the AWG's sample clock
        static double Clock(Instrument source)
        {
            return source.Kind == "awg" ? source.Number("FREQ:RAST", 7.2e9) : source.Number("RAD:ARB:CLOC:SRAT", 100e6);
        }

        void Play(Instrument generator, Complex[] x, double rate, double center, long start)
        {
            double frequency = generator.Number("FREQ") - center;
            if (generator.Number("OUTP") != 1 || Math.Abs(frequency) > rate / 2)
                return;
            Complex[] wave = null;
            var source = Source(generator);
            if (generator.Number("OUTP:MOD") == 1 && (source != generator || generator.Number("RAD:ARB") == 1))
            {
                var data = source.File(source.Get("RAD:ARB:WAV").Trim('"'));
                if (data == null || data.Length < 4)
                    return;
                wave = waveforms.GetValue(data, Decode);
            }
            double amplitude = Amplifier.Amplitude(generator.Number("POW")), clock = Clock(source);
            for (int k = 0; k < x.Length; k++)
            {
                double t = (start + k) / rate;
                var v = Complex.FromPolarCoordinates(amplitude, 2 * Math.PI * frequency * t);
                if (wave != null)
                {
                    double p = (t * clock % wave.Length + wave.Length) % wave.Length, f = p - Math.Floor(p);
                    int i = (int)p % wave.Length;
                    v *= wave[i] * (1 - f) + wave[(i + 1) % wave.Length] * f;
                }
                x[k] += v;
            }
        }

        // the generator's waveform file: interleaved big-endian int16 I/Q, scaled to unit RMS (the power setting is the RMS power)
        static Complex[] Decode(byte[] data)
        {
            var wave = new Complex[data.Length / 4];
            for (int i = 0; i < wave.Length; i++)
                wave[i] = new Complex((short)(data[4 * i] << 8 | data[4 * i + 1]), (short)(data[4 * i + 2] << 8 | data[4 * i + 3]));
            double rms = Math.Sqrt(wave.Average(v => v.Real * v.Real + v.Imaginary * v.Imaginary));
            return rms > 0 ? wave.Select(v => v / rms).ToArray() : wave;
        }

        object EncodeIQ(Complex[] x)
        {
            return Encode(x.SelectMany(v => new[] { v.Real, v.Imaginary }).ToArray());
        }

        // as :FORMat:DATA and :FORMat:BORDer say: ASCii as one line, REAL,32/64 as a block (SWAP: little-endian)
        object Encode(double[] values)
        {
            var format = Get("FORM:DATA");
            if (!format.StartsWith("REAL", StringComparison.Ordinal) && !format.StartsWith("INT", StringComparison.Ordinal))
                return string.Join(",", values.Select(v => v.ToString("G9", CultureInfo.InvariantCulture)));
            bool wide = format.EndsWith("64", StringComparison.Ordinal), swap = Get("FORM:BORD") == "SWAP";
            int width = wide ? 8 : 4;
            var bytes = new byte[values.Length * width];
            for (int i = 0; i < values.Length; i++)
            {
                var b = wide ? BitConverter.GetBytes(values[i]) : BitConverter.GetBytes((float)values[i]);
                if (BitConverter.IsLittleEndian != swap)
                    Array.Reverse(b);
                Buffer.BlockCopy(b, 0, bytes, i * width, width);
            }
            return bytes;
        }
    }
}
