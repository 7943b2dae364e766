/*
 * Runs an EtherCAT master over one adaptor. InitECAT counts the linked devices, assigns station
 * addresses and identifies each device from its EEPROM. It then lays out process data and requests
 * INIT, PREOP, SAFEOP and OP in turn. After that, LWRD exchanges the shared output and input maps
 * once per call, and ChkHotComm re-runs initialisation when the device count changes or a watchdog
 * error shows. Every bus access goes through SendWait, which packs frames into one sequence-tagged
 * datagram, retries up to three times and decodes replies into the same frame objects. Node tables
 * and process images are TcpNode statics shared with other code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Dalravik;
using Dalravik.Common;
using Dalravik.Logging;
using Dalravik.PLC.CAT;
using Dalravik.LINQ;
using Dalravik.Utils;
using log4net;
using static FCAT.LINQ;
using static Dalravik.LINQ.MonitorExt;
using static Dalravik.LINQ.AssertExt;


namespace FCAT.ECAT {
    public class Channel {
        /// <summary>
        /// Poll result for one device: AL status and error code, with Adp filled in afterwards from
        /// the device's position; ToString prints the address as two hex digits, so Adp 3 shows as
        /// "0x03".
        /// </summary>
        public class ChkState : Foco {
            public int Adp { get; set; }
            public int ErrCode { get; set; }
            public CatState State { get; set; }
            public override string ToString() {
                return "0x{0:x2},{1},{2}".format(Adp, State, LINQ.errText(ErrCode));
            }
        }
        /// <summary>
        /// Cycle length for distributed clocks: the DCycle option (default 4) times 1,000,000, so
        /// the default gives 4,000,000; DcSync0 and DcOnSync0 round their start times up to a
        /// multiple of it.
        /// </summary>
        static uint DC_CYCL_TIME = (uint)(OptName.DCycle.option("4").intOf() * 1000000);
        const int DC_COPY_TIME = 62500;
        /// <summary>
        /// Margin added to the read system time before a sync start is chosen, so the start lies
        /// after the time just read.
        /// </summary>
        const int DC_SYNC_DELAY = 100000000;
        const int DC_SHFT_TIME = 0;
        
        static Logger logger = Logger.GetLogger();
        public const int IID = 1;  // Main device id
        /// <summary>
        /// All of these are views of TcpNode statics; InitECAT replaces TcpNode.nodeIdxed with a
        /// copy near its end, after which NodeAll returns that new dictionary.
        /// </summary>
        private Dictionary<int, CatNode> NodeAll { get { return TcpNode.nodeIdxed; } }
        /// <summary>
        /// Nodes with HubNode false; only these take part in the cyclic copies, MTU grouping, SM
        /// and FMMU setup and the OnAfterPreOP callback.
        /// </summary>
        private List<CatNode> NodeHubX { get; set; }
        private Byte[] MapYe { get { return TcpNode.Ye; } }
        private Byte[] MapXe { get { return TcpNode.Xe; } }
        private Byte[] MapM { get { return TcpNode.M; } }
        /// <summary>
        /// Byte slots in the shared M map: slot 0 holds the count of devices whose station address
        /// was out of range at the last init (255 until the first init), slot 2 the low byte of the
        /// summed LRD work counters of the last full cycle.
        /// </summary>
        private const int M_IDX_PWR_OFF = 0;
        private const int M_IDX_WKC = 2;
        public static Adaptor adap = new Adaptor();
        /// <summary>
        /// Supplies the sequence number stamped on each datagram; the receive loop drops replies
        /// that carry any other number.
        /// </summary>
        private readonly CycleCounter sysbyte = new CycleCounter(1, 254);
        private int LinkedCnt { get; set; }
        private bool Inited { get; set; } = false;
        /// <summary>
        /// Byte budget per datagram, used both to size APRD batches and to split the process image
        /// into LWR/LRD groups.
        /// </summary>
        const int MTU_SIZE = 1400;
        /// <summary>
        /// Group number (running process-data size divided by MTU_SIZE) to the hub-less nodes in
        /// that group; rebuilt by InitECAT and walked by LWRD.
        /// </summary>
        Dictionary<int, List<CatNode>> grpMTU = new Dictionary<int, List<CatNode>>();
        private static IrqType optIRQ = OptName.IRQ.option("4").Chg<IrqType>();
        private static int optWdTime = OptName.WatchdogTime.option("100").intOf();
        public static EoeType optEoeType = OptName.EoeType.option("0").Chg<EoeType>();
        public static bool optAliasAdr = OptName.AliasAdr.option("0").boolOf();
        public static int optMapSzW = OptName.MapSize.option("20").intOf();
        private static int optKF = OptName.KillFrame.option("f0").intOf(true);
        /// <summary>
        /// Each dotted string is split on '.' and every part parsed as a byte, so a non-numeric
        /// part or one above 255 throws when the class is first used.
        /// </summary>
        public static byte[] optIP4 = OptName.EoeIP.option("100.100.100.0").Split(new[] { '.' }).Select(x => byte.Parse(x)).ToArray();
        private static byte[] optSM = OptName.EoeSM.option("255.255.0.0").Split(new[] { '.' }).Select(x => byte.Parse(x)).ToArray();
        private static byte[] optGW = OptName.EoeGW.option("100.100.100.254").Split(new[] { '.' }).Select(x => byte.Parse(x)).ToArray();
        /// <summary>
        /// Starting capacity of the LWRD input buffer; each full cycle stores the length it
        /// gathered, so later cycles allocate that size.
        /// </summary>
        private int bufszTx = 1024;

        /// <summary>
        /// Only marks M slot 0 as 255, which stands until InitECAT writes the real out-of-range
        /// count.
        /// </summary>
        public Channel() {
            MapM[M_IDX_PWR_OFF] = 255;
        }

        #region Pre Operational CoE default PDO mapping
        Frame info(CatNode cd) { return LINQ.zFprD(REG._000_INFO, 10, cd.Adp); }
        Frame hwAdrOff() { return LINQ.zBwrB(REG._103_DL_ADR2, new byte[1]); }  // 2byte count
        Frame isLanLink(int adp) { return LINQ.zFprD(REG._110_ALC_WDLSP, 1, adp); }               //8 lan port status
        Frame irqEvent(int v) { return LINQ.zBwrB(REG._200_IRQ, v.bs2()); }
        Frame lanErr0() { return LINQ.zBwrL(REG._300_RX_ERR, 20); }
        /// <summary>
        /// For example, 100 ms is written as 1000 in two bytes.
        /// </summary>
        Frame wdogSM(int ms) { var b = 10 * ms; return LINQ.zBwrB(REG._420_WD_SM, b.bs2u()); }     // ms*10 = 1count
        public Frame wdogSM(int adp, int ms) { var b = 10 * ms; return LINQ.zFpwR(REG._420_WD_SM, adp, b.bs2u()); }     // ms*10 = 1count
        public Frame romOwner(byte b) { return LINQ.zBwrB(REG._500_EPROM, new byte[] { b }); }         // 0[ROM],1[PDI]-(pd)=x
        Frame romOwner(int adp, byte b) { return LINQ.zFpwR(REG._500_EPROM, adp, new byte[] { b }); }         // 0[ROM],1[PDI]-(pd)=x
        Frame clearFM3() { return LINQ.zBwrL(REG._600_FMMU0, 48); }
        Frame clearSM4() { return LINQ.zBwrL(REG._800_SM0, 32); }
        Frame dcTimeClear() { return LINQ.zBwrL(REG._900_DC_TIME0, 36); }
        
        void DcStatus(int adp) { logger.I("DC status {0}", SendWait(LINQ.zFprD(REG._984_DC_ACT_STATUS, 2, adp)).BodyRd.hex()); }  //00-not active(comm_en=0)|01-active|10-
        
        Frame dcFreeRun() { return LINQ.zBwrB(REG._980_DC_CUC, new byte[2]); }  // Free run, disable cyclic & sync for reprogramming +2byte act_status
        
        /// <summary>
        /// Broadcast setup for sync-manager-event mode in two datagrams: first the speed counter
        /// (4096) and difference filter, then cycle times, latch, cycle unit control 1 and sync
        /// activation 0.
        /// </summary>
        void DcOnSMEvent() {
            SendWait(LINQ.zBwrB(REG._930_DC_SPEED_CNT, 4096.bs2u()), LINQ.zBwrL(REG._932_DC_SPEED_DIFF, 2)); // precise adjust
            SendWait(LINQ.zBwrB(REG._9A0_DC_CYCLE0, DC_CYCL_TIME.bs4()),
                          LINQ.zBwrB(REG._9A4_DC_CYCLE1, 0.bs4()),
                          LINQ.zBwrB(REG._9A8_DC_LATCH, new byte[2]),
                          LINQ.zBwrB(REG._980_DC_CUC, new byte[] { 1 }),
                          LINQ.zBwrB(REG._981_DC_SYNC_ACT, new byte[1]));
        }
        /// <summary>
        /// Arms sync output on one device by configured address: reads the first device's system
        /// time, picks a start on a cycle boundary, and writes start, cycle times, control 1 and
        /// activation 3 in one datagram.
        /// </summary>
        public void DcSync0(int adp, uint delay) {
            var systimeAf0 = SendWait(dcSystime(8)).BodyRd.longu();
            // With the default 4,000,000 cycle and a read time of 1,234,567,890, adding
            // 100,000,000 gives 1,334,567,890; integer division gives 333, so the start is
            // 333×4,000,000 + 4,000,000 = 1,336,000,000. DC_CYCL_TIME is unsigned, so the first
            // branch applies only when it is zero.
            var timeStart = DC_CYCL_TIME <= 0 ? systimeAf0 + DC_SYNC_DELAY : ((systimeAf0 + DC_SYNC_DELAY) / DC_CYCL_TIME) * DC_CYCL_TIME + DC_CYCL_TIME;
            SendWait(LINQ.zFprD(REG._140_PDI, 2, adp), LINQ.zFpwR(REG._990_DC_START0, adp, timeStart.bs8()), LINQ.zFpwR(REG._9A0_DC_CYCLE0, adp, DC_CYCL_TIME.bs4(), 0.bs4()),
                         LINQ.zFpwR(REG._980_DC_CUC, adp, new byte[] { 1 }), LINQ.zFpwR(REG._981_DC_SYNC_ACT, adp, new byte[] { 3 }));
        }
        void DcOnSync0() {
            SendWait(LINQ.zBwrL(REG._980_DC_CUC, 8));  // GhostClock - need initializing
            var systimeAf0 = SendWait(dcSystime(8)).BodyRd.longu();
            var timeStart = DC_CYCL_TIME <= 0 ? systimeAf0 + DC_SYNC_DELAY : ((systimeAf0 + DC_SYNC_DELAY) / DC_CYCL_TIME) * DC_CYCL_TIME + DC_CYCL_TIME;
            // Start times go out by APWR in batches of 70, each beginning at position -x.First();
            // each device gets the common start plus its own measured delay, so a device with a
            // 300 ns delay starts 300 ns later.
            LINQ.loop(LinkedCnt).chunk(70).ToList().ForEach(x => {
                var li = x.Select(i => (timeStart + NodeAll[i].DcDelayNanoSecP0).bs8()).ToList();
                SendWait(LINQ.zApwR(REG._990_DC_START0, -x.First(), li));  //nano plus count
            });
            // Activation and cycle time are written only after every device has its start time.
            SendWait(LINQ.zBwrB(REG._981_DC_SYNC_ACT, new byte[] { 3 }), LINQ.zBwrB(REG._9A0_DC_CYCLE0, DC_CYCL_TIME.bs4()), LINQ.zBwrB(REG._9A4_DC_CYCLE1, 0.bs4()));
        }
        /// <summary>
        /// FRMW on the first device's system time register, so the other devices receive its time;
        /// the body read back holds that time, 8 bytes in the DC setup and the default 4 in the
        /// cyclic batch.
        /// </summary>
        private Frame dcSystime(int length = 4) { return new CMD.FRMW { Adp = Channel.IID, Ado = REG._910_DC_SYS_TIME.intOf(), Length = length, BodyWr = new byte[length] }; }
        /// <summary>
        /// Computes each device's delay from the two 4-byte receive times read at DC_TIME0, using
        /// the first device's port link status to pick the sign and the order.
        /// </summary>
        void DcDelayMeasure() {
            var d = SendWait(isLanLink(IID));
            var linkedP0 = d.BodyRd[0].bitAndEq(0x10);  // Port enable:0x1, Link:0x10
            var di = AprdDcDelayP0(LinkedCnt).Select(x => {
                var por = (MemoryBuffer)x.BodyRd;
                int a = por.ReadLeInt(), b = por.ReadLeInt();
                // Half the difference of the two times; for example a=1000 and b=1600 with port 0
                // linked gives 300.
                return linkedP0 ? (b - a) / 2 : (a - b) / 2;
            }).ToList();
            // With port 0 linked, the list is reversed before positions are assigned.
            if (linkedP0) di.Reverse();  // P0 must exist!
            var arr = (Ztring)500;
            arr.Add("DC[{0}] delay[micro] ", linkedP0 ? "F" : "B");
            // The first device becomes the zero reference whatever was measured for it.
            di[0] = 0;  // reset first device
            di.each((x, idx) => { NodeAll[idx].DcDelayNanoSecP0 = (uint)x; });
            // Logged in microseconds, e.g. 300 ns shows as 0.30.
            NodeAll.Values.each(x => { arr.Add("({0}){1:f2},", x.HybridNo, x.DcDelayNanoSecP0 / 1000.0); });
            logger.I((string)arr);
        }
        /// <summary>
        /// Writes each node's delay, as 4 bytes, into the system-time offset register by APWR, 80
        /// devices per frame; frame idx starts at position -80×idx, so the second frame covers
        /// positions 80 to 159.
        /// </summary>
        void DcSystimeOffset() {
            var siz = 80;
            NodeAll.Values.Select(x => x.DcDelayNanoSecP0.bs4()).ToList().chunk(siz).ToList().each((x, idx) =>
                SendWait(LINQ.zApwR(REG._920_DC_SYS_OFFSET, -siz * idx, x))
            );
        }
        /// <summary>
        /// Broadcast write of zeros over the 4-byte system-time delay register.
        /// </summary>
        void DcSystimeDelay() { SendWait(LINQ.zBwrL(REG._928_DC_SYS_DELAY, 4)); }
        #endregion  Pre Operational default PDO mapping
        
        /// <summary>
        /// Creates the node for position idx with configured address IID+idx, which InitECAT has
        /// just assigned, and fills it from the device's EEPROM.
        /// </summary>
        private void AddSlave(int idx) {
            int adp = IID + idx;

            #region Slave information from EEPROM
            // Reads 12 bytes from EEPROM word 8 and takes vendor, product and revision as three
            // little-endian ints.
            var rr = RomRead(adp, 0x8, 12);  // 3DW
            int VENDOR_CODE = rr.ReadLeInt(), PROD_CODE = rr.ReadLeInt(), REVISION = rr.ReadLeInt();
            // The count is taken before the switch. The assert below fails whenever no case added
            // a node: an unlisted vendor, an unlisted product under a vendor that checks products,
            // or vendor 0xfca.
            var cnt = NodeAll.Count;
            logger.Ictx("Slave VendorCode={0:x} prod={1:x} revision={2:x}".format(VENDOR_CODE, PROD_CODE, REVISION));
            // Chooses the node subclass: some vendors map every product to one class, others only
            // the product codes listed, and one vendor sends unlisted products to its motor class.
            switch (VENDOR_CODE) {  // https://www.ethercat.org/en/products/vendors.htm
                case 2:     // Beckhoff
                    switch (PROD_CODE) {
                        case 0x44c2c52:// EK1100		    EtherCAT Coupler
                            NodeAll.Add(idx, new ICPL.CplBhofEK1x { IdxNo = idx, Adp = adp }); break;
                        case 0x44c2852: case 0x44d2852:
                            NodeAll.Add(idx, new ICPL.CplBhofEJ1x { IdxNo = idx, Adp = adp }); break;
                        case 0x7612852: case 0x7612852 + 2048:
                            NodeAll.Add(idx, new ICPL.CplBhofX { IdxNo = idx, Adp = adp }); break;
                        case 0xb492852: case 0xb492852 + 2048:
                            NodeAll.Add(idx, new ICPL.CplBhofY { IdxNo = idx, Adp = adp }); break;
                    }
                    break;
                case 0x00000015:    // axt d16b
                    if (PROD_CODE == 0x00000332)//Product Code=818=0x332                        
                        NodeAll.Add(idx, new IO.AxtD16B { IdxNo = idx, Adp = adp });
                    break;
                case 0x00000021:    // wago
                    NodeAll.Add(idx, new ICPL.CplWAGO { IdxNo = idx, Adp = adp });
                    break;
                case 0x00000038:    // IS&T 
                    if (PROD_CODE == 0x10000007)//Product Code=268435463
                        NodeAll.Add(idx, new IO.IctD16B { IdxNo = idx, Adp = adp });
                    break;
                case 0x00000083:  //omron
                    switch (PROD_CODE) {
                        case 0x0000001d://Product Code=29
                            NodeAll.Add(idx, new IO.OmD16I { IdxNo = idx, Adp = adp }); break;
                        case 0x00000024://Product Code=36
                            NodeAll.Add(idx, new IO.OmD16O { IdxNo = idx, Adp = adp }); break;
                        case 0x00000064://Product Code=100
                        case 0x00000065://Product Code=101
                            NodeAll.Add(idx, new HUB.OmHub { IdxNo = idx, Adp = adp }); break;
                        case 0x000000aa:
                            NodeAll.Add(idx, new ICPL.CplOm { IdxNo = idx, Adp = adp }); break;
                        case 0x0000004f:
                            NodeAll.Add(idx, new IO.OmA04I { IdxNo = idx, Adp = adp }); break;
                        default:
                            NodeAll.Add(idx, new MT.MotorOm { IdxNo = idx, Adp = adp }); break;
                    }
                    break;
                case 0x0000009a:    // ELMO
                    NodeAll.Add(idx, new MT.MotorElmo { IdxNo = idx, Adp = adp });
                    break;
                case 0x0000029d:    // crevis
                    NodeAll.Add(idx, new ICPL.CplCrev { IdxNo = idx, Adp = adp });
                    break;
                case 0x000002BE:    // oriental
                    NodeAll.Add(idx, new MT.MotorOrt { IdxNo = idx, Adp = adp });
                    break;
                case 0x00000539:    // Yaskawa
                    NodeAll.Add(idx, new MT.MotorYas { IdxNo = idx, Adp = adp });
                    break;
                case 0x0000066f:    // pana
                    NodeAll.Add(idx, new MT.MotorPana { IdxNo = idx, Adp = adp });
                    break;
                case 0x00000759:    // Sungwoo
                    if (PROD_CODE == 3)
                        NodeAll.Add(idx, new ICPL.CplAutos { IdxNo = idx, Adp = adp });
                    else
                        NodeAll.Add(idx, new ICPL.CplAutos { IdxNo = idx, Adp = adp });
                    break;
                case 0x00000bf7:
                    NodeAll.Add(idx, new IO.SwaDxx { IdxNo = idx, Adp = adp });
                    break;
                case 0x00001521:
                    if (PROD_CODE == 0x00100146)//Product Code=1048902 
                        NodeAll.Add(idx, new IO.CkoPump { IdxNo = idx, Adp = adp }); //EtherCAT vacuum pump
                    break;
                case 30000 + 101:    // LS electric
                    NodeAll.Add(idx, new MT.MotorLsH { IdxNo = idx, Adp = adp });
                    break;
                case 0x00100000:    // Inovance Technology Company
                    NodeAll.Add(idx, new MT.MotorInov { IdxNo = idx, Adp = adp });
                    break;
                case 0x0fa00000:    // fastech
                    switch (PROD_CODE) {
                        case 0x1002://Product Code
                            NodeAll.Add(idx, new MT.MotorFas { IdxNo = idx, Adp = adp });
                            break;
                        case 0x2021://Product Code
                            NodeAll.Add(idx, new IO.FasD08B { IdxNo = idx, Adp = adp });
                            break;
                        default:
                            break;
                    }
                    break;
                case 0x00444543:    // CODEONE
                    NodeAll.Add(idx, new ICPL.CplDeco { IdxNo = idx, Adp = adp });
                    break;
                case 0x00000fca:    // 4042 - NCU
                    break;
            }
            assertNotEqual(cnt, NodeAll.Count, "Not support vendor(0x{0:x}),prd(0x{1:x})", VENDOR_CODE, PROD_CODE);

            var cd = NodeAll[idx];
            cd.Vendor = VENDOR_CODE;
            cd.PrdCode = PROD_CODE;
            cd.Version = REVISION;

            // Category walk from EEPROM word 64. Each category has a two-word header (type, then
            // size in words) followed by that many words, so z=8 at word 64 puts the next header
            // at word 74. The walk ends at END or after 100 categories.
            int strpos = 64;
            for (int i = 0; i < 100; i++) {
                var rs = RomRead(cd.Adp, strpos, 4);
                RomCategory d = (RomCategory)rs.ReadLeUshort();
                int z = rs.ReadLeUshort();
                // Steps past the header, so payload reads start at the new strpos.
                strpos += 2;
                switch (d) {
                    case RomCategory.CAT_NOP:
                    case RomCategory.PREAMBLE:
                    case RomCategory.STD_CONFIG:
                    case RomCategory.CAT_DATATYPES:
                    case RomCategory.CAT_GENERAL: break;
                    case RomCategory.CAT_STRINGS:
                        // Only the first string is kept: its length is the category's second byte,
                        // and its text starts one word in.
                        var lss = RomRead(cd.Adp, strpos, 2).ToBytes;
                        byte ckcn = lss[0], ckl = lss[1];
                        cd.NameROM = RomRead(cd.Adp, strpos + 1, ckl).ReadAscii(ckl);
                        break;
                    // FMMU and SM categories are kept raw; z words are read as z*2 bytes.
                    case RomCategory.CAT_FMMU: cd.EpFMMU = RomRead(cd.Adp, strpos, z * 2); break;
                    case RomCategory.CAT_SM: cd.EpSM = RomRead(cd.Adp, strpos, z * 2); break;
                    case RomCategory.CAT_TXPDO:
                    case RomCategory.CAT_RXPDO:
                    case RomCategory.CAT_DCLOCK:
                    case RomCategory.END: break;
                    default: break;
                }
                strpos += z;
                if (d == RomCategory.END) break;
            }
            // The mailbox protocols come first: PhyAddrEprom takes the EoE addresses only from a
            // node that supports EoE.
            cd.MbxInfo(RomRead(cd.Adp, 24, 12));
            cd.PhyAddrEprom();
            #endregion  Slave information from EEPROM
        }

        public void OpenAdaptor() {
            adap.Open();
        }
        /// <summary>
        /// Single-frame form; returns null when every retry fails, because the list overload then
        /// returns an empty list.
        /// </summary>
        public Frame SendWait(Frame frame) {
            return SendWait(new List<Frame> { frame }).FirstOrDefault();
        }
        public List<Frame> SendWait(params Frame[] frames) { return SendWait(frames.ToList()); }
        /// <summary>
        /// Each attempt encodes all frames into one datagram with a fresh sequence number and the
        /// last frame flagged IsLast. A late reply to an earlier attempt is then dropped by the
        /// receive loop instead of being decoded.
        /// </summary>
        private List<Frame> SendWait(List<Frame> frames) {
            for (int retry = 3; retry > 0; retry--) {
                var sendData = (MemoryBuffer)1800;
                var seqNo = this.sysbyte.Next;
                frames.Last().IsLast = true;
                foreach (var frame in frames) {
                    frame.SeqNo = seqNo;
                    sendData.Append(frame.Encode);
                }
                try {
                    var receiveData = SendWait(seqNo, sendData);
                    // Parsing starts after the 14-byte Ethernet and 2-byte EtherCAT headers; each
                    // frame takes 10 header bytes, its data and a 2-byte work counter, so a 2-byte
                    // read uses 14 bytes and the next frame starts at 30.
                    var pos = 16;//14+2
                    foreach (var frame in frames) {
                        frame.AllRd = receiveData.copy(pos, 10 + frame.Length + 2);  // read data ,skip PDU header, WorkCount
                        pos += frame.AllRd.Length;
                        frame.Decode();
                    }
                    // Zero work counters are only logged, and batches of exactly three frames,
                    // such as the cyclic LWR/LRD/systime batch, skip even that.
                    if (frames.Count != 3 && frames.Any(x => x.WorkCount == 0)) {
                        logger.W("WKC ignore " + frames.Where(x => x.WorkCount == 0).logOf(x => x));
                    }
                    return frames;
                } catch (AssertException E) {
                    logger.E(E.Message + " " + frames.Select(x => x.NameType).logOf());
                }
            }
            return new List<Frame>();

        }
        /// <summary>
        /// Synchronized on a static method locks the Channel type, so one send and its matching
        /// read finish before another send starts.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private static byte[] SendWait(int seqNo, MemoryBuffer catd) {
            var sw = QuickWatch.StartNew();
            adap.CapSend(catd);
            if (sw.Millis > Program.slow) logger.W($"LAN send overheat {sw}");
            sw.Restart();

            byte[] receive = new byte[] { };
            do {
                receive = adap.CapRead(sw);
                // Byte 17, the second byte of the first PDU, carries the sequence number back;
                // mismatching replies are logged and read past.
                if (receive[17] != seqNo) logger.W("Garbage read {0}!={1},{2}", seqNo, receive[17], receive.hex(16, 10));
            } while (receive[17] != seqNo);  // maybe you got a garbage data from before
            if (sw.Millis > Program.slow) logger.W($"LAN read overheat {sw}");
            return receive;
        }
        /// <summary>
        /// Polls the AL status of slcnt devices until all report exp. OP returns at once without
        /// polling. The loop allows 100 rounds, but assertFalse ends the wait after 51 polls about
        /// 10 ms apart.
        /// </summary>
        void WaitAllState(int slcnt, CatState exp) {
            if (exp == CatState.OP) return;
            MonitorExt.wait(10);
            for (int z = 0; z < 100; z++) {
                assertFalse(z > 50, "WaitAllState change [{0}] fail", exp);
                var state = AprdALS(slcnt).Select(x => new ChkState {
                    State = (CatState)x.BodyRd.copy(0, 2).int16(),
                    ErrCode = x.BodyRd.copy(4, 2).int16()
                }).ToList();
                state.each((x, idx) => x.Adp = IID + idx);
                if (state.Any(x => x.State != exp)) logger.I("WaitAllState [{0}] changing... {1}", exp, state.Where(x => x.State != exp).logOf());
                // During INIT any error code makes it broadcast REINIT and keep polling; in other
                // states the errors are logged and the wait fails.
                if (state.Any(x => x.ErrCode > 0)) {
                    if (exp == CatState.INIT) {// redo init
                        SendWait(LINQ.zBwrB(REG._120_ALC, CatState.REINIT.intOf().bs2()));
                        MonitorExt.wait(50);
                    }
                    else { state.Where(x => x.ErrCode > 0).each(x => logger.W("WaitAllState err {0}", x)); assertTrue(false, "WaitAllState [{0}] fail", exp); }
                }
                else if (state.All(x => x.State == exp)) { logger.I("All slave[{0}] {1} change complete", slcnt, exp); return; }
                MonitorExt.wait(10);
            }
        }
        /// <summary>
        /// The broadcast's work counter says how many devices received the request, and that many
        /// are then polled.
        /// </summary>
        private void ChgStateWait(CatState e) {
            var wkc = SendWait(LINQ.zBwrB(REG._120_ALC, e.intOf().bs2()));
            WaitAllState(wkc.WorkCount, e);
        }
        public void ChgState(int adp, CatState e) { SendWait(LINQ.zFpwR(REG._120_ALC, adp, e.intOf().bs2())); }
        /// <summary>
        /// CurrState and ErrCode each read 2 bytes by FPRD at the node's configured address.
        /// </summary>
        public CatState CurrState(CatNode cd) { var b = SendWait(LINQ.zFprD(REG._130_AL_STAT, 2, cd.Adp)).BodyRd; return (CatState)b.int16(); }
        public int ErrCode(CatNode cd) { var b = SendWait(LINQ.zFprD(REG._134_AL_STAT_CODE, 2, cd.Adp)).BodyRd; return b.int16(); }
        /// <summary>
        /// Reads bsize bytes from EEPROM word wdr, up to 4 bytes per read command. The word address
        /// advances by half the bytes held, so bsize 12 at word 8 reads words 8, 10 and 12. After
        /// each command it waits 10 ms and polls bit 7 of the control register's second byte up to
        /// 100 times, then reads the data register even if that bit never cleared.
        /// </summary>
        public MemoryBuffer RomRead(int adp, int wdr, int bsize) {
            var rs = (MemoryBuffer)bsize;
            while (rs.Length < bsize) {
                SendWait(LINQ.zFpwR(REG._502_EEP_CTL, adp, RomMtd.Read.intOf().bs2(), (wdr + rs.Length / 2).bs4()));  // words 
                MonitorExt.wait(10);
                for (int i = 0; i < 100; i++) { if (!SendWait(LINQ.zFprD(REG._502_EEP_CTL, 2, adp)).BodyRd[1].bitAndEq(1 << 7)) break; MonitorExt.wait(10); }

                // The last read is shorter when bsize is not a multiple of 4; bsize 6 reads 4 then
                // 2.
                var r = bsize - rs.Length >= 4 ? 4 : bsize - rs.Length;
                rs.Append(SendWait(LINQ.zFprD(REG._508_EEP_DAT, r, adp)).BodyRd);
            }
            return rs >> 0;
        }
        /// <summary>
        /// Writes two bytes per EEPROM word: data register first, then the write command for word
        /// wdr+i/2, then a 10 ms wait with no busy polling.
        /// </summary>
        public void RomWrite(int adp, int wdr, byte[] bs) {
            var ws = (MemoryBuffer)bs;
            for (int i = 0; i < ws.Length;) {
                SendWait(LINQ.zFpwR(REG._508_EEP_DAT, adp, ws.ReadBytes(2)));
                SendWait(LINQ.zFpwR(REG._502_EEP_CTL, adp, RomMtd.Write.intOf().bs2(), (wdr + i / 2).bs4()));  // words 
                i += 2;
                MonitorExt.wait(10);
            }
        }
        private void RomReload(int adp) {  // Reloads EEPROM->ESC@WD/Checksum
            SendWait(LINQ.zFpwR(REG._502_EEP_CTL, adp, RomMtd.Reload.intOf().bs2()));
        }
        /// <summary>
        /// Polls MbxFulled up to loop times, waiting ms between polls (default 100 × 5 ms); the
        /// loop also stops if MonitorExt.wait returns true. If no full mailbox is seen, the assert
        /// fails.
        /// </summary>
        public bool MbxWaitFull(CatNode cd, int loop = 100, int ms = 5) {
            var sw = QuickWatch.StartNew();
            while (loop-- > 0 & !MonitorExt.wait(ms)) {
                if (MbxFulled(cd)) return true;
            }
            assertTrue(false, $"MbxWaitFull fail {sw} elapsed");
            return false;
        }
        public bool MbxFulled(CatNode cd) {
            // Bit 0x8 of the SM1 status byte is taken as the device's outgoing mailbox holding
            // data.
            return SendWait(LINQ.zFprD(REG._80d_SM1_STAT, 1, cd.Adp)).BodyRd[0].bitAndEq(0x8);
        }
        /// <summary>
        /// Reads the whole outgoing mailbox. With chkAbort it takes the length from the 6-byte
        /// mailbox header, skips 2 body bytes and uses the top three bits of the next byte as
        /// mbxType. A value of 4 sets MbxAborted, and the 4-byte abort code found 3 bytes further
        /// on is logged.
        /// </summary>
        public Frame MbxResponse(CatNode cd, bool chkAbort = true) {
            var rs = SendWait(LINQ.zFprD(cd.MbxAddrTx, cd.MbxSizeTx, cd.Adp));
            if (rs.WorkCount == 0) logger.E($"MbxResponse WKC=0 {cd}");
            else if (chkAbort) {
                var ms = (MemoryBuffer)rs.BodyRd;
                var mb = (MemoryBuffer)ms.ReadBytes(6);
                var len = mb.ReadLeUshort();
                var adr = mb.ReadLeUshort();
                var adc = mb >> 2;
                var body = (MemoryBuffer)ms.ReadBytes(len);
                body >>= 2;
                var addo = (MemoryBuffer)body.ReadBytes(len - 2);
                int mbxType = addo.ReadByte() >> 5;
                rs.MbxAborted = mbxType == 4;  // = 0x08
                if (rs.MbxAborted) {
                    addo >>= 3;
                    int abtI = addo.ReadLeInt();
                    var abtType = (SdoAbort)abtI;
                    logger.W("MbxResponse abort({0}),{1:x8}[{2}],{3}", mbxType, abtI, abtType, body.ToBytes.hex(10));
                }
            }
            return rs;
        }
        /// <summary>
        /// Same mailbox layout, but the first byte after the 2 skipped splits into a 7-bit channel
        /// id and a top bit. Id 7 is logged as an abort; otherwise six header bytes are read and
        /// len-12 ASCII bytes returned. The result is empty on WKC 0 or abort.
        /// </summary>
        public string MbxRspText(CatNode cd) {
            var txt = string.Empty;
            var rs = SendWait(LINQ.zFprD(cd.MbxAddrTx, cd.MbxSizeTx, cd.Adp));
            if (rs.WorkCount == 0) logger.E($"MbxRspText WKC=0 {cd}");
            else {
                var ms = (MemoryBuffer)rs.BodyRd;
                var mb = (MemoryBuffer)ms.ReadBytes(6);
                var len = mb.ReadLeUshort();
                var adr = mb.ReadLeUshort();
                var adc = mb >> 2;
                var body = (MemoryBuffer)ms.ReadBytes(len);
                body >>= 2;
                var addo = (MemoryBuffer)body.ReadBytes(len - 2);
                var abbt = addo.ReadByte();
                int chId = (abbt & 0x7f), ackReq = abbt & 0x80, mbxType = chId; addo >>= 1;
                var seq = addo.ReadLeUshort();
                if (chId == 7) {
                    int abtI = addo.ReadLeInt();
                    var abtType = (SdoAbort)abtI;
                    logger.W("MbxRspText abort({0}),{1:x8}[{2}],{3}", mbxType, abtI, abtType, body.ToBytes.hex(10));
                }
                else {
                    var cnt = addo.ReadLeUshort();
                    var sub = addo.ReadLeUshort();
                    var fmt = addo.ReadByte();
                    var vendor = addo.ReadByte();
                    txt = addo.ReadAscii(len - 12);
                }
            }
            return txt;
        }
        /// <summary>
        /// Broadcast write of optKF and 0 to DLC; its work counter gives the number of devices
        /// reached. If the send fails, the unsent frame comes back, so its default work counter is
        /// used.
        /// </summary>
        private Frame LoopOn() { var cmd = (byte)optKF;
            var d = LINQ.zBwrB(REG._100_DLC, new byte[] { cmd, 0 });
            return SendWait(d) ?? d; }  // BWR
        /// <summary>
        /// Broadcast AL status read; ChkHotComm compares its work counter with LinkedCnt.
        /// </summary>
        private Frame TplALS() { var d = LINQ.zBrD(REG._130_AL_STAT, 2);
            return SendWait(d) ?? d; }  // BRD +2 byte=(0x02~0x08)'twisted pair 17 disconnected' whenever cable connect changed
        /// <summary>
        /// Issues one APRD per device position, as many per datagram as fit in MTU_SIZE at szData
        /// plus 12 bytes each. For 6-byte reads that is 1400/18 = 77 per datagram. The results come
        /// back flattened in position order, and callers index them by position.
        /// </summary>
        private List<Frame> AprD(int slcnt, REG cmd, int szData) {
            var siz = (MTU_SIZE / (szData + 12));
            return LINQ.loop(slcnt).chunk(siz).Select(x => LINQ.zAprD(cmd, -x.First(), x.Count, szData)).SelectMany(x => SendWait(x)).ToList();
        }
        private List<Frame> AprdALS(int slcnt) { return AprD(slcnt, REG._130_AL_STAT, 6); }  // APRD 9-1Dh
        private List<Frame> AprdOption(int slcnt) { return AprD(slcnt, REG._008_OPT, 2); }
        private List<Frame> AprdStNo(int slcnt) { return AprD(slcnt, REG._010_ST_ADR_SET, 2); }
        private List<Frame> AprdStNoHW(int slcnt) { return AprD(slcnt, REG._012_ST_HW, 2); }
        private List<Frame> AprdDcDelayP0(int slcnt) { return AprD(slcnt, REG._900_DC_TIME0, 8); }
        private List<Frame> AprdDcLocaltime(int slcnt) { return AprD(slcnt, REG._918_DC_PDU_TIME, 8); }
        private List<Frame> AprdDcDelaySystime(int slcnt) { return AprD(slcnt, REG._928_DC_SYS_DELAY, 4); }
        private List<Frame> AprdLanDiagnose(int slcnt) { return AprD(slcnt, REG._300_RX_ERR, 20); }
        #region InitECAT
        public void InitECAT() {
            // Inited stays false until the last step, so LWRD does nothing and ChkHotComm re-runs
            // init if any step throws.
            MapM[M_IDX_WKC] = 0;
            Inited = false;
            NodeAll.Clear();
            grpMTU.Clear();
            LinkedCnt = LoopOn().WorkCount;
            logger.I("Linked slave count ({0})", LinkedCnt);
            // With no devices the adaptor is reopened and initialisation is retried on the next
            // ChkHotComm call.
            // The close waits for a send in progress (the static SendWait locks the type).
            if (LinkedCnt == 0) { lock (typeof(Channel)) adap.Close(); MonitorExt.wait(1000); adap.Open(); return; }
            // Current station addresses; those outside 1..LinkedCnt are counted into M slot 0, so
            // three devices with addresses 1, 2 and 0 give 1.
            var stats = AprdStNo(LinkedCnt).Select(x => x.BodyRd.int16u()).ToList();
            logger.I("Adr list:" + stats.Select(x => "0x{0:x2}".format(x)).logOf());
            var unkcnt = stats.Count(x => !(x.btw(1, 1 + LinkedCnt - 1)));  // 1~
            MapM[M_IDX_PWR_OFF] = (byte)unkcnt;

            ChgStateWait(CatState.INIT);
            // IRQ mask, watchdog (0 when CatNode.optWatchdog is 0), the DL_ADR2 clear and EEPROM
            // owner 0 go out as one broadcast datagram from INIT.
            SendWait(irqEvent(optIRQ.intOf()),
                wdogSM(CatNode.optWatchdog == 0 ? 0 : optWdTime),
             hwAdrOff(), romOwner(0));
            // Assigns addresses 1..LinkedCnt by position, 100 per APWR; AddSlave's adp = IID + idx
            // depends on this.
            LINQ.loop(LinkedCnt).chunk(100).ToList().ForEach(x => {
                var li = x.Select(y => (y + IID).bs2u()).ToList();
                SendWait(LINQ.zApwR(REG._010_ST_ADR_SET, -x.First(), li));
            });
            for (int idx = 0; idx < LinkedCnt; idx++) AddSlave(idx);
            NodeHubX = NodeAll.Values.Where(x => !x.HubNode).ToList();  // hubless
            // Aliases are matched to nodes by enumeration position; with optAliasAdr, ToDictionary
            // throws on a repeated alias among hub-less nodes after the duplicate warning.
            var alias = AprdStNoHW(LinkedCnt).Select(x => x.BodyRd.int16u()).ToList();
            NodeAll.Values.each((x, i) => x.AliasAdr = alias[i]);
            if (optAliasAdr) {
                logger.I("Alias order {0}", alias.logOf());
                if (alias.overlap(x => x)) logger.W("Duplicate alias st.No {0}", alias.groupList(x => x).Where(x => x.Value.Count > 1).logOf(x => x.Key));  // Dup alias issue
                TcpNode.nodeAlias = NodeHubX.ToDictionary(x => x.AliasAdr);  // easy access by alias
            }
            NodeAll.each(x => x.Value.ch = this);
            // FMMU and SM registers are cleared before any node writes its own configuration.
            SendWait(romOwner(1), clearFM3(), clearSM4());
            NodeAll.each(x => logger.I("Added {0}", x));
            NodeAll.each(x => x.Value.SM01RomWrite());
            // Option register bits: LRW support when bit 1 of byte 1 is clear, DC support when bit
            // 0x4 of byte 0 is set.
            AprdOption(LinkedCnt).each((x, idx) => {
                var cd = NodeAll[idx];
                var opt = x.BodyRd;
                cd.SuptLRW = !opt[1].bitAndEq(1 << 1);  //00=LRW,01=ARW,10=FRW,11=Irregular
                cd.SuptDC = opt[0].bitAndEq(0x4);       //Clock synchronize:0x4
            });

            // Fixed callback order: OnBeforePreOP for all, PREOP, OnAfterPreOP for hub-less nodes,
            // EoE addresses when optEoeType is set, then PDO mapping.
            NodeAll.each(x => x.Value.OnBeforePreOP());
            ChgStateWait(CatState.PREOP);
            NodeHubX.ForEach(x => x.OnAfterPreOP());

            if (optEoeType > 0) NodeAll.Values.Where(x => x.SuptEOE).each(x => EoeIpAdrSet(x));

            var qw = QuickWatch.StartNew();
            // With CoeLook, DefdCOE and DefdPDO for SM2 and SM3 run on one node per
            // vendor/product/version group among nodes whose mailbox protocol bit 2 is set.
            if (OptName.CoeLook.option("0").boolOf()) {
                NodeAll.Values.Where(x => x.RomMbxPtl.bitAndEq(1 << 2)).groupList(x => x.VendorProdVer)
                        .Select(x => x.Value.First()).each(x => x.DefdCOE()).each(x => x.DefdPDO(CatNode.SM2_PDO)).each(x => x.DefdPDO(CatNode.SM3_PDO));
                logger.I("Predefined PDO mapping {0}", qw);
            }
            NodeAll.Values.Where(x => x.SuptCOE).each(x => {
                x.RxPDO(); x.TxPDO();
                logger.I("{0}PDO mapping {1}", x.NameType, qw);
            });
            NodeAll.Values.each(x => x.OnAfterPDO());

            // Each node's output offset is the SizeRx sum of the nodes before it, and inputs
            // follow the whole output area. With SizeRx 4, 8 and SizeTx 2, 6, FmRxAddr is 0, 4, tx
            // is 12, and FmTxAddr is 12, 14.
            NodeAll.each((x, idx) => x.Value.FmRxAddr = NodeAll.Take(idx).Sum(y => y.Value.SizeRx));
            NodeAll.each((x, idx) => x.Value.TxAddr = NodeAll.Take(idx).Sum(y => y.Value.SizeTx));
            var tx = NodeAll.Last().Value.FmRxAddr + NodeAll.Last().Value.SizeRx;
            NodeAll.each((x, idx) => x.Value.FmTxAddr = tx + x.Value.TxAddr);
            TcpNode.nodeIdxed = NodeAll.ToDictionary(x => x.Key, x => x.Value);
            // Distributed-clock setup order: clear times and free-run, measure delays, write
            // offsets, then the per-node callback.
            SendWait(dcTimeClear(), dcFreeRun());
            DcDelayMeasure();
            DcSystimeOffset();
            NodeAll.Values.each(x => x.OnAfterDelayMeasure());

            NodeHubX.ForEach(x => x.SMEnable());  // set Sync (SM2,3) activation

            NodeHubX.ForEach(x => x.FMMUset());
            NodeAll.Values.GroupBy(x => x.VendorProdVer).Select(x => x.First()).each(x => logger.I(x.E2pSummary()));
            NodeHubX.OfType<MT.Motor>().GroupBy(x => x.VendorProdVer).Select(x => x.First()).each(x => x.SuptModes());
            NodeHubX.ForEach(x => x.CatWdrLoG());

            // Running Rx+Tx total through each node inclusive; dividing by MTU_SIZE groups
            // hub-less nodes, so totals 600, 1300, 1500 give groups 0, 0, 1.
            NodeAll.Values.each((x, idx) => x.TakedTxRxSz = NodeAll.Values.Take(idx + 1).Sum(y => y.SizeRx + y.SizeTx));  // Acc size
            grpMTU = NodeHubX.GroupBy(x => x.TakedTxRxSz / MTU_SIZE).ToDictionary(x => x.Key, x => x.ToList());  // MTU grouping
            logger.I("LWRD MTU group size {0}, {1}/{2}", grpMTU.Count, NodeAll.Values.Last().TakedTxRxSz, MTU_SIZE);

            // The diagnostics table is built and logged before SAFEOP is requested.
            LanDiagnose();                   // display and verify state of LAN Diagnostics 
            NodeAll.Values.each(x => x.OnBeforeSafeOP());
            ChgStateWait(CatState.SAFEOP);
            NodeAll.Values.each(x => x.OnBeforeOP());
            // The OP request is sent without confirmation, because WaitAllState returns at once
            // for OP.
            ChgStateWait(CatState.OP);
            NodeAll.Values.each(x => x.OnAfterOP());
            System.GC.Collect();
            Inited = true;
        }
        #endregion

        public void LanErrRst() {
            logger.I("EtherCAT diagnostics reset");
            SendWait(lanErr0());
        }
        /// <summary>
        /// One row per position: bytes 16–19 under the first heading, odd bytes 1–7, even bytes
        /// 0–6, bytes 8–11, then 12 and 13. Rows are looked up in TcpNode.nodeIdxed, so it needs a
        /// completed InitECAT.
        /// </summary>
        public string LanDiagnose() {  // 1 frames x 2 registers (Cnt=LinkedCnt) 
            var ls = AprdLanDiagnose(LinkedCnt);
            var ws = (Ztring)4000;
            ws.Add("LostLink p0123,  PhyError p0123,  FrameErr p0123,  FwdRxErr p0123,  Malform, PDI problem, Slave({0})", LinkedCnt);  // PDI: Process Data Interface
            ws.Line();
            ls.each((x, idx) => {
                var lrd = x.BodyRd;
                var cd = TcpNode.nodeIdxed[idx];
                ws.Space(20);
                ws.Add("{0} ", cd.AdpAlias);
                ws.Add("|{0,3},{1,3},{2,3},{3,3} ", lrd[16], lrd[17], lrd[18], lrd[19]);
                ws.Add("|{0,3},{1,3},{2,3},{3,3} ", lrd[1], lrd[3], lrd[5], lrd[7]);
                ws.Add("|{0,3},{1,3},{2,3},{3,3} ", lrd[0], lrd[2], lrd[4], lrd[6]);
                ws.Add("|{0,3},{1,3},{2,3},{3,3} ", lrd[8], lrd[9], lrd[10], lrd[11]);
                ws.Add("|{0,3}    |{1,3} ", lrd[12], lrd[13]);
                ws.Line();
            });
            logger.I((string)ws);
            return (string)ws;
        }

        /// <summary>
        /// Each call does one of three things: initialise when not yet ready, re-initialise when
        /// the broadcast work counter differs from LinkedCnt, or log devices not in OP or reporting
        /// an error.
        /// </summary>
        public void ChkHotComm() {
            int wkc = 0;
            if (!Inited || LinkedCnt == 0) { InitECAT(); return; }
            if (LinkedCnt != (wkc = TplALS().WorkCount)) {
                logger.W($"WKC {LinkedCnt}->{wkc} changed, Hot connect");
                InitECAT(); return;
            }
            MonitorExt.wait(10);
            var ns = AprdALS(LinkedCnt).Cast<CMD.APRD>().Select(x => new ChkState {
                State = (CatState)x.BodyRd.copy(0, 2).int16(), ErrCode = x.BodyRd.copy(4, 2).int16u()
            }).ToList().each((x, idx) => x.Adp = NodeAll[idx].Adp).ToList();
            ns.Where(x => x.ErrCode > 0 || x.State != CatState.OP).each(x => logger.W(x));
            // Only clears Inited; the next call performs the re-initialisation.
            if (ns.Any(x => x.ErrCode == 27)) { logger.W("Watchdog error -> Reinitialize"); Inited = false; }  // AN_ERR_WDG - sync manager watchdog
        }

        /// <summary>
        /// One process-data cycle. Hub-less nodes copy their outputs into MapYe and get a last
        /// OnBeforeLWRD callback. Then one datagram per MTU group is sent, the gathered inputs are
        /// copied into MapXe, and the nodes copy them back out.
        /// </summary>
        public void LWRD() {
            if (!Inited || LinkedCnt == 0) return;
            NodeHubX.ForEach(x => x.CopyLwrC2E());
            NodeHubX.ForEach(x => x.OnBeforeLWRD());  // Last chance of updating lwrd buffer

            #region LWRD Cmd - cyclic/sporadic I/O , Map : ESC_EPU Page28~
            // Collects each group's LRD body in group order, and the result is copied to MapXe
            // from offset 0.
            var bd = (MemoryBuffer)bufszTx;
            int MWkc = 0;
            foreach (var grp in grpMTU.Values) {
                var szRx = grp.Sum(x => x.SizeRx);//out
                var szTx = grp.Sum(x => x.SizeTx);//in
                var ofaRx = grp[0].FmRxAddr;
                var ofaTx = grp[0].FmTxAddr;
                // Per group: LWR of the group's output slice of MapYe, LRD of its input area and a
                // system-time frame; the LRD reply is fr[1].
                var fr = SendWait(LINQ.zLwR(ofaRx, MapYe.copy(ofaRx, szRx)), LINQ.zLrD(ofaTx, szTx), dcSystime());
                // With no reply, the cycle ends and MapXe, the WKC slot and the node callbacks are
                // left untouched.
                if (fr.Count == 0) return;
                var frd = fr[1];
                MWkc += frd.WorkCount;
                bd.Append(frd.BodyRd);
                // A work counter different from the nodes' expected LRD total also ends the cycle
                // before any input is copied.
                if (frd.WorkCount != grp.Sum(x => x.LrdWorkCount)) { 
                    logger.W("LRD count workcount={0} CatNode={1} diff",frd.WorkCount, grp.Sum(x => x.LrdWorkCount)); return; }
            }
            // The cast keeps the low 8 bits, so a total of 300 is stored as 44.
            MapM[M_IDX_WKC] = (byte)MWkc;

            (bd >> 0).CopyTo(MapXe, 0, bd.Length);
            bufszTx = bd.Length;
            #endregion

            // Input copies and callbacks run only when every group succeeded.
            NodeHubX.ForEach(x => x.CopyLrdE2C());
            NodeHubX.ForEach(x => x.OnAfterLWRD());
        }
        /// <summary>
        /// Uses optIP4 with its last byte replaced by the low 8 bits of HybridNo. The EoE request
        /// goes into the node's receive mailbox, and the reply is awaited and read without abort
        /// parsing.
        /// </summary>
        private void EoeIpAdrSet(CatNode cd) {
            var ip4 = optIP4.copy(0, 4); ip4[3] = (byte)cd.HybridNo;
            var eoe = new EOE { MbxSize = cd.MbxSizeRx }.IpAdr(ip4, optSM, optGW);
            SendWait(LINQ.zFpwR(cd.MbxAddrRx, cd.Adp, eoe));
            MbxWaitFull(cd); MbxResponse(cd, false);
        }
    }
}
