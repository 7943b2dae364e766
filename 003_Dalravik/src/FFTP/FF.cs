using System.Text;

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
        public int BufferSize { get; set; } = 64 * 1024;

        /// <summary>
        /// How a remote path travels.
        /// </summary>
        public Encoding PathEncoding { get; set; } = Encoding.UTF8;
    }
}
