// A stand-in for the Windows WMI service: scopes, paths and the options that callers set.
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace System.Management
{
    public enum CimType
    {
        String, DateTime, Boolean, UInt8, SInt16, UInt16, SInt32, UInt32, SInt64, UInt64, Real32, Real64
    }

    public enum PutType
    {
        UpdateOrCreate
    }

    /// <summary>
    /// A path such as \\server\root\cimv2, root\cimv2:Class or Class.Key='value'.
    /// </summary>
    public class ManagementPath
    {
        private static readonly Regex KeyValue = new Regex("(\\w+)\\s*=\\s*(?:'([^']*)'|\"([^\"]*)\"|([^,]*))");

        internal readonly Dictionary<string, string> Keys = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        internal bool instance;

        public ManagementPath()
        {
        }

        public ManagementPath(string path)
        {
            string rest = path;
            if (rest.StartsWith(@"\\"))
            {
                int end = rest.IndexOf('\\', 2);
                Server = end < 0 ? rest.Substring(2) : rest.Substring(2, end - 2);
                rest = end < 0 ? "" : rest.Substring(end + 1);
            }
            rest = rest.TrimStart('\\');
            int dot = rest.IndexOf('.');
            int colon = rest.IndexOf(':');
            int backslash = rest.IndexOf('\\');
            if (colon >= 0 && (dot < 0 || colon < dot))
            {
                NamespacePath = rest.Substring(0, colon);
                rest = rest.Substring(colon + 1);
            }
            else if (backslash >= 0 && (dot < 0 || backslash < dot))
            {
                NamespacePath = rest;
                rest = "";
            }
            dot = rest.IndexOf('.');
            ClassName = dot < 0 ? rest : rest.Substring(0, dot);
            instance = dot >= 0;
            if (instance)
            {
                foreach (Match pair in KeyValue.Matches(rest.Substring(dot + 1)))
                {
                    Keys[pair.Groups[1].Value] = pair.Groups[2].Success ? pair.Groups[2].Value : pair.Groups[3].Success ? pair.Groups[3].Value : pair.Groups[4].Value.Trim();
                }
            }
        }

        public string Server { get; set; }

        public string NamespacePath { get; set; }

        internal string ClassName { get; set; }

        public bool IsClass
        {
            get { return !string.IsNullOrEmpty(ClassName) && !instance; }
        }
    }

    /// <summary>
    /// A namespace on a machine. Only this machine can be reached; credentials are taken as given.
    /// </summary>
    public class ManagementScope
    {
        private ManagementPath path;

        public ManagementScope() : this(new ManagementPath(), new ConnectionOptions())
        {
        }

        public ManagementScope(string path, ConnectionOptions options) : this(new ManagementPath(path), options)
        {
        }

        private ManagementScope(ManagementPath path, ConnectionOptions options)
        {
            this.path = path;
            Options = options;
        }

        public ConnectionOptions Options { get; set; }

        /// <summary>
        /// Setting the path drops the connection.
        /// </summary>
        public ManagementPath Path
        {
            get { return path; }
            set
            {
                path = value;
                IsConnected = false;
            }
        }

        public bool IsConnected { get; private set; }

        internal string NamespaceName
        {
            get { return string.IsNullOrEmpty(path.NamespacePath) ? @"root\cimv2" : path.NamespacePath; }
        }

        /// <summary>
        /// Connect ignores Options here, so username, password and timeout have no effect, unlike
        /// System.Management, which authenticates with them on a remote server.
        /// </summary>
        public void Connect()
        {
            Repository.Namespace(Repository.Load(), path.Server, NamespaceName);
            IsConnected = true;
        }
    }

    public class ConnectionOptions
    {
        public bool EnablePrivileges { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public TimeSpan Timeout { get; set; }
    }

    public class ObjectGetOptions
    {
        public TimeSpan Timeout { get; set; }
    }

    public class PutOptions
    {
        public PutType Type { get; set; }
    }

    public class DeleteOptions
    {
        public TimeSpan Timeout { get; set; }
    }

    public class EnumerationOptions
    {
        public bool ReturnImmediately { get; set; }
    }

    public class InvokeMethodOptions
    {
        private readonly ManagementNamedValueCollection context = new ManagementNamedValueCollection();

        public ManagementNamedValueCollection Context
        {
            get { return context; }
        }
    }

    public class ManagementNamedValueCollection
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public void Add(string name, object value)
        {
            values[name] = value;
        }

        internal object this[string name]
        {
            get
            {
                object value;
                return values.TryGetValue(name, out value) ? value : null;
            }
        }
    }
}
