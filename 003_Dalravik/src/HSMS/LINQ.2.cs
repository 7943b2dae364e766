/*
 * Builds a stream 9 reply to a received message and attaches the received header as a binary item;
 * only function 1 also copies the device ID.
 */
using System;
using Dalravik.SECSFlow.Core.Object;

namespace Dalravik.HSMS {
    static class LINQ {
        public static SFMessage makeS9Fy(this SFMessage recd, Int32 function) {
            SFMessage msg = new SFMessage(9, function);
            if(1 == function)
                msg.DeviceId = recd.DeviceId;

            BinaryFormat b = new BinaryFormat();
            b.Arrays = recd.Header;
            msg.Add(b);

            return msg;
        }
    }
}
