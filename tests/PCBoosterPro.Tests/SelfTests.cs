/*
 * Runs the built program under mono with --self-test and fails if the process exits non-zero,
 * prints FAIL anywhere, or lacks either of two PASS lines. The combined output becomes the
 * assertion message.
 */
using System.Diagnostics;
using Xunit;

namespace RaldaLia.PCBoosterPro.Tests
{
    public class SelfTests
    {
        /// <summary>
        /// The program's own --self-test: every SelfTest() and, on a preview window, every
        /// Validate check of the pages.
        /// </summary>
        [Fact]
        public void SelfTestRunPassesEveryCheck()
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + typeof(MainForm).Assembly.Location + "\" --self-test") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Stubs.NewScratch() };
            using (Process process = Process.Start(start))
            {
                // Standard output is read to its end before standard error. Both streams are
                // joined so that every assertion below reports the whole run.
                string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                // A non-zero exit code fails the test even when no FAIL line was printed.
                Assert.True(process.ExitCode == 0, output);
                Assert.DoesNotContain("FAIL", output);
                Assert.Contains("PASS ValidateCleanupResultPresentation", output);
                Assert.Contains("PASS BackgroundCareService.SelfTest", output);
            }
        }
    }
}
