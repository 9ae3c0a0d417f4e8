using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace BooruNav.Services
{
    /// <summary>
    /// Process-wide work scheduler, pumped by ApplicationEngine.OnLoopTick. Queued operations run
    /// one at a time per queue key, in order; pending operations run a few at a time and can be
    /// cancelled until they start; immediate operations start at once. The pump only starts work,
    /// it never waits for it, and exceptions from operations are swallowed.
    /// </summary>
    internal static class OperationsManager
    {
        internal class OperatibleTask
        {
            /// <summary>
            /// WaitForCompletion keeps the queue blocked until the operation's task ends;
            /// NeverComplete frees the queue as soon as the operation has started.
            /// </summary>
            internal enum Barriers { WaitForCompletion, NeverComplete }

            internal object Sender { get; init; }
            internal object Parameter { get; init; }
            internal Func<object, object, Task> Operation { get; init; }
            internal Barriers Barrier { get; init; }
            internal DateTime NotBefore { get; init; }

            internal async Task Run()
            {
                try
                {
                    await Operation(Sender, Parameter).ConfigureAwait(false);
                }
                catch (Exception) { }
            }
        }

        private const string DefaultQueueKey = "";
        private static readonly object sync = new();
        private static readonly Dictionary<string, Queue<OperatibleTask>> queues = new();
        private static readonly HashSet<string> busyQueues = new();
        private static readonly List<OperatibleTask> pendingOperations = new();
        private static int runningPendingOperations = 0;
        private static int maxParallelPendingOperations = 4;

        /// <summary>
        /// Sets the pending-operation limit. Queued work is kept, so it can be called again.
        /// </summary>
        internal static void Initialize()
        {
            lock (sync) maxParallelPendingOperations = Math.Max(Environment.ProcessorCount, 2);
        }

        internal static void AddQueuedPendingOperation(string queueKey, object sender, object parameter, Func<object, object, Task> operation)
            => Enqueue(queueKey, new OperatibleTask { Sender = sender, Parameter = parameter, Operation = operation });

        internal static void AddQueuedPendingOperation(object sender, object parameter, Func<object, object, Task> operation, OperatibleTask.Barriers barrier = OperatibleTask.Barriers.WaitForCompletion)
            => Enqueue(DefaultQueueKey, new OperatibleTask { Sender = sender, Parameter = parameter, Operation = operation, Barrier = barrier });

        private static void Enqueue(string queueKey, OperatibleTask operatibleTask)
        {
            lock (sync)
            {
                if (!queues.TryGetValue(queueKey, out var queue)) queues[queueKey] = queue = new Queue<OperatibleTask>();
                queue.Enqueue(operatibleTask);
            }
        }

        internal static void AddPendingOperation(object sender, object parameter, Func<object, object, Task> operation, int delayMs = 0)
        {
            lock (sync) pendingOperations.Add(new OperatibleTask { Sender = sender, Parameter = parameter, Operation = operation, NotBefore = DateTime.Now.AddMilliseconds(delayMs) });
        }

        internal static void AddImmediateOperation(object sender, object parameter, Func<object, object, Task> operation)
        {
            _ = Task.Run(new OperatibleTask { Sender = sender, Parameter = parameter, Operation = operation }.Run);
        }

        /// <summary>
        /// Drops the sender's pending operations that have not started yet. True if any was dropped.
        /// </summary>
        internal static bool CancelIfHasPendingOperation(object sender)
        {
            lock (sync) return pendingOperations.RemoveAll(o => ReferenceEquals(o.Sender, sender)) > 0;
        }

        /// <summary>
        /// Starts the head of every free queue and the due pending operations up to the limit, and
        /// returns how many operations are still waiting to start.
        /// </summary>
        internal static Task<int> ExecuteIfPendingAndNotBusy()
        {
            lock (sync)
            {
                foreach (var (queueKey, queue) in queues)
                {
                    if (queue.Count == 0 || busyQueues.Contains(queueKey)) continue;
                    var operatibleTask = queue.Dequeue();
                    if (operatibleTask.Barrier == OperatibleTask.Barriers.NeverComplete)
                    {
                        _ = Task.Run(operatibleTask.Run);
                        continue;
                    }
                    busyQueues.Add(queueKey);
                    _ = Task.Run(operatibleTask.Run).ContinueWith(_ => { lock (sync) busyQueues.Remove(queueKey); });
                }

                var now = DateTime.Now;
                foreach (var operatibleTask in pendingOperations.Where(o => o.NotBefore <= now).ToList())
                {
                    if (runningPendingOperations >= maxParallelPendingOperations) break;
                    pendingOperations.Remove(operatibleTask);
                    runningPendingOperations++;
                    _ = Task.Run(operatibleTask.Run).ContinueWith(_ => { lock (sync) runningPendingOperations--; });
                }

                return Task.FromResult(queues.Values.Sum(q => q.Count) + pendingOperations.Count);
            }
        }
    }
}
