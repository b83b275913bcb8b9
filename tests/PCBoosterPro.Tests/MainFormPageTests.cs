/*
 * Drives the main window through WindowDriver, one test per page. Each test seeds its own data,
 * opens the page, clicks the named buttons, answers dialogs and checks the resulting grids,
 * labels, toasts, files and registry values. The constructor saves the variables listed in
 * Variables and points LocalAppData, AppData and the system drive into a private profile folder.
 * Dispose closes the window, removes registry entries named with this instance's tag, and restores
 * the variables and current directory. Tests needing outside tools copy or point at programs in
 * Stubs.Folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace RaldaLia.PCBoosterPro.Tests
{
    /// <summary>
    /// Each page's main jobs, run in the window as a user runs them: open the page from the
    /// sidebar, click its named actions, answer its dialogs and read the result on screen.
    /// </summary>
    [Collection(WindowDriver.Collection)]
    public class MainFormPageTests : IDisposable
    {
        private const string RunPath = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
        private const string ApprovedRun = "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\StartupApproved\\Run";
        private const string UninstallPath = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
        /// <summary>
        /// Every variable a test may change is listed here so Dispose restores it, even when only
        /// some tests set it.
        /// </summary>
        private static readonly string[] Variables = { "XDG_DATA_HOME", "XDG_CONFIG_HOME", "SystemDrive", "HOME", "PATH", "WINGET_STUB_DATA", "WMI_STUB_DATA", "SCHTASKS_STUB_STATE", "TASKMGR_STUB_LOG" };
        private readonly Dictionary<string, string> _saved = new Dictionary<string, string>();
        /// <summary>
        /// Saved because several tests change the current directory so that a copied tool is the
        /// one started.
        /// </summary>
        private readonly string _directory = Environment.CurrentDirectory;
        private readonly string _scratch = Stubs.NewScratch();
        // Outside temp, which the junk scan reads as a whole.
        private readonly string _profile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "page-profile-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// A random prefix for the registry values and keys this instance makes; Dispose deletes
        /// only names starting with it, leaving other entries in Run and Uninstall alone.
        /// </summary>
        private readonly string _tag = "PcbPage" + Guid.NewGuid().ToString("N").Substring(0, 8);
        private readonly WindowDriver _window;

        public MainFormPageTests()
        {
            foreach (string name in Variables) _saved[name] = Environment.GetEnvironmentVariable(name);
            Directory.CreateDirectory(_profile);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_profile, "local"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_profile, "roaming"));
            Environment.SetEnvironmentVariable("SystemDrive", Path.Combine(_profile, "drive"));
            _window = new WindowDriver();
        }

        public void Dispose()
        {
            _window.Dispose();
            // CreateSubKey opens the key and creates it if it is missing, so the loop works even
            // when no test wrote to it.
            foreach (string path in new[] { RunPath, ApprovedRun })
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(path))
                    foreach (string name in key.GetValueNames().Where(name => name.StartsWith(_tag))) key.DeleteValue(name);
            // Passing false means no error is raised if this instance never made the key.
            Registry.CurrentUser.DeleteSubKeyTree(UninstallPath + "\\" + _tag, false);
            foreach (KeyValuePair<string, string> pair in _saved) Environment.SetEnvironmentVariable(pair.Key, pair.Value);
            Environment.CurrentDirectory = _directory;
            Directory.Delete(_profile, true);
            Directory.Delete(_scratch, true);
        }

        private string OldFile(string folder, string relative, int size)
        {
            string path = Path.Combine(folder, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, new byte[size]);
            // Three days old, so the scans treat the file as old.
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-3));
            return path;
        }

        private IEnumerable<DataGridViewRow> Rows(string grid)
        {
            return _window.Find<DataGridView>(grid).Rows.Cast<DataGridViewRow>();
        }

        /// <summary>
        /// Unchecks every row whose text does not name this test's token, so nothing else on the
        /// machine is cleaned or fixed.
        /// </summary>
        private void KeepOwnRows(string grid, string token)
        {
            // Column 0 holds each row's checkbox; Convert.ToString turns a null cell into an empty
            // string, so empty cells never match.
            foreach (DataGridViewRow row in Rows(grid))
                if (!row.Cells.Cast<DataGridViewCell>().Any(cell => Convert.ToString(cell.Value).Contains(token))) row.Cells[0].Value = false;
        }

        /// <summary>
        /// Two of three apps have a newer version in the winget stand-in's data.
        /// </summary>
        private string UseWinget()
        {
            string data = Path.Combine(_scratch, "winget.tsv");
            // Tab-separated rows of id, name, installed version and available version; the middle
            // row has equal versions, so two rows need an update.
            File.WriteAllText(data, "Contoso.Editor\tContoso Editor\t1.0.0\t1.2.0\nFabrikam.Player\tFabrikam Player\t3.1\t3.1\nTailspin.Sync\tTailspin Sync\t2.0.1\t2.1.0\n");
            Environment.SetEnvironmentVariable("WINGET_STUB_DATA", data);
            // Built from the saved PATH rather than the current one, so repeated calls do not
            // stack the folder; with Stubs.Folder first, its winget is found before any other.
            Environment.SetEnvironmentVariable("PATH", Stubs.Folder + Path.PathSeparator + _saved["PATH"]);
            return data;
        }

        /// <summary>
        /// Apps from the winget stand-in, devices from the System.Management stand-in.
        /// </summary>
        private void UseWingetAndWmi()
        {
            UseWinget();
            // WriteWmiData also sets WMI_STUB_DATA, which Dispose restores.
            DriverUpdateServiceTests.WriteWmiData(_scratch);
        }

        [Fact]
        public void SmartCleanupScansAndCleansTheCheckedFiles()
        {
            // The scratch file lies in temp, and the cache file lies in the profile under
            // LocalAppData.
            string temp = OldFile(_scratch, "setup.tmp", 1000);
            string cache = OldFile(_profile, "local/Google/Chrome/User Data/Default/Cache/Cache_Data/data_1", 3000);
            _window.Open("clean");
            _window.Click("CleanupScanAction");
            // The scan button's text changes to "Scan again" once the scan is done.
            _window.WaitFor(() => _window.Find<Button>("CleanupScanAction").Text == "Scan again", "the scan");
            // Cell 3 holds the path and cell 0 the check state; the cache file starts checked.
            Assert.Contains(Rows("CleanupResultsGrid"), row => (string)row.Cells[3].Value == cache && (bool)row.Cells[0].Value);

            // Only rows naming the scratch folder stay checked, so the cache file is unchecked and
            // must survive the clean.
            KeepOwnRows("CleanupResultsGrid", _scratch);
            // The user stops the safety-backup notice while the backup runs: nothing is deleted.
            _window.Find<Button>("CleanupCleanAction").PerformClick();
            // OnMouseClick is protected, so it is called through reflection to act as a left click
            // on the toast shown during the backup.
            typeof(Control).GetMethod("OnMouseClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(_window.Find<Control>("CompletionToast"), new object[] { new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0) });
            // The clean button is enabled again once the stopped run is over.
            _window.WaitFor(() => _window.Find<Button>("CleanupCleanAction").Enabled, "the stopped clean");
            Assert.True(File.Exists(temp));
            // Removing the backup folder here means the final check sees only the copies made by
            // the second clean.
            Directory.Delete(Path.Combine(_profile, "drive", "PCBoosterPro"), true);

            _window.Click("CleanupCleanAction");
            _window.WaitForToast("Cleanup completed");

            Assert.False(File.Exists(temp));
            Assert.True(File.Exists(cache));
            // The cleaned row is dropped from the grid.
            Assert.DoesNotContain(Rows("CleanupResultsGrid"), row => (string)row.Cells[3].Value == temp);
            Assert.Single(Directory.GetFiles(Path.Combine(_profile, "drive", "PCBoosterPro", "JunkBackup"), "setup.tmp", SearchOption.AllDirectories));
        }

        [Fact]
        public void RegistryScanFixesTheCheckedEntryAndRestoresIt()
        {
            // The target sits in a folder that is never made, so the Run value points at a missing
            // file.
            string broken = Path.Combine(_scratch, "gone", "tool.exe");
            using (RegistryKey run = Registry.CurrentUser.CreateSubKey(RunPath))
                run.SetValue(_tag, broken);
            _window.Open("registry");
            _window.Click("RegistryScanAction");
            _window.WaitForToast("Review ready");
            KeepOwnRows("RegistryResultsGrid", _tag);
            // After the other rows are unchecked, the selected count shows only this test's entry.
            Assert.Equal("1", _window.Find<Label>("RegistrySelectedMetric").Text);

            // The answer is set before the click, since the confirmation dialog the click opens
            // takes it.
            _window.Answer(DialogResult.OK);
            _window.Click("RegistryFixAction");
            _window.WaitForToast("Registry repaired");
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunPath))
                Assert.Null(run.GetValue(_tag));

            _window.Answer(DialogResult.OK);
            _window.Click("RegistryRestoreAction");
            _window.WaitForToast("Registry restored");
            // Restore must write back the original target path under the same name.
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunPath))
                Assert.Equal(broken, run.GetValue(_tag));
        }
    
        [Fact]
        public void StartupEntryIsDisabledAndEnabledAgain()
        {
            using (RegistryKey run = Registry.CurrentUser.CreateSubKey(RunPath))
                run.SetValue(_tag + "Sync", "/opt/sync --tray");
            _window.Open("startup");
            DataGridView grid = _window.OnPage<DataGridView>();
            // Cell 1 holds the entry name and cell 0 its state text.
            Func<DataGridViewRow, bool> mine = row => (string)row.Cells[1].Value == _tag + "Sync";
            // The list fills in after the page opens, so the test waits for the row.
            _window.WaitFor(() => grid.Rows.Cast<DataGridViewRow>().Any(mine), "the startup list");
            WindowDriver.Select(grid, mine);
            Assert.Equal("Disable startup", _window.Find<Button>("StartupToggleAction").Text);

            _window.Answer(DialogResult.OK);
            _window.Click("StartupToggleAction");
            _window.WaitForToast("Startup item disabled");
            _window.WaitFor(() => grid.Rows.Cast<DataGridViewRow>().Any(row => mine(row) && (string)row.Cells[0].Value == "Disabled"), "the disabled row");
            // Disabling writes a binary value of the same name under StartupApproved\Run, whose
            // first byte the test expects to be 3.
            using (RegistryKey approved = Registry.CurrentUser.OpenSubKey(ApprovedRun))
                Assert.Equal(3, ((byte[])approved.GetValue(_tag + "Sync"))[0]);

            // The button text follows the selected entry's state.
            Assert.Equal("Enable startup", _window.Find<Button>("StartupToggleAction").Text);
            _window.Answer(DialogResult.OK);
            _window.Click("StartupToggleAction");
            _window.WaitForToast("Startup item enabled");
            _window.WaitFor(() => grid.Rows.Cast<DataGridViewRow>().Any(row => mine(row) && (string)row.Cells[0].Value == "Enabled"), "the enabled row");
        }

        [Fact]
        public void StartupTaskManagerButtonOpensTheStartupTab()
        {
            File.Copy(Path.Combine(Stubs.Folder, "taskmgr.exe"), Path.Combine(_scratch, "taskmgr.exe"));
            // The copy from Stubs.Folder is placed in the current directory, where the test
            // expects the button to start it.
            Environment.CurrentDirectory = _scratch;
            string log = Path.Combine(_scratch, "taskmgr.log");
            Environment.SetEnvironmentVariable("TASKMGR_STUB_LOG", log);
            _window.Open("startup");
            _window.Click("StartupTaskManagerAction");
            _window.WaitForToast("Task Manager opened");
            // The toast can appear before the started program writes its log, so the test waits
            // for the file.
            _window.WaitFor(() => File.Exists(log), "the Task Manager start");
            Assert.Equal("/0 /startup", File.ReadAllText(log).Trim());
        }

        [Fact]
        public void DuplicateScanRecyclesTheCheckedCopyAndKeepsTheOriginal()
        {
            Environment.SetEnvironmentVariable("HOME", _profile);
            string folder = Path.Combine(_scratch, "pictures");
            Directory.CreateDirectory(Path.Combine(folder, "a"));
            // Both files have the same content, and photo.jpg is then made three days older; the
            // test expects the copy in the subfolder to be the one checked.
            File.WriteAllText(Path.Combine(folder, "photo.jpg"), "same picture");
            File.WriteAllText(Path.Combine(folder, "a", "photo copy.jpg"), "same picture");
            File.SetLastWriteTimeUtc(Path.Combine(folder, "photo.jpg"), DateTime.UtcNow.AddDays(-3));
            _window.Open("files");
            _window.OnPage<TextBox>().Text = folder;
            _window.Click("DuplicateScanAction");
            ListView results = _window.OnPage<ListView>();
            // Both copies are listed, but only one is checked.
            _window.WaitFor(() => results.Items.Count == 2, "the duplicate list");
            // Each item's Tag holds its DuplicateFileEntry.
            Assert.Equal(Path.Combine(folder, "a", "photo copy.jpg"), ((DuplicateFileEntry)results.Items.Cast<ListViewItem>().Single(item => item.Checked).Tag).Path);

            _window.Answer(DialogResult.OK);
            _window.Click("DuplicateRecycleAction");
            _window.WaitForToast("Duplicate file recycled");
            Assert.False(File.Exists(Path.Combine(folder, "a", "photo copy.jpg")));
            Assert.True(File.Exists(Path.Combine(folder, "photo.jpg")));
        }

        [Fact]
        public void SoftwareScanListsUpdatesAndInstallsTheSelectedOne()
        {
            string data = UseWinget();
            _window.Open("software");
            _window.Click("SoftwareScanAction");
            _window.WaitForToast("Software scan complete");
            DataGridView grid = _window.Find<DataGridView>("SoftwareResultsGrid");
            // The app whose two versions are equal is not listed.
            Assert.Equal(new[] { "Contoso Editor", "Tailspin Sync" }, grid.Rows.Cast<DataGridViewRow>().Select(row => (string)row.Cells[0].Value));

            WindowDriver.Select(grid, row => (string)row.Cells[0].Value == "Tailspin Sync");
            _window.Answer(DialogResult.OK);
            _window.Click("SoftwareInstallAction");
            _window.WaitForToast("Update installed");
            // The selected row, second in the grid, shows "Installed" in cell 4.
            Assert.Equal("Installed", grid.Rows[1].Cells[4].Value);
            // The data file is expected to show the app at its available version after the
            // install.
            Assert.Contains("Tailspin.Sync\tTailspin Sync\t2.1.0\t2.1.0", File.ReadAllText(data));
        }

        [Fact]
        public void DriverScanShowsTheDevicesThatNeedAttention()
        {
            DriverUpdateServiceTests.WriteWmiData(_scratch);
            _window.Open("updates");
            _window.Click("DriverScanAction");
            Label status = _window.Find<Label>("DriverInstallStatus");
            // The status text ends this way only once the scan has filled it in.
            _window.WaitFor(() => status.Text.EndsWith("device(s) need attention"), "the driver scan");
            // The two updates match the catalog row and the vendor row that the service test
            // expects for this data.
            Assert.Equal("2 update(s) • 2 device(s) need attention", status.Text);
            Label attention = _window.Find<Label>("DriverAttentionMetric");
            Assert.Equal("2", attention.Text);
            // The label's Tag holds a second control placed 2 pixels to the right of it.
            Assert.Equal(attention.Left + 2, ((Control)attention.Tag).Left);
            DataGridView grid = _window.Find<DataGridView>("DriverResultsGrid");
            // Row 0 is the catalog row, as in the service test, so the device row comes second.
            Assert.Equal("NVIDIA GeForce RTX 3060", grid.Rows[1].Cells[0].Value);
        }

        [Fact]
        public void StorageScanListsTheLargestFoldersAndExportsThem()
        {
            string root = Path.Combine(_scratch, "data");
            OldFile(root, "Photos/a.jpg", 1000);
            OldFile(root, "Photos/2025/b.jpg", 2000);
            // Photos holds 1000 + 2000 = 3000 bytes in 2 files and 1 subfolder, and Music holds
            // 500, so Photos has 3000 / 3500 = 85.7 percent.
            OldFile(root, "Music/c.mp3", 500);
            _window.Open("storage");
            _window.Find<TextBox>("StorageTargetInput").Text = root;
            _window.Click("StorageScanAction");
            _window.WaitForToast("Storage scan complete");
            DataGridView grid = _window.Find<DataGridView>("StorageResultsGrid");
            Assert.Contains(grid.Rows.Cast<DataGridViewRow>(), row => (string)row.Cells[0].Value == Path.Combine(root, "Photos"));

            string csv = Path.Combine(_scratch, "storage.csv");
            // SaveAs supplies the file name for the save dialog the export opens.
            _window.SaveAs(csv);
            _window.Click("StorageExportAction");
            _window.WaitForToast("Storage map exported");
            string[] lines = File.ReadAllLines(csv);
            Assert.Equal("Folder,Bytes,Share (%),Files,Folders", lines[0].TrimStart('\uFEFF'));
            Assert.Contains("\"" + Path.Combine(root, "Photos") + "\",3000,85.7,2,1", lines);
        }

        [Fact]
        public void AutomationProfileIsSavedRunAndDeleted()
        {
            File.Copy(Path.Combine(Stubs.Folder, "schtasks.exe"), Path.Combine(_scratch, "schtasks.exe"));
            Environment.CurrentDirectory = _scratch;
            string tasks = Path.Combine(_scratch, "tasks.state");
            // SCHTASKS_STUB_STATE names the file that holds one line per scheduled task, which the
            // checks after save and delete read.
            Environment.SetEnvironmentVariable("SCHTASKS_STUB_STATE", tasks);
            OldFile(_scratch, "Photos/a.jpg", 1000);
            _window.Open("automation");
            _window.Find<TextBox>("AutomationNameInput").Text = "Folder sizes";
            _window.Find<ComboBox>("AutomationModeInput").SelectedItem = AutomationMode.Storage;
            // The single 1000-byte file in this target gives the scanned total checked after the
            // run.
            _window.Find<TextBox>("AutomationTargetsInput").Text = Path.Combine(_scratch, "Photos");
            _window.Click("AutomationSaveAction");
            _window.WaitForToast("Profile saved");
            Assert.Single(File.ReadAllLines(tasks));
            Assert.Equal("Folder sizes", _window.Find<DataGridView>("AutomationProfilesGrid").Rows[0].Cells[0].Value);

            _window.Click("AutomationRunAction");
            _window.WaitForToast("Folder sizes complete");
            ActivityRecord record = Assert.Single(AutomationService.LoadActivity());
            Assert.Equal(1000L, record.ScannedBytes);

            _window.Answer(DialogResult.OK);
            _window.Click("AutomationDeleteAction");
            _window.WaitForToast("Profile deleted");
            // Deleting the profile also removes its line from the task file.
            Assert.Empty(File.ReadAllLines(tasks));
            Assert.Empty(AutomationService.LoadProfiles());
            Assert.Equal(0, _window.Find<DataGridView>("AutomationProfilesGrid").Rows.Count);
        }

        [Fact]
        public void ReportsPageThroughSearchAndExportTheActivity()
        {
            DateTime now = DateTime.UtcNow;
            // Thirty records one minute apart, so run 0 is the newest; every tenth one (0, 10, 20)
            // is a registry run.
            for (int i = 0; i < 30; i++)
            {
                bool registry = i % 10 == 0;
                AutomationService.SaveActivity(new ActivityRecord { Id = "r" + i, ProfileName = registry ? "Registry fix" : "Manual Storage Map", Mode = registry ? "Registry" : "Storage", StartedUtc = now.AddMinutes(-i), CompletedUtc = now.AddMinutes(-i), Success = true, Status = "Completed", Detail = "run " + i });
            }
            _window.Open("reports");
            DataGridView grid = _window.Find<DataGridView>("ReportsGrid");
            // Pages hold 25 rows, newest first, so the second page holds runs 25 to 29.
            Assert.Equal(25, grid.Rows.Count);
            Assert.Equal("run 0", grid.Rows[0].Cells[7].Value);
            _window.Click("ReportsNextAction");
            Assert.Equal(new[] { "run 25", "run 26", "run 27", "run 28", "run 29" }, grid.Rows.Cast<DataGridViewRow>().Select(row => (string)row.Cells[7].Value));
            _window.Click("ReportsPreviousAction");
            Assert.Equal("run 0", grid.Rows[0].Cells[7].Value);

            // Lowercase "registry" finds the three records whose profile name and mode are written
            // with "Registry".
            _window.Find<TextBox>("ReportsSearchInput").Text = "registry";
            _window.Click("ReportsSearchAction");
            Assert.Equal(new[] { "run 0", "run 10", "run 20" }, grid.Rows.Cast<DataGridViewRow>().Select(row => (string)row.Cells[7].Value));

            string csv = Path.Combine(_scratch, "activity.csv");
            _window.SaveAs(csv);
            _window.Click("ReportsExportAction");
            _window.WaitForToast("Report exported");
            // A header line plus the three rows found by the search, since the test expects the
            // export to write the filtered list.
            Assert.Equal(4, File.ReadAllLines(csv).Length);
        }

        [Fact]
        public void AppManagerListsAnAppAndOpensItsUninstaller()
        {
            string marker = Path.Combine(_scratch, "uninstalled.txt");
            string script = Path.Combine(_scratch, "uninstall.sh");
            // The script writes the arguments it receives into the marker file.
            File.WriteAllText(script, "#!/bin/sh\necho \"$@\" > '" + marker + "'\n");
            // chmod makes the script executable, so the uninstall command can start it.
            System.Diagnostics.Process.Start("chmod", "+x " + script).WaitForExit();
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(UninstallPath + "\\" + _tag))
            {
                key.SetValue("DisplayName", _tag + " Editor");
                // The marker is expected to end up holding "/quiet", the text after the script
                // path.
                key.SetValue("UninstallString", script + " /quiet");
            }
            _window.Open("apps");
            DataGridView grid = _window.OnPage<DataGridView>();
            WindowDriver.Select(grid, row => (string)row.Cells[0].Value == _tag + " Editor");
            Assert.Equal("Uninstall selected", _window.Find<Button>("AppUninstallAction").Text);

            _window.Answer(DialogResult.OK);
            _window.Click("AppUninstallAction");
            _window.WaitForToast("Uninstaller opened");
            // The uninstaller runs apart from the window, so the test waits, with a limit of 10,
            // until the marker holds the argument.
            _window.WaitFor(() => File.Exists(marker) && File.ReadAllText(marker).Trim() == "/quiet", "the uninstaller", 10);
        }

        [Fact]
        public void SystemInfoShowsTheDeviceRows()
        {
            _window.Open("system");
            CardPanel card = _window.OnPage<CardPanel>();
            List<string> texts = card.Controls.Cast<Control>().Select(control => control.Text).ToList();
            // The card holds two controls per summary row, a caption and its value.
            Assert.Equal(SystemToolsService.GetSystemSummary().Count * 2, texts.Count);
            // Each value directly follows its caption.
            Assert.Equal(Environment.MachineName, texts[texts.IndexOf("DEVICE NAME") + 1]);
        }

        [Fact]
        public void BackgroundCareScansPausesSwitchesStartupAndReviewsSoftware()
        {
            UseWingetAndWmi();
            _window.Open("care");
            _window.Click("CareScanAction");
            // The care scan runs the junk, software and driver checks, so a longer wait of 120 is
            // given.
            _window.WaitForToast("PC care suggestions ready", 120);
            Assert.Equal("2 updates", _window.Find<Label>("CareSoftwareValue").Text);
            // "2 items" matches the two devices with a problem code in the WMI data.
            Assert.Equal("2 items", _window.Find<Label>("CareDriverValue").Text);

            _window.Click("CarePauseAction");
            // Each click flips the pause and the button text.
            Assert.Equal("Suggestions paused", _window.Toast);
            Assert.Equal("Resume suggestions", _window.Find<Button>("CarePauseAction").Text);
            _window.Click("CarePauseAction");
            Assert.Equal("Suggestions resumed", _window.Toast);

            _window.Click("CareStartupAction");
            Assert.Equal("Startup off", _window.Find<Button>("CareStartupAction").Text);
            // The first click removes the app's Run value; the second writes it back as a quoted
            // path followed by --background.
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunPath))
                Assert.Null(run.GetValue("raldaLia PC Booster Pro"));
            _window.Click("CareStartupAction");
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunPath))
                Assert.EndsWith("\" --background", (string)run.GetValue("raldaLia PC Booster Pro"));

            // The findings carry over: the software page lists them without a new scan.
            File.Delete(Path.Combine(_scratch, "winget.tsv"));
            _window.Click("CareSoftwareReviewAction");
            Assert.Equal(new[] { "Contoso Editor", "Tailspin Sync" }, _window.Find<DataGridView>("SoftwareResultsGrid").Rows.Cast<DataGridViewRow>().Select(row => (string)row.Cells[0].Value));
        }

        [Fact]
        public void HealthAnalyzeFillsTheCardsAndReviewOpensTheCleanupFindings()
        {
            // An old crash dump in LocalAppData gives the space card a finding to open.
            string dump = OldFile(_profile, "local/CrashDumps/app.dmp", 4000);
            UseWingetAndWmi();
            _window.Open("health");
            _window.Click("HealthAnalyzeAction");
            _window.WaitForToast("Health check finished", 120);
            // Anything but "—" means the space metric was filled in.
            Assert.NotEqual("—", _window.Find<Label>("HealthSpaceActionMetric").Text);
            Assert.Equal("3", _window.Find<Label>("HealthSecurityActionMetric").Text);

            _window.Click("HealthSpaceAction");
            // The space action opens the cleanup page with the crash dump already listed.
            Assert.Contains(Rows("CleanupResultsGrid"), row => (string)row.Cells[3].Value == dump);
        }
    }
}
