// Stand-in for the instrument bench (stubs/InstrumentSimulator): not the real instruments. One program serves SCPI over
// raw TCP sockets on 127.0.0.1, one port per instrument (VISA resource TCPIP0::127.0.0.1::<port>::SOCKET), for the
// signal generators, the AWG, the signal analyzer and the scope that the drivers of SignalStudio.Models talk to. An
// instrument given as <address>:<port> listens on that loopback address instead (127.0.0.2, ...: all this machine), so
// that generators are told apart by address as on a LAN, where each one's FTP server is on port 21.
// Commands end in '\n' (a '\r' is ignored); a query is answered with one line, or with a definite-length block
// "#<n><len><bytes>\n" where the drivers read one.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace InstrumentSimulator
{
    static class Program
    {
        static bool log;

        static int Main(string[] args)
        {
            var ports = new Dictionary<string, string> { { "sg", "5025" }, { "awg", "5026" }, { "sa", "5027" }, { "scope", "5028" }, { "psg", "0" } };
            int ftp = 0;
            var pa = new Amplifier();
            for (int i = 0; i < args.Length; i++)
            {
                var name = args[i].TrimStart('-').ToLowerInvariant();
                if (name == "log") { log = true; continue; }
                if (name == "help" || name == "h" || i + 1 >= args.Length)
                {
                    Console.WriteLine("InstrumentSimulator [--sg 5025[,5029...]] [--awg 5026] [--sa 5027] [--scope 5028] [--psg 0] (port 0: none; [address:]port, address 127.0.0.1 by default)");
                    Console.WriteLine("    [--gain 20] [--psat 30] [--smooth 2] [--ampm 10] [--noise -150] [--ftp 21] [--log]");
                    Console.WriteLine("  amplifier between generators and analyzer: gain dB, saturated output dBm, Rapp smoothness, AM/PM at saturation in degrees, analyzer noise dBm/Hz");
                    Console.WriteLine("  --ftp: each generator's FTP server for secure waveform downloads, on that port of the generator's address (LAN generators are reached on port 21)");
                    return name == "help" || name == "h" ? 0 : 2;
                }
                var value = args[++i];
                if (ports.ContainsKey(name)) { ports[name] = value; continue; }
                double v = double.Parse(value, CultureInfo.InvariantCulture);
                switch (name)
                {
                    case "gain": pa.GainDb = v; break;
                    case "psat": pa.PsatDbm = v; break;
                    case "smooth": pa.Smoothness = v; break;
                    case "ampm": pa.AmPmDeg = v; break;
                    case "noise": pa.NoiseDbmPerHz = v; break;
                    case "ftp": ftp = (int)v; break;
                    default: Console.Error.WriteLine("unknown option --" + name); return 2;
                }
            }

            var bench = new Bench(pa);
            int serial = 1;
            foreach (var kind in new[] { "sg", "awg", "sa", "scope", "psg" })
            {
                foreach (var text in ports[kind].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int colon = text.LastIndexOf(':');
                    var address = colon < 0 ? IPAddress.Loopback : IPAddress.Parse(text.Substring(0, colon));
                    int port = int.Parse(text.Substring(colon + 1), CultureInfo.InvariantCulture);
                    if (port <= 0)
                        continue;
                    var instrument = bench.Add(kind, serial++, address);
                    var listener = new TcpListener(address, port);
                    listener.Start();
                    new Thread(() => Accept(listener, instrument)) { IsBackground = true }.Start();
                    Console.WriteLine("{0,-6} {1,-40} TCPIP0::{2}::{3}::SOCKET", kind, instrument.Identity, address, port);
                }
            }
            if (ftp > 0)
            {
                foreach (var generator in bench.Generators.GroupBy(x => x.Address.ToString()).Select(x => x.First()))
                {
                    FtpServer.Start(generator.Address, ftp, generator);
                    Console.WriteLine("{0,-6} {1,-40} ftp://{2}:{3}/", "ftp", generator.Identity, generator.Address, ftp);
                }
            }
            Console.WriteLine("ready");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        static void Accept(TcpListener listener, Instrument instrument)
        {
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => Serve(client, instrument)) { IsBackground = true }.Start();
            }
        }

        static void Serve(TcpClient client, Instrument instrument)
        {
            try
            {
                using (client)
                {
                    client.NoDelay = true;
                    var stream = client.GetStream();
                    var reader = new ByteReader(stream);
                    string line;
                    byte[] block;
                    while ((line = ReadMessage(reader, out block)) != null)
                    {
                        // A message that carries a block is handled as a single command and is not
                        // split at ';'. IEEE 488.2 program messages allow further units around a
                        // block; here the whole line and the block go to one command.
                        var commands = block != null ? new List<string> { line.Trim() } : Scpi.Split(line, ';');
                        foreach (var command in commands)
                        {
                            if (command.Length == 0)
                                continue;
                            var reply = instrument.Handle(command, block);
                            if (log)
                                Console.WriteLine("{0} {1} <- {2}{3}{4}", instrument.Kind, instrument.Address, command, block != null ? " #<" + block.Length + " bytes>" : "",
                                    reply is string ? " -> " + Shorten((string)reply) : reply is byte[] ? " -> #<" + ((byte[])reply).Length + " bytes>" : "");
                            if (reply != null)
                                Write(stream, reply);
                        }
                    }
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
        }

        static string Shorten(string s) { return s.Length > 120 ? s.Substring(0, 120) + "..." : s; }

        // one message up to '\n'; a definite-length block "#<n><len><bytes>" in the parameters is taken out whole
        static string ReadMessage(ByteReader reader, out byte[] block)
        {
            block = null;
            var text = new StringBuilder();
            char quote = '\0';
            int c;
            while ((c = reader.ReadByte()) >= 0)
            {
                if (c == '\n')
                    return text.ToString();
                if (c == '\r')
                    continue;
                if (c == '"' || c == '\'')
                    quote = quote == '\0' ? (char)c : quote == c ? '\0' : quote;
                if (c == '#' && quote == '\0' && block == null && text.ToString().Trim().Contains(" "))
                {
                    int digits = reader.ReadByte() - '0';
                    if (digits >= 1 && digits <= 9)
                    {
                        int length = 0;
                        for (int i = 0; i < digits; i++)
                            length = length * 10 + (reader.ReadByte() - '0');
                        block = new byte[length];
                        if (!reader.Read(block, 0, length))
                            return null;
                        continue;
                    }
                    // A '#' followed by '0' is not taken as a block here, although IEEE 488.2
                    // defines "#0" as an indefinite-length block. A '#' followed by any other
                    // non-digit is not a block either. In these cases the '#' and the byte after
                    // it stay in the command text.
                    text.Append('#');
                    c = digits + '0';
                    if (c == '\n')
                        return text.ToString();
                }
                text.Append((char)c);
            }
            // At end of stream, bytes read without a closing '\n' are still returned as a last
            // message. They are not dropped.
            return text.Length > 0 ? text.ToString() : null;
        }

        static void Write(Stream stream, object reply)
        {
            var data = reply as byte[];
            byte[] bytes;
            if (data != null)
            {
                var head = Encoding.ASCII.GetBytes("#" + data.Length.ToString(CultureInfo.InvariantCulture).Length + data.Length.ToString(CultureInfo.InvariantCulture));
                bytes = new byte[head.Length + data.Length + 1];
                Buffer.BlockCopy(head, 0, bytes, 0, head.Length);
                Buffer.BlockCopy(data, 0, bytes, head.Length, data.Length);
            }
            else
            {
                bytes = Encoding.ASCII.GetBytes((string)reply + " ");
            }
            bytes[bytes.Length - 1] = (byte)'\n';
            stream.Write(bytes, 0, bytes.Length);
        }
    }

    // reads a socket byte by byte or in blocks, with its own buffer (the stream is written to directly)
    class ByteReader
    {
        readonly Stream stream;
        readonly byte[] buffer = new byte[65536];
        int position, length;

        public ByteReader(Stream stream) { this.stream = stream; }

        public int ReadByte()
        {
            if (position == length)
            {
                length = stream.Read(buffer, 0, buffer.Length);
                position = 0;
                if (length <= 0) { length = 0; return -1; }
            }
            return buffer[position++];
        }

        public bool Read(byte[] target, int offset, int count)
        {
            while (count > 0)
            {
                if (position == length)
                {
                    if (ReadByte() < 0)
                        return false;
                    position--;
                }
                int n = Math.Min(count, length - position);
                Buffer.BlockCopy(buffer, position, target, offset, n);
                position += n; offset += n; count -= n;
            }
            return true;
        }
    }
}
