using System;
using System.Runtime.InteropServices;
using System.Text;

namespace com.branovik.agent.framework.AssetDiscovery
{
    /// <summary>
    /// Names a local fixed disk by its volume serial number.
    /// </summary>
    public static class GetVolumeInformation
    {
        private const string LocalFixedDisk = "3";

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "GetVolumeInformationW")]
        private static extern bool GetVolumeInformationW(string rootPathName, StringBuilder volumeNameBuffer, int volumeNameSize,
            out uint volumeSerialNumber, out uint maximumComponentLength, out uint fileSystemFlags,
            StringBuilder fileSystemNameBuffer, int fileSystemNameSize);

        /// <summary>
        /// Gives the volume serial number as 8 hex digits for drive type "3"; other drive types,
        /// and a failure, give an empty string.
        /// </summary>
        public static string GetHardDriveName(string deviceId, string driveType, IAgentLog logger)
        {
            if (driveType != LocalFixedDisk)
            {
                return string.Empty;
            }
            try
            {
                uint serial, maxComponentLength, flags;
                if (GetVolumeInformationW(deviceId + "\\", new StringBuilder(261), 261, out serial, out maxComponentLength, out flags, new StringBuilder(261), 261))
                {
                    return serial.ToString("X8");
                }
                logger.ErrorFormat("GetHardDriveName: GetVolumeInformation of {0} failed with error {1}", deviceId, Marshal.GetLastWin32Error());
            }
            catch (Exception ex)
            {
                logger.ErrorFormat("GetHardDriveName: GetVolumeInformation of {0} failed: {1}", deviceId, ex.Message);
            }
            return string.Empty;
        }
    }
}
