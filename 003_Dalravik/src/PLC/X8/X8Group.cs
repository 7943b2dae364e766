/*
 * X8 group settings. It names the data table, parses its number and supplies X8-specific block
 * instances for the base group to fill.
 */
using System;
using Dalravik.LINQ;
using Dalravik.PLC.Model;

namespace Dalravik.PLC.X8 {
    [Serializable]
    public class X8Group : Group {
        public X8Group() {
            // Defaults set here are overwritten if the group is configured differently.
            DataTable = "N100"; // default. 
            SplitGapPointSize = 100; // default.
        }

        public string DataTable { get; set; }
        /// <summary>
        /// Parses everything after the first character, with 0 as the fallback argument; "N100"
        /// gives 100. The result goes into the data table field of each request.
        /// </summary>
        internal int DataTableNo => NumberExt.intOf(DataTable.Substring(1), 0);

        /// <summary>
        /// Factory hooks that make the base group build X8 block types.
        /// </summary>
        protected override WordBlock NewWordInstance => new X8WordBlock();
        protected override BitBlock NewBitInstance => new X8BitBlock();
        internal override int MaxPointSize => 100;
    }
}
