/*
 * IsWaiting is true while setThd holds at least one thread; IsNotifyFalse is a flag kept alongside
 * it.
 */
using System.Threading;
using Dalravik.Concurrent;

namespace Dalravik
{
	public class Lockable : ILockable
	{
		internal TsSet<Thread> setThd = new TsSet<Thread>();

		internal bool IsNotifyFalse { get; set; }

		public bool IsWaiting => setThd.Count > 0;
	}
}
