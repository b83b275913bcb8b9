/*
 * Builds six tool pages of the main form. Each is a Panel from CreateStandardPage, with its
 * controls placed at fixed coordinates for an 880-pixel workspace and moved again in a page.Resize
 * handler that reads GetWorkspaceWidth. Each builder wires its event handlers as closures over its
 * own local controls and flags, so a page's state lives in those captured locals rather than in
 * fields. Long work is awaited inside async click handlers, which disable the relevant buttons
 * first and restore them in finally blocks. The startup, software and driver pages register reload
 * actions in the shared _reviewRefreshers map, and the software and driver pages re-render results
 * cached in form fields when they are built again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RaldaLia.PCBoosterPro
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Builds the startup page: an action bar with a label, a Task Manager button and a toggle,
        /// above a four-column grid whose rows carry a StartupEntryInfo in Tag. The current row
        /// drives the label and the toggle, and the toggle flips one entry through
        /// SystemToolsService.SetStartupEnabled and then reloads the grid.
        /// </summary>
        private Control BuildStartupPage()
        {
            // Declared before it is assigned so that the same delegate instance can run at once
            // and also be stored in _reviewRefreshers at the end of the method.
            Action loadStartup;
            Panel page = CreateStandardPage("STARTUP MANAGER", "Start Windows with less waiting.", "Enable or disable registered startup entries without deleting their commands. Windows and all-user entries may require administrator approval.");
            CardPanel actionBar = new CardPanel();
            actionBar.SetBounds(0, 126, 880, 74);
            actionBar.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            page.Controls.Add(actionBar);
            Label selection = Theme.CreateLabel("Select a startup item to enable or disable it", Theme.UiSemibold, Theme.Ink, true);
            selection.AutoSize = false;
            selection.AutoEllipsis = true;
            selection.SetBounds(22, 25, 500, 24);
            actionBar.Controls.Add(selection);
            Button manage = Theme.CreateButton("Task Manager", Color.White, Theme.Primary, 132, 42);
            manage.Name = "StartupTaskManagerAction";
            manage.FlatAppearance.BorderColor = Theme.Border;
            manage.FlatAppearance.BorderSize = 1;
            manage.Location = new Point(566, 16);
            actionBar.Controls.Add(manage);
            Theme.Round(manage, 9);
            // The toggle starts disabled with muted colors. updateStartupAction gives it its real
            // text and colors once a row carrying an entry becomes current.
            Button toggle = Theme.CreateButton("Select an item", Theme.Primary, Color.White, 158, 42);
            toggle.Name = "StartupToggleAction";
            toggle.Location = new Point(706, 16);
            toggle.Enabled = false;
            toggle.BackColor = Theme.Button;
            toggle.ForeColor = Theme.Muted;
            actionBar.Controls.Add(toggle);
            Theme.Round(toggle, 9);
            DataGridView grid = CreateGrid();
            grid.SetBounds(0, 216, 880, 418);
            grid.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
            grid.Columns.Add("Status", "Status");
            grid.Columns.Add("Name", "Startup item");
            grid.Columns.Add("Scope", "Scope");
            grid.Columns.Add("Command", "Command");
            // The fill weights sum to 100, so when the grid fills its width the columns take 12,
            // 24, 15 and 49 percent, with the command column getting about half.
            grid.Columns[0].FillWeight = 12f;
            grid.Columns[1].FillWeight = 24f;
            grid.Columns[2].FillWeight = 15f;
            grid.Columns[3].FillWeight = 49f;
            page.Controls.Add(grid);
            bool updatingStartup = false;
            // The async delegate is fire-and-forget. Calling loadStartup starts LoadStartupAsync
            // and returns at its first await that does not complete at once, so the page can be
            // returned before its rows are filled.
            loadStartup = async delegate { await LoadStartupAsync(); };
            loadStartup();
            // Worked example for a workspace width of 1000: manage moves to max(560, 1000 - 132 -
            // 196) = 672 and the toggle to max(696, 1000 - 158 - 34) = 808. The label becomes
            // max(220, 672 - 22 - 24) = 626 wide, so its ellipsis stops 24 px before the Task
            // Manager button. The Max floors keep the controls at their design positions when the
            // page is narrower.
            page.Resize += delegate {
                int width = GetWorkspaceWidth(page);
                actionBar.Width = width;
                manage.Location = new Point(Math.Max(560, width - manage.Width - 196), 16);
                toggle.Location = new Point(Math.Max(696, width - toggle.Width - 34), 16);
                selection.Width = Math.Max(220, manage.Left - selection.Left - 24);
            };
            // Starts taskmgr.exe through the shell with the arguments "/0 /startup". Any failure
            // to launch is reported through ShowError rather than leaving the handler.
            manage.Click += delegate { try { Process.Start(new ProcessStartInfo("taskmgr.exe", "/0 /startup") { UseShellExecute = true }); ShowCompletion("Task Manager opened", "Windows Startup Apps is ready for advanced review.", CompletionKind.Information); } catch (Exception ex) { ShowError(ex.Message); } };
            // Shared by the selection handler and the post-toggle reload. With no entry on the
            // current row it resets the bar to the disabled placeholder state; otherwise it labels
            // the action by the entry's Enabled flag. For example, an enabled entry gives "Disable
            // startup" on yellow with dark text, and a disabled one gives "Enable startup" in the
            // primary color. Entries flagged IsCurrentUnassigned get the same colors but the
            // button stays disabled.
            Action updateStartupAction = delegate {
                StartupEntryInfo selected = grid.CurrentRow == null ? null : grid.CurrentRow.Tag as StartupEntryInfo;
                if (selected == null)
                {
                    selection.Text = "Select a startup item to enable or disable it";
                    toggle.Text = "Select an item";
                    toggle.Enabled = false;
                    toggle.BackColor = Theme.Button;
                    toggle.ForeColor = Theme.Muted;
                    return;
                }
                bool disabling = selected.Enabled;
                selection.Text = selected.Name + "  •  " + selected.Scope;
                toggle.Text = disabling ? "Disable startup" : "Enable startup";
                toggle.Enabled = !selected.IsCurrentUnassigned;
                toggle.BackColor = disabling ? Theme.Yellow : Theme.Primary;
                toggle.ForeColor = disabling ? Color.FromArgb(44, 32, 6) : Color.White;
            };
            // Does nothing while updatingStartup is true. Otherwise it passes true to
            // Uac.EnableRequired only for an entry whose Scope contains "All users", then
            // refreshes the action bar.
            grid.SelectionChanged += delegate
            {
                if (updatingStartup)
                {
                    return;
                }
                StartupEntryInfo selected = grid.CurrentRow == null ? null : grid.CurrentRow.Tag as StartupEntryInfo;
                Uac.EnableRequired(selected != null && selected.Scope.Contains("All users"));
                updateStartupAction();
            };
            // Order matters: the entry is captured and confirmed first, and only then are the
            // toggle and grid disabled, so cancelling the dialog leaves the page as it was. The
            // requested state is the inverse of the entry's Enabled flag at click time.
            toggle.Click += async delegate {
                StartupEntryInfo selected = grid.CurrentRow == null ? null : grid.CurrentRow.Tag as StartupEntryInfo;
                if (selected == null)
                {
                    return;
                }
                bool disabling = selected.Enabled;
                bool confirmed = await ConfirmActionAsync(
                    disabling ? "Disable startup item?" : "Enable startup item?",
                    disabling
                        ? "\"" + selected.Name + "\" will no longer start automatically with Windows. Its command remains stored and the item can be enabled later."
                        : "\"" + selected.Name + "\" will be allowed to start automatically with Windows.",
                    disabling ? "Disable" : "Enable");
                if (!confirmed)
                {
                    return;
                }

                // Disabling both controls keeps the current row from changing during the call and
                // stops a second click from starting another change.
                toggle.Enabled = false;
                grid.Enabled = false;
                // Repeats the scope check from the selection handler for the entry actually being
                // changed, just before the mutation call.
                Uac.EnableRequired(selected.Scope.Contains("All users"));
                try
                {
                    // SetStartupEnabled is a direct, non-awaited call, so the page stays locked
                    // until it returns.
                    StartupMutationResult result = SystemToolsService.SetStartupEnabled(selected, !disabling);
                    // A non-blank Error counts as a failure. Returning here still runs the finally
                    // block, which re-enables the grid and toggle without reloading.
                    if (!string.IsNullOrWhiteSpace(result.Error))
                    {
                        ShowError(result.Error);
                        return;
                    }
                    // Worked example: RestoredCount 1 gives "1 entry" and 3 gives "3 entries",
                    // with group separators from the current culture for larger counts. Only the
                    // disabling message uses this count; enabling replaces the whole message
                    // below.
                    string restoredCount = result.RestoredCount == 1 ? "1 entry" : result.RestoredCount.ToString("N0", CultureInfo.CurrentCulture) + " entries";
                    string showColumns = Environment.NewLine + "Task Manager Status, Source and Impact columns reflect this registered setting.";
                    string message = "The startup item has been disabled. " + restoredCount + " can be re-enabled from this page." + showColumns;
                    if (!disabling)
                    {
                        message = "The startup item has been enabled.";
                    }
                    ShowCompletion(
                        disabling ? "Startup item disabled" : "Startup item enabled",
                        message,
                        disabling ? CompletionKind.Warning : CompletionKind.Success);
                    // The reload replaces the grid rows, so the label and toggle text are then set
                    // from the reloaded current row. After disabling, the changed entry stays
                    // current and the toggle offers "Enable startup".
                    await LoadStartupAsync();
                    updateStartupAction();
                }
                catch (Exception ex)
                {
                    // Exceptions from the mutation or from the reload are shown as errors, and the
                    // finally block still restores the controls.
                    ShowError(ex.Message);
                }
                finally
                {
                    grid.Enabled = true;
                    // The toggle is re-enabled only when a current row carries an entry that is not
                    // IsCurrentUnassigned.
                    toggle.Enabled = grid.CurrentRow != null && grid.CurrentRow.Tag is StartupEntryInfo && ((StartupEntryInfo)grid.CurrentRow.Tag).IsCurrentUnassigned == false;
                }
            };
            // Stores the delegate that already ran during the build under "startup" in the
            // form-level _reviewRefreshers map, so invoking that entry reloads this page's grid.
            _reviewRefreshers["startup"] = loadStartup;
            return page;
        }

        /// <summary>
        /// Builds the duplicate finder: a folder box with Choose and Find buttons, a checkable
        /// three-column list, a status line and a recycle button. Scanning fills the list from
        /// SystemToolsService.FindDuplicatesAsync, the check boxes pick which copies to recycle,
        /// and recycling writes each file's outcome back into the list.
        /// </summary>
        private Control BuildDuplicatePage()
        {
            Panel page = CreateStandardPage("DUPLICATE FINDER", "Recover space you already own.", "Choose a folder and find byte-for-byte duplicate files using SHA-256 comparison.");
            TextBox folder = new TextBox();
            folder.SetBounds(0, 132, 615, 40);
            folder.Font = Theme.Ui;
            page.Controls.Add(folder);
            Button choose = Theme.CreateButton("Choose folder", Color.White, Theme.Primary, 130, 40);
            choose.Name = "DuplicateChooseAction";
            choose.FlatAppearance.BorderColor = Theme.Border;
            choose.FlatAppearance.BorderSize = 1;
            choose.Location = new Point(626, 130);
            page.Controls.Add(choose);
            Theme.Round(choose, 8);
            Button scan = Theme.CreateButton("Find duplicates", Theme.Primary, Color.White, 145, 40);
            scan.Name = "DuplicateScanAction";
            scan.Location = new Point(766, 130);
            page.Controls.Add(scan);
            Theme.Round(scan, 8);
            // Holds the token source of the scan in progress, or null when no scan is running. It
            // is shared by the scan handler and the page's Disposed handler.
            CancellationTokenSource duplicateCancellation = null;
            ListView results = new ListView();
            results.SetBounds(0, 194, 880, 405);
            results.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
            results.View = View.Details;
            results.FullRowSelect = true;
            results.CheckBoxes = true;
            results.GridLines = false;
            results.Font = Theme.UiSmall;
            results.Columns.Add("Duplicate file", 600);
            results.Columns.Add("Size", 120);
            results.Columns.Add("Group", 80);
            page.Controls.Add(results);
            Label duplicateStatus = Theme.CreateLabel("Scan a folder. One original in every duplicate group will be kept unchecked.", Theme.UiSmall, Theme.Muted, true);
            duplicateStatus.Location = new Point(2, 616);
            page.Controls.Add(duplicateStatus);
            Button recycle = Theme.CreateButton("Recycle selected copies", Theme.Danger, Color.White, 198, 42);
            recycle.Name = "DuplicateRecycleAction";
            recycle.Location = new Point(682, 606);
            recycle.Enabled = false;
            recycle.BackColor = Theme.Button;
            recycle.ForeColor = Theme.Muted;
            page.Controls.Add(recycle);
            Theme.Round(recycle, 9);
            // Worked example for a workspace width of 1000: the folder box becomes max(360, 1000 -
            // 130 - 145 - 38) = 687 wide, Choose moves to x = 698, Find to x = 838, and the
            // recycle button to max(300, 1000 - 198) = 802. The recycle button stays at y = 606,
            // so the list height becomes max(160, 606 - 194 - 12) = 400.
            page.Resize += delegate {
                int width = GetWorkspaceWidth(page);
                folder.Width = Math.Max(360, width - choose.Width - scan.Width - 38);
                choose.Location = new Point(folder.Right + 11, 130);
                scan.Location = new Point(choose.Right + 10, 130);
                results.Width = width;
                recycle.Location = new Point(Math.Max(300, width - recycle.Width), 606);
                // The list ends above the recycle action instead of growing under it.
                results.Height = Math.Max(160, recycle.Top - results.Top - 12);
            };
            // Recomputes the recycle button from the check boxes. Rows whose entry Status is
            // "Recycled" are unchecked first, so a file already moved is never counted or sent
            // again. The number of rows still checked then sets both the enabled state and the
            // text; with 0 checked the button shows the disabled "Select duplicate copies".
            Action updateRecycleAction = delegate {
                int checkedCount = 0;
                for (int i = 0; i < results.Items.Count; i++)
                {
                    // The direct cast requires every item's Tag to be a DuplicateFileEntry, as the
                    // scan handler sets it.
                    if (((DuplicateFileEntry)results.Items[i].Tag).Status == "Recycled")
                    {
                        results.Items[i].Checked = false;
                    }
                    if (results.Items[i].Checked) { checkedCount++; }
                }
                recycle.Enabled = checkedCount > 0;
                recycle.Text = checkedCount > 0 ? "Recycle selected copies" : "Select duplicate copies";
                recycle.BackColor = checkedCount > 0 ? Theme.Danger : Theme.Button;
                recycle.ForeColor = checkedCount > 0 ? Color.White : Theme.Muted;
            };
            results.ItemChecked += delegate { updateRecycleAction(); };
            // A picked folder replaces the text box. A denied location disables Find and shows a
            // hint instead of scanning, while any other folder starts the scan at once through
            // PerformClick. A blank result from the picker changes nothing.
            choose.Click += async delegate {
                string selectedFolder = await PickFolderAsync(folder.Text);
                if (!string.IsNullOrWhiteSpace(selectedFolder))
                {
                    folder.Text = selectedFolder;
                    scan.Enabled = !SystemToolsService.IsPathDenied(selectedFolder);
                    if (scan.Enabled)
                    {
                        scan.PerformClick();
                    }
                    else
                    {
                        duplicateStatus.Text = "Choose an ordinary folder, not a Windows or Program Files location.";
                    }
                }
            };
            // Signals cancellation to any running scan's token and disposes the source when the
            // page is torn down.
            page.Disposed += delegate { if (duplicateCancellation != null) { duplicateCancellation.Cancel(); duplicateCancellation.Dispose(); } };
            scan.Click += async delegate {
                // Checked again here because the text box can be edited by hand between picking a
                // folder and scanning it.
                if (!SystemToolsService.IsUsableFolder(folder.Text))
                {
                    ShowError("Select an existing folder before scanning.");
                    return;
                }
                // Any source still held is cancelled and disposed before a fresh one is created
                // for this scan.
                if (duplicateCancellation != null) { duplicateCancellation.Cancel(); duplicateCancellation.Dispose(); }
                duplicateCancellation = new CancellationTokenSource();
                // Before the await the page goes into a busy state: both buttons are off, recycle
                // is muted, and old results are cleared, so rows from two scans never mix.
                scan.Enabled = false; choose.Enabled = false; recycle.Enabled = false; recycle.BackColor = Theme.Button; recycle.ForeColor = Theme.Muted; results.Items.Clear(); duplicateStatus.Text = "Hashing files. Large folders can take a moment.";
                try
                {
                    // If the scan ends with an OperationCanceledException, the catch shows no
                    // error dialog and only sets the status text.
                    List<DuplicateFileEntry> entries = await SystemToolsService.FindDuplicatesAsync(folder.Text, duplicateCancellation.Token);
                    foreach (DuplicateFileEntry entry in entries)
                    {
                        // Each row shows the name, the size and "Group N". Rows recommended for
                        // keeping start unchecked with a pale tint; all others start checked as
                        // candidates for recycling.
                        ListViewItem item = new ListViewItem(entry.DisplayName); item.SubItems.Add(entry.SizeText); item.SubItems.Add("Group " + entry.GroupId);
                        item.Tag = entry;
                        item.Checked = entry.KeepRecommended == false;
                        if (entry.KeepRecommended == true) { item.BackColor = Color.FromArgb(238, 247, 249); }
                        results.Items.Add(item);
                    }
                    // The summary counts come from SystemToolsService properties read after the
                    // scan, not from the list. Worked example: 1 group and 3 copies read "1
                    // duplicate group, 3 copies, ...", and a blank WastedSize is shown as "0 B".
                    string groups = SystemToolsService.SelectedDuplicateGroupCount == 1 ? "1 duplicate group" : SystemToolsService.SelectedDuplicateGroupCount.ToString("N0", CultureInfo.CurrentCulture) + " duplicate groups";
                    string copies = SystemToolsService.SelectedDuplicateCopyCount == 1 ? "1 copy" : SystemToolsService.SelectedDuplicateCopyCount.ToString("N0", CultureInfo.CurrentCulture) + " copies";
                    string wasted = string.IsNullOrWhiteSpace(SystemToolsService.WastedSize) ? "0 B" : SystemToolsService.WastedSize;
                    duplicateStatus.Text = results.Items.Count == 0 ? "No duplicate files found in that folder." : groups + ", " + copies + ", " + wasted + " reclaimable. These are copies of the same content; the first of each group is left unchecked.";
                    updateRecycleAction();
                    // Checked after the summary is written, so when the file limit was hit this
                    // message replaces the summary while the partial rows stay in the list.
                    if (SystemToolsService.DuplicateLimitReached) { duplicateStatus.Text = "Scan stopped after 20,000 files. Choose a smaller folder for a complete result."; }
                }
                catch (Exception ex) { if (!(ex is OperationCanceledException)) { ShowError(ex.Message); } duplicateStatus.Text = "Scan unavailable. Check that the folder still exists."; }
                finally { scan.Enabled = true; choose.Enabled = true; if (duplicateCancellation != null) { duplicateCancellation.Dispose(); duplicateCancellation = null; } }
            };
            // Gathers checked rows not yet marked "Recycled", confirms with their count, then
            // locks the page while SystemToolsService.MoveDuplicatesToRecycleBinAsync runs.
            // Unchecked rows, including each group's kept original, are never passed on.
            recycle.Click += async delegate {
                List<DuplicateFileEntry> selected = new List<DuplicateFileEntry>();
                for (int i = 0; i < results.Items.Count; i++) { DuplicateFileEntry entry = (DuplicateFileEntry)results.Items[i].Tag; if (results.Items[i].Checked && entry.Status != "Recycled") { selected.Add(entry); } }
                if (selected.Count == 0) { ShowError("Select one or more copies to recycle. The first item in each group remains unchecked as the original."); return; }
                bool confirmed = await ConfirmActionAsync("Recycle selected duplicate copies?", selected.Count.ToString("N0", CultureInfo.CurrentCulture) + " file(s) will be moved to the Windows Recycle Bin. The remaining original in each group is left unchecked.");
                if (!confirmed) { return; }
                scan.Enabled = false; choose.Enabled = false; recycle.Enabled = false; recycle.Text = "Recycling selected copies..."; recycle.BackColor = Theme.Button; recycle.ForeColor = Theme.Muted; results.Enabled = false; duplicateStatus.Text = "Moving selected copies to Recycle Bin without deleting originals...";
                // Defaults that stay in place if no report arrives; a returned report overwrites
                // them.
                int successfulCount = 0; int failedCount = 0; string bytesText = "0 B"; string recoveryScriptPath = "";
                // Writes an outcome word into the third column of each row whose entry Path
                // exactly matches one in the list, replacing its "Group N" text. A null list is
                // ignored.
                Action<string, List<string>> markStatus = delegate(string kind, List<string> paths)
                {
                    if (paths == null) { return; }
                    for (int i = 0; i < results.Items.Count; i++)
                    {
                        if (paths.Contains(((DuplicateFileEntry)results.Items[i].Tag).Path)) { results.Items[i].SubItems[2].Text = kind; }
                    }
                };
                try
                {
                    DuplicateRecycleReport report = await SystemToolsService.MoveDuplicatesToRecycleBinAsync(selected);
                    successfulCount = report.SuccessfulCount; failedCount = report.FailedCount; bytesText = report.SuccessfulBytesText; recoveryScriptPath = report.RecoveryScriptPath;
                    // Successful paths get "Recycled" and skipped paths get "Skipped".
                    // updateRecycleAction then recounts the check boxes.
                    markStatus("Recycled", report.SuccessfulPaths); markStatus("Skipped", report.SkippedPaths);
                    string successCount = successfulCount == 1 ? "1 file" : successfulCount.ToString("N0", CultureInfo.CurrentCulture) + " files";
                    duplicateStatus.Text = successfulCount > 0 ? successCount + " recoverable from Recycle Bin. Originals were not deleted." : "No selected copies were recycled.";
                    updateRecycleAction();
                    // If any file failed, only an error is shown. Otherwise the completion note
                    // also names a review script location, built from DefaultExportFolder with
                    // trailing backslashes trimmed plus a fixed file name, but only when the
                    // report returned a non-blank RecoveryScriptPath.
                    if (failedCount > 0) { ShowError("Some files could not be recycled. Check permissions and try again."); }
                    else { string reviewPath = default(string); if (!string.IsNullOrWhiteSpace(recoveryScriptPath)) { reviewPath = SystemToolsService.DefaultExportFolder().TrimEnd('\\') + "\\Recover Duplicate Copies.ps1"; } ShowCompletion(successfulCount == 1 ? "Duplicate file recycled" : "Duplicate copies recycled", successCount + " moved to the Windows Recycle Bin." + Environment.NewLine + bytesText + " can be recovered from the same originals still on disk." + (string.IsNullOrWhiteSpace(reviewPath) ? "" : Environment.NewLine + "Recovery review saved to: " + reviewPath), CompletionKind.Recycle); }
                }
                catch (Exception ex) { ShowError(ex.Message); duplicateStatus.Text = "Recycle operation stopped. No unselected file was changed."; }
                finally { scan.Enabled = true; choose.Enabled = true; results.Enabled = true; }
            };
            return page;
        }

        /// <summary>
        /// Builds the software updater page: a summary card with the update count and a scan
        /// button, a five-column grid of SoftwareUpdateInfo rows, an install button and a link.
        /// Whether winget is present is read once here, and that answer fixes the scan button,
        /// status text, link text and install availability for the life of the page.
        /// </summary>
        private Control BuildSoftwareUpdaterPage()
        {
            Panel page = CreateStandardPage("SOFTWARE UPDATER", "Close security gaps before they become problems.", "Compare installed applications with Microsoft's Windows Package Manager catalog, then review and install one trusted update entirely inside PC Booster Pro.");
            bool wingetAvailable = SystemToolsService.HasWinget();
            CardPanel summary = new CardPanel();
            summary.SetBounds(0, 126, 880, 100);
            summary.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            page.Controls.Add(summary);
            Label updateMetric = Theme.CreateLabel("0", new Font("Segoe UI Semibold", 24F), Theme.Ink, true);
            updateMetric.Location = new Point(24, 20);
            summary.Controls.Add(updateMetric);
            Label metricCaption = Theme.CreateLabel("UPDATES AVAILABLE", new Font("Segoe UI Semibold", 8F), Theme.Muted, true);
            metricCaption.Location = new Point(26, 66);
            summary.Controls.Add(metricCaption);
            Label source = Theme.CreateLabel("SOURCE\nWindows Package Manager", Theme.UiSmall, Theme.Muted, false);
            source.SetBounds(180, 24, 210, 45);
            summary.Controls.Add(source);
            // Without winget the scan button is created disabled with muted colors, and the status
            // text and link below point to the installed-apps settings instead.
            Button scan = Theme.CreateButton(wingetAvailable ? "Scan applications" : "Winget unavailable", Theme.Primary, Color.White, 164, 42);
            scan.Name = "SoftwareScanAction";
            scan.Location = new Point(692, 29);
            scan.Enabled = wingetAvailable;
            if (!wingetAvailable)
            {
                scan.BackColor = Theme.Button;
                scan.ForeColor = Theme.Muted;
            }
            summary.Controls.Add(scan);
            Theme.Round(scan, 9);
            // A thin track with a moving pulse inside it serves as an indeterminate progress bar.
            // The pulse is a child of the track, so its x position is measured from the track's
            // left edge.
            Panel progressTrack = new Panel();
            progressTrack.SetBounds(180, 82, 420, 5);
            progressTrack.BackColor = Color.FromArgb(226, 233, 242);
            progressTrack.Visible = false;
            summary.Controls.Add(progressTrack);
            Theme.Round(progressTrack, 2);
            Panel progressPulse = new Panel();
            progressPulse.SetBounds(0, 0, 112, 5);
            progressPulse.BackColor = Theme.Cyan;
            progressTrack.Controls.Add(progressPulse);
            Theme.Round(progressPulse, 2);
            Label listTitle = Theme.CreateLabel("Available application updates", Theme.H3, Theme.Ink, true);
            listTitle.Location = new Point(2, 244);
            page.Controls.Add(listTitle);
            Label status = Theme.CreateLabel(wingetAvailable ? "Online scan has not run yet" : "Install Windows Package Manager to scan", Theme.UiSmall, Theme.Muted, true);
            status.Location = new Point(235, 248);
            page.Controls.Add(status);
            DataGridView grid = CreateGrid();
            grid.Name = "SoftwareResultsGrid";
            grid.SetBounds(0, 276, 880, 294);
            grid.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
            grid.Columns.Add("Name", "Application");
            grid.Columns.Add("Installed", "Installed");
            grid.Columns.Add("Available", "Available");
            grid.Columns.Add("Source", "Source");
            grid.Columns.Add("UpdateStatus", "Status");
            // These weights also sum to 100, giving the application name 41 percent of the grid
            // width.
            grid.Columns[0].FillWeight = 41f;
            grid.Columns[1].FillWeight = 16f;
            grid.Columns[2].FillWeight = 16f;
            grid.Columns[3].FillWeight = 12f;
            grid.Columns[4].FillWeight = 15f;
            page.Controls.Add(grid);
            // The empty-state label is a child of the grid and is brought to the front, so it
            // covers the row area until renderSoftwareUpdates finds at least one row.
            Label emptyState = Theme.CreateLabel("⇧\n\nScan to compare installed applications with updates published through Windows Package Manager.", Theme.Ui, Theme.Muted, false);
            emptyState.TextAlign = ContentAlignment.MiddleCenter;
            emptyState.BackColor = Color.White;
            emptyState.SetBounds(180, 72, 520, 95);
            grid.Controls.Add(emptyState);
            emptyState.BringToFront();
            Button install = Theme.CreateButton("Select an update", Theme.Cyan, Color.White, 188, 42);
            install.Name = "SoftwareInstallAction";
            install.Location = new Point(692, 616);
            install.Enabled = false;
            install.BackColor = Theme.Button;
            install.ForeColor = Theme.Muted;
            page.Controls.Add(install);
            Theme.Round(install, 9);
            LinkLabel integrationNote = new LinkLabel();
            integrationNote.Text = wingetAvailable ? "✓ In-app installation • no command window" : "Open installed app settings";
            integrationNote.Font = Theme.UiSmall;
            integrationNote.LinkColor = wingetAvailable ? Theme.Success : Theme.Primary;
            integrationNote.SetBounds(2, 626, 320, 24);
            page.Controls.Add(integrationNote);
            // Worked example at the design width of 880: scan stays at max(560, 880 - 164 - 24) =
            // 692, the install button sits at 880 - 188 = 692, and the grid height becomes
            // max(160, 616 - 276 - 12) = 328.
            page.Resize += delegate {
                int width = GetWorkspaceWidth(page);
                summary.Width = width;
                scan.Location = new Point(Math.Max(560, width - scan.Width - 24), 29);
                grid.Width = width;
                install.Location = new Point(Math.Max(300, width - install.Width), 616);
                // The grid ends above the install action instead of growing under it.
                grid.Height = Math.Max(160, install.Top - grid.Top - 12);
            };
            // installing and progressPosition are captured by the timer and by refreshInstall. The
            // timer reads installing on every tick, and once it is false the timer stops itself
            // and hides the track.
            bool installing = false;
            int progressPosition = 0;
            System.Windows.Forms.Timer progressTimer = new System.Windows.Forms.Timer();
            progressTimer.Interval = 22;
            // Each tick moves the pulse 7 px. With the 420-px track and the 112-px pulse, a pass
            // from -112 to beyond 420 takes about 77 ticks, roughly 1.7 s at the nominal 22 ms
            // interval, and then restarts just off the left edge.
            progressTimer.Tick += delegate
            {
                if (!installing)
                {
                    progressTimer.Stop();
                    progressTrack.Visible = false;
                    return;
                }
                progressPosition += 7;
                if (progressPosition > progressTrack.Width) { progressPosition = -progressPulse.Width; }
                progressPulse.Location = new Point(progressPosition, 0);
            };
            // The timer is not a child control, so it is stopped and disposed explicitly when the
            // page is disposed.
            page.Disposed += delegate { progressTimer.Stop(); progressTimer.Dispose(); };
            // Counts only selected rows whose Tag is a SoftwareUpdateInfo and sets the install
            // button from that count. Worked cases: while installing the text is "Installing
            // updates..." and the button is off; 3 tagged rows give "Install 3 selected updates";
            // one gives "Install <name> update"; none gives "Choose an update". The colors follow
            // the enabled state.
            Action refreshInstall = delegate {
                int selectedInstallCount = 0;
                foreach (DataGridViewRow row in grid.SelectedRows)
                {
                    if (row.Tag is SoftwareUpdateInfo) { selectedInstallCount++; }
                }
                install.Enabled = wingetAvailable && !installing && selectedInstallCount > 0;
                if (installing)
                {
                    install.Text = "Installing updates...";
                }
                else if (selectedInstallCount > 1)
                {
                    install.Text = "Install " + selectedInstallCount.ToString("N0", CultureInfo.CurrentCulture) + " selected updates";
                }
                else if (selectedInstallCount == 1)
                {
                    SoftwareUpdateInfo selectedUpdate = grid.SelectedRows[0].Tag as SoftwareUpdateInfo; install.Text = selectedUpdate == null ? "Choose an update" : "Install " + selectedUpdate.Name + " update";
                }
                else
                {
                    install.Text = "Choose an update";
                }
                install.BackColor = install.Enabled ? Theme.Cyan : Theme.Button;
                install.ForeColor = install.Enabled ? Color.White : Theme.Muted;
            };
            grid.SelectionChanged += delegate
            {
                refreshInstall();
                // The first selected update counts as machine-wide unless MachineWide is blank,
                // "no" or "False". The comparison is case-sensitive, so both "yes" and "false"
                // pass true to Uac.EnableRequired.
                SoftwareUpdateInfo first = grid.SelectedRows.Count == 0 ? null : grid.SelectedRows[0].Tag as SoftwareUpdateInfo; Uac.EnableRequired(first != null && !string.IsNullOrWhiteSpace(first.MachineWide) && first.MachineWide != "no" && first.MachineWide != "False");
            };
            // Replaces all rows with the given list, tags each row with its update, then sets the
            // count, the status text and the empty state. The first row is selected so that an
            // update is ready to install right after rendering.
            Action<IList<SoftwareUpdateInfo>> renderSoftwareUpdates = delegate(IList<SoftwareUpdateInfo> updates) {
                grid.Rows.Clear();
                foreach (SoftwareUpdateInfo update in updates)
                {
                    DataGridViewRow row = new DataGridViewRow();
                    row.CreateCells(grid);
                    row.SetValues(update.Name, update.InstalledVersion, update.AvailableVersion, update.Source, update.Status);
                    row.Tag = update;
                    row.DefaultCellStyle.ForeColor = Theme.Ink;
                    row.DefaultCellStyle.SelectionBackColor = Color.FromArgb(229, 243, 246);
                    row.DefaultCellStyle.SelectionForeColor = Color.FromArgb(7, 73, 79);
                    grid.Rows.Add(row);
                }
                updateMetric.Text = grid.Rows.Count.ToString("N0", CultureInfo.CurrentCulture);
                // Worked example: 0 rows read "All recognized applications are up to date" and
                // show the empty state. 12 rows read "12 update(s) available", with
                // current-culture group separators beyond 999.
                status.Text = grid.Rows.Count == 0 ? "All recognized applications are up to date" : grid.Rows.Count.ToString("N0", CultureInfo.CurrentCulture) + " update(s) available";
                emptyState.Visible = grid.Rows.Count == 0;
                grid.Visible = true;
                if (grid.Rows.Count > 0)
                {
                    grid.Rows[0].Selected = true;
                }
            };
            // The returned task is not awaited, so the click handler returns immediately.
            scan.Click += delegate { ScanSoftwareUpdatesAsync(); };
            // Double-clicking any cell shows the current row's versions, status and source in an
            // information dialog. Rows without a SoftwareUpdateInfo tag are ignored.
            grid.CellDoubleClick += delegate
            {
                if (grid.CurrentRow == null)
                {
                    return;
                }
                SoftwareUpdateInfo selected = grid.CurrentRow.Tag as SoftwareUpdateInfo;
                if (selected != null)
                {
                    ShowCompletion(selected.Name, "Installed: " + selected.InstalledVersion + Environment.NewLine + "Available: " + selected.AvailableVersion + Environment.NewLine + "Status: " + selected.Status + Environment.NewLine + "Source: " + selected.Source, CompletionKind.Information);
                }
            };
            install.Click += async delegate {
                // Recomputes the elevation flag from the first selected row just before
                // installing, using the same MachineWide rule as the selection handler.
                SoftwareUpdateInfo selected = grid.SelectedRows.Count == 0 ? null : grid.SelectedRows[0].Tag as SoftwareUpdateInfo; Uac.EnableRequired(selected != null && !string.IsNullOrWhiteSpace(selected.MachineWide) && selected.MachineWide != "no" && selected.MachineWide != "False");
                await InstallSelectedSoftwareAsync();
            };
            // The link always opens the installed-apps settings. Only when winget is missing does
            // it also show an explanatory note.
            integrationNote.LinkClicked += delegate(object sender, LinkLabelLinkClickedEventArgs e) { OpenUri(SystemToolsService.GetInstalledAppsSettingsUri()); if (!wingetAvailable) { ShowCompletion("Installed apps opened", "Use Windows' own installed-applications list to update an app safely.", CompletionKind.Information); } };
            // The "software" refresher rescans when winget is available and otherwise opens the
            // installed-apps settings.
            _reviewRefreshers["software"] = delegate { if (wingetAvailable) { ScanSoftwareUpdatesAsync(); } else { OpenUri(SystemToolsService.GetInstalledAppsSettingsUri()); } };
            // Results kept in _lastSoftwareReview are shown again at once, so a rebuilt page has
            // them without a new scan.
            if (_lastSoftwareReview != null) { renderSoftwareUpdates(_lastSoftwareReview); }
            return page;
        }

        /// <summary>
        /// Builds the driver center: a summary card with four metrics, a source-policy block with a
        /// vendor toggle and a scan button, a six-column grid of DriverUpdateInfo rows, and an
        /// install button. Scanning reads device states locally, asks DriverUpdateService for
        /// matching packages, and caches both in form fields. Installing sends the selected
        /// packages to DriverUpdateService.InstallDriversAsync and then rescans.
        /// </summary>
        private Control BuildUpdatesPage()
        {
            Panel page = CreateStandardPage("DRIVER CENTER", "Every device accounted for.", "Find trusted signed driver packages and devices with missing or problem drivers. Review one match, install it here, and see the result without opening Windows Update.");
            // The first three metrics come from a local summary taken once when the page is built.
            // Only the attention metric changes after scans.
            InstalledDriverSummary driverInfo = DriverUpdateService.GetInstalledSummary();
            // The page's own vendor choice, off at first. The toggle button flips it, and every
            // scan started from this page receives it.
            bool vendorSourcesEnabled = false;
            CardPanel summary = new CardPanel();
            summary.SetBounds(0, 126, 880, 140);
            summary.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            page.Controls.Add(summary);
            Label signedMetric = AddDriverMetric(summary, 24, driverInfo.SignedDrivers.ToString("N0"), "SIGNED DRIVERS");
            signedMetric.Name = "DriverSignedMetric";
            Label classMetric = AddDriverMetric(summary, 150, driverInfo.DeviceClasses.ToString("N0"), "DEVICE CLASSES");
            classMetric.Name = "DriverClassMetric";
            Label manufacturerMetric = AddDriverMetric(summary, 280, driverInfo.Manufacturers.ToString("N0"), "MANUFACTURERS");
            manufacturerMetric.Name = "DriverManufacturerMetric";
            Label missingMetric = AddDriverMetric(summary, 410, "0", "NEEDS ATTENTION");
            missingMetric.Name = "DriverAttentionMetric";
            Panel sourceDivider = new Panel();
            sourceDivider.SetBounds(520, 22, 1, 86);
            sourceDivider.BackColor = Theme.Border;
            summary.Controls.Add(sourceDivider);
            Label sourceCaption = Theme.CreateLabel("SOURCE POLICY", new Font("Segoe UI Semibold", 8F), Theme.Muted, true);
            sourceCaption.Location = new Point(540, 22);
            summary.Controls.Add(sourceCaption);
            Label source = Theme.CreateLabel("Microsoft signed catalog", new Font("Segoe UI Semibold", 8.5F), Theme.Ink, false);
            source.SetBounds(540, 43, 150, 24);
            summary.Controls.Add(source);
            Button vendorSources = Theme.CreateButton("OEM guidance off", Color.White, Theme.Primary, 150, 30);
            vendorSources.Name = "DriverVendorSourceAction";
            vendorSources.FlatAppearance.BorderColor = Theme.Border;
            vendorSources.FlatAppearance.BorderSize = 1;
            vendorSources.Location = new Point(540, 78);
            summary.Controls.Add(vendorSources);
            Theme.Round(vendorSources, 8);
            Button scan = Theme.CreateButton("Scan catalog", Theme.Primary, Color.White, 158, 44);
            scan.Name = "DriverScanAction";
            scan.Location = new Point(702, 44);
            summary.Controls.Add(scan);
            Theme.Round(scan, 10);
            Panel progressTrack = new Panel();
            progressTrack.Name = "DriverInstallProgress";
            progressTrack.SetBounds(24, 118, 646, 5);
            progressTrack.BackColor = Color.FromArgb(226, 233, 242);
            progressTrack.Visible = false;
            summary.Controls.Add(progressTrack);
            Theme.Round(progressTrack, 2);
            Panel progressPulse = new Panel();
            progressPulse.SetBounds(0, 0, 118, 5);
            progressPulse.BackColor = Theme.Cyan;
            progressTrack.Controls.Add(progressPulse);
            Theme.Round(progressPulse, 2);
            Label listTitle = Theme.CreateLabel("Available driver matches", Theme.H3, Theme.Ink, true);
            listTitle.Location = new Point(2, 285);
            page.Controls.Add(listTitle);
            Label status = Theme.CreateLabel("Online scan has not run yet", Theme.UiSmall, Theme.Muted, true);
            status.Name = "DriverInstallStatus";
            status.Location = new Point(205, 289);
            page.Controls.Add(status);
            DataGridView grid = CreateGrid();
            grid.Name = "DriverResultsGrid";
            grid.SetBounds(0, 316, 880, 286);
            grid.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
            grid.Columns.Add("Device", "Device / update");
            grid.Columns.Add("Manufacturer", "Manufacturer");
            grid.Columns.Add("Class", "Class");
            grid.Columns.Add("Version", "Available");
            grid.Columns.Add("Source", "Source");
            grid.Columns.Add("Status", "Status");
            // The six weights again sum to 100, with the device name taking the largest share at
            // 32 percent.
            grid.Columns[0].FillWeight = 32f;
            grid.Columns[1].FillWeight = 17f;
            grid.Columns[2].FillWeight = 12f;
            grid.Columns[3].FillWeight = 12f;
            grid.Columns[4].FillWeight = 14f;
            grid.Columns[5].FillWeight = 13f;
            page.Controls.Add(grid);
            Label emptyState = Theme.CreateLabel("⌁\n\nScan this PC for missing devices and trusted signed driver packages you can install here.", Theme.Ui, Theme.Muted, false);
            emptyState.Name = "DriverEmptyState";
            emptyState.TextAlign = ContentAlignment.MiddleCenter;
            emptyState.BackColor = Color.White;
            // Sized to cover the grid below its header row, so the column headers stay visible
            // above the empty state.
            emptyState.SetBounds(1, grid.ColumnHeadersHeight, 878, 243);
            grid.Controls.Add(emptyState);
            emptyState.BringToFront();
            Button review = Theme.CreateButton("Select a driver", Theme.Cyan, Color.White, 205, 42);
            review.Name = "DriverInstallAction";
            review.Location = new Point(675, 616);
            review.Enabled = false;
            review.BackColor = Theme.Button;
            review.ForeColor = Theme.Muted;
            page.Controls.Add(review);
            Theme.Round(review, 9);
            bool installing = false;
            int progressPosition = 0;
            System.Windows.Forms.Timer progressTimer = new System.Windows.Forms.Timer();
            progressTimer.Interval = 22;
            // The same pulse animation as on the software page. With the 646-px track and the
            // 118-px pulse, a full pass from -118 takes about 110 ticks, roughly 2.4 s at 22 ms.
            progressTimer.Tick += delegate
            {
                if (!installing)
                {
                    progressTimer.Stop();
                    progressTrack.Visible = false;
                    return;
                }
                progressPosition += 7;
                if (progressPosition > progressTrack.Width) { progressPosition = -progressPulse.Width; }
                progressPulse.Location = new Point(progressPosition, 0);
            };
            page.Disposed += delegate { progressTimer.Stop(); progressTimer.Dispose(); };
            // Uses the same counting rule as the software page but without a winget condition. The
            // button is enabled whenever no install is running and at least one selected row
            // carries a DriverUpdateInfo, with text such as "Install 2 selected drivers" or
            // "Install <name> driver".
            Action refreshInstall = delegate {
                int selectedInstallCount = 0;
                foreach (DataGridViewRow row in grid.SelectedRows)
                {
                    if (row.Tag is DriverUpdateInfo) { selectedInstallCount++; }
                }
                review.Enabled = !installing && selectedInstallCount > 0;
                if (installing)
                {
                    review.Text = "Installing driver packages...";
                }
                else if (selectedInstallCount > 1)
                {
                    review.Text = "Install " + selectedInstallCount.ToString("N0", CultureInfo.CurrentCulture) + " selected drivers";
                }
                else if (selectedInstallCount == 1)
                {
                    DriverUpdateInfo selectedDriver = grid.SelectedRows[0].Tag as DriverUpdateInfo; review.Text = selectedDriver == null ? "Choose a driver" : "Install " + selectedDriver.Name + " driver";
                }
                else
                {
                    review.Text = "Choose a driver";
                }
                review.BackColor = review.Enabled ? Theme.Cyan : Theme.Button;
                review.ForeColor = review.Enabled ? Color.White : Theme.Muted;
            };
            // Attention is the number of device states with a non-blank Issue, and a null device
            // list counts as zero. Each driver becomes a row whose Available column joins Version
            // and InstalledAt with a bullet, and whose Source column uses VendorSourceLabel.
            Action<IList<DriverUpdateInfo>, IList<DeviceDriverState>> renderDriverResults = delegate(IList<DriverUpdateInfo> drivers, IList<DeviceDriverState> devices) {
                grid.Rows.Clear();
                int attention = 0;
                if (devices != null)
                {
                    foreach (DeviceDriverState state in devices) { if (!string.IsNullOrWhiteSpace(state.Issue)) { attention++; } }
                }
                foreach (DriverUpdateInfo driver in drivers)
                {
                    DataGridViewRow row = new DataGridViewRow();
                    row.CreateCells(grid);
                    row.SetValues(driver.Name, driver.Manufacturer, driver.DeviceClass, driver.Version + " • " + driver.InstalledAt, DriverUpdateService.VendorSourceLabel(driver.Source), driver.Status);
                    row.Tag = driver;
                    row.DefaultCellStyle.ForeColor = Theme.Ink;
                    row.DefaultCellStyle.SelectionBackColor = Color.FromArgb(229, 243, 246);
                    row.DefaultCellStyle.SelectionForeColor = Color.FromArgb(7, 73, 79);
                    grid.Rows.Add(row);
                }
                missingMetric.Text = attention.ToString("N0", CultureInfo.CurrentCulture);
                // Worked cases: 0 rows and 0 attention read "Catalog current • all devices have
                // drivers". 0 rows and 2 attention read "2 device(s) need attention • no matching
                // packages". 3 rows and 2 attention read "3 update(s) • 2 device(s) need
                // attention".
                status.Text = grid.Rows.Count == 0 ? (attention == 0 ? "Catalog current • all devices have drivers" : attention.ToString("N0", CultureInfo.CurrentCulture) + " device(s) need attention • no matching packages") : grid.Rows.Count.ToString("N0", CultureInfo.CurrentCulture) + (attention == 0 ? " update(s) available" : " update(s) • " + attention.ToString("N0", CultureInfo.CurrentCulture) + " device(s) need attention");
                emptyState.Visible = grid.Rows.Count == 0;
                grid.Visible = true;
                if (grid.Rows.Count > 0)
                {
                    grid.Rows[0].Selected = true;
                }
            };
            grid.SelectionChanged += delegate
            {
                refreshInstall();
                // Unlike the software page, only blank or "False" MachineWide values count as
                // per-user here, so "no" passes true to Uac.EnableRequired.
                DriverUpdateInfo first = grid.SelectedRows.Count == 0 ? null : grid.SelectedRows[0].Tag as DriverUpdateInfo; Uac.EnableRequired(first != null && !string.IsNullOrWhiteSpace(first.MachineWide) && first.MachineWide != "False");
            };
            // Worked example for a width of 1180: metricGap = max(100, (1180 - 286) / 3) = 298,
            // which places the metrics at x = 24, 322, 620 and 918. The scan button sits 22 px
            // from the right edge at 1180 - 158 - 22 = 1000, and the grid height stays max(160,
            // 616 - 316 - 14) = 286.
            page.Resize += delegate {
                int width = GetWorkspaceWidth(page);
                summary.Width = width;
                // The grid ends above the install action instead of growing under it.
                grid.Height = Math.Max(160, review.Top - grid.Top - 14);
                source.Width = Math.Max(130, width - source.Left - 20);
                vendorSources.Width = 150;
                scan.Location = new Point(width - scan.Width - 22, 44);
                int metricGap = Math.Max(100, (width - 48 - 108 - 130) / 3);
                signedMetric.Location = new Point(24, 25);
                classMetric.Location = new Point(24 + metricGap, 25);
                manufacturerMetric.Location = new Point(24 + metricGap * 2, 25);
                missingMetric.Location = new Point(24 + metricGap * 3, 25);
                // Each caption (kept in Tag) moves with its value, 2 px right of it.
                foreach (Label metric in new[] { signedMetric, classMetric, manufacturerMetric, missingMetric }) ((Control)metric.Tag).Left = metric.Left + 2;
                // The source block starts 20 px after the right edge of the attention caption, or
                // after the value itself when its Tag holds no control. It is shown only when that
                // edge lies more than 170 px inside the card width; at 1180 that limit is x =
                // 1010. Past it, the divider, caption, text and vendor button are all hidden
                // together.
                int attentionX = missingMetric.Left + missingMetric.Width;
                Control attentionCaption = missingMetric.Tag as Control;
                if (attentionCaption != null) { attentionX = attentionCaption.Left + attentionCaption.Width; }
                if (attentionX < width - 170)
                {
                    sourceDivider.Location = new Point(attentionX + 20, 22);
                    sourceCaption.Location = new Point(attentionX + 40, 22);
                    source.Location = new Point(attentionX + 40, 43);
                    vendorSources.Location = new Point(attentionX + 40, 78);
                    sourceDivider.Visible = true;
                    sourceCaption.Visible = true;
                    source.Visible = true;
                    vendorSources.Visible = true;
                    source.Width = Math.Max(130, scan.Left - source.Left - 20);
                }
                else
                {
                    sourceDivider.Visible = false;
                    sourceCaption.Visible = false;
                    source.Visible = false;
                    vendorSources.Visible = false;
                }
            };
            // Flips the page's vendor choice and restyles the button. The source text counts
            // cached results whose Source is one of the three named sources, or all of them when
            // DriverUpdateService.VendorSourcesEnabled is true. It appends "N shown" only when the
            // toggle is on and that count differs from the cache size. The grid is not re-rendered
            // here; the next scan reads vendorSourcesEnabled.
            vendorSources.Click += delegate { vendorSourcesEnabled = !vendorSourcesEnabled; vendorSources.Text = vendorSourcesEnabled ? "OEM guidance on" : "OEM guidance off"; vendorSources.BackColor = vendorSourcesEnabled ? Theme.Primary : Color.White; vendorSources.ForeColor = vendorSourcesEnabled ? Color.White : Theme.Primary; int visibleResults = _lastDriverReview == null ? 0 : _lastDriverReview.Count(delegate(DriverUpdateInfo driver) { return DriverUpdateService.VendorSourcesEnabled || driver.Source == "Microsoft Update Catalog" || driver.Source == "NVIDIA" || driver.Source == "AMD"; }); source.Text = vendorSourcesEnabled ? "Microsoft • NVIDIA • AMD • OEMs" + (_lastDriverReview != null && visibleResults != _lastDriverReview.Count ? " • " + visibleResults.ToString("N0", CultureInfo.CurrentCulture) + " shown" : "") : "Microsoft signed catalog + NVIDIA + AMD"; };
            // The local device scan runs before the first await, so the attention metric and
            // status are provisional until the online match returns. Both lists are then cached in
            // _lastDriverReview and _lastDeviceReview before rendering, and renderDriverResults
            // counts attention again from the same states.
            scan.Click += async delegate {
                EnableReviewControls(false);
                // The grid is emptied and hidden, and refreshInstall runs against the empty
                // selection, so the install button is disabled while scanning.
                status.Text = "Scanning device drivers without opening Windows Update..."; grid.Rows.Clear(); refreshInstall(); grid.Visible = false;
                try
                {
                    List<DeviceDriverState> localStates = DriverUpdateService.ScanDeviceStates();
                    int localMissing = 0; foreach (DeviceDriverState localState in localStates) { if (!string.IsNullOrWhiteSpace(localState.Issue)) { localMissing++; } }
                    missingMetric.Text = localMissing.ToString("N0", CultureInfo.CurrentCulture);
                    status.Text = localMissing == 0 ? "Device list current • checking signed driver packages..." : "Checking driver packages for " + localMissing.ToString("N0", CultureInfo.CurrentCulture) + " device(s) needing attention...";
                    // vendorSourcesEnabled is passed by value at this call, so toggling it later
                    // does not change a scan already running.
                    List<DriverUpdateInfo> drivers = await DriverUpdateService.ScanAvailableDriversAsync(localStates, vendorSourcesEnabled);
                    _lastDriverReview = drivers; _lastDeviceReview = localStates; renderDriverResults(drivers, localStates);
                }
                catch (Exception ex) { ShowError(ex.Message); status.Text = "Driver scan unavailable"; grid.Visible = true; }
                finally { EnableReviewControls(true); scan.Enabled = true; scan.BackColor = Theme.Primary; scan.Text = "Scan catalog"; }
            };
            // Installs the highlighted drivers. A selection that includes a placeholder row
            // (Status "Scanning", or one of three fixed placeholder names) is blocked, and any
            // selection from a vendor source adds a note to the confirmation text. After
            // confirmation the page is locked, the pulse starts and installing is set; the timer
            // and refreshInstall both read that flag.
            Func<Task> installSelected = async delegate {
                List<DriverUpdateInfo> selected = new List<DriverUpdateInfo>();
                foreach (DataGridViewRow row in grid.SelectedRows) { DriverUpdateInfo update = row.Tag as DriverUpdateInfo; if (update != null) { selected.Add(update); } }
                if (selected.Count == 0) { ShowError("Select one or more drivers to review and install."); return; }
                // A selection that mixes real and placeholder rows is rejected as a whole rather
                // than filtered.
                bool placeholderSelected = false; foreach (DriverUpdateInfo item in selected) { if (item.Status == "Scanning" || item.Name == "Scan not run yet" || item.Name == "No matching driver packages found" || item.Name == "Device list is current") { placeholderSelected = true; } }
                if (placeholderSelected) { ShowError("Run Scan catalog before reviewing driver packages."); return; }
                // Source is compared against fixed strings, so a source spelled in any other way
                // does not add the vendor note.
                bool vendorSourceSelected = false; foreach (DriverUpdateInfo item in selected) { if (item.Source == "NVIDIA" || item.Source == "AMD" || item.Source == "Original manufacturer (OEM)" || item.Source == "Original manufacturer (HP)" || item.Source == "Original manufacturer (Dell)" || item.Source == "Original manufacturer (Lenovo)" || item.Source == "Original manufacturer (ASUS)" || item.Source == "Original manufacturer (Acer)") { vendorSourceSelected = true; } }
                string selectedText = selected.Count.ToString("N0", CultureInfo.CurrentCulture) + (selected.Count == 1 ? " driver" : " drivers");
                bool confirmed = await ConfirmActionAsync(
                    "Install " + selectedText + "?",
                    ("Only the highlighted driver packages will change. Windows requires administrator approval, and an incompatible service offer for the same device is not installed automatically." + (vendorSourceSelected ? Environment.NewLine + "NVIDIA and AMD packages are opened separately on their official websites." : "")),
                    "Install");
                if (!confirmed) { return; }
                EnableReviewControls(false);
                EnableInstallSelection(false);
                installing = true;
                review.Text = "Installing driver packages..."; review.BackColor = Theme.Button; review.ForeColor = Theme.Muted;
                // Each install restarts the pulse just off the track's left edge.
                progressPosition = -progressPulse.Width; progressPulse.Location = new Point(progressPosition, 0); progressTrack.Visible = true; progressTimer.Start();
                // Application.DoEvents processes pending window messages, so the new status text
                // and the visible progress track are painted before InstallDriversAsync is called.
                status.Text = "Approve the Windows prompt when asked. Working without opening a browser..."; status.ForeColor = Theme.Primary; Application.DoEvents();
                try
                {
                    DriverInstallResult result = await DriverUpdateService.InstallDriversAsync(selected);
                    // The rescan reads the device states and the page's vendor choice, as Scan
                    // catalog does.
                    List<DeviceDriverState> states = DriverUpdateService.ScanDeviceStates();
                    // The rescan after installing follows the same two steps as the scan button
                    // and replaces both caches, so the grid shows the post-install state before
                    // any message appears.
                    List<DriverUpdateInfo> drivers = await DriverUpdateService.ScanAvailableDriversAsync(states, vendorSourcesEnabled); _lastDriverReview = drivers; _lastDeviceReview = states; renderDriverResults(drivers, states);
                    // When the result carries download error text and vendor sources are off, one
                    // message replaces all other result reporting. The return still runs the
                    // finally block that unlocks the page.
                    if (result.DownloadErrorText.Length > 0 && !vendorSourcesEnabled)
                    {
                        await ConfirmActionAsync(
                            "Microsoft Update is unavailable",
                            "The core Microsoft driver catalogue could not be reached. NVIDIA, AMD and vendor-scoped OEM sources are optional and can be enabled independently.",
                            "Message");
                        return;
                    }
                    // Worked cases: when nothing completed, the status shows a restart or
                    // nothing-needed message, plus a dialog unless SelectedCount is nonzero and
                    // equals RestartCount. Exactly one completion out of one selected package with
                    // no download error gets a single completion dialog; any other mix goes to
                    // ShowSummary with failure and restart counts. The status then asks for a
                    // restart when SelectedCount equals RestartCount, and is colored warning on
                    // restart, success for one completion, and primary otherwise.
                    if (result.Completed == 0) { status.Text = result.RestartRequired ? "Setup requires a restart to finish" : "No driver package needed installation"; status.ForeColor = Theme.Success; if (result.SelectedCount == 0 || result.SelectedCount != result.RestartCount) { ShowCompletion(result.Message, result.Detail, result.RestartRequired ? CompletionKind.Warning : CompletionKind.Information); } }
                    else { string detailWithRestart = result.Detail; if (result.DownloadErrorText.Length > 0) { detailWithRestart = detailWithRestart + Environment.NewLine + "Microsoft Update is temporarily unavailable; other signed driver sources can still be checked separately."; } if (result.Completed == 1 && result.SelectedCount == 1 && result.DownloadErrorText.Length == 0) { ShowCompletion("Driver setup complete", result.Message + Environment.NewLine + result.Detail, result.RestartRequired ? CompletionKind.Warning : CompletionKind.Driver); } else { ShowSummary(result.Succeeded, result.Detail + Environment.NewLine + "Failed: " + result.FailedText + Environment.NewLine + "Restart required: " + result.RestartCount.ToString("N0", CultureInfo.CurrentCulture), detailWithRestart, result.Succeeded ? 0 : 1); } status.Text = result.SelectedCount == result.RestartCount ? "Please restart to finish driver setup" : result.Message; status.ForeColor = result.RestartRequired ? Theme.Warning : (result.Completed == 1 ? Theme.Success : Theme.Primary); }
                }
                catch (Exception ex) { ShowError(ex.Message); status.Text = "Driver installation did not finish"; }
                finally { installing = false; progressTimer.Stop(); progressTrack.Visible = false; EnableReviewControls(true); EnableInstallSelection(true); refreshInstall(); }
            };
            // The install logic lives in installSelected, so this handler only awaits it.
            review.Click += async delegate { await installSelected(); };
            // The double-click dialog adds the manufacturer and review notes, and shows the source
            // through VendorSourceLabel as the grid column does.
            grid.CellDoubleClick += delegate
            {
                if (grid.CurrentRow == null)
                {
                    return;
                }
                DriverUpdateInfo selected = grid.CurrentRow.Tag as DriverUpdateInfo;
                if (selected != null)
                {
                    ShowCompletion(selected.Name, "Manufacturer: " + selected.Manufacturer + Environment.NewLine + "Version: " + selected.Version + Environment.NewLine + "Status: " + selected.Status + Environment.NewLine + "Source: " + DriverUpdateService.VendorSourceLabel(selected.Source) + Environment.NewLine + "Review note: " + selected.Notes, CompletionKind.Driver);
                }
            };
            // The "updates" refresher simply clicks Scan catalog, so it goes through the same busy
            // state and caching as a manual scan.
            _reviewRefreshers["updates"] = delegate { scan.PerformClick(); };
            // Re-renders only when both caches exist, because the attention count needs the device
            // states as well as the drivers.
            if (_lastDriverReview != null && _lastDeviceReview != null) { renderDriverResults(_lastDriverReview, _lastDeviceReview); }
            return page;
        }

        /// <summary>
        /// Adds a large value label and an 8-pt caption, placed 2 px to the right and 49 px lower,
        /// to the parent. It returns the value label with the caption stored in its Tag, which the
        /// driver page's resize handler reads to move each caption along with its value.
        /// </summary>
        private Label AddDriverMetric(Control parent, int x, string value, string caption)
        {
            Label metric = Theme.CreateLabel(value, new Font("Segoe UI Semibold", 24F), Theme.Ink, true);
            metric.Location = new Point(x, 25);
            parent.Controls.Add(metric);
            Label captionLabel = Theme.CreateLabel(caption, new Font("Segoe UI Semibold", 8F), Theme.Muted, true);
            captionLabel.Location = new Point(x + 2, 74);
            parent.Controls.Add(captionLabel);
            metric.Tag = captionLabel;
            return metric;
        }

        /// <summary>
        /// Builds a read-only card that lists each key/value pair from
        /// SystemToolsService.GetSystemSummary. The list is read once, when the page is built, and
        /// the values are not refreshed afterwards.
        /// </summary>
        private Control BuildSystemPage()
        {
            Panel page = CreateStandardPage("SYSTEM INFO", "Know the PC you are optimizing.", "A private, local summary of the Windows device. This information is not uploaded.");
            CardPanel card = new CardPanel();
            card.SetBounds(0, 132, 860, 390);
            card.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            page.Controls.Add(card);
            List<Label> systemValues = new List<Label>();
            // Rows are 48 px apart from y = 24, so the eighth row sits at y = 360 and ends at 384,
            // inside the 390-px card. A ninth row would start at 408, below the card's bottom
            // edge.
            int y = 24;
            foreach (KeyValuePair<string, string> item in SystemToolsService.GetSystemSummary())
            {
                Label key = Theme.CreateLabel(item.Key.ToUpperInvariant(), new Font("Segoe UI Semibold", 8.5F), Theme.Muted, false);
                key.SetBounds(24, y + 2, 155, 22);
                card.Controls.Add(key);
                Label value = Theme.CreateLabel(item.Value, Theme.UiSemibold, Theme.Ink, false);
                value.SetBounds(190, y, 610, 24);
                card.Controls.Add(value);
                systemValues.Add(value);
                y += 48;
            }
            // Value labels stretch to the card's client width minus their 190-px left edge and a
            // 24-px margin, but never below 180 px; a client width of 900 gives 686.
            page.Resize += delegate {
                card.Width = GetWorkspaceWidth(page);
                foreach (Label value in systemValues)
                {
                    value.Width = Math.Max(180, card.ClientSize.Width - value.Left - 24);
                }
            };
            return page;
        }

        /// <summary>
        /// Builds the about page: a hero panel with a logo, headline, service line and two buttons
        /// that open fixed addresses through OpenUri, followed by five cards from
        /// CreatePortfolioCard, one of them built without an image.
        /// </summary>
        private Control BuildSupportPage()
        {
            Panel page = CreateStandardPage("RALDALIA CLOUDS", "Technology that moves your business forward.", "PC Booster Pro is one useful part of a wider portfolio built for growing teams: managed IT, Microsoft cloud, business software, websites and responsive support.");
            HeroPanel about = new HeroPanel();
            about.SetBounds(0, 126, 880, 116);
            about.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            page.Controls.Add(about);
            PictureBox logo = new PictureBox();
            logo.Image = BrandAssets.Logo;
            logo.SizeMode = PictureBoxSizeMode.Zoom;
            logo.SetBounds(24, 25, 64, 64);
            about.Controls.Add(logo);
            Label aboutTitle = Theme.CreateLabel("Ghana's managed IT & cloud partner", Theme.H2, Color.White, true);
            aboutTitle.Location = new Point(104, 19);
            about.Controls.Add(aboutTitle);
            Label story = Theme.CreateLabel("Websites • Business email • Microsoft 365 & Azure • Cloud storage • Managed support", Theme.UiSmall, Color.FromArgb(204, 222, 243), false);
            story.SetBounds(105, 52, 430, 42);
            about.Controls.Add(story);
            Button website = Theme.CreateButton("Visit www.raldalia.example", Color.White, Theme.Primary, 202, 40);
            website.Name = "SupportWebsiteAction";
            website.Location = new Point(548, 20);
            website.Click += delegate { OpenUri("https://www.raldalia.example"); };
            about.Controls.Add(website);
            Theme.Round(website, 9);
            Button consultation = Theme.CreateButton("Talk to our team", Theme.Cyan, Color.White, 154, 36);
            consultation.Name = "SupportConsultationAction";
            consultation.Location = new Point(596, 68);
            consultation.Click += delegate { OpenUri("https://wa.me/10000000000"); };
            about.Controls.Add(consultation);
            Theme.Round(consultation, 9);
            Label portfolio = Theme.CreateLabel("Explore more from raldaLia", Theme.H3, Theme.Ink, true);
            portfolio.Location = new Point(2, 258);
            page.Controls.Add(portfolio);
            Label portfolioNote = Theme.CreateLabel("Practical products and specialist services for your next stage of growth", Theme.UiSmall, Theme.Muted, true);
            portfolioNote.Location = new Point(275, 262);
            page.Controls.Add(portfolioNote);
            CardPanel uerp = CreatePortfolioCard(BrandAssets.UerpLogo, "uERP", "Sales, stock, finance and reporting for growing operations.", "uERP");
            CardPanel uhrm = CreatePortfolioCard(BrandAssets.UhrmLogo, "uHRM", "People, attendance, leave and payroll in one secure workspace.", "uHRM");
            CardPanel uwebmail = CreatePortfolioCard(BrandAssets.UwebmailLogo, "uWebmail", "Branded email, calendars, tasks and team productivity.", "uWebmail");
            CardPanel um365 = CreatePortfolioCard(BrandAssets.Um365Logo, "uM365 Migration", "Mailbox and OneDrive migration with managed cloud support.", "Microsoft 365 migration");
            CardPanel upharma = CreatePortfolioCard(null, "uPharma Cloud", "Pharmacy POS, batches, expiry, stock and branch control.", "uPharma Cloud");
            page.Controls.Add(uerp);
            page.Controls.Add(uhrm);
            page.Controls.Add(uwebmail);
            page.Controls.Add(um365);
            page.Controls.Add(upharma);
            // Worked example at width 880: the wider button goes to max(510, 880 - 202 - 20) =
            // 658, and the smaller one is right-aligned under it at 658 + 202 - 154 = 706. The
            // three top cards are max(220, 856 / 3) = 285 px wide at x = 0, 297 and 594, and the
            // two lower cards are max(330, 868 / 2) = 434 px wide at x = 0 and 446.
            page.Resize += delegate {
                int width = GetWorkspaceWidth(page);
                about.Width = width;
                website.Location = new Point(Math.Max(510, width - website.Width - 20), 20);
                consultation.Location = new Point(website.Left + website.Width - consultation.Width, 68);
                story.Width = Math.Max(260, website.Left - story.Left - 18);
                portfolioNote.Width = Math.Max(200, width - portfolioNote.Left);
                // Both card widths have floors, so below about 684 px of workspace the top row
                // reaches past the right edge instead of shrinking further.
                int cardWidth = Math.Max(220, (width - 24) / 3);
                uerp.SetBounds(0, 292, cardWidth, 104);
                uhrm.SetBounds(cardWidth + 12, 292, cardWidth, 104);
                uwebmail.SetBounds((cardWidth + 12) * 2, 292, cardWidth, 104);
                int wideCardWidth = Math.Max(330, (width - 12) / 2);
                um365.SetBounds(0, 408, wideCardWidth, 104);
                upharma.SetBounds(wideCardWidth + 12, 408, wideCardWidth, 104);
            };
            return page;
        }
    }
}
