using System.Collections.Generic;
using System.Linq;

using Dalravik.LINQ;

namespace Dalravik.RAG.Plus
{
    /// <summary>
    /// The rest of PdfTrainRequest (Interface.PdfTrain.cs): the payload this file adds.
    /// </summary>
    public partial class PdfTrainRequest
    {
        public Dictionary<string, string> payload { get; set; } = new Dictionary<string, string>();
    }
}
