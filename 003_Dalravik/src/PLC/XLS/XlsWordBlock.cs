/*
 * Spreadsheet-side word tag: the base tag data plus point count, display format, multiplier
 * settings and watch and bit-type flags.
 */
namespace Dalravik.PLC.XLS
{
    public class XlsWordBlock : XlsBlock
    {
        public int Point { get; set; }

        public string Format { get; set; }

        public int MultipleV { get; set; }

        public string MultipleFormat { get; set; }

        public bool Watch { get; set; }

        public bool BitType { get; set; }

        public XlsWordBlock Copy()
        {
            // Shallow copy: reference members such as SubObject are shared with the copy.
            return this.MemberwiseClone() as XlsWordBlock;
        }
    }
}
