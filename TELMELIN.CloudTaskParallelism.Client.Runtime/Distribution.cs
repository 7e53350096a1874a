/*
 * Gives callers a loop-style way to run delegates remotely: each overload wraps every iteration or
 * item in a DistributedTask holding the loop variable as its only argument. Invoke sends the whole
 * set through one TaskDispatcher as a single batch and then waits on each task in turn. After that
 * the optional aggregator runs on the calling thread in index or enumeration order, receiving each
 * input with its result. Start and Await expose the two halves separately, so several batches can
 * be in flight before any waiting.
 */
using System;
using System.Collections.Generic;
using TELMELIN.CloudTaskParallelism.Common.Contracts.Service;

namespace TELMELIN.CloudTaskParallelism.Client.Runtime {
    public class Distribution {
        public Distribution (String serviceUri, String authorizationToken) {
            _dispatcher = new TaskDispatcher(new TaskServiceStub(serviceUri), authorizationToken);
        }

        internal Distribution (ITaskExecution taskExecutionService, String authorizationToken) {
            _dispatcher = new TaskDispatcher(taskExecutionService, authorizationToken);
        }

        public void ParallelFor<TResult> (Int32 fromInclusive, Int32 toExclusive, Func<Int32, TResult> body, Action<Int32, TResult> aggregator) {
            // Slot i - fromInclusive holds iteration i; for the range 3 to 7 that is four tasks in
            // slots 0 to 3, and equal bounds give zero tasks.
            DistributedTask<TResult>[] taskList = new DistributedTask<TResult>[toExclusive - fromInclusive];

            for (Int32 i = fromInclusive; i < toExclusive; i++) {
                taskList[i - fromInclusive] = DistributedTask.New(body, i);
            }

            Invoke(taskList);

            if (aggregator != null) {
                for (Int32 i = fromInclusive; i < toExclusive; i++) {
                    // Result blocks until the task is finished; a faulted task throws here, so
                    // aggregation stops at the first faulted index.
                    aggregator(i, taskList[i - fromInclusive].Result);
                }
            }
        }

        public void ParallelFor (Int32 fromInclusive, Int32 toExclusive, Action<Int32> body) {
            DistributedTask[] taskList = new DistributedTask[toExclusive - fromInclusive];

            for (Int32 i = fromInclusive; i < toExclusive; i++) {
                taskList[i - fromInclusive] = DistributedTask.New(body, i);
            }

            Invoke(taskList);
        }

        public void ParallelFor<TResult> (Int64 fromInclusive, Int64 toExclusive, Func<Int64, TResult> loopStep, Action<Int64, TResult> aggregator) {
            // Same layout as the Int32 overload, using a long length and long indices.
            DistributedTask<TResult>[] taskList = new DistributedTask<TResult>[toExclusive - fromInclusive];

            for (Int64 i = fromInclusive; i < toExclusive; i++) {
                taskList[i - fromInclusive] = DistributedTask.New(loopStep, i);
            }

            Invoke(taskList);

            if (aggregator != null) {
                for (Int64 i = fromInclusive; i < toExclusive; i++) {
                    aggregator(i, taskList[i - fromInclusive].Result);
                }
            }
        }

        public void ParallelFor (Int64 fromInclusive, Int64 toExclusive, Action<Int64> body) {
            DistributedTask[] taskList = new DistributedTask[toExclusive - fromInclusive];

            for (Int64 i = fromInclusive; i < toExclusive; i++) {
                taskList[i - fromInclusive] = DistributedTask.New(body, i);
            }

            Invoke(taskList);
        }

        public void ParallelForEach<TItem, TResult> (IEnumerable<TItem> set, Func<TItem, TResult> body, Action<TItem, TResult> aggregator) {
            // Keeps items in the same order as their tasks, so the aggregator gets item i with the
            // result of task i; the input set is enumerated only once.
            List<TItem> itemList = new List<TItem>();
            List<DistributedTask<TResult>> taskList = new List<DistributedTask<TResult>>();

            foreach (TItem i in set) {
                itemList.Add(i);
                taskList.Add(DistributedTask.New(body, i));
            }

            Invoke(taskList);

            if (aggregator != null) {
                for (Int32 i = 0; i < taskList.Count; i++) {
                    aggregator(itemList[i], taskList[i].Result);
                }
            }
        }

        public void ParallelForEach<TItem> (IEnumerable<TItem> set, Action<TItem> body) {
            List<DistributedTask> taskList = new List<DistributedTask>();

            foreach (TItem i in set) {
                taskList.Add(DistributedTask.New(body, i));
            }

            Invoke(taskList);
        }

        // Invocation pattern: asynchronous == 0..m Start() calls followed by 0..n Await() calls.

        public void Start (IEnumerable<DistributedTask> tasks) {
            // Returns once the batch is handed to the service; the dispatcher has by then marked
            // each task Started, so a later Await blocks until results arrive.
            _dispatcher.Start(tasks);
        }

        public void Start (params DistributedTask[] tasks) {
            _dispatcher.Start(tasks);
        }

        public void Await (IEnumerable<DistributedTask> tasks) {
            foreach (DistributedTask task in tasks) {
                // Wait throws for a faulted or never-started task, which ends the loop before
                // later tasks are waited on.
                task.Wait();
            }
        }

        public void Await (params DistributedTask[] tasks) {
            foreach (DistributedTask task in tasks) {
                task.Wait();
            }
        }

        // Invocation pattern: synchronous == 1 Start() call followed by 1 Await() call.

        public void Invoke (IEnumerable<DistributedTask> tasks) {
            // The sequence is enumerated twice, once to start and once to await, so it must yield
            // the same task objects both times; the loop methods above pass arrays or lists.
            Start(tasks);
            Await(tasks);
        }

        public void Invoke (params DistributedTask[] tasks) {
            Start(tasks);
            Await(tasks);
        }

        /// <summary>
        /// One dispatcher per instance, so all batches sent through it share its code cache and its
        /// lock on service calls.
        /// </summary>
        private TaskDispatcher _dispatcher;
    }
}
