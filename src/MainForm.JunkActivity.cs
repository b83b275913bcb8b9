using System;
using System.Windows.Forms;

namespace RaldaLia.PCBoosterPro
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Records a file cleanup in the activity history, as SaveRegistryActivity does for the
        /// registry. Nothing is recorded in preview mode.
        /// </summary>
        private void SaveJunkActivity(DateTime startedUtc, string operation, int files, int errors, long bytes)
        {
            if (_previewMode) return;
            try
            {
                AutomationService.SaveActivity(
                    new ActivityRecord
                    {
                        Id = Guid.NewGuid().ToString("N"), ProfileName = operation,
                        Mode = "Cleanup", Targets = "Reviewed files",
                        StartedUtc = startedUtc,
                        CompletedUtc = DateTime.UtcNow, Success = errors == 0,
                        Status = errors == 0 ? "Completed" : "Partly completed",
                        CleanedBytes = bytes, Files = files, Errors = errors,
                        Detail = files.ToString("N0") + " files, " + JunkCleanerService.FormatBytes(bytes) + "."
                    });
                DiscardCachedPage("reports");
            }
            catch
            {
                // History is informational and must not overshadow the cleanup result.
            }
        }
    }
}
