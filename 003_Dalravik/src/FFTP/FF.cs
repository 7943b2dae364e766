using System.Text;
using Dalravik.Utils;

namespace Dalravik.FFTP
{
    /// <summary>
    /// The settings FileServer and FileClient share.
    /// </summary>
    public abstract class FF
    {
        public int Port { get; set; }

        /// <summary>
        /// Receive timeout in seconds.
        /// </summary>
        public int Timeout { get; set; } = 30;

        /// <summary>
        /// The bytes of one file block on the wire.
        /// </summary>
        public int BufferSize { get; set; } = 64 * ConstUtils.ONE_KILO_BYTES;

        /// <summary>
        /// How a remote path travels.
        /// </summary>
        public Encoding PathEncoding { get; set; } = Encoding.UTF8;
    }
}
