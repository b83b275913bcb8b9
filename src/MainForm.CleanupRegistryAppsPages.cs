/*
 * Builds three pages of the main form: junk-file and Windows component cleanup, registry repair
 * with backup and restore, and an installed-app list that launches uninstallers. Each builder
 * creates its controls, then wires closures such as renderResults and refreshSelection. These read
 * form fields (_lastJunkScan, _lastDeepCleanupScan, _deepCleanupSelected,
 * _cleanupOperationRunning, _lastRegistryScan), so a rebuilt page redraws the last result. Long
 * work runs through Task.Factory.StartNew, and its continuations run on the UI synchronization
 * context before they touch controls. Grid rows keep their scan item or a marker object in Tag,
 * and selection logic reads Tag and the checkbox cell, never the displayed text.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.VisualBasic.FileIO;
using Microsoft.Win32;
using System.Management;

namespace RaldaLia.PCBoosterPro
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Returns the cleanup page. The normal scan, the Deep scan and the clean action share the
        /// grid, the summary labels and the form fields that hold the last results.
        /// _cleanupOperationRunning stops a second operation from starting while one is in
        /// progress. The block at the end redraws any retained result when the page is built again.
        /// </summary>
        private Control BuildCleanupPage()
        {
            Panel page = CreateStandardPage("SMART CLEANUP", "See everything before you clean.", "Inspect Windows junk, application caches and every supported browser profile. Cache is selected; cookies and history stay off until you choose them.");
            // The summary card sits below the page header at a fixed 880 px width; the Resize
            // handler later stretches it to the page's client width.
            CardPanel summary = new CardPanel();
            summary.SetBounds(0, 126, 880, 150);
            summary.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            page.Controls.Add(summary);

            // The dash is the placeholder for no result. The caption colour logic in
            // refreshSelection compares metric text against this same character, so the two must
            // stay identical.
            Label metric = Theme.CreateLabel("—", new Font("Segoe UI Semibold", 25F), Theme.Ink);
            metric.Name = "CleanupBytesMetric";
            metric.SetBounds(23, 13, 220, 42);
            summary.Controls.Add(metric);
            Label metricCaption = Theme.CreateLabel("NORMAL CLEANABLE", new Font("Segoe UI Semibold", 8F), Theme.Muted);
            metricCaption.SetBounds(26, 56, 190, 20);
            summary.Controls.Add(metricCaption);
            Label filesMetric = Theme.CreateLabel("0", new Font("Segoe UI Semibold", 22F), Theme.Ink);
            filesMetric.Name = "CleanupFilesMetric";
            filesMetric.SetBounds(308, 16, 190, 38);
            summary.Controls.Add(filesMetric);
            Label filesCaption = Theme.CreateLabel("NORMAL FILES", new Font("Segoe UI Semibold", 8F), Theme.Muted);
            filesCaption.SetBounds(310, 56, 180, 20);
            summary.Controls.Add(filesCaption);
            Label deepMetric = Theme.CreateLabel("—", new Font("Segoe UI Semibold", 20F), Theme.Cyan);
            deepMetric.Name = "CleanupDeepMetric";
            deepMetric.SetBounds(594, 19, 220, 35);
            summary.Controls.Add(deepMetric);
            Label deepCaption = Theme.CreateLabel("DEEP EXTRA • UP TO", new Font("Segoe UI Semibold", 8F), Theme.Muted);
            deepCaption.SetBounds(596, 56, 210, 20);
            summary.Controls.Add(deepCaption);
            // Scan starts a normal scan. While that scan or a Deep scan runs, its click handler
            // turns it into Stop by cancelling activeScan.
            Button scan = Theme.CreateButton("Scan PC", Theme.Primary, Color.White, 110, 44);
            scan.Name = "CleanupScanAction";
            scan.Location = new Point(486, 91);
            summary.Controls.Add(scan);
            Theme.Round(scan, 10);
            Button deep = Theme.CreateButton("Deep scan", Color.White, Theme.Primary, 118, 44);
            deep.Name = "DeepCleanupAction";
            deep.FlatAppearance.BorderColor = Theme.Border;
            deep.FlatAppearance.BorderSize = 1;
            deep.Location = new Point(604, 91);
            summary.Controls.Add(deep);
            Theme.Round(deep, 10);
            // Clean starts disabled and greyed. Only refreshSelection turns it on, once checked
            // rows add bytes or the Deep row is chosen.
            Button clean = Theme.CreateButton("Clean selected", Theme.Cyan, Color.White, 150, 44);
            clean.Name = "CleanupCleanAction";
            clean.Location = new Point(730, 91);
            clean.Enabled = false;
            clean.BackColor = Theme.Button;
            clean.ForeColor = Theme.Muted;
            summary.Controls.Add(clean);
            Theme.Round(clean, 10);
            // A 4 px track with a 110 px cyan bar inside it. deepTimer moves the bar across while
            // a Deep scan runs, which gives an indeterminate progress strip; the track is hidden
            // the rest of the time.
            Panel deepProgress = new Panel();
            deepProgress.Name = "DeepCleanupProgress";
            deepProgress.SetBounds(486, 141, 394, 4);
            deepProgress.BackColor = Color.FromArgb(226, 233, 242);
            deepProgress.Visible = false;
            summary.Controls.Add(deepProgress);
            Panel deepPulse = new Panel();
            deepPulse.SetBounds(0, 0, 110, 5);
            deepPulse.BackColor = Theme.Cyan;
            deepProgress.Controls.Add(deepPulse);

            Label results = Theme.CreateLabel("Scan results", Theme.H3, Theme.Ink, true);
            results.Location = new Point(2, 294);
            page.Controls.Add(results);
            // The count comes from the service's list of supported browser families, so this text
            // follows that list without edits here.
            Label detail = Theme.CreateLabel(JunkCleanerService.SupportedBrowserFamilies().Count + " browsers • cache on • privacy data off", Theme.UiSmall, Theme.Muted);
            detail.Name = "CleanupDetail";
            detail.AutoEllipsis = true;
            detail.SetBounds(118, 298, 650, 22);
            page.Controls.Add(detail);
            LinkLabel selectAll = new LinkLabel();
            selectAll.Text = "Select all";
            selectAll.Font = Theme.UiSmall;
            selectAll.LinkColor = Theme.Primary;
            selectAll.SetBounds(790, 297, 88, 24);
            page.Controls.Add(selectAll);
            // The grid is editable only so the checkbox column can toggle; the five text columns
            // are made read-only below.
            DataGridView grid = CreateGrid();
            grid.Name = "CleanupResultsGrid";
            grid.ReadOnly = false;
            grid.SetBounds(0, 326, 880, 314);
            grid.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
            // Column 0 holds the selection as a bool. Every reader tests the value with 'is bool'
            // first, because a cell can hold null, and such a cell is treated as not selected.
            DataGridViewCheckBoxColumn checkColumn = new DataGridViewCheckBoxColumn();
            checkColumn.Name = "Selected";
            checkColumn.HeaderText = string.Empty;
            checkColumn.Width = 42;
            checkColumn.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            grid.Columns.Add(checkColumn);
            grid.Columns.Add("ScanType", "Scan type");
            grid.Columns.Add("Category", "Category");
            grid.Columns.Add("Path", "Location / details");
            grid.Columns.Add("Size", "Size / estimate");
            grid.Columns.Add("Modified", "Modified / status");
            grid.Columns[1].ReadOnly = true;
            grid.Columns[2].ReadOnly = true;
            grid.Columns[3].ReadOnly = true;
            grid.Columns[4].ReadOnly = true;
            grid.Columns[5].ReadOnly = true;
            // Scan type and Size keep fixed widths. Category, Location and Modified share the rest
            // by fill weight 30:46:24, each with its own minimum width.
            grid.Columns[1].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            grid.Columns[1].Width = 96;
            grid.Columns[1].MinimumWidth = 88;
            grid.Columns[2].FillWeight = 30F;
            grid.Columns[2].MinimumWidth = 145;
            grid.Columns[3].FillWeight = 46F;
            grid.Columns[3].MinimumWidth = 185;
            grid.Columns[4].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            grid.Columns[4].Width = 102;
            grid.Columns[4].MinimumWidth = 92;
            grid.Columns[5].FillWeight = 24F;
            grid.Columns[5].MinimumWidth = 115;
            page.Controls.Add(grid);
            // The empty-state label is a child of the grid, so it covers the empty row area.
            // refreshSelection shows it only when the grid has zero rows.
            Label emptyState = Theme.CreateLabel("◇\n\nRun a normal or Deep scan to compare source, category, location and cleanable size.", Theme.Ui, Theme.Muted);
            emptyState.Name = "CleanupEmptyState";
            emptyState.TextAlign = ContentAlignment.MiddleCenter;
            emptyState.BackColor = Color.White;
            emptyState.SetBounds(185, 90, 510, 90);
            grid.Controls.Add(emptyState);
            emptyState.BringToFront();
            // On resize the card follows the page width and the grid fills down to the page
            // bottom. The empty-state label is centred but kept at least 18 px from the left: a
            // client width of 880 gives (880 − 510) / 2 = 185, while 500 gives −5, clamped to 18.
            // Its top is a quarter of the grid height, kept within 44–90; for example, 314 / 4 =
            // 78.
            page.Resize += delegate
            {
                summary.Width = page.ClientSize.Width;
                grid.Width = GetWorkspaceWidth(page);
                grid.Height = page.ClientSize.Height - grid.Top;
                emptyState.Left = Math.Max(18, (grid.ClientSize.Width - emptyState.Width) / 2);
                emptyState.Top = Math.Min(90, Math.Max(44, grid.ClientSize.Height / 4));
            };
            // Recomputes the summary and the Clean button from the checked rows. File rows add
            // their item size to both normalBytes and totalBytes. The Deep row adds its estimate
            // to totalBytes only while the last Deep result succeeded, needs cleanup and has no
            // restart pending. Checked rows of 1,000 and 2,500 bytes plus a Deep row estimating
            // 10,000 give normalBytes 3,500 and totalBytes 13,500. UpdateCleanupMetrics then
            // rewrites the three metric labels from the stored scan results, and the captions and
            // empty state follow from what it leaves.
            Action refreshSelection = new Action(delegate
            {
                int junkCount = 0;
                int deepCount = 0;
                long totalBytes = 0L;
                long normalBytes = 0L;
                bool normalSelected = false;
                foreach (DataGridViewRow row in grid.Rows)
                {
                    // Rows without a Tag, with a null check value, or unchecked add nothing.
                    if (row.Tag == null || !(row.Cells[0].Value is bool) || !(bool)row.Cells[0].Value)
                    {
                        continue;
                    }
                    JunkFileItem item = row.Tag as JunkFileItem;
                    if (item != null)
                    {
                        junkCount++;
                        normalBytes += item.Size;
                        totalBytes += item.Size;
                        normalSelected = true;
                        continue;
                    }
                    // The Deep row is recognised by identity with the shared DeepCleanupRowMarker
                    // object, not by its text.
                    if (ReferenceEquals(row.Tag, DeepCleanupRowMarker) && _lastDeepCleanupScan != null && _lastDeepCleanupScan.Success && _lastDeepCleanupScan.CleanupNeeded && !_lastDeepCleanupScan.RebootRequired)
                    {
                        // Set rather than incremented: the grid holds at most one Deep row,
                        // because renderResults adds it once right after clearing the rows.
                        deepCount = 1;
                        totalBytes += _lastDeepCleanupScan.EstimatedCandidateBytes;
                    }
                }
                // Clean needs bytes or a Deep choice, so checking only zero-byte file rows leaves
                // it disabled.
                clean.Enabled = totalBytes > 0L || deepCount > 0;
                clean.Text = "Clean selected";
                clean.BackColor = clean.Enabled ? Theme.Cyan : Theme.Button;
                clean.ForeColor = clean.Enabled ? Color.White : Theme.Muted;
                metric.Text = normalSelected ? JunkCleanerService.FormatBytes(normalBytes) : "—";
                filesMetric.Text = junkCount.ToString("N0");
                UpdateCleanupMetrics(metric, filesMetric, deepMetric);
                SetMetricCaption(deepCaption, deepMetric.Text);
                // The caption takes the Success colour only once the metric holds a real value
                // instead of the dash.
                deepCaption.ForeColor = deepMetric.Text == "—" ? Theme.Muted : Theme.Success;
                SetMetricCaption(metricCaption, metric.Text);
                metricCaption.ForeColor = metric.Text == "—" ? Theme.Muted : Theme.Muted;
                emptyState.Visible = grid.Rows.Count == 0;
            });
            // Shared between the timer tick and the Deep click handler; the handler resets it so
            // the pulse starts just off the left edge.
            int deepProgressPosition = 0;
            System.Windows.Forms.Timer deepTimer = new System.Windows.Forms.Timer();
            deepTimer.Interval = 24;
            deepTimer.Tick += delegate
            {
                // Each 24 ms tick moves the pulse 9 px and wraps modulo the track width plus the
                // pulse length, so the bar slides in from the left and fully out on the right
                // before restarting. With a 394 px track the modulus is 504 and the bar's left
                // runs from −110 to 393. At left 350 its width is clipped to min(110, 394 − 350) =
                // 44. Math.Max(1, …) keeps the modulus nonzero for a zero-width track.
                deepProgressPosition = (deepProgressPosition + 9) % Math.Max(1, deepProgress.Width + 110);
                int segment = 110;
                deepPulse.Left = deepProgressPosition - segment;
                deepPulse.Width = Math.Min(segment, deepProgress.Width - Math.Max(0, deepPulse.Left));
            };
            // The timer is a component, not a child control, so it is stopped and disposed
            // together with the page to keep its ticks from reaching disposed panels.
            page.Disposed += delegate(Object sender, EventArgs e)
            {
                deepTimer.Stop();
                deepTimer.Dispose();
            };
            // A checkbox click leaves the cell dirty until focus moves. Committing at once makes
            // CellValueChanged fire on the click itself, so the totals update immediately. No
            // commit happens while an operation runs.
            grid.CurrentCellDirtyStateChanged += delegate
            {
                if (!_cleanupOperationRunning && grid.IsCurrentCellDirty)
                {
                    grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
                }
            };
            // While an operation runs, a change only refreshes the totals; nothing is written back
            // to items or to the Deep flag.
            grid.CellValueChanged += delegate(object sender, DataGridViewCellEventArgs e)
            {
                if (_cleanupOperationRunning)
                {
                    refreshSelection();
                    return;
                }
                // Header and out-of-range indexes give no row.
                DataGridViewRow row = e.RowIndex < 0 || e.RowIndex >= grid.Rows.Count ? null : grid.Rows[e.RowIndex];
                if (row != null && ReferenceEquals(row.Tag, DeepCleanupRowMarker) && e.ColumnIndex == 0)
                {
                    // The Deep check is mirrored into _deepCleanupSelected. The clean handler
                    // requires this flag as well as the check itself.
                    _deepCleanupSelected = row.Cells[0].Value is bool && (bool)row.Cells[0].Value;
                }
                // A file row's check state is written back to its scan item, which the clean reads.
                JunkFileItem changedItem = row == null || e.ColumnIndex != 0 ? null : row.Tag as JunkFileItem;
                if (changedItem != null)
                {
                    changedItem.Selected = row.Cells[0].Value is bool && (bool)row.Cells[0].Value;
                }
                refreshSelection();
            };
            // Selects every analysed finding. Only file rows and an actionable Deep row are
            // touched; when there is neither, the user is told to scan first.
            selectAll.LinkClicked += delegate
            {
                if (_cleanupOperationRunning)
                {
                    return;
                }
                bool deepAvailable = _lastDeepCleanupScan != null && _lastDeepCleanupScan.Success && _lastDeepCleanupScan.CleanupNeeded && !_lastDeepCleanupScan.RebootRequired;
                bool fileRows = false;
                foreach (DataGridViewRow row in grid.Rows)
                {
                    if (row.Tag is JunkFileItem)
                    {
                        fileRows = true;
                        break;
                    }
                }
                if (!fileRows && !deepAvailable)
                {
                    ShowError("Run a cleanup scan first. Select all only applies to findings that were actually analyzed.");
                    return;
                }
                if (fileRows)
                {
                    foreach (DataGridViewRow row in grid.Rows)
                    {
                        if (row.Tag is JunkFileItem)
                        {
                            // Assigning a new value raises CellValueChanged, whose handler writes
                            // the selection back to the item. The explicit refresh at the end
                            // covers rows that were already checked and so raised no event.
                            row.Cells[0].Value = true;
                        }
                    }
                }
                if (deepAvailable)
                {
                    // deepAvailable implies the row was added as selectable, so checking it here
                    // matches what the user could do by hand.
                    _deepCleanupSelected = true;
                    foreach (DataGridViewRow row in grid.Rows)
                    {
                        if (ReferenceEquals(row.Tag, DeepCleanupRowMarker))
                        {
                            row.Cells[0].Value = true;
                        }
                    }
                }
                refreshSelection.Invoke();
            };
            // Rebuilds the grid from the stored results: the Deep row first, then one row per
            // normal scan item, each taking its check state from the item. Layout is suspended
            // during the rebuild, and afterwards the view scrolls back to the top.
            Action renderResults = new Action(delegate
            {
                grid.SuspendLayout();
                grid.Rows.Clear();
                // Outside an operation, every re-render re-checks the Deep row whenever the last
                // Deep result is actionable, which replaces a manual uncheck. During an operation
                // the current flag is left as it is.
                if (!_cleanupOperationRunning)
                {
                    _deepCleanupSelected = _lastDeepCleanupScan != null && _lastDeepCleanupScan.Success && _lastDeepCleanupScan.CleanupNeeded && !_lastDeepCleanupScan.RebootRequired;
                }
                // The Deep result, when there is one, is always the first row.
                AddDeepCleanupRow(grid);
                if (_lastJunkScan != null)
                {
                    for (int i = 0; i < _lastJunkScan.Items.Count; i++)
                    {
                        AddCleanupFileRow(grid, _lastJunkScan.Items[i]);
                    }
                }
                grid.ResumeLayout();
                // Guarded because an empty grid has no row 0 to scroll to.
                if (grid.Rows.Count > 0)
                {
                    grid.FirstDisplayedScrollingRowIndex = 0;
                }
                UpdateCleanupMetrics(metric, filesMetric, deepMetric);
                refreshSelection.Invoke();
            });
            Func<bool, bool, CancellationToken, Task<bool>> runFileScan = delegate(bool autoClean, bool includeRecentFiles, CancellationToken token)
            {
                KillableStatusDialog status = ShowKillableStatus("Scanning cleanup locations", "Comparing temporary folders, update downloads, shader/image caches and supported browser caches.", "This scan does not delete anything.", "Cleanup disk scan");
                Task<JunkScanResult> scanTask = Task.Factory.StartNew<JunkScanResult>(delegate
                {
                    return JunkCleanerService.ScanJunkFiles(delegate(string _) { }, token, includeRecentFiles);
                }, token);
                return scanTask.ContinueWith<Task<bool>>(delegate(Task<JunkScanResult> t)
                {
                    bool completed = status.WaitForCompletion();
                    if (token.IsCancellationRequested)
                    {
                        _lastJunkScan = null;
                        renderResults.Invoke();
                        detail.Text = "Scan stopped. No files were deleted.";
                        ShowKillableStatus("Scan stopped", "Disk scanning was stopped before cleanup.", "No files have been changed. Temporary files on disk were not removed.", "Cleanup disk scan").Allow();
                        return Task.FromResult(false);
                    }
                    if (!completed)
                    {
                        return Task.FromResult(false);
                    }
                    _lastJunkScan = t.Result;
                    renderResults.Invoke();
                    detail.Text = BuildCleanupResultSummary(true);
                    if (!autoClean)
                    {
                        return Task.FromResult(false);
                    }
                    ShowKillableStatus("Creating safety backups", "Copying existing cleanup items to C:\\PCBoosterPro\\JunkBackup.", "The scan finished and is waiting for backup confirmation.", "Cleanup backup").Allow();
                    return Task.Factory.StartNew<JunkBackupResult>(delegate { return JunkCleanerService.CreateBackup(t.Result); }, CancellationToken.None).ContinueWith<Task<bool>>(delegate(Task<JunkBackupResult> b)
                    {
                        if (b.Exception != null || !b.Result.Success)
                        {
                            string message = b.Exception != null ? b.Exception.Flatten().Message : "The safety backup did not complete.";
                            ShowKillableStatus("Backup incomplete", "Unable to create safeties backups. No files were removed.", message, "Cleanup warning").Allow();
                            return Task.FromResult(false);
                        }
                        ShowKillableStatus("Cleaning selected files", "Removing only the checked folder contents reported by the scan.", "Safety backups were created before deletion.", "Cleanup operation").Allow();
                        return Task.Factory.StartNew<JunkCleanResult>(delegate { return JunkCleanerService.CleanSelected(t.Result); }, CancellationToken.None).ContinueWith<bool>(delegate(Task<JunkCleanResult> c)
                        {
                            ShowKillableStatus("Choose cleanup outcome", c.Result.Files.ToString("N0") + " files and " + JunkCleanerService.FormatBytes(c.Result.Bytes) + " were removed from field-supported locations. Backup is attached for later folder clean.", "Some Windows-busy files may still be in use; run again after signing out.", "Cleanup result").Allow();
                            return true;
                        }, TaskScheduler.FromCurrentSynchronizationContext());
                    }, TaskScheduler.FromCurrentSynchronizationContext()).Unwrap().ContinueWith(delegate(Task<bool> cleanup)
                    {
                        bool ok = cleanup.Result;
                        if (ok)
                        {
                            _lastJunkScan = null;
                            detail.Text = "Folder cleanup completed. Confirm the final destructive choice in the backup dialog.";
                            renderResults.Invoke();
                        }
                        return ok;
                    }, TaskScheduler.FromCurrentSynchronizationContext());
                }, CancellationToken.None, TaskContinuationOptions.OnlyOnRanToCompletion, TaskScheduler.FromCurrentSynchronizationContext()).Unwrap();
            };
            // While a scan runs, the scan button is its Stop button.
            CancellationTokenSource activeScan = null;
            // The Stop check comes before the _cleanupOperationRunning check.
            // SetCleanupOperationState marks the operation as running for the scan itself, so with
            // the order swapped a Stop click would be ignored.
            scan.Click += delegate
            {
                if (activeScan != null)
                {
                    activeScan.Cancel();
                    return;
                }
                if (_cleanupOperationRunning)
                {
                    return;
                }
                // A normal scan is refused while the Deep progress strip is still showing after a
                // successful Deep result.
                if (_lastDeepCleanupScan != null && _lastDeepCleanupScan.Success && deepProgress.Visible)
                {
                    ShowError("Finish the deep component scan first to avoid competing with Windows maintenance.");
                    return;
                }
                // Old rows, the stored result and the Deep choice are cleared before scanning, so
                // the metrics show the empty state until the new result arrives.
                grid.Rows.Clear();
                _lastJunkScan = null;
                _deepCleanupSelected = false;
                refreshSelection.Invoke();
                detail.Text = "Normal scan model: temp, downloads, shader/image caches plus Chrome/Edge/Firefox/Brave/Opera/Opera GX/Vivaldi/Yandex profiles and app caches. Privacy data stays off.";
                SetCleanupOperationState(true, scan, deep, clean, grid, selectAll);
                CancellationTokenSource cts = new CancellationTokenSource();
                activeScan = cts;
                // SetCleanupOperationState has just disabled this button. It is re-enabled and
                // restyled so it can act as Stop.
                scan.Enabled = true;
                scan.Text = "Stop scan";
                scan.BackColor = Theme.Danger;
                scan.ForeColor = Color.White;
                clean.Enabled = false;
                KillableStatusDialog status = ShowKillableStatus("Analyzing Windows cleanup", "Checking temporary files, WER/CBS/update logs and all modified browser profiles.", "No files will be removed while this analysis is running.");
                // The progress callback is ignored and recent files are excluded. The token goes
                // to both StartNew and the scan. A cancel before the task starts leaves it
                // Canceled with no Result, which is why the stopped branch checks RanToCompletion
                // before reading it.
                Task.Factory.StartNew<JunkScanResult>(delegate
                {
                    return JunkCleanerService.ScanJunkFiles(delegate(string _) { }, cts.Token, false);
                }, cts.Token).ContinueWith(delegate(Task<JunkScanResult> t)
                {
                    // Runs on the UI thread. Clearing activeScan first means the next click starts
                    // a fresh scan instead of cancelling.
                    activeScan = null;
                    scan.Text = "Scan again";
                    UseNeutralButton(scan, Theme.Primary, Color.White);
                    if (cts.IsCancellationRequested)
                    {
                        // The rows found before the stop stay listed.
                        if (t.Status == TaskStatus.RanToCompletion)
                        {
                            _lastJunkScan = t.Result;
                            renderResults.Invoke();
                        }
                        // The running-scan dialog is closed before the stopped notice opens.
                        status.Close();
                        ShowKillableStatus("Scan stopped", "No files were removed.", "Temporary files remain unchanged on disk while this window is open.", "Cleanup scan").Allow();
                        detail.Text = "Scan stopped.";
                    }
                    else if (!status.WaitForCompletion())
                    {
                        detail.Text = "Windows status was busy. You can run Scan again after it remains stable.";
                    }
                    else if (t.Exception != null)
                    {
                        detail.Text = "Windows status could not be completed.";
                    }
                    else
                    {
                        _lastJunkScan = t.Result;
                        renderResults.Invoke();
                    }
                    // Every branch ends here, which releases the running state and recomputes the
                    // Clean button.
                    SetCleanupOperationState(false, scan, deep, clean, grid, selectAll);
                    refreshSelection.Invoke();
                }, TaskScheduler.FromCurrentSynchronizationContext());
            };
            // Runs the Windows component check. The previous Deep row and the stored normal rows
            // are re-rendered before the grid is locked. The running state, activeScan and the
            // progress strip are then set up as for a normal scan.
            deep.Click += delegate
            {
                if (_cleanupOperationRunning)
                {
                    return;
                }
                grid.Rows.Clear();
                _deepCleanupSelected = true;
                detail.Text = "Deep scan datasets: optional software, WER report queue plus safe prefetch/tray/shell caches with exact recursive totals and unknown-match skips. Unchecked privacy data stays off; Deep physical rows do not contribute to selected trust counters.";
                renderResults.Invoke();
                SetCleanupOperationState(true, scan, deep, clean, grid, selectAll);
                // Sharing activeScan lets the Scan button stop the Deep scan too. The token
                // reaches only StartNew, not the check itself. Once the check is running, the
                // continuation waits for it and then discards its result.
                CancellationTokenSource deepCts = new CancellationTokenSource();
                activeScan = deepCts;
                scan.Enabled = true;
                scan.Text = "Stop scan";
                scan.BackColor = Theme.Danger;
                scan.ForeColor = Color.White;
                deep.Enabled = false;
                clean.Enabled = false;
                deepProgress.Visible = true;
                // The pulse starts just left of the track so it slides in from the edge.
                deepProgressPosition = -deepPulse.Width;
                deepPulse.Left = deepProgressPosition;
                deepPulse.BackColor = Theme.Cyan;
                deepTimer.Start();
                ShowKillableStatus("Deep Windows scan", "A DISM component-store analysis can take several minutes. PC Booster Pro is waiting quietly while its calculated estimate is gathered.", "The scan is finding only packages Windows itself reports as cleanup-eligible.");
                Task<DeepCleanupResult> deepTask = Task.Factory.StartNew<DeepCleanupResult>(delegate
                {
                    return JunkCleanerService.CheckWindowsCleanup();
                }, deepCts.Token);
                deepTask.ContinueWith(delegate(Task<DeepCleanupResult> t)
                {
                    activeScan = null;
                    scan.Text = "Scan again";
                    UseNeutralButton(scan, Theme.Primary, Color.White);
                    // A stopped Deep scan leaves the previous _lastDeepCleanupScan untouched.
                    if (deepCts.IsCancellationRequested)
                    {
                        detail.Text = "Deep scan stopped.";
                    }
                    else if (t.Exception != null)
                    {
                        // A fault is stored as an unsuccessful result. AddDeepCleanupRow and
                        // UpdateCleanupMetrics skip unsuccessful results, so no Deep row appears
                        // and the Deep metric shows the dash.
                        _lastDeepCleanupScan = new DeepCleanupResult();
                        _lastDeepCleanupScan.Success = false;
                        _lastDeepCleanupScan.Message = "Windows status could not be completed.";
                        renderResults.Invoke();
                    }
                    else
                    {
                        _lastDeepCleanupScan = t.Result;
                        renderResults.Invoke();
                    }
                    // The strip and the timer stop on every branch, including a stopped scan.
                    deepProgress.Visible = false;
                    deepTimer.Stop();
                    SetCleanupOperationState(false, scan, deep, clean, grid, selectAll);
                    refreshSelection.Invoke();
                }, TaskScheduler.FromCurrentSynchronizationContext());
            };
            // Runs the chosen cleanup as one chain on the UI context: a backup of the normal
            // items, then the folder cleanup, then the Windows component step. The final
            // continuation clears the running flag whichever step ended the chain.
            clean.Click += delegate
            {
                if (_cleanupOperationRunning)
                {
                    return;
                }
                _cleanupOperationRunning = true;
                SetCleanupOperationState(true, scan, deep, clean, grid, selectAll);

                // Stays null when no file row is checked; the later steps treat null and empty
                // alike.
                List<JunkFileItem> selectedNormalItems = null;
                foreach (DataGridViewRow row in grid.Rows)
                {
                    JunkFileItem selectedItem = row.Tag as JunkFileItem;
                    if (selectedItem == null || !(row.Cells[0].Value is bool) || !(bool)row.Cells[0].Value)
                    {
                        continue;
                    }
                    if (selectedNormalItems == null)
                    {
                        selectedNormalItems = new List<JunkFileItem>();
                    }
                    selectedNormalItems.Add(selectedItem);
                }

                // The Deep step needs the flag, the row's check and an actionable last result
                // (successful, cleanup needed, no restart pending). The loop stops at the first
                // Deep row.
                bool deepRequested = false;
                foreach (DataGridViewRow row in grid.Rows)
                {
                    if (!ReferenceEquals(row.Tag, DeepCleanupRowMarker) || !(row.Cells[0].Value is bool))
                    {
                        continue;
                    }
                    deepRequested = _deepCleanupSelected && (bool)row.Cells[0].Value && _lastDeepCleanupScan != null && _lastDeepCleanupScan.Success && _lastDeepCleanupScan.CleanupNeeded && !_lastDeepCleanupScan.RebootRequired;
                    break;
                }

                KillableStatusDialog backupStatus = ShowKillableStatus("Creating safety backups", "Copying checked cleanup items to C:\\PCBoosterPro\\JunkBackup.", "The source folders have not been modified.");
                // With no normal items no backup is made. A completed task returns a successful
                // result with IsCreated false, so the chain goes straight on to the Windows step.
                // Otherwise CreateBackup receives the whole last scan, while CleanSelected later
                // receives only the checked items.
                Task<JunkBackupResult> backupTask = (selectedNormalItems == null || selectedNormalItems.Count == 0)
                    ? Task.Factory.StartNew<JunkBackupResult>(delegate
                    {
                        JunkBackupResult empty = new JunkBackupResult();
                        empty.Success = true;
                        empty.IsCreated = false;
                        return empty;
                    }, CancellationToken.None)
                    : Task.Factory.StartNew<JunkBackupResult>(delegate
                    {
                        return JunkCleanerService.CreateBackup(_lastJunkScan);
                    }, CancellationToken.None);

                backupTask.ContinueWith<Task<bool>>(delegate(Task<JunkBackupResult> b)
                {
                    // A failed backup stops the chain before any file is touched, and so does a
                    // backup notice the user stopped while the backup ran.
                    if (b.Exception != null || !b.Result.Success)
                    {
                        backupStatus.Close();
                        string message = b.Exception != null ? b.Exception.Flatten().Message : "The safety backup did not complete.";
                        ShowKillableStatus("Backup incomplete", "Unable to create safeties backups. No files were removed.", message, "Cleanup warning").Allow();
                        return Task.FromResult(false);
                    }

                    // Even after a successful backup, a dialog the user stopped ends the chain
                    // before anything is deleted.
                    if (!backupStatus.WaitForCompletion())
                    {
                        return Task.FromResult(false);
                    }
                    backupStatus.Close();

                    // The wording depends on whether both a folder cleanup and a Deep step are
                    // queued. With no normal items it announces that the Windows step starts now.
                    ShowKillableStatus(
                        (deepRequested && selectedNormalItems != null && selectedNormalItems.Count != 0) ? "Next choice: clean PC files" : "Ready to run deeper analysis",
                        "Your safety backup is attached to both the normal folder cleanup and Deep scan steps.",
                        (deepRequested && selectedNormalItems != null && selectedNormalItems.Count != 0) ? "Folder cleanup is waiting. Deep analysis starts only if you accept its final destructive prompt." : "No folder cleanup was queued in this click, so Deep analysis will start now.",
                        "Cleanup backup").Allow();

                    if (selectedNormalItems != null && selectedNormalItems.Count != 0)
                    {
                        KillableStatusDialog cleaningStatus = ShowKillableStatus("Cleaning selected files", "Removing only the checked folder contents reported by the scan.", "Safety backups were created before deletion.");
                        if (!cleaningStatus.WaitForCompletion())
                        {
                            return Task.FromResult(false);
                        }
                        cleaningStatus.Close();
                        List<JunkFileItem> itemsToClean = selectedNormalItems;
                        // The files are deleted and the locations rescanned on the thread pool, so
                        // the window stays responsive; the results are shown back on the UI thread.
                        JunkScanResult remaining = null;
                        return Task.Factory.StartNew<JunkCleanResult>(delegate
                        {
                            JunkCleanResult cleaned = JunkCleanerService.CleanSelected(_lastJunkScan, itemsToClean);
                            // The locations are scanned again after cleaning so the grid shows
                            // what is left. The field is assigned on the pool thread and read in
                            // the continuation, which runs only after this task has finished.
                            remaining = itemsToClean.Count == 0 ? null : JunkCleanerService.ScanJunkFiles(delegate(string _) { }, CancellationToken.None, false);
                            return cleaned;
                        }, CancellationToken.None).ContinueWith<Task<bool>>(delegate(Task<JunkCleanResult> c)
                        {
                            JunkCleanResult result = c.Result;
                            bool hadNormalFailures = result.Errors > 0 || !result.Success;
                            // The Windows step follows only when Deep was requested, at least one
                            // file was removed, and the cleanup reported success with no errors.
                            // If no file was removed, the chain ends here and the Deep row is
                            // rendered again for a later click.
                            bool dependentOperationNeeded = deepRequested && result.Files > 0L && !hadNormalFailures;

                            // The rescan result replaces the old scan, so removed items drop out
                            // of the grid.
                            _lastJunkScan = remaining;
                            renderResults.Invoke();

                            bool resultInformational = result.Success && !dependentOperationNeeded;
                            // Title choice: success with no pending Windows step gives 'Cleanup
                            // completed' as an information dialog. Errors or an unsuccessful
                            // result give the warnings title. Success with a pending Windows step
                            // gives 'Cleanup result' as a warning-style dialog.
                            string resultTitle = resultInformational ? "Cleanup completed" : hadNormalFailures ? "Cleanup finished with warnings" : "Cleanup result";
                            string dependencyNote = !hadNormalFailures && result.Files == 0L && deepRequested ? " Windows components are still reviewable in Deep scan below." : dependentOperationNeeded ? " Windows components are still reviewable in Deep scan below." : string.Empty;
                            ShowKillableStatus(resultTitle, result.Files.ToString("N0") + " files and " + JunkCleanerService.FormatBytes(result.Bytes) + " were removed from selected cleanup locations.", "Backup was created first. " + result.Message + dependencyNote + (dependentOperationNeeded ? " Reply to continue with Deep scan, or Stop to leave Windows components unchanged." : string.Empty), resultInformational ? CompletionKind.Information : CompletionKind.Warning).Allow();

                            if (!dependentOperationNeeded)
                            {
                                // The bool only reports the outcome; the final continuation
                                // releases the page without reading it.
                                return Task.FromResult(hadNormalFailures);
                            }
                            KillableStatusDialog deepScanStatus = ShowKillableStatus("Deep scan required", "The selected folder cleanup finished. Deep scan is next and may remove inactive Windows component/old-log data Windows currently recommends.", "A single DISM analysis will run now. No Windows component or log files are deleted until Deep scan is closed.", "Windows Update cleanup");
                            Task<DeepCleanupResult> dependentDeepTask = Task.Factory.StartNew<DeepCleanupResult>(
                                delegate
                                {
                                    // The same call the no-folder path uses when Deep is
                                    // requested, here run after the folder cleanup.
                                    return WindowsDeepCleanupService.RunElevated(null);
                                }, CancellationToken.None);
                            return dependentDeepTask.ContinueWith<bool>(
                                delegate(Task<DeepCleanupResult> d)
                                {
                                    // The status dialog is told the task has ended before
                                    // WaitForCompletion is checked. A fault is stored as an
                                    // unsuccessful result, which hides the Deep row.
                                    deepScanStatus.NotifyCompletion();
                                    if (d.Exception != null)
                                    {
                                        _lastDeepCleanupScan = new DeepCleanupResult();
                                        _lastDeepCleanupScan.Success = false;
                                        _lastDeepCleanupScan.Message = "Windows status could not be completed.";
                                        renderResults.Invoke();
                                        return false;
                                    }

                                    // A stopped dialog, a missing or failed result, or nothing to
                                    // clean all end here. The result is stored and its outcome
                                    // shown; a null result shows nothing, because
                                    // ShowDeepCleanupOutcome ignores null.
                                    if (!deepScanStatus.WaitForCompletion() || d.Result == null || !d.Result.Success || !d.Result.CleanupNeeded)
                                    {
                                        _lastDeepCleanupScan = d.Result;
                                        renderResults.Invoke();
                                        ShowDeepCleanupOutcome(d.Result);
                                        return false;
                                    }

                                    _lastDeepCleanupScan = d.Result;
                                    renderResults.Invoke();
                                    // The message varies with the estimate and with a pending
                                    // restart. The returned bool is true only for a successful
                                    // result that still needs cleanup and has no restart pending.
                                    string estimate = d.Result.EstimatedCandidateBytes > 0L ? " Up to " + JunkCleanerService.FormatBytes(d.Result.EstimatedCandidateBytes) + " is requested only from Windows' CBS module." : " Windows reports cleanup possible; the final size is calculated by Windows during cleanup.";
                                    string restartNote = d.Result.RebootRequired ? " A restart is pending before Windows can safely shrink servicing data." : string.Empty;
                                    ShowKillableStatus("Deep scan complete", "Windows can safely release component residue.", "Estimate is approximate and index-adjusted." + estimate + " One-time Microsoft tool prompt is expected." + restartNote, "Windows Update cleanup").Allow();
                                    return d.Result != null && d.Result.Success && d.Result.CleanupNeeded && !d.Result.RebootRequired;
                                }, TaskScheduler.FromCurrentSynchronizationContext());
                        }, TaskScheduler.FromCurrentSynchronizationContext()).Unwrap();
                    }

                    // Reached when no normal items were checked. Without a Deep request this is a
                    // read-only CheckWindowsCleanup that only refreshes the Deep row.
                    KillableStatusDialog deepStatus = ShowKillableStatus("Checking Windows cleanup", "Asking Windows Update cleanup tool whether removable component packages are waiting.", "This read-only check does not modify the PC.");
                    // With the Deep row checked, the Windows component cleanup itself runs.
                    Task<DeepCleanupResult> syncDeepTask = Task.Factory.StartNew<DeepCleanupResult>(delegate
                    {
                        return deepRequested ? WindowsDeepCleanupService.RunElevated(null) : JunkCleanerService.CheckWindowsCleanup();
                    }, CancellationToken.None);
                    return syncDeepTask.ContinueWith<bool>(delegate(Task<DeepCleanupResult> d)
                    {
                        if (d.Exception != null)
                        {
                            deepStatus.Close();
                            _lastDeepCleanupScan = new DeepCleanupResult();
                            _lastDeepCleanupScan.Success = false;
                            _lastDeepCleanupScan.Message = "Windows status could not be completed.";
                            renderResults.Invoke();
                            return false;
                        }

                        // A stopped dialog leaves _lastDeepCleanupScan unchanged.
                        if (!deepStatus.WaitForCompletion())
                        {
                            return false;
                        }
                        deepStatus.Close();
                        _lastDeepCleanupScan = d.Result;
                        renderResults.Invoke();
                        // The outcome dialog appears only after an actual cleanup; a plain check
                        // just updates the row.
                        if (deepRequested)
                        {
                            ShowDeepCleanupOutcome(d.Result);
                        }
                        return false;
                    }, TaskScheduler.FromCurrentSynchronizationContext());
                }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.FromCurrentSynchronizationContext()).Unwrap().ContinueWith(delegate(Task<bool> res)
                {
                    _cleanupOperationRunning = false;
                    SetCleanupOperationState(false, scan, deep, clean, grid, selectAll);
                    refreshSelection.Invoke();
                }, TaskScheduler.FromCurrentSynchronizationContext());
            };
            // A refresher registered under the 'clean' key; its body matches the block that runs
            // when the page is built.
            _reviewRefreshers["clean"] = new Action(delegate
            {
                if (_lastJunkScan != null || (_lastDeepCleanupScan != null && _lastDeepCleanupScan.Success))
                {
                    renderResults.Invoke();
                    detail.Text = BuildCleanupResultSummary(true);
                    if (_lastJunkScan != null)
                    {
                        scan.Text = "Scan again";
                    }
                }
            });
            // A rebuilt page shows the results kept in the form fields. The summary is rewritten
            // only when there is a normal scan or a successful Deep result, and the Scan label
            // changes only when a normal scan exists.
            if (_lastJunkScan != null || (_lastDeepCleanupScan != null && _lastDeepCleanupScan.Success))
            {
                renderResults.Invoke();
                detail.Text = BuildCleanupResultSummary(true);
                if (_lastJunkScan != null)
                {
                    scan.Text = "Scan again";
                }
            }
            return page;
        }

        /// <summary>
        /// Adds one normal-scan row whose check comes from item.Selected and whose Tag is the item,
        /// which is how refreshSelection and the clean handler find it. The Modified column shows
        /// local time in the short 'g' form, with the full 'F' form in the tooltip.
        /// </summary>
        private static void AddCleanupFileRow(DataGridView results, JunkFileItem item)
        {
            int rowIndex = results.Rows.Add(item.Selected, "Normal scan", item.Category, item.Path, JunkCleanerService.FormatBytes(item.Size), item.ModifiedUtc.ToLocalTime().ToString("g"));
            DataGridViewRow row = results.Rows[rowIndex];
            row.Tag = item;
            row.Cells[1].Style.ForeColor = Theme.PrimaryDark;
            row.Cells[1].Style.Font = Theme.UiSemibold;
            row.Cells[2].ToolTipText = item.Category;
            row.Cells[3].ToolTipText = item.Path;
            row.Cells[5].ToolTipText = item.ModifiedUtc.ToLocalTime().ToString("F");
        }

        /// <summary>
        /// Clean is always disabled here, and refreshSelection decides afterwards whether it comes
        /// back. IsDisposed checks let continuations finish after the page has been torn down.
        /// </summary>
        /// <summary>
        /// Shows the verified outcome of a Deep cleanup; after a success the Deep row is no longer
        /// selected, so it is not run again by accident.
        /// </summary>
        private void ShowDeepCleanupOutcome(DeepCleanupResult result)
        {
            // A null result shows nothing and leaves the Deep flag alone.
            if (result == null) return;
            if (result.Success) _deepCleanupSelected = false;
            ShowCompletion(result.Success ? "Deep cleanup complete" : "Nothing was removed", result.Message, result.Success ? CompletionKind.Success : CompletionKind.Information);
        }

        private void SetCleanupOperationState(bool running, Button scan, Button deep, Button clean, DataGridView results, LinkLabel selectAll)
        {
            // Disabling the grid blocks checkbox edits while an operation runs. Scan, Deep, the
            // grid and the link are enabled again when running is false.
            _cleanupOperationRunning = running;
            if (scan != null && !scan.IsDisposed) scan.Enabled = !running;
            if (deep != null && !deep.IsDisposed) deep.Enabled = !running;
            if (clean != null && !clean.IsDisposed) clean.Enabled = false;
            if (results != null && !results.IsDisposed) results.Enabled = !running;
            if (selectAll != null && !selectAll.IsDisposed) selectAll.Enabled = !running;
        }

        /// <summary>
        /// Adds the single Deep row, and only for a successful Deep result; a failed or missing
        /// result adds no row.
        /// </summary>
        private void AddDeepCleanupRow(DataGridView results)
        {
            if (_lastDeepCleanupScan == null || !_lastDeepCleanupScan.Success)
            {
                return;
            }
            bool candidate = _lastDeepCleanupScan.CleanupNeeded;
            bool selectable = candidate && !_lastDeepCleanupScan.RebootRequired;
            // Size text, in order: a pending restart gives 'Restart pending'. Otherwise a needed
            // cleanup gives 'Up to' plus the size when there is an estimate, or 'Windows
            // calculates' when there is none. No cleanup gives '0 B'.
            string size = _lastDeepCleanupScan.RebootRequired ? "Restart pending" : candidate ? _lastDeepCleanupScan.EstimatedCandidateBytes > 0L ? "Up to " + JunkCleanerService.FormatBytes(_lastDeepCleanupScan.EstimatedCandidateBytes) : "Windows calculates" : "0 B";
            List<string> logCandidates = new List<string>();
            string detail;
            if (_lastDeepCleanupScan.ReclaimablePackages > 0)
            {
                logCandidates.Add(_lastDeepCleanupScan.ReclaimablePackages.ToString("N0") + " packages");
            }
            if (_lastDeepCleanupScan.OldLogFiles > 0)
            {
                logCandidates.Add(_lastDeepCleanupScan.OldLogFiles.ToString("N0") + " old logs");
            }
            // With 3 reclaimable packages and 12 old logs, the detail reads '3 packages • 12 old
            // logs • approval required'. A needed cleanup with neither count gives 'Cleanup
            // recommended • approval required'.
            detail = _lastDeepCleanupScan.RebootRequired ? "Restart Windows, then run Deep scan again" : candidate ? (logCandidates.Count > 0 ? string.Join(" • ", logCandidates.ToArray()) + " • approval required" : "Cleanup recommended • approval required") : "No component residue or old archives";
            // The row is checked only when it is selectable and _deepCleanupSelected is set. A
            // restart-pending or nothing-to-clean row is added unchecked.
            int rowIndex = results.Rows.Add(selectable && _deepCleanupSelected, "Deep scan", "Windows Update + old logs", "Component store + all allowlisted archived Windows diagnostics", size, detail);
            DataGridViewRow row = results.Rows[rowIndex];
            row.Tag = DeepCleanupRowMarker;
            // A non-selectable row cannot be checked by hand; Select all checks the row only when
            // it is actionable.
            row.Cells[0].ReadOnly = !selectable;
            row.DefaultCellStyle.BackColor = Color.FromArgb(235, 251, 249);
            row.DefaultCellStyle.SelectionBackColor = Color.FromArgb(210, 244, 241);
            row.Cells[1].Style.ForeColor = Theme.Cyan;
            row.Cells[1].Style.Font = Theme.UiSemibold;
            row.Cells[2].ToolTipText = "Protected Windows Update components plus all allowlisted archived event, servicing, error-report and crash diagnostics";
            row.Cells[3].ToolTipText = "Components use Microsoft DISM; active Event Logs, current servicing logs and WinSxS files are never deleted directly";
            row.Cells[4].ToolTipText = _lastDeepCleanupScan.EstimatedCandidateBytes > 0L ? "Upper-bound component data plus exact old-log size. DISM determines what component data is safe to reclaim." : "Windows determines the actual cleanable amount during servicing.";
            row.Cells[5].ToolTipText = detail;
        }

        /// <summary>
        /// Shows scan totals rather than the selection. Deep order of precedence: no successful
        /// result gives the dash, and no cleanup needed gives '0 B' even if a restart is pending.
        /// After that, a pending restart gives 'Restart', and otherwise the estimate is shown, or
        /// 'Varies' when it is zero.
        /// </summary>
        private void UpdateCleanupMetrics(Label normalBytes, Label normalFiles, Label deepBytes)
        {
            normalBytes.Text = _lastJunkScan == null ? "—" : JunkCleanerService.FormatBytes(_lastJunkScan.Bytes);
            normalFiles.Text = _lastJunkScan == null ? "0" : _lastJunkScan.Files.ToString("N0");
            if (_lastDeepCleanupScan == null || !_lastDeepCleanupScan.Success)
            {
                deepBytes.Text = "—";
                return;
            }
            if (!_lastDeepCleanupScan.CleanupNeeded)
            {
                deepBytes.Text = "0 B";
                return;
            }
            if (_lastDeepCleanupScan.RebootRequired)
            {
                deepBytes.Text = "Restart";
                return;
            }
            deepBytes.Text = _lastDeepCleanupScan.EstimatedCandidateBytes > 0L ? JunkCleanerService.FormatBytes(_lastDeepCleanupScan.EstimatedCandidateBytes) : "Varies";
        }

        /// <summary>
        /// Joins the available parts with bullets. For example: 'Normal: 42 files • size • 3
        /// categories • privacy data unchecked • result retained until next completed scan', with
        /// the size as FormatBytes renders it.
        /// </summary>
        private string BuildCleanupResultSummary(bool retained)
        {
            List<string> parts = new List<string>();
            if (_lastJunkScan != null)
            {
                // Categories are counted case-insensitively, so 'Temp' and 'temp' count as one.
                HashSet<string> categories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (JunkFileItem item in _lastJunkScan.Items)
                {
                    categories.Add(item.Category);
                }
                parts.Add("Normal: " + _lastJunkScan.Files.ToString("N0") + " files • " + JunkCleanerService.FormatBytes(_lastJunkScan.Bytes) + " • " + categories.Count.ToString("N0") + " categories");
            }
            if (_lastDeepCleanupScan != null && _lastDeepCleanupScan.Success)
            {
                if (!_lastDeepCleanupScan.CleanupNeeded)
                {
                    parts.Add("Deep: no component residue or old Windows archives");
                }
                else if (_lastDeepCleanupScan.EstimatedCandidateBytes > 0L)
                {
                    parts.Add("Deep: up to " + JunkCleanerService.FormatBytes(_lastDeepCleanupScan.EstimatedCandidateBytes) + " component/old-log data; DISM finalizes component savings");
                }
                else
                {
                    parts.Add("Deep: residue found; Windows finalizes size during cleanup");
                }
            }
            if (_lastJunkScan != null)
            {
                parts.Add("privacy data unchecked");
            }
            if (retained)
            {
                parts.Add("result retained until next completed scan");
            }
            // With no normal scan, no successful Deep result and retained false, no part is added
            // and the fallback text is returned. With retained true, the retention note alone is
            // returned.
            return parts.Count == 0 ? "No completed scan yet" : string.Join(" • ", parts.ToArray());
        }

        /// <summary>
        /// Returns the registry page. A cancellable read-only scan fills the grid, Fix repairs the
        /// checked findings after confirmation, and Restore rolls back the latest backup. Results
        /// live in _lastRegistryScan, so a rebuilt page redraws them.
        /// </summary>
        private Control BuildRegistryHealthPage()
        {
            Panel page = CreateStandardPage("REGISTRY HEALTH", "Repair orphaned references, safely.", "Scans only high-confidence invalid startup commands, stale compatibility settings, orphaned startup state and broken App Paths. Every fix is reviewed and backed up; this tool does not promise a speed increase.");
            CardPanel summary = new CardPanel();
            summary.SetBounds(0, 126, 880, 150);
            summary.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            page.Controls.Add(summary);
            Label issuesMetric = Theme.CreateLabel("0", new Font("Segoe UI Semibold", 23F), Theme.Ink, true);
            issuesMetric.Name = "RegistryIssuesMetric";
            issuesMetric.Location = new Point(24, 14);
            summary.Controls.Add(issuesMetric);
            Label issueCaption = Theme.CreateLabel("HIGH-CONFIDENCE ISSUES", new Font("Segoe UI Semibold", 8F), Theme.Muted, true);
            issueCaption.Location = new Point(26, 55);
            summary.Controls.Add(issueCaption);
            Label selectedMetric = Theme.CreateLabel("0", new Font("Segoe UI Semibold", 23F), Theme.Primary, true);
            selectedMetric.Name = "RegistrySelectedMetric";
            selectedMetric.Location = new Point(250, 14);
            summary.Controls.Add(selectedMetric);
            Label selectedCaption = Theme.CreateLabel("SELECTED TO FIX", new Font("Segoe UI Semibold", 8F), Theme.Muted, true);
            selectedCaption.Location = new Point(252, 55);
            summary.Controls.Add(selectedCaption);
            // The backup label and the Restore button are set from LatestBackupPath once, when the
            // page is built. After that only a repair changes Restore.
            Label backupMetric = Theme.CreateLabel(RegistryHealthService.LatestBackupPath() == null ? "None yet" : "Ready", new Font("Segoe UI Semibold", 16F), Theme.Success, true);
            backupMetric.Name = "RegistryBackupMetric";
            backupMetric.Location = new Point(452, 22);
            summary.Controls.Add(backupMetric);
            Label backupCaption = Theme.CreateLabel("LATEST RESTORE BACKUP", new Font("Segoe UI Semibold", 8F), Theme.Muted, true);
            backupCaption.Location = new Point(454, 55);
            summary.Controls.Add(backupCaption);
            Label policy = Theme.CreateLabel("✓  Conservative allowlist • exact-value recheck • automatic backup before changes", Theme.UiSmall, Theme.Success, false);
            // The line ends before the Scan action; a longer rendering is cut with an ellipsis.
            policy.SetBounds(24, 107, 400, 20); policy.AutoEllipsis = true;
            summary.Controls.Add(policy);

            Button scan = Theme.CreateButton("Scan registry", Theme.Primary, Color.White, 138, 42);
            scan.Name = "RegistryScanAction";
            scan.Location = new Point(432, 92);
            summary.Controls.Add(scan);
            Theme.Round(scan, 9);
            Button fix = Theme.CreateButton("Fix selected", Theme.Cyan, Color.White, 138, 42);
            fix.Name = "RegistryFixAction";
            fix.Location = new Point(580, 92);
            fix.Enabled = false;
            fix.BackColor = Theme.Button;
            fix.ForeColor = Theme.Muted;
            summary.Controls.Add(fix);
            Theme.Round(fix, 9);
            Button restore = Theme.CreateButton("Restore backup", Color.White, Theme.Primary, 138, 42);
            restore.Name = "RegistryRestoreAction";
            restore.FlatAppearance.BorderColor = Theme.Border;
            restore.FlatAppearance.BorderSize = 1;
            restore.Location = new Point(728, 92);
            restore.Enabled = RegistryHealthService.LatestBackupPath() != null;
            summary.Controls.Add(restore);
            Theme.Round(restore, 9);

            DataGridView grid = CreateGrid();
            grid.Name = "RegistryResultsGrid";
            grid.SetBounds(0, 292, 880, 308);
            grid.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
            grid.ReadOnly = false;
            // The checkbox column has weight 6, against 20, 13, 22 and 39 for the text columns.
            DataGridViewCheckBoxColumn check = new DataGridViewCheckBoxColumn();
            check.Name = "Selected";
            check.HeaderText = string.Empty;
            check.FillWeight = 6F;
            grid.Columns.Add(check);
            grid.Columns.Add("Category", "Finding");
            grid.Columns.Add("Scope", "Scope");
            grid.Columns.Add("Item", "Registry item");
            grid.Columns.Add("Detail", "Why it is safe to review");
            grid.Columns[1].FillWeight = 20F;
            grid.Columns[2].FillWeight = 13F;
            grid.Columns[3].FillWeight = 22F;
            grid.Columns[4].FillWeight = 39F;
            for (int i = 1; i < grid.Columns.Count; i++)
            {
                grid.Columns[i].ReadOnly = true;
            }

            page.Controls.Add(grid);
            Label status = Theme.CreateLabel("Run a read-only scan. Nothing is changed until you review, select and confirm.", Theme.UiSmall, Theme.Muted, true);
            status.Name = "RegistryStatus";
            status.AutoSize = false;
            status.AutoEllipsis = true;
            status.SetBounds(2, 616, 870, 24);
            page.Controls.Add(status);
            // Counts the checked fix-target rows. Fix is enabled only when the count is above zero
            // and the last scan succeeded.
            Action updateSelection = new Action(delegate
            {
                int selected = 0;
                foreach (DataGridViewRow row in grid.Rows)
                {
                    if (row.Tag is RegistryFixTarget && row.Cells[0].Value is bool && (bool)row.Cells[0].Value) selected++;
                }
                selectedMetric.Text = selected.ToString("N0");
                bool enabled = selected > 0 && _lastRegistryScan != null && _lastRegistryScan.Success;
                fix.Enabled = enabled;
                fix.Text = enabled ? "Fix selected" : "No selection";
                fix.BackColor = enabled ? Theme.Cyan : Theme.Button;
                fix.ForeColor = enabled ? Color.White : Theme.Muted;
            });

            // Rebuilds the rows from the last scan's findings, with the issue count taken from
            // CleanupCount. The status line is rewritten only when a scan result exists, so a
            // stopped or failed message set beforehand stays visible.
            Action renderResults = new Action(delegate
            {
                grid.Rows.Clear();
                if (_lastRegistryScan != null)
                {
                    for (int i = 0; i < _lastRegistryScan.Findings.Count; i++)
                    {
                        AddRegistryHealthRow(grid, _lastRegistryScan.Findings[i]);
                    }
                }
                if (grid.Rows.Count > 0)
                {
                    grid.FirstDisplayedScrollingRowIndex = 0;
                    grid.ClearSelection();
                }
                issuesMetric.Text = _lastRegistryScan == null ? "0" : _lastRegistryScan.CleanupCount.ToString("N0");
                updateSelection.Invoke();
                if (_lastRegistryScan != null)
                {
                    ShowRegistryScanStatus(status, _lastRegistryScan);
                }
            });

            // Commits checkbox edits at once so CellValueChanged fires on the click itself.
            grid.CurrentCellDirtyStateChanged += delegate { if (grid.IsCurrentCellDirty) grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
            grid.CellValueChanged += delegate(object sender, DataGridViewCellEventArgs e)
            {
                if (e.RowIndex >= 0 && grid.Rows[e.RowIndex].Tag is RegistryFixTarget && e.ColumnIndex == 0)
                {
                    updateSelection.Invoke();
                }
            };
            // Stops the grid from throwing its data-error exception for cell values it cannot
            // handle.
            grid.DataError += delegate(object sender, DataGridViewDataErrorEventArgs args) { args.ThrowException = false; };
            page.Resize += delegate
            {
                grid.Width = GetWorkspaceWidth(page);
                // The grid keeps at least 278 px and leaves 34 px for the status line. On a 700 px
                // page the grid gets 700 − 292 − 34 = 374 px and the status line sits at 700 − 24
                // − 6 = 670.
                grid.Height = Math.Max(278, page.ClientSize.Height - grid.Top - 34);
                status.Top = page.ClientSize.Height - status.Height - 6;
            };
            // Acts as a toggle: a click while a scan runs cancels it and returns a completed task.
            // The cancellation source is kept in a form field so the page's Disposed handler can
            // cancel it too.
            Func<Task> scanNow = new Func<Task>(delegate
            {
                if (_registryScanCancellation != null)
                {
                    _registryScanCancellation.Cancel();
                    return Task.FromResult(true);
                }
                grid.Rows.Clear();
                _lastRegistryScan = null;
                updateSelection.Invoke();
                status.Text = "Analyzing PCBoosterPro startup items and validating referenced paths…";
                scan.Text = "Stop scan";
                scan.BackColor = Theme.Danger;
                scan.ForeColor = Color.White;
                fix.Enabled = false;
                CancellationTokenSource cancellation = new CancellationTokenSource();
                _registryScanCancellation = cancellation;
                ShowKillableStatus("Scanning registry", "Checking startup commands, compatibility settings, AppInit_DLLs, startup approval state and App Paths.", "No registry values will be changed during this scan.");
                return Task.Factory.StartNew<RegistryScanResult>(delegate
                {
                    return RegistryHealthService.Scan(cancellation.Token);
                }, cancellation.Token).ContinueWith(delegate(Task<RegistryScanResult> t)
                {
                    // Cleared first so the next click starts a new scan. On stop or failure,
                    // _lastRegistryScan stays null from the reset above, so the re-render shows an
                    // empty grid.
                    _registryScanCancellation = null;
                    scan.Text = "Scan registry";
                    UseNeutralButton(scan, Theme.Primary, Color.White);
                    if (cancellation.IsCancellationRequested)
                    {
                        status.Text = "Registry scan stopped.";
                    }
                    else if (t.Exception != null)
                    {
                        status.Text = "Registry scan failed safely. No registry values were changed.";
                    }
                    else
                    {
                        _lastRegistryScan = t.Result;
                    }
                    renderResults.Invoke();
                    if (cancellation.IsCancellationRequested)
                    {
                        ShowKillableStatus("Scan stopped", "No registry values were changed.", "Normal application behavior was not affected.", "Registry health scan").Allow();
                    }
                    else if (t.Exception != null)
                    {
                        ShowKillableStatus("Registry scan unavailable", "PC Booster Pro could not complete this registry scan safely.", "No registry values were changed.", "Registry health scan").Allow();
                    }
                    else
                    {
                        // Uses 'was' for exactly one finding and the plural form otherwise.
                        ShowKillableStatus("Review ready", t.Result.Findings.Count.ToString("N0") + " high-confidence item" + (t.Result.Findings.Count == 1 ? " was" : "s were") + " found.", "Nothing changes until you review, select and confirm. A backup is always created first.");
                    }
                }, TaskScheduler.FromCurrentSynchronizationContext());
            });
            scan.Click += delegate { scanNow.Invoke(); };
            // Collects the checked fix targets, asks for confirmation, then repairs on the thread
            // pool. The result is saved to the report and to the activity history before the
            // dialog is shown.
            fix.Click += delegate
            {
                List<RegistryFixTarget> selected = new List<RegistryFixTarget>();
                foreach (DataGridViewRow row in grid.Rows)
                {
                    RegistryFixTarget target = row.Tag as RegistryFixTarget;
                    if (target != null && row.Cells[0].Value is bool && (bool)row.Cells[0].Value) selected.Add(target);
                }
                if (selected.Count == 0)
                {
                    ShowError("Select at least one registry issue to fix.");
                    return;
                }
                // The confirmation text gives the selection count with 'item' or 'items';
                // declining returns before anything runs.
                if (!ConfirmDialog.Confirm(this, "Fix registry health issues", "Repair the " + selected.Count.ToString("N0") + " selected registry item" + (selected.Count == 1 ? "" : "s") + "?", "PC Booster Pro always creates a .reg backup first. Repair removes only the verified invalid/orphaned target and does not remove a controlling policy, app executable, or unknown third-party entry.", "Repair selected", Theme.Success, null)) return;
                DateTime started = DateTime.UtcNow;
                ShowKillableStatus("Repairing registry health", "Backing up selected registry keys and applying exact-value checks.", "Normal registry changes will run with your current user account.");
                // The activity detail is built from the selection before the task starts, so it
                // records what was requested.
                string selectedSummary = "Manager=Registry;Mode=Registry;Targets=Allowlisted Windows registry locations;Detail=" + BuildRegistryOperatorSummary(selected, false);
                CancellationTokenSource cancelToken = new CancellationTokenSource();
                Task.Factory.StartNew<RegistryFixResult>(delegate
                {
                    return RegistryHealthService.FixSelected(selected, false);
                }, cancelToken.Token).ContinueWith(delegate(Task<RegistryFixResult> done)
                {
                    if (done.Exception != null)
                    {
                        // A fault is logged as a failed activity with one error, and nothing else
                        // on the page changes.
                        SaveRegistryActivity(started, new RegistryFixResult { Success = false, Errors = 1, Message = "Registry repair could not be completed safely." }, "Registry health repair");
                        ShowKillableStatus("Repair unavailable", "PC Booster Pro could not apply the registry repair safely.", "No additional values were changed after this warning.", "Registry health repair").Allow();
                        return;
                    }
                    SaveRegistryHealthReport(started, done.Result, "Registry health repair");
                    SaveRegistryActivityResult(started, done.Result, "Registry health repair", selectedSummary);
                    string information = done.Result.Success
                        ? done.Result.Fixed.ToString("N0") + " item" + (done.Result.Fixed == 1 ? "" : "s") + " repaired. " + done.Result.Message
                        : "Repair did not complete.";
                    ShowKillableStatus(done.Result.Success ? "Registry repaired" : "Repair not completed", information, "Normal registry access was blocked before the action. " + done.Result.Message, done.Result.Success ? "Registry health repair" : "Registry fixes needed").Allow();
                    // After a repair the old findings are dropped, so the grid stays empty until
                    // the next scan.
                    _lastRegistryScan = null;
                    renderResults.Invoke();
                    if (restore != null)
                    {
                        // Restore follows the repair's success flag.
                        restore.Enabled = done.Result.Success;
                        restore.BackColor = done.Result.Success ? Theme.Primary : Theme.Button;
                        restore.ForeColor = done.Result.Success ? Color.White : Theme.Muted;
                    }
                }, TaskScheduler.FromCurrentSynchronizationContext());
            };
            // The latest backup path is read again at click time, so a backup written by a repair
            // after the page was built is found.
            restore.Click += delegate
            {
                string backup = RegistryHealthService.LatestBackupPath();
                if (backup == null)
                {
                    ShowError("No registry health backup is available yet.");
                    return;
                }
                // A declined confirmation returns before any task starts.
                if (!ConfirmDialog.Confirm(this, "Restore registry backup", "Restore the latest registry health backup?", "The backup overwrites the same value names available in " + Path.GetFileName(backup) + ". PC Booster Pro would create a normal restore backup first, but normal accounts can restore only their own HKEY_CURRENT_USER backup.", "Restore backup", Theme.Primary, null)) return;
                DateTime restoreStarted = DateTime.UtcNow;
                CancellationTokenSource restoreCancel = new CancellationTokenSource();
                ShowKillableStatus("Restoring registry backup", "Restoring any hierarchical rollback block exported by Windows and asking for administrator approval only when HKLM protection requires it.", "Your restore archive was already verified before this action began.");
                string restoreSummary = "Manager=Registry;Mode=Registry;Targets=Allowlisted Windows registry locations;Detail=Rollback=" + Path.GetFileName(backup);
                Task.Factory.StartNew<RegistryFixResult>(delegate
                {
                    return RegistryHealthService.RestoreLatestBackup();
                }, restoreCancel.Token).ContinueWith(delegate(Task<RegistryFixResult> done)
                {
                    if (done.Exception != null)
                    {
                        SaveRegistryActivity(restoreStarted, new RegistryFixResult { Success = false, Errors = 1, Message = "Registry rollback could not be completed." }, "Registry health rollback");
                        ShowKillableStatus("Restore unavailable", "PC Booster Pro could not restore the selected registry backup safely.", "Any value that was not changed is still covered by Normal registry access.", "Registry health rollback restore").Allow();
                    }
                    else if (done.Result.Success)
                    {
                        // Only a successful restore clears the scan result and writes the health
                        // report; a failed one records the activity only.
                        _lastRegistryScan = null;
                        renderResults.Invoke();
                        SaveRegistryHealthReport(restoreStarted, done.Result, "Registry health rollback");
                        SaveRegistryActivityResult(restoreStarted, done.Result, "Registry health rollback", restoreSummary);
                        ShowKillableStatus("Registry restored", done.Result.Message, "Restart applications if Windows still reports unchanged behavior.").Allow();
                    }
                    else
                    {
                        SaveRegistryActivityResult(restoreStarted, done.Result, "Registry health rollback", restoreSummary);
                        ShowKillableStatus("Restore not completed", done.Result.Message, "Normal registry values were left unchanged.", "Registry health rollback restore").Allow();
                    }
                }, TaskScheduler.FromCurrentSynchronizationContext());
            };
            // Cancels a scan that is still running when the page is torn down.
            page.Disposed += delegate
            {
                if (_registryScanCancellation != null) _registryScanCancellation.Cancel();
            };
            // A rebuilt page redraws the last retained registry scan.
            if (_lastRegistryScan != null) renderResults.Invoke();
            return page;
        }

        /// <summary>
        /// Records a registry action in the activity history; preview mode and a null result record
        /// nothing. Status is 'Completed' only with zero errors, and the backup path is appended to
        /// the detail when one is present.
        /// </summary>
        private void SaveRegistryActivity(DateTime startedUtc, RegistryFixResult result, string operation)
        {
            if (_previewMode || result == null) return;
            try
            {
                AutomationService.SaveActivity(
                    new ActivityRecord
                    {
                        Id = Guid.NewGuid().ToString("N"), ProfileName = operation,
                        Mode = "Registry", Targets = "Allowlisted Windows registry locations",
                        StartedUtc = startedUtc,
                        CompletedUtc = DateTime.UtcNow, Success = result.Success,
                        Status = result.Errors == 0 ? "Completed" : "Partly completed",
                        Files = result.Fixed, Errors = result.Errors,
                        Detail = result.Message + (string.IsNullOrWhiteSpace(result.BackupPath) ? string.Empty : " Backup: " + result.BackupPath)
                    });
                // The reports page is dropped from the cache so it is built again with this
                // record.
                DiscardCachedPage("reports");
            }
            catch
            {
                // History is informational and must not overshadow the registry result.
            }
        }

        /// <summary>
        /// Returns the apps page. Installed apps are read once, synchronously, when the page is
        /// built, and each row keeps its InstalledApp in Tag for the uninstall actions.
        /// </summary>
        private Control BuildAppsPage()
        {
            Panel page = CreateStandardPage("APP MANAGER", "Installed apps, under control.", "Review installed desktop software and launch its registered uninstaller.");
            CardPanel actionBar = new CardPanel();
            actionBar.SetBounds(0, 126, 880, 74);
            actionBar.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            page.Controls.Add(actionBar);
            Label appCount = Theme.CreateLabel("Loading installed applications…", Theme.UiSemibold, Theme.Ink, true);
            appCount.AutoSize = false;
            appCount.AutoEllipsis = true;
            appCount.SetBounds(22, 25, 500, 24);
            actionBar.Controls.Add(appCount);
            Button uninstall = Theme.CreateButton("Select an app", Theme.Danger, Color.White, 172, 42);
            uninstall.Name = "AppUninstallAction";
            uninstall.Location = new Point(684, 16);
            uninstall.Enabled = false;
            uninstall.BackColor = Theme.Button;
            uninstall.ForeColor = Theme.Muted;
            actionBar.Controls.Add(uninstall);
            Theme.Round(uninstall, 9);
            DataGridView grid = CreateGrid();
            grid.SetBounds(0, 216, 880, 418);
            grid.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
            grid.Columns.Add("Name", "Application");
            grid.Columns.Add("Publisher", "Publisher");
            grid.Columns.Add("Version", "Version");
            page.Controls.Add(grid);
            List<InstalledApp> apps = SystemToolsService.GetInstalledApps();
            foreach (InstalledApp app in apps)
            {
                int k = grid.Rows.Add(app.Name, app.Publisher, app.Version);
                grid.Rows[k].Tag = app;
            }
            appCount.Text = apps.Count.ToString("N0") + " installed apps  •  Select a row to manage";
            // With no row selected at start, Uninstall stays in its disabled 'Select an app' state
            // until the user picks a row.
            grid.ClearSelection();
            page.Resize += delegate
            {
                int width = GetWorkspaceWidth(page);
                actionBar.Width = width;
                // Uninstall stays pinned 22 px from the right edge, and the count label takes the
                // space before it. At 880 px the button sits at 880 − 172 − 22 = 686, and the
                // label gets max(180, 686 − 44) = 642 px. The grid keeps at least 220 px of
                // height.
                uninstall.Location = new Point(width - uninstall.Width - 22, 16);
                appCount.Width = Math.Max(180, uninstall.Left - 44);
                grid.Size = new Size(width, Math.Max(220, page.ClientSize.Height - 216));
            };
            // Uninstall is enabled only when the selected row's app has a non-blank
            // UninstallCommand. The button text tells apart no selection, a usable app and an app
            // without an uninstall command.
            Action updateAppAction = new Action(() => {
                InstalledApp selected = grid.SelectedRows.Count == 0 ? null : grid.SelectedRows[0].Tag as InstalledApp;
                uninstall.Enabled = selected != null && !string.IsNullOrWhiteSpace(selected.UninstallCommand);
                uninstall.Text = selected == null ? "Select an app" : uninstall.Enabled ? "Uninstall selected" : "No uninstall action";
                uninstall.BackColor = uninstall.Enabled ? Theme.Danger : Theme.Button;
                uninstall.ForeColor = uninstall.Enabled ? Color.White : Theme.Muted;
            });
            // Asks for confirmation, then starts the registered uninstaller. Any exception from
            // starting it is shown as an error instead of escaping the handler.
            Action openUninstaller = new Action(() => {
                if (grid.SelectedRows.Count == 0) return;
                InstalledApp selected = grid.SelectedRows[0].Tag as InstalledApp;
                if (selected == null) return;
                if (!ConfirmDialog.Confirm(this, "App manager", "Uninstall " + selected.Name + "?", "PC Booster Pro will launch the application's registered uninstaller. Review its prompts before continuing.", "Open uninstaller", Theme.Danger, null)) return;
                try
                {
                    SystemToolsService.RunUninstaller(selected);
                    ShowCompletion("Uninstaller opened", selected.Name + " is now ready for your review in its registered installer.", CompletionKind.Information);
                }
                catch (Exception exception) { ShowError(exception.Message); }
            });
            grid.SelectionChanged += delegate { updateAppAction(); };
            // A header double-click gives row index −1 and is ignored.
            grid.CellDoubleClick += delegate(object sender, DataGridViewCellEventArgs args) { if (args.RowIndex >= 0) openUninstaller(); };
            uninstall.Click += delegate { openUninstaller(); };
            return page;
        }
    }
}
