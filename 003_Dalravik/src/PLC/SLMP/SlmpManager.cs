/*
 * Drives a Mitsubishi SLMP 3E link over TCP. Connect starts CommWorker on a background thread,
 * which reconnects as needed and drains the send queue, reading groups, writing bit and word
 * blocks, and handling change checks and stop requests. Every request starts with Header's routing
 * fields and length, followed by command, subcommand, address, device code and point count.
 * RspData or CmdReply parses each reply and checks its end code. Large transfers are split by
 * MAX_BIT, MAX_WORD and MAX_BYTE, and synchronized methods keep the worker and public callers from
 * interleaving on the socket.
 */
using System;
using System.Linq;
using System.IO;
using Dalravik.LINQ;
using Dalravik.PLC.Model;
using Dalravik.Net;
using Dalravik.Utils;
using System.Runtime.CompilerServices;
using Dalravik.Common;
using Dalravik.Callback;

namespace Dalravik.PLC.SLMP
{
	/// <summary>
	/// Mitsubishi SLMP 3E frame
	/// </summary>
	public class SlmpManager : FpcManager
	{
		internal override FpcConfig ChildConfig => Config;
		public SlmpConfig Config { get; set; } = new SlmpConfig();
		public override bool IsConnected => _sp.Connected;
		internal SimpleTcp _sp = new SimpleTcp();
		/// <summary>
		/// Created anew by each Connect; every reconnect attempt takes the Next port between
		/// Config.Port and Config.Port + RollingCount - 1, so port 5000 with RollingCount 3 spans
		/// 5000 to 5002.
		/// </summary>
		private CycleCounter _ccTcpPort;
		/// <summary>
		/// Per-request limits: 7168 bit points, 960 words, and 1920 bytes, which is 960 words at
		/// two bytes each.
		/// </summary>
		const int MAX_BIT = 7168, MAX_WORD = 960, MAX_BYTE = 1920;

		public override string ToString() => $"{nameof(SlmpManager)} {Config}";
		public SlmpManager() { _sp.StateChanged += _OnLogEnque; }
		public override void Connect()
		{
			// TrySetTrue lets only the first of repeated Connect calls start a worker.
			if (_commFlag.TrySetTrue)
			{
				_ccTcpPort = new CycleCounter(Config.Port, Config.Port + Config.RollingCount - 1);
				base.Connect();
				ThreadContext.Default.start(CommWorker);
			}
		}
		public override void Disconnect()
		{
			// Clearing the flag makes the worker's while loop exit after its current pass.
			if (_commFlag.TrySetFalse)
			{
				_sp.Disconnect();
				base.Disconnect();
			}
		}
		private void CommWorker()
		{
			while (_commFlag.IsTrue)
				try
				{
					if (!IsConnected)
					{
						// A failed attempt waits one second, and every attempt skips the queue for
						// this pass.
						_sp.Connect(Config.IpAddress, _ccTcpPort.Next);
						_sp.ReadTimeout = Timeout;
						if (IsConnected) _OnContd();
						else MonitorExt.wait(TimeSpan.FromSeconds(1));
						continue;
					}

					// Drains the queued objects in order. For QoStop, break leaves only this
					// foreach, and the while loop ends once _commFlag is false.
					foreach (var ev in _qSend.Consume())
						if (ev is SlmpGroup grp)
						{
							var quickWatch = QuickWatch.StartNew();
							ReadGroup(grp);
							CatchSlowPLC(quickWatch, grp, Config.Id);
							continue;
						}
						else if (ev is SlmpBitBlock bit)
						{
							WriteBit(bit);
							_OnWrote(bit);
							continue;
						}
						else if (ev is SlmpWordBlock word)
						{
							WriteWordOne(word.Group.asSlmp(), word.Address, word.Encode);
							_OnWrote(word);
							continue;
						}
						else if (ev is QoChgdChk)
							_ChgdChkWordsBits();
						else if (ev is QoStop)
						{
							_sp.CleanupCore();
							break; // 必須出去釋放資源
						}
						else
							AssertExt.assertTrue(false, "Unknown queue object:{0}", ev);
				}
				catch (IOException ie)
				{
					// The next pass sees IsConnected false and reconnects on the next port. Other
					// exceptions are only logged and the loop goes on.
					_sp.CleanupIOEx(ie);
					_OnDiscontd();
					MonitorExt.wait(TimeSpan.FromSeconds(1));
				}
				catch (Exception ex)
				{
					logger.E(ex);
				}
			logger.Ictx("CommWorker End");
		}
		protected MemoryBuffer Header(int length, SlmpGroup grp)
		{
			// Writes subheader 0x50, network, PC, I/O and station numbers, then the data length
			// and monitoring timer. The length counts the timer and everything after it, e.g. 12
			// for a read: timer 2, command 2, subcommand 2, address 3, device 1, points 2.
			var hdr = new MemoryBuffer(16 + length);
			hdr.AppendLeUshort(0x50);
			hdr.Append(grp.NetNo);
			hdr.Append(Config.PcNo);
			hdr.AppendLeUshort(Config.IoNo);
			hdr.Append(grp.StNo);
			hdr.AppendLeUshort(length);
			hdr.AppendLeUshort(Config.AliveTime);
			return hdr;
		}
		/// <param name="network">compatible for SX7</param>
		/// <param name="station">compatible for SX7</param>
		[MethodImpl(MethodImplOptions.Synchronized)]
		public void Loopback(int network = 0, int station = 0)
		{
			// Returns without sending anything when there is no connection.
			if (!IsConnected) return;
			var grp = new SlmpGroup { NetNo = network, StNo = station };
			// Length 9 is timer, command and subcommand at 2 bytes each, plus a 2-byte count and 1
			// data byte.
			var mb = Header(9, grp);
			mb.AppendLeUshort(1561);
			mb.AppendLeUshort(0);
			mb.AppendLeUshort(1);
			mb.Append(1);
			_sp.Send(mb.ToBytes);
			_sp.Read(14); //14 =9+5
		}
		[MethodImpl(MethodImplOptions.Synchronized)]
		public void Control(Mode mode, int network = 0, int station = 0)
		{
			var grp = new SlmpGroup { NetNo = network, StNo = station };
			// SX7_RESET and PlcExCtrl send nothing.
			switch (mode)
			{
				case Mode.ModelName:
					ModelName(mode.intOf(), grp);
					break;
				case Mode.RUN:
					CmdRun(grp);
					break;
				case Mode.STOP:
				case Mode.PAUSE:
				case Mode.RESET:
					CmdOthers(mode, grp);
					break;
				case Mode.LedOffCommErr:
					CmdLedOff(grp);
					break;
				case Mode.SX7_RESET:
					break;
				case Mode.PlcExCtrl:
					break;
			}
		}
		private void CmdRun(SlmpGroup g)
		{
			// Length 10 is timer, command and subcommand, a 2-byte value 1, and two single zero
			// bytes.
			var mb = Header(10, g);
			mb.AppendLeUshort(Mode.RUN.intOf());
			mb.AppendLeUshort(0);
			mb.AppendLeUshort(1);
			mb.Append(0);
			mb.Append(0);
			_sp.Send(mb.ToBytes);
			CmdReply(Mode.RUN);
		}

		private void CmdOthers(Mode mode, SlmpGroup g)
		{
			var mb = Header(8, g);
			mb.AppendLeUshort(mode.intOf());
			mb.AppendLeUshort(0);
			mb.AppendLeUshort(1);
			_sp.Send(mb.ToBytes);
			CmdReply(0);
		}

		public void Timeset(SlmpDevice d, int addr, int network = 0, int station = 0)
		{
			var grp = new SlmpGroup { Device = d, NetNo = network, StNo = station };
			// Writes the current-time bytes from FpcUtils.CurrTimeLe starting at addr in one batch
			// word write.
			WriteWordOne(grp, addr, FpcUtils.CurrTimeLe.ToBytes);
		}
		public void WriteWord(string name, int bitIdx, bool on) => WriteWord1Bit(name, bitIdx, on);

		private void ReadGroup(Group grp)
		{
			// The buffer starts from the length stored at the end of the previous read of this
			// group.
			MemoryBuffer all = grp.OptimizedBufSize;
			if (grp.IsBit)
				GrpReadBit(grp, all);
			else
				GrpReadWord(grp, all);
			grp.OptimizedBufSize = all.Length;
		}
		protected virtual void GrpReadBit(Group grp, MemoryBuffer mb)
		{
			foreach (var pk in grp.PekenList)
			{
				// Pads with zeros so each chunk lands at offset Address - FromAddress, e.g.
				// FromAddress 100, buffer length 8 and a chunk at 120 add 12 zero bytes. The
				// indexing below relies on one byte per bit address.
				var numZero = pk.Address - grp.FromAddress - mb.Length;
				mb.Fill(numZero, 0);
				var buf = ReadArrB(grp.asSlmp(), pk.Address, pk.Point);
				mb.Append(PLC.LINQ.makeBCD(buf));
			}

			var bytes = mb.ToBytes;
			foreach (BitBlock it in grp.BlockList)
			{
				int off = it.Address - grp.FromAddress;
				byte newByte = bytes[off];
				// A positive WatchTime routes the byte through ChatWatchValue before it is
				// compared, and ValueChgd is true only when it differs from the previous byte.
				if (it.WatchTime > 0) newByte = ChatWatchValue(it, newByte);
				it.ValueChgd = !(it.Byte == newByte);
				it.Byte = newByte;
			}
		}

		private void GrpReadWord(Group grp, MemoryBuffer mb)
		{
			foreach (Peken pk in grp.PekenList)
			{
				// Word offsets are doubled, e.g. FromAddress 100, buffer length 10 and a chunk at
				// 110 add 10 zero bytes.
				var numZero = (pk.Address - grp.FromAddress) * 2 - mb.Length;
				mb.Append(new byte[numZero]);
				mb.Append(ReadWordBytes(grp.asSlmp(), pk.Address, pk.Point * 2));
			}
			byte[] bytes = mb.ToBytes;
			foreach (WordBlock block in grp.BlockList)
			{
				var off = (block.Address - grp.FromAddress) * 2;
				block.Decode(bytes.copy(off, block.Point * 2));
			}
		}
		protected MemoryBuffer RspData(RwCmd cmd)
		{
			// The 11 bytes are 7 routing bytes, a 2-byte data length and a 2-byte end code. The
			// length includes the end code, so respLen - 2 bytes follow and are read before the
			// check, keeping the stream aligned when the end code is nonzero.
			var rsp = _sp.Read(11).toMemBuf() >> 7;
			var respLen = rsp.ReadLeUshort();
			var endCode = rsp.ReadLeUshort();
			var buf = _sp.Read(respLen - 2);
			AssertExt.assertEqual(endCode, 0, cmd + " error " + LINQ.ErrText(endCode));
			return buf;
		}
		private void ModelName(int cmd, SlmpGroup g)
		{
			var mb = Header(6, g);
			mb.AppendLeUshort(cmd);
			mb.AppendLeUshort(0);
			_sp.Send(mb.ToBytes);
			CmdReply(Mode.ModelName);
		}
		private void CmdLedOff(SlmpGroup g)
		{
			var mb = Header(6, g);
			mb.AppendLeUshort(Mode.LedOffCommErr.intOf());
			mb.AppendLeUshort(0);
			_sp.Send(mb.ToBytes);
			CmdReply(Mode.LedOffCommErr);
		}
		private void CmdReply(Mode mode)
		{
			// The reply length here covers the end code too. A nonzero code is only logged as a
			// warning, and for ModelName the remaining bytes are logged as text.
			var rsp = _sp.Read(9).toMemBuf() >> 7;
			var respLen = rsp.ReadLeUshort();
			var mb = _sp.Read(respLen).toMemBuf();
			var endCode = mb.ReadLeUshort();
			if (endCode != 0)
				logger.Wctx(LINQ.ErrText(endCode));
			else if (mode == Mode.ModelName)
				logger.Ictx(mode + " " + mb.ReadAscii(respLen - 2));
		}
		private MemoryBuffer ReadArrB(SlmpGroup grp, int addr, int point)
		{
			var result = (MemoryBuffer)point;
			// result.Length * 2 counts the points already read, two per reply byte. For 8000
			// points, one 7168-point read returns 3584 bytes, leaving 832 points for the final
			// read.
			int round = point / MAX_BIT;
			for (int i = 0; i < round; i++)
				result.Append(Read1B(grp, addr + i * MAX_BIT, MAX_BIT));
			if (point - result.Length * 2 > 0)
				result.Append(Read1B(grp, addr + round * MAX_BIT, point - result.Length * 2));
			return result >> 0; //set default Little Big-End 
		}

		[MethodImpl(MethodImplOptions.Synchronized)]
		protected virtual MemoryBuffer Read1B(SlmpGroup grp, int addr, int point)
		{
			var mb = Header(12, grp);
			mb.Append(READ);
			mb.Append(BIT);
			mb.AppendLeInt3(addr);
			mb.Append(grp.Device.Code);
			mb.AppendLeUshort(point);
			_sp.Send(mb.ToBytes);
			return RspData(RwCmd.ReadBit);
		}

		[MethodImpl(MethodImplOptions.Synchronized)]
		internal virtual MemoryBuffer Read1W(SlmpGroup grp, int addr, int point)
		{
			// Returns an empty buffer without sending, which happens when ReadWordBytes gets an
			// exact multiple of MAX_BYTE.
			if (point == 0) return 0;
			var mb = Header(12, grp);
			mb.Append(READ);
			mb.Append(WORD);
			mb.AppendLeInt3(addr);
			mb.Append(grp.Device.Code);
			mb.AppendLeUshort(point);
			_sp.Send(mb.ToBytes);
			return RspData(RwCmd.ReadWord);
		}

		[MethodImpl(MethodImplOptions.Synchronized)]
		protected virtual void WriteBit(BitBlock block)
		{
			var m = Header(13, block.Group.asSlmp());
			m.Append(WRITE_BATCH);
			m.Append(BIT);
			m.AppendLeInt3(block.Address);
			m.Append(block.Device.Code);
			m.AppendLeUshort(block.Point);
			// The data byte holds the value in its high nibble: 0x10 for on, 0 for off.
			m.Append(block.IsBitOn ? 0x10 : 0x00);
			_sp.Send(m.ToBytes);
			RspData(RwCmd.WriteBit);
		}
		[MethodImpl(MethodImplOptions.Synchronized)]
		internal virtual void WriteWordOne(SlmpGroup grp, int addr, byte[] bs)
		{
			// An empty array sends nothing. Otherwise the point count is the byte count halved.
			if (bs.empty()) return;
			var mb = Header(12 + bs.Length, grp);
			mb.Append(WRITE_BATCH);
			mb.Append(WORD);
			mb.AppendLeInt3(addr);
			mb.Append(grp.Device.Code);
			mb.AppendLeUshort(bs.Length / 2);
			mb.Append(bs);
			_sp.Send(mb.ToBytes);
			RspData(RwCmd.WriteWord);
		}

		[MethodImpl(MethodImplOptions.Synchronized)]
		[Obsolete] public void WriteBits(bool bitOn, params string[] bitNames) //使用上要注意，不是導出來的就報錯
		{
			if (bitNames.empty()) return;
			// All bits are sent with the routing of the first name's group.
			var grp = kvBits[bitNames[0]].Group.asSlmp();
			var count = bitNames.Count();
			var blocks = bitNames.Select(x => GetBitBlock(x)).ToList();
			// Length 7 is timer, command, subcommand and a 1-byte count; each bit adds a 3-byte
			// address, a device code and a value byte.
			var mb = Header(7 + count * 5, grp);
			mb.Append(WRITE_RANDOM);
			mb.Append(BIT);
			mb.Append(count);
			blocks.ForEach(x =>
			{
				mb.AppendLeInt3(x.Address);
				mb.Append(x.Device.Code);
				mb.Append(bitOn ? 1 : 0);
			});
			_sp.Send(mb.ToBytes);
			RspData(RwCmd.WriteBit);
		}
		public void WriteArrW(SlmpDevice d, int addr, MemoryBuffer mb, int network = 0, int station = 0)
		{
			var grp = new SlmpGroup { Device = d, NetNo = network, StNo = station };
			WriteWordBytes(grp, addr, mb.ToBytes);
		}

		public MemoryBuffer ReadArrW(SlmpDevice d, int addr, int byteSize, int network = 0, int station = 0)
		{
			var grp = new SlmpGroup { Device = d, NetNo = network, StNo = station };
			return ReadWordBytes(grp, addr, byteSize);
		}

		private MemoryBuffer ReadWordBytes(SlmpGroup group, int addr, int byteSize)
		{
			// Each full round reads MAX_WORD words and advances the address by that many words.
			// For 4000 bytes, two rounds give 3840 bytes and the last read asks for 80 words.
			AssertExt.assertFalse(byteSize.odd(), $"{nameof(ReadWordBytes)} only support even, arg size:{byteSize}");
			var result = new MemoryBuffer(byteSize);
			int round = byteSize / MAX_BYTE;
			for (int i = 0; i < round; i++)
				result.Append(Read1W(group, addr + i * MAX_WORD, MAX_WORD));
			result.Append(Read1W(group, addr + round * MAX_WORD, (byteSize - result.Length) / 2));
			return result >> 0; //set default Little Big-End 
		}
		private void WriteWordBytes(SlmpGroup grp, int addr, byte[] bs)
		{
			AssertExt.assertFalse(bs.Length.odd(), $"{nameof(WriteWordBytes)} not support odd({bs.Length}) array");
			// Up to 1920 bytes go in one request. Larger arrays go in 1920-byte chunks, with the
			// address advancing 960 words per chunk.
			if (!(bs.Length > MAX_BYTE))
				WriteWordOne(grp, addr, bs);
			else
			{
				var adr = addr;
				foreach (var one in bs.chunk(MAX_BYTE))
				{
					WriteWordOne(grp, adr, one.ToArray());
					adr += MAX_WORD;
				}
			}
		}

		/// <summary>
		/// Command and subcommand codes appended after the header; READ and WRITE_BATCH are
		/// reachable from subclasses.
		/// </summary>
		protected static byte[] READ = 0x0401.shortOf().bsOf();
		protected static byte[] WRITE_BATCH = 0x1401.shortOf().bsOf();
		private readonly static byte[] WRITE_RANDOM = 0x1402.shortOf().bsOf();
		private readonly static byte[] BIT = 0x0001.shortOf().bsOf();
		private readonly static byte[] WORD = 0x0000.shortOf().bsOf();
	}
}
