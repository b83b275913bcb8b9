/*
 * Lays out the driver page, toggles OEM guidance, runs a two-stage background driver scan and
 * installs the selected catalog package. The owner form caches the last scan results in
 * _lastDriverReview and _lastDeviceReview. ShowCachedOrScan redraws from that cache instead of
 * scanning again. While work runs, the installing flag and the disabled grid, scan and
 * vendorSources controls stop a second install or scan from starting. Background progress reaches
 * the UI through BeginInvoke, and each continuation checks page.IsDisposed before it touches
 * controls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RaldaLia.PCBoosterPro
{
    internal sealed partial class MainForm : Form
    {
        private sealed partial class DriverCenterPage
        {
            /// <summary>
            /// The source block sits 340 px from the right edge but never left of 390, and the
            /// metrics share the space before it. For example, width 1000 gives sourceLeft 660,
            /// metricsWidth 640 and step (640-22)/4 = 154, so the metrics land at x 22, 176, 330
            /// and 484.
            /// </summary>
            public void LayoutPage(object sender, EventArgs e)
            {
                int width = GetWorkspaceWidth(page);
                summary.Width = width;
                int sourceLeft = Math.Max(390, width - 340);
                int metricsWidth = Math.Max(330, sourceLeft - 20);
                Label[] metrics = new Label[] { signedMetric, classMetric, manufacturerMetric, missingMetric };
                int step = Math.Max(82, (metricsWidth - 22) / 4);
                for (int index = 0; index < metrics.Length; index++)
                {
                    metrics[index].Location = new Point(22 + index * step, 25);
                    // A metric label can carry its caption label in Tag, and the caption follows
                    // that metric's left edge plus 2 px. Metrics without a caption in Tag are
                    // skipped.
                    Label caption = metrics[index].Tag as Label;
                    if (caption != null)
                        caption.Location = new Point(metrics[index].Left + 2, 74);
                }
                sourceDivider.SetBounds(sourceLeft - 14, 22, 1, 86);
                sourceCaption.Location = new Point(sourceLeft, 22);
                source.Location = new Point(sourceLeft, 43);
                vendorSources.Location = new Point(sourceLeft, 78);
                scan.Location = new Point(width - scan.Width - 20, 44);
                // 370 px of page height is kept for the summary, progress and review areas. The
                // grid never shrinks below 140 px.
                grid.Size = new Size(width, Math.Max(140, page.ClientSize.Height - 370));
                review.Location = new Point(Math.Max(0, width - review.Width), page.ClientSize.Height - 45);
                progressTrack.Width = Math.Max(160, scan.Left - progressTrack.Left - 22);
                // The empty-state overlay covers the grid body below the column headers, inset by
                // 1 px. Math.Max(1, …) keeps its size positive when the grid is very small.
                emptyState.SetBounds(1, grid.ColumnHeadersHeight, Math.Max(1, grid.ClientSize.Width - 2), Math.Max(1, grid.ClientSize.Height - grid.ColumnHeadersHeight - 1));
            }

            public void ToggleVendorSources(object sender, EventArgs e)
            {
                // Only the flag and the labels change here. The flag takes effect on the next
                // scan, and the rows already shown are not rescanned.
                vendorSourcesEnabled = !vendorSourcesEnabled;
                vendorSources.Text = vendorSourcesEnabled ? "OEM guidance on" : "OEM guidance off";
                vendorSources.BackColor = vendorSourcesEnabled ? Color.FromArgb(232, 248, 244) : Color.White;
                vendorSources.ForeColor = vendorSourcesEnabled ? Theme.Success : Theme.Primary;
                source.Text = vendorSourcesEnabled ? "Microsoft + OEM guide" : "Microsoft signed catalog";
                owner.ShowCompletion(
                    vendorSourcesEnabled ? "Official OEM guidance enabled" : "Microsoft-only view restored",
                    vendorSourcesEnabled
                        ? "Problem devices are matched to Dell, HP, Lenovo, Intel and other official support guidance. Installable packages still come only from Microsoft's signed catalog; community mirrors stay blocked."
                        : "Driver matching will use Microsoft's signed driver catalog only.",
                    CompletionKind.Information);
            }

            /// <summary>
            /// This is an async void event handler. A failure in either background scan is caught
            /// below, and finally always re-enables the button.
            /// </summary>
            public async void ScanClick(object sender, EventArgs e)
            {
                scan.Enabled = false;
                scan.Text = "Scanning…";
                status.Text = "Contacting the Microsoft signed driver catalog…";
                // Old rows are cleared before the scan starts, so a failed scan leaves an empty
                // grid with the overlay hidden and a "Scan unavailable" status.
                grid.Rows.Clear();
                emptyState.Visible = false;
                try
                {
                    List<DeviceDriverState> devices = await Task.Run(() => DriverUpdateService.ScanDevicesNeedingDrivers(vendorSourcesEnabled));
                    // The catalog scan starts only after the device scan has finished, so the two
                    // run one after the other, not in parallel.
                    List<DriverUpdateInfo> updates = await Task.Run(() => DriverUpdateService.ScanMicrosoftCatalog());
                    // Both caches are written only after both scans succeed, so a partial result
                    // is never cached from here.
                    owner._lastDriverReview = updates;
                    owner._lastDeviceReview = devices;
                    int total = updates.Count + devices.Count;
                    renderDriverResults(updates, devices);
                    // A total of 0 shows the up-to-date text. Otherwise, for example, 3 updates
                    // and 2 devices read "3 updates and 2 device problems are ready for review."
                    owner.ShowCompletion("Driver scan complete", total == 0
                        ? "Every detected device is up to date."
                        : updates.Count.ToString("N0") + " updates and " + devices.Count.ToString("N0") + " device problems are ready for review.");
                }
                catch (Exception error)
                {
                    status.Text = "Scan unavailable";
                    owner.ShowError("Windows Update driver scan could not complete.\n\n" + error.Message);
                }
                finally
                {
                    scan.Enabled = true;
                    scan.Text = "Scan again";
                }
            }

            public async Task InstallSelectedAsync()
            {
                // Nothing happens during a running install or with no selection, and only the
                // first selected row is used.
                if (installing || grid.SelectedRows.Count == 0)
                    return;
                DataGridViewRow row = grid.SelectedRows[0];
                DriverUpdateInfo update = row.Tag as DriverUpdateInfo;
                // A row whose Tag holds no DriverUpdateInfo, as with a device-problem row, gets an
                // information message instead of an install.
                if (update == null)
                {
                    owner.ShowCompletion("No installable package selected", "This missing or problem device has no signed catalog match yet. Enable official vendor sources or rescan after Windows identifies the device.", CompletionKind.Information);
                    return;
                }
                // The dialog and status name the model, falling back to the title when the model
                // is blank or whitespace.
                string model = string.IsNullOrWhiteSpace(update.Model) ? update.Title : update.Model;
                if (!ConfirmDialog.Confirm(owner, "Driver Center", "Install the selected driver?", "PC Booster Pro will download and install the reviewed Microsoft-signed package for " + model + " inside this app. Windows may show its required administrator permission prompt, but no console or Windows Update window will open.", "Install in app", Theme.Primary, null))
                    return;

                // The flag is set and the grid, scan button and toggle are locked before any
                // await, so the selected row and the settings cannot change mid-install.
                installing = true;
                grid.Enabled = false;
                scan.Enabled = false;
                vendorSources.Enabled = false;
                progressTrack.Visible = true;
                progressPosition = 0;
                progressTimer.Start();
                // Cell 5 holds the row's status text, which is overwritten with the outcome below.
                row.Cells[5].Value = "Installing…";
                row.Cells[5].Style.ForeColor = Theme.Primary;
                status.Text = "Preparing the selected signed driver inside PC Booster Pro…";
                refreshInstall();
                try
                {
                    // The install may call this from a worker thread. It posts to the UI thread
                    // only when the owner has a handle, which BeginInvoke requires, and checks
                    // disposal again inside because the page can close before the posted delegate
                    // runs.
                    Action<string> report = message =>
                    {
                        if (page.IsDisposed || !owner.IsHandleCreated)
                            return;
                        owner.BeginInvoke(new MethodInvoker(() =>
                        {
                            if (!page.IsDisposed)
                                status.Text = message;
                        }));
                    };
                    DriverInstallResult result = await Task.Run(() => DriverUpdateService.InstallElevated(update, report));
                    // If the page closed during the install, the method returns without touching
                    // the row, and finally skips its UI reset too.
                    if (page.IsDisposed)
                        return;
                    if (result.Success)
                    {
                        row.Cells[5].Value = result.RebootRequired ? "Restart required" : "Installed";
                        row.Cells[5].Style.ForeColor = Theme.Success;
                        status.Text = model + (result.RebootRequired ? " installed • restart Windows to finish" : " installed successfully • device is ready");
                        owner.ShowCompletion(result.RebootRequired ? "Driver installed — restart required" : "Driver installed", result.Message);
                    }
                    else
                    {
                        row.Cells[5].Value = "Install failed";
                        row.Cells[5].Style.ForeColor = Theme.Danger;
                        status.Text = "Driver installation could not complete • review the message and try again";
                        owner.ShowError(result.Message);
                    }
                }
                catch (Exception error)
                {
                    if (!page.IsDisposed)
                    {
                        row.Cells[5].Value = "Install failed";
                        row.Cells[5].Style.ForeColor = Theme.Danger;
                        status.Text = "Driver installation could not complete";
                        owner.ShowError(error.Message);
                    }
                }
                finally
                {
                    // Controls are restored only while the page still exists. refreshInstall then
                    // runs with installing cleared.
                    if (!page.IsDisposed)
                    {
                        progressTimer.Stop();
                        progressTrack.Visible = false;
                        grid.Enabled = true;
                        scan.Enabled = true;
                        vendorSources.Enabled = true;
                        installing = false;
                        refreshInstall();
                    }
                }
            }

            public async void ReviewClick(object sender, EventArgs e)
            {
                // The review button and a grid double-click both go through the installSelected
                // delegate.
                await installSelected();
            }

            public async void GridDoubleClick(object sender, DataGridViewCellEventArgs args)
            {
                // A row index of -1 means the column header was double-clicked, which must not
                // start an install.
                if (args.RowIndex < 0)
                    return;
                await installSelected();
            }

            public void ShowCachedOrScan()
            {
                // The method does nothing when the page is closed, an install is running, or a
                // scan is in progress, since the scan button is disabled during a scan.
                if (page.IsDisposed || installing || !scan.Enabled)
                    return;
                // The cache is reused only when both lists exist. Otherwise PerformClick raises
                // ScanClick to fetch fresh results.
                if (owner._lastDriverReview != null && owner._lastDeviceReview != null)
                {
                    renderDriverResults(owner._lastDriverReview, owner._lastDeviceReview);
                    return;
                }
                scan.PerformClick();
            }
        }
    }
}
