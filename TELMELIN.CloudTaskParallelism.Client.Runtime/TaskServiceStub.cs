/*
 * Acts as a WCF client proxy that implements ITaskExecution by forwarding StartTasks and
 * AwaitTasks unchanged to the channel. The channel is built over a BasicHttpBinding for the given
 * URI, with limits and timeouts set for large, slow batches.
 */
using System;
using System.ServiceModel;
using TELMELIN.CloudTaskParallelism.Common.Contracts.Task;
using TELMELIN.CloudTaskParallelism.Common.Contracts.Service;

namespace TELMELIN.CloudTaskParallelism.Client.Runtime
{
    internal class TaskServiceStub : ClientBase<ITaskExecution>, ITaskExecution
    {
        internal TaskServiceStub(String uri)
            : base(_GetDefaultBinding(uri), new EndpointAddress(uri))
        {
        }

        private static System.ServiceModel.Channels.Binding _GetDefaultBinding(String uri)
        {
            BasicHttpBinding httpBinding = new BasicHttpBinding();

            // Lifts the default message size cap so large result packages can be received; the
            // ten-minute send and receive timeouts leave room for long AwaitTasks calls.
            httpBinding.MaxReceivedMessageSize = Int32.MaxValue;
            httpBinding.OpenTimeout = TimeSpan.FromMinutes(1);
            httpBinding.CloseTimeout = TimeSpan.FromMinutes(1);
            httpBinding.SendTimeout = TimeSpan.FromMinutes(10);
            httpBinding.ReceiveTimeout = TimeSpan.FromMinutes(10);

            // Only an https URI gets transport security; any other scheme keeps the binding's
            // default mode. The Uri constructor throws on a malformed string, so construction
            // fails before a channel exists.
            if (new Uri(uri).Scheme == Uri.UriSchemeHttps)
            {
                httpBinding.Security.Mode = BasicHttpSecurityMode.Transport;
            }

            return httpBinding;
        }

        public RemoteIdentifier StartTasks(RemoteTaskPackage taskPackage, String authorizationToken)
        {
            return this.Channel.StartTasks(taskPackage, authorizationToken);
        }

        public RemoteTaskResults AwaitTasks(RemoteIdentifier taskPackageId, String authorizationToken)
        {
            return this.Channel.AwaitTasks(taskPackageId, authorizationToken);
        }
    }
}
