/*
 * Defines the data shapes for a vector search service. A query carries the text to embed, a
 * distance threshold, top_k, payload pairs, optional reranking and keywords. A result carries
 * distance, rerank and BM25 keyword scores, and the file also defines document upsert requests and
 * results and stored document items. SearchResult blends its scores into ensemble values and a
 * percent similarity, and the ToString overrides render one-line log text.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Dalravik.Data;
using Dalravik.Concurrent;
using Dalravik.IO;
using Dalravik.LINQ;
using System.Net.Sockets;

namespace Dalravik.RAG.Core
{
    public class SearchQuery
    {
        public string embed_content { get; set; }
        public double dist_threshold { get; set; } = 0.3;
        public int top_k { get; set; } = 5;
        public Dictionary<string, string> payload { get; set; } = new Dictionary<string, string>();

        public bool rerank { get; set; } = false;
        public double rerank_threshold { get; set; } = 0.2;

        public List<string> keywords { get; set; } = new List<string>();

        public override string ToString()
        {
            // Only the content and payload appear here, so thresholds, top_k, rerank settings and
            // keywords are left out of the log text.
            return $"SearchQuery embed={embed_content} " +
                $"payload=" + payload.Select(x => x.Key + ":" + x.Value).logOf(",");
        }
    }

    public class SearchResult
    {
        public string vector_id { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to 1.0, which gives an unreranked ensemble no dense contribution, since 1 - 1.0
        /// is 0.
        /// </summary>
        public double dist_score { get; set; } = 1.0;
        public string embed_content { get; set; } = string.Empty;
        public Dictionary<string, string> payload { get; set; } = new Dictionary<string, string>();

        public bool reranked { get; set; }
        public double rerank_score { get; set; }
        public double bm25_score { get; set; }

        /// <summary>
        /// Weights a dense score by dense and the BM25 score by the remainder. The dense score is
        /// rerank_score when reranked, otherwise 1 minus dist_score. Example: dist 0.2, bm25 0.5
        /// and dense 0.7 give 0.8*0.7 + 0.5*0.3 = 0.71.
        /// </summary>
        public double EnsembleScore( double dense = 0.7)
        {
            if (reranked)
                return rerank_score * dense + bm25_score * (1 - dense);
            else
                return (1 - dist_score) * dense + bm25_score * (1 - dense);
        }
        public double Ensemble6 => EnsembleScore(0.6);
        public double Ensemble7 => EnsembleScore(0.7);
        public double Ensemble8 => EnsembleScore(0.8);

        /// <summary>
        /// Turns distance into a whole percent clamped at zero, so dist_score 0.25 gives 100 - 25 =
        /// 75.
        /// </summary>
        public int Similarity => Math.Max( 0, 100 - NumberExt.intOf(dist_score*100));

        public override string ToString()
        {
            return $"SearchResult id={vector_id} " +
                $"sim={Similarity,3}% " +
                $"{(reranked ? $"rerank:{rerank_score:f2}" : string.Empty)} " +
                $"ensb678={Ensemble6:f2},{Ensemble7:f2},{Ensemble8:f2} " +
                $"keyword={bm25_score:f2} " +
                $"payload=" + payload.Select(x => x.Key + ":" + x.Value).logOf(",");
        }
    }

    public class DocUpsertRequest
    {
        public string vector_id { get; set; }
        public string embed_content { get; set; }
        public Dictionary<string, string> payload { get; set; } = new Dictionary<string, string>();

        public override string ToString()
        {
            return $"DocUpsertRequest embed={embed_content} " +
                $"payload=" + payload.Select(x => x.Key + ":" + x.Value).logOf(",");
        }
    }

    public class OpResult
    {
        public bool success { get; set; }
        public string message { get; set; }
        public override string ToString()
        {
            return $"{nameof(OpResult)} [{success}] '{message}'";
        }
    }

    /// <summary>
    /// Adds the reported chunk count to the shared success flag and message.
    /// </summary>
    public class DocUpsertResult : OpResult
    {
        public int chunk_count { get; set; }

        public override string ToString()
        {
            return $"{nameof(DocUpsertResult)} chunk=({chunk_count}) [{success}] '{message}'";
        }
    }

    public class DocItem
    {
        public string vector_id { get; set; }
        public string embed_content { get; set; }
        public Dictionary<string, string> payload { get; set; } = new Dictionary<string, string>();

        public override string ToString()
        {
            return $"DocItem id=" + vector_id + " payload=" +
                payload.Select(x => x.Key + ":" + x.Value).logOf(",")
                + " embed=" + embed_content.left(100) + "...";
        }
    }
}
