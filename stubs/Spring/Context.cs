// Stand-in for Spring.NET's application context (Spring.Core is not served): an XML object
// container with only what the project's files call. Objects are singletons made in document
// order (depends-on first); each gets its property values and refs, then, with
// default-autowire="byType", every writable property still unset whose type exactly one object
// fits; then ApplicationContext (IApplicationContextAware), AfterPropertiesSet
// (IInitializingObject) and its init-method, in the order the objects were made, so an object's
// depends-on and refs come first. <db:provider> makes an IDbProvider.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Xml;
using Spring.Data.Common;

namespace Spring.Context
{
    public interface IApplicationContext : Spring.Objects.Factory.IObjectFactory, IDisposable
    {
        object GetObject(string name);
        IDictionary GetObjectsOfType(Type type);
        bool IsSingleton(string name);
    }

    public interface IApplicationContextAware
    {
        IApplicationContext ApplicationContext { set; }
    }
}

namespace Spring.Objects.Factory
{
    public interface IObjectFactory
    {
        object this[string name] { get; }
    }

    public interface IInitializingObject
    {
        void AfterPropertiesSet();
    }
}

namespace Spring.Context.Support
{
    using Spring.Context;
    using Spring.Objects.Factory;

    public static class ContextRegistry
    {
        static IApplicationContext _context;

        public static IApplicationContext GetContext() => _context ?? throw new InvalidOperationException("No Spring context configured");

        internal static void Register(IApplicationContext context) => _context = context;
    }

    public class XmlApplicationContext : IApplicationContext
    {
        const string NS_DB = "http://www.springframework.net/database";
        const BindingFlags Instance = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        readonly Dictionary<string, object> _objects = new Dictionary<string, object>();
        readonly Dictionary<string, XmlElement> _defs = new Dictionary<string, XmlElement>();
        readonly HashSet<string> _making = new HashSet<string>();
        readonly List<string> _made = new List<string>();
        bool _byType;
        int _anonymous;

        public XmlApplicationContext(params string[] configLocations)
        {
            var order = new List<string>();
            foreach (var location in configLocations)
            {
                var doc = new XmlDocument();
                doc.Load(location.StartsWith("file://") ? location.Substring(7) : location);
                _byType |= doc.DocumentElement.GetAttribute("default-autowire") == "byType";
                foreach (var e in doc.DocumentElement.ChildNodes.OfType<XmlElement>())
                {
                    var id = e.GetAttribute("id");
                    if (id.Length == 0) id = e.GetAttribute("name");
                    if (id.Length == 0) id = $"#{++_anonymous}";
                    _defs[id] = e;
                    order.Add(id);
                }
            }
            ContextRegistry.Register(this);
            foreach (var id in order) Make(id);
            if (_byType) foreach (var id in order) Autowire(_objects[id], _defs[id]);
            foreach (var id in _made) Initialize(id);
        }

        public object this[string name] => GetObject(name);

        /// <summary>
        /// An unknown name throws KeyNotFoundException here, whereas Spring.NET throws its own
        /// NoSuchObjectDefinitionException.
        /// </summary>
        public object GetObject(string name) => _objects.TryGetValue(name, out var o) ? o : throw new KeyNotFoundException($"No object named '{name}'");

        /// <summary>
        /// Every object of this container is a singleton; an unknown name throws.
        /// </summary>
        public bool IsSingleton(string name) => GetObject(name) != null;

        public IDictionary GetObjectsOfType(Type type)
            => _objects.Where(kv => type.IsInstanceOfType(kv.Value)).ToDictionary(kv => kv.Key, kv => kv.Value);

        /// <summary>
        /// Only IDisposable objects are disposed; a definition's destroy-method, which Spring.NET
        /// calls on shutdown, is never invoked.
        /// </summary>
        public void Dispose()
        {
            foreach (var d in _objects.Values.OfType<IDisposable>()) d.Dispose();
        }

        object Make(string id)
        {
            if (_objects.TryGetValue(id, out var made)) return made;
            if (!_defs.TryGetValue(id, out var e)) throw new KeyNotFoundException($"No object named '{id}'");
            if (!_making.Add(id)) throw new InvalidOperationException($"Circular reference at '{id}'");
            foreach (var dep in e.GetAttribute("depends-on").Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)) Make(dep);

            object o;
            if (e.NamespaceURI == NS_DB && e.LocalName == "provider")
            {
                var provider = DbProviderFactory.GetDbProvider(e.GetAttribute("provider"));
                provider.ConnectionString = e.GetAttribute("connectionString");
                o = provider;
            }
            else
            {
                var type = TypeOf(e.GetAttribute("type"));
                // constructor-arg elements are ignored and the parameterless constructor, even a
                // non-public one, is always used, unlike Spring.NET, which passes constructor-arg
                // values to a matching constructor.
                o = Activator.CreateInstance(type, true);
                foreach (var p in e.ChildNodes.OfType<XmlElement>().Where(x => x.LocalName == "property"))
                {
                    var pi = type.GetProperty(p.GetAttribute("name"), Instance) ?? throw new MissingMemberException(type.FullName, p.GetAttribute("name"));
                    pi.SetValue(o, p.HasAttribute("ref") ? Make(p.GetAttribute("ref")) : Convert(p.GetAttribute("value"), pi.PropertyType));
                }
            }
            _objects[id] = o;
            _made.Add(id);
            _making.Remove(id);
            return o;
        }

        /// <summary>
        /// Writable properties left unset, whose type exactly one object of the context fits.
        /// </summary>
        void Autowire(object o, XmlElement e)
        {
            if (e.NamespaceURI == NS_DB) return;
            var set = new HashSet<string>(e.ChildNodes.OfType<XmlElement>().Select(p => p.GetAttribute("name")));
            foreach (var pi in o.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!pi.CanWrite || set.Contains(pi.Name) || pi.PropertyType.IsValueType || pi.PropertyType == typeof(string)
                    || pi.GetIndexParameters().Length > 0 || pi.PropertyType == typeof(IApplicationContext)) continue;
                var fits = _objects.Values.Where(x => x != o && pi.PropertyType.IsInstanceOfType(x)).ToList();
                if (fits.Count == 1 && (!pi.CanRead || pi.GetValue(o) == null)) pi.SetValue(o, fits[0]);
            }
        }

        void Initialize(string id)
        {
            var o = _objects[id];
            if (o is IApplicationContextAware aware) aware.ApplicationContext = this;
            if (o is IInitializingObject init) init.AfterPropertiesSet();
            var method = _defs[id].GetAttribute("init-method");
            if (method.Length > 0) o.GetType().GetMethod(method, Instance, null, Type.EmptyTypes, null).Invoke(o, null);
        }

        /// <summary>
        /// "Namespace.Type, Assembly": found by its assembly, else among the loaded ones.
        /// </summary>
        internal static Type TypeOf(string name)
        {
            var type = Type.GetType(name);
            if (type != null) return type;
            var full = name.Split(',')[0].Trim();
            return AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(full)).FirstOrDefault(t => t != null)
                ?? throw new TypeLoadException($"Type '{name}' not found");
        }

        static object Convert(string value, Type type)
        {
            if (type.IsEnum) return Enum.Parse(type, value, true);
            if (type == typeof(TimeSpan)) return TimeSpan.Parse(value);
            return TypeDescriptor.GetConverter(type).ConvertFromInvariantString(value);
        }
    }
}
