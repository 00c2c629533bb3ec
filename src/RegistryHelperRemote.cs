/*
 * Writes a tag string into a fixed value under HKEY_LOCAL_MACHINE on a remote machine over WMI,
 * then reads it back. The constructor only stores the credentials. TagDeviceRegistryRemote opens
 * the connection on root\default, builds the shared registry command and sets its 64-bit flag from
 * the detected OS. It then runs key creation, the value write and the read-back in that order. The
 * create, set and get methods all use that shared command, so they depend on the tagging call
 * having run first. Dispose acts on the connection and command that the tagging call leaves
 * behind.
 */
#region Using
using com.branovik.agent.framework;
using com.branovik.agent.framework.wmi.common;
using System;
using ManagementPath = System.Management.ManagementPath;
#endregion

namespace com.branovik.agent.ncentralassettag
{
    public class RegistryHelperRemote : IDisposable
    {
        #region Constants
        /// <summary>
        /// The write and the read use the same key path and value name, so the read-back targets
        /// exactly what was written.
        /// </summary>
        private static readonly string subkey = @"SOFTWARE\N-able Technologies\NcentralAsset";
        private static readonly string subkeyValueName = "NcentralAssetTag";
        #endregion
        #region Private Members
        /// <summary>
        /// Null until TagDeviceRegistryRemote runs; each call to that method replaces both the
        /// connection and the command.
        /// </summary>
        private RegistryCommand remoteRegistryCommand = null;
        private WMIConnection m_wmiConnection = null;
        private IAgentLog logger = null;
        /// <summary>
        /// The WMI registry provider lives in root\default, which is why registry access connects
        /// to this namespace rather than root\cimv2.
        /// </summary>
        private string defaultNamespace = @"root\default";
        private string HKEY_LOCAL_MACHINE = "HKEY_LOCAL_MACHINE";
        private string m_username = "";
        private string m_password = "";
        private string m_ipAddress = "";
        #endregion

        public RegistryHelperRemote(IAgentLog cLogger, string m_username, string m_password, string m_ipAddress)
        {
            this.m_username = m_username;
            this.m_password = m_password;
            this.m_ipAddress = m_ipAddress;
            logger = cLogger;
        }

        /// <summary>
        /// Returns the value read back, or an empty string when the final write or the read does
        /// not succeed.
        /// </summary>
        public string TagDeviceRegistryRemote(string UUID)
        {
            // Create the WMI connection
            m_wmiConnection = new WMIConnection(m_ipAddress, defaultNamespace, m_username, m_password, false);
            remoteRegistryCommand = new RegistryCommand(m_wmiConnection);
            // The OS architecture is queried through a separate call with the same credentials;
            // only a 64-bit result sets is64Bit, and any other result leaves the flag as it was.
            WMIHelper.OSArchitecture platform = WMIHelper.GetOSArchitecture(m_ipAddress, m_username, m_password);
            if (logger != null)
                logger.DebugFormat("TagDeviceRegistryRemote OS detected is {0}", platform);
            if (platform == WMIHelper.OSArchitecture.WMI_OS_ARCH_64)
            {
                if (logger != null)
                    logger.DebugFormat("remoteRegistryCommand.is64Bit to [True]");
                remoteRegistryCommand.is64Bit = true;
            }

            // Key creation's boolean result is ignored, so the flow goes on to the value write
            // whether or not this step succeeded.
            CreateRegistryKeyRemote();
            SetRegistryKeyValueRmote(UUID);
            string ReadReg = string.Empty;
            // The value is written again here, and it is read back only when this write reports
            // success; otherwise ReadReg stays empty.
            if (SetRegistryKeyValueRmote(UUID))
            {
                GetRegistryUUIDValueRemote(out ReadReg);

            }
            return ReadReg;
        }

        /// <summary>
        /// Gets registry value
        /// </summary>
        public void GetRegistryUUIDValueRemote(out string regvalue)
        {
            // The out parameter must be assigned on every path, so an exception below leaves the
            // caller with an empty string.
            regvalue = string.Empty;

            try
            {
                regvalue = remoteRegistryCommand.GetStringValue(HKEY_LOCAL_MACHINE, RegistryHelperRemote.subkey, RegistryHelperRemote.subkeyValueName);
            }
            catch (Exception exc)
            {
                if (logger != null)
                    logger.ErrorFormat("exception on GetRegistryUUIDValueRemote {0}", exc);
            }
        }

        /// <summary>
        /// Creates the Registry Entry
        /// </summary>
        /// <returns></returns>
        public bool CreateRegistryKeyRemote()
        {
            bool result = false;
            // If TagDeviceRegistryRemote has not run yet, the command is still null; the resulting
            // exception is caught below, so the method returns false instead of throwing.
            try
            {
                remoteRegistryCommand.CreateKey(HKEY_LOCAL_MACHINE, RegistryHelperRemote.subkey);
                result = true;
            }
            catch (Exception exc)
            {
                if (logger != null)
                    logger.ErrorFormat("exception on GetRegistryUUIDValueRemote {0}", exc);
            }
            return result;
        }

        /// <summary>
        /// Creates the registry value
        /// </summary>
        /// <param name="UUID"></param>
        /// <returns></returns>
        public bool SetRegistryKeyValueRmote(string UUID)
        {
            bool result = false;
            try
            {
                // Exceptions are caught and logged, and the method reports them as false; the
                // caller decides whether to read back based on this result.
                remoteRegistryCommand.SetStringValue(HKEY_LOCAL_MACHINE, RegistryHelperRemote.subkey, RegistryHelperRemote.subkeyValueName, UUID);
                result = true;
            }
            catch (Exception exc)
            {
                if (logger != null)
                    logger.ErrorFormat("exception on SetRegistryKeyValue {0}", exc);
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Dispose - Releases the un-managed resources owned by the class
        /// </summary>
        public void Dispose()
        {
            if (null != m_wmiConnection)
            {
                // Assigning an empty path and then restoring the saved one keeps the same target.
                // In System.Management any path change drops the scope's live connection.
                ManagementPath namespacePath = m_wmiConnection.WMIScope.Path;
                m_wmiConnection.WMIScope.Path = new ManagementPath();
                m_wmiConnection.WMIScope.Path = namespacePath;
            }

            if (null != remoteRegistryCommand)
            {
                remoteRegistryCommand.Dispose();
            }
        }

    }
}
