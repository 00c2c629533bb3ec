using System;
using System.Management;
using com.branovik.agent.framework.util;

namespace com.branovik.agent.ncentralassettag
{
    public class WMI
    {
        #region Variables
        private ManagementScope wmiScope;
        readonly TimeSpan TIMEOUT = new TimeSpan(0, 0, 30);
        private const string NAMESPACE = @"root\cimv2";
        #endregion

        #region Public Methods
        public bool IsConnected()
        {
            return wmiScope.IsConnected;
        }

        public ManagementScope Scope
        {
            get
            {
                return wmiScope;
            }
        }


        /// <summary>
        /// Examples: (" DOM ", "admin") gives "DOM\admin"; (".", "admin") and (null, "admin") give
        /// "admin"; ("DOM", "") gives an empty string, because an empty user name clears any domain
        /// prefix.
        /// </summary>
        public string GetFQUsername(string domain, string username)
        {
            string ret = String.Empty;

            if (domain != null)
            {
                domain = domain.Trim();
            }
            //this will consider . or ""//
            if (String.Compare(domain, ".", true) == 0)
            {
                domain = String.Empty;
            }

            if (!String.IsNullOrEmpty(domain))
            {
                ret = ret + domain + @"\";
            }

            if (String.IsNullOrEmpty(username))
            {
                ret = String.Empty;
            }
            else
            {
                ret += username;
            }

            return ret;
        }
        #endregion

        #region Constructor


        public WMI(String address, String domain, String username, String password)
        {
            ConnectionOptions options = new ConnectionOptions();
            options.EnablePrivileges = true;

            // Credentials are set only for remote addresses, because WMI rejects explicit user
            // credentials on local connections.
            if (!Utility.IsLocalHost(address))
            {
                options.Username = GetFQUsername(domain, username);
                options.Password = password;
            }

            // Bounds the connect attempt at 30 seconds.
            options.Timeout = TIMEOUT;

            wmiScope = new ManagementScope();
            wmiScope.Options = options;
            wmiScope.Path = new ManagementPath();
            wmiScope.Path.Server = address;
            wmiScope.Path.NamespacePath = NAMESPACE;
        }


        ~WMI()
        {
            try
            {
                Disconnect();
            }
            catch (Exception)
            {

            }
        }


        /// <summary>
        /// Returns true at once when the scope is already connected; a failed connect is swallowed
        /// and reported as false rather than thrown.
        /// </summary>
        public Boolean Connect()
        {
            Boolean isConnected = false;

            if (!IsConnected())
            {
                try
                {
                    wmiScope.Connect();
                    isConnected = IsConnected();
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
            if (null != wmiScope)
            {
                ManagementPath namespacePath = wmiScope.Path;
                // Assigning an empty path and then restoring the saved one keeps the same server
                // and namespace. The path change drops the scope's live connection, so IsConnected
                // reports false until the scope connects again.
                wmiScope.Path = new ManagementPath();
                wmiScope.Path = namespacePath;
            }
        }
        #endregion
    }
}
