/*
 * A group collects bit or word blocks for one device, loaded from an ini map, from spreadsheet
 * rows or added one by one. Each Add method checks a block, attaches it to the device and group
 * and appends it to both BlockList and CallbackOrderList. ArrangeBlock must run after loading: it
 * indexes blocks by name, drops write-only blocks, sorts, links Pre and Next neighbours and splits
 * the addresses into Peken chunks wherever the gap exceeds SplitGapPointSize. Subclasses supply
 * the concrete block types through NewBitInstance and NewWordInstance.
 */
using System.Collections.Generic;
using System.Linq;

using Dalravik.Logging;
using Dalravik.Utils;
using Dalravik.PLC.XLS;

using Dalravik.LINQ;

namespace Dalravik.PLC.Model {

	[System.Serializable]
	public abstract class Group {
		protected static readonly Logger logger = Logger.GetLogger();

		/// <summary>
		/// Filled only by ArrangeBlock, keyed by block name; Clone hands the copy a fresh empty
		/// dictionary.
		/// </summary>
		private Dictionary<string, Block> kvBlock = new Dictionary<string, Block>();
		internal List<Peken> PekenList { get; private set; } = new List<Peken>(16);
		public List<Block> BlockList { get; internal set; } = new List<Block>(256);
		/// <summary>
		/// Kept apart from BlockList because ArrangeBlock orders it by CallbackOrder, while
		/// BlockList is ordered by address.
		/// </summary>
		internal List<Block> CallbackOrderList = new List<Block>(256);

		public int Frequency { get; set; } = 1;

		[System.Obsolete("Use BitBlock or WordBlock FirstChgd")]
		public bool IsFirstScanInvoke { get { return false; } }

		internal bool AllWriteOnly { get; set; }
		internal BitBlock NewInstBitType() {
			return NewBitInstance;
		}

		string path;
		internal virtual int MaxPointSize { get; set; }
		/// <summary>
		/// A gap between neighbouring addresses larger than this starts a new Peken chunk in
		/// ArrangeBlock.
		/// </summary>
		public virtual int SplitGapPointSize { get; set; } = 480;

		internal int EnqueuedCount { get; set; }
		private int bufSize = 32000;
		/// <summary>
		/// Logs only when the value actually changes.
		/// </summary>
		internal int OptimizedBufSize {
			get { return bufSize; }
			set {
				if (bufSize != value) {
					logger.I("{0} buffer size chgd:{1}->{2}", Name, bufSize, value);
				}
				bufSize = value;
			}
		}


		public string Path {
			get { return path; }
			// Asserts that the file exists before the path is stored.
			set { Utils.Assert.IsTrue(System.IO.File.Exists(value), "{0} File Not Exist", value);
				path = value;
			}
		}


		/// <summary>
		/// Until Name is set, a group is named by the first 10 characters of a value built from
		/// UUID.Hyphenless.
		/// </summary>
		string name = StringExt.left(DalravikExt.make(UUID.Hyphenless), 10);
		public string Name {
			get { return name; }
			set {
				this.name = value.Trim();
			}
		}

		public int IntName => NumberExt.intOf(Name, 0);
		public Dictionary<string, Block> BlockDictionary { get { return kvBlock; } }

		public virtual bool IsBit { get; set; }
		public bool IsWord { get { return !IsBit; } }

		public int FromAddress { get; protected set; }
		public virtual Device Device { get; set; }

		#region " ini "

		/***** ex
		 * [FX5U_B]
		 * 5001=5002.7
		 * 5002=5002.6
		 * 5003=5002.5
		 *
		 *[FX5U_W]
		 *6111=5004/1/N
		 *6112=5005/1/SI
		 *6022=5016/1/A
		 */
		public Group ReadDefinedMessages(bool isBit, Device device, string path) {
			return ReadDefinedMessages(Name, isBit, device, path);
		}

		/// <summary>
		/// Needs Path and Device set first. Both readers run, but each returns at once for the
		/// other group type, so a bit group reads only section B and a word group only section W.
		/// </summary>
		public virtual void ReadDefinedMessages() {
			Utils.Assert.IsFalse(Path.empty(), "{0} Path Not Set", this);
			Utils.Assert.NotNull(Device, "{0} Device Not Set", this);

			var iniUtils = new IniUtils{ FileName = Path };
			ReadBitIniMapFile(iniUtils);
			ReadWordIniMapFile(iniUtils);
		}

		/// <summary>
		/// Path is assigned first so its existence check runs before any field changes or reading
		/// starts.
		/// </summary>
		public Group ReadDefinedMessages(string name, bool bit, Device device, string path) {
			Path = path;
			Name = name;
			IsBit = bit;
			Device = device;
			ReadDefinedMessages();
			return this;
		}

		/// <summary>
		/// "5001=5002.7" yields block name 5001, address 5002 and bit 7; a "/R" option is stripped
		/// first. The bit index must be a single hex digit, e.g. "A" gives 10, and a value without
		/// '.' throws on the [1] index.
		/// </summary>
		protected virtual void ReadBitIniMapFile(IniUtils iniUtils) {
			if (IsWord) {
				return;
			}

			var keys = iniUtils.GetKeyNames("B");
			Utils.Assert.IsFalse(CollectionExt.empty(keys), "{0} Map Size 0", this);
			foreach (string key in keys) {
				if (key.Trim().Length < 1) {
					continue;
				}

				var bBlock = NewBitInstance;
				var iniV = iniUtils.GetString("B", key, string.Empty).Trim();
				iniV = ReadAutoOffOption(bBlock, iniV);
				string addrV = iniV.Split('.')[0];
				string bitIndexV = iniV.Split('.')[1];
				Utils.Assert.IsTrue(1 == bitIndexV.Length, "BitIndex fail, Hexa value 0-9, A-F");
				bBlock.Address = NumberExt.intOf(addrV, 0);
				bBlock.BitIndex = int.Parse(bitIndexV, System.Globalization.NumberStyles.HexNumber);
				bBlock.Name = key;
				bBlock.Device = Device;
				bBlock.Point = 1;
				// Group is not set here; ArrangeBlock assigns it to every block later.
				BlockList.Add(bBlock);
				CallbackOrderList.Add(bBlock);
			}
			Utils.Assert.IsTrue(BlockList.Count > 0, "Block Size Is 0");
		}

		/// <summary>
		/// "5002.7/R" sets IsAutoOff and returns "5002.7"; any other option text clears IsAutoOff.
		/// With no '/' or a leading '/', the value comes back unchanged.
		/// </summary>
		protected virtual string ReadAutoOffOption(BitBlock bit, string value) {
			var optIdx = value.Trim().IndexOf('/');
			if (optIdx < 1) {
				return value;
			}
			var option = Utils.StringUtils.SubstringAfter(value, "/").Trim();
			bit.IsAutoOff = option.Equals("R");
			return value.Substring(0, optIdx);
		}

		/// <summary>
		/// "6022=5016/1/A" yields name 6022, address 5016, 1 point and format A. A missing key
		/// reads as "/0/", and an optional fourth field of "*" or "-" marks the block as watched or
		/// write-only.
		/// </summary>
		private void ReadWordIniMapFile(IniUtils iniUtils) {
			//W

			if (IsBit) {
				return;
			}

			var keys = iniUtils.GetKeyNames("W");
			Utils.Assert.IsFalse(CollectionExt.empty(keys), "{0} Map Size 0", this);
			foreach (string key in keys) {
				if (key.Length < 1) {
					continue;
				}

				var item = NewWordInstance;
				var iniV = iniUtils.GetString("W", key, "/0/");
				var addrV = iniV.Split('/')[0].Trim();
				item.Address = ReadAddress(addrV);
				// A point count of 0 here is raised to 1 in AddWordBlock.
				item.Point = NumberExt.intOf(iniV.Split('/')[1], 0);
				string format = iniV.Split('/')[2].Trim();
				item.Format = format;
				item.IsWatch = ReadWatchOption(iniV);
				item.IsWriteOnly = ReadWriteOnlyOption(iniV);
				item.Name = key;
				item.Device = Device;
				AddWordBlock(item);
			}
			Utils.Assert.IsTrue(BlockList.Count > 0, "Block Size Is 0");
		}

		protected virtual int ReadAddress(string addr) {
			return NumberExt.intOf(addr, 0);
		}

		protected bool ReadWatchOption(string iniV) {
			if (iniV.Split('/').Length < 4) {
				return false;
			}

			return iniV.Split('/')[3].Trim().Equals("*");
		}

		protected bool ReadWriteOnlyOption(string iniV) {
			if (iniV.Split('/').Length < 4)
				return false;

			return iniV.Split('/')[3].Trim().Equals("-");
		}
		#endregion

		/// <summary>
		/// Asserts a device, a non-empty name, a non-negative address and a bit index inside btw(0,
		/// 15); the point count is then forced to 1.
		/// </summary>
		public virtual void AddBitBlock(BitBlock block) {
			AssertExt.assertNotNull(Device, "Device Not Set");
			AssertExt.assertFalse(block.Name.empty(true), "block name is null");
			AssertExt.assertTrue(block.Address >= 0 , "{0} invalid address '{1}'", block.Name, block.Address);
			AssertExt.assertTrue(block.BitIndex.btw(0, 15), "OutOfRange BitIndex 0~15, {0}", block);

			if (null == block.SubText) {
				block.SubText = string.Empty;
			}
			block.Device = Device;
			block.Point = 1;		//bool-- fix block point 1
			block.Group = this;
			BlockList.Add(block);
			CallbackOrderList.Add(block);
		}

		public void AddWordBlock(string name, int address, int point, string format, bool watch) {
			var blk = NewWordInstance;
			blk.Name = name;
			blk.Address = address;
			blk.Point = point;
			blk.Format = format;
			blk.IsWatch = watch; 
			AddWordBlock(blk);
		}

		/// <summary>
		/// Only formats A, SI, N and F pass, and a BitType block must span 1 or 2 points.
		/// </summary>
		public void AddWordBlock(WordBlock block) {
			Utils.Assert.NotNull(Device, "Device Not Set");
			Utils.Assert.IsFalse(block.Name.empty(true), "block name is null");
			Utils.Assert.IsTrue(block.Address >= 0, "{0} invalid address '{1}'", block.Name, block.Address);
			Utils.Assert.IsFalse(block.BitType && !block.Point.btw(1, 2), "{0} BitType support 1 or 2 word only", block.Name);

			string format = block.Format;
			Utils.Assert.IsTrue(format.Equals("A") || format.Equals("SI") || format.Equals("N") || format.Equals("F"), "Formats A,N,F,SI Only '{0}'", format);

			block.Group = this;
			if (0 == block.Multiple) {
				block.Multiple = 1;
			}
			// UseMultiple comes out true for Multiple 10, and also for Multiple 1 with formatter
			// "F2"; it stays false for Multiple 1 with an empty formatter or "f0". ASCII blocks
			// keep whatever UseMultiple they had.
			if (!block.IsAscii) {
				block.UseMultiple = (1 != block.Multiple || (!block.MultipleFormatter.empty(true) && !block.MultipleFormatter.Trim().eqic("f0")));
			}

			if (block.SubText.empty()) {
				block.SubText = string.Empty;
			}

			if (0 == block.Point) {
				block.Point = 1;
			}

			BlockList.Add(block);
			CallbackOrderList.Add(block); // data change callback
		}

		/// <summary>
		/// Dispatches on the runtime type, so KindE is set before the checks and appending take
		/// place.
		/// </summary>
		public Block AddBlock(Block block, System.Enum e) {
			block.KindE = e;
			if (block is BitBlock) {
				AddBitBlock(block as BitBlock);
			} else {
				AddWordBlock(block as WordBlock);
			}
			return block;
		}

		public BitBlock AddBitBlock(XlsBitBlock xlsB, System.Enum e) {
			var b = AddBitBlock(xlsB);
			b.KindE = e;
			return b;
		}
		/// <summary>
		/// Copies the spreadsheet row into a new subclass block, then runs the usual checks in
		/// AddBitBlock.
		/// </summary>
		public BitBlock AddBitBlock(XlsBitBlock xlsB) {
			var b = NewBitInstance;
			b.Name = xlsB.TagName;
			b.IsAutoOff = xlsB.AutoOff;
			b.Address = xlsB.Addr;
			b.BitIndex = xlsB.BitIndex;
			b.SubNo = xlsB.SubNo;
			b.SubText = xlsB.SubText;
			b.CallbackOrder = xlsB.CallbackOrder;
			b.IsWriteOnly = xlsB.IsWriteOnly;
			AddBitBlock(b);
			return b;
		}

		public WordBlock AddWordBlock(XlsWordBlock xlsW, System.Enum e) {
			var w = AddWordBlock(xlsW);
			w.KindE = e;
			return w;
		}

		/// <summary>
		/// Copies the spreadsheet row into a new subclass block; AddWordBlock then checks the
		/// format and derives UseMultiple.
		/// </summary>
		public WordBlock AddWordBlock(XlsWordBlock xlsW) {
			var w = NewWordInstance;
			w.Name = xlsW.TagName;
			w.Format = xlsW.Format;
			w.Address = xlsW.Addr;
			w.IsWatch = xlsW.Watch;
			w.Multiple = xlsW.MultipleV;
			w.MultipleFormatter = xlsW.MultipleFormat;
			w.Point = xlsW.Point;
			w.SubNo = xlsW.SubNo;
			w.SubText = xlsW.SubText;
			w.CallbackOrder = xlsW.CallbackOrder;
			w.BitType = xlsW.BitType;
			w.IsWriteOnly = xlsW.IsWriteOnly;
			AddWordBlock(w);
			return w;
		}

		protected abstract WordBlock NewWordInstance { get; }
		protected abstract BitBlock NewBitInstance { get; }

		/// <summary>
		/// A shallow copy with new lists; each block is cloned and re-added, which checks it again
		/// and points its Group at the copy. The cloned blocks keep Pre and Next pointing at this
		/// group's blocks, and the name dictionary is empty, so ArrangeBlock must run on the copy.
		/// Blocks that ArrangeBlock already removed as write-only are not copied.
		/// </summary>
		public Group Clone() {
			var g = this.MemberwiseClone() as Group;
			g.BlockList = new List<Block>(BlockList.Count);
			g.CallbackOrderList = new List<Block>(BlockList.Count);
			g.PekenList = new List<Peken>(16);
			foreach (var b in BlockList) {
				if (b.IsBit) {
					g.AddBitBlock(b.Clone<BitBlock>());
				} else {
					g.AddWordBlock(b.Clone<WordBlock>());
				}
			}
			g.kvBlock = new Dictionary<string, Block>();

			return g;
		}

		public void ClearBlocks() {
			BlockDictionary.Clear();
			BlockList.Clear();
			CallbackOrderList.Clear();
			PekenList.Clear();
		}

		/// <summary>
		/// Asserts that block names are unique. Write-only blocks leave BlockList but stay in
		/// BlockDictionary and CallbackOrderList.
		/// </summary>
		public virtual void ArrangeBlock() {
			BlockList.each(x => {
				x.Device = this.Device;
				x.Group = this;
				AssertExt.assertFalse(BlockDictionary.ContainsKey(x.Name), "Duplicate Block {0}", x);
				BlockDictionary.Add(x.Name, x);
			});

			// All() is true for an empty list, so a group with no blocks also takes this early
			// return. PekenList then stays empty and FromAddress keeps its old value.
			AllWriteOnly = BlockList.All(x => x.IsWriteOnly);
			if (AllWriteOnly) {
				logger.W("Removed all blocks IsWriteOnly {0}", this);
				return;			//-------------------------------------------------------->> (ALL-Write-Only) Group is OK
			}

			BlockList.RemoveAll(x => x.IsWriteOnly);

			//*** Important

			BlockList = BlockList.OrderBy(x => x.Address).ThenBy(x => x.Point).ThenBy(x => x.BitIndex).ToList();
			// Higher CallbackOrder values come first, with address and bit index breaking ties.
			CallbackOrderList = CallbackOrderList.OrderByDescending(x => x.CallbackOrder).ThenBy(x => x.Address).ThenBy(x => x.BitIndex).ToList();

			// The first block's Pre is itself and the last block's Next is itself, so no neighbour
			// is null and the asserts below hold.
			BlockList.First().Pre = BlockList.First();  //양방향체크 고려..
			BlockList.Skip(1).each((x, idx) => {
				x.Pre = BlockList[idx];
			});

			BlockList.Skip(1).each(x => {
				x.Pre.Next = x;
			});
			BlockList.Last().Next = BlockList.Last(); //양방향체크 고려..
			BlockList.ForEach(x => AssertExt.assertNotNull(x.Pre, "{0} Pre null", x));
			BlockList.ForEach(x => AssertExt.assertNotNull(x.Next, "{0} Next null", x));

			// Splits wherever the next block lies more than SplitGapPointSize addresses ahead,
			// e.g. addresses 100 and 700 with a gap of 480; the last block's Next is itself, so
			// the gap there is 0. A chunk from address 100 whose last block sits at 130 with 2
			// points gets Point 130 - 100 + 2 = 32.
			foreach (var pkns in BlockList.chunk(x => x.Next.Address - x.Address > SplitGapPointSize)) {
				PekenList.Add(new Peken {
					Address = pkns.First().Address,
					Point = pkns.Last().Address - pkns.First().Address + pkns.Last().Point,
					Chunk = pkns
				});
			}
			// The lowest address, since the list is already sorted.
			FromAddress = BlockList.First().Address;
			logger.I(this);
			PekenList.each((x, idx) => {
				logger.I("[---- {0}/{1:d}] {2}", idx, PekenList.Count, x);
			});
		}

		public override string ToString() {
			return string.Format("[{0,-10}] [{1}][{2}] Gap[{3}]", Name, IsBit ? "B" : "W", Device, SplitGapPointSize);
		}



	}

}
