/*
 * Hosts WCF REST services on fixed loopback ports and calls them over HTTP. One test serves a
 * local JSON echo contract from a RESTHostBase subclass and checks that a body the host cannot
 * read goes through HandleError, gets 400, and leaves the host answering the next call. The other
 * loads a Spring XML context so the server can fetch its service object by the id "acs", calls it
 * through a client proxy, and expects a WebException from a proxy aimed at a port nobody serves.
 */
using System;
using System.IO;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Web;
using Dalravik.WEB;
using Protocol.V1;
using Protocol.V1.Host;
using Xunit;

namespace Dalravik.Tests
{
#pragma warning disable CS0618 // RESTServer and RESTClient are marked obsolete
    /// <summary>
    /// Dalravik's REST server and client over WCF on loopback, with 006's IAcsService as the
    /// contract; the server takes its service object from the Spring context by id.
    /// </summary>
    public class RestTests
    {
        [ServiceContract]
        public interface IEcho
        {
            [OperationContract]
            [WebInvoke(Method = "POST", UriTemplate = "echo", RequestFormat = WebMessageFormat.Json, ResponseFormat = WebMessageFormat.Json, BodyStyle = WebMessageBodyStyle.Bare)]
            BaseProtoAck Echo(HostTscControl control);
        }

        /// <summary>
        /// Single makes the one EchoHost passed to Open serve every call, so Errors counts across
        /// requests.
        /// </summary>
        [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
        public class EchoHost : RESTHostBase, IEcho
        {
            public int Errors;
            public BaseProtoAck Echo(HostTscControl control) => new BaseProtoAck { AckCode = control.State };
            /// <summary>
            /// The fault is counted first and then handed to the base, which still shapes the
            /// reply.
            /// </summary>
            public override bool HandleError(Exception e) { Errors++; return base.HandleError(e); }
        }

        [Fact]
        public void HostBaseHandlesABodyItCannotReadAndGoesOn()
        {
            var url = "http://127.0.0.1:17852/rest/";
            var host = new EchoHost();
            new RESTServer { HttpAdr = url }.Open<IEcho>(host);
            // The host's error handler answers the bad body with an error status.
            var bad = Assert.Throws<WebException>(() => ProtocolV1Tests.Call("POST", url + "echo", "Id=1"));
            Assert.Equal(HttpStatusCode.BadRequest, ((HttpWebResponse)bad.Response).StatusCode);
            Assert.True(host.Errors > 0);
            // The same host still answers afterwards, and State 3 comes back as AckCode 3.
            var (status, ack) = ProtocolV1Tests.Call("POST", url + "echo", "{\"State\":3}");
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Contains("\"AckCode\":3", ack);
        }

        [Fact]
        public void ServerFromSpringAnswersTheClientProxyAndAClientWithoutServerFails()
        {
            // The context is built and its file deleted without keeping either; the server looks
            // up "acs" by id when it opens.
            var xml = Path.GetTempFileName();
            File.WriteAllText(xml, @"<objects xmlns=""http://www.springframework.net"">
  <object id=""acs"" type=""Dalravik.Tests.ProtocolV1Tests+Acs, Tests"" />
</objects>");
            new Spring.Context.Support.XmlApplicationContext(xml);
            File.Delete(xml);

            var url = "http://127.0.0.1:17850/rest/";
            new RESTServer { HttpAdr = url }.Open<IAcsService>("acs");
            var client = new RESTClient { HttpAdr = url, Timeout = TimeSpan.FromSeconds(10) };
            var acs = client.CreateProxy<IAcsService>();
            Assert.True(acs.IsAlive());
            client.Close();

            // Nothing listens on 17851, so the first call through this proxy throws.
            var nowhere = new RESTClient { HttpAdr = "http://127.0.0.1:17851/rest/", Timeout = TimeSpan.FromSeconds(5) };
            Assert.ThrowsAny<System.Net.WebException>(() => nowhere.CreateProxy<IAcsService>().IsAlive());
            nowhere.Close();
        }
    }
#pragma warning restore CS0618
}
