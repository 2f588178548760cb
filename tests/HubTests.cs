/*
 * Starts Core.exe under mono as a separate process and checks its two exit paths. With five
 * arguments it registers with a SignalR hub that the test hosts through WebApp.Start, and it ends
 * when the hub sends Terminate for its job folder. With fewer arguments it ends at once with exit
 * code 0. StartRunner quotes the path and each argument, so multi-word values such as the job name
 * stay a single argument.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Common;
using Metadata_Manager.Pages;
using Microsoft.Owin.Hosting;
using Xunit;

namespace Tests
{
    public class HubTests
    {
        /// <summary>
        /// CodeBase is a URI, so LocalPath turns it into a file path; Core.exe is expected next to
        /// the test assembly.
        /// </summary>
        private static readonly string CorePath = Path.Combine(Path.GetDirectoryName(new Uri(typeof(HubTests).Assembly.CodeBase).LocalPath), "Core.exe");

        private static Process StartRunner(params string[] arguments)
        {
            var start = new ProcessStartInfo("mono", "\"" + CorePath + "\" " + string.Join(" ", Array.ConvertAll(arguments, a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(CorePath),
            };
            return Process.Start(start);
        }

        [Fact]
        public void TheRunnerRegistersWithTheGuiHubUnderItsJobFolderAndTerminateClosesIt()
        {
            string jobFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(jobFolder);
            using (WebApp.Start(string.Format("http://localhost:{0}", SignalRHub.PortNo)))
            using (Process runner = StartRunner(jobFolder, "List Settings Update", "alice", "http://127.0.0.1:1/sites/sample", "0"))
            {
                ExecutiveNode node = null;
                // Polls at most 120 times at 500 ms each, about one minute, and stops early once
                // the node is registered or the runner has exited.
                for (int wait = 0; wait < 120 && node == null && !runner.HasExited; wait++)
                {
                    Thread.Sleep(500);
                    node = NodeRegistrar.GetExecutiveNode(jobFolder);
                }
                Assert.NotNull(node);

                // The job folder is the key the runner registered under, so Terminate names that
                // folder.
                node.Client.Invoke("Terminate", jobFolder);

                Assert.True(runner.WaitForExit(30000));
            }
        }

        [Fact]
        public void TheRunnerExitsAtOnceWithoutItsFiveArguments()
        {
            using (Process runner = StartRunner("only", "four", "arguments", "given"))
            {
                Assert.True(runner.WaitForExit(30000));
                Assert.Equal(0, runner.ExitCode);
            }
        }
    }
}
