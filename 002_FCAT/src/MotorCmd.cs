/*
 * Motor command codes; SvoOn restarts at 8, so JogOff is 11.
 */
using Dalravik.Common;

namespace FCAT
{
	public enum MotorCmd
	{
		MoveTo, Move2nd, MoveStop, Home, FaultReset, Continue, MoveOne,
		SvoOn = 8, JogP, JogM, JogOff
	}
}
