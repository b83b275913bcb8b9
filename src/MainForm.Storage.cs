/*
 * Builds the Storage Map page and exports its results. BuildStorageMapPage creates the controls,
 * keeps them in the fields of a StorageMapPage instance, and attaches that instance's methods as
 * the page's click, resize and display handlers, so those methods have every control at hand. The
 * last finished scan is kept in _lastStorageScan on the form, not on the page: a rebuilt page
 * shows it again, and ExportStorageScan writes it out as CSV. CreatePreviewStorageScan supplies a
 * fixed result, and AddPageAction is the button helper shared with the Reports and Automation
 * pages.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace RaldaLia.PCBoosterPro
{
    /// <summary>
    /// The Storage Map page: the controls of the storage window (nested class StorageMapPage) and
    /// the CSV export of the last scan.
    /// </summary>
    internal sealed partial class MainForm : Form
    {
        private sealed partial class StorageMapPage
        {
            /// <summary>
            /// A back reference that gives the nested class's handlers access to the form.
            /// </summary>
            public MainForm owner;
            public Panel page;
            public TextBox target;
            public Button browse;
            public Button scan;
            public Button schedule;
            public CardPanel summary;
            public Label size;
            public Label counts;
            public Label readOnly;
            public Button export;
            public DataGridView grid;
            public Label status;
            /// <summary>
            /// Set to ShowStorageResult while the page is built, and called with a finished scan.
            /// </summary>
            public Action<StorageScanResult> display;
        }

        /// <summary>
        /// Builds the Storage Map page. The scan is read-only; a finished scan is kept in
        /// _lastStorageScan, which the export writes out.
        /// </summary>
        private Control BuildStorageMapPage()
        {
            StorageMapPage storage = new StorageMapPage();
            storage.owner = this;
            storage.page = CreateStandardPage("STORAGE MAP", "See where the space went.", "Measure a local drive, folder or UNC share and list its largest folders. The scan only reads; nothing is moved or deleted.");
            Panel page = storage.page;
            storage.target = new TextBox { Name = "StorageTargetInput", Font = Theme.Ui };
            storage.target.SetBounds(0, 136, 520, 32);
            // Starts at the root of the drive that holds the user profile, for example C:\ for a
            // profile under C:\Users.
            storage.target.Text = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
            page.Controls.Add(storage.target);
            storage.browse = AddPageAction(page, "StorageBrowseAction", "Browse", Color.White, Theme.Primary, 110, 0, 130);
            storage.scan = AddPageAction(page, "StorageScanAction", "Scan storage", Theme.Primary, Color.White, 140, 0, 130);
            storage.schedule = AddPageAction(page, "StorageScheduleAction", "Schedule scan", Color.White, Theme.Primary, 140, 0, 130);

            storage.summary = new CardPanel();
            storage.summary.SetBounds(0, 188, 860, 96);
            page.Controls.Add(storage.summary);
            storage.size = Theme.CreateLabel("—", Theme.H2, Theme.Ink, true);
            storage.size.Location = new Point(22, 16);
            storage.summary.Controls.Add(storage.size);
            storage.counts = Theme.CreateLabel("Choose a drive or share and scan it.", Theme.UiSmall, Theme.Muted, true);
            storage.counts.Location = new Point(24, 58);
            storage.summary.Controls.Add(storage.counts);
            // Placed inside the summary card, 28 px from its top, rather than on the page.
            storage.export = AddPageAction(storage.summary, "StorageExportAction", "Export CSV", Color.White, Theme.Primary, 120, 0, 28);
            // Export has nothing to write until a scan has finished, possibly on an earlier build
            // of this page.
            storage.export.Enabled = _lastStorageScan != null;
            storage.readOnly = Theme.CreateLabel("Read-only scan", Theme.UiSemibold, Theme.Success, true);
            storage.readOnly.Top = 38;
            storage.summary.Controls.Add(storage.readOnly);

            storage.grid = CreateGrid();
            storage.grid.Name = "StorageResultsGrid";
            storage.grid.SetBounds(0, 300, 860, 300);
            storage.grid.Columns.Add("Folder", "Folder");
            storage.grid.Columns.Add("Size", "Size");
            storage.grid.Columns.Add("Share", "Share");
            storage.grid.Columns.Add("Files", "Files");
            storage.grid.Columns.Add("Folders", "Folders");
            // The Folder column gets a fill weight of 300 against the default of 100.
            storage.grid.Columns[0].FillWeight = 300;
            page.Controls.Add(storage.grid);
            storage.status = Theme.CreateLabel("Nothing scanned yet.", Theme.UiSmall, Theme.Muted, true);
            storage.status.Left = 2;
            page.Controls.Add(storage.status);

            storage.display = storage.ShowStorageResult;
            storage.browse.Click += storage.BrowseClick;
            storage.scan.Click += storage.ScanClick;
            storage.schedule.Click += storage.ScheduleClick;
            storage.export.Click += delegate { ExportStorageScan(); };
            page.Resize += storage.LayoutStoragePage;
            // A scan still running when the page is dropped is stopped.
            page.Disposed += delegate { if (_storageScanCancellation != null) _storageScanCancellation.Cancel(); };
            // A rebuilt page shows the previous scan again instead of the empty state.
            if (_lastStorageScan != null) storage.display(_lastStorageScan);
            return page;
        }

        /// <summary>
        /// Adds a 40 px action button of the Storage, Automation and Reports pages to its parent.
        /// </summary>
        private static Button AddPageAction(Control parent, string name, string text, Color back, Color fore, int width, int left, int top)
        {
            // Every page action is 40 px tall. Its corners are rounded with a radius of 8 once it
            // has been added to its parent.
            Button button = Theme.CreateButton(text, back, fore, width, 40);
            button.Name = name;
            button.Location = new Point(left, top);
            parent.Controls.Add(button);
            Theme.Round(button, 8);
            return button;
        }

        /// <summary>
        /// Writes the last storage scan to a CSV file the user picks: one row per folder with its
        /// size in bytes, its share of the scanned total and its file and folder counts.
        /// </summary>
        private void ExportStorageScan()
        {
            // Read once into a local, so the whole export works on one and the same result.
            StorageScanResult result = _lastStorageScan;
            // There is nothing to export before a scan; the Export button is also disabled then.
            if (result == null) return;
            using (SaveFileDialog dialog = new SaveFileDialog { Filter = "CSV file (*.csv)|*.csv", FileName = "storage-map-" + DateTime.Now.ToString("yyyyMMdd-HHmm", CultureInfo.InvariantCulture) + ".csv" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    StringBuilder csv = new StringBuilder();
                    csv.AppendLine("Folder,Bytes,Share (%),Files,Folders");
                    foreach (StorageFolderResult item in result.Results)
                    {
                        // The share is a percentage of the scan's total. A total of 0 or less
                        // gives 0 instead of a division by zero. For example, 214 GB of 412 GB
                        // gives 51.94, which is written as 51.9.
                        double share = result.Bytes <= 0 ? 0 : item.Bytes * 100.0 / result.Bytes;
                        // The path is always quoted, with inner quotes doubled, so commas and
                        // quotes in folder names stay in one field; a null path becomes an empty
                        // quoted field. Numbers use the invariant culture, so decimals use a dot
                        // and no thousands separators appear, whatever the user's locale.
                        csv.AppendLine("\"" + (item.Path ?? String.Empty).Replace("\"", "\"\"") + "\"," + item.Bytes.ToString(CultureInfo.InvariantCulture) + "," + share.ToString("0.0", CultureInfo.InvariantCulture) + "," + item.Files.ToString(CultureInfo.InvariantCulture) + "," + item.Folders.ToString(CultureInfo.InvariantCulture));
                    }
                    // UTF8Encoding(true) writes a byte order mark at the start of the file.
                    File.WriteAllText(dialog.FileName, csv.ToString(), new UTF8Encoding(true));
                    ShowCompletion("Storage map exported", result.Results.Count.ToString("N0") + " folders written to " + dialog.FileName + ".");
                }
                catch (Exception ex)
                {
                    ShowError(ex.Message);
                }
            }
        }

        /// <summary>
        /// A fixed sample drive for preview mode and captures; nothing is read from the PC.
        /// </summary>
        private static StorageScanResult CreatePreviewStorageScan()
        {
            // The total is 412 GB in binary units. The long literal 412L keeps the multiplication
            // in 64 bits, since 412 × 1024³ exceeds the range of int.
            StorageScanResult result = new StorageScanResult { Root = "C:\\", Success = true, Bytes = 412L * 1024 * 1024 * 1024, Files = 486213, Folders = 91544, Duration = TimeSpan.FromSeconds(48.6) };
            string[] paths = { "C:\\", "C:\\Users", "C:\\Users\\Alex", "C:\\Windows", "C:\\Program Files", "C:\\Users\\Alex\\Videos", "C:\\Windows\\WinSxS", "C:\\Program Files (x86)", "C:\\Users\\Alex\\AppData", "C:\\ProgramData" };
            long[] gigabytes = { 412, 214, 201, 38, 61, 118, 11, 27, 46, 9 };
            for (int index = 0; index < paths.Length; index++)
            {
                // File and folder counts scale with size. A 214 GB folder gets 214 × 1180 =
                // 252,520 files and 214 × 222 = 47,508 folders. The drive root's row equals the
                // total, so its exported share is 100.0.
                result.Results.Add(new StorageFolderResult { Path = paths[index], Bytes = gigabytes[index] * 1024 * 1024 * 1024, Files = (int)(gigabytes[index] * 1180), Folders = (int)(gigabytes[index] * 222) });
            }
            // Sorted largest first: C:\ leads at 412 GB, then C:\Users at 214 GB, down to
            // C:\ProgramData at 9 GB.
            result.Results.Sort((first, second) => second.Bytes.CompareTo(first.Bytes));
            return result;
        }
    }
}
