/*
 * An X item matches any required format when messages are compared, but it throws if it is ever
 * encoded or decoded.
 */
using Dalravik.Utils;
using System;

namespace Dalravik.SECSFlow.Core.Object
{
    [Serializable]
    public class XFormat : Format
    {
        public const int TYPE = 0x40;
        public override int Type { get { return TYPE; } }
        public override bool IsXFormat { get { return true; } }
        public override string LogType { get { return "X"; } }
        public override bool IsWellKnown(IFormat require)
        {
            return true;
        }
        
        internal override void Encode(MemoryBuffer mb)
        {
            throw new Exception("X Type Not Support Send");
        }
        
        internal override void Decode()
        {
            throw new NotSupportedException();
        }
    }
}
