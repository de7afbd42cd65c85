using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net;
using System.Net.Sockets;

namespace SignalStudio
{
    /// <summary>
    /// 网络相关帮助函数。
    /// </summary>
    public class NetTools
    {
        /// <summary>
        /// 尝试连接Port，没有异常就认为给定的端口有效。
        /// <para>
        /// 用端口不存在的方式判断端口可用性时，如果没有服务的端口号，那么肯定是可用的。
        /// 但是，实际上可能有防火墙拦截，等连接超时后才会抛出SocketException。因此用这个函数
        /// 来判断端口是否能用。能用的端口没有服务服务，会抛出拒绝服务。
        /// </para>
        /// </summary>
        /// <param name="host"></param>
        /// <param name="port"></param>
        /// <param name="millisecondsTimeout"></param>
        /// <returns></returns>
        public static bool TryPort(string host, int port, int millisecondsTimeout)
        {
            try
            {
                using (var tcp = new TcpClient())
                {
                    var ar = tcp.BeginConnect(host, port, null, null);
                    // On timeout this returns false and disposing the TcpClient abandons the
                    // pending connect.
                    bool rv = ar.AsyncWaitHandle.WaitOne(millisecondsTimeout, true);
                    if (rv)
                    {
                        // EndConnect throws if the connection was refused, and the catch turns
                        // that into false, so true means something accepted the connection.
                        tcp.EndConnect(ar);
                    }
                    return rv;
                }
            }
            catch (Exception)
            {
                // 在没有服务的端口上，连接会立即抛出拒绝访问异常。
                // System.Net.Sockets.SocketException
                //   HResult=0x80004005
                //   Message=Unknown error (0x274d)
                return false;
            }
        }

        /// <summary>
        /// 判断端口是否没有被TCP或UDP监听占用。
        /// </summary>
        /// <param name="myPort"></param>
        /// <returns></returns>
        public static bool IsPortAvailable(int myPort)
        {
            // Only entries equal to myPort are added, so any entry at all means the port is taken.
            List<int> portarray = new List<int>();

            IPGlobalProperties properties = IPGlobalProperties.GetIPGlobalProperties();

            #region 使用TCP监听器检查随机端口
            // Always false, so active connections are never checked; only TCP and UDP listeners
            // decide availability.
            bool only_monitor_port_ipv4 = false;
            if (only_monitor_port_ipv4)
            {
                // Evaluate current system tcp connections. This is the same information provided
                // by the netstat command line application, just in .Net strongly-typed object
                // form.  We will look through the list, and if our port we would like to use
                // in our TcpClient is occupied, we will set isAvailable to false.
                TcpConnectionInformation[] connections = properties.GetActiveTcpConnections();
                portarray.AddRange(from n in connections
                                   where n.LocalEndPoint.Port.Equals(myPort)
                                   select n.LocalEndPoint.Port);
            }
            #endregion

            IPEndPoint[] tcpListeners_endpoints = properties.GetActiveTcpListeners();

            portarray.AddRange(from n in tcpListeners_endpoints
                               where n.Port == myPort
                                 select n.Port);

            // Do the same as above for UDP protocol listeners.
            IPEndPoint[] udpListeners_endpoints = properties.GetActiveUdpListeners();
            portarray.AddRange(from n in udpListeners_endpoints
                               where n.Port == myPort
                               select n.Port);

            foreach (int port in portarray)
            {
                if (port == myPort)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// 从startPort起连续searchLength个的端口中寻找可用的端口。
        /// </summary>
        /// <param name="startPort"></param>
        /// <param name="serachLength"></param>
        /// <param name="millisecondsTimeout"></param>
        /// <returns></returns>
        public static int GetUsablePort(int startPort, int serachLength = 20, int millisecondsTimeout = 200)
        {
            if (startPort <= 0)
            {
                // A random start from 1000 to 60999; with the default length of 20 the search
                // reaches at most port 61018.
                startPort = new Random().Next(60000) + 1000;
            }

            // Always false, so ports are judged by the listener tables, never by connecting.
            bool use_try = false;

            // Stays -1 when no port in the range is free, or when serachLength is zero or
            // negative.
            int usablePort = -1;
            for (int port = startPort; port < startPort + serachLength; port++)
            {
                if (use_try)
                {
                    if (NetTools.TryPort("127.0.0.1", port, millisecondsTimeout))
                    {
                        continue;
                    }
                    else
                    {
                        usablePort = port;
                        break;
                    }
                }
                else
                {
                    if (NetTools.IsPortAvailable(port))
                    {
                        usablePort = port;
                        break;
                    }
                    else
                    {
                        continue;
                    }
                }
            }
            return usablePort;
        }
    }
}
