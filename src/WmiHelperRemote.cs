/*
 * Stores and reads one device identifier in WMI: a string UUID kept in the instance with Id 1 of a
 * custom class inside a child namespace of root\cimv2, on the local machine or on a remote host
 * reached with a user name and password. Two scopes share one set of connection options: one
 * points at root\cimv2 to find, create or delete the child namespace, and one points inside it to
 * find, create and read the class and its instance. The tagging methods read the stored value
 * first and create the namespace, class and instance only as needed. They then read the value back
 * and reset both scopes. The check methods turn any failure into false, and a shared flag decides
 * whether those failures are logged as errors or at debug level.
 */
using com.branovik.agent.framework;
using System;
using System.Management;

namespace com.branovik.agent.ncentralassettag
{
    /// <summary>
    /// The contract exposes only the timed read of the stored UUID plus disposal, so callers
    /// holding the interface cannot tag or delete.
    /// </summary>
    public interface IWmiHelperRemote : IDisposable
    {
        bool CheckGetNcentralAssetObject(int queryTimeoutInSecs, out string wmivalue);
    }

    public class WmiHelperRemote:IWmiHelperRemote, IDisposable
    {
        /// <summary>
        /// Scope on root\cimv2 itself, where the child namespace appears as a __NAMESPACE instance
        /// that can be looked up, created or deleted.
        /// </summary>
        private ManagementScope wmiScopeNamespace;
        /// <summary>
        /// Scope inside the child namespace, used for the class definition and its single keyed
        /// instance.
        /// </summary>
        private ManagementScope wmiScopeClass;
        private IAgentLog logger;

        /// <summary>
        /// When true, failures in the check and read methods are logged at debug level with the
        /// message only; when false, they are logged as errors with the full exception. Create and
        /// delete methods ignore it.
        /// </summary>
        public bool suppressErrorForcheck = false;
        /// <summary>
        /// 0 hours, 1 minute, 30 seconds, so 90 seconds; used by the two constructors that take no
        /// timeout.
        /// </summary>
        private readonly TimeSpan TIMEOUT = new TimeSpan(0, 1, 30);
        /// <summary>
        /// A single options object is passed to both scopes, so credentials and timeout are always
        /// the same for the namespace and class connections.
        /// </summary>
        private ConnectionOptions connOptions = new ConnectionOptions();

        public bool IsConnectedNamespace() { return wmiScopeNamespace.IsConnected; }
        public ManagementScope ScopeNamspace { get { return wmiScopeNamespace; } }
        public bool IsConnectedClass() { return wmiScopeClass.IsConnected; }
        public ManagementScope ScopeClass { get { return wmiScopeClass; } }

        public WmiHelperRemote(IAgentLog cLogger=null)
        {
            // Privileges are enabled because writing a namespace or class can require them.
            connOptions.EnablePrivileges = true;
            connOptions.Timeout = TIMEOUT;
            // A path with no server part targets the local machine, so no credentials are set.
            string managementScopenamespace = @"\root\cimv2";
            wmiScopeNamespace = new ManagementScope(managementScopenamespace, connOptions);
            string managementScopeClass = @"\root\cimv2\NcentralAsset";
            wmiScopeClass = new ManagementScope(managementScopeClass, connOptions);
            this.logger = cLogger;
        }
        public WmiHelperRemote(IAgentLog clogger, string m_wmiusername, string m_password, string m_ipAddress)
        {
            connOptions.EnablePrivileges = true;
            connOptions.Timeout = TIMEOUT;
            connOptions.Username = m_wmiusername;
            connOptions.Password = m_password;
            // With a host name such as server01 this gives \\server01\root\cimv2; the credentials
            // above are used for that remote connection.
            string managementScopenamespace = string.Format(@"\\{0}\root\cimv2", m_ipAddress);
            wmiScopeNamespace = new ManagementScope(managementScopenamespace, connOptions);
            string managementScopeClass = string.Format(@"\\{0}\root\cimv2\NcentralAsset", m_ipAddress);
            wmiScopeClass = new ManagementScope(managementScopeClass, connOptions);
            this.logger = clogger;
        }
        public WmiHelperRemote(IAgentLog clogger, string m_wmiusername, string m_password, string m_ipAddress,int connectionTimeoutInSecs)
        {
            connOptions.EnablePrivileges = true;
            // The timeout is whole seconds, so 30 gives 30 seconds in place of the 90-second
            // default.
            connOptions.Timeout = new TimeSpan(0, 0, connectionTimeoutInSecs);
            connOptions.Username = m_wmiusername;
            connOptions.Password = m_password;
            string managementScopenamespace = string.Format(@"\\{0}\root\cimv2", m_ipAddress);
            wmiScopeNamespace = new ManagementScope(managementScopenamespace, connOptions);
            string managementScopeClass = string.Format(@"\\{0}\root\cimv2\NcentralAsset", m_ipAddress);
            wmiScopeClass = new ManagementScope(managementScopeClass, connOptions);
            this.logger = clogger;
        }

        public WmiHelperRemote(IAgentLog clogger, int connectionTimeoutInSecs)
        {
            connOptions.EnablePrivileges = true;
            connOptions.Timeout = new TimeSpan(0, 0, connectionTimeoutInSecs);
            // Local scopes as in the parameterless constructor, but with the caller's timeout in
            // seconds.
            string managementScopenamespace = @"\root\cimv2";
            wmiScopeNamespace = new ManagementScope(managementScopenamespace, connOptions);
            string managementScopeClass = @"\root\cimv2\NcentralAsset";
            wmiScopeClass = new ManagementScope(managementScopeClass, connOptions);
            this.logger = clogger;
        }

        /// <summary>
        /// Returns the input when it already matches the stored value. Otherwise it returns what is
        /// read back after writing, which is null if that read fails. That read can also fail for
        /// an empty input when nothing was stored before.
        /// </summary>
        public string TagDeviceWmi(string UUID)
        {
            string wmivalue = string.Empty;
            //Check if the same UUID already exists in WMI. If so we dont add again and just return not adding
            CheckGetNcentralAssetObject(out wmivalue);
            // Both sides are trimmed before an ordinal comparison, so a stored " abc " matches an
            // input of "abc" and the input is returned unchanged without writing.
            if (!string.IsNullOrEmpty(wmivalue) && !string.IsNullOrEmpty(UUID) && string.Equals(wmivalue.Trim(), UUID.Trim()))
            {
                if (logger != null)
                    logger.DebugFormat("UUID {0} Already exists in Wmi", UUID);
                return UUID;
            }

            if (!(string.IsNullOrEmpty(UUID)))
            {
                // The namespace must exist before the class scope can reach anything, and the
                // class before an instance of it can be written, so this order is required.
                if (!CheckNcentralAssetNamespace())
                {
                    CreateNcentralAssetNamspace();
                }
                if (!CheckNcentralAssetClass())
                {
                    CreateNcentralAssetClass();
                }
                CreateNcentralAssetObject(UUID);

            }
            else if (string.IsNullOrEmpty(UUID))
            {
                if (logger != null)
                    logger.ErrorFormat("Exception During TagDeviceWmi UUID value is null or empty");
            }
            // The value is read again rather than trusting the write result, so the return
            // reflects what WMI actually holds. Disconnect comes after this read because the read
            // still needs the class scope.
            CheckGetNcentralAssetObject(out wmivalue);
            Disconnect();
            return wmivalue;
        }

        /// <summary>
        /// Same flow as TagDeviceWmi, but it first sets the shared log flag. The flag stays set on
        /// the instance for later calls.
        /// </summary>
        public string TagDeviceWmiRemote(string UUID,bool supressError)
        {
            string wmivalue = string.Empty;
            suppressErrorForcheck = supressError;
            //Check if the same UUID already exists in WMI. If so we dont add again and just return not adding
            CheckGetNcentralAssetObject(out wmivalue);
            if (!string.IsNullOrEmpty(wmivalue) && !string.IsNullOrEmpty(UUID) && string.Equals(wmivalue.Trim(), UUID.Trim()))
            {
                if (logger != null)
                    logger.DebugFormat("UUID {0} Already exists in Wmi", UUID);
                return UUID;
            }

            if (!(string.IsNullOrEmpty(UUID)))
            {
                if (!CheckNcentralAssetNamespace())
                {
                    CreateNcentralAssetNamspace();
                }
                if (!CheckNcentralAssetClass())
                {
                    CreateNcentralAssetClass();
                }
                CreateNcentralAssetObject(UUID);

            }
            else if (string.IsNullOrEmpty(UUID))
            {
                if (logger != null)
                    logger.ErrorFormat("Exception During TagDeviceWmi UUID value is null or empty");
            }
            CheckGetNcentralAssetObject(out wmivalue);
            Disconnect();
            return wmivalue;
        }
        /// <summary>
        /// Looks up the child namespace in root\cimv2 and deletes it with a 15-second timeout. It
        /// returns true only after a delete that did not throw. A missing namespace makes Get
        /// throw, so the result is false.
        /// </summary>
        public bool deleteWMI()
        {
            bool nsExists = false;
            try
            {
                ManagementPath p = new ManagementPath("__NAMESPACE.Name='NcentralAsset'");
                var ns = new ManagementObject(wmiScopeNamespace, p, null);
                ns.Get();
                // For a missing Name property, ToString on null throws, and the catch turns that
                // into false.
                string nsname = ns["Name"].ToString();
                if (logger != null)
                    logger.DebugFormat(" 'NcentralAsset' namespace exists CheckNcentralAssetNamespace {0}", nsname);
                if (!string.IsNullOrEmpty(nsname))
                {
                    var timeout = new TimeSpan(0, 0, 15);
                    DeleteOptions options = new DeleteOptions();
                    options.Timeout = timeout;
                    ns.Delete(options);
                    return true;
                }
            }
            catch (Exception err)
            {
                if (logger != null)
                    logger.ErrorFormat("Exception During CheckNcentralAssetNamespace {0}", err);
                nsExists = false;
            }
            return nsExists;
        }

        public bool CheckNcentralAssetClass()
        {
            bool classExists = false;
            try
            {
                // The class name is resolved relative to the class scope, so it finds the class
                // inside the child namespace.
                ManagementPath p = new ManagementPath("NcentralAssetTag");
                var mc = new ManagementClass(wmiScopeClass, p, null);
                // Get throws when the class or the namespace is missing, which lands in the catch
                // and yields false.
                mc.Get();
                // IsClass is true when the path names a class rather than an instance, which it
                // does once Get has resolved it.
                bool exist = mc.ClassPath.IsClass;
                if (exist)
                {
                    if (logger != null)
                        logger.DebugFormat("CheckNcentralAssetClass retruned {0}", exist);
                    classExists = true;
                }
                else
                {
                    if (logger != null)
                        logger.DebugFormat("CheckNcentralAssetClass retruned {0}", exist);
                    classExists = false;
                }
            }
            catch (Exception err)
            {
                if (logger != null && !suppressErrorForcheck)
                    logger.ErrorFormat("Exception During CheckNcentralAssetClass {0}", err);
                if (logger != null && suppressErrorForcheck)
                    logger.DebugFormat("Exception During CheckNcentralAssetClass {0}", err.Message);
                classExists = false;
                return classExists;
            }
            return classExists;
        }

        /// <summary>
        /// Reads the UUID property of the instance keyed Id='1' and reports whether it is
        /// non-empty. The timeout applies to this read only, not to the connection.
        /// </summary>
        public bool CheckGetNcentralAssetObject(int queryTimeoutInSecs, out string wmiValue)
        {
            bool tagExists = false;
            try
            {
                ManagementPath p = new ManagementPath("NcentralAssetTag.Id='1'");
                var obj = new ManagementObject(wmiScopeClass, p, null);
                // The value is in whole seconds, so 10 allows ten seconds for Get.
                obj.Options.Timeout = new TimeSpan(0, 0, queryTimeoutInSecs);
                obj.Get();
                // A missing instance makes Get throw, and a null UUID property makes ToString
                // throw. Either way the value comes back null with false.
                wmiValue = obj["UUID"].ToString();
                if (!string.IsNullOrEmpty(wmiValue))
                {
                    tagExists = true;
                }
                else
                {
                    tagExists = false;
                }
            }
            catch (Exception err)
            {
                if (logger != null && !suppressErrorForcheck)
                    logger.ErrorFormat("Exception During CheckGetNcentralAssetObject {0}", err);
                if (logger != null && suppressErrorForcheck)
                    logger.DebugFormat("Exception During CheckGetNcentralAssetObject {0}", err.Message);
                tagExists = false;
                wmiValue = null;
                return tagExists;
            }
            return tagExists;
        }

        /// <summary>
        /// Same read as the timed overload, using the object's default timeout. Both tagging
        /// methods call it before and after writing.
        /// </summary>
        public bool CheckGetNcentralAssetObject(out string wmivalue)
        {
            bool tagExists = false;
            try
            {
                ManagementPath p = new ManagementPath("NcentralAssetTag.Id='1'");
                var obj = new ManagementObject(wmiScopeClass, p, null);
                obj.Get();
                wmivalue = obj["UUID"].ToString();
                if (!string.IsNullOrEmpty(wmivalue))
                {
                    tagExists = true;
                }
                else
                {
                    tagExists = false;
                }
            }
            catch (Exception err)
            {
                if (logger != null && !suppressErrorForcheck)
                    logger.ErrorFormat("Exception During CheckGetNcentralAssetObject {0}", err);
                if (logger != null && suppressErrorForcheck)
                    logger.DebugFormat("Exception During CheckGetNcentralAssetObject {0}", err.Message);
                tagExists = false;
                wmivalue = null;
                return tagExists;
            }
            return tagExists;
        }

        /// <summary>
        /// Same read again, but it resets the scopes on the success path. After an exception the
        /// connections are left as they are.
        /// </summary>
        public bool CheckGetNcentralAssetObjectSingle(out string wmivalue)
        {
            bool tagExists = false;
            try
            {
                ManagementPath p = new ManagementPath("NcentralAssetTag.Id='1'");
                var obj = new ManagementObject(wmiScopeClass, p, null);
                obj.Get();
                wmivalue = obj["UUID"].ToString();
                if (!string.IsNullOrEmpty(wmivalue))
                {
                    tagExists = true;
                }
                else
                {
                    tagExists = false;
                }
            }
            catch (Exception err)
            {
                if (logger != null && !suppressErrorForcheck)
                    logger.ErrorFormat("Exception During CheckGetNcentralAssetObject {0}", err);
                if (logger != null && suppressErrorForcheck)
                    logger.DebugFormat("Exception During CheckGetNcentralAssetObject {0}", err.Message);
                tagExists = false;
                wmivalue = null;
                return tagExists;
            }
            Disconnect();
            return tagExists;
        }

        public bool CreateNcentralAssetClass()
        {
            if (logger != null)
                logger.DebugFormat("Creating Asset Tag Class");
            // A ManagementClass built with no path on the scope starts as an empty class, and
            // setting __CLASS gives it its name. This assignment lies outside the try, so a
            // failure here reaches the caller.
            ManagementClass newClass = new ManagementClass(wmiScopeClass, null, null);
            newClass.SystemProperties["__CLASS"].Value = "NcentralAssetTag";
            try
            {
                newClass.Properties.Add("Id", CimType.UInt32, false);
                newClass.Properties.Add("UUID", CimType.String, false);
                // Marking Id as the key makes instances addressable as NcentralAssetTag.Id='1',
                // which is the path every read uses.
                newClass.Properties["Id"].Qualifiers.Add("key", true);
                PutOptions options = new PutOptions();
                // UpdateOrCreate lets the class definition be written whether or not it already
                // exists.
                options.Type = PutType.UpdateOrCreate;
                newClass.Put(options);
                if (logger != null)
                    logger.DebugFormat(" CreateNcentralAssetClass successful");
                return true;
            }
            catch (Exception err)
            {
                if (logger != null)
                    logger.ErrorFormat("Exception During CreateNcentralAssetClass {0}", err);
                return false;
            }
        }

        public bool CreateNcentralAssetObject(string UUID)
        {
            ManagementPath p = new ManagementPath("NcentralAssetTag");
            var mc = new ManagementClass(wmiScopeClass, p, null);
            try
            {
                ManagementObject obj = mc.CreateInstance();
                // The key is always 1, so every write replaces the one instance that the read
                // methods fetch and the device never holds more than one tag.
                obj["Id"] = 1;
                obj["UUID"] = UUID;
                PutOptions options = new PutOptions();
                options.Type = PutType.UpdateOrCreate;
                obj.Put(options);
                return true;
            }
            catch (Exception err)
            {
                if (logger != null)
                    logger.ErrorFormat("Exception During CreateNcentralAssetObject {0}", err);
                return false;

            }
        }

        /// <summary>
        /// Finds the child namespace as a __NAMESPACE instance keyed by Name under root\cimv2. It
        /// returns true only when Get succeeds and the name read back is non-empty.
        /// </summary>
        public bool CheckNcentralAssetNamespace()
        {
            bool nsExists = false;
            try
            {
                ManagementPath p = new ManagementPath("__NAMESPACE.Name='NcentralAsset'");
                var ns = new ManagementObject(wmiScopeNamespace, p, null);
                ns.Get();
                string nsname = ns["Name"].ToString();
                if (logger != null)
                    logger.DebugFormat(" 'NcentralAsset' namespace exists CheckNcentralAssetNamespace {0}", nsname);
                nsExists = !string.IsNullOrEmpty(nsname);
            }
            catch (Exception err)
            {
                if (logger != null && !suppressErrorForcheck)
                    logger.ErrorFormat("Exception During CheckNcentralAssetNamespace {0}", err);
                if (logger != null && suppressErrorForcheck)
                    logger.DebugFormat("Exception During CheckNcentralAssetNamespace {0}", err.Message);
                nsExists = false;
            }
            return nsExists;
        }

        /// <summary>
        /// A namespace is created by putting a new __NAMESPACE instance with the wanted name into
        /// its parent. Any failure returns false without logging.
        /// </summary>
        public bool CreateNcentralAssetNamspace()
        {
            try
            {
                ManagementPath p = new ManagementPath("__NAMESPACE");
                var ns = new ManagementClass(wmiScopeNamespace, p, null);
                ManagementObject nc = ns.CreateInstance();
                nc["Name"] = "NcentralAsset";
                PutOptions options = new PutOptions();
                options.Type = PutType.UpdateOrCreate;
                nc.Put(options);
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// During finalization, Disconnect exceptions are swallowed so nothing escapes from the
        /// finalizer thread.
        /// </summary>
        ~WmiHelperRemote()
        {
            try
            {
                Disconnect();
            }
            catch (Exception)
            {

            }
        }

        #region Connect/Disconnect from WMI Namespace

        /// <summary>
        /// Returns true at once if the class scope is already connected. Otherwise it tries
        /// Connect, and any exception yields false. The read and write methods here do not call it.
        /// </summary>
        public bool ConnectClass()
        {
            bool isConnected = false;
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

        /// <summary>
        /// Same pattern as ConnectClass, for the scope on root\cimv2.
        /// </summary>
        public bool ConnectNameSpace()
        {
            bool isConnected = false;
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

        /// <summary>
        /// Assigning a different path and then the original one leaves the path unchanged. Each
        /// change of path makes the scope drop its current connection, so the next operation
        /// connects again.
        /// </summary>
        public void Disconnect()
        {
            if (wmiScopeClass != null)
            {
                ManagementPath path = wmiScopeClass.Path;

                wmiScopeClass.Path = new ManagementPath();
                wmiScopeClass.Path = path;
            }
            if (wmiScopeNamespace != null)
            {
                ManagementPath path = wmiScopeNamespace.Path;

                wmiScopeNamespace.Path = new ManagementPath();
                wmiScopeNamespace.Path = path;
            }
        }

        /// <summary>
        /// Performs the same path reset as Disconnect on both scopes. It runs on every call and
        /// touches nothing else.
        /// </summary>
        public void Dispose()
        {
            if (wmiScopeClass != null)
            {
                ManagementPath path = wmiScopeClass.Path;

                wmiScopeClass.Path = new ManagementPath();
                wmiScopeClass.Path = path;
            }
            if (wmiScopeNamespace != null)
            {
                ManagementPath path = wmiScopeNamespace.Path;

                wmiScopeNamespace.Path = new ManagementPath();
                wmiScopeNamespace.Path = path;
            }
        }

        #endregion
    }
}
