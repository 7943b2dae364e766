/*
 * Manages one OPC server connection and a set of named bit and word blocks kept in insertion
 * order. Blocks are loaded from an INI file or added directly, and each is numbered with its
 * position as the client handle. Connect then adds one group and one item per block and stores the
 * server handles that come back. Data changes, writes, errors and connect events become queue
 * objects, and a consumer started in the constructor turns them into the public events. _commFlag
 * keeps at most one connect task alive, and a server shutdown tears everything down and starts a
 * reconnect.
 */
using Dalravik.Callback;
using Dalravik.Common;
using Dalravik.Concurrent;
using Dalravik.LINQ;
using Dalravik.Logging;
using Dalravik.OPC.Common;
using Dalravik.OPC.Data;
using Dalravik.OPC.Data.Event;
using Dalravik.OPC.Event.Data;
using Dalravik.OPC.Interface;
using Dalravik.OPC.Model;
using Dalravik.PLC;
using Dalravik.Utils;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;


namespace Dalravik.OPC {

    public class OpcManager {

        private static readonly Logger logger = Logger.GetLogger();

        /// <summary>
        /// Every event goes through this queue to _PullQueue. A null item is the end signal that
        /// Dispose sends.
        /// </summary>
        private TsQueue<QueueObject> _qEvt = new TsQueue<QueueObject>(int.MaxValue);
        /// <summary>
        /// Keyed by block name, but also read by integer position. Data-change lookup, AddItems
        /// results and RemoveItems errors all rely on position i matching client handle i.
        /// </summary>
        private OrderedDictionary mapBlock = new OrderedDictionary();
        private OpcServerList serverList = new OpcServerList();
        /// <summary>
        /// Set when a connect task starts or Connect succeeds, and cleared by Disconnect or a server
        /// shutdown. While it is set, further connect requests start nothing.
        /// </summary>
        private readonly AtomicBool _commFlag = AtomicBool.Create(); 

        /// <summary>
        /// _PullQueue is handed to ThreadContext.Default.start here, so events queued from any
        /// thread are raised by that consumer and not by the COM callback or the writer.
        /// </summary>
        public OpcManager() {
            Config = new OpcConfig();
            OpcServer = new OpcServer();
            ThreadContext.Default.start(_PullQueue);
            OpcServer.ShutdownRequested += _OnOpcServerShutdownRequested;
        }

        public OpcServer OpcServer { get; private set; }
        public OpcGroup OpcGroup { get; private set; }

        private void AddGroup() {
            // Only one group is allowed. The teardown method sets OpcGroup back to null, which is
            // what lets a later Connect pass this assertion.
            Assert.IsNull(OpcGroup, "Only one opc group support");
            OpcGroup = OpcServer.AddGroup(
                Config.GroupName,
                true,  //bActive
                Config.UpdateRateMills 
            );
        }

        private bool AddItems() {
            if (OpcGroup == null) {
                logger.E("OpcGroup is null, may be connect fail");
                return false;
            }

            //  add items
            var definitions = new List<OPCItemDef>();
            foreach (OpcBlock block in mapBlock.Values) {                
                // The group name is joined to the block name with no separator. For example, group
                // "Ch1.Dev1." and block "Tag1" give "Ch1.Dev1.Tag1", while the "-" group gives
                // just "Tag1".
                string gpString = Config.GroupName.Equals(OpcConfig.DEFAULT_GROUP_NAME) ? string.Empty : Config.GroupName;
                var def = new OPCItemDef(
                    gpString + block.Name,
                    true,  //Activate the item immediately after create-add
                    block.HandleClient,
                    VarEnum.VT_EMPTY
                );
                definitions.Add(def);
            }

            OPCItemResult[] results;
            bool success = OpcGroup.AddItems(definitions.ToArray(), out results);
            // A false result fails this assertion, which throws into Connect's catch and tears the
            // connection down again.
            Assert.IsTrue(success, "OPC add items fail, check tag name in opc server");
            // Results come back in definition order, which is mapBlock order, so result i belongs
            // to the block at position i.
            for (var i = 0; i < results.Length; i++) 
                (mapBlock[i] as OpcBlock).HandleServer = results[i].HandleServer;
            return success;
        }


        public bool IsConnected {
            get { return OpcGroup == null ? false : OpcGroup.Active; }
        }

        public List<String> TagNames {
            get {
                var names = new List<string>(mapBlock.Count);
                foreach (OpcBlock block in mapBlock.Values) 
                    names.Add(block.Name);
                return names;
            }
        } 

        /// <summary>OpcServer config</summary>
        public OpcConfig Config { get; set; }

        public ICollection<OpcBlock> OpcBlocks {
            get { return mapBlock.Values.Cast<OpcBlock>().ToList(); }
        }

        /// <summary>
        /// Loading replaces every block, including any added through AddBlocks, because
        /// ReadIniMapFile clears mapBlock first.
        /// </summary>
        public void ReadDefinedMessages(string path) {
            Assert.IsTrue(File.Exists(path), "{0} not exist", path);
            Assert.IsFalse(Config.GroupName.empty(false), "GroupName setting need");

            ReadIniMapFile(path);

            // set matching handle for client
            NumberingClientHandle();
        }

        public void AddBlocks(IList<OpcBlock> blocks) {
            foreach (var block in blocks) {
                // A duplicate name fails the assertion partway through the list. Blocks added
                // before it stay in mapBlock without new handles, because NumberingClientHandle is
                // not reached.
                Assert.IsFalse(mapBlock.Contains(block.Name), "Duplicate OPC block name [{0}]", block.Name);
                mapBlock.Add(block.Name, block);
            }
            
            // set matching handle for client
            NumberingClientHandle();
        }

        /// <summary>
        /// Renumbers every block 0, 1, 2… in mapBlock order and stamps Config.ID on it. This must
        /// run after each change to mapBlock and before Connect, since the handle doubles as the
        /// lookup position in _OnGroupDataChanged.
        /// </summary>
        private void NumberingClientHandle() {
            var cnt = 0;
            foreach (OpcBlock block in mapBlock.Values) {
                block.ConfigID = Config.ID;
                block.HandleClient = cnt++; //just to pass below AddItems
            }
        }

        /// <summary>
        /// Each bit goes through WriteBit. That queues a QoSent for every bit, plus a QoChgdBit for
        /// each bit that was on.
        /// </summary>
        public void ResetAllBits() {
            foreach (OpcBlock block in mapBlock.Values) {
                if (!block.IsBit) 
                    continue;
                WriteBit(block.Name, false);
            }
        }

        /// <summary>
        /// Keys in section "B" become bit blocks whose alias is the trimmed value. Keys in section
        /// "W" become word blocks, where a value such as "Speed / *" gives alias "Speed" with
        /// IsWatch true, and "Speed" alone keeps the whole text as the alias. Blank keys are
        /// skipped.
        /// </summary>
        private void ReadIniMapFile(string path) {
            var opc = new IniUtils();
            opc.FileName = path;
            mapBlock.Clear();

            // read map of bit type tags
            string[] bits = opc.GetKeyNames("B");
            foreach (string key in bits) {
                if (key.Trim().Length < 1) {
                    continue;
                }
                string tagName = opc.GetString("B", key, string.Empty).Trim();
                string _alias = tagName.Trim();
                var bb = new OpcBitBlock();
                bb.Name = key;
                bb.Value = false.ToString();
                bb.AliasName = _alias;
                Assert.IsFalse(mapBlock.Contains(key), "Duplicate OPC block name '{0}'", key); 
                mapBlock.Add(bb.Name, bb);
            }

            // read map of word type tags
            string[] words = opc.GetKeyNames("W");
            foreach (string key in words) {
                if (key.Trim().Length < 1) {
                    continue;
                }
                var wb = new OpcWordBlock();
                string tagName = opc.GetString("W", key, "-");
                wb.AliasName = tagName;
                string[] tmp = tagName.Split('/');
                if (tmp.Length > 1) {
                    wb.AliasName = tmp[0].Trim();
                    wb.IsWatch = tmp[1].Trim().Equals("*");
                }
                wb.Name = key;
                Assert.IsFalse(mapBlock.Contains(key), "Duplicate OPC block name '{0}'", key);
                mapBlock.Add(wb.Name, wb);
            }
        }

        /// <summary>
        /// Lists the servers on RemoteServerName. OpcServerSetting passes the result to
        /// OpcServer.PutGuids before connecting.
        /// </summary>
        public OpcServers[] GetServers() {
            OpcServers[] fscpServers = null;
            serverList.ListAllData20(Config.RemoteServerName, out fscpServers);
            return fscpServers;
        }

        public SERVERSTATUS ServerStatus {
            get {
                Assert.NotNull(OpcServer, "Need to connect OpcServer");

                SERVERSTATUS svrStat;
                OpcServer.GetStatus(out svrStat);
                return svrStat;
            }
        }


        #region    * Connection *   
        /// <summary>
        /// Starts a background connect only when none is running and none has already succeeded.
        /// With retryCnt 3 it tries up to 3 times, waiting 10 s after each failure.
        /// </summary>
        public void ConnectAsync(int retryCnt) {
            OnlyOneConnecting(retryCnt, false);
        }

        private void OnlyOneConnecting(int retryCnt, bool first) {
            // Per the flag's rule, only the caller that sets it starts a task, so parallel
            // requests start at most one.
            if (_commFlag.TrySetTrue) {
                Task.Run(() => _AsyncRun( retryCnt, first)); 
            }
        }
        /// <summary>
        /// Each failed Connect is queued as a QoError, so OnError sees every attempt. When every
        /// retry fails, _commFlag is left set here, and the wait after the last failure still runs
        /// before the exit log.
        /// </summary>
        private void _AsyncRun(int retry, bool firstWait) {
            logger.I("Internal async connecting... {0}", Config);
            if (firstWait) {
                logger.I("Wait 30 sec for first connect");
                LockUtils.Wait(30000);
            }
            
            for (var i = 0; i < retry; i++) {

                try { Connect(); return; }
                catch (Exception ex) {
                    _qEvt.Enqueue(new QoError() { Arg0 = ex });
                }
                
                LockUtils.Wait(10000);
            }
            logger.I("Internal async connect exit {0}", Config);

        }

        /// <summary>
        /// The steps must run in this order: AddGroup creates the OpcGroup that the handler is
        /// attached to, and AddItems needs that group. If any step throws, the catch tears down
        /// everything and reports the original exception text through Assert.Fail.
        /// </summary>
        public void Connect() {
            logger.I("OPC connect request {0}", Config);
            try {
                OpcServerSetting();
                AddGroup();
                OpcGroup.OnDataChanged += _OnGroupDataChanged;
                AddItems();
                logger.I("{0} connect complete", Config); 
                // Sets the flag for direct calls that did not pass through OnlyOneConnecting, so a
                // later ConnectAsync starts nothing while this connection stands.
                bool commSet = _commFlag.TrySetTrue;
                _qEvt.Enqueue(new QoComm());
            }
            catch (Exception ex) {
                RemoveItems_UnlinkOnDataChgd_RemoveGrp_SvrDisReq();
                Assert.Fail(ex.ToString());
            } 
        }

        private void OpcServerSetting() {
            OpcServer.PutGuids(GetServers()); 
            OpcServer.Connect(Config.ProgId, Config.RemoteServerName);
            // A new GUID gives each connection a distinct client name.
            OpcServer.SetClientName("F:"+Guid.NewGuid().ToString());
        }

        /// <summary>
        /// The order matters here. The flag must be cleared before OnlyOneConnecting, or its
        /// TrySetTrue would fail and no reconnect would start. That reconnect tries up to
        /// short.MaxValue (32767) times, 10 s apart.
        /// </summary>
        private void _OnOpcServerShutdownRequested(object sender, ShutdownRequestEventArgs e) {
             
            logger.I("Shutdown catched [{0}]", Config);
            var exceptionEvent = new AssertException(Config + "'s opcServer shutdown -> reconnect");
            _qEvt.Enqueue(new QoError() { Arg0 = exceptionEvent });

            RemoveItems_UnlinkOnDataChgd_RemoveGrp_SvrDisReq();

            bool commCleared = _commFlag.TrySetFalse;

            OnlyOneConnecting(short.MaxValue, false); 
        }

        #endregion

        #region   * Group Data Changed *

        /// <summary>
        /// Each item state finds its block by using HandleClient as a position in mapBlock. Null
        /// values, and values whose text equals the stored text, are skipped. For example, a stored
        /// "False" and an incoming true ("True") differ, so the value is updated and a bit event is
        /// queued.
        /// </summary>
        private void _OnGroupDataChanged(object sender, DataChangeEventArgs e) {
            try {
                OPCItemState[] itemStates = e.itemState;

                var events = new List<OpcBitBlock>(8);
                var words = new List<OpcWordBlock>(8);

                foreach (OPCItemState state in itemStates) {
                    var block = mapBlock[state.HandleClient] as OpcBlock;

                    if (state.DataValue == null)
                        continue;

                    string newValue = state.DataValue.ToString();
                    if (newValue.Equals(block.Value))
                        continue;

                    block.Value = newValue;

                    // Bit changes always produce an event, but word changes only do so for watched
                    // blocks. The Clone results are queued, not the stored blocks.
                    if (block.IsBit) 
                        events.Add(block.Clone<OpcBitBlock>());
                    else
                        if (block.IsWatch) words.Add(block.Clone<OpcWordBlock>());
                }

                // All word events for this callback are queued before any of its bit events.
                foreach (OpcWordBlock block in words) 
                    _qEvt.Enqueue(new QoChgdWord() { Arg0 = block });
                foreach (OpcBitBlock block in events) 
                    _qEvt.Enqueue(new QoChgdBit() { Arg0 = block });
            }
            catch (Exception ex) {
                // Any failure, such as a handle beyond mapBlock's count, is reported as a QoError.
                // The reconnect request that follows starts nothing while _commFlag is still set
                // from a successful connect.
                _qEvt.Enqueue(new QoError() { Arg0 = ex });

                OnlyOneConnecting(short.MaxValue, false);  
            }
        }

        private void EnqueWordIfWatch(OpcWordBlock clone) {
            if (!clone.IsWatch) return;

            _qEvt.Enqueue(new QoChgdWord() { Arg0 = clone });
        }
        #endregion 

        #region    * Dispose - Disconnect *
        // general disconnect, no thread closure
        public virtual void Disconnect() {
            // Tears down only when the flag was set, so a second Disconnect does nothing.
            if (_commFlag.TrySetFalse) {
                RemoveItems_UnlinkOnDataChgd_RemoveGrp_SvrDisReq();
                logger.I("OpcManager disconnect complete {0}", Config);
            }
        }

        private void RemoveItems_UnlinkOnDataChgd_RemoveGrp_SvrDisReq() {
            // error when main form closing.
            try { RemoveItems(); }
            catch { }


            // not remove exception code for client -> exit.
            // else no delegate connect -> program must restart
            try { OpcGroup.OnDataChanged -= _OnGroupDataChanged; }
            catch { }

            // closing server connection
            try { OpcGroup.Remove(true); }
            catch { }
            OpcGroup = null;

            try { OpcServer.Disconnect(); }
            catch { }
        }



        // upper level call to completely dispose object, getting all threads back

        public void Dispose() {
            // Errors from Disconnect are ignored so that the end signal is still queued.
            // _PullQueue leaves its loop when it reaches the null.
            try { Disconnect(); }
            catch { } // do nothing complete dispose.

            //  when service run, there was http thread remain. so shutdown forcely
            //  Signal ending to queue
            _qEvt.Enqueue(null);
        }

        /// <summary>
        /// Server handles are collected in mapBlock order, so error i belongs to the block at
        /// position i. Non-zero codes are only logged.
        /// </summary>
        private void RemoveItems() {
            if (OpcGroup != null) {
                var items = new List<Int32>();
                foreach (OpcBlock block in mapBlock.Values) {
                    items.Add(block.HandleServer);
                }
                int[] errors;
                OpcGroup.RemoveItems(items.ToArray(), out errors);
                for (var i = 0; i < items.Count; i++) {
                    int err = errors[i];
                    if (!err.Equals(0))
                        logger.W("Remove OPC Items Fail, ErrCode [{0}] OpcBlock [{1}]", err, mapBlock[i]);
                }
            }
        }
        #endregion


        private string SyncRead(OpcBlock block) {
            OPCItemState[] opcItemState;
            // Reads from the server cache for one handle. Any failure along the way, including a
            // null value, fails an assertion.
            bool b = OpcGroup.Read(OPCDATASOURCE.OPC_DS_CACHE, new int[] { block.HandleServer }, out opcItemState);
            Assert.IsTrue(b, "OPC read fail {0}", block.Name);
            Assert.NotNull(opcItemState, "OPC read fail {0}", block.Name);
            Assert.IsFalse(opcItemState.empty(), "OPC read fail {0}", block.Name);
            Assert.NotNull(opcItemState[0].DataValue, "OPC read fail {0}", block.Name);
            return opcItemState[0].DataValue.ToString();

        }


        // duplicate return for repeat call
        public OpcBitBlock ReadBit(string name) {
            // Returns the locally held value, which is the last data change or write, and makes no
            // server read. The result is a Clone, not the stored block.
            OpcBitBlock block = GetBit(name);
            return block.Clone<OpcBitBlock>();
        }

        // duplicate return for repeat call
        public OpcWordBlock ReadWord(string name) {
            OpcWordBlock block = GetWord(name); 
            return block.Clone<OpcWordBlock>();
        }

        private OpcBitBlock GetBit(string name) {

            // An unknown name fails here, and a word block name fails the next assertion, whose
            // message points to ReadWord.
            Assert.IsTrue(mapBlock.Contains(name), "Unknown tag name '{0}'", name);

            var bit = mapBlock[name] as OpcBitBlock;
            Assert.NotNull(bit, "Use ReadWord '{0}'", name);
            return bit;
        }

        private OpcWordBlock GetWord(string name) {

            Assert.IsTrue(mapBlock.Contains(name), "Unknown tag name '{0}'", name);
            var word = mapBlock[name] as OpcWordBlock;

            Assert.NotNull(word, "Use ReadBit '{0}'", name);
            return word;
        }

        public void WriteWord(string name, int value) {
            WriteWord(name, value.ToString());
        }

        /// <summary>
        /// Enqueue only if value chged
        /// </summary>
        public void WriteWord(string name, string value) {

            OpcWordBlock block = GetWord(name);
            // The change is measured and the local value updated before the server write, so the
            // stored value changes even if Write throws. Only an exception from Write reaches
            // OnError.
            bool chged = !block.Value.Equals(value);
            block.Value = value;

            try {
                int[] res;
                OpcGroup.Write(new int[] { block.HandleServer }, new object[] { value }, out res);

                var clone = block.Clone<OpcWordBlock>();
                _WriteCompleted(clone);

                // Queues QoSent first, then QoChgdWord, and the second only for a changed value on
                // a watched block.
                if (chged && block.IsWatch) _qEvt.Enqueue(new QoChgdWord() { Arg0 = clone });
            }
            catch (Exception ex) {
                _qEvt.Enqueue(new QoError() { Arg0 = ex });
            }
        }

        

        public void WriteOff(OpcBitBlock block) {
            WriteBit(block.Name, false);
        }

        public void WriteBit(string name, bool value) {
            OpcBitBlock block = GetBit(name);

            // The change is measured against the old value before it is overwritten. For example,
            // when a stored "False" is written true, the code queues QoSent and then QoChgdBit,
            // and writing true again queues only QoSent.
            bool chged = !block.IsBitOn.Equals(value);
            block.Value = value.ToString();

            try {
                int[] serrors;
                OpcGroup.Write(new int[] { block.HandleServer }, new object[] { value }, out serrors);
                
                var clone = block.Clone<OpcBitBlock>();
                _WriteCompleted(clone);

                if (chged)
                    _qEvt.Enqueue(new QoChgdBit() { Arg0 = clone });

            }
            catch (Exception ex) {                
                _qEvt.Enqueue(new QoError() { Arg0 = ex });                
            }
        }


        /// <summary>Writing completed for bit DLL[24] ON, write value to word DLL[7]: command reponse</summary>
        private void _WriteCompleted(OpcBlock block) {
            // Turned into OnWriteComplete by _PullQueue.
            _qEvt.Enqueue(new QoSent() { Arg0 = block });
        }

        #region    * PullQ, Event callback *

        public event Action<OpcConfig, String> OnLog;

        /// <summary>
        /// Every event below is raised from _PullQueue, never directly by the method that queued
        /// the item.
        /// </summary>
        public event Action<OpcBitBlock> OnBitChanged;
        public event Action<OpcConfig> OnConnected;
        public event Action<OpcConfig> OnDiscontd;
        public event Action<OpcConfig, Exception> OnError;
        public event Action<OpcBlock> OnWriteComplete;
        public event Action<OpcWordBlock> OnWordChanged;
         

        private void _PullQueue() {

            // Dispatch depends on the queue object's type. Each handler receives Arg0 cast to that
            // type's payload, together with Config where the event takes one.
            foreach (var qo in _qEvt.Consume()) {

                try {

                    if (qo == null) break;

                    //10. Consume PLC write -> MCV. 'BLE Key->DLL[x]' only( EQ[7] )
                    if      (qo is QoChgdBit)   DlgUtils.Invoke(OnBitChanged,   (OpcBitBlock) qo.Arg0); 
                    //18. Consume PLC write command completed. 'DLL[x] on only( PLC[24] )
                    else if (qo is QoChgdWord)  DlgUtils.Invoke(OnWordChanged,  (OpcWordBlock) qo.Arg0);
                    //7. (FsCOM action only) OPC Write completed. 'command response' DLL[7] only
                    else if (qo is QoSent)      DlgUtils.Invoke(OnWriteComplete,(OpcBlock)qo.Arg0);
                    //50. Error
                    else if (qo is QoError)     DlgUtils.Invoke(OnError,        Config, (Exception)qo.Arg0);
                    //60. Device Connected
                    else if (qo is QoComm)      DlgUtils.Invoke(OnConnected,    Config);
                    //70. Device DisConnected
                    else if (qo is QoNotComm)   DlgUtils.Invoke(OnDiscontd,     Config);                     
                    else if (qo is QoLog)       DlgUtils.Invoke((Delegate)OnLog, new object[] { Config, qo.Arg0 });

                    else Assert.Fail("Unk Object {0}", qo);
                }
                //System Error. Stop!
                catch (ThreadInterruptedException) {
                    // An interrupt ends the consumer, while any other exception, including a
                    // handler's own, is logged and the loop goes on.
                    break;
                }
                //Recovery.  '"stopped event pull" is fatal error
                catch (Exception ex) {
                    logger.E(ex);
                }
            }
        }
        #endregion
    }
}
