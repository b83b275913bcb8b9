/*
 * Drives the main form through WindowDriver to check what three pages do beyond their plain jobs:
 * Ultra Boost's confirmation, service changes and restore, Smart Cleanup's Stop and deep cleanup,
 * and the driver page's two install paths. The constructor saves the listed environment variables
 * and notes which HKCU keys are absent. It then points XDG data, XDG config and SystemDrive into a
 * fresh profile folder, makes that folder the working directory and opens the window. Tests copy
 * tools into the profile with UseStub and steer them through environment variables to files they
 * then assert on. Dispose undoes all of this.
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
    /// What the pages promise beyond their plain jobs: Ultra Boost's confirmation, service step
    /// and restore; Smart Cleanup's Stop scan and deep cleanup; the Driver Center's two install
    /// paths. The Windows hosts are the stand-ins in the working directory.
    /// </summary>
    [Collection(WindowDriver.Collection)]
    public class PagePromiseTests : IDisposable
    {
        /// <summary>
        /// Each name here is read before the constructor changes anything and written back in
        /// Dispose, where a saved null removes the variable again; a variable a test sets but that
        /// is missing here would carry into later tests.
        /// </summary>
        private static readonly string[] Variables = { "XDG_DATA_HOME", "XDG_CONFIG_HOME", "SystemDrive", "SC_STUB_STATE", "USER32_STUB_STATE", "DISM_STUB_STORE", "WMI_STUB_DATA" };
        /// <summary>
        /// Paths under HKCU checked once in the constructor: any that is absent then is recorded in
        /// _newKeys and deleted with its whole tree in Dispose.
        /// </summary>
        private static readonly string[] BoostKeys = { "Software\\Microsoft\\Windows", "Control Panel" };
        /// <summary>
        /// Holds null for a variable that was unset, so restoring it unsets it.
        /// </summary>
        private readonly Dictionary<string, string> _saved = new Dictionary<string, string>();
        private readonly List<string> _newKeys;
        /// <summary>
        /// Field initializers run before the constructor body, so this is the directory from before
        /// the switch to the profile.
        /// </summary>
        private readonly string _directory = Environment.CurrentDirectory;
        // The scan reads temp as a whole: the tree to scan goes there, all else outside it.
        private readonly string _scratch = Stubs.NewScratch();
        private readonly string _profile = Stubs.NewProfile();
        private readonly WindowDriver _window;

        public PagePromiseTests()
        {
            foreach (string name in Variables) _saved[name] = Environment.GetEnvironmentVariable(name);
            // The key is disposed inside the predicate, which is true only for paths that do not
            // exist yet; ToList runs it now, before the window can create them.
            _newKeys = BoostKeys.Where(path => { using (RegistryKey key = Registry.CurrentUser.OpenSubKey(path)) return key == null; }).ToList();
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_profile, "local"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_profile, "roaming"));
            Environment.SetEnvironmentVariable("SystemDrive", Path.Combine(_profile, "drive"));
            // Set before the window opens, so the form starts in the folder where UseStub places
            // tools.
            Environment.CurrentDirectory = _profile;
            _window = new WindowDriver();
        }

        public void Dispose()
        {
            BoostProfile profile;
            DateTime applied;
            // A boost that a failed test left on would change what the next boost test saves.
            if (BoostService.TryGetCurrentProfile(out profile, out applied)) BoostService.Restore();
            // The window goes first so nothing on it still uses the keys, variables or folders
            // removed below.
            _window.Dispose();
            // With false as the second argument, a tree that is already gone raises no error.
            foreach (string path in _newKeys) Registry.CurrentUser.DeleteSubKeyTree(path, false);
            foreach (KeyValuePair<string, string> pair in _saved) Environment.SetEnvironmentVariable(pair.Key, pair.Value);
            Environment.CurrentDirectory = _directory;
            // Both folders are deleted recursively; they hold the copied tools, the state files
            // and the scanned tree.
            Directory.Delete(_profile, true);
            Directory.Delete(_scratch, true);
        }

        /// <summary>
        /// File.Copy without overwrite throws if the name is already in the profile, so each tool
        /// is copied at most once per test.
        /// </summary>
        private void UseStub(string name)
        {
            File.Copy(Path.Combine(Stubs.Folder, name), Path.Combine(_profile, name));
        }

        /// <summary>
        /// Creates the parent folders and writes 100 zero bytes dated three days back; it returns
        /// the path so it can be used inside a Select.
        /// </summary>
        private static string OldFile(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, new byte[100]);
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-3));
            return path;
        }

        [Fact]
        public void UltraBoostAsksFirstThenDisablesTheAllowlistedServicesAndRestoreBringsThemBack()
        {
            // Each line is "name state start-type". Three services are expected to be changed and
            // WSearch left as it is.
            string[] original = { "DiagTrack running auto", "Fax stopped demand", "XblGameSave running demand", "WSearch running delayed-auto" };
            string state = Path.Combine(_profile, "services");
            File.WriteAllLines(state, original);
            Environment.SetEnvironmentVariable("SC_STUB_STATE", state);
            Environment.SetEnvironmentVariable("USER32_STUB_STATE", Path.Combine(_profile, "user32"));
            UseStub("sc.exe");
            _window.Open("boost");

            // The answer is set before the click that raises the confirmation; Cancel must leave
            // both the button text and the service file unchanged.
            _window.Answer(DialogResult.Cancel);
            _window.Click("BoostUltraAction");
            Assert.Equal("Apply Ultra Boost", _window.Find<Button>("BoostUltraAction").Text);
            Assert.Equal(original, File.ReadAllLines(state));

            _window.Answer(DialogResult.OK);
            _window.Click("BoostUltraAction");
            _window.WaitForToast("Boost successful");
            // Only the three allowlisted services become "stopped disabled", and Fax, already
            // stopped, still counts among them; WSearch keeps its line.
            Assert.Equal(new[] { "DiagTrack stopped disabled", "Fax stopped disabled", "XblGameSave stopped disabled", "WSearch running delayed-auto" }, File.ReadAllLines(state));
            Assert.Contains("3 optional services were stopped and disabled", _window.ToastDetail);

            _window.Click("BoostRestoreAction");
            _window.WaitForToast("Settings restored");
            // Restore returns every line to its first value, so each service's previous state and
            // start type were saved.
            Assert.Equal(original, File.ReadAllLines(state));
            Assert.False(UltraBoostService.ChangesActive);
        }

        [Fact]
        public void StopScanKeepsThePartialRowsAndTheCheckedDeepRowRunsTheComponentCleanup()
        {
            // Five old files on top, then 1500 folders of one old and fifteen new files each: the
            // scan is still inside the tree when Stop is clicked.
            string tree = Path.Combine(_scratch, "tree");
            // These five files sit directly in the tree's top folder, so any scan of the tree
            // should list them first.
            List<string> top = Enumerable.Range(0, 5).Select(i => OldFile(Path.Combine(tree, "top" + i + ".tmp"))).ToList();
            // 1500 folders with 16 files each, 24000 files in all, keep the scan busy long enough
            // for Stop to land midway.
            for (int i = 0; i < 1500; i++)
            {
                OldFile(Path.Combine(tree, "d" + i, "old.tmp"));
                for (int j = 0; j < 15; j++) File.WriteAllBytes(Path.Combine(tree, "d" + i, "new" + j), new byte[0]);
            }
            // Two days back; the wait at 123 needs the access time to move more than a day past
            // this, which only a fresh read of the folder does.
            DateTime unread = DateTime.UtcNow.AddDays(-2);
            Directory.SetLastAccessTimeUtc(tree, unread);
            string store = Path.Combine(_profile, "store");
            OldFile(Path.Combine(store, "one.cab"));
            OldFile(Path.Combine(store, "two.cab"));
            // The copied dism.exe works on this folder, which holds two three-day-old cab files
            // that the deep cleanup must remove.
            Environment.SetEnvironmentVariable("DISM_STUB_STORE", store);
            UseStub("dism.exe");
            _window.Open("clean");
            DataGridView grid = _window.Find<DataGridView>("CleanupResultsGrid");
            // Collects the paths of the file rows under the tree; the "/" separator matches paths
            // built on Mono's Unix file system.
            Func<List<string>> listed = () => grid.Rows.Cast<DataGridViewRow>().Select(row => row.Tag as JunkFileItem).Where(item => item != null && item.Path.StartsWith(tree + "/")).Select(item => item.Path).ToList();

            _window.Click("CleanupScanAction");
            Assert.Equal("Stop scan", _window.Find<Button>("CleanupScanAction").Text);
            // The first progress: reading the tree's top folder moves its access time.
            _window.WaitFor(() => Directory.GetLastAccessTimeUtc(tree) > unread.AddDays(1), "the scan to reach the tree");
            _window.Click("CleanupScanAction");
            _window.WaitForToast("Scan stopped");
            Assert.Equal("Scan again", _window.Find<Button>("CleanupScanAction").Text);
            List<string> partial = listed();
            // Every one of the five top files must be among the rows kept after Stop.
            Assert.Subset(new HashSet<string>(partial), new HashSet<string>(top));
            // A full scan would list 1505 old files, so fewer rows show that Stop cut the scan
            // short.
            Assert.True(partial.Count < 5 + 1500, partial.Count + " rows: the scan was not stopped");

            // Stop during the deep scan cancels it; the next deep scan runs to its end.
            _window.Find<Button>("DeepCleanupAction").PerformClick();
            _window.Find<Button>("CleanupScanAction").PerformClick();
            _window.WaitFor(() => _window.Find<Control>("CleanupDetail").Text == "Deep scan stopped.", "the stopped deep scan");
            Assert.Equal("Scan again", _window.Find<Button>("CleanupScanAction").Text);
            _window.Click("DeepCleanupAction");
            _window.WaitFor(() => grid.Rows.Count > 0 && Equals(grid.Rows[0].Cells[1].Value, "Deep scan"), "the deep row");
            // Neither the cancelled deep scan nor the finished one may change the file rows kept
            // from the stopped scan.
            Assert.Equal(partial, listed());
            foreach (DataGridViewRow row in grid.Rows)
                row.Cells[0].Value = !(row.Tag is JunkFileItem);

            _window.Click("CleanupCleanAction");
            _window.WaitForToast("Deep cleanup complete");
            Assert.Contains("post-clean verification found no remaining", _window.ToastDetail);
            Assert.Empty(Directory.GetFiles(store));
            // The top files were unchecked, so they must survive the clean.
            Assert.All(top, path => Assert.True(File.Exists(path)));
        }

        [Fact]
        public void CatalogPackagesInstallThroughTheWorkerAndVendorRowsOpenTheOfficialSite()
        {
            // Writes the device data into the profile that the driver scan later reads.
            DriverUpdateServiceTests.WriteWmiData(_profile);
            // A catalog scan that found a signed package (the catalog itself is out of reach
            // under Mono), kept on the form as the page keeps its last review.
            DriverUpdateInfo package = new DriverUpdateInfo { Name = "Contoso NIC", Manufacturer = "Contoso", Source = "Microsoft Update Catalog", UpdateId = "abc-123", RevisionNumber = 1, Status = "Available" };
            // Sets the form's private review fields by name so the page opens with this package
            // already listed; renaming those fields in MainForm breaks this test.
            typeof(MainForm).GetField("_lastDriverReview", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(_window.Form, new List<DriverUpdateInfo> { package });
            typeof(MainForm).GetField("_lastDeviceReview", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(_window.Form, new List<DeviceDriverState>());
            _window.Open("updates");
            DataGridView grid = _window.Find<DataGridView>("DriverResultsGrid");
            WindowDriver.Select(grid, row => Equals(row.Cells[0].Value, "Contoso NIC"));

            _window.Answer(DialogResult.OK);
            _window.Click("DriverInstallAction");
            _window.WaitFor(() => (_window.ToastDetail ?? "").StartsWith("Contoso NIC: "), "the worker's result");
            // The install fails here, so the toast counts 0 of 1 and the detail names the package
            // with the failure.
            Assert.Equal("0 of 1 driver packages installed", _window.Toast);
            Assert.StartsWith("Contoso NIC: The signed driver could not be installed.", _window.ToastDetail);
            // The rescan after the install still counts the devices that need attention.
            Assert.Equal("2", _window.Find<Label>("DriverAttentionMetric").Text);

            _window.Click("DriverScanAction");
            Label status = _window.Find<Label>("DriverInstallStatus");
            _window.WaitFor(() => status.Text.EndsWith("device(s) need attention"), "the driver scan");
            // The NVIDIA row comes from the fresh scan of the device data, not from the fields set
            // above.
            WindowDriver.Select(grid, row => Equals(row.Cells[0].Value, "NVIDIA GeForce RTX 3060"));
            _window.Answer(DialogResult.OK);
            _window.Click("DriverInstallAction");
            _window.WaitFor(() => (_window.ToastDetail ?? "").StartsWith("NVIDIA GeForce RTX 3060: "), "the vendor row's result");
            // Mono has no browser to open the page with; either way the page names the site.
            Assert.Matches("^NVIDIA GeForce RTX 3060: (opened|could not open) https://www.nvidia.com/Download/index.aspx", _window.ToastDetail);
        }
    }
}
