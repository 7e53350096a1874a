// Stand-in for the HPC Pack scheduler's client: this machine is the whole cluster, and a job's
// tasks run as local processes.
using Microsoft.Hpc.Scheduler.Properties;

namespace Microsoft.Hpc.Scheduler
{
    internal class SchedulerTask : ISchedulerTask
    {
        public TaskType Type { get; set; }
        public int MaximumNumberOfCores { get; set; }
        public int MinimumNumberOfCores { get; set; }
        public string WorkDirectory { get; set; }
        public string CommandLine { get; set; }
    }
}
