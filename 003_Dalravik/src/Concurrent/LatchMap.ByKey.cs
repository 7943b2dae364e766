using System;
using System.Collections.Generic;
using System.Linq;
using Dalravik.Common;
using Dalravik.LINQ;

namespace Dalravik.Concurrent;

/// <summary>
///  等待注册表，当队列中东西不满足时，可使用此对象进行注册，等待后续事件唤醒，应用场合，进入时添加队列，退出时唤醒队列，此类对象线程安全。
/// </summary>
partial class LatchMap<TKey, T>
{
    public Latch<T> this[TKey key] => _map[key];

    /// <summary>
    /// Remove a specified item from the List
    /// </summary>
    public bool Remove(TKey key) => _map.Remove(key);
}
