using System;
using System.Collections.Generic;

using Dalravik.LINQ;
using Dalravik.Utils;
using Dalravik.Callback;
using Dalravik.PLC.Model;

namespace Dalravik.PLC;

/// <summary>
/// Queue Entry: each scan circle
/// </summary>
class QoEveryScan : QueueObject { }
/// <summary>
/// Queue Entry:  min and max CycleTime
/// </summary>
class QoScanTime : QueueObject { }

/// <summary>
/// Queue Entry:  Command Completion before next command
/// </summary>
class QoChgdChk : QueueObject { }
class QoChgdBit : QueueObject { }
class QoChgdWord : QueueObject { }

/// <summary>
/// Debounce: InValue reaches WatchedValue only after the incoming value has stayed unchanged for
/// more than Timeout milliseconds.
/// </summary>
class ChatBit {
    public int Timeout { private get; set; }
    public byte WatchedValue { get; private set; }
    byte NewValue { get; set; }
    DateTime New1Time { get; set; }

    bool Preserve => (DateTime.Now - New1Time).TotalMilliseconds > Timeout;
    public byte InValue {
        set {
            // A changed value restarts the timer, so Preserve is false at once and WatchedValue
            // keeps its old value.
            if (NewValue != value) {
                New1Time = DateTime.Now;
            }
            NewValue = value;
            if (Preserve) {
                WatchedValue = NewValue;
            }
        }
    }
    public ChatBit(byte initV) {
        NewValue = initV;
        // Backdating by an hour lets a first InValue equal to initV pass at once when Timeout is
        // under an hour.
        New1Time = DateTime.Now.AddHours(-1);
    }
}
