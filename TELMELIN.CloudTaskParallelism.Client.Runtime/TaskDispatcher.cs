using System;
using System.Threading.Tasks;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using TELMELIN.CloudTaskParallelism.Common.Util;
using TELMELIN.CloudTaskParallelism.Common.Util.DataStructures;
using TELMELIN.CloudTaskParallelism.Common.Util.PortableData;
using TELMELIN.CloudTaskParallelism.Common.Contracts.Task;
using TELMELIN.CloudTaskParallelism.Common.Contracts.Service;

namespace TELMELIN.CloudTaskParallelism.Client.Runtime
{
    internal class TaskDispatcher
    {
        /// <summary>
        /// Holds the externalized object graph of a task, which the results are later written back
        /// onto.
        /// </summary>
        private class _TaskInvocationState
        {
            private IList<Object> _objectList;

            public _TaskInvocationState(IList<Object> objectList)
            {
                _objectList = objectList;
            }

            public IList<Object> ObjectList
            {
                get { return _objectList; }
            }
        }

        private ITaskExecution _taskExecutionService;
        private String _authorizationToken;
        private PortableCodeRegistry _codeRegistry = new PortableCodeRegistry();

        internal TaskDispatcher(ITaskExecution taskExecutionService, String authorizationToken)
        {
            _taskExecutionService = taskExecutionService;
            _authorizationToken = authorizationToken;
        }

        // Users launch the task invocation through the Distribution class:
        // Task invocation is non-blocking: it just starts a task invocation request
        // and returns a result immediately to the task system enabling concurrency.
        // The caller must wait for the potential non-existence of a result through Task's result membership.

        internal void Start(IEnumerable<DistributedTask> taskEnumeration)
        {
            _TraceInformation("Task started");

            // The tasks are copied once so that the background continuation works on a fixed list.
            IList<DistributedTask> taskList = taskEnumeration.ToList();
            IList<_TaskInvocationState> taskInvocationStates = new List<_TaskInvocationState>();

            RemoteTaskPackage taskPackage = _ExternalizeTasks(taskList, taskInvocationStates);

            _TraceInformation("Task dispatched to service");

            // This call blocks the caller; only the polling happens in the background.
            RemoteIdentifier taskPackageId = _RemoteStartTasks(taskPackage);

            // Continue with communication upon service response.
            // Returned task will throw an exception if the service invocation fails.
            Task.Factory.StartNew(() =>
            {
                try
                {
                    RemoteTaskResults executionStatus = _RemoteAwaitTasks(taskPackageId);

                    // Polling has no delay between calls; each AwaitTasks call may itself block on
                    // the service.
                    while (executionStatus.Status == RemoteTaskStatus.Running)
                    {
                        executionStatus = _RemoteAwaitTasks(taskPackageId);
                    }

                    _InternalizeTasks(executionStatus, taskList, taskInvocationStates);
                }
                catch (Exception)
                {
                    _SetTaskFaulted(taskList);
                    throw;
                }
            });
        }

        private static void _SetTaskFaulted(IList<DistributedTask> taskList)
        {
            foreach (DistributedTask task in taskList)
            {
                // Completed tasks are left alone, since SetFaulted throws on any state other than
                // Started.
                if (task.Status == DistributedTask.TaskStatus.Started)
                {
                    task.SetFaulted();
                }
            }
        }

        private RemoteIdentifier _RemoteStartTasks(RemoteTaskPackage taskPackage)
        {
            // The lock serializes calls because a single service client is shared between Start
            // callers and the background continuations.
            lock (this)
            {
                // All calls to the service shall be executed in a thread-mutual manner.
                return _taskExecutionService.StartTasks(taskPackage, _authorizationToken);
            }
        }

        private RemoteTaskResults _RemoteAwaitTasks(RemoteIdentifier taskPackageId)
        {
            lock (this)
            {
                // All calls to the service shall be executed in a thread-mutual manner.
                return _taskExecutionService.AwaitTasks(taskPackageId, _authorizationToken);
            }
        }

        // Task dispatching and results dispatching is done in two different operations,
        // reflecting their different start conditions: start and completion.
        // This approach guarantees parallelism and minimizes code complexity.

        private RemoteTaskPackage _ExternalizeTasks(IList<DistributedTask> tasks, IList<_TaskInvocationState> taskInvocationStates)
        {
            // Typically there will be different RemoteTasks but identical PortableCodes in the task package.
            // So in order to save network bandwidth, create a hash set of PortableCodes as from-sequence of RemoteTasks.
            IList<MethodInfo> distinctTaskMethods = tasks.Select(m => m.Delegate.Method).Distinct().ToList();

            // Build a task package required for remotely executing them.
            RemoteTaskPackage taskPackage = new RemoteTaskPackage();

            taskPackage.CodeList = new List<Byte[]>();
            taskPackage.TaskList = new List<RemoteTask>();

            // Add the tasks' code to the package.
            foreach (MethodInfo methodInfo in distinctTaskMethods)
            {
                Byte[] portableCode = _codeRegistry.GetPortableCode(methodInfo);
                taskPackage.CodeList.Add(portableCode);
            }

            // Add the corresponding tasks to the package.
            foreach (DistributedTask task in tasks)
            {
                DataExternalizer externalizer = _ExternalizeArguments(task.Delegate.Method, task.Delegate.Target, task.Arguments);

                _TaskInvocationState taskInvocationState = new _TaskInvocationState(externalizer.ObjectList);
                taskInvocationStates.Add(taskInvocationState);

                // Create a new remote task that shall be executed.
                RemoteTask remoteTask = new RemoteTask();

                remoteTask.CodeIndex = distinctTaskMethods.IndexOf(task.Delegate.Method);
                remoteTask.InputData =  externalizer.PortableData;

                // Add the task to the task package.
                taskPackage.TaskList.Add(remoteTask);

                // Update local task status.
                task.SetStarted();
            }

            return taskPackage;
        }

        /// <summary>
        /// Delegate.Target is passed as the first argument, so captured closure state travels with
        /// the task.
        /// </summary>
        private DataExternalizer _ExternalizeArguments(MethodInfo methodInfo, Object thisReference, Object[] arguments)
        {
            // For a non-static method, add the this reference as first parameter.
            if (!methodInfo.IsStatic)
            {
                arguments = ArrayHelper.Concatenate<Object>(thisReference, arguments);
            }

            DataDescriptor dataDescriptor = _codeRegistry.GetDataDescriptor(methodInfo);

            // Creates the externalizer and serializes parameters in the object graph rooted by arguments.
            return new DataExternalizer(dataDescriptor, arguments);
        }

        private void _InternalizeTasks(RemoteTaskResults executionStatus, IList<DistributedTask> tasks, IList<_TaskInvocationState> taskInvocationStates)
        {
            _TraceInformation("Task received from service");

            // Distribute results among individual tasks; handle task faults appropriately.
            if (executionStatus.Status == RemoteTaskStatus.Faulted)
            {
                // Every task must still be Started here; a task completed in any other way would
                // make SetFaulted throw.
                foreach (DistributedTask task in tasks)
                {
                    task.SetFaulted();
                }

                throw new Exception("Error in server-side task execution");
            }
            else if (executionStatus.Status == RemoteTaskStatus.Completed)
            {
                UpdateManager updateManager = new UpdateManager();

                // Results must come back in package order, because index i pairs a result with
                // task i and its state.
                for (Int32 i = 0; i < tasks.Count; i++)
                {
                    // Construct input arguments.
                    MethodInfo methodInfo = tasks[i].Delegate.Method;
                    DataDescriptor dataDescriptor = _codeRegistry.GetDataDescriptor(methodInfo);
                    Byte[] portableData = executionStatus.Results[i];
                    DataInternalizer internalizer = _InternalizeResult(dataDescriptor, portableData);
                    _TaskInvocationState invocationState = taskInvocationStates[i];

                    // Update modified state in argument objects.
                    updateManager.PerformUpdateForTask(internalizer.ObjectList, invocationState.ObjectList, internalizer.StaticValues, dataDescriptor);

                    // Use the updated result reference.
                    Object updateValue = internalizer.ValueArray[0];

                    // A result that refers to an argument object resolves to the caller's own
                    // instance.
                    updateValue = updateManager.FixupResultReference(updateValue);

                    tasks[i].SetCompleted(updateValue);
                }
            }
            else
            {
                throw new Exception("Invalid execution status");
            }

            _TraceInformation("Task terminated");
        }

        private DataInternalizer _InternalizeResult(DataDescriptor dataDescriptor, Byte[] portableData)
        {
            // Every result must hold exactly one value, the return value, which is null for
            // actions.
            DataInternalizer internalizer = new DataInternalizer(dataDescriptor, portableData, false);

            if (internalizer.ValueArray.Length != 1)
            {
                throw new Exception("Invalid number of result objects");
            }

            return internalizer;
        }

        private void _TraceInformation(String message)
        {
        }
    }
}
