// Stand-in for the HPC Pack scheduler's client: this machine is the whole cluster, and a job's
// tasks run as local processes.
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Microsoft.Hpc.Scheduler.Properties;

namespace Microsoft.Hpc.Scheduler
{
    internal class SchedulerJob : ISchedulerJob
    {
        private IList<ISchedulerTask> _tasks = new List<ISchedulerTask>();
        private IList<Process> _processes = new List<Process>();

        public SchedulerJob()
        {
            State = JobState.Configuring;
        }

        public int MinimumNumberOfNodes { get; set; }
        public int MaximumNumberOfNodes { get; set; }
        public string Name { get; set; }
        public JobState State { get; private set; }

        public ISchedulerTask CreateTask()
        {
            return new SchedulerTask();
        }

        public void AddTask(ISchedulerTask task)
        {
            _tasks.Add(task);
        }

        /// <summary>
        /// Starts each task's command line through the shell in its work directory.
        /// </summary>
        internal void Start()
        {
            foreach (ISchedulerTask task in _tasks)
            {
                ProcessStartInfo startInfo = new ProcessStartInfo("/bin/sh", "-c \"" + task.CommandLine + "\"");
                startInfo.WorkingDirectory = task.WorkDirectory;
                startInfo.UseShellExecute = false;
                _processes.Add(Process.Start(startInfo));
            }
            State = JobState.Running;
        }

        public void Refresh()
        {
            if (State != JobState.Running || _processes.Any(process => !process.HasExited))
            {
                return;
            }
            State = _processes.All(process => process.ExitCode == 0) ? JobState.Finished : JobState.Failed;
        }
    }
}
