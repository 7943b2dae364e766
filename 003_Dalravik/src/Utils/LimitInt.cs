/*
 * A cyclic counter: converting an int sets the max, and Next steps from Min up to max, then wraps
 * back to Min.
 */
using System.Threading;

namespace Dalravik.Utils
{
	public class LimitInt
	{
		int min;
		int curr;
		public static implicit operator LimitInt(int max) => new LimitInt(max);

		int max = int.MaxValue;
		LimitInt(int max)
		{
			Min = 1;
			this.max = max;
		}

		public int Min { get => min; set => min = curr = value; }
		public int Max { get => max; }
		public int Curr => curr > max ? curr = min : curr;
		public int Next
		{
			get
			{
				// Returns the value before incrementing. With max 3, Next yields 1, 2, 3, then 1
				// again.
				try { return Curr; } finally { Interlocked.Increment(ref curr); }
			}
		}
	}
}
