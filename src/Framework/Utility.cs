/*
 * Decides whether an address names this machine, so callers can tell local work from remote work.
 * Names are compared by text only, and an IP address is checked against loopback and this
 * machine's network interfaces.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;

namespace com.branovik.agent.framework.util
{
    public static class Utility
    {
        /// <summary>
        /// True for null or empty, ".", "localhost", a loopback address, this machine's name, or
        /// one of this machine's own addresses.
        /// </summary>
        public static bool IsLocalHost(string address)
        {
            // Name comparisons ignore case, so "LOCALHOST" or the machine name in any case gives
            // true.
            if (string.IsNullOrEmpty(address) || address == "."
                || string.Equals(address, "localhost", StringComparison.OrdinalIgnoreCase)
                || string.Equals(address, Environment.MachineName, StringComparison.OrdinalIgnoreCase)
                || string.Equals(address, Dns.GetHostName(), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            IPAddress ip;
            // Other host names are not resolved, so an alias or fully qualified name of this
            // machine gives false.
            if (!IPAddress.TryParse(address, out ip))
            {
                return false;
            }
            return IPAddress.IsLoopback(ip) || NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(nic => nic.GetIPProperties().UnicastAddresses)
                .Any(unicast => unicast.Address.Equals(ip));
        }
    }
}
