using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace RaldaLia.PCBoosterPro.Tests
{
    public class BackgroundCareServiceTests : IDisposable
    {
        private const string CareKey = "Software\\raldaLia Clouds\\PC Booster Pro\\BackgroundCare";
        private static readonly string[] Variables = { "XDG_DATA_HOME", "XDG_CONFIG_HOME", "PATH", "WINGET_STUB_DATA", "WMI_STUB_DATA" };
        private readonly Dictionary<string, string> _saved = new Dictionary<string, string>();
        private readonly string _scratch = Stubs.NewScratch();
        // Outside temp, which the junk scan reads as a whole.
        private readonly string _profile = Stubs.NewProfile();

        public BackgroundCareServiceTests()
        {
            foreach (string name in Variables) _saved[name] = Environment.GetEnvironmentVariable(name);
            Registry.CurrentUser.DeleteSubKeyTree(CareKey, false);
        }

        public void Dispose()
        {
            foreach (KeyValuePair<string, string> pair in _saved) Environment.SetEnvironmentVariable(pair.Key, pair.Value);
            Registry.CurrentUser.DeleteSubKeyTree(CareKey, false);
            Directory.Delete(_scratch, true);
            Directory.Delete(_profile, true);
        }

        private void MakeOldFile(string relative, int size)
        {
            string path = Path.Combine(_profile, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, new byte[size]);
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-3));
        }

        [Fact]
        public void CareScanCountsJunkAppsAndDevicesSavesThemAndIsNotDueAgain()
        {
            // Junk: a crash dump and a shader cache file are recommended; a recent-items link is
            // privacy and stays unchecked. LocalAppData and AppData are XDG_DATA_HOME/CONFIG_HOME.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_profile, "local"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_profile, "roaming"));
            MakeOldFile("local/CrashDumps/app.dmp", 4000);
            MakeOldFile("local/D3DSCache/shader.bin", 3000);
            MakeOldFile("roaming/Microsoft/Windows/Recent/report.lnk", 500);
            // Apps: two of three have a newer version.
            string winget = Path.Combine(_scratch, "winget.tsv");
            File.WriteAllText(winget, "Contoso.Editor\tContoso Editor\t1.0.0\t1.2.0\nFabrikam.Player\tFabrikam Player\t3.1\t3.1\nTailspin.Sync\tTailspin Sync\t2.0.1\t2.1.0\n");
            Environment.SetEnvironmentVariable("WINGET_STUB_DATA", winget);
            Environment.SetEnvironmentVariable("PATH", Stubs.Folder + Path.PathSeparator + _saved["PATH"]);
            // Devices: two of six with a problem code.
            DriverUpdateServiceTests.WriteWmiData(_scratch);

            BackgroundCareResult result = BackgroundCareService.Scan();

            // The real temp folder is scanned too, so the junk totals are those of every checked
            // item, among them the two files made here.
            List<JunkFileItem> selected = result.JunkScan.Items.Where(item => item.Selected).ToList();
            Assert.Equal(selected.Count, result.RecommendedJunkFiles);
            Assert.Equal(selected.Sum(item => item.Size), result.RecommendedJunkBytes);
            Assert.Equal(new long[] { 3000, 4000 }, selected.Where(item => item.Path.StartsWith(_profile)).Select(item => item.Size).ToArray());
            Assert.Equal(2, result.SoftwareUpdates);
            Assert.Equal(2, result.DeviceProblems);
            // The Windows Update Agent is absent here: the driver catalog is deferred.
            Assert.Equal(0, result.DriverUpdates);
            Assert.True(result.SomeChecksDeferred);

            BackgroundCareResult saved = BackgroundCareService.LoadLastResult();
            Assert.Equal(result.RecommendedJunkBytes, saved.RecommendedJunkBytes);
            Assert.Equal(result.RecommendedJunkFiles, saved.RecommendedJunkFiles);
            Assert.Equal(2, saved.SoftwareUpdates);
            Assert.Equal(2, saved.DeviceProblems);
            Assert.True(saved.SomeChecksDeferred);
            Assert.False(BackgroundCareService.IsAutoScanDue());
        }
    }
}
