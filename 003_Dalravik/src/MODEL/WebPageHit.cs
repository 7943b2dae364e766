using Dalravik.SQL;

namespace Dalravik.MODEL
{
    /// <summary>
    /// Hits per page URL (HttpAppFw/GlobalSpringMvc.PageHitUp); a new URL's row counts its first hit.
    /// </summary>
    [NssModel(Table = "WebPageHit", Key = nameof(Url))]
    public class WebPageHit
    {
        public string Url { get; set; }
        public int HitCount { get; set; } = 1;
    }
}
