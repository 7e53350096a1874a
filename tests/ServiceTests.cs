/*
 * End-to-end tests against the service started by ServiceFixture. One runs a distributed
 * ParallelFor and checks ordered results, that the work was spread over more than one kernel
 * start, and that no job file is left behind. The other checks that a wrong token and an unknown
 * identifier come back as TaskDistributionFault faults.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.ServiceModel;
using TELMELIN.CloudTaskParallelism.Client.Runtime;
using TELMELIN.CloudTaskParallelism.Common.Contracts.Fault;
using TELMELIN.CloudTaskParallelism.Common.Contracts.Service;
using TELMELIN.CloudTaskParallelism.Common.Contracts.Task;
using Xunit;

namespace TELMELIN.CloudTaskParallelism.Tests
{
    [Collection("Service")]
    public class ServiceTests
    {
        private ServiceFixture _service;

        public ServiceTests(ServiceFixture service)
        {
            _service = service;
        }

        private static string[] _JobFiles()
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TELMELIN.CloudTaskParallelism.Server.HpcExecutor.exe");
            // Reads the service executable's own configuration to find the folder where it writes
            // job files.
            string hpcFilePath = ConfigurationManager.OpenExeConfiguration(exe).AppSettings.Settings["HpcFilePath"].Value;
            return Directory.GetFiles(hpcFilePath, "Task*put_*.xml");
        }

        private int _KernelStarts()
        {
            // The fixture's output grows across every test in the collection, so callers compare
            // counts taken before and after.
            return _service.Output.Count(line => line.EndsWith(" Start"));
        }

        [Fact]
        public void PackageIsSplitIntoPartitionsAndMergedInOrder()
        {
            string[] filesBefore = _JobFiles();
            int kernelStartsBefore = _KernelStarts();
            long[] results = new long[20];

            // The result callback stores by index, so arrival order does not matter; iteration 7,
            // for example, must yield 21.
            new Distribution(_service.ServiceUri, _service.Token).ParallelFor(0, 20, i => 3L * i, (i, result) => results[i] = result);

            Assert.Equal(Enumerable.Range(0, 20).Select(i => 3L * i), results);
            // More than one new kernel start shows that the 20 iterations were split into several
            // partitions.
            Assert.True(_KernelStarts() - kernelStartsBefore > 1);
            // Only files that did not exist before count, so files left by earlier runs are
            // ignored.
            Assert.Empty(_JobFiles().Except(filesBefore));
        }

        [Fact]
        public void WrongTokenAndUnknownIdentifierAreFaults()
        {
            Distribution distribution = new Distribution(_service.ServiceUri, "wrong-token");
            ChannelFactory<ITaskExecution> factory = new ChannelFactory<ITaskExecution>(new BasicHttpBinding(), _service.ServiceUri);
            ITaskExecution service = factory.CreateChannel();

            FaultException<TaskDistributionFault> denied = Assert.Throws<FaultException<TaskDistributionFault>>(() => distribution.ParallelFor(0, 2, i => i, null));
            Assert.Equal("Permission denied", denied.Detail.Description);
            // A random GUID names no started package, so awaiting it must fault even with a valid
            // token.
            Assert.Throws<FaultException<TaskDistributionFault>>(() => service.AwaitTasks(new RemoteIdentifier { GUID = Guid.NewGuid().ToString() }, _service.Token));
        }
    }
}
