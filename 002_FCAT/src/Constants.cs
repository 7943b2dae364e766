/*
 * Enumerations shared across the program: numbered option keys, slave categories, sync manager and
 * FMMU roles, indices of device properties, mailbox protocol bits, EEPROM commands and category
 * codes, and small mode switches.
 */
namespace FCAT
{
	public enum OptName
	{
		LanName, Topology, KillFrame,
		DstMacAdr,
		/// <summary>
		/// Numbering restarts at 20, so WatchdogTime is 21 and CoeLook is 31.
		/// </summary>
		Watchdog = 20, WatchdogTime, AliasAdr, IRQ, MapSize, PortNo, BufSizeK, Idle, Overheat, Timeout, CpuMask, CoeLook,
		DCAdps = 180, DCycle,
		EoeType = 200, EoeMAC, EoeIP, EoeSM, EoeGW, EoePort,
		/// <summary>
		/// EoePort is 205, so the explicit 206 keeps the values contiguous: RxPDOs run from 206 to
		/// 212, TxPDOs from 213 to 219, and JogMode follows at 220.
		/// </summary>
		RxPDOsPana = 206, RxPDOsOm, RxPDOsYas, RxPDOsLsH, RxPDOsFas, RxPDOsMitb, RxPDOsOrt,
		TxPDOsPana, TxPDOsOm, TxPDOsYas, TxPDOsLsH, TxPDOsFas, TxPDOsMitb, TxPDOsOrt,
		JogMode = 220,
		Forwards = 221
	}

	public enum CatType { Unknown, Motor, IO, Coupler, Hub }
	public enum TypeSM
	{
		NotUsed,
		MbxOut,
		MbxIn,
		PdoOut,
		PdoIn
	}
	public enum TypeFM
	{
		NotUsed,
		Output,
		Input,
		ReadMbx
	}
	public enum Device
	{
		Name = 0,
		OutputSize = 1,
		InputSize = 2,
		/// <summary>
		/// Value 3 is skipped, so these numbers are not a dense index.
		/// </summary>
		State = 4,
		Delay = 5,
		ConfigAddress = 6,
		ManufacturerId = 7,
		TypeId = 8,
		Rev = 9,
		MbxProtocol = 10
	}
	/// <summary>
	/// Each protocol has its own bit, so a set of supported protocols is an OR of these values; for
	/// example COE plus FOE is 0x0C.
	/// </summary>
	public enum MbxSupPtl
	{
		AOE = 0x01,
		EOE = 0x02,
		COE = 0x04,
		FOE = 0x08,
		SOE = 0x10,
		VOE = 0x20
	}
	public enum RomMtd
	{
		Read = 0x0100,
		Write = 0x0201,
		Reload = 0x0400
	}
	//Ref,IEC61158-6-12_Ed2.3_J_2014 5.2
	public enum RomCategory
	{
		CAT_NOP = 0x0000,
		PREAMBLE = 0x0001,
		STD_CONFIG = 0x0002,

		CAT_STRINGS = 10,
		CAT_DATATYPES = 20,
		CAT_GENERAL = 30,
		CAT_FMMU = 40,
		CAT_SM = 41,
		CAT_TXPDO = 50,
		CAT_RXPDO = 51,
		CAT_DCLOCK = 60,

		END = 0xffff
	}
	//Ref,IEC61158-6-12_Ed2.3_J_2014 5.2.3.2
	public enum RomGeneral
	{
		DetailCOE = 5,
		DetailFOE = 6,
		DetailEOE = 7,
		PhyPort = 0x10
	}

	public enum WdogType
	{
		Off,
		On
	}
	public enum EoeType
	{
		NotUse,
		Udp,
	}
	public enum JogMode
	{
		PP = 0,
		PV = 1,
	}
}
