// A stand-in for the Windows WMI service: the registry provider StdRegProv of root\default, working
// on this machine's registry.
using System.Collections.Generic;
using Microsoft.Win32;

namespace System.Management
{
    internal static class StdRegProv
    {
        private const uint Success = 0;
        private const uint NotFound = 2;

        // The in-parameters of each method, after hDefKey and sSubKeyName.
        private static readonly Dictionary<string, string[]> Methods = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "CreateKey", new string[0] },
            { "SetStringValue", new[] { "sValueName", "sValue" } },
            { "GetStringValue", new[] { "sValueName" } }
        };

        private static string[] Check(ManagementClass provider, string methodName)
        {
            string ns = (string)provider.OpenNamespace(Repository.Load()).Attribute("name");
            string[] parameters;
            if (!Repository.Same(ns, @"root\default") || !Repository.Same(provider.ClassName, "StdRegProv"))
            {
                throw new InvalidOperationException("Invalid class " + provider.ClassName);
            }
            // Only these three methods exist here; the Windows StdRegProv also has EnumKey,
            // DeleteKey, GetDWORDValue and others, which this stub rejects as invalid.
            if (!Methods.TryGetValue(methodName, out parameters))
            {
                throw new InvalidOperationException("Invalid method " + methodName);
            }
            return parameters;
        }

        internal static ManagementBaseObject Parameters(ManagementClass provider, string methodName)
        {
            PropertyDataCollection properties = new PropertyDataCollection();
            properties.Add("hDefKey", CimType.UInt32, false);
            properties.Add("sSubKeyName", CimType.String, false);
            foreach (string name in Check(provider, methodName))
            {
                properties.Add(name, CimType.String, false);
            }
            return new ManagementBaseObject(properties);
        }

        /// <summary>
        /// Works on the 64-bit view when the __ProviderArchitecture context is 64, else on the
        /// 32-bit view. ReturnValue is 0 on success, non-zero where the key or value is absent.
        /// </summary>
        internal static ManagementBaseObject Invoke(ManagementClass provider, string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            Check(provider, methodName);
            RegistryView view = Convert.ToInt32(options.Context["__ProviderArchitecture"] ?? 32) == 64 ? RegistryView.Registry64 : RegistryView.Registry32;
            RegistryHive hive = (RegistryHive)unchecked((int)Convert.ToUInt32(inParameters["hDefKey"]));
            string subKey = (string)inParameters["sSubKeyName"];
            PropertyDataCollection outParameters = new PropertyDataCollection();
            outParameters.Add("ReturnValue", CimType.UInt32, false);
            // Every method here returns an sValue out-parameter, left null except by
            // GetStringValue; in Windows only GetStringValue has sValue among its out-parameters.
            outParameters.Add("sValue", CimType.String, false);
            uint returnValue = Success;
            using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
            {
                if (Repository.Same(methodName, "CreateKey"))
                {
                    baseKey.CreateSubKey(subKey).Dispose();
                }
                else
                {
                    bool set = Repository.Same(methodName, "SetStringValue");
                    using (RegistryKey key = baseKey.OpenSubKey(subKey, set))
                    {
                        if (key == null)
                        {
                            returnValue = NotFound;
                        }
                        else if (set)
                        {
                            key.SetValue((string)inParameters["sValueName"], (string)inParameters["sValue"]);
                        }
                        else
                        {
                            outParameters["sValue"].Value = key.GetValue((string)inParameters["sValueName"]) as string;
                            returnValue = outParameters["sValue"].Value == null ? NotFound : Success;
                        }
                    }
                }
            }
            outParameters["ReturnValue"].Value = returnValue;
            return new ManagementBaseObject(outParameters);
        }
    }
}
