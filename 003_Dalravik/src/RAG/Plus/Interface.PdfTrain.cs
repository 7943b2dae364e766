/*
 * Request to ingest a PDF from pdf_path into a workspace, with chunk size and overlap settings
 * that default to 1000 and 200.
 */
using System.Linq;

using Newtonsoft.Json;

using Dalravik.Callback;
using Dalravik.LINQ;

namespace Dalravik.RAG.Plus;

public partial class PdfTrainRequest {
    public int chunk_size { get; set; } = 1000;
    public int chunk_overlap { get; set; } = 200;
    public string pdf_path { get; set; }
    public string workspace {get; set;}
    /// <summary>
    /// Prints the payload entries as key:value pairs joined with commas.
    /// </summary>
    public override string ToString() => "PdfTrainRequest path=" + pdf_path + " workspace=" + workspace + " " + string.Format("chunk size={0} overlap={1}", chunk_size, chunk_overlap)
        + " payload=" + payload.Select(x => x.Key + ":" + x.Value).logOf(",");
}
