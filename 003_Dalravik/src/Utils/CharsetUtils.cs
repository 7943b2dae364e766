using System;
using System.Text;
using Dalravik.LINQ;

namespace Dalravik.Utils
{
    [Obsolete("Use Dalravik.LINQ's bytesOf, stringOf")]
    public class CharsetUtils
    {
        /// <summary>
        /// Windows code page numbers passed to the codepage overloads.
        /// </summary>
        public const int CODE_PAGE_KOREAN = 949;
        public const int CODE_PAGE_EUC_KR = 51949;
        public const int CODE_PAGE_ISO_8859_1 = 28591;
        public const int CODE_PAGE_UTF8 = 65001;
        public const int CODE_PAGE_UTF16 = 1200;
        public const int CODE_PAGE_SHIFT_JIS = 932;
        public const int CODE_PAGE_CHINESE_1 = 936;
        
        
        /// <summary>
        /// 문자열을 바이트 배열로 변경한다. 1 바이트
        /// </summary>
        public static byte[] Change(string s)
        {
            // ASCII keeps one byte per character; non-ASCII characters are not preserved.
            return Change(s, Encoding.ASCII);
        }

        /// <summary>
        /// 문자열을 바이트 배열로 변경한다.
        /// </summary>
        public static byte[] Change(string s, Encoding e)
        {
            return e.GetBytes(s);
        }

        /// <summary>
        /// 문자열을 바이트 배열로 변경한다.
        /// </summary>
        public static byte[] Change(string s, int codepage)
        {
            return s.bytesOf(codepage);
        }

        /// <summary>
        /// 바이트 배열을 문자열로 변경한다.
        /// </summary>
        public static string Change(byte[] bs)
        {
            return Change(bs, Encoding.ASCII);
        }

        /// <summary>
        /// 바이트 배열을 문자열로 변경한다.
        /// </summary>
        public static string Change(byte[] bs, Encoding e)
        {
            // Bytes pass through space() before decoding.
            return e.GetString(bs.space());
        }

        /// <summary>
        /// 바이트 배열을 문자열로 변경한다.
        /// </summary>
        public static string Change(byte[] bs, int codepage)
        {
            // Decoding by code page goes through asciiOf.
            return bs.asciiOf(codepage);
        }
    }
}
