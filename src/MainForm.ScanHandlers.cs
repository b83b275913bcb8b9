using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RaldaLia.PCBoosterPro
{
    internal sealed partial class MainForm : Form
    {
        #region Storage window

        private sealed partial class StorageMapPage
        {
            public void ShowStorageResult(StorageScanResult result)
            {
                // Rows are cleared before the null check, so a null result leaves an empty grid
                // rather than stale rows.
                grid.Rows.Clear();

                if (result == null)
                {
                    return;
                }

                size.Text = JunkCleanerService.FormatBytes(result.Bytes);
                counts.Text = result.Files.ToString("N0") + " files • " + result.Folders.ToString("N0") + " folders • " + result.Duration.TotalSeconds.ToString("N1") + " seconds";
                // At most 250 entries are shown, in the order the result supplies them.
                foreach (StorageFolderResult item in result.Results.Take(250))
                {
                    // The guard avoids dividing by zero for an empty root. For example, 256 MB of
                    // a 1024 MB total shows as "25.0%".
                    double share = result.Bytes <= 0 ? 0 : item.Bytes * 100.0 / result.Bytes;
                    grid.Rows.Add(item.Path, JunkCleanerService.FormatBytes(item.Bytes), share.ToString("0.0") + "%", item.Files.ToString("N0"), item.Folders.ToString("N0"));
                }
                status.Text = result.Cancelled
                    ? "Scan stopped safely. Partial results were not saved."
                    : (result.Errors.Count == 0 ? "Storage scan complete • largest 250 folders shown" : "Storage scan complete • " + result.Errors.Count + " inaccessible or changed folders skipped");
            }
            public void BrowseClick(object sender, EventArgs e)
            {
                using (FolderBrowserDialog dialog = new FolderBrowserDialog())
                {
                    if (dialog.ShowDialog(owner) == DialogResult.OK)
                    {
                        target.Text = dialog.SelectedPath;
                    }
                }
            }
            /// <summary>
            /// One button both starts and stops the scan. A live cancellation source means a scan
            /// is running, so this click only requests cancellation and disables the button until
            /// the finally block re-enables it.
            /// </summary>
            public async void ScanClick(object sender, EventArgs e)
            {
                if (owner._storageScanCancellation != null)
                {
                    owner._storageScanCancellation.Cancel();
                    scan.Enabled = false;
                    scan.Text = "Stopping…";
                    return;
                }
                if (owner._previewMode)
                {
                    display(CreatePreviewStorageScan());
                    owner.ShowCompletion("Storage scan complete", "Largest folders are ready to review.", CompletionKind.Success, false);
                    return;
                }

                owner._storageScanCancellation = new CancellationTokenSource();
                CancellationToken token = owner._storageScanCancellation.Token;
                scan.Text = "Stop scan";
                scan.BackColor = Theme.Danger;
                browse.Enabled = false;
                schedule.Enabled = false;
                status.Text = "Connecting and enumerating folders…";
                try
                {
                    // The path is read here on the UI thread, because control properties must not
                    // be read from the worker task.
                    string requested = target.Text;
                    StorageScanResult result = await Task.Run(delegate
                    {
                        return StorageMapService.Scan(requested, token, delegate(string message)
                        {
                            // The progress callback runs on the worker thread. It marshals to the
                            // UI with BeginInvoke and skips this once the form is disposed,
                            // because BeginInvoke on a disposed form throws.
                            if (!owner.IsDisposed)
                            {
                                owner.BeginInvoke(new MethodInvoker(delegate
                                {
                                    status.Text = message;
                                }));
                            }
                        });
                    }, token);
                    // A cancelled scan returns before anything is stored, shown or logged. This
                    // keeps _lastStorageScan and the activity log free of partial totals, which
                    // matches the message in ShowStorageResult.
                    if (result.Cancelled)
                    {
                        status.Text = "Storage scan stopped safely.";
                        return;
                    }
                    if (!result.Success)
                    {
                        owner.ShowError(result.Errors.Count == 0 ? "Storage scan could not finish." : result.Errors[0]);
                        return;
                    }
                    owner._lastStorageScan = result;
                    display(result);
                    export.Enabled = true;
                    ActivityRecord activity = new ActivityRecord
                    {
                        Id = Guid.NewGuid().ToString("N"),
                        ProfileName = "Manual Storage Map",
                        Mode = "Storage",
                        Targets = result.Root,
                        StartedUtc = DateTime.UtcNow - result.Duration,
                        CompletedUtc = DateTime.UtcNow,
                        Success = true,
                        Status = "Scan completed",
                        ScannedBytes = result.Bytes,
                        Files = result.Files,
                        Errors = result.Errors.Count,
                        Detail = result.Folders.ToString("N0") + " folders reviewed"
                    };
                    AutomationService.SaveActivity(activity);
                    // The cached reports page is dropped so that it is rebuilt and includes the
                    // activity just saved.
                    owner.DiscardCachedPage("reports");
                    owner.ShowCompletion("Storage scan complete", JunkCleanerService.FormatBytes(result.Bytes) + " across " + result.Files.ToString("N0") + " files.");
                }
                catch (OperationCanceledException)
                {
                    status.Text = "Storage scan stopped safely.";
                }
                catch (Exception ex)
                {
                    owner.ShowError(ex.Message);
                }
                finally
                {
                    // The source is always disposed and cleared, even on failure. The next click
                    // then starts a fresh scan instead of trying to cancel a finished one.
                    owner._storageScanCancellation.Dispose();
                    owner._storageScanCancellation = null;
                    scan.Enabled = true;
                    scan.Text = "Scan storage";
                    scan.BackColor = Theme.Primary;
                    browse.Enabled = true;
                    schedule.Enabled = true;
                }
            }
            public void ScheduleClick(object sender, EventArgs e)
            {
                // The automation page is shown first, because Find searches only the controls
                // currently under _contentHost.
                owner.ShowPage("automation");
                Control[] targets = owner._contentHost.Controls.Find("AutomationTargetsInput", true);
                // The input is filled only when exactly one control matches. Zero or several
                // matches are left alone.
                if (targets.Length == 1)
                {
                    targets[0].Text = target.Text;
                }
                Control[] mode = owner._contentHost.Controls.Find("AutomationModeInput", true);
                if (mode.Length == 1)
                {
                    ((ComboBox)mode[0]).SelectedItem = AutomationMode.Storage;
                }
            }
            /// <summary>
            /// Controls are placed right to left from the schedule button, with 10 px gaps. The
            /// path box takes what remains, but is never narrower than 180 px.
            /// </summary>
            public void LayoutStoragePage(object sender, EventArgs e)
            {
                int width = MainForm.GetWorkspaceWidth(page);
                schedule.Left = Math.Max(0, width - schedule.Width);
                scan.Left = schedule.Left - scan.Width - 10;
                browse.Left = scan.Left - browse.Width - 10;
                target.Width = Math.Max(180, browse.Left - 10);
                summary.Width = width;
                export.Left = Math.Max(18, width - export.Width - 18);
                readOnly.Left = Math.Max(20, export.Left - readOnly.Width - 18);
                grid.Width = width;
                grid.Height = Math.Max(120, page.ClientSize.Height - grid.Top - 35);
                status.Top = page.ClientSize.Height - 24;
            }
        }

        #endregion Storage window

        #region Care scans

        private async void RunBackgroundCareScanAsync(bool manual)
        {
            BackgroundCareResult result;
            string balloon;
            // The flag is set on the UI thread before the first await. A timer tick or click
            // arriving mid-scan therefore returns here instead of starting a second scan.
            if (_previewMode || _backgroundScanRunning)
            {
                return;
            }
            // Automatic runs respect the service's schedule. Manual runs always proceed.
            if (!manual && !BackgroundCareService.IsAutoScanDue())
            {
                return;
            }
            _backgroundScanRunning = true;
            _backgroundScanCancellation = new CancellationTokenSource();
            CancellationToken token = _backgroundScanCancellation.Token;
            SetCareStatus("Checking cleanup, software, drivers and boost readiness…", true);
            try
            {
                result = await Task.Run(delegate
                {
                    return BackgroundCareService.Scan(token);
                }, token);
                // The form may have closed while the worker ran, so no UI is touched after
                // disposal.
                if (IsDisposed)
                {
                    return;
                }
                _lastBackgroundResult = result;
                CaptureBackgroundReviewData(result);
                _suggestionPage = result.PrimaryPage;
                UpdateCareResult(result);
                balloon = result.Summary + (result.SomeChecksDeferred ? " • Slow online checks will retry later." : string.Empty);
                // Automatic runs are throttled by CanShowSuggestion. Manual runs always report.
                if (result.HasSuggestions && (manual || BackgroundCareService.CanShowSuggestion()))
                {
                    // The hidden form is notified through the tray balloon instead of an in-window
                    // message.
                    if (Visible)
                    {
                        ShowCompletion("PC care suggestions ready", balloon, CompletionKind.Information);
                    }
                    else if (_notifyIcon != null)
                    {
                        _notifyIcon.BalloonTipTitle = "PC care suggestions ready";
                        _notifyIcon.BalloonTipText = balloon + " Click to review.";
                        _notifyIcon.BalloonTipIcon = ToolTipIcon.Info;
                        _notifyIcon.ShowBalloonTip(7000);
                    }
                    // Only automatic notifications record a shown suggestion, so a manual check
                    // does not use up the throttle.
                    if (!manual)
                    {
                        BackgroundCareService.MarkSuggestionShown();
                    }
                }
                else if (manual)
                {
                    string message = result.SomeChecksDeferred ? "Local checks are complete. Slow online software or driver sources will retry later; their previous results remain visible." : "Everything looks good. No optimization action is recommended right now.";
                    if (Visible)
                    {
                        ShowCompletion("Background check complete", message);
                    }
                    else if (_notifyIcon != null)
                    {
                        _notifyIcon.BalloonTipTitle = "Background check complete";
                        _notifyIcon.BalloonTipText = message;
                        _notifyIcon.BalloonTipIcon = ToolTipIcon.Info;
                        _notifyIcon.ShowBalloonTip(5000);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                if (IsDisposed)
                {
                    return;
                }
                SetCareStatus("Scan stopped • No changes were made", false);
                if (manual && Visible)
                {
                    ShowCompletion("Background scan stopped", "The check was cancelled safely. No cleanup, update, driver or boost action was applied.", CompletionKind.Information);
                }
            }
            catch (Exception ex)
            {
                SetCareStatus("The background check could not finish. Try again when the PC is online.", false);
                if (manual && Visible)
                {
                    ShowError(ex.Message);
                }
            }
            finally
            {
                if (_backgroundScanCancellation != null)
                {
                    _backgroundScanCancellation.Dispose();
                    _backgroundScanCancellation = null;
                }
                _backgroundScanRunning = false;
                // Care-page visuals are refreshed only while both the form and the content host
                // are still alive.
                if (!IsDisposed && !_contentHost.IsDisposed)
                {
                    SetCareScanVisualState(_contentHost, false);
                    RefreshCareSettings();
                }
            }
        }

        #endregion Care scans

        #region Checkup execution

        private sealed class CheckupPageState
        {
            public Panel page;
            public CardPanel actionBar;
            public Label healthStatus;
            public Button analyze;
            public Label privacyValue;
            public Label privacyCopy;
            public CardPanel privacy;
            public Label spaceValue;
            public Label spaceCopy;
            public CardPanel space;
            public Label speedValue;
            public Label speedCopy;
            public CardPanel speed;
            public Label securityValue;
            public Label securityCopy;
            public CardPanel security;
            public MainForm owner;
            public void LayoutCheckupPage(object sender, EventArgs e)
            {
                int width = MainForm.GetWorkspaceWidth(page);
                actionBar.Width = width;
                analyze.Location = new Point(width - analyze.Width - 22, 16);
                healthStatus.Width = Math.Max(220, analyze.Left - 44);
                // Two card columns with a 14 px gap, each at least 320 px wide. With a 700 px
                // workspace, each card is 343 px.
                int card = Math.Max(320, (width - 14) / 2);
                privacy.SetBounds(0, 216, card, 132);
                space.SetBounds(card + 14, 216, card, 132);
                speed.SetBounds(0, 360, card, 132);
                security.SetBounds(card + 14, 360, card, 132);
            }
            public async void AnalyzeClick(object sender, EventArgs e)
            {
                // The button stays disabled for the whole check so that a second click cannot
                // start an overlapping scan.
                analyze.Enabled = false;
                analyze.Text = "Analyzing…";
                healthStatus.Text = "Inspecting local cleanup, startup and application data…";
                try
                {
                    JunkScanResult cleanup = await Task.Run(delegate
                    {
                        return JunkCleanerService.Scan();
                    });
                    // The scan is kept on the owner form.
                    owner._lastJunkScan = cleanup;
                    int privacyCount = 0;
                    int selectedCount = 0;
                    long bytes = 0;
                    foreach (JunkFileItem item in cleanup.Items)
                    {
                        // A privacy item is any item whose category contains "privacy" in any
                        // case. It is counted whether or not it is selected.
                        if (item.Category.IndexOf("privacy", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            privacyCount++;
                        }
                        // Reclaimable space sums only selected items.
                        if (item.Selected)
                        {
                            selectedCount++;
                            bytes += item.Size;
                        }
                    }
                    List<StartupEntryInfo> startup = SystemToolsService.GetStartupItems();
                    int enabledStartup = 0;
                    foreach (StartupEntryInfo item in startup)
                    {
                        if (item.Enabled)
                        {
                            enabledStartup++;
                        }
                    }
                    int apps = SystemToolsService.GetInstalledApps().Count;
                    privacyValue.Text = privacyCount.ToString("N0") + " items";
                    privacyCopy.Text = "Cookies, history and recent traces found; kept unchecked.";
                    spaceValue.Text = JunkCleanerService.FormatBytes(bytes);
                    spaceCopy.Text = selectedCount.ToString("N0") + " recommended cache and temporary files.";
                    speedValue.Text = enabledStartup.ToString("N0") + " enabled";
                    speedCopy.Text = startup.Count.ToString("N0") + " startup registrations available to review.";
                    securityValue.Text = apps.ToString("N0") + " apps";
                    securityCopy.Text = SystemToolsService.HasWinget() ? "Windows Package Manager and signed driver checks are ready." : "Signed driver checks ready; app settings available.";
                    healthStatus.Text = "Health check complete • No changes were made";
                    owner.ShowCompletion("Health check complete", "Privacy, space, startup and update readiness analyzed. No changes were made.");
                }
                catch (Exception ex)
                {
                    healthStatus.Text = "Health check could not finish";
                    owner.ShowError(ex.Message);
                }
                finally
                {
                    analyze.Enabled = true;
                    analyze.Text = "Analyze again";
                }
            }
        }

        #endregion Checkup execution

        #region Deep file scan

        private sealed partial class CleanupPageScope
        {
            public Panel page;
            public CardPanel summary;
            public Label metric;
            public Label metricCaption;
            public Label filesMetric;
            public Label filesCaption;
            public Label deepMetric;
            public Label deepCaption;
            public Button scan;
            public Button deep;
            public Button clean;
            public Panel deepProgress;
            public Panel deepPulse;
            public Label detail;
            public LinkLabel selectAll;
            public DataGridView results;
            public Label emptyState;
            public Action refreshSelection;
            public int deepProgressPosition;
            public System.Windows.Forms.Timer deepTimer;
            public Action renderResults;
            public Func<bool, bool, CancellationToken, Task<bool>> runFileScan;
            public MainForm owner;
            public void LayoutFilesPage(object sender, EventArgs e)
            {
                int width = MainForm.GetWorkspaceWidth(page);
                summary.Width = width;
                // Three metric columns, each at least 170 px wide. A 554 px summary gives 170 px
                // per column.
                int card = Math.Max(170, (width - 44) / 3);
                metric.SetBounds(23, 13, card - 20, 42);
                metricCaption.SetBounds(26, 56, card - 24, 20);
                filesMetric.SetBounds(23 + card, 16, card - 20, 38);
                filesCaption.SetBounds(26 + card, 56, card - 24, 20);
                deepMetric.SetBounds(23 + card * 2, 19, card - 20, 35);
                deepCaption.SetBounds(26 + card * 2, 56, card - 24, 20);
                clean.Location = new Point(width - clean.Width - 22, 91);
                deep.Location = new Point(clean.Left - deep.Width - 8, 91);
                scan.Location = new Point(deep.Left - scan.Width - 8, 91);
                deepProgress.SetBounds(scan.Left, 141, Math.Max(120, clean.Right - scan.Left), 4);
                selectAll.Location = new Point(Math.Max(0, width - selectAll.Width - 2), 297);
                detail.Width = Math.Max(160, selectAll.Left - detail.Left - 12);
                results.Size = new Size(width, Math.Max(180, page.ClientSize.Height - 334));
                int offset = Math.Max(10, Math.Min(90, (results.ClientSize.Height - emptyState.Height) / 2));
                emptyState.Location = new Point(Math.Max(40, (results.ClientSize.Width - emptyState.Width) / 2), offset);
            }
            public void RefreshSelection()
            {
                long selected = 0;
                int count = 0;
                foreach (DataGridViewRow row in results.Rows)
                {
                    bool check = Convert.ToBoolean(row.Cells[0].Value);
                    JunkFileItem item = row.Tag as JunkFileItem;
                    if (item != null)
                    {
                        // The grid checkbox is written back onto each item, so the grid's check
                        // state is the source for item.Selected.
                        item.Selected = check;
                        if (check)
                        {
                            selected += item.Size;
                            count++;
                        }
                    }
                    else if (object.ReferenceEquals(row.Tag, MainForm.DeepCleanupRowMarker))
                    {
                        // The deep-cleanup row counts as selected only while the last deep scan
                        // still needs cleanup. A stale or absent scan can never be left selected.
                        owner._deepCleanupSelected = check && owner._lastDeepCleanupScan != null && owner._lastDeepCleanupScan.CleanupNeeded;
                    }
                }
                bool deepReady = owner._deepCleanupSelected && owner._lastDeepCleanupScan != null && owner._lastDeepCleanupScan.CleanupNeeded;
                bool any = count > 0 || deepReady;
                // With nothing selected and no deep cleanup pending, the button is disabled and
                // greyed.
                if (count == 0)
                {
                    clean.Text = deepReady ? "Clean deep residue" : "Select items";
                }
                else if (deepReady)
                {
                    clean.Text = "Clean reviewed";
                }
                else
                {
                    clean.Text = "Clean " + JunkCleanerService.FormatBytes(selected);
                }
                clean.Enabled = any;
                clean.BackColor = any ? Theme.Cyan : Theme.Button;
                clean.ForeColor = any ? Color.White : Theme.Muted;
            }
            public void AdvanceDeepProgress(object sender, EventArgs e)
            {
                // Each tick moves the pulse 9 px.
                deepProgressPosition = deepProgressPosition + 9;
                // The pulse travels the track width plus its own width, so it fully leaves the
                // right edge before wrapping. Max(1) avoids a modulo by zero. For example, track
                // 300 and pulse 60 give travel 360. Position 369 wraps to 9, so Left is -51.
                int travel = Math.Max(1, deepProgress.ClientSize.Width + deepPulse.Width);
                deepPulse.Left = (deepProgressPosition % travel) - deepPulse.Width;
            }
            /// <summary>
            /// The timer is disposed as well as stopped, so it cannot be restarted afterwards.
            /// </summary>
            public void StopDeepTimer(object sender, EventArgs e)
            {
                deepTimer.Stop();
                deepTimer.Dispose();
            }
            /// <summary>
            /// Checkbox edits stay pending until the cell loses focus. Committing them on each
            /// dirty change makes totals update as soon as a box is clicked.
            /// </summary>
            public void CommitCheckEdit(object sender, EventArgs e)
            {
                if (results.IsCurrentCellDirty)
                {
                    results.CommitEdit(DataGridViewDataErrorContexts.Commit);
                }
            }
            public void SelectionCellChanged(object sender, DataGridViewCellEventArgs e)
            {
                refreshSelection();
            }
        }

        #endregion Deep file scan
    }
}
