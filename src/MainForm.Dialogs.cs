using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RaldaLia.PCBoosterPro
{
    /// <summary>
    /// Status notices, confirmations and shared control states that the tool pages call.
    /// </summary>
    internal sealed partial class MainForm : Form
    {
        private KillableStatusDialog ShowKillableStatus(string title, string message, string detail)
        {
            return ShowKillableStatus(title, message, detail, CompletionKind.Information);
        }

        /// <summary>
        /// The caption names the operation for assistive technology; the card shows the title and
        /// text.
        /// </summary>
        private KillableStatusDialog ShowKillableStatus(string title, string message, string detail, string caption)
        {
            KillableStatusDialog status = ShowKillableStatus(title, message, detail, CompletionKind.Information);
            _completionToast.AccessibleName = caption;
            return status;
        }

        private KillableStatusDialog ShowKillableStatus(string title, string message, string detail, CompletionKind kind)
        {
            return new KillableStatusDialog(_completionToast, this, title, message + Environment.NewLine + detail, kind);
        }

        private Task<bool> ConfirmActionAsync(string title, string message, string actionText = "Confirm")
        {
            return Task.FromResult(ConfirmDialog.Confirm(this, "Please review", title, message, actionText, Theme.Primary));
        }

        /// <summary>
        /// Null when the user cancels.
        /// </summary>
        private Task<string> PickFolderAsync(string initialFolder)
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog { SelectedPath = initialFolder ?? String.Empty })
                return Task.FromResult(dialog.ShowDialog(this) == DialogResult.OK ? dialog.SelectedPath : null);
        }

        private static void UseNeutralButton(Button button, Color back, Color fore)
        {
            button.BackColor = back;
            button.ForeColor = fore;
        }

        /// <summary>
        /// Screen readers announce the caption with the value it describes.
        /// </summary>
        private static void SetMetricCaption(Label caption, string metricText)
        {
            caption.AccessibleName = caption.Text + ": " + metricText;
        }

        /// <summary>
        /// Locks the Driver Center's scan and source choice while a scan or install runs.
        /// </summary>
        private void EnableReviewControls(bool enabled)
        {
            SetDriverControlEnabled("DriverScanAction", enabled);
            SetDriverControlEnabled("DriverVendorSourceAction", enabled);
        }

        private void EnableInstallSelection(bool enabled)
        {
            SetDriverControlEnabled("DriverResultsGrid", enabled);
        }

        private void SetDriverControlEnabled(string name, bool enabled)
        {
            Control page;
            if (!_pages.TryGetValue("updates", out page)) return;
            Control[] matches = page.Controls.Find(name, true);
            if (matches.Length == 1) matches[0].Enabled = enabled;
        }

        private void ShowSummary(bool succeeded, string summary, string detail, int failures)
        {
            ShowCompletion(succeeded ? "Driver setup finished" : "Driver setup needs attention", summary + Environment.NewLine + detail, failures == 0 ? CompletionKind.Driver : CompletionKind.Warning);
        }
    }
}
