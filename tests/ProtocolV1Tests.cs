/*
 * Hosts an IAcsService implementation in a WCF WebServiceHost on a fixed loopback port and calls
 * it over plain HTTP. The test checks that a GET and a JSON POST reach the contract and that the
 * answers come back as JSON. Call sends one request with an optional JSON body and returns the
 * status and body text.
 */
using System;
using System.Net;
using System.ServiceModel.Web;
using System.Text;
using Protocol.V1;
using Protocol.V1.Host;
using Xunit;

namespace Dalravik.Tests
{
    /// <summary>
    /// 006's IAcsService contract served in a WCF web host on loopback, as a host program serves it.
    /// </summary>
    public class ProtocolV1Tests
    {
        /// <summary>
        /// The host's side of the contract: it answers each call from what it was sent.
        /// </summary>
        [System.ServiceModel.ServiceBehavior(InstanceContextMode = System.ServiceModel.InstanceContextMode.Single)]
        internal class Acs : IAcsService
        {
            /// <summary>
            /// Only OnHostControl reflects its input, which lets the test see that the posted State
            /// was parsed.
            /// </summary>
            public bool IsAlive() => true;
            public BaseProtoAck OnHostControl(HostTscControl control) => new BaseProtoAck { AckCode = control.State, AckMessage = "state " + control.State };
            public HostCmdAck OnHostCmd(HostCmd cmd) => new HostCmdAck();
            public HostCarrierAck OnHostCarrier(HostCarrier carrier) => new HostCarrierAck();
            public HostAlarmAck OnHostAlarm(HostAlarm alarm) => new HostAlarmAck();
            public QueryAlarmsAck OnQueryAlarms() => new QueryAlarmsAck();
            public QueryCmdsAck OnQueryCmds() => new QueryCmdsAck();
            public QueryVehiclesAck OnQueryVehicles() => new QueryVehiclesAck();
        }

        internal static (HttpStatusCode, string) Call(string method, string url, string json)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = method;
            req.Timeout = 10000;
            // A body is written only when JSON is given; the GET to alive sends none.
            if (json != null)
            {
                req.ContentType = "application/json";
                var bs = Encoding.UTF8.GetBytes(json);
                using (var s = req.GetRequestStream()) s.Write(bs, 0, bs.Length);
            }
            // GetResponse throws WebException for error statuses, so a failing call ends the test
            // with an exception rather than a returned status.
            using (var res = (HttpWebResponse)req.GetResponse())
                return (res.StatusCode, new System.IO.StreamReader(res.GetResponseStream()).ReadToEnd());
        }

        [Fact]
        public void AcsServiceAnswersGetAndPostInJson()
        {
            var url = "http://127.0.0.1:17800/acs/";
            // The host is given the instance itself, which WCF accepts only for a service marked
            // InstanceContextMode.Single; the using block closes the host and frees port 17800.
            using (var host = new WebServiceHost(new Acs(), new Uri(url)))
            {
                host.Open();
                Assert.Equal((HttpStatusCode.OK, "true"), Call("GET", url + "alive", null));
                // State 3 must come back both as AckCode 3 and inside the message text.
                var (status, ack) = Call("POST", url + "host/control", "{\"State\":3}");
                Assert.Equal(HttpStatusCode.OK, status);
                Assert.Contains("\"AckCode\":3", ack);
                Assert.Contains("\"AckMessage\":\"state 3\"", ack);
            }
        }
    }
}
