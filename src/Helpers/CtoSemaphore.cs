/*
 * Gates asynchronous work by a weighted count. Wait takes size units at once or queues a waiter,
 * and Release returns units and hands them to queued waiters in arrival order. The count and the
 * queue change only under one lock.
 */
using System.Linq;
using System.Threading.Tasks;

namespace CrmToOnline
{
    using System;
    using System.Collections.Generic;

    public class CtoSemaphore
    {
        private readonly object _lock = new object();
        private readonly Queue<Waiter> _waiters = new Queue<Waiter>();

        public int Count { get; private set; }

        public CtoSemaphore(int initialCount)
        {
            Count = initialCount;
        }

        /// <summary>
        /// Grants at once whenever Count covers size, even while earlier waiters are still queued.
        /// Otherwise the caller awaits a task that only Release completes.
        /// </summary>
        public Task Wait(int size = 1)
        {
            lock (_lock)
            {
                if (Count >= size)
                {
                    Count -= size;
                    return Task.CompletedTask;
                }

                var waiter = new Waiter(size);

                _waiters.Enqueue(waiter);
                return waiter.Task;
            }
        }

        public void Release(int size = 1)
        {
            lock (_lock)
            {
                Count += size;

                while (_waiters.Any())
                {
                    var currentWaiter = _waiters.Peek();

                    // Only the head of the queue is tried, so a large head request holds back
                    // smaller ones behind it. For example, with Count 1 and a head needing 3,
                    // Release(2) makes Count 3, the head is dequeued and Count drops to 0.
                    if (Count >= currentWaiter.Count)
                    {
                        _waiters.Dequeue();
                        Count -= currentWaiter.Count;

                        // Completion is posted to the thread pool so continuations of the awaiting
                        // code do not run inside the lock.
                        Task.Run(() => currentWaiter.End());
                    }
                    else
                    {
                        break;
                    }
                }

            }
        }

        private class Waiter
        {
            private readonly TaskCompletionSource<bool> _tcs;

            public int Count { get; }

            public Task Task => _tcs.Task;

            public Waiter(int count)
            {
                _tcs = new TaskCompletionSource<bool>();
                Count = count;
            }

            public void End() => _tcs.TrySetResult(true);
        }
    }
}
