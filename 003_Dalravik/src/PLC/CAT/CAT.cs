/*
 * Defines XML-serializable classes that mirror an ESI device description, and builds the UDP
 * request frames for a CAT controller. EsiGroups and Devices hold repeated child elements, and
 * each EsiDevice in turn holds its FMMUs, sync managers and PDOs with their entries. The bit, byte
 * and word blocks each build one frame: a 4-byte little-endian length, a command byte, a
 * sub-command byte, a 2-byte slave number, a device code byte, a 4-byte address and a payload.
 * CatConnector owns one Udp5 socket and one config, and Connect must run first because it creates
 * the endpoint that every send uses. Each connector command sends one datagram and then reads one
 * reply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dalravik.PLC;
using Dalravik.PLC.Model;
using Dalravik.Utils;
using System.Xml.Serialization;
using Dalravik.PLC.CAT;
using Dalravik.LINQ;
using Dalravik.UDP;
using System.Xml;
using Newtonsoft.Json;

namespace Dalravik.PLC.CAT
{
    #region EtherCAT 여기부터
    //
    // ESI 라는 unit 을 설명할 대상으로써 필요한 클래스
    //

    #region ESI : EsiGroups

    public class EsiGroups
    {
        /// <summary>
        /// Without a wrapping element, each &lt;Group&gt; child maps straight to one list entry.
        /// </summary>
        [XmlElement("Group")]
        public List<EsiGroup> GroupList { get; set; }
    }

    #endregion

    #region ESI : EsiGroup

    public class EsiGroup
    {
        /// <summary>
        /// SortOrder is read from an XML attribute, while the other properties map to child
        /// elements by default.
        /// </summary>
        [XmlAttribute]
        public int SortOrder { get; set; }

        public string Type { get; set; }

        public NameWithLcId Name { get; set; }
    }

    #endregion

    #region ESI : Devices

    public class Devices
    {
        [XmlElement("Device")]
        public List<EsiDevice> DeviceList { get; set; }
    }

    #endregion

    #region ESI : NameWithLcId

    public class NameWithLcId
    {
        /// <summary>
        /// Maps the XML attribute LcId, such as LcId="1033", onto a property with a different name.
        /// </summary>
        [XmlAttribute("LcId")]
        public string LangCodeId { get; set; }

        /// <summary>
        /// The element's inner text, such as "Drive", becomes Value.
        /// </summary>
        [XmlText]
        public string Value { get; set; }
    }

    #endregion

    #region ESI : DeviceGroupType

    public class DeviceGroupType
    {
        [XmlText]
        public string Value { get; set; }
    }

    #endregion

    #region ESI : EsiDevice

    //
    // 하나의 ESI 디바이스를 설명하는 객체
    //
    // Ex 
    //
    // - 이 클래스를 사용 하시고 XML serialize 하시면 ESI XML 포멧의 하나의 디바이스 부분의 XML 이 나 옵니다.
    //
    // - XmlText 는 해당 구조에서 Element Text ~ </Name> 부분 참조
    //
    // <Group SortOrder="1">
    //  <Type>Drive</Type>
    //  <Name LcId="1033">Drive</Name>
    //  <Name LcId="2052">驱动</Name>
    //  <ImageData16x14>424D...</ImageData16x14>
    // </Group>
    // <Device Physics=" YY SDO EXP" TxPdoState="0" TxPdoRequest="0" RxPdoState="1" RxPdoRequest="0" OpFlags="1105">
    //  <Type ProductCode="#x20183100" RevisionNo="#x00100003">EL3118</Type>
    //  <Name LcId="1033">EL3118 EtherCAT Terminal, 8ch. Temperature Inputs PT100/1000</Name>
    //  <Name LcId="2052">EL3118 EtherCAT 端子模块，8 路模拟量输入，PT100/1000（温度传感器）</Name>
    //  <GroupType>Sensors</GroupType>
    //  <Fmmu OpModeOnly="1">Outputs</Fmmu>
    //  <Fmmu>Inputs</Fmmu>
    //  <Sm DefaultSize="0" StartAddress="#x1000" ControlByte="#x24" Enable="1">MBoxOut</Sm>
    //  <Sm DefaultSize="0" StartAddress="#x1010" ControlByte="#x20" Enable="1">MBoxIn</Sm>
    //  <Sm DefaultSize="0" StartAddress="#x1100" ControlByte="#x64" Enable="1">Outputs</Sm>
    //  <Sm DefaultSize="0" StartAddress="#x1180" ControlByte="#x20" Enable="1">Inputs</Sm>
    //  <TxPdo Fixed="0" Mandatory="0" Sm="3">
    //   <Index>#x1a00</Index>
    //   <Name>PT100 Channel 1</Name>
    //   <Entry>
    //    <Index>#x6000</Index>
    //    <SubIndex>3</SubIndex>
    //    <BitLen>16</BitLen>
    //    <Name>Status Channel 1</Name>
    //    <DataType>USINT</DataType>
    //   </Entry>
    // </Device>

    public class EsiDevice
    {
        /// <summary>
        /// Kept as the raw attribute string, leading space included, such as " YY SDO EXP".
        /// </summary>
        [XmlAttribute]
        public string Physics { get; set; }

        public DeviceType Type { get; set; }

        public NameWithLcId Name { get; set; }

        public string GroupType { get; set; }

        /// <summary>
        /// Each repeated Fmmu, Sm, TxPdo or RxPdo element directly under Device becomes one list
        /// entry, and TxPdo and RxPdo share the Pdo type.
        /// </summary>
        [XmlElement("Fmmu")]
        public List<Fmmu> FmmuList { get; set; }

        [XmlElement("Sm")]
        public List<Sm> SmList { get; set; }

        [XmlElement("TxPdo")]
        public List<Pdo> TxPdoList { get; set; }

        [XmlElement("RxPdo")]
        public List<Pdo> RxPdoList { get; set; }

        public override string ToString()
        {
            // Delegates to DeviceType.ToString, giving for the sample "EL3118
            // #x20183100.#x00100003".
            return Type.ToString();
        }

        // Pdo manager 에서 Rx / Tx Pdo 리스트의 BitLength 를 계산해서 리턴해준다.
        public int RxBitLength => RxPdoList.Sum(x => x.Entries.Sum(b => b.BitLen));
        /// <summary>
        /// Like RxBitLength, sums BitLen over every entry of every PDO in the list; for example,
        /// one TxPdo with two 16-bit entries gives 32.
        /// </summary>
        public int TxBitLength => TxPdoList.Sum(x => x.Entries.Sum(b => b.BitLen));
    }

    #endregion

    #region Esi : DeviceType

    public class DeviceType
    {
        /// <summary>
        /// ProductCode and RevisionNo stay as ESI hex text such as "#x20183100" and are never
        /// parsed to numbers here.
        /// </summary>
        [XmlAttribute("ProductCode")]
        public string ProductCode { get; set; }

        [XmlAttribute("RevisionNo")]
        public string RevisionNo { get; set; }

        [XmlText]
        public string Value { get; set; }

        public override string ToString()
        {
            return Value + " " + ProductCode + "." + RevisionNo;
        }
    }

    #endregion

    #region ESI : Fmmu

    public class Fmmu
    {
        [XmlAttribute("OpOnly")]
        public string OpModeOnly { get; set; }

        [XmlText]
        public string Value { get; set; }

        public override string ToString()
        {
            return "OpModeOnly=" + OpModeOnly + " " + Value;
        }
    }

    #endregion

    #region ESI : Sm

    public class Sm
    {
        /// <summary>
        /// Every Sm attribute is stored as raw text, for example StartAddress "#x1000" and
        /// ControlByte "#x24".
        /// </summary>
        [XmlAttribute("DefaultSize")]
        public string DefaultSize { get; set; }

        [XmlAttribute("StartAddress")]
        public string StartAddress { get; set; }

        [XmlAttribute("ControlByte")]
        public string ControlByte { get; set; }

        // "0" : Disabled. "1":Enabled.
        [XmlAttribute("Enable")]
        public string Enable { get; set; }

        [XmlText]
        public string Value { get; set; }

        /// <summary>
        /// ControlByte is read but left out of this text.
        /// </summary>
        public override string ToString()
        {
            return "DefaultSize="
                + DefaultSize
                + " Address="
                + StartAddress
                + " Enable="
                + Enable
                + " "
                + Value;
        }
    }

    #endregion

    #region ESI : PDO + PdoEntry

    public class Pdo
    {
        [XmlAttribute("Fixed")]
        public string Fixed { get; set; }

        [XmlAttribute("Mandatory")]
        public string Mandatory { get; set; }

        /// <summary>
        /// Sync manager index as text; the sample TxPdo has Sm="3", which is the fourth Sm element
        /// (Inputs) when counting from zero.
        /// </summary>
        [XmlAttribute("Sm")]
        public string Sm { get; set; }

        public string Index { get; set; }

        public string Name { get; set; }

        [XmlElement("Entry")]
        public List<PdoEntry> Entries { get; set; }

        public override string ToString()
        {
            return "Fixed=" + Fixed +
                " Mandatory=" + Mandatory + 
                " Sm=" + Sm;
        }
    }

    public class PdoEntry
    {
        public string Index { get; set; } // 0xFFFF

        public string SubIndex { get; set; } // 0xFF

        /// <summary>
        /// BitLen is the only numeric field, so it is what EsiDevice sums into RxBitLength and
        /// TxBitLength.
        /// </summary>
        public int BitLen { get; set; } // 디바이스 사이즈 비트 단위

        public string Name { get; set; } // Name

        public string DataType { get; set; } // SINT, USINT, WORD, ETC

        public override string ToString()
        {
            // For the sample entry this gives "Status Channel 1 USINT[16] #x6000.3".
            return $"{Name} {DataType}[{BitLen}] {Index}.{SubIndex}";
        }
    }
    #endregion


    /// <summary>
    /// Data bit block of CAT
    /// </summary>
    public class CatBitBlock : BitBlock
    {
        /// <summary>
        /// Written into the frame as a 2-byte little-endian value.
        /// </summary>
        public int SlaveNo { get; set; }
        public bool SensorB { get; set; }

        internal MemoryBuffer Make(CatCmd cmd)
        {
            var rt = (Dalravik.Utils.MemoryBuffer)20;
            // Length prefix 9 + 2 covers the bytes after the prefix: command, sub-command, 2-byte
            // slave number, device code and 4-byte address make 9, and bit index and bit state
            // make the 2 payload bytes.
            rt.AppendLeInt(9 + 2);
            rt.Append((byte)cmd);
            rt.Append((byte)CatSubCmd.BIT);

            rt.AppendLeUshort(SlaveNo);
            rt.Append(new byte[] { Device.Code });
            rt.AppendLeInt(Address);
            rt.Append(BitIndex);
            // Bit state is sent as 0x01 when on and 0x00 when off.
            rt.Append(IsBitOn ? 0x01 : 0x00);
            return rt;
        }

        /// <summary>
        /// The bit index is printed in hex, so device X, address 12 and bit 10 show as "X,0012.A".
        /// </summary>
        public override string DspAddr => $"{Device},{Address:D4}.{BitIndex:X}";
    }


    // byte block 은 MELSEC PC Link ASCII 에서 Word Block 의 하위 byte 인데.. 
    // CAT 는 Word Block 의 상위 4Bit 를 덧붙인 형태이기 때문에.. Word Block 을 상속 받아서 처리한다.

    public class CatByteBlock : CatWordBlock
    {
        /// <summary>
        /// Picks the byte of the word: 0 selects the first byte, and any other value selects the
        /// second.
        /// </summary>
        public int Idx { get; set; }

        internal override MemoryBuffer Make(CatCmd cmd)
        {
            var rt = (Dalravik.Utils.MemoryBuffer)20;
            // Uses the same 9 + 2 framing as the bit block, but the two payload bytes are Idx and
            // IntValue, and the word encoding is not used.
            rt.AppendLeInt(9 + 2);
            rt.Append((byte)cmd);
            rt.Append((byte)CatSubCmd.BYTE);

            rt.AppendLeUshort(SlaveNo);
            rt.Append(new byte[] { Device.Code });
            rt.AppendLeInt(Address);
            rt.Append(Idx);
            rt.Append(IntValue);
            return rt;
        }

        public override void Decode(byte[] bs)
        {
            // With bs {0x34, 0x12} and Idx 1, v is 0x12, which is passed on as the decimal string
            // "18".
            var v = Idx == 0 ? bs[0] : bs[1];
            CheckWordChgdPropAndSetValue(v + "");
        }

        /// <summary>
        /// Idx is printed in hex after a colon, such as "M,0100:1", so byte addresses look
        /// different from bit addresses.
        /// </summary>
        public override string DspAddr => $"{Device},{Address:D4}:{Idx:X}";

        public override string ToString()
        {
            return $"[{DspAddr}][{Point}] {Name,-20} [{Value}] {LogKind()}";
        }
    }

    /// <summary>
    /// 연결자
    /// </summary>
    public abstract class CatConnector : FpcManager
    {
        /// <summary>
        /// The base class reads its settings through ChildConfig, which is the same private cfg
        /// object that Id, IpAddress, PortNo and Interval write to.
        /// </summary>
        internal override FpcConfig ChildConfig { get { return cfg; } }

        public string Id
        {
            get
            {
                return this.cfg.Id;
            }
            set
            { this.cfg.Id = value; }
        }

        public string IpAddress
        {
            get
            {
                return this.cfg.IpAddress;
            }
            set
            { this.cfg.IpAddress = value; }
        }

        public int PortNo
        {
            get
            {
                return this.cfg.Port;
            }
            set
            {
                this.cfg.Port = value;
            }
        }

        public int Interval
        {
            get { return this.cfg.MonitorInterval; }
            set { this.cfg.MonitorInterval = value; }
        }

        /// <summary>
        /// One socket per connector serves every command, and each command waits on Read, up to the
        /// Timeout value of 1000, before it returns.
        /// </summary>
        private protected readonly Udp5 dp5 = new Udp5() { DontFragment = true, BufSize = 4096, Timeout = 1000 };
        private readonly FpcConfig cfg = new FpcConfig() { Port = 12004 };

        /// <summary>
        /// The constructor sets the defaults: Id "CAT", port 12004, monitor interval 5 and
        /// DelayAutoOff 100.
        /// </summary>
        public CatConnector()
        {
            this.Id = "CAT";
            this.PortNo = 12004;
            this.Interval = 5;
            this.DelayAutoOff = 100;
        }

        private protected System.Net.IPEndPoint ipe;

        /// <summary>
        /// Acts only while ipe is null, so repeated calls do nothing until Disconnect. IpAddress
        /// must be text that IPAddress.Parse accepts, or the call throws before base.Connect runs.
        /// </summary>
        public override void Connect()
        {
            if (ipe == null)
            {
                ipe = new System.Net.IPEndPoint(
                    System.Net.IPAddress.Parse(IpAddress), PortNo);
                base.Connect();  // NOTE: without "base.", it will be called infinitly.
            }
        }

        public override void Disconnect()
        {
            // Closes the socket and clears ipe, so the next Connect rebuilds the endpoint from the
            // current IpAddress and PortNo.
            if (ipe != null)
            {
                dp5.Close(1);
                ipe = null;
                base.Disconnect();
            }
        }

        public void ChgState(int slNo, CatState e)
        {
            // 12004 5x1x0x0
            var body = (Dalravik.Utils.MemoryBuffer)12;
            // Length 5 covers the command byte, the zero sub-command byte, the 2-byte slave number
            // and the state byte; the reply is read and discarded.
            body.AppendLeInt(5);
            body.Append(Dalravik.LINQ.EnumExt.intOf(CatCmd.State));
            body.Append(0x00);
            body.AppendLeUshort(slNo);
            body.Append(Dalravik.LINQ.EnumExt.intOf(e));

            dp5.Send(ipe, body.ToBytes);

            dp5.Read();

        }

        public int MbxGetValue(int slNo, CANstd e, int subIdx = 0)
        {
            // Casts the CANstd value to its integer object index and forwards it.
            return MbxGetValue(slNo, (int)e, subIdx);
        }

        public int MbxGetValue(int slNo, int idx, int subIdx = 0)
        {
            // 12004 7x10x0x0x2x1d00x0
            var body = (Dalravik.Utils.MemoryBuffer)20;
            // Length 7 covers the command, a zero byte, the 2-byte slave number, the 2-byte index
            // and the sub-index byte; the reply bytes are turned into the returned int by
            // DalravikExt.intOf.
            body.AppendLeInt(7);
            body.Append(Dalravik.LINQ.EnumExt.intOf(CatCmd.MbxGetValue));
            body.Append(0x00);
            body.AppendLeUshort(slNo);
            body.AppendLeUshort(idx);
            body.Append(subIdx);

            dp5.Send(ipe, body.ToBytes);

            return DalravikExt.intOf(dp5.Read());
        }


        public void MbxSetValue(int slNo, CANstd e, int subIdx, int v)
        {
            // Casts the CANstd value to its integer object index and forwards it.
            MbxSetValue(slNo, (int)e, subIdx, v);
        }

        public void MbxSetValue(int slNo, int idx, int subIdx, int v)
        {
            // 12004 13x25x0x0x2x1x02x12x180x0x0x0
            // Send/
            // 13 | 25 | 00 | 00
            // 02 | 12   // Idx Low
            // 01 | 02   // Idx High
            // 12 | 00   // SubIndex
            // 18 | 0 * 4
            // 00 | 0 * 4
            // 00 | 0 * 4
            //  
            // Receive]
            // 25 | 01 | 00 | 00
            var body = (Dalravik.Utils.MemoryBuffer)20;
            // Length 11 covers the 7 request bytes of MbxGetValue plus the 4-byte little-endian
            // value.
            body.AppendLeInt(11);
            body.Append(Dalravik.LINQ.EnumExt.intOf(CatCmd.MbxSetValue));
            body.Append(0x00);
            body.AppendLeUshort(slNo);
            body.AppendLeUshort(idx);
            body.Append(subIdx);
            body.AppendLeInt(v);

            dp5.Send(ipe, body.ToBytes);
            dp5.Read();
        }


        /// <summary>
        /// ParamROM with preset params
        /// </summary>
        public void ParamROM(int slNo, ParamAction action, ParamType type)
        {
            // 12004  6x0x0x0x1x2
            var body = (Dalravik.Utils.MemoryBuffer)12;
            // Length 6 covers the command, a zero byte, the 2-byte slave number, the action byte
            // and the type byte.
            body.AppendLeInt(6);
            body.Append(Dalravik.LINQ.EnumExt.intOf(CatCmd.Parameter));
            body.Append(0x00);
            body.AppendLeUshort(slNo);
            body.Append(Dalravik.LINQ.EnumExt.intOf(action));
            body.Append(Dalravik.LINQ.EnumExt.intOf(type));

            dp5.Send(ipe, body.ToBytes);
            dp5.Read();
        }

        /// <summary>
        /// LAN Diagnosis Command
        /// </summary>
        /// <returns>xml of diagnosis infomation</returns>
        public string LanDiagnose()
        {
            // 12004 2x20x0
            var body = (Dalravik.Utils.MemoryBuffer)12;
            // Length 2 covers only the command byte and a zero byte.
            body.AppendLeInt(2);
            body.Append(Dalravik.LINQ.EnumExt.intOf(CatCmd.LanDiagnose));
            body.Append(0x00);

            dp5.Send(ipe, body.ToBytes);

            // Reads the reply as text using code page 20127 (US-ASCII), then unzips it to get the
            // diagnosis XML string.
            return Dalravik.LINQ.CompressExt.unzip(Dalravik.LINQ.StringExt.asciiOf(dp5.Read(), 20127));
        }

        /// <summary>
        /// LANdiagnosis Counter Reset Command
        /// </summary>
        public void LanErrRst()
        {
            // 12004 2x8x0
            var body = (Dalravik.Utils.MemoryBuffer)12;
            // Sends the same 2-byte request shape as LanDiagnose, but with a different command,
            // and discards the reply.
            body.AppendLeInt(2);
            body.Append(Dalravik.LINQ.EnumExt.intOf(CatCmd.LanErrRst));
            body.Append(0x00);

            dp5.Send(ipe, body.ToBytes);
            dp5.Read();
        }
    }

    /// <summary>
    /// CMI 워드 블락 모델
    /// </summary>
    public class CatWordBlock : WordBlock
    {
        public int SlaveNo { get; set; }  // 대상 슬래이브 번호

        /// <summary>
        /// Make one top-layer frame of CMI packet
        /// </summary>
        internal virtual MemoryBuffer Make(CatCmd cmd)
        {
            // Encode is read once so that the length prefix and the payload come from the same
            // bytes.
            var enc = Encode;
            var rt = (Dalravik.Utils.MemoryBuffer)(20 + enc.Length);

            // Length prefix is the 9 header bytes plus the encoding; a 2-byte encoding gives 11,
            // the same as the bit and byte frames.
            rt.AppendLeInt(9 + enc.Length);

            rt.Append((byte)cmd);
            rt.Append((byte)CatSubCmd.WORD);
            rt.AppendLeUshort(SlaveNo);
            rt.Append(new byte[] { Device.Code });
            rt.AppendLeInt(Address);
            rt.Append(enc);
            return rt;
        }

        /// <summary>
        /// display address for log
        /// </summary>
        public override string DspAddr => $"{Device},{Address:d4}";
    }

    /// <summary>
    /// Device
    /// </summary>
    public class CatDevice : Device
    {

        /// <summary>
        /// Well-known devices
        /// </summary>

        private enum eMem
        {
            /// <summary>
            /// These values are the device code bytes placed in frames through Code.
            /// </summary>
            X = 1,
            Y = 2,
            M = 11
        }

        private eMem ecode { get; set; }

        /// <summary>
        /// The private constructor limits instances to the three static fields below.
        /// </summary>
        private CatDevice(eMem e)
        {
            ecode = e;
        }


        public static CatDevice X = new CatDevice(eMem.X);
        public static CatDevice Y = new CatDevice(eMem.Y);
        public static CatDevice M = new CatDevice(eMem.M);

        public override byte Code => (byte)ecode;

        public override string ToString()
        {
            // Returns the enum name, such as "X", which the blocks' DspAddr prints as the device
            // part.
            return ecode.ToString();
        }
    }
    #endregion

}
