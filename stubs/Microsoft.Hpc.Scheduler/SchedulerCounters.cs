// Stand-in for the HPC Pack scheduler's client: this machine is the whole cluster, and a job's
// tasks run as local processes.
namespace Microsoft.Hpc.Scheduler
{
    public class SchedulerCounters
    {
        public int TotalNodes { get; set; }
        public int TotalCores { get; set; }
        public int ReadyNodes { get; set; }
    }
}
