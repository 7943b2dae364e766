/*
 * Eight-byte float item for code generation: a named item logs as msg["name"].Value, an unnamed
 * one as empty text, and it adds no tree text.
 */
using Dalravik.SECSFlow.Core.Object;

namespace Zaldalor.SECSFlow.Codegen
{
    public class Float8Code : Float8Format
    {
        public override string LogFormat()
        {
            return Name.Length > 0 ? string.Format("msg[\"{0}\"].Value", Name) : string.Empty;
        }

        public override string TreeString()
        {
            return string.Empty;
        }
    }
}
