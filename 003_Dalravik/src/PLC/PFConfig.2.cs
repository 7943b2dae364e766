using System;
using System.Xml.Serialization;
using Dalravik.IO;

namespace Dalravik.PLC {
	/// <summary>Dalravik4_4.16-2.150921</summary>
	[Obsolete("Use FpcConfig")]
	public class PFConfig {
	}
}
