using Dalravik.Utils;

namespace Dalravik.SQL
{
    /// <summary>
    /// A table that does not fit its NssModel: an invalid state of table or field, which callers
    /// catch as AssertException.
    /// </summary>
    public class NssException : AssertException
    {
        public NssException(string message) : base(message) { }
    }
}
