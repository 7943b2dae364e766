/*
 * Hosts a single service instance as a WCF REST endpoint at HttpAdr, which defaults to all host
 * names on port 80. Open either takes the instance directly or fetches a singleton from the Spring
 * context. It then builds the ServiceHost, adds the endpoint, raises throttling limits to 500 and
 * enables metadata over HTTP GET. It can also require HTTP Basic credentials checked against
 * Windows accounts. All configuration must happen before Host.Open, which is the last step.
 */
using Dalravik.LINQ;
using Dalravik.Logging;
using Spring.Context.Support;
using System;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using static Dalravik.LINQ.AssertExt;

namespace Dalravik.WEB {
    [Obsolete("Use Net.RestServer")]
    public class RESTServer : RESTfulBase {
        static readonly Logger logger = Logger.GetLogger();

        /// <summary>
        /// ![일부 브라우저만 지원 그리고 모든 페이지가 아닌 aspx포함시켜 사용하여야 함]
        /// 연결을 계속 유지하도록 하면 서버측은 반응속도가 향상되지만 속도제한의 함정이 생김
        /// </summary>
        public bool KeepAlive { get; set; }

        public RESTServer() {
            RESTUtils.MaxConnection = 500;
            RESTUtils.NoDelay = KeepAlive = true;
            HttpAdr = "http://+:80/";
        }
        private ServiceHost host;
        private ServiceHost Host { get => host; }
        public void Open<T>(string springId) {
            var ctx = ContextRegistry.GetContext();
            // Only singletons are accepted because the host serves one shared instance.
            assertTrue(ctx.IsSingleton(springId), "Only singleton support for '{0}'", springId);
            this.Open<T>((T)ctx.GetObject(springId));
        }
        public void Open<T>(T singletonInstance) {
            // KeepAlive starts true and is copied to RESTUtils only here, so a change made after
            // construction still takes effect.
            RESTUtils.KeepAlive = KeepAlive;
            assertFalse(HttpAdr.empty(), "HttpAdr not set");
            BehaviorOptions();
            BindingOptions();
            // WCF requires the service type to be marked InstanceContextMode.Single for this
            // instance constructor.
            host = new ServiceHost(singletonInstance, new Uri(HttpAdr));
            // .NET's host takes a singleton that is a service behaviour as its own (Mono's does not).
            if (singletonInstance is IServiceBehavior sb && !Host.Description.Behaviors.Contains(sb.GetType())) Host.Description.Behaviors.Add(sb);

            //Contract & Behavior을 바인딩
            Host.AddServiceEndpoint(typeof(T), Binding, "").Behaviors.Add(Behavior);

            //최대 Connection 설정
            ServiceThrottlingBehavior throttle = Host.Description.Behaviors.Find<ServiceThrottlingBehavior>();
            // An existing throttling behavior is reused, since the behavior collection allows only
            // one behavior per type.
            if (throttle == null) {
                throttle = new ServiceThrottlingBehavior();
                Host.Description.Behaviors.Add(throttle);
            }
            throttle.MaxConcurrentInstances = throttle.MaxConcurrentSessions = throttle.MaxConcurrentCalls = 500;

            //Metadata support
            ServiceMetadataBehavior smb = Host.Description.Behaviors.Find<ServiceMetadataBehavior>();
            if (smb == null) {
                smb = new ServiceMetadataBehavior();
                Host.Description.Behaviors.Add(smb);
            }
            smb.HttpGetBinding = Binding;
            smb.HttpGetEnabled = true;

            //Verification
            if (IsCredential) {
                // The endpoint and metadata share this Binding object, so changing its security
                // here, before Open, still applies to both.
                Binding.Security.Mode = WebHttpSecurityMode.TransportCredentialOnly;
                Binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Basic; //HTTP Basic 전용
                Host.Credentials.UserNameAuthentication.UserNamePasswordValidationMode = System.ServiceModel.Security.UserNamePasswordValidationMode.Windows;
            }

            //>netsh http add urlacl url=http://+:80/ user=Everyone
            var port = Host.Description.Endpoints.FirstOrDefault()?.Address.Uri.Port;
            logger.I($@"[Avoiding admin privilege] netsh http add urlacl url=http://+:{port}/ user=Everyone");
            Host.Open();
        }
    }
}
