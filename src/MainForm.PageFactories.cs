using System;
using System.Drawing;
using System.Windows.Forms;

namespace RaldaLia.PCBoosterPro
{
    /// <summary>
    /// Small control factories of the older page versions (MainForm.SoftwareDriverPages,
    /// MainForm.ReviewedCleanupAndRegistryPage, MainForm.StartupRegistryDuplicatePages).
    /// </summary>
    internal sealed partial class MainForm : Form
    {
        private Panel CreatePage()
        {
            return new Panel { Dock = DockStyle.Fill, BackColor = Theme.Window, AutoScroll = true };
        }

        /// <summary>
        /// A filled 40 px button with white text that runs the handler when clicked.
        /// </summary>
        private static Button ActionButton(string text, int width, Color back, EventHandler click)
        {
            Button button = Theme.CreateButton(text, back, Color.White, width, 40);
            button.Click += click;
            return button;
        }

        private static DataGridViewTextBoxColumn column(string name, string header, int width, DataGridViewContentAlignment alignment)
        {
            DataGridViewTextBoxColumn result = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = width };
            result.DefaultCellStyle.Alignment = alignment;
            return result;
        }

        /// <summary>
        /// The folder box of the duplicate scan, on the row of its Browse and scan buttons.
        /// </summary>
        private static TextBox path(string text)
        {
            TextBox box = new TextBox { Text = text, Font = Theme.Ui };
            box.SetBounds(0, 132, 615, 40);
            return box;
        }

        private static ListView list()
        {
            return new ListView { View = View.Details, FullRowSelect = true, GridLines = false, Font = Theme.UiSmall, Left = 0 };
        }

        /// <summary>
        /// Adds a metric panel to the summary card: the caption is its first child, the value its
        /// second. Panels narrow when four of them would not fit beside the scan button.
        /// </summary>
        private void SummaryMetric(Control parent, int x, string caption, string value, int width)
        {
            Panel metric = new Panel { BackColor = Color.Transparent };
            metric.SetBounds(x + 24, 44, Math.Min(190, Math.Max(120, (width - 260) / 4)), 70);
            Label captionLabel = Theme.CreateLabel(caption, Theme.UiSmall, Theme.Muted, true);
            captionLabel.Location = new Point(0, 0);
            metric.Controls.Add(captionLabel);
            Label valueLabel = Theme.CreateLabel(value, new Font("Segoe UI Semibold", 18F), Theme.Ink, true);
            valueLabel.Location = new Point(0, 20);
            metric.Controls.Add(valueLabel);
            parent.Controls.Add(metric);
        }

        /// <summary>
        /// Numbers (also with thousands separators) compare as numbers, other text by the current
        /// culture ignoring case; equal values keep their row order.
        /// </summary>
        private static void SortGridValues(DataGridView grid, object sender, DataGridViewSortCompareEventArgs e)
        {
            string left = Convert.ToString(e.CellValue1);
            string right = Convert.ToString(e.CellValue2);
            double first, second;
            e.SortResult = Double.TryParse(left, out first) && Double.TryParse(right, out second) ? first.CompareTo(second) : String.Compare(left, right, StringComparison.CurrentCultureIgnoreCase);
            if (e.SortResult == 0) e.SortResult = e.RowIndex1.CompareTo(e.RowIndex2);
        }

        /// <summary>
        /// Tab leaves the grid instead of moving between cells, and Enter keeps the selected row
        /// instead of moving down.
        /// </summary>
        private static void WireDataGridKeyboard(DataGridView grid)
        {
            grid.StandardTab = true;
            grid.KeyDown += delegate(object sender, KeyEventArgs e) { if (e.KeyCode == Keys.Enter) e.Handled = true; };
        }
    }
}
