using Dalravik.SECSFlow.Core.Object;

namespace Dalravik.SECSFlow.Core.Utils
{
	/// <summary>
	/// SSS Message Utility
	/// </summary>
	public class MessageSupport
	{
		/// <summary>
		///  Abort / S9Fy use
		/// </summary>
		public static SFMessage MakeS9FX(int function, SFMessage recd)
		{
			SFMessage msg = new SFMessage(9, function);
			// Only S9F1 copies the received device id. The body is one binary item holding the
			// received header.
			if(function is 1) msg.DeviceId = recd.DeviceId;
			BinaryFormat bf = new BinaryFormat();
			bf.Arrays = recd.Header;
			msg.Add(bf);
			return msg;
		}
	}
}
