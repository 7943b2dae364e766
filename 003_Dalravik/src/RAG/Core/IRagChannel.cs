/*
 * A WCF web contract for per-collection documents, where the {collection} segment of every URI
 * selects the collection. GET routes list, fetch and check documents, and POST routes remove,
 * upsert and search them.
 */
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Dalravik.RAG.Core
{
    [ServiceContract]
    public interface IRagChannel
    {
        /// <summary>
        /// where, limit and offset bind from the query string.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "/{collection}/docs/list?where={where}&limit={limit}&offset={offset}")]
        List<DocItem> DocList(string collection, string where = "", int limit = 100, int offset = 0);

        [OperationContract]
        [WebGet(UriTemplate = "/{collection}/docs/{vector_id}")]
        DocItem DocGet(string collection, string vector_id);

        [OperationContract]
        [WebGet(UriTemplate = "/{collection}/docs/{vector_id}/exists")]
        bool DocExists(string collection, string vector_id);

        /// <summary>
        /// WebInvoke defaults to POST, so removal is a POST to this path, not an HTTP DELETE.
        /// </summary>
        [OperationContract]
        [WebInvoke(UriTemplate = "/{collection}/docs/remove/{vector_id}")]
        OpResult DocRemove(string collection, string vector_id);

        [OperationContract]
        [WebInvoke(UriTemplate = "/{collection}/docs/upsert")]
        DocUpsertResult DocUpsert(string collection, DocUpsertRequest req);

        [OperationContract]
        [WebInvoke(UriTemplate = "/{collection}/search")]
        List<SearchResult> Search(string collection, SearchQuery query);
    }
}
