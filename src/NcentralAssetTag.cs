/*
 * Keeps one tag value consistent across three stores, WMI, the registry and an XML file, through
 * one helper for each store. CheckValues reads all three into a dictionary keyed "wmi", "registry"
 * and "file". CreateNcentralAssetTag takes a dictionary of that shape and picks a source by
 * priority: a 52-character WMI value first, then a 52-character registry value, then a
 * 52-character file value, and otherwise a fresh value from UUIDGen. It writes the chosen value to
 * the other stores and returns what each one reported. Delete clears any chosen subset of the
 * stores.
 */
using System;
using System.Collections.Generic; 

using com.branovik.agent.framework;

namespace com.branovik.agent.ncentralassettag
{

    public class NcentralAssetTag  : IDisposable
    {
        private IAgentLog Logger;
        private WmiHelper wmiHelper;
        private RegistryHelper regHelper;
        private FileHelper fileHelper;
        

        /// <summary>
        /// The folder name is passed through to FileHelper, where an empty value makes it derive
        /// the file location itself.
        /// </summary>
        public NcentralAssetTag( IAgentLog cLogger,string folderName)
        {
            Logger = cLogger;
            this.wmiHelper = new WmiHelper(cLogger);
            this.regHelper = new RegistryHelper(cLogger);
            this.fileHelper = new FileHelper(cLogger, folderName);
            
        }

        /// <summary>
        /// Accepts prepared helpers; TagDeviceRegistry and TagDeviceFile are virtual, so
        /// replacements can override them.
        /// </summary>
        public NcentralAssetTag(IAgentLog cLogger, WmiHelper wmiHelper, RegistryHelper regHelper, FileHelper fileHelper)
        {
            Logger = cLogger;
            this.wmiHelper = wmiHelper;
            this.regHelper = regHelper;
            this.fileHelper = fileHelper;
        
        }
         
        /// <summary>
        /// Each helper leaves its value empty when reading fails. The keys match exactly what
        /// CreateNcentralAssetTag looks up.
        /// </summary>
        public Dictionary<String, string>  CheckValues()
        {
            Dictionary<String, string> dicList = new Dictionary<String, string>();
            string wmiValue = string.Empty;
            string regValue = string.Empty;
            string fileValue = string.Empty;

            wmiHelper.CheckGetNcentralAssetObjectSingle(out wmiValue);

             if (Logger!=null)
             {
            Logger.DebugFormat("CheckValues wmiValue [{0}] ", wmiValue);
             } 

            regHelper.GetRegistryUUIDValue(out regValue);

             if (Logger!=null)
             {
            Logger.DebugFormat("CheckValues regValue [{0}] ",regValue );
             } 

            fileHelper.ReadXMLTag(out fileValue);
             if (Logger!=null)
             {
                 Logger.DebugFormat("CheckValues fileValue [{0}]", fileValue);
             }

            dicList.Add("wmi", wmiValue);
            dicList.Add("registry", regValue);
            dicList.Add("file", fileValue);

            return dicList;
        }

        /// <summary>
        /// A null dictionary leaves all three values empty, which leads to a new UUID. A missing
        /// key makes TryGetValue return null, which is then normalized to empty. Values are trimmed
        /// before any length test, so a 52-character tag with surrounding spaces still qualifies.
        /// </summary>
        public Dictionary<String, string> CreateNcentralAssetTag(Dictionary<String, string> CurrentValues)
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

            // Only the WMI value is length-checked in this branch. The registry and file values
            // are compared with it case-insensitively and rewritten only when they differ. For
            // example, if the registry holds the same tag in lower case, it is kept, while an
            // empty file value causes the file to be written.
            if (!string.IsNullOrEmpty(wmiValue) && (wmiValue.Length == 52))
            {
                //if goes in its already tagged
                if (Logger != null)
                {
                    Logger.DebugFormat(" Wmi has the correct Value -- wmiValue [{0}] wmiValue.Length {1}", wmiValue, wmiValue.Length);
                }
                
                if (!string.IsNullOrEmpty(regValue) && (regValue.Equals(wmiValue, StringComparison.OrdinalIgnoreCase)))
                {   
                    //if goes in its already tagged
                    if (Logger != null)
                    {
                        Logger.DebugFormat(" Registry has the correct Value -- regValue [{0}] regValue.Length {1}",regValue, regValue.Length);
                    } 
                }
                else
                {   //use the wmi value to populate the Registry
                    if (Logger != null)
                    {
                        Logger.DebugFormat(" Starting to populate Registry with Wmi UUID");
                    } 
                    // The returned string replaces regValue, so the result dictionary shows what
                    // the registry holds after the write; it is empty when the write failed.
                    regValue = regHelper.TagDeviceRegistry(wmiValue);
                    if (String.IsNullOrEmpty(regValue))
                    {
                        if (Logger != null)
                        {
                        Logger.ErrorFormat("Unable to Tag the device using Registry and Wmi value");
                        }
                    }
                }
                if (!string.IsNullOrEmpty(fileValue) && (fileValue.Equals(wmiValue, StringComparison.OrdinalIgnoreCase)))
                {
                    if (Logger != null)
                    {
                        Logger.DebugFormat(" fileValue has the correct Value -- fileValue [{0}] fileValue.Length {1}", fileValue, fileValue.Length);
                    }

                }
                else
                {
                   // TagDeviceFile reads the file back after writing, so fileValue becomes the
                   // stored value, or empty on failure.
                   fileValue =  fileHelper.TagDeviceFile(wmiValue);
                   if (String.IsNullOrEmpty(fileValue))
                     {
                          if (Logger != null)
                          {
                             Logger.ErrorFormat("Unable to Tag the device using File adn wmi value");
                          }
                     }
                }
            }
            else //No Wmi WE have to populate the Wmi with registry or file value
                if (!string.IsNullOrEmpty(regValue) && (regValue.Length == 52))
                { 
                    // This is reached when WMI is missing or not 52 characters long. A
                    // 52-character registry value becomes the source: WMI is always written from
                    // it, and the file is rewritten unless it already matches.
                    if (Logger != null)
                    {
                        Logger.DebugFormat(" regValue has the correct Value -- regValue [{0}] regValue.Length {1}", regValue, regValue.Length);
                    }
                    //use the registry value to populate the WMI
                    if (Logger != null)
                    {
                        Logger.DebugFormat(" Starting to populate wmi with Registry UUID");
                    } 
                    // Whatever TagDeviceWmi returns replaces wmiValue; an empty result is treated
                    // as a failure and logged.
                    wmiValue = wmiHelper.TagDeviceWmi(regValue);
                    if (String.IsNullOrEmpty(wmiValue))
                    {
                             if (Logger != null)
                             {
                            Logger.ErrorFormat("Unable to Tag the device using WMI and registery value");
                             }
                    }
                     
                    if (!string.IsNullOrEmpty(fileValue) && (fileValue.Equals(regValue, StringComparison.OrdinalIgnoreCase)))
                    {
                        if (Logger != null)
                        {
                        Logger.DebugFormat(" fileValue has the correct Value -- fileValue [{0}] fileValue.Length {1}", fileValue, fileValue.Length);
                        }
                        
                    }
                    else
                    {
                              fileValue =  fileHelper.TagDeviceFile(regValue);
                              if (String.IsNullOrEmpty(fileValue))
                            {
                                if (Logger != null)
                                {
                                   Logger.ErrorFormat("Unable to Tag the device using File and registry value");
                                }
                           }
                    }
                }    
                else
                   if (!string.IsNullOrEmpty(fileValue) && (fileValue.Length == 52))
                    {
                       // This is reached when neither WMI nor the registry holds a 52-character
                       // value. Both WMI and the registry are written from the file value without
                       // a prior comparison here, although TagDeviceRegistry itself returns early
                       // when the registry already matches.
                       if (Logger != null)
                       {
                        Logger.DebugFormat(" fileValue has the correct Value -- fileValue [{0}] fileValue.Length {1}", fileValue, fileValue.Length);
                       } 
                        //use the file value to populate the WMI
                        wmiValue = wmiHelper.TagDeviceWmi(fileValue);
                        if (String.IsNullOrEmpty(wmiValue))
                        {
                             if (Logger != null)
                             {
                            Logger.ErrorFormat("Unable to Tag the device using WMI and file value");
                             }
                        }
                        regValue = regHelper.TagDeviceRegistry(fileValue);
                        if (String.IsNullOrEmpty(regValue))
                        {
                             if (Logger != null)
                             {
                                Logger.ErrorFormat("Unable to Tag the device using Registry and file value");
                             }
                        }
                    }
                    else //No Wmi WE have to Create a UUID
                    {
                       // None of the three values qualifies, so a single newly generated value is
                       // written to all three stores so that they share it.
                       if (Logger != null)
	                    {
                            Logger.ErrorFormat("No Values were find in File ,reg or wmiLocation");
                        } 
                       if (Logger != null)
	                    {
                            Logger.DebugFormat("Tagging the Device with new UUID");
                        } 
                      
                       string guid = UUIDGen.CreateUUID(); 
                       wmiValue = wmiHelper.TagDeviceWmi(guid);
                       if (String.IsNullOrEmpty(wmiValue))
                          {
                              if (Logger != null)
                              {
                               Logger.ErrorFormat("Unable to Tag the device using WMI");
                              }
                          }
                           regValue = regHelper.TagDeviceRegistry(guid);
                              
                           if (String.IsNullOrEmpty(regValue))
                            {
                                 if (Logger != null)
                                 {
                                   Logger.ErrorFormat("Unable to Tag the device using Registry");
                                 }
                            }

                           fileValue = fileHelper.TagDeviceFile(guid);
                           if (String.IsNullOrEmpty(fileValue))
                              {
                                if (Logger != null)
                                {
                                   Logger.ErrorFormat("Unable to Tag the device using Registry");
                                }
                              }

                    }
            
                // The dictionary uses the same keys as CheckValues. A store that was already in
                // agreement keeps its input value, and a store that was written reports the value
                // returned by its helper.
                dicList.Add("wmi", wmiValue);
                dicList.Add("registry", regValue);
                dicList.Add("file", fileValue); 
                
            return dicList;
        }

        /// <summary>
        /// The three flags are independent. The file is deleted through an empty argument, which
        /// targets the helper's own tag file. The results are only logged and are not returned.
        /// </summary>
        public void  Delete(bool wmi, bool reg, bool file)
         {
             if (wmi)
             {
                 bool wmiResult = wmiHelper.deleteWMI();
                 if (Logger != null)
                 {
                     Logger.DebugFormat("Deleting WMi success result is {0} ", wmiResult);
                 } 
             }

             if (reg)
             {
                 bool regResult = regHelper.DeleteRegistry();
                 if (Logger != null)
                 {
                     Logger.DebugFormat("Deleting Registry success result is {0} ", regResult);
                 }
             }

             if (file)
             {
                 bool fileResult = fileHelper.Delete("");
                 if (Logger != null)
                 {
                     Logger.DebugFormat("Deleting File success result is {0} ", fileResult);
                 }
             }
         }
           

    
        /// <summary>
        /// Only the WMI helper is disposed; the registry and file helpers shown here do not
        /// implement IDisposable.
        /// </summary>
        public void Dispose()
        {
            if (wmiHelper!=null)
            {
                wmiHelper.Dispose();
            }
        }
    }
}
