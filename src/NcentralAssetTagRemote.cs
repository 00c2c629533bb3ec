/*
 * Applies tag values on a remote machine through WMI and registry helpers that are built from a
 * user name, password and address. Unlike the local coordinator, it does not pick one source. Each
 * of the WMI and registry values that is exactly 52 characters after trimming is written back to
 * its own store, independently of the other, and any other value is returned as given. The file
 * value is read from the input but is neither written nor returned. Dispose releases both helpers.
 */
using com.branovik.agent.framework;
using System;
using System.Collections.Generic;

namespace com.branovik.agent.ncentralassettag
{
    public class NcentralAssetTagRemote : IDisposable
    {
        private IAgentLog Logger;
        private WmiHelperRemote wmiHelperRemote;
        private RegistryHelperRemote regHelperRemote;
        
        /// <summary>
        /// The credentials and address are handed to both helpers and are not kept by this class.
        /// </summary>
        public NcentralAssetTagRemote( IAgentLog cLogger,string m_username, string m_password, string m_ipAddress)
        {
            Logger = cLogger;
            this.wmiHelperRemote = new WmiHelperRemote(cLogger,m_username, m_password, m_ipAddress);
            this.regHelperRemote = new RegistryHelperRemote(cLogger,m_username, m_password, m_ipAddress);
            
        }

        /// <summary>
        /// suppressError is forwarded only to the WMI call. The result has only the "wmi" and
        /// "registry" keys.
        /// </summary>
        public Dictionary<String, string> CreateNcentralAssetTagRemote(Dictionary<String, string> CurrentValues,bool suppressError)
        {
            Dictionary<String, string> dicList = new Dictionary<String, string>();
            string wmiValue = string.Empty;
            string regValue = string.Empty;
            string fileValue = string.Empty;

               if (CurrentValues != null)
               {
                    CurrentValues.TryGetValue("wmi", out wmiValue);
                    wmiValue = String.IsNullOrEmpty(wmiValue) ? string.Empty : wmiValue.Trim();
                    CurrentValues.TryGetValue("registry", out regValue);
                    regValue = String.IsNullOrEmpty(regValue) ? string.Empty : regValue.Trim();
                    CurrentValues.TryGetValue("file", out fileValue);
                    fileValue = String.IsNullOrEmpty(fileValue) ? string.Empty : fileValue.Trim();
                }

            // The WMI value is written back to remote WMI, and the value is replaced by the call's
            // result, which is empty on failure.
            if (!string.IsNullOrEmpty(wmiValue)&&wmiValue.Length==52)
            {   //if goes in its already tagged
               string wmiResult = wmiHelperRemote.TagDeviceWmiRemote(wmiValue,suppressError);
               wmiValue = wmiResult;
               if (String.IsNullOrEmpty(wmiResult))
               {
                   if (Logger != null)
                   {
                          Logger.ErrorFormat("Unable to Tag the device using WMI");
                   }
               }
            }
            // The registry value is not compared with WMI here, so the two stores can end up
            // holding different values.
            if (!string.IsNullOrEmpty(regValue)&& regValue.Length==52)
            {   
                string regResult = regHelperRemote.TagDeviceRegistryRemote(regValue);
                regValue = regResult;
                if (String.IsNullOrEmpty(regResult))
                {
                    if (Logger != null)
                    {
                    Logger.ErrorFormat("Unable to Tag the device using Registry");
                    }
                }
            }
            
               if (Logger != null)
               {
                   Logger.DebugFormat("Wmi value after tagging by probe [{0}] ", wmiValue);
               }
            
               if (Logger != null)
               {
                   Logger.DebugFormat("Reg value after tagging by probe [{0}] ", regValue);
               }

            dicList.Add("wmi", wmiValue);
            dicList.Add("registry", regValue);

            return dicList;
        }
         
        public void Dispose()
        {
            if (wmiHelperRemote != null)
            {
                wmiHelperRemote.Dispose();
            }
            if (regHelperRemote != null)
            {
                regHelperRemote.Dispose();
            }
        }
    }
}
