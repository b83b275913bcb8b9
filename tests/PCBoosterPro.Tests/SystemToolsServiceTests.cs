/*
 * Tests SystemToolsService against real per-user and machine registry keys, stub tools on PATH,
 * and fresh scratch folders. Every registry value or subkey a test creates starts with a random
 * per-instance tag. Dispose deletes those tagged entries from the Run, StartupApproved and
 * Uninstall keys of both hives. It then puts PATH and HOME back and removes windir. Tests run one
 * at a time because they share this process-wide state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace RaldaLia.PCBoosterPro.Tests
{
    public class SystemToolsServiceTests : IDisposable
    {
        private const string RunPath = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
        private const string ApprovedRun = "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\StartupApproved\\Run";
        private const string UninstallPath = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
        /// <summary>
        /// The tag is "PcbTest" plus the first 8 hex digits of a GUID, for example PcbTest3f9a0c12.
        /// Dispose finds this test's entries by matching that prefix without regard to case.
        /// </summary>
        private readonly string _tag = "PcbTest" + Guid.NewGuid().ToString("N").Substring(0, 8);
        /// <summary>
        /// xUnit builds a new instance for each test, so these hold the values from before that
        /// test changed them.
        /// </summary>
        private readonly string _path = Environment.GetEnvironmentVariable("PATH");
        private readonly string _home = Environment.GetEnvironmentVariable("HOME");

        public void Dispose()
        {
            // Tests write to both hives, so both are swept.
            foreach (RegistryKey hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
            {
                foreach (string path in new[] { RunPath, ApprovedRun })
                {
                    using (RegistryKey key = hive.OpenSubKey(path, true))
                    {
                        // A hive may not have this path. Skipping a null key avoids a
                        // NullReferenceException.
                        if (key == null) continue;
                        foreach (string name in key.GetValueNames().Where(name => name.StartsWith(_tag, StringComparison.OrdinalIgnoreCase))) key.DeleteValue(name);
                    }
                }
                using (RegistryKey key = hive.OpenSubKey(UninstallPath, true))
                {
                    // This is the last step of the loop body, so continue here only moves on to
                    // the next hive.
                    if (key == null) continue;
                    foreach (string name in key.GetSubKeyNames().Where(name => name.StartsWith(_tag, StringComparison.OrdinalIgnoreCase))) key.DeleteSubKeyTree(name);
                }
            }
            // Setting windir to null deletes the variable that the Windows-folder test sets.
            Environment.SetEnvironmentVariable("PATH", _path);
            Environment.SetEnvironmentVariable("HOME", _home);
            Environment.SetEnvironmentVariable("windir", null);
        }

        /// <summary>
        /// Writes a tab-separated file of package id, name, installed version and available
        /// version. Two of the rows have a newer version and Git does not, so a scan should report
        /// exactly Firefox and 7-Zip. The stubs folder goes first on PATH so that its winget is
        /// found ahead of any other. The file path is returned so a test can check how the stub
        /// rewrote it.
        /// </summary>
        private string WingetData()
        {
            string data = Path.Combine(Stubs.NewScratch(), "winget.tsv");
            File.WriteAllText(data,
                "Mozilla.Firefox\tMozilla Firefox (x64 en-US)\t120.0\t121.0.1\n" +
                "7zip.7zip\t7-Zip 23.01 (x64)\t22.01\t23.01\n" +
                "Git.Git\tGit\t2.43.0\t2.43.0\n");
            Environment.SetEnvironmentVariable("WINGET_STUB_DATA", data);
            Environment.SetEnvironmentVariable("PATH", Stubs.Folder + Path.PathSeparator + _path);
            return data;
        }

        /// <summary>
        /// The uninstall script writes the arguments it receives to a marker file. Its
        /// UninstallString adds /quiet, so the marker should contain only "/quiet".
        /// </summary>
        [Fact]
        public void InstalledAppsComeFromUninstallKeysAndTheUninstallerRuns()
        {
            string scratch = Stubs.NewScratch();
            string marker = Path.Combine(scratch, "uninstalled.txt");
            string script = Path.Combine(scratch, "uninstall.sh");
            File.WriteAllText(script, "#!/bin/sh\necho \"$@\" > '" + marker + "'\n");
            // The script needs the execute bit before it can be started as a program.
            System.Diagnostics.Process.Start("chmod", "+x " + script).WaitForExit();
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(UninstallPath + "\\" + _tag + "One"))
            {
                key.SetValue("DisplayName", _tag + " Editor");
                key.SetValue("Publisher", "Contoso");
                key.SetValue("DisplayVersion", "1.2");
                key.SetValue("UninstallString", script + " /quiet");
            }
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(UninstallPath + "\\" + _tag + "Two"))
            {
                key.SetValue("DisplayName", _tag + " Viewer");
                key.SetValue("UninstallString", "viewer-uninstall");
            }

            // Only this test's entries are kept. The assertions expect the HKCU app before the
            // HKLM app, and only the first one has a Publisher.
            List<InstalledApp> apps = SystemToolsService.GetInstalledApps().Where(app => app.Name.StartsWith(_tag)).ToList();
            Assert.Equal(new[] { _tag + " Editor", _tag + " Viewer" }, apps.Select(app => app.Name));
            Assert.Equal("Contoso", apps[0].Publisher);

            SystemToolsService.RunUninstaller(apps[0]);
            // The test polls for the marker for up to 50 × 100 ms, which is 5 seconds, because the
            // uninstaller may still be running when RunUninstaller returns.
            for (int i = 0; i < 50 && !File.Exists(marker); i++) Thread.Sleep(100);
            // Trim removes the newline that echo appends.
            Assert.Equal("/quiet", File.ReadAllText(marker).Trim());
        }

        [Fact]
        public void DisablingAStartupEntryWritesItsApprovalValueAndKeepsTheCommand()
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunPath))
            {
                // The command has a quoted path and an argument, so the final assertion checks
                // that disabling and re-enabling keep it character for character.
                key.SetValue(_tag + "Sync", "\"/opt/sync\" --tray");
                key.SetValue(_tag + "Chat", "/opt/chat");
            }
            List<StartupEntryInfo> mine = SystemToolsService.GetStartupItems().Where(item => item.Name.StartsWith(_tag)).ToList();
            Assert.Equal(2, mine.Count);
            Assert.All(mine, item => Assert.True(item.Enabled));
            StartupEntryInfo sync = mine.Single(item => item.Name == _tag + "Sync");

            StartupMutationResult disabled = SystemToolsService.SetStartupEnabled(sync, false);
            Assert.True(String.IsNullOrWhiteSpace(disabled.Error), disabled.Error);
            Assert.True(disabled.RestoredCount >= 1);
            using (RegistryKey approved = Registry.CurrentUser.OpenSubKey(ApprovedRun))
                Assert.Equal(3, ((byte[])approved.GetValue(_tag + "Sync"))[0]);
            // Enabled is read again from the registry, which shows that it follows the approval
            // value rather than an object kept in memory.
            Assert.False(SystemToolsService.GetStartupItems().Single(item => item.Name == _tag + "Sync").Enabled);

            SystemToolsService.SetStartupEnabled(sync, true);
            StartupEntryInfo again = SystemToolsService.GetStartupItems().Single(item => item.Name == _tag + "Sync");
            Assert.True(again.Enabled);
            // The Run command is never rewritten by the switch; only the approval value changes.
            Assert.Equal("\"/opt/sync\" --tray", again.Command);
        }

        /// <summary>
        /// An HKLM Run entry should come back as all-users. Disabling it should write its approval
        /// value under HKLM and write nothing under HKCU.
        /// </summary>
        [Fact]
        public void AllUsersStartupEntriesAreApprovedMachineWide()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(RunPath))
                key.SetValue(_tag + "Agent", "/opt/agent");
            StartupEntryInfo agent = SystemToolsService.GetStartupItems().Single(item => item.Name == _tag + "Agent");
            Assert.Contains("All users", agent.Scope);
            Assert.True(agent.AllUsers);

            SystemToolsService.SetStartupEnabled(agent, false);
            using (RegistryKey machine = Registry.LocalMachine.OpenSubKey(ApprovedRun))
                Assert.Equal(3, ((byte[])machine.GetValue(_tag + "Agent"))[0]);
            using (RegistryKey user = Registry.CurrentUser.OpenSubKey(ApprovedRun))
                Assert.Null(user == null ? null : user.GetValue(_tag + "Agent"));
        }

        [Fact]
        public void WingetScanListsNewerVersionsAndAnInstallRaisesOne()
        {
            string data = WingetData();
            Assert.True(SystemToolsService.HasWinget());
            // The results keep the data file's order, and Git is left out because its two versions
            // are equal.
            List<SoftwareUpdateInfo> updates = SystemToolsService.GetSoftwareUpdates(CancellationToken.None, 28000);
            Assert.Equal(new[] { "Mozilla.Firefox", "7zip.7zip" }, updates.Select(update => update.PackageId));
            Assert.Equal("Mozilla Firefox (x64 en-US)", updates[0].Name);
            Assert.Equal("120.0", updates[0].InstalledVersion);
            Assert.Equal("121.0.1", updates[0].AvailableVersion);

            List<string> lines = new List<string>();
            // lines.Add collects each output line the install reports.
            SoftwareInstallResult result = SystemToolsService.InstallSoftwareUpdate(updates[1], lines.Add, CancellationToken.None);
            Assert.True(result.Success, result.Message);
            Assert.Contains("Successfully installed", lines);
            // The stub records the install by raising 7-Zip's installed version to 23.01 in the
            // data file.
            Assert.Contains("7zip.7zip\t7-Zip 23.01 (x64)\t23.01\t23.01", File.ReadAllText(data));
            // After the install only Firefox is still outdated, so a second scan returns one item.
            Assert.Single(SystemToolsService.GetSoftwareUpdates(CancellationToken.None, 28000));
        }

        [Fact]
        public void WithoutWingetThereIsNoUpdateSource()
        {
            // With PATH set to an empty folder, no winget can be found.
            Environment.SetEnvironmentVariable("PATH", Stubs.NewScratch());
            Assert.False(SystemToolsService.HasWinget());
        }

        [Fact]
        public void BackgroundCareCountsTheSoftwareUpdates()
        {
            WingetData();
            BackgroundCareResult result = BackgroundCareService.Scan();
            // Both the count and the item list should match the two stub updates.
            Assert.Equal(2, result.SoftwareUpdates);
            Assert.Equal(2, result.SoftwareUpdateItems.Count);
            // The product's BackgroundCare key is removed so the scan leaves nothing behind for
            // other tests. Passing false means a missing key is not an error.
            Registry.CurrentUser.DeleteSubKeyTree("Software\\raldaLia Clouds\\PC Booster Pro\\BackgroundCare", false);
        }

        [Fact]
        public void DuplicatesAreGroupedByContentAndCopiesGoToTheRecycleBin()
        {
            string folder = Stubs.NewScratch();
            // HOME points at a fresh folder for this test, and Dispose puts the old value back.
            Environment.SetEnvironmentVariable("HOME", Stubs.NewScratch());
            Directory.CreateDirectory(Path.Combine(folder, "a"));
            Directory.CreateDirectory(Path.Combine(folder, "b"));
            File.WriteAllText(Path.Combine(folder, "photo.jpg"), "same picture");
            File.WriteAllText(Path.Combine(folder, "a", "photo copy.jpg"), "same picture");
            File.WriteAllText(Path.Combine(folder, "report.txt"), "quarterly numbers");
            File.WriteAllText(Path.Combine(folder, "b", "renamed.txt"), "quarterly numbers");
            // Same name and size, other content: not a duplicate.
            File.WriteAllText(Path.Combine(folder, "a", "notes.txt"), "note one");
            File.WriteAllText(Path.Combine(folder, "b", "notes.txt"), "note two");
            // This file and renamed.txt are made three days older than their twins. The expected
            // keepers are exactly these two files, one at the root and one in a subfolder, so here
            // the older file is kept regardless of name or depth.
            File.SetLastWriteTimeUtc(Path.Combine(folder, "photo.jpg"), DateTime.UtcNow.AddDays(-3));
            File.SetLastWriteTimeUtc(Path.Combine(folder, "b", "renamed.txt"), DateTime.UtcNow.AddDays(-3));

            List<DuplicateFileEntry> entries = SystemToolsService.FindDuplicatesAsync(folder, CancellationToken.None).Result;
            // Four entries come from two groups of two. The notes pair matches in name and size
            // but not in content, so neither file is listed.
            Assert.Equal(4, entries.Count);
            Assert.Equal(2, SystemToolsService.SelectedDuplicateGroupCount);
            Assert.Equal(2, SystemToolsService.SelectedDuplicateCopyCount);
            Assert.False(SystemToolsService.DuplicateLimitReached);
            string[] keepers = entries.Where(entry => entry.KeepRecommended).Select(entry => Path.GetFileName(entry.Path)).OrderBy(name => name).ToArray();
            Assert.Equal(new[] { "photo.jpg", "renamed.txt" }, keepers);

            List<DuplicateFileEntry> copies = entries.Where(entry => !entry.KeepRecommended).ToList();
            // Only the non-keeper copies are sent, so each group keeps its original.
            DuplicateRecycleReport report = SystemToolsService.MoveDuplicatesToRecycleBinAsync(copies).Result;
            Assert.Equal(2, report.SuccessfulCount);
            Assert.Equal(0, report.FailedCount);
            Assert.All(copies, copy => Assert.False(File.Exists(copy.Path)));
            Assert.True(File.Exists(Path.Combine(folder, "photo.jpg")));
            Assert.Equal(Path.Combine(SystemToolsService.DefaultExportFolder(), "Recover Duplicate Copies.ps1"), report.RecoveryScriptPath);
            // The recovery script restores each copy from its kept original, with both paths in
            // single quotes.
            Assert.Contains("Copy-Item -LiteralPath '" + Path.Combine(folder, "photo.jpg") + "' -Destination '" + Path.Combine(folder, "a", "photo copy.jpg") + "'", File.ReadAllText(report.RecoveryScriptPath));
        }

        /// <summary>
        /// When the keeper and its copy are both selected, each is skipped so that one of the two
        /// survives. The result is zero moved, two skipped, and both files still on disk.
        /// </summary>
        [Fact]
        public void ACopyWhoseOriginalIsAlsoSelectedIsSkipped()
        {
            string folder = Stubs.NewScratch();
            File.WriteAllText(Path.Combine(folder, "one.txt"), "twin");
            File.WriteAllText(Path.Combine(folder, "two.txt"), "twin");
            List<DuplicateFileEntry> entries = SystemToolsService.FindDuplicatesAsync(folder, CancellationToken.None).Result;
            DuplicateRecycleReport report = SystemToolsService.MoveDuplicatesToRecycleBinAsync(entries).Result;
            Assert.Equal(0, report.SuccessfulCount);
            Assert.Equal(2, report.SkippedPaths.Count);
            Assert.True(File.Exists(Path.Combine(folder, "one.txt")) && File.Exists(Path.Combine(folder, "two.txt")));
        }

        /// <summary>
        /// Indices 0 to 20000 make 20001 files, one more than the limit. Deleting one leaves
        /// exactly 20000 and clears the flag, so the flag is set only above 20000.
        /// </summary>
        [Fact]
        public void TheScanStopsAfterTwentyThousandFiles()
        {
            string folder = Stubs.NewScratch();
            // Small subfolders keep file creation fast under MONO_IOMAP.
            for (int i = 0; i <= 20000; i++)
            {
                // Every 100th index starts a new subfolder named i / 100. For example, 250.bin
                // goes in folder 2, and 20000.bin sits alone in folder 200.
                if (i % 100 == 0) Directory.CreateDirectory(Path.Combine(folder, (i / 100).ToString()));
                File.WriteAllBytes(Path.Combine(folder, (i / 100).ToString(), i + ".bin"), new byte[0]);
            }
            SystemToolsService.FindDuplicatesAsync(folder, CancellationToken.None).Wait();
            Assert.True(SystemToolsService.DuplicateLimitReached);
            File.Delete(Path.Combine(folder, "0", "0.bin"));
            SystemToolsService.FindDuplicatesAsync(folder, CancellationToken.None).Wait();
            Assert.False(SystemToolsService.DuplicateLimitReached);
            // The scratch folder is removed because it holds twenty thousand files.
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// windir points at a scratch folder with a System32 child. A whitespace path is not
        /// usable, System32 under windir is denied, windir itself is refused, and an ordinary
        /// scratch folder is accepted.
        /// </summary>
        [Fact]
        public void EmptyAndWindowsFoldersAreRefused()
        {
            string windows = Stubs.NewScratch();
            Directory.CreateDirectory(Path.Combine(windows, "System32"));
            Environment.SetEnvironmentVariable("windir", windows);
            Assert.False(SystemToolsService.IsUsableFolder("  "));
            Assert.True(SystemToolsService.IsPathDenied(Path.Combine(windows, "System32")));
            Assert.False(SystemToolsService.IsUsableFolder(windows));
            Assert.True(SystemToolsService.IsUsableFolder(Stubs.NewScratch()));
        }

        [Fact]
        public void SystemSummaryFitsTheCard()
        {
            List<KeyValuePair<string, string>> rows = SystemToolsService.GetSystemSummary();
            // The summary must have between 1 and 8 rows, include the machine name, and have no
            // blank values.
            Assert.InRange(rows.Count, 1, 8);
            Assert.Contains(new KeyValuePair<string, string>("Device name", Environment.MachineName), rows);
            Assert.All(rows, row => Assert.False(String.IsNullOrWhiteSpace(row.Value)));
        }
    }
}
