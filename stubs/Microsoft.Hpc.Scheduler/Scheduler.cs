// Stand-in for the HPC Pack scheduler's client: this machine is the whole cluster, and a job's
// tasks run as local processes.
namespace Microsoft.Hpc.Scheduler
{
    public class Scheduler : IScheduler
    {
        /// <summary>
        /// No head node is reached, so any name is taken.
        /// </summary>
        public void Connect(string cluster)
        {
        }

        public void Close()
        {
        }

        /// <summary>
        /// One ready node of one core per processor core of this machine.
        /// </summary>
        public SchedulerCounters GetCounters()
        {
            int cores = System.Environment.ProcessorCount;
            return new SchedulerCounters { TotalNodes = cores, TotalCores = cores, ReadyNodes = cores };
        }

        public ISchedulerJob CreateJob()
        {
            return new SchedulerJob();
        }

        public void SubmitJob(ISchedulerJob job, string userName, string password)
        {
            ((SchedulerJob)job).Start();
        }
    }
}
