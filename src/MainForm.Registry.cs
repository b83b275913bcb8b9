using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace RaldaLia.PCBoosterPro
{
    /// <summary>
    /// Rows, status lines, activity records and self-check samples of the Registry Health page.
    /// </summary>
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Every finding starts checked; the page counts the checked rows that carry a finding.
        /// </summary>
        private static void AddRegistryHealthRow(DataGridView grid, RegistryFixTarget finding)
        {
            int index = grid.Rows.Add(true, finding.Category, finding.Scope, finding.Item, finding.Detail);
            grid.Rows[index].Tag = finding;
        }

        private static void ShowRegistryScanStatus(Label status, RegistryScanResult scan)
        {
            if (!scan.Success)
            {
                status.Text = "Registry scan did not complete. No registry values were changed.";
            }
            else if (scan.Findings.Count == 0)
            {
                status.Text = "No high-confidence registry issues were found. Nothing needs to change.";
            }
            else
            {
                status.Text = scan.Findings.Count.ToString("N0") + " high-confidence item" + (scan.Findings.Count == 1 ? "" : "s") + " found • review every checked row before fixing";
            }
        }

        /// <summary>
        /// For example "2 Invalid startup command, 1 Stale compatibility setting; current user
        /// account".
        /// </summary>
        private static string BuildRegistryOperatorSummary(List<RegistryFixTarget> selected, bool elevated)
        {
            List<string> categories = new List<string>();
            Dictionary<string, int> counts = new Dictionary<string, int>();
            foreach (RegistryFixTarget target in selected)
            {
                if (!counts.ContainsKey(target.Category))
                {
                    categories.Add(target.Category);
                    counts[target.Category] = 0;
                }
                counts[target.Category]++;
            }
            List<string> parts = new List<string>();
            foreach (string category in categories)
            {
                parts.Add(counts[category].ToString("N0") + " " + category);
            }
            return String.Join(", ", parts.ToArray()) + (elevated ? "; administrator account" : "; current user account");
        }

        /// <summary>
        /// Reports a finished repair or rollback on the page's status line, which otherwise still
        /// shows the scan that the repair made stale.
        /// </summary>
        private void SaveRegistryHealthReport(DateTime startedUtc, RegistryFixResult result, string operation)
        {
            Control page;
            if (!_pages.TryGetValue("registry", out page) || page.IsDisposed) return;
            Control[] status = page.Controls.Find("RegistryStatus", true);
            if (status.Length == 1)
            {
                status[0].Text = operation + " at " + startedUtc.ToLocalTime().ToString("t") + ": " + result.Message;
            }
        }

        /// <summary>
        /// The summary's mode and targets are the ones SaveRegistryActivity records; its detail
        /// (what the operator selected) is added to the record's detail.
        /// </summary>
        private void SaveRegistryActivityResult(DateTime startedUtc, RegistryFixResult result, string operation, string summary)
        {
            string detail = summary.Substring(summary.IndexOf(";Detail=", StringComparison.Ordinal) + ";Detail=".Length);
            SaveRegistryActivity(startedUtc, new RegistryFixResult { Success = result.Success, Fixed = result.Fixed, Skipped = result.Skipped, Errors = result.Errors, BackupPath = result.BackupPath, Message = result.Message + " Selected: " + detail + "." }, operation);
        }

        /// <summary>
        /// A successful scan of three findings, for ValidateRegistryHealthControls. Nothing is
        /// fixed from it.
        /// </summary>
        private static RegistryScanResult CreateRegistryHealthSamples()
        {
            RegistryScanResult scan = new RegistryScanResult { Success = true };
            scan.Findings.Add(new RegistryFixTarget { Category = "Invalid startup command", Scope = "Current user", Item = "ContosoSync", Detail = "The startup command's program no longer exists: C:\\Program Files\\Contoso\\Sync\\sync.exe", Hive = "HKCU", KeyPath = "Software\\Microsoft\\Windows\\CurrentVersion\\Run", ValueName = "ContosoSync", Data = "\"C:\\Program Files\\Contoso\\Sync\\sync.exe\" /background" });
            scan.Findings.Add(new RegistryFixTarget { Category = "Stale compatibility setting", Scope = "Current user", Item = "C:\\Games\\Fabrikam\\fabrikam.exe", Detail = "Compatibility settings for a program that no longer exists.", Hive = "HKCU", KeyPath = "Software\\Microsoft\\Windows NT\\CurrentVersion\\AppCompatFlags\\Layers", ValueName = "C:\\Games\\Fabrikam\\fabrikam.exe", Data = "~ RUNASADMIN" });
            scan.Findings.Add(new RegistryFixTarget { Category = "Broken App Path", Scope = "All users", Item = "litware.exe", Detail = "The registered program no longer exists: C:\\Program Files\\Litware\\litware.exe", Hive = "HKLM", KeyPath = "Software\\Microsoft\\Windows\\CurrentVersion\\App Paths\\litware.exe", ValueName = null, Data = "C:\\Program Files\\Litware\\litware.exe" });
            return scan;
        }
    }
}
