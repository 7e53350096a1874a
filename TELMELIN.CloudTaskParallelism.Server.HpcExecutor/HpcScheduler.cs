/*
 * Splits a task package into partitions, writes each partition as an XML input file, and submits
 * one cluster job with one task per partition, each running the kernel executable on its own
 * input/output file pair. StartTasks stores the job under a new random identifier. AwaitTasks
 * looks it up, polls the job state until it ends or the configured wait runs out, and after
 * success merges the output files in partition order. An ended job has its files deleted and its
 * identifier dropped. A running job stays registered, so AwaitTasks can be called again.
 */
using System;
using System.IO;
using System.Threading;
using System.Diagnostics;
using System.Collections.Generic;
using Microsoft.Hpc.Scheduler;
using System.Xml.Serialization;
using Microsoft.Hpc.Scheduler.Properties;
using TELMELIN.CloudTaskParallelism.Common.Contracts.Task;

namespace TELMELIN.CloudTaskParallelism.Server.HpcExecutor
{
	public sealed class HpcScheduler : IDisposable
	{
		private const string _JobNamePrefix = "CloudTaskParallelism";
		private IScheduler _scheduler;
		private XmlSerializer _inputSerializer;
		private XmlSerializer _outputSerializer;
		private TraceSource _traceSource = new TraceSource("HpcExecutor.HpcScheduler");
        /// <summary>
        /// Written by StartTasks and read or pruned by AwaitTasks; entries live from submission
        /// until the job is seen to end.
        /// </summary>
        private IDictionary<RemoteIdentifier, HpcJob> _handleToJobMap;
		// The map is shared by all service calls, which may run at the same time.
		private object _syncRoot = new object();


		/// <summary>
		/// Connects to the head node at once, so a failed connection makes construction throw.
		/// </summary>
		public HpcScheduler()
		{
			_scheduler = new Scheduler();
			_inputSerializer = new XmlSerializer(typeof(RemoteTaskPackage));
			_outputSerializer = new XmlSerializer(typeof(RemoteTaskResults));
            _handleToJobMap = new Dictionary<RemoteIdentifier, HpcJob>();
			_Connect();
		}

		public void Dispose()
		{
			if (_scheduler != null)
			{
				_scheduler.Close();
				_scheduler = null;
			}
		}

		public RemoteIdentifier StartTasks(RemoteTaskPackage taskPackage)
		{
			_TraceInformation("Start tasks");

			int numberOfNodes = _scheduler.GetCounters().TotalNodes;
			int numberOfCores = _scheduler.GetCounters().TotalCores;
			int numberOfReadyNodes = _scheduler.GetCounters().ReadyNodes;
			if (numberOfReadyNodes == 0)
			{
				numberOfReadyNodes = 1;
			}
			// Ceiling division: 30 cores on 4 nodes gives (30 + 3) / 4 = 8 cores per node.
			int coresPerNode = (numberOfCores + (numberOfNodes - 1)) / numberOfNodes;
			_TraceInformation("Number of cores per node: " + coresPerNode);
			// Caps partitions by ready nodes and by work size: 100 tasks, 8 cores per node and a
			// minimum of 2 tasks per core give 100 / 8 / 2 = 6, and with 3 ready nodes the result
			// is 3.
			int numberOfTaskPartitions = Math.Min(numberOfReadyNodes, taskPackage.TaskList.Count / coresPerNode / AppSettings.MinTaksPerCore);
			_TraceInformation("Number of partitions: " + numberOfTaskPartitions);
			// Fewer tasks than one node's minimum still yields a single partition holding them
			// all.
			if (numberOfTaskPartitions == 0)
			{
				numberOfTaskPartitions = 1;
			}
			// Integer division leaves a remainder; for 100 tasks in 3 partitions each gets 33
			// here.
			int numberOfTasksPerPartitions = taskPackage.TaskList.Count / numberOfTaskPartitions;
			ISchedulerJob job = _scheduler.CreateJob();
			job.MinimumNumberOfNodes = 1;
			job.MaximumNumberOfNodes = numberOfTaskPartitions;
			job.Name = string.Format("{0}_{1}", _JobNamePrefix, _GetDistinctId());
			HpcJob hpcJob = new HpcJob(job);

			for (int partitionId = 0; partitionId < numberOfTaskPartitions; partitionId++)
			{
				int numberOfTasks = numberOfTasksPerPartitions;
				if (partitionId == numberOfTaskPartitions - 1)
				{
					// The last partition takes the remainder as well: 100 - 2 * 33 = 34 tasks.
					numberOfTasks = taskPackage.TaskList.Count - (numberOfTaskPartitions - 1) * numberOfTasksPerPartitions;
				}
				// Every partition carries the full CodeList and only its own consecutive slice of
				// TaskList.
				RemoteTaskPackage partitionTaskPackage = new RemoteTaskPackage { CodeList = taskPackage.CodeList, TaskList = taskPackage.TaskList.GetRange(partitionId * numberOfTasksPerPartitions, numberOfTasks) };
				string inputFilePath = _GetInputFilePath();
				string outputFilePath = _GetOutputFilePath();
				hpcJob.InputFilePaths.Add(inputFilePath);
				hpcJob.OutputFilePaths.Add(outputFilePath);
				using (Stream stream = File.Open(inputFilePath, FileMode.Create))
				{
					_inputSerializer.Serialize(stream, partitionTaskPackage);
				}
				ISchedulerTask task = job.CreateTask();
				task.Type = TaskType.Basic;
				// One task may use up to a whole node's cores, matching one partition per node.
				task.MaximumNumberOfCores = coresPerNode;
				task.MinimumNumberOfCores = 1;
				task.WorkDirectory = AppSettings.HpcKernelPath;
				// The kernel reads the input file and writes the output file that AwaitTasks later
				// deserializes.
				task.CommandLine = string.Format("{0} {1} {2}", AppSettings.HpcKernelExe, inputFilePath, outputFilePath);
				job.AddTask(task);
			}

			_scheduler.SubmitJob(job, AppSettings.HpcUserName, null);
			_TraceInformation("HPC job submitted");
			// The identifier is registered only after SubmitJob returns, so a failing submit
			// leaves no entry.
			RemoteIdentifier remoteIdentifier = _NewRemoteIdentifier();
			lock (_syncRoot)
			{
				_handleToJobMap.Add(remoteIdentifier, hpcJob);
			}
			return remoteIdentifier;
		}

		public RemoteTaskResults AwaitTasks(RemoteIdentifier taskPackageId)
		{
			_TraceInformation("Await tasks");
			HpcJob job;
			lock (_syncRoot)
			{
				// An unknown or already ended identifier throws KeyNotFoundException.
				job = _handleToJobMap[taskPackageId];
			}
			RemoteTaskResults results;
			JobState jobState = _AwaitTerminationWithTimeout(job);
			// A canceled or failed job yields no results, and its files are deleted.
			if (jobState == JobState.Canceled || jobState == JobState.Failed)
			{
				results = new RemoteTaskResults { Status = RemoteTaskStatus.Faulted };
				_CleanupJob(job);
			}
			else if (jobState == JobState.Finished)
			{
				List<byte[]> resultList = new List<byte[]>();
				// Output files are read in partition order, so results follow the order of the
				// submitted TaskList.
				foreach (string outputFilePath in job.OutputFilePaths)
				{
					using (Stream stream = File.Open(outputFilePath, FileMode.Open))
					{
						RemoteTaskResults partitionResults = (RemoteTaskResults)_outputSerializer.Deserialize(stream);
						foreach (byte[] result in partitionResults.Results)
						{
							resultList.Add(result);
						}
					}
				}
				results = new RemoteTaskResults { Status = RemoteTaskStatus.Completed, Results = resultList };
				_CleanupJob(job);
				_TraceInformation("HPC job terminated");
			}
			else
			{
				// Timed out while the job is still active; its files and map entry are kept for a
				// later call.
				results = new RemoteTaskResults { Status = RemoteTaskStatus.Running };
			}
			// An ended job's files are gone, so its identifier is unknown from now on.
			if (results.Status != RemoteTaskStatus.Running)
			{
				lock (_syncRoot)
				{
					_handleToJobMap.Remove(taskPackageId);
				}
			}
			return results;
		}

		private JobState _AwaitTerminationWithTimeout(HpcJob job)
		{
			DateTime t0 = DateTime.Now;
			job.Job.Refresh();
			JobState jobState = job.Job.State;
			// Stops on any end state or once the elapsed time reaches WaitTimeout; one poll can
			// overrun it by up to PollPeriod.
			while (jobState != JobState.Canceled && jobState != JobState.Failed && jobState != JobState.Finished && (DateTime.Now - t0).TotalMilliseconds < AppSettings.WaitTimeout)
			{
				Thread.Sleep(AppSettings.PollPeriod);
				job.Job.Refresh();
				jobState = job.Job.State;
			}
			return jobState;
		}

		private void _CleanupJob(HpcJob job)
		{
			_DeleteFileList(job.InputFilePaths);
			_DeleteFileList(job.OutputFilePaths);
		}

		private void _DeleteFileList(IList<string> filePathList)
		{
			foreach (string filePath in filePathList)
			{
				File.Delete(filePath);
			}
		}

		private void _Connect()
		{
			_scheduler.Connect(AppSettings.HpcHeadAddress);
		}

		private RemoteIdentifier _NewRemoteIdentifier()
		{
			return new RemoteIdentifier { GUID = Guid.NewGuid().ToString() };
		}

		private string _GetInputFilePath()
		{
			return Path.Combine(AppSettings.HpcFilePath, string.Format("TaskInput_{0}.xml", _GetDistinctId()));
		}

		private string _GetOutputFilePath()
		{
			return Path.Combine(AppSettings.HpcFilePath, string.Format("TaskOutput_{0}.xml", _GetDistinctId()));
		}

		/// <summary>
		/// A new GUID per call keeps job names and file names distinct across concurrent calls.
		/// </summary>
		private string _GetDistinctId()
		{
			return Guid.NewGuid().ToString();
		}

		private void _TraceInformation(string message)
		{
			_traceSource.TraceInformation(DateTime.Now.ToString("yyyy-MM-dd hh:mm:ss.fff tt") + ": " + message);
			// Flushing after each message keeps the trace current while a wait blocks.
			_traceSource.Flush();
		}
	}
}
