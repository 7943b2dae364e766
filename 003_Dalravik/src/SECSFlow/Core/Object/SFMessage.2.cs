/*
 * A SECS message: a ten-byte header plus a body byte array, and a tree of IFormat children indexed
 * by name. Header bytes 0-1 hold the device or session id. Byte 2 holds the stream with the W-bit
 * as its top bit, byte 3 the function, byte 5 the HSMS control type and bytes 6-9 the system
 * bytes. ReadNode and MakeXml move a message definition to and from XML, including its alias
 * table. Encoding rebuilds Body from the children through Visitor, and Decoding parses Body back
 * into them. The log methods turn the header, tree and raw bytes into text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Dalravik.Utils;
using Dalravik.LINQ;
using System.Xml;
using Dalravik.Utils.I18n;
using Dalravik.SECSFlow.Core.Utils;
using System.Linq;

namespace Dalravik.SECSFlow.Core.Object
{
    [Serializable]
    public class SFMessage : ICloneable, IFormatGroup
    {
        /// <summary>
        /// Caps the initial log buffer size that MessageLogFormat would otherwise derive from the
        /// message length.
        /// </summary>
        private static readonly int MAX_LOG_LENGTH = EnumExt.intOf(ByteUnit.Mega, 1); 
        internal int Sx1SentBlockNo { get; set; }
        
        public int MsgKind { get; set; }
        public int UnkCode { get; set; }
        private string name;
        public int ReqTimeout { get; set; }
        public int LogLevel { get; set; }
        [Obsolete("Always true")]
        public bool UseLongIdx { get { return true; } }
        /// <summary>
        /// Starts empty, so Length is ten until Encoding or a receive fills the body.
        /// </summary>
        public byte[] Body { get; set; } = new byte[0];
        /// <summary>
        /// Always ten bytes; every header property below reads and writes fixed offsets in this
        /// array.
        /// </summary>
        public byte[] Header { get; set; } = new byte[10];
        /// <summary>
        /// Maps a format value to a message name. Being sorted, MakeXml writes the keys and values
        /// in one matching order.
        /// </summary>
        public IDictionary<string, string> AliasNames { get; private set; } = new SortedDictionary<string, string>();
        /// <summary>
        /// Filled only through AddName, so formats without a name cannot be looked up here.
        /// </summary>
        public IDictionary<string, IFormat> Names { get; set; } = new Dictionary<string, IFormat>(64);
        public IList<IFormat> Children { get; set; } = new List<IFormat>();
        public string LinkFormatName { get; set; } = string.Empty;
        public bool IsHsms { get; set; } = true;
        private const string SEND = "SEND ", RECD = "RECD ";
        private const string STREAM = "stream", FUNCTION = "function", MSG_KIND = "msgkind", USE_LONG_IDX = "longidx", WBIT = "wbit", AUTOREPLY = "autoreply", LINK = "link";
        private const string VALUES = "values", ALIAS_NAMES = "aliasnames", LOG_LEVEL = "loglevel";
        public SFMessage() { }
        public SFMessage(int stream, int function)
        {
            Stream = stream;
            Function = function;
        }
        public const int TYPE = 0xff;
        public object Correlation { get; set; }
        public string Id { get; set; }
        public bool IsAutoReply { get; set; }
        public virtual XmlNode MakeXml(XmlDocument doc)
        {
            return MakeXml(doc, true);
        }
        const string UNDER = "_";

        /// <summary>
        /// Appends "_" and each index to the base name, so "item" with 2 and 3 looks up "item_2_3".
        /// A missing name fails the assertion in GetByName.
        /// </summary>
        private IFormat GetIdxName(string defName, params int[] idxes)
        {
            string realName = defName;
            foreach (int idx in idxes)
            {
                realName += UNDER; realName += idx.ToString();
            }
            return GetByName(realName);
        }
        /// <summary>
        /// GetByIndex
        /// </summary>
        /// <param name="indexes"></param>
        /// <returns></returns>
        public IFormat this[params int[] indexes]
        {
            get
            {
                Assert.IsTrue(indexes.Length > 0, "GetByIndex indexer argument length more 0");
                return GetByIndex(indexes);
            }
        }
        /// <summary>
        /// GetIdxName
        /// </summary>
        /// <param name="formatName"></param>
        /// <param name="idxes"></param>
        /// <returns></returns>
        public IFormat this[string formatName, params int[] idxes]
        {
            get { return GetIdxName(formatName, idxes); }
        }
        /// <summary>
        /// get GetByName
        /// </summary>
        /// <param name="formatName"></param>
        /// <returns></returns>
        public IFormat this[string formatName]
        {
            get { return GetByName(formatName); }
        }
        /// <summary>
        /// GetByName
        /// </summary>
        /// <param name="formatName"></param>
        /// <returns></returns>
        public IFormat GetByName(string formatName)
        {
            // A missing name fails the assertion instead of letting the dictionary throw.
            bool containsKey = Names.ContainsKey(formatName);
            Assert.IsTrue(containsKey, "Can't find {0}'s {1}", Name, formatName);
            // The as-cast returns null for an entry that is an IFormat but not a Format.
            return Names[formatName] as Format;
        }
        /// <summary>
        /// GetByIndex
        /// </summary>
        /// <param name="idxes"></param>
        /// <returns></returns>
        public IFormat GetByIndex(params int[] idxes)
        {
            // Recurses one level per index, so {1, 0} becomes Children[1].GetByIndex({0}). Only
            // the indexer asserts that at least one index is given.
            if (idxes.Length == 1) return Children[idxes[0]];
            else
            {
                int[] subIdx = new int[idxes.Length - 1];
                Array.Copy(idxes, 1, subIdx, 0, subIdx.Length);
                return Children[idxes[0]].GetByIndex(subIdx);
            }
        }

        public virtual XmlNode MakeXml(XmlDocument doc, bool includeAlias)
        {
            // The element is named after Name, which falls back to SxFy, and ReadNode reads the
            // name back from it.
            XmlNode root = doc.CreateNode(XmlNodeType.Element, Name, string.Empty);
            root.attrValue(STREAM, Stream);
            root.attrValue(FUNCTION, Function);
            root.attrValue(WBIT, IsWbit);
            root.attrValue(AUTOREPLY, IsAutoReply);
            root.attrValue(LINK, LinkFormatName);
            // Keys and values come from the same sorted dictionary, so SetAliasNames can pair them
            // by position. With includeAlias false both attributes are empty strings.
            root.attrValue(VALUES, includeAlias ? AliasNames.Keys.join(",") : string.Empty);
            root.attrValue(ALIAS_NAMES, includeAlias ? AliasNames.Values.join(",") : string.Empty);
            root.attrValue(MSG_KIND, MsgKind);
            root.attrValue(USE_LONG_IDX, UseLongIdx);
            root.attrValue(LOG_LEVEL, LogLevel);
            foreach (IFormat each in Children)
            {
                Format format = each as Format;
                // Every child must be a Format; the as-cast gives null for any other IFormat.
                root.AppendChild( format.MakeXml(doc, includeAlias) );
            }
            return root;
        }

        public IEnumerable NameIt { get { return Names.Values; } }
        public IEnumerable ChildIt { get { return Children; } }

        internal void AddName(IFormat format)
        {
            // An unnamed format is still added as a child by Add but is not indexed. A second
            // format with an existing name replaces the first in the index.
            if (!format.HasName) return;
            if (Names.ContainsKey(format.Name)) Names.Remove(format.Name);
            Names.Add(format.Name, format);
        }

        public object Clone()
        {
            // MemberwiseClone shares every reference, so Header, Children, Names and AliasNames
            // are replaced with new objects below. Body is not replaced, so the clone shares the
            // same body array.
            SFMessage sf = (SFMessage) this.MemberwiseClone();
            sf.Header = Header.copy(0, 10);
            sf.Children = new List<IFormat>();
            sf.Names = new Dictionary<string, IFormat>();
            Dictionary<string, string> dummyAlias = new Dictionary<string, string>();
            foreach (var pair in this.AliasNames) dummyAlias.Add(pair.Key, this.AliasNames[pair.Key]);
            sf.AliasNames = dummyAlias;
            foreach (IFormat format in this.Children)
            {
                // Each child is cloned against the new message and goes through Add, which
                // rebuilds the clone's name index.
                sf.Add(format.Clone(sf));
            }
            return sf;
        }

        public bool IsWellKnown(SFMessage require)
        {
            // A different top-level child count rejects the match before Visitor compares the
            // trees.
            if (!(this.Children.Count == require.Children.Count)) return false;
            else return new Visitor().IsWellKnown(this, require);
        }

        public int Length
        {
            get { return Header.Length + Body.Length; }
        }
        private void VisitorLogFormat(Ztring ztr)
        {
            // Levels are set before LogFormat runs, because the visitor uses them when it writes
            // the tree.
            new Visitor().SetLevel(-1, Children);
            new Visitor().LogFormat(ztr, Children);
        }
        internal int? SessID { get; set; }
        public int DeviceId
        {
            get
            {
                // The top bit of byte 0 is masked off, so the id is built from fifteen bits of the
                // first two header bytes.
                byte[] did = new byte[2];
                Array.Copy(Header, 0, did, 0, 2);
                did[0] &= (127);
                return did.swap(false).shortOf();
            }
            set
            {
                // Records the value as the session id as well as writing it into bytes 0-1.
                SessID = value;
                byte[] sid = value.ushortOf().bsOf().swap(false);
                Array.Copy(sid, 0, Header, 0, 2);
            }
        }

        public bool IsAbortMessage { get { return Function == 0; } }

        public int Stream
        {
            get
            {
                int rawStream = Header[2] & 0xff;
                // The W-bit shares byte 2, so a raw 129 reads as stream 1 when the bit is set.
                return IsWbit ? rawStream - 128 : rawStream;
            }
            set
            {
                // Re-adds 128 when the W-bit is already set, so setting the stream keeps the bit.
                // With the W-bit set, Stream = 1 stores 129.
                if (IsWbit) value += 128;
                Header[2] = (byte)value;
            }
        }
        public int Function
        {
            get
            {
                return Header[3] & 0xff;
            }
            set
            {
                Header[3] = (byte)value;
            }
        }
        
        internal string SxFyAutoReply
        {
            // A primary gets the function plus one, for example S1F1 gives "S1F2". A secondary
            // returns its own SxFy.
            get { return IsSecondary ? SxFy : string.Format("S{0}F{1}", Stream, Function+1); }
        }

        public long Systembyte
        {
            get
            {
                // System bytes are the four header bytes starting at offset 6.
                return Header.copy(6).swap(false).uintOf();
            }
            set
            {
                Assert.IsTrue(value >= 0, "Systembyte must >=0");
                uint b4 = (uint)value;
                Header.replace(6, b4.bsOf().swap(false));
            }
        }
        /// <summary>
        /// A zero system byte is treated as not yet assigned.
        /// </summary>
        internal bool NeedSetSysbyte { get { return this.Systembyte < 1; } }
        /// <summary>
        /// The SType values 1, 2, 5, 6 and 9 match the control-message names in ControlMessageType.
        /// </summary>
        internal bool IsSelectReQ { get { return SType == 1; } }
        internal bool IsSelectRsP { get { return SType == 2; } }
        internal bool IsLinkReQ { get { return SType == 5; } }
        internal bool IsLinkReP { get { return SType == 6; } }
        internal bool IsSeparate { get { return SType == 9; } }
        internal bool IsCtrlPrimary { get { return IsCtrlMessage && (IsSelectReQ || IsLinkReQ || IsSeparate); } }

        internal int SType
        {
            get { return Header[5] & 0xFF; }
            set
            {
                // Setting a control type also writes 0xFF into both device-id bytes.
                Header[0] = 0xFF; Header[1] = 0xFF; Header[5] = (byte)value;
            }
        }

        public bool IsSecondary
        {
            get
            {
                // An even function counts as a reply, and that includes function 0, the abort
                // message.
                return !Function.odd();
            }
        }
        public bool IsPrimary
        {
            get
            {
                return !IsSecondary;
            }
        }
        internal bool IsCtrlMessage
        {
            // Any nonzero byte 5 marks a control message, including the types that
            // ControlMessageType reports as unknown.
            get { return Header[5] != 0x0; }
        }

        internal bool IsLinktest
        {
            get { return IsCtrlMessage && (IsLinkReQ || IsLinkReP); }
        }
        public bool IsWbit
        {
            get
            {
                return ((Header[2] & 0xff) >= 128);
            }
            set
            {
                // Only the top bit changes; the low seven stream bits are kept.
                if (value) Header[2] = (byte)((Header[2] & (127)) + 128);
                else Header[2] = (byte)(Header[2] & (127));
            }
        }
        private string  WbitString
        {
            get{ return IsWbit ? " W" : string.Empty; }
        }
        public bool HasCorrelation
        {
            get { return Correlation != null; }
        }
        public object KeepForSent
        {
            get;
            set;
        }

        private string ControlMessageType()
        {
            switch (Header[5])
            {
                case 0x1: return "(Select.req)";
                case 0x2: return "(Select.rsp)";
                case 0x5: return "(Linktest.req)";
                case 0x6: return "(Linktest.rsp)";
                case 0x7: return "(Reject.req)";
                case 0x9: return "(Separate.req)";
                default: return "(Unknown control message)";
            }
        }

        public string LogFormat()
        {
            return IsCtrlMessage ? CtrlMsgLogFormat() : MessageLogFormat();
        }
        public string LogFormatSx1()
        {
            // The buffer is sized from the message length, five characters per byte.
            Ztring ztr = Length * 5;
            ztr.Add(LogHeader).Line();
            LogByteArray(ztr);
            return (string)ztr;
        }
        public string LogFormatAll()
        {
            string basicFormat = LogFormat();
            Ztring fullFormat = Length * 10;
            fullFormat.Add(basicFormat).Line();
            LogByteArray(fullFormat);
            return fullFormat.Line();
        }

        private void LogByteArray(Ztring ztr)
        {
            // Twenty spaces indent the hex dump under the header line.
            ztr.Add("                    ");
            foreach (var b in Header) ztr.Add(b.Hex2StringSpace());
            // The body length is printed as four decimal digits, so 12 becomes "[0012]". The body
            // text starts on a new line only when there is a body.
            ztr.Add("[{0:d4}]", Body.Length);
            if (Body.Length > 0) ztr.Line();
            ztr.Add(Body.ToString(50));
        }

        private string CtrlMsgLogFormat()
        {
            Ztring sb = Length * 3;
            sb.Add(SendOrRecd);
            foreach (var b in Header) sb.Add(b.Hex2StringSpace());
            sb.Add(ControlMessageType());
            return (string)sb;
        }
       
        internal bool IsRecd { get; set; }
        private string SendOrRecd { get { return IsRecd ? RECD : SEND; } }
        public string SxFy
        {
            get { return string.Format("S{0}F{1}", Stream, Function); }
        }
       
        public string Name
        {
            // An unset name falls back to SxFy. The setter rejects null and trims surrounding
            // spaces.
            get { return name.empty() ? SxFy : name; }
            set { Assert.NotNull(value, "{0}'s name is null", SxFy);  name = value.Trim(); }
        }
        public virtual IFormat Add(int type, int length, string name, string value)
        {
            IFormat fo = FormatFactory.NewInstance(type + 1/*旧有型式值和新型的值不統一*/);
            fo.Length = length;
            fo.Name = name;
            fo.Value = value;
            return this.Add(fo);
        }
        public SFMessage CopyNames(SFMessage require)
        {
            // Assigns the raw field, so the target takes this message's effective name, which is
            // SxFy when no name was set.
            require.name = this.Name;
            // Only the names are copied into the existing child tree of require; its values are
            // left alone.
            new Visitor().CopyNames(this.Children, require.Children);
            // The alias dictionary is shared by reference, not copied.
            require.AliasNames = this.AliasNames;
            CopyLinkedFormatName(require);
            return require;
        }

        /// <summary>
        /// For example, with LinkFormatName "CEID", msg holding a CEID format whose value is "3",
        /// and AliasNames mapping "3" to "EventX", msg is renamed "EventX". Each guard returns
        /// early and leaves the name that CopyNames set.
        /// </summary>
        private void CopyLinkedFormatName(SFMessage msg)
        {
            // linked formatname Copy Logic
            if (name.empty()) return;
            if (LinkFormatName.empty()) return;
            if (!msg.ContainsName(LinkFormatName)) return;
            string linkedValue = msg[LinkFormatName].Value;
            if (!AliasNames.ContainsKey(linkedValue)) return;
            msg.Name = AliasNames[linkedValue];
        }

        public IFormat Add(IFormat format)
        {
            // The owner and parent are set before indexing, so the format belongs to this message
            // before it can be found by name.
            format.Message = this;
            format.Parent = this;
            AddName(format);
            Children.Add(format);
            return format;
        }
        internal string MessageLogFormat()
        {
            int initLength = this.Length * 10;
            // Stream 7 messages, and messages whose length times ten exceeds MAX_LOG_LENGTH, start
            // with a two-kilobyte buffer instead. A length of 200,000 would otherwise ask for
            // 2,000,000 characters.
            if (7 == Stream || initLength > MAX_LOG_LENGTH) initLength = EnumExt.intOf(ByteUnit.Kilo, 2);
            Ztring ztr = initLength;
            ztr.Add(LogHeader).Line();
            // Only log level 0 writes the format tree; other levels log the header line alone.
            if (LogLevel == 0) VisitorLogFormat(ztr);
            return (string)ztr;
        }
        internal string LogHeadSuffix { get; set; }
        /// <summary>
        /// LogHeader
        /// </summary>
        public string LogHeader
        {
            get
            {
                // Received message on device 1, named S1F1, stream 1, function 1, W-bit set,
                // system byte 5 gives "RECD D1 S1F1:S1F1 W [5]" followed by any suffix.
                return (IsHsms && IsCtrlMessage) ? CtrlMsgLogFormat() :
                    string.Format("{0}D{1} {2}:S{3}F{4}{5} [{6}]{7}", 
                            SendOrRecd, DeviceId, Name, Stream, Function, WbitString, Systembyte, LogHeadSuffix);
            }
        }
        public void ReadNode(XmlNode node)
        {
            Name = node.Name;
            // The stream, function, wbit and autoreply attributes are required; msgkind defaults
            // to 0 and loglevel is optional.
            this.Stream = (node.Attributes[STREAM].Value).intOf();
            this.Function = (node.Attributes[FUNCTION].Value).intOf();
            this.MsgKind = (node.Attributes[MSG_KIND] == null ? "0" : node.Attributes[MSG_KIND].Value).intOf();
            if (node.Attributes[LOG_LEVEL] != null) this.LogLevel = (node.Attributes[LOG_LEVEL].Value).intOf();
            // The W-bit is applied after Stream, and its setter keeps the stream bits already
            // written.
            this.IsWbit = node.Attributes[WBIT].Value.boolOf();
            this.IsAutoReply = node.Attributes[AUTOREPLY].Value.boolOf();
            SetAliasNames(node);
            foreach (XmlNode each in node.ChildNodes)
            {
                // The factory picks the format type from the child element's name.
                IFormat format = FormatFactory.NewInstance(each.Name);
                // The owner is set before ReadNode, so the format can reach its message while it
                // reads itself.
                format.Message = this;
                format.ReadNode(each);
                this.Add(format);
            }
        }
        private void SetAliasNames(XmlNode node)
        {
            // Alias data is read only when the values attribute exists. The link and aliasnames
            // attributes must then exist as well.
            if (node.Attributes[VALUES] == null) return;
            string link = node.Attributes[LINK].Value;
            this.LinkFormatName = link;
            string values = node.Attributes[VALUES].Value;
            string names = node.Attributes[ALIAS_NAMES].Value;
            string[] _values = values.Split(',');
            string[] _names = names.Split(',');
            for (int i = 0; i < _values.Length; i++)
            {
                // Values and names are paired by position, so aliasnames needs at least as many
                // entries as values. Empty values are skipped, which covers the single empty entry
                // from an empty attribute. A repeated value makes Add throw.
                if (!_values[i].empty(true)) AliasNames.Add(_values[i], _names[i]);
            }
        }
        /// <summary>
        /// Decoding
        /// </summary>
        public void Decoding()
        {
            // Parses Body into this message through Visitor.
            new Visitor().Decoding(Body, this);
        }
        /// <summary>
        /// Encoding
        /// </summary>
        public void Encoding()
        {
            // Replaces Body with bytes rebuilt from the current children, so Length changes to
            // match.
            Body = new Visitor().EncodeBody(Children);
        }

        internal bool ContainsName(string linkedFormatName)
        {
            return Names.ContainsKey(linkedFormatName);
        }

        /// <summary>
        /// Builds a function-0 abort reply with the same stream and system bytes but no W-bit or
        /// device id.
        /// </summary>
        public SFMessage SxF0 { get { return new SFMessage(Stream, 0) { Name = "AbortMessage", Systembyte = Systembyte }; } }
        /// <summary>
        /// Delegates to MessageSupport with UnkCode to build a stream 9 error message about this
        /// one.
        /// </summary>
        public SFMessage S9Fy { get { return MessageSupport.MakeS9FX(UnkCode, this); } }
        public override string ToString()
        {
            return LogFormat();
        }
    }
}
