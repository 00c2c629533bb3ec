/*
 * Reads and writes a single string value under a fixed key in the LocalMachine hive through
 * RegistryUtil, choosing the 32-bit or 64-bit read by RegistryUtil.Is32Bit. TagDeviceRegistry
 * compares the stored value with the requested one, creates the key if needed, sets the value and
 * reads it back, so its return value reflects the registry's actual content. Failures are logged
 * and become empty strings or false.
 */
using System; 
using com.branovik.agent.framework;
using com.branovik.agent.framework.util;
using com.branovik.agent.helper;
using Microsoft.Win32;
using System.Security.Principal;

namespace com.branovik.agent.ncentralassettag
{
    public class RegistryHelper
    {
        /// <summary>
        /// This path is relative to the LocalMachine hive, and every method here operates on this
        /// key.
        /// </summary>
        private static readonly string subkey = @"SOFTWARE\N-able Technologies\NcentralAsset";
        private static readonly string subkeyValueName = "NcentralAssetTag";
        private IAgentLog Logger;

        public RegistryHelper(IAgentLog cLogger)
        {
            Logger = cLogger;
        }
         
        /// <summary>
        /// The comparison trims both sides and ignores case, so a matching stored value returns the
        /// argument without writing. The results of CreateRegistryKey and SetRegistryKeyValue are
        /// ignored; the final read-back returns empty if either step failed.
        /// </summary>
        public virtual string TagDeviceRegistry(String UUID)
        {
            String regValueGuid = String.Empty;
            GetRegistryUUIDValue(out regValueGuid);
              if (!string.IsNullOrEmpty(regValueGuid) && regValueGuid.Trim().Equals(UUID.Trim(), StringComparison.OrdinalIgnoreCase))
             {
                  if (Logger != null)
                  {
                      Logger.DebugFormat("UUID {0} Already exists in Registry", UUID);
                  } 
                 return UUID;
             }

            if (!CheckRegistryKeyExists())
            {
                CreateRegistryKey();
            }
            SetRegistryKeyValue(UUID);
            GetRegistryUUIDValue(out regValueGuid); 
            return regValueGuid;
        }

        /// <summary>
        /// Deletes the whole key, value included. The result comes from RegistryUtil, and is false
        /// when an exception occurs.
        /// </summary>
        public bool  DeleteRegistry()
        {
            bool result = false;
             if (Logger != null)
             {
                 Logger.DebugFormat("Is32Bit is [{0}]", RegistryUtil.Is32Bit);
             }
             try
             {
                 result = RegistryUtil.DeleteRegistryKey(RegistryUtil.Hive.LocalMachine, subkey);
             }
             catch (Exception e )
             {

                 if (Logger != null)
                 {
                     Logger.ErrorFormat("exception on DeleteRegistry {0}", e);
                 }
             }
            
              return result;
        }

        /// <summary>
        /// Only one of the two reads runs, chosen by Is32Bit: the 32-bit call passes no hive, while
        /// the 64-bit call names LocalMachine explicitly. Separate try blocks mean an exception in
        /// one still lets the other block log the current value. The value stays empty on failure.
        /// </summary>
        public void GetRegistryUUIDValue(out string regvalue)
        {
            regvalue = string.Empty;
           
            try
            {
                if (RegistryUtil.Is32Bit)
                {
                    regvalue = RegistryUtil.ReadRegKey(subkey, subkeyValueName);
                }
                if (Logger != null)
                {
                    Logger.DebugFormat("GetRegistryUUIDValue reg value {0}", regvalue);
                } 
            }
            catch (Exception e)
            {
                if (Logger != null)
                {
                    Logger.ErrorFormat("exception on GetRegistryUUIDValue32 {0}", e);
                } 
            }

            try
            {
                if (!RegistryUtil.Is32Bit)
                {
                    regvalue = RegistryUtil.ReadRegKey64(RegistryUtil.Hive.LocalMachine, subkey, subkeyValueName);
                }
                if (Logger != null)
                {
                    Logger.DebugFormat("GetRegistryUUIDValue reg value 64 {0}", regvalue);
                }
            }
            catch (Exception e)
            {
                if (Logger != null)
                {
                    Logger.ErrorFormat("exception on GetRegistryUUIDValue64 {0}", e);
                }
            }
        }

        /// <summary>
        /// Any exception is reported as a missing key, so TagDeviceRegistry will then try to create
        /// it.
        /// </summary>
        public bool CheckRegistryKeyExists()
        {
            bool registryKeyExists = false;
            try
             {
                  registryKeyExists = RegistryUtil.RegistryKeyExists(RegistryUtil.Hive.LocalMachine, subkey);
                if (registryKeyExists)
                {
                    if (Logger != null)
                    {
                        Logger.DebugFormat("Registry key exists ");
                    }
                    return true;
                }
                else
                { 
                    if (Logger != null)
                    {
                        Logger.DebugFormat("RegistryKey  not Found ");
                    }
                 }
            }
             catch (Exception e)
             {
                 if (Logger != null)
                 {
                     Logger.DebugFormat("exception on CheckRegistryKey {0}", e);
                 }
                 registryKeyExists = false;
             }

            return registryKeyExists;
        }

        /// <summary>
        /// Returns RegistryUtil's result; an exception is logged and reported as false.
        /// </summary>
        public  bool CreateRegistryKey()
        {
            try
            {
                if (RegistryUtil.CreateRegistryKey(RegistryUtil.Hive.LocalMachine, subkey))
                {
                    if (Logger != null)
                    {
                        Logger.DebugFormat("RegistryKey  created successfully ");
                    }
                    return true;
                }
                else
                {
                    if (Logger != null)
                    {
                        Logger.ErrorFormat("exception on CreateRegistryKey");
                    }
                    return false;
                }
            }
             catch (Exception e)
             {
                     if (Logger != null)
                     {
                         Logger.ErrorFormat("exception on CreateRegistryKey {0}", e);
                     }
                     return false;
             }
        }

        /// <summary>
        /// Writes the value under the fixed key; a false result from RegistryUtil and an exception
        /// both yield false.
        /// </summary>
        public bool SetRegistryKeyValue(string UUID)
        {
             try
             {
                  
                //Setting is callable from RegistryUtil
                 if (RegistryUtil.SetRegistryValue(RegistryUtil.Hive.LocalMachine, subkey, subkeyValueName, UUID))
                 {
                     if (Logger != null)
                     {
                         Logger.DebugFormat("SetRegistryKeyValue successfully ");
                     }
                     return true;
                 }
                 else
                 {
                     if (Logger != null)
                     {
                         Logger.ErrorFormat("problem on setting the UUID value");
                     }
                     return false;
                 }
                 
             }
             catch (Exception e)
             {
                     if (Logger != null)
                     {
                         Logger.ErrorFormat("exception on SetRegistryKeyValue {0}", e);
                     }
                     return false;
             }
        }
    }
}
