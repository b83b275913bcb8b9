using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RaldaLia.PCBoosterPro
{
    /// <summary>
    /// Loading the Startup Manager's list.
    /// </summary>
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Reads the startup entries off the UI thread, then fills the cached page's grid. The
        /// first call comes while the page is being built; the page is cached by the time the
        /// entries arrive.
        /// </summary>
        private async Task LoadStartupAsync()
        {
            List<StartupEntryInfo> entries = await Task.Run(() => SystemToolsService.GetStartupItems());
            Control page;
            if (!_pages.TryGetValue("startup", out page) || page.IsDisposed) return;
            DataGridView grid = page.Controls.OfType<DataGridView>().First();
            StartupEntryInfo current = grid.CurrentRow == null ? null : grid.CurrentRow.Tag as StartupEntryInfo;
            DataGridViewRow keep = null;
            grid.Rows.Clear();
            foreach (StartupEntryInfo entry in entries)
            {
                int index = grid.Rows.Add(entry.Enabled ? "Enabled" : "Disabled", entry.Name, entry.Scope, entry.Command);
                grid.Rows[index].Tag = entry;
                grid.Rows[index].Cells[0].Style.ForeColor = entry.Enabled ? Theme.Success : Theme.Muted;
                if (current != null && entry.Name == current.Name && entry.Scope == current.Scope) keep = grid.Rows[index];
            }
            // After a toggle the changed entry stays the current row, so the toggle offers its
            // new opposite; on the first load no row starts selected.
            if (keep != null) grid.CurrentCell = keep.Cells[0];
            else grid.ClearSelection();
        }
    }
}
