namespace Dalravik.SECSFlow.Core.Object
{
    /// <summary>
    /// 定義一個SECS Item
    /// </summary>
    public interface IFormat : IFormatGroup
    {
        /// <summary>
        /// 用於UI的目前Level值；在UI顯示由Level值來判斷幾個空格，都會先固定4空格 (目前arrays數量)
        /// </summary>
        int Level { set; get; }

        /// <summary>
        /// Length
        /// </summary>
        int Length { set; get; }

        /// <summary>
        /// Clone
        /// </summary>
        /// <param name="msg">掛那一筆</param>
        /// <returns>IFormat</returns>
        IFormat Clone(SFMessage msg);

        /// <summary>
        /// 取得值，由Value自動轉型成int(自行知道所指何property)
        /// </summary>
        int IntValue { set; get; }

        /// <summary>
        /// 取得值，由Value自動轉型成bool(自行知道所指何property)
        /// </summary>
        bool BoolValue { get; }

        /// <summary>
        /// 取得原有指定值
        /// </summary>
        int OriginIntValue { get; }

        /// <summary>
        /// EnumValue
        /// </summary>
        System.Enum EnumValue { set; }

        /// <summary>
        /// HasName
        /// </summary>
        bool HasName { get; }

        /// <summary>
        /// IsListFormat
        /// </summary>
        bool IsListFormat { get; }

        /// <summary>
        /// IsAsciiFormat
        /// </summary>
        bool IsAsciiFormat { get; }

        /// <summary>
        /// IsFixedLength
        /// </summary>
        bool IsFixedLength { set; get; }

        /// <summary>
        /// 取得和check相比是大於還是小於
        /// </summary>
        /// <param name="check">要比較的format</param>
        /// <returns>boolean</returns>
        bool IsWellKnown(IFormat check);

        /// <summary>
        /// Format轉Log格式
        /// </summary>
        /// <returns>log格式(fmt)</returns>
        string LogFormat();

        /// <summary>
        /// Name
        /// </summary>
        string Name { set; get; }

        /// <summary>
        /// OrgName
        /// </summary>
        string OrgName { set; get; }

        /// <summary>
        /// OriginValue
        /// </summary>
        string OriginValue { get; set; }

        /// <summary>
        /// Display text by value.
        /// </summary>
        System.Collections.Generic.IDictionary<string, string> AliasValues { get; set; }

        /// <summary>
        /// The SECS-II format code.
        /// </summary>
        int Type { get; }

        /// <summary>
        /// An item of an unknown format code.
        /// </summary>
        bool IsXFormat { get; }

        /// <summary>
        /// The item's line in a tree view.
        /// </summary>
        string TreeString();

        /// <summary>
        /// 只剩下value本身而已
        /// </summary>
        string TrimV { get; }

        /// <summary>
        /// Value
        /// </summary>
        string Value { get; set; }

        /// <summary>設定是否為嚴格要求的內容值
        /// Set the value to strict mode.
        /// </summary>
        bool StrictValue { set; get; }

        /// <summary>
        /// 歸类到哪一个message(目前工具内只有recipe功能有用到)
        /// </summary>
        SFMessage Message { get; set; }

        /// <summary>
        /// 新增IFormat
        /// </summary>
        /// <param name="type">目前arrays數量</param>
        /// <param name="length">Length</param>
        /// <param name="name">Name</param>
        /// <param name="value">Value</param>
        /// <returns>new IFormat</returns>
        IFormat Add(int type, int length, string name, string value);

        /// <summary>
        /// Duplicate -- 1. 深層copy，掛上來的msg也會改變 2 但其實仍等同於掛上來的children內容，不要用add方法加進來
        /// </summary>
        /// <returns>IFormat</returns>
        IFormat Duplicate();

        /// <summary>
        /// 重複Duplicate(N次)至children
        /// </summary>
        /// <param name="count">重複多少次</param>
        void DuplicateChildren(int count);

        /// <summary>
        /// FirstChild
        /// </summary>
        IFormat FirstChild { get; }

        /// <summary>
        /// FirstList
        /// </summary>
        IFormat FirstList { get; }

        /// <summary>
        /// 依INDEX取得特定IFormat
        /// </summary>
        /// <param name="indexes">可支援多個TYPE</param>
        /// <returns>IFormat</returns>
        IFormat GetByIndex(params int[] indexes);

        /// <summary>
        /// Insert
        /// </summary>
        /// <param name="idx">idx</param>
        /// <param name="format">format</param>
        /// <returns>IFormat</returns>
        IFormat Insert(int idx, IFormat format);

        /// <summary>
        /// Parent
        /// </summary>
        IFormatGroup Parent { set; get; }

        /// <summary>
        /// 移除底下全部Children
        /// </summary>
        void RemoveChildren();

        /// <summary>
        /// Replace IFormat(src 移除掉 dest 插入原src的位置)
        /// </summary>
        /// <param name="src">src</param>
        /// <param name="dest">dest</param>
        void Replace(IFormat src, IFormat dest);

        /// <summary>
        /// Replace(newF 插入在parent相同位置)
        /// </summary>
        /// <param name="newF">newF</param>
        void Replace(IFormat newF);

        /// <summary>
        /// this[index, index, index...] 依序會指到children的children ... (index小於0是面由尾巴開始數而已)
        /// </summary>
        /// <param name="index">陣列index數值，依數列而定(可以有多個index)</param>
        /// <returns>IFormat</returns>
        IFormat this[params int[] index] { get; }

        /// <summary>
        /// ReadNode, xml轉換format
        /// </summary>
        /// <param name="node">node</param>
        /// <returns>IFormat</returns>
        IFormat ReadNode(System.Xml.XmlNode node);

        /// <summary>
        /// List的detail內容
        /// </summary>
        byte[] Arrays { get; set; }

        /// <summary>
        /// 轉化log時會出現的type名稱
        /// </summary>
        string LogType { get; }

        /// <summary>
        /// Name的註解(如果有)
        /// </summary>
        string Comment { get; set; }
    }

    /// <summary>
    /// 定義一個List型態的Secs Item
    /// </summary>
    public interface IFormatGroup
    {
        /// <summary>
        /// 新增IFormat
        /// </summary>
        /// <param name="format">IFormat</param>
        /// <returns>IFormat</returns>
        IFormat Add(IFormat format);

        /// <summary>
        /// Children
        /// </summary>
        System.Collections.Generic.IList<IFormat> Children { set; get; }
    }

    /// <summary>
    /// Timeout type between SECS Command/ReplyCommand
    /// </summary>
    [System.Serializable]
    public enum SFTimeout
    {
        /// <summary>
        /// 链接逾时 (收到Message前 等待時間)   workbench timeout-1
        /// </summary>
        T1 = -1,

        /// <summary>
        /// 通訊逾時 (block中每byte的等待時間)  workbench timeout-2
        /// </summary>
        T2 = -2,

        /// <summary>
        /// 逾時 收到0x06之後, 未收到回應 workbench timeout-3
        /// </summary>
        T3 = -3,

        /// <summary>
        /// 回覆逾時 for MessageService
        /// </summary>
        T4 = -4,

        /// <summary>
        /// 因為C32 v5.8 IPX，特別加入T5、T6、T7、T8
        /// </summary>
        T5 = -5,

        /// <summary>
        /// 因為C32 v5.8 IPX，特別加入T5、T6、T7、T8
        /// </summary>
        T6 = -6,

        /// <summary>
        /// 因為C32 v5.8 IPX，特別加入T5、T6、T7、T8
        /// </summary>
        T7 = -7,

        /// <summary>
        /// 因為C32 v5.8 IPX，特別加入T5、T6、T7、T8
        /// </summary>
        T8 = -8,

        /// <summary>
        /// 断线
        /// </summary>
        LINK = -100,

        /// <summary>
        /// 无状态
        /// </summary>
        UNKNOWN = 0
    }
}
