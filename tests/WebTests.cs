using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Web;
using Dalravik.RAG.Core;
using Dalravik.RAG.Plus;
using Dalravik.WEB;
using Xunit;

namespace Dalravik.Tests
{
#pragma warning disable CS0618 // RESTServer and RESTClient are marked obsolete
    /// <summary>
    /// Dalravik's web parts on loopback: the RAG client contracts through RESTServer and RESTClient.
    /// </summary>
    public class WebTests
    {
        /// <summary>
        /// A RAG service as the far end: documents kept by id, a search that matches the text.
        /// </summary>
        [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
        class Rag : IPlusRagChannel
        {
            readonly Dictionary<string, DocItem> _docs = new Dictionary<string, DocItem>();
            public List<DocItem> DocList(string c, string where, int limit, int offset) => _docs.Values.Skip(offset).Take(limit).ToList();
            public DocItem DocGet(string c, string id) => _docs[id];
            public bool DocExists(string c, string id) => _docs.ContainsKey(id);
            public OpResult DocRemove(string c, string id) => new OpResult { success = _docs.Remove(id), message = id };
            public DocUpsertResult DocUpsert(string c, DocUpsertRequest r)
            {
                _docs[r.vector_id] = new DocItem { vector_id = r.vector_id, embed_content = r.embed_content, payload = r.payload };
                return new DocUpsertResult { success = true, chunk_count = 1, message = c };
            }
            public List<SearchResult> Search(string c, SearchQuery q) => _docs.Values.Where(d => d.embed_content.Contains(q.embed_content))
                .Select(d => new SearchResult { vector_id = d.vector_id, dist_score = 0.25, payload = d.payload }).Take(q.top_k).ToList();
            public OpResult DocPdfTrain(string c, PdfTrainRequest req) => new OpResult { success = true, message = req.ToString() };
        }

        [Fact]
        public void RagClientCallsTheServiceAndAnUnknownRouteFails()
        {
            var url = "http://127.0.0.1:24100/rag/";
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
            Assert.Equal(75, hit.Similarity);
            Assert.Equal("L1", hit.payload["line"]);
            Assert.Equal("PdfTrainRequest path=/a.pdf workspace=w chunk size=1000 overlap=200 payload=(0) ",
                rag.DocPdfTrain("manuals", new PdfTrainRequest { pdf_path = "/a.pdf", workspace = "w" }).message);
            Assert.True(rag.DocRemove("manuals", "d1").success);
            client.Close();

            // A service of the core contract only: the plus route is unknown there.
            var coreUrl = "http://127.0.0.1:24101/rag/";
            new RESTServer { HttpAdr = coreUrl }.Open<IRagChannel>(new Rag());
            var plus = new RESTClient { HttpAdr = coreUrl, Timeout = TimeSpan.FromSeconds(10), MsgFormatRequest = WebMessageFormat.Xml };
            Assert.Throws<EndpointNotFoundException>(() => plus.CreateProxy<IPlusRagChannel>().DocPdfTrain("manuals", new PdfTrainRequest()));
            plus.Close();
        }
    }
#pragma warning restore CS0618
}
