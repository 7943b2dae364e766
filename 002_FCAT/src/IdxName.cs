using System;
using Dalravik;
using Dalravik.LINQ;
using Dalravik.Utils;

namespace FCAT
{
	//Names of DataTypes defined by ETG
	//Ref, IEC61158-6-12_Ed2.3_J_2014 5.2.2 P236-
	public enum DataType : int
	{
		Bool = 0x01,
		I1 = 2,
		I2 = 3,
		I4 = 4,
		U1 = 5,
		U2 = 6,
		U4 = 7,
		Float = 8,
		StringVisible = 9,
		StringOctet = 10,
		StringUnicode = 11,
		TimeOfDay = 12,
		TimeDiff = 13,
		Domain = 15,
		I24bit = 16,
		Double = 17,
		I40bit = 18,
		I48bit = 19,
		I56bit = 20,
		I8 = 21,
		U24bit = 22,
		/// <summary>
		/// 23 is not used here, so U40bit is 24 and not the next value after U24bit.
		/// </summary>
		U40bit = 24,
		U48bit = 25,
		U56bit = 26,
		U8 = 27,
		Guid = 29,
		Byte = 30,
		BitArr8 = 45,
		BitArr16 = 46,
		BitArr32 = 47,
	}

	//ref,IEC61158-6-12_Ed2.3_J_2014 5.2.3.2
	public enum SyncMgrType : byte
	{
		Unk,
		MbxOut,
		MbxIn,
		Outputs,
		Inputs
	}
	public enum FmmuType : byte
	{
		/// <summary>
		/// Both 0 and 0xff count as unused.
		/// </summary>
		NotUse0 = 0,
		Outputs = 1,
		Inputs = 2,
		MbxRead = 3,
		NotUse = 0xff
	}

	//Adr Ranges for ESC-physical Adrs
	public enum REG
	{
		_000_INFO = 0x0000,         //EtherCAT slave controller ID and generic type
		_008_OPT = 0x0008,
		_010_ST_ADR_SET = 0x0010,   //station adr or alias.
		_012_ST_HW = 0x0012,        //hardware station adr
		_020_WRPT = 0x0020,         //write protect，書き込み禁止
		_040_DLL = 0x0040,
		_100_DLC = 0x0100,			//DL control
		_101_DL_PORT = 0x0101,		//DL port
		_103_DL_ADR2 = 0x0103,
		_110_ALC_WDLSP = 0x0110,
		_111_LAN_LOOP = 0x0111,
		_120_ALC = 0x0120,          //AL control
		_130_AL_STAT = 0x0130,      //init,preop,operate
		_134_AL_STAT_CODE = 0x0134,
		_140_PDI = 0x0140,          //PDI control
		_141_PDI = 0x0141,
		_200_IRQ = 0x0200,
		_300_RX_ERR = 0x0300,       //Recv Error Counter
		_400_WatchDog = 0x0400,     //watchdog divider
		_410_WD_PDI = 0x0410,       //watchdog timer PDI
		_420_WD_SM = 0x0420,        //watchdog timer SM
		_440_WD_SM_ST = 0x0440,
		_442_WD_CNT = 0x0442,
		_500_EPROM = 0x0500,        //EPROM/uC configuration
		_502_EEP_CTL = 0x0502,
		_504_EEP_ADR = 0x0504,      //EPROM address
		_508_EEP_DAT = 0x0508,      //EPROM data
		_510_MII = 0x0510,          //MII Management Control
		/// <summary>
		/// The FMMU blocks are 16 bytes apart and the sync manager blocks 8 bytes apart; a block's
		/// status byte is at offset 5, so 0x805 and 0x80d.
		/// </summary>
		_600_FMMU0 = 0x600,
		_610_FMMU1 = 0x610,
		_620_FMMU2 = 0x620,
		_630_FMMU3 = 0x630,
		_800_SM0 = 0x800,           //mailbox Out
		_808_SM1 = 0x808,           //mailbox In
		_810_SM2 = 0x810,           //PDO Out
		_818_SM3 = 0x0818,          //PDO In
		_805_SM0_STAT = 0x0805,
		_80d_SM1_STAT = 0x080d,
		_980_DC_CUC = 0x0980,
		_981_DC_SYNC_ACT = 0x0981,  //DC-SyncActivate
		_982_DC_SYNC_PULSE_LENGTH = 0x0982,
		_984_DC_ACT_STATUS = 0x0984,    //DC-ActivateStatus
		_990_DC_START0 = 0x0990,
		_900_DC_TIME0 = 0x0900,         //DC-ReceiveTime  PortX
		_904_DC_TIME1 = 0x0904,
		_908_DC_TIME2 = 0x0908,
		_90C_DC_TIME3 = 0x090c,
		_910_DC_SYS_TIME = 0x0910,      //DC-64Time
		_9A0_DC_CYCLE0 = 0x09a0,
		_920_DC_SYS_OFFSET = 0x0920,    //DC-64Offs
		_928_DC_SYS_DELAY = 0x0928,     //DC-64Dely
		_92C_DC_SYS_DIFF = 0x092c,      //DC-Diff
		_930_DC_SPEED_CNT = 0x0930,
		_932_DC_SPEED_DIFF = 0x0932,
		_934_DC_TIME_FILT = 0x0934,
		_936_DC_LATCH = 0x0936,
		_918_DC_PDU_TIME = 0x0918,
		_9A4_DC_CYCLE1 = 0x09a4,
		_9A8_DC_LATCH = 0x09a8,
		/// <summary>
		/// Members are not in address order, so sorting by name differs from sorting by value.
		/// </summary>
		_f00_DIO = 0xf00,
		_e00_ESC = 0xe00,
		_e08_ESC = 0xe08,
		_f80_RAM = 0xf80,
		PDRAM = 0x1000,
	}
}
