/*
 * Byte-array helpers for bit masks, reversing, slicing, appending, comparison and hex text. Most
 * change the passed array in place and return it. The copy methods and the copying branch of swap
 * allocate instead, and append returns a resized array that callers must use in place of the
 * original. Both bit helpers index BIT_MASKS, whose entry n has only bit n set.
 */
using Dalravik.Utils;
using System;
using System.Linq;

namespace Dalravik.LINQ {
    public static class ArrayExt {

        //取得某一顆 bit(0~7) 的 mask
        internal static bool bitMaskIsSet(this byte source, int bitIdx) {
            // The table is indexed directly, so a bitIdx outside 0..7 throws
            // IndexOutOfRangeException. For 0b0000_0101 and bitIdx 2 the mask is 4 and the result
            // is true.
            byte mask = BIT_MASKS[bitIdx];
            return (source & mask) == mask;
        }

        static readonly byte[] BIT_MASKS = new byte[] { 0b_0000_0001,
                                                      0b_0000_0010,
                                                      0b_0000_0100,
                                                      0b_0000_1000,
                                                      0b_0001_0000,
                                                      0b_0010_0000,
                                                      0b_0100_0000,
                                                      0b_1000_0000
                                                    };
        /// <summary>
        /// Sets the bit with OR and clears it with AND of the inverted mask, leaving other bits
        /// alone: byte 0x00 with bitIdx 3 and true becomes 0x08.
        /// </summary>
        public static void bitMaskSet(this byte[] source, int byteIdx, int bitIdx, bool value) {

            AssertExt.assertTrue(bitIdx.btw(0, 7), "bitIdx 0~7 only");
            byte mask = BIT_MASKS[bitIdx];
            source[byteIdx] = value ? (byte)(source[byteIdx] | mask)
                                    : (byte)(source[byteIdx] & ~mask);
        }
        internal static string toBase64(this byte[] source) => Convert.ToBase64String(source);
        
        //陣列本身就是 reference  很少會需要複製陣列
        public static byte[] swap(this byte[] source, bool copy = false) { 

            // With copy true the caller's array stays untouched. Otherwise [1,2,3] is reversed to
            // [3,2,1] in place and the same instance is returned.
            if (copy) {
                byte[] result = source.copy();
                Array.Reverse(result);
                return result;
            }

            Array.Reverse(source);
            return source;
        } 

        /// <summary>
        /// Overwrites bytes from idx onward in place; Array.Copy throws if newbytes runs past the
        /// end of source.
        /// </summary>
        public static byte[] replace(this byte[] source, int idx, byte[] newbytes) {
            Array.Copy(newbytes, 0, source, idx, newbytes.Length);
            return source;
        }

        internal static byte[] copy(this byte[] source) => copy(source, 0, source.Length);

        internal static byte[] copy(this byte[] source, int idx) => copy(source, idx, source.Length - idx);

        /// <summary>
        /// Requires idx plus length to fit in source, so copy(idx) takes the whole tail from idx.
        /// </summary>
        public static byte[] copy(this byte[] source, int idx, int length) {

            AssertExt.assertTrue(source.Length - idx >= length, "idx({0}) copy length({1}) source length({2})",
                                                                   idx, length, source.Length);

            byte[] result = new byte[length];
            Array.Copy(source, idx, result, 0, length);
            return result;
        }

        public static byte[] append(this byte[] source, params byte[] adds) {

            // Array.Resize allocates a new array, so the caller's own reference still points to
            // the old, shorter one.
            Array.Resize(ref source, source.Length + adds.Length);
            Array.Copy(adds, 0, source, source.Length - adds.Length, adds.Length);
            return source;
        }

        public static bool eq(this byte[] source, byte[] comp) => source.SequenceEqual(comp);

        /// <summary>
        /// Puts a space after each segment's byte count, and once the segments are used up the last
        /// size repeats. For six bytes and segments {2,3} this gives 0102 030405 06; with no
        /// segments no space is added.
        /// </summary>
        public static string hex(this byte[] bs, params int[] segments) {

            if (segments.empty()) segments = new int[] { bs.Length };

            Ztring sb = bs.Length * 3;
            int maxSegmentByteNum = segments.Sum();

            for (int i = 0, j = 0, k = 0; i < bs.Length; i++, k++) {
                if (segments[j] == k) {
                    if (i < maxSegmentByteNum) j++;
                    k = 0;
                    sb.Add(" ");
                }
                sb.Add(HexaUtils.hex[bs[i]]);
            }

            return sb;
        }

        /// <summary>
        /// One byte as hex and a space: "0A ".
        /// </summary>
        public static string Hex2StringSpace(this byte source) => HexaUtils.hex[source] + " ";

        /// <summary>
        /// The bytes as spaced hex, perLine bytes a line.
        /// </summary>
        public static string ToString(this byte[] source, int perLine)
            => string.Join(Environment.NewLine, Enumerable.Range(0, (source.Length + perLine - 1) / perLine)
                .Select(i => string.Concat(source.Skip(i * perLine).Take(perLine).Select(Hex2StringSpace)).TrimEnd()));
    }

}
