/*
 * Obsolete WCF client that builds one channel proxy per instance from the RESTfulBase address,
 * binding and behavior. CreateProxy applies the base options and sets the send and receive
 * timeouts. It then adds credential or HTTPS security and opens the channel; a second call fails
 * the null assertion until Close runs. Close shuts the channel and factory, aborting either one if
 * a graceful close throws. It then drops the pooled connections for the address and clears both
 * fields so a new proxy can be made. Both methods lock on the instance.
 */
using Dalravik.Concurrent;
using Dalravik.Logging;
using Dalravik.Net;
using Dalravik.LINQ;
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using static Dalravik.LINQ.AssertExt;

namespace Dalravik.WEB
{
    [Obsolete("Use Net.RestClient")]
    public class RESTClient : RESTfulBase
    {
        private ChannelFactory _factory;
        
        public TimeSpan Timeout { get; set; } = TimeSpan.FromMinutes(1.0);
        public string User { get; set; }
        public string Pwd { get; set; }
        public HttpClientCredentialType CredentialType { get; set; } = HttpClientCredentialType.Basic;
        IClientChannel _channel;

        /// <summary>
        /// Reports Closed while no channel exists.
        /// </summary>
        public CommunicationState State { get => _channel?.State ?? CommunicationState.Closed; }
        
        private bool Https { get => HttpAdr.Trim().ToLower().StartsWith("https"); }

        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public T CreateProxy<T>()
        {
            assertFalse(HttpAdr.empty(), "HttpAdr not set");
            assertNull(_channel, "Already create proxy, create new RESTClient another proxy");

            BehaviorOptions();
            BindingOptions();
            // Applies Timeout, one minute by default, to both directions.
            Binding.SendTimeout = Binding.ReceiveTimeout = Timeout;

            var cf = new ChannelFactory<T>(Binding, HttpAdr);
            // The web behavior set by BehaviorOptions, as the server's endpoint has it.
            cf.Endpoint.Behaviors.Add(Behavior);
            this._factory = cf;

            // TransportCredentialOnly sends the credentials over plain HTTP.
            if (IsCredential)
            {
                Binding.Security.Mode = WebHttpSecurityMode.TransportCredentialOnly;
                Binding.Security.Transport.ClientCredentialType = CredentialType;
                _factory.Credentials.UserName.UserName = User;
                _factory.Credentials.UserName.Password = Pwd;
            }

            // Runs after the credential block, so for HTTPS addresses the mode becomes Transport
            // while the credential type stays set.
            if (Https)
                Binding.Security.Mode = WebHttpSecurityMode.Transport;

            var ret = cf.CreateChannel();
            // The proxy also implements IClientChannel, which is used here to open it and later by
            // Close.
            _channel = ret as IClientChannel;
            _channel.Open();

            return ret;
        }

        static readonly Logger logger = Logger.GetLogger();

        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public void Close()
        {           
            try { _channel?.Close(); }
            catch { _channel?.Abort(); }

            try { _factory?.Close(); }
            catch { _factory?.Abort(); }

            // Releases the default connection group of the address's service point; any failure is
            // ignored.
            try { System.Net.ServicePointManager.FindServicePoint(new Uri(HttpAdr)).CloseConnectionGroup(""); }
            catch { }

            _channel = null;
            _factory = null;
        }
    }
}
