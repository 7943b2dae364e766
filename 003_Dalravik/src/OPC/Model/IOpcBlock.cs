namespace Dalravik.OPC.Model
{
    /// <summary>
    /// Interface of OPC(Open Platform Communication) Client.
    /// </summary>
    public interface IOpcBlock
    {
        /// <summary>
        /// Gets the value which represents whether this is a bit switch block.
        /// </summary>
        bool IsBit { get; }

        /// <summary>
        /// Gets or sets the block's name.
        /// </summary>
        string Name { set; get; }

        /// <summary>
        /// Gets or sets the data value in string format.
        /// </summary>
        string Value { set; get; }

        /// <summary>
        /// Clones this block.
        /// </summary>
        /// <typeparam name="T">The type of block.</typeparam>
        /// <returns>Returns the cloned block instance.</returns>
        T Clone<T>() where T : IOpcBlock;
    }
}
