/*
 * Models one EtherCAT slave node for a master. It keeps the node's EEPROM-derived data: identity,
 * mailbox layout, raw sync-manager and FMMU bytes. It programs ESC registers (SM0–SM3 at 0x800,
 * FMMU at 0x600) and runs CoE mailbox uploads, downloads and object-dictionary listings through
 * the shared Channel `ch`. It also moves cyclic process data between the global TcpNode map
 * arrays. Typical setup order: MbxInfo and EpSM are filled first. PhyAddrEprom then derives the
 * physical SM addresses, which SMEnable23 and FMMUset write out. Every mailbox method targets
 * `Adp` at `MbxAddrRx` and is synchronized on the instance, so requests to one node never
 * interleave.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Dalravik;
using Dalravik.Utils;
using Dalravik.Logging;
using Dalravik.PLC.CAT;
using Dalravik.LINQ;
using FCAT.ECAT;
using FCAT.HUB;
using static Dalravik.LINQ.StringExt;
using static Dalravik.LINQ.ArrayExt;

namespace FCAT
{
    /// <summary>
    /// Subclasses supply the process-data sizes, the network description, the PDO setup and the SM
    /// enabling. The base class supplies the register, mailbox and copy mechanics they share.
    /// </summary>
    public abstract class CatNode
    {
        /// <summary>
        /// written by CAT
        /// </summary>
        protected const int SM0_PDO = 0x1c10;
        /// <summary>
        /// written by CAT
        /// </summary>
        protected const int SM1_PDO = 0x1c11;
        /// <summary>
        /// written by MDP 
        /// </summary>
        public const int SM2_PDO = 0x1c12;
        /// <summary>
        /// written by MDP 
        /// </summary>
        public const int SM3_PDO = 0x1c13;

        /// <summary>
        /// CoE object indices for the sync-manager synchronization parameters, one per sync manager
        /// 0–3.
        /// </summary>
        protected const int SM0_SYNC = 0x1c30;
        protected const int SM1_SYNC = 0x1c31;
        protected const int SM2_SYNC = 0x1c32;
        protected const int SM3_SYNC = 0x1c33;
        protected const int MDP_F030 = 0xf030;
        protected const int MDP_F050 = 0xf050;
        /// <summary>
        /// Read once from the option store when the type initializes. SMEnable23 uses it to set or
        /// clear bit 0x40 of the SM2 control byte.
        /// </summary>
        public static WdogType optWatchdog = EnumUtils.Chg<WdogType>(OptName.Watchdog.option());
        protected static Logger logger = Logger.GetLogger();

        #region prjt_User
        /// <summary>
        /// Appended as the last field of both the SM2 and SM3 register writes in SMEnable23.
        /// </summary>
        protected static readonly byte[] able2b = 1.bs2();

        /// <summary>
        /// The DCAdps option is split on commas and each entry is keyed by its intOf value.
        /// Duplicate keys make ToDictionary throw during type initialization. OnAfterDelayMeasure
        /// sends Sync0 only to addresses found here.
        /// </summary>
        protected static Dictionary<int, string> dcAdps = OptName.DCAdps.option().split(",").ToDictionary(x => x.intOf());

        #endregion project user

        #region enum
        /// <summary>
        /// BON_n has only bit n set, and BOFF_n is its complement, for AND-masking that bit off.
        /// </summary>
        public const byte BON_0 = 0x01;
        public const byte BON_1 = 0x02;
        public const byte BON_2 = 0x04;
        public const byte BON_3 = 0x08;
        public const byte BON_4 = 0x10;
        public const byte BON_5 = 0x20;
        public const byte BON_6 = 0x40;
        public const byte BON_7 = 0x80;
        public const byte BOFF_0 = 0xfe;
        public const byte BOFF_1 = 0xfd;
        public const byte BOFF_2 = 0xfb;
        public const byte BOFF_3 = 0xf7;
        public const byte BOFF_4 = 0xef;
        public const byte BOFF_5 = 0xdf;
        public const byte BOFF_6 = 0xbf;
        public const byte BOFF_7 = 0x7f;
        /// <summary>
        /// The eight single-bit masks are repeated twice, so an index from 0 to 15 selects bit
        /// index % 8. For example, ONs[10] is 0x04 and OFFs[10] is 0xfb.
        /// </summary>
        static public byte[] ONs = { 0x01, 0x02, 0x04, 0x08, 0x10, 0x20, 0x40, 0x80, 0x1, 0x2, 0x4, 0x8, 0x10, 0x20, 0x40, 0x80 };
        static public byte[] OFFs = { 0xfe, 0xfd, 0xfb, 0xf7, 0xef, 0xdf, 0xbf, 0x7f, 0xfe, 0xfd, 0xfb, 0xf7, 0xef, 0xdf, 0xbf, 0x7f };
        #endregion enum

        #region CAT Property

        /// <summary>
        /// These abstract members are what each concrete node type must provide. SizeRx and SizeTx
        /// are byte counts that gate the copy, SM and FMMU steps below.
        /// </summary>
        abstract public String Network { get; }
        abstract public String NetDetail { get; }
        abstract public int SizeRx { get; }
        abstract public int SizeTx { get; }
        abstract public void ParamROM(ParamAction action, ParamType type);
        abstract public void RxPDO();
        abstract public void TxPDO();
        abstract public void SMEnable();
        /// <summary>
        /// All three values are hex without padding, so Vendor 2, PrdCode 0x1234 and Version 1 give
        /// "2:1234.1".
        /// </summary>
        public String VendorProdVer { get => $"{Vendor:X}:{PrdCode:X}.{Version:X}"; }
        public String NameType { get => $"{GetType().Name,-10}"; }
        /// <summary>
        /// LRW count(is Hybrid one cnt) Must be override
        /// Sync Millsecond Default value = 1. Bridge value is 3. 
        /// </summary>
        virtual public int LrdWorkCount { get => 1; }

        #endregion CAT Property

        #region CATHub etc.. common set

        /// <summary>
        /// Every register and mailbox exchange in this class goes through this channel, so it must
        /// be set before any of them is called.
        /// </summary>
        public Channel ch { get; set; }

        /// <summary>
        /// Ethercat Serial no
        /// </summary>
        public int IdxNo { get; set; } = 0;
        /// <summary>
        ///  aliasAddress 
        /// </summary>
        public int AliasAdr { get; set; } = 0;

        /// <summary>
        /// Hybride Address : 
        /// </summary>
        public int HybridNo
        {
            // Channel.optAliasAdr selects whether the alias or the serial index decides this
            // node's slot in the map.
            get => Channel.optAliasAdr ? AliasAdr : IdxNo;
        }

        /// <summary>
        /// Station address passed to every zFpwR frame and every ch call that identifies the node.
        /// </summary>
        public int Adp { get; set; }

        /// <summary>
        /// Word offset of this node's slot in the Yc/Xc maps; the copy methods double it into a
        /// byte offset. Example: HybridNo 3 with optMapSzW 16 gives 48 words, so the node's data
        /// starts at byte 96.
        /// </summary>
        protected int WdrCat0 => HybridNo * Channel.optMapSzW;

        /// <summary>
        /// EPROM : VendorId
        /// </summary>
        public int Vendor { get; set; }
        /// <summary>
        /// EPROM : PrdCode
        /// </summary>
        public int PrdCode { get; set; }
        /// <summary>
        /// EPROM : Version
        /// </summary>
        public int Version { get; set; }
        /// <summary>
        /// IsHubNode
        /// </summary>
        public bool HubNode => this is CatHub;
        /// <summary>
        /// Both buffers are created empty here, so Length checks such as the one in SM01RomWrite
        /// work before any EEPROM data is loaded.
        /// </summary>
        public CatNode()
        {
            NameROM = string.Empty;
            EpFMMU = new MemoryBuffer();
            EpSM = new MemoryBuffer();
        }
        public override string ToString()
        {
            // Each RomMbxPtl bit adds one protocol name. For example, 0x0C matches masks 4 and 8
            // and lists COE and FOE.
            Ztring SuptMbx = 20;
            if (RomMbxPtl.bitAndEq(1)) SuptMbx.Add("{0} ", MbxSupPtl.AOE);
            if (RomMbxPtl.bitAndEq(2)) SuptMbx.Add("{0} ", MbxSupPtl.EOE);
            if (RomMbxPtl.bitAndEq(4)) SuptMbx.Add("{0} ", MbxSupPtl.COE);
            if (RomMbxPtl.bitAndEq(8)) SuptMbx.Add("{0} ", MbxSupPtl.FOE);
            if (RomMbxPtl.bitAndEq(0x10)) SuptMbx.Add("{0} ", MbxSupPtl.VOE);
            return $"{AdpAlias} {VendorProdVer,-15} {NameType,-10}{SuptMbx}";
        }

        public String AdpAlias { get => $"0x{Adp:x2}(0x{AliasAdr:x2})"; }

        /// <summary>
        /// EEPROM ESC/Node 요약
        /// </summary>
        public string E2pSummary()
        {
            // Builds one fixed-width summary line: type, ROM name, identity, the first FMMU and SM
            // bytes in hex, and the LRW/DC support flags.
            Ztring txt = 100;
            txt.Add("{0,-10} ", NameType);
            txt.Add("{0,-15} ", NameROM);
            txt.Add("{0,-10} ", VendorProdVer);
            txt.Add("FMMU:{0,-10}", EpFMMU.ToBytes.hex(8));
            txt.Add("LRW{0} ", SuptLRW.boolV());
            txt.Add("DC{0} ", SuptDC.boolV());
            txt.Add("SM:{0,-70}", EpSM.ToBytes.hex(8)); // 2*16 +2 = 70 
            return txt;
        }


        #endregion CATHub etc.. common set


        #region (intron) ESC
        /// <summary>
        /// 본 Device EEPROM에 기록된 30처리량 
        /// </summary>
        public int TakedTxRxSz { get; set; }
        public string NameROM { get; set; }
        public bool SuptDC { get; set; }
        public bool SuptLRW { get; set; }
        /// <summary>
        /// eeprom.4 : 00000100 
        /// </summary>
        public bool SuptCOE => RomMbxPtl.bitAndEq(4);
        /// <summary>
        /// eeprom.2 : 00000010  
        /// </summary>
        public bool SuptEOE => RomMbxPtl.bitAndEq(2);
        public int PhyRxSM { get; set; }
        public int PhyTxSM { get; set; }
        public int EoeRxAdr { get; set; }
        public int EoeTxAdr { get; set; }
        public MemoryBuffer EpSM { get; set; }
        public MemoryBuffer EpFMMU { get; set; }
        public int RomMbxPtl { get; set; }
        public int MbxAddrRx { get; set; }
        public int MbxAddrTx { get; set; }
        public int MbxSizeRx { get; set; }
        public int MbxSizeTx { get; set; }

        public int FmRxAddr { get; set; }
        public int FmTxAddr { get; set; }
        #endregion (intron) ESC

        #region DnSlave : ESC, Mapping
        public int TxAddr { get; set; }

        /// <summary>
        /// DC DelayTime 측정으로 누적되는 값 
        /// </summary>
        public uint DcDelayNanoSecP0 { get; set; } = 0;

        /// <summary>
        /// All four maps are static TcpNode arrays shared by every node. Each node touches only its
        /// own slice, located by WdrCat0 for the Yc/Xc side and by FmRxAddr/TxAddr for the Ye/Xe
        /// side.
        /// </summary>
        protected byte[] MapYe { get => TcpNode.Ye; }
        protected byte[] MapYc { get => TcpNode.Yc; }
        protected byte[] MapXe { get => TcpNode.Xe; }
        protected byte[] MapXc { get => TcpNode.Xc; }

        /// <summary>
        /// IlaData[ 0 ~ 4000바이트] <---> ESC[ 4096~  ] 
        /// Pdo -->SMFmmu-->Esc듀얼램-->[Fmmu]-->Map[.ye] --(Lrw)-->Pc듀얼램--Ile[Y]
        /// </summary>
        virtual public void CopyLwrC2E()
        {
            // Copies SizeRx output bytes from this node's Yc slot (byte offset WdrCat0*2) to
            // FmRxAddr in Ye. A node with no outputs copies nothing.
            if (SizeRx > 0)
                Array.Copy(MapYc, WdrCat0 * 2, MapYe, FmRxAddr, SizeRx);
        }
        /// <summary>
        /// Lrd-->Map[Cx] --(Fmmu)-->[Esc듀얼램]--sm-->Memory-->[pdo] 
        /// </summary>
        public void CopyLrdE2C()
        {
            // This is the reverse direction: SizeTx input bytes go from TxAddr in Xe into this
            // node's Xc slot.
            if (SizeTx > 0)
                Array.Copy(MapXe, TxAddr, MapXc, WdrCat0 * 2, SizeTx);
        }

        virtual public void SM01RomWrite()
        {
            // Runs only when EpSM holds more than 16 bytes. It then writes the first 16 bytes of
            // EpSM into the SM registers starting at 0x800.
            if (EpSM.Length > 16)
            { 
                var mb = EpSM >> 0;
                ch.SendWait(REG._800_SM0.zFpwR(Adp, mb.ReadBytes(16)));//SM0 ~ SM3
            } 
        }

        #endregion DnSlave : ESC, Mapping

        #region (CoE) SMi,xxxx

        /// <summary>
        /// Logs the object-dictionary lists one mailbox query at a time. The fourth returned count
        /// gates the stored-object query, so the counts reply must hold at least four values or the
        /// indexer throws.
        /// </summary>
        public void DefdCOE()
        {
            var cnts = DefdCoeCounts();
            DefdCoeAllObjs();
            DefdCoeMapableRxPDO();
            DefdCoeMapableTxPDO();
            if (cnts[3] > 0) DefdCoeStored();
        }
        List<int> DefdCoeCounts()
        {
            var mb = MbxObjList(OdListT.Count);
            // 01 ,00, 01,02, 21 
            var li = Int16us(mb);
            Ztring txt = 32;
            txt.Add("{0,-15}", "--#Count(dec) ");
            txt.Add("({0:d2}) ", li.Count);
            li.ForEach(x => txt.Add("{0:d2},", x));
            logger.I(txt);
            return li;
        }


        void DefdCoeAllObjs()
        {
            var mb = MbxObjList(OdListT.AllObjs);
            var li = Int16us(mb);
            Ztring txt = 256;
            txt.Add("{0,-15}", "--#All(hex) ");
            txt.Add("({0:d2}) ", li.Count);
            li.ForEach(x => txt.Add("{0:X4},", x));
            logger.I(txt);
        }

        void DefdCoeMapableRxPDO()
        {
            var mb = MbxObjList(OdListT.AbleRxPDO);
            var li = Int16us(mb);
            Ztring txt = 256;
            txt.Add("{0,-15}", "--#RxPDO(hex) ");
            txt.Add("({0:d2}) ", li.Count);
            // MbxObjTxt adds one more mailbox round trip for each listed index, so long lists cost
            // one exchange per entry.
            li.ForEach(x => txt.Add("{0:X4}:{1,-20},", x, MbxObjTxt(x)));
            logger.I(txt);
        }
        void DefdCoeMapableTxPDO()
        {
            var mb = MbxObjList(OdListT.AbleTxPDO);
            var li = Int16us(mb);
            Ztring txt = 256;
            txt.Add("{0,-15}", "--#TxPDO(hex) ");
            txt.Add("({0:d2}) ", li.Count);
            li.ForEach(x => txt.Add("{0:X4}:{1,-20},", x, MbxObjTxt(x)));
            logger.I(txt);
        }

        void DefdCoeStored()
        {
            var mb = MbxObjList(OdListT.Stored);
            var li = Int16us(mb);
            Ztring txt = 512;
            txt.Add("{0,-15}", "--#Stored(hex) ");
            txt.Add("({0:d2}) ", li.Count);
            li.ForEach(x => txt.Add("{0:X4}:{1},", x, MbxObjTxt(x)));
            logger.I(txt);
        }
        List<int> Int16us(MemoryBuffer mb)
        {
            // Produces one little-endian value per two bytes. For example, bytes 00 10 01 1A yield
            // 0x1000 and 0x1A01.
            List<int> li = new List<int>(mb.Length / 2);
            mb >>= 0;
            for (var i = 0; i < mb.Length; i += 2)
                li.Add(mb.ReadLeUshort());
            return li;
        }

        /// <summary>
        /// The default keeps the id unchanged; subclasses may return a different one.
        /// </summary>
        public virtual int MbxIdOverride(int id) { return id; }

        #endregion (CoE) SM,mapping
        #region Mbx

        /// <summary>
        /// Synchronized locks on the instance. Because Monitor is reentrant, this method can call
        /// the equally synchronized MbxGetValue and MbxSetValue without blocking itself.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void MbxGetSetValue(int idx, int subidx, byte[] bs)
        {
            // An upload runs first, and byte 8 of its reply body decides how many bytes of `bs`
            // are downloaded. For example, UP_2B sends bs[0] and bs[1], UP_4B sends all of `bs`,
            // and any other type sends an empty array. `bs` must be at least as long as the chosen
            // size.
            SdoType ty = (SdoType)MbxGetValue(idx, subidx).BodyRd[8];
            //응답 전문 
            // ex) Mbx:4V,780C9DC018F0,sz:80 clk:1440533425 00,00,F0,10,00,00,10,00 ,4409,24FD,4409,00,05,60,6000,04,DC9800,C018,F0,00,00,00,00,00,00 3kb
            var arr = new byte[] { };
            switch (ty)
            {
                case SdoType.UP_1B:
                    arr = new byte[] { bs[0] }; break;
                case SdoType.UP_2B:
                    arr = new byte[] { bs[0], bs[1] }; break;
                case SdoType.UP_3B: //OD index references ( INT24 ) 3byte 사용하는 곳이 있을까?
                    arr = new byte[] { bs[0], bs[1], bs[2] }; break;
                case SdoType.UP_4B:
                    arr = bs; break;
            }
            MbxSetValue(idx, subidx, arr);
        }



        protected Frame MbxSetValue(CANstd e, int subidx, params byte[] bs) => MbxSetValue((int)e, subidx, bs);

        [MethodImpl(MethodImplOptions.Synchronized)]
        protected Frame MbxSetValue(int idx, int subidx, params byte[] bs)
        {
            // Builds a download request sized to the Rx mailbox and writes it to MbxAddrRx on this
            // node. It then blocks until the reply mailbox is full and returns that reply.
            COE sdoTxt = new COE() { MbxSize = MbxSizeRx };
            var req = sdoTxt.Dwld(idx, subidx, bs);
            ch.SendWait(MbxAddrRx.zFpwR(Adp, req));
            ch.MbxWaitFull(this);
            return ch.MbxResponse(this, true);
        }

        public Frame MbxGetValue(CANstd e, int subid) => MbxGetValue((int)e, subid);

        /// <summary>
        /// addr : 0x810, 0x818 
        /// subidx : 
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public Frame MbxGetValue(int idx, int subidx)
        {  // mbx.1 ,00,06,00 ,00,00,50,0A ,00,00,00,03  ,e1,06,03, 
           //응답 Mbx:4L,780C9DC018F0,sz:54 clk:1440533425 00,00,F0,10,00,00,10,00 ,900,7740,900,8,18,26,8 ,4621,6C10,1008,4CF,18 ,6 
            if (ch.MbxFulled(this))
                ch.MbxResponse(this);
            // A reply already waiting in the mailbox is read out first, so the response returned
            // below belongs to this upload.
            COE sdoMbx = new COE() { MbxSize = MbxSizeRx };
            var req = sdoMbx.Upld(idx, subidx);
            ch.SendWait(MbxAddrRx.zFpwR(Adp, req));
            ch.MbxWaitFull(this);
            return ch.MbxResponse(this, true);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        protected virtual string MbxObjTxt(int id)
        {  // coE.81,02,06,00,00,f0,02,61,10,08,30,00,52454478000000000000000000000000 
            // A negative id returns an empty string without any mailbox traffic.
            if (id < 0) return string.Empty;
            COE sdoMbx = new COE() { MbxSize = MbxSizeRx };
            var req = sdoMbx.UpTxt(id);
            ch.SendWait(MbxAddrRx.zFpwR(Adp, req));
            ch.MbxWaitFull(this);
            return ch.MbxRspText(this);
        }


        /// Mailbox Object Dictionary list  
        /// <summary>
        /// GetObjectDictionaryList 
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        MemoryBuffer MbxObjList(OdListT T)
        { // mbx.1A,00,05,00,71,3B,4C,8E,6C6F63404266403E,4667D5C1029E,03,00 
            // The reply can arrive in several segments. Each one starts with a length word, then 8
            // skipped bytes, a `next` value at offset 10 and 2 more skipped bytes, then leng-8
            // payload bytes from offset 14. Segments are appended until `next` reads 0. For
            // example, leng 20 adds 12 bytes, which is six 16-bit indices.
            COE sdoMbx = new COE() { MbxSize = MbxSizeRx };
            var req = sdoMbx.ObjDefList(T);
            var rsp = ch.SendWait(MbxAddrRx.zFpwR(Adp, req));
            AssertExt.assertFalse(rsp.MbxAborted, "MbxObjList mbx aborted");
            // 최대 64objs 4096/64 = 64
            MemoryBuffer txt = 256;
            int next = 0;
            do
            {   // Mbx는 1,256,1500 의 중 하나이다. 
                // Each segment must arrive; an empty mailbox fails the assertion instead of
                // looping forever.
                AssertExt.assertTrue(ch.MbxWaitFull(this), "MbxObjList mbx empty");
                MemoryBuffer mb = (MemoryBuffer)ch.MbxResponse(this, false).BodyRd;
                var leng = mb.ReadLeShort();    //이후 길이 
                mb >>= 4; mb >>= 4;
                next = mb.ReadLeUshort();
                mb >>= 2;
                txt.Append(mb.ReadBytes(leng - 8));
            } while (next != 0);
            // The collected buffer is returned in the form Int16us reads from.
            return txt >> 0;
        }

        #endregion Mbx

        #region CoE : Mbx PDO
        /// <summary>
        /// PDO Sync Manager 관련 COE 물어보기
        /// Sm2   SyncMan.Int  txtPLCoutEna  TxtInEna  
        /// Sm3   SyncManPDO  TxtOutEna   TxtInEna
        /// </summary>
        /// <param name="sm23">CatNode.SM2_PDO or CatNode.SM3_PDO</param>
        public int DefdPDO(int sm23, List<string> detail = null)
        {
            // Subindex 0 of the SM assign object gives the number of assigned PDOs, read from
            // reply bytes 12–13. Each PDO's subindex 0 gives its entry count at byte 12. Each
            // entry reply holds the bit length at byte 12, the mapped subindex at 13 and the
            // mapped index at 14–15.
            detail?.Clear();
            int bits = 0;
            // 같은 지정 index에 mapping된 개수
            var assigns = MbxGetValue(sm23, 0).BodyRd.copy(12, 2).int16();
            logger.I("---------- 0x{0:x4} {1}", sm23, assigns);
            // SM2 or SM3 지정된 index별
            for (int i = 1; i <= assigns; i++)
            {
                // Al.rsp : {CmdEcho=02,Idx=0b,BmEsc=f0} {09000700 04 00 00 03  1c40 0000-0001000100000000000001808000000000008}
                var pdoIdx = MbxGetValue(sm23, i).BodyRd.copy(12, 2).int16();// assign reference id
                var mids = MbxGetValue(pdoIdx, 0).BodyRd[12];
                logger.I("---------- 0x{0:x4} {1:x}.0 {2}", sm23, pdoIdx, mids);

                // SM{2,3}의 지정된 Mbx RO UINT8Bx9E 개수
                for (int sub = 1; sub <= mids; sub++)
                {
                    var rsp = MbxGetValue(pdoIdx, sub).BodyRd;
                    var mapidx = rsp.copy(14, 2).int16();
                    var mapsub = rsp[13];
                    var submap = rsp[12];
                    var state = MbxObjTxt(mapidx);
                    bits += submap;
                    logger.I("---------- 0x{0:x4} {1:x}.{2} {3:x}.{4},{5:d2} {6}", sm23, pdoIdx, sub, mapidx, mapsub, submap, state);
                    detail?.Add(StringExt.format("{0:x4}.{1} [{2:d2}]{3}", mapidx, mapsub, submap, state));
                }
            }
            // The summed bit lengths are truncated to whole bytes. For example, entries of 16, 8
            // and 4 bits give 28 bits, so 3 is returned.
            return bits / 8;
        }

        #endregion CoE : Mbx 

        #region CoE : wdog
        public void CatWdrLoG()
        {
            logger.I($"{AdpAlias} XY[{WdrCat0:d4}] CatManager address");
        }
        public void WdogSMOff()
        {
            // Sends the frame ch.wdogSM builds for this node with argument 0.
            ch.SendWait(ch.wdogSM(Adp, 0));
        }
        protected void SMEnable23()
        {
            // Reads 16-bit values at EpSM offsets 20 and 28. After the watchdog adjustment, the
            // first becomes the third field of the SM2 write and the second the third field of the
            // SM3 write. Each SM is written only when its size is non-zero, and a watchdog option
            // other than Off or On leaves the byte as read.
            var at0 = (EpSM >> 0 >> 20);
            var atX = at0.ReadLeUshort();  //ADDR Physical address
            var bits = (EpSM >> 0 >> 28);
            var szBit = bits.ReadLeUshort();

            if (SizeRx > 0)
            {
                var st00 = atX.bs2u();
                switch (CatNode.optWatchdog)
                {
                    case WdogType.Off: st00[0] = (byte)(st00[0] & 0xbf); break;
                    case WdogType.On: st00[0] = (byte)(st00[0] | 0x40); break;//Occur WDOG
                }
                ch.SendWait(REG._810_SM2.zFpwR(Adp, PhyRxSM.bs2(), SizeRx.bs2(), st00, able2b));
            }
            if (SizeTx > 0)
            {
                ch.SendWait(REG._818_SM3.zFpwR(Adp, PhyTxSM.bs2(), SizeTx.bs2(), szBit.bs2u(), able2b));//SM3만 켜기  
            }
        }
        #endregion CoE

        #region DnSlave : Slave Init
        public virtual void FMMUset()
        {
            // Builds two 16-byte FMMU entries, written together at 0x600. Each entry holds a
            // 4-byte logical address, a 2-byte length, start bit 0 and end bit 7, a 2-byte
            // physical address, physical bit 0, then type, activate and three zero bytes. The Rx
            // entry uses type 2 with PhyRxSM; the Tx entry uses type 1 with PhyTxSM.
            MemoryBuffer fms = 32;
            fms.AppendLeInt(FmRxAddr);
            fms.AppendLeUshort(SizeRx);
            fms.Append(0); fms.Append(7);
            fms.AppendLeUshort(PhyRxSM);
            fms.Append(0); fms.Append(new byte[] { 2, 1, 0, 0, 0 });

            fms.AppendLeInt(FmTxAddr);
            fms.AppendLeUshort(SizeTx);
            fms.Append(0); fms.Append(7);
            fms.AppendLeUshort(PhyTxSM);
            fms.Append(0); fms.Append(new byte[] { 1, 1, 0, 0, 0 });

            ch.SendWait(REG._600_FMMU0.zFpwR(Adp, fms.ToBytes));
        }
        public virtual void PhyAddrEprom()
        {
            // EpSM is walked as 8-byte SM entries whose byte 7 is the SyncMgrType. After reading
            // the entry, the position steps back 8 bytes so the first two bytes give the physical
            // start address. If several entries share a type, the last one wins.
            int SMSZ = 8;
            for (int sm = 0; sm < EpSM.Length / SMSZ; sm++)
            {
                MemoryBuffer sm8 = EpSM >> 0 >> sm * SMSZ;
                var SM = (SyncMgrType)sm8.ReadBytes(SMSZ)[7];
                sm8 >>= -SMSZ;
                switch (SM)
                {
                    case SyncMgrType.Outputs:
                        PhyRxSM = sm8.ReadLeUshort(); continue; //20 <2>
                    case SyncMgrType.Inputs:
                        PhyTxSM = sm8.ReadLeUshort(); continue;//mode,state,Sm4e00,Sm41220 <3>
                }
            }

            // For EoE nodes, two values are read from EpSM offsets 1 and 9, each byte-swapped and
            // reduced by 1. The buffer position is then reset.
            if (SuptEOE)
            {
                EpSM >>= 0;
                EpSM >>= 1; //EOE RECV 1188, SEND 1348
                EoeRxAdr = EpSM.ReadBytes(2).swap().int16u() - 1;
                EpSM >>= 6;
                EoeTxAdr = EpSM.ReadBytes(2).swap().int16u() - 1;
                EpSM >>= 0;
            }

            // Setup fails here if no Outputs or no Inputs entry was found.
            AssertExt.assertNotEqual(PhyRxSM, 0, "PhyRxSM get fail");
            AssertExt.assertNotEqual(PhyTxSM, 0, "PhyTxSM get fail");
        }

        public void MbxInfo(MemoryBuffer mb)
        {
            // Reads four little-endian ushorts and one byte from the caller's current position,
            // consuming 9 bytes in total.
            MbxAddrRx = mb.ReadLeUshort(); /// Sm0.ADDR = Mail,Rx ~ addrOut 
            MbxSizeRx = mb.ReadLeUshort();
            MbxAddrTx = mb.ReadLeUshort(); /// 이후 busy.1 ,00,06,00 ,00,00,86,17 ,00,00,85,10 ,e1,e4,a4,00  //read
            MbxSizeTx = mb.ReadLeUshort();
            RomMbxPtl = mb.ReadByte();
            logger.I("Mbx info {0} RX 0x{1:x}.0x{2:x} TX 0x{3:x}.0x{4:x}", NameType, MbxAddrRx, MbxSizeRx, MbxAddrTx, MbxSizeTx);
        }
        #endregion  DnSlave : Slave Init


        #region DnSlave State Machine : 상태 Error 발생시 기존상태 포기를 위해 ㄴ Error ChgState(Adp, Init ); 수고 후 Catforeach 
        /// <summary>
        /// Acts only when the node currently reports exactly the given error state. It logs the
        /// error code text, then requests a change to that same state.
        /// </summary>
        private void ChkErrClear(CatState ery)
        {
            if (ery == ch.CurrState(this))
            {
                logger.W("0x{0:X} {1}", Adp, ch.ErrCode(this).errText());
                ch.ChgState(Adp, ery); //이미 에러상태 이므로 Catforeach 자동 후속조치 미필요함.
            }
        }

        /// <summary>
        /// Each wrapper checks one fixed error state, for Init, PreOp and SafeOp respectively.
        /// </summary>
        private void ClearInitErr() { ChkErrClear(CatState.Err_I1); }
        private void ClearPreOpErr() { ChkErrClear(CatState.Err_P2); }
        private void ClearSafeOpErr() { ChkErrClear(CatState.Err_S4); }

        #endregion StateMachine

        #region DnSlave InitPreOpSafeOp  Filter
        /// <summary>
        /// These lifecycle hooks do nothing by default. The exception is OnAfterDelayMeasure, which
        /// sends Sync0 with the accumulated DcDelayNanoSecP0 when Adp is listed in dcAdps.
        /// </summary>
        virtual public void OnBeforePreOP() { }
        virtual public void OnAfterPreOP() { }
        virtual public void OnAfterPDO() { }
       
        //DC delaytime measured 
        virtual public void OnAfterDelayMeasure()
        {
            //DC 일경우 Sync0 싱크발송
            if (dcAdps.ContainsKey(Adp))
                ch.DcSync0(Adp, DcDelayNanoSecP0);
        }
        virtual public void OnBeforeSafeOP() { }
        virtual public void OnBeforeOP() {}
        virtual public void OnAfterOP() { }
        virtual public void OnBeforeLWRD() { }
        virtual public void OnAfterLWRD() { }
        #endregion InitPreOpSafeOp ~ Cyclic 

    }
}
