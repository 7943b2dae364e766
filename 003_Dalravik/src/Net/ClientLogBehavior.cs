using System.Linq;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using Dalravik.Logging;
using Dalravik.LINQ;
using static Dalravik.Logging.Logger;
using static System.Linq.Enumerable;

namespace Dalravik.Net
{
	/// <summary>
	/// WebHttpBehavior subclass that, when LoggingOn, injects a client message inspector
	/// emitting the full request and reply text via the dalravik logger.
	/// </summary>
	class ClientLogBehavior : WebHttpBehavior
	{
		public bool LoggingOn { get; set; }

		public override void ApplyClientBehavior (ServiceEndpoint endpoint, ClientRuntime clientRuntime)
		{
			base.ApplyClientBehavior (endpoint, clientRuntime);
			// The inspector is added only when the channel is built, so changing LoggingOn later
			// leaves existing clients unchanged.
			if (LoggingOn) {
				clientRuntime.MessageInspectors.Add (new ClientLogInspector ());
			}
		}

		public class ClientLogInspector : IClientMessageInspector
		{
			private static readonly Logger logger = GetLogger ();

			public object BeforeSendRequest (ref Message request, System.ServiceModel.IClientChannel channel)
			{
				// A message body can be read only once, so it is buffered and two copies are made:
				// one consumed by the dump, one sent in place of the original. int.MaxValue places
				// no limit on buffer size.
				MessageBuffer buffer = request.CreateBufferedCopy (int.MaxValue);
				Message dump = buffer.CreateMessage ();
				Message send = buffer.CreateMessage ();
				request = send;
				logger.I (">>" + RestMsgDump.TextOf (dump), new object [] { });
				return null;
			}

			public void AfterReceiveReply (ref Message reply, object correlationState)
			{
				MessageBuffer buffer = reply.CreateBufferedCopy (int.MaxValue);
				Message dump = buffer.CreateMessage ();
				Message put = buffer.CreateMessage ();
				reply = put;
				logger.I ("<<" + RestMsgDump.TextOf (dump), new object [] { });
			}
		}
	}

	static class RestMsgDump
	{
		/// <summary>
		/// Text dump of a message: every message header (its string value, or its name
		/// if the value is not a string) joined by commas, and the body written by a web
		/// message encoder. Returns a short failure note if the dump throws.
		/// </summary>
		public static string TextOf (Message message)
		{
			try {
				var hdrs = Range (0, message.Headers.Count)
					.Select (i => HeaderOf (message.Headers, i))
					.join (",");
				// Any exception becomes a short note, so a dump failure never stops the message.
				return "hdr=" + hdrs + " body=" + MsgToJson (message);
			} catch (System.Exception e) {
				return "raw-log-failed " + e.Message;
			}
		}

		private static string HeaderOf (MessageHeaders headers, int index)
		{
			try {
				// GetHeader<string> throws for a header whose value is not a string, and then its
				// name is logged instead.
				return headers.GetHeader<string> (index);
			} catch {
				return headers [index].Name;
			}
		}

		private static string MsgToJson (Message message)
		{
			var encoder = new WebMessageEncodingBindingElement ().CreateMessageEncoderFactory ().Encoder;
			using (var stream = new System.IO.MemoryStream (1024)) {
				encoder.WriteMessage (message, stream);
				stream.Position = 0;
				return Charset.UTF8.getString (stream.ToArray ());
			}
		}
	}
}
