using System;
using Dalravik.LINQ;

namespace Dalravik.SECSFlow.Core.Object
{
	[Serializable()]
	public class ListFormat:Format
	{
		public const int TYPE = 0x0;

		public ListFormat() {
			Length = 0;
		}
		
		public ListFormat(int length) : this(string.Empty, length) {}
		
		public ListFormat(string name, int length) {
			Name = name; Length = length;
		}

		public SFMessage Root() { return Message; }

		/// <summary>
		/// Nothing happens when count is not positive or the list has no children.
		/// </summary>
		public override void DuplicateChildren(int count) {
			if(count <=0 ) return;
			int size = Children.Count;
			if(size == 0) return;
			for(int i=0; i<count; i++) {
				for(int j=0; j<size; ++j) Insert(0, Children[j].Clone(Message));
				Length += Children.Count;
			}
		}
		/// <summary>
		/// Writes only the header, always with one length byte holding Children.Count; children are
		/// written as separate items.
		/// </summary>
		internal override void Encode(Dalravik.Utils.MemoryBuffer mb) {
			mb.Append(Type + 1);
			mb.Append(Children.Count);
		}

		/// <summary>
		/// The decoded value is the child count as text.
		/// </summary>
		internal override void Decode() { OriginValue = Length.ToString(); }

		public override int Type { get { return TYPE; } }

        public override int IntValue {
            get {
                throw new InvalidOperationException("IntValue is not supported in ListFormat");
            }
            set {
                throw new InvalidOperationException("IntValue is not supported in ListFormat");
            }
        }

		/// <summary>
		/// With a message set, only "L:n" is returned and children are not listed.
		/// </summary>
		public override String LogFormat() {
			if(Message is SFMessage) {
				return "L:" + Length + NEWLINE;
			}
			string length = Length.ToString();
			String ret = Tab(Level) + "L[" + length + "]:" + Children.Count + "<" + Name + ">" + (Comment.empty() ? string.Empty : " ")  + Comment + NEWLINE;
			foreach(Format child in Children) ret += child.LogFormat();
			return ret + Tab(Level) + "L[" + length + "]:" + Children.Count + "</" + Name + ">" + NEWLINE;
		}

		public override string LogType { get { return "L"; } }

		public override bool IsListFormat { get { return true; } }
	}
}
