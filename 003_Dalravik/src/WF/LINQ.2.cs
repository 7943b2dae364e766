/*
 * Extension helpers for the workflow code: trimmed attribute readers, XPath evaluation with a
 * visitor as context, get and set on the variable dictionary, and reading nested properties by
 * name. evalExpression evaluates against an empty document, so an expression can reach only
 * variables and functions, not document nodes.
 */
using System.Xml;
using System.Collections.Generic;
using Dalravik.LINQ;
using Dalravik.Utils;
using System.Xml.XPath;
using System.Xml.Xsl;
using System.Linq;
using static Dalravik.DalravikExt;

namespace Dalravik.WF
{
    internal static class LINQ
    {
        #region NAME
        const string NAME				=	"name";
        const string PARTNER_LINK				=	"partnerLink";
        const string VARIABLE					=	"variable";

        public static string getAttrOfName( this XmlNode source )
        {
            return	source.attrValue( NAME )?.Trim();
        }
        public static string getAttrOfPartnerLink( this XmlNode source )
        {
            return source.attrValue( PARTNER_LINK )?.Trim();
        }
        public static string getAttrOfVariable( this XmlNode source )
        {
            return source.attrValue( VARIABLE )?.Trim();
        }

        #endregion


        public static object evalExpression( this XsltContext source, string expression )
        {
            XPathExpression xpathExp    =   XPathExpression.Compile( expression );
            // XsltContext derives from XmlNamespaceManager, so the cast always works and makes the
            // context resolve variables and functions.
            xpathExp.SetContext( (XmlNamespaceManager)source );
            return new XmlDocument().CreateNavigator().Evaluate( xpathExp );
        }

        /// <summary>
        /// Creates the entry if it is missing; with overwrite false, an existing value is left
        /// alone.
        /// </summary>
        public static void set( this Dictionary<object,XslVariable> source, object key, object value, bool overwrite )
        {
            if ( !source.ContainsKey(key) )
                source[key]	    =	 new XslVariable { Value = value };

            if (overwrite)
                source[key].Value =	value;
        }
        /// <summary>
        /// Asserts that the key exists instead of returning null for an unknown variable.
        /// </summary>
        public static object get( this Dictionary<object, XslVariable> source, object key )
        {
            AssertExt.assertTrue( source.ContainsKey( key ), "Not exist Variable:" + key );
            return source[key].Value;
        }

        /// <summary>
        /// Walks the property names from left to right, matching each one ignoring case. It returns
        /// null as soon as a value along the way is null and asserts when a property is missing.
        /// </summary>
        public static object nestedPropGetValue( this object source, string[] ppNames )
        {
            object  rcvr    =  source;

            foreach ( var ppname in ppNames )
            {
                if ( rcvr == null ) return null;
                var pInfo   =   rcvr.GetType().getCachedPubProps().FirstOrDefault( x => x.Name.eqic( ppname ) );
                AssertExt.assertNotNull(pInfo, "Property not exist '{0}'", ppname);
                rcvr    =   pInfo.getFastValue( rcvr );
            }

            return  rcvr;
        }
    }
}
