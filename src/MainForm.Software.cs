/*
 * Runs the Software Updater's scan and install as async operations whose cancellation sources
 * double as running flags. A non-null _softwareScanCancellation or _softwareInstallCancellation
 * means that operation is under way; a second call cancels it; and each operation refuses to start
 * while the other runs. The scan calls SystemToolsService.GetSoftwareUpdates on a worker thread,
 * stores the list in _lastSoftwareReview and rebuilds the cached page when it is on show. The
 * install calls SystemToolsService.InstallSoftwareUpdate for the selected row and posts winget's
 * progress into that row. Both reach their controls by name through FindSoftwareControl.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RaldaLia.PCBoosterPro
{
    /// <summary>
    /// The Software Updater's scan and install. The page lists _lastSoftwareReview when it is
    /// built, so a finished scan rebuilds it.
    /// </summary>
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// The scan's time limit, handed to GetSoftwareUpdates: 120000 ms, which is two minutes.
        /// </summary>
        private const int SoftwareScanTimeoutMs = 120000;

        /// <summary>
        /// Non-null only while a scan runs. The scan's finally block clears it.
        /// </summary>
        private CancellationTokenSource _softwareScanCancellation;
        private CancellationTokenSource _softwareInstallCancellation;

        /// <summary>
        /// A call while a scan runs stops it.
        /// </summary>
        private async Task ScanSoftwareUpdatesAsync()
        {
            // The scan button is also the scan's stop control, so a click during a scan lands here
            // and only requests cancellation. The running call then finishes, and its finally
            // block restores the button.
            if (_softwareScanCancellation != null)
            {
                _softwareScanCancellation.Cancel();
                return;
            }
            Button scan = FindSoftwareControl("SoftwareScanAction") as Button;
            // No scan starts without the page's scan button, or while an install is running.
            if (scan == null || _softwareInstallCancellation != null) return;
            CancellationTokenSource cancellation = new CancellationTokenSource();
            _softwareScanCancellation = cancellation;
            scan.Text = "Stop scan";
            scan.BackColor = Theme.Danger;
            KillableStatusDialog notice = ShowKillableStatus("Scanning applications", "Comparing installed apps with the Windows Package Manager catalog…", "Nothing is installed during this scan.", "Software updater scan");
            try
            {
                // Runs off the UI thread. The token lets Stop scan interrupt the work.
                List<SoftwareUpdateInfo> updates = await Task.Run(() => SystemToolsService.GetSoftwareUpdates(cancellation.Token, SoftwareScanTimeoutMs));
                // A dismissed notice drops the result, as a stopped scan does.
                if (!notice.WaitForCompletion()) return;
                _lastSoftwareReview = updates;
                // Whether the page is on show is read before DiscardCachedPage runs. Only in that
                // case is the page rebuilt at once, so that it lists the new _lastSoftwareReview.
                bool shown = _activePage == "software";
                DiscardCachedPage("software");
                if (shown) ShowPage("software");
                ShowCompletion("Software scan complete", updates.Count == 0 ? "Every catalogued application is up to date." : updates.Count.ToString("N0") + " trusted update" + (updates.Count == 1 ? " is" : "s are") + " ready for review.");
            }
            catch (OperationCanceledException)
            {
                notice.Close();
                ShowCompletion("Software scan stopped", "No applications were changed.", CompletionKind.Information);
            }
            catch (Exception ex)
            {
                notice.Close();
                ShowError(ex.Message);
            }
            finally
            {
                // The field is cleared first, so the next click starts a new scan instead of
                // cancelling this finished one.
                _softwareScanCancellation = null;
                cancellation.Dispose();
                // The button is restored only if it has not been disposed in the meantime.
                if (!scan.IsDisposed)
                {
                    scan.Text = "Scan again";
                    UseNeutralButton(scan, Theme.Primary, Color.White);
                }
            }
        }

        /// <summary>
        /// Installs the selected update, showing winget's progress in its Status cell. A call
        /// while an install runs cancels it; in preview nothing is installed.
        /// </summary>
        private async Task InstallSelectedSoftwareAsync()
        {
            Button install = FindSoftwareControl("SoftwareInstallAction") as Button;
            // A second call during an install only requests cancellation. The button shows
            // Cancelling… and stays disabled until the row is selected again in the finally block,
            // which lets the page set the button anew.
            if (_softwareInstallCancellation != null)
            {
                _softwareInstallCancellation.Cancel();
                install.Enabled = false;
                install.Text = "Cancelling…";
                return;
            }
            DataGridView grid = FindSoftwareControl("SoftwareResultsGrid") as DataGridView;
            Button scan = FindSoftwareControl("SoftwareScanAction") as Button;
            // Only the first selected row is used. Nothing happens without a selection, without a
            // SoftwareUpdateInfo in that row's Tag, or while a scan runs.
            DataGridViewRow row = grid == null || grid.SelectedRows.Count == 0 ? null : grid.SelectedRows[0];
            SoftwareUpdateInfo update = row == null ? null : row.Tag as SoftwareUpdateInfo;
            if (update == null || _softwareScanCancellation != null) return;
            if (_previewMode)
            {
                ShowCompletion("Update preview", "Preview installed nothing. " + update.Name + " stays on version " + update.InstalledVersion + ".", CompletionKind.Information);
                return;
            }
            // The confirmation is awaited; declining it leaves everything unchanged.
            if (!await ConfirmActionAsync("Install " + update.Name + "?", "PC Booster Pro runs Windows Package Manager silently and keeps progress inside this window while updating from " + update.InstalledVersion + " to " + update.AvailableVersion + ". Windows may ask for administrator approval if the installer requires it.", "Install update")) return;

            CancellationTokenSource cancellation = new CancellationTokenSource();
            _softwareInstallCancellation = cancellation;
            // The grid and the scan button are locked so the selected row and the list stay put
            // during the install. The install button stays enabled because it is now the Cancel
            // control.
            grid.Enabled = false;
            scan.Enabled = false;
            install.Enabled = true;
            install.Text = "Cancel update";
            UseNeutralButton(install, Theme.Danger, Color.White);
            // Cell 4 is the row's Status cell. It shows Installing… until the first progress line
            // arrives.
            row.Cells[4].Value = "Installing…";
            row.Cells[4].Style.ForeColor = Theme.Primary;
            // winget's lines arrive on the worker thread and are posted to the row.
            Action<string> report = delegate(string message)
            {
                // Lines that arrive after the form is disposed, or before it has a window handle,
                // are dropped, since BeginInvoke needs a handle.
                if (IsDisposed || !IsHandleCreated) return;
                // BeginInvoke queues the cell update on the UI thread without making the worker
                // wait for it.
                BeginInvoke((MethodInvoker)delegate { if (!grid.IsDisposed) row.Cells[4].Value = message; });
            };
            try
            {
                SoftwareInstallResult result = await Task.Run(() => SystemToolsService.InstallSoftwareUpdate(update, report, cancellation.Token));
                // If the grid was disposed during the install, the result is not shown; the
                // finally block still clears the flag.
                if (grid.IsDisposed) return;
                if (result.Success)
                {
                    // Cell 1 takes the new version, so the row shows what is now installed.
                    row.Cells[1].Value = update.AvailableVersion;
                    row.Cells[4].Value = "Installed";
                    row.Cells[4].Style.ForeColor = Theme.Success;
                    ShowCompletion("Update installed", update.Name + " is now on version " + update.AvailableVersion + ".");
                }
                else if (result.Cancelled)
                {
                    row.Cells[4].Value = "Cancelled";
                    row.Cells[4].Style.ForeColor = Theme.Muted;
                    ShowCompletion("Update cancelled", update.Name + " remains available to install when you are ready.", CompletionKind.Information);
                }
                else
                {
                    row.Cells[4].Value = "Failed";
                    row.Cells[4].Style.ForeColor = Theme.Danger;
                    ShowError(result.Message);
                }
            }
            catch (Exception ex)
            {
                if (!grid.IsDisposed)
                {
                    row.Cells[4].Value = "Failed";
                    row.Cells[4].Style.ForeColor = Theme.Danger;
                }
                ShowError(ex.Message);
            }
            finally
            {
                // The flag is cleared before the controls are re-enabled, so the next click starts
                // an install rather than cancelling one.
                _softwareInstallCancellation = null;
                cancellation.Dispose();
                if (!grid.IsDisposed)
                {
                    grid.Enabled = true;
                    scan.Enabled = true;
                    // Selecting the row again lets the page set the install button for it.
                    grid.ClearSelection();
                    row.Selected = true;
                }
            }
        }

        /// <summary>
        /// Returns a control by name from anywhere inside the cached software page. It returns null
        /// when that page is not cached or is disposed, and when the name matches no control or
        /// more than one.
        /// </summary>
        private Control FindSoftwareControl(string name)
        {
            Control page;
            if (!_pages.TryGetValue("software", out page) || page.IsDisposed) return null;
            Control[] matches = page.Controls.Find(name, true);
            return matches.Length == 1 ? matches[0] : null;
        }
    }
}
