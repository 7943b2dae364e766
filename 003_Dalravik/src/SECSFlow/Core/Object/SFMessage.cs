/*
 * Represents one SECS message as three parts. The first is a 10-byte header, read and written
 * directly by the stream, function, W-bit, device id, control type and system byte properties. The
 * second is a body byte array, and the third is a tree of item formats. Items added through Add
 * are linked back to the message and, when named, indexed in Names, so they can be found by name,
 * by name with index suffixes, or by position. Encoding and Decoding hand the item tree and body
 * to a Visitor. ReadNode and MakeXml load and save the message as XML, including the alias table
 * that CopyNames uses to rename a message from a linked item's value. ToObject and FromObject move
 * values between named items and same-named public properties, and the logging members render the
 * header, items and raw bytes as text.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.Text;
using System.Xml;
using Dalravik.LINQ;
using Dalravik.Utils;
using Dalravik.SECSFlow.Core.Utils;

namespace Dalravik.SECSFlow.Core.Object {

    /// <summary>
    /// Header layout used by the properties below: bytes 0-1 device id, byte 2 stream with the
    /// W-bit at 0x80, byte 3 function, byte 5 control type, bytes 6-9 system bytes.
    /// </summary>
    [Serializable]
    public class SFMessage :ICloneable, IFormatGroup {

        //-1 means first!
        internal int Sx1SentBlockNo { get; set; }

        #region XsdField

        /// <summary>
        /// Backing field for Name; while it is empty, Name falls back to the SxFy text.
        /// </summary>
        private string name;
        private const string SEND = "SEND ";

        private const string RECD = "RECD ";
        private const string STREAM = "stream";
        private const string FUNCTION = "function";
        private const string MSG_KIND = "msgkind";
        private const string USE_LONG_IDX = "longidx";
        private const string WBIT = "wbit";
        private const string AUTOREPLY = "autoreply";
        private const string LINK = "link";
        private const string VALUES = "values";
        private const string ALIAS_NAMES = "aliasnames";
        private const string LOG_LEVEL = "loglevel";
        public int MsgKind { get; set; }
        public int UnkCode { get; set; }
        public int ReqTimeout { get; set; }
        //0 auto 1 in1line 2 every line 3 show all values
        public int LogLevel { get; set; }

        [Obsolete("Always true")]
        public bool UseLongIdx { get { return true; } }

        /// <summary>
        /// Starts empty so that Length and the logging members work before Encoding fills it.
        /// </summary>
        public byte[] Body { get; set; } = new byte[] { };

        public byte[] Header { get; set; } = new byte[10];
        /// <summary>
        /// Maps a value of the linked item to the message name to use; filled from XML and
        /// consulted by CopyNames.
        /// </summary>
        public IDictionary<string, string> AliasNames { get; private set; } = new SortedDictionary<string, string>();
        /// <summary>
        /// Holds only named items, and a later item with the same name replaces the earlier entry.
        /// </summary>
        public IDictionary<string, IFormat> Names { get; set; } = new Dictionary<string, IFormat>(64);
        public IList<IFormat> Children { get; set; } = new List<IFormat>();
        public string LinkFormatName { get; set; } = string.Empty;

        public bool IsHsms { get; set; } = true;

        #endregion

        /// <summary>
        /// True while the system bytes are zero.
        /// </summary>
        internal bool NeedSetSysbyte {
            get { return Systembyte < 1; }
        }
        /// <summary>
        /// Also serves as the 0xFF mask applied to the header bytes below.
        /// </summary>
        public const int TYPE = 0xFF;//255
        private const string UNDER = "_";

        public SFMessage() {
        }

        public SFMessage(int stream, int function) {
            Stream = stream;
            Function = function;
        }

        //useless attributes, for coder's convenient
        public object Correlation { get; set; }//for receiver check u1 use

        public string Id { get; set; }//for dictionary's key use,set to null as default

        public bool IsAutoReply { get; set; }//notice use always use twice,E84 case,two use one message object,so set always false

        /// <summary>
        /// Appends each index after an underscore: defName "item" with indexes 1 and 2 looks up
        /// "item_1_2", and with no indexes this is a plain name lookup.
        /// </summary>
        private IFormat GetIdxName(string defName, params int[] idxes) {
            string idxName = defName;
            foreach(int idx in idxes) {
                idxName += UNDER;
                idxName += idx.ToString();
            }
            return GetByName(idxName);
        }

        //该类表示的SECS消息的指定索引项
        public IFormat this[params int[] indexes] {
            // An empty index list is rejected here, because GetByIndex needs at least one index.
            get {
                Assert.IsTrue(indexes.Length != 0, "GetByIndex indexer argument length more 0", new object[] { });
                return GetByIndex(indexes);
            }
        }

        //该类表示的SECS消息的指定索引项
        public IFormat this[string formatName, params int[] idxes] {
            get {
                return GetIdxName(formatName, idxes);
            }
        }

        //该类表示的SECS消息的指定索引项
        public IFormat this[string formatName] {
            get {
                return GetByName(formatName);
            }
        }

        /// <summary>
        /// Copies Names into a case-insensitive dictionary, so property Foo matches item foo; two
        /// item names that differ only by case make this constructor throw.
        /// </summary>
        public T ToObject<T>() where T : class, new() {
            Dictionary<string, IFormat> m = new Dictionary<string, IFormat>(this.Names, StringComparer.OrdinalIgnoreCase);//ignore case
            T obj = new T();
            foreach (var prop in typeof(T).getCachedPubProps()) {
                IFormat eachFormat;
                if (m.TryGetValue(prop.Name, out eachFormat)) {
                    // Strings get the trimmed value, enums go through enumTypeOf, IFormat-typed
                    // properties receive the item itself, and other types go through change. Any
                    // failure is swallowed and leaves that property at its default.
                    try {
                        string originvalue = eachFormat.TrimV;
                        var v = (object)originvalue;
                        if (!prop.PropertyType.isString()) {
                            if (prop.PropertyType.IsEnum) {
                                v = EnumExt.enumTypeOf(prop.PropertyType, originvalue);
                            } else if (typeof(IFormat).IsAssignableFrom(prop.PropertyType)) {
                                v = eachFormat;
                            } else {
                                v = prop.PropertyType.change(originvalue);
                            }
                        }
                        prop.setCompiledValue(obj, v);
                    } catch {
                    }
                }
            }
            return obj;
        }

        //公共object属性名必须和格式名相同
        public void FromObject<T>(T obj) where T : class, new() {
            // Uses the same case-insensitive name matching as ToObject, in the opposite direction.
            Dictionary<string, IFormat> m = new Dictionary<string, IFormat>(this.Names, StringComparer.OrdinalIgnoreCase);
            foreach (var prop in typeof(T).getCachedPubProps()) {
                IFormat eachFormat;
                if (m.TryGetValue(prop.Name, out eachFormat)) {
                    try {
                        var v = prop.getCompiledValue(obj);
                        // Null properties leave the item unchanged, and IFormat-typed properties
                        // are skipped because ToObject hands out the item itself.
                        if (v == null) {
                            continue;
                        }
                        if (typeof(IFormat).IsAssignableFrom(prop.PropertyType)) {
                            continue;
                        }
                        // Enums are stored through EnumValue and everything else as ToString text;
                        // failures are ignored, as in ToObject.
                        if (prop.PropertyType.IsEnum) {
                            eachFormat.EnumValue = (Enum)v;
                        } else {
                            eachFormat.Value = v.ToString();
                        }
                    } catch {
                    }
                }
            }
        }

        /// <summary>
        /// A missing name raises AssertException naming both the message and the item, instead of
        /// returning null.
        /// </summary>
        public IFormat GetByName(string formatName) {
            IFormat ret;
            if (!Names.TryGetValue(formatName, out ret)) {
                throw new AssertException(Name + "'s " + formatName + " find fail");
            }
            return ret;
        }

        /// <summary>
        /// Recurses through the tree: [2, 0, 1] takes top-level child 2 and passes [0, 1] to its
        /// GetByIndex.
        /// </summary>
        public IFormat GetByIndex(params int[] idxes) {
            if (idxes.Length == 1) {
                return Children[idxes[0]];
            }
            int[] newIndexes = new int[idxes.Length - 1];
            Array.Copy(idxes, 1, newIndexes, 0, newIndexes.Length);
            return Children[idxes[0]].GetByIndex(newIndexes);
        }


        public virtual XmlNode MakeXml(XmlDocument doc) {
            return MakeXml(doc, true);
        }

        /// <summary>
        /// Writes the header fields and the alias table as attributes, then one child element per
        /// item. values and aliasnames come from the Keys and Values of one dictionary, so their
        /// positions stay paired; with includeAlias false both are empty, which SetAliasNames reads
        /// back as no aliases. Each child is cast to Format before its MakeXml is called.
        /// </summary>
        public virtual XmlNode MakeXml(XmlDocument doc, bool includeAlias) {
            XmlNode root = doc.CreateNode(XmlNodeType.Element, this.Name, string.Empty);
            root.attrValue(STREAM, Stream);
            root.attrValue(FUNCTION, Function);
            root.attrValue(WBIT, IsWbit);
            root.attrValue(AUTOREPLY, IsAutoReply);
            root.attrValue(LINK, LinkFormatName);
            root.attrValue(VALUES, includeAlias ? AliasNames.Keys.join(",") : string.Empty);
            root.attrValue(ALIAS_NAMES, includeAlias ? AliasNames.Values.join(",") : string.Empty);
            root.attrValue(MSG_KIND, MsgKind);
            // longidx is always written as true, matching UseLongIdx.
            root.attrValue(USE_LONG_IDX, true);
            root.attrValue(LOG_LEVEL, LogLevel);
            foreach (IFormat eachChild in Children) {
                var format = eachChild as Format;
                root.AppendChild(format.MakeXml(doc, includeAlias));
            }
            return root;
        }

        //为插入Universal动态计算新索引提供基础数据
        public IEnumerable NameIt {
            get { return Names.Values; }
        }

        //不能用 IFormat 接口类 访问模板，只能用 Format 类
        public IEnumerable ChildIt {
            get { return Children; }
        }

        /// <summary>
        /// Unnamed items are not indexed. An existing entry with the same name is removed first, so
        /// adding never throws on duplicates and the newest item wins.
        /// </summary>
        internal void AddName(IFormat format) {
            if (format.HasName) {
                if (Names.ContainsKey(format.Name)) {
                    Names.Remove(format.Name);
                }
                Names.Add(format.Name, format);
            }
        }

        /// <summary>
        /// MemberwiseClone copies every field, then the mutable parts are replaced with a fresh
        /// 10-byte header copy, a new item list, a new name index and a new alias dictionary. Body
        /// is not replaced, so the clone shares the original's body array until one of them
        /// reassigns it.
        /// </summary>
        public object Clone() {

            var ret = (SFMessage)this.MemberwiseClone();

            ret.Header = ArrayExt.copy(this.Header, 0, 10);

            ret.Children = new List<IFormat>();
            ret.Names = new Dictionary<string, IFormat>();

            // The copy is a plain Dictionary, so the clone's aliases are no longer kept sorted.
            Dictionary<string, string> aliasNames = new Dictionary<string, string>();
            foreach (var pair in AliasNames) {
                aliasNames.Add(pair.Key, AliasNames[pair.Key]);
            }
            ret.AliasNames = aliasNames;

            // Each item is cloned against the new message and added through Add, which relinks it
            // and rebuilds Names.
            foreach (IFormat format in Children) {
                ret.Add(format.Clone(ret));
            }
            return ret;
        }

        /// <summary>
        /// Returns false on a differing top-level item count without walking the trees.
        /// </summary>
        public bool IsWellKnown(SFMessage require) {
            if (Children.Count != require.Children.Count) {
                return false;
            }
            return new Visitor().IsWellKnown(this, require);
        }

        public int Length {
            get { return this.Header.Length + this.Body.Length; }
        }

        private void VisitorLogFormat(Ztring ztr) {
            // Top-level items get level -1 before the items are written.
            new Visitor().SetLevel(-1, this.Children);
            new Visitor().LogFormat(ztr, this.Children);
        }

        internal int? SendDeviceId { get; set; } //构建系统机

        /// <summary>
        /// Read from bytes 0-1 with the top bit of byte 0 cleared. The setter records the id in
        /// SendDeviceId and writes both bytes through the same swap(false) conversion.
        /// </summary>
        public int DeviceId {
            get {
                byte[] id = new byte[2];
                Array.Copy(Header, 0, id, 0, 2);
                id[0] = (byte)(id[0] & 0x7f);
                return id.swap(false).shortOf();
            }
            set {
                SendDeviceId = value;
                Array.Copy(value.ushortOf().bsOf().swap(false), 0, Header, 0, 2);
            }
        }

        public bool IsAbortMessage {
            get { return Function == 0; }
        }

        /// <summary>
        /// Subtracts 0x80 when the W-bit is set, so the stream number excludes it. The setter adds
        /// 0x80 back if the W-bit is already on, so setting Stream never clears it.
        /// </summary>
        public int Stream {
            get {
                int stream = Header[2] & TYPE;
                if (!IsWbit) {
                    return stream;
                }
                return stream - 0x80;
            }
            set {
                if (IsWbit) {/* keep w-bit */
                    value += 0x80;
                }
                Header[2] = (byte)value;
            }
        }

        /// <summary>
        /// Function 0 is what IsAbortMessage tests for.
        /// </summary>
        public int Function {
            get { return Header[3] & TYPE; }
            set {
                Header[3] = (byte)value;
            }
        }

        internal string SxFyAutoReply {
            get {
                if (!IsSecondary) {//primary自动回复阶数是自身+1,比如 S1F9 回复是 S1F10
                    return string.Format("S{0}F{1}", this.Stream, this.Function + 1);
                }
                return SxFy;//secondary自动回复阶数就是自身例如 S1F10 回复 S1F10
            }
        }

        /// <summary>
        /// The system bytes occupy bytes 6-9 and go through swap(false) on both read and write; the
        /// setter rejects negatives before casting to uint.
        /// </summary>
        public long Systembyte {
            get {
                return this.Header.copy(6).swap(false).uintOf();
            }
            set {
                Assert.IsTrue(value >= 0, "Systembyte must >=0");
                uint write = (uint)value;
                Header.replace(6, write.bsOf().swap(false));
            }
        }

        internal bool IsSelectReQ {
            get { return this.SType == 1; }
        }
        internal bool IsSelectRsP {
            get { return this.SType == 2; }
        }
        internal bool IsLinkReQ {
            get { return this.SType == 5; }
        }
        internal bool IsLinkReP {
            get { return this.SType == 6; }
        }
        internal bool IsSeparate {
            get { return this.SType == 9; }
        }

        //hsmscommu  condition
        internal bool IsCtrlPrimary {
            get {
                return IsCtrlMessage && (IsSelectReQ || IsLinkReQ || IsSeparate);
            }
        }

        /// <summary>
        /// Setting the control type also writes 0xFF into both device id bytes.
        /// </summary>
        internal int SType {
            get { return Header[5] & TYPE; }
            set {
                Header[0] = 0xFF;
                Header[1] = 0xFF;
                Header[5] = (byte)value;
            }
        }

        /// <summary>
        /// Even functions count as secondary, including function 0: S1F13 is primary and S1F14 is
        /// secondary.
        /// </summary>
        public bool IsSecondary {
            get {
                return !Function.odd();
            }
        }

        public bool IsPrimary {
            get {
                return !IsSecondary;
            }
        }

        /// <summary>
        /// Any nonzero control type byte marks a control message, not only the types checked above.
        /// </summary>
        internal bool IsCtrlMessage {
            get { return Header[5] != 0; }
        }

        internal bool IsLinktest {
            get { return IsCtrlMessage && (IsLinkReQ || IsLinkReP); }
        }

        /// <summary>
        /// Only bit 0x80 of byte 2 changes; the low seven stream bits are kept.
        /// </summary>
        public bool IsWbit {
            get { return ((Header[2] & TYPE) >= 0X80); }
            set {
                if (value) {
                    Header[2] = (byte)((Header[2] & 0x7F) + 0x80);
                } else {
                    Header[2] = (byte)((Header[2] & 0x7F));
                }
            }
        }

        private string WbitString {
            get {
                return IsWbit ? " W" : string.Empty;
            }
        }

        public bool HasCorrelation {
            get { return this.Correlation != null; }
        }

        public object KeepForSent { get; set; }

        /// <summary>
        /// Codes without a case, such as 3 or 8, produce the unknown text.
        /// </summary>
        private string ControlMessageType() {
            switch (Header[5]) {
                case 1:
                    return "(Select.req)";
                case 2:
                    return "(Select.rsp)";
                case 5:
                    return "(Linktest.req)";
                case 6:
                    return "(Linktest.rsp)";
                case 7:
                    return "(Reject.req)";
                case 9:
                    return "(Separate.req)";
                default:
                    return "(Unknown control message)";
            }
        }

        public string LogFormat() {
            if (!IsCtrlMessage) {
                return MessageLogFormat();
            }
            return CtrlMsgLogFormat();
        }


        /// <summary>
        /// Header line followed by the raw bytes, without the item tree.
        /// </summary>
        public string LogFormatSx1() {
            Ztring ztr = Length * 5;
            ztr.Add(LogHeader).Line();
            LogByteArray(ztr);
            return ztr;
        }

        /// <summary>
        /// Text log plus the raw header and body bytes, ending with a line break.
        /// </summary>
        public string LogFormatAll() {
            string logFormat = LogFormat();
            Ztring ztr = Length * 10;
            ztr.Add(logFormat).Line();
            LogByteArray(ztr);
            return ztr.Line();
        }

        /// <summary>
        /// Indents 20 spaces, writes each header byte as hex, then the body length as four digits,
        /// as in [0012]; the body dump starts on a new line only when the body is not empty.
        /// </summary>
        private void LogByteArray(Ztring ztr) {
            ztr.Add("                    ");
            foreach (var b in Header) ztr.Add(b.Hex2StringSpace());
            ztr.Add("[{0:d4}]", Body.Length);
            if (Body.Length != 0) ztr.Line();
            ztr.Add(Body.ToString(50));
        }

        /// <summary>
        /// Direction prefix, hex header bytes and the control type text, all on one line.
        /// </summary>
        private string CtrlMsgLogFormat() {
            var ztr = (Ztring)(Length * 3);
            ztr.Add(SendOrRecd);
            foreach (byte eachByte in Header) {
                ztr.Add(eachByte.Hex2StringSpace());
            }
            ztr.Add(ControlMessageType());
            return ztr;
        }

        internal bool IsRecd { get; set; }// send or recd 

        private string SendOrRecd {
            get {
                return IsRecd ? RECD : SEND;
            }
        }

        public string SxFy {
            get {
                return string.Format("S{0}F{1}", this.Stream, this.Function);
            }
        }

        /// <summary>
        /// Falls back to SxFy when no name is set; assigned names are trimmed, and null is
        /// rejected.
        /// </summary>
        public string Name {
            get { return (!name.empty()) ? name : SxFy; }
            set {
                Assert.NotNull(value, "{0}'s name is null", this.SxFy);
                name = value.Trim();
            }
        }

        /// <summary>
        /// The factory is called with type + 1, and the new item is then attached through Add.
        /// </summary>
        public virtual IFormat Add(int type, int length, string name, string value) {
            IFormat ret = FormatFactory.NewInstance(type + 1);
            ret.Length = length;
            ret.Name = name;
            ret.Value = value;
            return this.Add(ret);
        }

        /// <summary>
        /// Copies this message's own name field rather than the SxFy fallback, then the item names
        /// and the alias table, and may finally rename require from its linked item. The alias
        /// dictionary is shared by reference, not copied.
        /// </summary>
        public SFMessage CopyNames(SFMessage require) {
            require.name = Name;
            new Visitor().CopyNames(Children, require.Children);
            require.AliasNames = AliasNames;
            CopyLinkedFormatName(require);
            return require;
        }

        /// <summary>
        /// Renames msg only when this message has its own name and a link item name, msg holds that
        /// item, and the item's value is an alias key. Example: LinkFormatName "RCMD", aliases
        /// {"START": "StartCmd"} and an RCMD value of "START" in msg rename msg to "StartCmd".
        /// </summary>
        private void CopyLinkedFormatName(SFMessage msg) {
            if (name.empty()) {
                return;
            }
            if (LinkFormatName.empty()) {
                return;
            }
            if (!msg.ContainsName(this.LinkFormatName)) {
                return;
            }
            var linkedFormatValue = msg[LinkFormatName].Value;
            if (!AliasNames.ContainsKey(linkedFormatValue)) {
                return;
            }
            msg.Name = AliasNames[linkedFormatValue];
        }

        /// <summary>
        /// Sets the item's Message and Parent to this message, indexes it by name and appends it as
        /// the last top-level child.
        /// </summary>
        public IFormat Add(IFormat format) {
            format.Message = this;
            format.Parent = this;
            this.AddName(format);
            Children.Add(format);
            return format;
        }

        /// <summary>
        /// One megabyte as a character count, used as the cap on the initial log buffer size.
        /// </summary>
        static readonly int MAX_LOG_LENGTH = ByteUnit.Mega.intOf(1);

        /// <summary>
        /// The buffer starts at ten characters per message byte, while stream 7 messages and
        /// oversized ones start at 2 KB instead. Only LogLevel 0 adds the item tree; any other
        /// level logs the header line alone.
        /// </summary>
        internal string MessageLogFormat() {
            int initLen = Length * 10;
            if ((7 == Stream) || (initLen > MAX_LOG_LENGTH)) {//和通讯有关的工程因数太长 太大TXT文件 设置1个很大的记录长度
                //like s7f1 s7f3 pp-select
                initLen = ByteUnit.Kilo.intOf(2);
            }
            Ztring ztr = initLen;
            ztr.Add(LogHeader).Line();
            if (0 == LogLevel) {//自动决定不折行，并且添加数据值，6.3版程序此处 数据值再StructFormat未处理，字符串和U1类型出现数据值。
                VisitorLogFormat(ztr);//自动模式，折行取决于序列表的定义长度
            }
            return ztr;
        }

        internal string LogHeadSuffix { get; set; }

        /// <summary>
        /// Data messages, and every message when IsHsms is false, log as for example "RECD D1
        /// S1F1:S1F1 W [5]" followed by LogHeadSuffix; HSMS control messages use the control
        /// layout.
        /// </summary>
        public string LogHeader {
            get {
                if (!IsHsms || !IsCtrlMessage) {
                    return string.Format("{0}D{1} {2}:S{3}F{4}{5} [{6}]{7}", this.SendOrRecd, this.DeviceId, this.Name, this.Stream, this.Function, this.WbitString, this.Systembyte, LogHeadSuffix);
                } else {
                    return CtrlMsgLogFormat();
                }
            }
        }

        /// <summary>
        /// The stream, function, wbit and autoreply attributes are required, msgkind defaults to 0,
        /// and loglevel keeps its current value when absent. Stream is set before IsWbit, which
        /// preserves the stream bits.
        /// </summary>
        public void ReadNode(XmlNode node) {
            this.Name = node.Name;
            this.Stream = node.Attributes[STREAM].Value.intOf(0);
            this.Function = node.Attributes[FUNCTION].Value.intOf(0);
            this.MsgKind = (node.Attributes[MSG_KIND] == null) ? "0".intOf(0) : node.Attributes[MSG_KIND].Value.intOf(0);
            if (node.Attributes[LOG_LEVEL] != null) {
                this.LogLevel = node.Attributes[LOG_LEVEL].Value.intOf(0);
            }
            this.IsWbit = node.Attributes[WBIT].Value.boolOf();
            this.IsAutoReply = node.Attributes[AUTOREPLY].Value.boolOf();
            this.SetAliasNames(node);
            foreach (XmlNode childNode in node.ChildNodes) {
                // Each child element's name selects the item type, and Message is set before the
                // child reads its own node.
                IFormat child = FormatFactory.NewInstance(childNode.Name);
                child.Message = this;
                child.ReadNode(childNode);
                this.Add(child);
            }
        }

        /// <summary>
        /// Nothing is read without a values attribute. Otherwise link and aliasnames must exist,
        /// and aliasnames needs at least as many comma-separated entries as values; blank values
        /// are skipped, and a repeated value makes Add throw.
        /// </summary>
        private void SetAliasNames(XmlNode node) {
            if (node.Attributes[VALUES] == null) {
                return;
            }
            this.LinkFormatName = node.Attributes[LINK].Value;
            string values = node.Attributes[VALUES].Value;
            string aliasNames = node.Attributes[ALIAS_NAMES].Value;
            string[] valuesArray = values.Split(',');
            string[] aliasNamesArray = aliasNames.Split(',');
            for (int i = 0; i < valuesArray.Length; i++) {
                if (!valuesArray[i].empty(true)) {
                    AliasNames.Add(valuesArray[i], aliasNamesArray[i]);
                }
            }
        }

        /// <summary>
        /// Parses Body into this message's item tree through a Visitor.
        /// </summary>
        public void Decoding() {
            new Visitor().Decoding(Body, this);
        }

        /// <summary>
        /// Rebuilds Body from the current items.
        /// </summary>
        public void Encoding() {
            Body = new Visitor().EncodeBody(this.Children);
        }

        internal bool ContainsName(string linkedFormatName) {
            return Names.ContainsKey(linkedFormatName);
        }

        /// <summary>
        /// A new message with the same stream and system bytes but function 0; device id and W-bit
        /// are zero because its header is new.
        /// </summary>
        public SFMessage SxF0 {//for abort
            get {
                return new SFMessage(this.Stream, 0) { Name = "AbortMessage", Systembyte = Systembyte };
            }
        }

        /// <summary>
        /// Built by MessageSupport from UnkCode and this message.
        /// </summary>
        public SFMessage S9Fy {
            get {
                return MessageSupport.MakeS9FX(UnkCode, this);
            }
        }

        public override string ToString() {
            return LogFormat();
        }
    }
}
