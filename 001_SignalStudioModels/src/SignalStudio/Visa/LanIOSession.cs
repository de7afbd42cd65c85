/*
 * Talks to an instrument over a raw TCP socket, sending each command as ASCII text followed by
 * BlockEnd and reading replies line by line. Connect resolves the host, opens the socket with an
 * optional timed wait and wraps one network stream in both a writer and a reader, and the other
 * methods rely on that connection. Binary data goes straight to the underlying stream in IEEE
 * 488.2 definite-length form: '#', one digit giving the length's digit count, then the length.
 * ReadIEEEBlock parses the same header on replies, and Close tears everything down, including
 * after a failed Connect.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.Net.Sockets;

namespace SignalStudio.Visa
{
    public class LanIOSession : InstrumentIOSession
    {
        string m_hostNameOrIP = "";
        int m_port;
        /// <summary>
        /// Stays -1 until set; any value not above zero makes Connect use a plain blocking connect.
        /// </summary>
        int m_timeoutInMs = -1;
        bool m_isConnected;
        TcpClient m_tcpClient;
        StreamWriter m_scpiOut;
        StreamReader m_scpiIn;

        public override string Address
        {
            get { return VisaServices.CreateLanVisaResourceString(m_hostNameOrIP, m_port); }
        }
        public override bool IsConnected
        {
            get { return m_isConnected; }
        }
        public LanIOSession(string hostNameOrIP, int port)
        {
            m_hostNameOrIP = hostNameOrIP;
            m_port = port;
            // Each written line and each single binary block ends with this terminator, and a
            // caller can replace it before writing.
            BlockEnd = "\n\r";
        }

        public override int TimeoutInMS
        {
            // Before Connect the stored value is returned; afterwards the socket's receive
            // timeout, which the setter keeps equal to the stored value.
            get { return m_tcpClient == null ? m_timeoutInMs : m_tcpClient.ReceiveTimeout; }
            set
            {
                m_timeoutInMs = value;
                if (m_tcpClient != null)
                {
                    m_tcpClient.ReceiveTimeout = value;
                    m_tcpClient.SendTimeout = value;
                }
            }
        }

        public string BlockEnd { get; set; }

        /// <summary>
        /// Returns false for an empty host or an unresolved address, and returns true at once if
        /// already connected, without checking the socket. Any exception while connecting,
        /// including the timeout below, is caught, the session is closed and false is returned.
        /// </summary>
        public override bool Connect()
        {
            if (string.IsNullOrEmpty(m_hostNameOrIP))
            {
                return false;
            }
            if (!m_isConnected)
            {
                var doPing = false;
                // Feeds only the ping path, which is switched off here, so the host is always
                // resolved through GetIPAddress.
                var timeout = Math.Min(5000, TimeoutInMS);
                var ip = doPing ? VisaServices.PingAndParse(m_hostNameOrIP, timeout) : VisaServices.GetIPAddress(m_hostNameOrIP);
                if (ip != null)
                {
                    try
                    {
                        m_tcpClient = new TcpClient();
                        // With a positive timeout the connect is started asynchronously and waited
                        // on for at most that many milliseconds; on expiry the exception thrown is
                        // caught below.
                        if (m_timeoutInMs > 0)
                        {
                            m_tcpClient.ReceiveTimeout = m_timeoutInMs;
                            m_tcpClient.SendTimeout = m_timeoutInMs;
                            var res = m_tcpClient.BeginConnect(ip, m_port, null, null);
                            if (!res.AsyncWaitHandle.WaitOne(m_timeoutInMs, true))
                            {
                                throw new InstrumentConnectionException("Failed to connect the instrument.");
                            }
                        }
                        else
                        {
                            m_tcpClient.Connect(ip, m_port);
                        }

                        m_scpiOut = new StreamWriter(m_tcpClient.GetStream(), Encoding.ASCII);
                        m_scpiIn = new StreamReader(m_tcpClient.GetStream(), Encoding.ASCII);
                        // AutoFlush sends each Write to the socket at once, so no earlier text is
                        // left in the writer's buffer when WriteBlock writes raw bytes directly to
                        // the base stream.
                        m_scpiOut.AutoFlush = true;
                        m_isConnected = true;
                    }
                    catch (Exception)
                    {
                        m_isConnected = false;
                        Close();
                    }
                }
            }
            return m_isConnected;
        }
        public override void WriteLine(string text)
        {
            if (m_isConnected)
            {
                m_scpiOut.Write(text + BlockEnd);
            }
            else
            {
                throw new InstrumentConnectionException("An I/O error occurred while attempting to write to TCP/IP connection " + m_hostNameOrIP);
            }
        }
        public override string ReadLine()
        {
            if (m_isConnected)
            {
                // StreamReader.ReadLine strips the line ending and returns null once the stream
                // has ended.
                var text = m_scpiIn.ReadLine();
                return text;
            }
            else
            {
                throw new InstrumentConnectionException("An I/O error occurred while attempting to read from TCP/IP connection " + m_hostNameOrIP);
            }
        }
        /// <summary>
        /// Each part is null-checked, so Close can run on a session that never connected or was
        /// already closed.
        /// </summary>
        public override void Close()
        {
            if (m_scpiIn != null)
            {
                m_scpiIn.Close();
            }
            if (m_scpiOut != null)
            {
                m_scpiOut.Close();
            }
            if (m_tcpClient != null)
            {
                m_tcpClient.Close();
            }
            m_tcpClient = null;
            m_scpiOut = null;
            m_scpiIn = null;
            m_isConnected = false;
        }
        public override void WriteBlock(string command, byte[] data)
        {
            Stream s = m_scpiOut.BaseStream;
            int len = data.Length;
            // Builds the definite-length header: for 1500 bytes Log10 gives 3.17, so the length
            // has 4 digits and the header is "#41500"; an empty array gives "#10". A prior
            // successful Connect is needed, since m_scpiOut is used here without a check.
            string command1 = command + "#" + (len > 0 ? (int) Math.Log10(len) + 1 : 1) + len;
            byte[] commandBytes = Encoding.ASCII.GetBytes(command1);
            
            s.Write(commandBytes, 0, commandBytes.Length);
            s.Write(data, 0, data.Length);
            m_scpiOut.Write(BlockEnd);
        }
        public override void WriteManyBlocksStart(string command, byte[] data, int totalBytes)
        {
            Stream s = m_scpiOut.BaseStream;
            // The header announces totalBytes, so the chunks passed here and to WriteManyBlocks
            // must add up to exactly that count before WriteManyBlocksEnd.
            string command1 = command + "#" + (totalBytes > 0 ? (int) Math.Log10(totalBytes) + 1 : 1) + totalBytes;
            byte[] commandBytes = Encoding.ASCII.GetBytes(command1);
            
            s.Write(commandBytes, 0, commandBytes.Length);
            s.Write(data, 0, data.Length);
        }
        public override void WriteManyBlocks(byte[] data)
        {
            Stream s = m_scpiOut.BaseStream;
            s.Write(data, 0, data.Length);
        }
        public override void WriteManyBlocksEnd()
        {
            m_scpiOut.Write(BlockEnd);
        }
        public override void ReadIEEEBlock(string command, out char[] data)
        {
            WriteLine(command);
            data = new char[] { };
            if (m_isConnected)
            {
                // The first reply byte must be '#'; otherwise buffered reader data is dropped and
                // an empty array is returned instead of throwing.
                var readbyte = m_scpiIn.BaseStream.ReadByte();
                if (readbyte != '#')
                {
                    m_scpiIn.DiscardBufferedData();
                    return;
                }
                int dataSpace;
                if (!TryReadBlockLength(out dataSpace))
                {
                    m_scpiIn.DiscardBufferedData();
                    return;
                }
                data = new char[dataSpace];
                // A zero-length block is still followed by a terminator, which ReadLine consumes.
                if (dataSpace == 0)
                {
                    m_scpiIn.ReadLine();
                    return;
                }
                // Unlike the byte overload, this reads through the ASCII reader, so the block
                // arrives as decoded characters.
                m_scpiIn.ReadBlock(data, 0, dataSpace);
                m_scpiIn.ReadLine();
            }
            else
            {
                throw new InstrumentConnectionException("An I/O error occurred while attempting to read from TCP/IP connection " + m_hostNameOrIP);
            }
        }
        public override void ReadIEEEBlock(string command, out byte[] data)
        {
            WriteLine(command);
            data = new byte[] { };
            if (m_isConnected)
            {
                var readbyte = m_scpiIn.BaseStream.ReadByte();
                if (readbyte != '#')
                {
                    m_scpiIn.DiscardBufferedData();
                    return;
                }
                int dataSpace;
                if (!TryReadBlockLength(out dataSpace))
                {
                    m_scpiIn.DiscardBufferedData();
                    return;
                }
                data = new byte[dataSpace];
                if (dataSpace == 0)
                {
                    m_scpiIn.ReadLine();
                    return;
                }
                int totalRead = 0;
                int lastRead = 0;
                int remaining = dataSpace;
                // Stops early if the stream ends, leaving the rest of the array as zeros; either
                // way the trailing line terminator is consumed afterwards.
                while (remaining > 0)
                {
                    lastRead = m_scpiIn.BaseStream.Read(data, totalRead, remaining);
                    if (lastRead <= 0)
                        break;
                    remaining -= lastRead;
                    totalRead += lastRead;
                }
                m_scpiIn.ReadLine();
            }
            else
            {
                throw new InstrumentConnectionException("An I/O error occurred while attempting to read from TCP/IP connection " + m_hostNameOrIP);
            }
        }

        /// <summary>
        /// Parses the digit count and then that many decimal digits: "41500" gives 4, then 1500. A
        /// digit count of 0 returns true with length 0, while a non-digit or the end of the stream
        /// (ReadByte's -1) returns false; with at most nine digits the result stays within int.
        /// </summary>
        private bool TryReadBlockLength(out int length)
        {
            length = 0;
            var digitCount = m_scpiIn.BaseStream.ReadByte() - '0';
            if (digitCount < 0 || digitCount > 9)
                return false;
            for (int i = 0; i < digitCount; i++)
            {
                var digit = m_scpiIn.BaseStream.ReadByte() - '0';
                if (digit < 0 || digit > 9)
                    return false;
                length = length * 10 + digit;
            }
            return true;
        }

        /// <summary>
        /// Writes data in segments of at least 1024 bytes: 2500 bytes with segmentLength 1000
        /// become two 1024-byte writes and one of 452. When end is set, a single zero byte follows,
        /// written in the finally block so it is sent even after a failed write.
        /// </summary>
        protected static void WriteBinary(Stream stream, byte[] data, int segmentLength, bool end)
        {
            try
            {
                segmentLength = Math.Max(1024, segmentLength);
                int len = data.Length;
                int bigs = (int)Math.Floor((double)len / segmentLength);
                int smlLen = len - (bigs * segmentLength);
                int seg = 0;
                for (int i = 0; i < bigs; i++)
                {
                    stream.Write(data, seg, segmentLength);
                    seg += segmentLength;
                }
                if (smlLen > 0)
                {
                    stream.Write(data, seg, smlLen);
                }
            }
            catch
            {
                throw;
            }
            finally
            {
                if (end)
                    stream.WriteByte(0);
            }
        }
    }
}
