/*
 * Builds a stream 9 reply to a received message: the function number is given, DeviceId is copied
 * only for function 1, and the received header is attached as binary data.
 */
using Dalravik.SECSFlow.Core.Object;

namespace Dalravik.HSMS
{
    static class LINQ
    {
        public static SFMessage makeS9Fy(this SFMessage recd, int function)
        {
            var send = new SFMessage(9, function);

            //-- Device Id 는 req 받을 때만 사용
            if (1 == function)
                send.DeviceId = recd.DeviceId;

            var header = new BinaryFormat();
            {
                header.Arrays = recd.Header;
            }
            send.Add(header);

            return send;
        }
    }
}
