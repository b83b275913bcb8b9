/*
 * Builds three pages of the main form: a startup manager, a registry health page and a
 * duplicate-file finder. Each page method creates a panel with a grid or list, keeps its layout in
 * step with the panel's size, and attaches click handlers that run slow work on Task.Run and then
 * update controls after the await. The registry handlers share the form fields
 * _registryOperationRunning, which lets only one scan, fix or restore run at a time, and
 * _lastRegistryScan, which renderResults reads to rebuild the grid. On the duplicates page each
 * item's Tag holds a file path and its third subitem holds a group number, and recycleDuplicates
 * relies on both.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Drawing;
using System.Drawing.Text;
using System.Reflection;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;
using VisualBasic = Microsoft.VisualBasic;
using System.Management;

namespace RaldaLia.PCBoosterPro {
    internal sealed partial class MainForm : Form {
        /// <summary>
        /// Builds the startup manager page. The caller supplies the action bar, selection label and
        /// two buttons; this method only moves them and sets their text and colours, and the manage
        /// button is only positioned here. The grid is filled once before the panel is returned.
        /// </summary>
        private Panel startup(CardPanel actionBar, Label selection, Button manage, Button toggle) {
            Panel p = CreatePage(); DataGridView grid = CreateGrid();
            grid.Columns.Add(MainForm.column("Status", "Status", 95, DataGridViewContentAlignment.MiddleCenter));
            grid.Columns.Add(MainForm.column("Name", "Name", 230, DataGridViewContentAlignment.MiddleLeft));
            grid.Columns.Add(MainForm.column("Scope", "Type", 120, DataGridViewContentAlignment.MiddleLeft));
            grid.Columns.Add(MainForm.column("Command", "Command", 620, DataGridViewContentAlignment.MiddleLeft)); p.Controls.Add(grid);
            // A captured local shared by the closures below. While a toggle is in flight, update
            // returns early, so the grid is not cleared under the row that the toggle handler
            // still holds.
            bool updatingStartup = false;
            // Reloads every startup item from SystemToolsService, replacing all rows. It does
            // nothing once the page has been disposed.
            Action update = delegate {
                if (updatingStartup || p.IsDisposed) return;
                grid.Rows.Clear();
                // Each row's Tag holds its StartupEntryInfo, and the toggle handler reads the item back
                // from there. The status cell's colour follows the same Enabled flag as its text.
                foreach (StartupEntryInfo s in SystemToolsService.GetStartupItems()) { int i = grid.Rows.Add(s.Enabled ? "Enabled" : "Disabled", s.Name, s.Scope, s.Command); grid.Rows[i].Tag = s; grid.Rows[i].Cells[0].Style.ForeColor = s.Enabled ? Theme.Success : Theme.Muted; }
                // Leaves no row selected after a reload, so no item is targeted until the user
                // picks one.
                grid.ClearSelection();
            };
            // Right-aligns the toggle 16 pixels from the edge and puts manage 10 pixels to its
            // left. The selection label fills the space up to manage, less 44, with a floor of
            // 180. For example, width 1000 with a 150-wide toggle and a 120-wide manage button
            // gives toggle.Left 834, manage.Left 704 and a label width of 660. The grid height is
            // the client height less 216, never below 220.
            p.SizeChanged += delegate {
                int width = GetWorkspaceWidth(p); actionBar.Width = width; toggle.Location = new Point(width - toggle.Width - 16, 16); manage.Location = new Point(toggle.Left - manage.Width - 10, 16); selection.Width = Math.Max(180, manage.Left - 44); grid.Size = new Size(width, Math.Max(220, p.ClientSize.Height - 216));
            };
            // Takes the button's text, colours and enabled state, and the label text, from the
            // selected row's StartupEntryInfo. With no selection, or a row whose Tag is not a
            // StartupEntryInfo, it shows the disabled "Select an item" state.
            Action updateStartupAction = delegate {
                StartupEntryInfo selected = grid.SelectedRows.Count == 0 ? null : grid.SelectedRows[0].Tag as StartupEntryInfo;
                toggle.Enabled = selected != null;
                toggle.Text = selected == null ? "Select an item" : selected.Enabled ? "Disable selected" : "Enable selected";
                toggle.BackColor = selected == null ? Theme.Button : selected.Enabled ? Theme.Danger : Theme.Primary;
                toggle.ForeColor = selected == null ? Theme.Muted : Color.White;
                selection.Text = selected == null ? "Select a startup item to enable or disable it" : selected.Name + "  •  " + (selected.Enabled ? "Starts with Windows" : "Currently disabled");
            };
            grid.SelectionChanged += delegate { updateStartupAction(); };
            // The row and item are captured before the confirm dialog and the await, so the same
            // row is updated afterwards even if the selection changes meanwhile.
            toggle.Click += async delegate {
                if (grid.SelectedRows.Count == 0) return;
                var row = grid.SelectedRows[0]; var item = row.Tag as StartupEntryInfo; if (item == null) return;
                // The action is always the opposite of the item's current Enabled flag, and it
                // sets the wording and colour of the confirmation.
                bool enable = !item.Enabled;
                if (!ConfirmDialog.Confirm(this, "Startup manager", (enable ? "Enable " : "Disable ") + item.Name + "?", enable ? "Windows will allow this registered item to start automatically again." : "The registration is preserved, but Windows will skip it at sign-in. You can enable it here at any time.", enable ? "Enable startup" : "Disable startup", enable ? Theme.Primary : Theme.Danger)) return;
                try {
                    // Set before the await and cleared in finally, so update stays blocked for the
                    // whole operation, including when it fails.
                    updatingStartup = true;
                    toggle.Enabled = false; toggle.Text = enable ? "Enabling startup…" : "Disabling startup…";
                    await Task.Run(() => SystemToolsService.SetStartupEnabled(item, enable));
                    // Only this row's status cell is rewritten; the list is not reloaded after a
                    // change.
                    row.Cells[0].Value = enable ? "Enabled" : "Disabled";
                    row.Cells[0].Style.ForeColor = enable ? Theme.Success : Theme.Muted;
                    // Recomputes the button and label from the captured item. On failure the catch
                    // block calls it too, so the button leaves its "Enabling…" or "Disabling…"
                    // text.
                    updateStartupAction();
                    ShowCompletion("Startup updated", item.Name + (enable ? " will start with Windows." : " will stay off at sign-in."));
                } catch (Exception ex) { ShowError(ex.Message); updateStartupAction(); } finally { updatingStartup = false; }
            };
            update(); return p;
        }

        /// <summary>
        /// Collects the checked registry findings, confirms, runs RegistryHealthService.FixSelected
        /// on a worker thread, then rescans and redraws. It returns without a message if another
        /// registry operation is running or nothing is checked.
        /// </summary>
        private async void executeRegistryFix(Panel p, Label status, DataGridView grid, Label backupMetric, Button scan, Button fix, Button restore, Action renderResults, Action updateSelection) {
            if (_registryOperationRunning) return;
            var selected = new List<RegistryFixTarget>();
            // Only rows that are checked and carry a RegistryFixTarget tag are collected. A checkbox
            // cell that has never been set holds null, which counts as unchecked.
            foreach (DataGridViewRow row in grid.Rows)
                if (Convert.ToBoolean(row.Cells[0].Value ?? false) && row.Tag is RegistryFixTarget) selected.Add((RegistryFixTarget)row.Tag);
            // With no checked rows there is nothing to fix, so no dialog is shown.
            if (selected.Count == 0) return;
            // The count uses the "N0" format, so 1234 appears with the current culture's group
            // separator, such as 1,234.
            if (!ConfirmDialog.Confirm(this, "Registry Health", "Fix the reviewed registry entries?", selected.Count.ToString("N0") + " selected high-confidence orphaned entries will be rechecked against their exact current values. Windows administrator approval is required for the protected backup and reviewed changes.", "Back up and fix", Theme.Cyan, "A protected restorable backup is created before the first change")) return;
            // The shared flag is set and every control is disabled before the first await, so a
            // second click on scan, fix or restore returns at once.
            _registryOperationRunning = true; scan.Enabled = false; fix.Enabled = false; restore.Enabled = false; grid.Enabled = false;
            fix.Text = "Creating backup…"; status.Text = "Rechecking selected values and creating a protected restore backup before changes…";
            DateTime startedAt = DateTime.UtcNow;
            try { var result = await Task.Run(() => RegistryHealthService.FixSelected(selected, false));
                // Returning inside try still runs finally, which re-enables the controls after a
                // cancelled fix.
                if (result.Cancelled) { status.Text = "Registry fix cancelled • no entries were changed."; ShowCompletion("Registry fix cancelled", result.Message, CompletionKind.Information); return; }
                // Activity is saved and the backup metric shows Ready only when at least one entry
                // was fixed. The error count picks the wording: with Fixed 3 and Errors 1 the
                // title is "Registry fix partly complete" with a Notice kind. With nothing fixed,
                // a failed result shows an error and a successful one shows an information
                // message.
                if (result.Fixed > 0) { SaveRegistryActivity(startedAt, result, "Registry fix"); backupMetric.Text = "Ready"; ShowCompletion(result.Errors == 0 ? "Registry entries fixed" : "Registry fix partly complete", result.Message, result.Errors == 0 ? CompletionKind.Success : CompletionKind.Notice); }
                else if (!result.Success) ShowError(result.Message);
                else ShowCompletion("Registry already refreshed", result.Message, CompletionKind.Information);
                // After any outcome that was not cancelled, including a failed one, the registry
                // is scanned again so the grid lists only what remains. CancellationToken.None
                // means this rescan cannot be stopped.
                _lastRegistryScan = await Task.Run(() => RegistryHealthService.Scan(CancellationToken.None)); renderResults(); }
            catch (Exception ex) { ShowError(ex.Message); }
            finally { _registryOperationRunning = false;
                // If the page was disposed during the awaits, the controls are left alone. Restore
                // is enabled only when a backup path now exists.
                if (!p.IsDisposed) { fix.Text = "Fix selected…"; scan.Enabled = true; scan.Text = "Scan again"; grid.Enabled = true; restore.Enabled = RegistryHealthService.LatestBackupPath() != null; updateSelection(); }
            }
        }

        /// <summary>
        /// Writes the latest Registry Health backup back through RestoreLatestBackup on a worker
        /// thread, then rescans. It uses the same shared flag and disabled-controls pattern as the
        /// fix.
        /// </summary>
        private async void restoreRegistryBackup(Panel p, Label status, DataGridView grid, Button scan, Button fix, Button restore, Action renderResults, Action updateSelection) {
            if (_registryOperationRunning) return;
            string backupPath = RegistryHealthService.LatestBackupPath();
            // The backup path is checked before any dialog, so with no backup the user sees an
            // error and nothing is locked.
            if (backupPath == null) { ShowError("No Registry Health backup is available yet."); return; }
            if (!ConfirmDialog.Confirm(this, "Registry Health", "Restore the latest registry backup?", "The values saved before the most recent Registry Health fix will be written back. Existing unrelated registry data is not replaced.", "Restore backup", Theme.Primary, "Only allowlisted Registry Health values from the protected backup are restored")) return;
            _registryOperationRunning = true; scan.Enabled = false; fix.Enabled = false; restore.Enabled = false; grid.Enabled = false;
            restore.Text = "Restoring…"; status.Text = "Restoring the latest protected Registry Health backup…"; DateTime startedAt = DateTime.UtcNow;
            try { var result = await Task.Run(() => RegistryHealthService.RestoreLatestBackup());
                if (result.Cancelled) { ShowCompletion("Registry restore cancelled", result.Message, CompletionKind.Information); return; }
                // Only a successful restore saves activity and rescans. A failed one shows the
                // message and keeps the previous results in the grid.
                if (result.Success) { SaveRegistryActivity(startedAt, result, "Registry restore"); ShowCompletion("Registry backup restored", result.Message); _lastRegistryScan = await Task.Run(() => RegistryHealthService.Scan(CancellationToken.None)); renderResults(); }
                else ShowError(result.Message); }
            catch (Exception ex) { ShowError(ex.Message); }
            finally { _registryOperationRunning = false;
                if (!p.IsDisposed) {
                    restore.Text = "Restore backup"; restore.Enabled = RegistryHealthService.LatestBackupPath() != null;
                    // The scan button label depends on whether any scan result is held on the
                    // form.
                    scan.Enabled = true; scan.Text = _lastRegistryScan == null ? "Scan registry" : "Scan again";
                    grid.Enabled = true; updateSelection();
                }
            }
        }

        /// <summary>
        /// Builds the registry health page. _lastRegistryScan is a form field, so a rebuilt page
        /// shows the last results through the renderResults call at the end.
        /// </summary>
        private Panel registry() {
            Panel p = CreatePage();
            // The banner leaves a 24-pixel margin on each side of the workspace width, and its
            // labels take another 48 off for their inner padding.
            var banner = new CardPanel { Left = 24, Top = 22, Width = GetWorkspaceWidth(p) - 48, Height = 108, BorderColor = Theme.Cyan };
            banner.Controls.Add(new Label { Left = 24, Top = 21, Width = (GetWorkspaceWidth(p) - 48) - 48, Text = "Find safe registry leftovers • five high-confidence groups", ForeColor = Theme.Ink, Font = Theme.Ui });
            Label status = new Label { Left = 24, Top = 62, Width = (GetWorkspaceWidth(p) - 48) - 48, Text = "• Scan reveals orphaned app paths, app-path references, startup leftovers, obsolete uninstall entries and obsolete file associations.\n• Fix creates a protected backup, then deletes only selected keys whose exact value still matches.", ForeColor = Theme.Success, Font = Theme.UiSmall, AutoSize = false };
            banner.Controls.Add(status);
            var actions = new CardPanel { Left = 24, Top = 131, Width = GetWorkspaceWidth(p) - 48, Height = 66, BorderColor = Theme.Primary };
            Label scanMetric = new Label { Left = 150, Top = 22, Width = 82, Height = 28, Text = "—", ForeColor = Theme.Ink, Font = new Font(Theme.H2.FontFamily, 18, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft };
            // The backup metric starts as Ready or None depending on whether a backup path exists
            // when the page is built.
            Label backupMetric = new Label { Left = 262, Top = 22, Width = 82, Height = 28, Text = RegistryHealthService.LatestBackupPath() != null ? "Ready" : "None", ForeColor = RegistryHealthService.LatestBackupPath() != null ? Theme.Success : Theme.Muted, Font = new Font(Theme.H2.FontFamily, 18, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft };
            DataGridView grid = CreateGrid();
            // Column 0 holds the checkbox. updateSelection and executeRegistryFix read the checked
            // state from Cells[0] by index.
            grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Selected", HeaderText = "Fix", Width = 44 });
            grid.Columns.Add(MainForm.column("Location", "Registry leftover", 230, DataGridViewContentAlignment.MiddleLeft));
            grid.Columns.Add(MainForm.column("Category", "Group", 150, DataGridViewContentAlignment.MiddleLeft));
            grid.Columns.Add(MainForm.column("Reason", "Reason", 260, DataGridViewContentAlignment.MiddleLeft));
            grid.Columns.Add(MainForm.column("BackupScope", "Backup", 160, DataGridViewContentAlignment.MiddleLeft));
            Label emptyMessage = new Label { Text = "Select Scan registry to review obsolete startup entries, app paths, recent apps and file associations.", ForeColor = Theme.Muted, Font = Theme.UiSmall, TextAlign = ContentAlignment.MiddleCenter };
            // The empty-state label is a child of the grid so it draws over the empty rows.
            // renderResults detaches it when there are findings and adds it back otherwise.
            grid.Controls.Add(emptyMessage);
            Action resizeRows = delegate {
                // Column 1 takes half of whatever the grid width leaves after 360 pixels, never
                // below 210. A client width of 1000 gives 320; a width of 700 gives 170, raised to
                // 210.
                grid.Columns[1].Width = Math.Max(210, (grid.ClientSize.Width - 360) / 2);
                // The empty message is centred vertically, (height − 30) / 2 with a floor of 20,
                // and spans the grid width less 48, at least 320.
                emptyMessage.Location = new Point(24, Math.Max(20, (grid.ClientSize.Height - 30) / 2)); emptyMessage.Width = Math.Max(320, grid.ClientSize.Width - 48);
            };
            resizeRows();
            Button scan = ExplorerControls.Primary("Scan registry", Theme.Primary, p, 132, 38);
            // Buttons are laid out from the right: scan 24 pixels from the edge, fix 10 pixels to
            // its left, then restore. Fix starts disabled until a scan produces checked rows.
            scan.Left = GetWorkspaceWidth(p) - scan.Width - 24; scan.Top = 22;
            Button fix = ExplorerControls.Flat("Fix selected…", Theme.Button, p, 120, 38);
            fix.Left = scan.Left - fix.Width - 10; fix.Top = 22; fix.Enabled = false;
            Button restore = ExplorerControls.Flat("Restore backup", Theme.Button, p, 120, 30);
            restore.Left = fix.Left - restore.Width - 10; restore.Top = 26; restore.Enabled = RegistryHealthService.LatestBackupPath() != null;
            // Top 210 puts the grid below the action card, which ends at 131 + 66 = 197.
            grid.Top = 210;
            grid.Width = GetWorkspaceWidth(p) - 48; grid.Height = Math.Max(220, p.ClientSize.Height - 222);
            grid.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom;
            // On resize the width is the client width less 48. Button positions are taken from the
            // banner's right edge so they stay aligned with it.
            p.SizeChanged += delegate { int width = p.ClientSize.Width - 48; banner.Width = width; scan.Left = banner.Left + banner.Width - scan.Width - 24; fix.Left = scan.Left - fix.Width - 10; restore.Left = fix.Left - restore.Width - 10; status.Width = banner.Left + banner.Width - status.Left - 24; actions.Width = width; grid.Width = width; resizeRows(); };
            // Counts the checked rows by reading each checkbox cell, treating null as unchecked.
            // Fix is enabled only when no operation runs and at least one row is checked. Restore
            // needs no running operation and an existing backup. Each button's colours follow its
            // enabled state.
            Action updateSelection = delegate { int selectedCount = 0;
                foreach (DataGridViewRow row in grid.Rows) if (Convert.ToBoolean(row.Cells[0].Value ?? false)) selectedCount++;
                fix.Enabled = !_registryOperationRunning && selectedCount > 0 && grid.Rows.Count > 0;
                fix.BackColor = fix.Enabled ? Theme.Cyan : Theme.Button; fix.ForeColor = fix.Enabled ? Color.White : Theme.Muted;
                restore.Enabled = !_registryOperationRunning && RegistryHealthService.LatestBackupPath() != null;
                restore.BackColor = restore.Enabled ? Theme.Primary : Theme.Button; restore.ForeColor = restore.Enabled ? Color.White : Theme.Muted;
            };
            // Rebuilds the page from _lastRegistryScan in one of three states: no scan yet, a scan
            // with no findings, or a scan with findings. The status text and scanMetric follow the
            // same three cases.
            Action renderResults = delegate {
                if (p.IsDisposed) return;
                grid.Rows.Clear(); scanMetric.Text = _lastRegistryScan == null ? "—" : _lastRegistryScan.CleanupCount.ToString("N0");
                if (_lastRegistryScan == null) status.Text = "• Scan reveals orphaned app paths, app-path references, startup leftovers, obsolete uninstall entries and obsolete file associations.\n• Fix creates a protected backup, then deletes only selected keys whose exact value still matches.";
                else if (_lastRegistryScan.Findings.Count == 0) status.Text = "• Scan checked " + _lastRegistryScan.CleanupCount.ToString("N0") + " entries at " + _lastRegistryScan.CheckedAt.ToString("g") + ".\n• No high-confidence orphaned entries were found in this pass.";
                else status.Text = "• Scan checked " + _lastRegistryScan.CleanupCount.ToString("N0") + " entries at " + _lastRegistryScan.CheckedAt.ToString("g") + ".\n• Select the reviewed entries to create a protected backup and remove them safely.";
                // Before any scan the grid stays empty with the message shown, and the method
                // returns after refreshing the buttons.
                if (_lastRegistryScan == null) { grid.Controls.Add(emptyMessage); resizeRows(); updateSelection(); return; }
                if (_lastRegistryScan.Findings.Count == 0) {
                    // The empty label's text is replaced with the no-findings wording, and that
                    // wording stays on it after this.
                    grid.Controls.Add(emptyMessage); emptyMessage.Text = "No high-confidence orphaned entries were found in this pass.";
                }
                else {
                    // Setting Parent to null takes the empty message off the grid while rows are
                    // shown.
                    emptyMessage.Parent = null;
                    // Every finding starts checked, and its Tag holds the finding itself.
                    // executeRegistryFix counts a row only when that Tag is a RegistryFixTarget.
                    foreach (var issue in _lastRegistryScan.Findings) { int i = grid.Rows.Add(true, issue.Item, issue.Category, issue.Detail, issue.Scope); grid.Rows[i].Tag = issue; grid.Rows[i].DefaultCellStyle.ForeColor = Theme.Ink; }
                }
                resizeRows(); updateSelection();
            };
            // A scan lists the findings; like fix and restore it holds the shared operation flag.
            scan.Click += async delegate {
                // Any running registry operation makes the click do nothing. Otherwise the scan
                // takes the shared flag and disables fix and restore until it ends.
                if (_registryOperationRunning) return;
                _registryOperationRunning = true; scan.Enabled = false; fix.Enabled = false; restore.Enabled = false; scan.Text = "Scanning…";
                // The metric shows CleanupCount, the number of entries checked, while the
                // completion message counts Findings, the entries offered for fixing.
                try { _lastRegistryScan = await Task.Run(() => RegistryHealthService.Scan(CancellationToken.None)); renderResults(); ShowCompletion("Registry scan complete", _lastRegistryScan.Findings.Count.ToString("N0") + " high-confidence findings are ready for review."); }
                catch (Exception ex) { ShowError(ex.Message); }
                finally { _registryOperationRunning = false; if (!p.IsDisposed) { scan.Enabled = true; scan.Text = _lastRegistryScan == null ? "Scan registry" : "Scan again"; updateSelection(); } }
            };
            // Fix and restore hand off to async void methods, passing the page's controls and the
            // two actions so those methods can redraw and refresh the buttons.
            fix.Click += delegate { executeRegistryFix(p, status, grid, backupMetric, scan, fix, restore, renderResults, updateSelection); };
            restore.Click += delegate { restoreRegistryBackup(p, status, grid, scan, fix, restore, renderResults, updateSelection); };
            // The first render shows either results kept from an earlier scan or the empty state.
            renderResults();
            p.Controls.Add(banner); p.Controls.Add(actions); p.Controls.Add(grid); return p;
        }

        /// <summary>
        /// Builds the duplicate finder page: pick a folder, scan it on a worker thread with a stop
        /// option, list each duplicate group, and recycle the checked copies.
        /// </summary>
        private Panel duplicates() {
            Panel p = CreatePage(); int width = GetWorkspaceWidth(p);
            var banner = new CardPanel { Left = 24, Top = 22, Width = width - 48, Height = 108, BorderColor = Color.FromArgb(246, 159, 111) };
            banner.Controls.Add(new Label { Left = 24, Top = 21, Width = (width - 48) - 48, Text = "Find reviewed duplicate-file sets", ForeColor = Theme.Ink, Font = Theme.Ui });
            banner.Controls.Add(new Label { Left = 24, Top = 61, Width = (width - 48) - 48, Text = "• Scan checks sizes first, then confirms identical content with SHA-256.\n• The first file in every group stays selected; only checked copies are recyclable after you confirm.", ForeColor = Theme.Muted, Font = Theme.UiSmall, AutoSize = false });
            // The folder box starts at the path from Theme.Downloads().
            TextBox folder = MainForm.path(Theme.Downloads()); Button choose = ExplorerControls.Flat("Browse…", Theme.Button, p, 120, 38); choose.Top = 130; choose.Left = width - 250;
            Button scan = ExplorerControls.Primary("Find duplicates", Theme.Primary, p, 130, 40); scan.Top = 130; scan.Left = width - 130;
            // Each item carries the path, the formatted size and the group number as subitems 0 to
            // 2. The group number in subitem 2 is what recycleDuplicates uses to tell groups
            // apart.
            ListView results = MainForm.list(); results.Top = 194; results.CheckBoxes = true; results.Width = width; results.Height = Math.Max(220, p.ClientSize.Height - 280);
            ColumnHeader fileHeader = new ColumnHeader { Text = "File", Width = width - 220 }; results.Columns.Add(fileHeader);
            Label status = new Label { Left = 2, Top = p.ClientSize.Height - 34, Width = width - 4, Height = 22, ForeColor = Theme.Muted, Font = Theme.UiSmall, AutoSize = false, Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom };
            // Recycle stays disabled until at least one copy is checked.
            Button recycle = ExplorerControls.Primary("Select duplicate copies", Theme.Button, p, 300, 38); recycle.Left = Math.Max(0, width - 300); recycle.Top = p.ClientSize.Height - 45; recycle.Enabled = false;
            p.SizeChanged += delegate {
                int currentWidth = GetWorkspaceWidth(p); scan.Location = new Point(currentWidth - scan.Width, 130); choose.Location = new Point(scan.Left - choose.Width - 10, 130); folder.Width = Math.Max(220, choose.Left - 12);
                // The file column gets the list width less 220, at least 260.
                results.Size = new Size(currentWidth, Math.Max(220, p.ClientSize.Height - 280)); results.Columns[0].Width = Math.Max(260, results.ClientSize.Width - 220);
                status.Location = new Point(2, p.ClientSize.Height - 34); recycle.Location = new Point(Math.Max(0, currentWidth - recycle.Width), p.ClientSize.Height - 45);
            };
            // Adds up the sizes of the checked files, read fresh from disk. A file that cannot be
            // read is skipped, so the total can come out lower than the real one. The button text
            // then shows the count and that total.
            Action updateRecycleAction = delegate { long total = 0; foreach (ListViewItem item in results.CheckedItems) { try { total += new FileInfo(Convert.ToString(item.Tag)).Length; } catch { } }
                recycle.Enabled = results.CheckedItems.Count > 0;
                recycle.Text = results.CheckedItems.Count == 0 ? "Select duplicate copies" : "Recycle " + results.CheckedItems.Count + " • " + JunkCleanerService.FormatBytes(total);
                recycle.BackColor = results.CheckedItems.Count == 0 ? Theme.Button : Theme.Danger; recycle.ForeColor = results.CheckedItems.Count == 0 ? Theme.Muted : Color.White; };
            // The summary update is posted with BeginInvoke, so it runs after the check event has
            // finished instead of inside it.
            results.ItemChecked += delegate { this.BeginInvoke((MethodInvoker)delegate { updateRecycleAction(); }); };
            // A one-slot array serves as a mutable box shared by the handlers. A non-null entry
            // means a scan is running, which turns the scan button into a stop button.
            CancellationTokenSource[] cancellation = new CancellationTokenSource[] { null };
            EventHandler folderHandler = delegate {
                using (FolderBrowserDialog dialog = new FolderBrowserDialog()) if (dialog.ShowDialog(this) == DialogResult.OK) folder.Text = dialog.SelectedPath;
            };
            choose.Click += folderHandler;
            EventHandler scanHandler = async delegate {
                // A second click while scanning only requests cancellation and disables the
                // button. The running invocation's catch and finally blocks restore the page.
                if (cancellation[0] != null) { cancellation[0].Cancel(); scan.Enabled = false; scan.Text = "Stopping…"; status.Text = "Stopping the duplicate scan safely…"; return; }
                if (!Directory.Exists(folder.Text)) { ShowError("Choose a folder to scan first."); return; }
                cancellation[0] = new CancellationTokenSource(); var token = cancellation[0].Token;
                // Scan stays enabled during the run because it now serves as the Stop button. The
                // folder controls are locked, and the previous results are cleared.
                scan.Enabled = true; scan.Text = "Stop scan"; scan.BackColor = Theme.Danger; choose.Enabled = false; folder.Enabled = false; results.Items.Clear(); status.Text = "Scanning file sizes and SHA-256 content safely…";
                try {
                    // The token goes both to FindDuplicates and to Task.Run, so a cancellation,
                    // even one that arrives before the work starts, ends in the
                    // OperationCanceledException handler.
                    var groups = await Task.Run(() => SystemToolsService.FindDuplicates(folder.Text, token), token);
                    int number = 0;
                    // Groups are numbered from 1. In each group the first file is left unchecked
                    // as the kept copy and the rest are checked. A group of three files gives one
                    // unchecked and two checked items, all tagged with group "1".
                    foreach (var g in groups) { number++; bool first = true;
                        foreach (string path in g.Files) { ListViewItem item = new ListViewItem(new[] { path, JunkCleanerService.FormatBytes(g.Size), number.ToString() }); item.Tag = path; item.Checked = !first; first = false; results.Items.Add(item); }
                    }
                    // After a successful scan the button shows the result, such as "4 groups
                    // found". Because the box is cleared in finally, the next click starts a new
                    // scan.
                    scan.Text = groups.Count == 0 ? "No duplicates" : groups.Count + " groups found";
                    status.Text = groups.Count == 0 ? "No byte-for-byte duplicates were found." : "Review the checked copies below. At least one file in every group must remain.";
                    updateRecycleAction(); ShowCompletion("Duplicate scan complete", groups.Count == 0 ? "No byte-for-byte duplicate groups were found." : groups.Count.ToString("N0") + " duplicate groups are ready for review.");
                } catch (OperationCanceledException) { if (!p.IsDisposed) { scan.Text = "Find duplicates"; status.Text = "Duplicate scan stopped • previous files were not changed."; ShowCompletion("Duplicate scan stopped", "The file comparison was cancelled safely. No files were moved or deleted.", CompletionKind.Information); } }
                catch (Exception ex) { if (!p.IsDisposed) { scan.Text = "Find duplicates"; status.Text = "Duplicate scan could not finish."; ShowError(ex.Message); } }
                finally { if (cancellation[0] != null) cancellation[0].Dispose(); cancellation[0] = null;
                    // The token source is disposed and the slot cleared even on failure, so the
                    // button returns to starting scans. The controls are restored only if the page
                    // still exists.
                    if (!p.IsDisposed) { scan.Enabled = true; scan.BackColor = Theme.Primary; choose.Enabled = true; folder.Enabled = true; }
                }
            };
            scan.Click += scanHandler;
            recycle.Click += delegate { recycleDuplicates(status, results, recycle, updateRecycleAction); };
            p.Controls.Add(banner); p.Controls.Add(folder); p.Controls.Add(choose); p.Controls.Add(scan); p.Controls.Add(results); p.Controls.Add(status); p.Controls.Add(recycle); return p;
        }
        /// <summary>
        /// Recycles the checked duplicate copies after a review dialog, then removes the recycled
        /// rows from the list. Copies that fail stay listed and checked.
        /// </summary>
        private async void recycleDuplicates(Label status, ListView results, Control button, Action updateAction) {
            List<string> selectedPaths = new List<string>(); foreach (ListViewItem item in results.CheckedItems) selectedPaths.Add(Convert.ToString(item.Tag));
            // Every group keeps one copy: in a group whose files are all checked, the first file
            // is unchecked and stays.
            HashSet<string> keptGroups = new HashSet<string>(); foreach (ListViewItem item in results.Items) if (!item.Checked) keptGroups.Add(item.SubItems[2].Text);
            // HashSet.Add returns true only for a group that has no unchecked item yet. That item
            // is then unchecked and dropped from selectedPaths, so it becomes the kept copy. If
            // group 2 lists A and B, both checked, A is unchecked and only B is recycled.
            foreach (ListViewItem item in results.Items) if (item.Checked && keptGroups.Add(item.SubItems[2].Text)) { item.Checked = false; selectedPaths.Remove(Convert.ToString(item.Tag)); }
            // When every checked item turned out to be its group's only remaining copy, nothing is
            // left to recycle and no dialog appears.
            if (selectedPaths.Count == 0) return;
            // All path sets and maps ignore case, matching how Windows compares file paths.
            long bytes = 0; HashSet<string> folders = new HashSet<string>(StringComparer.OrdinalIgnoreCase); Dictionary<string, int> firstCopies = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase); Dictionary<string, int> remainingCopies = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // The byte total and the folders to refresh cover only the checked items; unreadable
            // files are skipped.
            foreach (ListViewItem item in results.CheckedItems) try { bytes += new FileInfo(Convert.ToString(item.Tag)).Length; folders.Add(Path.GetDirectoryName(Convert.ToString(item.Tag))); } catch { }
            // firstCopies maps every listed path to its group number, checked or not.
            // remainingCopies keeps only the unchecked paths, which will still be there after
            // recycling.
            foreach (ListViewItem item in results.Items) { string path = Convert.ToString(item.Tag); int group = Convert.ToInt32(item.SubItems[2].Text); if (!firstCopies.ContainsKey(path)) firstCopies[path] = group; if (!item.Checked) remainingCopies[path] = group; }
            // The summary joins the folders of the first and last paths in firstCopies. Above 135
            // characters it falls back to the first folder followed by "and more nearby folders".
            string groupSummary = Path.GetDirectoryName(new List<string>(firstCopies.Keys)[0]) + " through " + Path.GetDirectoryName(new List<string>(firstCopies.Keys)[firstCopies.Count - 1]);
            if (groupSummary.Length > 135) groupSummary = Path.GetDirectoryName(new List<string>(firstCopies.Keys)[0]) + " and more nearby folders";
            // Both preview lists are capped at 12 entries. keepPreview is filled from firstCopies
            // as "Group n: path" lines.
            string[] selectedPreview = new string[Math.Min(selectedPaths.Count, 12)]; for (int i = 0; i < selectedPreview.Length; i++) selectedPreview[i] = selectedPaths[i];
            string[] keepPreview = new string[Math.Min(firstCopies.Count, 12)]; int keepIndex = 0; foreach (var pair in firstCopies) { if (keepIndex >= keepPreview.Length) break; keepPreview[keepIndex++] = "Group " + pair.Value + ": " + pair.Key; }
            // Declining the review dialog returns before any file is touched.
            if (!ReviewDialog.Show(this, "Move only checked copies to the Recycle Bin", selectedPaths.Count.ToString("N0") + " duplicate files", "Review exactly which copies will leave their folders and which identical copy in each group will remain untouched.", selectedPreview, "What will happen", new[] { "You can review every checked copy before anything is recycled.", "At least one confirmed copy remains in every duplicate group.", "Groups with no checked copy are not selected for moving.", "Every file still goes to the Recycle Bin for recovery." }, "Just moves these files", "These will move to the Recycle Bin", "Files that stay", keepPreview, "Recycle Bin only • permanent sizes before they were removed", new[] { Path.GetDirectoryName(selectedPaths[0]), groupSummary, JunkCleanerService.FormatBytes(bytes), "Duplicate groups checked: " + firstCopies.Count.ToString("N0") + " • selected for recycling: " + selectedPaths.Count.ToString("N0"), "Recycle" }, Theme.Danger)) return;
            // The recycle button is disabled and the busy cursor shown until finally restores
            // both.
            button.Enabled = false; Cursor = Cursors.AppStarting;
            try { RecycleResult result = await Task.Run(() => SystemToolsService.RecycleFiles(selectedPaths));
                // Rows are removed from the end backwards, so removing a row does not shift the
                // indexes still to be visited. A copy that could not be recycled stays listed.
                for (int i = results.Items.Count - 1; i >= 0; i--) if (results.Items[i].Checked && result.RecycledPaths.Contains(Convert.ToString(results.Items[i].Tag))) results.Items[i].Remove();
                // Each kept row's group number is written again from remainingCopies, matching on
                // path without regard to case.
                foreach (var remaining in remainingCopies) { for (int i = 0; i < results.Items.Count; i++) if (string.Equals(Convert.ToString(results.Items[i].Tag), remaining.Key, StringComparison.OrdinalIgnoreCase)) results.Items[i].SubItems[2].Text = remaining.Value.ToString(); }
                status.Text = result.Errors.Count == 0 ? "The Recycle Bin now contains the selected duplicate copies." : result.RecycledPaths.Count + " moved • " + result.Errors.Count + " could not be recycled";
                // Each folder that held a recycled copy is refreshed once, since the set holds no
                // duplicates.
                foreach (string duplicateFolder in folders) JunkCleanerService.RefreshFolderAfterChange(duplicateFolder);
                // The activity log records the number of paths actually recycled and the byte
                // count reported by the result.
                SaveJunkActivity(DateTime.UtcNow, "Recycle duplicate copies", result.RecycledPaths.Count, 0, result.Bytes);
                ShowCompletion("Duplicates recycled", result.Message());
                // Recomputes the recycle button from the items still checked, which are the copies
                // that could not be recycled.
                updateAction();
            }
            catch (Exception ex) { ShowError(ex.Message); status.Text = "Duplicate copies were not moved."; }
            finally { Cursor = Cursors.Default; button.Enabled = true; }
        }
    }
}
