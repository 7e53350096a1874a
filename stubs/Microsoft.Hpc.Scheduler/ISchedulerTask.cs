// Stand-in for the HPC Pack scheduler's client: this machine is the whole cluster, and a job's
// tasks run as local processes.
using Microsoft.Hpc.Scheduler.Properties;

namespace Microsoft.Hpc.Scheduler
{
    public interface ISchedulerTask
    {
        TaskType Type { get; set; }
        int MaximumNumberOfCores { get; set; }
        int MinimumNumberOfCores { get; set; }
        string WorkDirectory { get; set; }
        string CommandLine { get; set; }
    }
}
