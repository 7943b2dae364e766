using System.Drawing;
using System.IO;

namespace Zaldalor.MelsecTester.Properties
{
    /// <summary>
    /// The window's icon and tool bar images: blank placeholders, 16 x 16 and transparent.
    /// </summary>
    internal static class Resources
    {
        internal static Icon app
        {
            get
            {
                // An .ico of one 32-bit image: directory, entry, bitmap header, pixels, mask.
                var ms = new MemoryStream();
                var w = new BinaryWriter(ms);
                w.Write((short)0); w.Write((short)1); w.Write((short)1);
                w.Write((byte)16); w.Write((byte)16); w.Write((short)0); w.Write((short)1); w.Write((short)32);
                w.Write(40 + 16 * 16 * 4 + 16 * 4); w.Write(22);
                w.Write(40); w.Write(16); w.Write(32); w.Write((short)1); w.Write((short)32);
                w.Write(new byte[24 + 16 * 16 * 4 + 16 * 4]);
                ms.Position = 0;
                return new Icon(ms);
            }
        }

        internal static Bitmap listen => new Bitmap(16, 16);

        internal static Bitmap monitor => new Bitmap(16, 16);
    }
}
