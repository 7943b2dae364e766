/*
 * An IOException subtype that only passes its message to the base class, so any handler that
 * catches IOException catches it too.
 */
using Dalravik.Common;

namespace Dalravik.Common
{
    /// <summary>
    /// Scoket timeout
    /// </summary>
    public class SockTimeoutEx : System.IO.IOException
    {
        public SockTimeoutEx(string message) : base(message) { }
    }
}
