/*
 * Defines the service contract for remote task execution. StartTasks takes a task package and
 * returns a RemoteIdentifier, which the caller later passes to AwaitTasks to get the package's
 * status and results. Both operations take an authorization token and declare
 * TaskDistributionFault as their fault detail.
 */
using TELMELIN.CloudTaskParallelism.Common.Contracts.Fault;
using TELMELIN.CloudTaskParallelism.Common.Contracts.Task;
using System.ServiceModel;

namespace TELMELIN.CloudTaskParallelism.Common.Contracts.Service
{
    [ServiceContract(Namespace="http://cloudparallelism.example/2012/12")]
    public interface ITaskExecution
    {
        [OperationContract]
        [FaultContract(typeof(TaskDistributionFault))]
        RemoteIdentifier StartTasks(RemoteTaskPackage taskPackage, string authorizationToken);
        
        [OperationContract]
        [FaultContract(typeof(TaskDistributionFault))]
        RemoteTaskResults AwaitTasks(RemoteIdentifier taskPackageId, string authorizationToken);
    }

    
}
