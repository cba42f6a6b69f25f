/*
 * Calls the program's entry point through reflection, and drives JobRunHost directly against
 * StandInController listeners on loopback. Each job is written to a temporary file whose root
 * holds the saved credentials saved and savedPw. Each run's status callbacks are gathered as
 * address: status strings, so the tests can check their exact order.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using RobotStudio.FleetManagement.Addin.Jobs;
using Stubs;
using Xunit;

namespace RunJob.Tests
{
    public class RunJobTests
    {
        private static string WriteJob(params string[] addresses)
        {
            var fileName = Path.GetTempFileName();
            // With no addresses, the Job element has no children but the file still exists. Each
            // address becomes one Device element, in the order given.
            var devices = string.Concat(Array.ConvertAll(addresses, a => $"<Device NetworkAddress=\"{a}\" />"));
            File.WriteAllText(fileName, $"<Job UserName=\"saved\" Password=\"savedPw\">{devices}</Job>");
            return fileName;
        }

        private static string RunMain(params string[] args)
        {
            var output = new StringWriter();
            // Console output is redirected and never restored, so later writes in the same process
            // also go to this writer. An exception thrown by Main reaches the caller wrapped in
            // TargetInvocationException.
            Console.SetOut(output);
            typeof(JobRunHost).Assembly.EntryPoint.Invoke(null, new object[] { args });
            return output.ToString();
        }

        /// <summary>
        /// Runs the job as Program does; returns each callback as "address: status".
        /// </summary>
        private static string[] Run(JobViewModel job)
        {
            var updates = new ConcurrentQueue<string>();
            using (var runHost = new JobRunHost(job, JobExecutionStage.Execution, d => updates.Enqueue($"{d.DeviceInfo.NetworkAddress}: {d.ExecuteStatus.Status}"), "."))
            {
                runHost.Run().Wait();
            }
            return updates.ToArray();
        }

        [Fact]
        public void MainChecksArgumentsThenStopsAtTheLicence()
        {
            var jobFile = WriteJob();
            Assert.StartsWith("Invalid command line arguments.", RunMain(jobFile));
            Assert.StartsWith("Invalid command line arguments.", RunMain(jobFile, "/user:operator"));
            Assert.Equal("Could not find job file: missing.xml" + Environment.NewLine, RunMain("missing.xml", "/defaultCredentials"));
            // With both user and password given, the test expects Main to pass the argument checks
            // and the file lookup, then fail at the licence request.
            var refusal = Assert.Throws<TargetInvocationException>(() => RunMain(jobFile, "/user:operator", "/password:pw"));
            Assert.Contains("licence server refused", refusal.InnerException.Message);
        }

        [Fact]
        public void RunReportsEachDeviceOneAtATime()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // The port was bound and then released, so nothing listens there. Connecting is
            // expected to raise SocketException, which JobRunHost reports as Failed.
            var nothingListens = listener.LocalEndpoint.ToString();
            listener.Stop();
            using (var accepting = new StandInController("operator", "pw"))
            using (var refusing = new StandInController("other", "pw"))
            {
                var job = JobViewModel.CreateFromXml(WriteJob(accepting.NetworkAddress, refusing.NetworkAddress, nothingListens), false);
                // These match only the accepting controller. The refusing one knows the user
                // other, answers REFUSED, and is reported Failed.
                job.ControllerUserName = "operator";
                job.ControllerPassword = "pw";
                // ParallelDevices is unset, so the devices run one at a time, in file order.
                Assert.Equal(new[]
                {
                    accepting.NetworkAddress + ": Running", accepting.NetworkAddress + ": Succeeded",
                    refusing.NetworkAddress + ": Running", refusing.NetworkAddress + ": Failed",
                    nothingListens + ": Running", nothingListens + ": Failed",
                }, Run(job));
            }
        }

        [Fact]
        public void RunWithDefaultCredentialsLogsOnWithTheSavedOnes()
        {
            using (var controller = new StandInController("saved", "savedPw"))
            {
                var job = JobViewModel.CreateFromXml(WriteJob(controller.NetworkAddress), false);
                // No controller knows this name, so success shows that UseDefaultCredentials
                // ignores it and logs on with saved and savedPw.
                job.ControllerUserName = "operator";
                job.UseDefaultCredentials = true;
                Assert.Equal(new[] { controller.NetworkAddress + ": Running", controller.NetworkAddress + ": Succeeded" }, Run(job));
            }
        }
    }
}
