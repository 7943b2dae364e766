/*
 * Supplies the frame model and the extension helpers used to build and read frames. Frame holds a
 * write body and a read body: the z-prefixed helpers turn a register or address plus a body or a
 * length into CMD frame objects with Ado, Adp, Length and BodyWr filled in, and Decode later
 * splits AllRd into IrQ, BodyRd and WorkCount. Fwd1 carries one parsed forwarding rule, which
 * Program.FwdValues applies on every cycle. The other helpers convert between numbers and byte
 * arrays in machine byte order, format bits and status codes, and guard conversions with range
 * assertions.
 */
using Dalravik;
using Dalravik.Common;
using Dalravik.Concurrent;
using Dalravik.LINQ;
using Dalravik.Logging;
using Dalravik.Net;
using Dalravik.Utils;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.ServiceProcess;


namespace FCAT
{
    /// <summary>
    /// One forwarding rule parsed from the Forwards option. FwdValues copies SizeW words from Org,
    /// starting at word OrgWdr, into Dst at word DstWdr, scaled by Rate percent. Word indexes are
    /// doubled to get byte offsets, so an OrgWdr of 3 starts at byte 6.
    /// </summary>
    class Fwd1:Foco
    {
        public byte[] Org { get; set; }
        public byte[] Dst { get; set; }
        public int OrgWdr { get; set; }
        public int DstWdr { get; set; }
        public int SizeW { get; set; }
        public int Rate { get; set; }
    }

    /// <summary>
    /// Base class for command frames. Subclasses supply the frame type and the encoded bytes, while
    /// the bodies and counters live here.
    /// </summary>
    public abstract class Frame:Foco
    {
        public string NameType { get => "{0,-4}".format(GetType().Name); }
        public int SeqNo { get; internal set; }
        /// <summary>
        /// Body length in bytes. Decode uses it both to cut BodyRd and to find WorkCount, so it
        /// must match the length the frame was built with.
        /// </summary>
        public int Length { get; set; }
        public int IrQ { get; internal set; }
        public int WorkCount { get; set; }
        public byte[] BodyWr { get; set; }
        public byte[] BodyRd { get; set; }
        public bool IsLast { get; set; }
        public bool MbxAborted { get; set; }

        /// <summary>
        /// Defaults to a 2-byte length and empty arrays, so BodyRd and BodyWr are empty rather than
        /// null until a body is assigned.
        /// </summary>
        public Frame()
        {
            Length = 2;
            BodyRd = new byte[0];
            BodyWr = new byte[0];
        }

        /// <summary>
        /// Reads fixed positions in AllRd: two bytes at offset 8 as the unsigned IrQ, Length bytes
        /// from offset 10 as BodyRd, then the two bytes right after the body as WorkCount. With
        /// Length 4, the body spans bytes 10–13 and WorkCount spans bytes 14–15. AllRd must
        /// therefore hold at least 12 + Length bytes, and Length must be set before this is called.
        /// </summary>
        public void Decode()
        {
            IrQ = AllRd.copy(8, 2).int16u();
            BodyRd = AllRd.copy(10, Length);
            WorkCount = AllRd.copy(10 + Length, 2).int16u();
        }
        public byte[] AllRd { get; set; }

        public abstract FrameType WhichFrame { get; }
        public abstract byte[] Encode { get; }
    }

    static class LINQ
    {
        /// <summary>
        /// Yields source consecutive integers starting at start, so 3.loop(1) gives 1, 2, 3. A
        /// negative count makes Enumerable.Range throw.
        /// </summary>
        public static IEnumerable<int> loop(this int source, int start = 0)
        {
            return Enumerable.Range(start, source);
        }

        public static bool WinNT
        {
            get
            {
                return Environment.OSVersion.Platform == PlatformID.Win32NT;
            }
        }

        /// <summary>
        /// Parses a base-2 string, so "101" gives 5. Any character other than 0 or 1 makes Convert
        /// throw a FormatException.
        /// </summary>
        public static int bit2(this string source)
        {
            return Convert.ToInt32($"{source}", 2);
        }

        /// <summary>
        /// Formats without leading zeros, so 5 gives "101". Negative values come out as their full
        /// 32-digit two's-complement form.
        /// </summary>
        public static string bit2(this int source)
        {
            return Convert.ToString(source, 2);
        }

        /// <summary>
        /// True when source is an exact multiple of div; for example, 12.div0(4) is true. A div of
        /// 0 throws DivideByZeroException.
        /// </summary>
        public static bool div0(this int source, int div)
        {
            return (source % div).Equals(0) ? true : false;
        }

        public static bool odd(this int source)
        {
            return (source % 2).Equals(1) ? true : false;
        }

        public static string boolV(this bool source)
        {
            return source ? "(O)" : "(X)";
        }

        /// <summary>
        /// True only when every bit set in b is also set in source. For example,
        /// 0x0F.bitAndEq(0x05) is true but 0x0F.bitAndEq(0x11) is false, and a mask of 0 always
        /// gives true.
        /// </summary>
        public static bool bitAndEq(this byte source, byte b)
        {
            return (source & b) == b;
        }

        public static bool bitAndEq(this int source, byte b)
        {
            return (source & b) == b;
        }

        public static bool bitAndEq(this int source, int i)
        {
            return (source & i) == i;
        }

        /// <summary>
        /// Packs a 4-byte entry in this order: the size byte, then subidx, then the numeric value
        /// of e written through AppendLeUshort. The order of the Append calls fixes the byte
        /// layout.
        /// </summary>
        public static byte[] pdo(this SIZE sz, Dalravik.PLC.CAT.CANstd e, int subidx = 0)
        {
            var buff = (MemoryBuffer)4;
            buff.Append(new byte[] { (byte)sz });
            buff.Append(subidx);
            buff.AppendLeUshort((int)e);
            return buff.ToBytes;
        }

        /// <summary>
        /// Maps a status code to fixed text and prefixes it with the code in hex, so 0x11 gives
        /// "Code(0x11) Invalid requested state change". Codes not listed keep the empty text.
        /// Because x2 only sets a minimum width, 0x100 prints as "Code(0x100) ".
        /// </summary>
        public static string errText(this int code)
        {
            var err = string.Empty;
            switch (code)
            {
                case 0x0001:
                    err = "Unspecified error";
                    break;

                case 0x0002:
                    err = "Slave needs more memory";
                    break;

                case 0x0004:
                    err = "Output/Input mapping is not valid";
                    break;

                case 0x0011:
                    err = "Invalid requested state change";
                    break;

                case 0x0012:
                    err = "Unknown requested state change";
                    break;

                case 0x0013:
                    err = "Boot state not supported";
                    break;

                // Both codes share one message.
                case 0x0015:
                case 0x0016:
                    err = "Invalid mailbox configuration";
                    break;

                case 0x0017:
                    err = "Invalid sync manager configuration";
                    break;

                case 0x0018:
                    err = "No valid inputs available";
                    break;

                case 0x0019:
                    err = "No valid outputs available";
                    break;

                case 0x001a:
                    err = "Synchronization error";
                    break;

                case 0x001b:
                    err = "Sync manager watchdog";
                    break;

                case 0x001d:
                    err = "SM configuration for output process data is invalid";
                    break;

                case 0x001e:
                    err = "SM configuration for input process data is invalid";
                    break;

                case 0x001f:
                    err = "Invalid watchdog configuration";
                    break;

                case 0x0020:
                    err = "Slave needs cold start";
                    break;

                case 0x0024:
                    err = "Invalid Input Mapping";
                    break;

                case 0x0025:
                    err = "Invalid output mapping";
                    break;

                case 0x0027:
                    err = "Freerun not supported";
                    break;

                case 0x0028:
                    err = "Synchronization not supported";
                    break;

                case 0x0029:
                    err = "Freerun needs 3 Buffer Mode";
                    break;

                case 0x002a:
                    err = "Background Watchdog";
                    break;

                case 0x002c:
                    err = "Fatal Sync Error";
                    break;

                case 0x002d:
                    err = "SyncSignal not received(sync0/sync1 events)";
                    break;

                case 0x0030:
                    err = "Invalid DC sync configuration";
                    break;

                case 0x0031:
                    err = "Invalid DC latch configuration";
                    break;

                case 0x0032:
                    err = "Master not synchronized, at least one DC event recieved";
                    break;

                case 0x0033:
                    err = "DC sync IO error";
                    break;

                case 0x0034:
                    err = "DC sync timeout error";
                    break;

                case 0x0035:
                    err = "DC invalid sync cycle time";
                    break;

                case 0x0036:
                    err = "DC Sync0 cycle time does not fit";
                    break;

                case 0x0037:
                    err = "DC Sync1 cycle time does not fit";
                    break;

                case 0x0050:
                    err = "EEPROM no access(EEPROM not assigned to PDI)";
                    break;

                case 0x0051:
                    err = "EEPROM access error";
                    break;

                case 0x0070:
                    err = "Detected module id list does not match(MDP)";
                    break;

                default:
                    break;
            }
            return $"Code(0x{code:x2}) {err}";
        }

        /// <summary>
        /// Math.Abs throws an OverflowException for int.MinValue, because it has no positive int
        /// counterpart.
        /// </summary>
        public static int abs(this int source)
        {
            return Math.Abs(source);
        }

        public static double abs(this double source)
        {
            return Math.Abs(source);
        }

        /// <summary>
        /// Flattens several byte arrays into one body in argument order. A 2-byte array and a
        /// 4-byte array become one 6-byte write with Length 6.
        /// </summary>
        public static CMD.FPWR zFpwR(this REG source, int adp, params byte[][] bb)
        {
            return source.intOf().zFpwR(adp, bb.SelectMany(x => x).ToArray());
        }
        public static CMD.FPWR zFpwR(this REG source, int adp, params byte[] bb)
        {
            return source.intOf().zFpwR(adp, bb);
        }

        /// <summary>
        /// Length is taken from the body so the two cannot disagree; source becomes Ado and adp
        /// becomes Adp.
        /// </summary>
        public static CMD.FPWR zFpwR(this int source, int adp, params byte[] bb)
        {
            return new CMD.FPWR() { Adp = adp, Ado = source, Length = bb.Length, BodyWr = bb };
        }

        public static Frame zFprD(this REG source, int length, int adp)
        {
            return source.intOf().zFprD(length, adp);
        }

        /// <summary>
        /// Allocates a zero-filled buffer of the read length as BodyWr, which keeps Length and the
        /// buffer size equal.
        /// </summary>
        public static Frame zFprD(this int source, int length, int adp)
        {
            return zFprD(source, new byte[length], adp);
        }
        static Frame zFprD(this int source, byte[] bs, int adp)
        {
            return new CMD.FPRD() { Adp = adp, Ado = source, Length = bs.Length, BodyWr = bs };
        }

        /// <summary>
        /// Builds one write frame per body in lbs, in list order, with Adp counting down from init.
        /// With init 0 and three bodies, the Adp values are 0, -1 and -2, which the ushort cast
        /// turns into 0, 65535 and 65534. An empty list returns an empty list.
        /// </summary>
        public static List<Frame> zApwR(this REG source, int init, List<byte[]> lbs)
        {
            var cnt = lbs.Count;
            var rl = new List<Frame>(cnt);
            int i = 0, adp = init;
            while (i < cnt)
            {
                var fr = new CMD.APWR() { Ado = source.intOf(), Length = lbs[i].Length, Adp = (ushort)adp, BodyWr = lbs[i] };
                rl.Add(fr);
                i++; adp--;
            }
            return rl;
        }

        /// <summary>
        /// Uses the same Adp countdown as zApwR, but produces slcnt read frames that each request
        /// lenBytes bytes and assign no write body.
        /// </summary>
        public static List<Frame> zAprD(this REG source, int init, int slcnt, int lenBytes)
        {
            var rl = new List<Frame>(slcnt);
            int i = 0, adp = init;
            while (i < slcnt)
            {
                var fr = new CMD.APRD() { Ado = source.intOf(), Length = lenBytes, Adp = (ushort)adp };
                rl.Add(fr);
                i++; adp--;
            }
            return rl;
        }

        public static Frame zBrD(this REG source, int length)
        {
            return new CMD.BRD() { Ado = source.intOf(), Length = length };
        }

        /// <summary>
        /// Rejects a zero length through the assertion, then sends a zero-filled body of that
        /// length.
        /// </summary>
        public static Frame zBwrL(this REG source, int length)
        {
            length.assertNotEqual(0);
            var bs = new byte[length];
            return source.zBwrB(bs);
        }

        public static Frame zBwrB(this REG source, params byte[] bs)
        {
            return source.intOf().zBwR(bs);
        }
        static Frame zBwR(this int source, params byte[] bs)
        {
            return new CMD.BWR() { Ado = source, Length = bs.Length, BodyWr = bs };
        }

        public static Frame zLwR(this int adr, byte[] bs)
        {
            return new CMD.LWR() { Length = bs.Length, Addr = adr, BodyWr = bs };
        }

        /// <summary>
        /// Unlike zLwR, the body here is a zero-filled buffer sized to the read length.
        /// </summary>
        public static Frame zLrD(this int adr, int length)
        {
            return new CMD.LRD() { Length = length, Addr = adr, BodyWr = new byte[length] };
        }

        /// <summary>
        /// Converts the enum's underlying value; a value outside 0–255 makes Convert throw an
        /// OverflowException.
        /// </summary>
        public static byte byteOf(this Enum source)
        {
            return Convert.ToByte(source);
        }

        /// <summary>
        /// Copies the whole source into dst starting at dstIdx. When dst lacks room,
        /// Buffer.BlockCopy throws an ArgumentException rather than truncating.
        /// </summary>
        public static void copyTo(this byte[] source, byte[] dst, int dstIdx)
        {
            Buffer.BlockCopy(source, 0, dst, dstIdx, source.Length);
        }

        /// <summary>
        /// Checks the Int16 limits before the cast, because the cast alone would wrap: 40000 would
        /// silently become -25536. The output is 2 bytes in machine byte order, which is
        /// little-endian on x86 and x64.
        /// </summary>
        public static byte[] bs2(this int i)
        {
            i.btw(-32768, 32767).assertTrue("bs2 range error({0})", i);
            return BitConverter.GetBytes((Int16)i);
        }

        /// <summary>
        /// Applies the same guard for UInt16, since -1 would otherwise wrap to 65535.
        /// </summary>
        public static byte[] bs2u(this int i)
        {
            i.btw(0, 65535).assertTrue("bs2u range error({0})", i);
            return BitConverter.GetBytes((UInt16)i);
        }

        /// <summary>
        /// Produces 4 bytes in machine byte order with no range check, since every uint fits.
        /// </summary>
        public static byte[] bs4(this uint i)
        {
            return BitConverter.GetBytes(i);
        }

        public static byte[] bs4(this int i)
        {
            return BitConverter.GetBytes(i);
        }

        public static byte[] bs8(this long l)
        {
            return BitConverter.GetBytes(l);
        }

        public static byte[] bs8(this ulong l)
        {
            return BitConverter.GetBytes(l);
        }

        /// <summary>
        /// Reads only the first two bytes. The bytes 0xFF 0xFF give -1 here but 65535 from int16u.
        /// </summary>
        public static int int16(this byte[] source)
        {
            return BitConverter.ToInt16(source, 0);
        }

        public static int int16u(this byte[] source)
        {
            return BitConverter.ToUInt16(source, 0);
        }

        public static int int32(this byte[] source)
        {
            return BitConverter.ToInt32(source, 0);
        }

        public static ulong longu(this byte[] source)
        {
            // Requires exactly 8 bytes; a shorter or longer array fails the assertion instead of
            // being read partly.
            source.Length.assertEqual(8);
            return BitConverter.ToUInt64(source, 0);
        }
    }
}
