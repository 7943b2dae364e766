/*
 * Numeric codes for EtherCAT datagram commands, interrupt sources, and access widths.
 */
using System;
using Dalravik;

namespace FCAT
{
	//Ref,IEC61158-6-12_Ed2.3_J_2014 3.7.3.8
	public enum FrameType : byte
	{
		NOP = 0,
		Aprd = 1,
		Apwr = 2,
		Fprd = 4,
		Fpwr = 5,
		FPRW = 6,
		Brd = 7,
		Bwr = 8,
		Lrd = 10,
		Lwr = 11,
		LRW = 12,
		ARMW = 13,
		FRMW = 14,
		EXT = 0xff
	}
	public enum IrqType
	{
		Latch = 0x00,
		EscEvent = 0x02,
		ALState = 0x04
	}

	/// <summary>
	/// The values are bit counts; for example, Wd2 is 32 bits.
	/// </summary>
	public enum SIZE : byte
	{
		NO = 0,
		Bit = 1,
		Byte = 8,
		Wd1 = 16,
		Wd2 = 32
	}
}
