/*
 * Makes a set of static calls for axes and digital I/O that read and write the cyclic data of an
 * EtherCAT-style master, which is reached by UDP on the local machine. AxlOpen must come first: it
 * runs GetNetInfo, which asks the server for the node list and per-node PDO layouts and builds
 * named bit and word blocks. These blocks sit at word address station alias × WDR_SPACE plus an
 * offset, and go into four groups on the shared CatManager. Every later call reads or writes those
 * blocks by composed names such as "MX_STAT_0.TARGET_REACHED", or sends mailbox requests through
 * SendReply for homing settings. A per-axis latch, set by position moves and cleared by a
 * background watcher, feeds the in-motion check.
 */
using Dalravik;
using Dalravik.Common;
using Dalravik.Concurrent;
using Dalravik.LINQ;
using Dalravik.Logging;
using Dalravik.PLC;
using Dalravik.PLC.CAT;
using Dalravik.PLC.Model;
using Dalravik.UDP;
using Dalravik.Utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;

namespace FCATLib
{
    /// <summary>
    /// AJIN SDK의 OR.LIB(32bit DLL) 인터페이스 이다.
    /// 진짜 SDK를 대신하여 64bit/arm64 PC는 CORE.EXE에게 요청한다.
    ///  - Wait 이 필요한 call들은,, UDP에서는 Async 대신 Sync 로 구현하는 것이 좋다. 
    /// </summary>
    public static class FcatWrap
    {
        static readonly Logger logger = Logger.GetLogger();
        /// <summary>
        /// Words reserved per station: a node's blocks start at alias × 20, so alias 3 begins at
        /// word 60.
        /// </summary>
        private const int WDR_SPACE = 20;

        #region CoreServer 와 통신
        /// <summary>
        /// One shared UDP client for all server requests; SendReply is synchronized so request and
        /// reply pairs on it never interleave.
        /// </summary>
        public static Udp5 dp5 = new Udp5 { DontFragment = true, Timeout = 1_000, BufSize = 2048 };

        /// <summary>
        /// The request server listens on the loopback address, port 12004.
        /// </summary>
        public static IPEndPoint ipe = new IPEndPoint(IPAddress.Loopback, 12004);
        #endregion

		#region Master info
		/// <summary>
		/// Object indices the master writes to a drive (RxPDO entries) that MotorInfo recognizes;
		/// Def is the start value used to parse an entry.
		/// </summary>
		enum MotorY
        {
			Def = 0x0000,
            MY_CTL_ = 0x6040, // (2) CTL, enum MotorBitY input
            MY_DO_ = 0x60fe, // (2) 4 digital outputs
            MY_POS_ = 0x607a, // (2) 4 PP
            MY_PPV_ = 0x6081, // (2) 4 PP 
            MY_PPA_ = 0x6083, // (2) 4 PP
            MY_PPD_ = 0x6084, // (2) 4 PP
            MY_PVV_ = 0x60ff, // (2) 4 PV
            MY_OPM_ = 0x6060, // (1) 3 (ProfileVelocityMode)
		}
        /// <summary>
        /// Object indices the master reads from a drive (TxPDO entries) that MotorInfo recognizes.
        /// </summary>
        enum MotorX
        {
			Def = 0x0000,
            MX_STAT_ = 0x6041, // (2) STAT, enum MotorBitX output
			MX_CPOS_ = 0x6064, // (2) Actual position
            MX_CVEL_ = 0x606c, // (2) Actual Velocity
            MX_CTOQ_ = 0x6077, // (2) Actual Torque
			MX_ERCD_ = 0x603f, // (2)  Error code
            MX_DI_ = 0x60fd, // (2)
            MX_OPM_ = 0x6061, // (1) mode display
		}
        /// <summary>
        /// Bit positions within the status word, used as BitIndex of the status bit blocks and as
        /// the suffix of their names.
        /// </summary>
        enum MotorBitX
        {
            READY = 0,
            SVO_ON = 1,
            OP_ENABLE = 2,
            FAULT = 3,
            VOLTAGE = 4,
            QUICK_STOP = 5,
            SVO_OFF = 6,
            WARNING = 7,
            ACTIVE_MODE_STOP = 8,
            REMOTE = 9,
            TARGET_REACHED = 10, // PP mode reaching target
            INTERNAL_LIMIT = 11,
            SET_POINT_ACK = 12, // PP
            SVO_ERROR = 13,
            TOQ_LIMIT = 14,
            SAFETY_ACTIVE = 15, // STO reject, fault
        }
        /// <summary>
        /// Bit positions within the control word; only these bits get bit blocks, so positions 1, 6
        /// and 7 cannot be written by name.
        /// </summary>
        enum MotorBitY // CTL
        {
            REQ_MOVE_TO = 0, // PP
            REQ_MOVE_STOP = 2,
            REQ_HOME = 3,
            REQ_ALARM_RESET = 4,
            REQ_HALT_OFF = 5,
            REQ_SVO_ON = 8,
            REQ_JOG_P = 9,
            REQ_JOG_M = 10,
        }
        /// <summary>
        /// Bit positions in the low word of the drive's digital-input object; AxmHomeGetSignal
        /// casts its idx to this type.
        /// </summary>
        enum MotorHomeBitX
        {
            LimitNeg = 0x00,
            LimitPos = 0x01,
            HomeSwitch = 0x02,
		}
        /// <summary>
        /// A network node: Name holds the description text after the type letter, AdpOrNumHW the
        /// station alias parsed from its last parentheses.
        /// </summary>
        class Node
        {
            public string Name { get; set; }
            public int AdpOrNumHW { get; set; }
        }
        class Motor : Node { }
        class Dio : Node { }
        class Hub : Node { }
        #endregion
        /// <summary>
        /// Nodes keyed by station alias; a later node with the same alias replaces the earlier
        /// entry.
        /// </summary>
        static Dictionary<int, Node> kvNode = new Dictionary<int, Node>();
		/// <summary>
		/// Axis number = position in this list, because MotorInfo takes motorList.Count as the
		/// index before the motor is added.
		/// </summary>
		static List<Motor> motorList = new List<Motor>();
        
        static CatManager catmgr = new CatManager();
        #region Bit group
        /// <summary>
        /// Digital inputs and outputs of all I/O nodes in node order; the index passed to
        /// AxdiReadInportBit and AxdoReadOutportBit is a position in these lists.
        /// </summary>
        static List<CatBitBlock> xBitList = new List<CatBitBlock>();
		static List<CatBitBlock> yBitList = new List<CatBitBlock>();
		/// <summary>
		/// Bit groups hold named single bits; word groups hold named 1- or 2-word values, all
		/// registered with catmgr in Connect.
		/// </summary>
		static CatGroup grpBitX = new CatGroup { Device = CatDevice.X, IsBit = true };
        static CatGroup grpBitY = new CatGroup { Device = CatDevice.Y, IsBit = true };
		static CatGroup grpWrdX = new CatGroup { Device = CatDevice.X, IsBit = false };
        static CatGroup grpWrdY = new CatGroup { Device = CatDevice.Y, IsBit = false };
        #endregion
        /// <summary>
        /// "TARGET_REACHED", matched against the end of block names to log only that bit's changes.
        /// </summary>
        static readonly string TGT_RCHD = MotorBitX.TARGET_REACHED.ToString();
        private static int _iocount;
        /// <summary>
        /// Set by the first AxlOpen so the connect sequence runs once.
        /// </summary>
        static AtomicBool connFlag = AtomicBool.Create();

        /// <summary>
        /// Logs to LOG\FcatWrap.log at the root of the drive the application runs from, keeping 4
        /// days, then writes a 100-asterisk separator line.
        /// </summary>
        static FcatWrap()
        {
            string drive = Path.GetPathRoot(AppDomain.CurrentDomain.BaseDirectory);
            new FileAppender { BackupDays = 4, File = drive + @"LOG\FcatWrap.log" }.addToLogger("Dalravik").addToLogger("FCATLib"); // 로그의 보존기간
            logger.I(string.Empty.PadRight(100, '*'));
        }

        /// <summary>
        /// Blocks must exist before the groups are added and connected, so GetNetInfo runs first;
        /// the handler and address are set before Connect.
        /// </summary>
        private static void Connect(string ip)
        {
			logger.I("Connect ip=" + ip);
            GetNetInfo();
			catmgr.AddGroup(grpBitX);
			catmgr.AddGroup(grpBitY);
			catmgr.AddGroup(grpWrdX);
			catmgr.AddGroup(grpWrdY);
			catmgr.OnBitChanged += Mgr_OnBitChanged;
			catmgr.IpAddress = ip;
			catmgr.Connect();
			logger.I($"Motor={motorList.Count} IO X={xBitList.Count} Y={yBitList.Count}");
        }

        /// <summary>
        /// Only blocks whose name ends in TARGET_REACHED are logged, e.g.
        /// "MX_STAT_0.TARGET_REACHED".
        /// </summary>
        private static void Mgr_OnBitChanged(BitBlock bit)
		{
			if(bit.Name.EndsWith(TGT_RCHD))
				logger.I($"InMotion-{bit}");
		}

		/// <summary>
		/// Fills kvNode, motorList and the I/O bit lists from the server's network description,
		/// issuing one extra request per motor or I/O node.
		/// </summary>
		private static void GetNetInfo()
        {
            _iocount = 0;
            // The payload is a single zero byte.
            byte[] bs = SendReply(CatCmd.GET_NetInfo, new byte[1]);
            // The reply is ASCII text, unzipped: three characters of node count, then one line per
            // node.
            string netInfo = $@"{bs.asciiOf((int)Charset.ASCII)}".unzip();
            int nodecount = netInfo.Substring(0, 3).intOf();
            logger.I($"Network info ({nodecount}) node{Environment.NewLine}{netInfo.Substring(3)}");
            // Each line starts with a type letter; the station alias is the number inside its last
            // parentheses, e.g. a line ending "(5)" gives alias 5.
            foreach (var node in netInfo.Substring(3).split(Environment.NewLine))
            {
				string type = node.Substring(0, 1);
				string desc = node.Substring(1);
                var idx1 = node.LastIndexOf("(");
                var idx2 = node.IndexOf(")", idx1);
                int stationAlias = node.Substring(idx1+1, idx2- idx1 - 1).intOf();

				switch (type)
                {
                    case "M":
                        // A motor description starting with "[" whose bracketed text has no "/" is
                        // skipped, so it gets no axis number.
                        if (desc.StartsWith("[") && !desc.substring("[", "]").Contains("/"))
                        {
                            continue;
                        }
                        Motor motor = new Motor { Name = desc, AdpOrNumHW = stationAlias };
                        // Runs before the Add so motorindex inside equals this motor's future list
                        // position.
                        MotorInfo(motor);
                        kvNode[stationAlias] = motor;
						motorList.Add(motor);
                        break;
                        
                    case "I": case "C":
                        Dio dio = new Dio { Name = desc, AdpOrNumHW = stationAlias };
                        kvNode[stationAlias] = dio;
                        DioInfo(dio);
                        break;
                    case "H":
                        kvNode[stationAlias] = new Hub { Name = desc, AdpOrNumHW = stationAlias };
                        break;
                    default:
                        break;
                }
            }
            // I/O bits join their groups only after all nodes are parsed; motor blocks were added
            // directly inside MotorInfo.
            xBitList.ForEach(x => grpBitX.AddBitBlock(x));
            yBitList.ForEach(x => grpBitY.AddBitBlock(x));
        }


        /// <summary>
        /// Asks for the node's PDO layout; the reply text is split at '#' into an output part and
        /// an input part.
        /// </summary>
        private static void DioInfo(Dio dio)
        {
            _iocount++;
            byte[] bs = SendReply(CatCmd.GET_IOInfo, dio.AdpOrNumHW.toUshortBytes());
            var str = $@"{bs.asciiOf((int)Charset.ASCII)}".unzip();
            string[] poList = str.Split('#');
            var wordidx = dio.AdpOrNumHW*WDR_SPACE;
            // Each comma entry's bracketed number is a bit count; counts add up into one running
            // bit number per direction.
            var poULongNo = poList[0].split(",").Select(x => x.substring("[", "]").intOf(0)).ToList();
            int bitno = 0;
			for (int i = 0; i < poULongNo.Count; i++)
            {
                for (int j = 0; j < poULongNo[i]; j++)
                {
					// Bit n lands at word alias×20 + n/16, bit n%16: for alias 3 with "[16],[8]"
					// outputs, bits run DO_60.0–DO_60.15 then DO_61.0–DO_61.7.
					var bit = new CatBitBlock { Address = wordidx + bitno / 16, BitIndex = bitno % 16 };
					bit.Name = $"DO_{bit.Address}.{bit.BitIndex}";
					yBitList.Add(bit);
                    bitno++;
				}
            }
            // Inputs restart at bit 0 from the same base word, but in the X device.
            var piULongNo = poList[1].split(",").Select(x => x.substring("[", "]").intOf(0)).ToList();
            bitno = 0;
            for (int i = 0; i < piULongNo.Count; i++)
			{
				for (int j = 0; j < piULongNo[i]; j++)
				{
					var bit = new CatBitBlock { Address = wordidx + bitno / 16, BitIndex = bitno % 16 };
					bit.Name = $"DI_{bit.Address}.{bit.BitIndex}";
					xBitList.Add(bit);
					bitno++;
				}
			}
		}

		/// <summary>
		/// Two bytes, in the byte order of BitConverter on this machine.
		/// </summary>
		private static byte[] toUshortBytes(this int i) => BitConverter.GetBytes((ushort)i);
		private static byte[] to4Bytes(this int i) => BitConverter.GetBytes(i);
		private static int toInt32(this byte[] bs) => BitConverter.ToInt32(bs, 0);

		/// <summary>
		/// Reads an integer object from a drive's mailbox: slave alias and index as little-endian
		/// ushorts, then the subindex; the first 4 reply bytes are the value.
		/// </summary>
		private static int MailboxGet(int slaveNo, int mbxid, int mbxsubid)
        {
            MemoryBuffer qWrite = WDR_SPACE;
            qWrite.AppendLeUshort(slaveNo);
            qWrite.AppendLeUshort(mbxid);
            qWrite.Append(mbxsubid);
            return toInt32(SendReply(CatCmd.EOR_GetMailInt, qWrite.ToBytes));
		}

        /// <summary>
        /// Same request layout as MailboxGet, with the 4-byte value appended; the reply is not
        /// checked.
        /// </summary>
        private static void MailboxSet(int slaveNo, int mbxid, int mbxsubid, int value)
        {
			MemoryBuffer qWrite = WDR_SPACE;
			qWrite.AppendLeUshort(slaveNo);
			qWrite.AppendLeUshort(mbxid);
			qWrite.Append(mbxsubid);
            qWrite.Append(to4Bytes(value));
			SendReply(CatCmd.EOR_SetMailInt, qWrite.ToBytes);
		}

        /// <summary>
        /// Builds the blocks for one axis from its PDO layout: the first '#' part lists RxPDO
        /// objects (written), the second TxPDO objects (read).
        /// </summary>
        private static void MotorInfo(Motor motor)
        {
			int motorindex = motorList.Count;
			byte[] bs = SendReply(CatCmd.GET_IOInfo, motor.AdpOrNumHW.toUshortBytes());
            var str = $@"{bs.asciiOf((int)Charset.ASCII)}".unzip();
            string[] poList = str.split("#");
            // Each comma entry becomes a MotorY or MotorX value; unknown numbers fall to the
            // default branches.
            var pdorU32 = poList[0].split(",").Select(x => MotorY.Def.enumOf(x.intOf(true))).ToList();
            var pdotU32 = poList[1].split(",").Select(x => MotorX.Def.enumOf(x.intOf(true))).ToList();
            
            // wordOfs advances in the same order as the drive's RxPDO list, so the word addresses
            // follow the mapping order. An entry that is not known here is asserted and does not
            // advance the offset.
            for (int i = 0, wordOfs = 0; i < pdorU32.Count; i++)
            {
                // Example with alias 2 and RxPDO 6040,607a,6081,6060: control word at 40, target
                // at 41–42, profile velocity at 43–44, mode at 45.
                var word = motor.AdpOrNumHW * WDR_SPACE + wordOfs;
                switch (pdorU32[i])
					{
                    // The control word gets one bit block per MotorBitY, named like
                    // "MY_CTL_0.REQ_HOME", all at the same word.
                    case MotorY.MY_CTL_: // 24640(6040), 2
						foreach (MotorBitY y in Enum.GetValues(typeof(MotorBitY)))
                        {
							var bit = new CatBitBlock { Address = word, BitIndex = y.intOf(), Name = y.bitNameMotorY(motorindex) };
							grpBitY.AddBitBlock(bit);
						}
						wordOfs++;
                        break;
                    case MotorY.MY_POS_: // 24698(607a), 2
                    case MotorY.MY_PPV_: // 24705(6081), 2
                    case MotorY.MY_PPA_: // 24707(6083), 2
                    case MotorY.MY_PPD_: // 24708(6084), 2
                    case MotorY.MY_DO_: // 24830(60fe), 2
                    case MotorY.MY_PVV_: // 24831(60ff), 2
                        // 32-bit objects span two words (Point = 2), named like "MY_POS_0".
                        grpWrdY.AddWordBlock(new CatWordBlock { Name = $"{pdorU32[i]}{motorindex}", Address = word, Point = 2 });
                        wordOfs += 2;
                        break;
                    case MotorY.MY_OPM_: // 24672(6060), 1
                        grpWrdY.AddWordBlock(new CatWordBlock { Name = $"{pdorU32[i]}{motorindex}", Address = word, Point = 1 });
                        wordOfs++;
                        break;
					default:
                        false.assertTrue($"Unk PDOR=0x{pdorU32[i]:x}");
                        break;
                }
            }
            for (int i = 0, wordOfs = 0; i < pdotU32.Count; i++)
            {
				var word = motor.AdpOrNumHW * WDR_SPACE + wordOfs;
				switch (pdotU32[i])
                {
                    // The status word is exposed both as bits, e.g. "MX_STAT_0.SVO_ON", and as a
                    // 1-word block "MX_STAT_0" at the same address.
                    case MotorX.MX_STAT_: // 24641(6041), 2
						foreach (MotorBitX x in Enum.GetValues(typeof(MotorBitX)))
						{
							var bit = new CatBitBlock { Address = word, BitIndex = x.intOf(), Name = x.bitNameMotorX(motorindex) };
							grpBitX.AddBitBlock(bit);
						}
                        grpWrdX.AddWordBlock(new CatWordBlock { Name = $"{pdotU32[i]}{motorindex}", Address = word, Point = 1 });
						wordOfs++;
					    break;
                    case MotorX.MX_CPOS_: // 24676(6064), 4
                    case MotorX.MX_CVEL_: // 24684(606c), 4
                        // Actual position and velocity are 2-word values read through
                        // ReadWord(...).IntValue.
                        grpWrdX.AddWordBlock(new CatWordBlock { Name = $"{pdotU32[i]}{motorindex}", Address = word, Point = 2 });
                        wordOfs += 2;
					    break;
                    case MotorX.MX_ERCD_: // 24639(603f), 2
                    case MotorX.MX_CTOQ_: // 24695(6077), 2
                    case MotorX.MX_OPM_: // 24673(6061), 1
                        grpWrdX.AddWordBlock(new CatWordBlock { Name = $"{pdotU32[i]}{motorindex}", Address = word, Point = 1 });
						wordOfs++;
					    break;
                    // Only three home-signal bits of the low word get blocks, named like
                    // "MX_DI_0.HomeSwitch", yet the object still takes two words.
                    case MotorX.MX_DI_: // 24829(60fd), 4
                        foreach (MotorHomeBitX x in Enum.GetValues(typeof(MotorHomeBitX)))
                        {
							var bit = new CatBitBlock { Address = word, BitIndex = x.intOf(), Name = $"{pdotU32[i]}{motorindex}.{x}" };
							grpBitX.AddBitBlock(bit);
						}
                        wordOfs += 2;
                        break;
                    default:
						false.assertTrue($"Unk PDOT=0x{pdotU32[i]:x}");
						break;
                }
            }
        }

        /// <summary>
        /// Static Synchronized locks on the type, so each UDP send and read pair completes before
        /// another starts.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private static byte[] SendReply(CatCmd cmd, params byte[] bs)
        {
            MemoryBuffer qWrite = WDR_SPACE;

            // Frame: length field, command byte, response flag 0, payload; the length counts the
            // two header bytes plus the payload.
            qWrite.AppendLeInt(2 + bs.Length);
            qWrite.Append(new byte[] { (byte)cmd }); // cmd
            qWrite.Append(0); // isResp
            if (bs.Length > 0) qWrite.Append(bs); 
            // The reply read right after the send is taken as the answer to this command.
            dp5.Send(ipe, qWrite.ToBytes);
			return dp5.Read();
		}

		#region AXL API
		

		/// <summary>
		/// Only the call that flips connFlag runs Connect; every call returns 0, and later ip
		/// arguments are ignored.
		/// </summary>
		[MethodImpl(MethodImplOptions.Synchronized)]
        public static int AxlOpen(string ip = "127.0.0.1")
        {
            logger.I($"Try AxlOpen");
			if(connFlag.TrySetTrue)
                Connect(ip);
			return 0;
        }

        /// <summary>
        /// Number of I/O nodes, not of bits.
        /// </summary>
        public static int AxdInfoGetModuleCount() => _iocount;

        /// <summary>
        /// index is a position in yBitList, counted over all I/O nodes in network order.
        /// </summary>
        public static bool AxdoReadOutportBit(int index)
        {
			return catmgr.ReadBit(yBitList[index].Name).IsBitOn;
		}

        public static bool AxdiReadInportBit(int index)
        {
			return catmgr.ReadBit(xBitList[index].Name).IsBitOn;
		}

        public static void AxdoWriteOutportBit(int index, bool bitOn)
        {
			catmgr.WriteBit(yBitList[index].Name, bitOn);
		}

        public static int AxmInfoGetAxisCount() => motorList.Count;

        /// <summary>
        /// Reports the TARGET_REACHED status bit.
        /// </summary>
        public static bool AxmSignalReadInpos(int axis)
        {
            return AxmTargetReached(axis);
        }

        /// <summary>
        /// Returns the 1-word error code read from the drive; 0 or not is left to the caller.
        /// </summary>
        public static int AxmSignalReadServoAlarm(int axis)
        {
            return catmgr.ReadWord($"{MotorX.MX_ERCD_}{axis}").IntValue;
        }

        public static void AxmSignalServoAlarmReset(int axis)
        {
			catmgr.WriteBit(MotorBitY.REQ_ALARM_RESET.bitNameMotorY(axis), true);
		}

        /// <summary>
        /// Reads the SVO_ON status bit of this axis.
        /// </summary>
        public static bool AxmSignalIsServoOn(int axis)
        {
			return catmgr.ReadBit(MotorBitX.SVO_ON.bitNameMotorX(axis));
		}

		public static void AxmSignalServoOn(int axis, bool onOff)
        {
			logger.I($"{nameof(AxmSignalServoOn)} axis={axis} {onOff}");
            // Writes the servo-on request bit only when the status differs, so a repeated call
            // sends nothing.
            if(onOff != AxmSignalIsServoOn(axis))
				catmgr.WriteBit(MotorBitY.REQ_SVO_ON.bitNameMotorY(axis), onOff);
            else
				logger.I($"Skip servo on/off - same state");
			// A servo change ends any latched position move.
			mapPpInMotionLatch[axis] = false;
        }

        /// <summary>
        /// Returns the last target written to the target-position word, not a live reading.
        /// </summary>
        public static int AxmStatusGetCmdPos(int axis)
        {
			return catmgr.ReadWord($"{MotorY.MY_POS_}{axis}").IntValue;
        }
        public static void AxmStatusSetCmdPos(int axis, int pos)
        {
			catmgr.WriteWord($"{MotorY.MY_POS_}{axis}", pos);
		}


		public static int AxmStatusGetActPos(int axis)
        {
			return catmgr.ReadWord($"{MotorX.MX_CPOS_}{axis}").IntValue;
		}

        public static bool IsMasterConnected => catmgr.IsConnected;

        /// <summary>
        /// Speed threshold in encoder pulses per second, used only outside profile-position mode.
        /// </summary>
        const int PVEL_IDLE = 10_000; // enc pulse, MR-J5W3
        /// <summary>
        /// Per-axis flag that a position move was started and not yet seen done; missing entries
        /// read as false.
        /// </summary>
        static TsMap<int, bool> mapPpInMotionLatch = new TsMap<int, bool>();
        public static bool AxmStatusReadInMotion(int axis)
        {
			bool reached = AxmTargetReached(axis);
            // A position move's latch, set by the move and cleared by the watcher, covers the time
            // before TARGET_REACHED drops, and before the mode read back turns to profile position
            // (FCAT sets it when it takes the move, so after boot or a velocity move it is not yet).
            // In profile-position mode the latch alone decides. In other modes the axis also
            // counts as moving while |velocity| > 10,000 pulses/s, even with the target reached.
            bool latched = mapPpInMotionLatch.GetOrAdd(axis, k => false);
            bool inMotion = latched || (!CmdModePP(axis) && (!reached || Math.Abs(AxmStatusReadVel(axis)) > PVEL_IDLE));
            // The logged state starts null, so the first read of an axis always logs, then only
            // changes do.
            bool? old = mapInMotLog.GetOrAdd(axis, _ => default(bool?));
            if (old != inMotion)
				logger.I($"Axis={axis} in motion changed {inMotion}");
            mapInMotLog[axis] = inMotion;
            return inMotion;
        }
		/// <summary>
		/// In profile-position mode moving means target not reached; in other modes it also counts
		/// speeds above PVEL_IDLE; no latch is used.
		/// </summary>
		private static bool AxmStatusReadInMotion_202607(int axis)
		{
			bool reached = AxmTargetReached(axis);
			bool inMotion = CmdModePP(axis) ? !reached : !reached || Math.Abs(AxmStatusReadVel(axis)) > PVEL_IDLE;
            bool? old = mapInMotLog.GetOrAdd(axis, _ => default(bool?));
            if (old != inMotion)
                logger.I($"Axis={axis} in motion changed {inMotion}");
            mapInMotLog[axis] = inMotion;
            return inMotion;
		}

		/// <summary>
		/// idx 0, 1 and 2 read LimitNeg, LimitPos and HomeSwitch from the drive's digital-input
		/// word.
		/// </summary>
		public static bool AxmHomeGetSignal(int axis, int idx)
        {
			return catmgr.ReadBit($"{MotorX.MX_DI_}{axis}.{(MotorHomeBitX)idx}").IsBitOn;
        }

        /// <summary>
        /// Uses the axis's station alias to read mailbox objects.
        /// </summary>
        public static List<int> AxmHomeMethodList(int axis)
        {
            int slaveNo = motorList[axis].AdpOrNumHW;
            int mbxid = CANstd.HomeMethodList.intOf();
            int mbxsubid = 0x0;
            // Subindex 0 holds the number of entries; subindices 1..n hold the home methods, e.g.
            // a count of 3 gives three more requests.
            int valuesz = MailboxGet(slaveNo, mbxid, mbxsubid);
			List<int> retv = new List<int>();
            for (int i = 1; i <= valuesz; i++)
            {
				retv.Add(MailboxGet(slaveNo, mbxid, i));
			}
            return retv;
		}
		/// <summary>
		/// Homing speed goes to subindex 1 of its object, homing acceleration to subindex 0 of its
		/// own.
		/// </summary>
		public static void AxmSetHomeVel(int axis, int vel)
        {
            MailboxSet(motorList[axis].AdpOrNumHW, CANstd.HomeSpeed.intOf(), 1, vel);
        }
		public static void AxmSetHomeVelAccel(int axis, int accel)
		{
			MailboxSet(motorList[axis].AdpOrNumHW, CANstd.HomeAccel.intOf(), 0, accel);
		}

		public static int AxmHomeMethodGet(int axis)
        {
            return MailboxGet(motorList[axis].AdpOrNumHW, CANstd.HomeMethod.intOf(), 0);
		}

        public static void AxmHomeMethodSet(int axis, int homeMethod)
        {
            MailboxSet(motorList[axis].AdpOrNumHW, CANstd.HomeMethod.intOf(), 0, homeMethod);
		}

        /// <summary>
        /// Only raises the home request bit; AxmHomeSync waits for the result.
        /// </summary>
        public static void AxmHome(int axis)
        {
			logger.I($"{nameof(AxmHome)} axis={axis}");
			catmgr.WriteBit(MotorBitY.REQ_HOME.bitNameMotorY(axis), true);
            // Homing is not a latched position move, so the latch is cleared.
            mapPpInMotionLatch[axis] = false;
		}

        public static bool AxmHomeSync(int axis, TimeSpan timeout=default)
        {
			logger.I($"{nameof(AxmHomeSync)} axis={axis}");
			AxmHome(axis);
            string word = MotorBitX.TARGET_REACHED.bitNameMotorX(axis);
			// A default timeout means 1 minute.
			TimeSpan to = timeout == default ? TimeSpan.FromMinutes(1) : timeout;
            // As for a move, TARGET_REACHED first drops (within 1 s) when the drive takes the
            // homing; then returns whether it came on again within the timeout.
            catmgr.WaitChgBit(TimeSpan.FromSeconds(1), word, false);
            return catmgr.WaitChgBit(to, word, true);
		}

        public static bool AxmHomeAttained(int axis)
        {
			return AxmTargetReached(axis);
		}

		/// <summary>
		/// Name for axis 0: "MX_STAT_0.TARGET_REACHED".
		/// </summary>
		public static bool AxmTargetReached(int axis) => catmgr.ReadBit(MotorBitX.TARGET_REACHED.bitNameMotorX(axis)).IsBitOn;
        public static bool AxmOpEnabled(int axis) => catmgr.ReadBit(MotorBitX.OP_ENABLE.bitNameMotorX(axis)).IsBitOn;

		/// <summary>
		/// Returns an empty string on success or a message when the drive is not operation-enabled,
		/// in which case nothing is written.
		/// </summary>
		public static string AxmMoveStartPosAbs(int axis, int pos, int vel, int acc, int dec) // acc, dec unit (pulse/s²)
		{
			logger.I($"{nameof(AxmMoveStartPosAbs)} axis={axis} pos={pos} vel={vel} acc={acc} dec={dec}");
            if (!AxmOpEnabled(axis)) return $"{nameof(AxmMoveStartPosAbs)} axis={axis} not OpEnable: need servo off->on";
            // The latch is set first so an in-motion read during the writes already reports
            // moving.
            mapPpInMotionLatch[axis] = true;
			// Target, velocity, acceleration and deceleration are written before the move request
			// bit so the drive sees the new values.
			catmgr.WriteWord($"{MotorY.MY_POS_}{axis}", pos);
            catmgr.WriteWord($"{MotorY.MY_PPV_}{axis}", vel);
            catmgr.WriteWord($"{MotorY.MY_PPA_}{axis}", acc);
            catmgr.WriteWord($"{MotorY.MY_PPD_}{axis}", dec);
            catmgr.WriteBit(MotorBitY.REQ_MOVE_TO.bitNameMotorY(axis), true);
            WatchMotionDonePP(axis);
            return string.Empty;
		}

		/// <summary>
		/// Runs on a background task and returns at once; the caller is not told when the move
		/// ends.
		/// </summary>
		private static void WatchMotionDonePP(int axis)
        {
            TaskContext.Default.start(() =>
            {
                string rchd = MotorBitX.TARGET_REACHED.bitNameMotorX(axis);
                // Waits up to 1 s for the drive to drop TARGET_REACHED on taking the move, and
                // asserts if it doesn't.
                catmgr.WaitChgBit(TimeSpan.FromSeconds(1), rchd, false).assertTrue(rchd + " off fail");
                catmgr.WaitChgBit(TimeSpan.FromMinutes(1), rchd, true);
				// Cleared after the second wait whether or not TARGET_REACHED came back within the
				// minute.
				mapPpInMotionLatch[axis] = false;
			});
		}

		/// <summary>
		/// Compose block names made in MotorInfo, e.g. axis 1 SVO_ON gives "MX_STAT_1.SVO_ON".
		/// </summary>
		private static string bitNameMotorX(this MotorBitX source, int axis) => $"{MotorX.MX_STAT_}{axis}.{source}";
		private static string bitNameMotorY(this MotorBitY source, int axis) => $"{MotorY.MY_CTL_}{axis}.{source}";

		/// <summary>
		/// Same sequence as AxmMoveStartPosAbs with a target relative to the actual position.
		/// </summary>
		public static string AxmMoveStartPosRel(int axis, int pos, int vel, int acc, int dec) // acc, dec unit (pulse/s²)
		{
			logger.I($"{nameof(AxmMoveStartPosRel)} axis={axis} pos={pos} vel={vel} acc={acc} dec={dec}");
			if (!AxmOpEnabled(axis)) return $"{nameof(AxmMoveStartPosRel)} axis={axis} not OpEnable: need servo off->on";
			mapPpInMotionLatch[axis] = true;
            // Example: actual position 1,000 and pos −250 give target 750; the measured position,
            // not the last target, is the base.
            int now = AxmStatusGetActPos(axis);
            catmgr.WriteWord($"{MotorY.MY_POS_}{axis}", now+pos);
			catmgr.WriteWord($"{MotorY.MY_PPV_}{axis}", vel);
			catmgr.WriteWord($"{MotorY.MY_PPA_}{axis}", acc);
			catmgr.WriteWord($"{MotorY.MY_PPD_}{axis}", dec);
			catmgr.WriteBit(MotorBitY.REQ_MOVE_TO.bitNameMotorY(axis), true);
			WatchMotionDonePP(axis);
			return string.Empty;
		}

		/// <summary>
		/// Returns an empty string on success or a message when the drive is not operation-enabled.
		/// </summary>
		public static string AxmMoveVel(int axis, int vel, int acc, int dec)
		{
			logger.I($"{nameof(AxmMoveVel)} axis={axis} vel={vel} acc={acc} dec={dec}");
			if (!AxmOpEnabled(axis)) return $"{nameof(AxmMoveVel)} axis={axis} not OpEnable: need servo off->on";
			// Acceleration and deceleration share the profile-position words; the mode word
			// switches to profile velocity before halt is released.
			catmgr.WriteWord($"{MotorY.MY_PVV_}{axis}", vel);
			catmgr.WriteWord($"{MotorY.MY_PPA_}{axis}", acc);
			catmgr.WriteWord($"{MotorY.MY_PPD_}{axis}", dec);
			// No latch is set, so AxmStatusReadInMotion judges this move by target reached and
			// speed.
			catmgr.WriteWord($"{MotorY.MY_OPM_}{axis}", MotorMode.ProfileVelocityMode.intOf());
			catmgr.WriteBit(MotorBitY.REQ_HALT_OFF.bitNameMotorY(axis), true);
            return string.Empty;
		}

        /// <summary>
        /// Compares the written mode word, not the mode the drive reports.
        /// </summary>
        private static bool CmdModePP(int axis) // ProfilePositionMode
        {
            return catmgr.ReadWord($"{MotorY.MY_OPM_}{axis}").IntValue == MotorMode.ProfilePositionMode.intOf();
        }

        private static bool CmdModePV(int axis) // ProfileVelocityMode
        {
            return catmgr.ReadWord($"{MotorY.MY_OPM_}{axis}").IntValue == MotorMode.ProfileVelocityMode.intOf();
        }

        public static int AxmStatusReadVel(int axis) => catmgr.ReadWord($"{MotorX.MX_CVEL_}{axis}").IntValue;
        /// <summary>
        /// A dec of 0 or less keeps the present deceleration.
        /// </summary>
        public static void AxmMoveStop(int axis, int dec) // dec unit (pulse/s²)
        {
			logger.I($"{nameof(AxmMoveStop)} axis={axis} dec={dec}");
			if (dec > 0)
				catmgr.WriteWord($"{MotorY.MY_PPD_}{axis}", dec);
            // A velocity move stops by setting target velocity 0; any other mode gets the halt
            // request bit.
            if(CmdModePV(axis))
				catmgr.WriteWord($"{MotorY.MY_PVV_}{axis}", 0);
			else
				catmgr.WriteBit(MotorBitY.REQ_MOVE_STOP.bitNameMotorY(axis), true);    
            mapPpInMotionLatch[axis] = false;
		}

        /// <summary>
        /// Sends the halt without changing deceleration and clears the latch.
        /// </summary>
        public static void AxmMoveEStop(int axis)
        {
			// FCAT has one stop command, the halt (bit 2); bit 6 would start its MoveOne.
			catmgr.WriteBit(MotorBitY.REQ_MOVE_STOP.bitNameMotorY(axis), true);
			mapPpInMotionLatch[axis] = false;
        }

        /// <summary>
        /// Last logged in-motion state per axis, null until its first read.
        /// </summary>
        static TsMap<int, bool?> mapInMotLog = new TsMap<int, bool?>();
        #endregion
    }
}
