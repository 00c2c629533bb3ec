// A stand-in for the Windows WMI service: classes and instances, kept in the repository file.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace System.Management
{
    public class PropertyData
    {
        private object value;

        internal PropertyData(string name, CimType type, bool isArray)
        {
            Name = name;
            Type = type;
            IsArray = isArray;
            Qualifiers = new QualifierDataCollection();
        }

        public string Name { get; private set; }

        public CimType Type { get; private set; }

        public bool IsArray { get; private set; }

        public QualifierDataCollection Qualifiers { get; private set; }

        public object Value
        {
            get { return value; }
            set { this.value = Repository.ToValue(Type, IsArray, value); }
        }

        internal bool IsKey
        {
            get { return Qualifiers.IsSet("key"); }
        }
    }

    public class QualifierDataCollection
    {
        private readonly Dictionary<string, object> qualifiers = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public void Add(string qualifierName, object qualifierValue)
        {
            qualifiers[qualifierName] = qualifierValue;
        }

        internal bool IsSet(string qualifierName)
        {
            object value;
            return qualifiers.TryGetValue(qualifierName, out value) && true.Equals(value);
        }
    }

    public class PropertyDataCollection : IEnumerable<PropertyData>
    {
        private readonly List<PropertyData> properties = new List<PropertyData>();

        public PropertyData this[string propertyName]
        {
            get
            {
                // An unknown property name throws InvalidOperationException in this stub, where
                // System.Management throws ManagementException.
                return properties.FirstOrDefault(p => Repository.Same(p.Name, propertyName))
                    ?? throw new InvalidOperationException("Not found: property " + propertyName);
            }
        }

        public void Add(string propertyName, CimType propertyType, bool isArray)
        {
            properties.Add(new PropertyData(propertyName, propertyType, isArray));
        }

        internal void Add(PropertyData property)
        {
            properties.Add(property);
        }

        public IEnumerator<PropertyData> GetEnumerator()
        {
            return properties.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class ManagementBaseObject
    {
        private readonly PropertyDataCollection systemProperties = new PropertyDataCollection();

        internal ManagementBaseObject(PropertyDataCollection properties)
        {
            Properties = properties;
            systemProperties.Add("__CLASS", CimType.String, false);
        }

        public PropertyDataCollection Properties { get; internal set; }

        public PropertyDataCollection SystemProperties
        {
            get { return systemProperties; }
        }

        public object this[string propertyName]
        {
            get { return Properties[propertyName].Value; }
            set { Properties[propertyName].Value = value; }
        }

        internal string ClassName
        {
            get { return (string)systemProperties["__CLASS"].Value; }
            set { systemProperties["__CLASS"].Value = value; }
        }

        internal bool IsClassObject { get; set; }

        /// <summary>
        /// Tells whether this is a class or an instance.
        /// </summary>
        public ManagementPath ClassPath
        {
            get { return new ManagementPath { ClassName = ClassName, instance = !IsClassObject }; }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal readonly ManagementScope scope;
        private readonly ManagementPath path;

        public ManagementObject(ManagementScope scope, ManagementPath path, ObjectGetOptions options)
            : base(new PropertyDataCollection())
        {
            this.scope = scope;
            this.path = path;
            Options = options ?? new ObjectGetOptions();
            if (path != null)
            {
                ClassName = path.ClassName;
            }
        }

        internal ManagementObject(ManagementScope scope, string className, PropertyDataCollection properties)
            : this(scope, (ManagementPath)null, null)
        {
            ClassName = className;
            Properties = properties;
        }

        public ObjectGetOptions Options { get; private set; }

        private string Server
        {
            get { return path != null && !string.IsNullOrEmpty(path.Server) ? path.Server : scope.Path.Server; }
        }

        private string NamespaceName
        {
            get { return path != null && !string.IsNullOrEmpty(path.NamespacePath) ? path.NamespacePath : scope.NamespaceName; }
        }

        internal XElement OpenNamespace(XDocument doc)
        {
            return Repository.Namespace(doc, Server, NamespaceName);
        }

        /// <summary>
        /// Reads the instance that the path names; throws when it is absent.
        /// </summary>
        public virtual void Get()
        {
            XDocument doc = Repository.Load();
            XElement ns = OpenNamespace(doc);
            XElement classDefinition = Repository.Class(ns, ClassName);
            XElement instance = Repository.FindInstance(doc, ns, classDefinition, path.Keys)
                ?? throw new InvalidOperationException("Not found: " + ClassName);
            Properties = Repository.Read(classDefinition, instance);
        }

        /// <summary>
        /// This stub ignores options and returns nothing, whereas System.Management's Put returns
        /// the path of the stored object.
        /// </summary>
        public void Put(PutOptions options)
        {
            XDocument doc = Repository.Load();
            XElement ns = OpenNamespace(doc);
            if (IsClassObject)
            {
                Repository.PutClass(ns, ClassName, Properties);
            }
            else
            {
                Repository.PutInstance(doc, ns, ClassName, Properties);
            }
            Repository.Save(doc);
        }

        /// <summary>
        /// This stub ignores options.
        /// </summary>
        public void Delete(DeleteOptions options)
        {
            XDocument doc = Repository.Load();
            XElement ns = OpenNamespace(doc);
            Repository.Delete(doc, ns, Repository.Class(ns, ClassName), Properties.Where(p => p.IsKey).ToDictionary(p => p.Name, p => Repository.Text(p.Value)));
            Repository.Save(doc);
        }
    }

    /// <summary>
    /// A class definition; built with no path, it is a new class that Put stores.
    /// </summary>
    public class ManagementClass : ManagementObject
    {
        public ManagementClass(ManagementScope scope, ManagementPath path, ObjectGetOptions options)
            : base(scope, path, options)
        {
            IsClassObject = true;
        }

        public override void Get()
        {
            Properties = Repository.Properties(Repository.Class(OpenNamespace(Repository.Load()), ClassName));
        }

        public ManagementObject CreateInstance()
        {
            Get();
            return new ManagementObject(scope, ClassName, Properties);
        }

        /// <summary>
        /// This stub hands every class to StdRegProv.Parameters, unlike System.Management, which
        /// builds the parameters from this class's own method definition.
        /// </summary>
        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            return StdRegProv.Parameters(this, methodName);
        }

        /// <summary>
        /// Every call is passed to StdRegProv.Invoke here, whatever class this object stands for.
        /// </summary>
        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            return StdRegProv.Invoke(this, methodName, inParameters, options);
        }
    }
}
