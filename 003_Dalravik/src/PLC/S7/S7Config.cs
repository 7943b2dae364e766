/*
 * S7 connection settings, defaulting to port 102, PLC reference 0, own reference 1 and both TSAPs
 * 0x100.
 */
using System;

namespace Dalravik.PLC.S7
{
	[Serializable]
	public class S7Config : FpcConfig
	{
		public S7Config()
		{
			Port = 102;
			RefPLC = 0;
			RefMy = 1;
			TsapMy = TsapPLC = 0x100;
		}

		public int RefPLC { get; set; }

		public int RefMy { get; set; }

		public int TsapPLC { get; set; }

		public int TsapMy { get; set; }
	}
}
