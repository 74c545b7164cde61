// Stand-in for ParallelExtensionsExtras' QueuedTaskScheduler (not served here): priority queues
// that share one concurrency limit; a lower priority number is served first, and tasks run on the
// target scheduler.
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace System.Threading.Tasks.Schedulers
{
    /// <summary>
    /// The library's QueuedTaskScheduler is itself a TaskScheduler and IDisposable. This stub is
    /// neither, so tasks reach it only through the schedulers that ActivateNewQueue returns.
    /// </summary>
    public sealed class QueuedTaskScheduler
    {
        private readonly TaskScheduler targetScheduler;
        private readonly int maxConcurrencyLevel;
        private readonly List<PriorityQueue> queues = new List<PriorityQueue>();
        private readonly object gate = new object();
        private int running;

        public QueuedTaskScheduler(TaskScheduler targetScheduler, int maxConcurrencyLevel)
        {
            if (maxConcurrencyLevel < 1) throw new ArgumentOutOfRangeException("maxConcurrencyLevel");
            this.targetScheduler = targetScheduler;
            this.maxConcurrencyLevel = maxConcurrencyLevel;
        }

        public TaskScheduler ActivateNewQueue(int priority)
        {
            var queue = new PriorityQueue(this, priority);
            lock (gate)
            {
                queues.Add(queue);
                // OrderBy is stable, so queues of equal priority keep their creation order.
                var ordered = queues.OrderBy(q => q.Priority).ToList();
                queues.Clear();
                queues.AddRange(ordered);
            }
            return queue;
        }

        private void Dispatch()
        {
            lock (gate)
            {
                while (running < maxConcurrencyLevel)
                {
                    PriorityQueue source = null;
                    Task next = null;
                    // Because queues are scanned in list order, this always serves the first
                    // non-empty queue of a priority, whereas the library rotates among queues of
                    // equal priority.
                    foreach (var queue in queues)
                    {
                        if (queue.Pending.Count > 0)
                        {
                            source = queue;
                            next = queue.Pending.Dequeue();
                            break;
                        }
                    }
                    if (next == null) return;

                    running++;
                    Task.Factory.StartNew(() => Run(source, next), CancellationToken.None, TaskCreationOptions.None, targetScheduler);
                }
            }
        }

        private void Run(PriorityQueue source, Task task)
        {
            try
            {
                source.Execute(task);
            }
            finally
            {
                lock (gate) running--;
                Dispatch();
            }
        }

        private sealed class PriorityQueue : TaskScheduler
        {
            private readonly QueuedTaskScheduler owner;
            internal readonly Queue<Task> Pending = new Queue<Task>();
            internal readonly int Priority;

            internal PriorityQueue(QueuedTaskScheduler owner, int priority)
            {
                this.owner = owner;
                Priority = priority;
            }

            public override int MaximumConcurrencyLevel => owner.maxConcurrencyLevel;

            internal void Execute(Task task) => TryExecuteTask(task);

            protected override void QueueTask(Task task)
            {
                lock (owner.gate) Pending.Enqueue(task);
                owner.Dispatch();
            }

            protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued) => false;

            protected override IEnumerable<Task> GetScheduledTasks()
            {
                lock (owner.gate) return Pending.ToArray();
            }
        }
    }
}
