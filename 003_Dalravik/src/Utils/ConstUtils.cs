/*
 * Shared constants: binary size units built by shifting one, millisecond time spans each built
 * from the one before, and fixed strings for path separators, quoting, padding, the loopback
 * address and HTML spacing.
 */
using Dalravik.LINQ;
using Dalravik.Utils;
using System;
using System.IO;

namespace Dalravik.Utils {
    public class ConstUtils {
        internal const byte BYTE_1 = 1;
        /// <summary>
        /// Shifting 1 left by 10 gives 1024; the 30-bit shift gives 1073741824, which still fits in
        /// int.
        /// </summary>
        public const int ONE_KILO_BYTES = BYTE_1 << 10;
        public const int ONE_MEGA_BYTES = BYTE_1 << 20;
        public const int ONE_GIGA_BYTES = BYTE_1 << 30;
        /// <summary>
        /// Time spans are in milliseconds; ONE_WEEK works out to 604800000, inside int range.
        /// </summary>
        public const int ONE_SECOND = 1000;
        public const int ONE_MINUTE = ONE_SECOND * 60;
        public const int ONE_HOUR = ONE_MINUTE * 60;
        public const int ONE_DAY = ONE_HOUR * 24;
        public const int ONE_WEEK = ONE_DAY * 7;
        public const char SPACE_CHAR = (char)32;
        /// <summary>
        /// A method call produces this value, so it must be static readonly rather than const.
        /// </summary>
        public static readonly string ESC = new Byte[] { 27 }.asciiOf();
        public static readonly char DIR_CHAR = Path.DirectorySeparatorChar;
        public static readonly string DIR = $"{Path.DirectorySeparatorChar}";
        public const string SPACE = " ";
        public const string QUOTATION = "\"";
        public const string QUOTATION_SINGLE = "'";
        public const string SPACE20 = "                    ";
        public const string SPACE25 = "                         ";
        public const string IP_LOCAL_HOST = "127.0.0.1";
        public const string HTML_TAB = "&nbsp;&nbsp;&nbsp;&nbsp;";
        public const string HTML_SPACE = "&nbsp;";
    }
}
