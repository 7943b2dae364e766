/*
 * Extension methods on XmlNode and XmlDocument that create, insert and fill elements, read and
 * write text or CDATA content and attributes, and treat an attribute value as a
 * delimiter-separated list of tokens. Element creation goes through MakeElement, which finds the
 * owning document with getDOM and fills the new element through the nodeValue setter. The
 * attribute helpers build on attrExist and the two attrValue overloads. Many methods check their
 * preconditions with AssertExt before they change the DOM, and older XmlSerializer round-trip
 * helpers remain, marked obsolete.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Text;
using System.Xml.Serialization;
using System.IO;
namespace Dalravik.LINQ {
	public static class XmlDomExt {

    private const string SPACE = " ";

    /// <summary>
    /// ImportNode copies the node into the source document so it can be appended there; the copy is
    /// not yet attached to any parent.
    /// </summary>
    public static XmlNode nodeCopy(this XmlDocument source, XmlNode from, bool deep = true) {
      return source.ImportNode(from, deep);
    }

    [Obsolete("Use IXmlModel toXmlString")]
    public static string toXml(this Object source, bool indent = true, bool root= false, bool @namespace = false) {
      var s = new XmlSerializer(source.GetType());
      // The XML declaration is written only when root is true.
      var settings = new XmlWriterSettings { Indent = indent, OmitXmlDeclaration = !root };
      var ns = new XmlSerializerNamespaces();
      // Mapping the empty prefix to the empty namespace stops the serializer from writing its
      // default xsi and xsd namespace declarations.
      if (!@namespace) {
        ns.Add(string.Empty, string.Empty);
      }
      using (StringWriter textWriter = new StringWriter(new System.Text.StringBuilder(512))) {
        using (var xmlWriter = XmlWriter.Create(textWriter, settings)) {
          s.Serialize(xmlWriter, source, ns);
          return textWriter.ToString();
        }
      }
    }

    [Obsolete("Use IXmlModel fromXmlString")]
    public static T fromXml<T>(this String source) {
      var s = new XmlSerializer(typeof(T));
      using (TextReader reader = new StringReader(source)) {
        return (T)s.Deserialize(reader);
      }
    }

    [Obsolete("Use IXmlModel toObject")]
    public static T fromXml<T>(this XmlNode source) {
      var s = new XmlSerializer(typeof(T));
      using (var reader = new XmlNodeReader(source)) {
        return (T)s.Deserialize(reader);
      }
    }

    [Obsolete("deprecated")]
    public static T fromXml<T>(this XmlNode source, string xpath) {
      XmlNode target = source.SelectSingleNode(xpath);
      AssertExt.assertNotNull(target, "Find fail xpath:{0}", xpath);
      return fromXml<T>(target);
    }

    public static void declareUtf8(this XmlDocument source) {
      XmlDeclaration xmldecl;
      xmldecl = source.CreateXmlDeclaration("1.0", "UTF-8", null);
      // A declaration has to be the document's first node, so this must be called while the
      // document is still empty.
      source.AppendChild(xmldecl);
    }

    /// <summary>
    /// The new child is returned rather than the parent, so chained calls descend into it. A null
    /// childValue still produces an empty text node.
    /// </summary>
    public static XmlNode nodeAdd(this XmlNode parentElem, string childName, object childValue = null, bool cdata = false) {
      XmlNode node = MakeElement(parentElem, childName, childValue, cdata);
      return parentElem.AppendChild(node);
    }

		internal static XmlNode namespNodeAdd(this XmlNode parentElem, string name, string namespaceUri) {
			return parentElem.AppendChild(parentElem.getDOM().CreateElement(name, namespaceUri));
		}

		/// <summary>
		/// Returns the element, not the new attribute, so calls can be chained.
		/// </summary>
		internal static XmlNode namespAttrValue(this XmlNode sourceElem, string prefix, string localName, string namespaceUri, string value) {
			var attr = sourceElem.getDOM().CreateAttribute(prefix, localName, namespaceUri);
			attr.Value = value;
			sourceElem.Attributes.Append(attr);
			return sourceElem;
		}

    private static XmlNode MakeElement(XmlNode source, string name, object value, bool cdata) {
      // A null value becomes an empty string, so the null check in nodeValue never fires on this
      // path. For example, value 5 gives the text "5".
      var v = (value!=null?value.ToString():null) ?? string.Empty;
      return getDOM(source).CreateElement(name).nodeValue(v, cdata);
    }

		/// <summary>
		/// <para>Using this source node</para>
		/// <para>if cdata == true then use createCDataSection</para>
		/// </summary>
    public static XmlNode nodeBefore(this XmlNode source, string name, object value = null, bool cdata = false) {
      // Requires an element with a parent, and returns the new sibling that is inserted before
      // source.
      AssertExt.assertEqual(source.NodeType, XmlNodeType.Element);
      AssertExt.assertNotNull(source.ParentNode);
      XmlNode node = MakeElement(source, name, value, cdata);
      return source.ParentNode.InsertBefore(node, source);
    }

		/// <summary>
		/// <para>Using this source node</para>
		/// <para>if cdata == true then use createCDataSection</para>
		/// </summary>
    public static XmlNode nodeAfter(this XmlNode source, string name, object value = null, bool cdata = false) {
      // Same preconditions as nodeBefore, but the new sibling is inserted directly after source.
      AssertExt.assertEqual(source.NodeType, XmlNodeType.Element);
      AssertExt.assertNotNull(source.ParentNode);
      XmlNode node = MakeElement(source, name, value, cdata);
      return source.ParentNode.InsertAfter(node, source);
    }

    private static XmlDocument getDOM(this XmlNode source) {
      // A document node has no OwnerDocument, so the node itself is cast and returned.
      return source.NodeType != XmlNodeType.Document? source.OwnerDocument : source as XmlDocument;     
    }

		/// <summary>
		/// Use only element type.
		/// if node type is attribute please use 'attrValue'.
		/// </summary>
    public static XmlNode nodeValue(this XmlNode source, object value, bool cdata = false) {
      AssertExt.assertEqual(source.NodeType, XmlNodeType.Element, "Use attrValue");
      AssertExt.assertNotNull(value, "value is null");
      string s = value.ToString();
      // Only the first child of the matching kind is overwritten, and the other children are left
      // alone. If there is no such child, a new one is appended. For example, an element holding
      // the text "a", called with cdata true, gets a CDATA section beside that text.
      foreach (XmlNode child in source.ChildNodes) {
        if (child.NodeType == XmlNodeType.Text && !cdata) {
          child.Value = s;
          return source;
        }else if (child.NodeType==XmlNodeType.CDATA&&cdata){
					child.Value=s;
					return source;
				}
      }

			if (cdata) {
				source.AppendChild(source.getDOM().CreateCDataSection(s));
			} else {
				source.AppendChild(source.getDOM().CreateTextNode(s));
			}

      return source;
    }

    /// <summary>
    /// If element node get a innerText, This return always string type.
    /// Use only node and element type.
    /// if node type is attribute please use 'attrValue'.
    /// </summary>
    public static string nodeValue(this XmlNode source) {
      // A null node reads as an empty string instead of throwing.
      if (source == null) {
        return string.Empty;
      }
      AssertExt.assertNotEqual(source.NodeType, XmlNodeType.Attribute, "Use attrValue");
      // Returns the first text or CDATA child only, not InnerText. For example, <a>x<b/>y</a>
      // yields "x".
      foreach (XmlNode child in source.ChildNodes) {
        if (child.NodeType == XmlNodeType.Text || child.NodeType==XmlNodeType.CDATA) {
          return child.Value;
        }
      }
      return string.Empty;
    }

    public static bool attrExist(this XmlNode source, string name) {
      AssertExt.assertNotEqual(source.NodeType, XmlNodeType.Text, "");
      // The Attributes indexer returns null for a missing name.
      return source.Attributes[name] != null;
    }

    public static XmlNode attrValue(this XmlNode source, string name, object value) {
      AssertExt.assertNotNull(value, "value is null");
      string s = value.ToString();
      if (attrExist(source, name)) {
        source.Attributes[name].Value = s;
      } else {
        var attr = getDOM(source).CreateAttribute(name);
        attr.Value = s;
        source.Attributes.Append(attr);
      }
      return source;
    }

    /// <summary>
    /// Return always string type.
    /// If source node has no attribute then return empty string. 'null' that not returns, Never!!
    /// </summary>
    public static string attrValue(this XmlNode source, string name) {
      // An absent attribute and an attribute with an empty value both give an empty string.
      if (!attrExist(source, name)) {
        return string.Empty;
      }
      return source.Attributes[name].Value;
    }

    public static IEnumerable<XmlNode> getChildNodes(this XmlNode source) {
      // The sequence is lazy and reads the live child list when it is enumerated.
      return source.ChildNodes.OfType<XmlNode>();
    }

    public static XmlNode attrRemove(this XmlNode source, string name) {
      source.Attributes.Remove(source.Attributes[name]);
      return source;
    }

    public static XmlNamespaceManager getNSM(this XmlNode source) {
      // Each call builds a new manager over the document's name table, so prefixes added to one
      // manager are not seen by the next.
      return new XmlNamespaceManager(getDOM(source).NameTable);
    }

    private static XmlNode namespaceRemove(this XmlNode source) {
      XmlNamespaceManager nsm = source.getNSM();
      nsm.GetNamespacesInScope(XmlNamespaceScope.All).each(x => {
        nsm.RemoveNamespace(x.Key, x.Value);
      });
      return source;
    }

    private static XmlNode namespaceRemove(this XmlNode source, string prefix) {
      var nsm = source.getNSM();
      nsm.GetNamespacesInScope(XmlNamespaceScope.All).Where(x => {
        return x.Key.Equals(prefix);
      }).each(x => {
        nsm.RemoveNamespace(x.Key, x.Value);
      });
      return source;
    }

    /// <summary>
    /// Adds value as a token unless it is already present. For example, class="a b" plus "c" gives
    /// "a b c", and plus "b" leaves it unchanged. An attribute that is absent or whitespace-only is
    /// simply set to value.
    /// </summary>
    public static XmlNode attrValueAdd(this XmlNode source, string name, string value, string delimiter = SPACE) {
      if (!attrExist(source, name)) {
        attrValue(source, name, value);
      } else {
        // Trimming before the split keeps stray edge spaces from making empty tokens or a doubled
        // delimiter.
        string ds = attrValue(source, name).Trim();
        if (StringExt.empty(ds, false)) {
          attrValue(source, name, value);
        }else if (!StringExt.split(ds, delimiter).Any(x => value.Equals(x))) {
					// NOTE: compares each [delimiter]-separated item with [value]
          attrValue(source, name, StringExt.format("{0}{1}{2}", ds, delimiter, value));
        }
      }
      return source;
    }

    public static XmlNode attrValueRemove(this XmlNode source, string name, string value, string delimiter = SPACE) {
      if (attrExist(source, name)) {
        // Every token equal to value is dropped and the rest are rejoined with the delimiter. For
        // example, "a b c" minus "b" gives "a c". The attribute stays even when nothing is left in
        // it.
        string v = StringExt.split(attrValue(source, name), delimiter).Where(x => {
          return !value.Equals(x);
        }).join(delimiter);
        attrValue(source, name, v);
      }
      return source;
    }
    

  }


}
