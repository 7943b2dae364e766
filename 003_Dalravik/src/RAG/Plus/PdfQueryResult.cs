/*
 * Carries a question posed against a named workspace and, in the result, the answer with the
 * fields inherited from OpResult and a string payload dictionary that starts empty rather than
 * null.
 */
using System.Collections.Generic;

namespace Dalravik.RAG.Plus
{
    public class PdfQueryResult:Core.OpResult
    {
        public string workspace { get; set; }

        public string query { get; set; }

        public string answer { get; set; }

        /// <summary>
        /// 扩展字段
        /// </summary>
        public Dictionary<string, string> payload { get; set; } = new Dictionary<string, string>();
    }

    public class PdfQueryRequest
    {
        public string workspace { get; set; }

        public string query { get; set; }
    }

}
