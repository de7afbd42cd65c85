// Stand-in for the instrument bench (stubs/InstrumentSimulator): the signal generator's FTP server, through which Signal
// Studio downloads secure waveforms to a LAN generator (DownloadItem.FtpDownload: ftp://<ip>/bbg1/securewave/<name>).
// A minimal passive-mode server, only what WebClient's upload sends: USER, PASS, PWD, CWD, TYPE, PASV, STOR, QUIT.
// A stored waveform package (stubs/AgtWfmPkgLib2) becomes the generator's WFM1:<name> (its I/Q) and MKR1:<name> (its
// markers), as the generator unpacks a secure waveform (Instrument.Unpack), and its header's Platform_SampleRate becomes
// the ARB sample clock when the waveform is selected; any other file is kept as WFM1:<name> as it came. Each generator
// has its own server, on its own address.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace InstrumentSimulator
{
    class FtpServer
    {
        readonly Instrument generator;

        FtpServer(Instrument generator) { this.generator = generator; }

        public static void Start(IPAddress address, int port, Instrument generator)
        {
            var server = new FtpServer(generator);
            var listener = new TcpListener(address, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    new Thread(() => server.Serve(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        void Serve(TcpClient client)
        {
            TcpListener passive = null;
            try
            {
                using (client)
                {
                    var stream = client.GetStream();
                    var reader = new StreamReader(stream, Encoding.ASCII);
                    var writer = new StreamWriter(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
                    writer.WriteLine("220 " + generator.Identity);
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        int space = line.IndexOf(' ');
                        string verb = (space < 0 ? line : line.Substring(0, space)).ToUpperInvariant(), arg = space < 0 ? string.Empty : line.Substring(space + 1);
                        switch (verb)
                        {
                            case "USER": writer.WriteLine("331 Password required"); break;
                            case "PASS": writer.WriteLine("230 Logged in"); break;
                            case "PWD": writer.WriteLine("257 \"/\""); break;
                            case "CWD": writer.WriteLine("250 OK"); break;
                            case "TYPE": writer.WriteLine("200 OK"); break;
                            case "PASV":
                                if (passive != null)
                                    passive.Stop();
                                passive = new TcpListener(generator.Address, 0);
                                passive.Start();
                                int port = ((IPEndPoint)passive.LocalEndpoint).Port;
                                writer.WriteLine("227 Entering Passive Mode ({0},{1},{2})", generator.Address.ToString().Replace('.', ','), port >> 8, port & 255);
                                break;
                            case "STOR":
                                if (passive == null) { writer.WriteLine("425 Use PASV first"); break; }
                                writer.WriteLine("150 Opening data connection");
                                var data = new MemoryStream();
                                using (var connection = passive.AcceptTcpClient())
                                    connection.GetStream().CopyTo(data);
                                passive.Stop();
                                passive = null;
                                generator.Unpack(arg.Substring(arg.LastIndexOf('/') + 1), data.ToArray());
                                writer.WriteLine("226 Transfer complete");
                                break;
                            case "QUIT": writer.WriteLine("221 Bye"); return;
                            default: writer.WriteLine("502 Not implemented"); break;
                        }
                    }
                }
            }
            catch (IOException) { }
            finally
            {
                if (passive != null)
                    passive.Stop();
            }
        }
    }
}
