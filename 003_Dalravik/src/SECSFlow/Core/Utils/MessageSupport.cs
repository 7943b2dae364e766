/*
 * Builds a stream 9 message whose single binary item carries the received message's header bytes;
 * the device ID is copied only for function 1.
 */
using Dalravik.SECSFlow.Core.Object;

namespace Dalravik.SECSFlow.Core.Utils
{
	public class MessageSupport
	{
		public static SFMessage MakeS9FX(int function, SFMessage recd) {
			var msg = new SFMessage(9, function);
			if( 1 == function ) msg.DeviceId = recd.DeviceId;
			var bf = new BinaryFormat();
			bf.Arrays = recd.Header;
			msg.Add(bf);
			return msg;
		}
	}
}
