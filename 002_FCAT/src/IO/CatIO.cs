/*
 * Base for I/O nodes. Output and input sizes are the byte totals that DefdPDO returns for the SM2
 * and SM3 assignments, set when RxPDO and TxPDO run. The lists that DefdPDO fills feed NetDetail.
 * Parameter load and save write the ASCII words "load" or "save" by mailbox to the standard
 * restore and store objects. Subclasses fix sizes, sync-manager setup or mailbox text for
 * particular devices.
 */
using System.Collections.Generic;
using Dalravik;
using Dalravik.Common;
using Dalravik.LINQ;
using Dalravik.Net;
using Dalravik.Utils;
using Dalravik.PLC.CAT;
using PacketDotNet;

namespace FCAT.IO {
  public abstract class CatIO:CatNode {
    
    private readonly List<string> detailRx = new List<string>();
    private readonly List<string> detailTx = new List<string>();
    /// <summary>
    /// These stay 0 until RxPDO or TxPDO has run, so SizeRx and SizeTx read 0 before PDO mapping.
    /// </summary>
    int defdRxBsz;
    int defdTxBsz;
    public override int SizeRx { get { return defdRxBsz; } }
    public override int SizeTx { get { return defdTxBsz; } }
    
    public override string Network {
      get {
        return "I" + NameROM;
      }
    }
    
    public override string NetDetail {
      get {
        // The Rx entries and the Tx entries are each comma-joined, with a '#' between them. For
        // example, Rx [A,B] and Tx [C] give "A,B#C".
        return "{0}#{1}".format(detailRx.join(","), detailTx.join(","));
      }
    }
    
    public override void ParamROM(ParamAction action, ParamType type) {
      // Actions other than Load and Save do nothing.
      switch(action) {
      case ParamAction.Load:
        MbxSetValue(COMMstd.RestoreDefParams.intOf(), type.intOf(), "load".bytesOf((int)Charset.ASCII));
        break;
      case ParamAction.Save:
        MbxSetValue(COMMstd.StoreParams.intOf(), type.intOf(), "save".bytesOf((int)Charset.ASCII));
        break;
      }
    }
    
    public override void RxPDO() {
      this.defdRxBsz = DefdPDO(SM2_PDO, detailRx);
      logger.I("---- RxPDO ({0})byte", defdRxBsz);
    }
    public override void TxPDO() {
      this.defdTxBsz = DefdPDO(SM3_PDO, detailTx);
      logger.I("---- TxPDO ({0})byte", defdTxBsz);
    }
    
    public override void SMEnable() { this.SMEnable23(); }
  }

  public class FasD08B:CatIO {
    public override int SizeRx { get { return 1; } } // 1B
    public override int SizeTx { get { return 1; } } // 1B
    public override void SMEnable() {
      // Checks the EEPROM-derived physical addresses against fixed values. This device puts Tx
      // data on SM0 and Rx data on SM1, not on SM2 and SM3.
      PhyTxSM.assertEqual(0x1000, "E096=1000");
      PhyRxSM.assertEqual(0x0F01, "E098=0F01");
      var tx2D = (EpSM >> 0 >>  4).ReadLeUshort();
      // Only the Rx control bytes get their watchdog bit changed. For any other optWatchdog value,
      // the bit stays as read.
      var rx2D = (EpSM >> 0 >> 12).ReadLeUshort().bs2u();// 6:WatchDog
      switch(optWatchdog) {
      case WdogType.Off:  rx2D[0] &= unchecked((byte)~(1<<6)); break;
      case WdogType.On: rx2D[0] |= (byte)(1<<6); break;
      } 
      // Each sync manager is written only when its fixed size is nonzero.
      if(SizeTx > 0) ch.SendWait(REG._800_SM0.zFpwR(Adp, PhyTxSM.bs2(), SizeTx.bs2(), tx2D.bs2u(), able2b));
      if(SizeRx > 0) ch.SendWait(REG._808_SM1.zFpwR(Adp, PhyRxSM.bs2(), SizeRx.bs2(), rx2D, able2b));
    }
  }
  /// <summary>Ict</summary>
  public class IctD16B:CatIO {
    private const int RX_PDO = 0x1700; //5888
    private const int TX_PDO = 0x1B00; //6912
  }

  /// <summary>Axt</summary>
  public class AxtD16B:CatIO {
    protected override string MbxObjTxt(int id) {
      //not support RxPDOMap 1C12, TxPDOMap 1C13
      return string.Empty;
    }
  }
}
