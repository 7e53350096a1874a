/*
 * Drives the task kernel executable and the in-process RemoteTaskScheduler with small packages. A
 * package pairs a code list, built by CodeExternalizer from static methods, with tasks that name a
 * code index and carry input encoded with that method's DataDescriptor. _RunPackage writes the
 * package to a temporary XML file, runs the kernel on the input and output paths, and deserializes
 * the results, which are decoded with the same descriptors. The tests cover success, a throwing
 * task, two packages on one scheduler, and a wrong argument count.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using TELMELIN.CloudTaskParallelism.Common.Contracts.Task;
using TELMELIN.CloudTaskParallelism.Common.Util.PortableCode;
using TELMELIN.CloudTaskParallelism.Common.Util.PortableData;
using TELMELIN.CloudTaskParallelism.Server.Runtime;
using Xunit;

namespace TELMELIN.CloudTaskParallelism.Tests
{
    public class TaskKernelTests
    {
        /// <summary>
        /// Shared by all tests; each externalizer's DataDescriptor must encode that method's inputs
        /// and decode its results.
        /// </summary>
        private static CodeExternalizer _factorial = new CodeExternalizer(typeof(Calculator).GetMethod("Factorial"));
        private static CodeExternalizer _divide = new CodeExternalizer(typeof(TaskKernelTests).GetMethod("Divide"));

        public static int Divide(int divisor)
        {
            // A divisor of 0 throws DivideByZeroException, which the tests use to make a task
            // fail.
            return 100 / divisor;
        }

        /// <summary>
        /// Run time grows with count, so a large count keeps a package busy.
        /// </summary>
        public static long Spin(long count)
        {
            long sum = 0;
            for (long i = 0; i < count; i++)
                sum += i;
            return sum;
        }

        /// <summary>
        /// Runs the kernel exe under mono as an HPC task does; returns its exit code and output.
        /// </summary>
        private static int _RunKernel(out string output, params string[] arguments)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo("mono", "TELMELIN.CloudTaskParallelism.Server.Hpc.TaskKernel.exe " + string.Join(" ", arguments));
            startInfo.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;

            using (Process kernel = Process.Start(startInfo))
            {
                // Output is read to the end before waiting for exit, because waiting first could
                // block forever once the pipe buffer fills.
                output = kernel.StandardOutput.ReadToEnd();
                kernel.WaitForExit();
                return kernel.ExitCode;
            }
        }

        private static RemoteTaskResults _RunPackage(out int exitCode, params int[] divisors)
        {
            // Code index 0 is Factorial and 1 is Divide. The first task is always Factorial(5),
            // followed by one Divide task per divisor in order, so result i belongs to task i.
            RemoteTaskPackage package = new RemoteTaskPackage { CodeList = new List<byte[]> { _factorial.PortableCode, _divide.PortableCode }, TaskList = new List<RemoteTask>() };
            package.TaskList.Add(new RemoteTask { CodeIndex = 0, InputData = new DataExternalizer(_factorial.DataDescriptor, new object[] { 5 }).PortableData });
            foreach (int divisor in divisors)
                package.TaskList.Add(new RemoteTask { CodeIndex = 1, InputData = new DataExternalizer(_divide.DataDescriptor, new object[] { divisor }).PortableData });

            // GetTempFileName creates both files empty; the finally block removes them even when
            // an assertion fails.
            string inputFile = Path.GetTempFileName();
            string outputFile = Path.GetTempFileName();
            try
            {
                using (Stream stream = File.Create(inputFile))
                    new XmlSerializer(typeof(RemoteTaskPackage)).Serialize(stream, package);

                string output;
                exitCode = _RunKernel(out output, inputFile, outputFile);
                // Shows that the kernel got as far as reading the package before any result is
                // checked.
                Assert.Contains("Tasks read", output);

                using (Stream stream = File.OpenRead(outputFile))
                    return (RemoteTaskResults)new XmlSerializer(typeof(RemoteTaskResults)).Deserialize(stream);
            }
            finally
            {
                File.Delete(inputFile);
                File.Delete(outputFile);
            }
        }

        [Fact]
        public void KernelRunsAPackageFileAndWritesItsResults()
        {
            int exitCode;
            RemoteTaskResults results = _RunPackage(out exitCode, 4);

            Assert.Equal(0, exitCode);
            Assert.Equal(RemoteTaskStatus.Completed, results.Status);
            Assert.Equal(2, results.Results.Count);
            // Factorial(5) gives 120 and Divide(4) gives 100 / 4 = 25.
            Assert.Equal(120, new DataInternalizer(_factorial.DataDescriptor, results.Results[0], false).ValueArray[0]);
            Assert.Equal(25, new DataInternalizer(_divide.DataDescriptor, results.Results[1], false).ValueArray[0]);
        }

        [Fact]
        public void ThrowingTaskFailsThePackage()
        {
            int exitCode;
            // Divisors 4 then 0: the second Divide task throws, and the whole package is reported
            // Faulted with a nonzero exit code.
            RemoteTaskResults results = _RunPackage(out exitCode, 4, 0);

            Assert.NotEqual(0, exitCode);
            Assert.Equal(RemoteTaskStatus.Faulted, results.Status);
        }

        [Fact]
        public void AwaitingOnePackageLetsAnotherStart()
        {
            CodeExternalizer spin = new CodeExternalizer(typeof(TaskKernelTests).GetMethod("Spin"));
            Func<long, RemoteTaskPackage> package = count => new RemoteTaskPackage { CodeList = new List<byte[]> { spin.PortableCode }, TaskList = new List<RemoteTask> { new RemoteTask { CodeIndex = 0, InputData = new DataExternalizer(spin.DataDescriptor, new object[] { count }).PortableData } } };
            RemoteTaskScheduler scheduler = new RemoteTaskScheduler();
            // 1.5 billion iterations keep this package running while the second one is started
            // about 100 ms later.
            RemoteIdentifier slow = scheduler.StartTasks(package(1500000000L));
            DateTime awaited = DateTime.MaxValue;
            Thread awaiting = new Thread(() => { scheduler.AwaitTasks(slow); awaited = DateTime.Now; });

            awaiting.Start();
            Thread.Sleep(100);
            scheduler.StartTasks(package(1));
            DateTime started = DateTime.Now;
            awaiting.Join();

            // The second start finished before the first await returned, so a blocked AwaitTasks
            // does not stop new packages from starting.
            Assert.True(started < awaited);
        }

        [Fact]
        public void WrongArgumentCountPrintsTheUsageLine()
        {
            string output;
            // A fresh random path passed as the only argument, which is one argument short.
            string missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

            _RunKernel(out output, missing);

            Assert.Equal("TELMELIN.CloudTaskParallelism.Server.Hpc.TaskKernel.exe <input_file> <output_file>", output.Trim());
            // The kernel printed only the usage line and did not create the path it was given.
            Assert.False(File.Exists(missing));
        }
    }
}
