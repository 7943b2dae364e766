/*
 * An XsltContext that serves variables and functions to the XPath expressions activities evaluate,
 * and passes activity start and end events to a listener. Objects XPath cannot carry are kept in
 * per-visitor tables and go into XPath as generated string keys; function arguments are turned
 * back into the objects before use. Function names are lowercased at resolution. set, get and
 * isnull are built in, and any other name goes to EvalCustomFunction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;
using System.Xml.Xsl;
using Dalravik.LINQ;
using Dalravik.WF.Activity;
using Spring.Context;

namespace Dalravik.WF
{
	public class ActivityVisitor : XsltContext
	{
		public Dictionary<object, XslVariable> XslVariables { get; private set; } = new Dictionary<object, XslVariable>();
		private readonly Dictionary<string, object> _xpathObjects = new Dictionary<string, object>();
		/// <summary>
		/// Compares by reference, so one object always maps to one key even if it overrides Equals.
		/// </summary>
		private readonly Dictionary<object, string> _xpathObjectKeys = new Dictionary<object, string>(RefEqComparer.Instance);
		private int _xpathObjectSeq;

		public List<object> ReceiveArgs { get; internal set; } = new List<object>();
		public IActivityListener ActivityListner { get; set; }
		
		/// <summary>
		/// spring container
		/// </summary>
		internal IApplicationContext ApplicationContext { get; set; }
		
		public string GUID { get; set; } = UUID.Hyphenless.make();
		
		/// <summary>
		/// error occured activity
		/// </summary>
		internal BaseActivity Throwable { get; set; }

		internal void OnStarted(BaseActivity activity)
		{
			// Holds the most recently started activity; BpelManager reports it as the failing one
			// when an exception escapes.
			Throwable = activity;
			activity.VisitorGUID = GUID;
			ActivityListner?.OnStart(activity, this);
			
		}
		
		internal void OnEnded(BaseActivity activity)
		{
			activity.Elapsed = DateTime.Now - activity.MadeTime;
			ActivityListner?.OnEnd(activity, this);	
		}

		public virtual void LoadDocument(InvokeWF activity)
		{
		}
		
		protected virtual object EvalCustomFunction(string functionName, object[] args)
		{
			return null;
		}

		public object GetValue(object variableName)
		{
			return XslVariables.get(variableName);
		}
		
		public T GetValue<T>()
		{
			// Matches only an exact runtime type, not a subtype; with no match the result is
			// default(T).
			var ret = XslVariables.Values.FirstOrDefault(x=>typeof(T).Equals(x.Value?.GetType()))?.Value;
			if (ret == null)
				ret = default(T);
			return (T)ret;
		}
		
		public void SetValue(object variableName, object value)
		{
			XslVariables.set(variableName, value, true);
		}

		private object ToXPathValue(object value)
		{
			// XPath-native values pass through, and null becomes an empty string. Other objects
			// get a key such as __XPATH_OBJECT__{GUID}_1, and the same object later gets the same
			// key back.
			if (IsXPathValue(value))
			{
				return value ?? string.Empty;
			}
			if (_xpathObjectKeys.TryGetValue(value, out var ret))
			{
				return ret;
			}
			ret = $"__XPATH_OBJECT__{GUID}_{++_xpathObjectSeq}";
			_xpathObjects[ret] = value;
			_xpathObjectKeys[value] = ret;
			return ret;
		}
		
		private object FromXPathValue(object value)
		{
			// Any string equal to a stored key becomes its object again; all other values pass
			// through unchanged.
			return value is string key && _xpathObjects.TryGetValue(key, out var ret) ? ret : value;
		}
		
		private object[] FromXPathValues(object[] args)
		{
			return args.Select(FromXPathValue).ToArray();
		}

		private static bool IsXPathValue(object value)
		{
			return value == null || value is string || value is decimal || value is XPathNavigator || value is XPathNodeIterator || value.GetType().IsPrimitive;
		}

		private object InvokeFunction(string name, object[] args)
		{
			args = FromXPathValues(args);
			if (name.Equals("set"))
			{
				SetValue(args[0], args[1]);
				return true;
			}
			if (name.Equals("get"))
			{
				return ToXPathValue(GetValue(args[0]));
			}
			// ResolveFunction has already lowercased the name to "isnull", so the case-insensitive
			// compare is what makes this match; an empty string counts as null.
			if (name.Equals("isNull", StringComparison.OrdinalIgnoreCase))
			{
				return args[0] == null || string.Empty.Equals(args[0]);
			}
			// Custom functions get lowercased names and unwrapped arguments, and their result is
			// wrapped for XPath.
			return ToXPathValue(EvalCustomFunction(name, args));
		}

		public sealed override bool Whitespace => true;

		public sealed override int CompareDocument(string baseUri, string nextbaseUri)
		{
			return 0;
		}

		public sealed override bool PreserveWhitespace(XPathNavigator node)
		{
			return true;
		}

		public sealed override IXsltContextFunction ResolveFunction(string prefix, string name, XPathResultType[] ArgTypes)
		{
			return new XslFunction(this, name.ToLowerInvariant());
		}

		public sealed override IXsltContextVariable ResolveVariable(string prefix, string name)
		{
			var nameParts = name.split(new[] {"."});
			var nameFirst = nameParts[0];
			// Only the part before the first dot must be a declared variable. A plain name returns
			// the shared XslVariable, so later changes to its value show up. A name like
			// order.Customer walks Customer on the value and returns a fresh snapshot variable.
			AssertExt.assertTrue(XslVariables.ContainsKey(nameFirst), "Unk ResolveVariable:'"+nameFirst+"'");
			if (nameParts.Length == 1)
			{
				XslVariables[nameFirst].ValueConverter = ToXPathValue;
				return XslVariables[nameFirst];
			}
			var value = GetValue(nameFirst).nestedPropGetValue(nameParts.Skip(1).ToArray());
			return new XslVariable { Value = value, ValueConverter = ToXPathValue };
		}

		private class XslFunction : IXsltContextFunction
		{
			private readonly ActivityVisitor _visitor;
			private readonly string _name;

			public XslFunction(ActivityVisitor visitor, string name)
			{
				_visitor = visitor;
				_name = name;
			}

			#region IXsltContextFunction Members

			public int Minargs { get; set; }

			public int Maxargs { get; set; }

			public XPathResultType ReturnType => XPathResultType.Any;

			public XPathResultType[] ArgTypes { get; set; }

			public object Invoke(XsltContext xsltContext, object[] args, XPathNavigator docContext)
			{
				return _visitor.InvokeFunction(_name, args);
			}
			#endregion
		}
		
		private class RefEqComparer: IEqualityComparer<object>
		{
			/// <summary>
			/// Hashing by identity matches Equals by reference.
			/// </summary>
			public static readonly RefEqComparer Instance = new RefEqComparer();

			public bool Equals(object x, object y) => ReferenceEquals(x, y);

			public int GetHashCode(object obj) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
		}
	}
}
