/*
 * An empty base class of FpcConfig, marked obsolete in favour of FpcConfig.
 */
using System;

using Dalravik.Logging;
using Dalravik.Utils;

namespace Dalravik.PLC;

[Obsolete("Use FpcConfig")]
public class PFConfig {
}
