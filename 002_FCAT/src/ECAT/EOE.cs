/*
 * Builds EoE mailbox frames (type 2): init, raw Ethernet payload, fragment, IP parameter request
 * and MAC filter request. All except Data and Fragment pad their result with zeros to MbxSize. The
 * source MAC template is parsed once, at class load, from the EoeMAC option. The fragment frame
 * number comes from a static counter, so it advances across every instance.
 */
using Dalravik;
using Dalravik.Common;
using Dalravik.LINQ;
using Dalravik.Utils;
using System;
using System.Globalization;
using System.Linq;

namespace FCAT.ECAT
{
	public class EOE
	{
		/// <summary>
		/// The option string is split on '-' and each part is parsed as hex; the default gives 6
		/// bytes. A malformed value throws when the class is first used.
		/// </summary>
		public static byte[]
			optEoeMac = EnumExt.option(OptName.EoeMAC, "02-01-05-10-03-00")
			.Split('-').Select(x => byte.Parse(x, NumberStyles.HexNumber)).ToArray();
		public int Port { get; set; }
		public int MbxSize { get; set; }

		public EOE() { MbxSize = 128; }

		int Type { get => 2; }

		public byte[] Init(params byte[] ds)
		{
			var MB = (MemoryBuffer)MbxSize;
			MB.AppendLeUshort(4);
			MB.AppendLeUshort(0);
			MB.Append(0);
			MB.Append(Type);
			// The port goes into the upper nibble; for example, port 1 gives 0x10.
			MB.Append(Port << 4);
			MB.Append(1);
			MB.Append(new byte[2]);
			MB.Append(ds);
			MB >>= 0;
			MB.PosEnd();
			MB.Fill(MbxSize - MB.Length, 0);
			return MB.ToBytes;
		}
		/// <summary>
		/// Unlike the other builders, this writes no mailbox header and adds no padding. It only
		/// concatenates destination MAC, source MAC, EtherType and payload.
		/// </summary>
		public byte[] Data(byte[] dstMac, byte[] srcMac, byte[] ethType, byte[] ds)
		{
			var MB = (MemoryBuffer)MbxSize;
			MB.Append(dstMac);
			MB.Append(srcMac);
			MB.Append(ethType);
			MB.Append(ds);
			return MB.ToBytes;
		}
		static CycleCounter frameNo = new CycleCounter(1, 15);
		public byte[] Fragment(byte[] body, bool last = true, Int32 fragNo = 0)
		{
			var MB = (MemoryBuffer)MbxSize;
			// The length covers the 4 EoE header bytes written below plus the body.
			MB.AppendLeUshort(4 + body.Length);
			MB.AppendLeUshort(0);
			MB.Append(0);
			MB.Append(Type);
			MB.Append(0);
			MB.Append(last ? 1 : 0);
			// For example, a 100-byte body gives 100 / 32 + 1 = 4.
			var cCnt = body.Length / 32 + 1;
			var fNo = frameNo.Next;
			// Fragment number sits in bits 0–5, the 32-byte count in bits 6–11, and the frame
			// number from bit 12. For example, fragNo 0, cCnt 4, fNo 3 gives 0x0100 | 0x3000 =
			// 0x3100.
			var hdr = fragNo | (cCnt << 6) | (fNo << 12);
			MB.AppendLeUshort(hdr);
			MB.Append(body);
			return MB.ToBytes;
		}
		public byte[] IpAdr(byte[] ip4, byte[] subnet, byte[] gateway)
		{
			var MB = (MemoryBuffer)MbxSize;
			// 62 = 2 (frame, port) + 2 + 4 + 6 MAC + 4 IP + 4 subnet + 4 gateway + 4 + 32.
			MB.AppendLeUshort(62);
			MB.AppendLeUshort(0);
			MB.Append(0);
			MB.Append(Type);
			MB.Append(2);       //Frame=IpReq
			MB.Append(0);       //port     don't care at master req.
			MB.AppendLeUshort(0);
			MB.AppendLeInt(15);
			var ips = optEoeMac.copy(0, 6);
			ips[5] = ip4[3];
			MB.Append(ips);
			MB.Append(ip4.swap(true));
			MB.Append(subnet.swap(true));
			MB.Append(gateway.swap(true));
			MB.Append(new byte[4]);
			MB.Append(new byte[32]);
			MB >>= 0;
			MB.PosEnd();
			MB.Fill(MbxSize - MB.Length, 0);
			return MB.ToBytes;
		}
		public byte[] MacFilter(Int32 mfcnt, Int32 mfmask, Boolean inhbBrcast)
		{
			var MB = (MemoryBuffer)MbxSize;
			// The length of 6 covers the frame and port bytes, 2 reserved bytes, the filter byte
			// and one zero byte.
			MB.AppendLeUshort(6);
			MB.AppendLeUshort(0);
			MB.Append(0);
			MB.Append(Type);
			MB.Append(4);    //Frame=MacFilterReq
			MB.Append(1);    //port     don't care at master req.
			MB.Append(new byte[2]);
			// For example, mfcnt 2, mfmask 1 and inhibit set give 2 | 0x10 | 0x80 = 0x92. With
			// inhibit clear, bit 7 is masked off.
			Int32 ftr = mfcnt | (mfmask << 4);
			ftr = inhbBrcast ? (ftr | 0x80) : (ftr & 0x7f);
			MB.Append(ftr);
			MB.Append(0);
			MB >>= 0;
			MB.PosEnd();
			MB.Fill(MbxSize - MB.Length, 0);
			return MB.ToBytes;
		}
	}
}
