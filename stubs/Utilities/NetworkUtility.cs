// Stand-in for VALNEVIK.Huxley.Utilities.NetworkUtility (the product's utilities assembly).
using System;
using System.Linq;
using System.Net;

namespace VALNEVIK.Huxley.Utilities
{
    public static class NetworkUtility
    {
        /// <summary>True when the host names this machine: a loopback name or address, the
        /// machine's name, or one of its own addresses.</summary>
        public static bool IsLocalConnection(string host)
        {
            if (string.IsNullOrWhiteSpace(host))
            {
                return false;
            }

            if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(host, Dns.GetHostName(), StringComparison.OrdinalIgnoreCase) ||
                string.Equals(host, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            IPAddress address;
            if (IPAddress.TryParse(host, out address))
            {
                return IPAddress.IsLoopback(address) || GetOwnAddresses().Contains(address);
            }

            return false;
        }

        private static IPAddress[] GetOwnAddresses()
        {
            try
            {
                return Dns.GetHostAddresses(Dns.GetHostName());
            }
            catch (System.Net.Sockets.SocketException)
            {
                return new IPAddress[0];
            }
        }
    }
}
