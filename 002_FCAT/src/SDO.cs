/*
 * SDO command bytes and object-dictionary list types used when building CoE frames.
 */
namespace FCAT
{
	public enum SdoType : byte
	{
		DOWN_INIT = 0x21,
		/// <summary>
		/// COE.Dwld picks one of these four by the data length, from 1 to 4 bytes.
		/// </summary>
		DOWN_1B = 0x2f,
		DOWN_2B = 0x2b,
		DOWN_3B = 0x27,
		DOWN_4B = 0x23,
		DOWN_INIT_CA = 0x31,
		UP_REQ = 0x40,
		UP_1B = 0x4f,
		UP_2B = 0x4b,
		UP_3B = 0x47,
		UP_4B = 0x43,
		UP_REQ_CA = 0x50,
		UP_REQ_SEG = 0x60,
		ABORT = 0x80
	}

	/// <summary>
	/// Declared as short, so COE.ObjDefList can cast it directly into its 2-byte list-type field.
	/// </summary>
	public enum OdListT : short
	{
		Count = 0,
		AllObjs = 1,
		AbleRxPDO = 2,
		AbleTxPDO = 3,
		Stored = 4,
		Startup = 5
	}
}
