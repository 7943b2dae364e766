/*
 * Runs an X8 link over TCP. Connect starts CommWorker on a background thread. The worker
 * reconnects while the link is down, and otherwise drains the send queue: it reads groups, writes
 * blocks, runs change checks and handles stop requests. Each request is framed by
 * WriteWithDataLayer with the node numbers, a length and a CRC. Each reply is then read in
 * length-prefixed pieces and its status byte is checked. Every frame takes a sequence number from
 * the shared counter, and all instances share one static CRC table.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Threading;

using Dalravik.Common;
using Dalravik.Callback;
using Dalravik.LINQ;
using Dalravik.Net;
using Dalravik.PLC.Model;
using Dalravik.PLC.Service;
using Dalravik.Utils;

namespace Dalravik.PLC.X8 {
  public class X8Manager : FpcManager {
    /// <summary>
    /// The status byte value that means success. Every other value is turned into text by
    /// GetErrText and raised through Assert.Fail.
    /// </summary>
    private const byte CTRL_BYTE = 0x00;
    /// <summary>
    /// Empty until the first send, then built once and reused by every instance.
    /// </summary>
    private static ushort[] table = new ushort[0];
    private readonly SimpleTcp _sp = new SimpleTcp();
    /// <summary>
    /// Supplies the sequence number written into each request, constructed with the range 0x0001 to
    /// 0x7FFF.
    /// </summary>
    private readonly CycleCounter _cc = new CycleCounter(min: 0x0001, max: 0x7FFF);
    public X8Config Config { get; set; } = new X8Config();

    public X8Manager() { _sp.StateChanged += this._OnLogEnque; }

    public override bool IsConnected => _sp.Connected;

    internal override FpcConfig ChildConfig => Config;

    public override string ToString() => Config.ToString();

    public override void Connect() {
      // The worker starts only when the flag changes to true, so calling Connect again while it is
      // running does not start a second worker.
      if ( _commFlag.TrySetTrue ) {
        base.Connect();
        ThreadContext.Default.start(CommWorker);
      }
    }

    public override void Disconnect() {
      // Clearing the flag ends the worker loop after its current pass.
      if ( _commFlag.TrySetFalse ) {
        _sp.Disconnect();
        base.Disconnect();
      }
    }

    void CommWorker() {
      while ( _commFlag.IsTrue ) {
        try {
          // While disconnected, each pass makes one connect attempt. The continue then rechecks
          // the flag and the connection before the queue is touched.
          if ( !this.IsConnected ) {
            _sp.Connect(Config.IpAddress, Config.Port);
            _sp.ReadTimeout = Timeout;
            if ( this.IsConnected ) this._OnContd();
            continue;  // (!) -> retry connect ASAP
          }

          foreach ( object objDeq in _qSend.Consume() ) {
            if ( objDeq is X8Group ) {
              X8Group g = objDeq as X8Group;
              this.ReadBitOrWordGroup(g);
            } else if ( objDeq is Block ) {
              Block block = objDeq as Block;
              this.WriteOneBlock(block);
            } else if ( objDeq is QoChgdChk) {
              this._ChgdChkWordsBits();
            } else if ( objDeq is QoStop ) {
              logger.I("XnetTcp disconnect req.:{0}", Config.Id);
              _sp.CleanupCore();
              break;
            } else
              Assert.Fail("Unknown queue object");
          }
        }
        catch ( System.IO.IOException ex ) {
          this._OnDiscontd();
          _sp.CleanupIOEx(ex);
          MonitorExt.wait(TimeSpan.FromSeconds(1));  // Avoid flooding log
        }
        catch ( Exception ex ) {
          // Any other exception is logged and the loop goes on.
          logger.E(ex);
        }
      }
    }

    void WriteOneBlock(Block block) {
      if ( block.IsBit)
        this.WriteOneBit(block as X8BitBlock);
      else
        this.WriteOneWord(block as X8WordBlock);

      // Runs only if the write above returned without throwing.
      this._OnWrote(block);
    }

    void WriteOneWord(X8WordBlock block) {
      var grp = block.Group as X8Group;
      var req = MakeWriteWord(block, grp);
      this.WriteWithDataLayer(req);

      // Reads the reply in pieces: 5 bytes, a length byte, that many bytes, then two 2-byte
      // fields. It then rewinds and checks the byte after the first five.
      var res = new MemoryBuffer(16);
      res.Append(_sp.Read(5));
      var len = (int) _sp.Read(1)[0];
      res.Append(len);
      res.Append(_sp.Read(len));
      res.Append(_sp.Read(2));
      res.Append(_sp.Read(2));

      // Check ERR
      res.PosBegin();
      res.ReadBytes(5);
      var ctrl = res.ReadByte();
      res.ReadLeShort(); // SRC NODE, DEST NODE
      if ( ctrl != CTRL_BYTE ) {
        var ext = res.ReadByte();
        var err = this.GetErrText(ctrl, ext);
        Assert.Fail("Write word Err {0}:{1}", ctrl, err);
      }
    }

    void WriteWithDataLayer(MemoryBuffer pre) {
      // The frame is destination node, source node, a reserved zero, the PDU length, then the PDU.
      // A little-endian CRC16 is computed over all of those bytes and appended after them.
      var req = new MemoryBuffer(pre.Length + 10);
      req.Append(Config.DestNodeNo);
      req.Append(Config.SrcNodeNo);
      req.Append(new byte[] { 0x00 });  // Reserved
      req.Append(pre.Length);
      req.Append(pre.ToBytes);
      if ( X8Manager.table.Length < 1 ) X8Manager.table = ChksumUtils.Crc16GenTable(0xA001);
      var crc = ChksumUtils.Crc16IBM(X8Manager.table, 0, req.ToBytes);
      req.AppendLeUshort(crc);
      _sp.Send(req.ToBytes);
    }

    MemoryBuffer MakeWriteWord(X8WordBlock block, X8Group grp) {
      var req = new MemoryBuffer(128);
      req.Append(0x02);
      req.Append(0x00);
      req.AppendLeUshort(_cc.Next);
      req.Append(0x97);
      // The byte count is two bytes per word, so a Point of 3 sends 6.
      req.Append(block.Point * 2);
      req.Append(grp.DataTableNo);
      req.Append(block.Device.Code);
      req.Append(0xFF);
      req.AppendLeUshort(block.Address);
      req.Append(0x00);
      req.Append(0xFF, 0xFF);
      req.Append(block.Encode);
      return req;
    }

    /// <summary>
    /// Builds the bit write. The byte count is fixed at 2, followed by a 16-bit mask with only
    /// BitIndex set and a value word that is 0xFFFF for on or 0 for off. For BitIndex 9, the
    /// BitArray copy gives the mask bytes 00 02. BitIndex must be between 0 and 15, or the BitArray
    /// indexer throws.
    /// </summary>
    MemoryBuffer MakeWriteBit(X8BitBlock block, X8Group grp) {
      var req = new MemoryBuffer(128);
      req.Append(0x02);
      req.Append(0x00);
      req.AppendLeUshort(_cc.Next);
      req.Append(0x97);
      req.Append(0x02);
      req.Append(grp.DataTableNo);
      req.Append(block.Device.Code);
      req.Append(0xFF);
      req.AppendLeUshort(block.Address);
      req.Append(0x00);

      var bitmask = new BitArray(16);
      bitmask[block.BitIndex] = true;
      byte[] maskByte = new byte[2];
      bitmask.CopyTo(maskByte, 0);
      req.Append(maskByte);
      req.AppendLeUshort(block.IsBitOn ? 0xFFFF : 0);
      return req;
    }

    /// <summary>
    /// Builds the read request for one Peken: a byte count of Point*2, the group's table number,
    /// its device code and the start address, with no data.
    /// </summary>
    MemoryBuffer MakeXnetPeken(X8Group grp, Peken pek) {
      var req = new MemoryBuffer(64);
      req.Append(0x02);
      req.Append(0x00);
      req.AppendLeUshort(_cc.Next);
      req.Append(0x94);
      req.Append(pek.Point * 2);
      req.Append(grp.DataTableNo);
      req.Append(grp.Device.Code);
      req.Append(0xFF);
      req.AppendLeUshort(pek.Address);
      req.Append(0x00);
      return req;
    }

    void WriteOneBit(X8BitBlock block) {
      var grp = block.Group as X8Group;
      var req = MakeWriteBit(block, grp);
      this.WriteWithDataLayer(req);

      var res = new MemoryBuffer(16);
      res.Append(_sp.Read(5));
      var len = (int) _sp.Read(1)[0];
      res.Append(len);
      res.Append(_sp.Read(len));
      res.Append(_sp.Read(2));
      res.Append(_sp.Read(2));

      // Check ERR
      res.PosBegin();
      res.ReadBytes(5);
      var sts = res.ReadByte();
      res.ReadLeShort();  // SRC|DEST NODE
      if ( !sts.Equals(X8Manager.CTRL_BYTE) ) {
        var ext = res.ReadByte();
        var err = GetErrText(sts, ext);
        Assert.Fail("Read Err {0}:{1}", sts, err);
      }
    }

    void ReadBitOrWordGroup(X8Group grp) {
      var watch = QuickWatch.StartNew();
      // Starts from the length that was stored at the end of the previous read of this group.
      var bufSet = (MemoryBuffer) grp.OptimizedBufSize;

      foreach ( Peken pek in grp.PekenList ) {
        // Bridge memory gap
        var gap = (pek.Address - grp.FromAddress) * 2 - bufSet.Length;
        bufSet.Append(new byte[gap]);

        var req = MakeXnetPeken(grp, pek);
        this.WriteWithDataLayer(req);

        var resp = new MemoryBuffer(256);
        resp.Append(_sp.Read(3));
        var len = (int) _sp.Read(1)[0];
        resp.Append(len);
        resp.Append(_sp.Read(len));
        resp.Append(_sp.Read(2));
        
        // Read Payload
        resp.PosBegin();
        resp.ReadBytes(5);
        var ctrl = resp.ReadByte();
        resp.ReadLeShort(); // SRC NODE, DEST NODE
        if ( !ctrl.Equals(CTRL_BYTE) ) {
          var ext = resp.ReadByte();
          var err = GetErrText(ctrl, ext);
          Assert.Fail("Read Err {0}:{1}", ctrl, err);
        }

        // The data follows the status and node bytes and is Point*2 bytes long.
        var payload = resp.ReadBytes(pek.Point * 2);
        bufSet.Append(payload);
      }

      // Passes the elapsed time for the whole group to the slow-PLC check.
      CatchSlowPLC(watch, grp, Config.Id);
      grp.OptimizedBufSize = bufSet.Length;
      var cache = bufSet.ToBytes;

      // Disect for bit | word array
      if ( grp.IsBit ) {
        foreach ( BitBlock block in grp.BlockList ) {
          // Each word is two bytes, and upper-half bits sit in the second byte. For example,
          // Address 102 with FromAddress 100 and an upper bit gives index 5. ValueChgd is set only
          // when the stored byte differs from the new one.
          var arrIdx = block.Address - grp.FromAddress;
          arrIdx *= 2;  // byte array
          if ( block.BitIdxUpper )
            arrIdx++;

          byte byte4bits = cache[arrIdx].bitMaskIsSet(block.BitIdx_07) ? (byte) 0x01 : (byte) 0x00;
          block.ValueChgd = !(block.Byte == byte4bits);
          block.Byte = byte4bits;
        }
      }
      else {
        foreach ( WordBlock block in grp.BlockList ) {
          var idx = (block.Address - grp.FromAddress) * 2;
          // Copies Point*2 bytes from the word's offset for the block to decode.
          var payload = cache.copy(idx, block.Point * 2);
          block.Decode(payload);
        }
      }

    }

    /// <summary>
    /// Turns a status code into text. 0x00 gives an empty string, and 0xF0 uses the extended byte
    /// for the detail. Codes that are not listed fall back to generic "Unk" text.
    /// </summary>
    string GetErrText(byte code, byte ext) {
      switch(code) {
        case 0x00:  // no err
          return string.Empty;
        case 0x10:
          return "Illegal format";
        case 0x20:
          return "Unsupported command";
        case 0x30:
          return "Bad parameter";
        case 0x40:
          return "Bad address";
        case 0x50:
          return "Command protection";
        case 0xF0:
          switch ( ext ) {
            case 0x01:
              return "Access denied";
            case 0x02:
              return "Cannot do";
            case 0x03:
              return "Resource not avaiable";
            case 0x04:
              return "Command can't be executed";
            case 0x05:
              return "Integrity fault";
            case 0x11:
              return "Invalid parameter";
            case 0x12:
              return "Fail processing code";
            case 0x21:
              return "Insufficient size";
            case 0x22:
              return "Data Table open by another node";
            case 0x23:
              return "Program owned by another node";
            default:
              return $"Unk F0 Ext({ext:X2}) STS error";
          }
      }

      return "Unk error";
    }
  }
}
