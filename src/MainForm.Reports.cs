/*
 * Builds the Reports page, whose handlers share two captured locals: the list of records from the
 * last search and the index of the page on show. Search and Refresh refill that list through
 * AutomationService.SearchActivity and go back to the first page. Previous and Next only re-render
 * slices of the list already loaded, and Export writes the whole list. The page loads once while
 * it is being built, with the search box still empty, and its layout is set only by its Resize
 * handler.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace RaldaLia.PCBoosterPro
{
    /// <summary>
    /// The Reports page: the saved activity records, newest first, a page at a time.
    /// </summary>
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// Rows per page. render uses it both for the page count and for the slice of records it
        /// shows.
        /// </summary>
        private const int ReportsPageSize = 25;

        /// <summary>
        /// Builds the Reports page. Search and Refresh reload the records matching the search text
        /// and return to the first page; Export writes every matching record, not only the shown
        /// page, to a CSV file the user picks.
        /// </summary>
        private Control BuildReportsPage()
        {
            Panel page = CreateStandardPage("REPORTS", "Every run, on the record.", "Scans, cleanups, registry repairs and automation runs, newest first. Search them, page through them and export them as CSV.");
            List<ActivityRecord> records = new List<ActivityRecord>();
            // Zero-based. render clamps it before using it, so the Previous and Next handlers can
            // step it without any bounds checks of their own.
            int pageIndex = 0;

            TextBox search = new TextBox { Name = "ReportsSearchInput", Font = Theme.Ui };
            search.SetBounds(0, 136, 420, 32);
            page.Controls.Add(search);
            // The left of 0 is provisional: the Resize handler lines Search, Refresh and Export up
            // from the right edge.
            Button find = AddPageAction(page, "ReportsSearchAction", "Search", Theme.Primary, Color.White, 110, 0, 130);
            Button refresh = AddPageAction(page, "ReportsRefreshAction", "Refresh", Color.White, Theme.Primary, 110, 0, 130);
            Button export = AddPageAction(page, "ReportsExportAction", "Export CSV", Color.White, Theme.Primary, 120, 0, 130);

            DataGridView grid = CreateGrid();
            grid.Name = "ReportsGrid";
            grid.SetBounds(0, 186, 860, 400);
            grid.Columns.Add("Started", "Started");
            grid.Columns.Add("Activity", "Activity");
            grid.Columns.Add("Mode", "Mode");
            grid.Columns.Add("Status", "Status");
            grid.Columns.Add("Scanned", "Scanned");
            grid.Columns.Add("Cleaned", "Cleaned");
            grid.Columns.Add("Errors", "Errors");
            grid.Columns.Add("Detail", "Detail");
            // Detail, the eighth column, gets a fill weight of 220 against the default of 100 on
            // the other columns.
            grid.Columns[7].FillWeight = 220;
            page.Controls.Add(grid);

            Label position = Theme.CreateLabel("No activity recorded yet.", Theme.UiSmall, Theme.Muted, true);
            position.Left = 2;
            page.Controls.Add(position);
            Button previous = AddPageAction(page, "ReportsPreviousAction", "Previous", Color.White, Theme.Primary, 110, 0, 0);
            Button next = AddPageAction(page, "ReportsNextAction", "Next", Color.White, Theme.Primary, 110, 0, 0);

            Action render = delegate
            {
                // Ceiling division with a floor of one page. 0 records give 1 page, 25 records
                // give 1 page, and 51 records give (51 + 24) / 25 = 3 pages.
                int pages = Math.Max(1, (records.Count + ReportsPageSize - 1) / ReportsPageSize);
                // The clamp keeps pageIndex valid after a reload shrinks the list, and after a
                // click that steps past either end.
                pageIndex = Math.Max(0, Math.Min(pageIndex, pages - 1));
                grid.Rows.Clear();
                foreach (ActivityRecord record in records.Skip(pageIndex * ReportsPageSize).Take(ReportsPageSize))
                {
                    int row = grid.Rows.Add(record.StartedUtc.ToLocalTime().ToString("g", CultureInfo.CurrentCulture), record.ProfileName, record.Mode, record.Status,
                        JunkCleanerService.FormatBytes(record.ScannedBytes), JunkCleanerService.FormatBytes(record.CleanedBytes), record.Errors.ToString("N0"), record.Detail);
                    grid.Rows[row].Tag = record;
                }
                // An empty list reads differently for an empty search box and for a search that
                // matched nothing. With 51 records on the first page the label reads "Page 1 of 3
                // • 51 records".
                position.Text = records.Count == 0
                    ? (String.IsNullOrWhiteSpace(search.Text) ? "No activity recorded yet." : "No activity matches \"" + search.Text.Trim() + "\".")
                    : "Page " + (pageIndex + 1).ToString("N0") + " of " + pages.ToString("N0") + " • " + records.Count.ToString("N0") + " records";
                // With a single page, both paging buttons end up disabled.
                previous.Enabled = pageIndex > 0;
                next.Enabled = pageIndex < pages - 1;
                export.Enabled = records.Count > 0;
            };
            Action load = delegate
            {
                try
                {
                    // records is reassigned, not refilled. The closures capture the variable, so
                    // render and Export see the new list.
                    records = AutomationService.SearchActivity(search.Text);
                }
                catch (Exception ex)
                {
                    // A failed search leaves an empty list, so the grid clears and Export is
                    // disabled instead of stale records staying on show.
                    records = new List<ActivityRecord>();
                    ShowError(ex.Message);
                }
                // Every reload starts again at the first page.
                pageIndex = 0;
                render();
            };
            find.Click += delegate { load(); };
            refresh.Click += delegate { load(); };
            previous.Click += delegate { pageIndex--; render(); };
            next.Click += delegate { pageIndex++; render(); };
            export.Click += delegate
            {
                // In preview mode no dialog opens and no file is written.
                if (_previewMode)
                {
                    ShowCompletion("Report preview exported", "Preview wrote no file.", CompletionKind.Information);
                    return;
                }
                using (SaveFileDialog dialog = new SaveFileDialog { Filter = "CSV file (*.csv)|*.csv", FileName = "pc-booster-activity-" + DateTime.Now.ToString("yyyyMMdd-HHmm", CultureInfo.InvariantCulture) + ".csv" })
                {
                    if (dialog.ShowDialog(this) != DialogResult.OK) return;
                    try
                    {
                        // records is the full list from the last load, so every matching record is
                        // written, not only the 25 on show.
                        AutomationService.ExportActivity(dialog.FileName, records);
                        ShowCompletion("Report exported", records.Count.ToString("N0") + " records written to " + dialog.FileName + ".");
                    }
                    catch (Exception ex)
                    {
                        ShowError(ex.Message);
                    }
                }
            };
            // Lays the page out from the right edge. Export sits flush right, with Refresh and
            // then Search 10 px to its left. The search box takes the space that remains, at least
            // 180 px. The paging row sits 4 px above the bottom of the client area, and the grid
            // stretches down to 14 px above it, at least 120 px tall.
            page.Resize += delegate
            {
                int width = GetWorkspaceWidth(page);
                export.Left = Math.Max(0, width - export.Width);
                refresh.Left = export.Left - refresh.Width - 10;
                find.Left = refresh.Left - find.Width - 10;
                search.Width = Math.Max(180, find.Left - 10);
                grid.Width = width;
                next.Location = new Point(Math.Max(0, width - next.Width), page.ClientSize.Height - next.Height - 4);
                previous.Location = new Point(next.Left - previous.Width - 10, next.Top);
                grid.Height = Math.Max(120, next.Top - grid.Top - 14);
                position.Top = next.Top + 11;
            };
            // The first load happens before the page is returned, so the grid is already filled
            // when the page is first shown.
            load();
            return page;
        }
    }
}
