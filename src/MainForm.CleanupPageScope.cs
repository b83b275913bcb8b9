/*
 * Drives the cleanup page of MainForm: scanning for junk files, an optional elevated deep analysis
 * of Windows component residue, and cleaning whatever rows the user has ticked. All state lives on
 * the owning form (_lastJunkScan, _lastDeepCleanupScan, _deepCleanupSelected,
 * _cleanupOperationRunning and _cleanupScanCancellation), so results survive re-rendering and page
 * activation. Each long operation brackets its work with SetCleanupOperationState(true, …) and
 * SetCleanupOperationState(false, …) and ignores new clicks while _cleanupOperationRunning is set.
 * Service calls run on the thread pool; progress text reaches the UI only through BeginInvoke,
 * guarded by page.IsDisposed. After each step, results are rebuilt from the stored scans through
 * renderResults.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RaldaLia.PCBoosterPro
{
    internal sealed partial class MainForm : Form
    {
        private sealed partial class CleanupPageScope
        {
            private void SelectAllCleanupRows(object sender, LinkLabelLinkClickedEventArgs e)
            {
                // Ordinary file rows are always ticked. The deep cleanup row is ticked only when a
                // deep scan exists and reports CleanupNeeded, so Select All never queues a deep
                // clean that has nothing to do.
                foreach (DataGridViewRow row in results.Rows)
                    row.Cells[0].Value = !object.ReferenceEquals(row.Tag, DeepCleanupRowMarker) || (owner._lastDeepCleanupScan != null && owner._lastDeepCleanupScan.CleanupNeeded);
                refreshSelection();
            }

            private void RenderCleanupResults()
            {
                // The grid is rebuilt from scratch from the stored scans, so any checkbox state
                // not held in the scan items or _deepCleanupSelected is lost. The deep row appears
                // only after a successful deep scan.
                results.Rows.Clear();
                if (owner._lastDeepCleanupScan != null && owner._lastDeepCleanupScan.Success)
                    owner.AddDeepCleanupRow(results);
                if (owner._lastJunkScan != null)
                {
                    foreach (JunkFileItem item in owner._lastJunkScan.Items)
                        AddCleanupFileRow(results, item);
                }
                owner.UpdateCleanupMetrics(metric, filesMetric, deepMetric);
                // The empty-state panel shows only when neither a successful deep scan nor any
                // junk item produced a row.
                emptyState.Visible = results.Rows.Count == 0;
                refreshSelection();
            }

            private async Task<bool> RunCleanupFileScanAsync(bool showCompletion, bool clearDeepOnSuccess, CancellationToken cancellationToken)
            {
                JunkScanResult result;
                // A scan that can be cancelled keeps its button as Stop.
                scan.Enabled = cancellationToken.CanBeCanceled;
                // CancellationToken.None cannot be cancelled, so a scan started that way (the deep
                // scan's first phase) disables the button and shows "Scanning…" rather than
                // offering Stop.
                scan.Text = cancellationToken.CanBeCanceled ? "Stop scan" : "Scanning…";
                detail.Text = "Checking allowlisted Windows, application and browser locations…";
                // Old rows are cleared while the scan runs. The cancel and error paths call
                // renderResults again, which restores them from _lastJunkScan.
                results.Rows.Clear();
                emptyState.Visible = false;
                bool success = false;
                try
                {
                    // Passing the token to Task.Run as well means a cancellation raised before the
                    // task starts still surfaces as OperationCanceledException.
                    result = await Task.Run(() => JunkCleanerService.Scan(cancellationToken), cancellationToken);
                    // Stored only after the await succeeds, so a cancelled or failed scan leaves
                    // the previous completed result in place.
                    owner._lastJunkScan = result;
                    if (clearDeepOnSuccess)
                    {
                        // A fresh standalone scan drops any earlier deep result and its selection.
                        // The deep scan passes false here so that its own result is kept.
                        owner._lastDeepCleanupScan = null;
                        owner._deepCleanupSelected = false;
                    }
                    renderResults();
                    detail.Text = owner.BuildCleanupResultSummary(false);
                    success = true;
                    if (showCompletion)
                    {
                        owner.ShowCompletion("Cleanup scan complete", owner._lastJunkScan.Files.ToString("N0") + " files found • " +
                            JunkCleanerService.FormatBytes(owner._lastJunkScan.Bytes) + " available to review");
                    }
                }
                catch (OperationCanceledException)
                {
                    detail.Text = "Scan stopped • No cleanup was performed • Previous completed results remain available";
                    renderResults();
                    owner.ShowCompletion("Cleanup scan stopped", "The scan was cancelled safely. No files were removed.", CompletionKind.Information);
                }
                catch (Exception ex)
                {
                    detail.Text = "Cleanup scan could not finish";
                    renderResults();
                    owner.ShowError(ex.Message);
                }
                finally
                {
                    // The page can be disposed while the scan is awaited, so its controls are
                    // touched only if it still exists.
                    if (!page.IsDisposed)
                        scan.Text = success ? "Scan again" : "Scan PC";
                }
                return success;
            }

            private async void ToggleCleanupScan(object sender, EventArgs e)
            {
                // A click during a running operation acts as Stop. Only this handler creates
                // _cleanupScanCancellation, so clicks during a deep scan or a clean find it null
                // and do nothing.
                if (owner._cleanupOperationRunning)
                {
                    if (owner._cleanupScanCancellation != null)
                    {
                        owner._cleanupScanCancellation.Cancel();
                        scan.Text = "Stopping…";
                        scan.Enabled = false;
                    }
                    return;
                }
                owner._cleanupScanCancellation = new CancellationTokenSource();
                CancellationToken cancellationToken = owner._cleanupScanCancellation.Token;
                owner.SetCleanupOperationState(true, scan, deep, clean, results, selectAll);
                // Set after SetCleanupOperationState so that, whatever that call does to the
                // button, it stays clickable as Stop for the length of the scan.
                scan.Enabled = true;
                scan.Text = "Stop scan";
                try
                {
                    // showCompletion and clearDeepOnSuccess are both true: the user gets a summary
                    // popup, and an earlier deep result is discarded.
                    await runFileScan(true, true, cancellationToken);
                }
                finally
                {
                    // The source is disposed and nulled before the busy flag is cleared, so a
                    // later click cannot reach a disposed source.
                    owner._cleanupScanCancellation.Dispose(); owner._cleanupScanCancellation = null;
                    owner.SetCleanupOperationState(false, scan, deep, clean, results, selectAll);
                    if (!page.IsDisposed)
                    {
                        scan.Text = owner._lastJunkScan == null ? "Scan PC" : "Scan again";
                        refreshSelection();
                    }
                }
            }

            private async void ScanDeepCleanup(object sender, EventArgs e)
            {
                if (owner._cleanupOperationRunning)
                    return;

                owner.SetCleanupOperationState(true, scan, deep, clean, results, selectAll);
                deep.Text = "Deep scanning…";
                deepProgress.Visible = true;
                // Resets the indeterminate progress animation that deepTimer advances while the
                // elevated analysis runs.
                deepProgressPosition = 0;
                deepTimer.Start();
                detail.Text = "Deep scan checks normal junk and protected Windows component residue…";

                try
                {
                    // The normal scan runs first, without a cancellation token and without a
                    // popup, so the deep result is shown beside current file results. Returning on
                    // failure still runs the finally block below, which restores the buttons.
                    bool normalScanSucceeded = await runFileScan(false, false, CancellationToken.None);
                    if (!normalScanSucceeded)
                    {
                        detail.Text = "Deep scan stopped • Normal locations could not be refreshed • Previous completed results remain visible";
                        return;
                    }
                    detail.Text = "Analyzing compressed Windows Update component residue…";

                    // ReportCleanupProgress is called from the worker thread, and it marshals each
                    // message back to the UI.
                    DeepCleanupResult deepResult = await Task.Run(() => WindowsDeepCleanupService.AnalyzeElevated(ReportCleanupProgress));
                    // On disposal this returns early, but the finally block still clears the busy
                    // state. It skips only the control updates.
                    if (page.IsDisposed)
                        return;

                    if (deepResult.Success)
                    {
                        owner._lastDeepCleanupScan = deepResult;
                        // The deep row starts ticked only when the analysis found something to
                        // clean.
                        owner._deepCleanupSelected = deepResult.CleanupNeeded;
                        renderResults();
                        // The prefix adds the normal file count, for example "Normal scan: 1,234
                        // files • Deep scan: " followed by the deep message.
                        string prefix = normalScanSucceeded && owner._lastJunkScan != null ? "Normal scan: " + owner._lastJunkScan.Files.ToString("N0") + " files • Deep scan: " : "";
                        detail.Text = owner.BuildCleanupResultSummary(false);
                        owner.ShowCompletion(
                            "Deep scan complete",
                            prefix + deepResult.Message,
                            deepResult.CleanupNeeded ? CompletionKind.Success : CompletionKind.Information
                        );
                    }
                    else if (deepResult.Cancelled)
                    {
                        detail.Text = "Deep scan cancelled • No Windows servicing changes were made";
                        renderResults();
                        owner.ShowCompletion("Deep scan cancelled", deepResult.Message, CompletionKind.Information);
                    }
                    else
                    {
                        detail.Text = "Deep scan could not complete";
                        renderResults();
                        owner.ShowError(deepResult.Message);
                    }
                }
                finally
                {
                    owner.SetCleanupOperationState(false, scan, deep, clean, results, selectAll);
                    if (!page.IsDisposed)
                    {
                        deepTimer.Stop();
                        deepProgress.Visible = false;
                        deep.Text = "Deep scan";
                        scan.Text = owner._lastJunkScan == null ? "Scan PC" : "Scan again";
                        refreshSelection();
                    }
                }
            }

            private async void CleanSelectedCleanupItems(object sender, EventArgs e)
            {
                if (owner._cleanupOperationRunning)
                    return;

                // Two passes over the grid: file rows contribute their JunkFileItem paths, and a
                // ticked deep marker row turns on the elevated clean.
                List<string> selectedPaths = new List<string>();
                foreach (DataGridViewRow row in results.Rows)
                    if (Convert.ToBoolean(row.Cells[0].Value) && row.Tag is JunkFileItem)
                        selectedPaths.Add(((JunkFileItem)row.Tag).Path);

                bool cleanDeep = false;
                foreach (DataGridViewRow row in results.Rows)
                {
                    if (Convert.ToBoolean(row.Cells[0].Value) && object.ReferenceEquals(row.Tag, DeepCleanupRowMarker))
                        cleanDeep = true;
                }
                if (selectedPaths.Count == 0 && !cleanDeep)
                {
                    owner.ShowCompletion("Choose something to clean", "Select at least one visible cleanup category first.", CompletionKind.Information);
                    return;
                }

                owner.SetCleanupOperationState(true, scan, deep, clean, results, selectAll);
                JunkScanResult cleanupResult = null;
                // When no deep clean is requested, this starts as true so that the completion
                // checks below treat the missing deep step as having succeeded.
                bool deepCleanSucceeded = !cleanDeep;
                string deepMessage = "";
                try
                {
                    if (selectedPaths.Count > 0)
                    {
                        cleanupResult = await Task.Run(() => JunkCleanerService.Clean(selectedPaths));
                        // The clean result replaces the stored scan, so the Items it reports
                        // become the rows shown afterwards.
                        owner._lastJunkScan = cleanupResult;
                    }
                    if (cleanDeep)
                    {
                        Action<string> report = delegate(string message)
                        {
                            // Runs on a worker thread. The handle check avoids BeginInvoke on a
                            // form whose window does not exist, and the inner check covers
                            // disposal between posting and execution.
                            if (page.IsDisposed || !owner.IsHandleCreated)
                                return;
                            owner.BeginInvoke((MethodInvoker)delegate
                            {
                                if (!page.IsDisposed)
                                    detail.Text = message;
                            });
                        };
                        DeepCleanupResult deepResult = await Task.Run(delegate { return WindowsDeepCleanupService.RunElevated(report); });
                        deepCleanSucceeded = deepResult.Success;
                        deepMessage = deepResult.Message;
                        // Stored even on failure, so the deep row's state follows the latest run.
                        // Selection is cleared only on success.
                        owner._lastDeepCleanupScan = deepResult;
                        if (deepResult.Success)
                            owner._deepCleanupSelected = false;
                    }

                    if (cleanupResult != null)
                    {
                        HashSet<string> removedPaths = new HashSet<string>();
                        foreach (JunkFileItem item in cleanupResult.Items)
                        {
                            // An item leaves the list only if it was selected, had files, freed
                            // bytes and hit no protected items. For example, TotalFiles 10,
                            // DeletedBytes 4096 and ProtectedItems 0 removes the row, while
                            // ProtectedItems 1 keeps it for review.
                            if (item.Selected && item.TotalFiles > 0 && item.DeletedBytes > 0 && item.ProtectedItems == 0)
                                removedPaths.Add(item.Path);
                        }
                        owner._lastJunkScan.Items.RemoveAll(delegate(JunkFileItem item)
                        {
                            return removedPaths.Contains(item.Path);
                        });
                        // Walks backward so that RemoveAt does not shift entries not yet visited.
                        for (int index = selectedPaths.Count - 1; index >= 0; index--)
                        {
                            if (removedPaths.Contains(selectedPaths[index]))
                                selectedPaths.RemoveAt(index);
                        }
                        renderResults();
                        detail.Text = owner.BuildCleanupResultSummary(false);
                    }
                    else if (cleanDeep)
                    {
                        renderResults();
                        detail.Text = owner.BuildCleanupResultSummary(false);
                    }

                    // The outcome branches are checked in order, and the first match wins: a clean
                    // with no errors and a deep step that succeeded or was not requested; then
                    // bytes freed with errors; then a deep-only success; then zero bytes freed;
                    // then a failed deep clean. For example, 1 MB freed with 3 locked files
                    // reports "some items skipped", even if a deep clean failed.
                    if (cleanupResult != null && cleanupResult.Errors.Count == 0 && deepCleanSucceeded)
                    {
                        string reclaimed = cleanupResult == null ? "Selected Windows cleanup completed.  Reclaimed: " + owner._lastDeepCleanupScan.Message + "." : JunkCleanerService.FormatBytes(cleanupResult.Bytes) + " reclaimed.";
                        owner.ShowCompletion(
                            "Cleanup complete",
                            reclaimed + "  Backup was not enabled for cleanup operations."
                        );
                    }
                    else if (cleanupResult != null && cleanupResult.Bytes > 0 && cleanupResult.Errors.Count > 0)
                    {
                        owner.ShowCompletion("Cleanup finished with some items skipped", JunkCleanerService.FormatBytes(cleanupResult.Bytes) + " reclaimed.  " + cleanupResult.Errors.Count.ToString("N0") + " files were locked or unavailable and were skipped.", CompletionKind.Information);
                    }
                    else if (cleanDeep && deepCleanSucceeded)
                    {
                        owner.ShowCompletion("Deep cleanup complete", deepMessage, CompletionKind.Success);
                    }
                    else if (cleanupResult != null && cleanupResult.Bytes == 0)
                    {
                        owner.ShowCompletion("Nothing was removed", "No selected files could be removed.  Review any remaining locked or unavailable items and try again.", CompletionKind.Information);
                    }
                    else if (cleanDeep && !deepCleanSucceeded)
                    {
                        // Files the clean removed are reported beside the failed deep clean.
                        owner.ShowCompletion(cleanupResult != null ? "Cleanup partly complete" : "Nothing was removed", (cleanupResult != null ? JunkCleanerService.FormatBytes(cleanupResult.Bytes) + " reclaimed.  " : "") + deepMessage, CompletionKind.Information);
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from either service is shown as an error. The finally block
                    // below still releases the busy state.
                    owner.ShowError(ex.Message);
                }
                finally
                {
                    owner.SetCleanupOperationState(false, scan, deep, clean, results, selectAll);
                    scan.Text = owner._lastJunkScan == null ? "Scan PC" : "Scan again";
                    refreshSelection();
                }
            }

            private void ActivateCleanupPage()
            {
                // Page activation does nothing while an operation is running, so switching pages
                // cannot start a second scan or overwrite the progress text.
                if (owner._cleanupOperationRunning || page.IsDisposed)
                    return;

                // With no file scan and no successful deep scan to show, activation clicks the
                // scan button to start one automatically, but only if that button is enabled.
                if (owner._lastJunkScan == null && (owner._lastDeepCleanupScan == null || !owner._lastDeepCleanupScan.Success))
                {
                    if (scan.Enabled)
                        scan.PerformClick();
                    return;
                }

                renderResults();
                // Passes true to BuildCleanupResultSummary here, unlike the scan and clean paths,
                // which pass false after new work.
                detail.Text = owner.BuildCleanupResultSummary(true);
                if (owner._lastJunkScan != null)
                    scan.Text = "Scan again";
            }

            private void ReportCleanupProgress(string message)
            {
                // Same guarded pattern as the clean's report delegate. It is called from the
                // worker thread running AnalyzeElevated, so the detail label is updated only
                // through BeginInvoke.
                if (page.IsDisposed || !owner.IsHandleCreated)
                    return;

                owner.BeginInvoke((MethodInvoker)delegate
                {
                    if (!page.IsDisposed)
                        detail.Text = message;
                });
            }
        }
    }
}
