/*
 * Request and response shapes for asking a question against a named workspace. The response adds
 * the query, answer and payload to OpResult's success flag and message.
 */
using System.Collections.Generic;

using Newtonsoft.Json;

using Dalravik.LINQ;

namespace Dalravik.RAG.Plus;

public class PdfQueryResult : Core.OpResult {
    public string workspace { get; set; }
    public string query { get; set; }
    public Dictionary<string, string> payload { get; set; } = new Dictionary<string, string>();
    public string answer { get; set; }
}
public class PdfQueryRequest {
    public string workspace { get; set; }
    public string query { get; set; }
}
