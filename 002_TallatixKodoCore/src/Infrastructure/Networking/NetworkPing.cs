/*
 * Reports whether a host accepts a TCP connection on a port. Unless the VPN flag is set, the host
 * must first answer an ICMP echo. A missing host, a timeout or an exception yields false, and
 * exceptions are logged at debug level.
 */
using System;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Serilog;

namespace Tallatix.Kodo.Core.Infrastructure.Networking
{
    /// <summary>
    /// Reachability checks of the storage-manager server. Over a VPN, where ICMP is often
    /// dropped, only the TCP connect to the port counts.
    /// </summary>
    public static class NetworkPing
    {
        /// <summary>
        /// Milliseconds, applied separately to the ping and to the connect wait, so a failing check
        /// can take about ten seconds.
        /// </summary>
        private const int Timeout = 5000;

        public static bool IsHostAvailable(string host, int port, bool useVpn)
        {
            if (string.IsNullOrEmpty(host))
            {
                return false;
            }

            // A failed ping ends the check without trying the port.
            if (!useVpn && !IsHostPinging(host))
            {
                return false;
            }

            try
            {
                using (var client = new TcpClient())
                {
                    var connect = client.BeginConnect(host, port, null, null);
                    // WaitOne returning false means the connect did not finish within the timeout.
                    // Connected being false means it finished but failed. In both cases the using
                    // block disposes the client.
                    if (!connect.AsyncWaitHandle.WaitOne(Timeout) || !client.Connected)
                    {
                        return false;
                    }

                    client.EndConnect(connect);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Host {host}:{port} is not available", host, port);
                return false;
            }
        }

        public static bool IsHostPinging(string host)
        {
            try
            {
                using (var ping = new Ping())
                {
                    // A null reply reads as not reachable.
                    return ping.Send(host, Timeout)?.Status == IPStatus.Success;
                }
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Ping of {host} failed", host);
                return false;
            }
        }
    }
}
