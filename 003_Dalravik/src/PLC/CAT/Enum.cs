namespace Dalravik.PLC.CAT
{
    /// <summary>
    /// 標準的CAN定義位置
    /// </summary>
    public enum COMMstd
    {
        StoreParams = 0x1010,   // Index(HEX): 1010, Length(byte): 4搭配UNIT32 & 讀寫(需要管理者權限)
        RestoreDefParams = 0x1011,  // Index(HEX): 1011, Length(byte): 4搭配UNIT32 & 讀寫(需要管理者權限)

        /// <summary>
        /// Only the first mapping object is named. Under CANopen the n-th receive mapping is at
        /// 0x1600 + n - 1 and the n-th transmit mapping at 0x1A00 + n - 1.
        /// </summary>
        RxPDO1 = 0x1600,

        TxPDO1 = 0x1A00,
    }

    /// <summary>
    /// 标准的CAN定义位置
    /// </summary>
    public enum CANstd
    {
        ErrCode = 0x603F,   // Index(HEX): 603f, Length(byte): 2 搭配UNIT16 & 僅可讀
        Control = 0x6040,   // Index(HEX): 6040, Length(byte): 2 搭配UNIT16 & 僅可寫
        Status = 0x6041,    // Index(HEX): 6041, Length(byte): 2 搭配UNIT16 & 僅可讀
        HaltOption = 0x605D,    // Index(HEX): 605D, Length(byte): 2 搭配INT16 & 僅可讀
        /// <summary>
        /// Written with a MotorMode value. That enum is byte-based while this object is INT8, and
        /// all its values (1 to 10) fit both.
        /// </summary>
        OpMode = 0x6060,    // Index(HEX): 6060, Length(byte): 1 搭配INT8 & 讀寫
        OpModeDisplay = 0x6061, // Index(HEX): 6061, Length(byte): 1 搭配INT8 & 讀
        CurrPos = 0x6064,   // Index(HEX): 6064, Length(byte): 4 搭配INT32 & 僅可讀
        CurrVel = 0x606C,   // Index(HEX): 606c, Length(byte): 4 搭配INT32 & 僅可讀
        CurrTorq = 0x6077,  // Index(HEX): 6077, Length(byte): 2 搭配INT16 & 僅可讀
        TargetPos = 0x607A, // Index(HEX): 607A, Length(byte): 4 搭配INT32 & 讀寫
        TargetVel = 0x60FF, // Index(HEX): 60FF, Length(byte): 4 搭配INT32 & 讀寫
        TargetTorq = 0x6071,    // Index(HEX): 6071, Length(byte): 2 搭配INT16 & 讀寫
        /// <summary>
        /// MaxPos and MaxProfilePos both equal 0x607D, so a switch cannot have a case for each and
        /// ToString may give either name.
        /// </summary>
        MaxPos = 0x607D,    // Index(HEX): 607D, Length(byte): 8 搭配INT32 & 讀寫
        MaxProfilePos = 0x607D,    // Index(HEX): 607D, Length(byte): 4 搭配UNIT32 & 讀寫
        MaxProfileVel = 0x607F, // Index(HEX): 607F, Length(byte): 4 搭配UNIT32 & 讀寫
        ProfileVel = 0x6081,    // Index(HEX): 6081, Length(byte): 4 搭配UNIT32 & 讀寫
        ProfileAccel = 0x6083,  // Index(HEX): 6083, Length(byte): 4 搭配UNIT32 & 讀寫
        MaxAccel = 0x60C5,    // Index(HEX): 60C5, Length(byte): 4 搭配UNIT32 & 讀寫
        ProfileDecel = 0x6084,  // Index(HEX): 6084, Length(byte): 4 搭配UNIT32 & 讀寫
        MaxDecel = 0x60C6,  // Index(HEX): 60C6, Length(byte): 4 搭配UNIT32 & 讀寫
        TorqueSlope = 0x6087,   // Index(HEX): 6087, Length(byte): 4 搭配UNIT32 & 讀寫
        MaxTorque = 0x6072, // Index(HEX): 6072, Length(byte): 2 搭配UNIT16 & 讀寫
        QuickStopDecel = 0x6085,    // Index(HEX): 6085, Length(byte): 4 搭配UNIT32 & 讀寫
        Polarity = 0x607E,  // Index(HEX): 607E, Length(byte): 1 搭配UNIT8 & 讀寫
        PosEncodeRes = 0x608F,  // Index(HEX): 608F, Length(byte): 1 搭配UNIT16 & 讀寫
        GearRatio = 0x6091, // Index(HEX): 6091, Length(byte): 1 搭配UNIT32 & 讀寫
        HomeMethod = 0x6098,    // Index(HEX): 6098, Length(byte): 1 搭配INT8 & 讀寫
        HomeSpeed = 0x6099, // Index(HEX): 6099, Length(byte): 1 搭配UNIT32 & 讀寫
        HomeAccel = 0x609A, // Index(HEX): 609A, Length(byte): 1 搭配UNIT32 & 讀寫
        TorqueOffset = 0x60B2,  // Index(HEX): 60B2, Length(byte): 1 搭配INT16 & 讀寫
        HomeMethodList = 0x60E3,   // Index(HEX): 60E3, Length(byte): 1 搭配UNIT8 & 讀寫
        DigitalInput = 0x60FD,  // Index(HEX): 60FD, Length(byte): 4 搭配UNIT32 & 僅可讀
        DigitalOutput = 0x60FE, // Index(HEX): 60FE, Length(byte): 4 搭配UNIT32 & 僅可讀
        SuptDrvMode = 0x6502,    // Index(HEX): 6502, Length(byte): 4 搭配UNIT32 & 僅可讀

        // The same objects by their hex index, as FCAT names them
        _0x603F = 0x603F, _0x6040 = 0x6040, _0x6041 = 0x6041, _0x6060 = 0x6060, _0x6061 = 0x6061, _0x6071 = 0x6071,
        _0x6077 = 0x6077, _0x607E = 0x607E, _0x6098 = 0x6098, _0x60B2 = 0x60B2, _0x60FE = 0x60FE, _0x6502 = 0x6502,

        Homing_method_list = 0x60E3, // as NetFCAT names it
    }

    /// <summary>
    /// Value of OpMode
    /// </summary>
    public enum MotorMode : byte
    {
        PPos = 1,  // profile position mode
        PVel = 3,  // profile velocity mode
        Torque = 4,
        Home = 6,
        IP = 7, // interpolated position mode
        CSP = 8, // cyclic synchronous position mode
        CSV = 9,
        CST = 10,

        PP = 1, PV = 3, HM = 6, // the same modes as FCAT names them
        ProfilePositionMode = 1, ProfileVelocityMode = 3, // as FCATLib names them
    }

    /// <summary>
    /// Type of CAN Node
    /// </summary>
    public enum CatCmd : byte
    {
        State = 0x01,   // Check State of Node(PLC)
        Parameter = 0x02, // Set Param to Node

        Read = 0x0B,
        Write = 0x0C,

        MbxGetValue = 0x10, // Get Value from Mailbox (SDO)
        MbxSetValue = 0x0F, // Request Mailbox (SDO) for Reading/Writing  

        LanDiagnose = 0x15, // Check State of Node(Lan)
        LanErrRst = 0x16, // Reset Node Error (Lan)

        Network = 0x1F, // Check State of Master(Lan)
        NetDetail = 0x20, // Check State of Node(Lan)
        NetState = 0x21,

        // The same commands as FCAT's UDP and TCP server names them
        CatRead = 0x0B, CatWrite = 0x0C, CatState = 0x01, Mbx_Get = 0x10, Mbx_Set = 0x0F, sdo_eprom = 0x02,
        UdpErr_Rq = 0x15, UdpErr_Rst = 0x16, LanList = 0x1F, LanDetail = 0x20, Status = 0x21,

        // The same commands as FCATLib and NetFCAT name them
        GET_NetInfo = 0x1F, GET_IOInfo = 0x20, EOR_GetMailInt = 0x10, EOR_SetMailInt = 0x0F,
        ReadSDO2 = 0x10, WriteSDO2 = 0x0F, WriteControl = 0x02,

        [System.Obsolete("deprecated")]
        Shutdown = 0xFF
    }

    /// <summary>
    /// State of CAN Node
    /// </summary>
    public enum CatState
    {
        /// <summary>
        /// Each _Err value is its base state plus 0x10. state &amp; 0x0F gives the state (0x14
        /// becomes SafeOP 0x04), and state &amp; 0x10 flags the error. Boot has no error form.
        /// </summary>
        Init = 0x1,
        Init_Err = 0x11,

        PreOP = 0x02,
        PreOP_Err = 0x12,

        Boot = 0x03,

        SafeOP = 0x04,
        SafeOP_Err = 0x14,

        OP = 0x08,
        OP_Err = 0x18,

        // The same states as FCAT names them; REINIT is written to AL control to acknowledge an error
        // and go back to Init
        INIT = 0x01, PREOP = 0x02, SAFEOP = 0x04, Err_I1 = 0x11, Err_P2 = 0x12, Err_S4 = 0x14, REINIT = 0x11,
    }

    /// <summary>
    /// Type of Parameter Action
    /// </summary>
    public enum ParamAction
    {
        /// <summary>
        /// These values do not follow the index order of StoreParams (0x1010) and RestoreDefParams
        /// (0x1011), so map them explicitly instead of adding them to a base index.
        /// </summary>
        Restore = 0x01,
        Store = 0x02,

        Load = 0x01, Save = 0x02, STORE = 0x02, // the same actions as FCAT names them
    }

    /// <summary>
    /// Type of Parameter
    /// </summary>
    public enum ParamType : byte
    {
        All = 0x01,
        COMM = 0x02,  // Index: 1000~1FFF (for access Index[1010])
        Application = 0x03,
        Vendor = 0x04,

        NONE = 0x00, // no type given
    }

    /// <summary>
    /// Type of Data Length
    /// </summary>
    public enum CatSubCmd
    {
        /// <summary>
        /// The codes are not in width order (WORD 2, BYTE 3), so do not compare them to rank sizes.
        /// </summary>
        BIT = 0x01, //Index/Address: bit
        WORD = 0x02,    //Index/Address: bit
        BYTE = 0x03, //Index/Address: bit

        BIT_RW = 0x01, BLK_WW = 0x02, WORD_LE = 0x03, // the same codes as FCAT names them
    }
}
