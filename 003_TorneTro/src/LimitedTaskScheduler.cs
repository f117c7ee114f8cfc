using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace TorneTro {
    /// <summary>
    /// Runs the tasks queued to it on the thread pool, never more at once than the given concurrency
    /// </summary>
    public class LimitedTaskScheduler : TaskScheduler {
        private readonly Queue<Task> tasks = new Queue<Task>();
        private readonly int concurrency;
        private int running;

        public LimitedTaskScheduler(int concurrency) {
            this.concurrency = concurrency;
        }

        protected override void QueueTask(Task task) {
            lock (tasks) {
                tasks.Enqueue(task);
                if (running < concurrency) {
                    running++;
                    ThreadPool.UnsafeQueueUserWorkItem(_ => RunQueuedTasks(), null);
                }
            }
        }

        private void RunQueuedTasks() {
            while (true) {
                Task task;
                lock (tasks) {
                    if (tasks.Count == 0) {
                        running--;
                        return;
                    }
                    task = tasks.Dequeue();
                }
                TryExecuteTask(task);
            }
        }

        // never inline, so a waiting thread does not run a task beyond the limit
        protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued) {
            return false;
        }

        protected override IEnumerable<Task> GetScheduledTasks() {
            lock (tasks) {
                return tasks.ToArray();
            }
        }
    }
}
