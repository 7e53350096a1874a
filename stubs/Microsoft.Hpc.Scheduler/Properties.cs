// Stand-in for the HPC Pack scheduler's client: this machine is the whole cluster, and a job's
// tasks run as local processes.
namespace Microsoft.Hpc.Scheduler.Properties
{
    public enum JobState
    {
        Configuring,
        Running,
        Finished,
        Failed,
        Canceled
    }

    public enum TaskType
    {
        Basic
    }
}
