using System;
using System.Runtime.InteropServices;
using Dalravik.LINQ;
using Dalravik.Utils;
using Dalravik.SECSFlow.Core.Utils;
using Dalravik.SECSFlow.Core.Object;

namespace Dalravik.SECSFlow.Core.Object
{
    [Serializable]
    [Guid("57133532-8D7F-4c97-9A5D-933D5124945B")]
    [ClassInterface(ClassInterfaceType.None)]
    public partial class JisFormat : AsciiFormat
    {
        /// <summary>
        /// "new" hides the base constant, so only code that names JisFormat.TYPE sees this value.
        /// </summary>
        public new const int TYPE = 0x44;
        /// <summary>
        /// Reporting as ASCII lets text handling follow the AsciiFormat path. This class changes
        /// only the format code and the log tag.
        /// </summary>
        public override bool IsAsciiFormat
        {
            get { return true; }
        }
        public override string LogType
        {
            get { return "J"; }
        }

        public JisFormat()
        {

        }
    }
}
