/*
 * Holds one transfer's total and accumulated byte counts, with a whole-number percentage derived
 * from them and an "accum/total" text form.
 */
using System;

using Dalravik.LINQ;

namespace Dalravik.FFTP
{
	[Serializable]
	public class ProgressInfo //sz, accm
	{
		public int TotalSize { get; set; }
		public int AccumSize { get; set; }

		public int ProgressPercentage
		{
			get
			{
				return Utils.NumUtils.Percent(AccumSize, TotalSize).intOf();
			}
		}

		public override string ToString()
		{
			return StringExt.format("{0}/{1}", AccumSize, TotalSize);
		}
	}
}
