/*
 * Spreadsheet-side bit tag: the base tag data plus bit index, auto-off and on flags.
 */
namespace Dalravik.PLC.XLS
{
    public class XlsBitBlock : XlsBlock
    {
        public int BitIndex { get; set; }

        public bool AutoOff { get; set; }

        public bool MccBitOn { get; set; }

        public XlsBitBlock Copy()
        {
            // Shallow copy: reference members such as SubObject are shared with the copy.
            return this.MemberwiseClone() as XlsBitBlock;
        }
    }
}
