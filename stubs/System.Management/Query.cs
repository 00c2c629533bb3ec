// A stand-in for the Windows WMI service: WQL queries over the instances in the repository file.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace System.Management
{
    public class ObjectQuery
    {
        public ObjectQuery(string query)
        {
            QueryString = query;
        }

        public string QueryString { get; private set; }
    }

    public class SelectQuery : ObjectQuery
    {
        public SelectQuery(string className, string condition, string[] selectedProperties)
            : base("SELECT " + (selectedProperties == null || selectedProperties.Length == 0 ? "*" : string.Join(", ", selectedProperties))
                + " FROM " + className + (string.IsNullOrEmpty(condition) ? "" : " WHERE " + condition))
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable<ManagementObject>
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public IEnumerator<ManagementObject> GetEnumerator()
        {
            return objects.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// Runs SELECT a, b FROM Class, with an optional WHERE Prop = 'x' or WHERE Prop != 'x'. A class
    /// or a property that is not defined makes the query invalid.
    /// </summary>
    public class ManagementObjectSearcher
    {
        /// <summary>
        /// This pattern takes only a property list, one class and at most one comparison with a
        /// quoted string; WQL in Windows also allows AND, OR, LIKE, numbers and more, which this
        /// stub rejects as an invalid query.
        /// </summary>
        private static readonly Regex Wql = new Regex(
            @"^\s*SELECT\s+(?<properties>.+?)\s+FROM\s+(?<class>\w+)(\s+WHERE\s+(?<property>\w+)\s*(?<operator>=|!=|<>)\s*'(?<value>[^']*)')?\s*$",
            RegexOptions.IgnoreCase);

        private readonly ManagementScope scope;
        private readonly ObjectQuery query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            this.scope = scope;
            this.query = query;
        }

        /// <summary>
        /// Get never reads these options, unlike the Windows searcher, which applies them to the
        /// enumeration.
        /// </summary>
        public EnumerationOptions Options { get; set; }

        public ManagementObjectCollection Get()
        {
            Match wql = Wql.Match(query.QueryString);
            if (!wql.Success)
            {
                // Windows reports a bad query as a ManagementException; this stub throws
                // InvalidOperationException.
                throw new InvalidOperationException("Invalid query: " + query.QueryString);
            }
            XDocument doc = Repository.Load();
            XElement ns = Repository.Namespace(doc, scope.Path.Server, scope.NamespaceName);
            string className = wql.Groups["class"].Value;
            XElement classDefinition = Repository.Class(ns, className);
            PropertyDataCollection defined = Repository.Properties(classDefinition);
            string[] selected = wql.Groups["properties"].Value.Trim() == "*"
                ? defined.Select(p => p.Name).ToArray()
                : wql.Groups["properties"].Value.Split(',').Select(p => defined[p.Trim()].Name).ToArray();
            string condition = wql.Groups["property"].Success ? defined[wql.Groups["property"].Value].Name : null;
            bool equal = wql.Groups["operator"].Value == "=";

            List<ManagementObject> results = new List<ManagementObject>();
            foreach (XElement instance in Repository.Instances(doc, ns, className))
            {
                PropertyDataCollection values = Repository.Read(classDefinition, instance);
                if (condition != null)
                {
                    object value = values[condition].Value;
                    if (value == null || Repository.Same(Repository.Text(value), wql.Groups["value"].Value) != equal)
                    {
                        continue;
                    }
                }
                PropertyDataCollection properties = new PropertyDataCollection();
                foreach (string name in selected)
                {
                    properties.Add(values[name]);
                }
                results.Add(new ManagementObject(scope, className, properties));
            }
            return new ManagementObjectCollection(results);
        }
    }
}
