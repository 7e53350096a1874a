/*
 * Runs one task package as a command-line kernel: it deserializes a RemoteTaskPackage from the
 * input file, starts it on a RemoteTaskScheduler and polls until the status leaves Running. It
 * then serializes the RemoteTaskResults to the output file and sets exit code 1 for any status
 * other than Completed. Progress lines go to standard output.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using TELMELIN.CloudTaskParallelism.Common.Contracts.Task;
using TELMELIN.CloudTaskParallelism.Server.Runtime;

namespace TELMELIN.CloudTaskParallelism.Server.Hpc.TaskKernel
{
    public class Program
    {
        public static void Main(String[] args)
        {
            // Argument count is checked before any file is touched, so a wrong call only prints
            // usage and exits with code 0.
            if (args.Length != 2)
            {
                Console.WriteLine("TELMELIN.CloudTaskParallelism.Server.Hpc.TaskKernel.exe <input_file> <output_file>");
                return;
            }

            // Trace
            _Trace("Start");

            String inputDataFileName = args[0];
            String resultDataFileName = args[1];
            // FileMode.Open throws if the input file is missing, while FileMode.Create creates the
            // output file or truncates an existing one.
            using (Stream inputDataStream = File.Open(inputDataFileName, FileMode.Open))
            using (Stream resultDataStream = File.Open(resultDataFileName, FileMode.Create))
            {
                // Read RemoteTaskPackage package from 'inputDataStream'
                var inputDataSerializer = new XmlSerializer(typeof(RemoteTaskPackage));
                var package = (RemoteTaskPackage)inputDataSerializer.Deserialize(inputDataStream);

                // Trace
                _Trace("Tasks read");

                // Run tasks
                var taskScheduler = new RemoteTaskScheduler();
                var remoteIdentifier = taskScheduler.StartTasks(package);
                // Timing starts after StartTasks returns, so the traced total covers only the
                // wait, not reading or scheduling.
                DateTime startTime = DateTime.Now;

                // Trace
                _Trace("Tasks scheduled");

                // Wait for tasks to finish
                RemoteTaskResults results = taskScheduler.AwaitTasks(remoteIdentifier);
                // The loop ends on any status other than Running, so failed packages also fall
                // through to serialization.
                while (results.Status == RemoteTaskStatus.Running)
                {
                    results = taskScheduler.AwaitTasks(remoteIdentifier);
                }
                DateTime endTime = DateTime.Now;

                // Trace
                _Trace(String.Format("Tasks terminated: total time {0} ms", (endTime - startTime).TotalMilliseconds));

                // Write RemoteTaskResults package to 'resultDataStream'
                var resultDataSerializer = new XmlSerializer(typeof(RemoteTaskResults));
                resultDataSerializer.Serialize(resultDataStream, results);

                // A package that did not complete fails the HPC task, and with it the job.
                if (results.Status != RemoteTaskStatus.Completed)
                {
                    Environment.ExitCode = 1;
                }
            }

            // Trace
            _Trace("End");
        }

        private static void _Trace(String message)
        {
            // The time has tenths of a second, so each line reads like "14:05:09.3" after the
            // machine name.
            Console.WriteLine("{0} {1} {2}", Environment.MachineName, DateTime.Now.ToString("HH:mm:ss.f"), message);
        }
    }
}
