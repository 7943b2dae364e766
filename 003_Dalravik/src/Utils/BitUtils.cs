namespace Dalravik.Utils
{
    public static class BitUtils
    {
        /// <summary>
        /// One byte (0 or 1) per bit, lowest bit of each byte first: {0x05} gives {1,0,1,0,0,0,0,0}.
        /// </summary>
        public static byte[] Enlarge8(this byte[] source)
        {
            var bits = new byte[source.Length * 8];
            for (int i = 0; i < bits.Length; i++)
                bits[i] = (byte)((source[i / 8] >> (i % 8)) & 1);
            return bits;
        }
    }
}
