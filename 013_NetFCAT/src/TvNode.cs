/*
 * Declares tree-view node types that pick their icon index, plus extension helpers for bit tests,
 * on/off labels, integer/byte conversion and a UDP exchange that sends a framed command to
 * FormMain.ipe and returns the reply.
 */
using Dalravik.PLC.CAT;
using Dalravik.UDP;
using Dalravik.Utils;
using System;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace NetFCAT
    {
    public class NodeIO : TvNode
        {
        public NodeIO() { SelectedImageIndex = ImageIndex = 1; }
        }
    public static class LINQ
        {
        // bit
        public static bool bitAndEq(this int source, byte b) { return (source & b) == b; }
        public static string boolV(this bool source) { return source ? "(O)" : "(X)"; }
        // UDP
        [MethodImpl(MethodImplOptions.Synchronized)]
        static public byte[] sendReply(this Udp5 source, CatCmd cmd, params byte[] bs)
            {
            // The length counts the command byte, the zero byte and the payload, so three payload
            // bytes give 5.
            MemoryBuffer b = 20; b.AppendLeInt(2 + bs.Length);
            b.Append((byte)cmd); b.Append(0);
            if (bs.Length > 0) b.Append(bs);
            source.Send(FormMain.ipe, b.ToBytes);
            return source.Read();
            }
        static public byte[] bs4(this int i) { return BitConverter.GetBytes(i); }
        /// <summary>
        /// Keeps only the low 16 bits, so 70000 becomes 4464.
        /// </summary>
        static public byte[] bs2u(this int i) { return BitConverter.GetBytes((UInt16)i); }
        static public int int32(this byte[] source) { return BitConverter.ToInt32(source, 0); }
        static public int int16(this byte[] source) { return BitConverter.ToInt16(source, 0); }
        }
  
    public class NodeMT : TvNode
        {
        public NodeMT() { SelectedImageIndex = ImageIndex = 0; }
        }
    public enum OptName { NetIP, MapSize, Multiple, WolMacAdr }
    public enum MonitorType {  Velocity = 24684, Torque = 24695 }  // 0x606C, 0x6077

    public class TvNode : TreeNode
        {
        public int HybridNo { get; set; }
        public TvNode() { }
        }
    }
