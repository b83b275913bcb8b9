/*
 * Runs the junk scan, backup and clean against files made in a scratch folder inside temp and in a
 * profile folder outside it. The tests check categories, which items start checked, what is copied
 * and what is removed. Environment variables redirect LocalAppData, AppData and the system drive
 * into the profile folder, and Dispose puts them back. The real temp folder is scanned as well, so
 * KeepOwnFiles drops every other item before any backup or clean.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Xunit;

namespace RaldaLia.PCBoosterPro.Tests
{
    public class JunkCleanerServiceTests : IDisposable
    {
        private static readonly string[] Variables = { "XDG_DATA_HOME", "XDG_CONFIG_HOME", "SystemDrive" };
        private readonly Dictionary<string, string> _saved = new Dictionary<string, string>();
        private readonly string _scratch = Stubs.NewScratch();
        private readonly string _profile = Stubs.NewProfile();

        /// <summary>
        /// Mono fixes the temp folder at its first use, so the temp files go into the scratch
        /// folder inside it. LocalAppData (XDG_DATA_HOME under Mono), AppData (XDG_CONFIG_HOME)
        /// and the backup drive point into a profile folder outside temp.
        /// </summary>
        public JunkCleanerServiceTests()
        {
            // Values are saved before they are changed so Dispose can put back each one, including
            // variables that were unset.
            foreach (string name in Variables) _saved[name] = Environment.GetEnvironmentVariable(name);
            Directory.CreateDirectory(_profile);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_profile, "local"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_profile, "roaming"));
            // Backups go under this folder's PCBoosterPro/JunkBackup path, where the first test
            // reads them.
            Environment.SetEnvironmentVariable("SystemDrive", Path.Combine(_profile, "drive"));
        }

        public void Dispose()
        {
            foreach (KeyValuePair<string, string> pair in _saved) Environment.SetEnvironmentVariable(pair.Key, pair.Value);
            Directory.Delete(_profile, true);
            Directory.Delete(_scratch, true);
        }

        /// <summary>
        /// The real temp folder holds files of other programs: the test keeps only its own, so
        /// nothing else is backed up or cleaned.
        /// </summary>
        private JunkScanResult KeepOwnFiles(JunkScanResult scan)
        {
            // The trailing "/" keeps a sibling folder whose name merely starts with the same text
            // from matching; paths are compared in Unix form.
            scan.Items.RemoveAll(delegate(JunkFileItem item) { return !item.Path.StartsWith(_scratch + "/") && !item.Path.StartsWith(_profile + "/"); });
            // The same scan is returned after being changed in place, so the call can wrap Scan
            // directly.
            return scan;
        }

        private string MakeFile(string relative, int size, bool old = true)
        {
            // Paths starting with "tmp" go under the scratch folder, which lies in temp, and all
            // others go under the profile. Backslashes become the local separator, so
            // "tmp\\setup.tmp" ends up as scratch/tmp/setup.tmp.
            string path = Path.Combine(relative.StartsWith("tmp") ? _scratch : _profile, relative.Replace('\\', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, new byte[size]);
            // Three days old, so the scan treats the file as old; a file made with old set to
            // false is listed only when recent files are asked for.
            if (old) File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-3));
            return path;
        }

        [Fact]
        public void ScanBackupAndCleanRemoveTheCheckedFilesAndKeepCopies()
        {
            string temp = MakeFile("tmp\\setup.tmp", 100);
            string vanished = MakeFile("tmp\\logs\\old.log", 200);
            string chrome = MakeFile("local\\Google\\Chrome\\User Data\\Default\\Cache\\Cache_Data\\data_1", 300);
            string edge = MakeFile("local\\Microsoft\\Edge\\User Data\\Profile 1\\Code Cache\\js\\index", 400);
            string cookies = MakeFile("roaming\\Mozilla\\Firefox\\Profiles\\abc.default\\cookies.sqlite", 50);

            JunkScanResult scan = JunkCleanerService.Scan();
            // Files is compared before filtering, while it still matches the full item list.
            Assert.Equal(scan.Items.Count, scan.Files);
            KeepOwnFiles(scan);

            Dictionary<string, JunkFileItem> found = new Dictionary<string, JunkFileItem>();
            foreach (JunkFileItem item in scan.Items) found.Add(item.Path, item);
            Assert.Equal(new HashSet<string> { temp, vanished, chrome, edge, cookies }, new HashSet<string>(found.Keys));
            Assert.Equal("Windows • Temporary files", found[temp].Category);
            Assert.Equal("Windows • Temporary files", found[vanished].Category);
            Assert.Equal("Google Chrome • Cache", found[chrome].Category);
            Assert.Equal("Microsoft Edge • Cache", found[edge].Category);
            Assert.Equal("Mozilla Firefox • Cookies (privacy)", found[cookies].Category);
            Assert.Equal(300, found[chrome].Size);
            Assert.False(found[cookies].Selected);
            Assert.True(found[temp].Selected && found[vanished].Selected && found[chrome].Selected && found[edge].Selected);

            JunkBackupResult backup = JunkCleanerService.CreateBackup(scan);
            Assert.True(backup.Success && backup.IsCreated);
            // The backup makes one subfolder under JunkBackup and mirrors each file's full path
            // below it, which is why the leading "/" is trimmed.
            string backupRoot = Directory.GetDirectories(Path.Combine(_profile, "drive", "PCBoosterPro", "JunkBackup"))[0];
            Assert.Equal(400, new FileInfo(Path.Combine(backupRoot, edge.TrimStart('/'))).Length);
            // Only the four checked files are copied; the unchecked cookie file is not.
            Assert.Equal(4, Directory.GetFiles(backupRoot, "*", SearchOption.AllDirectories).Length);

            // A checked file removed between backup and clean must be reported as already gone,
            // not counted as an error.
            File.Delete(vanished);
            JunkCleanResult clean = JunkCleanerService.CleanSelected(scan);

            Assert.True(clean.Success, clean.Message);
            Assert.Equal(3, clean.Files);
            // 100 + 300 + 400 bytes of the three files still present give 800.
            Assert.Equal(800, clean.Bytes);
            Assert.Equal(0, clean.Errors);
            Assert.Contains("1 file was already gone", clean.Message);
            Assert.False(File.Exists(temp) || File.Exists(chrome) || File.Exists(edge));
            Assert.True(File.Exists(cookies));
            // Cleaning leaves the backup copies in place.
            Assert.True(File.Exists(Path.Combine(backupRoot, chrome.TrimStart('/'))));
        }

        [Fact]
        public void PrivacyItemsStayUncheckedRecentFilesWaitAndCancellationStops()
        {
            string recentItem = MakeFile("roaming\\Microsoft\\Windows\\Recent\\report.lnk", 10);
            string history = MakeFile("local\\Vivaldi\\User Data\\Default\\History", 20);
            string fresh = MakeFile("tmp\\in-use.tmp", 30, false);

            JunkScanResult normal = KeepOwnFiles(JunkCleanerService.Scan());
            // Passing true also lists recent files, such as the one made just now.
            JunkScanResult withRecent = KeepOwnFiles(JunkCleanerService.ScanJunkFiles(delegate(string _) { }, CancellationToken.None, true));

            // Without recent files, only the two privacy items are found, and neither is checked.
            Assert.Equal(2, normal.Items.Count);
            Assert.All(normal.Items, delegate(JunkFileItem item) { Assert.False(item.Selected); });
            Assert.Contains(normal.Items, delegate(JunkFileItem item) { return item.Path == history && item.Category == "Vivaldi • History (privacy)"; });
            Assert.Contains(normal.Items, delegate(JunkFileItem item) { return item.Path == recentItem && item.Category == "Windows • Recent items (privacy)"; });
            Assert.Equal(3, withRecent.Items.Count);
            Assert.Contains(withRecent.Items, delegate(JunkFileItem item) { return item.Path == fresh && item.Selected; });

            // A token that is already cancelled shows how each entry point reacts before any work
            // is done.
            CancellationTokenSource cancelled = new CancellationTokenSource();
            cancelled.Cancel();
            List<string> reported = new List<string>();
            JunkScanResult stopped = JunkCleanerService.ScanJunkFiles(reported.Add, cancelled.Token, true);
            // ScanJunkFiles returns an empty result without reporting progress, while Scan throws
            // OperationCanceledException.
            Assert.Empty(stopped.Items);
            Assert.Empty(reported);
            Assert.Throws<OperationCanceledException>(delegate { JunkCleanerService.Scan(cancelled.Token); });
        }

        [Fact]
        public void CareSummaryShowsJunkInBinaryUnits()
        {
            // 768606208 bytes / 1024 / 1024 is exactly 733, so the summary uses 1024-based
            // megabytes.
            Assert.Equal("733 MB safe cleanup", new BackgroundCareResult { RecommendedJunkBytes = 768606208L }.Summary);
            Assert.Equal("0 B", JunkCleanerService.FormatBytes(0));
        }
    }
}
