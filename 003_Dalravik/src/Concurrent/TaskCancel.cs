/*
 * Groups tasks into rounds that share one cancellation source. Add collects tasks, Cancel signals
 * the source, and WaitAll blocks until every collected task ends before starting a new round.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;

namespace Dalravik.Concurrent
{
    public class TaskCancel
    {
        private ConcurrentBag<Task> bag = new ConcurrentBag<Task>();
        private CancellationTokenSource cts = new CancellationTokenSource();

        public void Add( Task task)
        {
            bag.Add(task);
        }

        public void Callback(Action action)
        {
            cts.Token.Register(action);
        }
        public bool Canceled
        {
            get {
                return cts.IsCancellationRequested;
            }
        }
        public void WaitAll()
        {
            Task.WaitAll(bag.ToArray());
            bag = new ConcurrentBag<Task>();
            // A fresh source resets Canceled to false, and callbacks registered earlier will not
            // fire in the next round.
            cts = new CancellationTokenSource();
        }
        public void Cancel()
        {
            cts.Cancel();
        }
    }
}
