/*
 * Byte-array helpers for reading and setting single bits, reversing, overwriting at an offset,
 * bounded copying, appending, comparing and rendering bytes as spaced hex. Some methods hand back
 * the caller's own array (swap without copy, replace) and others a new one (copy, append), so
 * check which before keeping references.
 */
using System;
using System.Linq;
using Dalravik.Utils;

namespace Dalravik.LINQ;

public static class ArrayExt
{
    /// <summary>
    /// Entry i holds 1 &lt;&lt; i, so an index outside 0..7 throws IndexOutOfRangeException.
    /// </summary>
    static readonly byte[] BIT_MASKS = { 0x01, 0x02, 0x04, 0x08, 0x10, 0x20, 0x40, 0x80 };

    internal static bool bitMaskIsSet(this byte source, int bitIdx)
    {
        var mask = BIT_MASKS[bitIdx];
        return (source & mask) == mask;
    }

    public static void bitMaskSet(this byte[] source, int byteIdx, int bitIdx, bool value)
    {
        AssertExt.assertTrue(NumberExt.btw(bitIdx, 0, 7), "bitIdx 0~7 only");
        var mask = BIT_MASKS[bitIdx];
        // Setting ORs the mask in and clearing ANDs with its complement: 0x0F with bitIdx 3
        // cleared gives 0x07, and with bitIdx 7 set gives 0x8F.
        source[byteIdx] = value ? (byte)(source[byteIdx] | mask) : (byte)(source[byteIdx] & ~mask);
    }

    internal static string toBase64(this byte[] source) => Convert.ToBase64String(source);
    public static byte[] swap(this byte[] source, bool copy = false)
    {
        // Without copy the caller's array is reversed in place and the same reference comes back.
        if (copy)
        {
            var dest = source.copy();
            Array.Reverse(dest);
            return dest;
        }
        else
        {
            Array.Reverse(source);
            return source;
        }
    }
    public static byte[] replace(this byte[] source, int idx, byte[] newbytes)
    {
        Array.Copy(newbytes, 0, source, idx, newbytes.Length);
        return source;
    }
    internal static byte[] copy(this byte[] source) => source.copy(0, source.Length);
    internal static byte[] copy(this byte[] source, int idx) => source.copy(idx, source.Length - idx);
    public static byte[] copy(this byte[] source, int idx, int length)
    {
        // With a 10-byte source and idx 4, a length of 6 passes and 7 fails; the one- and
        // two-argument overloads pass exactly the remaining length.
        var enough = source.Length - idx >= length;
        AssertExt.assertTrue(enough, "idx({0}) copy length({1}) source length({2})", idx, length, source.Length);
        var dest = new byte[length];
        Array.Copy(source, idx, dest, 0, length);
        return dest;
    }

    public static byte[] append(this byte[] source, params byte[] adds)
    {
        // Array.Resize allocates a new array holding the old bytes, so the caller's original keeps
        // its length; a 3-byte source with 2 adds becomes 5 bytes, with the adds written from
        // index 3.
        Array.Resize(ref source, source.Length + adds.Length);
        Array.Copy(adds, 0, source, source.Length - adds.Length, adds.Length);
        return source;
    }
    public static bool eq(this byte[] source, byte[] comp) => source.SequenceEqual(comp);

    /// <summary>
    /// Display bytes as hexadecimal string
    /// </summary>
    /// <param name="segments">split bytes subsets to n bytes</param>
    public static string hex(this byte[] bs, params int[] segments)
    {
        // A single segment of bs.Length is never reached by idx, so no spaces are emitted.
        if (segments.empty()) segments = new int[] { bs.Length };
        var r = (Ztring)(bs.Length * 3);
        var sum = segments.Sum();
        // si picks the current segment length and idx counts bytes since the last space. si
        // advances only while i is below the sum of all segments, so the last segment repeats: 5
        // bytes with {2} give groups 2,2,1; with {1,2} they give 1,2,2.
        for (int i = 0, si = 0, idx = 0; i < bs.Length; i++, idx++)
        {
            var sl = segments[si];
            if (sl == idx)
            {
                if (i < sum) si++;
                idx = 0;
                r.Add(" ");
            }
            r.Add(HexaUtils.hex[bs[i]]);
        }
        return (string)r;
    }
}
