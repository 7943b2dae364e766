/*
 * Common base for bit and word blocks. It holds the name, address, device, group, callback
 * ordering data and the raw text value in OrgValue, and declares the encode, decode, value and
 * address-display members that subclasses supply. Pre and Next stay null until a group links its
 * sorted blocks in ArrangeBlock.
 */
using Dalravik.LINQ;

namespace Dalravik.PLC.Model {

	[System.Serializable]
	public abstract class Block : IBlock {

		internal const byte BYTE1 = 0x01, BYTE0 = 0x00;

		private const string KIND_UNDEF = "0";		//must be '0'

		public bool FirstChgd { get; internal set; } = true;

		[System.NonSerialized]
		public FpcManager Owner;

		public int Point { get; set; } = 1;

		public abstract bool IsBit { get; }

		internal Block Next { get; set; }
		internal Block Pre { get; set; }

		public bool Faked { get { return this is Dalravik.PLC.FAKE.FakeBitBlock || this is Dalravik.PLC.FAKE.FakeWordBlock; } }

		internal bool ValueChgd { get; set; }

		public bool NoLoG { get; set; }

		public System.Enum KindE { get; set; }
		public int CallbackOrder { get; set; }
		public int SubNo { get; set; }
		public string SubText { get; set; } 
		public object SubObject { get; set; } 
		public string Comment { get; set; }

		public Block() {
			Name = OrgValue = ConfigID = Comment = string.Empty;
		}

		public string ConfigID { get; set; }

		public bool IsWriteOnly { get; set; }

		public virtual int BitIndex { get; set; }

		internal bool BitIdxUpper { get { return BitIndex > 7; } }
		/// <summary>
		/// Maps a 0–15 bit index onto a byte-local 0–7 index, e.g. BitIndex 10 gives BitIdxUpper
		/// true and BitIdx_07 2.
		/// </summary>
		internal int BitIdx_07 { get { return BitIdxUpper ? BitIndex - 8 : BitIndex; } }

		public Device Device { get; set; }
		public Group Group { get; set; }
		internal string OrgValue { get; set; }

		global::System.String _name = string.Empty;
		public string Name { get { return _name; }
			set {
				// When value.empty() is true the assignment is ignored and the old name stays;
				// other names are stored trimmed.
				if (!value.empty()) {
					_name = value.Trim();
				}
			}
		}

		public int IntName => NumberExt.intOf(Name, 0);
		public abstract T Clone<T>() where T : IBlock;

		public abstract byte[] Encode { get; }
		public abstract void Decode(byte[] bs);

		public abstract string DspAddr { get; }
		public int Address { get; set; }
		public abstract string Value { get; set; }

		public int ChgdCount { get; set; }

		protected string LogKind() {
			if (null == KindE) {
				return string.Empty;
			}
			string v = KindE.ToString();
			// Enum.ToString prints the number for a value with no defined name, so a kind value of
			// 0 without a name prints "0" and adds nothing to ToString.
			return v.Equals(KIND_UNDEF) ? string.Empty : v;
		}
	}

}
