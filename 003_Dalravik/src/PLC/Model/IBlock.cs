namespace Dalravik.PLC.Model
{
    /// <summary>
    /// Interface of PLC(Programmable Logic Control) Client.
    /// Define the PLC I/O block object.
    /// </summary>
    public interface IBlock
    {
        /// <summary>
        /// Gets or sets the address of the block.
        /// </summary>
        int Address { set; get; }

        /// <summary>
        /// Gets the value which represents whether the data is bit checking type.
        /// </summary>
        bool IsBit { get; }

        /// <summary>
        /// The uid of config
        /// </summary>
        string ConfigID { set; get; }

        /// <summary>
        /// Gets or sets the block's name.
        /// Used as ID.
        /// </summary>
        string Name { set; get; }

        /// <summary>
        /// Gets the value in string format.
        /// Use function StoreValue(?) to update this value if it is necessary.
        /// </summary>
        string Value { get; }

        /// <summary>
        /// Clone itself.
        /// </summary>
        /// <typeparam name="T">The type of the block.</typeparam>
        /// <returns>Returns the cloned block.</returns>
        T Clone<T>() where T : IBlock;

        /// <summary>
        /// Gets the string of address of block.
        /// </summary>
        string DspAddr { get; }
    }
}
