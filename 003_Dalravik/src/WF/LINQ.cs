/*
 * XslVariable is the variable type handed to XPath, and LINQ holds the extensions that read
 * workflow attributes, evaluate expressions and get or set variables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Xsl;
using System.Xml.XPath;
using Dalravik.LINQ;

namespace Dalravik.WF
{
	public class XslVariable: IXsltContextVariable
	{
		public object Value { get; set; }

		public Func<object, object> ValueConverter { get; set; }

		#region IXsltContextVariable Members

		public bool IsLocal
		{
			get { return true; }
		}

		public bool IsParam
		{
			get { return false; }
		}

		public XPathResultType VariableType
		{
			get { return XPathResultType.Any; }
		}

		public object Evaluate(XsltContext xsltContext)
		{
			if (ValueConverter != null)
			{
				// The converter lets a variable that holds any object give XPath a value it can
				// use.
				return ValueConverter(Value);
			}
			return Value;
		}

		#endregion
	}

	internal static class LINQ
	{
		private const string NAME = "name";
		private const string PARTNER_LINK = "partnerLink";
		private const string VARIABLE  = "variable";

		public static string getAttrOfName(this XmlNode source)
		{
			// Trimmed; a missing attribute gives null.
			return source.attrValue(NAME)?.Trim();
		}

		public static string getAttrOfPartnerLink(this XmlNode source)
		{
			return source.attrValue(PARTNER_LINK)?.Trim();
		}

		public static string getAttrOfVariable(this XmlNode source)
		{
			return source.attrValue(VARIABLE)?.Trim();
		}

		/// <summary>
		/// Compiled on each call and evaluated against an empty document, so expressions see data
		/// only through the context's variables and functions.
		/// </summary>
		public static object evalExpression(this XsltContext source, string expression)
		{
			var expr = XPathExpression.Compile(expression);
			expr.SetContext(source);
			return new XmlDocument().CreateNavigator().Evaluate(expr);
		}

		/// <summary>
		/// An existing entry is updated in place, so XslVariable instances already handed out see
		/// the new value; without overwrite it stays unchanged, while a new key is always added.
		/// </summary>
		public static void set(this Dictionary<object, XslVariable> source, object key, object value, bool overwrite)
		{
			if (source.TryGetValue(key, out var ret))
			{
				if (overwrite)
				{
					ret.Value = value;
				}
			}
			else
			{
				source[key] = new XslVariable
				              {
				              	Value = value
				              };
			}
		}

		public static object get(this Dictionary<object, XslVariable> source, object key)
		{
			// Reading an undeclared variable fails the assert instead of returning null.
			AssertExt.assertTrue(source.TryGetValue(key, out var variable), $"Not exist Variable:{key}");
			return variable.Value;
		}

		/// <summary>
		/// Walks public properties by name matched with eqic; a null part-way returns null, and a
		/// missing property fails the assert.
		/// </summary>
		public static object nestedPropGetValue(this object source, string[] ppNames)
		{
			var val = source;
			foreach (var ppname in ppNames)
			{
				if (val == null) return null;
				var property = val.GetType().getCachedPubProps().FirstOrDefault(x => x.Name.eqic(ppname));
				AssertExt.assertNotNull(property, "Property not exist '"+ppname+"'");
				val = property.getCompiledValue(val);
			}
			return val;
		}
	}
}
