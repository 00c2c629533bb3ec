/*
 * Keeps a tag string as a single WMI instance: a namespace under root\cimv2, a class in that
 * namespace keyed by Id, and one instance with Id 1 holding the UUID. Two scopes are kept. One is
 * for root\cimv2, where the namespace entry is checked, created or deleted; the other points
 * inside the new namespace for the class and the instance. TagDeviceWmi drives the order: it reads
 * the current value, and if that differs, it ensures the namespace, then the class, then writes
 * the instance and reads it back. Disconnect, Dispose and the finalizer all drop both connections
 * the same way.
 */
using System.Management;
using com.branovik.agent.framework;
using System;

namespace com.branovik.agent.ncentralassettag
{
    public class WmiHelper : IDisposable
    {

        /// <summary>
        /// When true, the check methods log a failed lookup at debug level with only the message,
        /// instead of as an error with the full exception. A missing namespace, class or instance
        /// always shows up as an exception.
        /// </summary>
        public bool suppressErrorForcheck;

        #region Variables
        /// <summary>
        /// Scope for root\cimv2, where the namespace entry itself is looked up, created and
        /// deleted.
        /// </summary>
        private ManagementScope wmiScopeNamespace;
        /// <summary>
        /// Scope inside the created namespace; operations on it fail until that namespace exists.
        /// </summary>
        private ManagementScope wmiScopeClass;
        private IAgentLog Logger;
        readonly TimeSpan TIMEOUT = new TimeSpan(0, 0, 30);    
        readonly TimeSpan TIMEOUTRemote = new TimeSpan(0, 2, 0);

        private ConnectionOptions connOptions = new ConnectionOptions();
        #endregion

        #region Public Methods
        public bool IsConnectedNamespace()
        {
            return wmiScopeNamespace.IsConnected;
        }

        public ManagementScope ScopeNamspace
        {
            get
            {
                return wmiScopeNamespace;
            }
        }

        public bool IsConnectedClass()
        {
            return wmiScopeClass.IsConnected;
        }

        public ManagementScope ScopeClass
        {
            get
            {
                return wmiScopeClass;
            }
        }


        #endregion

        #region Constructor

        /// <param name="cLogger"></param>
        public WmiHelper(IAgentLog cLogger)
        {
            connOptions.EnablePrivileges = true;
            connOptions.Timeout = TIMEOUT;

            string wmiscopenamespace = @"\root\cimv2";
            // Neither scope connects here; the first WMI operation on each scope, or an explicit
            // connect call, opens it.
            wmiScopeNamespace = new ManagementScope(wmiscopenamespace, connOptions);
            
            string wmiscopeclass = @"\root\cimv2\NcentralAsset";
            wmiScopeClass = new ManagementScope(wmiscopeclass, connOptions);

            this.Logger = cLogger;
        }

        /// <param name="UUID"></param>
        /// <returns></returns>
        public virtual string TagDeviceWmi(string UUID)
        {
            string wmivalue = string.Empty;
            CheckGetNcentralAssetObject(out wmivalue);

            // Matching is on trimmed, case-insensitive text, so a stored " ABC " and a requested
            // "abc" count as equal and nothing is written. This early return skips the Disconnect
            // at the end.
            if (!string.IsNullOrEmpty(wmivalue) && !string.IsNullOrEmpty(UUID) && string.Equals(wmivalue.Trim(), UUID.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                if (Logger != null)
                    Logger.DebugFormat("UUID {0} Already exists in Wmi", UUID);
                return UUID;
            }

            if (!string.IsNullOrEmpty(UUID))
            {
                // Order matters: the class scope points inside the namespace, so the namespace
                // must exist before the class can be created, and the class before the instance.
                if (!CheckNcentralAssetNamespace())
                {
                    CreateNcentralAssetNamspace();
                }
                if (!CheckNcentralAssetClass())
                {

                    CreateNcentralAssetClass();
                }
                // The write's result is not checked; the read below reports what is actually
                // stored.
                CreateNcentralAssetObject(UUID); 
            }
            else if (string.IsNullOrEmpty(UUID))
            {
                if (Logger != null)
                    Logger.ErrorFormat("Exception During TagDeviceWmi UUID value is null or empty");
            }
            // The return value comes from this second read. It is null when the instance cannot be
            // read, and for an empty UUID it is whatever was already stored.
            CheckGetNcentralAssetObject(out wmivalue);
            Disconnect();
            return wmivalue;
        }

        public bool deleteWMI()
        {
            //root\cimv2:NcentralAsset

            bool result = false;
            try
            {
                // Looks up the namespace entry by name under root\cimv2. Get throws when that
                // entry is absent, which lands in the catch and yields false.
                ManagementPath p = new ManagementPath(@"__NAMESPACE.Name='NcentralAsset'");
                ManagementObject ncentralAssetNamespace = new ManagementObject(wmiScopeNamespace, p, null);

                ncentralAssetNamespace.Get();
                string val = ncentralAssetNamespace["Name"].ToString();

                if (Logger != null)
                    Logger.DebugFormat(@" 'NcentralAsset' namespace exists CheckNcentralAssetNamespace {0}", val);

                if (!string.IsNullOrEmpty(val))
                {
                    TimeSpan tsDeleteWMI = new TimeSpan(0, 0, 15);
                    DeleteOptions deleteoptions = new DeleteOptions();
                    deleteoptions.Timeout = tsDeleteWMI;
                    // Deleting the namespace entry removes the class and the instance stored in
                    // it; the delete is bounded at 15 seconds.
                    ncentralAssetNamespace.Delete(deleteoptions);
                    return true;
                }
            }
            catch (Exception e)
            {
                if (Logger != null)
                    Logger.ErrorFormat("Exception During CheckNcentralAssetNamespace {0}", e);
                result = false;
            }
            return result;
        }

        /// <returns></returns>
        public bool CheckNcentralAssetClass()
        {
            bool result = false;
            try
            {
                ManagementPath p = new ManagementPath(@"NcentralAssetTag");
                ManagementClass assettagclass = new ManagementClass(wmiScopeClass, p, null);
               
                // Get throws when the class does not exist, so a missing class ends in the catch
                // rather than in the IsClass test.
                assettagclass.Get();
                bool isClass = assettagclass.ClassPath.IsClass;

                if (isClass)
                {
                    if (Logger != null)
                        Logger.DebugFormat("CheckNcentralAssetClass retruned {0}", isClass);
                    result = true;
                }
                else
                {
                    if (Logger != null)
                        Logger.DebugFormat("CheckNcentralAssetClass retruned {0}", isClass);
                    result = false;
                }
               
            }
            catch (Exception e)
            {               
                
                if (Logger != null && !suppressErrorForcheck)
                    Logger.ErrorFormat("Exception During CheckNcentralAssetClass {0}", e);


                if (Logger != null && suppressErrorForcheck)
                    Logger.DebugFormat("Exception During CheckNcentralAssetClass {0}", e.Message);
                result = false;
                return result;
            }
            return result;
        }

        /// <param name="wmivalue"></param>
        /// <returns></returns>
        public bool CheckGetNcentralAssetObject(out string wmivalue)
        {
            bool result = false;
            try
            {
                // Id='1' matches the key that the instance writer always uses, so there is at most
                // one tag instance to read.
                ManagementPath p = new ManagementPath(@"NcentralAssetTag.Id='1'");
                ManagementObject assettagobj = new ManagementObject(wmiScopeClass, p, null);                
                assettagobj.Get();

                // If the UUID property is null, ToString throws and the catch sets wmivalue to
                // null; an empty string returns false and keeps the empty string.
                wmivalue = assettagobj["UUID"].ToString();               

                if (!string.IsNullOrEmpty(wmivalue))
                {
                    result = true;
                }
                else
                {
                    result = false;
                }

            }
            catch (Exception e)
            {
                if (Logger != null && !suppressErrorForcheck)
                    Logger.ErrorFormat("Exception During CheckGetNcentralAssetObject {0}", e);
                if (Logger != null && suppressErrorForcheck)
                    Logger.DebugFormat("Exception During CheckGetNcentralAssetObject {0}", e.Message);

                result = false;
                wmivalue = null;
                return result;

            }
            return result;
        }


        /// <param name="wmivalue"></param>
        /// <returns></returns>
        public virtual bool CheckGetNcentralAssetObjectSingle(out string wmivalue)
        {
            // Performs the same read as the method above, but failures are always logged as
            // errors. The scopes are disconnected only after a read that did not throw.
            bool result = false;
            try
            {
                ManagementPath p = new ManagementPath(@"NcentralAssetTag.Id='1'");
                ManagementObject assettagobj = new ManagementObject(wmiScopeClass, p, null);
                assettagobj.Get();

                wmivalue = assettagobj["UUID"].ToString();
                               
                if (!string.IsNullOrEmpty(wmivalue))
                {
                    result = true;
                }
                else
                {
                    result = false;
                }

            }
            catch (Exception e)
            {
                if (Logger != null)
                    Logger.ErrorFormat("Exception During CheckGetNcentralAssetObject {0}", e);
                result = false;
                wmivalue = null;
                return result;               
                            
            }
            Disconnect();
            return result;
        }


        /// <returns></returns>
        public bool CreateNcentralAssetClass()
        {
           

            if (Logger != null)
                Logger.DebugFormat("Creating Asset Tag Class");

            // A ManagementClass with no path in the class scope is an empty class definition;
            // naming it through __CLASS and saving it creates the class.
            ManagementClass assetTagClassToCreate = new ManagementClass(wmiScopeClass, null, null);

            // This step and the construction above run outside the try, so a failure here is
            // thrown to the caller instead of returning false.
            assetTagClassToCreate.SystemProperties["__CLASS"].Value = "NcentralAssetTag";


            try
            {
                assetTagClassToCreate.Properties.Add("Id", CimType.UInt32, false);
                assetTagClassToCreate.Properties.Add("UUID", CimType.String, false);
                // Marking Id as the key is what lets the instance be addressed as Id='1'.
                assetTagClassToCreate.Properties["Id"].Qualifiers.Add("key", true);

                PutOptions options = new PutOptions();
                // UpdateOrCreate lets a repeated call succeed when the class already exists,
                // updating it rather than failing.
                options.Type = PutType.UpdateOrCreate;

                assetTagClassToCreate.Put(options);

                if (Logger != null)
                    Logger.DebugFormat(" CreateNcentralAssetClass successful");
                return true;
            }
            catch (Exception e)
            {
                if (Logger != null)
                    Logger.ErrorFormat("Exception During CreateNcentralAssetClass {0}", e);
                return false;
            }
        }

        /// <param name="UUID"></param>
        /// <returns></returns>
        public bool CreateNcentralAssetObject(string UUID)
        {
            ManagementPath p = new ManagementPath(@"NcentralAssetTag");
            ManagementClass assetClassToAddObject = new ManagementClass(wmiScopeClass, p, null);

            try
            {
                // CreateInstance fetches the class definition, so a missing class throws here and
                // the method returns false.
                ManagementObject ncentralAssetInstance = assetClassToAddObject.CreateInstance();
                // Id is always 1, so with UpdateOrCreate each write replaces the single existing
                // instance instead of adding another.
                ncentralAssetInstance["Id"] = 1;
                ncentralAssetInstance["UUID"] = UUID;
                PutOptions options = new PutOptions();
                options.Type = PutType.UpdateOrCreate;
                ncentralAssetInstance.Put(options);
                return true;
            }
            catch (Exception e)
            {
                if (Logger != null)
                    Logger.ErrorFormat("Exception During CreateNcentralAssetObject {0}", e);
            }
            return false;
        }

        public bool CheckNcentralAssetNamespace()
        {
            bool result = false;
            try
            {
                // Get throws when no namespace of that name exists under root\cimv2, so both
                // absence and a connection failure give false.
                ManagementPath p = new ManagementPath(@"__NAMESPACE.Name='NcentralAsset'");
                ManagementObject ncentralAssetNamespace = new ManagementObject(wmiScopeNamespace, p, null);

                ncentralAssetNamespace.Get();
                string val = ncentralAssetNamespace["Name"].ToString();

                if (Logger != null)
                    Logger.DebugFormat(@" 'NcentralAsset' namespace exists CheckNcentralAssetNamespace {0}", val);
                result = true;
            }

            catch (Exception e)
            {
                if (Logger != null && !suppressErrorForcheck)
                    Logger.ErrorFormat("Exception During CheckNcentralAssetNamespace {0}", e);
                if (Logger != null && suppressErrorForcheck)
                    Logger.DebugFormat("Exception During CheckNcentralAssetNamespace {0}", e.Message);
                result = false;
            }
            return result;
        }

        /// <returns></returns>
        public bool CreateNcentralAssetNamspace()
        {
                            
            try
            {
                // A namespace is created by putting a new instance of the __NAMESPACE system class
                // with the desired Name; UpdateOrCreate lets this succeed when the namespace
                // already exists.
                ManagementPath p = new ManagementPath("__NAMESPACE");
                ManagementClass nameSpaceClass = new ManagementClass(wmiScopeNamespace, p, null);

                ManagementObject ncentralAssetNamespace = nameSpaceClass.CreateInstance();
                ncentralAssetNamespace["Name"] = "NcentralAsset";
                PutOptions options = new PutOptions();
                options.Type = PutType.UpdateOrCreate;
                ncentralAssetNamespace.Put(options);
            }

            catch(Exception)
            {
                // Failures are reported only as false; nothing is logged.
                return false;
            }
            return true;
        }

        #endregion





        /// <summary>
        /// Runs on the finalizer thread; any exception from Disconnect is swallowed so that
        /// finalization never throws.
        /// </summary>
        ~WmiHelper()
        {
            try
            {
                Disconnect();
            }
            catch (Exception)
            {

            }
        }


        /// <returns></returns>
        public bool ConnectClass()
        {
            bool isConnected = false;

            // An already-connected scope returns true at once. A failed connect, such as before
            // the namespace has been created, is swallowed and reported as false.
            if (!IsConnectedClass())
            {
                try
                {
                    wmiScopeClass.Connect();
                    isConnected = IsConnectedClass();
                }
                catch
                {
                }
            }
            else
            {
                isConnected = true;
            }

            return isConnected;
        }

        public bool ConnectNameSpace()
        {
            bool isConnected = false;

            // Follows the same pattern for the root\cimv2 scope, which exists independently of the
            // created namespace.
            if (!IsConnectedNamespace())
            {
                try
                {
                    wmiScopeNamespace.Connect();
                    isConnected = IsConnectedNamespace();
                }
                catch
                {
                }
            }
            else
            {
                isConnected = true;
            }

            return isConnected;
        }

        public void Disconnect()
        {
            if (null != wmiScopeClass)
            {
                // Assigning an empty path and then restoring the saved one keeps each scope's
                // target. The path change drops its live connection, and the next operation
                // reconnects.
                ManagementPath namespacePath = wmiScopeClass.Path;
                wmiScopeClass.Path = new ManagementPath();
                wmiScopeClass.Path = namespacePath;
            }

            if (null != wmiScopeNamespace)
            {
                ManagementPath namespacePath = wmiScopeNamespace.Path;
                wmiScopeNamespace.Path = new ManagementPath();
                wmiScopeNamespace.Path = namespacePath;
            }
        }

        public void Dispose()
        {
            // Performs the same steps as Disconnect, so disposing leaves both scopes usable again
            // after a reconnect.
            if (null != wmiScopeClass)
            {
                ManagementPath namespacePath = wmiScopeClass.Path;
                wmiScopeClass.Path = new ManagementPath();
                wmiScopeClass.Path = namespacePath;
            }

            if (null != wmiScopeNamespace)
            {
                ManagementPath namespacePath = wmiScopeNamespace.Path;
                wmiScopeNamespace.Path = new ManagementPath();
                wmiScopeNamespace.Path = namespacePath;
            }
        }
    }
}
