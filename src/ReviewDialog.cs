/*
 * Shows a fixed-size modal dialog that sums up a pending file operation: heading, count, message,
 * a read-only text box listing what moves, what stays, the steps and the facts, and a safeguard
 * notice. The text box content is built first, then the controls are placed at absolute positions
 * on a 620 by 560 client area. Only the action button returns OK, so the cancel button, Escape and
 * closing the window all give false.
 */
using System;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace RaldaLia.PCBoosterPro
{
    /// <summary>
    /// Modal review before a file operation: what will move, what stays, what happens, and the
    /// facts of the operation. Like ConfirmDialog, only the action button returns true.
    /// </summary>
    internal static class ReviewDialog
    {
        /// <summary>
        /// The last entry of facts is the action button's text; the others are listed under
        /// note.
        /// </summary>
        public static bool Show(IWin32Window owner, string title, string count, string message, string[] items, string stepsTitle, string[] steps, string safeguard, string itemsTitle, string keepTitle, string[] keepItems, string note, string[] facts, Color accent)
        {
            // Sections are separated by blank lines; items and kept items are indented, and steps
            // get a bullet.
            StringBuilder review = new StringBuilder();
            review.AppendLine(itemsTitle);
            foreach (string item in items) review.AppendLine("  " + item);
            review.AppendLine().AppendLine(keepTitle);
            foreach (string item in keepItems) review.AppendLine("  " + item);
            review.AppendLine().AppendLine(stepsTitle);
            foreach (string step in steps) review.AppendLine("  • " + step);
            review.AppendLine().AppendLine(note);
            // Stops before the last fact because that entry is the action button's label; facts
            // needs at least one entry, since the label is read from its end.
            for (int index = 0; index < facts.Length - 1; index++) review.AppendLine("  " + facts[index]);
            // The using block disposes the form and its controls once ShowDialog returns.
            using (Form dialog = new Form { Text = title, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(620, 560), BackColor = Theme.Surface, Font = Theme.Ui, ShowInTaskbar = false, MaximizeBox = false, MinimizeBox = false })
            {
                dialog.Controls.Add(new Panel { Dock = DockStyle.Top, Height = 6, BackColor = accent });
                Label heading = Theme.CreateLabel(title, Theme.H2, Theme.Ink, false);
                heading.SetBounds(30, 24, 560, 34); dialog.Controls.Add(heading);
                Label total = Theme.CreateLabel(count, Theme.UiSemibold, accent, false);
                total.SetBounds(31, 60, 560, 22); dialog.Controls.Add(total);
                Label body = Theme.CreateLabel(message, Theme.Ui, Theme.Muted, false);
                body.SetBounds(31, 86, 560, 44); dialog.Controls.Add(body);
                // WordWrap is off with only a vertical scrollbar, so long paths stay on one line.
                TextBox list = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, WordWrap = false, Font = Theme.UiSmall, BackColor = Theme.Canvas, Text = review.ToString() };
                list.SetBounds(31, 136, 558, 324); dialog.Controls.Add(list);
                Label notice = Theme.CreateLabel("✓  " + safeguard, Theme.UiSmall, Theme.Success, false);
                notice.SetBounds(31, 470, 558, 22); dialog.Controls.Add(notice);
                Button cancel = Theme.CreateButton("Not now", Color.FromArgb(238, 242, 248), Theme.Ink, 112, 44);
                cancel.Location = new Point(337, 500); cancel.DialogResult = DialogResult.Cancel; dialog.Controls.Add(cancel);
                Button action = Theme.CreateButton(facts[facts.Length - 1], accent, Color.White, 130, 44);
                action.Location = new Point(459, 500); action.DialogResult = DialogResult.OK; dialog.Controls.Add(action);
                // Enter presses the action button and Escape the cancel button.
                dialog.AcceptButton = action; dialog.CancelButton = cancel;
                return dialog.ShowDialog(owner) == DialogResult.OK;
            }
        }
    }
}
