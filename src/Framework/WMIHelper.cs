/*
 * Gives callers a machine's OS bitness as an enum, queried over WMI with the given address and
 * credentials. Every outcome that is not a clear answer collapses into WMI_OS_ARCH_UNKNOWN.
 */
using System;
using System.Management;
using com.branovik.agent.ncentralassettag;

namespace com.branovik.agent.framework.wmi.common
{
    public static class WMIHelper
    {
        public enum OSArchitecture
        {
            WMI_OS_ARCH_UNKNOWN,
            WMI_OS_ARCH_32,
            WMI_OS_ARCH_64
        }

        /// <summary>
        /// Reads Win32_OperatingSystem.OSArchitecture on the machine's root\cimv2; anything but
        /// "64-bit" or "32-bit", or a failure, gives WMI_OS_ARCH_UNKNOWN.
        /// </summary>
        public static OSArchitecture GetOSArchitecture(string address, string username, string password)
        {
            try
            {
                // The WMI object supplies the scope for the query on the address, with the
                // credentials given.
                WMI wmi = new WMI(address, null, username, password);
                ObjectQuery query = new ObjectQuery("SELECT OSArchitecture FROM Win32_OperatingSystem");
                // The first instance with a recognized value decides the result; an instance with
                // other text is passed over.
                foreach (ManagementObject os in new ManagementObjectSearcher(wmi.Scope, query).Get())
                {
                    string architecture = Convert.ToString(os["OSArchitecture"]);
                    if (architecture == "64-bit")
                    {
                        return OSArchitecture.WMI_OS_ARCH_64;
                    }
                    if (architecture == "32-bit")
                    {
                        return OSArchitecture.WMI_OS_ARCH_32;
                    }
                }
            }
            catch (Exception)
            {
            }
            // Reached when no instance had "64-bit" or "32-bit", or when the connection or query
            // threw.
            return OSArchitecture.WMI_OS_ARCH_UNKNOWN;
        }
    }
}
