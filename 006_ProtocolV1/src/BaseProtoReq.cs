/*
 * Request base type stamping each instance with local creation time.
 */
using System;

namespace Protocol.V1
{
    public class BaseProtoReq
    {
        public DateTime CreateAt { get; set; } = DateTime.Now;
    }
}
