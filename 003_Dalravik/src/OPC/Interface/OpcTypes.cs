/*
 * Declares the OPC Data Access COM interfaces and enums that a client uses to talk to an OPC
 * server. A client holding IOPCServer calls AddGroup with an interface IID and gets a group object
 * back, which can be cast to IOPCSyncIO to read or write items by their server handles.
 * OPCDATASOURCE picks whether Read answers from the server cache or from the device. The quality
 * enums split a returned quality word into master, status and limit bits. Each interface is
 * InterfaceIsIUnknown, so its methods must stay in the server's vtable order and must not be
 * reordered or have methods inserted.
 */
using System;
using System.Runtime.InteropServices;
namespace Dalravik.OPC.Interface
{
    /// <remarks/>
    [ComImport()]
    [Guid("39C13A52-011E-11D0-9675-0020AFD8ADB3")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible(true)]
    internal interface IOPCSyncIO
    {
        /// PreserveSigAttribute
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        int Read([In()]
        [System.Runtime.InteropServices.MarshalAs(UnmanagedType.U4)]
        OPCDATASOURCE dwSource, [In()]
        [System.Runtime.InteropServices.MarshalAs(UnmanagedType.I4)]
        int dwCount, [In()]
        [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.I4, SizeParamIndex = 1)]
        int[] phServer, out IntPtr ppItemValues, out IntPtr ppErrors);

        /// <summary>
        /// Write and Read are PreserveSig, so a failing HRESULT comes back as the int result
        /// instead of being thrown. SizeParamIndex = 0 makes dwCount the length of phServer and
        /// pItemValues, so both arrays need at least dwCount entries, and each object is marshaled
        /// as a VARIANT. Read uses index 1, its own dwCount, in the same way. ppErrors points to
        /// one HRESULT per item.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        int Write([In()]
        [MarshalAs(UnmanagedType.I4)]
        int dwCount, [In()]
        [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)]
        int[] phServer, [In()]
        [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)]
        object[] pItemValues, out IntPtr ppErrors);
    }

    [ComImport()]
    [Guid("39C13A72-011E-11D0-9675-0020AFD8ADB3")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible(true)]
    internal interface IOPCItemProperties
    {
        /// <summary>
        /// This method is not PreserveSig, so a failing HRESULT surfaces as a COMException. dwCount
        /// gives the length of each of the three arrays behind the returned pointers, which the
        /// caller reads through Marshal. Under OPC DA the caller then frees them with
        /// CoTaskMemFree.
        /// </summary>
        void QueryAvailableProperties([In()]
        [MarshalAs(UnmanagedType.LPWStr)]
        string szItemID, [Out()]
    out int dwCount, [Out()]
    out IntPtr ppPropertyIDs, [Out()]
    out IntPtr ppDescriptions, [Out()]
    out IntPtr ppvtDataTypes);

        /// <summary>
        /// pdwPropertyIDs is sized by dwCount. ppvData and ppErrors each point to dwCount results
        /// in the same order, so entry i of each belongs to pdwPropertyIDs[i].
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        int GetItemProperties([In()]
                [MarshalAs(UnmanagedType.LPWStr)]
                string szItemID, [In()]
                [MarshalAs(UnmanagedType.I4)]
                int dwCount, [In()]
                [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.I4, SizeParamIndex = 1)]
                int[] pdwPropertyIDs, out IntPtr ppvData, out IntPtr ppErrors);
            
                [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
                int LookupItemIDs([In()]
                [MarshalAs(UnmanagedType.LPWStr)]
                string szItemID, [In()]
                [MarshalAs(UnmanagedType.I4)]
                int dwCount, [In()]
                [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.I4, SizeParamIndex = 1)]
                int[] pdwPropertyIDs, out IntPtr ppszNewItemIDs, out IntPtr ppErrors);
    }

    /// <remarks/>
    [ComImport()]
    [Guid("39C13A4D-011E-11D0-9675-0020AFD8ADB3")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible(true)]
    internal interface IOPCServer
    {
        /// <summary>
        /// pTimeBias and pPercentDeadband are marshaled as one-element arrays, so a single value is
        /// passed by pointer, and a null array passes a null pointer. riid names the interface
        /// wanted for ppUnk. phServerGroup is the handle that RemoveGroup later takes.
        /// </summary>
        void AddGroup([In()]
        [MarshalAs(UnmanagedType.LPWStr)]
        string szName, [In()]
        [MarshalAs(UnmanagedType.Bool)]
        bool bActive, int dwRequestedUpdateRate, [In()]
        [MarshalAs(UnmanagedType.I4)]
        int hClientGroup, [In()]
        [MarshalAs(UnmanagedType.LPArray, SizeConst = 1, ArraySubType = UnmanagedType.I4)]
        int[] pTimeBias, [In()]
        [MarshalAs(UnmanagedType.LPArray, SizeConst = 1, ArraySubType = UnmanagedType.R4)]
        float[] pPercentDeadband, int dwLCID, out int phServerGroup, out int pRevisedUpdateRate, [In()] ref System.Guid riid, [MarshalAs(UnmanagedType.IUnknown)]
        out object ppUnk);

        /// void->System.Void
        /// HRESULT->void
        void GetErrorString([In()]
        [MarshalAs(UnmanagedType.I4)]
        int dwError, [In()]
        [MarshalAs(UnmanagedType.I4)]
        int dwLocale, [MarshalAs(UnmanagedType.LPWStr)]
        out string ppString);

        /// void->System.Void
        /// LPWSTR->WCHAR*
        /// REFIID->GUID*
        /// IUnknown**
        /// HRESULT->void
        void GetGroupByName([In()]
        [MarshalAs(UnmanagedType.LPWStr)]
        string szName, [In()]
        ref System.Guid riid, [MarshalAs(UnmanagedType.IUnknown)]
        out object ppUnk);

        /// LPOPCSERVERSTATUS->OPCSERVERSTATUS*
        /// HRESULT->void
        void GetStatus([MarshalAs(UnmanagedType.LPStruct)]
                out SERVERSTATUS ppServerStatus);

        /// void->System.Void
        /// HRESULT->void
        void RemoveGroup([In()]
        [MarshalAs(UnmanagedType.I4)]
        int hServerGroup, [In()]
        [MarshalAs(UnmanagedType.Bool)]
        bool bForce);

        /// REFIID->GUID*
        /// IUnknown**
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.PreserveSig)]
        int CreateGroupEnumerator([In()]
                [MarshalAs(UnmanagedType.I4)]
                int dwScope, [In()]
                ref System.Guid riid, [MarshalAs(UnmanagedType.IUnknown)]
                out object ppUnk);
    }

    /// <summary>
    /// Neither method is PreserveSig, so both throw on a failing HRESULT. RemovePublicGroup takes a
    /// server group handle, as RemoveGroup does.
    /// </summary>
    [ComImport()]
    [Guid("39C13A4E-011E-11D0-9675-0020AFD8ADB3")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible(true)]
    internal interface IOPCServerPublicGroups
    {
        /// LPWSTR->WCHAR*
        /// REFIID->GUID*
        /// IUnknown**
        /// HRESULT->void
        void GetPublicGroupByName([In()]
        [MarshalAs(UnmanagedType.LPWStr)]
        string szName, [In()]
        ref System.Guid riid, [MarshalAs(UnmanagedType.IUnknown)]
        out object ppUnk);

        /// void->System.Void
        /// HRESULT->void
        void RemovePublicGroup([In()]
        [MarshalAs(UnmanagedType.I4)]
        int hServerGroup, [In()]
        [MarshalAs(UnmanagedType.Bool)]
        bool bForce);
    }

    [ComImport()]
    [Guid("39C13A51-011E-11D0-9675-0020AFD8ADB3")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [ComVisible(true)]
    internal interface IOPCPublicGroupStateMgt
    {
        /// <summary>
        /// UnmanagedType.Bool marshals pPublic as a 4-byte Win32 BOOL, so any non-zero value reads
        /// as true.
        /// </summary>
        void GetState([MarshalAs(UnmanagedType.Bool)]
        out bool pPublic);

        /// void->System.Void
        /// HRESULT->void
        void MoveToPublic();
    }

    /// <remarks/>
    public enum OPCENUMSCOPE
    {

        /// <remarks/>
        OPC_ENUM_PRIVATE_CONNECTIONS = 1,

        /// <remarks/>
        OPC_ENUM_PUBLIC_CONNECTIONS = 2,

        /// <remarks/>
        OPC_ENUM_ALL_CONNECTIONS = 3,

        /// <remarks/>
        OPC_ENUM_PRIVATE = 4,

        /// <remarks/>
        OPC_ENUM_PUBLIC = 5,

        /// <remarks/>
        OPC_ENUM_ALL = 6,
    }

    /// <remarks/>
    public enum OPCSERVERSTATE
    {

        /// <remarks/>
        OPC_STATUS_RUNNING = 1,

        /// <remarks/>
        OPC_STATUS_FAILED = 2,

        /// <remarks/>
        OPC_STATUS_NOCONFIG = 3,

        /// <remarks/>
        OPC_STATUS_SUSPENDED = 4,

        /// <remarks/>
        OPC_STATUS_TEST = 5,
    }

    /// <remarks/>
    public enum OPCBROWSETYPE
    {

        /// <remarks/>
        OPC_BRANCH = 1,

        /// <remarks/>
        OPC_LEAF = 2,

        /// <remarks/>
        OPC_FLAT = 3,
    }

    /// <remarks/>
    public enum OPCBROWSEDIRECTION
    {

        /// <remarks/>
        OPC_BROWSE_UP = 1,

        /// <remarks/>
        OPC_BROWSE_DOWN = 2,

        /// <remarks/>
        OPC_BROWSE_TO = 3,
    }

    /// <remarks/>
    public enum OPCNAMESPACETYPE
    {

        /// <remarks/>
        OPC_NS_HIERARCHIAL = 1,

        /// <remarks/>
        OPC_NS_FLAT = 2,
    }

    /// <remarks/>
    [Flags()]
    public enum OPCACCESSRIGHTS
    {

        /// <remarks/>
        OPC_READABLE = 1,

        /// <remarks/>
        OPC_WRITEABLE = 2,
    }

    /// <remarks/>
    public enum OPCEUTYPE
    {

        /// <remarks/>
        OPC_NOENUM = 0,

        /// <remarks/>
        OPC_ANALOG = 1,

        /// <remarks/>
        OPC_ENUMERATED = 2,
    }

    /// <remarks/>
    public enum OPCDATASOURCE
    {

        /// <remarks/>
        OPC_DS_CACHE = 1,

        /// <remarks/>
        OPC_DS_DEVICE = 2,
    }

    /// <remarks/>
    [Flags()]
    public enum OPC_QUALITY_MASKS : short
    {

        /// <remarks/>
        LIMIT_MASK = 3,

        /// <remarks/>
        STATUS_MASK = 252,

        /// <remarks/>
        MASTER_MASK = 192,
    }

    /// <remarks/>
    [Flags()]
    public enum OPC_QUALITY_MASTER : short
    {

        /// <remarks/>
        QUALITY_BAD = 0,

        /// <remarks/>
        QUALITY_UNCERTAIN = 64,

        /// <summary>
        /// 128 lies inside MASTER_MASK (192) but is none of 0, 64 or 192, so a quality whose masked
        /// master bits equal 128 maps here.
        /// </summary>
        ERROR_QUALITY_VALUE = 128,

        /// <remarks/>
        QUALITY_GOOD = 192,
    }

    /// <remarks/>
    [Flags()]
    public enum OPC_QUALITY_STATUS : short
    {

        /// <remarks/>
        BAD = 0,

        /// <remarks/>
        CONFIG_ERROR = 4,

        /// <remarks/>
        NOT_CONNECTED = 8,

        /// <remarks/>
        DEVICE_FAILURE = 12,

        /// <remarks/>
        SENSOR_FAILURE = 16,

        /// <remarks/>
        LAST_KNOWN = 20,

        /// <remarks/>
        COMM_FAILURE = 24,

        /// <remarks/>
        OUT_OF_SERVICE = 28,
        /// <summary>
        /// From here on each status value includes its master bits: UNCERTAIN is 64 and LAST_USABLE
        /// is 64 | 4. Masking with STATUS_MASK (252) therefore yields these values directly. For
        /// example, quality 85 gives 85 &amp; 252 = 84 (EGU_EXCEEDED), 85 &amp; 192 = 64
        /// (QUALITY_UNCERTAIN) and 85 &amp; 3 = 1 (LIMIT_LOW).
        /// </summary>
        UNCERTAIN = 64,
        LAST_USABLE = 68,
        SENSOR_CAL = 80,
        EGU_EXCEEDED = 84,
        SUB_NORMAL = 88,
        /// <summary>
        /// OK equals QUALITY_GOOD (192), and LOCAL_OVERRIDE is 192 | 24. For quality 216 the status
        /// mask gives 216, the master mask 192 and the limit mask 0.
        /// </summary>
        OK = 192,
        LOCAL_OVERRIDE = 216,
    }

    /// <remarks/>
    [Flags()]
    public enum OPC_QUALITY_LIMIT
    {

        /// <remarks/>
        LIMIT_OK = 0,

        /// <remarks/>
        LIMIT_LOW = 1,

        /// <remarks/>
        LIMIT_HIGH = 2,
        /// <summary>
        /// LIMIT_CONST is LIMIT_LOW | LIMIT_HIGH and equals LIMIT_MASK, so masking with 3 always
        /// lands on one of these four members. Unlike the other quality enums, its underlying type
        /// is int.
        /// </summary>
        LIMIT_CONST = 3,
    }
}
