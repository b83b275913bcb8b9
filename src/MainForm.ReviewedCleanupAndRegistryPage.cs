/*
 * Two pieces of the main window live here: the cleanup page's handler that removes reviewed junk
 * files and can also run an elevated Windows component cleanup, and the builder for the registry
 * page. Both follow the same pattern: read what the user checked in a grid, confirm once, lock the
 * controls, run the work on a thread-pool thread with Task.Run, then refresh the cached scan and
 * the grid before unlocking in a finally block. The cleanup handler shares state with the owning
 * form through its cached junk scan, its cached deep scan and the deep-cleanup selection flag. The
 * registry closures share the form fields _registryOperationRunning, _registryScanCancellation and
 * _lastRegistryScan. The registry scan button starts a scan or cancels one depending on whether a
 * cancellation source exists.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RaldaLia.PCBoosterPro
{
    internal sealed partial class MainForm : Form
    {
        private sealed partial class CleanupPageScope
        {
            /// <summary>
            /// Declared async void, so it is a fire-and-forget UI handler that reports its own
            /// errors. It runs the file cleanup first, then the deep cleanup, and both share one
            /// confirmation and one locked-controls period.
            /// </summary>
            private async void CleanReviewedJunkAsync()
            {
                // Re-entry guard. The flag is raised through SetCleanupOperationState below, so a
                // second click during a running cleanup does nothing.
                if (owner._cleanupOperationRunning)
                {
                    return;
                }
                List<string> selectedPaths = new List<string>();
                long selectedBytes = 0L;
                // A row counts only if its first cell, the checkbox, converts to true and its Tag
                // holds a JunkFileItem. Example: two checked rows of 1,024 and 2,048 bytes give
                // two paths and selectedBytes of 3,072.
                foreach (DataGridViewRow row in this.results.Rows)
                {
                    if (Convert.ToBoolean(row.Cells[0].Value) && row.Tag is JunkFileItem item)
                    {
                        selectedPaths.Add(item.Path);
                        selectedBytes += item.Size;
                    }
                }
                // Deep work is included only when the user picked it, a deep scan result is
                // cached, and that scan reported cleanup as needed. The null test runs before
                // CleanupNeeded is read.
                bool includeDeepCleanup = owner._deepCleanupSelected && owner._lastDeepCleanupScan != null && owner._lastDeepCleanupScan.CleanupNeeded;
                // With no files and no deep work the method returns quietly, before any dialog or
                // control change.
                if (selectedPaths.Count == 0 && !includeDeepCleanup)
                {
                    return;
                }
                // The file part of the summary is empty when only deep cleanup is included, so the
                // sentence then starts with the deep detail.
                string selectedSummary = selectedPaths.Count > 0 ? ((selectedPaths.Count.ToString("N0") + " selected temporary, cache and explicitly selected privacy files (" + JunkCleanerService.FormatBytes(selectedBytes)) + ")") : string.Empty;
                if (includeDeepCleanup)
                {
                    // The connector is added only when a file part precedes it, so a deep-only
                    // summary has no leading ", plus ".
                    if (selectedSummary.Length > 0)
                    {
                        selectedSummary += ", plus ";
                    }
                    List<string> detail = new List<string>();
                    if (owner._lastDeepCleanupScan.ReclaimablePackages > 0)
                    {
                        detail.Add(owner._lastDeepCleanupScan.ReclaimablePackages.ToString("N0") + " superseded compressed Windows component packages");
                    }
                    if (owner._lastDeepCleanupScan.OldLogFiles > 0)
                    {
                        detail.Add(owner._lastDeepCleanupScan.OldLogFiles.ToString("N0") + " allowlisted archived Windows diagnostic files");
                    }
                    // Fallback wording when the deep scan asked for cleanup but reported zero
                    // packages and zero old log files.
                    if (detail.Count == 0)
                    {
                        detail.Add("the Windows component residue found by Deep scan");
                    }
                    selectedSummary += string.Join(" plus ", detail.ToArray());
                }
                // Declining here leaves everything untouched, because no control has been locked
                // yet.
                if (!ConfirmDialog.Confirm(owner, "Reviewed cleanup", "Clean the reviewed items?", "Remove " + selectedSummary + "? Close browsers for the most complete cleanup. Locked files will be skipped. Active Windows Event Logs and current servicing logs are never deleted. Windows components are handled only by DISM—WinSxS is never deleted directly—and administrator approval is required for protected cleanup.", "Clean reviewed items", Theme.Primary))
                {
                    return;
                }
                // Locks the scan, deep, clean, results and select-all controls through the owner.
                // The finally block makes the matching call with false, so every exit past this
                // point, including the early return for a disposed page, unlocks them.
                owner.SetCleanupOperationState(true, this.scan, this.deep, this.clean, this.results, this.selectAll);
                this.clean.Text = "Cleaning…";
                // The progress bar starts at position 0 and is driven by deepTimer until the
                // finally block stops it.
                this.deepProgress.Visible = true;
                this.deepProgressPosition = 0;
                this.deepTimer.Start();
                JunkScanResult ordinaryResult = null;
                DeepCleanupResult deepResult = null;
                try
                {
                    if (selectedPaths.Count > 0)
                    {
                        this.detail.Text = "Cleaning reviewed temporary, application and browser items…";
                        // Uses the options of the last junk scan when one is cached, otherwise the
                        // default safe set, so deletion applies the same options that produced the
                        // list. The default token means this step cannot be cancelled from here.
                        ordinaryResult = await Task.Run(delegate
                        {
                            JunkCleanupOptions cleanupOptions = owner._lastJunkScan?.Options ?? JunkCleanupOptions.DefaultSafe;
                            return JunkCleanerService.Clean(selectedPaths, token: default(CancellationToken), options: cleanupOptions);
                        });
                        // Every row that is still checked is dimmed right after cleaning, whatever
                        // the per-file outcome. The grid is rebuilt later by renderResults.
                        foreach (DataGridViewRow item in this.results.Rows)
                        {
                            if (Convert.ToBoolean(item.Cells[0].Value))
                            {
                                item.DefaultCellStyle.ForeColor = Theme.Muted;
                            }
                        }
                    }
                    if (includeDeepCleanup)
                    {
                        this.detail.Text = "Cleaning reviewed Windows Update residue and old archived logs safely…";
                        // The callback is handed to RunElevated, which runs on a thread-pool
                        // thread, so each message is posted to the UI thread with BeginInvoke. The
                        // page is checked before posting and again inside the posted delegate,
                        // because it can close in between. A failed post is ignored, so a progress
                        // update never stops the cleanup.
                        Action<string> report = delegate (string value)
                        {
                            if (!this.page.IsDisposed && this.page.IsHandleCreated)
                            {
                                try
                                {
                                    this.page.BeginInvoke((Action)delegate
                                    {
                                        if (!this.page.IsDisposed)
                                        {
                                            this.detail.Text = value;
                                        }
                                    });
                                }
                                catch (Exception)
                                {
                                }
                            }
                        };
                        deepResult = await Task.Run(() => WindowsDeepCleanupService.RunElevated(report));
                        // On success the cached deep scan is kept only if residue remains, which
                        // leaves it as the pending deep work, and the selection flag is cleared.
                        // On failure both stay as they were, so the deep cleanup can be chosen
                        // again.
                        if (deepResult.Success)
                        {
                            owner._lastDeepCleanupScan = (deepResult.CleanupNeeded ? deepResult : null);
                            owner._deepCleanupSelected = false;
                        }
                    }
                    // If the page closed during the awaits, result handling is skipped. The
                    // finally block still runs and releases the owner's operation state.
                    if (this.page.IsDisposed)
                    {
                        return;
                    }
                    List<string> messages = new List<string>();
                    if (ordinaryResult != null)
                    {
                        // Prunes the cached scan, matching paths case-insensitively, then
                        // recomputes Files and Bytes from what is left. Example: items of 100, 200
                        // and 300 bytes, with the 200-byte path in the result, leave Files 2 and
                        // Bytes 400. Paths missing from the result's Paths stay cached.
                        if (owner._lastJunkScan != null && ordinaryResult.Paths.Count > 0)
                        {
                            HashSet<string> removed = new HashSet<string>(ordinaryResult.Paths, StringComparer.OrdinalIgnoreCase);
                            owner._lastJunkScan.Items.RemoveAll((JunkFileItem item) => removed.Contains(item.Path));
                            owner._lastJunkScan.Paths.RemoveAll((string path) => removed.Contains(path));
                            owner._lastJunkScan.Files = owner._lastJunkScan.Items.Count;
                            owner._lastJunkScan.Bytes = 0L;
                            foreach (JunkFileItem remaining in owner._lastJunkScan.Items)
                            {
                                owner._lastJunkScan.Bytes += remaining.Size;
                            }
                        }
                        // Reports the file count and reclaimed bytes. The error count is appended
                        // only when it is non-zero.
                        messages.Add(ordinaryResult.Files.ToString("N0") + " files removed • " + JunkCleanerService.FormatBytes(ordinaryResult.Bytes) + " reclaimed" + ((ordinaryResult.Errors.Count == 0) ? string.Empty : (" • " + ordinaryResult.Errors.Count + " locked skipped")));
                    }
                    if (deepResult != null && deepResult.Success)
                    {
                        messages.Add(deepResult.Message);
                    }
                    // The grid is redrawn from the pruned cache before the final status is chosen.
                    this.renderResults();
                    // Four outcomes: the deep step was cancelled, the deep step failed, the deep
                    // step succeeded with residue remaining, or anything else, which includes
                    // file-only runs. When file cleanup also produced a message, it is placed
                    // before the deep message.
                    if (deepResult != null && !deepResult.Success)
                    {
                        if (deepResult.Cancelled)
                        {
                            this.detail.Text = ((messages.Count > 0) ? "File cleanup complete • Windows component cleanup cancelled" : "Cleanup cancelled • No servicing changes were made");
                            owner.ShowCompletion((messages.Count > 0) ? "Cleanup partly complete" : "Cleanup cancelled", ((messages.Count > 0) ? (string.Join(" • ", messages.ToArray()) + " • ") : string.Empty) + deepResult.Message, CompletionKind.Information);
                        }
                        else
                        {
                            this.detail.Text = ((messages.Count > 0) ? "File cleanup complete • Windows component cleanup needs attention" : "Windows component cleanup could not complete");
                            owner.ShowError(((messages.Count > 0) ? (string.Join(" • ", messages.ToArray()) + Environment.NewLine) : string.Empty) + deepResult.Message);
                        }
                    }
                    else if (deepResult != null && deepResult.Success && deepResult.CleanupNeeded)
                    {
                        // RebootRequired chooses between the restart wording and the
                        // items-remaining wording. Both are shown as information, not success.
                        this.detail.Text = (deepResult.RebootRequired ? "Cleanup completed • Restart Windows, then run Deep scan again" : "Cleanup completed • Post-clean verification retained remaining protected or pending residue");
                        owner.ShowCompletion(deepResult.RebootRequired ? "Restart required to finish" : "Cleanup completed with items remaining", string.Join(" • ", messages.ToArray()), CompletionKind.Information);
                    }
                    else
                    {
                        this.detail.Text = "Cleanup complete • " + string.Join(" • ", messages.ToArray());
                        owner.ShowCompletion("Cleanup complete", string.Join(" • ", messages.ToArray()));
                    }
                }
                catch (Exception ex)
                {
                    // Catches exceptions from either cleanup step or from result handling. No
                    // partial-success text is shown on this path.
                    owner.ShowError(ex.Message);
                }
                finally
                {
                    // The owner's operation state is released before the disposal check, so it
                    // resets even when the page is gone. Timer, progress bar, deep button text and
                    // selection-dependent state are restored only on a live page.
                    owner.SetCleanupOperationState(false, this.scan, this.deep, this.clean, this.results, this.selectAll);
                    if (!this.page.IsDisposed)
                    {
                        this.deepTimer.Stop();
                        this.deepProgress.Visible = false;
                        this.deep.Text = "Deep scan";
                        this.refreshSelection();
                    }
                }
            }
        }

        /// <summary>
        /// The controls and closures are declared as null locals first, so the closures can capture
        /// controls that are created further down. None of the closures may run before those
        /// controls are assigned; the first call is renderResults at the end of the method.
        /// </summary>
        private Control BuildRegistryPage()
        {
            Panel page = null;
            CardPanel summary = null;
            Label issuesMetric = null;
            Label selectedMetric = null;
            Label selectedCaption = null;
            Label backupMetric = null;
            Label backupCaption = null;
            Label policy = null;
            Button scan = null;
            Button fix = null;
            Button restore = null;
            DataGridView grid = null;
            Label status = null;
            Action updateSelection = null;
            Action renderResults = null;
            Func<Task> scanNow = null;
            // Copies each row's checkbox into its finding's Selected property, so the next
            // renderResults restores the checks, and counts the checked rows. A null cell value
            // counts as unchecked. Example: three checked rows with no operation running give an
            // enabled cyan "Fix 3 selected".
            updateSelection = delegate
            {
                int selectedCount = 0;
                RegistryFixTarget issue;
                bool selected;
                foreach (DataGridViewRow row in grid.Rows)
                {
                    issue = (row.Tag as RegistryFixTarget);
                    selected = Convert.ToBoolean(row.Cells[0].Value ?? false);
                    if (issue != null)
                    {
                        issue.Selected = selected;
                    }
                    if (selected)
                    {
                        selectedCount++;
                    }
                }
                selectedMetric.Text = selectedCount.ToString("N0");
                fix.Enabled = selectedCount > 0 && !this._registryOperationRunning;
                fix.BackColor = (fix.Enabled ? Theme.Cyan : Theme.Button);
                fix.ForeColor = (fix.Enabled ? Color.White : Theme.Muted);
                fix.Text = ((selectedCount == 0) ? "Select findings" : ("Fix " + selectedCount.ToString("N0") + " selected"));
            };
            // Rebuilds the grid from _lastRegistryScan, seeding each checkbox from the finding's
            // Selected property and linking the row to the finding through Tag. Column indexes
            // follow the order in which the columns are added further down.
            renderResults = delegate
            {
                grid.Rows.Clear();
                int issueCount = (this._lastRegistryScan == null) ? 0 : this._lastRegistryScan.Findings.Count;
                issuesMetric.Text = issueCount.ToString("N0");
                if (this._lastRegistryScan != null)
                {
                    foreach (RegistryFixTarget issue in this._lastRegistryScan.Findings)
                    {
                        int index = grid.Rows.Add(issue.Selected, issue.Category, issue.Scope, issue.Item, issue.Detail);
                        DataGridViewRow row = grid.Rows[index];
                        row.Tag = issue;
                        // The Type cell uses the warning color when the scope starts with "All
                        // users" (ignoring case), and PrimaryDark otherwise.
                        row.Cells[1].Style.ForeColor = (issue.Scope.StartsWith("All users", StringComparison.OrdinalIgnoreCase) ? Theme.Warning : Theme.PrimaryDark);
                        row.Cells[1].Style.Font = Theme.UiSemibold;
                        // The Entry tooltip shows hive and key path, plus the value name when
                        // there is one.
                        row.Cells[3].ToolTipText = issue.Hive + "\\" + issue.KeyPath + (string.IsNullOrEmpty(issue.ValueName) ? string.Empty : ("  •  " + issue.ValueName));
                        row.Cells[4].ToolTipText = issue.Detail;
                    }
                }
                // Clears the row highlight, then recounts so the metric and the fix button match
                // the new rows.
                grid.ClearSelection();
                updateSelection();
                // Three status cases: no scan yet, a scan with no findings, or findings, whose
                // text comes from ShowRegistryScanStatus.
                if (this._lastRegistryScan == null)
                {
                    status.Text = "Run a read-only scan. Nothing is changed until you review, select and confirm.";
                }
                else if (issueCount == 0)
                {
                    status.Text = "No high-confidence orphaned entries were found. Windows-critical and ambiguous entries were left untouched.";
                }
                else
                {
                    ShowRegistryScanStatus(status, this._lastRegistryScan);
                }
            };
            // Creates the cancellation source and raises the running flag. The existence of that
            // source is what makes the scan button's handler cancel instead of starting a scan.
            // The scan button stays enabled as "Stop scan" while fix, restore and the grid are
            // locked.
            scanNow = async () =>
            {
                if (this._registryOperationRunning)
                {
                    return;
                }
                this._registryOperationRunning = true;
                this._registryScanCancellation = new CancellationTokenSource();
                CancellationToken token = this._registryScanCancellation.Token;
                scan.Text = "Stop scan";
                scan.BackColor = Theme.Danger;
                scan.Enabled = true;
                fix.Enabled = false;
                restore.Enabled = false;
                grid.Enabled = false;
                status.Text = "Scanning only allowlisted registry locations and checking local targets…";
                try
                {
                    try
                    {
                        // The token goes both to Task.Run and to Scan. A cancellation arrives as
                        // OperationCanceledException, which also covers TaskCanceledException, and
                        // leaves the previous cached scan in place.
                        RegistryScanResult registryScanResult = await Task.Run(() => RegistryHealthService.Scan(token), token);
                        this._lastRegistryScan = registryScanResult;
                        renderResults();
                        this.ShowCompletion("Registry scan complete", (registryScanResult.Findings.Count == 0) ? "No high-confidence orphaned entries were found. Nothing was changed." : (registryScanResult.Findings.Count.ToString("N0") + " high-confidence findings are ready for review. Nothing has been changed yet."), (registryScanResult.Findings.Count == 0) ? CompletionKind.Success : CompletionKind.Information);
                    }
                    catch (OperationCanceledException)
                    {
                        status.Text = "Registry scan stopped • no registry entries were changed.";
                        this.ShowCompletion("Registry scan stopped", "The read-only scan was cancelled safely. No registry entries were changed.", CompletionKind.Information);
                    }
                    catch (Exception ex)
                    {
                        status.Text = "Registry scan could not finish. No registry entries were changed.";
                        this.ShowError(ex.Message);
                    }
                }
                finally
                {
                    // The source is disposed and cleared on every exit, which switches the button
                    // handler back to starting scans. The running flag is cleared before the
                    // disposal check, so it resets even if the page has closed.
                    if (this._registryScanCancellation != null)
                    {
                        this._registryScanCancellation.Dispose();
                    }
                    this._registryScanCancellation = null;
                    this._registryOperationRunning = false;
                    if (!page.IsDisposed)
                    {
                        scan.Text = ((this._lastRegistryScan == null) ? "Scan registry" : "Scan again");
                        scan.BackColor = Theme.Primary;
                        scan.Enabled = true;
                        grid.Enabled = true;
                        // Restore availability is read from disk through LatestBackupPath, not
                        // taken from any in-memory state.
                        restore.Enabled = RegistryHealthService.LatestBackupPath() != null;
                        updateSelection();
                    }
                }
            };
            // One button with two roles. While a scan runs, a click requests cancellation and
            // disables the button, showing "Stopping…", until scanNow's finally block re-enables
            // it.
            EventHandler scanRegistry = async delegate (object sender, EventArgs args)
            {
                if (this._registryScanCancellation != null)
                {
                    this._registryScanCancellation.Cancel();
                    scan.Enabled = false;
                    scan.Text = "Stopping…";
                }
                else
                {
                    await scanNow();
                }
            };
            EventHandler fixSelectedRegistry = async delegate (object sender, EventArgs args)
            {
                // Only checked rows tagged with a finding are sent. With none selected, or with
                // another registry operation running, the click does nothing.
                List<RegistryFixTarget> selected = new List<RegistryFixTarget>();
                foreach (DataGridViewRow row in grid.Rows)
                {
                    if (Convert.ToBoolean(row.Cells[0].Value) && row.Tag is RegistryFixTarget issue)
                    {
                        selected.Add(issue);
                    }
                }
                if (selected.Count == 0 || this._registryOperationRunning)
                {
                    return;
                }
                if (!ConfirmDialog.Confirm(this, "Fix selected registry findings", "Back up and remove " + selected.Count.ToString("N0") + " reviewed registry findings?", "Only checked rows will change. PC Booster Pro exports the selected keys first and removes only the stale items shown on those rows. Do not continue unless you reviewed every selected row.", "Fix selected items", Theme.Cyan))
                {
                    return;
                }
                // Captured before the fix, so only a backup written during this operation gets its
                // attributes changed. An older file at the same path is left as it is.
                DateTime operationStart = DateTime.Now;
                this._registryOperationRunning = true;
                status.Text = "Waiting for Windows administrator approval…";
                fix.Enabled = false;
                scan.Enabled = false;
                restore.Enabled = false;
                grid.Enabled = false;
                try
                {
                    try
                    {
                        RegistryFixResult registryFixResult = await Task.Run(() => RegistryHealthService.FixSelected(selected, true));
                        // The failed path returns early, and the finally block still unlocks the
                        // page. The error dialog is suppressed only when the message equals the
                        // administrator-cancelled text, ignoring case.
                        if (!registryFixResult.Success)
                        {
                            status.Text = "Registry was not changed. Windows approval was cancelled or the fix could not be verified.";
                            if (!registryFixResult.Message.Equals("The administrator request was cancelled.", StringComparison.OrdinalIgnoreCase))
                            {
                                this.ShowError(registryFixResult.Message);
                            }
                            return;
                        }
                        string followupNote = " Follow-up verification is running after Windows finishes. No junk files or startup entries were changed in this step.";
                        // Hidden and System are added only when neither is already set. Any
                        // failure while reading or writing the attributes is ignored, so the fix
                        // still counts as done.
                        if (File.Exists(registryFixResult.BackupPath) && File.GetLastWriteTime(registryFixResult.BackupPath) >= operationStart)
                        {
                            try
                            {
                                FileAttributes attributes = File.GetAttributes(registryFixResult.BackupPath);
                                if ((attributes & (FileAttributes.Hidden | FileAttributes.System)) == 0)
                                {
                                    File.SetAttributes(registryFixResult.BackupPath, attributes | FileAttributes.Hidden | FileAttributes.System);
                                }
                            }
                            catch (Exception)
                            {
                            }
                        }
                        // Restore availability comes from this result's backup path; the finally
                        // block below reads it again from disk on every path.
                        restore.Enabled = !string.IsNullOrWhiteSpace(registryFixResult.BackupPath) && File.Exists(registryFixResult.BackupPath);
                        this.ShowCompletion("Registry cleanup complete", registryFixResult.Fixed.ToString("N0") + " selected stale entries were backed up and removed." + followupNote, CompletionKind.Success);
                        // The follow-up scan uses CancellationToken.None, and
                        // _registryOperationRunning is still raised, so nothing on the page can
                        // interrupt it. Its result replaces the cached scan.
                        RegistryScanResult followup = await Task.Run(() => RegistryHealthService.Scan(CancellationToken.None));
                        this._lastRegistryScan = followup;
                        renderResults();
                        this.ShowCompletion("Registry verification complete", followup.Findings.Count.ToString("N0") + " remaining high-confidence items remain for review. No additional entries were changed automatically.", (followup.Findings.Count == 0) ? CompletionKind.Success : CompletionKind.Information);
                    }
                    catch (Win32Exception exception)
                    {
                        status.Text = "Registry was not changed. Windows administrator approval was cancelled or denied.";
                        // This code treats native error 1223 as the approval prompt being
                        // cancelled and shows a plain message for it. Any other code shows the
                        // exception text.
                        this.ShowError(exception.NativeErrorCode == 1223 ? "Administrator approval was cancelled, so the registry was not changed." : exception.Message);
                    }
                    catch (Exception exception)
                    {
                        status.Text = "Registry cleanup stopped safely. Review the message and try again after restarting Windows if files are busy.";
                        this.ShowError(exception.Message + "\n\nTip: make sure PC Booster Pro is running, close other cleanup actions, then restart Windows once if Windows keeps a setup file busy.");
                    }
                }
                finally
                {
                    // The scan button is relabelled from the cache and restore is re-read from
                    // disk. The button color is not reset here, because this handler never
                    // recolors the scan button.
                    this._registryOperationRunning = false;
                    if (!page.IsDisposed)
                    {
                        scan.Text = ((this._lastRegistryScan == null) ? "Scan registry" : "Scan again");
                        scan.Enabled = true;
                        grid.Enabled = true;
                        restore.Enabled = RegistryHealthService.LatestBackupPath() != null;
                        updateSelection();
                    }
                }
            };
            EventHandler restoreRegistryBackup = async delegate (object sender, EventArgs args)
            {
                // The latest backup path is resolved before confirmation, so the dialog shows the
                // exact file that will be restored. The handler returns when there is no backup or
                // another operation is running.
                string backupPath = RegistryHealthService.LatestBackupPath();
                if (backupPath == null || this._registryOperationRunning)
                {
                    return;
                }
                if (!ConfirmDialog.Confirm(this, "Restore latest registry export", "Restore the latest cleanup backup?", "PC Booster Pro will ask Windows for administrator approval, then restore the latest safety export created before registry cleanup." + Environment.NewLine + Environment.NewLine + backupPath, "Restore backup", Theme.Primary))
                {
                    return;
                }
                this._registryOperationRunning = true;
                status.Text = "Waiting for Windows administrator approval…";
                fix.Enabled = false;
                scan.Enabled = false;
                restore.Enabled = false;
                grid.Enabled = false;
                try
                {
                    try
                    {
                        RegistryFixResult registryFixResult = await Task.Run(() => RegistryHealthService.RestoreLatestBackup());
                        if (registryFixResult.Success)
                        {
                            // The cached scan is dropped because the restored keys can make its
                            // findings stale, and the grid is emptied with it.
                            this._lastRegistryScan = null;
                            renderResults();
                            status.Text = "Latest registry backup restored.";
                            this.ShowCompletion("Registry backup restored", registryFixResult.Message + " Scan again for a fresh verification.", CompletionKind.Success);
                        }
                        else
                        {
                            status.Text = "Registry backup was not restored. Windows approval was cancelled or restore validation failed.";
                            this.ShowError(registryFixResult.Message);
                        }
                    }
                    catch (Win32Exception exception)
                    {
                        status.Text = "Registry backup was not restored. Windows administrator approval was cancelled or denied.";
                        this.ShowError(exception.NativeErrorCode == 1223 ? "Administrator approval was cancelled, so the registry backup was not restored." : exception.Message);
                    }
                    catch (Exception exception)
                    {
                        status.Text = "Registry backup could not be restored by PC Booster Pro.";
                        this.ShowError(exception.Message);
                    }
                }
                finally
                {
                    this._registryOperationRunning = false;
                    if (!page.IsDisposed)
                    {
                        // After a restore the label is always "Scan registry". On success the
                        // cache is null at this point anyway.
                        scan.Text = "Scan registry";
                        scan.Enabled = true;
                        grid.Enabled = true;
                        restore.Enabled = RegistryHealthService.LatestBackupPath() != null;
                        updateSelection();
                    }
                }
            };
            page = new Panel
            {
                Dock = DockStyle.Fill,
                BackColor = Theme.Canvas,
                AutoScroll = true
            };
            // The top padding of 86 leaves room for the icon, title and description, which are
            // placed at fixed coordinates inside the top-docked card.
            CardPanel heroCard = new CardPanel();
            heroCard.Dock = DockStyle.Top;
            heroCard.Padding = new Padding(24, 86, 24, 24);
            PictureBox heroIcon = new PictureBox();
            heroIcon.Image = BrandAssets.Logo;
            heroIcon.SizeMode = PictureBoxSizeMode.CenterImage;
            heroIcon.Size = new Size(76, 76);
            heroIcon.Location = new Point(26, 24);
            Label title = new Label();
            title.Text = "Registry Health Scanner & Fixer";
            title.Font = new Font(Theme.Ui.FontFamily, 24f, FontStyle.Bold);
            title.AutoSize = true;
            title.Left = 122;
            title.Top = 26;
            title.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            Label description = new Label();
            description.Text = "Review orphaned uninstall, shared-component, Startup Approved, Winsock and allowlisted per-user startup entries. Protected and ambiguous items are listed with reasons and handled with administrator approval only after your review.";
            description.Font = new Font(Theme.Ui.FontFamily, 9.5f);
            description.UseCompatibleTextRendering = true;
            description.ForeColor = Theme.Muted;
            description.Left = 122;
            description.Top = 58;
            description.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            Button learn = new Button();
            learn.Text = "Learn &more";
            learn.Left = 122;
            learn.Top = 82;
            learn.Width = 116;
            learn.Height = 32;
            learn.BackColor = Color.White;
            learn.Cursor = Cursors.Hand;
            learn.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            // Shows the same description text in a message box, using the title as its caption.
            learn.Click += delegate
            {
                MessageBox.Show(this, description.Text, title.Text);
            };
            heroCard.Controls.Add(heroIcon);
            heroCard.Controls.Add(title);
            heroCard.Controls.Add(description);
            heroCard.Controls.Add(learn);
            summary = new CardPanel();
            summary.Height = 78;
            summary.Left = 24;
            summary.Top = 178;
            summary.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            // AddDriverMetric returns the value label, and the cast shows its caption label stored
            // in Tag. The captions are kept so the resize handler can move them together with
            // their values. The x positions given here are only starting values.
            issuesMetric = AddDriverMetric(summary, 24, "0", "found");
            selectedMetric = AddDriverMetric(summary, 150, "0", "selected");
            selectedCaption = (Label)selectedMetric.Tag;
            backupMetric = AddDriverMetric(summary, 300, "0", "safety export");
            backupCaption = (Label)backupMetric.Tag;
            policy = new Label();
            policy.Text = "Ready • no changes made";
            policy.Font = new Font(Theme.Ui.FontFamily, 8.25f, FontStyle.Bold);
            policy.ForeColor = Theme.Cyan;
            policy.Left = 18;
            policy.Top = 18;
            policy.Height = 34;
            policy.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            scan = ActionButton("Scan registry", 114, Theme.Primary, scanRegistry);
            scan.Top = 92;
            scan.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // The fix button starts disabled and muted. Only updateSelection enables it, once rows
            // are checked.
            fix = ActionButton("Select findings", 132, Theme.Button, fixSelectedRegistry);
            fix.Top = 92;
            fix.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            fix.ForeColor = Theme.Muted;
            fix.Enabled = false;
            restore = ActionButton("Restore latest", 128, Theme.Primary, restoreRegistryBackup);
            restore.Top = 92;
            restore.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // The initial restore state comes from whether a backup file exists on disk.
            restore.Enabled = RegistryHealthService.LatestBackupPath() != null;
            CardPanel resultsCard = new CardPanel();
            resultsCard.SetBounds(24, 282, 740, 510);
            resultsCard.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            Label resultsTitle = new Label();
            resultsTitle.SetBounds(24, 22, 680, 24);
            resultsTitle.Text = "Candidate findings";
            resultsTitle.Font = new Font(Theme.Ui.FontFamily, 16f, FontStyle.Bold);
            resultsTitle.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            Label resultsInfo = new Label();
            resultsInfo.Text = "Findings include the registry location, value or subkey, risk level and exact reason. Tooltips show the full key/value path. Backup is saved locally before Windows asks for administrator approval.";
            resultsInfo.Font = new Font(Theme.Ui.FontFamily, 8.5f);
            resultsInfo.UseCompatibleTextRendering = true;
            resultsInfo.ForeColor = Theme.Muted;
            resultsInfo.SetBounds(24, 58, 680, 42);
            resultsInfo.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            // Users cannot add, delete or resize rows, and selection is single full-row. The
            // selection colors equal the normal white background and ink, so a selected row shows
            // no highlight.
            grid = new DataGridView();
            grid.SetBounds(24, 112, 692, 368);
            grid.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.AllowUserToResizeRows = false;
            grid.BackgroundColor = Color.White;
            grid.BorderStyle = BorderStyle.None;
            grid.CellBorderStyle = DataGridViewCellBorderStyle.Single;
            grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
            grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            grid.ColumnHeadersHeight = 42;
            grid.EnableHeadersVisualStyles = false;
            grid.RowHeadersVisible = false;
            grid.RowTemplate.Height = 64;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.MultiSelect = false;
            grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(247, 250, 253);
            grid.ColumnHeadersDefaultCellStyle.ForeColor = Theme.PrimaryDark;
            grid.ColumnHeadersDefaultCellStyle.Font = Theme.UiSemibold;
            grid.ColumnHeadersDefaultCellStyle.Padding = new Padding(8, 0, 8, 0);
            grid.DefaultCellStyle.Padding = new Padding(8, 6, 8, 6);
            grid.DefaultCellStyle.SelectionBackColor = Color.White;
            grid.DefaultCellStyle.SelectionForeColor = Theme.Ink;
            // Column order defines the cell indexes used elsewhere: 0 is the checkbox, 1 is Type,
            // which gets colored, and 3 and 4 carry tooltips. Only the checkbox column is
            // editable.
            DataGridViewCheckBoxColumn selectedColumn = new DataGridViewCheckBoxColumn();
            selectedColumn.HeaderText = "Fix";
            selectedColumn.Width = 64;
            selectedColumn.FillWeight = 7f;
            selectedColumn.MinimumWidth = 58;
            selectedColumn.SortMode = DataGridViewColumnSortMode.NotSortable;
            DataGridViewTextBoxColumn categoryColumn = new DataGridViewTextBoxColumn();
            categoryColumn.HeaderText = "Type";
            categoryColumn.Width = 126;
            categoryColumn.FillWeight = 14f;
            categoryColumn.MinimumWidth = 112;
            categoryColumn.ReadOnly = true;
            categoryColumn.SortMode = DataGridViewColumnSortMode.NotSortable;
            DataGridViewTextBoxColumn scopeColumn = new DataGridViewTextBoxColumn();
            scopeColumn.HeaderText = "Account";
            scopeColumn.Width = 136;
            scopeColumn.FillWeight = 10f;
            scopeColumn.MinimumWidth = 112;
            scopeColumn.ReadOnly = true;
            scopeColumn.SortMode = DataGridViewColumnSortMode.NotSortable;
            DataGridViewTextBoxColumn itemColumn = new DataGridViewTextBoxColumn();
            itemColumn.HeaderText = "Entry";
            itemColumn.Width = 220;
            itemColumn.FillWeight = 22f;
            itemColumn.MinimumWidth = 180;
            itemColumn.ReadOnly = true;
            itemColumn.SortMode = DataGridViewColumnSortMode.NotSortable;
            itemColumn.DefaultCellStyle.Font = new Font("Consolas", 8.5f);
            DataGridViewTextBoxColumn detailColumn = new DataGridViewTextBoxColumn();
            detailColumn.HeaderText = "Why flagged";
            detailColumn.FillWeight = 46f;
            detailColumn.MinimumWidth = 240;
            detailColumn.ReadOnly = true;
            detailColumn.SortMode = DataGridViewColumnSortMode.NotSortable;
            grid.Columns.AddRange(selectedColumn, categoryColumn, scopeColumn, itemColumn, detailColumn);
            // Committing as soon as the checkbox becomes dirty makes CellValueChanged fire on the
            // click itself instead of when the cell loses focus. The selection count therefore
            // updates immediately.
            grid.CurrentCellDirtyStateChanged += delegate
            {
                if (grid.IsCurrentCellDirty)
                {
                    grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
                }
            };
            grid.CellValueChanged += delegate(object sender, DataGridViewCellEventArgs args)
            {
                // Only data rows in the checkbox column trigger a recount. Header clicks and other
                // columns are ignored.
                if (args.RowIndex >= 0 && args.ColumnIndex == 0)
                {
                    updateSelection();
                }
            };
            // The initial text and bounds are temporary. renderResults replaces the text at the
            // end of this method, and the resize handler replaces the bounds.
            status = new Label();
            status.Text = "Run a read-only scan. Nothing is changed until you confirm a fix.";
            status.Font = new Font(Theme.Ui.FontFamily, 8.5f);
            status.UseCompatibleTextRendering = true;
            status.ForeColor = Theme.Muted;
            status.SetBounds(26, 968, 1508, 24);
            status.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            resultsCard.Controls.Add(resultsTitle);
            resultsCard.Controls.Add(resultsInfo);
            resultsCard.Controls.Add(grid);
            summary.Controls.Add(policy);
            page.Controls.Add(status);
            page.Controls.Add(restore);
            page.Controls.Add(fix);
            page.Controls.Add(scan);
            page.Controls.Add(summary);
            page.Controls.Add(resultsCard);
            page.Controls.Add(heroCard);
            // Lays the page out from the workspace width. The metrics are spaced by a third of it,
            // with a minimum of 150; for example, a width of 900 puts the selected metric at 300
            // and the backup metric at 600, each caption 2 pixels further right. The buttons are
            // placed right to left from the right edge, 10 pixels apart and clamped at 0. Grid
            // height is the page height minus 338, with a minimum of 180, and status sits 28
            // pixels above the bottom.
            page.Resize += delegate
            {
                int width = GetWorkspaceWidth(page);
                summary.Width = width;
                int metricWidth = Math.Max(150, width / 3);
                selectedMetric.Left = metricWidth;
                selectedCaption.Left = metricWidth + 2;
                backupMetric.Left = metricWidth * 2;
                backupCaption.Left = metricWidth * 2 + 2;
                restore.Location = new Point(Math.Max(0, width - restore.Width - 16), 92);
                fix.Location = new Point(Math.Max(0, restore.Left - fix.Width - 10), 92);
                scan.Location = new Point(Math.Max(0, fix.Left - scan.Width - 10), 92);
                policy.Width = Math.Max(170, scan.Left - 36);
                policy.AutoEllipsis = true;
                policy.AutoSize = false;
                grid.Size = new Size(width, Math.Max(180, page.ClientSize.Height - 338));
                status.SetBounds(2, page.ClientSize.Height - 28, Math.Max(200, width - 4), 24);
            };
            // The initial render shows any scan already cached on the form, because
            // _lastRegistryScan outlives this page. It also sets the metrics, status and fix
            // button.
            renderResults();
            return page;
        }
    }
}
