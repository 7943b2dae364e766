// Stand-in for Spring.NET's data access (Spring.Data is not served): the provider lookup the
// project's files call, handing the work on to ADO.NET's DbProviderFactory of the named provider.
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;

namespace Spring.Data.Common
{
    public interface IDbProvider
    {
        string ConnectionString { get; set; }
        DbConnection CreateConnection();
    }

    class DbProvider : IDbProvider
    {
        readonly System.Data.Common.DbProviderFactory _factory;

        internal DbProvider(System.Data.Common.DbProviderFactory factory) => _factory = factory;

        public string ConnectionString { get; set; }

        public DbConnection CreateConnection()
        {
            var conn = _factory.CreateConnection();
            conn.ConnectionString = ConnectionString;
            return conn;
        }
    }

    public static class DbProviderFactory
    {
        /// <summary>
        /// "assembly://Assembly/Namespace/file.xml": an embedded resource that names providers,
        /// &lt;providers&gt;&lt;provider id="…" factory="Type, Assembly"/&gt;&lt;/providers&gt;,
        /// where the type is an ADO.NET DbProviderFactory with a static Instance.
        /// </summary>
        public static string DBPROVIDER_ADDITIONAL_RESOURCE_NAME;

        public static IDbProvider GetDbProvider(string name)
        {
            var factory = Factories().TryGetValue(name, out var typeName)
                ? (System.Data.Common.DbProviderFactory)Context.Support.XmlApplicationContext.TypeOf(typeName)
                    .GetField("Instance", BindingFlags.Public | BindingFlags.Static).GetValue(null)
                : DbProviderFactories.GetFactory(name);
            return new DbProvider(factory);
        }

        static Dictionary<string, string> Factories()
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var res = DBPROVIDER_ADDITIONAL_RESOURCE_NAME;
            if (string.IsNullOrEmpty(res)) return map;
            var parts = res.Substring("assembly://".Length).Split('/');
            using (var s = Assembly.Load(parts[0]).GetManifestResourceStream(string.Join(".", parts.Skip(1)))
                ?? throw new FileNotFoundException($"No resource {res}"))
            {
                var doc = new XmlDocument();
                doc.Load(s);
                foreach (XmlElement p in doc.GetElementsByTagName("provider")) map[p.GetAttribute("id")] = p.GetAttribute("factory");
            }
            return map;
        }
    }
}

namespace Spring.Transaction
{
    /// <summary>
    /// One transaction of a transaction manager.
    /// </summary>
    public interface ITransactionStatus { }
}

namespace Spring.Data.Core
{
    using Spring.Data.Common;

    /// <summary>
    /// Transaction manager over one provider's connections.
    /// </summary>
    public class AdoPlatformTransactionManager
    {
        public AdoPlatformTransactionManager() { }

        public AdoPlatformTransactionManager(IDbProvider dbProvider) => DbProvider = dbProvider;

        public IDbProvider DbProvider { get; set; }
    }
}

namespace Spring.Data.Generic
{
    using Spring.Data.Common;

    /// <summary>
    /// Data access over one provider.
    /// </summary>
    public class AdoTemplate
    {
        public AdoTemplate(IDbProvider dbProvider) => DbProvider = dbProvider;

        public IDbProvider DbProvider { get; }
    }
}
