namespace AutoUpload.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;
    using Xunit;

    /// <summary>
    /// Runs AutoUpload.exe against the stand-ins: IEDriverServer.exe beside it (headless Chromium),
    /// the UploadPortal on a free local port, and the desktop registry values set in Mono's registry by stubs/setup-registry.sh.
    /// </summary>
    public class UploadTests : IDisposable
    {
        /// <summary>
        /// This is AutoUpload's working directory and the parent of the storage folder; the random
        /// name keeps runs apart, and Dispose deletes it.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string storage;
        private readonly int port;
        private readonly Process portal;

        public UploadTests()
        {
            // tests/AutoUpload.Tests/bin/<Configuration>/net48 -> the repository root, where stubs/ holds the stand-ins
            DirectoryInfo testDir = new DirectoryInfo(Path.GetDirectoryName(typeof(UploadTests).Assembly.Location));
            string stubs = Path.Combine(testDir.Parent.Parent.Parent.Parent.Parent.FullName, "stubs");
            // Waits for setup-registry.sh to finish before the portal or AutoUpload is started.
            Process.Start(new ProcessStartInfo("bash", $"\"{Path.Combine(stubs, "setup-registry.sh")}\"") { UseShellExecute = false }).WaitForExit();

            storage = Path.Combine(folder, "stored");
            Directory.CreateDirectory(storage);
            // Listening on port 0 makes the system choose a free port; the probe is stopped so
            // that the portal can bind that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            // The portal build is looked up under the same configuration name as this test
            // assembly, because testDir.Parent is bin/<Configuration>.
            string dll = Path.Combine(stubs, "UploadPortal", "bin", testDir.Parent.Name, "net10.0", "UploadPortal.dll");
            var start = new ProcessStartInfo("dotnet", $"\"{dll}\" {port} operator s3cret \"{storage}\"") { UseShellExecute = false };
            // This is the double-underscore environment form of Logging:LogLevel:Default, so
            // ASP.NET Core logs only warnings and worse.
            start.EnvironmentVariables["Logging__LogLevel__Default"] = "Warning";
            portal = Process.Start(start);

            // Polls until the portal accepts a TCP connection, retrying up to 150 times 200 ms
            // apart (about 30 seconds). After that, or once the portal process has exited, the
            // filter no longer matches and the SocketException leaves the constructor, which fails
            // the test.
            for (int i = 0; ; i++)
            {
                try
                {
                    new TcpClient("127.0.0.1", port).Close();
                    break;
                }
                catch (SocketException) when (i < 150 && !portal.HasExited)
                {
                    Thread.Sleep(200);
                }
            }
        }

        [Fact]
        public void UploadStoresTheFileByteForByteAndExitsZero()
        {
            byte[] data = new byte[300000];
            // Seed 3 gives the same 300000 bytes on every run, and the stored copy must equal them
            // byte for byte.
            new Random(3).NextBytes(data);
            File.WriteAllBytes(Path.Combine(folder, "report.zip"), data);

            // This password matches the one the portal was started with.
            Assert.Equal(0, RunAutoUpload("s3cret"));
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(storage, "report.zip")));
        }

        [Fact]
        public void WrongPasswordKeepsTheLoginPageLogsTheTimeoutAndStoresNothing()
        {
            File.WriteAllText(Path.Combine(folder, "report.zip"), "report");

            // On a wrong password the portal sends the login page again, so AutoUpload never gets
            // past login and exits with 255.
            Assert.Equal(255, RunAutoUpload("wrong"));
            Assert.Contains("Login post timed out after 15 seconds", File.ReadAllText(Path.Combine(folder, "QuateNex_debug.log")));
            Assert.Empty(Directory.GetFiles(storage));
        }

        public void Dispose()
        {
            // The portal is killed and awaited before the folder it writes into is deleted.
            portal.Kill();
            portal.WaitForExit();
            Directory.Delete(folder, true);
        }

        private int RunAutoUpload(string password)
        {
            // Mono 6.8 can crash while it exits, when its timer thread is aborted in the middle of a sort (exit code 1,
            // "Timer+Scheduler" in the trace). That is the runtime's fault, not AutoUpload's: such a run is made once more.
            string exe = Path.Combine(Path.GetDirectoryName(typeof(UploadTests).Assembly.Location), "AutoUpload.exe");
            string errors = Path.Combine(folder, "stderr.txt");
            // The loop runs at most twice. A second attempt is made only when the first exited
            // with 1 and its stderr mentions Timer+Scheduler.
            for (int attempt = 1; ; attempt++)
            {
                // Bash sends stderr to stderr.txt so the retry check can read it, and exec
                // replaces bash with mono, so the exit code and Kill both reach mono.
                var start = new ProcessStartInfo("bash", $"-c 'exec mono \"{exe}\" report.zip operator {password} 2>\"{errors}\"'") { WorkingDirectory = folder, UseShellExecute = false };
                start.EnvironmentVariables["UPLOAD_PORTAL_PORT"] = port.ToString();
                using (Process process = Process.Start(start))
                {
                    // A run gets three minutes before it is killed; the second WaitForExit ensures
                    // ExitCode can be read either way.
                    if (!process.WaitForExit(180000))
                    {
                        process.Kill();
                    }

                    process.WaitForExit();
                    if (process.ExitCode != 1 || attempt > 1 || !File.ReadAllText(errors).Contains("Timer+Scheduler"))
                    {
                        return process.ExitCode;
                    }
                }
            }
        }
    }
}
