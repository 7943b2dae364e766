/*
 * Keeps one process-wide Spring XmlApplicationContext, which Settings.Configure sets and later
 * code reads through Application. Xml.BuildDbConfigXml builds an in-memory Spring objects
 * document. It declares a database provider and two objects, a NativeSqlSupport and a transaction
 * manager, both wired by type. The getObjects extension lists a context's objects of a given type.
 */
using System.ComponentModel;
using Dalravik.LINQ;
using Spring.Context.Support;
using Spring.Data.Common;
using System.Collections.Generic;
using System.Linq;
using Dalravik.SQL;
using Spring.Context;
using System.Xml;
using Spring.Data.Core;

namespace Dalravik
{
    public static class SpringContext
    {
        /// <summary>
        /// Null until Configure runs; each later call replaces the context.
        /// </summary>
        public static XmlApplicationContext Application { get; private set; }

        public static _Settings Settings { get; } = new _Settings();
        [EditorBrowsable(EditorBrowsableState.Never)]
        public sealed class _Settings
        {
            public XmlApplicationContext Configure(params string[] configs)
            {
                var ctx = new XmlApplicationContext(configs);
                Application = ctx;
                return ctx;
            }
            /// <summary>
            /// Sets a static field on Spring's DbProviderFactory, which names an embedded resource
            /// with further provider definitions for the whole process.
            /// </summary>
            public void UseDalravikDbProvider() =>
                DbProviderFactory.DBPROVIDER_ADDITIONAL_RESOURCE_NAME = "assembly://Selvirel/Dalravik/db-provider.xml";

        }

        /// <summary>
        /// The standard namespace for xmlns declarations, used to declare the db prefix on the root
        /// element.
        /// </summary>
        const string NS_XML = "http://www.w3.org/2000/xmlns/";
        const string NS_SPR = "http://www.springframework.net";
        const string NS_DB = "http://www.springframework.net/database";

        public static _Xml Xml { get; } = new _Xml();
        [EditorBrowsable(EditorBrowsableState.Never)]
        public sealed class _Xml
        {
            /// <summary>
            ///  <db:provider id="dp" provider="System.Data.SqlClient" connectionString="Server=(local);Database=DATABASE;uid=UID;pwd=PWD;" />
            /// </summary>
            public XmlDocument BuildDbConfigXml(string provider, string connectionString, string dpid = "dp")
            {
                var result = new XmlDocument();
                result.AppendChild(result.CreateXmlDeclaration("1.0", "utf-8", null));

                var root = result.namespNodeAdd("objects", NS_SPR);
                root.namespAttrValue("xmlns", "db", NS_XML, NS_DB);
                root.attrValue("default-autowire", "byType");

                var node_db = result.CreateElement("db", "provider", NS_DB)
                    .attrValue("id", dpid)
                    .attrValue("provider", provider)
                    .attrValue("connectionString", connectionString);
                root.AppendChild(node_db);

                // These object elements have only a type and no id; with default-autowire byType,
                // their properties are filled from objects of matching type, such as the provider
                // above.
                root.namespNodeAdd("object", NS_SPR).attrValueAdd("type", "Dalravik.SQL.NativeSqlSupport, Selvirel", " ");
                root.namespNodeAdd("object", NS_SPR).attrValueAdd("type", "Spring.Data.Core.AdoPlatformTransactionManager, Spring.Data", " ");
                return result;
            }
        }



    }

    
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static class _ExtSpring
    {
        public static List<T> getObjects<T>(this IApplicationContext? source)
        {
            // A null context gives a null list, not an empty one; OfType drops any object that is
            // not a T.
            if (source == null)
                return null;
            return source.GetObjectsOfType(typeof(T)).Values.OfType<T>().ToList();
        }
    }
}
