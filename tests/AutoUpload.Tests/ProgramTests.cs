/*
 * Runs AutoUpload.exe under Mono with no arguments in a new empty temporary folder, then checks
 * its exit code and the out-of-range index message it writes to QuateNex_debug.log in that folder.
 */
namespace AutoUpload.Tests
{
    using System.Diagnostics;
    using System.IO;
    using Xunit;

    public class ProgramTests
    {
        [Fact]
        public void WithoutArgumentsItLogsTheErrorAndExitsMinusOne()
        {
            string exe = Path.Combine(Path.GetDirectoryName(typeof(ProgramTests).Assembly.Location), "AutoUpload.exe");
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            var start = new ProcessStartInfo("mono", "\"" + exe + "\"") { WorkingDirectory = folder, UseShellExecute = false };
            using (Process process = Process.Start(start))
            {
                process.WaitForExit();
                // A Unix process exit status keeps only its low eight bits, so the exit code of
                // minus one named in the test is read back as 255.
                Assert.Equal(255, process.ExitCode);
            }

            // The log is read from the working directory given to the process; the folder is
            // deleted only when both asserts pass.
            string log = File.ReadAllText(Path.Combine(folder, "QuateNex_debug.log"));
            Assert.Contains("Index was outside the bounds of the array", log);
            Directory.Delete(folder, true);
        }
    }
}
