/*
 * An S7 bit block that defaults to the DB device. Its display address joins the device, the
 * group's DbNo, the four-digit address and the hex bit index, so DbNo 5, Address 12 and bit 3 show
 * as DB5,0012.3.
 */
using System;
using Dalravik.PLC.Model;
using Dalravik.Utils;

namespace Dalravik.PLC.S7
{
	[Serializable]
	public class S7BitBlock : BitBlock
	{
		public S7BitBlock()
		{
			Device = S7Device.DB;
		}

		public override string DspAddr
		{
			get => String.Format("{0}{1},{2:D4}.{3:X}", Device, LINQ.castS7(Group).DbNo, Address, BitIndex);
		}
	}
}
