/*
 * Builds the reusable pieces of the main form's pages and runs the boost workflow. The builders
 * create a standard page header, action cards, portfolio cards and a read-only grid, each sized so
 * it can follow the width of its container. ApplyBoost and RestoreBoost run BoostService on a
 * background task, then refresh the gauge and status line through UpdateBoostDisplay and report
 * back through the completion toast or an error dialog. In preview mode both skip BoostService and
 * only update the display. UpdateBoostDisplay does nothing until _boostStatus and _boostGauge
 * exist, so the boost page must be built before any call can show a change.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.ComponentModel;
using System.Linq;
using System.Management;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace RaldaLia.PCBoosterPro
{
    internal sealed partial class MainForm : Form
    {
        /// <summary>
        /// A shared object used only for its identity: nothing else can equal it by reference, so
        /// it can tell its rows apart from any other value.
        /// </summary>
        private static readonly object DeepCleanupRowMarker = new object();

        /// <summary>
        /// Lays out a fixed 58-pixel logo area at the left, with the title, description and inquiry
        /// link in a column starting at x 82. The topic is captured by the click handler and used
        /// only when the link is clicked.
        /// </summary>
        private CardPanel CreatePortfolioCard(Image logo, string title, string description, string inquiryTopic)
        {
            CardPanel card = new CardPanel { Radius = 13 };
            Control mark;
            // With no logo, a green label showing a symbol fills the same 58 by 58 square, so the
            // text column does not move.
            if (logo != null)
            {
                mark = new PictureBox
                {
                    Image = logo,
                    SizeMode = PictureBoxSizeMode.Zoom,
                    BackColor = Color.FromArgb(247, 250, 254)
                };
            }
            else
            {
                Label fallback = Theme.CreateLabel("✚", new Font("Segoe UI Symbol", 25f, FontStyle.Bold), Color.White, false);
                fallback.TextAlign = ContentAlignment.MiddleCenter;
                fallback.BackColor = Theme.Success;
                mark = fallback;
            }
            mark.SetBounds(12, 16, 58, 58);
            card.Controls.Add(mark);
            Theme.Round(mark, 12);
            Label heading = Theme.CreateLabel(title, Theme.H3, Theme.Ink, true);
            heading.Location = new Point(82, 11);
            card.Controls.Add(heading);
            Label copy = Theme.CreateLabel(description, Theme.UiSmall, Theme.Muted, false);
            copy.SetBounds(82, 35, 280, 42);
            card.Controls.Add(copy);
            LinkLabel askLink = new LinkLabel();
            askLink.Text = "Ask about this  →";
            askLink.Font = new Font("Segoe UI Semibold", 8.5f);
            askLink.LinkColor = Theme.Primary;
            askLink.ActiveLinkColor = Theme.PrimaryDark;
            askLink.SetBounds(82, 78, 145, 20);
            // The message is built at click time and passed through Uri.EscapeDataString, so
            // spaces and punctuation in the topic stay inside the query value.
            askLink.LinkClicked += delegate
            {
                string message = "Hello raldaLia, I would like to know more about " + inquiryTopic + ".";
                OpenUri("https://wa.me/10000000000?text=" + Uri.EscapeDataString(message));
            };
            card.Controls.Add(askLink);
            // Keeps the description clear of the right edge: on a 400-pixel-wide card it gets 304
            // pixels, and it never drops below 120 on a narrow card.
            card.Resize += delegate { copy.Width = Math.Max(120, card.ClientSize.Width - 96); };
            return card;
        }

        /// <summary>
        /// Header rows sit at y 2, 25 and 78, and the subtitle is 44 pixels tall, so content added
        /// by callers must start below about y 122 to avoid overlapping it.
        /// </summary>
        private Panel CreateStandardPage(string eyebrowText, string titleText, string subtitleText)
        {
            Panel page = new Panel();
            page.BackColor = Theme.Canvas;
            page.AutoScroll = false;
            Label eyebrow = Theme.CreateLabel(eyebrowText, new Font("Segoe UI Semibold", 8.5f), Theme.Primary, true);
            eyebrow.Location = new Point(2, 2);
            page.Controls.Add(eyebrow);
            Label title = Theme.CreateLabel(titleText, Theme.Title, Theme.Ink, true);
            title.Location = new Point(0, 25);
            page.Controls.Add(title);
            Label subtitle = Theme.CreateLabel(subtitleText, Theme.Ui, Theme.Muted, false);
            subtitle.SetBounds(2, 78, 820, 44);
            page.Controls.Add(subtitle);
            // The subtitle follows the page width: a 1000-pixel page gives 996, and any page
            // narrower than 264 pixels clamps the subtitle to 260.
            page.Resize += delegate { subtitle.Width = Math.Max(260, GetWorkspaceWidth(page) - 4); };
            return page;
        }

        /// <summary>
        /// Clamps at zero so width arithmetic never starts from a negative value.
        /// </summary>
        private static int GetWorkspaceWidth(Control page)
        {
            return Math.Max(0, page.ClientSize.Width);
        }

        private CardPanel CreateActionCard(string glyph, string title, string description, string action, Color color)
        {
            var panel = new CardPanel();
            Label icon = Theme.CreateLabel(glyph, new Font("Segoe UI Semibold", 21), color, true);
            icon.Location = new Point(23, 20);
            panel.Controls.Add(icon);
            Label heading = Theme.CreateLabel(title, Theme.H3, Theme.Ink, true);
            heading.Location = new Point(24, 68);
            panel.Controls.Add(heading);
            Label copy = Theme.CreateLabel(description, Theme.UiSmall, Theme.Muted, false);
            copy.SetBounds(24, 99, 350, 45);
            panel.Controls.Add(copy);
            Button button = Theme.CreateButton(action, color, Color.White, 135, 40);
            button.Location = new Point(24, 162);
            panel.Controls.Add(button);
            Theme.Round(button, 8);
            // The button is stored in Tag so callers can attach a Click handler from the returned
            // card without keeping a separate reference.
            panel.Tag = button;
            return panel;
        }

        private DataGridView CreateGrid()
        {
            // A display-only grid: rows cannot be edited, added, deleted or resized, and exactly
            // one whole row is selected at a time.
            return new DataGridView
            {
                BackgroundColor = Color.White,
                BorderStyle = System.Windows.Forms.BorderStyle.None,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                MultiSelect = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                RowHeadersVisible = false,
                EnableHeadersVisualStyles = false,
                ColumnHeadersDefaultCellStyle = { BackColor = Color.FromArgb(236, 241, 248), ForeColor = Theme.Ink, Font = Theme.UiSemibold },
                ColumnHeadersHeight = 42,
                DefaultCellStyle = { Font = Theme.UiSmall, ForeColor = Theme.Ink, SelectionBackColor = Color.FromArgb(226, 236, 255), SelectionForeColor = Theme.Ink },
                RowTemplate = { Height = 38 }
            };
        }

        private void OpenUri(string uri)
        {
            try
            {
                // UseShellExecute is required so a URL opens in the system's default handler
                // rather than being run as an executable.
                Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // Failures are shown in a dialog instead of being thrown back into the click
                // handler.
                ShowError(ex.Message);
            }
        }

        private async void ApplyBoost(BoostProfile profile)
        {
            if (_previewMode)
            {
                UpdateBoostDisplay(profile, DateTime.Now);
                ShowCompletion(profile + " boost preview complete", "Preview changed no Windows settings.");
                return;
            }

            // This toast appears before the background work starts.
            ShowCompletion("Restore point saved", "Your current power plan, startup entries and cleanup preferences were saved first.");
            // Task.Run keeps the UI responsive while settings change, and the await resumes on the
            // UI thread, so the control updates that follow are allowed.
            BoostResult result = await Task.Run(() => BoostService.Apply(profile));
            // The form may have been closed while the task ran, and touching its controls then
            // would fail.
            if (IsDisposed) return;
            if (result.Success)
            {
                UpdateBoostDisplay(profile, DateTime.Now);
                ShowCompletion(profile + " boost complete", result.Message);
            }
            else ShowError(result.Message);
        }

        private async void RestoreBoost()
        {
            if (_previewMode)
            {
                UpdateBoostDisplay(null, DateTime.MinValue);
                ShowCompletion("Preferences restored", "Preview changed no Windows settings.");
                return;
            }
            BoostResult result = await Task.Run(() => BoostService.Restore());
            if (IsDisposed) return;
            if (result.Success)
            {
                UpdateBoostDisplay(null, DateTime.MinValue);
                ShowCompletion("Preferences restored", result.Message);
            }
            else ShowError(result.Message);
        }

        private void RefreshBoostDisplay()
        {
            if (_previewMode)
            {
                UpdateBoostDisplay(null, DateTime.MinValue);
                return;
            }
            BoostProfile profile;
            DateTime appliedUtc;
            // When no profile is stored, null is passed, so appliedUtc is ignored and the ready
            // state is shown.
            UpdateBoostDisplay(BoostService.TryGetCurrentProfile(out profile, out appliedUtc) ? profile : (BoostProfile?)null, appliedUtc);
        }

        private void UpdateBoostDisplay(BoostProfile? profile, DateTime appliedUtc)
        {
            // These controls are created with the boost page, so calls made before it exists are
            // silently skipped.
            if (_boostStatus == null || _boostGauge == null) return;
            if (!profile.HasValue)
            {
                _boostStatus.Text = "Ready to optimize  •  A restore point for your preferences is saved automatically";
                _boostStatus.ForeColor = Theme.Success;
                _boostGauge.Score = 72;
                _boostGauge.UnitText = "BOOST READY";
                _boostGauge.Mode = "Ready for a boost";
            }
            else
            {
                // DateTime.MinValue means the time is unknown, so the suffix is left out;
                // otherwise the stored UTC time is shown in local short date and time.
                string time = appliedUtc == DateTime.MinValue ? string.Empty : "  •  Applied " + appliedUtc.ToLocalTime().ToString("g");
                _boostStatus.Text = "✓  Current boost: " + profile.Value + "  •  Remembered across restarts" + time;
                // Ultra is shown in amber, while every other active profile uses the success
                // colour.
                _boostStatus.ForeColor = profile.Value == BoostProfile.Ultra ? Color.FromArgb(205, 129, 20) : Theme.Success;
                // Medium scores 88, High 96, and any other profile 100. With no profile the
                // score is 72.
                _boostGauge.Score = profile.Value == BoostProfile.Medium ? 88 : (profile.Value == BoostProfile.High ? 96 : 100);
                _boostGauge.UnitText = "BOOST ACTIVE";
                _boostGauge.Mode = profile.Value + " boost active";
            }
            // Forces a repaint so the new score and texts appear straight away.
            _boostGauge.Invalidate();
        }

        /// <summary>
        /// Shorthand for a success toast that animates.
        /// </summary>
        private void ShowCompletion(string title, string detail)
        {
            ShowCompletion(title, detail, CompletionKind.Success, true);
        }

        /// <summary>
        /// Keeps animation on while letting the caller choose the kind.
        /// </summary>
        private void ShowCompletion(string title, string detail, CompletionKind kind)
        {
            ShowCompletion(title, detail, kind, true);
        }

        private void ShowCompletion(string title, string detail, CompletionKind kind, bool animate)
        {
            // Completions can arrive after an await, when the form may already be disposed.
            if (IsDisposed) return;
            _completionToast.ShowMessage(this, title, detail, kind, animate);
        }

        private void ShowError(string message)
        {
            MessageBox.Show(message, "raldaLia PC Booster Pro", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Event-handler signature, so the toast can be moved again whenever the event it is
        /// attached to fires.
        /// </summary>
        private void RepositionCompletionToast(object sender, EventArgs e)
        {
            _completionToast.Reposition();
        }
    }
}
