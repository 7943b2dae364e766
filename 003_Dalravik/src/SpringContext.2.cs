/*
 * Sets up Spring.NET. Settings.Configure builds an XmlApplicationContext from config locations and
 * stores it in the static Application property, and UseDalravikDbProvider points DbProviderFactory
 * at an embedded provider resource. Xml.BuildDbConfigXml produces a minimal Spring object
 * definition document for one database provider, and getObjects fetches all objects of a type from
 * a context.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Xml;
using Spring.Context;
using Spring.Context.Support;
using Spring.Data.Common;
using Dalravik.LINQ;

namespace Dalravik
{
    public static class SpringContext
    {
        private const string NS_XML = "http://www.w3.org/2000/xmlns/";
        private const string NS_SPR = "http://www.springframework.net";
        private const string NS_DB = "http://www.springframework.net/database";

        /// <summary>
        /// Null until Settings.Configure runs, and each later call replaces it.
        /// </summary>
        public static XmlApplicationContext Application { get; private set; }

        /// <summary>Settings for Spring.</summary>
        public static _Settings Settings { get; } = new _Settings();
        /// <summary>XML過渡支援.</summary>
        public static _Xml Xml { get; } = new _Xml();

        [EditorBrowsable(EditorBrowsableState.Never)]
        public sealed class _Settings
        {
            public XmlApplicationContext Configure(params string[] configs)
            {
                var app = new XmlApplicationContext(configs);
                SpringContext.Application = app;
                return app;
            }
            public void UseDalravikDbProvider()
            {
                DbProviderFactory.DBPROVIDER_ADDITIONAL_RESOURCE_NAME = "assembly://Selvirel/Dalravik/db-provider.xml";
            }
        }

        [EditorBrowsable(EditorBrowsableState.Never)]
        public sealed class _Xml
        {
            public XmlDocument BuildDbConfigXml(string provider, string connectionString, string dpid = "dp")
            {
                // 簡單版
                var xml = new XmlDocument();
                xml.AppendChild(xml.CreateXmlDeclaration("1.0", "utf-8", null));
                var objs = xml.namespNodeAdd("objects", NS_SPR);
                // Declares the db prefix on the root element, using the reserved XML namespace for
                // xmlns attributes, so the provider element can be written in the database schema.
                objs.namespAttrValue("xmlns", "db", NS_XML, NS_DB);
                // With autowiring by type, the two object definitions below can receive the
                // provider and other collaborators without explicit references.
                objs.attrValue("default-autowire", "byType");
                var dp = xml.CreateElement("db", "provider", NS_DB).attrValue("id", dpid).attrValue("provider", provider).attrValue("connectionString", connectionString);
                objs.AppendChild(dp);
                objs.namespNodeAdd("object", NS_SPR).attrValueAdd("type", "Dalravik.SQL.NativeSqlSupport, Selvirel", " ");
                objs.namespNodeAdd("object", NS_SPR).attrValueAdd("type", "Spring.Data.Core.AdoPlatformTransactionManager, Spring.Data", " ");
                return xml;
            }
        }
    }

    // 方便原JAVA相關代碼
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static class _ExtSpring
    {
        public static List<T> getObjects<T>(this IApplicationContext source) =>
            source == null ? null : source.GetObjectsOfType(typeof(T)).Values.OfType<T>().ToList();
    }
}
