// Stand-in for the HPC Pack scheduler's client: this machine is the whole cluster, and a job's
// tasks run as local processes.
namespace Microsoft.Hpc.Scheduler
{
    public interface IScheduler
    {
        void Connect(string cluster);
        void Close();
        SchedulerCounters GetCounters();
        ISchedulerJob CreateJob();
        void SubmitJob(ISchedulerJob job, string userName, string password);
    }
}
