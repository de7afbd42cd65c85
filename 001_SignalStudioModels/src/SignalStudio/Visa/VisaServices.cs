using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace SignalStudio.Visa
{
    /// <summary>
    /// Opens sessions on VISA resource names and works with their addresses.
    /// No VISA library is used: LAN resources are reached over TCP. A "TCPIP0::host::port::SOCKET" resource opens a
    /// <see cref="LanIOSession"/> on that port, a "TCPIP0::host[::device]::INSTR" resource opens a <see cref="VisaIOSession"/>,
    /// which reaches the instrument on its SCPI socket. GPIB and USB resources have no bus here and open no session.
    /// </summary>
    public static class VisaServices
    {
        /// <summary>
        /// Used whenever a caller passes no positive timeout.
        /// </summary>
        const int pingTimeoutInMS = 3000;

        /// <summary>
        /// Also matches "TCPIP0::host::5025::SOCKET", reading 5025 as the device, so socketRegex
        /// must be tried first wherever both apply.
        /// </summary>
        static readonly Regex lanRegex = new Regex(@"^TCPIP\d*::(?<host>[^:]+)(::(?<device>[^:]+))?(::(?<class>INSTR|SOCKET))?$", RegexOptions.IgnoreCase);
        /// <summary>
        /// A port too long for int makes int.Parse throw OverflowException.
        /// </summary>
        static readonly Regex socketRegex = new Regex(@"^TCPIP\d*::(?<host>[^:]+)::(?<port>\d+)::SOCKET$", RegexOptions.IgnoreCase);
        static readonly Regex gpibRegex = new Regex(@"^GPIB\d*::", RegexOptions.IgnoreCase);
        static readonly Regex usbRegex = new Regex(@"^USB\d*::", RegexOptions.IgnoreCase);

        // the resources sessions were opened on, which Discover looks for
        static readonly HashSet<string> knownResources = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Opens a session on a VISA resource name; null when the resource name is empty or its bus is not available.
        /// </summary>
        public static InstrumentIOSession CreateSession(string resourceName)
        {
            if (string.IsNullOrEmpty(resourceName))
            {
                return null;
            }

            // Trimmed because the patterns are anchored at both ends; without it a padded name
            // would match nothing.
            resourceName = resourceName.Trim();

            InstrumentIOSession session = null;
            // The socket form is tested first because lanRegex matches it too.
            var socket = socketRegex.Match(resourceName);
            if (socket.Success)
            {
                session = new LanIOSession(socket.Groups["host"].Value, int.Parse(socket.Groups["port"].Value, CultureInfo.InvariantCulture));
            }
            else if (lanRegex.IsMatch(resourceName))
            {
                session = new VisaIOSession(resourceName);
            }

            // Only names opened here are recorded, so Discover can find nothing else. The set
            // ignores case, so names that differ only in case are kept once.
            if (session != null)
            {
                // The set is shared between CreateSession and Discover, which may run on different
                // threads.
                lock (knownResources)
                {
                    knownResources.Add(session.Address);
                }
            }

            return session;
        }

        /// <summary>
        /// Finds the resources that match a VISA resource expression (for example "?*INSTR") among the resources sessions
        /// were opened on, keeping those whose instrument answers a ping.
        /// </summary>
        public static string[] Discover(string expression)
        {
            if (expression == null)
            {
                throw new ArgumentNullException("expression");
            }

            // The expression must match the whole name: "?*INSTR" becomes "^.*INSTR$".
            var regex = new Regex("^" + ToRegularExpression(expression) + "$", RegexOptions.IgnoreCase);

            string[] candidates;
            lock (knownResources)
            {
                // Takes a copy under the lock and pings outside it, so slow pings do not hold up
                // CreateSession.
                candidates = knownResources.ToArray();
            }

            // Candidates are pinged one after another, each waiting up to the ping timeout.
            return candidates.Where(x => regex.IsMatch(x) && Ping(x)).OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToArray();
        }

        /// <summary>
        /// Makes the VISA resource name of a raw socket on a LAN instrument.
        /// </summary>
        public static string CreateLanVisaResourceString(string hostNameOrIP, int port)
        {
            return string.Format(CultureInfo.InvariantCulture, "TCPIP0::{0}::{1}::SOCKET", hostNameOrIP, port);
        }

        /// <summary>
        /// Gets the IP address (or the host name when it does not resolve) and the port that a LAN resource is reached on.
        /// </summary>
        public static void GetLanConnectionInfo(string address, out string ipAddress, out int port)
        {
            var hostNameOrIP = GetHostNameOrIP(address);
            var ip = GetIPAddress(hostNameOrIP);
            // A name that does not resolve is returned as it was given.
            ipAddress = ip != null ? ip.ToString() : hostNameOrIP;

            var socket = socketRegex.Match(address ?? string.Empty);
            // Any resource that is not in socket form is given the same port that VisaIOSession
            // uses.
            port = socket.Success ? int.Parse(socket.Groups["port"].Value, CultureInfo.InvariantCulture) : VisaIOSession.ScpiSocketPort;
        }

        /// <summary>
        /// Gets the host name or IP address of a LAN resource or of a bare host address; other resource names are returned as they are.
        /// </summary>
        public static string GetHostNameOrIP(string address)
        {
            if (string.IsNullOrEmpty(address))
            {
                return string.Empty;
            }

            // GPIB, USB and bare host names do not match lanRegex and come back trimmed.
            address = address.Trim();
            var lan = lanRegex.Match(address);
            if (lan.Success)
            {
                return lan.Groups["host"].Value;
            }

            return address;
        }

        /// <summary>
        /// Resolves a host name or IP address, preferring IPv4; null when it does not resolve.
        /// </summary>
        public static IPAddress GetIPAddress(string hostNameOrIP)
        {
            if (string.IsNullOrEmpty(hostNameOrIP))
            {
                return null;
            }

            IPAddress ip;
            // A literal address skips the DNS lookup.
            if (IPAddress.TryParse(hostNameOrIP, out ip))
            {
                return ip;
            }

            try
            {
                var addresses = Dns.GetHostAddresses(hostNameOrIP);
                // IPv4 is preferred. An empty address list gives null.
                return addresses.FirstOrDefault(x => x.AddressFamily == AddressFamily.InterNetwork) ?? addresses.FirstOrDefault();
            }
            catch (SocketException)
            {
                return null;
            }
            catch (ArgumentException)
            {
                return null;
            }
        }

        /// <summary>
        /// Resolves a host and pings it; the address when it answers, otherwise null.
        /// </summary>
        public static IPAddress PingAndParse(string hostNameOrIP, int timeoutInMS)
        {
            var ip = GetIPAddress(hostNameOrIP);
            if (ip == null)
            {
                return null;
            }

            try
            {
                using (var ping = new Ping())
                {
                    var reply = ping.Send(ip, timeoutInMS > 0 ? timeoutInMS : pingTimeoutInMS);
                    return reply != null && reply.Status == IPStatus.Success ? ip : null;
                }
            }
            catch (PingException)
            {
                return null;
            }
        }

        /// <summary>
        /// Checks whether the instrument at an address answers a ping.
        /// </summary>
        public static bool Ping(string address)
        {
            // GPIB and USB resources have no host to ping.
            if (IsGpibVisaResource(address) || IsUsbVisaResource(address))
            {
                return false;
            }

            // A name that does not resolve counts as not answering.
            return PingAndParse(GetHostNameOrIP(address), pingTimeoutInMS) != null;
        }

        public static bool IsUsbVisaResource(string address)
        {
            return !string.IsNullOrEmpty(address) && usbRegex.IsMatch(address.Trim());
        }

        public static bool IsGpibVisaResource(string address)
        {
            return !string.IsNullOrEmpty(address) && gpibRegex.IsMatch(address.Trim());
        }

        public static bool IsLanVisaResource(string address)
        {
            return !string.IsNullOrEmpty(address) && lanRegex.IsMatch(address.Trim());
        }

        /// <summary>
        /// Turns a VISA resource expression into a regular expression: '?' is any one character, '*' and '+' repeat
        /// what goes before them, "[...]", '|' and "(...)" keep their meaning, '\' quotes the next character.
        /// </summary>
        static string ToRegularExpression(string expression)
        {
            // "TCPIP?*::INSTR" becomes "TCPIP.*::INSTR". Inside "[...]", '^', '-' and ']' stay raw
            // and every other character is escaped. A trailing '\' with nothing after it is
            // escaped as a literal.
            var sb = new StringBuilder();
            bool inList = false;
            for (int i = 0; i < expression.Length; i++)
            {
                char c = expression[i];
                if (c == '\\' && i + 1 < expression.Length)
                {
                    i++;
                    sb.Append(Regex.Escape(expression[i].ToString()));
                }
                else if (inList)
                {
                    // The first ']' closes the list.
                    inList = c != ']';
                    sb.Append(c == '^' || c == '-' || c == ']' ? c.ToString() : Regex.Escape(c.ToString()));
                }
                else if (c == '[')
                {
                    inList = true;
                    sb.Append(c);
                }
                else if (c == '?')
                {
                    sb.Append('.');
                }
                else if (c == '*' || c == '+' || c == '|' || c == '(' || c == ')')
                {
                    sb.Append(c);
                }
                else
                {
                    sb.Append(Regex.Escape(c.ToString()));
                }
            }

            return sb.ToString();
        }
    }
}
