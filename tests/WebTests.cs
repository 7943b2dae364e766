/*
 * Hosts the web parts under test in-process and drives them over loopback. RAG contracts go
 * through RESTServer and RESTClient against an in-memory Rag service, and MongoBuilder is checked
 * by rendering its filter. The other tests share one site built lazily by Host. Host resets a
 * MySQL database with the mysql tool and writes web.config, Global.asax, pages and Spring XML into
 * a temporary folder whose bin links to the test binaries. It then starts WebHost, which hands
 * HttpListener requests to ASP.NET through Worker, where WebApp, SseHandler, SignInPage and PushMQ
 * answer them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Hosting;
using Dalravik.LINQ;
using Dalravik.MQ;
using Dalravik.RAG.Core;
using Dalravik.RAG.Plus;
using Dalravik.SQL;
using Dalravik.WEB;
using MySqlConnector;
using Xunit;

namespace Dalravik.Tests
{
#pragma warning disable CS0618 // RESTServer, RESTClient and PushMQ are marked obsolete
    /// <summary>
    /// A host site's Global.asax class: its Spring objects at start, a page hit per request.
    /// </summary>
    public class WebApp : HttpAppFw
    {
        /// <summary>
        /// Set once in Application_Start and read by every request's page-hit update and by
        /// SseHandler, which reaches it without the application instance.
        /// </summary>
        public static NativeSqlSupport Nss;
        protected void Application_Start(object sender, EventArgs e)
        {
            // Runs before Configure, so the provider is in place when spring.xml is read.
            SpringContext.Settings.UseDalravikDbProvider();
            // Takes the first NativeSqlSupport that spring.xml yields; First throws if there is
            // none.
            Nss = SpringContext.Settings.Configure(HttpRuntime.AppDomainAppPath + "spring.xml").getObjects<NativeSqlSupport>().First();
        }
        /// <summary>
        /// Every request passes through here, including ones for missing pages, which is why a
        /// count for none.html is expected.
        /// </summary>
        protected void Application_BeginRequest(object sender, EventArgs e) => PageHitUp(Nss);
    }

    /// <summary>
    /// A host site's SSE handler: it queues the message asked for and streams to the client.
    /// </summary>
    public class SseHandler : IHttpHandler
    {
        public bool IsReusable => false;
        public void ProcessRequest(HttpContext ctx)
        {
            // The wrapper gives PushSSE this request's context to write its stream to.
            var push = new PushSSE { HttpCtx = new HttpContextWrapper(ctx) };
            push.Send(ctx.Request["msg"]);
            // Accept is given the shared Nss; the SSE test afterwards expects a WebCounter row for
            // this host.
            push.Accept(WebApp.Nss);
        }
    }

    /// <summary>
    /// A host site's page: it signs the user named in the query in and shows who is signed in and a
    /// Spring object's setting.
    /// </summary>
    public class SignInPage : PageFw
    {
        protected override void OnLoad(EventArgs e)
        {
            if (Request["user"] != null) LogOn(Request["user"], false);
            Response.Write(AuthID + "|" + GetObject<MQConfig>("mqcfg").MyName);
        }
    }

    /// <summary>
    /// Mono's System.Web hosting (an ASP.NET application domain over a folder) taking its requests from
    /// an HttpListener on loopback; a response streams out as it is flushed.
    /// </summary>
    public class WebHost : MarshalByRefObject
    {
        public static WebHost Start(string dir, int port)
        {
            // CreateApplicationHost makes a new application domain over dir and returns a proxy to
            // a WebHost inside it, so Listen and every request run in that domain.
            var h = (WebHost)ApplicationHost.CreateApplicationHost(typeof(WebHost), "/", dir);
            h.Listen(port);
            return h;
        }

        public void Listen(int port)
        {
            var l = new HttpListener();
            l.Prefixes.Add($"http://127.0.0.1:{port}/");
            l.Start();
            // One background thread accepts forever and hands each request to a pool thread, so a
            // long-lived stream does not hold up the next accept.
            new Thread(() => { while (true) { var c = l.GetContext(); ThreadPool.QueueUserWorkItem(_ => HttpRuntime.ProcessRequest(new Worker(c))); } }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// A null lease keeps the cross-domain proxy alive for as long as the tests run instead of
        /// letting it expire.
        /// </summary>
        public override object InitializeLifetimeService() => null;

        /// <summary>
        /// Adapts one HttpListener exchange to ASP.NET's worker request. The base gets the path
        /// without its leading slash and the query without '?', and status, headers and body go to
        /// the listener's response.
        /// </summary>
        class Worker : SimpleWorkerRequest
        {
            readonly HttpListenerRequest _q;
            readonly HttpListenerResponse _r;
            bool _gone;
            /// <summary>
            /// Chunked sending lets output reach the client at each flush rather than only at the
            /// end, which the event streams rely on.
            /// </summary>
            public Worker(HttpListenerContext c) : base(c.Request.Url.AbsolutePath.TrimStart('/'), c.Request.Url.Query.TrimStart('?'), TextWriter.Null) { _q = c.Request; _r = c.Response; _r.SendChunked = true; }
            public override string GetKnownRequestHeader(int index) => _q.Headers[GetKnownRequestHeaderName(index)];
            public override void SendStatus(int code, string text) => _r.StatusCode = code;
            public override void SendKnownResponseHeader(int index, string value) => SendUnknownResponseHeader(GetKnownResponseHeaderName(index), value);
            /// <summary>
            /// Content-Type has to be set through ContentType, and other restricted headers are
            /// dropped because assigning them to Headers throws.
            /// </summary>
            public override void SendUnknownResponseHeader(string name, string value) { if (name == "Content-Type") _r.ContentType = value; else if (!WebHeaderCollection.IsRestricted(name, true)) _r.Headers[name] = value; }
            /// <summary>
            /// A failed write marks the client gone, so IsClientConnected turns false and a
            /// streaming handler can notice.
            /// </summary>
            public override void SendResponseFromMemory(byte[] data, int length) { try { _r.OutputStream.Write(data, 0, length); } catch { _gone = true; } }
            public override void FlushResponse(bool finalFlush) { try { _r.OutputStream.Flush(); } catch { _gone = true; } }
            public override bool IsClientConnected() => !_gone;
            /// <summary>
            /// Errors on close are ignored because the client may already have left.
            /// </summary>
            public override void EndOfRequest() { try { _r.Close(); } catch { } }
        }
    }

    /// <summary>
    /// The web parts on loopback: the RAG client contracts through RESTServer and RESTClient; a site in
    /// Mono's System.Web hosting (page hits, a page, SSE, PushMQ) on MariaDB and the FMQ broker; MongoBuilder.
    /// </summary>
    public class WebTests
    {
        /// <summary>
        /// A RAG service as the far end: documents kept by id, a search that matches the text.
        /// </summary>
        [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
        class Rag : IPlusRagChannel
        {
            /// <summary>
            /// The service is a single instance, so this one dictionary holds documents across all
            /// calls.
            /// </summary>
            readonly Dictionary<string, DocItem> _docs = new Dictionary<string, DocItem>();
            public List<DocItem> DocList(string c, string where, int limit, int offset) => _docs.Values.Skip(offset).Take(limit).ToList();
            public DocItem DocGet(string c, string id) => _docs[id];
            public bool DocExists(string c, string id) => _docs.ContainsKey(id);
            /// <summary>
            /// success is true only if the id was present.
            /// </summary>
            public OpResult DocRemove(string c, string id) => new OpResult { success = _docs.Remove(id), message = id };
            public DocUpsertResult DocUpsert(string c, DocUpsertRequest r)
            {
                _docs[r.vector_id] = new DocItem { vector_id = r.vector_id, embed_content = r.embed_content, payload = r.payload };
                return new DocUpsertResult { success = true, chunk_count = 1, message = c };
            }
            /// <summary>
            /// Matches by substring of the stored text, gives every hit the fixed score 0.25, and
            /// returns at most top_k hits.
            /// </summary>
            public List<SearchResult> Search(string c, SearchQuery q) => _docs.Values.Where(d => d.embed_content.Contains(q.embed_content))
                .Select(d => new SearchResult { vector_id = d.vector_id, dist_score = 0.25, payload = d.payload }).Take(q.top_k).ToList();
            public OpResult DocPdfTrain(string c, PdfTrainRequest req) => new OpResult { success = true, message = req.ToString() };
        }

        [Fact]
        public void RagClientCallsTheServiceAndAnUnknownRouteFails()
        {
            var url = "http://127.0.0.1:24100/rag/";
            // Hosts a Rag instance at url under the plus contract.
            new RESTServer { HttpAdr = url }.Open<IPlusRagChannel>(new Rag());
            // Mono's WCF client writes a request body only as XML; the service reads either and answers JSON.
            var client = new RESTClient { HttpAdr = url, Timeout = TimeSpan.FromSeconds(10), MsgFormatRequest = WebMessageFormat.Xml };
            var rag = client.CreateProxy<IPlusRagChannel>();
            var up = rag.DocUpsert("manuals", new DocUpsertRequest { vector_id = "d1", embed_content = "pump valve", payload = { ["line"] = "L1" } });
            Assert.True(up.success);
            Assert.Equal("manuals", up.message);
            Assert.True(rag.DocExists("manuals", "d1"));
            Assert.Equal("pump valve", rag.DocGet("manuals", "d1").embed_content);
            var hit = Assert.Single(rag.Search("manuals", new SearchQuery { embed_content = "valve" }));
            // With every hit scored 0.25, the client is expected to report a Similarity of 75.
            Assert.Equal(75, hit.Similarity);
            Assert.Equal("L1", hit.payload["line"]);
            // The service echoes the request's ToString. Only path and workspace are set here, so
            // this pins the chunk size 1000, the overlap 200 and the empty payload that a new
            // PdfTrainRequest carries.
            Assert.Equal("PdfTrainRequest path=/a.pdf workspace=w chunk size=1000 overlap=200 payload=(0) ",
                rag.DocPdfTrain("manuals", new PdfTrainRequest { pdf_path = "/a.pdf", workspace = "w" }).message);
            Assert.True(rag.DocRemove("manuals", "d1").success);
            client.Close();

            // A service of the core contract only: the plus route is unknown there.
            var coreUrl = "http://127.0.0.1:24101/rag/";
            // The same Rag type, this time hosted under the core contract only.
            new RESTServer { HttpAdr = coreUrl }.Open<IRagChannel>(new Rag());
            var plus = new RESTClient { HttpAdr = coreUrl, Timeout = TimeSpan.FromSeconds(10), MsgFormatRequest = WebMessageFormat.Xml };
            // The plus-only DocPdfTrain route has no endpoint here, which the client surfaces as
            // EndpointNotFoundException.
            Assert.Throws<EndpointNotFoundException>(() => plus.CreateProxy<IPlusRagChannel>().DocPdfTrain("manuals", new PdfTrainRequest()));
            plus.Close();
        }

        public class Lot { public string LotId { get; set; } public int Qty { get; set; } }

        [Fact]
        public void MongoBuilderAndsItsConditionsAndRefusesOneTheDriverCannotTranslate()
        {
            var registry = MongoDB.Bson.Serialization.BsonSerializer.SerializerRegistry;
            // QueryAnd joins both Where conditions; rendered with the Lot serializer, they become
            // one document with an equality on LotId and $gt on Qty.
            var q = new Dalravik.NoSQL.MongoBuilder<Lot>().Where(x => x.LotId == "L1").Where(x => x.Qty > 2).QueryAnd;
            Assert.Equal("{ \"LotId\" : \"L1\", \"Qty\" : { \"$gt\" : 2 } }", q.Render(registry.GetSerializer<Lot>(), registry).ToString());
            // Building the query with GetHashCode succeeds; the failure is expected only when
            // Render translates it.
            var bad = new Dalravik.NoSQL.MongoBuilder<Lot>().Where(x => x.LotId.GetHashCode() == 1).QueryAnd;
            Assert.ThrowsAny<Exception>(() => bad.Render(registry.GetSerializer<Lot>(), registry));
        }

        /// <summary>
        /// The same account that Host's SQL creates; Scalar uses it to read rows back.
        /// </summary>
        const string Db = "Server=127.0.0.1;Port=3306;Database=webtest;User ID=webtest;Password=webtest;SslMode=None;AutoEnlist=false;";
        const string Site = "http://127.0.0.1:24110/";
        const int MqPort = 24120;

        /// <summary>
        /// The site, once: its tables dropped first, its Spring XML with the database and the FMQ client "mq".
        /// </summary>
        static readonly Lazy<WebHost> Host = new Lazy<WebHost>(() =>
        {
            var sql = "DROP DATABASE IF EXISTS webtest; CREATE DATABASE webtest;" + string.Concat(new[] { "localhost", "127.0.0.1" }.Select(h =>
                $"CREATE USER IF NOT EXISTS 'webtest'@'{h}' IDENTIFIED BY 'webtest'; GRANT ALL ON webtest.* TO 'webtest'@'{h}';"));
            // Runs the mysql client as root; the site is not built unless it exits with 0 within
            // 20 seconds.
            using (var p = Process.Start(new ProcessStartInfo("mysql", $"-uroot -e \"{sql}\"") { UseShellExecute = false }))
                Assert.True(p.WaitForExit(20000) && p.ExitCode == 0);
            var root = Path.Combine(Path.GetTempPath(), "website-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            // The bin symlink lets ASP.NET in the new domain load the test assembly and its
            // dependencies from the build folder.
            Process.Start("ln", $"-s \"{AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/')}\" \"{root}/bin\"").WaitForExit(5000);
            // Forms authentication backs SignInPage's cookie, and push.sse and push.mq are routed
            // to SseHandler and PushMQ.
            File.WriteAllText(Path.Combine(root, "web.config"), @"<configuration><system.web><authentication mode=""Forms"" /><httpHandlers>
  <add verb=""*"" path=""push.sse"" type=""Dalravik.Tests.SseHandler, Tests"" />
  <add verb=""*"" path=""push.mq"" type=""Dalravik.WEB.PushMQ, Selvirel"" />
</httpHandlers></system.web></configuration>");
            File.WriteAllText(Path.Combine(root, "Global.asax"), @"<%@ Application Inherits=""Dalravik.Tests.WebApp"" Language=""C#"" %>");
            File.WriteAllText(Path.Combine(root, "index.html"), "<html>line 1</html>");
            File.WriteAllText(Path.Combine(root, "signin.aspx"), @"<%@ Page Language=""C#"" Inherits=""Dalravik.Tests.SignInPage"" %>");
            var xml = SpringContext.Xml.BuildDbConfigXml("MySql", Db);
            // mq and mqcfg are appended in the Spring namespace. mqcfg points the FMQ client at
            // MqPort under the name WEB.PUSH, which the push test sends to and SignInPage prints.
            xml.DocumentElement.InnerXml += $@"<object id=""mq"" type=""Dalravik.MQ.MQClient, Selvirel"" init-method=""Init"" xmlns=""http://www.springframework.net""><property name=""Config"" ref=""mqcfg"" /></object>
<object id=""mqcfg"" type=""Dalravik.MQ.MQConfig, Selvirel"" xmlns=""http://www.springframework.net""><property name=""Port"" value=""{MqPort}"" /><property name=""MyName"" value=""WEB.PUSH"" /></object>";
            xml.Save(Path.Combine(root, "spring.xml"));
            // The port must match the one in Site.
            return WebHost.Start(root, 24110);
        });

        /// <summary>
        /// Opens its own connection for each call and returns the first column of the first row, or
        /// null when no row matches.
        /// </summary>
        static object Scalar(string sql, params (string, object)[] args)
        {
            using (var conn = new MySqlConnection(Db))
            using (var cmd = new MySqlCommand(sql, conn))
            {
                foreach (var (n, v) in args) cmd.Parameters.AddWithValue(n, v);
                conn.Open();
                return cmd.ExecuteScalar();
            }
        }

        /// <summary>
        /// An error status that carries a response is returned in status with a null body instead
        /// of throwing; other failures still throw.
        /// </summary>
        static string Get(string path, out HttpStatusCode status, CookieContainer cookies = null)
        {
            var req = (HttpWebRequest)WebRequest.Create(Site + path);
            req.Timeout = req.ReadWriteTimeout = 30000;
            req.CookieContainer = cookies;
            try
            {
                using (var res = (HttpWebResponse)req.GetResponse()) { status = res.StatusCode; return new StreamReader(res.GetResponseStream()).ReadToEnd(); }
            }
            catch (WebException e) when (e.Response is HttpWebResponse r) { status = r.StatusCode; return null; }
        }

        /// <summary>
        /// The first event line of a stream, the stream then left.
        /// </summary>
        static string FirstEvent(Task<WebResponse> response)
        {
            Assert.True(response.Wait(30000), "no response");
            using (var res = response.Result)
            {
                var rd = new StreamReader(res.GetResponseStream());
                Assert.Equal("text/event-stream", res.ContentType);
                string line;
                // Skips lines until one starts with "data: " and returns it, or null if the stream
                // ends first.
                while ((line = rd.ReadLine()) != null && !line.StartsWith("data: ")) { }
                return line;
            }
        }

        static Task<WebResponse> Stream(string path)
        {
            var req = (HttpWebRequest)WebRequest.Create(Site + path);
            req.Timeout = req.ReadWriteTimeout = 30000;
            // Returns at once, so the caller can act, such as sending an MQ message, while the
            // server holds the response open.
            return req.GetResponseAsync();
        }

        [Fact]
        public void PageHitsAreCountedPerUrlFromAMissingTableAndAnUnknownPageIsCountedToo()
        {
            // Host.Value builds the site on first use, and every web test shares it.
            Assert.NotNull(Host.Value);
            Get("index.html", out var ok);
            Assert.Equal(HttpStatusCode.OK, ok);
            Get("index.html", out _);
            Get("none.html", out var missing);
            Assert.Equal(HttpStatusCode.NotFound, missing);
            // Two hits on index.html, stored under a Url key that keeps the leading slash.
            Assert.Equal(2, Convert.ToInt32(Scalar("SELECT HitCount FROM WebPageHit WHERE Url=@u", ("@u", "/index.html"))));
            Assert.Equal(1, Convert.ToInt32(Scalar("SELECT HitCount FROM WebPageHit WHERE Url=@u", ("@u", "/none.html"))));
        }

        [Fact]
        public void PageSignsInAndKnowsTheUserByTheCookieOnly()
        {
            Assert.NotNull(Host.Value);
            var browser = new CookieContainer();
            // The signing-in request prints an empty AuthID; the user is known only from the next
            // request, which carries the cookie back.
            Assert.Equal("|WEB.PUSH", Get("signin.aspx?user=op1", out var ok, browser));
            Assert.Equal(HttpStatusCode.OK, ok);
            Assert.Equal("op1|WEB.PUSH", Get("signin.aspx", out _, browser));
            // Without a cookie container no user is known.
            Assert.Equal("|WEB.PUSH", Get("signin.aspx", out _));
        }

        [Fact]
        public void SsePushReachesTheClientAndTheOpenStreamIsCountedPerHost()
        {
            Assert.NotNull(Host.Value);
            Assert.Equal("data: lot 7 done", FirstEvent(Stream("push.sse?msg=lot%207%20done")));
            // The stream opened just above is expected to leave a count of 1 in WebCounter for
            // this machine.
            Assert.Equal(1, Convert.ToInt32(Scalar("SELECT ConnectionCount FROM WebCounter WHERE MachineName=@m", ("@m", EnvironmentExt.HostName))));
        }

        [Fact]
        public void PushMqRelaysFmqMessagesToTheStream()
        {
            // The broker serves both the site's mq client and the sender below, and is disposed
            // when the test ends.
            using (new Broker(MqPort))
            {
                Assert.NotNull(Host.Value);
                var sender = new MQClient();
                sender.Config.Port = MqPort;
                sender.Config.MyName = "WEB.TEST";
                sender.Init();
                var stream = Stream("push.mq");
                // The handler subscribes when its request starts: send until the stream answers.
                for (var i = 0; i < 100 && !stream.Wait(300); i++)
                    if (sender.Connected) { var m = new MQMessage { ToName = "WEB.PUSH" }; m.SetValue("carrier C1 arrived"); sender.Send(m); }
                Assert.Equal("data: carrier C1 arrived", FirstEvent(stream));
            }
        }
    }
#pragma warning restore CS0618
}
