using System;
using System.Linq;

namespace Dalravik.Utils
{
    /// <summary>
    /// Bytes as upper-case hex text, two digits a byte.
    /// </summary>
    public static class HexaUtils
    {
        /// <summary>
        /// "00".."FF", indexed by the byte value.
        /// </summary>
        public static readonly string[] hex = Enumerable.Range(0, 256).Select(i => i.ToString("X2")).ToArray();

        public static string ToFF(this byte[] bytes) => string.Concat(bytes.Select(b => hex[b]));

        public static byte[] FromFF(this string text)
        {
            var bytes = new byte[text.Length / 2];
            for (var i = 0; i < bytes.Length; i++) bytes[i] = Convert.ToByte(text.Substring(i * 2, 2), 16);
            return bytes;
        }
    }
}
