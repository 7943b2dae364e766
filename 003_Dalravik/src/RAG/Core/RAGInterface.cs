/*
 * Plain data shapes for a vector-search service: query parameters, scored hits, document upsert
 * requests and results, and stored items. Their lowercase property names are kept as they stand.
 * SearchResult also blends its distance, rerank and keyword scores into ensemble values. Each
 * ToString prints the payload as key:value pairs through logOf.
 */
using System;
using System.Collections.Generic;
using System.Linq;


using Newtonsoft.Json;

using Dalravik.LINQ;

namespace Dalravik.RAG.Core;

public class SearchQuery {
    /// <summary>
    /// Defaults: at most 5 hits, a 0.3 distance threshold, and a 0.2 threshold used when rerank is
    /// set.
    /// </summary>
    public double dist_threshold { get; set; } = 0.3;
    public int top_k { get; set; } = 5;
    public bool rerank { get; set; }
    public double rerank_threshold { get; set; } = 0.2;
    public string embed_content { get; set; }
    public Dictionary<string, string> payload { get; set; } = new Dictionary<string, string>();
    public List<string> keywords { get; set; } = new List<string>();
    public override string ToString() => "SearchQuery embed=" + embed_content + " payload=" + payload.Select(x => x.Key + ":" + x.Value).logOf();
}
public class SearchResult {
    public string vector_id { get; set; } = "";
    /// <summary>
    /// Defaults to 1, which gives 0 similarity and no dense share until a real distance is set.
    /// </summary>
    public double dist_score { get; set; } = 1;
    public bool reranked { get; set; }
    public double rerank_score { get; set; }
    public double bm25_score { get; set; }
    public string embed_content { get; set; } = "";
    public Dictionary<string, string> payload { get; set; } = new Dictionary<string, string>();

    /// <summary>
    /// Weights the dense part by dense and the BM25 keyword score by the remainder. The dense part
    /// is rerank_score when reranked, otherwise 1 - dist_score. For example, dist 0.2, bm25 0.5 and
    /// dense 0.7 give 0.8*0.7 + 0.5*0.3 = 0.71.
    /// </summary>
    public double EnsembleScore(double dense = 0.7) => reranked
            ? (rerank_score * dense) + bm25_score * (1.0 - dense)
            : (1 - dist_score) * dense + bm25_score * (1.0 - dense);
    public double Ensemble6 => EnsembleScore(0.6);
    public double Ensemble7 => EnsembleScore(0.7);
    public double Ensemble8 => EnsembleScore(0.8);
    /// <summary>
    /// Turns distance into a percentage clamped at 0: dist 0.25 gives 75, and dist 1.2 gives
    /// 100-120, which is clamped to 0.
    /// </summary>
    public int Similarity => Math.Max(0, 100 - (dist_score * 100).intOf());

    public override string ToString() => "SearchResult id=" + vector_id + " "
        +$"sim={Similarity,3}% "
        +(reranked ? "rerank:" + rerank_score.ToString("f2") : string.Empty) + " "
        +$"ensb678={Ensemble6:f2},{Ensemble7:f2},{Ensemble8:f2} "
        + $"keyword={bm25_score:f2} "
        + "payload=" + payload.Select(x => x.Key + ":" + x.Value).logOf();
}

public class DocUpsertRequest {
    public string vector_id { get; set; }
    public string embed_content { get; set; }

    public Dictionary<string, string> payload { get; set; } = new Dictionary<string, string>();

    public override string ToString() => "DocUpsertRequest embed=" + embed_content + " payload=" + payload.Select(x => x.Key + ":" + x.Value).logOf();
}

public class OpResult {
    public bool success { get; set; }
    public string message { get; set; }
    public override string ToString() => $"{nameof(OpResult)} [{success}] '{message}'";
}
public class DocUpsertResult : OpResult {
    public int chunk_count { get; set; }
    public override string ToString() => $"{nameof(DocUpsertResult)} chunk=({chunk_count}) [{success}] '{message}'";
}
public class DocItem {
    public string vector_id { get; set; }
    public string embed_content { get; set; }
    public Dictionary<string, string> payload { get; set; } = new Dictionary<string, string>();

    /// <summary>
    /// Shows only a preview via left(100), and always appends "..." after it.
    /// </summary>
    public override string ToString() => "DocItem id=" + vector_id
        + " payload=" + payload.Select(x => x.Key + ":" + x.Value).logOf()
        + " embed=" + embed_content.left(100) + "...";
}
