/*
 * A bit block with no behaviour of its own; Block.Faked reports true for it.
 */
using System;

using Dalravik.PLC.Model;

namespace Dalravik.PLC.FAKE {
	[Serializable]
	public class FakeBitBlock : BitBlock {
	}
}
