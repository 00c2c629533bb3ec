// A stand-in for the Windows WMI service: the repository, one XML file named by the environment
// variable WMI_REPOSITORY, read afresh by each operation and saved at once by each change.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace System.Management
{
    internal static class Repository
    {
        internal const string Setting = "WMI_REPOSITORY";

        private static readonly string[] BuiltInNamespaces = { @"root\cimv2", @"root\default" };

        // __NAMESPACE is the system class whose instances are the child namespaces of a namespace.
        private const string NamespaceClass = "__NAMESPACE";

        /// <summary>
        /// Types such as Char16, Reference and Object have no entry here, so ToValue throws
        /// KeyNotFoundException for them, whereas WMI supports properties of those types.
        /// </summary>
        private static readonly Dictionary<CimType, Type> ClrTypes = new Dictionary<CimType, Type>
        {
            { CimType.String, typeof(string) }, { CimType.DateTime, typeof(string) }, { CimType.Boolean, typeof(bool) },
            { CimType.UInt8, typeof(byte) }, { CimType.SInt16, typeof(short) }, { CimType.UInt16, typeof(ushort) },
            { CimType.SInt32, typeof(int) }, { CimType.UInt32, typeof(uint) }, { CimType.SInt64, typeof(long) },
            { CimType.UInt64, typeof(ulong) }, { CimType.Real32, typeof(float) }, { CimType.Real64, typeof(double) }
        };

        internal static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        private static string FilePath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable(Setting);
                if (string.IsNullOrEmpty(path))
                {
                    throw new InvalidOperationException(Setting + " names no repository file");
                }
                return path;
            }
        }

        internal static XDocument Load()
        {
            return File.Exists(FilePath) ? XDocument.Load(FilePath) : new XDocument(new XElement("repository"));
        }

        internal static void Save(XDocument doc)
        {
            doc.Save(FilePath);
        }

        /// <summary>
        /// True for this machine: an empty server, ".", "localhost", a loopback address, or this
        /// machine's own name or address.
        /// </summary>
        private static bool IsThisMachine(string server)
        {
            IPAddress address;
            if (string.IsNullOrEmpty(server) || server == "." || Same(server, "localhost")
                || Same(server, Environment.MachineName) || Same(server, Dns.GetHostName()))
            {
                return true;
            }
            return IPAddress.TryParse(server, out address) && (IPAddress.IsLoopback(address)
                || NetworkInterface.GetAllNetworkInterfaces().Any(nic => nic.GetIPProperties().UnicastAddresses.Any(u => u.Address.Equals(address))));
        }

        private static XElement FindNamespace(XDocument doc, string name)
        {
            return doc.Root.Elements("namespace").FirstOrDefault(n => Same((string)n.Attribute("name"), name));
        }

        /// <summary>
        /// Gives the namespace's element; fails as WMI does for another machine, which it cannot
        /// reach, or for a namespace that does not exist.
        /// </summary>
        internal static XElement Namespace(XDocument doc, string server, string name)
        {
            if (!IsThisMachine(server))
            {
                throw new COMException("The RPC server is unavailable: " + server, unchecked((int)0x800706BA));
            }
            XElement element = FindNamespace(doc, name);
            if (element == null && BuiltInNamespaces.Any(builtIn => Same(builtIn, name)))
            {
                element = new XElement("namespace", new XAttribute("name", name));
                doc.Root.Add(element);
            }
            // Windows reports a missing namespace as a ManagementException; this stub throws
            // InvalidOperationException, as it does for a missing class.
            return element ?? throw new InvalidOperationException("Invalid namespace " + name);
        }

        internal static XElement Class(XElement ns, string className)
        {
            if (Same(className, NamespaceClass))
            {
                // This __NAMESPACE has Name as its only property; in Windows it, like every class,
                // also carries system properties such as __CLASS and __PATH, which no class in
                // this stub has.
                return new XElement("class", new XAttribute("name", NamespaceClass),
                    new XElement("property", new XAttribute("name", "Name"), new XAttribute("type", "String"), new XAttribute("key", true)));
            }
            return ns.Elements("class").FirstOrDefault(c => Same((string)c.Attribute("name"), className))
                ?? throw new InvalidOperationException("Invalid class " + className);
        }

        /// <summary>
        /// The class's properties, with no values.
        /// </summary>
        internal static PropertyDataCollection Properties(XElement classDefinition)
        {
            PropertyDataCollection properties = new PropertyDataCollection();
            foreach (XElement p in classDefinition.Elements("property"))
            {
                PropertyData property = new PropertyData((string)p.Attribute("name"),
                    (CimType)Enum.Parse(typeof(CimType), (string)p.Attribute("type"), true), (bool?)p.Attribute("array") ?? false);
                if ((bool?)p.Attribute("key") ?? false)
                {
                    property.Qualifiers.Add("key", true);
                }
                properties.Add(property);
            }
            return properties;
        }

        internal static IEnumerable<XElement> Instances(XDocument doc, XElement ns, string className)
        {
            if (!Same(className, NamespaceClass))
            {
                // Only instances whose class attribute names this very class match, since classes
                // here have no superclasses, while a WMI query also returns instances of derived
                // classes.
                return ns.Elements("instance").Where(i => Same((string)i.Attribute("class"), className)).ToList();
            }
            string prefix = (string)ns.Attribute("name") + @"\";
            return doc.Root.Elements("namespace").Select(n => (string)n.Attribute("name"))
                .Where(name => name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && name.IndexOf('\\', prefix.Length) < 0)
                .Select(name => new XElement("instance", new XElement("value", new XAttribute("name", "Name"), name.Substring(prefix.Length))))
                .ToList();
        }

        /// <summary>
        /// The class's properties with the instance's values, null where it has none.
        /// </summary>
        internal static PropertyDataCollection Read(XElement classDefinition, XElement instance)
        {
            PropertyDataCollection properties = Properties(classDefinition);
            foreach (PropertyData property in properties)
            {
                XElement value = instance.Elements("value").FirstOrDefault(v => Same((string)v.Attribute("name"), property.Name));
                if (value != null)
                {
                    property.Value = property.IsArray ? (object)value.Elements("item").Select(item => item.Value).ToArray() : value.Value;
                }
            }
            return properties;
        }

        private static bool HasKeys(PropertyDataCollection properties, IDictionary<string, string> keys)
        {
            return keys.All(key => Same(Text(properties[key.Key].Value), key.Value));
        }

        internal static XElement FindInstance(XDocument doc, XElement ns, XElement classDefinition, IDictionary<string, string> keys)
        {
            return Instances(doc, ns, (string)classDefinition.Attribute("name"))
                .FirstOrDefault(i => HasKeys(Read(classDefinition, i), keys));
        }

        internal static void PutClass(XElement ns, string className, PropertyDataCollection properties)
        {
            ns.Elements("class").Where(c => Same((string)c.Attribute("name"), className)).Remove();
            ns.Add(new XElement("class", new XAttribute("name", className),
                properties.Select(p => new XElement("property", new XAttribute("name", p.Name), new XAttribute("type", p.Type),
                    new XAttribute("array", p.IsArray), new XAttribute("key", p.IsKey)))));
        }

        /// <summary>
        /// Stores the instance under its key values, replacing one with the same keys; an instance
        /// of __NAMESPACE creates the child namespace.
        /// </summary>
        internal static void PutInstance(XDocument doc, XElement ns, string className, PropertyDataCollection properties)
        {
            if (Same(className, NamespaceClass))
            {
                string name = (string)ns.Attribute("name") + @"\" + properties["Name"].Value;
                if (FindNamespace(doc, name) == null)
                {
                    doc.Root.Add(new XElement("namespace", new XAttribute("name", name)));
                }
                return;
            }
            XElement classDefinition = Class(ns, className);
            Delete(doc, ns, classDefinition, properties.Where(p => p.IsKey).ToDictionary(p => p.Name, p => Text(p.Value)));
            ns.Add(new XElement("instance", new XAttribute("class", className),
                properties.Where(p => p.Value != null).Select(p => new XElement("value", new XAttribute("name", p.Name),
                    p.IsArray ? ((IEnumerable)p.Value).Cast<object>().Select(item => new XElement("item", Text(item))) : (object)Text(p.Value)))));
        }

        /// <summary>
        /// Removes the instances with these key values; deleting a __NAMESPACE instance removes
        /// that namespace with all in it.
        /// </summary>
        internal static void Delete(XDocument doc, XElement ns, XElement classDefinition, IDictionary<string, string> keys)
        {
            string className = (string)classDefinition.Attribute("name");
            if (!Same(className, NamespaceClass))
            {
                Instances(doc, ns, className).Where(i => HasKeys(Read(classDefinition, i), keys)).Remove();
                return;
            }
            string name = (string)ns.Attribute("name") + @"\" + keys["Name"];
            doc.Root.Elements("namespace").Where(n => Same((string)n.Attribute("name"), name)
                || ((string)n.Attribute("name")).StartsWith(name + @"\", StringComparison.OrdinalIgnoreCase)).Remove();
        }

        /// <summary>
        /// Converts a value to the property's type: a typed array such as string[] or ushort[]
        /// for an array property.
        /// </summary>
        internal static object ToValue(CimType type, bool isArray, object value)
        {
            if (value == null)
            {
                return null;
            }
            Type clrType = ClrTypes[type];
            if (!isArray)
            {
                return Convert.ChangeType(value, clrType, CultureInfo.InvariantCulture);
            }
            object[] items = ((IEnumerable)value).Cast<object>().ToArray();
            Array array = Array.CreateInstance(clrType, items.Length);
            for (int i = 0; i < items.Length; i++)
            {
                array.SetValue(Convert.ChangeType(items[i], clrType, CultureInfo.InvariantCulture), i);
            }
            return array;
        }

        internal static string Text(object value)
        {
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
