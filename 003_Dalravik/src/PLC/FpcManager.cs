using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dalravik.Callback;
using Dalravik.Common;
using Dalravik.Concurrent;
using Dalravik.LINQ;
using Dalravik.Logging;
using Dalravik.PLC.Model;
using Dalravik.Utils;

namespace Dalravik.PLC
{
    /// <summary>
    /// Base of every PLC manager. Connect starts the event thread and the scan loop: every
    /// ChildConfig.IdleTime, while connected, each readable group and then one QoChgdChk go into
    /// _qSend, which the family's worker consumes (read a group, write a block, check changes,
    /// stop at QoStop). Changes, writes, links and scans become events, raised in order on one
    /// event thread (_qEvent).
    /// </summary>
    public abstract class FpcManager
    {
        protected static readonly Logger logger = Logger.GetLogger();

        protected readonly AtomicBool _commFlag = AtomicBool.Create();
        protected readonly TsQueue<object> _qSend = new TsQueue<object>();
        private protected readonly TsQueue<QueueObject> _qEvent = new TsQueue<QueueObject>();

        readonly List<Group> groups = new List<Group>();
        protected internal readonly Dictionary<string, BitBlock> kvBits = new Dictionary<string, BitBlock>();
        protected internal readonly Dictionary<string, WordBlock> kvWords = new Dictionary<string, WordBlock>();
        readonly ConcurrentDictionary<BitBlock, ChatBit> chats = new ConcurrentDictionary<BitBlock, ChatBit>();
        readonly ConcurrentDictionary<string, int> waiting = new ConcurrentDictionary<string, int>();
        readonly MapScan scan = new MapScan();

        internal abstract FpcConfig ChildConfig { get; }

        public abstract bool IsConnected { get; }

        /// <summary>
        /// The read timeout of the link.
        /// </summary>
        protected TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Milliseconds between an auto-off bit read ON and its OFF write.
        /// </summary>
        public int DelayAutoOff { get; set; }

        public event Action<BitBlock> OnBitChanged;
        public event Action<WordBlock> OnWordChanged;
        public event Action<Block> OnWriteComplete;
        public event Action<string> OnConnect;
        public event Action<string> OnDisconnect;
        public event Action<MapScan> OnCollected;
        public event Action<string> OnLog;

        #region Connection
        public virtual void Connect()
        {
            // Managers that set the flag themselves have done so already; for the others the scan
            // runs from here.
            _ = _commFlag.TrySetTrue;
            ThreadContext.Default.start(_ThEvent);
            ThreadContext.Default.start(ScanLoop);
        }

        /// <summary>
        /// The worker and the event thread end at the QoStop queued here.
        /// </summary>
        public virtual void Disconnect()
        {
            _ = _commFlag.TrySetFalse;
            _qSend.Enqueue(new QoStop());
            _qEvent.Enqueue(new QoStop());
        }

        void ScanLoop()
        {
            var last = DateTime.Now;
            while (_commFlag.IsTrue)
            {
                // A new scan goes in only when the worker has taken the last one, so a slow link
                // does not pile scans up.
                if (IsConnected && _qSend.IsEmpty)
                {
                    foreach (var g in groups.Where(x => !x.AllWriteOnly)) _qSend.Enqueue(g);
                    _qSend.Enqueue(new QoChgdChk());
                    scan.CollectNo++;
                    scan.CollectTime = DateTime.Now - last;
                    last = DateTime.Now;
                    _qEvent.Enqueue(new QoEveryScan { Arg0 = scan });
                }
                Thread.Sleep(ChildConfig.IdleTime);
            }
        }

        protected void _OnContd() => _qEvent.Enqueue(new QoComm { Arg0 = ChildConfig.Id });

        protected void _OnDiscontd() => _qEvent.Enqueue(new QoNotComm { Arg0 = ChildConfig.Id });

        protected void _OnWrote(Block block) => _qEvent.Enqueue(new QoSent { Arg0 = block });

        protected void _OnLogEnque(string log) => _qEvent.Enqueue(new QoLog { Arg0 = log });

        /// <summary>
        /// Raises the events in queue order on this one thread.
        /// </summary>
        protected void _ThEvent()
        {
            foreach (var qo in _qEvent.Consume())
            {
                try
                {
                    if (qo is QoChgdBit) DlgUtils.Invoke(OnBitChanged, (BitBlock)qo.Arg0);
                    else if (qo is QoChgdWord) DlgUtils.Invoke(OnWordChanged, (WordBlock)qo.Arg0);
                    else if (qo is QoSent) DlgUtils.Invoke(OnWriteComplete, (Block)qo.Arg0);
                    else if (qo is QoComm) DlgUtils.Invoke(OnConnect, (string)qo.Arg0);
                    else if (qo is QoNotComm) DlgUtils.Invoke(OnDisconnect, (string)qo.Arg0);
                    else if (qo is QoEveryScan) DlgUtils.Invoke(OnCollected, (MapScan)qo.Arg0);
                    else if (qo is QoLog) DlgUtils.Invoke(OnLog, (string)qo.Arg0);
                    else if (qo is QoStop) break;
                }
                catch (Exception e) { logger.E(e); }
            }
        }
        #endregion

        #region Groups and blocks
        public IEnumerable<Group> AddedGroups => groups;

        public virtual ICollection<Block> AddedBits => kvBits.Values.Cast<Block>().ToList();

        public virtual ICollection<Block> AddedWords => kvWords.Values.Cast<Block>().ToList();

        /// <summary>
        /// Arranges the group's blocks into read ranges and registers them by name, which must be
        /// unique among this manager's bits and among its words.
        /// </summary>
        public virtual void AddGroup(Group grp)
        {
            grp.ArrangeBlock();
            foreach (var block in grp.BlockDictionary.Values)
            {
                block.Owner = this;
                block.ConfigID = ChildConfig.Id;
                if (block is BitBlock bit)
                {
                    kvBits.ContainsKey(bit.Name).assertFalse("Duplicate bit name:{0}", bit);
                    kvBits.Add(bit.Name, bit);
                }
                else
                {
                    kvWords.ContainsKey(block.Name).assertFalse("Duplicate word name:{0}", block);
                    kvWords.Add(block.Name, (WordBlock)block);
                }
            }
            groups.Add(grp);
        }

        public virtual bool HasBitName(string name) => kvBits.ContainsKey(name);

        public virtual bool HasWordName(string name) => kvWords.ContainsKey(name);

        public virtual BitBlock GetBitBlock(string name) => kvBits.TryGetValue(name, out var b) ? b : null;

        public virtual WordBlock GetWordBlock(string name) => kvWords.TryGetValue(name, out var w) ? w : null;

        public BitBlock ReadBit(string name) => GetBitBlock(name) ?? throw new AssertException($"Unknown bit '{name}'");

        public WordBlock ReadWord(string name) => GetWordBlock(name) ?? throw new AssertException($"Unknown word '{name}'");
        #endregion

        #region Scan results
        protected void CatchSlowPLC(QuickWatch qw, Group g, string id)
        {
            if (logger.IsDE) logger.D($"IO [{qw}] {g}");
            if (qw.Millis > Timeout.TotalMilliseconds / 2) logger.W("PLC slow [{0}] {1} {2}", qw, id, g);
        }

        /// <summary>
        /// The bit's value once it has held for b.WatchTime ms; a value that flickers back before
        /// then is not taken.
        /// </summary>
        protected byte ChatWatchValue(BitBlock b, byte raw)
        {
            var chat = chats.GetOrAdd(b, x => new ChatBit(x.Byte));
            chat.Timeout = b.WatchTime;
            chat.InValue = raw;
            return chat.WatchedValue;
        }

        /// <summary>
        /// Reports each changed bit and watched word, and every one of them on its first scan. An
        /// auto-off bit read ON is written OFF after DelayAutoOff ms.
        /// </summary>
        protected void _ChgdChkWordsBits()
        {
            foreach (var g in groups.Where(x => !x.AllWriteOnly))
                foreach (var block in g.CallbackOrderList)
                {
                    if (!(block.ValueChgd || block.FirstChgd)) continue;
                    var first = block.FirstChgd;
                    block.FirstChgd = block.ValueChgd = false;
                    if (block is BitBlock bit)
                    {
                        bit.ChgdCount++;
                        if (bit.IsBitOn) bit.BitOnTime = DateTime.Now;
                        _qEvent.Enqueue(new QoChgdBit { Arg0 = bit });
                        if (bit.IsAutoOff && bit.IsBitOn && !first)
                        {
                            if (DelayAutoOff > 0) Task.Delay(DelayAutoOff).ContinueWith(_ => WriteBit(bit.Name, false));
                            else WriteBit(bit.Name, false);
                        }
                    }
                    else if (block is WordBlock word && word.IsWatch)
                    {
                        word.ChgdCount++;
                        _qEvent.Enqueue(new QoChgdWord { Arg0 = word });
                    }
                }
        }

        public virtual void FakeBitChgd(BitBlock block) => _qEvent.Enqueue(new QoChgdBit { Arg0 = block });

        public virtual void FakeWordChgd(WordBlock block) => _qEvent.Enqueue(new QoChgdWord { Arg0 = block });
        #endregion

        #region Writes
        /// <summary>
        /// A copy of the block with the new state goes to the worker, which writes it and reports
        /// it through OnWriteComplete.
        /// </summary>
        public virtual void WriteBit(string name, bool on)
        {
            var bit = ReadBit(name).Clone<BitBlock>();
            bit.IsBitOn = on;
            _qSend.Enqueue(bit);
        }

        public virtual void WriteWord(string name, string value)
        {
            var word = ReadWord(name).Clone<WordBlock>();
            word.Value = value;
            _qSend.Enqueue(word);
        }

        public void WriteWord(string name, int value) => WriteWord(name, value.ToString());

        /// <summary>
        /// Turns one bit of the word's last read value on or off and writes the word.
        /// </summary>
        protected void WriteWord1Bit(string name, int bitIdx, bool on)
        {
            var v = ReadWord(name).IntValue;
            v = on ? v | 1 << bitIdx : v & ~(1 << bitIdx);
            WriteWord(name, v);
        }

        /// <summary>
        /// ON, then OFF after duration (one second by default).
        /// </summary>
        public virtual void PulseBitAsync(string name, TimeSpan? duration = null)
        {
            WriteBit(name, true);
            Task.Delay(duration ?? TimeSpan.FromSeconds(1)).ContinueWith(_ => WriteBit(name, false));
        }

        /// <summary>
        /// My side of a handshake: my bit ON until the other side's name+match bit comes ON (or
        /// the timeout passes), then OFF.
        /// </summary>
        public virtual void HdskMy(string name, bool async = true, TimeSpan? timeout = null, string match = "_ACK")
            => Handshake(name, async, () =>
            {
                WriteBit(name, true);
                WaitChgBit(timeout ?? TimeSpan.FromSeconds(10), name + match, true);
                WriteBit(name, false);
            });

        /// <summary>
        /// Your side: my name+match bit ON until the other side's bit goes OFF (or the timeout
        /// passes), then OFF.
        /// </summary>
        public virtual void HdskUr(string name, bool async = true, TimeSpan? timeout = null, string match = "_ACK")
            => Handshake(name, async, () =>
            {
                WriteBit(name + match, true);
                WaitChgBit(timeout ?? TimeSpan.FromSeconds(10), name, false);
                WriteBit(name + match, false);
            });

        void Handshake(string name, bool async, Action steps)
        {
            void Run()
            {
                waiting.AddOrUpdate(name, 1, (_, n) => n + 1);
                try { steps(); }
                finally { waiting.AddOrUpdate(name, 0, (_, n) => n - 1); }
            }
            if (async) Task.Run(Run);
            else Run();
        }

        /// <summary>
        /// A handshake on one of the names is still under way.
        /// </summary>
        public virtual bool Waiting(params string[] names) => names.Any(x => waiting.TryGetValue(x, out var n) && n > 0);
        #endregion

        #region Waits
        static bool WaitFor(TimeSpan timeout, Func<bool> done)
            => SpinWait.SpinUntil(() => { if (done()) return true; Thread.Sleep(5); return false; }, timeout);

        /// <summary>
        /// True once the bit reads exp, false when the timeout passes first.
        /// </summary>
        public virtual bool WaitChgBit(TimeSpan timeout, string name, bool exp)
        {
            var bit = ReadBit(name);
            return WaitFor(timeout, () => bit.IsBitOn == exp);
        }

        public virtual bool WaitChgWord(TimeSpan timeout, string name, string exp)
        {
            var word = ReadWord(name);
            return WaitFor(timeout, () => word.Value == exp);
        }

        public virtual bool WaitChgWord(TimeSpan timeout, string name, double min, double max)
        {
            var word = ReadWord(name);
            return WaitFor(timeout, () => word.DoubleValue >= min && word.DoubleValue <= max);
        }
        #endregion
    }
}
