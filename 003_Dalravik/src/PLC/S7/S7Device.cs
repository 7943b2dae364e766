/*
 * A fixed set of S7 memory areas, each pairing an enum name with the byte code that Code returns.
 * The private constructor keeps creation inside the class, which builds six static instances.
 * ToString gives the area name used in display addresses.
 */
using System;
using Dalravik.PLC.Model;

namespace Dalravik.PLC.S7
{
	[Serializable]
	class S7Device : Device
	{
		private S7Device(eMem e)
		{
			MCode = e;
		}

		private enum eMem
		{
			PE = 0x81,
			PA = 0x82,
			MK = 0x83,
			DB = 0x84,
			CT = 0x1C,
			TM = 0x1D,
		}

		private eMem MCode { get; set; }

		public override byte Code
		{
			get { return (byte)MCode; }
		}

		public override string ToString()
		{
			return MCode.ToString();
		}

		public static S7Device PE = new S7Device(eMem.PE);
		public static S7Device PA = new S7Device(eMem.PA);
		public static S7Device MK = new S7Device(eMem.MK);
		public static S7Device DB = new S7Device(eMem.DB);
		public static S7Device CT = new S7Device(eMem.CT);
		public static S7Device TM = new S7Device(eMem.TM);
	}
}
