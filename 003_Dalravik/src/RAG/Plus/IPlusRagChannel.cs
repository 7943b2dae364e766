/*
 * Adds one POST operation, taking a PdfTrainRequest, to every operation of IRagChannel.
 */
using System.ServiceModel;
using System.ServiceModel.Web;
using Dalravik.RAG.Core;

namespace Dalravik.RAG.Plus
{
    [ServiceContract]
    public interface IPlusRagChannel : IRagChannel
    {
        [OperationContract]
        [WebInvoke(UriTemplate = "/{collection}/plus/files/pdf")]
        OpResult DocPdfTrain(string collection, PdfTrainRequest req);
    }
}
