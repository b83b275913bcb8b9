/*
 * Builds a scratch folder laid out like the Windows folder, with two package files in a store
 * folder and two CBS logs. The elevated analyze and cleanup paths then run against it, and the
 * test checks the counts they report. The current directory is set to that folder, so whether
 * dism.exe was copied there decides if the tool is found.
 */
using System;
using System.IO;
using Xunit;

namespace RaldaLia.PCBoosterPro.Tests
{
    public class DeepCleanupWorkerTests
    {
        private static string PrepareWindowsFolder(bool withDism)
        {
            string scratch = Stubs.NewScratch();
            Directory.CreateDirectory(Path.Combine(scratch, "store"));
            Directory.CreateDirectory(Path.Combine(scratch, "Logs", "CBS"));
            File.WriteAllBytes(Path.Combine(scratch, "store", "one.cab"), new byte[3000]);
            File.WriteAllBytes(Path.Combine(scratch, "store", "two.cab"), new byte[5000]);
            // Only this archived log is expected to count as old; the 50-byte CBS.log must survive
            // cleanup.
            File.WriteAllBytes(Path.Combine(scratch, "Logs", "CBS", "CbsPersist_20260101.log"), new byte[700]);
            File.WriteAllBytes(Path.Combine(scratch, "Logs", "CBS", "CBS.log"), new byte[50]);
            if (withDism) File.Copy(Path.Combine(Stubs.Folder, "dism.exe"), Path.Combine(scratch, "dism.exe"));
            Environment.CurrentDirectory = scratch;
            // DISM_STUB_STORE points at the package folder, whose two files the tests expect to be
            // reported as reclaimable packages.
            Environment.SetEnvironmentVariable("DISM_STUB_STORE", Path.Combine(scratch, "store"));
            return scratch;
        }

        [Fact]
        public void AnalyzeElevatedRelaunchesTheWorkerAndReadsItsCounts()
        {
            string scratch = PrepareWindowsFolder(true);
            DeepCleanupResult result = WindowsDeepCleanupService.AnalyzeElevated(null);
            Assert.True(result.Success, result.Message);
            Assert.True(result.CleanupNeeded);
            Assert.Equal(2, result.ReclaimablePackages);
            Assert.Equal(1, result.OldLogFiles);
            Assert.Equal(700, result.OldLogBytes);
            // 3000 + 5000 bytes of packages plus the 700-byte archived log give 8700.
            Assert.Equal(8700, result.EstimatedCandidateBytes);
            // Analyzing leaves both package files in place.
            Assert.Equal(2, Directory.GetFiles(Path.Combine(scratch, "store")).Length);
        }

        [Fact]
        public void CleanupWorkerRemovesPackagesAndArchivedLogsThenVerifies()
        {
            string scratch = PrepareWindowsFolder(true);
            DeepCleanupResult result = WindowsDeepCleanupService.RunElevated(null);
            Assert.True(result.Success, result.Message);
            Assert.False(result.CleanupNeeded);
            Assert.Contains("post-clean verification found no remaining", result.Message);
            Assert.Empty(Directory.GetFiles(Path.Combine(scratch, "store")));
            // Only the live CBS.log is left in the log folder.
            Assert.Equal(new[] { "CBS.log" }, Array.ConvertAll(Directory.GetFiles(Path.Combine(scratch, "Logs", "CBS")), Path.GetFileName));
        }

        [Fact]
        public void MissingDismIsReportedAsUnavailable()
        {
            // No dism.exe is copied into the current directory here.
            PrepareWindowsFolder(false);
            DeepCleanupResult result = WindowsDeepCleanupService.AnalyzeElevated(null);
            Assert.False(result.Success);
            Assert.Contains("unavailable", result.Message);
        }
    }
}
