/*
 * Converts between XML text, XmlDocument or XmlNode trees, and objects with XmlSerializer, and
 * writes models, lists and nodes back to strings. The readers wrap the input in a StringReader or
 * an XmlNodeReader. Every writer goes through ToXmlAny, whose flags control indentation, the XML
 * declaration and namespace attributes. No method here catches exceptions, so parse and
 * serialization errors reach the caller.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Dalravik.LINQ {
    public static class XmlExt {
        // 本ファイルはLibrary系なのでロギングしない影響大なので慎重に操作のこと
        public static XmlDocument fromXmlPath(this XmlDocument source, string path) { source.assertNotNull("XmlDocument source null");
            source.Load(path); return source;
        }
        public static XmlDocument fromXmlString(this XmlDocument source, string xmlstring) { source.assertNotNull("XmlDocument source null");
            source.LoadXml(xmlstring); return source;
        }
        /// <summary>
        /// The receiver a is never read; it only fixes T for the serializer.
        /// </summary>
        public static T fromXmlNode<T>(this T a, XmlNode node) where T : IXmlModel {
            var serializer = new XmlSerializer(typeof(T));
            using var xnr = new XmlNodeReader(node);
            return (T)serializer.Deserialize(xnr);
        }
        public static T fromXmlString<T>(this T a, string xmlstring) where T : IXmlModel {
            var serializer = new XmlSerializer(typeof(T));
            using var stringReader = new StringReader(xmlstring);
            return (T)serializer.Deserialize(stringReader);
        }
        /// <summary>
        /// Expects the default XmlSerializer root for List&lt;T&gt;, which is ArrayOf followed by
        /// the element type name.
        /// </summary>
        public static List<T> fromXmlString<T>(this List<T> a, string xmlstring) {
            var serializer = new XmlSerializer(typeof(List<T>));
            using var stringReader = new StringReader(xmlstring);
            return (List<T>)serializer.Deserialize(stringReader);
        }
        public static T toObject<T>(this XmlNode source) where T : IXmlModel {
            var serializer = new XmlSerializer(typeof(T));
            using var xnr = new XmlNodeReader(source);
            return (T)serializer.Deserialize(xnr);
        }
        public static List<T> toObjectList<T>(this XmlNode source) {
            var serializer = new XmlSerializer(typeof(List<T>));
            using var xnr = new XmlNodeReader(source);
            return (List<T>)serializer.Deserialize(xnr);
        }
        /// テスト用
        /// ```
        /// reqSR.toXmlString(indent:false)
        /// ```
        public static string toXmlString(this IXmlModel source, bool indent = true, bool root = false, bool @namespace = false) => ToXmlAny(source, indent, root, @namespace);
        public static string toXmlString<T>(this List<T> source, bool indent = true, bool root = false, bool @namespace = false) => ToXmlAny(source, indent, root, @namespace);
        public static string toXmlString(this XmlNode source, bool indent = true, bool root = false, bool @namespace = false) => ToXmlAny(source, indent, root, @namespace);
        /// razor向けの利用想定
        private static string ToXmlAny(object source, bool indent = true, bool root = false, bool @namespace = false) {
            // Uses the runtime type, so a derived model is written with its own members.
            var s = new XmlSerializer(source.GetType());
            // root true keeps the XML declaration, and because StringWriter reports UTF-16, it
            // reads encoding="utf-16".
            var ws = new XmlWriterSettings { Indent = indent, OmitXmlDeclaration = !root };
            var ns = new XmlSerializerNamespaces();

            // デフォルトの名前空間属性を抑止示唆
            if (!@namespace) ns.Add(string.Empty, string.Empty);

            // 512 is only the starting capacity of the builder.
            using var sw = new StringWriter(new StringBuilder(512));
            using var xw = XmlWriter.Create(sw, ws);
            s.Serialize(xw, source, ns);
            return sw.ToString();
        }
    }
}
