using System;
using Dalravik.LINQ;
using Dalravik.Utils;
using System.Runtime.InteropServices;

namespace Dalravik.SECSFlow.Core.Object
{
    /// <summary>
    /// JIS 8 Bits Character Code 操作类
    /// </summary>
    [Serializable]
    [Guid("57133532-8D7F-4c97-9A5D-933D5124945B")]
    [ClassInterface(ClassInterfaceType.None)]
    public class JisFormat : AsciiFormat
    {
        /// <summary>
        /// Hides the base constant, so code naming JisFormat.TYPE gets 68; the Type property
        /// reports it too.
        /// </summary>
        public new const int TYPE = 68;

        public override int Type
        {
            get { return TYPE; }
        }

        public override bool IsAsciiFormat
        {
            get { return true; }
        }

        public override string LogType
        {
            get { return "J"; }
        }
    }

}
