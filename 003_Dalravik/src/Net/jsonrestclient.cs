/*
 * Logs the request and reply messages of a WCF web HTTP client. When LoggingOn is set,
 * ClientLogBehavior attaches ClientLogInspector, which buffers each message, logs one copy through
 * RestMsgDump and passes the other copy on, because a WCF message can be read only once.
 * RestMsgDump joins the header texts and encodes the body, and returns an error text instead of
 * throwing.
 */
using System.IO;
using System.Linq;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using Dalravik.LINQ;
using Dalravik.Logging;

namespace Dalravik.Net;

class ClientLogBehavior : WebHttpBehavior {
  public bool LoggingOn { get; set; }

  public override void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime) {
    base.ApplyClientBehavior(endpoint, clientRuntime);
    // LoggingOn is checked only when the behavior is applied, so setting it later does not add the
    // inspector.
    if (LoggingOn) {
      clientRuntime.MessageInspectors.Add(new ClientLogInspector());
    }
  }

  public class ClientLogInspector : IClientMessageInspector {
    static Logger logger = Logger.GetLogger();

    public object BeforeSendRequest(ref Message request, System.ServiceModel.IClientChannel channel) {
      // Passing int.MaxValue puts no size cap on the buffered copy.
      var buffer = request.CreateBufferedCopy(int.MaxValue);
      var msgForLog = buffer.CreateMessage();
      var msg = buffer.CreateMessage();
      request = msg;

      logger.I(">>" + RestMsgDump.TextOf(msgForLog));

      // No correlation state is needed, since AfterReceiveReply never reads it.
      return null;
    }
    public void AfterReceiveReply(ref Message reply, object correlationState) {
      var buffer = reply.CreateBufferedCopy(int.MaxValue);
      var msgForLog = buffer.CreateMessage();
      var msg = buffer.CreateMessage();
      reply = msg;

      logger.I("<<" + RestMsgDump.TextOf(msgForLog));
    }
  }
}

static class RestMsgDump {
  public static string TextOf(Message message) {
    try {
      string headerText = Enumerable.Range(0, message.Headers.Count)
        .Select(i => HeaderOf(message.Headers, i))
        .join(",");

      return "hdr=" + headerText + " body=" + MsgToJson(message);
    } catch (System.Exception e) {
      return "raw-log-failed " + e.Message;
    }
  }
  static string HeaderOf(MessageHeaders headers, int index) {
    //온 헤더가 아직 처리전. string 으로 읽지 않았고.. 
    try { return headers.GetHeader<string>(index); } catch { return headers[index].Name; }
  }
  static string MsgToJson(Message message) {
    MessageEncoder encoder = new WebMessageEncodingBindingElement().CreateMessageEncoderFactory().Encoder;

    using var ms = new MemoryStream(1024);
    encoder.WriteMessage(message, ms);

    ms.Position = 0;  //이후. 결과 값 가져오려면 stream position 초기화!
    return StringExt.getString(Charset.UTF8, ms.ToArray());
  }
}
