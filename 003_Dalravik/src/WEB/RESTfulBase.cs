/*
 * Holds shared REST client settings. RESTUtils wraps process-wide ServicePointManager options, and
 * RESTfulBase keeps a WebHttpBinding and WebHttpBehavior that RESTClient reads when building its
 * channel. Message formats default to JSON in both directions.
 */
using System;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using System.Xml;
using Dalravik.LINQ;
namespace Dalravik.WEB
{
	[Obsolete]
	internal static class RESTUtils
	{
		public static	int	MaxConnection {
			get { return System.Net.ServicePointManager.DefaultConnectionLimit; }
			set { System.Net.ServicePointManager.DefaultConnectionLimit = value; }
		}

		public static	bool KeepAlive {
			// Turns TCP keep-alive on or off for all service points, with 5000 ms before the first
			// probe and 10000 ms between probes.
			set { System.Net.ServicePointManager.SetTcpKeepAlive(value, 5000, 10000); }
		}

		public static	bool NoDelay {
			// Inverted: NoDelay true turns Nagle's algorithm off, so small writes go out at once.
			get { return !System.Net.ServicePointManager.UseNagleAlgorithm; }
			set { System.Net.ServicePointManager.UseNagleAlgorithm = !value; }
		}
	}

	[Obsolete]
    public abstract class RESTfulBase
    {
        public string HttpAdr { get; set; } = "http://127.0.0.1:80/";
        public WebMessageFormat MsgFormatRequest { get; set; } = WebMessageFormat.Json;
        public WebMessageFormat MsgFormatRsponse { get; set; } = WebMessageFormat.Json;
        /// <summary>
        /// Left at the enum default, Bare.
        /// </summary>
        public WebMessageBodyStyle MsgBodyStyle { get; set; }
        public bool IsCredential { get; set; }
		readonly System.ServiceModel.WebHttpBinding binding	= new System.ServiceModel.WebHttpBinding{ MaxReceivedMessageSize=int.MaxValue };
		System.ServiceModel.Description.WebHttpBehavior behavior = new WebHttpBehavior{ HelpEnabled=true };
		protected System.ServiceModel.WebHttpBinding Binding { get { return this.binding; } }
		protected System.ServiceModel.Description.WebHttpBehavior Behavior { get { return this.behavior; } }

		public RESTfulBase()
		{
			var quotas = new XmlDictionaryReaderQuotas();
			// Strings and single reads may reach int.MaxValue, while arrays stop at 65535.
			quotas.MaxStringContentLength = quotas.MaxBytesPerRead = int.MaxValue;
			quotas.MaxArrayLength = UInt16.MaxValue;
			binding.GetType().GetProperty("ReaderQuotas").SetValue(this.binding, quotas, null);
		}

		protected void BehaviorOptions()
		{
			// Must run before the factory is built, as CreateProxy does, so the behavior carries
			// the current formats.
			Behavior.DefaultOutgoingRequestFormat = this.MsgFormatRequest;
			Behavior.DefaultOutgoingResponseFormat = this.MsgFormatRsponse;
			Behavior.DefaultBodyStyle = this.MsgBodyStyle;
		}

		protected void BindingOptions()
		{
		}
    }
}
