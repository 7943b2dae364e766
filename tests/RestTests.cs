using System;
using System.IO;
using Dalravik.WEB;
using Protocol.V1;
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
        [Fact]
        public void ServerFromSpringAnswersTheClientProxyAndAClientWithoutServerFails()
        {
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

            var nowhere = new RESTClient { HttpAdr = "http://127.0.0.1:17851/rest/", Timeout = TimeSpan.FromSeconds(5) };
            Assert.ThrowsAny<System.Net.WebException>(() => nowhere.CreateProxy<IAcsService>().IsAlive());
            nowhere.Close();
        }
    }
#pragma warning restore CS0618
}
