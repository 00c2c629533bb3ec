/*
 * Wraps WMI's StdRegProv class on a connection's scope to create keys and to set or read string
 * values. Every call goes through Invoke, which maps the hive name to StdRegProv's hDefKey number
 * and fills in only the parameters given. Invoke adds the 64-bit provider context when is64Bit is
 * set and turns a non-zero ReturnValue into InvalidOperationException. The constructor reads the
 * connection's scope once; Dispose drops the class object.
 */
using System;
using System.Collections.Generic;
using System.Management;

namespace com.branovik.agent.framework.wmi.common
{
    /// <summary>
    /// Reaches a machine's registry through the StdRegProv class in the connection's namespace.
    /// Each call throws when StdRegProv gives a non-zero ReturnValue.
    /// </summary>
    public class RegistryCommand : IDisposable
    {
        /// <summary>
        /// Looked up case-insensitively by full hive name; a name not listed, such as "HKLM",
        /// throws KeyNotFoundException in Invoke before any WMI call.
        /// </summary>
        private static readonly Dictionary<string, uint> HiveNumbers = new Dictionary<string, uint>(StringComparer.OrdinalIgnoreCase)
        {
            { "HKEY_CLASSES_ROOT", 0x80000000 },
            { "HKEY_CURRENT_USER", 0x80000001 },
            { "HKEY_LOCAL_MACHINE", 0x80000002 },
            { "HKEY_USERS", 0x80000003 },
            { "HKEY_CURRENT_CONFIG", 0x80000005 }
        };

        /// <summary>
        /// Asks for the 64-bit registry view of the remote machine.
        /// </summary>
        public bool is64Bit;

        /// <summary>
        /// Set to null by Dispose, so any call after Dispose throws NullReferenceException in
        /// Invoke.
        /// </summary>
        private ManagementClass stdRegProv;

        public RegistryCommand(WMIConnection connection)
        {
            stdRegProv = new ManagementClass(connection.WMIScope, new ManagementPath("StdRegProv"), null);
        }

        public void CreateKey(string hive, string key)
        {
            Invoke("CreateKey", hive, key, null, null);
        }

        public void SetStringValue(string hive, string key, string name, string value)
        {
            Invoke("SetStringValue", hive, key, name, value);
        }

        public string GetStringValue(string hive, string key, string name)
        {
            // A missing value makes StdRegProv return non-zero, so Invoke throws before sValue is
            // read.
            return (string)Invoke("GetStringValue", hive, key, name, null)["sValue"];
        }

        private ManagementBaseObject Invoke(string method, string hive, string key, string name, string value)
        {
            ManagementBaseObject inParams = stdRegProv.GetMethodParameters(method);
            inParams["hDefKey"] = HiveNumbers[hive];
            inParams["sSubKeyName"] = key;
            // CreateKey passes neither name nor value, so only hDefKey and sSubKeyName are sent
            // for it.
            if (name != null)
            {
                inParams["sValueName"] = name;
            }
            if (value != null)
            {
                inParams["sValue"] = value;
            }
            InvokeMethodOptions options = new InvokeMethodOptions();
            // is64Bit is read on each call, so it must be set before the first call that needs the
            // 64-bit view.
            if (is64Bit)
            {
                options.Context.Add("__ProviderArchitecture", 64);
                options.Context.Add("__RequiredArchitecture", true);
            }
            ManagementBaseObject outParams = stdRegProv.InvokeMethod(method, inParams, options);
            // Convert.ToUInt32 accepts the boxed ReturnValue whatever its numeric type.
            uint returnValue = Convert.ToUInt32(outParams["ReturnValue"]);
            if (returnValue != 0)
            {
                throw new InvalidOperationException(string.Format("StdRegProv.{0} of {1}\\{2} returned {3}", method, hive, key, returnValue));
            }
            return outParams;
        }

        public void Dispose()
        {
            stdRegProv = null;
        }
    }
}
