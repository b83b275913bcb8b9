/*
 * Self-check and sample-data routines on the main window. They drive its pages the way a user
 * would, through ShowPage, DiscardCachedPage and control lookups by Name, and then inspect the
 * controls that result. Each Validate method returns null when every check passes; otherwise it
 * returns a one-line message for the first check that failed. The registry, background care and
 * cleanup validators swap sample results into the shared _last* fields first and put the saved
 * values back in a finally block. The Populate…ForCapture methods leave fixed sample values on
 * screen by overwriting results or control text, and restore nothing. Where a page is cached,
 * DiscardCachedPage comes first so the next ShowPage builds it from the new data.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Management;
using System.Windows.Forms;

namespace RaldaLia.PCBoosterPro
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Loads sample registry findings and rebuilds the registry page. It checks that four named
        /// controls each exist exactly once, and that the grid shows three rows of five columns
        /// with RegistryFixAction enabled. It then checks that the same page instance survives a
        /// trip to another tool, and that unticking one row updates the selected count to 2.
        /// </summary>
        public string ValidateRegistryHealthControls()
        {
            // Saved so the finally block can put back the real scan and the page the user was on.
            RegistryScanResult previousRegistryScan = _lastRegistryScan;
            string activePage = _activePage;
            try
            {
                // The checks below expect these samples to yield three grid rows, the first
                // described in cell 1 as "Invalid startup command".
                _lastRegistryScan = CreateRegistryHealthSamples();
                // Without discarding, ShowPage could reuse a page built from the previous scan
                // instead of the samples.
                DiscardCachedPage("registry");
                ShowPage("registry");
                // Layout is forced so the page's controls are sized and placed before they are
                // inspected.
                PerformLayout();
                string[] ids = new string[]
                {
                    "RegistryScanAction", "RegistryFixAction", "RegistryRestoreAction", "RegistryResultsGrid"
                };
                for (int i = 0; i < ids.Length; i++)
                {
                    string id = ids[i];
                    // Find with searchAllChildren true walks the whole page tree. A count other
                    // than one means the control is absent or duplicated, and either case fails.
                    if (_contentHost.Controls.Find(id, true).Length != 1)
                    {
                        return "Registry Health is missing " + id + ".";
                    }
                }

                // Indexing [0] relies on the loop above having found exactly one match for each
                // name.
                DataGridView grid = (DataGridView)_contentHost.Controls.Find("RegistryResultsGrid", true)[0];
                Button fix = (Button)_contentHost.Controls.Find("RegistryFixAction", true)[0];
                if (grid.Rows.Count != 3 || grid.Columns.Count != 5
                    || !fix.Enabled || Convert.ToString(grid.Rows[0].Cells[1].Value) != "Invalid startup command")
                {
                    return "Registry Health did not render reviewed high-confidence findings.";
                }

                // Controls[0] of the content host is the page now shown. The identical instance
                // must return after visiting boost, which shows pages are kept rather than rebuilt
                // on navigation.
                Control previousPage = _contentHost.Controls[0];
                ShowPage("boost");
                ShowPage("registry");
                if (!Object.ReferenceEquals(previousPage, _contentHost.Controls[0]) || grid.Rows.Count != 3)
                {
                    return "Registry Health results do not persist across tool navigation.";
                }

                // Cell 0 is the selection tick. Clearing it on the first of three rows should drop
                // the selected count to 2 while the action stays enabled for the other two.
                grid.Rows[0].Cells[0].Value = false;
                // DoEvents lets queued grid events run, so the handlers that recount the selection
                // have fired before the metric is read.
                System.Windows.Forms.Application.DoEvents();
                if (!fix.Enabled || Convert.ToString(_contentHost.Controls.Find("RegistrySelectedMetric", true)[0].Text) != "2")
                {
                    return "Registry Health reviewed selection state is not live.";
                }

                return null;
            }
            finally
            {
                // Restoring the field alone is not enough, because the cached page still holds
                // sample rows. It is discarded, and the earlier page is shown again, or boost when
                // none was active.
                _lastRegistryScan = previousRegistryScan;
                DiscardCachedPage("registry");
                ShowPage(String.IsNullOrEmpty(activePage) ? "boost" : activePage);
            }
        }

        /// <summary>
        /// Seeds carried findings, then presses each Review button on the health and care pages.
        /// Each button must land on its tool with the seeded data: one cleanup row whose path cell
        /// names the seeded temp file, one software row, two driver rows, and for the speed action
        /// an active page of "startup".
        /// </summary>
        public string ValidateReviewRouting()
        {
            SeedReviewRoutingSamples();
            ShowPage("health");
            Control[] spaceActions = _contentHost.Controls.Find("HealthSpaceAction", true);
            if (spaceActions.Length != 1)
            {
                return "Health Check cleanup Review action is missing.";
            }
            ((Button)spaceActions[0]).PerformClick();
            Control[] cleanupGrids = _contentHost.Controls.Find("CleanupResultsGrid", true);
            // Cell 3 of a cleanup row holds the path; Contains lets the check ignore the folder
            // part.
            if (cleanupGrids.Length != 1 || ((DataGridView)cleanupGrids[0]).Rows.Count != 1
                || !Convert.ToString(((DataGridView)cleanupGrids[0]).Rows[0].Cells[3].Value).Contains("background-care-review.tmp"))
            {
                return "Cleanup Review did not show the carried finding.";
            }

            ShowPage("care");
            Control[] softwareActions = _contentHost.Controls.Find("CareSoftwareReviewAction", true);
            if (softwareActions.Length != 1)
            {
                return "Background Care software Review action is missing.";
            }
            ((Button)softwareActions[0]).PerformClick();
            Control[] softwareGrids = _contentHost.Controls.Find("SoftwareResultsGrid", true);
            if (softwareGrids.Length != 1 || ((DataGridView)softwareGrids[0]).Rows.Count != 1
                || Convert.ToString(((DataGridView)softwareGrids[0]).Rows[0].Cells[0].Value) != "Contoso Workspace")
            {
                return "Software Review did not show the carried finding.";
            }

            // Care is shown again because the previous click moved to the software tool, and the
            // driver Review action lives on the care page.
            ShowPage("care");
            Control[] driverActions = _contentHost.Controls.Find("CareDriverReviewAction", true);
            if (driverActions.Length != 1)
            {
                return "Background Care driver Review action is missing.";
            }
            ((Button)driverActions[0]).PerformClick();
            Control[] signedDriverGrids = _contentHost.Controls.Find("DriverResultsGrid", true);
            if (signedDriverGrids.Length != 1 || ((DataGridView)signedDriverGrids[0]).Rows.Count != 2)
            {
                return "Driver Review did not show the carried findings.";
            }

            ShowPage("health");
            Control[] speedActions = _contentHost.Controls.Find("HealthSpeedAction", true);
            if (speedActions.Length != 1)
            {
                return "Health Check startup Review action is missing.";
            }
            ((Button)speedActions[0]).PerformClick();
            // The startup tool is checked only by the active page key, not by any grid contents.
            if (!String.Equals(_activePage, "startup", StringComparison.OrdinalIgnoreCase))
            {
                return "Startup Review did not open the live target tool.";
            }

            return null;
        }

        /// <summary>
        /// Pushes a fixed care result through UpdateCareResult, then overwrites status labels and
        /// the scan button so an old result appears beside a scan in progress. No scan is started
        /// and _backgroundScanRunning is left as it was.
        /// </summary>
        public void PopulateBackgroundScanForCapture()
        {
            BackgroundCareResult result = new BackgroundCareResult();
            result.RecommendedJunkBytes = 926941184L;
            result.RecommendedJunkFiles = 1842;
            result.SoftwareUpdates = 3;
            result.DriverUpdates = 1;
            result.DeviceProblems = 1;
            result.BoostSuggested = true;
            result.CompletedUtc = DateTime.UtcNow;
            // Runs before the text overrides below, so anything it writes to those labels gets
            // replaced.
            UpdateCareResult(result);
            // Leave the latest card metrics visible while a new checkup is pending.
            SetCaptureText("CareLastScan", "Previous result remains visible • checked 12 minutes ago");
            SetCaptureText("CareStatus", "Checking now • Previous results stay visible until this scan completes");
            // The button is restyled only when exactly one match exists; otherwise this step is
            // skipped silently.
            Control[] actions = _contentHost.Controls.Find("CareScanAction", true);
            if (actions.Length == 1)
            {
                // Gives the button the running look the care validator expects during a scan: the
                // text "Stop scan" on a danger-coloured button.
                actions[0].Text = "Stop scan";
                actions[0].BackColor = Theme.Danger;
                actions[0].ForeColor = Color.White;
            }
            PerformLayout();
        }

        /// <summary>
        /// Replaces both cleanup results with fixed samples and rebuilds the clean page from them.
        /// The normal scan has three selected items; the Deep result has 12 packages plus 134 old
        /// log files and is marked selected.
        /// </summary>
        public void PopulateDeepCleanupForCapture()
        {
            _lastJunkScan = new JunkScanResult();
            _lastJunkScan.Bytes = 77699481L;
            _lastJunkScan.Files = 997;
            JunkFileItem[] junkItems = new JunkFileItem[]
            {
                new JunkFileItem { Selected = true, Category = "Windows • Temporary files", Path = @"C:\Users\Sam\AppData\Local\Temp\raldalia-cache.tmp", Size = 19503513L, ModifiedUtc = DateTime.UtcNow.AddMinutes(-6) },
                new JunkFileItem { Selected = true, Category = "Microsoft Edge • Cache", Path = @"C:\Users\Sam\AppData\Local\Microsoft\Edge\User Data\Default\Cache", Size = 32925286L, ModifiedUtc = DateTime.UtcNow.AddMinutes(-9) },
                new JunkFileItem { Selected = true, Category = "Google Chrome • Cache", Path = @"C:\Users\Sam\AppData\Local\Google\Chrome\User Data\Default\Cache", Size = 25270681L, ModifiedUtc = DateTime.UtcNow.AddMinutes(-13) }
            };
            // Items and Paths are filled together so both collections describe the same files, as
            // the cleanup validator also does.
            foreach (JunkFileItem item in junkItems)
            {
                _lastJunkScan.Items.Add(item);
                _lastJunkScan.Paths.Add(item.Path);
            }
            _lastDeepCleanupScan = new DeepCleanupResult();
            _lastDeepCleanupScan.Success = true;
            _lastDeepCleanupScan.CleanupNeeded = true;
            _lastDeepCleanupScan.ReclaimablePackages = 12;
            _lastDeepCleanupScan.EstimatedCandidateBytes = 11918534246L;
            _lastDeepCleanupScan.OldLogFiles = 134;
            _lastDeepCleanupScan.OldLogBytes = 2576980377L;
            _lastDeepCleanupScan.Message = "Ready to review: 12 superseded compressed Windows component packages and 134 allowlisted archived Windows diagnostic files.";
            // Sets the tick on the Deep row; the cleanup validator shows this flag and the grid
            // tick stay in step.
            _deepCleanupSelected = true;
            DiscardCachedPage("clean");
            ShowPage("clean");
            PerformLayout();
        }

        /// <summary>
        /// Starts from the Deep cleanup sample, then replaces the Deep result with a finished one
        /// that needs a restart, unselects it and raises an information completion toast. The
        /// cleanup validator expects this state to show an unticked, read-only Deep row sized
        /// "Restart pending", with Clean disabled.
        /// </summary>
        public void PopulateVerifiedDeepCleanupForCapture()
        {
            // Called for its normal-scan sample; the Deep result it sets is replaced just below.
            PopulateDeepCleanupForCapture();

            _lastDeepCleanupScan = new DeepCleanupResult();
            _lastDeepCleanupScan.Success = true;
            _lastDeepCleanupScan.CleanupNeeded = true;
            _lastDeepCleanupScan.RebootRequired = true;
            _lastDeepCleanupScan.EstimatedCandidateBytes = 671088640L;
            _lastDeepCleanupScan.Message = "Windows completed Deep cleanup and requires a restart before the result can be finalised. "
                + "Restart Windows, then run Deep scan again.";
            _deepCleanupSelected = false;
            DiscardCachedPage("clean");
            ShowPage("clean");
            ShowCompletion(
                "Restart required to finish",
                _lastDeepCleanupScan.Message,
                CompletionKind.Information,
                false);
            PerformLayout();
        }

        /// <summary>
        /// Makes the cleanup page look mid-scan by editing control text only. No scan starts,
        /// _cleanupOperationRunning is not set and no page is rebuilt, so this acts on whatever
        /// page the content host holds.
        /// </summary>
        public void PopulateCleanupScanProgressForCapture()
        {
            Control[] actions = _contentHost.Controls.Find("CleanupScanAction", true);
            Control[] empty = _contentHost.Controls.Find("CleanupEmptyState", true);
            if (actions.Length == 1)
            {
                // Kept enabled because during a scan this button serves as the stop control.
                actions[0].Enabled = true;
                actions[0].Text = "Stop scan";
            }
            if (empty.Length == 1)
            {
                empty[0].Text = "◌\n\nScanning allowlisted Windows, application and browser locations…";
            }
            SetCaptureText("CleanupDetail", "Scanning continues across tool navigation • return here whenever you want to stop it");
            PerformLayout();
        }

        /// <summary>
        /// Writes fixed counts into the four driver metric labels, clicks the vendor-source action
        /// if exactly one exists, and then dismisses the completion toast. It works on the page
        /// already shown.
        /// </summary>
        public void PopulateDriverSummaryForCapture()
        {
            SetCaptureText("DriverSignedMetric", "184");
            SetCaptureText("DriverClassMetric", "26");
            SetCaptureText("DriverManufacturerMetric", "23");
            SetCaptureText("DriverAttentionMetric", "2");
            Control[] sources = _contentHost.Controls.Find("DriverVendorSourceAction", true);
            if (sources.Length == 1)
            {
                ((Button)sources[0]).PerformClick();
            }
            _completionToast.Dismiss();
            PerformLayout();
        }

        /// <summary>
        /// For each of the four health cards, finds the labels named with the Metric and Copy
        /// suffixes. The check fails if either is missing or duplicated, if they have different
        /// parents, if their bounds overlap, or if the copy's right edge passes its parent's client
        /// width.
        /// </summary>
        public string ValidateHealthCardSpacing()
        {
            ShowPage("health");
            // The cards are measured with the sample health results in place.
            PopulateHealthResultsForCapture();
            string[] ids = new string[] { "HealthPrivacyAction", "HealthSpaceAction", "HealthSpeedAction", "HealthSecurityAction" };
            for (int i = 0; i < ids.Length; i++)
            {
                string id = ids[i];
                Control[] metric = _contentHost.Controls.Find(id + "Metric", true);
                Control[] copy = _contentHost.Controls.Find(id + "Copy", true);
                if (metric.Length != 1 || copy.Length != 1)
                {
                    return id + ": health metric or copy was not found.";
                }
                // Bounds are in parent coordinates, so the overlap test below is meaningful only
                // when both labels share one parent.
                if (!Object.ReferenceEquals(metric[0].Parent, copy[0].Parent))
                {
                    return id + ": health content is detached.";
                }
                if (metric[0].Bounds.IntersectsWith(copy[0].Bounds))
                {
                    return id + ": metric overlaps explanatory copy.";
                }
                // Right is also in parent coordinates, so comparing it with ClientSize.Width
                // catches copy running past the card's visible area.
                if (copy[0].Right > copy[0].Parent.ClientSize.Width)
                {
                    return id + ": explanatory copy is clipped.";
                }
            }
            return null;
        }

        /// <summary>
        /// Reaches only the page tree under the content host; sidebar and top bar controls are
        /// outside its scope.
        /// </summary>
        private void SetCaptureText(string name, string value)
        {
            SetControlText(_contentHost, name, value);
        }

        /// <summary>
        /// Sets Text on the single control with this name anywhere below root. A null root, no
        /// match or several matches leave everything unchanged, with no error.
        /// </summary>
        private static void SetControlText(Control root, string name, string value)
        {
            if (root == null)
            {
                return;
            }
            Control[] matches = root.Controls.Find(name, true);
            if (matches.Length == 1)
            {
                matches[0].Text = value;
            }
        }

        /// <summary>
        /// Shows the updates page and checks that its five driver controls each exist once. Install
        /// progress must be hidden and the install button disabled with the text "Select a driver"
        /// before anything is chosen. No control may carry either of two external-action captions.
        /// </summary>
        public string ValidateDriverIntegration()
        {
            ShowPage("updates");
            PerformLayout();
            string[] ids = new string[] { "DriverScanAction", "DriverInstallAction", "DriverInstallProgress", "DriverInstallStatus", "DriverResultsGrid" };
            for (int i = 0; i < ids.Length; i++)
            {
                string id = ids[i];
                if (_contentHost.Controls.Find(id, true).Length != 1)
                {
                    return "Driver Center is missing " + id + ".";
                }
            }
            Control progress = _contentHost.Controls.Find("DriverInstallProgress", true)[0];
            Button installAction = (Button)_contentHost.Controls.Find("DriverInstallAction", true)[0];
            if (progress.Visible)
            {
                return "Driver progress is visible before installation starts.";
            }
            if (installAction.Enabled || installAction.Text != "Select a driver")
            {
                return "Driver install action is enabled without a reviewed signed package.";
            }
            // AllDescendants reaches every nested control, so a caption inside a card is found
            // too. The match ignores case and accepts the phrase anywhere in the text.
            foreach (Control c in AllDescendants(_contentHost.Controls[0]))
            {
                if (c.Text.IndexOf("Install with Windows Update", StringComparison.OrdinalIgnoreCase) >= 0
                    || c.Text.IndexOf("Open Software Updater", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return "Driver Center still exposes a legacy external action.";
                }
            }
            return null;
        }

        /// <summary>
        /// Checks that the boost page has its ten named actions and that the Medium card's text
        /// mentions six Start/taskbar terms. It also checks that an Ultra profile renders as active
        /// with a full gauge.
        /// </summary>
        public string ValidateBoostDiscoveryControls()
        {
            ShowPage("boost");
            PerformLayout();
            string[] ids = new string[] {
                "BoostMediumAction", "BoostHighAction", "BoostUltraAction",
                "BoostTalkToUsAction", "BoostEmailAction",
                "BoostProductUerpAction", "BoostProductUhrmAction", "BoostProductUwebmailAction",
                "BoostProductUm365Action", "BoostProductUpharmaAction"
            };
            for (int idIndex = 0; idIndex < ids.Length; idIndex++)
            {
                string id = ids[idIndex];
                if (_contentHost.Controls.Find(id, true).Length != 1)
                {
                    return "First-run discovery is missing " + id + ".";
                }
            }
            // Medium Boost must explain its Start/taskbar cleanup.
            Control[] mediumShell = _contentHost.Controls.Find("BoostMediumShellCard", true);
            if (mediumShell.Length != 1)
            {
                return "Medium Boost is missing its Start/taskbar profile summary.";
            }
            // Texts of all nested controls are joined with spaces, so each term may come from any
            // label inside the card, in any order.
            String mediumText = String.Empty;
            foreach (Control mediumChild in AllDescendants(mediumShell[0]))
            {
                mediumText += " " + mediumChild.Text;
            }
            if (mediumText.IndexOf("Pinned", StringComparison.OrdinalIgnoreCase) < 0
                || mediumText.IndexOf("Recent", StringComparison.OrdinalIgnoreCase) < 0
                || mediumText.IndexOf("List", StringComparison.OrdinalIgnoreCase) < 0
                || mediumText.IndexOf("Search", StringComparison.OrdinalIgnoreCase) < 0
                || mediumText.IndexOf("Widgets/News", StringComparison.OrdinalIgnoreCase) < 0
                || mediumText.IndexOf("Task View", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return "Medium Boost does not explain its Start/taskbar cleanup.";
            }
            // Also prove the persistent selection-state path, not just first-run discovery.
            UpdateBoostDisplay(BoostProfile.Ultra, new DateTime(2026, 8, 29, 10, 30, 0, DateTimeKind.Utc));
            // Ultra must show the gauge at 100 with unit text "BOOST ACTIVE", and a status naming
            // the profile and saying it is remembered across restarts.
            if (_boostStatus.Text.IndexOf("Current boost: Ultra", StringComparison.Ordinal) < 0
                || _boostStatus.Text.IndexOf("Remembered across restarts", StringComparison.Ordinal) < 0
                || _boostGauge.Score != 100
                || _boostGauge.UnitText != "BOOST ACTIVE")
            {
                return "Ultra Boost or the persistent current-profile presentation is incomplete.";
            }
            // In preview mode the display is cleared with a null profile and DateTime.MinValue.
            // Otherwise the Ultra display set above stays on screen.
            if (_previewMode)
            {
                UpdateBoostDisplay(null, DateTime.MinValue);
            }
            return null;
        }

        /// <summary>
        /// Installs a sample care result. The re-entered care page must show seven actions and the
        /// four card values from it. A running scan must keep those values with an enabled "Stop
        /// scan" button. Switching back to idle must restore "Scan now" in the primary colour
        /// without changing the status text.
        /// </summary>
        public string ValidateBackgroundCareControls()
        {
            BackgroundCareResult previousResult = _lastBackgroundResult;
            bool previousRunning = _backgroundScanRunning;
            try
            {
                _lastBackgroundResult = new BackgroundCareResult
                {
                    RecommendedJunkBytes = 768606208L,
                    SoftwareUpdates = 4,
                    DriverUpdates = 2,
                    DeviceProblems = 1,
                    BoostSuggested = true,
                    CompletedUtc = new DateTime(2026, 8, 25, 8, 42, 0, DateTimeKind.Utc)
                };
                _backgroundScanRunning = false;
                // Leaving and re-entering is what the failure message calls rebuilding the page.
                // The values checked below must come from the _lastBackgroundResult set above.
                ShowPage("boost");
                ShowPage("care");
                PerformLayout();
                string[] ids = new string[] {
                    "CareScanAction", "CareStartupAction", "CarePauseAction",
                    "CareJunkReviewAction", "CareSoftwareReviewAction", "CareDriverReviewAction", "CareBoostReviewAction"
                };
                for (int idIndex = 0; idIndex < ids.Length; idIndex++)
                {
                    string id = ids[idIndex];
                    if (_contentHost.Controls.Find(id, true).Length != 1)
                    {
                        return "Background Care is missing " + id + ".";
                    }
                }
                // Expected values trace from the sample. 768606208 bytes divided by 1048576 is
                // exactly 733, shown as "733 MB". 4 software updates give "4 updates". 2 driver
                // updates plus 1 device problem give "3 items", and BoostSuggested gives
                // "Suggested".
                if (_contentHost.Controls.Find("CareJunkValue", true)[0].Text != "733 MB"
                    || _contentHost.Controls.Find("CareSoftwareValue", true)[0].Text != "4 updates"
                    || _contentHost.Controls.Find("CareDriverValue", true)[0].Text != "3 items"
                    || _contentHost.Controls.Find("CareBoostValue", true)[0].Text != "Suggested"
                    || !_contentHost.Controls.Find("CareLastScan", true)[0].Text.StartsWith("Checked ", StringComparison.Ordinal))
                {
                    return "Background Care did not restore its last completed four-card result after rebuilding the page.";
                }

                // Only the flag is set before re-entry; no scan task starts, yet the page must
                // render as scanning.
                _backgroundScanRunning = true;
                ShowPage("boost");
                ShowPage("care");
                Button scanButton = (Button)_contentHost.Controls.Find("CareScanAction", true)[0];
                if (!scanButton.Enabled || scanButton.Text != "Stop scan"
                    || _contentHost.Controls.Find("CareJunkValue", true)[0].Text != "733 MB")
                {
                    return "Background Care did not retain the previous result while showing an active scan.";
                }
                _backgroundScanRunning = false;
                // Refreshing the card first means statusBeforeEmptyState holds the
                // completed-result text that the idle switch must leave untouched.
                UpdateCareResult(_lastBackgroundResult);
                string statusBeforeEmptyState = _contentHost.Controls.Find("CareStatus", true)[0].Text;
                // With false, the scan button is expected to read "Scan now" again on
                // Theme.Primary.
                SetCareScanVisualState(_contentHost, false);
                if (scanButton.Text != "Scan now" || scanButton.BackColor != Theme.Primary
                    || _contentHost.Controls.Find("CareStatus", true)[0].Text != statusBeforeEmptyState)
                {
                    return "Background Care did not return to an idle action without erasing its completed status.";
                }
                return null;
            }
            finally
            {
                _lastBackgroundResult = previousResult;
                _backgroundScanRunning = previousRunning;
            }
        }
        /// <summary>
        /// Builds a one-file normal scan and a three-package Deep result, then checks the rebuilt
        /// clean page. It covers the six-column grid with an "Up to" Deep size, no horizontal
        /// scrolling or clipped column, and metrics above the action tier. Other checks cover
        /// detail text clear of Select all, a running operation kept across navigation, independent
        /// selections that persist, an unselectable reboot-pending Deep row, and no stale Deep data
        /// after a normal-only scan.
        /// </summary>
        public string ValidateCleanupResultPresentation()
        {
            JunkScanResult previousScan = _lastJunkScan;
            DeepCleanupResult previousDeepScan = _lastDeepCleanupScan;
            bool previousDeepSelection = _deepCleanupSelected;
            string previousPage = _activePage;
            try
            {
                // The item's Size equals the scan's Bytes, so the normal row and its single file
                // agree.
                _lastJunkScan = new JunkScanResult { Bytes = 25165824L, Files = 1 };
                JunkFileItem sampleItem = new JunkFileItem
                {
                    Selected = true,
                    Category = "Windows • Temporary files",
                    Path = @"C:\Users\Test\AppData\Local\Temp\review.tmp",
                    Size = _lastJunkScan.Bytes,
                    ModifiedUtc = new DateTime(2026, 8, 25, 8, 30, 0, DateTimeKind.Utc)
                };
                _lastJunkScan.Items.Add(sampleItem);
                _lastJunkScan.Paths.Add(sampleItem.Path);
                _lastDeepCleanupScan = new DeepCleanupResult();
                _lastDeepCleanupScan.Success = true;
                _lastDeepCleanupScan.CleanupNeeded = true;
                _lastDeepCleanupScan.ReclaimablePackages = 3;
                _lastDeepCleanupScan.EstimatedCandidateBytes = 1610612736L;
                _lastDeepCleanupScan.Message = "Deep result self-test";
                _deepCleanupSelected = true;
                DiscardCachedPage("clean");
                ShowPage("clean");
                PerformLayout();
                // The host is laid out as well as the form, so the column rectangles match the
                // current window size before they are measured.
                _contentHost.PerformLayout();
                DataGridView preview = (DataGridView)_contentHost.Controls.Find("CleanupResultsGrid", true)[0];
                if (preview.Columns.Count != 6 || preview.Columns[1].Name != "ScanType"
                    || preview.Columns[4].Name != "Size")
                {
                    return "Smart Cleanup does not expose the six-column normal/deep result schema.";
                }
                // Deep is expected on row 0 and normal on row 1. Cell 4 of the Deep row must read
                // as an upper bound starting with "Up to ".
                if (preview.Rows.Count != 2 || Convert.ToString(preview.Rows[0].Cells[1].Value) != "Deep scan"
                    || Convert.ToString(preview.Rows[1].Cells[1].Value) != "Normal scan"
                    || !Convert.ToString(preview.Rows[0].Cells[4].Value).StartsWith("Up to ", StringComparison.Ordinal))
                {
                    return "Smart Cleanup does not distinguish its Deep and normal results with an upper-bound size.";
                }
                // DataGridView hosts its scrollbars as child controls, so a visible HScrollBar
                // among them means the columns do not fit.
                foreach (Control candidate in preview.Controls)
                {
                    if (candidate is HScrollBar && candidate.Visible)
                    {
                        // Failure messages include the client size so a report records the window
                        // size at which the layout broke.
                        return "Smart Cleanup requires a horizontal scrollbar at " + ClientSize.Width + "x" + ClientSize.Height + ".";
                    }
                }
                for (int columnIndex = 0; columnIndex < preview.Columns.Count; columnIndex++)
                {
                    // With cutOverflow set to true, the rectangle is trimmed to the visible area,
                    // so a column shown narrower than its width (or not at all) is clipped, as is
                    // one whose untrimmed edge lies outside the client width.
                    Rectangle cellBounds = preview.GetColumnDisplayRectangle(columnIndex, true);
                    if (cellBounds.Width < preview.Columns[columnIndex].Width || cellBounds.Left < 0 || cellBounds.Right > preview.ClientSize.Width)
                    {
                        return "Smart Cleanup column " + preview.Columns[columnIndex].Name + " is clipped at "
                            + ClientSize.Width + "x" + ClientSize.Height + ".";
                    }
                }
                Control bytesMetric = _contentHost.Controls.Find("CleanupBytesMetric", true)[0];
                Control filesMetric = _contentHost.Controls.Find("CleanupFilesMetric", true)[0];
                Control deepMetric = _contentHost.Controls.Find("CleanupDeepMetric", true)[0];
                Button scanAction = (Button)_contentHost.Controls.Find("CleanupScanAction", true)[0];
                // Each pair of the three metrics must be disjoint, and the lowest metric bottom
                // must sit above the scan button. The >= makes touching edges a failure too.
                if (bytesMetric.Bounds.IntersectsWith(filesMetric.Bounds)
                    || filesMetric.Bounds.IntersectsWith(deepMetric.Bounds)
                    || bytesMetric.Bounds.IntersectsWith(deepMetric.Bounds)
                    || Math.Max(bytesMetric.Bottom, Math.Max(filesMetric.Bottom, deepMetric.Bottom))
                        >= scanAction.Top)
                {
                    return "Smart Cleanup metrics overlap each other or the separate action tier at "
                        + ClientSize.Width + "x" + ClientSize.Height + ".";
                }
                Control resultDetail = _contentHost.Controls.Find("CleanupDetail", true)[0];
                Control selectAll = null;
                // Select all has no Name, so it is found by type and caption among the page's
                // direct children only.
                foreach (Control candidate in _contentHost.Controls[0].Controls)
                {
                    if (candidate is LinkLabel && candidate.Text == "Select all")
                    {
                        selectAll = candidate;
                        break;
                    }
                }
                if (selectAll == null || resultDetail.Bounds.IntersectsWith(selectAll.Bounds))
                {
                    return "Smart Cleanup result detail overlaps Select all at "
                        + ClientSize.Width + "x" + ClientSize.Height + ".";
                }

                // Prove the active-operation contract through both the live control states and the page's
                // navigation wiring.
                Button deepAction = (Button)_contentHost.Controls.Find("DeepCleanupAction", true)[0];
                Button cleanAction = (Button)_contentHost.Controls.Find("CleanupCleanAction", true)[0];
                Control cleanupPage = _contentHost.Controls[0];
                // Passing true is expected to disable Deep, Clean, the grid and Select all. The
                // scan button is then re-enabled and relabelled by hand to serve as the stop
                // control.
                SetCleanupOperationState(true, scanAction, deepAction, cleanAction, preview, selectAll as LinkLabel);
                scanAction.Enabled = true;
                scanAction.Text = "Stop scan";
                ShowPage("boost");
                // Every navigation button must stay enabled while the operation runs; a single
                // disabled one fails the later check.
                bool navigationWasAvailable = true;
                foreach (KeyValuePair<string, Button> navItem in _navigation)
                {
                    if (!navItem.Value.Enabled)
                    {
                        navigationWasAvailable = false;
                    }
                }
                // While boost is shown, the original page must still be the undisposed, cached
                // "clean" entry.
                bool scanPageWasCached = _activePage == "boost" && !cleanupPage.IsDisposed
                    && _pages.ContainsKey("clean") && Object.ReferenceEquals(_pages["clean"], cleanupPage)
                    && navigationWasAvailable;
                ShowPage("clean");
                // On return the same instance must reappear with every running-state control
                // unchanged.
                bool reentryPreserved = Object.ReferenceEquals(_contentHost.Controls[0], cleanupPage)
                    && scanAction.Enabled && scanAction.Text == "Stop scan"
                    && !deepAction.Enabled && !cleanAction.Enabled && !preview.Enabled
                    && (selectAll == null || !selectAll.Enabled);

                // The state is cleared before the verdict so a failure return does not leave the
                // page locked. The finally block also clears it if _cleanupOperationRunning is
                // still set.
                SetCleanupOperationState(false, scanAction, deepAction, cleanAction, preview, selectAll as LinkLabel);
                scanAction.Text = "Scan again";
                if (!scanPageWasCached || !reentryPreserved || !scanAction.Enabled
                    || !deepAction.Enabled || !preview.Enabled || selectAll == null || !selectAll.Enabled)
                {
                    return "Smart Cleanup does not preserve a running task while navigation remains available.";
                }

                // Unticking both rows must disable Clean and clear both _deepCleanupSelected and
                // the item's Selected flag, which shows the grid writes its ticks back into the
                // results.
                preview.Rows[0].Cells[0].Value = false;
                preview.Rows[1].Cells[0].Value = false;
                System.Windows.Forms.Application.DoEvents();
                if (cleanAction.Enabled || _deepCleanupSelected || sampleItem.Selected)
                {
                    return "Smart Cleanup does not persist independent reviewed selections.";
                }
                // Re-ticking only Deep must enable Clean while the normal item stays unselected,
                // so the two selections are tracked separately.
                preview.Rows[0].Cells[0].Value = true;
                System.Windows.Forms.Application.DoEvents();
                if (!cleanAction.Enabled || !_deepCleanupSelected || sampleItem.Selected)
                {
                    return "Selecting only the Deep result does not enable the single reviewed Clean action.";
                }
                // No discard here, so the ticks must come back from the kept page; the grid is
                // fetched again instead of reusing the old reference.
                ShowPage("boost");
                ShowPage("clean");
                preview = (DataGridView)_contentHost.Controls.Find("CleanupResultsGrid", true)[0];
                if (!Convert.ToBoolean(preview.Rows[0].Cells[0].Value) || Convert.ToBoolean(preview.Rows[1].Cells[0].Value))
                {
                    return "Smart Cleanup selections do not survive page navigation.";
                }

                // A Deep result with RebootRequired, set as selected on purpose, must still render
                // unticked and read-only, sized "Restart pending", with Clean disabled.
                _lastDeepCleanupScan = new DeepCleanupResult();
                _lastDeepCleanupScan.Success = true;
                _lastDeepCleanupScan.CleanupNeeded = true;
                _lastDeepCleanupScan.RebootRequired = true;
                _lastDeepCleanupScan.Message = "Restart required self-test";
                _deepCleanupSelected = true;
                DiscardCachedPage("clean");
                ShowPage("clean");
                preview = (DataGridView)_contentHost.Controls.Find("CleanupResultsGrid", true)[0];
                cleanAction = (Button)_contentHost.Controls.Find("CleanupCleanAction", true)[0];
                if (preview.Rows.Count < 1 || Convert.ToBoolean(preview.Rows[0].Cells[0].Value)
                    || !preview.Rows[0].Cells[0].ReadOnly
                    || Convert.ToString(preview.Rows[0].Cells[4].Value) != "Restart pending"
                    || cleanAction.Enabled)
                {
                    return "A reboot-pending verified Deep result can be selected or cleaned again before Windows restarts.";
                }

                // A normal-only scan supersedes the earlier verified Deep result. Do not carry its
                // old sizes or selectability into the new walk-through state.
                _lastDeepCleanupScan = null;
                _deepCleanupSelected = false;
                DiscardCachedPage("clean");
                ShowPage("clean");
                preview = (DataGridView)_contentHost.Controls.Find("CleanupResultsGrid", true)[0];
                // With no Deep result only the normal row remains, and the Deep metric shows a
                // dash.
                if (preview.Rows.Count != 1 || _contentHost.Controls.Find("CleanupDeepMetric", true)[0].Text != "—")
                {
                    return "A normal-only scan retains stale Deep scan data.";
                }
                return null;
            }
            finally
            {
                // Runs when the body exits with the running state still set, passing null for
                // every control argument.
                if (_cleanupOperationRunning)
                {
                    SetCleanupOperationState(false, null, null, null, null, null);
                }
                _lastJunkScan = previousScan;
                _lastDeepCleanupScan = previousDeepScan;
                _deepCleanupSelected = previousDeepSelection;
                DiscardCachedPage("clean");
                ShowPage(String.IsNullOrEmpty(previousPage) ? "boost" : previousPage);
            }
        }
        /// <summary>
        /// Depth-first and pre-order: each child is yielded before its own descendants, and the
        /// root itself is not included. Children are read lazily from the live Controls collections
        /// as the caller enumerates.
        /// </summary>
        private static IEnumerable<Control> AllDescendants(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                yield return child;
                foreach (Control nested in AllDescendants(child))
                {
                    yield return nested;
                }
            }
        }

        /// <summary>
        /// Raises a success toast and checks that its bounds lie wholly inside the client area. The
        /// topmost visible child at its centre must be the toast itself; the toast is then
        /// dismissed.
        /// </summary>
        public string ValidateCompletionLayout()
        {
            ShowCompletion(
                "Boost successful",
                "High-performance visual settings are active. Your previous settings remain restorable.",
                CompletionKind.Success,
                false);
            PerformLayout();
            // ClientRectangle and the toast's Bounds share form client coordinates, because the
            // constructor adds the toast directly to the form.
            if (!_completionToast.Visible || !ClientRectangle.Contains(_completionToast.Bounds))
            {
                return "completion feedback is outside the visible application window.";
            }
            Point toastCenter = new Point(
                _completionToast.Left + (_completionToast.Width / 2),
                _completionToast.Top + (_completionToast.Height / 2));
            // GetChildAtPoint looks only at the form's direct children, skipping invisible ones.
            // The toast is one of them, so any other control returned here is drawn over it.
            Control pointHit = GetChildAtPoint(toastCenter, GetChildAtPointSkip.Invisible);
            if (!Object.ReferenceEquals(pointHit, _completionToast))
            {
                return "completion feedback is covered by another surface.";
            }
            _completionToast.Dismiss();
            return null;
        }
    }
}
