/*
 * Holds the counts and item lists from a background care check and turns them into three UI
 * decisions: whether anything is worth suggesting, which page to open first, and a one-line
 * summary. All three compare junk against the same BackgroundCareService.JunkSuggestionBytes
 * threshold, so they agree on when cleanup counts.
 */
using System;
using System.Collections.Generic;

namespace RaldaLia.PCBoosterPro {
    internal sealed class BackgroundCareResult {
        public long RecommendedJunkBytes { get; set; }
        public int RecommendedJunkFiles { get; set; }
        public int SoftwareUpdates { get; set; }
        public int DriverUpdates { get; set; }
        public int DeviceProblems { get; set; }
        public bool BoostSuggested { get; set; }
        public bool SomeChecksDeferred { get; set; }
        public DateTime CompletedUtc { get; set; }
        public JunkScanResult JunkScan { get; set; }
        public List<SoftwareUpdateInfo> SoftwareUpdateItems { get; set; }
        public List<DriverUpdateInfo> DriverUpdateItems { get; set; }
        public List<DeviceDriverState> DeviceProblemItems { get; set; }
        public bool HasSuggestions {
            // SomeChecksDeferred never counts as a suggestion.
            get { return RecommendedJunkBytes >= BackgroundCareService.JunkSuggestionBytes || SoftwareUpdates > 0 || DriverUpdates > 0 || DeviceProblems > 0 || BoostSuggested; }
        }

        /// <summary>
        /// Checks in a fixed priority order: cleanup, then software, then driver and device items.
        /// It falls back to "boost" even when BoostSuggested is false; for example, 3 software
        /// updates and 2 driver updates give "software".
        /// </summary>
        public string PrimaryPage {
            get {
                if (RecommendedJunkBytes >= BackgroundCareService.JunkSuggestionBytes) return "clean";
                if (SoftwareUpdates > 0) return "software";
                if (DriverUpdates > 0 || DeviceProblems > 0) return "updates";
                return "boost";
            }
        }

        public string Summary {
            get {
                var parts = new List<string>();
                if (RecommendedJunkBytes >= BackgroundCareService.JunkSuggestionBytes) parts.Add(JunkCleanerService.FormatBytes(RecommendedJunkBytes) + " safe cleanup");
                if (SoftwareUpdates > 0) parts.Add(SoftwareUpdates.ToString("N0") + (SoftwareUpdates == 1 ? " software update" : " software updates"));
                // Driver updates and device problems are merged into one count, so 1 of each reads
                // "2 driver items".
                var hardware = DriverUpdates + DeviceProblems;
                if (hardware > 0) parts.Add(hardware.ToString("N0") + (hardware == 1 ? " driver item" : " driver items"));
                if (BoostSuggested) parts.Add("a speed boost is available");
                // With nothing to report this gives a fixed sentence; otherwise the parts are
                // joined in the order added, with a bullet separator.
                return parts.Count == 0 ? "No action is recommended right now." : string.Join(" • ", parts.ToArray());
            }
        }
    }
}
