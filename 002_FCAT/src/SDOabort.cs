/*
 * 32-bit SDO abort codes, each named by its meaning, for matching the code a device returns in an
 * abort response.
 */
using Dalravik;

namespace FCAT
{
	public enum SdoAbort
	{
		/// <summary>
		/// Codes are grouped by their upper 16 bits. For example, every 0x0601xxxx entry names an
		/// access problem and every 0x0609xxxx entry a subindex or value-range problem.
		/// </summary>
		ToggleBitNotChgd = 0x05030000,
		ProtocolTimeout = 0x05040000,
		CmdInvalid = 0x05040001,
		OutOfMemory = 0x05040005,
		UnsupportAccess = 0x06010000,
		AttemptReadToWriteOnly = 0x06010001,
		AttemptWriteToReadOnly = 0x06010002,
		SubindexCannotBeWritten = 0x06010003,
		SdoCompleteAccessNotSupport = 0x06010004,
		ObjectLengthExceedMbxSize = 0x06010005,
		ObjectRxPdoDownloadBlocked = 0x06010006,
		ObjectNotExist = 0x06020000,
		CannotMappingPdo = 0x06040041,
		NumberOfObjectCountExceed = 0x06040042,
		IncompatibleReason = 0x06040043,
		IncompatibleDevice = 0x06040047,
		AccessFailHardwareError = 0x06060000,
		ParamCountMismatch = 0x06070010,
		ParamLengthTooHigh = 0x06070012,
		ParamLengthTooLow = 0x06070013,
		SubindexNotExist = 0x06090011,
		ValueRangeExceed = 0x06090030,
		WriteValueTooHigh = 0x06090031,
		WriteValueTooLow = 0x06090032,
		ModuleListMisMatch = 0x06090033,
		MaxValueLowerMinValue = 0x06090036,
		/// <summary>
		/// The 0x0800xxxx group covers general and device-state failures rather than problems with
		/// a single object.
		/// </summary>
		GeneralError = 0x08000000,
		LocalDeviceControl = 0x08000001,
		PresentDeviceStateNotPermit = 0x08000002,
		ObjectDicNotPresent = 0x08000003,
	}
}
