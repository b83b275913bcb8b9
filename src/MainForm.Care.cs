/*
 * Keeps the Background Care page in step with care scans: the cached page is looked up by key and
 * each update writes to its controls by name, so updates are skipped while the page is not built
 * or has been disposed. A finished scan's item lists are kept in fields so the Review buttons open
 * the matching tools with those findings. OpenReviewPage chooses between rebuilding a page and
 * calling its registered refresher. Two further methods put fixed sample findings and texts into
 * those fields and the Health page.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace RaldaLia.PCBoosterPro
{
    /// <summary>
    /// Background Care page state and the Review buttons that carry its findings to their tools.
    /// </summary>
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Null when the page was never built or has been disposed, so the status and result
        /// updaters can skip it.
        /// </summary>
        private Control CachedCarePage
        {
            get
            {
                Control view;
                return _pages.TryGetValue("care", out view) && !view.IsDisposed ? view : null;
            }
        }

        private void StartBackgroundScan(bool manual)
        {
            RunBackgroundCareScanAsync(manual);
        }

        private void StopBackgroundScan()
        {
            // Only requests cancellation, and does nothing when no scan holds a cancellation
            // source.
            if (_backgroundScanCancellation != null) _backgroundScanCancellation.Cancel();
        }

        private void SetCareStatus(string text, bool running)
        {
            Control view = CachedCarePage;
            // The overload taking a view lets a caller that already holds the page update it
            // directly.
            if (view != null) SetCareStatus(view, text, running);
        }

        private void SetCareStatus(Control view, string text, bool running)
        {
            SetControlText(view, "CareStatus", text);
            SetCareScanVisualState(view, running);
        }

        /// <summary>
        /// While a scan runs the one scan button stops it; the status text is left as it is.
        /// </summary>
        private void SetCareScanVisualState(Control root, bool running)
        {
            Control[] actions = root.Controls.Find("CareScanAction", true);
            // Exactly one match is required; none or several leave the button unchanged.
            if (actions.Length != 1) return;
            // Stays enabled while running, because the same button then stops the scan.
            actions[0].Enabled = true;
            actions[0].Text = running ? "Stop scan" : "Scan now";
            actions[0].BackColor = running ? Theme.Danger : Theme.Primary;
            actions[0].ForeColor = Color.White;
        }

        private void UpdateCareResult(BackgroundCareResult result)
        {
            Control view = CachedCarePage;
            if (view != null) UpdateCareResult(view, result);
        }

        private void UpdateCareResult(Control view, BackgroundCareResult result)
        {
            // Driver updates and device problems share one tile, e.g. 2 updates and 1 problem show
            // "3 items"; only a total of exactly 1 uses the singular.
            int hardware = result.DriverUpdates + result.DeviceProblems;
            SetControlText(view, "CareJunkValue", JunkCleanerService.FormatBytes(result.RecommendedJunkBytes));
            SetControlText(view, "CareSoftwareValue", result.SoftwareUpdates.ToString("N0") + (result.SoftwareUpdates == 1 ? " update" : " updates"));
            SetControlText(view, "CareDriverValue", hardware.ToString("N0") + (hardware == 1 ? " item" : " items"));
            SetControlText(view, "CareBoostValue", result.BoostSuggested ? "Suggested" : "Not needed");
            // Shown in local time, in the current culture's short general date and time format.
            SetControlText(view, "CareLastScan", "Checked " + result.CompletedUtc.ToLocalTime().ToString("g"));
            SetControlText(view, "CareStatus", result.HasSuggestions ? "●  " + result.Summary : "●  Everything looks good");
        }

        private void RefreshCareSettings()
        {
            Control view = CachedCarePage;
            // In preview mode the two button texts are not read from BackgroundCareService.
            if (view == null || _previewMode) return;
            SetControlText(view, "CareStartupAction", BackgroundCareService.StartupEnabled ? "Startup on" : "Startup off");
            SetControlText(view, "CarePauseAction", BackgroundCareService.SuggestionsPaused ? "Resume suggestions" : "Pause 24 hours");
        }

        /// <summary>
        /// Keeps the item lists of a finished care scan, so each Review button opens its tool with
        /// the findings already listed.
        /// </summary>
        private void CaptureBackgroundReviewData(BackgroundCareResult result)
        {
            // Each list replaces the kept one only when the scan produced it, so a null list keeps
            // the earlier findings.
            if (result.JunkScan != null) _lastJunkScan = result.JunkScan;
            if (result.SoftwareUpdateItems != null) _lastSoftwareReview = result.SoftwareUpdateItems;
            if (result.DriverUpdateItems != null) _lastDriverReview = result.DriverUpdateItems;
            if (result.DeviceProblemItems != null) _lastDeviceReview = result.DeviceProblemItems;
        }

        /// <summary>
        /// Pages that list carried findings only when they are built are rebuilt; the others
        /// refresh themselves (the cleanup grid repaints, startup reloads, a tool with nothing
        /// carried runs its own check).
        /// </summary>
        private void OpenReviewPage(string page)
        {
            // Driver findings count as carried only when both the driver and the device lists are
            // kept; carried pages are discarded so ShowPage builds them again.
            bool carried = (page == "software" && _lastSoftwareReview != null) || (page == "updates" && _lastDriverReview != null && _lastDeviceReview != null);
            if (carried) DiscardCachedPage(page);
            ShowPage(page);
            Action refresh;
            // Without carried findings, a page with a registered refresher reloads; a page without
            // one is just shown.
            if (!carried && _reviewRefreshers.TryGetValue(page, out refresh)) refresh();
        }

        private void SeedReviewRoutingSamples()
        {
            // 4194304 bytes is 4 MB (4 × 1024 × 1024) in one file; Items and Paths are filled
            // together, as a real scan fills them.
            JunkScanResult junk = new JunkScanResult { Bytes = 4194304L, Files = 1 };
            JunkFileItem item = new JunkFileItem { Selected = true, Category = "Windows • Temporary files", Path = Path.Combine(Path.GetTempPath(), "background-care-review.tmp"), Size = junk.Bytes, ModifiedUtc = DateTime.UtcNow.AddHours(-3) };
            junk.Items.Add(item);
            junk.Paths.Add(item.Path);
            _lastDeepCleanupScan = null;
            // Goes through the same capture as a real scan; the empty device list is non-null, so
            // it still counts as carried for the updates page.
            CaptureBackgroundReviewData(new BackgroundCareResult
            {
                JunkScan = junk,
                SoftwareUpdateItems = new List<SoftwareUpdateInfo> { new SoftwareUpdateInfo { Name = "Contoso Workspace", PackageId = "Contoso.Workspace", InstalledVersion = "4.1.0", AvailableVersion = "4.2.0", Source = "winget" } },
                DriverUpdateItems = new List<DriverUpdateInfo>
                {
                    new DriverUpdateInfo { Name = "Contoso Wireless Adapter", Manufacturer = "Contoso", DeviceClass = "Net", Version = "22.40.0.7", Source = "Microsoft Update Catalog", Status = "Update available" },
                    new DriverUpdateInfo { Name = "Fabrikam Audio", Manufacturer = "Fabrikam", DeviceClass = "Media", Version = "6.0.9", Source = "Microsoft Update Catalog", Status = "Update available" }
                },
                DeviceProblemItems = new List<DeviceDriverState>()
            });
        }

        public void PopulateHealthResultsForCapture()
        {
            SetCaptureText("HealthPrivacyActionMetric", "18 items");
            SetCaptureText("HealthPrivacyActionCopy", "Cookies, history and recent traces found; kept unchecked.");
            SetCaptureText("HealthSpaceActionMetric", "1.4 GB");
            SetCaptureText("HealthSpaceActionCopy", "2,318 recommended cache and temporary files.");
            SetCaptureText("HealthSpeedActionMetric", "9 enabled");
            SetCaptureText("HealthSpeedActionCopy", "14 startup registrations available to review.");
            SetCaptureText("HealthSecurityActionMetric", "4 updates");
            SetCaptureText("HealthSecurityActionCopy", "4 updates are available to review.");
            // Lays the form out again after the texts change.
            PerformLayout();
        }
    }
}
