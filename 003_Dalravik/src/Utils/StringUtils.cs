namespace Dalravik.Utils
{
    public static class StringUtils
    {
        /// <summary>
        /// The text between the first begin and the end that follows it: 257 "/home" gives
        /// /home for the quotes. Empty when either is missing.
        /// </summary>
        public static string Substring(this string source, string begin, string end)
        {
            var from = source.IndexOf(begin);
            if (from < 0) return string.Empty;
            from += begin.Length;
            var to = source.IndexOf(end, from);
            return to < 0 ? string.Empty : source.Substring(from, to - from);
        }

        /// <summary>
        /// The text after the first marker, or empty without one: "5002.7/R" after "/" is "R".
        /// </summary>
        public static string SubstringAfter(this string source, string marker)
        {
            var at = source.IndexOf(marker);
            return at < 0 ? string.Empty : source.Substring(at + marker.Length);
        }
    }
}
