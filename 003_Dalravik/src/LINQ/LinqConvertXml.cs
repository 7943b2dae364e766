/*
 * Moves data between XmlDocument or XmlNode, objects, lists and strings using XmlSerializer. The
 * XmlDocument loaders fill and return the instance they extend, so calls can be chained. The
 * generic loaders ignore that instance and return a new deserialized object. Each call builds a
 * new serializer for the requested type. The three save methods share one helper whose flags
 * control indenting, the XML declaration and namespace declarations.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Dalravik.LINQ
{
    public static class LinqConvertXml
    {
        #region "从Xml加载对象"
        public static XmlDocument fromXmlPath(this XmlDocument source, string path)
        {
            // Fails through AssertExt before loading when called on a null document, and the
            // loaded content replaces whatever the document held.
            AssertExt.assertNotNull(source, "XmlDocument source null");
            source.Load(path);
            return source;
        }

        public static XmlDocument fromXmlString(this XmlDocument source, string xmlstring)
        {
            AssertExt.assertNotNull(source, "XmlDocument source null");
            source.LoadXml(xmlstring);
            return source;
        }

        /// <summary>
        /// Only the type parameter matters here, so the source value may be null because it is
        /// never dereferenced.
        /// </summary>
        public static T fromXmlNode<T>(this T source, XmlNode node) where T : IConvertXml
        {
            XmlSerializer formatter = new XmlSerializer(typeof(T));
            using (XmlNodeReader reader = new XmlNodeReader(node))
            {
                return (T)formatter.Deserialize(reader);
            }
        }

        public static T fromXmlString<T>(this T source, string xmlstring) where T : IConvertXml
        {
            XmlSerializer formatter = new XmlSerializer(typeof(T));
            using (StringReader reader = new StringReader(xmlstring))
            {
                return (T)formatter.Deserialize(reader);
            }
        }

        public static List<T> fromXmlString<T>(this List<T> source, string xmlstring)
        {
            // XmlSerializer expects the list's default root element, such as ArrayOfItem for
            // List<Item>, and the same holds for toObjectList below.
            XmlSerializer formatter = new XmlSerializer(typeof(List<T>));
            using (StringReader reader = new StringReader(xmlstring))
            {
                return (List<T>)formatter.Deserialize(reader);
            }
        }
        #endregion

        #region "解析Xml为对象"
        public static T toObject<T>(this XmlNode source) where T : IConvertXml
        {
            XmlSerializer formatter = new XmlSerializer(typeof(T));
            using (XmlNodeReader reader = new XmlNodeReader(source))
            {
                return (T)formatter.Deserialize(reader);
            }
        }

        public static List<T> toObjectList<T>(this XmlNode source)
        {
            XmlSerializer formatter = new XmlSerializer(typeof(List<T>));
            using (XmlNodeReader reader = new XmlNodeReader(source))
            {
                return (List<T>)formatter.Deserialize(reader);
            }
        }
        #endregion

        #region "保存对象为Xml字符串"
        public static string toXmlString(this IConvertXml source, bool indent = true, bool root = false, bool @namespace = false)
        {
            return ToXmlAny(source, indent, root, @namespace);
        }

        public static string toXmlString<T>(this List<T> source, bool indent = true, bool root = false, bool @namespace = false)
        {
            return ToXmlAny(source, indent, root, @namespace);
        }

        public static string toXmlString(this XmlNode source, bool indent = true, bool root = false, bool @namespace = false)
        {
            return ToXmlAny(source, indent, root, @namespace);
        }

        private static string ToXmlAny(Object source, bool indent = true, bool root = false, bool @namespace = false)
        {
            // Uses the runtime type, so a derived object is written with its own members, and a
            // null source throws here.
            XmlSerializer serializer = new XmlSerializer(source.GetType());
            // With root left false, the XML declaration is omitted, which gives a fragment that
            // can be embedded in other XML.
            XmlWriterSettings settings = new XmlWriterSettings { Indent = indent, OmitXmlDeclaration = !root };
            XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
            // Mapping the empty prefix to the empty namespace stops the serializer from adding its
            // default xsi and xsd namespace declarations.
            if (!@namespace) ns.Add(string.Empty, string.Empty);
            // The 512 is only the builder's starting capacity, and it grows for larger output.
            using (StringWriter stream = new StringWriter(new StringBuilder(512)))
            using (XmlWriter writer = XmlWriter.Create(stream, settings))
            {
                serializer.Serialize(writer, source, ns);
                return stream.ToString();
            }
        }
        #endregion
    }
}
