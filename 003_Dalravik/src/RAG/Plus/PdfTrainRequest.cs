using System.Collections.Generic;
using System.Linq;

using Dalravik.LINQ;

namespace Dalravik.RAG.Plus
{
    public class PdfTrainRequest
    {
        public string pdf_path { get; set; }
        /// <summary>
        /// Chunk size and overlap default to 500 and 50; the ToString output includes both values.
        /// </summary>
        public int chunk_size { get; set; } = 500;
        public int chunk_overlap { get; set; } = 50;
        public Dictionary<string, string> payload { get; set; } = new Dictionary<string, string>();

        public override string ToString()
        {
            return $"PdfTrainRequest path={pdf_path} " +
                $"chunk size={chunk_size} overlap={chunk_overlap} " +
                $"payload=" + payload.Select(x => x.Key + ":" + x.Value).logOf(",");
        }
    }
}
