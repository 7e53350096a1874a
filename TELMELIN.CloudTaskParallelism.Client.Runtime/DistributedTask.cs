/*
 * Represents one unit of remote work: a delegate, its boxed arguments, a status and a result slot,
 * all guarded by one private lock. The static New overloads capture delegates taking zero to two
 * arguments, and the generic subclass adds a typed Result. The status only moves from Created to
 * Started, then to Completed or Faulted; each setter throws on any other move. A dispatcher calls
 * SetStarted and later SetCompleted or SetFaulted, while callers block in Wait or Result until one
 * of the last two has pulsed the monitor.
 */
using System;

namespace TELMELIN.CloudTaskParallelism.Client.Runtime {
    public class DistributedTask {
        public enum TaskStatus {
            Created, Started, Completed, Faulted
        }

        /// <summary>
        /// The Func and Action overloads are stored alike; only the generic subclass reads the
        /// stored value back as TResult.
        /// </summary>
        private Delegate _delegate;
        private Object[] _arguments;
        private TaskStatus _status;
        private Object _result;

        public static DistributedTask New (Action action) {
            return new DistributedTask(action, new Object[] { });
        }

        public static DistributedTask New<TInput> (Action<TInput> action, TInput arg) {
            return new DistributedTask(action, new Object[] { arg });
        }

        public static DistributedTask New<TInput1, TInput2> (Action<TInput1, TInput2> action, TInput1 arg1, TInput2 arg2) {
            return new DistributedTask(action, new Object[] {
                arg1,
                arg2
            });
        }

        public static DistributedTask<TResult> New<TResult> (Func<TResult> function) {
            return new DistributedTask<TResult>(function, new Object[] { });
        }

        public static DistributedTask<TResult> New<TInput, TResult> (Func<TInput, TResult> function, TInput arg) {
            return new DistributedTask<TResult>(function, new Object[] { arg });
        }

        public static DistributedTask<TResult> New<TInput1, TInput2, TResult> (Func<TInput1, TInput2, TResult> function, TInput1 arg1, TInput2 arg2) {
            return new DistributedTask<TResult>(function, new Object[] { arg1, arg2 });
        }

        internal DistributedTask (Delegate @delegate, Object[] arguments) {
            _delegate = @delegate;
            _arguments = arguments;
            _status = TaskStatus.Created;
            _result = null;
        }

        public TaskStatus Status {
            get {
                lock (_syncObject) {
                    return _status;
                }
            }
        }

        /// <summary>
        /// Monitor.Wait releases the lock while blocked, so SetCompleted and SetFaulted can take it
        /// and PulseAll wakes this loop. A task never started throws at once instead of blocking
        /// forever; a Completed task returns without error.
        /// </summary>
        public void Wait () {
            lock (_syncObject) {
                while (_status == TaskStatus.Started)
                    System.Threading.Monitor.Wait(_syncObject);

                if (_status == TaskStatus.Created)
                    throw new Exception("Task must be started.");

                if (_status == TaskStatus.Faulted)
                    throw new Exception("Task is faulted.");
            }
        }

        /// <summary>
        /// Monitor locks are reentrant, so calling Wait while already holding _syncObject does not
        /// deadlock; a Faulted or unstarted task throws here rather than returning null.
        /// </summary>
        internal Object Result {
            get {
                lock (_syncObject) {
                    // Wait until there is a result.
                    Wait();

                    return _result;
                }
            }
        }

        internal Delegate Delegate {
            get { return _delegate; }
        }

        internal Object[] Arguments {
            get { return _arguments; }
        }

        internal void SetStarted () {
            lock (_syncObject) {
                if (_status != TaskStatus.Created)
                    throw new Exception("Invalid task state");

                _status = TaskStatus.Started;
            }
        }

        internal void SetFaulted () {
            lock (_syncObject) {
                if (_status != TaskStatus.Started)
                    throw new Exception("Invalid task state");

                _status = TaskStatus.Faulted;

                // Pulse for _result.
                System.Threading.Monitor.PulseAll(_syncObject);
            }
        }

        internal void SetCompleted (Object result) {
            lock (_syncObject) {
                if (_status != TaskStatus.Started)
                    throw new Exception("Invalid task state");

                _status = TaskStatus.Completed;
                _result = result;

                // Pulse for _result.
                System.Threading.Monitor.PulseAll(_syncObject);
            }
        }

        /// <summary>
        /// Field initializers run before the constructor body, so the lock object exists before any
        /// member can use it, even though it is declared last.
        /// </summary>
        private Object _syncObject = new Object();
    }

    public class DistributedTask<TResult> : DistributedTask {
        internal DistributedTask (Delegate @delegate, Object[] arguments) : base(@delegate, arguments) { }

        /// <summary>
        /// Hides the untyped base Result and casts the stored object; it blocks and throws exactly
        /// as the base getter does.
        /// </summary>
        public new TResult Result {
            get { return (TResult)base.Result; }
        }
    }
}
