namespace Dalravik.PLC.SLMP
{
    /// <summary>
    /// 控机器PLC连线状态
    /// </summary>
    public enum Mode
    {
        /// <summary>
        /// 控机PLC机种
        /// </summary>
        ModelName = 0x0101,
        /// <summary>
        /// 控机PLC通讯
        /// </summary>
        LedOffCommErr = 0x1617,

        /// <summary>
        /// 控机PLC启动
        /// </summary>
        RUN = 0x1001,
        /// <summary>
        /// 控机PLC终止
        /// </summary>
        STOP = 0x1002,
        /// <summary>
        /// 控机PLC重置
        /// </summary>
        RESET = 0x1006,
        /// <summary>
        /// 控机PLC暂停
        /// </summary>
        PAUSE = 0x1003,
        /// <summary>
        /// Control takes no action for this mode
        /// </summary>
        SX7_RESET,
        /// <summary>
        /// Control takes no action for this mode
        /// </summary>
        PlcExCtrl
    }

    /// <summary>
    /// 控机器PLC讀寫模式
    /// </summary>
    public enum RwCmd
    {
        /// <summary>
        /// 读取bit
        /// </summary>
        ReadBit = 0x0001,
        /// <summary>
        /// 读取2Byte
        /// </summary>
        ReadWord = 0x0002,
        /// <summary>
        /// 写入bit
        /// </summary>
        WriteBit = 0x0003,
        /// <summary>
        /// 写入2Byte
        /// </summary>
        WriteWord = 0x0004
    }
}
