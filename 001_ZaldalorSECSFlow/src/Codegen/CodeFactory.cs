/*
 * Turns an item type tag, taken from an XML element name, into a new code-generating format
 * object. ListCode and MessageCode call it for each child element while they walk the XML tree, so
 * the tag alone picks the child's class.
 */
using Dalravik.SECSFlow.Core.Object;

namespace Zaldalor.SECSFlow.Codegen
{
    internal class CodeFactory
    {
        public static IFormat NewInstance(string type)
        {
            // Comparisons are exact and case-sensitive, so "a" or "U16" falls through to an ASCII
            // item. A null type throws before any branch is reached.
            if (type.Equals("A"))
                return new AsciiCode();
            else if (type.Equals("L"))
                return new ListCode();
            else if (type.Equals("BOOLEAN"))
                return new BooleanCode();
            else if (type.Equals("B"))
                return new BinaryCode();
            else if (type.Equals("I1"))
                return new Int1Code();
            else if (type.Equals("I2"))
                return new Int2Code();
            else if (type.Equals("I4"))
                return new Int4Code();
            else if (type.Equals("I8"))
                return new Int8Code();
            else if (type.Equals("U1"))
                return new Uint1Code();
            else if (type.Equals("U2"))
                return new Uint2Code();
            else if (type.Equals("U4"))
                return new Uint4Code();
            else if (type.Equals("U8"))
                return new Uint8Code();
            else if (type.Equals("F4"))
                return new Float4Code();
            else if (type.Equals("F8"))
                return new Float8Code();
            else
                return new AsciiCode();
        }
    }
}
