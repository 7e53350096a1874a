/*
 * Data contract used as the detail payload of faults declared by the task execution service
 * operations.
 */
using System.Runtime.Serialization;

namespace TELMELIN.CloudTaskParallelism.Common.Contracts.Fault
{
    [DataContract(Namespace = "http://cloudparallelism.example/2012/12")]
    public class TaskDistributionFault
    {
        [DataMember]
        public string Description { get; set; }
    }
}
