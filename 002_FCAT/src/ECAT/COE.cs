/*
 * Builds CoE mailbox frames for SDO expedited download, upload request, and two SDO information
 * requests. Each method fills a MemoryBuffer of MbxSize bytes in the same order: a 6-byte mailbox
 * header (length, address, channel byte, type 3), then a 2-byte CoE header, then the service body.
 * It then pads the frame with zeros up to MbxSize and returns the bytes. The methods share no
 * state apart from MbxSize, so they can be called in any order.
 */
using Dalravik;
using Dalravik.LINQ;
using Dalravik.Utils;
using System;

namespace FCAT.ECAT
{
	//Ref,IEC61158-6-12_Ed2.3_J_2014 5.6.2.2
	public class COE
	{
		/// <summary>
		/// Every frame is zero-padded up to this size.
		/// </summary>
		public COE() { MbxSize = 128; }
		public int MbxSize { get; set; }

		/// <summary>
		/// Written into the mailbox header's type byte; EOE writes 2 in the same place.
		/// </summary>
		int Type { get => 3; }

		//SDO_D_D_REQ
		public byte[] Dwld(Int32 sdoid, Int32 subidx, byte[] data)
		{
			var MB = (MemoryBuffer)MbxSize;

			//Header
			MB.AppendLeUshort(10);
			// The length is fixed at 10 because the body is always 2 CoE + 1 command + 2 index + 1
			// subindex + 4 data bytes.
			MB.AppendLeUshort(0);
			MB.Append(0);
			MB.Append(Type);

			//COE Header		0x2000 SDOrequest
			MB.Append(new byte[] { 0, 0x20 });
			// Only lengths 1 to 4 set a command byte; any other length is rejected, since the
			// expedited frame cannot carry it.
			switch (data.Length)
			{
			case 1: MB.Append(EnumExt.intOf(SdoType.DOWN_1B)); break;
			case 2: MB.Append(EnumExt.intOf(SdoType.DOWN_2B)); break;
			case 3: MB.Append(EnumExt.intOf(SdoType.DOWN_3B)); break;
			case 4: MB.Append(EnumExt.intOf(SdoType.DOWN_4B)); break;
			default: throw new ArgumentOutOfRangeException(nameof(data));
			}

			//mailboxSDOIndex
			MB.AppendLeUshort(sdoid);
			MB.Append(subidx);

			//mailboxSDOData
			MB.Append(data);
			// Trailing zeros then pad the frame to MbxSize.
			MB >>= 0;

			MB.PosEnd();
			MB.Fill(MbxSize - MB.Length, 0);
			return MB.ToBytes;
		}
		//SDO_U_REQ
		public byte[] Upld(Int32 sdoid, Int32 subidx)
		{
			var MB = (MemoryBuffer)MbxSize;

			//Header
			MB.AppendLeUshort(0);
			// The leading length is written as 0 here, and the value computed after the body is
			// built is written later.
			MB.AppendLeUshort(0);
			MB.Append(0);
			MB.Append(Type);

			//COE header		0x2000 SDOrequest
			MB.Append(new byte[] { 0, 0x20 });

			//SDO
			MB.Append(EnumExt.intOf(SdoType.UP_REQ));
			MB.AppendLeUshort(sdoid);
			MB.Append(subidx);
			MB.Fill(4, 0);
			MB >>= 0;

			// The body length is the total minus the 6-byte header: 6 + 2 + 1 + 2 + 1 + 4 = 16
			// bytes in all, so 10; the assert checks the total of 16.
			MB.AppendLeUshort(MB.Length - 6);
			MB.Length.assertEqual(16);

			MB.PosEnd();
			MB.Fill(MbxSize - MB.Length, 0);
			return MB.ToBytes;
		}
		//SDO_UTXT_REQ
		public byte[] UpTxt(Int32 sdoid)
		{
			var MB = (MemoryBuffer)MbxSize;

			//Header
			MB.AppendLeUshort(0);
			MB.AppendLeUshort(0);
			MB.Append(0);
			MB.Append(Type);

			//CoE Header		0x8000 SDOinformation
			MB.Append(new byte[] { 0, 0x80 });
			// The opcode byte selects the information service: 3 here, and 1 in ObjDefList.
			MB.Append(3);
			MB.Append(0);
			MB.AppendLeUshort(0);

			//SDO Upload Request
			MB.AppendLeUshort(sdoid);
			MB >>= 0;

			// Header 6 + CoE 2 + opcode 1 + reserved 1 + fragments 2 + index 2 gives 14 bytes, so
			// the body length is 8.
			MB.AppendLeUshort(MB.Length - 6);
			MB.Length.assertEqual(14);

			MB.PosEnd();
			MB.Fill(MbxSize - MB.Length, 0);
			return MB.ToBytes;
		}
		//SDOObjLIST
		public byte[] ObjDefList(OdListT type)
		{
			var MB = (MemoryBuffer)MbxSize;

			//Header
			MB.AppendLeUshort(0);
			MB.AppendLeUshort(0);
			MB.Append(0);
			MB.Append(Type);

			//CoE Header		0x8000 SDOinformation
			MB.Append(new byte[] { 0, 0x80 });
			MB.Append(1);
			MB.Append(0);
			MB.AppendLeUshort(0);

			// The list type is cast to short and sent as a little-endian ushort; ObjDefList's
			// total length of 14 is reached the same way as in UpTxt.
			MB.AppendLeUshort((short)type);
			MB >>= 0;

			MB.AppendLeUshort(MB.Length - 6);
			MB.Length.assertEqual(14);

			MB.PosEnd();
			MB.Fill(MbxSize - MB.Length, 0);
			return MB.ToBytes;
		}
	}
}
