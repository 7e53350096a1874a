using System;
using System.Collections.Generic;
using System.Linq;
using TELMELIN.CloudTaskParallelism.Common.Contracts.Task;
using System.Threading.Tasks;
using TELMELIN.CloudTaskParallelism.Common.Util.PortableCode;
using TELMELIN.CloudTaskParallelism.Common.Util.PortableData;
using TELMELIN.CloudTaskParallelism.Common.Util.DataStructures;
using System.Reflection;

namespace TELMELIN.CloudTaskParallelism.Server.Runtime
{
	/*
	 * Takes care of the server-side task distribution process.
	 */
	public class RemoteTaskScheduler
	{
		// How long to wait for results on getting them, in milliseconds
		private const int _WaitTimeoutOnGetResult = 5000;

		//
		// Public interface
		//

		// Schedule tasks on server, utilising all available cores.
		public RemoteIdentifier StartTasks(RemoteTaskPackage taskPackage)
		{
			lock(_syncRoot)
			{
				_ScheduledTaskPackage newScheduledTaskPackage = 
					new _ScheduledTaskPackage();

				// Preliminary checks
				_Check(taskPackage.CodeList != null, "Malformed data contract");

				// Schedule all tasks together
				_Check(taskPackage.TaskList != null, "Malformed data contract");
				foreach(RemoteTask task in taskPackage.TaskList)
				{
					_Check(task.InputData != null, "Malformed data contract");
					_Check((task.CodeIndex >= 0) && 
						(task.CodeIndex < taskPackage.CodeList.Count),
						"Malformed data contract");

					CodeInternalizer codeInternalizer = 
						new CodeInternalizer(
							taskPackage.CodeList[task.CodeIndex]);
					var dataDescriptor = codeInternalizer.DataDescriptor;
					DataInternalizer dataInternalizer = 
						new DataInternalizer(dataDescriptor, task.InputData,
											 true);

					Task<object[]> newTask = _CreateTask(
						codeInternalizer.TaskMethod,
						dataInternalizer.ValueArray);

					newScheduledTaskPackage.DataDescriptorList.Add(
						dataDescriptor);
					newScheduledTaskPackage.TaskList.Add(newTask);
					newScheduledTaskPackage.TaskInputStateList.Add(
						new _TaskInputState(
							dataInternalizer.ObjectList));
				}
            
				// Store scheduled tasks for later completion
				RemoteIdentifier packageId = _NewRemoteIdentifier();
				_scheduledTaskPackages.Add(packageId, 
					newScheduledTaskPackage);

				// Mark the current time for later timeout detection
				newScheduledTaskPackage.StartTime = DateTime.Now;

				// Start all tasks together that actually get executed in
				// parallel
				foreach (Task task in newScheduledTaskPackage.TaskList)
				{
					task.Start();
				}

				return packageId;
			}
		}

		/*
		 * Creates a task for a given invoke call by splitting the method
		 * into the this pointer for instance methods and the rest of the
		 * arguments.
		 */
		private Task<object[]> _CreateTask(MethodInfo methodInfo,
										   object[] arguments)
		{
			object thisArgument;  
			object[] otherArguments; 

			if(methodInfo.IsStatic)
			{
				thisArgument = null; 
				otherArguments = arguments;  
			}
			else
			{
				arguments.SplitFirst(out thisArgument, out otherArguments);  
			}

			return new Task<object[]>(() =>
            {
                object returnValue;
                
				returnValue = methodInfo.Invoke(thisArgument, 
												otherArguments);

				return new object[]{returnValue}; // Void methods return null
            });
		}

		// Blocks until tasks have been completed.
		public RemoteTaskResults AwaitTasks(RemoteIdentifier taskPackageId)
		{
			_ScheduledTaskPackage scheduledTaskPackage;
			lock(_syncRoot)
			{
				_Check(_scheduledTaskPackages.ContainsKey(taskPackageId), 
					   "Invalid execution handle");

				scheduledTaskPackage = 
					_scheduledTaskPackages[taskPackageId];
			}
				
            
			// Wait for all tasks together, outside the lock, so other packages
			// can be started and awaited meanwhile
			try
			{
				Task.WaitAll(scheduledTaskPackage.TaskList.ToArray(),
							 _WaitTimeoutOnGetResult);
			}
			catch(AggregateException)
			{
				// Exceptions get reported as task status "Faulted"
			}

			lock(_syncRoot)
			{
				// Collect results together
				RemoteTaskResults result = new RemoteTaskResults();
				result.Status = _CollectStatus(scheduledTaskPackage);
				if(result.Status == RemoteTaskStatus.Faulted)
				{
					// No further access
					_scheduledTaskPackages.Remove(taskPackageId); 
				}
				else if(result.Status == RemoteTaskStatus.Completed)
				{
					result.Results = _CollectResults(
						scheduledTaskPackage);
 
					// No further access
					_scheduledTaskPackages.Remove(taskPackageId); 
				} // No removal while still running

				return result; 
			}
		}

		// Collect the status of a group of tasks.
		private RemoteTaskStatus _CollectStatus(
			_ScheduledTaskPackage group)
		{
			foreach(var task in group.TaskList)
			{
				switch(task.Status)
				{
					case TaskStatus.Running:
					case TaskStatus.WaitingToRun:
					case TaskStatus.WaitingForActivation:
						return RemoteTaskStatus.Running; 
						
					case TaskStatus.Faulted:
					case TaskStatus.Canceled:
						return RemoteTaskStatus.Faulted;

					case TaskStatus.RanToCompletion: // -> continue
						break; 
					
					default:
						_Check(false, "Invalid internal task status " + 
							task.Status);
						break;
				}  
			}

			// All RanToCompletion
			return RemoteTaskStatus.Completed;
		}

		// Collect the results of a group of tasks.
		private List<byte[]> _CollectResults(_ScheduledTaskPackage scheduledTaskSet)
		{
			List<byte[]> collectedResults = new List<byte[]>();

			for (int i = 0; i < scheduledTaskSet.TaskList.Count; i++)
			{
				Task<object[]> task = scheduledTaskSet.TaskList[i];
				DataDescriptor dataDescriptor = 
					scheduledTaskSet.DataDescriptorList[i];
				_TaskInputState inputValueState = 
					scheduledTaskSet.TaskInputStateList[i];
				DataExternalizer dataExternalizer = new DataExternalizer(
					dataDescriptor, inputValueState.ObjectList, 
					task.Result);

				collectedResults.Add(dataExternalizer.PortableData);
			}

			return collectedResults;
		}

		// Internal consistency check
		private void _Check(bool condition, string errorMessage)
		{
			if(!condition)
			{
				throw new Exception(errorMessage);
			}
		}

		// Generate a new remote identifier
		private RemoteIdentifier _NewRemoteIdentifier()
		{
			var newIdentifier = new RemoteIdentifier();
			newIdentifier.GUID = Guid.NewGuid().ToString();
			return newIdentifier;
		}

		// Store the state of task-related input for later output preparation.
		private class _TaskInputState
		{
			private IList<object> _objectList;
			public _TaskInputState(IList<object> objectList)
			{
				_objectList = objectList;
			}
			
			public IList<object> ObjectList
			{
				get { return _objectList; }
			}
		}
		
		// Store a scheduled task.
		private class _ScheduledTaskPackage
		{
			private List<Task<object[]>> _taskList = 
				new List<Task<object[]>>();
			private List<DataDescriptor> _dataDescriptorList =
				new List<DataDescriptor>();
			private List<_TaskInputState> _taskInputStateList =
				new List<_TaskInputState>();
			private DateTime _startTime;
			
			//
			// Public interface
			//
			
			public List<Task<object[]>> TaskList
			{
				get { return _taskList; }
			}
			public List<DataDescriptor> DataDescriptorList
			{
				get { return _dataDescriptorList; }
			}
			public List<_TaskInputState> TaskInputStateList
			{
				get { return _taskInputStateList; }
			}
			public DateTime StartTime
			{
				set { _startTime = value; }
				get { return _startTime; }
			}
		}
		
		// Scheduled task storage
		private IDictionary<RemoteIdentifier, _ScheduledTaskPackage>
			_scheduledTaskPackages = 
			new Dictionary<RemoteIdentifier, _ScheduledTaskPackage>();

		// For scheduled task storage access coordination
		private object _syncRoot = new object();
	}
}
