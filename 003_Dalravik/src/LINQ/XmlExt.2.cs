/*
 * Fills XmlDocument instances from files or strings, and converts between XML and objects with
 * XmlSerializer. The XmlDocument loaders fill and return the same instance. The model and list
 * overloads of fromXml ignore the receiver and return a new object. Every toXmlString overload
 * goes through ToXmlAny, which serializes by runtime type. Its options control indentation, the
 * XML declaration and the xsi/xsd namespace declarations.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Dalravik.LINQ
{
	public static class XmlExt
	{
		/// <summary>
		/// 지정된 파일 경로의 XML 문서를 현재 XmlDocument의 객체로 변환합니다.
		/// </summary>
		/// <param name="source"></param>
		/// <param name="path"></param>
		/// <returns></returns>
		public static XmlDocument fromXmlPath(
		  this XmlDocument source
		, string path)
		{
			AssertExt.assertNotNull(source, "XmlDocument source null");
			// With the resolver cleared, external DTDs and entities referenced by the document are
			// not fetched while it loads.
			source.XmlResolver = null;
			// Load replaces whatever the document held before.
			source.Load(path);
			return source;
		}

		/// <summary>
		/// 지정된 문자열 형태의 XML 형태로 XmlDocument의 객체로 변환합니다.
		/// </summary>
		/// <param name="source"></param>
		/// <param name="xmlstring"></param>
		/// <returns></returns>
		public static XmlDocument fromXmlString(
		  this XmlDocument source
		, string xmlstring)
		{
			AssertExt.assertNotNull(source, "XmlDocument source null");
			source.XmlResolver = null;
			source.LoadXml(xmlstring);
			return source;
		}

		/// <summary>
		/// XML ElementNode/Node 객체를 IXmlModel/ISerializable 인터페이스를 구현한 객체로 반환합니다.
		/// </summary>
		/// <param name="a"></param>
		/// <param name="node"></param>
		/// <returns></returns>
		public static T
		  fromXmlNode<T>(
		  this T a
		, XmlNode node)
		where T : IXmlModel
		{
			// The serializer is built from typeof(T), so the receiver can be null and its runtime
			// type has no effect.
			var serializer = new XmlSerializer(typeof(T));
			using ( var nodeReader = new XmlNodeReader(node) )
				return (T)serializer.Deserialize(nodeReader);
		}

		/// <summary>
		/// XML 문자열 객체를 IXmlModel/ISerializable 인터페이스를 구현한 객체로 반환합니다.
		/// </summary>
		/// <param name="a"></param>
		/// <param name="xmlstring"></param>
		/// <returns></returns>
		public static T fromXmlString<T>(
		  this T a
		, string xmlstring)
			where T : IXmlModel
		{
			var serializer = new XmlSerializer(typeof(T));
			using ( var stringReader = new StringReader(xmlstring) )
				return (T)serializer.Deserialize(stringReader);
		}

		public static List<T>
		  fromXmlString<T>(
		  this List<T> a
		, string xmlstring)
		{
			// Expects the default List<T> root element, for example ArrayOfString for
			// List<string>.
			var serializer = new XmlSerializer(typeof(List<T>));
			using ( var stringReader = new StringReader(xmlstring) )
				return (List<T>)serializer.Deserialize(stringReader);
		}

		/// <summary>
		/// Same conversion as fromXmlNode, but called on the node itself, so no receiver instance
		/// is needed.
		/// </summary>
		public static T toObject<T>(
		  this XmlNode source)
			where T : IXmlModel
		{
			var xmlser = new XmlSerializer(typeof(T));
			using ( var nodeReader = new XmlNodeReader(source) )
				return (T)xmlser.Deserialize(nodeReader);
		}

		public static List<T> toObjectList<T>(
		  this XmlNode source)
		{
			var xmlser = new XmlSerializer(typeof(List<T>));
			using ( var nodeReader = new XmlNodeReader(source) )
				return (List<T>)xmlser.Deserialize(nodeReader);
		}

		public static string toXmlString(
		  this IXmlModel source
		, bool indent = true
		, bool root = false
		, bool @namespace = false)
		{
			return ToXmlAny(source, indent, root, @namespace);
		}

		public static string toXmlString<T>(
		  this List<T> source
		, bool indent = true
		, bool root = false
		, bool @namespace = false)
		{
			return ToXmlAny(source, indent, root, @namespace);
		}

		public static string toXmlString(this XmlNode source, bool indent = true, bool root = false, bool @namespace = false)
		{
			return ToXmlAny(source, indent, root, @namespace);
		}

		private static string ToXmlAny(
		  object source
		, bool indent = true
		, bool root = false
		, bool @namespace = false)
		{
			// Uses the runtime type, so a derived model serializes with its own members. A null
			// source throws here.
			var serializer = new XmlSerializer(source.GetType());
			var xmlSetting = new XmlWriterSettings()
			{
				Indent = indent,
				OmitXmlDeclaration = !root
			};

			var xmlNS = new XmlSerializerNamespaces();
			/// xmlns:xsi, xmlns:xsd 선언 제외
			if ( !@namespace ) xmlNS.Add(string.Empty, string.Empty);

			// StringWriter reports UTF-16, so when the declaration is kept it reads
			// encoding="utf-16".
			var sb = new StringBuilder(512);
			using ( var sw = new StringWriter(sb) )
			using ( var writer = XmlWriter.Create(sw, xmlSetting) )
			{
				serializer.Serialize(writer, source, xmlNS);
				return sw.ToString();
			}
		}
	}
}
