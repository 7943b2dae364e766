/*
 * Presents several child FpcManager instances as one FpcManager. Connect maps every child's bit
 * and word names to the block's owner, forwards child events onto this manager's own queue, and
 * then connects the base and each child. Reads, writes, waits and handshakes find the owning child
 * by block name and delegate to it. The name tables are filled only by Connect, so lookups before
 * it, or for blocks added later, return null or false.
 */
using Dalravik.LINQ;
using Dalravik.Net;

using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Net.Sockets;


using Dalravik.Logging;
using Dalravik.Callback;
using Dalravik.PLC.Model;

namespace Dalravik.PLC;

public class MultiFpc : FpcManager {
    /// <summary>
    /// Bit block name to its owning manager; cleared and refilled on every Connect.
    /// </summary>
    readonly Dictionary<string, FpcManager> kvBitMgr = new Dictionary<string, FpcManager>(1024);
    readonly Dictionary<string, FpcManager> kvWordMgr = new Dictionary<string, FpcManager>(1024);
    readonly List<FpcManager> fpcmgrs = new List<FpcManager>();
    /// <summary>
    /// Children whose events are already forwarded, so a repeated Connect attaches no second set of
    /// handlers.
    /// </summary>
    readonly HashSet<FpcManager> hooked = new HashSet<FpcManager>();
    readonly FpcConfig cfg = new FpcConfig();

    public MultiFpc() {
        ChildConfig.Id = "MultiFpc";
    }

    internal override FpcConfig ChildConfig => cfg;

    /// <summary>
    /// False when there are no children; otherwise true only while every child reports connected.
    /// </summary>
    public override bool IsConnected => AddedList.empty() ? false : AddedList.All(x => x.IsConnected);
    public List<FpcManager> AddedList => fpcmgrs;
    /// <summary>
    /// Builds a new concatenated list on each access, so callers get a snapshot of the children's
    /// blocks.
    /// </summary>
    public override ICollection<Block> AddedBits => AddedList.SelectMany(x => x.AddedBits).ToList();
    public override ICollection<Block> AddedWords => AddedList.SelectMany(x => x.AddedWords).ToList();

    /// <summary>
    /// True only if the name was mapped at the last Connect and the owning child still reports it.
    /// </summary>
    public override bool HasBitName(string name) => GetManager(name)?.HasBitName(name) ?? false;

    public override bool HasWordName(string name) => GetManager(name)?.HasWordName(name) ?? false;
    
    public override BitBlock GetBitBlock(string name) => GetManager(name)?.GetBitBlock(name);
    
    public override WordBlock GetWordBlock(string name) => GetManager(name)?.GetWordBlock(name);

    public FpcManager GetManager(string blockName) {
        if (kvBitMgr.TryGetValue(blockName, out var bitSingle)) {
            return bitSingle;
        }

        if (kvWordMgr.TryGetValue(blockName, out var wordSingle)) {
            return wordSingle;
        }

        return null;
    }

    /// <summary>
    /// A child added here is not mapped or hooked until the next Connect.
    /// </summary>
    public void Add(FpcManager single) {
        fpcmgrs.Add(single);
    }
    /// <summary>
    /// Groups belong to the children; this call always fails its assertion.
    /// </summary>
    public override void AddGroup(Group grp) {
        false.assertTrue($"MultiFpc not support {nameof(AddGroup)}({grp})");
    }
    /// <summary>
    /// For a mapped name, stamps the block with the owning child, its config id and the registered
    /// kind before the base handles it; unknown names pass through unchanged.
    /// </summary>
    public override void FakeBitChgd(BitBlock block) {
        if (HasBitName(block.Name)) {
            var fpc = GetManager(block.Name);
            block.Owner = fpc;
            block.ConfigID = fpc.ChildConfig.Id;
            block.KindE = GetBitBlock(block.Name).KindE;
        }
        base.FakeBitChgd(block);
    }
    public override void FakeWordChgd(WordBlock block) {
        if (HasWordName(block.Name)) {
            var fpc = GetManager(block.Name);
            block.Owner = fpc;
            block.ConfigID = fpc.ChildConfig.Id;
            block.KindE = GetWordBlock(block.Name).KindE;
        }
        base.FakeWordChgd(block);
    }
    public override void Connect() {
        AddedList.empty().assertFalse("Add(FpcManager) first");
        kvBitMgr.Clear();
        kvWordMgr.Clear();

        foreach (var block in AddedBits) {
            // Names must be unique across all managers. The tables are rebuilt on each Connect.
            kvBitMgr.ContainsKey(block.Name).assertFalse("Duplicate bit name:{0}", block);
            // Maps to the block's Owner, which is the manager the table lookups will delegate to.
            kvBitMgr.Add(block.Name, block.Owner);
        }
        foreach (var block in AddedWords) {
            kvWordMgr.ContainsKey(block.Name).assertFalse("Duplicate word name:{0}", block);
            kvWordMgr.Add(block.Name, block.Owner);
        }



        // Child events are re-queued on this manager's own queue, and they are attached once per
        // child, before any child connects, so the first events are not lost.
        var fresh = fpcmgrs.Where(x => hooked.Add(x)).ToList();
        fresh.ForEach(x => x.OnBitChanged += block => _qEvent.Enqueue(new QoChgdBit { Arg0 = block }));
        fresh.ForEach(x => x.OnLog += _OnLogEnque);
        fresh.ForEach(x => x.OnWordChanged += block => _qEvent.Enqueue(new QoChgdWord { Arg0 = block }));
        fresh.ForEach(x => x.OnWriteComplete += block => _qEvent.Enqueue(new QoSent { Arg0 = block }));
        fresh.ForEach(x => x.OnConnect += id => _qEvent.Enqueue(new QoComm { Arg0 = id }));
        fresh.ForEach(x => x.OnDisconnect += id => _qEvent.Enqueue(new QoNotComm { Arg0 = id }));
        fresh.ForEach(x => x.OnCollected += mapscan => _qEvent.Enqueue(new QoEveryScan { Arg0 = mapscan }));

        base.Connect();
        fpcmgrs.ForEach(x => x.Connect());
    }

    /// <summary>
    /// Children are disconnected before the base.
    /// </summary>
    public override void Disconnect() {
        AddedList.ForEach(x => x.Disconnect());
        base.Disconnect();
    }

    public override void WriteBit(string name, bool on) {
        var m = GetManager(name);
         m.WriteBit(name, on);
    }

    public override void PulseBitAsync(string name,TimeSpan? duration = null) {
        var m = GetManager(name);
        m.PulseBitAsync(name, duration);
    }
    public override void HdskMy(string name, bool async = true, TimeSpan? timeout = null, string match = "_ACK") {
        var m = GetManager(name);
        m.HdskMy(name, async,timeout, match);
    }
    public override void HdskUr(string name, bool async = true, TimeSpan? timeout = null, string match = "_ACK") {
        var m = GetManager(name);
         m.HdskUr(name, async,timeout, match);
    }

    public override void WriteWord(string name, string value) {
        var m = GetManager(name);
         m.WriteWord(name, value);
    }

    /// <summary>
    /// True if any owner reports its own named block as waiting.
    /// </summary>
    public override bool Waiting(params string[] names) {
        return names.Any(x => GetManager(x).Waiting(x));
    }

    public override bool WaitChgBit(TimeSpan timeout, string name, bool exp) {
        var m = GetManager(name);
        return m.WaitChgBit(timeout, name, exp);
    }

    public override bool WaitChgWord(TimeSpan timeout, string name, string exp) {
        var m = GetManager(name);
        return m.WaitChgWord(timeout, name, exp);
    }

    public override bool WaitChgWord(TimeSpan timeout, string name, double min, double max) {
        var m = GetManager(name);
        return m.WaitChgWord(timeout, name, min, max);
    }
    /// <summary>
    /// Lists the children's config ids.
    /// </summary>
    public override string ToString() => "MultiFpc " + AddedList.logOf(x => x.ChildConfig.Id);
}
