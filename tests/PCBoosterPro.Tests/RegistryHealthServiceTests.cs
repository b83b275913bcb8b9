/*
 * Checks RegistryHealthService against the real current-user hive. Each test writes values tagged
 * with a fresh GUID token, scans, and keeps only findings whose Item contains that token, so other
 * entries in the hive do not matter. Backups go to a fresh scratch data folder, so no earlier
 * backup is found. Values are removed in finally blocks even when an assertion fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace RaldaLia.PCBoosterPro.Tests
{
    public class RegistryHealthServiceTests
    {
        private const string RunPath = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
        private const string LayersPath = "Software\\Microsoft\\Windows NT\\CurrentVersion\\AppCompatFlags\\Layers";
        private const string AppPathsPath = "Software\\Microsoft\\Windows\\CurrentVersion\\App Paths";

        /// <summary>
        /// Backups go to a scratch local app data folder (Mono reads XDG_DATA_HOME for it).
        /// </summary>
        private static string UseScratch()
        {
            // A new folder for each call, so LatestBackupPath starts null in every test.
            string scratch = Stubs.NewScratch();
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(scratch, "data"));
            return scratch;
        }

        private static List<RegistryFixTarget> FindingsFor(string token)
        {
            List<RegistryFixTarget> mine = new List<RegistryFixTarget>();
            // Runs a full scan with no cancellation and filters afterwards.
            foreach (RegistryFixTarget finding in RegistryHealthService.Scan(CancellationToken.None).Findings)
                if (finding.Item.Contains(token)) mine.Add(finding);
            return mine;
        }

        private static object Read(string path, string name)
        {
            // Returns null when either the key or the value is missing.
            // DoNotExpandEnvironmentNames returns ExpandString data as stored, so comparisons use
            // the raw text.
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(path))
                return key == null ? null : key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        }

        [Fact]
        public void ScanFindsBrokenEntriesFixBacksUpAndRemovesThemRestoreBringsThemBack()
        {
            string scratch = UseScratch();
            string token = "rhtest" + Guid.NewGuid().ToString("N");
            string healthy = Path.Combine(scratch, "healthy.exe");
            File.WriteAllText(healthy, "x");
            // A quoted path under a folder that is never created, followed by an argument, so the
            // scan must split off both the quotes and the arguments to see the missing file.
            string broken = "\"" + Path.Combine(scratch, "gone dir", "tool.exe") + "\" --minimized";
            // The token is part of the layer's value name, a path to a file that does not exist,
            // so FindingsFor finds it.
            string layer = Path.Combine(scratch, token, "legacy.exe");
            try
            {
                using (RegistryKey run = Registry.CurrentUser.CreateSubKey(RunPath))
                {
                    run.SetValue(token + "Broken", broken);
                    // An existing file with an argument; this value must not become a finding and
                    // must survive the fix (257).
                    run.SetValue(token + "Healthy", healthy + " --tray");
                }
                using (RegistryKey app = Registry.CurrentUser.CreateSubKey(AppPathsPath + "\\" + token + ".exe"))
                {
                    // The App Paths default value is an ExpandString pointing to a file that is
                    // never written.
                    app.SetValue(string.Empty, Path.Combine(scratch, "old.exe"), RegistryValueKind.ExpandString);
                    app.SetValue("Path", scratch);
                }
                using (RegistryKey layers = Registry.CurrentUser.CreateSubKey(LayersPath))
                    layers.SetValue(layer, "~ WIN7RTM");

                List<RegistryFixTarget> findings = FindingsFor(token);
                // Four tagged entries exist and three are expected as findings: the broken Run
                // value, the App Paths key and the layer; the healthy Run value is not one.
                Assert.Equal(3, findings.Count);
                // Leaves out the compatibility finding, so the layer value must still be there
                // after the fix (256).
                List<RegistryFixTarget> selected = findings.FindAll(f => f.Category != "Stale compatibility setting");
                RegistryFixResult fixedResult = RegistryHealthService.FixSelected(selected, false);

                Assert.True(fixedResult.Success, fixedResult.Message);
                Assert.Equal(2, fixedResult.Fixed);
                // The backup the fix reports is the one that restore will pick.
                Assert.Equal(fixedResult.BackupPath, RegistryHealthService.LatestBackupPath());
                Assert.Null(Read(RunPath, token + "Broken"));
                // The whole App Paths key is removed, yet restore brings back both of its values
                // (262-263).
                Assert.Null(Registry.CurrentUser.OpenSubKey(AppPathsPath + "\\" + token + ".exe"));
                Assert.Equal("~ WIN7RTM", Read(LayersPath, layer));
                Assert.Equal(healthy + " --tray", Read(RunPath, token + "Healthy"));

                RegistryFixResult restored = RegistryHealthService.RestoreLatestBackup();
                Assert.True(restored.Success, restored.Message);
                Assert.Equal(broken, Read(RunPath, token + "Broken"));
                Assert.Equal(Path.Combine(scratch, "old.exe"), Read(AppPathsPath + "\\" + token + ".exe", string.Empty));
                Assert.Equal(scratch, Read(AppPathsPath + "\\" + token + ".exe", "Path"));
            }
            finally
            {
                // DeleteValue with false raises no error for values that are already gone, for
                // example after a failed assertion.
                using (RegistryKey run = Registry.CurrentUser.CreateSubKey(RunPath))
                {
                    run.DeleteValue(token + "Broken", false);
                    run.DeleteValue(token + "Healthy", false);
                }
                using (RegistryKey layers = Registry.CurrentUser.CreateSubKey(LayersPath))
                    layers.DeleteValue(layer, false);
                Registry.CurrentUser.DeleteSubKeyTree(AppPathsPath + "\\" + token + ".exe", false);
            }
        }

        [Fact]
        public void FixLeavesAValueThatChangedSinceTheScanAlone()
        {
            string scratch = UseScratch();
            string token = "rhtest" + Guid.NewGuid().ToString("N");
            string changed = Path.Combine(scratch, "other.exe");
            try
            {
                using (RegistryKey run = Registry.CurrentUser.CreateSubKey(RunPath))
                    run.SetValue(token, Path.Combine(scratch, "tool.exe"));
                List<RegistryFixTarget> findings = FindingsFor(token);
                Assert.Single(findings);
                // Changes the value between the scan and the fix, so the finding no longer matches
                // what is stored.
                using (RegistryKey run = Registry.CurrentUser.CreateSubKey(RunPath))
                    run.SetValue(token, changed);

                RegistryFixResult result = RegistryHealthService.FixSelected(findings, false);

                Assert.Equal(0, result.Fixed);
                Assert.Equal(1, result.Skipped);
                Assert.Contains("changed since the scan and was left alone", result.Message);
                Assert.Equal(changed, Read(RunPath, token));
                // With nothing fixed, no backup is written.
                Assert.Null(RegistryHealthService.LatestBackupPath());
            }
            finally
            {
                using (RegistryKey run = Registry.CurrentUser.CreateSubKey(RunPath))
                    run.DeleteValue(token, false);
            }
        }

        [Fact]
        public void RestoreWithoutABackupReportsIt()
        {
            // The fresh scratch folder holds no backup, so restore has nothing to read.
            UseScratch();
            Assert.Null(RegistryHealthService.LatestBackupPath());
            RegistryFixResult result = RegistryHealthService.RestoreLatestBackup();
            Assert.False(result.Success);
            Assert.Equal("No registry health backup was found.", result.Message);
        }
    }
}
