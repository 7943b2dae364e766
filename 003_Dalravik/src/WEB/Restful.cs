/*
 * Sets process-wide HTTP client options and holds WCF web-HTTP configuration for REST endpoints.
 * RESTUtils writes straight to ServicePointManager, so its setters affect every later outgoing
 * connection in the AppDomain. Each RESTfulBase instance owns one binding and one behavior. Its
 * format and body-style properties reach the behavior only when BehaviorOptions is called.
 */
using System;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using System.Xml;

namespace Dalravik.WEB
{
    [Obsolete]
    internal static class RESTUtils
    {
        public static int MaxConnection
        {
            set
            {
                ServicePointManager.DefaultConnectionLimit = value;
            }
            get {
                return ServicePointManager.DefaultConnectionLimit;
            }
        }
        public static bool KeepAlive
        {
            set {
                // Write-only: turns keep-alive on or off with 5000 ms of idle time before the
                // first probe and 10000 ms between probes.
                ServicePointManager.SetTcpKeepAlive(value, 5000, 10000);
            }
        }
        public static bool NoDelay
        {
            get
            {
                // Nagle's algorithm batches small sends, so "no delay" is simply its inverse.
                return !ServicePointManager.UseNagleAlgorithm;
            }
            set { ServicePointManager.UseNagleAlgorithm = !value; }
        }
    }

    [Obsolete]
    public abstract class RESTfulBase
    {
        public bool IsCredential { get; set; }
        /// <summary>
        /// A MaxReceivedMessageSize of int.MaxValue removes any practical limit on incoming message
        /// size.
        /// </summary>
        readonly WebHttpBinding binding = new WebHttpBinding()
        {
            MaxReceivedMessageSize = int.MaxValue
        };
        protected WebHttpBinding Binding { get => binding; }

        WebHttpBehavior behavior = new WebHttpBehavior()
        {
            HelpEnabled = true,
        };
        protected WebHttpBehavior Behavior { get => behavior; }
        public WebMessageFormat MsgFormatRequest { get; set; } = WebMessageFormat.Json;
        public WebMessageFormat MsgFormatRsponse { get; set; } = WebMessageFormat.Json;
        public WebMessageBodyStyle MsgBodyStyle { get; set; } = WebMessageBodyStyle.Bare;
        public string HttpAdr { get; set; } = "http://127.0.0.1:80/";

        public RESTfulBase()
        {
            // String content and bytes per read are unbounded, while arrays stay capped at 65535
            // elements; the quotas are assigned to the binding through reflection.
            var quatas = new XmlDictionaryReaderQuotas();
            quatas.MaxStringContentLength = quatas.MaxBytesPerRead = int.MaxValue;
            quatas.MaxArrayLength = 65535;    
            binding.GetType().GetProperty("ReaderQuotas").SetValue(binding, quatas);
        }

        /// <summary>
        /// Copies the current format and body-style values once, so set those properties before
        /// calling this; later changes are not picked up.
        /// </summary>
        protected void BehaviorOptions()
        {
            this.Behavior.DefaultOutgoingRequestFormat = MsgFormatRequest;
            this.Behavior.DefaultOutgoingResponseFormat = MsgFormatRsponse;
            this.Behavior.DefaultBodyStyle = MsgBodyStyle;
        }

        protected void BindingOptions()
        {

        }
    }
}
