/*
 * Scalar item classes for code generation, one each for ASCII and for the unsigned and signed
 * integer types. Every class overrides two members in the same way. LogFormat returns the accessor
 * expression msg["name"].Value for a named item and an empty string for an unnamed one. TreeString
 * adds nothing, so tree text comes from the lists around these items.
 */
using Dalravik.SECSFlow.Core.Object;

namespace Zaldalor.SECSFlow.Codegen
{
    public class AsciiCode : AsciiFormat
    {
        public override string LogFormat()
        {
            // For example, an item named "CEID" yields msg["CEID"].Value. Name must not be null,
            // or reading its Length throws.
            return Name.Length > 0 ? string.Format("msg[\"{0}\"].Value", Name) : string.Empty;
        }

        /// <summary>
        /// It returns empty text, so a leaf adds no line when ListCode or MessageCode joins the
        /// tree text.
        /// </summary>
        public override string TreeString()
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// The unsigned variants U1 through U8 follow. They differ only in their base format class.
    /// </summary>
    public class Uint1Code : Uint1Format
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

    public class Uint2Code : Uint2Format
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

    public class Uint4Code : Uint4Format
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

    public class Uint8Code : Uint8Format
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

    /// <summary>
    /// The signed variants follow, which CodeFactory picks for the tags I1, I2, I4 and I8.
    /// </summary>
    public class Int1Code : Int1Format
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

    public class Int2Code : Int2Format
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

    public class Int4Code : Int4Format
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

    public class Int8Code : Int8Format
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
