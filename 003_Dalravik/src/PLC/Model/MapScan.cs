/*
 * Collection state set from inside the assembly: a running collect number, a first-pass flag and
 * the collect time.
 */
using System;

namespace Dalravik.PLC.Model
{
    public class MapScan : Foco
    {
        public long CollectNo { get; internal set; }
        /// <summary>
        /// True only on the pass whose CollectNo is exactly 1.
        /// </summary>
        public bool FirstCollect => CollectNo == 1;
        public TimeSpan CollectTime { get; internal set; }
    }
}
