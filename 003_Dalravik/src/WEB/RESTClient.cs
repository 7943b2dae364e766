/*
 * Builds one WCF web-HTTP channel proxy for a service contract T at HttpAdr, using the binding and
 * behavior from RESTfulBase, and tears it down in Close. CreateProxy and Close are synchronized on
 * the instance. A second CreateProxy needs a Close in between, because an existing channel fails
 * the null assertion.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Serialization;
using Dalravik;
using Dalravik.LINQ;
using Dalravik.Logging;
namespace Dalravik.WEB
{
	[Obsolete("Use Net.RestClient")]
    public class RESTClient : RESTfulBase
    {
		static readonly Logger	logger		= Logger.GetLogger();
		ChannelFactory _factory;
		IClientChannel _channel;
		public string User { get; set; }
		public string Pwd { get; set; }
		public TimeSpan Timeout { get; set; } = TimeSpan.FromMinutes(1);
		/// <summary>
		/// Reports Closed whenever no channel exists, before the first proxy or after Close.
		/// </summary>
		public CommunicationState State { get { return _channel?.State ?? CommunicationState.Closed; } }
		public HttpClientCredentialType CredentialType { get; set; } = HttpClientCredentialType.Basic;
		bool Https {
			get {
				return this.HttpAdr.Trim().ToLower().StartsWith("https");
			}
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
		public T CreateProxy<T>()
		{
			this.HttpAdr.empty(false).assertFalse("HttpAdr not set");
			_channel.assertNull("Already create proxy, create new RESTClient another proxy");
			BehaviorOptions();
			BindingOptions();
			Binding.SendTimeout = Binding.ReceiveTimeout = this.Timeout;
			var Factory = new System.ServiceModel.ChannelFactory<T>(Binding, HttpAdr);
			// The web behavior set by BehaviorOptions, as the server's endpoint has it.
			Factory.Endpoint.Behaviors.Add(Behavior);
			this._factory = Factory;
			// Credentials use TransportCredentialOnly, HTTP authentication without transport
			// security; the https branch below replaces the mode with Transport but keeps the
			// credential type.
			if (IsCredential) {
				Binding.Security.Mode = WebHttpSecurityMode.TransportCredentialOnly;
				Binding.Security.Transport.ClientCredentialType = CredentialType;
				_factory.Credentials.UserName.UserName = this.User;
				_factory.Credentials.UserName.Password = this.Pwd;
			}
			if (Https) {
				Binding.Security.Mode = System.ServiceModel.WebHttpSecurityMode.Transport;
			}
			var proxy	= Factory.CreateChannel();
			_channel = proxy as IClientChannel;
			_channel.Open();
			return proxy;
		}

		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
		public void Close()
		{
			try {
				// A failing Close falls back to Abort, so the channel and the factory are released
				// either way.
				_channel?.Close();
			} catch {
				_channel?.Abort();
			}
			try {
				_factory?.Close();
			} catch  {
				_factory?.Abort();
			}
			try {
				// Closes the default ("") connection group of the service point for HttpAdr,
				// dropping its pooled connections; failures here are ignored.
				System.Net.ServicePointManager
					.FindServicePoint(new Uri(HttpAdr))
					.CloseConnectionGroup("");
			}catch{
			}
			// Clearing both fields lets CreateProxy be called again on this instance.
			_channel = null;
			_factory = null;
		}
    }
}
