/*
 * Exposes starting and awaiting of task packages as a WCF service that forwards to one static
 * HpcScheduler. Per-call instances with multiple concurrency let calls overlap on that shared
 * scheduler. Each call checks the caller's token first. Any exception, including a denied token,
 * is turned into a fault by ServiceFaultHandling.
 */
using TELMELIN.CloudTaskParallelism.Common.Contracts.Service;
using TELMELIN.CloudTaskParallelism.Common.Contracts.Task;
using TELMELIN.CloudTaskParallelism.Server.Runtime;
using System;
using System.ServiceModel;

namespace TELMELIN.CloudTaskParallelism.Server.HpcExecutor
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerCall, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class TaskExecutionService : ITaskExecution
    {
		/// <summary>
		/// Static, so each per-call instance shares one scheduler connection and one job map; it is
		/// created and connected on first use of the class.
		/// </summary>
		private static HpcScheduler _scheduler = new HpcScheduler();

        public RemoteIdentifier StartTasks(RemoteTaskPackage taskPackage, string authorizationToken)
        {
            try
            {
                _CheckAuthorizationToken(authorizationToken);
                return _scheduler.StartTasks(taskPackage);
            }
            catch (Exception exception)
            {
                throw ServiceFaultHandling.CreateFaultException(exception);
            }
        }

		public RemoteTaskResults AwaitTasks(RemoteIdentifier taskPackageId, string authorizationToken)
        {
            try
            {
                _CheckAuthorizationToken(authorizationToken);
                return _scheduler.AwaitTasks(taskPackageId);
            }
            catch (Exception exception)
            {
                throw ServiceFaultHandling.CreateFaultException(exception);
            }
        }

        private void _CheckAuthorizationToken(string authorizationToken)
        {
            // Exact, case-sensitive match against the configured list, which is reread from
            // configuration on every call.
            if (!AppSettings.GrantedAuthorizationTokens.Contains(authorizationToken))
            {
                throw new Exception("Permission denied");
            }
        }
    }
}
