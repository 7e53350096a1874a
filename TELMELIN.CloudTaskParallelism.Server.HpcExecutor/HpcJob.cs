/*
 * Pairs a submitted scheduler job with the input and output file paths of its partitions;
 * HpcScheduler adds one path to each list per partition, so both lists share an order.
 */
using System.Collections.Generic;
using Microsoft.Hpc.Scheduler;

namespace TELMELIN.CloudTaskParallelism.Server.HpcExecutor
{
	internal class HpcJob
	{
		private ISchedulerJob _job;
		private IList<string> _inputFilePaths = new List<string>();
		private IList<string> _outputFilePaths = new List<string>();

		public HpcJob(ISchedulerJob job)
		{
			_job = job;
		}

		public ISchedulerJob Job
		{
			get { return _job; }
		}

		public IList<string> InputFilePaths
		{
			get { return _inputFilePaths; }
		}

		public IList<string> OutputFilePaths
		{
			get { return _outputFilePaths; }
		}
	}
}
