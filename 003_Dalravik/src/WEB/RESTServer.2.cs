/*
 * Obsolete WCF host that exposes one service object over the RESTfulBase binding at HttpAdr. The
 * constructor sets shared RESTUtils limits and a default address. Open takes the instance directly
 * or resolves it from Spring by id, then adds one endpoint with the web behavior and raises
 * throttling limits to 500. It also enables HTTP GET metadata and, when IsCredential is set,
 * applies Basic credentials checked against Windows accounts. Finally it logs a URL reservation
 * command for the port and opens the host.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Security.AccessControl;
using Dalravik.Logging;
using static Dalravik.LINQ.AssertExt;
using Dalravik.Net;
using System.Linq;

namespace Dalravik.WEB
{
    [Obsolete("Use Net.RestServer")]
    public class RESTServer : RESTfulBase
    {
        ServiceHost host;
        public bool KeepAlive { get; set; }
        public RESTServer()
        {
            // These limits live on RESTUtils rather than on this instance.
            RESTUtils.MaxConnection = 500;
            // KeepAlive defaults to true; a caller can change it before Open, which copies it to
            // RESTUtils.
            bool alive = RESTUtils.NoDelay = KeepAlive = true;
            HttpAdr = "http://0:80/";
            
        }

        private ServiceHost Host
        {
            get
            {
                return host;
            }
        }
        public void Open<T>(string springId)
        {
            var ca = Spring.Context.Support.ContextRegistry.GetContext();
            // Only singletons are accepted, because the host serves every call with the one
            // instance it is given.
            assertTrue(ca.IsSingleton(springId), "Only singleton support for '{0}'", springId);
            this.Open((T)ca.GetObject(springId));
        }
        static readonly Logger logger = Logger.GetLogger();

        public void Open<T>(T singletonInstance)
        {
            RESTUtils.KeepAlive = KeepAlive;

            assertFalse(HttpAdr.empty(), "HttpAdr not set");

            BehaviorOptions();
            BindingOptions();

            host = new ServiceHost(singletonInstance, new Uri(HttpAdr));
            // An empty relative address puts the endpoint at the base address.
            var enp = Host.AddServiceEndpoint(typeof(T), Binding, "");
            enp.Behaviors.Add(Behavior);

            // Reuses an existing behavior of each type before adding one, since a description
            // holds at most one behavior per type.
            var throttle = Host.Description.Behaviors.Find<ServiceThrottlingBehavior>();
            if (throttle == null)
            {
                throttle = new ServiceThrottlingBehavior();
                Host.Description.Behaviors.Add(throttle);
            }
            // All three limits are set to 500, matching the MaxConnection set in the constructor.
            throttle.MaxConcurrentSessions = throttle.MaxConcurrentInstances = throttle.MaxConcurrentCalls = 500;
            var httpBehavior = Host.Description.Behaviors.Find<ServiceMetadataBehavior>();
            if (httpBehavior == null)
            {
                httpBehavior = new ServiceMetadataBehavior();
                Host.Description.Behaviors.Add(httpBehavior);
            }
            // Metadata over GET is served with the same binding as the service.
            httpBehavior.HttpGetBinding = Binding;
            httpBehavior.HttpGetEnabled = true;


            if (IsCredential)
            {
                Binding.Security.Mode = WebHttpSecurityMode.TransportCredentialOnly;
                Binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Basic;
                Host.Credentials.UserNameAuthentication.UserNamePasswordValidationMode = System.ServiceModel.Security.UserNamePasswordValidationMode.Windows;
            }

            // Port of the first endpoint, or null with none. The logged netsh command reserves
            // that URL so the host can listen without admin rights.
            var port = Host.Description.Endpoints.FirstOrDefault()?.Address.Uri.Port;
            logger.I($"[Avoiding admin privilege] netsh http add urlacl url=http://+:{port}/ user=Everyone");
                        
            Host.Open();
        }
    }
}
