/*
 * Runs the service executable as a child process shared by the whole "Service" test collection.
 * Its standard output is read line by line through an asynchronous callback, and the constructor
 * blocks until a "Listening on " line gives the service address. Tests read ServiceUri, the fixed
 * token and a snapshot of the output, and Dispose ends the process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Xunit;

namespace TELMELIN.CloudTaskParallelism.Tests
{
    /// <summary>
    /// Starts the built service exe once, from the folder where it lies beside the task kernel,
    /// and stops it by closing its standard input.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        private const string _ListeningPrefix = "Listening on ";
        private Process _service;
        private List<string> _output = new List<string>();
        private ManualResetEvent _listening = new ManualResetEvent(false);

        public ServiceFixture()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            ProcessStartInfo startInfo = new ProcessStartInfo("mono", "TELMELIN.CloudTaskParallelism.Server.HpcExecutor.exe");
            startInfo.WorkingDirectory = folder;
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardInput = true;
            startInfo.RedirectStandardOutput = true;

            _service = Process.Start(startInfo);
            // The handler is attached before BeginOutputReadLine so that no early line is missed.
            _service.OutputDataReceived += (sender, e) => _OnOutput(e.Data);
            _service.BeginOutputReadLine();

            // After 60 seconds the constructor gives up; the exception carries whatever the
            // service printed, to show why it did not start.
            if (!_listening.WaitOne(TimeSpan.FromSeconds(60)))
                throw new Exception("The service did not start: " + string.Join("\n", Output));
        }

        public string ServiceUri { get; private set; }

        public string Token
        {
            get { return "sample-token"; }
        }

        /// <summary>
        /// The lines the service and its task kernels have printed so far.
        /// </summary>
        public IList<string> Output
        {
            // Copies under the same lock the callback takes, so callers get a stable snapshot
            // while lines keep arriving.
            get { lock (_output) return _output.ToArray(); }
        }

        private void _OnOutput(string line)
        {
            // A null line marks the end of the output stream.
            if (line == null)
                return;

            lock (_output)
                _output.Add(line);

            // ServiceUri is set before the event is signalled, so the waiting constructor always
            // sees it filled.
            if (line.StartsWith(_ListeningPrefix))
            {
                ServiceUri = line.Substring(_ListeningPrefix.Length);
                _listening.Set();
            }
        }

        public void Dispose()
        {
            _service.StandardInput.Close();
            // Allows 10 seconds for a clean exit, then kills the process.
            if (!_service.WaitForExit(10000))
                _service.Kill();
        }
    }

    /// <summary>
    /// Lets every test class marked [Collection("Service")] share one ServiceFixture instance, so
    /// the service starts once.
    /// </summary>
    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
