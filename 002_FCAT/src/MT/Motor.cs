/*
 * Drives servo nodes through CiA 402 objects. PDO mapping turns lists of hex object IDs into
 * mailbox writes that fill the SM2 and SM3 assignments and the PDO map objects, adding up byte
 * sizes on the way. Motion commands set bits of control word 6040 in the output image MapYe and
 * choose the mode through the last output byte of MapYc. They pace their steps by waiting for
 * cycle ends, which OnAfterLWRD signals. Status bits come from MapXe. Most motion methods are
 * synchronized, and an atomic flag allows only one jog at a time. MotorLsH and MotorYas supply the
 * ID lists, group sizes and object overrides.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

using Dalravik;
using Dalravik.Common;
using Dalravik.LINQ;
using Dalravik.PLC.CAT;
using Dalravik.Utils;
using Dalravik.Net;
using PacketDotNet;

namespace FCAT.MT {
  public abstract class Motor:CatNode {
  
    public override string Network {
      get {
        return "M" + (NameROM.empty() ? NameType : NameROM);
      }
    }
  
    /// <summary>
    /// Maps each CANstd member's value, as four uppercase hex digits such as "6040", to the member.
    /// The PDO mappers look IDs up here, so an ID with no member throws KeyNotFoundException.
    /// </summary>
    private static readonly Dictionary<string, CANstd> cia402 = new Dictionary<string, CANstd>();
    static Motor() {
      Enum.GetNames(typeof(CANstd)).each(x => {
        CANstd stdId;
        // A name taken from GetNames always parses, so the result is not checked.
        Enum.TryParse(x, out stdId);
        cia402[stdId.intOf().ToString("X4")] = stdId;
      });
    }
    
    public sealed override void SMEnable() { this.SMEnable23(); }
    
    private TimeSpan _30s = TimeSpan.FromSeconds(30);
    
    /// <summary>
    /// Read once when the type is initialised, with PP as the default. Jog uses it to choose JogPP
    /// or JogPV.
    /// </summary>
    static JogMode optJogMode = EnumUtils.Chg<JogMode>(OptName.JogMode.option(JogMode.PP.ToString()));
  
    /// <summary>
    /// Set while a jog runs, so a second Jog call returns at once rather than overlapping it.
    /// </summary>
    private readonly AtomicBool _jogging = AtomicBool.Create();
    
    /// <summary>
    /// Jogs wait on this, and Jog(0) wakes them so they stop before the 30 s limit.
    /// </summary>
    private readonly Lockable jogOff = new Lockable();
    
    /// <summary>
    /// Signalled at each cycle end by OnAfterLWRD. WaitLWRD counts these signals.
    /// </summary>
    private readonly Lockable lwrd = new Lockable();
    
    /// <summary>
    /// Distance a PP jog adds to or subtracts from the current position.
    /// </summary>
    private const int ppjd = 1000000;
    /// <summary>
    /// Bit indexes into control word 6040. Indexes below 8 are in the first byte at FmRxAddr, and 8
    /// and up are in the byte after it.
    /// </summary>
    private const int SWCH0 = 0;
    private const int VOLT1 = 1;
    private const int QSTP2 = 2;
    private const int OPRT3 = 3;
    protected const int NSTP4 = 4;
    private const int IMMD5 = 5;
    private const int ABS6 = 6;
    private const int FALT7 = 7;
    private const int HALT8 = 8;
    private const int SETP9 = 9;
    
      /// <summary>
      /// Built up from 0 by MapRxPDO as each entry is mapped.
      /// </summary>
      int rxsize;
    public override int SizeRx { get { return rxsize; } }
    /// <summary>
    /// The list must start with 6040 and end with 6060, because On__6040 writes at FmRxAddr and
    /// CmdMode writes the last output byte.
    /// </summary>
    protected void MapRxPDO(string[] rxpdos, int grpsz=10) {
      rxpdos.First().assertEqual("6040", "First RxPDO=6040");
      rxpdos.Last().assertEqual("6060", "Last RxPDO=6060");
      
      // Each chunk of up to grpsz IDs becomes one PDO object at RX_PDO0 plus its chunk number. For
      // example, 7 IDs with grpsz 10 give a single object.
      var grps = rxpdos.chunk(grpsz);
      
      // The assignment count is set to 0 before any entry changes and to the group count only
      // after every group is mapped.
      MbxSetValue(SM2_PDO, 0, new byte[1]); // #SM2:PDO
      var grp0 = 0;
      foreach(var grp in grps) {
        var grpId = RX_PDO0 + grp0;
        MbxSetValue(SM2_PDO, grp0 + 1, grpId.bs2());
        MbxSetValue(grpId, 0, new byte[1]); // Clear PDO sub[0]
        grp.each((x, idx) => {
          // Entry sizes are 1 byte for 6060 and 6098, 2 for 6040, 6071 and 60B2, and 4 otherwise.
          // The default list 6040,607A,6081,6083,6084,60FF,6060 totals 2+4*5+1 = 23 bytes.
          var sdoSize = SIZE.Wd2;
          var stdId = cia402[x];
          var subidx = 0;
          switch(stdId) {
          case CANstd._0x6060: // operation mode
          case CANstd._0x6098:
            sdoSize = SIZE.Byte;
            rxsize += 1;
            break;
          case CANstd._0x6040: // Control Word
          case CANstd._0x6071:
          case CANstd._0x60B2:
            sdoSize = SIZE.Wd1;
            rxsize += 2;
            break;
          default:
            rxsize += 4;
            break;
          }
          // 60FE is mapped at sub-index 1, unlike every other entry, which uses 0.
          if(stdId == CANstd._0x60FE) {
            subidx = 1;
          }
          // Entries start at sub-index 1, because sub-index 0 holds the count.
          MbxSetValue(grpId, idx+1, sdoSize.pdo(stdId, subidx));
        });
        // The count is written last, after all of this group's entries.
        MbxSetValue(grpId, 0, new byte[]{(byte)grp.Count});
        ++grp0;
      }
      MbxSetValue(SM2_PDO, 0, new byte[]{(byte)grps.Count()}); // #SM2:PDO
    }
  
    int txsize;
    public override int SizeTx { get { return txsize; } }
    protected void MapTxPDO(string[] txpdos, int grpsz=10) {
      // Only the first ID is checked, because the status bits are read at TxAddr.
      txpdos.First().assertEqual("6041", "First TxPDO=6041");
      
      var grps = txpdos.chunk(grpsz);
      
      MbxSetValue(SM3_PDO, 0, new byte[1]); // #SM3:PDO
      var grp0 = 0;
      foreach(var grp in grps) {
        var grpId = TX_PDO0 + grp0;
        MbxSetValue(SM3_PDO, grp0 + 1, grpId.bs2());
        MbxSetValue(grpId, 0, new byte[1]);
        grp.each((x, idx) => {
          // Entry sizes are 1 byte for 6061, 2 for 6041, 603F and 6077, and 4 otherwise. The
          // default list 6041,6064,606C,6077,603F totals 2+4+4+2+2 = 14 bytes.
          var sdoSize = SIZE.Wd2;
          var stdId = cia402[x];
          var subidx = 0;
          switch(stdId) {
          case CANstd._0x6061:
            sdoSize = SIZE.Byte;
            txsize += 1;
            break;
          case CANstd._0x6041:
          case CANstd._0x603F:
          case CANstd._0x6077:
            sdoSize = SIZE.Wd1;
            txsize += 2;
            break;
          default:
            txsize += 4;
            break;
          }
          MbxSetValue(grpId, idx+1, sdoSize.pdo(stdId, subidx));
        });
        MbxSetValue(grpId, 0, new byte[]{(byte)grp.Count});
        ++grp0;
      }
      
      MbxSetValue(SM3_PDO, 0, new byte[]{(byte)grps.Count()}); // #SM3:PDO
    }
  
    public override void ParamROM(ParamAction action, ParamType type) {
      switch(action) {
      case ParamAction.Load:
        MbxSetValue(COMMstd.RestoreDefParams.intOf(), type.intOf(), "load".bytesOf((int)Charset.ASCII));
        break;
      case ParamAction.Save:
        MbxSetValue(COMMstd.StoreParams.intOf(), type.intOf(), "save".bytesOf((int)Charset.ASCII));
        break;
      }
    }
    
    public override void CopyLwrC2E() {
      // Copies every output byte except the first two (control word 6040) from MapYc to MapYe, so
      // bits set in MapYe by On__6040 and Off_6040 are kept. With SizeRx 23, this copies 21 bytes.
      Array.Copy(MapYc, WdrCat0*2+2, MapYe, FmRxAddr+2, SizeRx-2);
    }
    
    public override void OnAfterOP() {
      base.OnAfterOP();
      Off_6040(FALT7);   // MOTOR_FAULT_RESET
    }
    
    public virtual void Jog(int action) {
      if(optJogMode == JogMode.PP) {
        this.JogPP(action);
      } else {
        this.JogPV(action, offsetWdr:5);
      }
    }
    
    /// <summary>
    /// Velocity jog. Overwrites 12 bytes at word WdrCat0+offsetWdr and runs in PV mode until Jog(0)
    /// or 30 s. It then zeroes the jog value, waits, switches back to PP and restores the saved 12
    /// bytes.
    /// </summary>
    protected void JogPV(int action, int offsetWdr) {
      if(action == 0) {
        jogOff.notifyAll();
        return;
      }
      if(!_jogging.TrySetTrue) return;
      try {
        var pos = (WdrCat0+offsetWdr)*2;
        var vel = MapYc.copy(pos, 12); // Vel, Acc, Dec
        // The jog speed is the magnitude of the 4-byte value at offset 8. The values at offsets 0
        // and 4 become speed/0.3 (300 gives 1000). Offset 8 gets +speed for action 1 and -speed
        // for any other nonzero action.
        var jt = vel.copy(8, 4).int32().abs();
        
        var g90r = (jt/0.3).intOf().bs4();
      
        g90r.copyTo(MapYc,pos);
        g90r.copyTo(MapYc,pos+4);
        if(action == 1) {
          jt.bs4().copyTo(MapYc,pos+4+4);
        } else {
          (-jt).bs4().copyTo(MapYc,pos+4+4);
        }
        HaltOFF();
        CmdMode = MotorMode.PV; // 3
        jogOff.wait(_30s);
        // The zero value is in place before the mode changes back to PP.
        0.bs4().copyTo(MapYc,pos+4+4);
        310.wait();
        CmdMode = MotorMode.PP; // 1
        vel.copyTo(MapYc,pos);
      } finally {
        // Cleared in finally, so an exception cannot leave the flag set and block later jogs.
        _ = _jogging.TrySetFalse;
      }
    }
    
    /// <summary>
    /// Position jog. The target is the current position, read from MapXc at word WdrCat0+wdrTp,
    /// plus or minus ppjd; 5,000,000 becomes 6,000,000 for action 1. After a wake or 30 s, the
    /// drive is halted and the target is reset to the current position.
    /// </summary>
    protected void JogPP(int action, int wdrTp=1) {
      if(action == 0) {
        jogOff.notifyAll();
        return;
      }
      if(!_jogging.TrySetTrue) return;
      try {
        var pos1 = (WdrCat0+wdrTp)*2;
        var pos2 = (WdrCat0+wdrTp)*2;
        var pos = MapXc.copy(pos1, 4).int32();
        // Any nonzero action other than 1 jogs in the negative direction.
        pos = action == 1? pos+ppjd: pos-ppjd;
        pos.bs4().copyTo(MapYc,pos2);
        MoveToOvd();
        jogOff.wait(_30s);
        HaltON();
        MapXc.copy(pos1,4).copyTo(MapYc,pos2);
      } finally {
        _ = _jogging.TrySetFalse;
      }
    }
    
    /// <summary>
    /// If a fault is active, pulses the fault reset and then waits up to 1000 cycle ends for Faulty
    /// to drop. It then builds the 6040 sequence: voltage and quick-stop on with bit 6 off, and
    /// after two cycles switch-on and enable operation.
    /// </summary>
    public void ServoON() {
      if(Faulty) {
        FaultRst();
        100.wait();
        for(var retry =0; retry<1000 && Faulty; ++retry) {
          WaitLWRD(1);
        }
      }
      // Clears bits 0 to 7 only. The halt bit in the second byte keeps its value.
      MapYe[FmRxAddr] = 0;
      On__6040(VOLT1);
      On__6040(QSTP2);
      Off_6040(ABS6);
      // Two cycle ends: the cycle running now may have taken the outputs before the shutdown
      // pattern was set, so only the next one surely carries it.
      WaitLWRD(2);
    
      On__6040(SWCH0); 
      On__6040(OPRT3); 
    }
    
    public void ServoOFF() {
      Off_6040(SWCH0);
      Off_6040(VOLT1);
      Off_6040(OPRT3);
    }
    
    public void FaultRst() {
      //6040 = 128(7)
      On__6040(FALT7);
      // Holding the reset bit through two cycle ends ensures that at least one full cycle carries
      // it before it is cleared.
      WaitLWRD(2);
      Off_6040(FALT7);
    }
    
    /// <summary>
    /// Homing in HM mode: halt is cleared, new-setpoint bit 4 is held low for two cycles and then
    /// high for two, so the drive sees a 0-to-1 edge before the bit drops.
    /// </summary>
    [MethodImplAttribute(MethodImplOptions.Synchronized)]
    public virtual void Home() {
      //6060 = 6 
      CmdMode = MotorMode.HM;
      HaltOFF();
      Off_6040_MOVE4_W2();
      On__6040_MOVE4_W2_Off();
    }
  
    public override void OnAfterLWRD() {
      lwrd.notifyAll();
    }
    
    /// <summary>
    /// Waits for count cycle-end signals, each bounded by one minute. A count of 0 or less returns
    /// at once.
    /// </summary>
    protected void WaitLWRD(int count) {
      while(count-->0) {
        lwrd.wait(TimeSpan.FromMinutes(1));
      }
    }
    
    /// <summary>
    /// The byte is FmRxAddr for indexes below 8 and FmRxAddr+1 for 8 and up. The mask comes from
    /// ONs at the same index, and Off_6040 uses OFFs the same way.
    /// </summary>
    protected void On__6040(byte bitIdx) {
      var addr = FmRxAddr;
      addr += bitIdx<8?0:1;
      MapYe[addr]|= ONs[bitIdx];
    }
    private void Off_6040(byte bitIdx) {
      var addr = FmRxAddr;
      addr += bitIdx<8?0:1;
      MapYe[addr]&= OFFs[bitIdx];
    }
  
    /// <summary>
    /// First TxPDO and RxPDO map objects. Group n of a mapping uses this value plus n.
    /// </summary>
    protected int TX_PDO0 = COMMstd.TxPDO1.intOf(); //0x1A00;
    protected int RX_PDO0 = COMMstd.RxPDO1.intOf(); //0x1600;
    void On__6040_MOVE4_W2_Off() {
      On__6040(NSTP4);
      WaitLWRD(2);
      Off_6040(NSTP4);
    }
    protected void Off_6040_MOVE4_W2() {
      Off_6040(NSTP4);
      WaitLWRD(2);
    }
    /// <summary>
    /// Sets halt bit 8 in the second control-word byte. HaltOFF clears it and is the one that
    /// subclasses may override.
    /// </summary>
    [MethodImplAttribute(MethodImplOptions.Synchronized)]
    public void HaltON(){
      On__6040(HALT8);
    }
    public virtual void HaltOFF(){
      Off_6040(HALT8);
    }
    
    /// <summary>
    /// Single-setpoint PP move: new-setpoint low for two cycles, immediate bit 5 and bit 9 cleared,
    /// halt off, then new-setpoint high for two cycles and low again.
    /// </summary>
    [MethodImplAttribute(MethodImplOptions.Synchronized)]
    public void MoveOne() {
      //6060 = 1 
      CmdMode = MotorMode.PP;
      Off_6040_MOVE4_W2();
      Off_6040(IMMD5);
      HaltOFF();
      Off_6040(SETP9);
      On__6040_MOVE4_W2_Off();
    }
  
    /// <summary>
    /// Immediate PP move with bit 5 on. If an old set-point acknowledge is still set, it pulses
    /// new-setpoint and waits up to 5 cycles for the acknowledge to clear, and the assert requires
    /// it cleared. It then raises new-setpoint and waits up to 10 cycles for the acknowledge before
    /// dropping the bit.
    /// </summary>
    [MethodImplAttribute(MethodImplOptions.Synchronized)]
    public void MoveToOvd() {
      //6060 = 1
      CmdMode = MotorMode.PP;
      Off_6040(NSTP4);
      WaitLWRD(1);
      HaltOFF();
      On__6040(IMMD5);
      if(SetPtAckPP) {
        Off_6040(SETP9);
        On__6040(NSTP4);
        WaitLWRD(2);
        Off_6040(NSTP4);
        WaitSetPtOff(5);
      }
      SetPtAckPP.assertFalse("!SetPtAck fail");
      On__6040(NSTP4);
      WaitSetPtOn(10);
      Off_6040(NSTP4);
    }
    /// <summary>
    /// Returns as soon as the acknowledge bit drops, or after count cycle ends.
    /// </summary>
    private void WaitSetPtOff(int count){
      for(var retry =0; retry < count && SetPtAckPP; ++retry) {
        WaitLWRD(1);
      }
    }
    private void WaitSetPtOn(int count){
      for(var retry =0; retry < count && !SetPtAckPP; ++retry) {
        WaitLWRD(1);
      }
    }
    /// <summary>
    /// Same steps as MoveOne, except that bit 9 is set, not cleared.
    /// </summary>
    [MethodImplAttribute(MethodImplOptions.Synchronized)]
    public void Move2nd() {
      //6060 = 1
      CmdMode = MotorMode.PP;
      Off_6040_MOVE4_W2();
      Off_6040(IMMD5);
      HaltOFF();
      On__6040(SETP9);
      On__6040_MOVE4_W2_Off();
    }
  
    /// <summary>
    /// Reads 6502 (4 bytes at body offset 12) and logs the mode names for its set bits, with bits 8
    /// and 9 giving CSV and CST. For example, 0x25 logs "PP,PV,HM" once CutEnd has removed the
    /// trailing comma.
    /// </summary>
    public void SuptModes() {
      var supModes = MbxGetValue(CANstd._0x6502, 0)
        .BodyRd.copy(12, 4).int32();
      Ztring zstr = 128;
      if(supModes.bitAndEq(0x00000001)) {
        zstr.Add("PP,");
      }
      if(supModes.bitAndEq(0x00000002)) {
        zstr.Add("VI,");
      }
      if(supModes.bitAndEq(0x00000004)) {
        zstr.Add("PV,");
      }
      if(supModes.bitAndEq(0x00000008)) {
        zstr.Add("TQ,");
      }
      if(supModes.bitAndEq(0x00000020)) {
        zstr.Add("HM,");
      }
      if(supModes.bitAndEq(0x00000040)) {
        zstr.Add("IP,");
      }
      if(supModes.bitAndEq(0x00000080)) {
        zstr.Add("CSP,");
      }
      if((supModes >> 8).bitAndEq(0x01)) {
        zstr.Add("CSV,");
      }
      if((supModes >> 8).bitAndEq(0x02)) {
        zstr.Add("CST,");
      }
      logger.I("{0}{1} drive mode [{2}]",  NameType, VendorProdVer, zstr.CutEnd(1));
    }

    /// <summary>
    /// Read from the low byte of status word 6041 at TxAddr.
    /// </summary>
    bool SwitchOn => MapXe[TxAddr].bitAndEq(0x02); // bit1 = 1<<1
    bool OpEnabled => MapXe[TxAddr].bitAndEq(0x04); // bit2 = 1<<2
    bool Faulty => MapXe[TxAddr].bitAndEq(0x08); // bit3 = 1<<3
    
    // #TxPDO 6041.10
    bool TgtRchdPP => MapXe[TxAddr+1].bitAndEq(0x04); // bit2 #TgtRchdPP #p159 
    /// <summary>
    /// Getters that share a bit read the same value. Which meaning applies depends on the active
    /// mode.
    /// </summary>
    bool TgtRchdPV => MapXe[TxAddr+1].bitAndEq(0x04); // bit2 #TgtRchdCSP/#TgtReachedPV
    bool SetPtAckPP => MapXe[TxAddr+1].bitAndEq(0x10); // bit4
    bool HomeAttd => MapXe[TxAddr+1].bitAndEq(0x10); // bit4
    bool ValidValueCST => MapXe[TxAddr+1].bitAndEq(0x10); // bit4
    bool HomeError => MapXe[TxAddr+1].bitAndEq(0x20); // bit5
    
    // #RxPDO 6040.80 
    bool CmdNewSetOn4 => MapYe[FmRxAddr].bitAndEq(0x10); // bit4 #NewSetpoint/#HomeStart
    protected bool CmdHaltOn8 => MapYe[FmRxAddr+1].bitAndEq(0x01); // bit8
    
    /// <summary>
    /// The mode byte is the last output byte in MapYc, which is why MapRxPDO requires 6060 last.
    /// With WdrCat0 10 and SizeRx 23, it writes index 10*2+23-1 = 42.
    /// </summary>
    protected MotorMode CmdMode {
      set {
        //6060 = 0x01:PP, 0x03:PV, 0x6:Home ... 
        MapYc[WdrCat0*2+SizeRx-1] = (byte)value;
      }
    }
  }

  public class MotorLsH:Motor {
    
    /// <summary>
    /// Read once from options, with defaults, and uppercased so they match the X4 keys of cia402.
    /// </summary>
    static string[] optRxpdoIds = OptName.RxPDOsLsH.option("6040,607A,6081,6083,6084,60FF,6060").ToUpper().split(",");
    static string[] optTxpdoIds = OptName.TxPDOsLsH.option("6041,6064,606C,6077,603F").ToUpper().split(",");
    public override string NetDetail {
      get {
        return "{0}#{1}".format(optRxpdoIds.join(","), optTxpdoIds.join(","));
      }
    }
    
    public override void RxPDO() {
      this.MapRxPDO(optRxpdoIds);
    }
    public override void TxPDO() {
      this.MapTxPDO(optTxpdoIds);
    }
    
    /// <summary>
    /// Sends SizeRx bytes of MapYe, starting at FmRxAddr, as one logical write before OP.
    /// </summary>
    public override void OnBeforeOP() {
      ch.SendWait(FmRxAddr.zLwR(MapYe.copy(FmRxAddr, SizeRx)));
    }
    
    /// <summary>
    /// Redirects object 607E to 0x2004 for this drive. Every other ID is returned unchanged.
    /// </summary>
    public override int MbxIdOverride(int id) {
      switch((CANstd)id) {
      case CANstd._0x607E: // bug fix for #LSH
        return 0x2004;
      default: 
        return id;
      }
    }
    
    /// <summary>
    /// Unlike the base Home, this leaves new-setpoint bit 4 set after raising it, with no wait and
    /// no clear.
    /// </summary>
    [MethodImplAttribute(MethodImplOptions.Synchronized)]
    public override void Home() {
      //6060 = 6 
      CmdMode = MotorMode.HM;
      HaltOFF();
      Off_6040_MOVE4_W2();
      On__6040(NSTP4);
    }
  }

  public class MotorYas:Motor {
    
    static string[] optRxpdoIds = OptName.RxPDOsYas.option("6040,607A,6081,6083,6084,60FF,6060").ToUpper().split(",");
    static string[] optTxpdoIds = OptName.TxPDOsYas.option("6041,6064,606C,6077,603F").ToUpper().split(",");
    public override string NetDetail {
      get {
        return "{0}#{1}".format(optRxpdoIds.join(","), optTxpdoIds.join(","));
      }
    }
    
    /// <summary>
    /// With groups of 8, the default 7 IDs still fit in one PDO object.
    /// </summary>
    public override void RxPDO() {
      this.MapRxPDO(optRxpdoIds, grpsz:8);
    }
    public override void TxPDO() {
      this.MapTxPDO(optTxpdoIds, grpsz:8);
    }
    
    public override void PhyAddrEprom() {
      PhyRxSM = 0x1100; // 4352 #EtherCAT communication area#p38 
      PhyTxSM = 0x1400; // 5120 #EtherCAT communication area#p38  
    }
    
    /// <summary>
    /// 607E goes to 0x2000 here, where MotorLsH uses 0x2004.
    /// </summary>
    public override int MbxIdOverride(int id) {
      switch((CANstd)id) {
      case CANstd._0x607E:
        return 0x2000;
      default: 
        return id;
      }
    }
  }
}
