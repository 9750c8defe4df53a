/*
 * Runs groups of delegates in parallel and blocks until all finish. Actions go through the thread
 * pool, each signalling its own event. Tasks each get a dedicated background thread that is then
 * joined. The instance collects both lists through chained Add calls; the static overload takes
 * any sequence of actions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Prisanix.Services
{
    public class TaskWorker
    {
        private readonly List<ThreadStart> _tasks = new List<ThreadStart>();
        private readonly List<Action> _actions = new List<Action>();

        public TaskWorker AddAction(Action action)
        {
            _actions.Add(action);
            return this;
        }

        [Obsolete]
        public TaskWorker AddTask(ThreadStart task)
        {
            _tasks.Add(task);
            return this;
        }

        public static void DoAndWait(IEnumerable<Action> actions)
        {
            // Materialising the sequence once keeps the handle array and the loop over the same
            // count of items.
            var actionsList = actions.ToList();
            ManualResetEvent[] handles = new ManualResetEvent[actionsList.Count];
            for (int i = 0; i < actionsList.Count; i++)
            {
                handles[i] = new ManualResetEvent(false);
                // Per-iteration copies make each closure capture its own action and handle, not
                // the shared loop index.
                var currentAction = actionsList[i];
                var currentHandle = handles[i];
                Action wrappedAction = () =>
                {
                    try
                    {
                        currentAction();
                    }
                    catch (Exception ex)
                    {
                        if (KApp.Context != null)
                            KApp.Context.Log.WriteError(ex);
                    }
                    finally
                    {
                        // Setting the handle in finally means a throwing action still releases the
                        // wait below.
                        currentHandle.Set();
                    }
                };
                ThreadPool.QueueUserWorkItem(x => wrappedAction());
            }

            foreach (var handle in handles)
            {
                handle.WaitOne();
            }
        }

        /// <summary>
        /// All actions finish before any task thread starts.
        /// </summary>
        public void DoAndWait()
        {
            if (_actions.Count > 0)
                DoAndWait(_actions);

            if (_tasks.Count > 0)
            {
                List<Thread> threads = new List<Thread>();
                foreach (var task in _tasks)
                {
                    threads.Add(new Thread(task) { IsBackground = true });
                    threads[threads.Count - 1].Start();
                }
                foreach (var thread in threads)
                {
                    thread.Join();
                }
            }
        }
    }
}
