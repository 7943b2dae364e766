namespace Dalravik.PLC.XLS
{
    /// <summary>
    /// Base for spreadsheet tag rows; the word and bit subclasses add their own columns and shallow
    /// Copy methods.
    /// </summary>
    public class XlsBlock : Foco
    {
        /// <summary>
        /// Addr
        /// </summary>
        public int Addr { get; set; }

        /// <summary>
        /// Tag Name
        /// </summary>
        public string TagName { get; set; }

        /// <summary>
        /// SubNo
        /// </summary>
        public int SubNo { get; set; }

        /// <summary>
        /// SubText
        /// </summary>
        public string SubText { get; set; }

        /// <summary>
        /// Callback Order
        /// </summary>
        public int CallbackOrder { get; set; }

        /// <summary>
        /// Write only.
        /// </summary>
        public bool IsWriteOnly { get; set; }

        /// <summary>
        /// Any subject object.
        /// </summary>
        public object SubObject { get; set; }
    }
}
