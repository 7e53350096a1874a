// Stand-in for the HPC Pack scheduler's client: this machine is the whole cluster, and a job's
// tasks run as local processes.
using Microsoft.Hpc.Scheduler.Properties;

namespace Microsoft.Hpc.Scheduler
{
    public interface ISchedulerJob
    {
        int MinimumNumberOfNodes { get; set; }
        int MaximumNumberOfNodes { get; set; }
        string Name { get; set; }
        JobState State { get; }
        ISchedulerTask CreateTask();
        void AddTask(ISchedulerTask task);
        void Refresh();
    }
}
