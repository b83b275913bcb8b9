/*
 * A borderless modal confirmation box with an accent stripe, the logo, an uppercase eyebrow, a
 * heading, a message, a green safeguard notice and two buttons. Confirm builds the dialog, shows
 * it modally and returns true only when the result is OK. The action button or Enter gives OK.
 * "Not now", Escape, or focus moving to another window gives Cancel.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace RaldaLia.PCBoosterPro
{
    internal sealed class ConfirmDialog : Form
    {
        public ConfirmDialog(string eyebrow, string title, string message, string actionText, Color accent, string safeguardMessage)
        {
            Text = title; FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(520, 330); BackColor = Theme.Surface; ShowInTaskbar = false;
            // With no system border, the 1 px padding keeps the docked stripe inside the outline
            // drawn by the Paint handler.
            Padding = new Padding(1);
            Font = Theme.Ui;
            AutoScaleMode = AutoScaleMode.Dpi;

            Panel stripe = new Panel { Dock = DockStyle.Top, Height = 6, BackColor = accent };
            Controls.Add(stripe);
            PictureBox logo = new PictureBox { Image = BrandAssets.Logo, SizeMode = PictureBoxSizeMode.Zoom };
            logo.SetBounds(30, 28, 52, 48);
            Controls.Add(logo);

            // eyebrow must not be null, because it is upper-cased here.
            Label eye = Theme.CreateLabel(eyebrow.ToUpperInvariant(), new Font("Segoe UI Semibold", 8.5f), accent, true);
            eye.Location = new Point(99, 31); Controls.Add(eye);
            // A label does not dispose its font, so the dialog disposes the one made for it.
            Disposed += delegate { eye.Font.Dispose(); };
            Label heading = Theme.CreateLabel(title, Theme.H2, Theme.Ink, false);
            heading.SetBounds(97, 49, 385, 36); Controls.Add(heading);
            Label body = Theme.CreateLabel(message, Theme.Ui, Theme.Muted, false);
            body.SetBounds(31, 104, 458, 116); Controls.Add(body);

            Panel notice = new Panel();
            notice.SetBounds(31, 218, 458, 38); notice.BackColor = Color.FromArgb(239, 249, 246);
            // A null or whitespace safeguardMessage falls back to the default reassurance text.
            Label noticeText = Theme.CreateLabel("✓  " + (string.IsNullOrWhiteSpace(safeguardMessage) ? "Nothing changes until you confirm" : safeguardMessage), Theme.UiSmall, Theme.Success, true);
            noticeText.Location = new Point(12, 10); notice.Controls.Add(noticeText); Controls.Add(notice);
            Theme.Round(notice, 9);

            Button cancel = Theme.CreateButton("Not now", Color.FromArgb(238, 242, 248), Theme.Ink, 112, 44);
            // Setting DialogResult on these buttons makes a click close the modal dialog with that
            // result, with no Click handler needed.
            cancel.Location = new Point(247, 273); cancel.DialogResult = DialogResult.Cancel; Controls.Add(cancel); Theme.Round(cancel, 10);
            Button action = Theme.CreateButton(actionText, accent, Color.White, 130, 44);
            action.Location = new Point(369, 273); action.DialogResult = DialogResult.OK; Controls.Add(action); Theme.Round(action, 10);
            AcceptButton = action; CancelButton = cancel;
            // When the dialog loses activation to a window outside it, setting DialogResult closes
            // it as cancelled.
            Deactivate += delegate { if (!ContainsFocus) DialogResult = DialogResult.Cancel; };
            Paint += delegate(object sender, PaintEventArgs eventargs)
            {
                using (Pen border = new Pen(Theme.Border))
                    eventargs.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
            };
        }

        public static bool Confirm(IWin32Window owner, string eyebrow, string title, string message, string actionText, Color accent, string safeguardMessage = null)
        {
            // Disposing the dialog here also runs the Disposed handler that frees the eyebrow
            // font.
            using (ConfirmDialog dialog = new ConfirmDialog(eyebrow, title, message, actionText, accent, safeguardMessage))
                return dialog.ShowDialog(owner) == DialogResult.OK;
        }
    }
}
