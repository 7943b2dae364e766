/*
 * Combines several FpcManager instances so they act as one FpcManager. Connect builds
 * name-to-manager maps from every child's bits and words. It subscribes each child's events once,
 * re-enqueuing them on the inherited event queue, then connects the base and every child. Lookups,
 * writes, handshakes and waits find the child that owns the block name and forward the call to it,
 * so children must be added with Add before Connect. FpcConfig carries a controller's id, address,
 * port and polling interval.
 */
using Dalravik.LINQ;
using Dalravik.PLC.Model;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Dalravik.PLC
{
  public class MultiFpc : FpcManager
  {
    /// <summary>
    /// Maps each bit block name to its owning child; cleared and rebuilt on every Connect, so it is
    /// empty until the first Connect.
    /// </summary>
    Dictionary<string, FpcManager> kvBitMgr = new Dictionary<string, FpcManager>(1024);
    Dictionary<string, FpcManager> kvWordMgr = new Dictionary<string, FpcManager>(1024);
    List<FpcManager> fpcmgrs = new List<FpcManager>();
    /// <summary>
    /// Children whose events are already subscribed, so calling Connect again does not attach
    /// duplicate handlers.
    /// </summary>
    readonly HashSet<FpcManager> hooked = new HashSet<FpcManager>();
    readonly FpcConfig cfg = new FpcConfig();
    public MultiFpc()
      : base()
    {
      this.ChildConfig.Id = "MultiFpc";
    }

    internal override FpcConfig ChildConfig => cfg;
    /// <summary>
    /// All returns true on an empty list, so a MultiFpc with no children reports connected.
    /// </summary>
    public override bool IsConnected => AddedList.All(x => x.IsConnected);
    public List<FpcManager> AddedList => fpcmgrs;
    /// <summary>
    /// Builds a new list on each access; adding to it does not reach the children.
    /// </summary>
    public override ICollection<Block> AddedBits => fpcmgrs.SelectMany(x => x.AddedBits).ToList();
    public override ICollection<Block> AddedWords => fpcmgrs.SelectMany(x => x.AddedWords).ToList();

    public override bool HasBitName(string name)
      => GetManager(name)?.HasBitName(name) ?? false;
    public override bool HasWordName(string name)
      => GetManager(name)?.HasWordName(name) ?? false;
    public override BitBlock GetBitBlock(string name)
      => GetManager(name)?.GetBitBlock(name);
    public override WordBlock GetWordBlock(string name)
      => GetManager(name)?.GetWordBlock(name);
    /// <summary>
    /// The bit map is checked before the word map, so a name registered as both resolves to the bit
    /// owner. Unknown names, or any name before Connect, give null, which the Has and Get methods
    /// above turn into false or null.
    /// </summary>
    public FpcManager GetManager(string blockName)
    {
      if (kvBitMgr.TryGetValue(blockName, out var mgr1))
        return mgr1;
      if (kvWordMgr.TryGetValue(blockName, out var mgr2))
        return mgr2;
      return null;
    }

    public void Add(FpcManager single) { fpcmgrs.Add(single); }
    /// <summary>
    /// Always fails the assertion, with the group in the message.
    /// </summary>
    public override void AddGroup(Group grp)
      => AssertExt.assertTrue(false, string.Format("MultiFpc not support AddGroup({0})", grp));

    /// <summary>
    /// For a known name the block is rebound to its owning child, takes that child's config id and
    /// the registered block's kind, then goes to the base; unknown names pass through unchanged.
    /// </summary>
    public override void FakeBitChgd(BitBlock block)
    {
      if (HasBitName(block.Name))
      {
        var mgr = GetManager(block.Name);
        block.Owner = mgr;
        block.ConfigID = mgr.ChildConfig.Id;
        block.KindE = GetBitBlock(block.Name).KindE;
      }
      base.FakeBitChgd(block);
    }

    public override void FakeWordChgd(WordBlock block)
    {
      if (HasWordName(block.Name))
      {
        var mgr = GetManager(block.Name);
        block.Owner = mgr;
        block.ConfigID = mgr.ChildConfig.Id;
        block.KindE = GetWordBlock(block.Name).KindE;
      }
      base.FakeWordChgd(block);
    }

    public override void Connect()
    {
      AssertExt.assertFalse(AddedList.empty(), "Add(FpcManager) first");
      kvBitMgr.Clear();
      kvWordMgr.Clear();

      // A bit name used by two children fails this assertion. The same name may still appear once
      // as a bit and once as a word.
      foreach (var block in AddedBits)
      {
        AssertExt.assertFalse(kvBitMgr.ContainsKey(block.Name), "Duplicate bit name:{0}", block);
        kvBitMgr.Add(block.Name, block.Owner);
      }
      foreach (var block in AddedWords)
      {
        AssertExt.assertFalse(kvWordMgr.ContainsKey(block.Name), "Duplicate word name:{0}", block);
        kvWordMgr.Add(block.Name, block.Owner);
      }

      // HashSet.Add returns true only for a manager not seen before, so fresh holds just the
      // children added since the last Connect.
      var fresh = fpcmgrs.Where(x => hooked.Add(x)).ToList();
      // Child events are wrapped as queue items on this object's _qEvent rather than forwarded to
      // subscribers directly.
      fresh.ForEach(x => x.OnBitChanged += (block) => _qEvent.Enqueue(new QoChgdBit { Arg0 = block }));
      fresh.ForEach(x => x.OnLog += _OnLogEnque);
      fresh.ForEach(x => x.OnWordChanged += (block) => _qEvent.Enqueue(new QoChgdWord { Arg0 = block }));
      fresh.ForEach(x => x.OnWriteComplete += (block) => _qEvent.Enqueue(new Callback.QoSent { Arg0 = block }));
      fresh.ForEach(x => x.OnConnect += (id) => _qEvent.Enqueue(new Callback.QoComm { Arg0 = id }));
      fresh.ForEach(x => x.OnDisconnect += (id) => _qEvent.Enqueue(new Callback.QoNotComm { Arg0 = id }));
      fresh.ForEach(x => x.OnCollected += (mapscan) => _qEvent.Enqueue(new QoEveryScan { Arg0 = mapscan }));

      // The base connects before any child.
      base.Connect();
      fpcmgrs.ForEach(x => x.Connect());
    }

    public override void Disconnect()
    {
      // Children disconnect before the base, the reverse of Connect's order.
      AddedList.ForEach(x => x.Disconnect());
      base.Disconnect();
    }

    public override void WriteBit(string name, bool on)
    {
      var mgr = GetManager(name);
      mgr.WriteBit(name, on);
    }

    public override void PulseBitAsync(string name, TimeSpan? duration = null)
    {
      var mgr = GetManager(name);
      mgr.PulseBitAsync(name, duration);
    }

    public override void HdskMy(string name, bool async = true,
      TimeSpan? timeout = null, string match = "_ACK")
    {
      var mgr = GetManager(name);
      mgr.HdskMy(name, async, timeout, match);
    }

    public override void HdskUr(string name, bool async = true,
      TimeSpan? timeout = null, string match = "_ACK")
    {
      var mgr = GetManager(name);
      mgr.HdskUr(name, async, timeout, match);
    }

    public override void WriteWord(string name, string value)
    {
      var mgr = GetManager(name);
      mgr.WriteWord(name, value);
    }

    public override bool Waiting(params string[] names)
    {
      // True as soon as any of the names is waiting at its owning child.
      return names.Any(x => GetManager(x).Waiting(x));
    }

    public override bool WaitChgBit(TimeSpan timeout, string name, bool exp)
    {
      return GetManager(name).WaitChgBit(timeout, name, exp);
    }
    public override bool WaitChgWord(TimeSpan timeout, string name, string exp)
    {
      return GetManager(name).WaitChgWord(timeout, name, exp);
    }

    public override bool WaitChgWord(TimeSpan timeout, string name, double min, double max)
    {
      return GetManager(name).WaitChgWord(timeout, name, min, max);
    }

    public override string ToString() => "MultiFpc " + AddedList.logOf(x => x.ChildConfig.Id, ",");
  }

  public class FpcConfig : PFConfig
  {
#pragma warning disable IDE1006 // 命名样式

    public string Id { get; set; } = "PLC";
    public int MonitorInterval { get; set; } = 300;

    public string IpAddress { get; set; } = System.Net.IPAddress.Loopback.ToString();
    public int Port { get; set; }
#pragma warning restore IDE1006 // 命名样式
    #region Calculated Fields

    /// <summary>
    /// MonitorInterval as a TimeSpan, e.g. the default 300 gives 0.3 seconds.
    /// </summary>
    internal TimeSpan IdleTime => TimeSpan.FromMilliseconds(MonitorInterval);
    #endregion
    public override string ToString() => $"[{Id}] {IpAddress}/{Port} {MonitorInterval}ms";
  }
}
